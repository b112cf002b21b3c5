using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace SollaVo;

/// <summary>
/// One live video tile. One VLC engine is created on first use and shared by all tiles.
/// </summary>
public sealed class VTile : Border
{
    static volatile LibVLC? vlc;
    static readonly object initLock = new();
    public static volatile string? InitError;
    static Task? warm;

    public static LibVLC? Vlc => Init();

    /// <summary>True once loading the player has finished, whether or not it succeeded
    /// (so callers can tell "still loading" apart from "this PC cannot play video").
    /// Read without the lock, which Init holds while the library loads.</summary>
    public static bool VlcReady => vlc != null || InitError != null;

    public string? Url { get; private set; }

    // Builds VLC now so it is warm before a camera needs it.
    public static Task Warm()
    {
        // All callers share one warm-up task. Repeated calls do not start more loads.
        lock (initLock) return warm ??= Task.Run(() => _ = Vlc);
    }

    static LibVLC? Init()
    {
        lock (initLock)
        {
            // Initialisation runs once. A failure is kept in InitError and is not retried, so
            // every later call returns null.
            if (vlc != null || InitError != null) return vlc;
            try
            {
                var dir = System.IO.Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");
                // A libvlc folder next to the app is preferred; otherwise the library's default
                // search is used.
                if (System.IO.Directory.Exists(dir)) Core.Initialize(dir);
                else Core.Initialize();
                vlc = new LibVLC(
                    "--no-osd",
                    "--no-video-title-show",
                    "--quiet",
                    "--no-stats",
                    "--no-snapshot-preview",
                    "--avcodec-hw=any",       // GPU decode where the PC supports it
                    "--no-lua");
            }
            catch (Exception ex) { InitError = ex.Message; }
            return vlc;
        }
    }

    // One decoding session. Detaching it from the shared buffer is what guarantees VLC's frame
    // callback can never write into memory we have already freed.
    sealed class Session
    {
        public MediaPlayer? Player;
        public Media? media;
        public IntPtr buf;
        public int Width, Height;
        // Latest finished frame, copied off the VLC thread; only this is read by the UI.
        public byte[]? back;
        public int BackWidth, BackHeight;
        public readonly object sync = new();
        public bool dead;
        public bool posted;
        public bool gotFrame;
        /// <summary>
        /// These delegate fields exist to keep the callbacks rooted for the session's lifetime; the
        /// lambdas alone would be eligible for collection once Play returns.
        /// </summary>
        public MediaPlayer.LibVLCVideoFormatCb? FormatCb;
        public MediaPlayer.LibVLCVideoCleanupCb? clean;
        public MediaPlayer.LibVLCVideoLockCb? LockCb;
        public MediaPlayer.LibVLCVideoUnlockCb? UnlockCb;
        public MediaPlayer.LibVLCVideoDisplayCb? disp;
    }

    readonly Image img = new() { Stretch = Stretch.Uniform };
    readonly TextBlock status;
    readonly TextBlock label;
    readonly Border recDot;
    readonly Border labelBox;
    WriteableBitmap? wb;
    public int MaxFrameWidth = 1920;
    Session? cur;
    DispatcherTimer? watch;
    public Action? OnFirstFrame;

    readonly Border motionBox;
    readonly DispatcherTimer motionHold;
    byte[]? prevLuma;
    long lastCheck;
    public bool DetectMotion = true;
    public Action? OnMotion;

    public VTile()
    {
        Background = new SolidColorBrush(Color.FromRgb(11, 16, 26));
        CornerRadius = new CornerRadius(14);
        ClipToBounds = true;
        var grid = new Grid { ClipToBounds = true };

        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Linear);
        grid.Children.Add(img);

        status = UiKit.CreateText("", 13, Color.FromRgb(203, 213, 225), 600, true);
        status.TextAlignment = TextAlignment.Center;
        status.HorizontalAlignment = HorizontalAlignment.Center;
        status.VerticalAlignment = VerticalAlignment.Center;
        status.Margin = new Thickness(14);
        grid.Children.Add(status);

