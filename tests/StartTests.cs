using System;
using System.IO;
using UnityEngine;
using Xunit;

// The start builds each scene as its scene file held it; the scripts' Awake, Start and first frames run on it.
// (The boot scene and the race scene, which opens from the lobby, have their own tests.)
public class StartTests
{
    [Theory]
    [InlineData("Loader", "Canvas")]
    [InlineData("Ready", "Canvas/StartButton")]
    [InlineData("Course1", "GameManager")]
    [InlineData("Game", "Canvas")]
    [InlineData("Test", "Canvas/CreatePlayersButton")]
    public void SceneOpensWithoutException(string scene, string shown)
    {
        var log = new StringWriter();
        bool found;
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try {
            Scenes.Open(scene, "Course1", "Course2");
            Scenes.RunUntil(() => false, 1);
            found = GameObject.Find(shown) != null;
        } finally {
            Console.SetOut(console);
            Player.Reset();
        }
        Assert.DoesNotContain("[exception]", log.ToString());
        Assert.True(found, shown + " missing");
    }
}
