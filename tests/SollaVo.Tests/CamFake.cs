using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

// A loopback server speaking HTTP or RTSP: a request in, an answer out (HTTP closes after one).
sealed class Fake : IDisposable
{
    public sealed record Req(string Method, string Path, string Proto, Dictionary<string, string> H, string Body)
    {
        public string Hd(string k) => H.TryGetValue(k, out var v) ? v : "";
        public string Ans(int code, string body = "", string head = "") =>
            $"{Proto} {code} X\r\nCSeq: 1\r\n{head}Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";
        // Checks an MD5 Digest answer (qop=auth) for user admin.
        public bool Digest(string pass)
        {
            var a = Hd("Authorization");
            if (!a.StartsWith("Digest ")) return false;
            var k = Regex.Matches(a, "(\\w+)=\"?([^\",]*)").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            string ha1 = Md5(k["username"] + ":" + k["realm"] + ":" + pass), ha2 = Md5(Method + ":" + k["uri"]);
            return k["username"] == "admin" && k["response"] == Md5(ha1 + ":" + k["nonce"] + ":" + k["nc"] + ":" + k["cnonce"] + ":auth:" + ha2);
        }
    }
    public static string Md5(string x) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(x))).ToLowerInvariant();
    public static string Challenge(string realm) => "WWW-Authenticate: Digest realm=\"" + realm + "\", nonce=\"n0nce\", qop=\"auth\"\r\n";

    // An RTSP server: OPTIONS for anyone, DESCRIBE of a served path with the Digest login "good".
    public static Func<Req, string> Rtsp(Func<string, bool> serves) => q =>
        q.Method == "OPTIONS" ? q.Ans(200) : !serves(q.Path) ? q.Ans(404) : q.Digest("good") ? q.Ans(200, "v=0\r\n") : q.Ans(401, "", Challenge("rtsp"));

    readonly TcpListener l;
    public Fake(string ip, int port, Func<Req, string> answer)
    {
        l = new TcpListener(IPAddress.Parse(ip), port);
        l.Start();
        Task.Run(async () => { try { while (true) { var c = await l.AcceptTcpClientAsync(); _ = Task.Run(() => Serve(c, answer)); } } catch { } });
    }

    static void Serve(TcpClient c, Func<Req, string> answer)
    {
        using (c) try
        {
            var s = c.GetStream(); var rd = new StreamReader(s, Encoding.UTF8);
            for (string? line; (line = rd.ReadLine()) is { Length: > 0 };)
            {
                var p = line.Split(' ');
                var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string? x; (x = rd.ReadLine()) is { Length: > 0 };) h[x[..x.IndexOf(':')].Trim()] = x[(x.IndexOf(':') + 1)..].Trim();
                var body = new char[h.TryGetValue("Content-Length", out var cl) ? int.Parse(cl) : 0];
                rd.ReadBlock(body);
                var path = Regex.Replace(p[1], @"^rtsp://[^/]+", "");
                s.Write(Encoding.UTF8.GetBytes(answer(new Req(p[0], path == "" ? "/" : path, p[2].StartsWith("RTSP") ? "RTSP/1.0" : "HTTP/1.1", h, new string(body)))));
                if (p[2].StartsWith("HTTP")) break;
            }
        }
        catch { }
    }

    public void Dispose() => l.Stop();
}
