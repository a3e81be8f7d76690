using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EvdeDor.Entites;
using UnityEngine;
using Xunit;

// Issue 6: the networked race on a course (MatchScene), match type 3: the owner starts, rides matchMiles, and the
// result dialog shows the ride and the final ranking.
public class RaceTests
{
    // The stand-in data file with match type 3 over 30 m, and a ride at the given speed.
    static string Data() => Temp(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"))
        .Replace("\"matchType\": 1", "\"matchType\": 3").Replace("\"matchMiles\": 5000", "\"matchMiles\": 30"));
    static string Ride(int kmh) => Temp(string.Concat(Enumerable.Repeat(kmh + " 80 140 200\n", 40)));
    static string Temp(string text) { string path = Path.GetTempFileName(); File.WriteAllText(path, text); return path; }

    static bool Entered()
    {
        Scenes.Open("Course1", "Course2");
        return Scenes.Role("RacerButton") && Scenes.RunUntil(() => GameObject.Find("Canvas/StartGameButton") != null, 5);
    }

    // Entry, the owner's start, the countdown, the readings on the dashboard, the finish at matchMiles, the result
    // dialog with the ranking, 602 to the game server and the signed ride record accepted by the web server.
    [Fact]
    public void RaceOfTypeThreeEndsAtMatchMilesWithTheResultDialog()
    {
        string data = Data();
        using var web = StandIn.Web();
        using var game = StandIn.Game("--data", data);
        using var platform = StandIn.Platform("--data", data, "--ride", Ride(36));
        try {
            Assert.True(Entered());
            Player.Execute("click Canvas/StartGameButton");
            Assert.True(Scenes.RunUntil(() => GameObject.Find("Canvas/GameResultDialog(Clone)") != null, 14), game.Output);
            Assert.Equal("比赛结束", Scenes.Text("Canvas/GameResultDialog(Clone)/Title"));
            Assert.Equal("Alice", Scenes.Text("Canvas/GameResultDialog(Clone)/UserName"));
            Assert.True(Scenes.RunUntil(() => Scenes.Text("Canvas/GameResultDialog(Clone)/Rank") == "本次排名：<color=red>No.1</color>", 3));
            Assert.Equal("36", Scenes.Text("Canvas/Dashboard/Speed"));
            Assert.NotEqual("0.00km", Scenes.Text("Canvas/Dashboard/Distance"));
        } finally {
            Player.Reset();
        }
        Assert.Contains("<- 8084/s1 CMD_GM_GAME_FINISHED u1", game.Output);
        Assert.True(web.WaitFor("record 1: rider 1, 0.0"), web.Output);
        Assert.DoesNotContain("record refused", web.Output);
    }

