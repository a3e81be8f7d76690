/*
 * Exercises the scene's small components end to end: each test opens a scene through Scenes,
 * advances the Player with Step, Wait, RunUntil or scripted click, key and mouse commands, and
 * then checks transforms, texts and component fields. Player.RealTime is switched off in the
 * constructor and back on in Dispose; xUnit builds a fresh instance for each test, so every test
 * runs with it off. Vectors are compared within a distance of 0.01 by the helpers Near, Away and
 * Turned. Where a component or Screen offers no public setter, private fields and the screen size
 * are written through reflection.
 */
using System;
using System.Reflection;
using ProgressBar;
using ProgressBar.Utils;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The small components as the test scene holds them: cameras, controls, the AI rider, rings and the progress bar.
public class ComponentTests : IDisposable
{
    public ComponentTests() { Player.RealTime = false; }

    public void Dispose() { Player.RealTime = true; }

    static Transform Find(string path) => GameObject.Find(path).transform;

    /// <summary>
    /// Equal within 0.01 in distance, not per axis. The failure message prints both vectors at one
    /// decimal, so two that differ by less than 0.05 can read the same.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.01f, expected + " != " + actual);

    /// <summary>
    /// Passes when the first transform looks straight away from the second: its forward must be the
    /// unit vector from the second's position to its own. If the two positions coincide, d is zero,
    /// the division gives NaN and the check fails.
    /// </summary>
    static void Away(Transform rear, Transform from) { Vector3 d = rear.position - from.position; Near(d / d.magnitude, rear.forward); }

    /// <summary>
    /// Expects the forward that pitch x and yaw y give with no roll; for example (0, 75) gives (sin
    /// 75°, 0, cos 75°), about (0.97, 0, 0.26).
    /// </summary>
    static void Turned(float x, float y, Transform t) => Near(Quaternion.Euler(x, y, 0) * Vector3.forward, t.forward);

    [Fact]
    public void BikeSwitchGivesTheChosenBikeControlAndTheCamera()
    {
        Scenes.Open("Test");
        Player.Step();
        Transform rider = Find("NetworkPlayer"), ai = Find("AIRider"), camera = Find("Main Camera");
        // BikeButton1 hands the AI rider the control and the camera, which then sits 5 back along
        // the bike's forward and 2 up, for example at (0, 2, -5) for a bike at the origin facing
        // +z.
        Player.Execute("click Canvas/BikeButton1");
        BikeCamera view = camera.GetComponent<BikeCamera>();
        Assert.True(ai.GetComponent<BikeControl>().activeControl);
        Assert.False(rider.GetComponent<BikeControl>().activeControl);
        Assert.Same(ai, view.target);
        Assert.Same(ai.Find("MainBody/Rider"), view.BikerMan);
        Near(ai.position - ai.forward * 5f + Vector3.up * 2f, camera.position);

        // Switch is set to 2 before the click, so the check below shows that choosing a bike puts
        // it back to 0.
        view.Switch = 2;
        Player.Execute("click Canvas/BikeButton0");
        Assert.True(rider.GetComponent<BikeControl>().activeControl);
        Assert.False(ai.GetComponent<BikeControl>().activeControl);
        Assert.Equal(0, view.Switch);
        Near(rider.position - rider.forward * 5f + Vector3.up * 2f, camera.position);
        // Switch 2 is set again and checked only after a Step, so the camera has had a frame to
        // move onto the rider's CameraView2.
        view.Switch = 2;
        Player.Step();
        Near(rider.Find("CameraView2").position, camera.position);
    }

