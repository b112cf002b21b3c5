using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SollaVo;

// ── Device model. Everything needed to open any recorder's streams ──────────────────────────
public sealed class CamDev
{
    // Brand keys; "custom" takes a typed RTSP address.
    public static readonly string[] BRANDS = {
        "auto", "hik", "dahua", "uniview", "xm", "tvt", "onvif", "custom"
    };
    // Plain-language names shown for each brand.
    public static readonly string[] BRAND_NAMES = {
        "Find automatically", "Hikvision / Prama / HiLook / EZVIZ", "CP Plus / Dahua / Imou",
        "Uniview", "XMEye / AHD cloud DVR", "TVT / Provision", "ONVIF (any brand)", "Custom RTSP address"
    };
    // Brands that can replay recorded video on screen.
    public static readonly string[] PlaybackBrands = { "hik", "dahua", "uniview", "tvt" };

    public string id = "", name = "", brand = "auto";
    public string host = "", user = "admin", pass = "";
    public string serial = "", model = "";
    public string custom = "", cloud = "";      // custom = rtsp template
    public string PlaybackOverride = "";        // playback brand; empty = same as [brand]
    public string remote = "";                  // address to use away from the venue
    public int rtsp = 554, http = 80, channels = 4;
    public int RemoteRtspPort;                  // RTSP port at that address
    public bool tcp = true, alerts = false;
    public List<string[]> onvif = new();        // main-stream, sub-stream address for each camera

    // The playback override, else the device's own brand when it can replay.
    public string PbBrand => PlaybackOverride.Length > 0 ? PlaybackOverride : (Array.IndexOf(PlaybackBrands, brand) >= 0 ? brand : "");

    public static string BrandName(string b)
    {
        int i = Array.IndexOf(BRANDS, b);
        // An unknown key is shown as it stands.
        return i < 0 ? b : BRAND_NAMES[i];
    }

    public CamDev Clone()
    {
        var d = (CamDev)MemberwiseClone();
        // The stream pairs are copied array by array, so editing a clone's addresses never changes
        // the original device.
        d.onvif = onvif.Select(p => (string[])p.Clone()).ToList();
        return d;
    }

    public bool Ready() => host.Trim().Length > 0 || (brand == "custom" && custom.StartsWith("rtsp://"));

    public static string Encode(string s) => Uri.EscapeDataString(s ?? "");

    /// <summary>
    /// A username without a password gives "user@". No username gives no login part at all.
    /// </summary>
    string Auth() => user.Length == 0 ? "" : Encode(user) + (pass.Length > 0 ? ":" + Encode(pass) : "") + "@";

    // IPv6 lives inside brackets in URLs; "[fe80::1]:554"
    public string HostPort(int port, int def)
    {
        var h = host.Trim();
        // A host with colons and no dot is treated as IPv6 and bracketed, so "fe80::1" becomes
        // "[fe80::1]". Hosts already in brackets are left as they are.
        if (h.Contains(':') && !h.Contains('.') && !h.StartsWith("[")) h = "[" + h + "]";
        // The port is written only when it differs from the default, so 554 gives a bare host and
        // 8554 gives "host:8554".
        return h + (port > 0 && port != def ? ":" + port : "");
    }

    string Base() => "rtsp://" + Auth() + HostPort(rtsp, 554);

    // ── Live streams ─────────────────────────────────────────────────────────────────────────
    // ch is 1-based.
    // sub = lower resolution stream.
    public string Live(int ch, bool sub)
    {
        if (ch < 1) ch = 1;
        switch (brand)
        {
            case "hik":         // also Prama, HiLook, EZVIZ, every relabelled Hikvision OEM
                // Channel times 100 plus the stream number: channel 1 main is 101 and channel 3
                // sub is 302.
                return Base() + "/Streaming/Channels/" + (ch * 100 + (sub ? 2 : 1));
            case "tvt":
                return Base() + "/chID=" + ch + "&streamType=" + (sub ? "sub" : "main");
            case "dahua":       // also CP Plus, Imou
                return Base() + "/cam/realmonitor?channel=" + ch + "&subtype=" + (sub ? 1 : 0);
            case "uniview":
                return Base() + "/unicast/c" + ch + "/s" + (sub ? 1 : 0) + "/live";
            case "xm":          // XMEye DVRs, the AHD boxes with no brand on them.
                // The credentials go into the query as typed, without encoding, and no login goes
                // before the host.
                return "rtsp://" + HostPort(rtsp, 554) + "/user=" + user + "&password=" + pass + "&channel=" + ch + "&stream=" + (sub ? "1" : "0") + ".sdp?real_stream";
            case "onvif":
                if (onvif.Count == 0) return ""; // nothing found, so nothing to point at
                // A channel past the last camera found maps to the last one, so channel 9 of 4
                // opens camera 4.
                var pair = onvif[Math.Min(ch, onvif.Count) - 1];
                var url = sub && pair.Length > 1 && !string.IsNullOrEmpty(pair[1]) ? pair[1] : pair[0];
                return WithAuth(url);
            case "custom":
                return Fill(custom, ch, sub);
            default:            // auto: try the common stream path first
                return Base() + "/Streaming/Channels/" + (ch * 100 + (sub ? 2 : 1));
        }
    }

