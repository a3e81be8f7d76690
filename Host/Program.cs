// The start: plays the game's scenes the way the Unity player would. It takes the build list (scene names in index
// order) and its options from the command line, builds each scene as its scene file held it, opens the first scene
// and runs the player loop on the user's commands from standard input until quit.
//   dotnet run --project Host -- <scene names in build order> [--device-host ip] [--server-host ip]
//                                [--web-host ip:port] [--screen WxH] [last argument for the scripts]
// Scenes: Loader, Boot, Ready, Race, Game, Test, or a course name (Course1, Course2, ...).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Host
{
    // The addresses and screen the builders put into the scenes' Inspector settings.
    public static class Settings
    {
        public static string DeviceHost = "127.0.0.1";
        public static string ServerHost = "127.0.0.1";
        public static string WebHost = "127.0.0.1:8000";
        public static int ScreenWidth = 1920, ScreenHeight = 1080;
    }

    public static class Program
    {
        static void Main(string[] args)
        {
            List<string> scenes = new List<string>();
            for (int i = 0; i < args.Length; i++) {
                switch (args[i]) {
                    case "--device-host": Settings.DeviceHost = args[++i]; break;
                    case "--server-host": Settings.ServerHost = args[++i]; break;
                    case "--web-host": Settings.WebHost = args[++i]; break;
                    case "--screen":
                        string[] size = args[++i].Split('x');
                        Settings.ScreenWidth = int.Parse(size[0]);
                        Settings.ScreenHeight = int.Parse(size[1]);
                        break;
                    default:
                        // A scene name is a plain name; anything else (Course1.3, 2) is the scripts' last argument.
                        if (Regex.IsMatch(args[i], "^[A-Za-z][A-Za-z0-9_]*$")) scenes.Add(args[i]);
                        break;
                }
            }
            if (scenes.Count == 0) {
                Console.Error.WriteLine("usage: Host <scene names in build order> [options] [last argument]");
                Environment.Exit(2);
            }
            SetScreen(Settings.ScreenWidth, Settings.ScreenHeight);
            Player.SceneBuilder = Build;
            Player.Start(scenes);
            Player.Run(Console.In);
            // The scripts' socket threads do not hold the run open once the user quit.
            Environment.Exit(0);
        }

        // The window size CanvasScaleHandler reads (Screen.width/height), set through the engine stand-in's setters.
        static void SetScreen(int width, int height)
        {
            typeof(Screen).GetProperty("width").GetSetMethod(true)?.Invoke(null, new object[] { width });
            typeof(Screen).GetProperty("height").GetSetMethod(true)?.Invoke(null, new object[] { height });
        }

        public static void Build(string scene)
        {
            switch (scene) {
                case "Loader": LoaderBuilder.Build(); break;
                case "Boot": BootBuilder.Build(); break;
                case "Ready": LobbyBuilder.Build(); break;
                case "Race": RaceBuilder.Build(); break;
                case "Game": GameBuilder.Build(); break;
                case "Test": TestBuilder.Build(); break;
                default: CourseBuilder.Build(scene); break;
            }
        }
    }
}
