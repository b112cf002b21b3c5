using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SollaVo;
using Xunit;

// CamAuto uses fixed ports, so each fake device has its own 127.x address.
public class CamTests
{
    // A Hikvision-style NVR: ISAPI behind Digest on 8080, RTSP on 8554 reported by the device.
    static readonly Dictionary<string, string> Isapi = new()
    {
        ["/ISAPI/System/deviceInfo"] = "<DeviceInfo version=\"2.0\"><deviceName>NVR</deviceName><model>DS-7604NI-K1</model><serialNumber>DS7604NI0420</serialNumber></DeviceInfo>",
        ["/ISAPI/ContentMgmt/InputProxy/channels"] = "<InputProxyChannelList>" + string.Concat(Enumerable.Range(1, 4).Select(i => $"<InputProxyChannel version=\"2.0\"><id>{i}</id></InputProxyChannel>")) + "</InputProxyChannelList>",
        ["/ISAPI/Security/adminAccesses"] = "<AdminAccessProtocolList><AdminAccessProtocol><protocol>HTTP</protocol><portNo>8080</portNo></AdminAccessProtocol><AdminAccessProtocol><protocol>RTSP</protocol><portNo>8554</portNo></AdminAccessProtocol></AdminAccessProtocolList>",
    };
    static Fake[] Recorder(string ip) => new[] {
        new Fake(ip, 8080, q => q.Path == "/" ? q.Ans(200, "<html><title>Login</title></html>") : !Isapi.ContainsKey(q.Path) ? q.Ans(404)
            : q.Digest("good") ? q.Ans(200, Isapi[q.Path]) : q.Ans(401, "", Fake.Challenge("DS-7604NI-K1"))),
        new Fake(ip, 8554, Fake.Rtsp(p => Regex.IsMatch(p, "^/Streaming/Channels/[1-4]0[12]$"))) };

    [Fact]
    public void RecorderIsFoundAndOpened()
    {
        var f = Recorder("127.0.7.1");
        var r = CamAuto.Run("127.0.7.1", "admin", "good", null!);
        Assert.True(r.Ok, r.msg);
        Assert.Equal(("hik", 8554, 8080, 4, "DS-7604NI-K1", "DS7604NI0420"), (r.dev.brand, r.dev.rtsp, r.dev.http, r.dev.channels, r.dev.model, r.dev.serial));
        Assert.Equal(200, RtspProbe.Probe(r.dev.Live(4, true), 2000));
        foreach (var x in f) x.Dispose();
    }

    [Fact]
    public void WrongPasswordGivesCode1()
    {
        var f = Recorder("127.0.7.2");
        Assert.Equal(1, CamAuto.Run("127.0.7.2", "admin", "bad", null!).code);
        foreach (var x in f) x.Dispose();
    }

    [Fact]
    public void NothingListeningGivesCode2() => Assert.Equal(2, CamAuto.Run("127.0.7.3", "admin", "good", null!).code);

    // A camera that only a generic path opens counts as one channel, not two.
    [Fact]
    public void OneCameraStreamIsOneChannel()
    {
        using var f = new Fake("127.0.7.4", 8554, Fake.Rtsp(p => p == "/live"));
        var r = CamAuto.Run("127.0.7.4", "admin", "good", null!);
        Assert.True(r.Ok, r.msg);
        Assert.Equal(("custom", "rtsp://127.0.7.4:8554/live", 1), (r.dev.brand, r.dev.custom, r.dev.channels));
    }

    // ONVIF only: device service, then the media service at the path GetCapabilities gives; a
    // WS-Security digest for admin/good or a NotAuthorized fault.
    static Fake[] OnvifCam(string ip)
    {
        static string Env(string b) => "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body>" + b + "</s:Body></s:Envelope>";
        static string M(string b, string re) => Regex.Match(b, re).Groups[1].Value;
        static string Prof(string t, string src) => $"<trt:Profiles token=\"{t}\" fixed=\"true\"><tt:Name>n</tt:Name><tt:VideoSourceConfiguration token=\"c\"><tt:SourceToken>{src}</tt:SourceToken></tt:VideoSourceConfiguration></trt:Profiles>";
        return new[] {
            new Fake(ip, 8080, q =>
            {
                var b = q.Body;
                if (q.Path != "/onvif/device_service" && q.Path != "/onvif/media") return q.Ans(404);
                var dig = Convert.ToBase64String(SHA1.HashData(Convert.FromBase64String(M(b, "Nonce[^>]*>([^<]*)<")).Concat(Encoding.UTF8.GetBytes(M(b, "Created>([^<]*)<") + "good")).ToArray()));
                if (M(b, "Username>([^<]*)<") != "admin" || M(b, "PasswordDigest\">([^<]*)<") != dig)
                    return q.Ans(400, Env("<s:Fault><s:Code><s:Value>s:Sender</s:Value><s:Subcode><s:Value>ter:NotAuthorized</s:Value></s:Subcode></s:Code></s:Fault>"));
                return q.Ans(200, Env(b.Contains("GetDeviceInformation") ? "<tds:GetDeviceInformationResponse><tds:Manufacturer>Acme</tds:Manufacturer><tds:Model>X1</tds:Model><tds:SerialNumber>S123</tds:SerialNumber></tds:GetDeviceInformationResponse>"
                    : b.Contains("GetCapabilities") ? "<tds:Capabilities><tt:Media><tt:XAddr>http://192.168.1.64/onvif/media</tt:XAddr></tt:Media></tds:Capabilities>"
                    : q.Path != "/onvif/media" ? ""
                    : b.Contains("GetProfiles") ? Prof("P1", "V1") + Prof("P2", "V1") + Prof("P3", "V2")
                    : $"<trt:MediaUri><tt:Uri>rtsp://{ip}:8554/media?profile={M(b, "ProfileToken>([^<]*)")}&amp;x=1</tt:Uri></trt:MediaUri>"));
            }),
            new Fake(ip, 8554, Fake.Rtsp(p => p.StartsWith("/media?profile=P") && p.EndsWith("&x=1"))) };
    }