    /// <summary>
    /// {ch} is 1-based and {ch0} is 0-based, so channel 3 fills in "3" and "2". {s} is "1" for the
    /// sub stream.
    /// </summary>
    public string Fill(string t, int ch, bool sub) => WithAuth((t ?? "")
        .Replace("{ch}", ch.ToString())
        .Replace("{ch0}", (ch - 1).ToString())
        .Replace("{user}", Encode(user))
        .Replace("{pass}", Encode(pass))
        .Replace("{s}", sub ? "1" : "0"));

    // Puts the login into an rtsp:// address unless it already carries one.
    public string WithAuth(string u)
    {
        if (u == null || !u.StartsWith("rtsp://")) return u ?? "";
        var s = u.Substring(7);
        int cut = s.IndexOf('/');
        var at = cut < 0 ? s : s.Substring(0, cut);
        // The login counts as present only when an '@' sits before the first '/', so an '@' in the
        // path still gets a login added. With no username, the address is returned unchanged.
        return at.Contains('@') || user.Length == 0 ? u : "rtsp://" + Auth() + s;
    }

    /// <summary>
    /// Custom devices can replay only when a playback brand has been chosen.
    /// </summary>
    public bool CanPlayback() => brand != "custom" || PlaybackOverride.Length > 0;

    // ── Remote ───────────────────────────────────────────────────────────────────────────────
    public CamDev Away()
    {
        var d = Clone();
        if (remote.Length == 0) return d;
        d.host = remote;
        if (RemoteRtspPort > 0) d.rtsp = RemoteRtspPort;
        string Swap(string u) => Regex.Replace(u ?? "", @"^(rtsp://(?:[^@/]*@)?)[^/:]+(?::\d+)?", m => m.Groups[1].Value + d.HostPort(d.rtsp, 554));
        d.onvif = onvif.Select(p => p.Select(Swap).ToArray()).ToList();
        d.custom = Swap(custom);
        return d;
    }

    // ── Playback ─────────────────────────────────────────────────────────────────────────────
    // RTSP playback address for a time range. Each brand has its own form.
    public string Playback(int ch, DateTime start, int minutes)
        => PlaybackRange(ch, start, start.AddMinutes(Math.Max(1, minutes)));

    /// <summary>
    /// An empty PbBrand falls to the last arm and gives "", so callers get no playback address
    /// rather than a wrong one.
    /// </summary>
    public string PlaybackRange(int ch, DateTime start, DateTime end) => PbBrand switch
    {
        "tvt" => Base() + "/chID=" + ch + "&date=" + start.ToString("yyyy-MM-dd")
               + "&time=" + start.ToString("HH:mm:ss")
               + "&timelen=" + Math.Max(1, (int)(end - start).TotalSeconds) + "&streamType=main&action=playback",
        "hik" => Base() + "/Streaming/tracks/" + (ch * 100 + 1)
               + "?starttime=" + start.ToString("yyyyMMdd'T'HHmmss'Z'") + "&endtime=" + end.ToString("yyyyMMdd'T'HHmmss'Z'"),
        "dahua" => Base() + "/cam/playback?channel=" + ch + "&subtype=0"
               + "&starttime=" + start.ToString("yyyy_MM_dd_HH_mm_ss") + "&endtime=" + end.ToString("yyyy_MM_dd_HH_mm_ss"),
        "uniview" => Base() + "/c" + ch + "/b" + new DateTimeOffset(DateTime.SpecifyKind(start, DateTimeKind.Local)).ToUnixTimeSeconds()
               + "/e" + new DateTimeOffset(DateTime.SpecifyKind(end, DateTimeKind.Local)).ToUnixTimeSeconds() + "/replay/",
        _ => ""
    };

