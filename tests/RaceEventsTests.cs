using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EvdeDor.Entites;
using UnityEngine;
using Xunit;

// Issue 7, around the networked race on a course (MatchScene): the owner's restart, leaving and riders leaving, the
// observer, the error dialogs, the stopped rider. The rider in the loop logs in through the platform stand-in; the
// other riders speak the game's frames to the stand-in server (Rival).
public class RaceEventsTests
{
    /// <summary>
    /// Replaces every occurrence of `from` in a temporary copy of data.json and returns that copy's
    /// path.
    /// </summary>
    static string Data(string from, string to)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")).Replace(from, to));
        return path;
    }

    static MatchScene Scene() => UnityEngine.Object.FindObjectOfType<MatchScene>();
    static GameObject Shown(string path) => GameObject.Find(path);
    /// <summary>
    /// Only spawned "Biker(Clone)" objects count.
    /// </summary>
    static BikeControl[] Bikes() => UnityEngine.Object.FindObjectsOfType<BikeControl>().Where(b => b.name == "Biker(Clone)").ToArray();
    static RankUserItem[] Rows() => UnityEngine.Object.FindObjectsOfType<RankUserItem>();
    /// <summary>
    /// Counts only beacon clones among the mileage graph's children. In these tests this is always
    /// one fewer than the bikes, as the rider in the loop shows no beacon here.
    /// </summary>
    static int Beacons()
    {
        Transform graph = GameObject.Find("Canvas/GameInfoPanel/MilesGraph").transform;
        return Enumerable.Range(0, graph.childCount).Count(i => graph.GetChild(i).name == "PlayerBeacon(Clone)");
    }
    /// <summary>
    /// The text is escaped, so arrows, dots and braces in the log lines match literally.
    /// </summary>
    static int Count(StandIn s, string text) => Regex.Matches(s.Output, Regex.Escape(text)).Count;

    // Opens the course; rider 1, the owner, has entered once the start button shows.
    static bool Entered()
    {
        Scenes.Open("Course1");
        // If the role choice fails, the wait is skipped.
        return Scenes.Role("RacerButton") && Scenes.RunUntil(() => Shown("Canvas/StartGameButton") != null, 5);
    }

    static bool Finished(StandIn game, Action riding = null)
    {
        Player.Execute("click Canvas/StartGameButton");
        // Returns false if the race has not started within 8 seconds, skipping the riding and
        // "stop".
        if (!Scenes.RunUntil(() => Scene().IsRaceStared, 8)) return false;
        riding?.Invoke();
        game.Send("stop");
        return Scenes.RunUntil(() => Shown("Canvas/GameResultDialog(Clone)") != null, 3);
    }

    // The own bike, pedalling, moved once round its lane (no physics here): a lap of the race's laps.
    static void RideALap()
    {
        // Pedalling readings must first unstop the own bike, or moving it round the lane would not
        // count as a lap.
        Assert.True(Scenes.RunUntil(() => !Scene().currentBiker.GetComponent<BikeControl>().Stopped, 3));
        Scenes.RideLane(Scene().currentBiker);
    }

    [Fact]
    public void OwnersRestartClearsTheFinishedRaceAndEntersAgain()
    {
        using var game = StandIn.Game();
        using var platform = StandIn.Platform("--ride", "-");
        try {
            Assert.True(Entered());
            using var rival = new Rival(2);
            rival.Enter();
            // Two bikes but one beacon, counted by the helpers above.
            Assert.True(Scenes.RunUntil(() => Bikes().Length == 2 && Beacons() == 1, 3));
            BikeControl[] before = Bikes();
            // The game log is the failure message, so a failed start shows what the server saw.
            Assert.True(Finished(game, () => { platform.Send("18 80 140 200"); RideALap(); }), game.Output);
            // One lap counted in the finished race.
            Assert.Equal(1, GameDataManager.getInstance().CurrentLoop);
            Assert.Equal("比赛结束", Scenes.Text("Canvas/GameResultDialog(Clone)/Title"));
            Assert.Null(Shown("Canvas/RankUserListPanel"));
            // Five seconds of frames with no new readings; the dialog must still be there
            // afterwards.
            Scenes.RunUntil(() => false, 5); // the finished bike stands still: the dialog keeps the restart
            Assert.Equal("比赛结束", Scenes.Text("Canvas/GameResultDialog(Clone)/Title"));
            Player.Execute("click Canvas/GameResultDialog(Clone)/RestartButton");
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/StartGameButton") != null, 3), game.Output);
            // The restart goes over the same session, s1, without a new link.
            Assert.True(game.WaitFor("<- 8084/s1 CMD_GM_GAME_RESTART u1"));
            Assert.Equal(0, GameDataManager.getInstance().CurrentLoop); // the new race counts its laps from the first
            // Two entries on s1: the first one and the one after the restart.
            Assert.Equal(2, Count(game, "<- 8084/s1 CMD_3D_GAME_ENTRY u1"));
            Assert.Null(Shown("Canvas/GameResultDialog(Clone)"));
            // Every bike is a new object; none from the finished race remains.
            Assert.Empty(Bikes().Intersect(before));
            // Bikes, rows and beacons are back to 2, 2 and 1, as before the race.
            Assert.Equal((2, 2, 1), (Bikes().Length, Rows().Length, Beacons()));
            Assert.NotNull(Shown("Canvas/RankUserListPanel"));
            Assert.Equal(("0.00", "0", "0"), (Scenes.Text("Canvas/GameInfoPanel/CurrentDistance"),
                Scenes.Text("Canvas/GameInfoPanel/PlayerCadence"), Scenes.Text("Canvas/GameInfoPanel/Power")));
        } finally {
            Player.Reset();
        }
    }

    // The other riders' restart: the owner's CMD_GM_GAME_RESTART closes their "比赛结束" dialog (it has no cancel).
    [Fact]
    public void RestartClosesTheOtherRidersResultDialog()
    {
        using var game = StandIn.Game();
        // The rider in the loop is user 2 here; the owner, Rival(1), enters before the scene
        // opens.
        using var platform = StandIn.Platform("--user", "2", "--ride", "-");
        try {
            using var owner = new Rival(1);
            owner.Enter();
            Scenes.Open("Course1");
            Assert.True(Scenes.Role("RacerButton"));
            Assert.True(Scenes.RunUntil(() => Bikes().Length == 2, 5));
            // A start from the owner, with a body of four zero bytes.
            owner.Send(MessageType.CMD_GM_GAME_START, new byte[4]);
            Assert.True(Scenes.RunUntil(() => Scene().IsRaceStared, 8));
            game.Send("stop");
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/GameResultDialog(Clone)/ExitButton") != null, 3));
            // A rider who is not the owner gets an exit button but no cancel button.
            Assert.Null(Shown("Canvas/GameResultDialog(Clone)/CancelButton"));
            owner.Send(MessageType.CMD_GM_GAME_RESTART, new byte[4]);
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/GameResultDialog(Clone)") == null, 3));
            Assert.True(Scenes.RunUntil(() => Bikes().Length == 2 && Shown("Canvas/RankUserListPanel") != null, 3));
        } finally {
            Player.Reset();
        }
    }

    [Fact]
    public void RidersLeavingTakeTheirBikeBeaconAndRowAndExitQuitsOnTheEcho()
    {
        using var game = StandIn.Game();
        using var platform = StandIn.Platform("--ride", "-");
        try {
            Assert.True(Entered());
            using var leaver = new Rival(2);
            using var dropped = new Rival(3);
            leaver.Enter();
            dropped.Enter();
            // Three bikes and rows, but two beacons.
            Assert.True(Scenes.RunUntil(() => Bikes().Length == 3 && Rows().Length == 3 && Beacons() == 2, 3));
            // One rider leaves with an explicit exit message; the other is removed when its link
            // drops.
            leaver.Send(MessageType.CMD_GM_GAME_EXIT, new byte[4]);
            Assert.True(Scenes.RunUntil(() => Bikes().Length == 2 && Rows().Length == 2 && Beacons() == 1, 3));
            Assert.DoesNotContain(Rows(), r => r.user.userId == 2);
            dropped.Dispose();
            Assert.True(Scenes.RunUntil(() => Bikes().Length == 1 && Rows().Length == 1 && Beacons() == 0, 3));

            Player.Execute("click Canvas/Dashboard/ExitButton");
            // The first exit click shows the race data with a cancel button.
            Assert.Equal("比赛数据", Scenes.Text("Canvas/GameResultDialog(Clone)/Title"));
            Player.Execute("click Canvas/GameResultDialog(Clone)/CancelButton");
            Assert.Null(Shown("Canvas/GameResultDialog(Clone)"));
            Player.Execute("click Canvas/Dashboard/ExitButton");
            Player.Execute("click Canvas/GameResultDialog(Clone)/ExitButton");
            Assert.True(Scenes.RunUntil(() => Player.Quitting, 3));
            // The quit waits for the server to echo u1's exit back on s1.
            Assert.Contains("-> 8084/s1 u1 CMD_GM_GAME_EXIT u1", game.Output);
        } finally {
            Player.Reset();
        }
    }

    // The observer enters through the role selector: no bike of its own and no ride data; a clicked row puts the
    // camera on that rider and the dashboard follows them.
    [Fact]
    public void ObserverFollowsTheRiderWhoseRowIsClicked()
    {
        using var game = StandIn.Game();
        // The in-loop user 2 becomes the observer; Rival(1) is the only racer.
        using var platform = StandIn.Platform("--user", "2", "--ride", "-");
        try {
            using var racer = new Rival(1);
            racer.Enter();
            Scenes.Open("Course1");
            Assert.True(Scenes.Role("ObserverButton"));
            Assert.True(Scenes.RunUntil(() => Rows().Length == 1, 3));
            Assert.Single(Bikes());
            Assert.Null(Scene().currentBiker);
            // The observer's entry carries playType 2.
            Assert.Contains("\"playType\":2", game.Output);
            racer.Send(MessageType.CMD_GM_GAME_START, new byte[4]);
            // The rival keeps sending ride data on every polled frame.
            Assert.True(Scenes.RunUntil(() => { racer.Ride(30); return Scene().IsRaceStared; }, 8));
            Player.Execute("click Canvas/RankUserListPanel/Content/RankUserItem(Clone)");
            Assert.Equal(Bikes()[0].transform, Scene().mainCamera.GetComponent<BikeCamera>().target);
            // The clicked row takes the "image_player" background.
            Assert.Equal("image_player", Rows()[0].backgroundImage.sprite.name);
            Assert.True(Scenes.RunUntil(() => { racer.Ride(30); return Scenes.Text("Canvas/Dashboard/Distance") != "0.00km"; }, 5));
            Assert.True(Scenes.RunUntil(() => Scenes.Text("Canvas/Dashboard/Timer") != "00:00:00", 2));
        } finally {
            Player.Reset();
        }
        // Checked once the player is reset: the observer sent no ride data as u2 at any point.
        Assert.DoesNotContain("CMD_GM_GAME_DATA u2", game.Output);
    }

    // Refused entry (a full match: -4), no platform app, and the game server going away: the info dialog "提示".
    [Fact]
    public void RefusalMissingDeviceLinkAndLostServerShowTheInfoDialog()
    {
        try {
            // First case: a data copy with no spawn points, so the match is full.
            using (StandIn.Game("--data", Data("\"spawnPoints\": 4", "\"spawnPoints\": 0")))
            using (StandIn.Platform("--ride", "-")) {
                Scenes.Open("Course1");
                Assert.True(Scenes.Role("RacerButton"));
                Assert.True(Scenes.RunUntil(() => Shown("Canvas/InfoDialog") != null, 5));
                // One more second of frames before the dialog's texts are read.
                Scenes.RunUntil(() => false, 1);
                Assert.Equal(("提示", "比赛人数已满"), (Scenes.Text("Canvas/InfoDialog/Title"), Scenes.Text("Canvas/InfoDialog/Content")));
                Player.Execute("click Canvas/InfoDialog/Button");
                Assert.True(Player.Quitting);
            }

            // Second case: no device link.
            Host.Settings.DeviceHost = "127.0.7.1"; // nothing listens there
            Scenes.Open("Course1");
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/InfoDialog") != null, 2));
            Assert.Equal("网络连接失败", Scenes.Text("Canvas/InfoDialog/Content"));
            Host.Settings.DeviceHost = "127.0.0.1";

            using (StandIn.Platform("--ride", "-")) {
                using (StandIn game = StandIn.Game()) {
                    Assert.True(Entered());
                    Assert.True(game.WaitFor("<- 8084/s1 CMD_GM_GAME_POSITION u1")); // read: its end closes (FIN), not resets
                }
                Assert.True(Scenes.RunUntil(() => Shown("Canvas/InfoDialog") != null, 2));
                Assert.Equal("网络连接失败", Scenes.Text("Canvas/InfoDialog/Content"));
            }
        } finally {
            // Restored again in case an earlier case failed before its own reset.
            Host.Settings.DeviceHost = "127.0.0.1";
            Player.Reset();
        }
    }

    // A link reset by the game server is lost (4): the network dialog; reconnect enters again, quit ends the game.
    [Fact]
    public void LostLinkShowsTheNetworkDialogToReconnectOrQuit()
    {
        using var game = StandIn.Game();
        using var platform = StandIn.Platform("--ride", "-");
        try {
            Assert.True(Entered());
            // The first link is s1; after the reconnect the entry comes over s2.
            Drop(game, "s1");
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/NetworkDialog") != null, 3));
            Player.Execute("click Canvas/NetworkDialog/ReconnectButton");
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/NetworkDialog") == null, 3));
            Assert.True(Scenes.RunUntil(() => game.Output.Contains("<- 8084/s2 CMD_3D_GAME_ENTRY u1"), 3));
            // A reset is reported as lost, which opens the network dialog, not the info dialog.
            Assert.Null(Shown("Canvas/InfoDialog"));
            Drop(game, "s2");
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/NetworkDialog") != null, 3));
            Player.Execute("click Canvas/NetworkDialog/QuitButton");
            Assert.True(Player.Quitting);
        } finally {
            Player.Reset();
        }
    }

    // No frame runs until the reader met the reset: a send that meets it first reports DISCONNECTED (6, the info dialog).
    static void Drop(StandIn game, string session)
    {
        game.Send("drop");
        Assert.True(game.WaitFor("8084/" + session + " u1 disconnected"));
        Thread.Sleep(300);
    }

    [Fact]
    public void StoppedRiderSeesTheRankingUntilPedallingAgain()
    {
        using var game = StandIn.Game();
        using var platform = StandIn.Platform("--ride", "-");
        try {
            Assert.True(Entered());
            Player.Execute("click Canvas/StartGameButton");
            Assert.True(Scenes.RunUntil(() => Scene().IsRaceStared, 8));
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/GameResultDialog(Clone)") != null, 5));
            Assert.Equal("比赛数据", Scenes.Text("Canvas/GameResultDialog(Clone)/Title"));
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/GameResultDialog(Clone)/RankList/TopRankItem(Clone)/Name") != null, 2));
            // A new rank request within 2.5 seconds shows that the open dialog keeps asking for
            // the ranking.
            int asked = Count(game, "<- 8084/s1 CMD_3D_GAME_RANK u1");
            Assert.True(Scenes.RunUntil(() => Count(game, "<- 8084/s1 CMD_3D_GAME_RANK u1") > asked, 2.5f));
            // Four pedalling readings close the dialog again.
            for (int i = 0; i < 4; i++) platform.Send("25 80 120 150");
            Assert.True(Scenes.RunUntil(() => Shown("Canvas/GameResultDialog(Clone)") == null, 4));
        } finally {
            Player.Reset();
        }
    }
}
