using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SollaVo;

/// <summary>Tab 4, My cameras: the customer's own recorders (CamDev), found with CamAuto, watched in VTiles.</summary>
internal static partial class Screens
{
    private const string CKEY = "cams";

    private static List<CamDev> CamList() => AppStore.List(CKEY).Select(n => CamDev.FromJson(n!)).ToList();
    private static void CamSave(List<CamDev> l) => AppStore.SaveList(CKEY, new JsonArray(l.Select(d => (JsonNode)d.ToJson()).ToArray()));

    public static FrameworkElement Cameras(MainWindow a)
    {
        var v = Body();
        v.Children.Add(TabTitle("My cameras", "Your own DVR / NVR, live and recorded. Saved only on this PC."));
        var list = UiKit.Col();
        CamFill(a, list);
        v.Children.Add(list);
        v.Children.Add(Footer(a));
        return TabPage(v);
    }

    private static void CamFill(MainWindow a, StackPanel list)
    {
        list.Children.Clear();
        var add = UiKit.Primary("Add a recorder", "i-new", () => CamAdd(a, list));
        add.HorizontalAlignment = HorizontalAlignment.Left;
        list.Children.Add(add);
        var all = CamList();
        if (all.Count == 0) list.Children.Add(Empty("i-cam", "No recorders yet", "Add your DVR / NVR with its IP address, or paste the text of its QR code or label."));
        for (int i = 0; i < all.Count; i++)
        {
            var d = all[i]; int k = i;
            var del = new Border { Width = 34, Height = 34, Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = UiKit.Center(UiKit.Ico("i-trash", 20, UiKit.FAINT)), ToolTip = "Delete" };
            // Removes by position in a fresh read, so it relies on the store order matching the
            // order drawn; the list is redrawn after each change.
            del.MouseLeftButtonUp += (s, e) => a.Dialog("i-trash", UiKit.RED, "Delete " + d.name + "?", "It is removed from this PC only. Recordings and snapshots stay.", "Delete",
                () => { var l = CamList(); l.RemoveAt(k); CamSave(l); CamFill(a, list); });
            var col = UiKit.Col();
            // Only the part of the brand name before " /" is shown; a single channel reads
            // "camera".
            col.Children.Add(IconRow("i-cam", d.name, CamDev.BrandName(d.brand).Split(" /")[0] + " · " + d.channels + (d.channels == 1 ? " camera" : " cameras") + (d.model.Length > 0 ? " · " + d.model : ""), UiKit.BRAND, del));
            col.Children.Add(UiKit.WithMargin(UiKit.CreateText(CamDev.HidePass(d.Live(1, false)), 12.5, UiKit.FAINT, 500, false), 54, 4, 0, 0));
            var acts = UiKit.Wrap(); acts.Margin = new Thickness(0, 12, 0, 0);
            acts.Children.Add(UiKit.Primary("Watch live", "i-cam", () => CamLive(a, d)));
            acts.Children.Add(UiKit.WithMargin(UiKit.Ghost("Edit", "i-pencil", () => CamEdit(a, list, k)), 10, 0, 0, 0));
            acts.Children.Add(UiKit.WithMargin(UiKit.Ghost("Share", "i-copy", () => CamShare(a, d)), 10, 0, 0, 0));
            col.Children.Add(acts);
            list.Children.Add(UiKit.WithMargin(UiKit.Card(col, 18, 22), 0, 14, 0, 0));
        }
    }

