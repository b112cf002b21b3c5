namespace SollaVo;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// What CamAuto asks of the network: which hosts look like recorders, whether a port is open,
/// what a recorder's web pages say about it, and the stream addresses it gives over ONVIF.
/// Nothing here throws or returns null.
/// </summary>
public static class CamFind
{
    public sealed class Info
    {
        public string brand = "auto", model = "", serial = "";
        public int channels;                         // 0 = not reported
        public bool reach, login, wrongPass;         // answered HTTP | challenged, then let in | still refused with the login
        public string host = "", how = "";           // Discover only: "onvif" (its probe reply), "port" (recorder port open), "web"
    }

    public sealed class Onvif { public string err = "", maker = "", model = "", serial = ""; public List<string[]> streams = new(); }

    // Each maker's own device-information page, with the field holding the model.
    static readonly (string brand, string path, string model)[] PAGES = {
        ("hik", "/ISAPI/System/deviceInfo", "model"),
        ("dahua", "/cgi-bin/magicBox.cgi?action=getSystemInfo", "deviceType"),
        ("uniview", "/LAPI/V1.0/System/DeviceInfo", "DeviceModel"),
        ("", "/", ""),                               // any other web login
    };
    static readonly int[] SWEEP = { 554, 37777, 34567, 6036, 8000, 80 };

    public static bool Open(string host, int port, int ms)
    {
        try { using var tcp = new TcpClient(); return tcp.ConnectAsync(host, port).Wait(ms) && tcp.Connected; }
        catch { return false; }
    }

    // "key=value" lines, as Dahua's CGI pages give them.
    public static string Val(string text, string key)
    {
        var m = Regex.Match(text ?? "", @"^\s*" + Regex.Escape(key ?? "") + @"\s*=\s*(.*?)\s*$", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : "";
    }

    // A field from XML (<ns:key>), JSON ("key": …) or key=value text.
    static string Pick(string t, string k)
    {
        var m = Regex.Match(t ?? "", "<(?:[\\w-]+:)?" + k + "\\b[^>]*>([^<]*)<|\"" + k + "\"\\s*:\\s*\"?([^\",}]*)", RegexOptions.IgnoreCase);
        return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value + m.Groups[2].Value).Trim() : Val(t ?? "", k);
    }

    // What a page says of its maker without a login: Server header, login realm and title.
    static string Sig(HttpHelper.Res r) => (r.Header("server") + " " + HttpHelper.Realm(r.Header("www-authenticate")) + " "
        + Regex.Match(r.Text(), "<title>([^<]*)", RegexOptions.IgnoreCase).Groups[1].Value).ToLowerInvariant();

    public static Info Identify(string host, int port, string user, string pass)
    {
        var i = new Info(); var d = new CamDev();
        try
        {
            var home = HttpHelper.Get(host, port, "/", "", "", 3000);
            i.reach = home.code > 0;
            NumberParser.BrandFromText(d, Sig(home));
            // The maker the first page named goes first. Each page is asked without the login, so
            // "login" is set only when the device challenged and then let the login in.
            foreach (var (b, path, key) in PAGES.OrderBy(p => p.brand != d.brand))
            {
                var r = path == "/" ? home : HttpHelper.Get(host, port, path, "", "", 3000);
                bool asked = r.code == 401;
                if (asked) { NumberParser.BrandFromText(d, Sig(r)); r = HttpHelper.Get(host, port, path, user, pass, 3000); }
                if (asked && r.code is 401 or 403) { i.wrongPass = true; break; }
                if (r.code != 200) continue;
                var t = r.Text();
                if (b.Length > 0 && Pick(t, key).Length == 0) continue;     // not this maker's page
                i.login = asked;
                if (b.Length > 0) { d.brand = b; i.model = Pick(t, key); i.serial = Pick(t, "serialNumber"); i.channels = Count(host, port, b, user, pass); }
                break;
            }
        }
        catch { }   // no HTTP answer: not reached
        i.brand = d.brand;
        return i;
    }

    // Cameras the recorder reports; 0 when it doesn't say.
    static int Count(string host, int port, string b, string user, string pass)
    {
        if (b == "dahua") return NumberParser.Num(Val(HttpHelper.Get(host, port, "/cgi-bin/devVideoInput.cgi?action=getCollect", user, pass, 3000).Text(), "result"), 0);
        if (b == "hik")
            foreach (var (path, tag) in new[] { ("/ISAPI/System/Video/inputs/channels", "VideoInputChannel"), ("/ISAPI/ContentMgmt/InputProxy/channels", "InputProxyChannel") })
            {
                int n = Regex.Matches(HttpHelper.Get(host, port, path, user, pass, 3000).Text(), "<" + tag + "[\\s>]").Count;
                if (n > 0) return n;
            }
        return 0;
    }

