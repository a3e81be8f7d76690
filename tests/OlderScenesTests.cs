using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The older scene controllers (issue 10), each with a second rider played by another start (Host) on 127.0.0.2:
// RaceManager after the lobby, GameManager with its own links, and the test scene's NetworkPlayer.
public class OlderScenesTests
{
    // The second rider: the start as its own process, its commands on standard input.
    sealed class SecondRider : IDisposable
    {
        /// <summary>
        /// The child Host process, owned by this wrapper until Dispose ends it.
        /// </summary>
        readonly Process process;

        /// <summary>
        /// Starts Host.dll under dotnet with the scene names and fixed host arguments, then writes
        /// the given commands to its input, in order.
        /// </summary>
        public SecondRider(string scenes, params string[] commands)
        {
            // Redirecting either stream requires UseShellExecute to be false.
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string a in (scenes + " --device-host 127.0.0.2 --server-host 127.0.0.1 --web-host 127.0.0.1:8000").Split(' ')) info.ArgumentList.Add(a);
            process = Process.Start(info);
            // The output is read asynchronously and discarded, so the child never blocks on a full
            // output pipe.
            process.OutputDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            foreach (string c in commands) process.StandardInput.WriteLine(c);
            // Queued after the given commands, so the child keeps running frames once they are
            // done; Dispose can end it sooner.
            process.StandardInput.WriteLine("wait 120"); // its frames run only while a command runs
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Kill(true) also ends the child's own processes. GameManagerRacesOverItsOwnLinks disposes
        /// its rider twice (explicitly, then through using), and any InvalidOperationException from
        /// these calls is ignored.
        /// </summary>
        public void Dispose() { try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { } }
    }

    /// <summary>
    /// Gives null when nothing is found at the path, which the tests use to detect that the start
    /// timer has gone.
    /// </summary>
    static string TextOf(string path) => GameObject.Find(path)?.GetComponent<UnityEngine.UI.Text>().text;
    /// <summary>
    /// Counts only spawned "Biker(Clone)" objects; other BikeControl holders, such as the test
    /// scene's NetworkPlayer, are left out.
    /// </summary>
    static BikeControl[] Riders() => UnityEngine.Object.FindObjectsOfType<BikeControl>().Where(b => b.name == "Biker(Clone)").ToArray();
    static int Bikes() => Riders().Length;
    /// <summary>
    /// The pattern is a regular expression; RaceEventsTests' Count escapes its text instead.
    /// </summary>
    static int Count(StandIn s, string pattern) => Regex.Matches(s.Output, pattern).Count;
    /// <summary>
    /// Sends `still` idle lines and then 30 copies of the reading. The tests read its first three
    /// fields back as speed, cadence and heart rate; for example, "2 70 120 150" ends with
    /// deviceSpeed 2, cad 70 and heart "120".
    /// </summary>
    static void Ride(StandIn platform, int still, string reading) { for (int i = 0; i < still; i++) platform.Send("0 0 90 0"); for (int i = 0; i < 30; i++) platform.Send(reading); }

    // Runs frames until the condition holds, noting the start timer's texts in the order shown.
    readonly List<string> countdown = new List<string>();
    /// <summary>
    /// Returns what RunUntil returns: whether the condition held within the time. A text is added
    /// only when it differs from the last one recorded, so a "5" shown for many frames is recorded
    /// once.
    /// </summary>
    bool Until(Func<bool> condition, float seconds = 15)
    {
        return Scenes.RunUntil(() => {
            string t = TextOf("Canvas/GameInfoPanel/StartTimer");
            // A null or empty text (timer hidden) is never recorded.
            if (!string.IsNullOrEmpty(t) && (countdown.Count == 0 || countdown[^1] != t)) countdown.Add(t);
            return condition();
        }, seconds);
    }

    static void Quietly(Action run)
    {
        TextWriter console = Console.Out;
        Console.SetOut(TextWriter.Null);
        try { run(); } finally { Console.SetOut(console); Player.Reset(); }
    }