    // ── Add: typed address (CamAuto) or pasted QR / label / setup-code text (NumberParser) ──
    private static void CamAdd(MainWindow a, StackPanel list)
    {
        var col = UiKit.Col();
        col.Children.Add(Label("Recorder address", 0));
        var host = new Field("IP address, e.g. 192.168.1.64 (leave empty to search this network)"); col.Children.Add(host);
        col.Children.Add(Label("Username", 14));
        var user = new Field("admin") { Text = "admin" }; col.Children.Add(user);
        col.Children.Add(Label("Password", 14));
        var pass = new PasswordBox { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = UiKit.ToBrush(UiKit.TEXT), CaretBrush = UiKit.ToBrush(UiKit.BRAND), FontFamily = UiKit.Font, FontSize = 15 * UiKit.TextScale, VerticalContentAlignment = VerticalAlignment.Center };
        col.Children.Add(new Border { Background = UiKit.ToBrush(UiKit.SURF2), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Padding = new Thickness(12, 10, 12, 10), Child = UiKit.PasswordField(pass) });
        col.Children.Add(Label("Brand", 14));
        string brand = "auto";
        col.Children.Add(Choice(CamDev.BRAND_NAMES, 0, i => brand = CamDev.BRANDS[i]));
        var msg = UiKit.CreateText("", 13.5, UiKit.MUTED, 600); msg.Margin = new Thickness(0, 12, 0, 0);
        // Only one check runs at a time; the flag clears in the UI callback, whether the check
        // passed or failed.
        bool busy = false;

        void Check(CamDev d)
        {
            if (busy) return;
            busy = true; msg.Foreground = UiKit.ToBrush(UiKit.MUTED);
            Task.Run(() =>
            {
                // Progress text is sent to the UI thread because this runs on a worker thread.
                void Progress(string s) => a.Dispatcher.InvokeAsync(() => msg.Text = s);
                CamAuto.Result? r = null;
                // A known brand is tried as it stands first; anything else goes to the full search.
                if (d.brand != "auto" && d.brand != "onvif" && d.Ready())
                {
                    Progress("Opening the video…");
                    // Waits up to 6000 ms for the stream to answer.
                    int c = RtspProbe.Probe(d.Live(1, false), 6000);
                    if (c == 200 || d.host.Trim().Length == 0)
                        r = new CamAuto.Result { dev = d, code = c == 200 ? 0 : c == 401 ? 1 : 3, msg = c == 200 ? "Video works" : c == 401 ? "The username or password is wrong." : "No video at this address. Check it, and that RTSP is on in the recorder." };
                    // Video that opened still has its login checked and its cameras counted, as on the automatic path.
                    if (c == 200) CamAuto.Finish(d, r, null, Progress);
                }
                // Still null means the direct try was skipped or failed with a host, so the full
                // search runs.
                r ??= CamAuto.Run(d.host, d.user, d.pass, Progress);
                a.Dispatcher.InvokeAsync(() =>
                {
                    busy = false;
                    if (!r.Ok) { msg.Foreground = UiKit.ToBrush(UiKit.RED); msg.Text = r.msg; return; }
                    var dev = r.dev;
                    // A typed name wins, then the model, then "My CCTV". Serial and cloud found in
                    // the pasted text are kept when the search did not return them.
                    if (d.name.Length > 0) dev.name = d.name;
                    if (dev.name.Length == 0) dev.name = dev.model.Length > 0 ? dev.model : "My CCTV";
                    if (dev.serial.Length == 0) dev.serial = d.serial;
                    if (dev.cloud.Length == 0) dev.cloud = d.cloud;
                    dev.id = DateTime.Now.Ticks.ToString("x");
                    // The list is read again at save time, so recorders saved meanwhile are kept.
                    var l = CamList(); l.Add(dev); CamSave(l);
                    a.CloseOverlay(); a.Toast(dev.name + " saved. " + r.msg); CamFill(a, list);
                });
            });
        }

        col.Children.Add(UiKit.WithMargin(UiKit.Primary("Find my video", "i-search", () =>
        {
            // A custom brand with a bare address, not an rtsp:// one, is checked as that recorder's address.
            var h = host.Text.Trim(); var b = brand == "custom" && !h.StartsWith("rtsp://") ? "auto" : brand;
            Check(new CamDev { host = b == "custom" ? "" : h, custom = b == "custom" ? h : "", channels = b == "custom" ? 1 : 4, user = user.Text.Trim(), pass = pass.Password, brand = b });
        }), 0, 16, 0, 0));
        col.Children.Add(Label("Or paste the text of its QR code, label or a setup code", 22));
        var code = new Field("e.g. ELREBEX:h=…, rtsp://…, SN: …", true); col.Children.Add(code);
        col.Children.Add(UiKit.WithMargin(UiKit.Ghost("Read and check", "i-text", () =>
        {
            var p = NumberParser.Parse(code.Text);
            // What the text leaves out of the login comes from the Username and Password boxes.
            if (!p.hasUser) p.Device.user = user.Text.Trim();
            if (!p.hasPass) p.Device.pass = pass.Password;
            msg.Text = p.note;
            // Either a usable address or a serial number is needed before checking.
            if (!p.Device.Ready() && !p.hasSerial) { msg.Foreground = UiKit.ToBrush(UiKit.RED); return; }
            Check(p.Device);
        }), 0, 10, 0, 0));
        col.Children.Add(msg);
        a.Sheet("Add a recorder", col);
    }

