using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// Issue 8: the single ride (the platform logs in with match 0) and the park laps (matchType 2) on a course.
public class SoloAndParkTests
{
    static string TempFile(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    // No game server: the ride starts by itself (the rider keeps still through the countdown, then rides at 30 km/h),
    // the readings reach the bike, the dashboard shows them; exit posts the type-3 record for build index 1 and quits.
    [Fact]
    public void SingleRideShowsTheReadingsAndExitPostsItsRecord()
    {
        using var web = StandIn.Web();
        using var platform = StandIn.Platform("--match", "0", "--ride", TempFile(string.Concat(Enumerable.Repeat("0 0 70 0\n", 9)) + string.Concat(Enumerable.Repeat("30 80 130 230\n", 9))));
        try {
            Scenes.Open("Boot", "Course1");
            UnityEngine.Object.FindObjectOfType<MobileExitScene>().loadSingleScene("1");
            Assert.True(Scenes.RunUntil(() => GameObject.Find("Canvas/Dashboard/Distance")?.GetComponent<UnityEngine.UI.Text>().text == "0.02km", 16));
            Assert.Equal("30", Scenes.Text("Canvas/Dashboard/Speed"));
            Assert.Equal("230", Scenes.Text("Canvas/Dashboard/Power"));
            Player.Execute("click Canvas/Dashboard/ExitButton");
            Player.Execute("click Canvas/GameResultDialog(Clone)/ExitButton");
            Assert.True(Scenes.RunUntil(() => Player.Quitting, 3));
        } finally {
            Player.Reset();
        }
        Assert.True(web.WaitFor("target 1, type 3"), web.Output);
        Assert.Matches("record \\d+: rider 1, 0\\.0\\d+ km, target 1, type 3", web.Output);
    }

    // The park: the owner starts; the data dialog asks for the records (624); the bike is moved along its lane's
    // waypoints (the stand-in has no physics): the lap's time goes out (610) and the reply fills the dialog's list
    // with the lap and the week rank. The exit posts the park's record and then quits.
    [Fact]
    public void ParkLapFillsTheDataDialogWithTheLapsAndWeekRank()
    {
        string data = TempFile(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")).Replace("\"matchType\": 1", "\"matchType\": 2"));
        using var game = StandIn.Game("--data", data);
        using var web = StandIn.Web();
        using var platform = StandIn.Platform("--data", data, "--ride", TempFile("0 0 0 0\n"));
        try {
            Scenes.Open("Course1");
            Assert.True(Scenes.Role("RacerButton"));
            Assert.True(Scenes.RunUntil(() => GameObject.Find("Canvas/StartGameButton") != null, 5));
            Assert.Equal("本周单圈排名", Scenes.Text("Canvas/GameInfoPanel/RankTitleText"));
            Player.Execute("click Canvas/StartGameButton");
            MatchScene scene = UnityEngine.Object.FindObjectOfType<MatchScene>();
            BikeControl bike = scene.currentBiker.GetComponent<BikeControl>();
            Assert.True(Scenes.RunUntil(() => !bike.Stopped, 9));
            Player.Execute("click Canvas/Dashboard/ExitButton");
            Assert.True(game.WaitFor("<- 8085/s1 CMD_3D_GAME_RECORDS u1"));
            Scenes.RideLane(scene.currentBiker);
            Assert.True(game.WaitFor("<- 8085/s1 CMD_3D_GAME_LOOP_FINISHED u1", 3));
            Assert.True(Scenes.RunUntil(() => Scenes.Text("Canvas/GameResultDialog(Clone)/Rank") == "本周排名：<color=red>No.1</color>", 3));
            Assert.Equal("历史成绩", Scenes.Text("Canvas/GameResultDialog(Clone)/ListTitle"));
            Scenes.RunUntil(() => false, 0.5f);
            Assert.Single(GameObject.Find("Canvas/GameResultDialog(Clone)/RankList").GetComponentsInChildren<TopRankItem>());
            Assert.Single(Regex.Matches(game.Output, "<- 8085/s1 CMD_3D_GAME_LOOP_FINISHED"));
            Player.Execute("click Canvas/GameResultDialog(Clone)/ExitButton");
            Assert.True(Scenes.RunUntil(() => Player.Quitting, 3));
        } finally {
            Player.Reset();
        }
        // The exit (606) goes to the others only; the game quits once the type-4 record is posted.
        Assert.True(game.WaitFor("<- 8085/s1 CMD_GM_GAME_EXIT u1"));
        Assert.DoesNotContain("-> 8085/s1 u1 CMD_GM_GAME_EXIT", game.Output);
        Assert.True(web.WaitFor("type 4"), web.Output);
        Assert.Matches("record 1: rider 1, .* type 4", web.Output);
    }

    // An observer of the park leaves by the data dialog's exit: the exit (606) goes out and the game quits.
    [Fact]
    public void ParkObserverExitQuits()
    {
        string data = TempFile(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")).Replace("\"matchType\": 1", "\"matchType\": 2"));
        using var game = StandIn.Game("--data", data);
        using var platform = StandIn.Platform("--data", data, "--user", "2", "--ride", "-");
        try {
            Scenes.Open("Course1");
            Assert.True(Scenes.Role("ObserverButton"));
            Assert.True(Scenes.RunUntil(() => Scenes.Text("Canvas/GameInfoPanel/RankTitleText") == "本周单圈排名", 5));
            Player.Execute("click Canvas/Dashboard/ExitButton");
            Player.Execute("click Canvas/GameResultDialog(Clone)/ExitButton");
            Assert.True(Scenes.RunUntil(() => Player.Quitting, 3));
        } finally {
            Player.Reset();
        }
        Assert.True(game.WaitFor("<- 8085/s1 CMD_GM_GAME_EXIT u2"));
    }
}