    /// <summary>
    /// The in-process rider enters the lobby, starts alone and gets through the countdown. Rider 2
    /// then joins from its own process over the same lobby links, and its data and its drop show up
    /// in the race.
    /// </summary>
    [Fact]
    public void RaceManagerRacesOverTheLobbysLinks()
    {
        using var game = StandIn.Game("--older-data");
        using var web = StandIn.Web();
        using var p1 = StandIn.Platform("--ride", "-");
        using var p2 = StandIn.Platform("--host", "127.0.0.2", "--user", "2", "--ride", "-");
        // Both riders' readings are queued before the scene opens; they differ so that each bike's
        // values can be told apart.
        Ride(p1, 9, "2 70 120 150");
        Ride(p2, 11, "4 60 110 120");
        Quietly(() => {
            Scenes.Open("Ready", "Race");
            // The match title appearing shows that the lobby's entry reply has arrived.
            Assert.True(Until(() => TextOf("Canvas/MatchTitle") == "Evening Criterium"));
            Player.Execute("click Canvas/StartButton");
            Assert.True(Until(() => Bikes() == 1), "own bike from CMD_3D_GAME_READY");
            Assert.Contains("CMD_GM_GAME_READY u1", game.Output);
            // The timer object vanishing ends the countdown; by then, countdown holds every
            // distinct text it showed.
            Assert.True(Until(() => TextOf("Canvas/GameInfoPanel/StartTimer") == null));
            Assert.Equal(new[] { "5", "4", "3", "2", "开始" }, countdown);
            // The child waits 3 seconds in its own lobby, then starts, so it enters after rider 1
            // is already racing.
            using (new SecondRider("Ready Race", "wait 3", "click Canvas/StartButton")) {
                Assert.True(Until(() => Bikes() == 2), "rider 2's bike from its lobby entry");
                Assert.True(Until(() => TextOf("Canvas/GameInfoPanel/heart") == "120" && TextOf("Canvas/GameInfoPanel/PlayerCadence") == "70"));
                // Both bikes are named "Biker(Clone)", so the locally driven bike is found through
                // the camera's target.
                BikeControl own = GameObject.Find("Main Camera").GetComponent<BikeCamera>().target.GetComponent<BikeControl>();
                // The reading 2 converts to 7.2: the throttle of the next speed in the table, 8.
                Assert.True(Until(() => own.activeControl && own.deviceSpeed == 2f && own.cad == 70f && own.mythrottle == 0.552345f), "readings drive the camera's bike");
                // The expected name keeps the trailing space the scene's text carries.
                Assert.Equal("Alice ", TextOf("Canvas/GameInfoPanel/TopRankContent/TopRankItem2(Clone)/Name"));
                Assert.Equal("0.00", TextOf("Canvas/GameInfoPanel/CurrentDistance"));
                Assert.Equal("0.00 %", TextOf("Canvas/GameInfoPanel/DistancePrecent"));
                // Only rider 2 has a beacon here, so the single clone is its beacon.
                Transform beacon = GameObject.Find("Canvas/GameInfoPanel/PlayersBeaconPanel/PlayerBeacon(Clone)").transform;
                Assert.True(Until(() => beacon.localPosition.x < -90f, 20), "rider 2's data moves its beacon");
                // RaceManager's data frames from u1 are 60 bytes; GameManager's are 48 and
                // NetworkPlayer's 68. The count therefore shows which scene sent them.
                Assert.True(Count(game, "CMD_GM_GAME_DATA u1 60 bytes") >= 3);
            }
            // Leaving the using block kills the child, which drops its game link, and its bike is
            // then removed.
            Assert.True(Until(() => Bikes() == 1), "rider 2 dropped, removed");
            Player.Execute("click Canvas/CloseButton");
            Assert.True(Player.Quitting && game.WaitFor("u1 disconnected"));
        });
    }