    // Passwords never leave the machine in a log file or a pasted address. Usernames stay: they
    // aren't secrets, and support needs to compare a typed one against what was found.
    public static string HidePass(string url) => string.IsNullOrEmpty(url) ? "" :
        Regex.Replace(Regex.Replace(url, @"(rtsp://[^:/@]*:)[^@/]*@", "$1••••@"), @"password=[^&]*", "password=••••");

    // ── Saving ───────────────────────────────────────────────────────────────────────────────
    public JsonObject ToJson() => new JsonObject
    {
        ["id"] = id, ["name"] = name, ["brand"] = brand, ["host"] = host, ["user"] = user, ["pass"] = pass,
        ["serial"] = serial, ["model"] = model, ["custom"] = custom, ["rtsp"] = rtsp, ["http"] = http,
        ["ch"] = channels, ["tcp"] = tcp, ["alerts"] = alerts,
        ["onvif"] = new JsonArray(onvif.Select(p => (JsonNode)new JsonArray((JsonNode)(p[0] ?? ""), (JsonNode)(p.Length > 1 ? p[1] ?? "" : ""))).ToArray()),
        ["pb"] = PlaybackOverride, ["remote"] = remote, ["rrtsp"] = RemoteRtspPort, ["cloud"] = cloud
    };

    public static CamDev FromJson(JsonNode n)
    {
        var o = n as JsonObject;
        var d = new CamDev();
        if (o == null) return d;
        // A missing key or a value of the wrong type falls back to the default instead of
        // throwing, so one bad field doesn't lose the whole device.
        string S(string k, string def = "") { try { return o[k]?.GetValue<string>() ?? def; } catch { return def; } }
        int I(string k, int def) { try { return o[k]?.GetValue<int>() ?? def; } catch { return def; } }
        d.id = S("id"); d.name = S("name"); d.brand = S("brand", "auto"); d.host = S("host");
        d.user = S("user", "admin"); d.pass = S("pass"); d.serial = S("serial"); d.model = S("model");
        d.custom = S("custom"); d.rtsp = I("rtsp", 554); d.http = I("http", 80); d.channels = I("ch", 4);
        try { d.tcp = o["tcp"]?.GetValue<bool>() ?? true; } catch { } try { d.alerts = o["alerts"]?.GetValue<bool>() ?? false; } catch { }
        // Entries that aren't non-empty arrays are skipped. A pair with no sub-stream address gets
        // "".
        if (o["onvif"] is JsonArray arr) foreach (var e in arr) if (e is JsonArray p && p.Count > 0) d.onvif.Add(new[] { p[0]?.ToString() ?? "", p.Count > 1 ? p[1]?.ToString() ?? "" : "" });
        d.PlaybackOverride = S("pb"); d.remote = S("remote"); d.RemoteRtspPort = I("rrtsp", 0);
        d.cloud = S("cloud");
        return d;
    }
}

// Finds a recorder and works out how to open its video. Blocking: call it off the UI thread.
public static class CamAuto
{
    // Ports probed on a recorder: web, RTSP and vendor-native.
    static readonly int[] WEB = { 80, 8080, 81, 88, 8000, 8081, 8888, 85, 8899, 8001, 9000, 82, 83, 84, 8090, 7001, 443 };
    static readonly int[] RTSP = { 554, 8554, 10554, 5554, 1554, 555, 7070, 8555, 9554, 5544, 6554, 2554, 556 };
    static readonly int[] VENDOR = { 37777, 34567, 6036 }; // Dahua, XMEye, TVT native
    static readonly string[] GENERIC = { // tried when a brand's own path didn't open
        "/ch{ch}/0", "/live/ch0{ch0}_0", "/h264/ch{ch}/main/av_stream",
        "/{ch}1", "/onvif1", "/stream1", "/live", "/11", "/media/video{ch}", "/av0_0", "/live/main"
    };
    public sealed class Result
    {
        public CamDev dev;
        /// <summary>
        /// Callers rely on these four values.
        /// </summary>
        public int code;       // 0 ok | 1 wrong pass | 2 nothing found | 3 close but nothing opened
        public bool Ok => code == 0;
        public string msg = "";
        public List<int> open = new();
    }

