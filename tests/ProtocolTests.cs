/*
 * Checks the game server's NetPackage framing and the device link's ClientPacket framing: a byte
 * round trip, and then the two readers, GameNetwork and SocketHelper, over loopback. In the reader
 * tests, Serve runs on its own thread, waits until the client's handler reports CONNECTED, and
 * writes chunks cut at odd offsets, so frames arrive split and joined. The handlers run on the
 * reader's thread and fill concurrent queues, which WaitFor polls. The last tests cover a server
 * close, a handler that throws, and a refused connect, each followed by sends that must not throw.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvdeDor.Entites;
using RacingGameKit.Helpers;
using Xunit;

// The wire formats: the game server's NetPackage frames and the device link's client frames.
public class ProtocolTests
{
    /// <summary>
    /// Fixed session, message and user ids, so a parsed copy can be compared field by field.
    /// </summary>
    static NetPackage Package(short type, string body)
    {
        var p = new NetPackage { Header = 0xBD, SessionId = 7, MessageType = type, MessageId = 9, UserId = 42, Content = body };
        return p.populateNetPackage();
    }

    static byte[] ClientFrame(byte type, string body)
    {
        // The length is 6 plus the body's UTF-8 byte count, not its character count;
        // "{\"matchId\":0}" is 13 bytes, giving 19.
        int len = 6 + Encoding.UTF8.GetByteCount(body);
        return new ClientPacket { head = 0xBD, length = len, type = type, data = body }.netPackageBytes();
    }

    // Accepts one connection on loopback and, once the game side reports it connected, writes the chunks
    // with pauses, so they arrive split.
    static void Serve(TcpListener listener, ManualResetEventSlim connected, params byte[][] chunks)
    {
        // Serves a single connection and closes it when Serve returns.
        using var client = listener.AcceptTcpClient();
        client.NoDelay = true;
        // Waits up to 5 seconds for CONNECTED, then another 200 ms, before writing anything.
        connected.Wait(5000);
        Thread.Sleep(200);
        var stream = client.GetStream();
        // NoDelay and the pause after each chunk keep the chunks apart on the wire.
        foreach (var chunk in chunks) { stream.Write(chunk, 0, chunk.Length); stream.Flush(); Thread.Sleep(150); }
        // The last pause gives the client time to read the final chunk before the link closes.
        Thread.Sleep(300);
    }

    /// <summary>
    /// Polls for up to 100 × 50 ms = 5 seconds, then returns whatever has been queued, even if that
    /// is fewer than count, so the assertions report the shortfall.
    /// </summary>
    static T[] WaitFor<T>(ConcurrentQueue<T> queue, int count)
    {
        for (int i = 0; i < 100 && queue.Count < count; i++) Thread.Sleep(50);
        return queue.ToArray();
    }

    [Fact]
    public void NetPackageBytesParseBack()
    {
        var sent = Package((short)MessageType.CMD_3D_GAME_ENTRY, "{\"status\":1}");
        byte[] bytes = sent.netPackageBytes();
        // A 19-byte header plus the 12 bytes of "{\"status\":1}".
        Assert.Equal(19 + 12, bytes.Length);
        // After 0xBD, the next four bytes hold the total length, 31, high byte first.
        Assert.Equal(new byte[] { 0xBD, 0, 0, 0, 31 }, bytes.Take(5).ToArray());
        var got = NetPackage.parse(bytes);
        Assert.Equal((sent.SessionId, sent.MessageType, sent.MessageId, sent.UserId, sent.Content),
            (got.SessionId, got.MessageType, got.MessageId, got.UserId, got.Content));
        // Eighteen bytes, one short of the header, parse with no content.
        Assert.Null(NetPackage.parse(bytes.Take(18).ToArray()).Content);
    }

    [Fact]
    public void GameNetworkRaisesOneEventPerFrameSplitOrJoined()
    {
        byte[] a = Package(601, "{\"a\":1}").netPackageBytes();
        byte[] b = Package(602, "").netPackageBytes();
        byte[] c = Package(603, "{\"c\":3}").netPackageBytes();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var connected = new ManualResetEventSlim();
        // The chunks are: a's first 3 bytes; its next 20; the rest of a together with all of b and
        // c's first 10 bytes; then the rest of c. So a header is split, and one read carries parts
        // of three frames.
        var server = new Thread(() => Serve(listener, connected, a.Take(3).ToArray(), a.Skip(3).Take(20).ToArray(),
            a.Skip(23).Concat(b).Concat(c.Take(10)).ToArray(), c.Skip(10).ToArray()));
        server.Start();
        var frames = new ConcurrentQueue<NetPackage>();
        var network = new GameNetwork();
        // CONNECTED releases Serve; data frames are queued in arrival order.
        network.ReciviedEvent += (s, e) => { if (e.DataType == DataType.DATA) frames.Enqueue(e.Data); else if (e.State == NetworkState.CONNECTED) connected.Set(); };
        network.connect("127.0.0.1", port);
        var got = WaitFor(frames, 3);
        server.Join();
        listener.Stop();
        Assert.Equal(new short[] { 601, 602, 603 }, got.Select(f => f.MessageType).ToArray());
        // The frame sent with an empty body comes back with null Content.
        Assert.Equal(new[] { "{\"a\":1}", null, "{\"c\":3}" }, got.Select(f => f.Content).ToArray());
    }

    [Fact]
    public void SocketHelperRaisesOneEventPerClientFrameSplitOrJoined()
    {
        byte[] login = ClientFrame(1, "{\"matchId\":0}");
        byte[] spd = ClientFrame(2, "{\"speed\":25.5}");
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var connected = new ManualResetEventSlim();
        // login is 19 bytes, cut at 4 and then after 8 more. The third chunk carries its last 7
        // bytes, a whole 20-byte spd frame and 7 bytes of a second spd; the last chunk ends that
        // second frame.
        var server = new Thread(() => Serve(listener, connected, login.Take(4).ToArray(), login.Skip(4).Take(8).ToArray(),
            login.Skip(12).Concat(spd).Concat(spd.Take(7)).ToArray(), spd.Skip(7).ToArray()));
        server.Start();
        var frames = new ConcurrentQueue<ClientPacket>();
        var helper = new SocketHelper();
        helper.ReciviedEvent += (s, e) => { if (e.DataType == DataType.DATA) frames.Enqueue(e.Data); else if (e.State == NetworkState.CONNECTED) connected.Set(); };
        helper.connect("127.0.0.1", port);
        var got = WaitFor(frames, 3);
        server.Join();
        listener.Stop();
        // spd is sent twice, so three frames arrive from two distinct bodies.
        Assert.Equal(new byte[] { 1, 2, 2 }, got.Select(f => f.type).ToArray());
        Assert.Equal(new[] { "{\"matchId\":0}", "{\"speed\":25.5}", "{\"speed\":25.5}" }, got.Select(f => f.data).ToArray());
    }

    // The server closing the link (a 0-byte read) is reported as NOCONNECT, and a send after that does nothing.
    [Fact]
    public void GameNetworkReportsTheServersCloseAndSendsNoMore()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var states = new ConcurrentQueue<NetworkState>();
        var network = new GameNetwork();
        network.ReciviedEvent += (s, e) => { if (e.DataType == DataType.STATE) states.Enqueue(e.State); };
        network.connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        // Accepting and then closing at once gives the client's read 0 bytes.
        listener.AcceptTcpClient().Close();
        listener.Stop();
        // CONNECTED may be queued first, so only the presence of NOCONNECT is checked.
        Assert.Contains(NetworkState.NOCONNECT, WaitFor(states, 2));
        Assert.False(network.IsConnected);
        // The send after the close must return without throwing.
        network.SendMessage("{}");
    }

    // A handler that throws stops the reader: the link is reported lost (the network dialog), not left up in silence.
    [Fact]
    public void GameNetworkReportsTheLinkLostWhenAHandlerThrows()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var connected = new ManualResetEventSlim();
        var server = new Thread(() => Serve(listener, connected, Package(601, "{}").netPackageBytes()));
        server.Start();
        var states = new ConcurrentQueue<NetworkState>();
        var network = new GameNetwork();
        network.ReciviedEvent += (s, e) => {
            // Throwing on data; the CONNECTED state is kept out of states, so only the state that
            // follows the throw is collected.
            if (e.DataType == DataType.DATA) throw new InvalidOperationException("handler");
            if (e.State == NetworkState.CONNECTED) connected.Set(); else states.Enqueue(e.State);
        };
        network.connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        var got = WaitFor(states, 1);
        server.Join();
        listener.Stop();
        // Exactly one further state: the link reported lost.
        Assert.Equal(new[] { NetworkState.LOSTCONNECTED }, got);
        Assert.False(network.IsConnected);
    }

    // With no platform app listening the connect is refused and returns false; a send once closed does nothing.
    [Fact]
    public void SocketHelperReportsARefusedConnectAndSendsNothingOnceClosed()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The port was free a moment ago and nothing listens on it now, so the connect is refused.
        listener.Stop();
        var helper = new SocketHelper();
        Assert.False(helper.connect("127.0.0.1", port));
        // After Closed, both SendMessage overloads (string and raw bytes) must return without
        // throwing.
        helper.Closed();
        helper.SendMessage("{\"slope\":0}");
        helper.SendMessage(ClientFrame(3, "{\"slope\":0}"));
    }
}
