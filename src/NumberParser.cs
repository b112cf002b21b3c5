namespace SollaVo;

using System;
using System.Text.RegularExpressions;

/// <summary>
/// Turns whatever text came off a QR, a label or a packing slip into a usable device profile.
///
/// Every vendor packs things differently: Hikvision prints a 9-character
/// alphanumeric serial and then a 6-letter verification code,
/// Dahua prints "SN:" and "DT:" lines, XM prints a 16-character hex CloudID, and
/// most of them also carry a full rtsp:// address whose stream path spells out
/// the brand by itself. A ELREBEX: setup line wins over all of that.
/// </summary>
public static class NumberParser
{
    /// <summary>
    /// Wraps the alternation in a group and anchors both ends, so "a|b" must match the whole
    /// string, not just a prefix.
    /// </summary>
    static bool Full(string s, string re) { return Regex.IsMatch(s, "^(?:" + re + ")$"); }

    public sealed class Result
    {
        /// <summary>
        /// hasUser is set whenever a user value is read, even an empty one. The others are set from
        /// what was read or from the final field values.
        /// </summary>
        public bool hasHost, hasSerial, hasPass, hasUser;
        /// <summary>What the parse understood.</summary>
        public string note = "";
        public CamDev Device = new CamDev();
    }

    public static Result Parse(string raw)
    {
        var r = new Result(); var d = r.Device;
        if (raw == null) return r;
        string s = raw.Trim();
        string low = s.ToLowerInvariant();
        if (low.StartsWith("elrebex:"))
        {
            // Substring(8) skips the 8-character prefix. Keys are case-sensitive, values are
            // URL-unescaped, and unknown keys or parts without '=' are ignored.
            foreach (var part in s.Substring(8).Split(';'))
            {
                int i = part.IndexOf('=');
                if (i <= 0) continue;
                string k = part.Substring(0, i).Trim();
                string v = Dec(part.Substring(i + 1).Trim());
                switch (k)
                {
                    case "h": d.host = v; break;
                    // Numbers that do not parse fall back to 554 for r and 80 for w.
                    case "r": d.rtsp = Num(v, 554); break;
                    case "w": d.http = Num(v, 80); break;
                    case "b": d.brand = v; break;
                    case "u": d.user = v; r.hasUser = true; break;
                    case "p": d.pass = v; break;
                    // Clamped to 1..64, and 4 when not a number: c=100 gives 64, c=0 gives 1.
                    case "c": d.channels = Math.Max(1, Math.Min(64, Num(v, 4))); break;
                    case "n": d.name = v; break;
                    case "s": d.serial = v; break;
                    case "x": d.custom = v; break;
                    // Any value but "0" turns TCP on; without a t key the field is left as it was.
                    case "t": d.tcp = v != "0"; break;
                }
            }
            // Flags come from the final values, so an empty h= leaves hasHost false.
            r.hasHost = d.host.Length > 0; r.hasPass = d.pass.Length > 0; r.hasSerial = d.serial.Length > 0;
            r.note = "SollaVo setup code";
            return r;
        }
        // Keywords set the brand first. A recognised RTSP path below replaces it, while the serial
        // heuristics change it only if it is still "auto".
        BrandFromText(d, low);

        // A full rtsp:// address in the text is the easy case: nothing to guess.
        var rt = Regex.Match(s, @"rtsp://[^\s""'<>]+", RegexOptions.IgnoreCase);
        if (rt.Success)
        {
            string u = rt.Value.Substring("rtsp://".Length);
            int slash = u.IndexOf('/');
            string auth = slash < 0 ? u : u.Substring(0, slash);
            string path = slash < 0 ? "/" : u.Substring(slash);
            int at = auth.LastIndexOf('@');
            // An '@' at position 0 is not treated as a credential separator and stays in the host
            // text.
            if (at > 0)
            {
                string cred = auth.Substring(0, at);
                auth = auth.Substring(at + 1);
                int c = cred.IndexOf(':');
                d.user = Dec(c < 0 ? cred : cred.Substring(0, c)); r.hasUser = true;
                d.pass = c < 0 ? "" : Dec(cred.Substring(c + 1));
            }
            HostPort(d, auth, true);
            string lp = path.ToLowerInvariant();
            // Path substrings are tested in order and the first match wins. An unrecognised path
            // becomes "custom", with the URL rebuilt from d.HostPort and the path, and a single
            // channel.
            if (lp.Contains("/streaming/channels/")) d.brand = "hik";
            else if (lp.Contains("realmonitor")) d.brand = "dahua";
            else if (lp.Contains("/unicast/")) d.brand = "uniview";
            else if (lp.Contains("real_stream") || lp.Contains(".sdp")) d.brand = "xm";
            else if (lp.Contains("chid=")) d.brand = "tvt";
            else { d.brand = "custom"; d.custom = "rtsp://" + d.HostPort(d.rtsp, 554) + path; d.channels = 1; }
            r.hasHost = true; r.hasPass = d.pass.Length > 0;
            r.note = "Camera address (RTSP)";
            return r;
        }

        // Labelled values: "SN:", "DT:" and key=value pairs.
        var sn = Regex.Match(s, @"(?i)\bSN[:=]\s*([A-Za-z0-9]{8,24})");
        if (sn.Success) { d.serial = sn.Groups[1].Value.ToUpperInvariant(); if (d.brand == "auto") d.brand = "dahua"; r.hasSerial = true; }
        // The model value allows letters, digits and - _ / . for 3 to 40 characters.
        var dt = Regex.Match(s, @"(?i)\bDT[:=]\s*([A-Za-z0-9\-_/.]{3,40})");
        if (dt.Success) d.model = dt.Groups[1].Value;

        foreach (Match m in Regex.Matches(s, @"(?i)\b(ip|host|addr|address|server|domain|ddns|port|rtsp_?port|http_?port|web_?port|user|username|usr|name|pass|password|pwd|psw|sn|serial|devid|deviceid|cloudid|uid|ch|channel|channels)\s*[=:]\s*([^&;,\s}""']+)"))
        {
            // Keys are tested in order. "name" counts as the device name only when user is already
            // "admin" and the value has no dot, and only the first such name is kept. A channel
            // value that is not a number keeps the current count.
            string k = m.Groups[1].Value.ToLowerInvariant(), v = Dec(m.Groups[2].Value);
            // Host values lose any http(s):// prefix and everything from the first '/', then a
            // trailing :port goes to the HTTP port.
            if (Full(k, "ip|host|addr|address|server|domain|ddns"))
            { HostPort(d, Regex.Replace(Regex.Replace(v, "(?i)^https?://", ""), "/.*$", ""), false); r.hasHost = d.host.Length > 0; }
            else if (Full(k, "rtsp_?port")) d.rtsp = Num(v, 554);
            else if (Full(k, "port|http_?port|web_?port")) d.http = Num(v, 80);
            else if (Full(k, "user|username|usr")) { d.user = v; r.hasUser = true; }
            else if (k == "name" && d.user == "admin" && !v.Contains('.')) { if (d.name.Length == 0) d.name = v; }
            else if (Full(k, "pass|password|pwd|psw")) { d.pass = v; r.hasPass = true; }
            else if (Full(k, "sn|serial|devid|deviceid|cloudid|uid")) { d.serial = v.ToUpperInvariant(); r.hasSerial = true; }
            else if (Full(k, "ch|channel|channels")) d.channels = Math.Max(1, Math.Min(64, Num(v, d.channels)));
        }
        if (!r.hasHost)
        {
            // Some labels are plain prose that happens to carry an address with no "IP:" prefix.
            // A vendor account link is not the device and must never be chosen.
            bool got = false;
            // Takes the first http(s) host that is not a listed service site; its :port, if any,
            // becomes the HTTP port.
            foreach (Match wm in Regex.Matches(s, @"(?i)https?://([A-Za-z0-9.\-]+(?::\d{1,5})?)"))
            {
                string hp = wm.Groups[1].Value.ToLowerInvariant();
                if (IsVendorSite(hp)) continue;
                HostPort(d, hp, false); got = true; break;
            }
            if (!got)
            {
                // A dotted quad with an optional :port. ValidIp then rejects octets over 255 and a
                // leading "0.".
                var ip = Regex.Match(s, @"\b((?:\d{1,3}\.){3}\d{1,3})(?::(\d{1,5}))?\b");
                if (ip.Success && ValidIp(ip.Groups[1].Value))
                { d.host = ip.Groups[1].Value; if (ip.Groups[2].Success) d.http = Num(ip.Groups[2].Value, 80); got = true; }
            }
            r.hasHost = got && d.host.Length > 0;
        }

        if (!r.hasSerial)
        {
            // Pure-line forms: the serial, then a six-letter verification code, or a model name.
            foreach (string line in Regex.Split(s, @"[\r\n]+"))
            {
                string t = line.Trim();
                // Every line is checked, so a later 9-character serial line replaces an earlier
                // one. "ABC123456" then "QWERTY", with no password read, gives that serial and the
                // note "Verification code QWERTY"; the code is not stored as the password.
                if (Full(t, "[A-Z0-9]{9}") && Regex.IsMatch(t, @"\d") && !Full(t, "[A-Z]{6,}")) { d.serial = t; r.hasSerial = true; if (d.brand == "auto") d.brand = "hik"; }
                else if (Full(t, "[A-Z]{6}") && r.hasSerial && d.pass.Length == 0)
                    r.note = "Verification code " + t;
                else if (Regex.IsMatch(t, @"^(?:(DS|CS|IDS|iDS|HWI|HWD|HWN|PR)-[A-Z0-9\-]+)$", RegexOptions.IgnoreCase))
                { d.model = t; if (d.brand == "auto") d.brand = "hik"; }
                else if (Regex.IsMatch(t, @"^(?:(DH|IPC|XVR|NVR|DVR|CP|HFW|HDW)-?[A-Z0-9\-]{3,})$", RegexOptions.IgnoreCase) && d.model.Length == 0)
                    d.model = t;
            }
        }
        if (!r.hasSerial)
        {
            // Exactly 16 hex digits as a whole word, stored lower-case.
            var hx = Regex.Match(s, @"\b([0-9a-fA-F]{16})\b");
            if (hx.Success) { d.serial = hx.Groups[1].Value.ToLowerInvariant(); r.hasSerial = true; if (d.brand == "auto") d.brand = "xm"; }
        }
        // A lone token with no punctuation at all is a bare serial-number label.
        if (!r.hasSerial && !r.hasHost && Full(s, "[A-Za-z0-9]{8,24}"))
        {
            // The serial is upper-cased while cloud keeps the original case. Exactly 12 lower-case
            // letters and digits mixing both, such as "a1b2c3d4e5f6", marks the TVT form.
            d.serial = s.ToUpperInvariant(); d.cloud = s; r.hasSerial = true;
            if (Full(s, "[a-z0-9]{12}") && Regex.IsMatch(s, "[a-z]") && Regex.IsMatch(s, @"\d") && d.brand == "auto")
            { d.brand = "tvt"; r.note = "TVT Cloud ID"; }
        }
        // When no other step set a cloud ID, it falls back to the serial.
        if (r.hasSerial && d.cloud.Length == 0) d.cloud = d.serial;
        if (r.note.Length == 0) r.note = r.hasHost ? "Device address" : (r.hasSerial ? "Cloud serial number" : "Unknown code");
        return r;
    }

