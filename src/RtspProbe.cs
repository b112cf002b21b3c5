/*
 * Probes RTSP endpoints over raw TCP, using HttpHelper's line reader and digest builder and
 * NumberParser's number parsing. IsRtsp sends one OPTIONS and checks only the first reply line.
 * Probe splits credentials off a URL and sends DESCRIBE on one connection, then retries once on
 * that same connection with Basic or Digest credentials after a 401. Both methods turn any
 * exception into a negative answer.
 */
namespace SollaVo;

using System;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// RTSP probing without VLC: says whether a port speaks RTSP at all, and whether
/// a stream URL accepts the credentials it carries.
/// </summary>
public static class RtspProbe
{
    /// <summary>Sends OPTIONS and checks that the first response line starts with "RTSP/".</summary>
    public static bool IsRtsp(string host, int port, int ms)
    {
        // Any reply starting "RTSP/" counts, whatever its status, so a 401 still proves the port
        // speaks RTSP; a failed or slow connect gives false.
        try
        {
            using var tcp = new TcpClient();
            if (!tcp.ConnectAsync(host, port).Wait(ms) || !tcp.Connected) return false;
            tcp.ReceiveTimeout = tcp.SendTimeout = ms;
            var s = tcp.GetStream();
            byte[] q = Encoding.ASCII.GetBytes("OPTIONS rtsp://" + host + ":" + port + "/ RTSP/1.0\r\nCSeq: 1\r\nUser-Agent: SollaVo-CCTV/1.0\r\n\r\n");
            s.Write(q, 0, q.Length); s.Flush();
            var line = HttpHelper.Line(s);
            return line != null && line.StartsWith("RTSP/", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>DESCRIBE, repeated once with Basic or Digest credentials when challenged; returns the final status code (-1 when the device does not answer RTSP at all).</summary>
    public static int Probe(string url, int ms)
    {
        try
        {
            var g = Regex.Match(url ?? "", @"^rtsp://(?:([^:@/]*)(?::([^@/]*))?@)?(\[[^\]]+\]|[^:/?]+)(?::(\d+))?(.*)$");
            if (!g.Success) return -1;
            string user = Uri.UnescapeDataString(g.Groups[1].Value), pass = Uri.UnescapeDataString(g.Groups[2].Value);
            string host = g.Groups[3].Value.Trim('[', ']');
            // Defaults to 554. A digit string too large for int makes int.Parse throw, which the
            // catch turns into -1.
            int port = g.Groups[4].Success && g.Groups[4].Value.Length > 0 ? int.Parse(g.Groups[4].Value) : 554;
            string path = g.Groups[5].Value;
            if (path.Length == 0) path = "/";
            // Brackets IPv6 hosts again and always states the port. This credential-free URL is
            // both the request target and the Digest uri.
            string bareUrl = "rtsp://" + (host.Contains(':') ? "[" + host + "]" : host) + ":" + port + path;
            using var tcp = new TcpClient();
            if (!tcp.ConnectAsync(host, port).Wait(ms) || !tcp.Connected) return -1;
            tcp.ReceiveTimeout = tcp.SendTimeout = ms;
            var s = tcp.GetStream();
            string? auth = null;
            // CSeq goes up by one per request, since both requests share one connection.
            int cseq = 1;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                var q = new StringBuilder("DESCRIBE ").Append(bareUrl).Append(" RTSP/1.0\r\nCSeq: ").Append(cseq++)
                    .Append("\r\nAccept: application/sdp\r\nUser-Agent: SollaVo-CCTV/1.0\r\n");
                if (auth != null) q.Append("Authorization: ").Append(auth).Append("\r\n");
                byte[] qb = Encoding.UTF8.GetBytes(q.Append("\r\n").ToString());
                s.Write(qb, 0, qb.Length); s.Flush();
                var first = HttpHelper.Line(s);
                // A connection closed before any status line gives -1.
                if (first == null) return -1;
                var p = first.Split(' ');
                int code = p.Length > 1 ? NumberParser.Num(p[1], 0) : 0;
                string wa = "";
                int cl = 0;
                string ln;
                while ((ln = HttpHelper.Line(s)) != null && ln.Length > 0)
                {
                    string lk = ln.ToLowerInvariant();
                    // The first challenge is kept, but a later Digest challenge replaces it.
                    // Substring(17) and Substring(15) skip the header names and their colons.
                    if (lk.StartsWith("www-authenticate:")) { if (wa.Length == 0 || lk.Contains("digest")) wa = ln.Substring(17).Trim(); }
                    if (lk.StartsWith("content-length:")) cl = NumberParser.Num(ln.Substring(15), 0);
                }
                // Drain a small SDP so the next attempt starts on a clean line boundary.
                byte[] drain = new byte[4096];
                while (cl > 0) { int n = s.Read(drain, 0, Math.Min(drain.Length, cl)); if (n <= 0) break; cl -= n; }
                // Credentials are sent only after a first-attempt 401 with a user name; every
                // other status, and the second attempt's result, is returned directly.
                if (code == 401 && attempt == 0 && user.Length > 0)
                    auth = wa.ToLowerInvariant().StartsWith("digest")
                        ? HttpHelper.Digest(wa, "DESCRIBE", bareUrl, user, pass)
                        : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
                else return code;
            }
            return 401;
        }
        catch { return -1; }
    }
}