    // SOAP 1.2 envelope with a WS-Security UsernameToken (PasswordDigest = Base64(SHA1(nonce + created + password))).
    static byte[] Soap(string user, string pass, string body)
    {
        var sec = "";
        if (user.Length > 0)
        {
            var nonce = RandomNumberGenerator.GetBytes(16);
            var created = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            var digest = Convert.ToBase64String(SHA1.HashData(nonce.Concat(Encoding.UTF8.GetBytes(created + pass)).ToArray()));
            sec = "<s:Header><wsse:Security xmlns:wsse=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd\" xmlns:wsu=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\">"
                + "<wsse:UsernameToken><wsse:Username>" + WebUtility.HtmlEncode(user) + "</wsse:Username>"
                + "<wsse:Password Type=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-username-token-profile-1.0#PasswordDigest\">" + digest + "</wsse:Password>"
                + "<wsse:Nonce EncodingType=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary\">" + Convert.ToBase64String(nonce) + "</wsse:Nonce>"
                + "<wsu:Created>" + created + "</wsu:Created></wsse:UsernameToken></wsse:Security></s:Header>";
        }
        return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:tds=\"http://www.onvif.org/ver10/device/wsdl\""
            + " xmlns:trt=\"http://www.onvif.org/ver10/media/wsdl\" xmlns:tt=\"http://www.onvif.org/ver10/schema\">" + sec + "<s:Body>" + body + "</s:Body></s:Envelope>");
    }

    public static Onvif ReadOnvif(string host, int port, string user, string pass)
    {
        var o = new Onvif();
        user ??= ""; pass ??= "";
        var path = "/onvif/device_service";
        string Call(string body)
        {
            var r = HttpHelper.Req("POST", host, port, path, "application/soap+xml; charset=utf-8", Soap(user, pass, body), user, pass, 4000);
            var t = r.Text();
            if (r.code is 401 or 403 || t.Contains("NotAuthorized")) throw new UnauthorizedAccessException();
            return r.code == 200 ? t : "";
        }
        try
        {
            var t = Call("<tds:GetDeviceInformation/>");
            o.maker = Pick(t, "Manufacturer"); o.model = Pick(t, "Model"); o.serial = Pick(t, "SerialNumber");
            // The media service's own path; its host is the device's view of itself, so ours is kept.
            var m = Regex.Match(Call("<tds:GetCapabilities><tds:Category>Media</tds:Category></tds:GetCapabilities>"), @"Media>\s*<(?:\w+:)?XAddr>\s*https?://[^/<]+(/[^<\s]*)");
            if (m.Success) path = m.Groups[1].Value;
            // One pair per video source: its first profile is the main stream, the second the sub stream.
            var cams = new List<(string src, List<string> uris)>();
            foreach (var p in Regex.Split(Call("<trt:GetProfiles/>"), @"<(?:\w+:)?Profiles\b").Skip(1))
            {
                var uri = Pick(Call("<trt:GetStreamUri><trt:StreamSetup><tt:Stream>RTP-Unicast</tt:Stream><tt:Transport><tt:Protocol>RTSP</tt:Protocol></tt:Transport></trt:StreamSetup>"
                    + "<trt:ProfileToken>" + Regex.Match(p, "token=\"([^\"]*)\"").Groups[1].Value + "</trt:ProfileToken></trt:GetStreamUri>"), "Uri");
                if (uri.Length == 0) continue;
                var src = Pick(p, "SourceToken");
                var c = cams.FirstOrDefault(x => x.src == src);
                if (c.uris == null) cams.Add((src, new List<string> { uri })); else c.uris.Add(uri);
            }
            o.streams = cams.Select(c => new[] { c.uris[0], c.uris.Count > 1 ? c.uris[1] : "" }).ToList();
        }
        catch (UnauthorizedAccessException) { o.err = "login"; o.streams = new(); }
        catch { o.err = "error"; o.streams = new(); }
        return o;
    }

    const string PROBE = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\""
        + " xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\"><s:Header><a:MessageID>uuid:{0}</a:MessageID>"
        + "<a:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</a:To><a:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</a:Action></s:Header>"
        + "<s:Body><d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe></s:Body></s:Envelope>";

    // Hosts on this PC's own subnets (at most a /24 each): ONVIF devices answering a WS-Discovery
    // probe, then hosts with a recorder port open, then hosts with only a web server.
    public static List<Info> Discover()
    {
        var all = new Dictionary<string, Info>();
        void Add(string h, string how, string brand = "auto", string model = "") { lock (all) if (!all.ContainsKey(h)) all[h] = new Info { host = h, how = how, brand = brand, model = model }; }
        var nets = new List<(IPAddress ip, int bits)>();
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                if (n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    foreach (var a in n.GetIPProperties().UnicastAddresses)
                        if (a.Address.AddressFamily == AddressFamily.InterNetwork) nets.Add((a.Address, Math.Clamp(a.PrefixLength, 24, 30)));
        }
        catch { }

        Parallel.ForEach(nets, n =>
        {
            try
            {
                using var u = new UdpClient(new IPEndPoint(n.ip, 0));
                var q = Encoding.UTF8.GetBytes(string.Format(PROBE, Guid.NewGuid()));
                u.Send(q, q.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702));
                u.Client.ReceiveTimeout = 3000;
                while (true)    // until no reply comes for 3 s
                {
                    IPEndPoint? from = null;
                    var sc = Uri.UnescapeDataString(Pick(Encoding.UTF8.GetString(u.Receive(ref from)), "Scopes"));
                    var d = new CamDev(); NumberParser.BrandFromText(d, sc.ToLowerInvariant());
                    Add(from.Address.ToString(), "onvif", d.brand, Regex.Match(sc, @"/hardware/(\S+)").Groups[1].Value);
                }
            }
            catch { }
        });

        var hosts = nets.SelectMany(n =>
        {
            var b = n.ip.GetAddressBytes();
            uint ip = (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3], mask = uint.MaxValue << (32 - n.bits);
            return Enumerable.Range(1, (int)~mask - 1).Select(k => (ip & mask) + (uint)k).Where(a => a != ip);
        }).Distinct().Select(a => new IPAddress(new[] { (byte)(a >> 24), (byte)(a >> 16), (byte)(a >> 8), (byte)a }).ToString()).ToList();
        var open = new List<(string h, int p)>();
        Parallel.ForEach(hosts.SelectMany(h => SWEEP.Select(p => (h, p))), new ParallelOptions { MaxDegreeOfParallelism = 128 },
            x => { if (Open(x.h, x.p, 400)) lock (open) open.Add(x); });
        foreach (var (h, p) in open.OrderBy(x => x.p == 80)) Add(h, p == 80 ? "web" : "port");
        return all.Values.ToList();
    }
}