    /// <summary>
    /// Rider 2 is racing before this scene opens, so the entry reply already lists both riders, and
    /// GameManager opens its own device and server links without a lobby.
    /// </summary>
    [Fact]
    public void GameManagerRacesOverItsOwnLinks()
    {
        using var game = StandIn.Game("--older-entry", "--older-data");
        using var p1 = StandIn.Platform("--ride", "-");
        using var p2 = StandIn.Platform("--host", "127.0.0.2", "--user", "2", "--ride", "-");
        Ride(p1, 8, "5 70 120 150");
        Ride(p2, 9, "4 60 110 120");
        using var rider2 = new SecondRider("Game");
        // Waits for the child's 48-byte data frames before opening the scene.
        Assert.True(game.WaitFor("CMD_GM_GAME_DATA u2 48 bytes", 20), "rider 2 racing");
        Quietly(() => {
            Scenes.Open("Game");
            // The loading pane's text exists as soon as the scene opens, before its frames run.
            Assert.NotNull(TextOf("Canvas/LoadingPane/ProgressRadialHollow/Text"));
            Assert.True(Until(() => Bikes() == 2), "the riders of CMD_3D_GAME_ENTRY");
            Assert.Contains("CMD_GM_GAME_ENTRY u1 {", game.Output);
            Assert.True(Until(() => TextOf("Canvas/GameInfoPanel/TopRankContent/TopRankItem2(Clone)/Name") == "Bruno "), "rank list after loading");
            // The radial ring is removed once loading is done.
            Assert.Null(GameObject.Find("Canvas/LoadingPane/ProgressRadialHollow"));
            Assert.True(Until(() => TextOf("Canvas/GameInfoPanel/StartTimer") == null));
            Assert.Equal(new[] { "5", "4", "3", "2", "开始" }, countdown);
            BikeControl own = GameObject.Find("Main Camera").GetComponent<BikeCamera>().target.GetComponent<BikeControl>();
            Assert.True(Until(() => own.activeControl && own.deviceSpeed == 5f && own.cad == 70f), "readings drive the camera's bike");
            Assert.True(Until(() => TextOf("Canvas/GameInfoPanel/PlayerCadence") == "70" && Count(game, "CMD_GM_GAME_DATA u1 48 bytes") >= 2));
            Transform beacon = GameObject.Find("Canvas/GameInfoPanel/PlayersBeaconPanel/PlayerBeacon(Clone)").transform;
            Assert.True(Until(() => beacon.localPosition.x < -90f), "rider 2's data moves its beacon");
            // Until returning false means that for all 2 seconds the own bike kept speed 5 and
            // cadence 70, although the server relays data for u1 as well.
            Assert.False(Until(() => own.deviceSpeed != 5f || own.cad != 70f, 2), "the own bike keeps its readings, not its relayed data");
            // Dropping rider 2 in the middle of the scene; the using at the end disposes it a
            // second time.
            rider2.Dispose();
            Assert.True(Until(() => Bikes() == 1), "rider 2 dropped, removed");
            Player.Execute("click Canvas/CloseButton");
            Assert.True(Player.Quitting && game.WaitFor("u1 disconnected"));
        });
    }

    // A reading of 31 km/h takes the 24-34 band's throttle (0.05 and a part), not the top one; the scene's end closes
    // its links.
    [Fact]
    public void GameManagerThrottlesThirtyOneKmHInItsBand()
    {
        // Only rider 1 rides here; its reading uses speed 31.
        using var game = StandIn.Game("--older-entry", "--older-data");
        using var p1 = StandIn.Platform("--ride", "-");
        Ride(p1, 10, "31 80 130 200");
        Quietly(() => {
            Scenes.Open("Game");
            Assert.True(Until(() => Bikes() == 1), "own bike");
            BikeControl own = GameObject.Find("Main Camera").GetComponent<BikeCamera>().target.GetComponent<BikeControl>();
            // A throttle above zero shows both that the countdown ended and that readings reach
            // the bike.
            Assert.True(Until(() => own.mythrottle > 0f, 20), "the race started and the readings reach the bike");
            Assert.InRange(own.mythrottle, 0.05f, 0.06f);
        });
        // Checked after Quietly has reset the player, so the disconnect comes from the scene's
        // end.
        Assert.True(game.WaitFor("u1 disconnected", 5), "links closed at the scene's end");
    }

    // Its loading pane waits for the links: with no device link the ring stays (it is shown once the server is being
    // connected, not from the scene's first frame), and the countdown waits for the bike.
    [Fact]
    public void GameManagerKeepsLoadingUntilConnected()
    {
        string device = Host.Settings.DeviceHost;
        Host.Settings.DeviceHost = "127.0.0.3";
        var log = new StringWriter();
        try {
            Quietly(() => {
                // Quietly restores the original console afterwards, but log has captured the
                // scene's output until then.
                Console.SetOut(log);
                Scenes.Open("Game");
                // Four seconds of frames with no device link.
                Scenes.RunUntil(() => false, 4);
                Assert.NotNull(GameObject.Find("Canvas/LoadingPane/ProgressRadialHollow"));
            });
        } finally { Host.Settings.DeviceHost = device; }
        // Waiting without a device link must not log an "[exception]" line.
        Assert.DoesNotContain("[exception]", log.ToString());
    }

