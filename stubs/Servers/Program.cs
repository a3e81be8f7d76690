// Starts one of the stand-ins for the outside programs the game talks to (none of them is here):
// `platform` for the rider's platform app, `game` for the game server, `web` for the web server.
// Their shared pieces: the command-line options, the data file, and the printed log lines.
using System;
using System.Collections.Generic;
using System.IO;
using EvdeDor.Entites;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        Options o = new Options(args);
        ServerData data = ServerData.Load(o.Get("data", Path.Combine(AppContext.BaseDirectory, "data.json")));
        switch (args.Length > 0 ? args[0] : "") {
            case "platform": PlatformApp.Run(o, data); return 0;
            case "game": GameServer.Run(o, data); return 0;
            case "web": WebServer.Run(o, data); return 0;
        }
        Console.Error.WriteLine("usage: platform [--host h] [--port p] [--user id] [--match id] [--match-type n] [--ride file|-] [--data file]\n"
            + "       game [--host h] [--data file] [--older-entry] [--older-data]\n"
            + "       web [--host h] [--port p] [--data file]");
        return 1;
    }

    public static void Log(string who, string text)
    {
        if (text.Length > 600) text = text.Substring(0, 600) + "...";
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " [" + who + "] " + text);
    }
}

// `--name value` pairs; a name followed by another option or by nothing is a flag.
public class Options
{
    readonly Dictionary<string, string> values = new Dictionary<string, string>();

    public Options(string[] args)
    {
        for (int i = 1; i < args.Length; i++)
            if (args[i].StartsWith("--"))
                values[args[i].Substring(2)] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
    }

    public bool Has(string name) { return values.ContainsKey(name); }
    public string Get(string name, string otherwise) { return Has(name) ? values[name] : otherwise; }
    public int Int(string name, int otherwise) { return Has(name) ? int.Parse(values[name]) : otherwise; }
}

// The data file (data.json): the riders, the one match, its notices, the course names and the records' signing salt.
[Serializable]
public class ServerData
{
    public string signSalt;
    public MatchData match;
    public List<RankUser> riders;
    public List<MatchNotice> notices;
    public List<string> courses;

    public static ServerData Load(string path)
    {
        return JsonUtility.FromJson<ServerData>(File.ReadAllText(path));
    }

    public RankUser Rider(int userId)
    {
        return riders.Find(u => u.userId == userId);
    }
}

[Serializable]
public class MatchData : MatchInfo
{
    public int id;
}

[Serializable]
public class MatchNotice : NoticeData
{
    public int matchId;
}