    // ── Rename, away address and movement alerts ──
    private static void CamEdit(MainWindow a, StackPanel list, int i)
    {
        var all = CamList(); var d = all[i];
        var col = UiKit.Col();
        col.Children.Add(Label("Name", 0));
        var name = new Field("e.g. Shop DVR") { Text = d.name }; col.Children.Add(name);
        col.Children.Add(Label("Address away from the venue (optional, with the RTSP port)", 14));
        // Shown as host:port only when a port was saved.
        var away = new Field("e.g. myshop.ddns.net:554") { Text = d.remote + (d.RemoteRtspPort > 0 ? ":" + d.RemoteRtspPort : "") }; col.Children.Add(away);
        bool alerts = d.alerts;
        col.Children.Add(UiKit.WithMargin(Graphics.Toggle("i-zap", UiKit.RED, "Movement alerts", "A message when an open camera sees movement", alerts, v => alerts = v), 0, 14, 0, 0));
        col.Children.Add(UiKit.WithMargin(UiKit.Primary("Save", "i-check", () =>
        {
            // The lazy first group leaves an optional trailing ":digits" to the port. For example,
            // "myshop.ddns.net:554" gives the host and 554, and "myshop.ddns.net" gives port 0.
            var m = Regex.Match(away.Text.Trim(), @"^(.*?)(?::(\d{1,5}))?$");
            // A blank name keeps the old one; a blank away address clears it.
            if (name.Text.Trim().Length > 0) d.name = name.Text.Trim();
            d.remote = m.Groups[1].Value; d.RemoteRtspPort = NumberParser.Num(m.Groups[2].Value, 0); d.alerts = alerts;
            CamSave(all); a.CloseOverlay(); a.Toast("Saved"); CamFill(a, list);
        }), 0, 18, 0, 0));
        a.Sheet("Edit " + d.name, col);
    }

    // ── Share: the setup code another PC can paste ──
    private static void CamShare(MainWindow a, CamDev d)
    {
        var col = UiKit.Col();
        col.Children.Add(UiKit.Paragraph("Paste this on another PC (My cameras › Add a recorder) to add the same recorder.", 13.5));
        var box = new Field("", true) { Text = NumberParser.Make(d, false), Margin = new Thickness(0, 10, 0, 10) };
        box.Box.IsReadOnly = true;
        col.Children.Add(Segment(new[] { "Without the password", "With the password" }, 0, k => box.Text = NumberParser.Make(d, k == 1)));
        col.Children.Add(box);
        col.Children.Add(UiKit.Primary("Copy", "i-copy", () => a.Copy(box.Text)));
        a.Sheet("Share " + d.name, col);
    }

    // ── Live grid (sub streams); a tile opens large on the main stream ──
    private static void CamLive(MainWindow a, CamDev d)
    {
        var p = Body(); bool away = false; var starts = new List<Action>();
        // Reads the toggle on each call, so a restarted tile uses the current address.
        CamDev Dev() => away ? d.Away() : d;
        var note = UiKit.CreateText("Tap a camera to open it large. Recordings go to Videos, snapshots to Pictures.", 13.5, UiKit.MUTED, 500);
        VTile.Warm().ContinueWith(_ => a.Dispatcher.InvokeAsync(() =>
        {
            if (VTile.InitError != null) { note.Text = "The video player could not start on this PC.\n" + VTile.InitError; note.Foreground = UiKit.ToBrush(UiKit.RED); }
        }));
        p.Children.Add(note);
        if (d.remote.Length > 0)
            p.Children.Add(Graphics.Toggle("i-nav", UiKit.BLUE, "Away from the venue", "Watch through " + d.remote, false, v => { away = v; foreach (var s in starts) s(); }));
        if (d.CanPlayback() && d.PbBrand.Length > 0)
            p.Children.Add(UiKit.WithMargin(UiKit.Ghost("Watch recordings", "i-clock", () => CamPlayback(a, d, Dev)), 0, 10, 0, 0));
        // At least one tile is drawn even when channels is 0. Grid tiles use the sub stream and
        // the large view uses the main stream.
        var tiles = Enumerable.Range(1, Math.Max(1, d.channels))
            .Select(c => CamTile(a, Dev, c, () => Dev().Live(c, true), 190, starts, () => CamLarge(a, Dev, c))).ToList();
        p.Children.Add(UiKit.WithMargin(UiKit.Grid(tiles, 300, 12, 4), 0, 14, 0, 0));
        a.Push(d.name, p, true);
    }

    private static void CamLarge(MainWindow a, Func<CamDev> dev, int ch)
    {
        var p = Body();
        p.Children.Add(CamTile(a, dev, ch, () => dev().Live(ch, false), 560));
        a.Push(dev().name + " · Camera " + ch, p, true);
    }

