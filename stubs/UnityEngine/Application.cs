// Stands in for the engine's Application: a desktop player, playing; Quit ends the run.
namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer, Android, IPhonePlayer }

    public static class Application
    {
        public static RuntimePlatform platform { get { return RuntimePlatform.WindowsPlayer; } }
        public static bool isMobilePlatform { get { return false; } }
        public static bool isPlaying { get { return true; } }

        public static void Quit() { Player.Quitting = true; }
    }
}
