// Stands in for the game server: one match (from the data file) on the match port 8084, the park port 8085 and the
// lobby port 8080. Frames are the game's NetPackage (19-byte header, then a JSON or binary body); replies are
// ResponseData<T> JSON with status 1, or a refusal code that MatchScene.NetworkErrHandler names:
// -1 a new racer entering a running race (the park takes riders any time), -2 the match has ended, -4 the match is full.
// Riders not in the data file are refused with 0. Operator commands on standard input: `stop`, `close`, `drop`.
// --older-entry answers the lobby entry with a plain list of riders (GameManager); --older-data relays rider data
// to the other riders, with speed and cadence first and the rider only in the header (GameManager, RaceManager).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using EvdeDor.Entites;
using UnityEngine;

public class GameServer
{
    class Conn { public NetworkStream stream; public int port, session, userId; public bool member; }

    class Rider
    {
        public RankUser user;
        public Conn conn;
        public bool racer, finished, online;
        public float speed, steer, lapStart, lapDistance;
        public int wayManagerIndex;
        public long sendTime;
    }

    readonly ServerData data;
    readonly MatchData match;
    readonly bool olderEntry, olderData;
    readonly object gate = new object();
    readonly List<Conn> conns = new List<Conn>();
    readonly Dictionary<int, Rider> riders = new Dictionary<int, Rider>();
    readonly Dictionary<int, List<FinalRankUser>> laps = new Dictionary<int, List<FinalRankUser>>();
    int sessions;

    GameServer(ServerData data, bool olderEntry, bool olderData)
    {
        this.data = data;
        match = data.match;
        this.olderEntry = olderEntry;
        this.olderData = olderData;
    }