    // An empty host scans this network.
    public static Result Run(string host, string user, string pass, Action<string> p)
    {
        host = (host ?? "").Trim();
        if (host.Length > 0) return One(host, user, pass, p);

        p?.Invoke("Searching this network for recorders…");
        var found = CamFind.Discover();
        // Each device appears once: vendor-identified ones first, then open recorder ports, then
        // plain web servers.
        var order = found.Where(f => f.brand != "auto").ToList();          // vendor signature first
        order.AddRange(found.Where(f => f.brand == "auto" && f.how != "web" && !order.Contains(f))); // then open DVR ports, not just any web server
        order.AddRange(found.Where(f => !order.Contains(f)));              // then anything web-shaped

        Result fail = null;
        foreach (var f in order)
        {
            p?.Invoke("Trying " + f.host + "…");
            var r = One(f.host, user, pass, p);
            if (r.Ok) { if (r.dev.model.Length == 0) r.dev.model = f.model; if (r.dev.serial.Length == 0) r.dev.serial = f.serial; if (r.dev.name.Length == 0 || r.dev.name.EndsWith(" recorder")) r.dev.name = r.dev.model.Length > 0 ? r.dev.model : r.dev.name; return r; }
            // keep the most useful failure: a wrong password beats "close, but nothing opened"
            if (fail == null || r.code == 1 || (r.code == 3 && fail.code == 2)) fail = r;
        }
        if (fail == null) fail = new Result { code = 2, msg = "No recorder found on this network. Make sure this PC is on the same network as the DVR / NVR, or type its IP address." };
        else if (fail.code == 2) fail.msg = "Found devices on this network, but none gave video. Type the DVR / NVR IP address.";
        return fail;
    }

