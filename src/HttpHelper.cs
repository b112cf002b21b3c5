/*
 * Sends HTTP/1.1 requests over raw TCP, opening a new socket for each attempt and sending
 * Connection: close so a body without length can be read to end of stream. Req makes one attempt
 * through Once. On a 401 with a user name, it builds a Basic or Digest answer from the challenge
 * and repeats the request on a fresh connection. Once writes the request head and body, then hands
 * the stream to Read, which parses the status, the headers and a body capped near 8 MiB. Line and
 * Digest are shared with the RTSP prober, so changes to them affect both protocols.
 */
namespace SollaVo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Minimal HTTP/1.1 client that runs over a raw TCP socket, one request per
/// connection, with Basic and Digest authentication.
/// </summary>
public static class HttpHelper
{
    /// <summary>
    /// Parsed response; code stays 0 when the status line has no second field or it is not a
    /// number.
    /// </summary>
    public sealed class Res
    {
        public int code;
        /// <summary>Header values keyed by lower-cased name; a repeated header overwrites the earlier one, except WWW-Authenticate, which keeps the first.</summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        /// <summary>
        /// Starts empty and is replaced by Read even when the body read fails, so callers never see
        /// null here.
        /// </summary>
        public byte[] body = Array.Empty<byte>();

        /// <summary>
        /// Always decodes as UTF-8, whatever charset the Content-Type names.
        /// </summary>
        public string Text() { return Encoding.UTF8.GetString(body); }
        /// <summary>
        /// Lower-cases the key to match how Read stores names. A missing header yields an empty
        /// string, so callers can call string methods on the result directly.
        /// </summary>
        public string Header(string k) { return Headers.TryGetValue(k.ToLowerInvariant(), out var v) ? v : ""; }
    }

    /// <summary>GET over a fresh socket, retrying once with the credentials when the server asks for them.</summary>
    public static Res Get(string host, int port, string path, string user, string pass, int ms)
    {
        return Req("GET", host, port, path, null, null, user, pass, ms);
    }

