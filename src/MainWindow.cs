/*
 * Builds and runs the app's single window, a stack of layers in one grid where later children draw
 * on top: the tab pages, pushed pages, full-window layers, one modal overlay, then toasts. A tab's
 * page is built on first use and cached in tabs. Pushed pages hide the tab host until the last one
 * closes. Build resets every cache, so Rebuild can rebuild the whole tree and then reopen the
 * current tab. After the splash, background tasks run: the update check, chat sync, the holiday
 * schedule and cache warm-up. The AI tab is gated by a PIN, and AiUnlocked is cleared after long
 * minimised or background spells.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;

namespace SollaVo;

/// <summary>
/// The app's one window: a custom title bar with the tab bar, the tab pages, pushed pages over
/// them, full-window layers, the overlay (cards, sheets, dialogs) and toasts.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared client for the small JSON requests; a request slower than 20 seconds throws and falls
    /// into the caller's catch.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(20) };
    // The installer download may take far longer than the small JSON files.
    static readonly HttpClient download = new() { Timeout = TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Index order matters: it sets the nav button order and must match the switch in ShowTab,
    /// where index 2 is the PIN-gated AI chat and index 6 shows the update view.
    /// </summary>
    static readonly string[] TabKeys = { "home", "services", "ai", "shop", "cameras", "details", "settings", "contact" };

    /// <summary>
    /// Children of body, in draw order: tabHost at the bottom, then pageHost, layerHost,
    /// overlayHost and toasts on top.
    /// </summary>
    Grid root = null!, tabHost = null!, pageHost = null!, layerHost = null!, overlayHost = null!;
    StackPanel nav = null!, toasts = null!;
    Border maxBtn = null!;
    /// <summary>
    /// One slot per tab key, filled lazily by ShowTab and cleared by Build.
    /// </summary>
    readonly FrameworkElement?[] tabs = new FrameworkElement?[TabKeys.Length];
    /// <summary>
    /// Stack of pushed pages; the last entry is on top and is what TopPage returns.
    /// </summary>
    readonly List<FrameworkElement> pages = new();
    /// <summary>
    /// Index of the current tab; Rebuild and Relock use it to reopen the same tab.
    /// </summary>
    int tab;
    /// <summary>
    /// While set, the backdrop, the sheet's close button and Escape do not close the overlay;
    /// CloseOverlay still does.
    /// </summary>
    bool overlayLocked;
    /// <summary>
    /// The default value means the window is not currently minimised or deactivated.
    /// </summary>
    DateTime minimizedAt, deactivatedAt;
    ChatPanel? chat;

    /// <summary>The AI chat panel of tab 2, built on first use.</summary>
    public ChatPanel ai => chat ??= new ChatPanel(this);
    /// <summary>
    /// Cleared by Relock; while false and a PIN exists, ShowTab(2) asks for the PIN instead of
    /// showing the chat.
    /// </summary>
    public bool AiUnlocked { get; set; }
    /// <summary>While true, Push shows the page without its slide-in.</summary>
    public bool Instant;
    /// <summary>
    /// Receives each update status message and whether it is a good outcome (true) or still pending
    /// or failed (false).
    /// </summary>
    public Action<string, bool>? UpdStatus;
    public FrameworkElement? TopPage => pages.Count > 0 ? pages[^1] : null;

    /// <summary>
    /// The handlers registered here run the startup order: Build creates the tree,
    /// SourceInitialized runs once the native window exists, and Loaded shows Home before the
    /// splash and its AfterSplash follow-up.
    /// </summary>
    public MainWindow()
    {
        Store.Win = this;
        Title = "SollaVo"; Width = 1280; Height = 820; MinWidth = 720; MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Own title bar: the caption area is 46 px high, with our own min, max and close buttons.
        WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 46, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0, 0, 0, 1), UseAeroCaptionButtons = false });
        // BeginInvoke posts the toast to the UI thread, so the callback works whichever thread
        // raises it.
        Sec.OnInsecure = () => Dispatcher.BeginInvoke(() => Toast("Windows data protection is not available: some data could not be saved encrypted."));
        Build();
        SourceInitialized += (_, _) => { Win11.Apply(this, UiKit.Dark); Sec.CaptureGuard(this, AppStore.GetB("privacyScreen")); };
        Loaded += (_, _) => { ShowTab(0); Splash.Show(this, root, AfterSplash); };
        StateChanged += (_, _) =>
        {
            // Animations are paused only while minimised.
            UiKit.SetPaused(WindowState == WindowState.Minimized);
            if (WindowState == WindowState.Minimized) minimizedAt = DateTime.Now;
            else if (minimizedAt != default) { if (DateTime.Now - minimizedAt > TimeSpan.FromMinutes(1)) Relock(); minimizedAt = default; }
            // The maximise button's glyph follows the new window state.
            if (maxBtn != null) maxBtn.Child = Caption(WindowState == WindowState.Maximized ? "\uE923" : "\uE922");
        };
        Deactivated += (_, _) => deactivatedAt = DateTime.Now;
        // Relocks only when the window was in the background for more than two minutes before this
        // activation.
        Activated += (_, _) => { if (deactivatedAt != default && DateTime.Now - deactivatedAt > TimeSpan.FromMinutes(2)) Relock(); };
        // Escape closes the overlay only when one is shown and it is not locked; marking the key
        // handled stops it reaching the controls below.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && overlayHost.Children.Count > 0 && !overlayLocked) { CloseOverlay(); e.Handled = true; } };
    }

    // After a minute minimised or two in the background the AI chat asks for its PIN again.
    void Relock() { if (!AiUnlocked || !Lock.HasPin) return; AiUnlocked = false; if (tab == 2 && IsLoaded) { ShowTab(0); ShowTab(2); } }

    /// <summary>
    /// The tasks started here are not awaited, so they run alongside the UI; the onboarding card
    /// shows only until the introSeen flag is stored.
    /// </summary>
    void AfterSplash()
    {
        if (!AppStore.GetB("introSeen")) Onboarding();
        CheckUpdate(false);
        // Once synced chats are applied, the side list refreshes, but only if the chat panel has
        // already been built.
        ChatSync.OnApplied = () => chat?.FillSide();
        if (ChatSync.IsEnabled) _ = ChatSync.SyncNow();
        _ = RefreshHours();
        ChatPanel.Prune();
        _ = VTile.Warm();
    }

    // The holiday schedule comes from our own host and is cached for the next start.
    async Task RefreshHours()
    {
        try
        {
            // The request must return an object with a closures array; any other shape leaves the
            // schedule untouched.
            if (JsonNode.Parse(await http.GetStringAsync("https://" + Sec.HOST + "/festivals.json"))?["closures"] is not JsonArray a) return;
            Hours.Set(a);
            // The cached file is written from Hours.Json, the value after Hours.Set, wrapped again
            // under closures. Any network, parse or file failure is swallowed.
            File.WriteAllText(Path.Combine(AppStore.Dir, "festivals.json"), new JsonObject { ["closures"] = JsonNode.Parse(Hours.Json) }.ToJsonString());
        }
        catch { }
    }

    // ───────── layout ─────────

    void Build()
    {
        // Called by the constructor and again by Rebuild; each call replaces the whole content
        // tree.
        Background = Win11.WindowBg();
        root = new Grid();
        // Row 0 holds the 46 px title bar, the same height as the chrome's CaptionHeight. Row 1
        // takes the rest of the height.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(TitleBar());
        // The zoom scales only the body; the title bar stays at its native size. A LayoutTransform
        // scales before layout, so content reflows to fit.
        var body = new Grid { LayoutTransform = new ScaleTransform(UiKit.Zoom, UiKit.Zoom) };
        Grid.SetRow(body, 1);
        tabHost = new Grid(); pageHost = new Grid(); layerHost = new Grid(); overlayHost = new Grid();
        // The toasts ignore hit testing, so clicks fall through them to whatever is below.
        toasts = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 28), IsHitTestVisible = false };
        foreach (var g in new Panel[] { tabHost, pageHost, layerHost, overlayHost, toasts }) body.Children.Add(g);
        root.Children.Add(body);
        Content = root;
        // The old elements belong to the discarded tree, so the cached tabs, page stack, chat
        // panel and overlay lock are dropped and rebuilt on demand.
        Array.Clear(tabs); pages.Clear(); chat = null; overlayLocked = false;
    }

    /// <summary>
    /// Caption buttons and brand are docked before nav is added, so nav, as the last child, fills
    /// the space between them.
    /// </summary>
    FrameworkElement TitleBar()
    {
        var bar = new DockPanel { Background = Win11.Surface() };
        var caps = new StackPanel { Orientation = Orientation.Horizontal };
        caps.Children.Add(CaptionBtn("\uE921", () => WindowState = WindowState.Minimized));
        caps.Children.Add(maxBtn = CaptionBtn(WindowState == WindowState.Maximized ? "\uE923" : "\uE922", ToggleMax));
        caps.Children.Add(CaptionBtn("\uE8BB", Close));
        DockPanel.SetDock(caps, Dock.Right); bar.Children.Add(caps);
        var brand = UiKit.CreateText("SollaVo", 15, UiKit.TEXT, 800, false);
        brand.VerticalAlignment = VerticalAlignment.Center; brand.Margin = new Thickness(18, 0, 18, 0);
        DockPanel.SetDock(brand, Dock.Left); bar.Children.Add(brand);
        nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < TabKeys.Length; i++)
        {
            int k = i;
            var b = new Border { CornerRadius = new CornerRadius(99), Padding = new Thickness(13, 6, 13, 6), Margin = new Thickness(0, 0, 4, 0),
                Child = UiKit.CreateText(AppStore.Translate(TabKeys[i]), 13, UiKit.MUTED, 700, false) };
            // Without this, clicks inside the 46 px caption area would drag the window instead of
            // reaching the button.
            WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            nav.Children.Add(UiKit.MakeTappable(b, () => ShowTab(k), false));
        }
        bar.Children.Add(nav);
        return bar;
    }

    static TextBlock Caption(string glyph) => new() { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = UiKit.ToBrush(UiKit.TEXT), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// A plain Border used as a caption button; the action runs on mouse-up and the hover colour is
    /// swapped by hand.
    /// </summary>
    Border CaptionBtn(string glyph, Action click)
    {
        var b = new Border { Width = 46, Background = Brushes.Transparent, Child = Caption(glyph) };
        WindowChrome.SetIsHitTestVisibleInChrome(b, true);
        b.MouseEnter += (_, _) => b.Background = UiKit.ToBrush(UiKit.SURF2);
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        b.MouseLeftButtonUp += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Shared by the caption button and SnapHook.
    /// </summary>
    void ToggleMax() => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>Lets Windows 11 show its snap-layout flyout over our own maximise button.</summary>
    public IntPtr SnapHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        => Win11.Hook(maxBtn, ToggleMax, over => maxBtn.Background = over ? UiKit.ToBrush(UiKit.SURF2) : Brushes.Transparent, msg, wParam, lParam, ref handled);

    /// <summary>The common tab shell: a scroller whose column is at most maxWidth wide and centred.</summary>
    public static FrameworkElement Scroll(StackPanel body, double maxWidth)
        => new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { MaxWidth = maxWidth, Padding = new Thickness(24, 18, 24, 40), Child = body } };

    // ───────── tabs ─────────

    public void ShowTab(int index)
    {
        // With a PIN set and the chat locked, the tab does not change. A successful prompt unlocks
        // the chat and calls ShowTab(2) again. A cancel falls back to Home only if the chat tab is
        // current.
        if (index == 2 && Lock.HasPin && !AiUnlocked)
        {
            Lock.Prompt(this, () => { AiUnlocked = true; ShowTab(2); }, () => { if (tab == 2) ShowTab(0); });
            return;
        }
        // Opening a tab first removes every pushed page, which also shows the tab host again.
        CloseAllPages();
        tab = index;
        var t = tabs[index] ??= index switch
        {
            0 => Screens.Home(this), 1 => Screens.Services(this), 2 => ai, 3 => Screens.Shop(this), 4 => Screens.Cameras(this),
            5 => Screens.Details(this), 6 => Screens.UpdateView(this), _ => Screens.Contact(this),
        };
        // A cached tab already in tabHost is reused, not added a second time.
        if (t.Parent == null) tabHost.Children.Add(t);
        // Other tabs are collapsed rather than removed, so they keep their state, such as scroll
        // position and input.
        foreach (UIElement c in tabHost.Children) c.Visibility = c == t ? Visibility.Visible : Visibility.Collapsed;
        // The nav children are in TabKeys order, so index i highlights the matching button; a
        // child that is not a Border with a TextBlock is skipped.
        for (int i = 0; i < nav.Children.Count; i++)
            if (nav.Children[i] is Border b && b.Child is TextBlock tx)
            {
                b.Background = i == index ? UiKit.ToBrush(UiKit.BRAND_SOFT) : Brushes.Transparent;
                tx.Foreground = UiKit.ToBrush(i == index ? UiKit.BRAND : UiKit.MUTED);
            }
    }

    // ───────── pages ─────────

    /// <summary>Opens a page over the current tab: [0] the bar with Back and the title, [1] the content.</summary>
    public void Push(string title, FrameworkElement body, bool scroll)
    {
        // The Back button closes this exact page, so it still works after other pages have been
        // pushed over it.
        var page = new DockPanel { Background = UiKit.ToBrush(UiKit.BackgroundColor) };
        var back = UiKit.Ghost("Back", "i-back", () => ClosePage(page));
        var head = new DockPanel();
        DockPanel.SetDock(back, Dock.Left); head.Children.Add(back);
        var tt = UiKit.CreateText(title, 18, UiKit.TEXT, 800, false); tt.VerticalAlignment = VerticalAlignment.Center; tt.Margin = new Thickness(16, 0, 0, 0);
        head.Children.Add(tt);
        var bar = new Border { Background = Win11.Surface(), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(18, 10, 18, 10), Child = head };
        DockPanel.SetDock(bar, Dock.Top);
        page.Children.Add(bar);
        var cap = new Border { MaxWidth = 1120, Child = body };
        // FullWidthTop and TopScroll depend on this shape: child [1] is either the capped Border
        // or a ScrollViewer whose Content is that Border.
        page.Children.Add(scroll ? new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = cap, Padding = new Thickness(24, 18, 24, 40) } : cap);
        pages.Add(page);
        pageHost.Children.Add(page);
        // Hidden, unlike Collapsed, keeps the tab laid out, so it comes back unchanged.
        tabHost.Visibility = Visibility.Hidden;
        if (Instant) return;
        // The page slides in from 40 px right to 0 over 220 ms, easing out, while fading from 0 to
        // 1.
        var tr = new TranslateTransform(40, 0); page.RenderTransform = tr;
        var d = new Duration(TimeSpan.FromMilliseconds(220));
        tr.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(40, 0, d) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, d));
    }

    /// <summary>Lifts the width cap of the page just pushed.</summary>
    public void FullWidthTop()
    {
        // Finds the capped Border whether or not it is wrapped in a ScrollViewer, and removes its
        // 1120 px limit.
        if (TopPage is DockPanel p && p.Children.Count > 1 && ((p.Children[1] as ScrollViewer)?.Content ?? p.Children[1]) is Border cap) cap.MaxWidth = double.PositiveInfinity;
    }

    /// <summary>
    /// Returns null when the top page was pushed with scroll false or no page is open.
    /// </summary>
    public ScrollViewer? TopScroll() => TopPage is DockPanel p && p.Children.Count > 1 ? p.Children[1] as ScrollViewer : null;

    /// <summary>Removes that page, wherever it is in the stack.</summary>
    public void ClosePage(FrameworkElement page)
    {
        // Restores the tab host only when the stack becomes empty.
        pages.Remove(page); pageHost.Children.Remove(page);
        if (pages.Count == 0) tabHost.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Iterates over a copy, since ClosePage removes items from pages.
    /// </summary>
    public void CloseAllPages() { foreach (var p in pages.ToArray()) ClosePage(p); }

    public void AddLayer(UIElement layer) => layerHost.Children.Add(layer);
    public void RemoveLayer(UIElement layer) => layerHost.Children.Remove(layer);

    /// <summary>Rebuilds the content in this window after a theme, language or text-size change.</summary>
    public void Rebuild(Action then)
    {
        // Language and theme are applied before Build, so the new tree is created with them.
        // ShowTab(tab) then reopens the same tab; for the locked AI tab that means a new PIN
        // prompt.
        AppStore.Lang = AppStore.Get("lang", "en");
        Theme.Apply(this);
        Build();
        ShowTab(tab);
        then?.Invoke();
    }

    // ───────── overlay ─────────

    /// <summary>A modal card over a dimmed backdrop; bottom: docked low like a sheet.</summary>
    public void ShowOverlay(FrameworkElement card, bool bottom)
    {
        // Only one overlay exists at a time: showing a new one drops the old one and its lock.
        overlayHost.Children.Clear(); overlayLocked = false;
        // Black at alpha 140 of 255, about 55 % dim.
        var dim = new Border { Background = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)) };
        dim.MouseLeftButtonDown += (_, _) => { if (!overlayLocked) CloseOverlay(); };
        overlayHost.Children.Add(dim);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Center;
        card.Margin = new Thickness(24);
        overlayHost.Children.Add(card);
        // Animates the card in.
        UiKit.Enter(card, 0);
    }

    /// <summary>Closes whatever is on the overlay, also when it is locked.</summary>
    public void CloseOverlay() { overlayHost.Children.Clear(); overlayLocked = false; }
    public void LockOverlay() => overlayLocked = true;
    public void UnlockOverlay() => overlayLocked = false;

    /// <summary>
    /// Cards are at most 680 px high; Sheet wraps its content in a ScrollViewer so longer content
    /// scrolls.
    /// </summary>
    static Border OverlayCard(UIElement child, double width) => new() { Width = width, MaxHeight = 680, Background = UiKit.ToBrush(UiKit.SURF), CornerRadius = new CornerRadius(24), Padding = new Thickness(24), Child = child,
        Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 40, ShadowDepth = 8, Direction = 270, Opacity = 0.3 } };

    public void Sheet(string title, FrameworkElement body)
    {
        var col = UiKit.Col();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        // The close button, like the backdrop and Escape, respects the overlay lock.
        var x = UiKit.MakeTappable(new Border { Background = Brushes.Transparent, Child = UiKit.Center(UiKit.Ico("i-x", 20, UiKit.MUTED)) }, () => { if (!overlayLocked) CloseOverlay(); }, false);
        DockPanel.SetDock(x, Dock.Right); head.Children.Add(x);
        head.Children.Add(UiKit.Heading(title, 20));
        col.Children.Add(head);
        col.Children.Add(body);
        // The sheet is 560 px wide and docked at the bottom.
        ShowOverlay(OverlayCard(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = col }, 560), true);
    }

    public void Dialog(string icon, Color color, string title, string message, string okText, Action onOk, string cancelText = "Cancel", Action? onCancel = null)
    {
        var col = UiKit.Col();
        var badge = UiKit.Badge(icon, color, 52); badge.HorizontalAlignment = HorizontalAlignment.Left; col.Children.Add(badge);
        col.Children.Add(UiKit.WithMargin(UiKit.Heading(title, 20), 0, 14, 0, 6));
        col.Children.Add(UiKit.Paragraph(message, 14));
        var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 20, 0, 0) };
        // Both buttons close the overlay before their callback runs, so a callback can open a new
        // overlay without it being cleared straight away.
        row.Children.Add(UiKit.WithMargin(UiKit.Ghost(cancelText, null!, () => { CloseOverlay(); onCancel?.Invoke(); }), 0, 0, 6, 0));
        var ok = UiKit.Primary(okText, null!, () => { CloseOverlay(); onOk(); });
        // The confirm button is recoloured red and loses its shadow.
        ok.Background = UiKit.ToBrush(UiKit.RED); ok.Effect = null;
        row.Children.Add(UiKit.WithMargin(ok, 6, 0, 0, 0));
        col.Children.Add(row);
        ShowOverlay(OverlayCard(col, 440), false);
    }

    /// <summary>The intro; also shown once on the first start.</summary>
    public void Onboarding()
    {
        // The flag is stored before the card is shown, so the intro appears on first start even if
        // it is dismissed without pressing Get started.
        AppStore.Set("introSeen", true);
        var col = UiKit.Col();
        col.Children.Add(UiKit.Heading("Welcome to SollaVo", 24));
        col.Children.Add(UiKit.WithMargin(UiKit.Paragraph(AppStore.GetShopString("name") + " · " + AppStore.GetShopString("addr"), 14), 0, 6, 0, 8));
        // Up to three about30 rows are shown, each read as [0], [1] and [2]; a missing array shows
        // none.
        foreach (var r in (AppStore.GetArray("about30") ?? new JsonArray()).Take(3))
            col.Children.Add(Screens.IconRow(AppStore.ToDisplayString(r![0]), AppStore.ToDisplayString(r[1]), AppStore.ToDisplayString(r[2]), UiKit.BRAND));
        col.Children.Add(UiKit.WithMargin(UiKit.Primary("Get started", "i-right", CloseOverlay), 0, 18, 0, 0));
        ShowOverlay(OverlayCard(col, 520), false);
    }

    public void Toast(string text)
    {
        // Dark theme uses a raised surface with normal text; light theme inverts to dark text
        // colour as the background.
        var t = new Border { Background = UiKit.ToBrush(UiKit.Dark ? UiKit.SURF2 : UiKit.TEXT), CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 11, 18, 11), Margin = new Thickness(0, 6, 0, 0), MaxWidth = 560,
            Child = UiKit.CreateText(text, 13.5, UiKit.Dark ? UiKit.TEXT : UiKit.BackgroundColor, 700, true) };
        toasts.Children.Add(t);
        // Each toast stays fully visible for 2.8 s, fades over 0.4 s, then removes itself. New
        // toasts stack below older ones at the bottom centre.
        var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(400))) { BeginTime = TimeSpan.FromSeconds(2.8) };
        fade.Completed += (_, _) => toasts.Children.Remove(t);
        t.BeginAnimation(OpacityProperty, fade);
    }

    // ───────── hand-offs ─────────

    static bool Launch(string url)
    {
        // Shell execution lets Windows pick the app registered for the scheme. Any failure becomes
        // false rather than an exception.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); return true; } catch { return false; }
    }

    /// <summary>Opens a link in its app; only web, phone, mail, maps and WhatsApp links pass.</summary>
    public void Open(string url)
    {
        // The toast covers both a link rejected by SafeLink and a launch that failed.
        if (!Sec.SafeLink(url) || !Launch(url.Trim())) Toast("This link can't be opened.");
    }

    /// <summary>A WhatsApp chat with the shop: the app if it is there, else WhatsApp Web.</summary>
    public void Wa(string message)
    {
        // The message is URL-escaped, and a null message sends empty text.
        var q = "?phone=" + AppStore.GetShopString("wa") + "&text=" + Uri.EscapeDataString(message ?? "");
        // The whatsapp scheme is tried directly; only the web fallback goes through Open and its
        // link check.
        if (!Launch("whatsapp://send" + q)) Open("https://web.whatsapp.com/send" + q);
    }

    public void Call(string? number = null)
    {
        // Keeps only digits and '+', for example "+1 (555) 010-2000" becomes "+15550102000".
        // Without an argument, the shop's p1 number is used.
        var digits = new string((number ?? AppStore.GetShopString("p1")).Where(c => char.IsDigit(c) || c == '+').ToArray());
        Open("tel:" + digits);
    }

    public void CallSheet()
    {
        var col = UiKit.Col();
        // One button per non-empty p1t or p2t value, so the sheet can hold zero, one or two
        // numbers. The sheet closes before the call starts.
        foreach (var k in new[] { "p1t", "p2t" })
        {
            var n = AppStore.GetShopString(k);
            if (n.Length > 0) col.Children.Add(UiKit.WithMargin(UiKit.Primary(n, "i-phone", () => { CloseOverlay(); Call(n); }), 0, 0, 0, 10));
        }
        Sheet(AppStore.Translate("call"), col);
    }

    public void Maps() => Open(AppStore.GetShopString("maps"));

    public void Copy(string text)
    {
        // Any clipboard failure shows a toast instead of throwing.
        try { Clipboard.SetText(text ?? ""); Toast("Copied"); } catch { Toast("Could not copy."); }
    }

    public void Share(string text)
    {
        try { Clipboard.SetText(text ?? ""); Toast("Shop details copied: paste them anywhere to share."); } catch { Toast("Could not copy."); }
    }

    public void OpenFolder(string path)
    {
        // The path is quoted so spaces do not split it into several arguments.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true }); } catch { Toast("Could not open the folder."); }
    }

    /// <summary>The planner's quotation: kept in My requests, then sent on WhatsApp.</summary>
    public void Bill(string plan)
    {
        // The quotation is recorded before WhatsApp is opened, so it is kept even if the hand-off
        // fails.
        AppStore.AddRequest("Quotation", plan);
        Wa(plan);
    }

    // ───────── updates ─────────

    /// <summary>
    /// Reads the latest version from our own host; a newer one is downloaded only from there,
    /// checked against its SHA-256 and then started. version.json: {code, version, file, sha256}.
    /// </summary>
    public async void CheckUpdate(bool manual)
    {
        // Every message goes to UpdStatus; toasts appear only for a check the user started.
        void say(string m, bool ok) { UpdStatus?.Invoke(m, ok); if (manual) Toast(m); }
        UpdStatus?.Invoke("Checking…", false);
        JsonObject? v = null;
        // Stops at the first URL whose response parses; a failed request or parse moves on to the
        // next one.
        foreach (var u in Sec.Mirrors("https://" + Sec.HOST + "/downloads/version.json"))
            try { v = JsonNode.Parse(await http.GetStringAsync(u)) as JsonObject; break; } catch { }
        if (v == null) { say("Could not check for updates. Check your internet connection.", false); return; }
        // lastCheck is stored only after a version file was read, formatted with the invariant
        // culture.
        AppStore.Set("lastCheck", DateTime.Now.ToString("d MMM yyyy, h:mm tt", System.Globalization.CultureInfo.InvariantCulture));
        // Compares the integer code, not the version text; an equal code counts as up to date.
        if (AppStore.GetInt(v["code"]) <= AppStore.Code) { say("You have the latest version (" + AppStore.Version + ").", true); return; }
        var ver = AppStore.ToDisplayString(v["version"]);
        // An automatic check only announces the new version and never downloads it.
        if (!manual) { Toast("SollaVo " + ver + " is available: open Update & settings to install it."); UpdStatus?.Invoke("SollaVo " + ver + " is available.", true); return; }
        var url = Sec.OwnDownload("", AppStore.ToDisplayString(v["file"]));
        if (url == null) { say("The update could not be downloaded safely.", false); return; }
        try
        {
            say("Downloading SollaVo " + ver + "…", false);
            var bytes = await download.GetByteArrayAsync(url);
            // HashData gives the SHA-256 digest, and ToHexString gives uppercase hex, so the
            // comparison ignores case; on a mismatch the bytes are never written.
            if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(AppStore.ToDisplayString(v["sha256"]), StringComparison.OrdinalIgnoreCase))
            { say("The download did not match its checksum, so it was not run.", false); return; }
            var file = Path.Combine(Path.GetTempPath(), "SollaVo-Update-" + ver + ".exe");
            await File.WriteAllBytesAsync(file, bytes);
            // The installer is started, then the app shuts down. Any failure while downloading,
            // writing or starting lands in the catch below.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch { say("The update could not be downloaded. Try again later.", false); }
    }
}