    public static void Run(Options o, ServerData data)
    {
        GameServer server = new GameServer(data, o.Has("older-entry"), o.Has("older-data"));
        MatchData match = data.match;
        IPAddress host = IPAddress.Parse(o.Get("host", "127.0.0.1"));
        foreach (int port in new[] { 8080, 8084, 8085 }) {
            TcpListener listener = new TcpListener(host, port);
            listener.Start();
            new Thread(() => { while (true) { TcpClient c = listener.AcceptTcpClient(); new Thread(() => server.Serve(c, port)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }
        Program.Log("game", "match " + match.id + " \"" + match.name + "\" on " + host + ":8080/8084/8085; commands: stop, close, drop");
        // A match with startModel 1 starts by itself at its start time.
        new Thread(() => {
            while (true) {
                Thread.Sleep(1000);
                lock (server.gate)
                    if (match.startModel == 1 && match.gameStatus == 0 && server.riders.Values.Any(r => r.racer && r.online)
                        && DateTime.Now >= DateTime.Today + TimeSpan.Parse(match.startTime))
                        server.StartMatch(0);
            }
        }) { IsBackground = true }.Start();
        string line;
        while ((line = Console.ReadLine()) != null)
            lock (server.gate)
                switch (line.Trim()) {
                    case "stop": server.ToAll(MessageType.CMD_GM_GAME_STOP, 0, 0, null); break;
                    case "close": server.ToAll(MessageType.CMD_3D_GAME_EXIT, 0, 0, null); break;
                    // The links are lost as in a crash or an outage: each is reset (RST), not closed.
                    case "drop": foreach (Conn c in server.conns.ToArray()) { c.stream.Socket.LingerState = new LingerOption(true, 0); c.stream.Socket.Close(); } break;
                    case "": break;
                    default: Program.Log("game", "commands: stop, close, drop"); break;
                }
        Thread.Sleep(Timeout.Infinite);
    }

    void Serve(TcpClient client, int port)
    {
        Conn c = new Conn { stream = client.GetStream(), port = port, session = Interlocked.Increment(ref sessions) };
        lock (gate) {
            conns.Add(c);
            Program.Log("game", port + "/s" + c.session + " connected from " + client.Client.RemoteEndPoint);
            Send(c, MessageType.CMD_GM_ACK, 0, 0, null);
        }
        try {
            while (true) {
                NetPackage p = Read(c.stream);
                lock (gate)
                    try {
                        Handle(c, p);
                    } catch (ArgumentException e) {
                        Program.Log("game", "bad packet: " + e.Message);
                    }
            }
        } catch (Exception e) when (e is IOException || e is EndOfStreamException || e is ObjectDisposedException) {
        }
        lock (gate) Dropped(c);
    }

    static NetPackage Read(Stream s)
    {
        byte[] h = new byte[19];
        do s.ReadExactly(h, 0, 1); while (h[0] != 0xBD);
        s.ReadExactly(h, 1, 18);
        NetPackage p = new NetPackage {
            Header = h[0], PackageLength = NetPackage.readInt32(h, 1), SessionId = NetPackage.readInt32(h, 5),
            MessageType = NetPackage.readInt16(h, 9), MessageId = NetPackage.readInt32(h, 11), UserId = NetPackage.readInt32(h, 15)
        };
        if (p.PackageLength > 19) {
            p.ByteData = new byte[p.PackageLength - 19];
            s.ReadExactly(p.ByteData);
        }
        return p;
    }

    // body: a byte[] sent as is, or an object sent as JsonUtility JSON.
    void Send(Conn c, MessageType type, int userId, int messageId, object body)
    {
        NetPackage p = new NetPackage { Header = 0xBD, SessionId = c.session, MessageType = (short)type, MessageId = messageId, UserId = userId };
        if (body is byte[]) p.ByteData = (byte[])body;
        else if (body != null) p.Content = JsonUtility.ToJson(body);
        p.populateNetPackage();
        try {
            c.stream.Write(p.netPackageBytes());
        } catch (Exception e) when (e is IOException || e is ObjectDisposedException) {
        }
        Program.Log("game", "-> " + c.port + "/s" + c.session + " u" + c.userId + " " + type + " u" + userId + " "
            + (body is byte[] ? ((byte[])body).Length + " bytes" : p.Content));
    }

    IEnumerable<Conn> Members() { return conns.Where(m => m.member).ToList(); }

    void ToAll(MessageType type, int userId, int messageId, object body)
    {
        foreach (Conn m in Members()) Send(m, type, userId, messageId, body);
    }

    void ToOthers(int userId, MessageType type, int messageId, object body)
    {
        foreach (Conn m in Members()) if (m.userId != userId) Send(m, type, userId, messageId, body);
    }

    static ResponseData<T> Reply<T>(int status, T data) { return new ResponseData<T> { status = status, data = data }; }

    void Handle(Conn c, NetPackage p)
    {
        if (p.MessageType == 1000) { Program.Log("game", "<- " + c.port + "/s" + c.session + " heartbeat u" + p.UserId); return; }
        byte[] b = p.ByteData ?? new byte[0];
        int uid = p.UserId, mid = p.MessageId;
        MessageType type = (MessageType)p.MessageType;
        bool json = b.Length > 0 && b[0] == '{';
        Program.Log("game", "<- " + c.port + "/s" + c.session + " " + type + " u" + uid + " " + (json ? p.Content : b.Length + " bytes"));
        Rider r;
        riders.TryGetValue(uid, out r);
        switch (type) {
            case MessageType.CMD_3D_GAME_SYNC_TIME: {
                // t3 - t1 is the server clock's offset from the client's, in ms.
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                SyncTime t = new SyncTime();
                if (b.Length >= 8) {
                    long t1 = NetPackage.readInt64(b, 0);
                    t.t1 = (int)(t1 % 86400000);
                    t.t3 = t.t1 + (int)(now - t1);
                } else {
                    // A 4-byte body holds only the client clock's milliseconds within the second.
                    t.t1 = b.Length >= 4 ? NetPackage.readInt32(b, 0) : 0;
                    t.t3 = t.t1 + (DateTime.Now.Millisecond - t.t1 + 1500) % 1000 - 500;
                }
                Send(c, MessageType.CMD_3D_GAME_SYNC_TIME, uid, mid, Reply(1, t));
                break;
            }
            case MessageType.CMD_GM_GAME_ENTRY: // the lobby (and GameManager)
            case MessageType.CMD_3D_GAME_ENTRY: // the race: playType 1 racer, 2 observer
            case MessageType.CMD_GM_GAME_READY:
                Enter(c, uid, mid, type, JsonUtility.FromJson<Game3DDataReq>(p.Content));
                break;
            case MessageType.CMD_GM_GAME_START:
                if (match.gameStatus == 0 && uid == match.userId) StartMatch(mid);
                else if (match.gameStatus == 1) Send(c, MessageType.CMD_GM_GAME_START, uid, mid, null);
                else Program.Log("game", "start refused: u" + uid + " is not the owner u" + match.userId + " of a waiting match");
                break;
            case MessageType.CMD_GM_GAME_DATA:
            case MessageType.CMD_GM_GAME_POSITION:
                if (r == null || b.Length < 48) break;
                Keep(r, b, type == MessageType.CMD_GM_GAME_POSITION);
                if (type == MessageType.CMD_GM_GAME_DATA && olderData) ToOthers(uid, MessageType.CMD_GM_GAME_DATA, mid, Relay(r));
                else if (type == MessageType.CMD_GM_GAME_DATA) ToAll(MessageType.CMD_GM_GAME_DATA, uid, mid, Relay(r));
                break;
            case MessageType.CMD_3D_GAME_RANK_LIST:
                Send(c, type, uid, mid, Reply(1, match.matchType == 2 ? LapRanking() : Ranking()));
                break;
            case MessageType.CMD_3D_GAME_RANK:
                Send(c, type, uid, mid, Reply(1, match.matchType == 2 ? LapRanking() : Ranking()));
                break;
            case MessageType.CMD_GM_GAME_FINISHED: {
                if (r == null || b.Length < 8) break;
                r.finished = true;
                r.user.raceTime = NetPackage.readFloat(b, 4);
                r.user.arrivedTime = DateTime.Now.ToString("HH:mm:ss");
                List<FinalRankUser> ranking = Ranking();
                Send(c, MessageType.CMD_GM_GAME_FINISHED, uid, mid, Reply(1, new GameFinishedInfo { ranking = ranking }));
                Send(c, MessageType.CMD_3D_GAME_RANK, uid, mid, Reply(1, ranking));
                CheckFinished(mid);
                break;
            }
            case MessageType.CMD_3D_GAME_LOOP_FINISHED: { // a park lap: int32 match, float race time at the lap's end
                if (r == null || b.Length < 8) break;
                float end = NetPackage.readFloat(b, 4);
                if (!laps.ContainsKey(uid)) laps[uid] = new List<FinalRankUser>();
                FinalRankUser lap = Final(r.user, laps[uid].Count + 1, end - r.lapStart, r.user.distance - r.lapDistance);
                lap.created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                laps[uid].Add(lap);
                r.lapStart = end;
                r.lapDistance = r.user.distance;
                Send(c, MessageType.CMD_3D_GAME_LOOP_FINISHED, uid, mid, Reply(1, Records(uid)));
                ToAll(MessageType.CMD_GM_GAME_LOOP_RANK, uid, mid, Reply(1, LapRanking()));
                break;
            }
            case MessageType.CMD_3D_GAME_RECORDS:
                Send(c, type, uid, mid, Reply(1, Records(uid)));
                break;
            case MessageType.CMD_GM_GAME_EXIT: {
                RankUser leaver = r != null ? r.user : data.Rider(uid) ?? new RankUser { userId = uid };
                // The park's exit posts its record and then quits by itself: only the others hear of it.
                if (r != null && r.racer && match.matchType == 2) ToOthers(uid, MessageType.CMD_GM_GAME_EXIT, mid, Reply(1, leaver));
                else if (r != null && r.racer) ToAll(MessageType.CMD_GM_GAME_EXIT, uid, mid, Reply(1, leaver));
                else if (match.matchType != 2) Send(c, MessageType.CMD_GM_GAME_EXIT, uid, mid, Reply(1, leaver));
                if (r == null) break;
                riders.Remove(uid);
                Left(r, mid);
                break;
            }
            case MessageType.CMD_GM_GAME_RESTART:
                if (uid != match.userId) {
                    Program.Log("game", "restart refused: u" + uid + " is not the owner u" + match.userId);
                    break;
                }
                match.gameStatus = 0;
                foreach (Rider x in riders.Values) {
                    x.finished = false;
                    x.speed = x.steer = x.lapStart = x.lapDistance = x.user.distance = x.user.raceTime = x.user.loopTime = 0;
                    x.user.p = x.user.forward = Vector3.zero;
                    x.user.currentWaypointIndex = 0;
                    x.user.arrivedTime = "";
                }
                ToAll(MessageType.CMD_GM_GAME_RESTART, uid, mid, null);
                break;
        }
    }

    void Enter(Conn c, int uid, int mid, MessageType type, Game3DDataReq req)
    {
        bool lobby = type == MessageType.CMD_GM_GAME_ENTRY, ready = type == MessageType.CMD_GM_GAME_READY;
        bool racer = !lobby && (ready || req.playType != 2);
        RankUser known = data.Rider(uid);
        Rider r;
        riders.TryGetValue(uid, out r);
        bool newcomer = r == null || (racer && !r.racer);
        int taken = lobby ? riders.Count : riders.Values.Count(x => x.racer);
        int status = known == null ? 0
            : match.gameStatus == 2 ? -2
            : newcomer && (lobby || racer) && taken >= match.spawnPoints ? -4
            : racer && r == null && match.gameStatus == 1 && match.matchType != 2 ? -1
            : 1;
        c.userId = uid;
        if (status == 1) {
            c.member = true;
            if (lobby || racer) {
                bool joined = newcomer || !r.online;
                if (r == null) riders[uid] = r = new Rider { user = (RankUser)known.Clone() };
                if (req.devices != null && req.devices.Length > 0) r.user.devices = req.devices;
                r.conn = c;
                r.online = true;
                r.user.status = UserOnlineStatus.ONLINE;
                r.racer |= racer;
                if (ready) ToOthers(uid, MessageType.CMD_GM_GAME_READY, mid, Reply(1, r.user));
                else if (lobby) ToOthers(uid, MessageType.CMD_GM_GAME_ENTRY, mid, Reply(1, r.user));
                else if (joined) {
                    ToOthers(uid, MessageType.CMD_GM_GAME_SPAWN, mid, Reply(1, r.user));
                    if (match.gameStatus == 1)
                        ToOthers(uid, MessageType.CMD_GM_GAME_REFRESH_PLAYERS, mid, Reply(1, new RefreshData { appened = new List<RankUser> { r.user }, removed = new List<RankUser>() }));
                }
            }
        } else {
            Program.Log("game", "entry of u" + uid + " refused with " + status);
        }
        List<RankUser> list = status != 1 ? new List<RankUser>() : riders.Values.Where(x => x.online && (lobby || x.racer)).Select(x => x.user).ToList();
        if (ready) Send(c, MessageType.CMD_3D_GAME_READY, uid, mid, Reply(status, list));
        else if (lobby && olderEntry) Send(c, MessageType.CMD_3D_GAME_ENTRY, uid, mid, Reply(status, list));
        else Send(c, MessageType.CMD_3D_GAME_ENTRY, uid, mid, Reply(status, new EntryGameData { matchInfo = match, playerList = list }));
    }

    void StartMatch(int mid)
    {
        match.gameStatus = 1;
        Program.Log("game", "match " + match.id + " running");
        ToAll(MessageType.CMD_GM_GAME_START, match.userId, mid, null);
    }

    // 603 (MatchScene 88 bytes, RaceManager 60, GameManager 48) and CMD_GM_GAME_POSITION: int32 match, speed, cadence,
    // steer, distance, position xyz, rotation xyzw, forward xyz, int32 waypoint; then 603 has heart, race time, power,
    // loop time, int64 send time, and the position packet the way manager index.
    void Keep(Rider r, byte[] b, bool position)
    {
        Func<int, float> f = i => NetPackage.readFloat(b, i);
        r.speed = f(4);
        r.user.cadence = f(8);
        r.steer = f(12);
        r.user.distance = f(16);
        r.user.p = new Vector3(f(20), f(24), f(28));
        r.user.rotation = new Quaternion(f(32), f(36), f(40), f(44));
        if (b.Length >= 60) r.user.forward = new Vector3(f(48), f(52), f(56));
        if (b.Length >= 64) r.user.currentWaypointIndex = NetPackage.readInt32(b, 60);
        if (position && b.Length >= 68) r.wayManagerIndex = NetPackage.readInt32(b, 64);
        if (!position && b.Length >= 88) {
            r.user.raceTime = f(68);
            r.user.loopTime = f(76);
            r.sendTime = NetPackage.readInt64(b, 80);
        } else if (!position) {
            r.sendTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        r.racer = true;
    }

    // What NetworkAgent and GameRacer read: int32 rider, speed, cadence, steer, distance, position xyz, forward xyz,
    // int32 waypoint, int32 way manager index, int64 send time (--older-data: without the leading rider).
    byte[] Relay(Rider r)
    {
        byte[] b = new byte[olderData ? 56 : 60];
        int o = olderData ? 0 : NetPackage.writeInt32(r.user.userId, b, 0);
        foreach (float v in new[] { r.speed, r.user.cadence, r.steer, r.user.distance, r.user.p.x, r.user.p.y, r.user.p.z, r.user.forward.x, r.user.forward.y, r.user.forward.z })
            o = NetPackage.writeFloat(v, b, o);
        o = NetPackage.writeInt32(r.user.currentWaypointIndex, b, o);
        o = NetPackage.writeInt32(r.wayManagerIndex, b, o);
        NetPackage.writeInt64(r.sendTime, b, o);
        return b;
    }

    void Dropped(Conn c)
    {
        conns.Remove(c);
        Program.Log("game", c.port + "/s" + c.session + " u" + c.userId + " disconnected");
        Rider r;
        if (!riders.TryGetValue(c.userId, out r) || r.conn != c) return;
        r.online = false;
        r.user.status = UserOnlineStatus.OFFLINE;
        Game3DData d = new Game3DData { userId = r.user.userId, distance = r.user.distance, raceTime = r.user.raceTime, position = r.user.p, forward = r.user.forward, rotation = r.user.rotation };
        ToOthers(r.user.userId, MessageType.CMD_GM_GAME_OFFLINE, 0, Reply(1, d));
        Left(r, 0);
    }

    void Left(Rider r, int mid)
    {
        if (match.gameStatus == 1 && r.racer)
            ToOthers(r.user.userId, MessageType.CMD_GM_GAME_REFRESH_PLAYERS, mid, Reply(1, new RefreshData { appened = new List<RankUser>(), removed = new List<RankUser> { r.user } }));
        CheckFinished(mid);
    }

    void CheckFinished(int mid)
    {
        List<Rider> racing = riders.Values.Where(x => x.racer && x.online).ToList();
        if (match.gameStatus == 2 || racing.Count == 0 || racing.Any(x => !x.finished)) return;
        match.gameStatus = 2;
        Program.Log("game", "match " + match.id + " ended");
        ToAll(MessageType.CMD_3D_GAME_FINISHED, 0, mid, Reply(1, Ranking()));
    }

    // Racers: the finished ones by time, then the others by distance.
    List<FinalRankUser> Ranking()
    {
        return riders.Values.Where(x => x.racer).OrderBy(x => !x.finished).ThenBy(x => x.finished ? x.user.raceTime : 0).ThenByDescending(x => x.user.distance)
            .Select((x, i) => Final(x.user, i + 1, x.user.raceTime, x.user.distance)).ToList();
    }

    // Each rider's best park lap, fastest first.
    List<FinalRankUser> LapRanking()
    {
        return laps.Values.Select(l => l.OrderBy(x => x.raceTime).First()).OrderBy(x => x.raceTime)
            .Select((x, i) => { FinalRankUser f = Final(x, i + 1, x.raceTime, x.distance); f.created = x.created; return f; }).ToList();
    }

    // The rider's laps and the week rank of the rider's best lap (0: none).
    LoopRecordsResp Records(int uid)
    {
        List<FinalRankUser> mine;
        laps.TryGetValue(uid, out mine);
        return new LoopRecordsResp { records = mine ?? new List<FinalRankUser>(), rank = LapRanking().FindIndex(x => x.userId == uid) + 1 };
    }

    FinalRankUser Final(RankUser u, int rank, float raceTime, float distance)
    {
        FinalRankUser f = new FinalRankUser {
            userId = u.userId, nickname = u.nickname, headimg = u.headimg, sex = u.sex, score = u.score, grade = u.grade,
            p = u.p, forward = u.forward, rotation = u.rotation, arrivedTime = u.arrivedTime, status = u.status, cadence = u.cadence,
            currentWaypointIndex = u.currentWaypointIndex, devices = u.devices, loopTime = u.loopTime,
            rank = rank, matchId = match.id, raceTime = raceTime, distance = distance, speed = raceTime > 0 ? distance / raceTime * 3.6f : 0
        };
        foreach (int d in u.devices ?? new int[0]) if (d >= 31 && d <= 33) f.deviceZq = d - 30; // X3, X5, X7 (TopRankControl2)
        return f;
    }
}