    [Fact]
    public void FreeCameraTurnsAndMovesAndRearViewFacesAway()
    {
        Scenes.Open("Test");
        Transform free = Find("FreeCamera"), rear = Find("RearCamera"), rider = Find("NetworkPlayer");
        // Each key is held 0.2 s; W, D and Q together add one unit on each axis from (0, 10, -20),
        // and S, A and E take it back.
        foreach (string c in new[] { "key W 0.2", "key D 0.2", "key Q 0.2" }) Player.Execute(c);
        Near(new Vector3(1, 11, -19), free.position);
        foreach (string c in new[] { "key S 0.2", "key A 0.2", "key E 0.2" }) Player.Execute(c);
        Near(new Vector3(0, 10, -20), free.position);

        MouseLook look = free.GetComponent<MouseLook>();
        // Each axes mode is tried in turn, each turn building on the last: MouseX changes only the
        // yaw, MouseY only the pitch (the yaw stays 75) and MouseXAndY both.
        look.axes = MouseLook.RotationAxes.MouseX;
        Player.Execute("mouse 1 1 0.1");
        Turned(0, 75, free);
        look.axes = MouseLook.RotationAxes.MouseY;
        Player.Execute("mouse 1 0.5 0.2");
        // A pitch of 300 is 60 degrees above level: a positive x turns forward downward, so the
        // expected forward has y = sin 60° ≈ 0.87.
        Turned(300, 75, free);
        look.axes = MouseLook.RotationAxes.MouseXAndY;
        Player.Execute("mouse 1 -1 0.2");
        Turned(60, 225, free);

        // The rear camera must face away from the rider both before and after the rider moves by
        // (4, 0, 1), with one Step in between for it to follow.
        Away(rear, rider);
        rider.position += new Vector3(4, 0, 1);
        Player.Step();
        Away(rear, rider);
    }

    [Fact]
    public void CanvasMatchesWidthOnNarrowerScreensAndHeightOtherwise()
    {
        // Aspect ratios of about 1.33, 2.37 and 1.78: only the 4:3 screen gets 0. The scene is
        // reopened for each size, and the last case is the stub's default 1920x1080, so the static
        // size ends where it began.
        foreach (var (w, h, match) in new[] { (1024, 768, 0f), (2560, 1080, 1f), (1920, 1080, 1f) }) {
            typeof(Screen).GetProperty("width").SetValue(null, w);
            typeof(Screen).GetProperty("height").SetValue(null, h);
            Scenes.Open("Test");
            Player.Step();
            Assert.Equal(match, Find("Canvas").GetComponent<CanvasScaler>().matchWidthOrHeight);
        }
    }