    [Fact]
    public void OnvifOnlyDeviceGivesItsStreams()
    {
        var f = OnvifCam("127.0.7.5");
        var r = CamAuto.Run("127.0.7.5", "admin", "good", null!);
        Assert.True(r.Ok, r.msg);
        var u = "rtsp://127.0.7.5:8554/media?profile=";
        Assert.Equal(("onvif", 2, 8554, "Acme X1", "S123"), (r.dev.brand, r.dev.channels, r.dev.rtsp, r.dev.model, r.dev.serial));
        Assert.Equal(new[] { new[] { u + "P1&x=1", u + "P2&x=1" }, new[] { u + "P3&x=1", "" } }, r.dev.onvif);
        foreach (var x in f) x.Dispose();
    }

    [Fact]
    public void OnvifLoginRefusalIsWrongPassword()
    {
        var f = OnvifCam("127.0.7.6");
        var r = CamAuto.Run("127.0.7.6", "admin", "bad", null!);
        Assert.Equal(1, r.code);
        foreach (var x in f) x.Dispose();
        // With no RTSP port open at all.
        f = OnvifCam("127.0.7.10"); f[1].Dispose();
        Assert.Equal(1, CamAuto.Run("127.0.7.10", "admin", "bad", null!).code);
        f[0].Dispose();
    }

    [Fact]
    public void RtspProbePrefersDigestAndTellsNonRtsp()
    {
        using var rtsp = new Fake("127.0.7.7", 8554, q => q.Method == "OPTIONS" ? q.Ans(200) : q.Digest("good") ? q.Ans(200, "v=0\r\n")
            : q.Ans(401, "", "WWW-Authenticate: Basic realm=\"r\"\r\n" + Fake.Challenge("r")));
        using var web = new Fake("127.0.7.7", 8080, q => "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n");
        Assert.Equal(200, RtspProbe.Probe("rtsp://admin:good@127.0.7.7:8554/s", 2000));
        Assert.Equal(401, RtspProbe.Probe("rtsp://admin:bad@127.0.7.7:8554/s", 2000));
        Assert.True(RtspProbe.IsRtsp("127.0.7.7", 8554, 2000));
        Assert.False(RtspProbe.IsRtsp("127.0.7.7", 8080, 2000));
        Assert.Equal(-1, RtspProbe.Probe("rtsp://127.0.7.7:8555/s", 2000));
    }

    [Fact]
    public void HttpDigestWithoutQopAndWithOpaque()
    {
        var h = HttpHelper.Digest("Digest realm=\"R\", nonce=\"N\", opaque=\"O\"", "GET", "/x", "admin", "pw");
        Assert.Contains("response=\"" + Fake.Md5(Fake.Md5("admin:R:pw") + ":N:" + Fake.Md5("GET:/x")) + "\"", h);
        Assert.Contains("opaque=\"O\"", h);
        Assert.DoesNotContain("qop", h);
    }

    [Fact]
    public void SetupCodeReadsBack()
    {
        var d = new CamDev { host = "192.168.1.20", rtsp = 8554, http = 8080, brand = "dahua", pass = "a;b=c", channels = 8, name = "Shop", serial = "SN1", tcp = false };
        var r = NumberParser.Parse(NumberParser.Make(d, true));
        Assert.Equal(d.ToJson().ToJsonString(), r.Device.ToJson().ToJsonString());
        Assert.True(r.hasHost && r.hasPass && r.hasSerial);
        // Shared without the password, the code carries the user but leaves the password to the box.
        var s = NumberParser.Parse(NumberParser.Make(d, false));
        Assert.True(s.hasUser && !s.hasPass);
        Assert.False(NumberParser.Parse("SN: 6E0ABCDEF1234").hasUser);
    }

