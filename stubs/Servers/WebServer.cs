// Stands in for the web server: /bikegame/index.php with t=getMatchNotice&match_id= (the match's notices as
// HttpResponse<List<NoticeData>>), t=getMessage (the same; the game sends "t=getMessage=<match>"), and t=addQXRecord
// (a ride record, form POST, signed the way MatchScene.ReportGameResult signs it: kept, printed, answered with a
// JSON status); /scenes/<name>.<platform>.unity3d (a course bundle: the engine stand-in's AssetBundle is the scene
// name as text; 404 for a name that is not a course in the data file); and any .png/.jpg path (a blank PNG whose
// size is the path's "<width>x<height>", else 64x64).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using EvdeDor.Entites;
using UnityEngine;

public static class WebServer
{
    static readonly List<NameValueCollection> records = new List<NameValueCollection>();

    public static void Run(Options o, ServerData data)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://" + o.Get("host", "127.0.0.1") + ":" + o.Int("port", 8000) + "/");
        listener.Start();
        Program.Log("web", "listening on " + listener.Prefixes.First());
        while (true) {
            HttpListenerContext context = listener.GetContext();
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            Program.Log("web", "<- " + request.HttpMethod + " " + request.RawUrl + (body.Length > 0 ? " " + body : ""));
            int status = 200;
            string type = "application/json";
            byte[] answer;
            string path = request.Url.AbsolutePath, t = request.QueryString["t"] ?? "";
            Match scene = Regex.Match(path, @"^/scenes/([^/.]+)\.([^/.]+)\.unity3d$");
            Match size = Regex.Match(path, @"(\d+)x(\d+)");
            if (path == "/bikegame/index.php" && t == "addQXRecord") {
                answer = Json(AddRecord(HttpUtility.ParseQueryString(body), data.signSalt));
            } else if (path == "/bikegame/index.php" && (t == "getMatchNotice" || t.StartsWith("getMessage"))) {
                string id = t.StartsWith("getMessage=") ? t.Substring(11) : request.QueryString["match_id"];
                List<NoticeData> notices = data.notices.Where(n => n.matchId + "" == id).Select(n => new NoticeData { content = n.content }).ToList();
                answer = Json(new HttpResponse<List<NoticeData>> { data = notices });
            } else if (scene.Success && data.courses.Contains(scene.Groups[1].Value)) {
                type = "application/octet-stream";
                answer = Encoding.UTF8.GetBytes(scene.Groups[1].Value + "\n");
            } else if (Regex.IsMatch(path, @"\.(png|jpe?g)$")) {
                type = "image/png";
                answer = Png(size.Success ? int.Parse(size.Groups[1].Value) : 64, size.Success ? int.Parse(size.Groups[2].Value) : 64);
            } else {
                status = 404;
                type = "text/plain";
                answer = Encoding.UTF8.GetBytes("not found");
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer);
            context.Response.Close();
            Program.Log("web", "-> " + status + " " + type + " " + (type == "application/json" ? Encoding.UTF8.GetString(answer) : answer.Length + " bytes"));
        }
    }

    static byte[] Json(object o)
    {
        return Encoding.UTF8.GetBytes(JsonUtility.ToJson(o));
    }

    // uniqueid = md5(user_id + total_miles + target_id + type + timestamp + salt), lower-case hex.
    static ResponseData<int> AddRecord(NameValueCollection form, string salt)
    {
        string source = form["user_id"] + form["total_miles"] + form["target_id"] + form["type"] + form["timestamp"] + salt;
        string sign = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
        if (form["uniqueid"] != sign) {
            Program.Log("web", "record refused: uniqueid " + form["uniqueid"] + " is not " + sign);
            return new ResponseData<int> { status = 0 };
        }
        records.Add(form);
        Program.Log("web", "record " + records.Count + ": rider " + form["user_id"] + ", " + form["total_miles"] + " km, target " + form["target_id"]
            + ", type " + form["type"] + ", " + form["record"]);
        return new ResponseData<int> { status = 1, data = records.Count };
    }

    // A white 8-bit grey PNG: signature, IHDR, IDAT (zlib of rows, each a filter byte 0 and the pixels), IEND.
    static byte[] Png(int width, int height)
    {
        MemoryStream rows = new MemoryStream();
        using (ZLibStream z = new ZLibStream(rows, CompressionLevel.Optimal, true)) {
            byte[] row = Enumerable.Repeat((byte)255, width + 1).ToArray();
            row[0] = 0;
            for (int y = 0; y < height; y++) z.Write(row);
        }
        byte[] header = new byte[13];
        NetPackage.writeInt32(width, header, 0);
        NetPackage.writeInt32(height, header, 4);
        header[8] = 8;
        MemoryStream png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", rows.ToArray());
        Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] content)
    {
        byte[] b = new byte[12 + content.Length];
        NetPackage.writeInt32(content.Length, b, 0);
        Encoding.ASCII.GetBytes(type).CopyTo(b, 4);
        content.CopyTo(b, 8);
        uint crc = 0xFFFFFFFF;
        for (int i = 4; i < 8 + content.Length; i++) {
            crc ^= b[i];
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        NetPackage.writeInt32((int)~crc, b, 8 + content.Length);
        s.Write(b);
    }
}
