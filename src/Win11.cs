using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace SollaVo;

/// <summary>
/// Windows 11 native chrome: dark title bar, rounded corners, border colour
/// and snap-layout support for the custom maximize button.
/// </summary>
internal static class Win11
{
    /// <summary>
    /// The hook is added only once per process, so repeated Apply calls on theme changes do not
    /// stack duplicate hooks.
    /// </summary>
    static bool hooked;
    public static bool IsWin11 => Build >= 22_000;
    /// <summary>True when SystemBackdrop=Mica was accepted.</summary>
    public static bool Mica { get; private set; }

    static int Build =>
        Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10
            ? Environment.OSVersion.Version.Build : 0;

    /// <summary>
    /// Mica is disabled. The structural parts (rounded corners, Snap layout,
    /// dark title bar) stay.
    /// </summary>
    const bool ENABLE_MICA = false;

    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    const int DWMWA_BORDER_COLOR = 34;
    const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    const int WM_NCHITTEST = 0x0084, WM_NCMOUSEMOVE = 0xA0,
              WM_NCLBUTTONDOWN = 0xA1, WM_NCLBUTTONUP = 0xA2, WM_NCMOUSELEAVE = 0x02A2;
    const int HTMAXBUTTON = 9;
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);
    [DllImport("dwmapi.dll")] static extern int DwmExtendFrameIntoClientArea(IntPtr h, ref MARGINS m);
    [StructLayout(LayoutKind.Sequential)]
    struct MARGINS { public int Left, Right, Top, Bottom; }

    public static void Apply(MainWindow w, bool dark)
    {
        try
        {
            var h = new WindowInteropHelper(w).Handle;
            // Before the window has a handle there is nothing to style, so the call does nothing
            // and must be repeated later.
            if (h == IntPtr.Zero) return;
            int d = dark ? 1 : 0;
            DwmSetWindowAttribute(h, DWMWA_USE_IMMERSIVE_DARK_MODE, ref d, 4);
            // The dark title bar is applied on Windows 10 as well; corners, border colour and the
            // hook need build 22000 or later.
            if (!IsWin11) return;

            int round = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(h, DWMWA_WINDOW_CORNER_PREFERENCE, ref round, 4);
            var b = UiKit.LINE; // BGR order for DWM colorref
            // DWM reads a COLORREF with red in the low byte, so the channels are packed in
            // reverse: R=0x20, G=0x40, B=0x60 becomes 0x00604020.
            int border = b.R | (b.G << 8) | (b.B << 16);
            DwmSetWindowAttribute(h, DWMWA_BORDER_COLOR, ref border, 4);
            if (!hooked)
            {
                HwndSource.FromHwnd(h)?.AddHook(w.SnapHook);
                hooked = true;
            }

            if (ENABLE_MICA && !Mica)
            {
                var src = HwndSource.FromHwnd(h);
                WindowChrome.SetWindowChrome(w, new WindowChrome
                {
                    CaptionHeight = 46, ResizeBorderThickness = new(6), GlassFrameThickness = new(-1),
                    CornerRadius = new(0), UseAeroCaptionButtons = false,
                });
                if (src?.CompositionTarget != null)
                    src.CompositionTarget.BackgroundColor = Colors.Transparent;
                var m = new MARGINS { Left = -1, Right = -1, Top = -1, Bottom = -1 };
                DwmExtendFrameIntoClientArea(h, ref m);
                int mica = 2; // DWMSBT_MAINWINDOW
                Mica = DwmSetWindowAttribute(h, DWMWA_SYSTEMBACKDROP_TYPE, ref mica, 4) == 0;
                // If the backdrop is refused, the chrome falls back to a one-pixel glass frame and
                // an opaque background, so the window is not left transparent.
                if (!Mica)
                {
                    WindowChrome.SetWindowChrome(w, new WindowChrome
                    {
                        CaptionHeight = 46, ResizeBorderThickness = new(6), GlassFrameThickness = new(0, 0, 0, 1),
                        CornerRadius = new(0), UseAeroCaptionButtons = false,
                    });
                    if (src?.CompositionTarget != null)
                        src.CompositionTarget.BackgroundColor = UiKit.BackgroundColor;
                }
            }
        }
        catch (Exception ex) { Mica = false; Program.Log("win11", ex); }
    }

    /// <summary>Translucent surface brush when Mica is active, opaque otherwise.</summary>
    public static Brush Surface() => Mica
        ? new SolidColorBrush(Color.FromArgb(UiKit.BackgroundColor.R < 128 ? (byte)64 : (byte)102, UiKit.SURF.R, UiKit.SURF.G, UiKit.SURF.B))
        : UiKit.ToBrush(UiKit.SURF);

    public static Brush WindowBg() => Mica ? Brushes.Transparent : UiKit.ToBrush(UiKit.BackgroundColor);

    /// <summary>
    /// Tells the OS the maximize button lives there so Windows shows its own
    /// snap-layout flyout. Reports HTMAXBUTTON while the pointer is over the
    /// button, reports hover changes, and toggles maximize on button-up.
    /// Returns 0 normally, or the hit-code when the pointer is over the button.
    /// </summary>
    public static IntPtr Hook(FrameworkElement maxBtn, Action toggle, Action<bool> hover,
        int msg, IntPtr wp, IntPtr lp, ref bool handled)
    {
        // A hidden or missing button must never claim hits, or an invisible area would still open
        // the flyout.
        if (maxBtn == null || !maxBtn.IsVisible) return IntPtr.Zero;
        try
        {
            switch (msg)
            {
                case WM_NCHITTEST:
                {
                    // screen coordinates in pixels, packed into lParam
                    long l = lp.ToInt64();
                    // The low and high words of lParam are signed, so casting to short keeps
                    // negative coordinates on monitors left of or above the primary one.
                    var pt = maxBtn.PointFromScreen(new Point((short)(l & 0xffff), (short)((l >> 16) & 0xffff)));
                    bool over = pt.X >= 0 && pt.Y >= 0
                             && pt.X < maxBtn.ActualWidth && pt.Y < maxBtn.ActualHeight;
                    hover(over);
                    // Reporting HTMAXBUTTON instead of HTCLIENT is what makes Windows show the
                    // snap-layout flyout over the button.
                    if (over) { handled = true; return (IntPtr)HTMAXBUTTON; }
                    break;
                }
                // Any non-client move over a different hit area clears the hover state that
                // WM_NCHITTEST set.
                case WM_NCMOUSEMOVE: if (wp.ToInt32() != HTMAXBUTTON) hover(false); break;
                case WM_NCMOUSELEAVE: hover(false); break; // mouse left the window entirely
                // Marking the down press handled keeps the default frame handling from acting on
                // it, so only button-up toggles the window.
                case WM_NCLBUTTONDOWN: if (wp.ToInt32() == HTMAXBUTTON) handled = true; break;
                case WM_NCLBUTTONUP:
                    if (wp.ToInt32() == HTMAXBUTTON) { handled = true; toggle(); }
                    break;
            }
        }
        catch { }
        return IntPtr.Zero;
    }
}