    public static void BrandFromText(CamDev d, string low)
    {
        // Plain substring tests on already lower-cased text. The first matching group wins, and
        // the brand is left untouched when none match.
        if (low.Contains("hik") || low.Contains("ezviz") || low.Contains("prama") || low.Contains("hilook") || low.Contains("ds-")) d.brand = "hik";
        else if (low.Contains("dahua") || low.Contains("imou") || low.Contains("cpplus") || low.Contains("cp plus") || low.Contains("cp-plus") || low.Contains("ezykam") || low.Contains("dmss") || low.Contains("lechange")) d.brand = "dahua";
        else if (low.Contains("uniview") || low.Contains("unv") || low.Contains("ezview")) d.brand = "uniview";
        else if (low.Contains("xmeye") || low.Contains("xmcsrv") || low.Contains("icsee")) d.brand = "xm";
        else if (low.Contains("tvt") || low.Contains("superlive")) d.brand = "tvt";
    }

    static bool IsVendorSite(string hp)
    {
        // Matches any host where one of the listed names is directly followed by a dot.
        return Regex.IsMatch(hp, @"^.*(ezviz|hik-connect|hikvision|imoulife|imou|dahua|lechange|cpplus|xmeye|xmcsrv|uniview|ezcloud|ezview|google|apple)\..*$");
    }

