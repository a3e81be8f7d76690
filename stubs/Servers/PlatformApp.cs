// Stands in for the rider's platform app (the device link): one rider per instance, listening on an address and port.
// On each connection it sends the login (type 1 MessageData: the rider, the match, the devices), then once a second
// the next reading of the ride given as input (lines "speed cadence heart power") as type 2 SPD to every open
// connection, and prints what the game sends back (type 3, the road slope).
// Frame (ClientPacket, SocketHelper): 0xBD, int32 total length big-endian, type byte, UTF-8 body.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EvdeDor.Entites;
using UnityEngine;

public static class PlatformApp
{
    static readonly List<NetworkStream> open = new List<NetworkStream>();

    public static void Run(Options o, ServerData data)
    {
        RankUser user = o.Has("user") ? data.Rider(o.Int("user", 0)) : data.riders[0];
        if (user == null) throw new ArgumentException("no rider " + o.Get("user", "") + " in the data file");
        MessageData login = new MessageData {
            user = user, matchId = o.Int("match", data.match.id), matchType = o.Int("match-type", data.match.matchType), devices = user.devices
        };
        string ridePath = o.Get("ride", "-");
        TextReader ride = ridePath == "-" ? Console.In : File.OpenText(ridePath);

        TcpListener listener = new TcpListener(IPAddress.Parse(o.Get("host", "127.0.0.1")), o.Int("port", 8721));
        listener.Start();
        Program.Log("platform", "rider " + user.userId + " " + user.nickname + " listening on " + listener.LocalEndpoint + ", match " + login.matchId);
        new Thread(() => {
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                NetworkStream stream = client.GetStream();
                Program.Log("platform", "game connected from " + client.Client.RemoteEndPoint);
                lock (open) {
                    Send(stream, 1, JsonUtility.ToJson(login));
                    open.Add(stream);
                    Monitor.PulseAll(open);
                }
                new Thread(() => Receive(stream)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();

        // The ride starts with the first connection.
        lock (open) while (open.Count == 0) Monitor.Wait(open);
        string line;
        while ((line = ride.ReadLine()) != null) {
            string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 0 || f[0].StartsWith("#")) continue;
            SPD spd = new SPD(Number(f, 0), Number(f, 1), (int)Number(f, 2), (int)Number(f, 3));
            lock (open) foreach (NetworkStream s in open.ToArray()) Send(s, 2, JsonUtility.ToJson(spd));
            Thread.Sleep(1000);
        }
        Program.Log("platform", "ride ended");
        Thread.Sleep(Timeout.Infinite);
    }

    static float Number(string[] f, int i)
    {
        return i < f.Length ? float.Parse(f[i], CultureInfo.InvariantCulture) : 0;
    }

    static void Send(NetworkStream stream, byte type, string json)
    {
        ClientPacket packet = new ClientPacket { head = 0xBD, type = type, data = json, length = 6 + Encoding.UTF8.GetByteCount(json) };
        try {
            stream.Write(packet.netPackageBytes());
            Program.Log("platform", "-> type " + type + " " + json);
        } catch (Exception e) {
            Program.Log("platform", "send failed: " + e.Message);
            open.Remove(stream);
        }
    }

    static void Receive(NetworkStream stream)
    {
        byte[] head = new byte[6];
        try {
            while (true) {
                do stream.ReadExactly(head, 0, 1); while (head[0] != 0xBD);
                stream.ReadExactly(head, 1, 5);
                byte[] body = new byte[Math.Max(0, NetPackage.readInt32(head, 1) - 6)];
                stream.ReadExactly(body);
                Program.Log("platform", "<- type " + head[5] + " " + Encoding.UTF8.GetString(body).TrimEnd('\0'));
            }
        } catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException) {
        }
        lock (open) open.Remove(stream);
        Program.Log("platform", "game disconnected");
    }
}