    /// <summary>
    /// The test scene's NetworkPlayer rides against a second rider who runs the same scene in the
    /// child process; the match start comes from the start time in the data file, not from a
    /// button.
    /// </summary>
    [Fact]
    public void TestSceneNetworkPlayerJoinsAndRides()
    {
        // The match starts by itself (startModel 1) a few seconds on, once both riders are in.
        string data = Path.Combine(Path.GetTempPath(), "older-scenes-data.json");
        // The start time is written as HH:mm:ss twelve seconds ahead; a run at 14:05:00 writes
        // "14:05:12" in place of "20:00:00".
        string start = DateTime.Now.AddSeconds(12).ToString("HH:mm:ss");
        File.WriteAllText(data, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"))
            .Replace("\"startModel\": 2", "\"startModel\": 1").Replace("\"20:00:00\"", "\"" + start + "\""));
        using var game = StandIn.Game("--data", data);
        using var p1 = StandIn.Platform("--ride", "-");
        using var p2 = StandIn.Platform("--host", "127.0.0.2", "--user", "2", "--ride", "-");
        // Rider 1 gets no idle lines: its readings start at speed 30 and cadence 70.
        Ride(p1, 0, "30 70 120 150");
        using var rider2 = new SecondRider("Test");
        // The child's entry has been accepted (status 1) before this scene opens.
        Assert.True(game.WaitFor("u2 CMD_3D_GAME_ENTRY u2 {\"status\":1", 15));
        Quietly(() => {
            Scenes.Open("Test");
            Scenes.RunUntil(() => false, 0.5f);
            // The button spawns ten bikes, one per spawn point; the camera follows the last one.
            Player.Execute("click Canvas/CreatePlayersButton");
            Assert.Equal(10, Bikes());
            Assert.Same(Riders()[9].transform, GameObject.Find("Main Camera").GetComponent<BikeCamera>().target);
            Transform spawns = GameObject.Find("SpawnPoints").transform;
            for (int i = 0; i < 10; i++) Assert.Equal(spawns.GetChild(i).position, Riders()[i].transform.position);

            GameObject rider = GameObject.Find("NetworkPlayer");
            BikeControl bike = rider.GetComponent<BikeControl>();
            // NetworkPlayer's own entry, answered with status 1.
            Assert.True(Scenes.RunUntil(() => game.Output.Contains("u1 CMD_3D_GAME_ENTRY u1 {\"status\":1")));
            Assert.Contains("CMD_3D_GAME_ENTRY u1 {\"matchId\":7,", game.Output); // the platform's match
            // Counts only the log text before u1's first entry: exactly three sync-time requests
            // come first.
            Assert.Equal(3, Regex.Matches(game.Output.Substring(0, game.Output.IndexOf("CMD_3D_GAME_ENTRY u1")), "<- \\S+ CMD_3D_GAME_SYNC_TIME u1").Count);
            // Being the second rider in the list, it is placed at spawn point index 1.
            Assert.True(Scenes.RunUntil(() => Vector3.Distance(rider.transform.position, GameObject.Find("SpawnPoints").transform.GetChild(1).position) < 0.01f), "second in the list");
            Assert.True(bike.Stopped);
            // Before the start, frames are still being sent while the bike is stopped.
            int sent = Count(game, "CMD_GM_GAME_DATA u1 68 bytes");
            Scenes.RunUntil(() => false, 2);
            // Seven to thirteen frames in two seconds is 3.5 to 6.5 a second.
            Assert.InRange(Count(game, "CMD_GM_GAME_DATA u1 68 bytes") - sent, 7, 13);
            // Waits for the start time in the data file to pass.
            Assert.True(Scenes.RunUntil(() => !bike.Stopped, 12), "the start unstops the bike");
            // The speed arrives relayed through the server, not read from this bike's own platform
            // link.
            Assert.True(Scenes.RunUntil(() => bike.deviceSpeed == 30f && bike.cad == 70f), "relayed data sets the bike's speed");
            Assert.Equal(0.05f, bike.mythrottle); // the band of 24 to 34 km/h
        });
    }
}