    static void HostPort(CamDev d, string hp, bool rtsp)
    {
        hp = hp.Trim();
        if (hp.Length == 0) return;
        // A port is split off only when there is exactly one colon followed by 1 to 5 digits:
        // "cam.local:8000" gives host cam.local and port 8000, while an IPv6 literal keeps all its
        // colons in the host.
        int c = hp.LastIndexOf(':');
        if (c > 0 && hp.IndexOf(':') == c && Full(hp.Substring(c + 1), @"\d{1,5}"))
        {
            int p = Num(hp.Substring(c + 1), rtsp ? 554 : 80);
            hp = hp.Substring(0, c);
            if (rtsp) d.rtsp = p; else d.http = p;
        }
        d.host = hp;
    }

    static bool ValidIp(string ip)
    {
        foreach (string o in ip.Split('.')) if (Num(o, 999) > 255) return false;
        return !ip.StartsWith("0.");
    }

    public static int Num(string s, int def)
    {
        // Null is read as empty, and anything int.TryParse rejects, including overflow, gives def.
        return int.TryParse((s ?? "").Trim(), out int v) ? v : def;
    }

    static string Dec(string s)
    {
        // Decodes %XX escapes only ('+' stays a plus) and returns the input unchanged if decoding
        // throws.
        try { return Uri.UnescapeDataString(s); }
        catch { return s; }
    }

    /// <summary>Re-encodes a device as a ELREBEX: setup line. The password is included only when withPass is set.</summary>
    public static string Make(CamDev d, bool withPass)
    {
        // Always writes h, r, w, b, u and c. The optional keys follow only when they carry
        // something, and t=0 only when TCP is off, matching Parse's behaviour when t is absent.
        var sb = new System.Text.StringBuilder("ELREBEX:");
        sb.Append("h=").Append(CamDev.Encode(d.host)).Append(";r=").Append(d.rtsp).Append(";w=").Append(d.http)
          .Append(";b=").Append(d.brand).Append(";u=").Append(CamDev.Encode(d.user)).Append(";c=").Append(d.channels);
        if (withPass && d.pass.Length > 0) sb.Append(";p=").Append(CamDev.Encode(d.pass));
        if (d.name.Length > 0) sb.Append(";n=").Append(CamDev.Encode(d.name));
        if (d.serial.Length > 0) sb.Append(";s=").Append(CamDev.Encode(d.serial));
        if (d.brand == "custom") sb.Append(";x=").Append(CamDev.Encode(d.custom));
        if (!d.tcp) sb.Append(";t=0");
        return sb.ToString();
    }
}
