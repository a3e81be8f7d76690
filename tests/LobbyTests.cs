using System;
using System.IO;
using System.Net.Sockets;
using EvdeDor.Entites;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The lobby (ReadyScene) as the start builds it, against the stand-in platform, game and web servers.
public class LobbyTests
{
    const string Row = "Canvas/PlayerList/1"; // a row is named after its rider's id

    static int Rows() => GameObject.Find("Canvas/PlayerList").transform.childCount;

    static void Run(Action<StandIn> test, params string[] gameOptions)
    {
        using var game = StandIn.Game(gameOptions);
        using var web = StandIn.Web();
        using var platform = StandIn.Platform("--ride", "/dev/null");
        try {
            Scenes.Open("Ready", "Course1");
            test(game);
        } finally {
            NetworkManager.getInstance().Close();
            Player.Reset();
        }
    }

    // A second game-server connection, as another rider's game: reads the ACK, then sends one package.
    static TcpClient Rider(int userId, short type, byte[] body)
    {
        var client = new TcpClient("127.0.0.1", 8080);
        client.GetStream().ReadExactly(new byte[19]);
        var p = new NetPackage { Header = 0xBD, MessageType = type, UserId = userId, ByteData = body };
        client.GetStream().Write(p.populateNetPackage().netPackageBytes());
        return client;
    }

    [Fact]
    public void FillsWaitingListFromEntryReply()
    {
        Run(game => {
            Assert.True(Scenes.RunUntil(() => Scenes.Text("Canvas/BulletIn") != "" && GameObject.Find(Row + "/Avatar").GetComponent<UnityEngine.UI.Image>().sprite.name != "Avatar", 10));
            Assert.Equal(1, Rows());
            Assert.Equal("Alice", Scenes.Text(Row + "/Name"));
            Assert.Equal("3段", Scenes.Text(Row + "/Level"));
            Assert.Equal("avatar-1-64x64.png", GameObject.Find(Row + "/Avatar").GetComponent<UnityEngine.UI.Image>().sprite.name);
            Assert.Equal("Evening Criterium", Scenes.Text("Canvas/MatchTitle"));
            Assert.Equal("map-7-320x180.png", GameObject.Find("Canvas/Map").GetComponent<UnityEngine.UI.Image>().sprite.name);
            Assert.Equal("Two laps; the owner starts the race.", Scenes.Text("Canvas/BulletIn"));
            GameObject.Find("Canvas/PlayerList").GetComponent<PlayerListController>().removeObj(new User { userId = 1 });
            Player.Step();
            Assert.Equal(0, Rows());
        });
    }

    // The device's address comes by message (clientMessage) after the start, once the link to the first address (no
    // platform there) has failed: the lobby links and enters once, one row.
    [Fact]
    public void LateDeviceAddressEntersOnce()
    {
        string device = Host.Settings.DeviceHost;
        Host.Settings.DeviceHost = "127.0.0.3";
        try {
            Run(game => {
                Player.Step();
                Assert.True(Scenes.RunUntil(() => NetworkManager.getInstance().ClientState == NetworkState.NOCONNECT, 5));
                Scenes.RunUntil(() => false, 0.2f);
                UnityEngine.Object.FindObjectOfType<ReadyScene>().clientMessage("127.0.0.1");
                Assert.True(Scenes.RunUntil(() => Scenes.Text("Canvas/BulletIn") != "", 10));
                Scenes.RunUntil(() => false, 1);
                Assert.Equal(1, Rows());
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(game.Output, "8080/s\\d+ connected from"));
            });
        } finally { Host.Settings.DeviceHost = device; }
    }

    // Another rider's entry (CMD_GM_GAME_ENTRY) adds a row, its drop (CMD_GM_GAME_OFFLINE) removes it, and the
    // owner's start (CMD_GM_GAME_START) opens build index 1.
    [Fact]
    public void OthersComeAndGoAndServerStartOpensCourse()
    {
        Run(game => {
            Assert.True(Scenes.RunUntil(() => Rows() == 1 && Scenes.Text("Canvas/BulletIn") != "")); // the ring is gone
            using (Rider(2, 605, System.Text.Encoding.UTF8.GetBytes("{}")))
                Assert.True(Scenes.RunUntil(() => Rows() == 2 && GameObject.Find("Canvas/PlayerList").transform.GetChild(1).Find("Name").GetComponent<UnityEngine.UI.Text>().text == "Bruno", 5));
            Assert.True(Scenes.RunUntil(() => Rows() == 1, 5));
            using (Rider(1, 601, new byte[4]))
                Assert.True(Scenes.RunUntil(() => SceneManager.GetActiveScene().buildIndex == 1, 5));
            // The gone lobby hears nothing more: the course's own device link stays up.
            Scenes.RunUntil(() => false, 1);
            Assert.Equal(NetworkState.CONNECTED, NetworkManager.getInstance().ClientState);
        });
    }

    // A refused entry (here the match is full: -4) closes the links and leaves the start button without effect.
    [Fact]
    public void RefusedEntryLeavesStartDisabled()
    {
        string data = Path.GetTempFileName();
        File.WriteAllText(data, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")).Replace("\"spawnPoints\": 4", "\"spawnPoints\": 0"));
        try {
            Run(game => {
                Assert.True(Scenes.RunUntil(() => game.Output.Contains("refused with -4"), 5));
                Assert.True(Scenes.RunUntil(() => NetworkManager.getInstance().ServerState == NetworkState.NOCONNECT, 1));
                Player.Execute("click Canvas/StartButton");
                Scenes.RunUntil(() => false, 0.2f);
                Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
                Assert.Equal(0, Rows());
            }, "--data", data);
        } finally {
            File.Delete(data);
        }
    }
}