    /// <summary>
    /// At most two attempts. The second happens only for a 401 when user is non-empty, and its
    /// status, even another 401, is what the caller gets.
    /// </summary>
    public static Res Req(string method, string host, int port, string path, string ctype, byte[] body, string user, string pass, int ms)
    {
        var r = Once(method, host, port, path, ctype, body, null, ms);
        if (r.code == 401 && !string.IsNullOrEmpty(user))
        {
            string ch = r.Header("www-authenticate");
            // A challenge starting with "digest" in any case gets a Digest answer. Anything else,
            // including no header at all (empty string), falls back to Basic with base64 of
            // user:pass.
            string auth = ch.ToLowerInvariant().StartsWith("digest")
                ? Digest(ch, method, path, user, pass)
                : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + pass));
            // The whole body is written again on the retry, because the first connection is
            // already closed.
            r = Once(method, host, port, path, ctype, body, auth, ms);
        }
        return r;
    }

    static Res Once(string method, string host, int port, string path, string ctype, byte[] body, string auth, int ms)
    {
        using var tcp = new TcpClient();
        // A connect that does not finish within ms throws IOException rather than returning a
        // result; the using disposes the socket either way.
        if (!tcp.ConnectAsync(host, port).Wait(ms)) throw new IOException("timeout");
        // The same ms value also bounds each later send and receive.
        tcp.ReceiveTimeout = tcp.SendTimeout = ms;
        var sb = new StringBuilder();
        sb.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\nHost: ").Append(host)
          .Append(port == 80 ? "" : ":" + port)
          .Append("\r\nUser-Agent: SollaVo-CCTV/1.0\r\nAccept: */*\r\nConnection: close\r\n");
        if (auth != null) sb.Append("Authorization: ").Append(auth).Append("\r\n");
        // Content headers are sent only when there is a body; a null ctype becomes
        // application/octet-stream.
        if (body != null) sb.Append("Content-Type: ").Append(ctype ?? "application/octet-stream")
                            .Append("\r\nContent-Length: ").Append(body.Length).Append("\r\n");
        // The empty line ends the head; the body, if any, follows raw.
        sb.Append("\r\n");
        var s = tcp.GetStream();
        byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
        s.Write(head, 0, head.Length);
        if (body != null) s.Write(body, 0, body.Length);
        s.Flush();
        return Read(s);
    }

    /// <summary>Parses status line + headers + body. Handles Content-Length, chunked and read-till-EOF bodies.</summary>
    static Res Read(Stream inp)
    {
        var r = new Res();
        var first = Line(inp) ?? throw new IOException("no answer");
        var p = first.Split(' ');
        // For "HTTP/1.1 401 Unauthorized" the second space-separated field is "401".
        r.code = p.Length > 1 ? NumberParser.Num(p[1], 0) : 0;
        string line;
        while ((line = Line(inp)) != null && line.Length > 0)
        {
            int i = line.IndexOf(':');
            // Lines with no colon, or with one as the first character, are skipped.
            if (i <= 0) continue;
            string k = line.Substring(0, i).Trim().ToLowerInvariant();
            string v = line.Substring(i + 1).Trim();
            if (!r.Headers.ContainsKey(k) || k != "www-authenticate") r.Headers[k] = v;
        }
        var bo = new MemoryStream();
        // 8 << 20 is 8,388,608 bytes, the body limit.
        int cap = 8 << 20;
        try
        {
            // Chunked framing is checked first, so it wins over any Content-Length also present.
            if (r.Header("transfer-encoding").ToLowerInvariant().Contains("chunked"))
            {
                while (true)
                {
                    string ln = Line(inp);
                    if (ln == null) break;
                    ln = ln.Trim();
                    // Chunk extensions after ';' are dropped, so "1a;x=y" parses as hex 1a, 26
                    // bytes.
                    int i = ln.IndexOf(';');
                    if (i >= 0) ln = ln.Substring(0, i);
                    int n;
                    // A size line that is not hex ends the body with what has been read so far.
                    try { n = Convert.ToInt32(ln, 16); } catch { break; }
                    // The zero-size last chunk ends the loop; trailer lines are left unread.
                    if (n <= 0) break;
                    Copy(inp, bo, n);
                    // Consumes the CRLF that follows each chunk's data.
                    Line(inp);
                    // The cap is checked only after a whole chunk, so the body can exceed it by up
                    // to one chunk.
                    if (bo.Length > cap) break;
                }
            }
            else if (r.Header("content-length").Length > 0)
                Copy(inp, bo, Math.Min(cap, NumberParser.Num(r.Header("content-length"), 0)));
            else
            {
                // Reads until end of stream. The cap is tested before each write, so the body can
                // pass it by at most 8192 bytes.
                byte[] b = new byte[8192]; int n;
                while ((n = inp.Read(b, 0, b.Length)) > 0 && bo.Length < cap) bo.Write(b, 0, n);
            }
        }
        catch (IOException) { /* keep what already arrived */ }
        // A timeout or reset mid-body is caught as IOException, so a partial body comes back with
        // the parsed status.
        r.body = bo.ToArray();
        return r;
    }

    /// <summary>
    /// Copies up to len bytes and stops early at end of stream; a len of zero or less copies
    /// nothing.
    /// </summary>
    static void Copy(Stream inp, MemoryStream b, int len)
    {
        byte[] buf = new byte[8192];
        while (len > 0)
        {
            int n = inp.Read(buf, 0, Math.Min(buf.Length, len));
            if (n <= 0) break;
            b.Write(buf, 0, n);
            len -= n;
        }
    }

    /// <summary>ASCII line ending in CR LF (or bare LF); null at end of stream.</summary>
    internal static string Line(Stream inp)
    {
        // Each byte becomes one char, so bytes above 127 turn into Latin-1 characters, not UTF-8.
        // CR is dropped wherever it occurs. A line longer than 16384 characters is cut at 16385,
        // and the rest is returned by the next call.
        var sb = new StringBuilder();
        int c;
        while ((c = inp.ReadByte()) >= 0)
        {
            if (c == '\n') break;
            if (c == '\r') continue;
            sb.Append((char)c);
            if (sb.Length > 16384) break;
        }
        // An empty line (bare CRLF) returns "", which callers take as the end of headers.
        return c < 0 && sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Answer to an HTTP Digest challenge (MD5, with qop=auth when the server offers it).
    /// </summary>
    public static string Digest(string wa, string method, string uri, string user, string pass)
    {
        // Substring(6) skips the scheme word. The pattern takes key="quoted" or key=token pairs,
        // lower-cases the keys and lets a later duplicate win: "Digest realm="cam", nonce=abc"
        // gives realm cam and nonce abc.
        var kv = new Dictionary<string, string>();
        foreach (Match m in Regex.Matches(wa.Substring(6), "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]+))"))
            kv[m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
        kv.TryGetValue("realm", out var realm); kv.TryGetValue("nonce", out var nonce);
        kv.TryGetValue("qop", out var qop); kv.TryGetValue("opaque", out var opaque);
        realm ??= ""; nonce ??= ""; qop ??= "";
        // 8 random bytes give a 16-hex-digit client nonce. nc stays 00000001 because each
        // challenge is answered only once.
        string cn = Hex(RandomNumberGenerator.GetBytes(8));
        string nc = "00000001";
        string ha1 = Md5(user + ":" + realm + ":" + pass);
        string ha2 = Md5(method + ":" + uri);
        // Any qop text containing "auth", such as "auth,auth-int", selects the qop=auth form;
        // otherwise the response hashes only HA1, nonce and HA2.
        bool auth = qop.ToLowerInvariant().Contains("auth");
        string resp = auth ? Md5(ha1 + ":" + nonce + ":" + nc + ":" + cn + ":auth:" + ha2)
                           : Md5(ha1 + ":" + nonce + ":" + ha2);
        var sb = new StringBuilder("Digest username=\"").Append(user).Append("\", realm=\"").Append(realm)
            .Append("\", nonce=\"").Append(nonce).Append("\", uri=\"").Append(uri)
            .Append("\", response=\"").Append(resp).Append("\", algorithm=MD5");
        if (auth) sb.Append(", qop=auth, nc=").Append(nc).Append(", cnonce=\"").Append(cn).Append('"');
        // opaque is echoed back only when the challenge carried it.
        if (opaque != null) sb.Append(", opaque=\"").Append(opaque).Append('"');
        return sb.ToString();
    }

    /// <summary>Realm from a WWW-Authenticate header.</summary>
    public static string Realm(string wa)
    {
        // Case-insensitive, and only a quoted realm matches; null input or no match gives "".
        var m = Regex.Match(wa ?? "", "(?i)realm=\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : "";
    }

    static string Md5(string s)
    {
        // Lower-case hex, as the digest strings above are built from.
        return Hex(MD5.HashData(Encoding.UTF8.GetBytes(s)));
    }

    static string Hex(byte[] b)
    {
        return Convert.ToHexString(b).ToLowerInvariant();
    }
}