    // ── Playback: a day, a time and a length, played in a tile ──
    private static void CamPlayback(MainWindow a, CamDev d, Func<CamDev> dev)
    {
        var p = Body(); p.MaxWidth = 860;
        int ch = 1, mins = 60;
        var ci = CultureInfo.InvariantCulture;
        p.Children.Add(Label("Camera", 0));
        p.Children.Add(Choice(Enumerable.Range(1, Math.Max(1, d.channels)).Select(c => "Camera " + c).ToArray(), 0, i => ch = i + 1));
        p.Children.Add(Label("Day and time"));
        // The invariant culture keeps month names English, so parsing with the same culture
        // accepts the default text.
        var when = new Field("d MMM yyyy HH:mm") { Text = DateTime.Now.AddHours(-1).ToString("d MMM yyyy HH:mm", ci) };
        p.Children.Add(when);
        p.Children.Add(Label("How long"));
        p.Children.Add(Segment(new[] { "15 minutes", "1 hour", "4 hours" }, 1, i => mins = new[] { 15, 60, 240 }[i]));
        var err = UiKit.CreateText("", 13, UiKit.RED, 700); err.Margin = new Thickness(0, 8, 0, 0);
        var host = new Border { Margin = new Thickness(0, 14, 0, 0) };
        p.Children.Add(UiKit.WithMargin(UiKit.Primary("Play", "i-cam", () =>
        {
            if (!DateTime.TryParseExact(when.Text.Trim(), "d MMM yyyy HH:mm", ci, DateTimeStyles.AllowWhiteSpaces, out var start))
            { err.Text = "Please type the day and time like " + DateTime.Now.ToString("d MMM yyyy HH:mm", ci) + "."; return; }
            err.Text = "";
            // ch is copied so a later camera choice does not change the URL of a tile already
            // playing.
            int c = ch; var end = start.AddMinutes(mins);
            host.Child = CamTile(a, dev, c, () => dev().PlaybackRange(c, start, end), 460);
        }), 0, 16, 0, 0));
        p.Children.Add(err);
        p.Children.Add(host);
        a.Push(d.name + " · Recordings", p, true);
    }

    /// <summary>One VTile with record, snapshot, sound and movement; it plays whenever it is on screen.</summary>
    private static FrameworkElement CamTile(MainWindow a, Func<CamDev> dev, int ch, Func<string> url, double h, List<Action>? starts = null, Action? open = null)
    {
        var t = new VTile { Height = h };
        t.SetLabel("Camera " + ch);
        // Only grid tiles open large; their frames are capped at 640 wide.
        if (open != null) { t.MaxFrameWidth = 640; t.Cursor = Cursors.Hand; t.MouseLeftButtonDown += (s, e) => open(); }
        bool sound = false, withAudio = false; string? rec = null; var said = DateTime.MinValue;
        void Start()
        {
            var d = dev(); withAudio = sound;
            // An empty rec asks for recording; each start makes a new file name, so any restart
            // begins a new file.
            if (rec != null) rec = CamFile(d, ch, Environment.SpecialFolder.MyVideos, "mp4");
            t.Play(url(), d.tcp, sound, rec);
        }
        starts?.Add(Start);
        // Loaded fires every time the tile comes on screen, so it starts playing again.
        t.Loaded += (s, e) => Start();
        // A stream started without sound must restart to get audio; otherwise only the mute
        // changes.
        t.SoundButton(false, () => { sound = !sound; if (sound && !withAudio) Start(); else t.SetMute(!sound); t.SetSoundIcon(sound); });
        t.OnMotion = () =>
        {
            // At most one movement toast every 30 seconds per tile.
            if (!dev().alerts || (DateTime.Now - said).TotalSeconds < 30) return;
            said = DateTime.Now; a.Toast("Movement on " + dev().name + " · camera " + ch);
        };
        var recBtn = UiKit.Pill("● Record", UiKit.RED);
        UiKit.MakeTappable(recBtn, () =>
        {
            // Restarting applies the change; a new recording gets its path inside Start.
            rec = rec == null ? "" : null; Start();
            ((TextBlock)recBtn.Child).Text = rec != null ? "■ Stop recording" : "● Record";
            a.Toast(rec != null ? "Recording to Videos › " + Path.GetFileName(rec) : "Recording saved in Videos");
        }, false);
        var snap = UiKit.MakeTappable(UiKit.Pill("Snapshot", UiKit.BLUE), () =>
        {
            var f = t.Frame();
            if (f == null) { a.Toast("No picture yet"); return; }
            try
            {
                var path = CamFile(dev(), ch, Environment.SpecialFolder.MyPictures, "png");
                var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(f));
                using (var fs = File.Create(path)) enc.Save(fs);
                a.Toast("Snapshot saved in Pictures › " + Path.GetFileName(path));
            }
            catch (Exception ex) { a.Toast("Could not save the snapshot: " + ex.Message); }
        }, false);
        var bar = UiKit.Row(); bar.Margin = new Thickness(0, 8, 0, 0);
        bar.Children.Add(recBtn); bar.Children.Add(UiKit.WithMargin(snap, 8, 0, 0, 0));
        return Stack(t, bar);
    }

    private static string CamFile(CamDev d, int ch, Environment.SpecialFolder f, string ext) =>
        Path.Combine(Environment.GetFolderPath(f), string.Concat((d.name + " camera " + ch).Split(Path.GetInvalidFileNameChars())) + DateTime.Now.ToString(" yyyy-MM-dd HH-mm-ss.", CultureInfo.InvariantCulture) + ext);
}