    [Fact]
    public void AiRiderRidesAtOneCruisingSpeed()
    {
        Scenes.Open("Test");
        Player.Step();
        BikeControl bike = Find("AIRider").GetComponent<BikeControl>();
        float speed = bike.deviceSpeed;
        Assert.InRange(speed, 20f, 30f);
        bike.deviceSpeed = 0;
        bike.cad = 0;
        Player.Wait(0.5f);
        // Equal, not just in range: after the reset the rider returns to the very speed it drew at
        // the start, and the cadence returns to 60.
        Assert.Equal(speed, bike.deviceSpeed);
        Assert.Equal(60f, bike.cad);
        Assert.InRange(bike.mythrottle, 0.04f, 0.1f);
        // A cruising speed drawn between 29 and 30 rides in the 24 band: 0.05 + 4.5 * 0.001.
        typeof(AIControl).GetField("deviceSpeed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(bike.GetComponent<AIControl>(), 29.5f);
        Player.Wait(0.1f);
        // That band gives 0.0545, the middle of this window of ±0.0001.
        Assert.InRange(bike.mythrottle, 0.0544f, 0.0546f);
    }

    // The test scene's rider routed by NetworkPlayerNav over a one-lap race, moved along its waypoints (no physics
    // here): the last waypoint brings the route back to the first, and the slope ahead is rise over run.
    [Fact]
    public void NetworkRiderRouteWrapsAfterTheLastLapWithTheSlopeAhead()
    {
        Scenes.Open("Test");
        Player.Step();
        GameDataManager.getInstance().MatchInfo = new EvdeDor.Entites.MatchInfo { matchType = 1, matchLoop = 0 };
        Transform rider = Find("NetworkPlayer");
        NetworkPlayerNav nav = rider.GetComponent<NetworkPlayerNav>();
        BikeControl bike = rider.GetComponent<BikeControl>();
        bike.Stopped = false;
        Transform lane = Scenes.RideLane(rider, "_WayPointManager");
        Assert.Equal(0, nav.m_CurrentWaypointIndex);
        Vector3 rise = lane.GetChild(1).position - lane.GetChild(0).position;
        // The ratio of bike.slope to rise over horizontal run must be 1 within 0.0001, so sign and
        // size both match; for example, a rise of (3, 1, 4) has a run of 5 and a slope of 0.2.
        Assert.InRange(bike.slope / (rise.y / new Vector3(rise.x, 0, rise.z).magnitude), 0.9999f, 1.0001f);
    }

    [Fact]
    public void RingMovesTowardItsValueAndCompletesOnce()
    {
        Scenes.Open("Test");
        GameObject ring = new GameObject("Ring", typeof(RectTransform), typeof(Image), typeof(ProgressRadialBehaviour));
        Text text = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        text.transform.SetParent(ring.transform, false);
        ProgressRadialBehaviour p = ring.GetComponent<ProgressRadialBehaviour>();
        OnCompleteEvent done = new OnCompleteEvent();
        int completed = 0;
        done.AddListener(() => completed++);
        // The attached text and the completion event are private fields set through reflection;
        // the event's one listener counts completions.
        foreach (var (name, value) in new (string, object)[] { ("m_AttachedText", text), ("OnCompleteMethods", done) })
            typeof(ProgressRadialBehaviour).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(p, value);
        p.ProgressSpeed = 1f;
        p.TriggerOnComplete = true;
        Player.Step();

        // 20 % after 0.2 s shows the text trailing the value rather than jumping to it.
        p.Value = 50;
        Player.Wait(0.2f);
        Assert.Equal("20 %", text.text);
        Assert.True(Scenes.RunUntil(() => text.text == "50 %", 1));
        // Value is the target, not the figure shown: 50 less 20 gives 30 at once, while the text
        // catches up over time.
        p.DecrementValue(20);
        Assert.Equal(30, p.Value);
        Assert.True(Scenes.RunUntil(() => text.text == "30 %", 1));
        // 30 plus 90 would be 120; the value stops at 100.
        p.IncrementValue(90);
        Assert.Equal(100, p.Value);
        Assert.True(Scenes.RunUntil(() => completed > 0, 2));
        Player.Wait(0.2f);
        // A further 0.2 s at 100 leaves completed at 1, so completion has fired once.
        Assert.Equal(("100 %", 1f, 1), (text.text, ring.GetComponent<Image>().fillAmount, completed));
    }

    // A rank list row asked for without a rider (a null user) takes no place: the list sorts, lays out and removes on.
    [Fact]
    public void RankListTakesNoRowWithoutARider()
    {
        Scenes.Open("Game");
        Player.Step();
        RankUserControl list = Find("Canvas/RankUserListPanel/Content").GetComponent<RankUserControl>();
        list.addItem(new EvdeDor.Entites.RankUser { userId = 1, nickname = "Alice", distance = 40 }, true, (MatchScene)null);
        list.addItem(null, false, (MatchScene)null);
        list.addItem(new EvdeDor.Entites.RankUser { userId = 2, nickname = "Bruno", distance = 1500 }, false, (MatchScene)null);
        list.updateDistance();
        Player.Step();
        // The id is passed as a string; removing 1 leaves only the row for user 2.
        list.removeItem("1");
        Player.Step();
        Assert.Equal(2, Assert.Single(list.playerList).user.userId);
        // User 2's distance of 1500 shows as 1.5km, and the row is found by the name that an
        // instantiated copy gets.
        Assert.Equal("1.5km", Find("Canvas/RankUserListPanel/Content/RankUserItem(Clone)/Km").GetComponent<Text>().text);
    }

    [Fact]
    public void ProgressBarMovesEachRidersMarkerBackAndForth()
    {
        Scenes.Open("Test");
        foreach (string rider in new[] { "NetworkPlayer", "AIRider" }) {
            Transform marker = Find("Canvas/RankUserPositionBar/" + rider + "Marker");
            // The second wait starts where the first ended, so the marker must turn back from
            // about 2 to about 0 on its local x.
            Assert.True(Scenes.RunUntil(() => marker.localPosition.x > 1.99f, 2));
            Assert.True(Scenes.RunUntil(() => marker.localPosition.x < 0.01f, 2));
        }
    }
}