    // Match type 1 over one lap, the rider's culture writing a decimal comma: the bike is moved along its lane's
    // waypoints (no physics here); each waypoint sends the road's slope ahead (rise over run) to the platform, and
    // the last waypoint finishes the race with the route back on the first waypoint.
    [Fact]
    public void LapRaceSendsTheSlopeAheadAndFinishesOnTheLastLap()
    {
        string data = Temp(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")).Replace("\"matchLoop\": 2", "\"matchLoop\": 0"));
        using var game = StandIn.Game("--data", data);
        using var platform = StandIn.Platform("--data", data, "--ride", Ride(18));
        CultureInfo culture = CultureInfo.CurrentCulture, comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        float slope;
        try {
            Assert.True(Entered());
            Player.Execute("click Canvas/StartGameButton");
            MatchScene scene = UnityEngine.Object.FindObjectOfType<MatchScene>();
            RouteManager route = scene.currentBiker.GetComponent<RouteManager>();
            Assert.True(Scenes.RunUntil(() => !route.GetComponent<BikeControl>().Stopped, 9));
            CultureInfo.CurrentCulture = comma;
            Transform lane = Scenes.RideLane(scene.currentBiker);
            Assert.True(scene.IsRaceFinished);
            Assert.Equal(0, route.m_CurrentWaypointIndex);
            Vector3 rise = lane.GetChild(11).position - lane.GetChild(10).position;
            slope = rise.y / new Vector3(rise.x, 0, rise.z).magnitude;
        } finally {
            CultureInfo.CurrentCulture = culture;
            Player.Reset();
        }
        Assert.True(SpinWait.SpinUntil(() => Regex.Matches(platform.Output, "<- type 3").Count >= 40, 5000), platform.Output);
        string[] sent = Regex.Matches(platform.Output, "<- type 3 (.*)").Select(m => m.Groups[1].Value.Trim()).ToArray();
        Assert.All(sent, json => Assert.Matches("^\\{\"slope\":-?[0-9.]+(E-?[0-9]+)?\\}$", json));
        Assert.Contains(sent, json => Math.Abs(float.Parse(json.Substring(9, json.Length - 10), CultureInfo.InvariantCulture) - slope) < 1e-5f);
    }

    // A rival's bike going once round its lane is the rival's lap, not the own rider's: the lap count stays.
    [Fact]
    public void RivalsLapIsNotCountedAsTheOwnLap()
    {
        using var game = StandIn.Game();
        using var platform = StandIn.Platform("--ride", Ride(18));
        try {
            Assert.True(Entered());
            using var rival = new Rival(2);
            rival.Enter();
            Assert.True(Scenes.RunUntil(() => UnityEngine.Object.FindObjectsOfType<RankUserItem>().Length == 2, 3), game.Output);
            Player.Execute("click Canvas/StartGameButton");
            Transform bike = UnityEngine.Object.FindObjectsOfType<RouteManager>().Single(r => r.gamePlayer.user.userId == 2).transform;
            Assert.True(Scenes.RunUntil(() => UnityEngine.Object.FindObjectOfType<MatchScene>().IsRaceStared, 9));
            Scenes.RideLane(bike);
            Assert.Equal(0, GameDataManager.getInstance().CurrentLoop);
        } finally {
            Player.Reset();
        }
    }

    static float Row(int userId) => ((RectTransform)GameObject.Find("Canvas/RankUserListPanel/Content")
        .GetComponentsInChildren<RankUserItem>().First(r => r.user.userId == userId).transform).anchoredPosition.y;

    // The rider list puts the rider farther along on top: the rival at 12 m, then the own rider passing it (its
    // distance goes out as racerDistance); after the finish the dialog's ranking keeps refreshing, so the rival's
    // later distance shows.
    [Fact]
    public void RowsFollowTheDistanceAndTheFinalRankingRefreshes()
    {
        string data = Data();
        using var game = StandIn.Game("--data", data);
        using var platform = StandIn.Platform("--data", data, "--ride", Ride(18));
        try {
            Assert.True(Entered());
            using var rival = new Rival(2);
            rival.Enter();
            Assert.True(Scenes.RunUntil(() => UnityEngine.Object.FindObjectsOfType<RankUserItem>().Length == 2, 3), game.Output);
            rival.Ride(0, 12);
            Player.Execute("click Canvas/StartGameButton");
            Assert.True(Scenes.RunUntil(() => Row(2) == 0 && Row(1) == -34, 10));
            Assert.True(Scenes.RunUntil(() => Row(1) == 0 && Row(2) == -34, 5));
            Assert.True(Scenes.RunUntil(() => GameObject.Find("Canvas/GameResultDialog(Clone)") != null, 6));
            rival.Ride(0, 27);
            Assert.True(Scenes.RunUntil(() => GameObject.Find("Canvas/GameResultDialog(Clone)/RankList").GetComponentsInChildren<TopRankItem>()
                .Any(r => r.nameText.text == "Bruno" && r.raceTimeTextCmp.text == "0.03km"), 3));
            Assert.Equal("本次排名：<color=red>No.1</color>", Scenes.Text("Canvas/GameResultDialog(Clone)/Rank"));
        } finally {
            Player.Reset();
        }
    }
}