    public static Result One(string host, string user, string pass, Action<string> p)
    {
        var res = new Result();
        var d = new CamDev { host = host, user = (user ?? "").Trim(), pass = pass ?? "", tcp = true, brand = "auto" };
        res.dev = d;
        bool local = IsLocal(host);

        // 1. Everything that answers, at once, with a longer wait off the local network.
        p?.Invoke("Checking " + host + "…");
        // Remote hosts get a longer connect wait because round trips over the internet are slower.
        int ms = local ? 900 : 2500;
        // Every port we might care about, probed at once.
        var all = WEB.Concat(RTSP).Concat(VENDOR).Distinct().ToList();
        var found = new List<int>();
        // The probes run in parallel, so adding to the list needs the lock. The sort afterwards
        // puts the ports back in number order.
        Parallel.ForEach(all, new ParallelOptions { MaxDegreeOfParallelism = 16 },
            port => { if (CamFind.Open(host, port, ms)) lock (found) found.Add(port); });
        found.Sort();
        res.open.AddRange(found);
        if (found.Count == 0)
        {
            res.code = 2;
            res.msg = local
                ? "Nothing answered at " + host + ". Check the IP address, and that this PC is on the same network as the recorder."
                : "Nothing answered at " + host + ". Check the address and that the router forwards the recorder ports.";
            return res;
        }

        // 2. One cheap request identifies most brands and proves the password outright.
        p?.Invoke("Reading the recorder details…");
        CamFind.Info info = null;
        var web = 0; var wrong = false;
        foreach (var q in WEB)
        {
            // 443 is skipped because the identify request is not sent over TLS.
            if (!found.Contains(q) || q == 443) continue;
            // 8000 is skipped when 80 is open, so the web port wins over it.
            if (q == 8000 && found.Contains(80)) continue;
            var x = CamFind.Identify(host, q, d.user, d.pass);
            if (!x.reach) continue;
            if (x.wrongPass) wrong = true;
            // A brand match is kept while the loop goes on looking for a port that accepts the
            // login. The first one that does ends the search.
            if (x.login || x.brand != "auto") { info = x; web = q; if (x.login) break; }
        }
        if (info != null)
        {
            d.brand = info.brand; d.model = info.model; d.serial = info.serial; d.http = web;
            if (info.channels > 0) d.channels = info.channels;
        }
        else
        {
            // With nothing identified, the first open web port becomes the HTTP port, leaving out
            // 8000 and 443.
            foreach (var q in WEB) if (found.Contains(q) && q != 8000 && q != 443) { d.http = q; break; }
            if (found.Contains(37777)) d.brand = "dahua";
            else if (found.Contains(34567)) d.brand = "xm";
            else if (found.Contains(6036)) d.brand = "tvt";
        }

        // 3. Every port it could be serving video on: the port the recorder reports, then the
        //    open RTSP and web ports, kept only when they answer as RTSP.
        p?.Invoke("Finding the video port…");
        var cand = new List<int>();
        // The recorder is asked for its own RTSP port only once the web login has worked.
        int told = info != null && info.login ? RtspFromDevice(d) : 0;
        if (told > 0 && (found.Contains(told) || CamFind.Open(host, told, ms))) cand.Add(told);
        foreach (var q in RTSP) if (found.Contains(q) && !cand.Contains(q)) cand.Add(q);
        foreach (var q in WEB) if (found.Contains(q) && !cand.Contains(q) && q != d.http) cand.Add(q);
        // The port the recorder reported is trusted without an RTSP probe. The other ports must
        // answer as RTSP.
        var serving = cand.Where(r => r == told || RtspProbe.IsRtsp(host, r, local ? 2500 : 5000)).ToList();

        if (serving.Count == 0)
        {
            // No RTSP port answered: ONVIF may still report working stream addresses.
            if (TryOnvif(d, res, found, p)) return res;
            res.code = wrong || res.code == 1 ? 1 : 3;
            res.msg = res.code == 1
                ? "The username or password is wrong."
                : "Found the recorder at " + host + " (" + (d.brand == "auto" ? "unknown brand" : CamDev.BrandName(d.brand))
                  + "), but its video (RTSP) port is closed. Turn on RTSP in the recorder's network settings.";
            return res;
        }

        // 4. Brand x port x path, probed for real: every brand's path, then the generic ones,
        //    on each serving port.
        p?.Invoke("Opening the video…");
        var tryOrder = new List<string>();
        // The identified brand is tried first, then the rest in a fixed order.
        if (d.brand != "auto") tryOrder.Add(d.brand);
        foreach (var b in new[] { "hik", "dahua", "uniview", "xm", "tvt" }) if (!tryOrder.Contains(b)) tryOrder.Add(b);

        bool authChallenge = false;

        foreach (var port in serving)
        {
            d.rtsp = port;
            foreach (var b in tryOrder)
            {
                d.brand = b;
                int c = RtspProbe.Probe(d.Live(1, false), local ? 5000 : 8000);
                if (c == 200) { Finish(d, res, info, p, wrong); return res; }
                // A 401 on the brand the web request identified means the password is wrong. For
                // other brands it is only noted.
                if (c == 401) { authChallenge = true; if (info != null && info.brand == b) { res.code = 1; res.msg = "The username or password is wrong."; return res; } }
            }
            foreach (var g in GENERIC)
            {
                // Generic paths go through the custom template, so their {ch} and {ch0} are filled
                // per channel.
                d.brand = "custom"; d.custom = "rtsp://" + d.HostPort(port, 554) + g;
                int c = RtspProbe.Probe(d.Live(1, false), local ? 4000 : 7000);
                if (c == 200) { Finish(d, res, info, p, wrong); return res; }
                if (c == 401) authChallenge = true;
            }
        }

        // 5. No RTSP address opened, but ONVIF may: ask it over HTTP instead.
        d.brand = info != null ? info.brand : "auto"; d.custom = "";
        if (TryOnvif(d, res, found, p)) return res;

        // Any 401 seen while probing counts as a wrong login rather than a missing address.
        res.code = (authChallenge || wrong || res.code == 1) ? 1 : 3;
        res.msg = res.code == 1
            ? "The username or password is wrong."
            : "The recorder answered, but no video address worked. Open Advanced and choose the brand, or ask us on WhatsApp.";
        return res;
    }

    // Asks the recorder for its stream addresses over ONVIF. True when one opened and the
    // result (video or a login problem) is in [res].
    static bool TryOnvif(CamDev d, Result res, List<int> open, Action<string> p)
    {
        p?.Invoke("Asking the recorder over ONVIF…");
        // The recorder's web port first, then the usual ONVIF ports.
        foreach (var port in new[] { d.http, 80, 8000, 8080, 8899, 2020, 888 }.Distinct())
        {
            if (port <= 0) continue;
            if (!open.Contains(port) && !CamFind.Open(d.host, port, 800)) continue;
            var x = CamFind.ReadOnvif(d.host, port, d.user, d.pass);
            // A login error ends the ONVIF search with false and code 1 left in res.
            if (x.err == "login") { res.code = 1; res.msg = "The username or password is wrong."; return false; }
            if (x.streams.Count == 0) continue;

            d.brand = "onvif"; d.onvif = x.streams; d.channels = x.streams.Count;
            if (string.IsNullOrEmpty(d.model)) d.model = (x.maker + " " + x.model).Trim();
            if (string.IsNullOrEmpty(d.serial)) d.serial = x.serial;

            // The RTSP port is taken from the first stream address, and the stream has to
            // open before anything is saved.
            var mp = Regex.Match(x.streams[0][0] ?? "", @"rtsp://[^/]*?:(\d+)/");
            // The port is read from the first stream address. When that address carries no port,
            // the current value stays.
            if (mp.Success) d.rtsp = NumberParser.Num(mp.Groups[1].Value, 554);
            if (RtspProbe.Probe(d.Live(1, false), 6000) != 200) continue; // nothing to save, try the next port

            var why = Verify(d, true, false);
            if (why != null) { res.code = 1; res.msg = why; return true; }
            if (d.name.Length == 0) d.name = d.model.Length > 0 ? d.model : "My CCTV";
            res.code = 0; res.msg = "Video works";
            return true;
        }
        return false;
    }

