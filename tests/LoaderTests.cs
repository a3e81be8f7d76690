using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The course loader (CMDReadScene) and the boot scene (MobileExitScene). Both read the process's last command-line
// argument (System.Environment), which under the test runner is the runner's own: the tests call what that argument
// leads to (LoadSceneFromServer with "name.version.pc", loadSingleScene with an index), after the loader's Start has
// tried the runner's argument (it sets the scene name before it fails on the version).
public class LoaderTests
{
    static string Run(Action<StringWriter> body)
    {
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try { body(log); } finally { Player.Reset(); Console.SetOut(console); }
        return log.ToString();
    }

    // Course2 is not in the build list: it opens from the downloaded bundle, which MatchScene unloads when it closes.
    [Fact]
    public void DownloadsTheCourseAndOpensIt()
    {
        using var web = StandIn.Web();
        AssetBundle bundle = null;
        Run(log => {
            Scenes.Open("Loader");
            Player.Step();
            UnityEngine.Object.FindObjectOfType<CMDReadScene>().LoadSceneFromServer("Course2.3.pc");
            Assert.True(Scenes.RunUntil(() => SceneManager.GetActiveScene().name == "Course2", 5));
            Scenes.RunUntil(() => false, 0.1f);
            Assert.NotNull(GameObject.Find("GameManager").GetComponent<MatchScene>());
            bundle = CMDReadScene.loadedAssetBundle;
            Assert.Equal(new[] { "Course2" }, bundle.GetAllScenePaths());
        });
        Assert.Contains("GET /scenes/Course2.pc.unity3d", web.Output);
        Assert.True(bundle == null, "MatchScene left the bundle loaded");
    }

    // A name without a version throws before any download (LoadFromPC swallows it); a course the server lacks logs
    // 下载失败. The loader stays either way.
    [Fact]
    public void BadNameOrFailedDownloadLoadsNothing()
    {
        using var web = StandIn.Web();
        Run(log => {
            Scenes.Open("Loader");
            Player.Step();
            CMDReadScene loader = UnityEngine.Object.FindObjectOfType<CMDReadScene>();
            Assert.ThrowsAny<Exception>(() => loader.LoadSceneFromServer("Course1.pc"));
            loader.LoadSceneFromServer("Course9.3.pc");
            Assert.True(Scenes.RunUntil(() => log.ToString().Contains("下载失败"), 5));
            Scenes.RunUntil(() => false, 0.1f);
            Assert.Equal("Loader", SceneManager.GetActiveScene().name);
        });
        Assert.DoesNotContain("Course1.pc.unity3d", web.Output);
    }

    // The native exit is left to iOS: on the desktop the scene goes on; loadSingleScene opens the index.
    [Fact]
    public void BootWaitsOnTheDesktopAndOpensTheIndex()
    {
        string output = Run(log => {
            Scenes.Open("Boot", "Course1", "Course2");
            Scenes.RunUntil(() => false, 0.6f);
            Assert.Equal("Boot", SceneManager.GetActiveScene().name);
            UnityEngine.Object.FindObjectOfType<MobileExitScene>().loadSingleScene("2");
            Assert.True(Scenes.RunUntil(() => GameObject.Find("GameManager") != null, 1));
            Assert.Equal(2, SceneManager.GetActiveScene().buildIndex);
        });
        Assert.DoesNotContain("DllNotFoundException", output);
    }
}