    // A picked brand whose video opened is counted and has its login checked, as on the automatic path.
    [Fact]
    public void PickedBrandIsCountedAndItsLoginChecked()
    {
        using var nvr = new Fake("127.0.7.8", 8554, Fake.Rtsp(p => Regex.IsMatch(p, "^/Streaming/Channels/[1-8]01$")));
        using var open = new Fake("127.0.7.9", 8554, q => q.Ans(200, q.Method == "OPTIONS" ? "" : "v=0\r\n"));
        CamAuto.Result Finish(string ip) { var r = new CamAuto.Result { dev = new CamDev { host = ip, rtsp = 8554, brand = "hik", pass = "good" } }; CamAuto.Finish(r.dev, r, null!, null!); return r; }
        var ok = Finish("127.0.7.8");
        Assert.True(ok.Ok, ok.msg);
        Assert.Equal((8, "Hikvision recorder"), (ok.dev.channels, ok.dev.name));
        Assert.Equal(1, Finish("127.0.7.9").code);
    }

    [Fact]
    public void LiveUrlsPerBrand()
    {
        var d = new CamDev { host = "10.0.0.5", rtsp = 8554, pass = "p@ss", custom = "rtsp://10.0.0.5/ch{ch0}/{s}",
            onvif = { new[] { "rtsp://10.0.0.5/a", "rtsp://10.0.0.5/b" }, new[] { "rtsp://10.0.0.5/c", "" } } };
        string L(string b, int ch, bool sub) { d.brand = b; return d.Live(ch, sub); }
        var a = "rtsp://admin:p%40ss@10.0.0.5";
        Assert.Equal(a + ":8554/Streaming/Channels/302", L("hik", 3, true));
        Assert.Equal(a + ":8554/cam/realmonitor?channel=2&subtype=0", L("dahua", 2, false));
        Assert.Equal(a + ":8554/unicast/c1/s1/live", L("uniview", 1, true));
        Assert.Equal(a + ":8554/chID=2&streamType=sub", L("tvt", 2, true));
        Assert.Equal("rtsp://10.0.0.5:8554/user=admin&password=p@ss&channel=4&stream=0.sdp?real_stream", L("xm", 4, false));
        Assert.Equal(a + "/c", L("onvif", 9, true));       // past the last camera: the last one; no sub: its main
        Assert.Equal(a + "/ch2/1", L("custom", 3, true));
    }

    [Fact]
    public void PlaybackUrlsPerBrand()
    {
        var d = new CamDev { host = "10.0.0.5", user = "", custom = "rtsp://10.0.0.5/x" };
        var t = new DateTime(2024, 5, 6, 7, 8, 9);
        string P(string b, string pb = "") { d.brand = b; d.PlaybackOverride = pb; return d.Playback(2, t, 30); }
        Assert.Equal("rtsp://10.0.0.5/Streaming/tracks/201?starttime=20240506T070809Z&endtime=20240506T073809Z", P("hik"));
        Assert.Equal("rtsp://10.0.0.5/cam/playback?channel=2&subtype=0&starttime=2024_05_06_07_08_09&endtime=2024_05_06_07_38_09", P("custom", "dahua"));
        Assert.Equal("rtsp://10.0.0.5/chID=2&date=2024-05-06&time=07:08:09&timelen=1800&streamType=main&action=playback", P("tvt"));
        var m = Regex.Match(P("uniview"), @"^rtsp://10\.0\.0\.5/c2/b(\d+)/e(\d+)/replay/$");
        Assert.Equal(1800, long.Parse(m.Groups[2].Value) - long.Parse(m.Groups[1].Value));
        Assert.Equal("", P("xm"));
        Assert.Equal("", P("custom"));
    }

    [Fact]
    public void AwaySwapsHostAndPortInsideOnvifUrls()
    {
        var d = new CamDev { host = "192.168.1.20", brand = "onvif", remote = "cams.example.net", RemoteRtspPort = 10554,
            custom = "rtsp://192.168.1.20:8554/live", onvif = { new[] { "rtsp://u:p@192.168.1.20:554/a", "rtsp://192.168.1.20/b" } } };
        var a = d.Away();
        Assert.Equal("rtsp://cams.example.net:10554/live", a.custom);
        Assert.Equal(("cams.example.net", 10554), (a.host, a.rtsp));
        Assert.Equal(new[] { "rtsp://u:p@cams.example.net:10554/a", "rtsp://cams.example.net:10554/b" }, a.onvif[0]);
        Assert.Equal("rtsp://192.168.1.20/b", d.onvif[0][1]);
    }

    [Fact]
    public void DeviceJsonRoundTrip()
    {
        var d = new CamDev { id = "1", name = "Shop", brand = "onvif", host = "192.168.1.20", pass = "pw", rtsp = 8554, channels = 2, tcp = false, alerts = true,
            PlaybackOverride = "hik", remote = "cams.example.net", RemoteRtspPort = 10554, cloud = "C1",
            onvif = { new[] { "rtsp://h/a", "rtsp://h/b" }, new[] { "rtsp://h/c", "" } } };
        var s = d.ToJson().ToJsonString();
        Assert.Equal(s, CamDev.FromJson(JsonNode.Parse(s)!).ToJson().ToJsonString());
        // A bad field keeps its default; a pair without a sub stream gets "".
        var b = CamDev.FromJson(JsonNode.Parse("{\"rtsp\":\"x\",\"onvif\":[[\"a\"],5]}")!);
        Assert.Equal((554, "a", ""), (b.rtsp, b.onvif.Single()[0], b.onvif.Single()[1]));
    }
}
