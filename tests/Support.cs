using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using EvdeDor.Entites;
using System.Threading;
using UnityEngine;
using Xunit;

// The scenes share the engine's loop, the game's singletons and the servers' fixed ports: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A stand-in server (stubs/Servers) run as its own process, as the README starts it; its output is kept.
public sealed class StandIn : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new StringBuilder();

    public StandIn(string ready, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Servers.dll"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        process = Process.Start(info);
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        Assert.True(WaitFor(ready), "stand-in did not start: " + Output);
    }

    public string Output { get { lock (output) return output.ToString(); } }

    public void Send(string line) { process.StandardInput.WriteLine(line); process.StandardInput.Flush(); }

    // Waits for the text in the output, in real time (the stand-in runs beside the loop).
    public bool WaitFor(string text, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!Output.Contains(text)) { if (clock.Elapsed.TotalSeconds > seconds) return false; Thread.Sleep(50); }
        return true;
    }

    public void Dispose() { try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { } }

    public static StandIn Game(params string[] options) => new StandIn("commands: stop, close", Join(new[] { "game" }, options));
    public static StandIn Web() => new StandIn("listening on", "web");
    public static StandIn Platform(params string[] options) => new StandIn("listening on", Join(new[] { "platform" }, options));

    static string[] Join(string[] a, string[] b) { var all = new List<string>(a); all.AddRange(b); return all.ToArray(); }
}

// The start's scenes in the engine's player loop, as `Host` opens them.
public static class Scenes
{
    public static void Open(params string[] buildList)
    {
        Player.Reset();
        // The game's data singleton starts empty, as in a new run of the program.
        typeof(GameDataManager).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Player.SceneBuilder = Host.Program.Build;
        Player.Start(buildList);
    }

    // Runs frames until the condition holds or the seconds of game time pass.
    public static bool RunUntil(Func<bool> condition, float seconds = 15)
    {
        for (float t = 0; t < seconds; t += Time.deltaTime) { if (condition()) return true; Player.Step(); }
        return condition();
    }

    // A networked course opens on the role selector: the rider takes the role's button.
    public static bool Role(string button)
    {
        if (!RunUntil(() => GameObject.Find("Canvas/RoleSelector") != null, 5)) return false;
        Player.Execute("click Canvas/RoleSelector/" + button);
        return true;
    }

    // Moves a bike once along a lane's waypoints, a few frames at each (the engine stand-in has no physics).
    public static Transform RideLane(Transform bike, string lane = "_WayPointManagerSlow")
    {
        Transform waypoints = GameObject.Find(lane).transform;
        for (int i = 0; i < waypoints.childCount; i++) {
            bike.position = waypoints.GetChild(i).position;
            bike.rotation = waypoints.GetChild(i).rotation;
            RunUntil(() => false, 0.04f);
        }
        return waypoints;
    }

    public static string Text(string path) => GameObject.Find(path).GetComponent<UnityEngine.UI.Text>().text;
}

// Another racer speaking the game's frames straight to the stand-in game server (match port).
public sealed class Rival : IDisposable
{
    readonly TcpClient tcp = new TcpClient("127.0.0.1", 8084);
    readonly int userId;

    public Rival(int userId) { this.userId = userId; }

    public void Send(MessageType type, byte[] body)
    {
        NetPackage p = new NetPackage { Header = 0xBD, MessageType = (short)type, UserId = userId, ByteData = body };
        p.populateNetPackage();
        tcp.GetStream().Write(p.netPackageBytes());
    }

    public void Enter() => Send(MessageType.CMD_3D_GAME_ENTRY, Encoding.UTF8.GetBytes("{\"matchId\":7,\"playType\":1,\"devices\":[32]}"));

    // Rider data (603): match, speed, distance and a race time of 1 s.
    public void Ride(float speed, float distance = 0)
    {
        byte[] b = new byte[88];
        NetPackage.writeInt32(7, b, 0);
        NetPackage.writeFloat(speed, b, 4);
        NetPackage.writeFloat(distance, b, 16);
        NetPackage.writeFloat(1, b, 68);
        Send(MessageType.CMD_GM_GAME_DATA, b);
    }

    public void Dispose() => tcp.Dispose();
}