        label = UiKit.CreateText("", 12, Colors.White, 700, false);
        labelBox = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = label, Visibility = Visibility.Collapsed,
        };
        grid.Children.Add(labelBox);

        var dot = UiKit.Row();
        dot.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = Brushes.Red, Margin = new Thickness(0, 0, 6, 0) });
        dot.Children.Add(UiKit.CreateText("REC", 12, Colors.White, 800, false));
        recDot = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Child = dot, Visibility = Visibility.Collapsed,
        };
        grid.Children.Add(recDot);

        // A separate badge for motion - the red REC dot would only confuse people.
        var mo = UiKit.Row();
        mo.Children.Add(new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = Brushes.White, Margin = new Thickness(0, 0, 6, 0) });
        mo.Children.Add(UiKit.CreateText("MOTION", 12, Colors.White, 800, false));
        motionBox = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(230, 229, 72, 77)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = mo, Visibility = Visibility.Collapsed, IsHitTestVisible = false,
        };
        grid.Children.Add(motionBox);
        motionHold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        motionHold.Tick += (s, e) => { motionHold.Stop(); motionBox.Visibility = Visibility.Collapsed; };

        Child = grid;
        Unloaded += (s, e) => Stop();
    }

    public void SetLabel(string t) { label.Text = t ?? ""; labelBox.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible; }
    public void SetStatus(string t) { status.Text = t ?? ""; status.Visibility = string.IsNullOrEmpty(t) ? Visibility.Collapsed : Visibility.Visible; }
    public void SetRec(bool on) => recDot.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    public bool Recording => recDot.Visibility == Visibility.Visible;

    // A change showed up. Flagged for a few seconds.
    public void ShowMotion()
    {
        motionBox.Visibility = Visibility.Visible;
        // Restarting the timer means repeated motion keeps the badge up until 3 seconds after the
        // last detection.
        motionHold.Stop();
        motionHold.Start();
    }

    public void Play(string url, bool tcp, bool audio, string? recordTo = null)
    {
        Stop();
        Url = url;
        // Each Play bumps the generation, so a deferred start from an earlier call can tell it has
        // been superseded.
        var gen = ++playGen;
        if (string.IsNullOrEmpty(url))
        {
            SetStatus("No video address for this camera. Open Settings and choose the brand.");
            return;
        }
        if (!VlcReady)
        {
            // VLC is still loading in the background. Once it is up, start this stream.
            SetStatus("Starting the video player…");
            Warm().ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
            {
                // This only starts if no other Play or Stop-and-Play happened while VLC loaded and
                // the tile is still in the visual tree.
                if (gen == playGen && IsLoaded) Play(url, tcp, audio, recordTo);
            })));
            return;
        }
        var lib = Vlc;
        if (lib == null) { SetStatus("The video player could not start on this PC.\n" + InitError); return; }

        SetStatus("Connecting…");
        recDot.Visibility = recordTo != null ? Visibility.Visible : Visibility.Collapsed;
        // The new stream must not be compared against the last picture of the old one.
        prevLuma = null;
        var s = new Session();
        try
        {
            s.media = new Media(lib, new Uri(url));
            // Short buffering keeps the picture live; streams with audio get slightly more.
            s.media.AddOption(":network-caching=" + (audio ? 700 : 500));
            if (tcp) s.media.AddOption(":rtsp-tcp");
            // Breathing room for momentary rate dips so they cost nothing rather than a stall.
            s.media.AddOption(":rtsp-frame-buffer-size=2000000");
            if (!audio) s.media.AddOption(":no-audio");
            if (recordTo != null)
                s.media.AddOption(":sout=#duplicate{dst=display,dst=std{access=file,mux=mp4,dst='"
                    + recordTo.Replace("'", "") + "'}}");

            s.Player = new MediaPlayer(s.media) { EnableHardwareDecoding = true };

            int maxW = MaxFrameWidth;
            // Each tile limits how often it hands a frame to the screen, so many live tiles cannot
            // outrun its repaint; smaller tiles are limited harder. Decoding itself is unchanged.
            long lastPost = 0;
            // Minimum gap between posted frames. 80 ms is about 12 fps for tiles up to 640 wide,
            // 50 ms is about 20 fps up to 960, and 33 ms is about 30 fps otherwise.
            int minMs = maxW <= 640 ? 80 : (maxW <= 960 ? 50 : 33);
            s.FormatCb = (ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines) =>
            {
                uint w = width, h = height;
                // A zero size from the source falls back to 640x360 so the allocation is never
                // empty.
                if (w == 0 || h == 0) { w = 640; h = 360; }
                // The width is capped at `maxW` and the height is scaled to keep the aspect ratio.
                // With maxW 1920, a 2560x1440 stream becomes 1920x1080.
                if (w > (uint)maxW) { h = (uint)(h * (double)maxW / w); w = (uint)maxW; }
                // Odd sizes are rounded down, so 1921x1081 becomes 1920x1080.
                w &= ~1u; h &= ~1u;   // even sizes only
                // RV32 means 4 bytes per pixel, so the pitch is `w * 4` and the buffer is `w * h *
                // 4` bytes. It is read as Bgr32 in Paint.
                Marshal.Copy(Encoding.ASCII.GetBytes("RV32"), 0, chroma, 4);
                width = w; height = h; pitches = w * 4; lines = h;
                lock (s.sync)
                {
                    // A format change frees the old frame buffer under the lock, so the display
                    // callback never copies from freed memory.
                    if (s.buf != IntPtr.Zero) Marshal.FreeHGlobal(s.buf);
                    s.buf = Marshal.AllocHGlobal((int)(w * h) * 4);
                    s.Width = (int)w; s.Height = (int)h;
                }
                return 1;
            };
            s.clean = (ref IntPtr opaque) =>
            {
                lock (s.sync)
                {
                    if (s.buf != IntPtr.Zero) { Marshal.FreeHGlobal(s.buf); s.buf = IntPtr.Zero; }
                }
            };
            // VLC decodes straight into `buf`. The format callback may replace `buf` on a size
            // change, so this reads whatever buffer is current at lock time.
            s.LockCb = (opaque, planes) => { Marshal.WriteIntPtr(planes, s.buf); return IntPtr.Zero; };
            s.UnlockCb = (opaque, picture, planes) => { };
            s.disp = (opaque, picture) =>
            {
                bool wakeUp;
                lock (s.sync)
                {
                    // After Stop sets `dead`, or after cleanup frees `buf`, no more copies are
                    // taken from native memory.
                    if (s.dead || s.buf == IntPtr.Zero) return;
                    long now = Environment.TickCount64;
                    if (s.posted || now - lastPost < minMs) return;   // screen still painting the last one
                    lastPost = now;
                    // VLC draws into `buf` again for the next frame as soon as we return, so the
                    // finished frame is copied out before the render thread ever sees it.
                    int n = s.Width * s.Height * 4;
                    if (s.back == null || s.back.Length != n) s.back = new byte[n];
                    Marshal.Copy(s.buf, s.back, 0, n);
                    s.BackWidth = s.Width; s.BackHeight = s.Height;
                    // `posted` stays true until Paint clears it, so at most one Paint is queued
                    // per session at any time.
                    wakeUp = !s.posted;
                    s.posted = true;
                }
                if (wakeUp) Dispatcher.BeginInvoke(new Action(() => Paint(s)), DispatcherPriority.Render);
            };
            s.Player.SetVideoFormatCallbacks(s.FormatCb, s.clean);
            s.Player.SetVideoCallbacks(s.LockCb, s.UnlockCb, s.disp);
            s.Player.EncounteredError += (o, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (cur == s) { SetStatus("Could not connect to this camera.\nCheck the address, password and that RTSP is on."); watch?.Stop(); }
            }));
            // A recorder that has no camera, or no recording, closes the stream at once - end the
            // wait then instead of running out the clock.
            s.Player.EndReached += (o, e) => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (cur == s && !s.gotFrame) { SetStatus("The recorder closed the video.\nThere may be no camera on this channel, or no recording at this time."); watch?.Stop(); }
            }));

            cur = s;
            s.Player.Mute = !audio;
            var mp = s.Player;
            // Player.Play is started off the UI thread, and its exceptions are swallowed.
            // Connection failures are reported through EncounteredError and the watch timer.
            _ = Task.Run(() => { try { mp.Play(); } catch { } });

            watch?.Stop();
            var started = DateTime.UtcNow;
            watch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            watch.Tick += (o, e) =>
            {
                // The watch timer belongs to one session and stops itself once the tile has moved
                // on to another.
                if (cur != s) { ((DispatcherTimer)o).Stop(); return; }
                if (!s.gotFrame)
                {
                    // Nothing has arrived after many seconds - a recorder connection can hang
                    // rather than fail, so say so instead of waiting forever.
                    if ((DateTime.UtcNow - started).TotalSeconds > 15)
                    {
                        SetStatus("No picture yet.\nThe camera may be off, or this channel is empty.");
                        ((DispatcherTimer)o).Stop();
                    }
                }
                // Once a picture has arrived, the 15-second timeout no longer applies.
                if (s.gotFrame) ((DispatcherTimer)o).Stop();
            };
            watch.Start();
        }
        catch (Exception ex) { SetStatus("Could not open this address: " + ex.Message); }
    }

    int playGen;

    // A frame is on its way back here together with everything needed to draw it.
    void Paint(Session s)
    {
        byte[] buf;
        int w, h;
        lock (s.sync)
        {
            // This is cleared before any early return, so the next decoded frame can always
            // schedule a new Paint.
            s.posted = false;
            if (s.dead || s.back == null) return;
            buf = s.back; w = s.BackWidth; h = s.BackHeight;
        }
        // A session replaced by a newer Play while this Paint was queued must not draw into the
        // tile.
        if (cur != s) return;
        try
        {
            if (wb == null || wb.PixelWidth != w || wb.PixelHeight != h)
            {
                wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgr32, null);
                img.Source = wb;
            }
            // The display callback copies into this same `back` array whenever the size is
            // unchanged. Holding the lock stops it overwriting the frame halfway through the
            // upload or the motion check.
            lock (s.sync)
            {
                wb.WritePixels(new Int32Rect(0, 0, w, h), buf, w * 4, 0);
                if (DetectMotion) CheckMotion(buf, w, h);
            }
            // Runs once per session. It clears the status text and fires OnFirstFrame on the UI
            // thread.
            if (!s.gotFrame) { s.gotFrame = true; SetStatus(""); OnFirstFrame?.Invoke(); }
        }
        catch { }
    }

    // Looking at a few hundred pixels means a change is still caught even when a camera's own
    // motion detect misses it, and it works the same for every brand since it reads the video.
    void CheckMotion(byte[] px, int w, int h)
    {
        long now = Environment.TickCount64;
        // Checks run at most every 700 ms, and only when the frame is at least as large as the
        // 32x18 sample grid.
        if (now - lastCheck < 700 || w < 32 || h < 18) return;
        lastCheck = now;
        const int GW = 32, GH = 18;
        var luma = new byte[GW * GH];
        for (int gy = 0; gy < GH; gy++)
        {
            // Each grid cell samples its centre pixel. With h 1080, row 0 samples y = (0 + 540) /
            // 18 = 30.
            int sy = (gy * h + h / 2) / GH;
            for (int gx = 0; gx < GW; gx++)
            {
                int sx = (gx * w + w / 2) / GW;
                int i = (sy * w + sx) * 4;
                // Byte order is B, G, R. The weights 29 + 150 + 77 sum to 256, so shifting right
                // by 8 keeps luma within 0-255.
                luma[gy * GW + gx] = (byte)((px[i] * 29 + px[i + 1] * 150 + px[i + 2] * 77) >> 8);
            }
        }
        var prev = prevLuma;
        prevLuma = luma;
        if (prev == null) return;
        int changed = 0;
        // A cell counts as changed only if its brightness moved by more than 24 out of 255.
        for (int i = 0; i < luma.Length; i++) if (Math.Abs(luma[i] - prev[i]) > 24) changed++;
        // Motion means more than 3% of the 576 cells changed, which is at least 18 cells.
        if (changed * 100 > luma.Length * 3) { ShowMotion(); OnMotion?.Invoke(); }
    }

    public void Stop()
    {
        // A start deferred until the player has loaded is dropped too.
        playGen++;
        watch?.Stop();
        // `cur` is cleared first, so queued Paint calls and error handlers for this session see
        // they are stale.
        var s = cur; cur = null;
        if (s == null) return;
        // Detach before anything is freed, so the render thread cannot be mid-frame on it.
        lock (s.sync) s.dead = true;
        recDot.Visibility = Visibility.Collapsed;
        prevLuma = null;
        motionBox.Visibility = Visibility.Collapsed;

        // Stopping and disposing can block, so it runs off the UI thread after the session is
        // marked dead.
        _ = Task.Run(() =>
        {
            try { s.Player?.Stop(); } catch { }
            try { s.Player?.Dispose(); } catch { }
            try { s.media?.Dispose(); } catch { }
            // The delegates are kept reachable until the player and media are disposed. Native VLC
            // holds only raw function pointers to them, so a collected delegate could still be
            // called from the decoder thread.
            GC.KeepAlive(s.FormatCb); GC.KeepAlive(s.clean); GC.KeepAlive(s.LockCb);
            GC.KeepAlive(s.UnlockCb); GC.KeepAlive(s.disp);
        });
    }

    public void SetMute(bool m)
    {
        var mp = cur?.Player;
        if (mp == null) return;
        // Mute is set off the UI thread. A player being torn down meanwhile only causes an ignored
        // exception.
        _ = Task.Run(() => { try { mp.Mute = m; } catch { } });
    }

    // Sound on/off button shown on the tile itself.
    Border? soundBtn;
    TextBlock? soundTx;
    Action? soundClick;

    // Added the first time it is needed rather than built into every tile.
    public void SoundButton(bool on, Action click)
    {
        // The button is built only once, and only when the tile's child is the grid made in the
        // constructor. Later calls just update the handler and icon.
        if (soundBtn == null && Child is Grid g)
        {
            soundTx = UiKit.CreateText("", 15, Colors.White, 400, false);
            soundTx.FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
            soundBtn = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(179, 0, 0, 0)),
                CornerRadius = new CornerRadius(16), Width = 34, Height = 34,
                Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Cursor = System.Windows.Input.Cursors.Hand,
                Child = soundTx, ToolTip = "Sound on / off",
            };
            soundTx.HorizontalAlignment = HorizontalAlignment.Center;
            soundTx.VerticalAlignment = VerticalAlignment.Center;
            soundBtn.MouseLeftButtonDown += (s, e) => { e.Handled = true; soundClick?.Invoke(); };
            g.Children.Add(soundBtn);
        }
        soundClick = click;
        SetSoundIcon(on);
    }

    // Shows whether sound is currently on for this tile.
    public void SetSoundIcon(bool on)
    {
        if (soundTx == null) return;
        soundTx.Text = on ? "\uE767" : "\uE74F";
        soundBtn!.Background = new SolidColorBrush(on
            ? Color.FromArgb(230, 31, 157, 85)
            : Color.FromArgb(179, 0, 0, 0));
    }

    /// <summary>A copy of the current picture, for snapping to disk.</summary>
    public BitmapSource? Frame()
    {
        if (wb == null) return null;
        // The frozen clone can be passed to other threads and is unaffected by later frames.
        var c = wb.Clone(); c.Freeze(); return c;
    }

    /// <summary>
    /// This is true only while a session is active and has produced a frame. After Stop, `wb` still
    /// holds the last picture, but this returns false.
    /// </summary>
    public bool HasPicture => wb != null && cur?.gotFrame == true;
}