    // The RTSP port the recorder reports for itself, over its own API.
    // Returns 0 when it can't say, so the port guesses above still apply.
    static int RtspFromDevice(CamDev d)
    {
        try
        {
            if (d.brand == "hik")
            {
                var x = HttpHelper.Get(d.host, d.http, "/ISAPI/Security/adminAccesses", d.user, d.pass, 4000);
                var m = Regex.Match(x.Text(), @"RTSP\s*</protocol>.*?<portNo>\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (x.code == 200 && m.Success) return NumberParser.Num(m.Groups[1].Value, 0);
            }
            else if (d.brand == "dahua")
            {
                var x = HttpHelper.Get(d.host, d.http, "/cgi-bin/configManager.cgi?action=getConfig&name=RTSP", d.user, d.pass, 4000);
                if (x.code == 200) return NumberParser.Num(CamFind.Val(x.Text(), "table.RTSP.Port"), 0);
            }
        }
        catch { }
        return 0;
    }

    // Probes with a deliberately wrong password: a recorder that still gives video isn't
    // checking the login, so it can't be confirmed unless the web login already was.
    public static string Verify(CamDev d, bool webOk, bool webWrong)
    {
        if (webWrong && !webOk) return "The username or password is wrong.";
        var noauth = d.Clone(); if (noauth.user.Length == 0) noauth.user = "admin";
        // The suffix makes the password surely differ from the real one.
        noauth.pass = d.pass + "#x9Q";
        // Video opening with a wrong password only counts against the recorder when the web login
        // hasn't already confirmed the credentials.
        if (RtspProbe.Probe(noauth.Live(1, false), 5000) == 200 && !webOk)
            return "This recorder shows video without checking the password, so the login could not be confirmed. Turn on RTSP authentication in the recorder (Network › RTSP) and try again.";
        return null; // verified
    }

    // Checks the login, counts the cameras when the web login didn't report them, and names the device.
    internal static void Finish(CamDev d, Result res, CamFind.Info info, Action<string> p, bool wrong = false)
    {
        p?.Invoke("Checking the username and password…");
        var why = Verify(d, info != null && info.login, wrong);
        if (why != null) { res.code = 1; res.msg = why; return; }

        if (info == null || info.channels <= 0)
        {
            p?.Invoke("Counting the cameras…");
            int max = 1, gap = 0;
            // Counting stops after two misses in a row or at 32. If 2 and 3 open and 4 and 5 fail,
            // the count is 3.
            for (int c = 2; c <= 32 && gap < 2; c++)
            {
                if (d.brand == "custom" && !d.custom.Contains("{ch")) break; // can't count a one-camera URL
                if (RtspProbe.Probe(d.Live(c, false), 4000) == 200) { max = c; gap = 0; } else gap++;
            }
            d.channels = max;
        }
        // The first part of the brand name is used, so "Hikvision / Prama …" gives "Hikvision
        // recorder".
        if (d.name.Length == 0) d.name = d.model.Length > 0 ? d.model : (d.brand == "custom" || d.brand == "onvif" ? "My CCTV" : CamDev.BrandName(d.brand).Split(" /")[0] + " recorder");
        res.code = 0; res.msg = "Video works";
    }

    public static bool IsLocal(string h)
    {
        h = (h ?? "").ToLowerInvariant();
        // Private, link-local, loopback and .local names count as local. Everything else gets
        // remote timeouts and messages.
        return h.StartsWith("192.168.") || h.StartsWith("10.") || Regex.IsMatch(h, @"^172\.(1[6-9]|2\d|3[01])\.")
            || h.EndsWith(".local") || h.StartsWith("127.") || h.StartsWith("169.254.");
    }

}
