namespace SollaVo;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.IO;


internal static class UiKit
{
    public static bool Dark;

    // ===== palette =====
    public static System.Windows.Media.Color BackgroundColor, SURF, SURF2, LINE, TEXT, MUTED, FAINT, BRAND, BRAND_SOFT, BLUE, SuccessColor, WhatsAppColor, RED;

    public static System.Windows.Media.Color ParseColor(string hex)
        => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);

    // embedded font files are written to disk so WPF can resolve them by URI
    public static System.Windows.Media.FontFamily Font;

    // ---- live-motion controller ----------------------------------------
    // One app-wide switch drives every always-on motion. Each registration
    // pairs a 'start' and 'stop' that share state, so a page contributes its
    // own animations without managing them. Visibility-based watching is the
    // part that matters: a page that is merely hidden never fires Unloaded.
    public static bool Paused;
    private static readonly List<System.WeakReference<Action>> Lives = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<FrameworkElement, Action> Keep = new();

    public static void Live(FrameworkElement e, Action start, Action stop)
    {
        bool on = false;
        Action sync = () =>
        {
            // Motion runs only while the element is both loaded and visible and the app is not
            // paused; any one of the three turning false stops it.
            bool should = e.IsVisible && e.IsLoaded && !Paused;
            // The 'on' flag makes start and stop strictly alternate, so repeated Loaded or
            // visibility events never start an animation twice or stop one that is not running.
            if (should && !on) { on = true; start(); }
            else if (!should && on) { on = false; stop(); }
        };
        e.IsVisibleChanged += (_, __) => sync();
        e.Loaded += (_, __) => sync();
        // Unloaded stops without consulting sync, because IsVisible may still read true at that
        // moment.
        e.Unloaded += (_, __) => { if (on) { on = false; stop(); } };
        lock (Lives)
        {
            // Dead weak references are pruned on every registration so the list does not grow with
            // each page that has come and gone.
            Lives.RemoveAll(w => !w.TryGetTarget(out _));
            // The list holds sync only weakly so that pausing never keeps a discarded element
            // alive.
            Lives.Add(new System.WeakReference<Action>(sync));
        }
        // This strong reference from the element keeps sync alive exactly as long as the element
        // lives; without it the weak entry above could be collected at once. Adding the same
        // element twice throws, so each element can be registered only once.
        Keep.Add(e, sync);   // ConditionalWeakTable is thread-safe itself; tie lifetime to the element
    }

    /// <summary>Flip motion for the whole app.</summary>
    public static void SetPaused(bool p)
    {
        // The flag is set before any sync runs, because each sync reads Paused to decide between
        // start and stop.
        Paused = p;
        List<System.WeakReference<Action>> all;
        // The list is copied under the lock and the callbacks run outside it, so a start or stop
        // that registers another element cannot deadlock or modify the list mid-iteration.
        lock (Lives) all = new(Lives);
        foreach (var w in all)
            if (w.TryGetTarget(out var f)) f();
    }

    public static SolidColorBrush ToBrush(System.Windows.Media.Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    public static System.Windows.Media.Color WithAlpha(System.Windows.Media.Color c, double a)
        => System.Windows.Media.Color.FromArgb((byte)(a * 255), c.R, c.G, c.B);
    private static System.Windows.Media.FontFamily LoadFont()
    {
        try
        {
            // WPF cannot load fonts embedded INSIDE the app package by Uri
            // (they have no system path). So the four weights are copied out
            // once to a folder WPF can read: fonts/pjs-400.ttf .. pjs-800.ttf.
            // A single-weight family has no .Bold face, so the whole font would
            // stay at Regular.
            string dir = System.IO.Path.Combine(AppStore.Dir, "fonts");
            System.IO.Directory.CreateDirectory(dir);
            string[] weights = { "400", "500", "700", "800" };
            foreach (string w in weights)
            {
                string target = System.IO.Path.Combine(dir, "pjs-" + w + ".ttf");
                // An existing file is reused as-is; files are written only when missing.
                if (System.IO.File.Exists(target)) continue;   // extracted on a prior run
                var res = System.Windows.Application.GetResourceStream(new Uri(
                    "pack://application:,,,/assets/fonts/pjs-" + w + ".ttf"));
                // Written under a temporary name and moved in whole, so a copy that fails partway
                // leaves no file for the Exists check above to reuse.
                using (var fs = System.IO.File.Create(target + ".tmp")) res.Stream.CopyTo(fs);
                System.IO.File.Move(target + ".tmp", target, true);
            }
            var f = new System.Windows.Media.FontFamily(
                new Uri(dir.TrimEnd('\\') + "\\"), "./#Plus Jakarta Sans, Segoe UI");
            // An empty typeface list means the family did not resolve; falling through gives plain
            // Segoe UI instead of an unusable font.
            if (f.GetTypefaces().Count > 0) return f;
        }
        catch { }
        return new System.Windows.Media.FontFamily("Segoe UI");
    }

    public static void Init(bool dark)
    {
        Dark = dark;
        string env = System.Environment.GetEnvironmentVariable("IXRETO_FONT");
        // The font is chosen once per process; later Init calls for theme switches keep it. A
        // non-empty IXRETO_FONT value is used as a family name in place of the extracted font.
        if (Font == null) Font = string.IsNullOrEmpty(env) ? LoadFont() : new System.Windows.Media.FontFamily(env);
        if (dark)
        {
            BackgroundColor = ParseColor("#05070c"); SURF = ParseColor("#0c121b"); SURF2 = ParseColor("#111a26");
            LINE = ParseColor("#1c2838");
            TEXT = ParseColor("#e8eef7"); MUTED = ParseColor("#9aa8bd"); FAINT = ParseColor("#7a889e");
            BRAND = ParseColor("#4d8bff"); BRAND_SOFT = ParseColor("#0f1d3a"); BLUE = ParseColor("#6ea1ff");
            SuccessColor = ParseColor("#2fd07a"); WhatsAppColor = ParseColor("#25c464"); RED = ParseColor("#ff5a5a");
        }
        else
        {
            BackgroundColor = ParseColor("#eef2f7"); SURF = ParseColor("#ffffff"); SURF2 = ParseColor("#e6ecf4");
            LINE = ParseColor("#d5deea");
            TEXT = ParseColor("#0b1220"); MUTED = ParseColor("#4b5a70"); FAINT = ParseColor("#6b7488");
            BRAND = ParseColor("#1f5eff"); BRAND_SOFT = ParseColor("#e8f0ff"); BLUE = ParseColor("#1d5fd1");
            SuccessColor = ParseColor("#0f7a3e"); WhatsAppColor = ParseColor("#1fa855"); RED = ParseColor("#c81e1e");
        }
        // Theme.Apply lays the user's accent, tint and black-mode choices over
        // this base palette.
        Theme.Apply(dark);
    }

    // Text-size option: the scale factors offered for the app's text.
    public static double TextScale = 1, Zoom = 1;
    public static readonly double[] TextSizeFactors = { 0.90, 1.00, 1.15 };
    /// <summary>
    /// The index is clamped to 0..2, so out-of-range values pick the smallest or largest factor. It
    /// sets Zoom; CreateText scales by TextScale.
    /// </summary>
    public static void TextSize(int i) { Zoom = TextSizeFactors[Math.Max(0, Math.Min(2, i))]; }
    public static TextBlock CreateText(string s, double size, System.Windows.Media.Color c, int w = 400, bool wrap = true)
    {
        // Weights snap to four faces: 800+ ExtraBold, 700+ Bold, 500+ Medium, anything lower
        // Normal.
        return new TextBlock { Text = s, FontSize = size * TextScale, Foreground = ToBrush(c), FontFamily = Font, FontWeight = w >= 800 ? FontWeights.ExtraBold : w >= 700 ? FontWeights.Bold : w >= 500 ? FontWeights.Medium : FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis, LineHeight = size * 1.42, LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
    }
    public static TextBlock Heading(string s, double size = 22) => CreateText(s, size, TEXT, 800);
    public static TextBlock Paragraph(string s, double size = 14.5) => CreateText(s, size, MUTED, 500);



    /// <summary>Password entry with a show/hide eye.</summary>
    public static Grid PasswordField(PasswordBox pb)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var tb = new TextBox
        {
            Visibility = Visibility.Collapsed, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Foreground = pb.Foreground,
            CaretBrush = pb.CaretBrush, FontFamily = pb.FontFamily, FontSize = pb.FontSize,
            Padding = pb.Padding, VerticalContentAlignment = VerticalAlignment.Center,
            MaxLength = pb.MaxLength, FocusVisualStyle = null
        };
        // Both boxes share column 0 and only one is visible at a time, so the toggle swaps them in
        // place without moving the layout.
        g.Children.Add(pb); g.Children.Add(tb);
        var eye = new TextBlock
        {
            // SegoeFluentIcons has no 'eye' glyph (rendered as tofu); Segoe MDL2 does.
            Text = "\uE7B3", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets, Segoe Fluent Icons"),
            FontSize = 17, Foreground = new SolidColorBrush(MUTED),
            Padding = new Thickness(10, 6, 12, 6), VerticalAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Show password",
            Background = Brushes.Transparent, Focusable = false
        };
        System.Windows.Controls.Grid.SetColumn(eye, 1); g.Children.Add(eye);
        bool show = false;
        eye.MouseLeftButtonUp += (s, e) =>
        {
            e.Handled = true; show = !show;
            // The plain box is seeded from the password and the caret goes to the end so typing
            // continues where the user left off.
            if (show) { tb.Text = pb.Password; tb.Visibility = Visibility.Visible; pb.Visibility = Visibility.Collapsed; tb.Focus(); tb.CaretIndex = tb.Text.Length; eye.Text = "\uED1A"; eye.ToolTip = "Hide password"; }
            else { pb.Password = tb.Text; pb.Visibility = Visibility.Visible; tb.Visibility = Visibility.Collapsed; pb.Focus(); eye.Text = "\uE7B3"; eye.ToolTip = "Show password"; }
        };
        // While shown, every edit is mirrored at once, so reading pb.Password gives the current
        // text even if the box is never toggled back.
        tb.TextChanged += (s, e) => { if (show) pb.Password = tb.Text; };
        // keep the form's Enter-to-submit working while the plain box is open:
        // the TextBox swallows KeyDown before it bubbles, so forward Enter
        tb.PreviewKeyDown += (s, e) =>
        {
            if (e.Key != System.Windows.Input.Key.Enter) return;
            // Marking Enter handled stops the TextBox from treating it as its own input before the
            // forwarded event goes out.
            e.Handled = true;
            // The synthetic KeyDown is raised on the PasswordBox, so Enter handlers attached there
            // fire as if the user pressed Enter in it.
            pb.RaiseEvent(new System.Windows.Input.KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, System.Windows.Input.Key.Enter) { RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent });
        };
        return g;
    }

    // ---- layout primitives ----
    public static StackPanel Col(double gap = 0) => new() { Orientation = Orientation.Vertical };
    public static StackPanel Row() => new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    public static T WithMargin<T>(T e, double l = 0, double t = 0, double r = 0, double b = 0) where T : FrameworkElement { e.Margin = new Thickness(l, t, r, b); return e; }

    public static Border Card(UIElement child = null, double pad = 18, double radius = 22)
    {
        var b = new Border { Background = ToBrush(SURF), BorderBrush = ToBrush(LINE), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(radius), Padding = new Thickness(pad), Child = child };
        // The shadow is added only in the light theme; dark cards rely on the border line alone.
        if (!Dark) b.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 3, Opacity = 0.08, Color = System.Windows.Media.Colors.Black, Direction = 270 };
        return b;
    }

    /// <summary>Clickable wrapper. Panels are WPF's notorious dead zone: unless the
    /// element has a Background, clicks that land inside its bounds but outside a
    /// child (padding, gaps between children, the area to the right of the text) fall
    /// straight through. Every panel tap target therefore gets a Transparent fill.</summary>
    public static T MakeTappable<T>(T e, Action click, bool lift = true) where T : FrameworkElement
    {
        e.Cursor = System.Windows.Input.Cursors.Hand;

        // tactile response: the press depth rides on one ScaleTransform and the
        // hover lift on a separate TranslateTransform. A transform the element
        // already carries is kept in the group unless it is an identity matrix.
        var st = new ScaleTransform(1, 1);
        var tt = new TranslateTransform();   // hover lift
        var tg = new TransformGroup();
        var prev = e.RenderTransform;
        // A non-identity transform is kept only if it is not frozen; a frozen one, or none at all,
        // is left out of the group.
        if (!(prev is MatrixTransform mx && mx.Matrix.IsIdentity) && !(prev?.IsFrozen ?? true))
            tg.Children.Add(prev);
        tg.Children.Add(st); tg.Children.Add(tt);
        // Centre origin makes the press shrink toward the middle rather than the top-left corner.
        e.RenderTransform = tg; e.RenderTransformOrigin = new Point(.5, .5);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        e.MouseEnter += (_, __) =>
        {
            if (lift) tt.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(-3, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease });
            if (e is Border bb && bb.Effect is System.Windows.Media.Effects.DropShadowEffect d)
                d.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.14, TimeSpan.FromMilliseconds(180)));
        };
        e.MouseLeave += (_, __) =>
        {
            tt.BeginAnimation(TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
            st.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
            st.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
            if (e is Border bb && bb.Effect is System.Windows.Media.Effects.DropShadowEffect d)
                d.BeginAnimation(System.Windows.Media.Effects.DropShadowEffect.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0.06, TimeSpan.FromMilliseconds(220)));
        };
        // press depth; the release SPRINGS back past 1 (overshoot) — the
        // 'tick back into place' that reads as tactile rather than a flat tween
        e.PreviewMouseLeftButtonDown += (_, __) =>
        {
            st.BeginAnimation(ScaleTransform.ScaleXProperty, new System.Windows.Media.Animation.DoubleAnimation(0.97, TimeSpan.FromMilliseconds(90)));
            st.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(0.97, TimeSpan.FromMilliseconds(90)));
        };
        e.MouseLeftButtonUp += (s, a) =>
        {
            var spring = new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(320))
            { EasingFunction = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = .6 } };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, spring);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, spring);
            // Handled stops the click from reaching parents that are tappable themselves. A null
            // click still gets the press animation.
            a.Handled = true; click?.Invoke();
        };
        // Only a panel with no background gets the transparent fill; an existing background is
        // left alone.
        if (e is Panel p && p.Background == null) p.Background = Brushes.Transparent;
        return e;
    }

    public static FrameworkElement Ico(string name, double size, System.Windows.Media.Color color, System.Windows.Media.Color? fillColor = null)
    {
        // Callers may name icons without the prefix ('wa') while icons.json
        // keys them with one ('i-wa'). Accept both spellings.
        if (!name.StartsWith("i-")) name = "i-" + name;
        var def = AppStore.Icons[name] as System.Text.Json.Nodes.JsonObject;
        // Unknown icon names fall back to the 'i-spark' definition instead of failing.
        if (def == null) def = AppStore.Icons["i-spark"].AsObject();
        var canvas = new Canvas { Width = 24, Height = 24 };
        var brush = ToBrush(Tone(color));   // contrast-uplifted: see Tone()
        foreach (System.Text.Json.Nodes.JsonNode n in def["els"].AsArray())
        {
            var p = new System.Windows.Shapes.Path();
            // An element whose path data fails to parse is skipped, so the rest of the icon still
            // draws.
            try { p.Data = System.Windows.Media.Geometry.Parse("F1 " + AppStore.ToDisplayString(n["d"])); } catch { continue; }
            // Each element needs boolean 'fill' and 'stroke' keys; a missing key throws here,
            // since only Parse is guarded.
            bool fill = n["fill"].GetValue<bool>(), stroke = n["stroke"].GetValue<bool>();
            if (fill) p.Fill = fillColor == null ? brush : ToBrush(Tone(fillColor.Value));
            if (stroke)
            {
                p.Stroke = brush; p.StrokeThickness = AppStore.Num(n["sw"]);
                string cap = AppStore.ToDisplayString(n["cap"]); p.StrokeStartLineCap = p.StrokeEndLineCap = cap == "round" ? PenLineCap.Round : cap == "square" ? PenLineCap.Square : PenLineCap.Flat;
                string join = AppStore.ToDisplayString(n["join"]); p.StrokeLineJoin = join == "round" ? PenLineJoin.Round : join == "bevel" ? PenLineJoin.Bevel : PenLineJoin.Miter;
            }
            p.Opacity = AppStore.Num(n["op"]);
            canvas.Children.Add(p);
        }
        // The icon set is drawn in a 24x24 canvas; the Viewbox scales it uniformly to the
        // requested size.
        return new Viewbox { Width = size, Height = size, Child = canvas, Stretch = System.Windows.Media.Stretch.Uniform };
    }

    /// Dark-theme contrast uplift. An opaque colour used as a glyph stroke is
    /// shifted partway to white, a step at a time, until its relative luminance
    /// clears 0.36 — hue family and saturation direction are preserved. Light
    /// theme and translucent colours are returned unchanged.
    public static System.Windows.Media.Color Tone(System.Windows.Media.Color c)
    {
        // Colours with alpha below 200 count as translucent and pass through unchanged.
        if (!Dark || c.A < 200) return c;
        double r = c.R, g = c.G, b = c.B;
        // Each step closes 18% of the gap to white, at most eight steps. Example: a channel at 0
        // goes to 45.9 after one step and about 202 after eight.
        for (int i = 0; i < 8 && Lum(r, g, b) < .36; i++) { r += (255 - r) * .18; g += (255 - g) * .18; b += (255 - b) * .18; }
        return System.Windows.Media.Color.FromArgb(c.A, (byte)r, (byte)g, (byte)b);
    }
    private static double Lum(double r, double g, double b)
    {
        // sRGB-to-linear conversion per channel, as in the WCAG relative-luminance formula.
        double f(double v) { v /= 255.0; return v <= .03928 ? v / 12.92 : Math.Pow((v + .055) / 1.055, 2.4); }
        return .2126 * f(r) + .7152 * f(g) + .0722 * f(b);
    }

    /// <summary>The custom accent for a hue in degrees, adjusted so text on it stays readable.</summary>
    public static System.Windows.Media.Color FromHue(int hue) => Theme.AccentColor("custom", hue, Dark);

    public static Border Badge(string icon, System.Windows.Media.Color c, double box = 40)
    {
        // The badge tint and its icon both use the uplifted colour, so they stay matched in dark
        // mode.
        c = Tone(c);
        return new Border { Width = box, Height = box, CornerRadius = new CornerRadius(box * 0.32), Background = ToBrush(WithAlpha(c, Dark ? 0.2 : 0.13)),
            Child = Center(Ico(icon, box * 0.5, c)) };
    }
    public static Border SolidBadge(string icon, System.Windows.Media.Color c, double box)
    {
        // gradient fill mirroring linear-gradient(... lighter -> base)
        var hi = System.Windows.Media.Color.FromRgb((byte)Math.Min(255, c.R + 38), (byte)Math.Min(255, c.G + 38), (byte)Math.Min(255, c.B + 38));
        return new Border { Width = box, Height = box, CornerRadius = new CornerRadius(box * 0.32), Background = new LinearGradientBrush(hi, c, 45),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = c, BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.35 },
            Child = Center(Ico(icon, box * 0.52, System.Windows.Media.Colors.White)) };
    }
    public static FrameworkElement Center(FrameworkElement e) { e.HorizontalAlignment = HorizontalAlignment.Center; e.VerticalAlignment = VerticalAlignment.Center; return e; }

    public static Border Btn(string text, string icon, System.Windows.Media.Color bg, System.Windows.Media.Color fg, Action click, bool outline = false)
    {
        var row = Row(); row.HorizontalAlignment = HorizontalAlignment.Center;
        if (icon != null) row.Children.Add(WithMargin(Ico(icon, 18, fg), 0, 0, 8, 0));
        row.Children.Add(CreateText(text, 14.5, fg, 700, false));
        var b = new Border { Background = ToBrush(bg), CornerRadius = new CornerRadius(16), Padding = new Thickness(18, 13, 18, 13), MinHeight = 48, Child = row };
        if (outline) { b.BorderBrush = ToBrush(LINE); b.BorderThickness = new Thickness(1); }
        // Buttons keep the press spring but skip the hover lift.
        return MakeTappable(b, click, lift: false);
    }
    public static Border Primary(string t, string ic, Action a)
    {
        var b = Btn(t, ic, BRAND, System.Windows.Media.Colors.White, a);
        // The gradient ends at 84% of each brand channel, a darker shade of the same hue. Example:
        // 255 becomes 214.
        var g = new LinearGradientBrush(BRAND, System.Windows.Media.Color.FromRgb((byte)(BRAND.R * .84), (byte)(BRAND.G * .84), (byte)(BRAND.B * .84)), 45);
        b.Background = g;
        b.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = BRAND, BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = Dark ? 0.25 : 0.35 };
        return b;
    }
    public static Border WaBtn(string t, Action a) => Btn(t, "i-wa", WhatsAppColor, System.Windows.Media.Colors.White, a);
    public static Border Ghost(string t, string ic, Action a) => Btn(t, ic, SURF2, TEXT, a, outline: true);

    // chip
    public static Border Chip(string s, bool on)
    {
        var b = new Border { Background = ToBrush(on ? BRAND : SURF2), BorderBrush = ToBrush(on ? BRAND : LINE), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(99), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 8, 8) };
        b.Child = CreateText(s, 13, on ? System.Windows.Media.Colors.White : TEXT, 700, false);
        return b;
    }
    public static Border Pill(string s, System.Windows.Media.Color c)
    {
        var b = new Border { Background = ToBrush(WithAlpha(c, Dark ? 0.2 : 0.12)), CornerRadius = new CornerRadius(99), Padding = new Thickness(10, 4, 10, 4) };
        b.Child = CreateText(s, 12, c, 700, false);
        b.VerticalAlignment = VerticalAlignment.Center;
        return b;
    }

    // section header row (title + optional action)
    public static FrameworkElement Section(string title, string action = null, Action click = null)
    {
        var dp = new DockPanel { Margin = new Thickness(2, 28, 2, 12), LastChildFill = true };
        if (action != null)
        {
            var link = MakeTappable(CreateText(action, 13.5, BRAND, 700, false), click, lift: false);
            DockPanel.SetDock(link, Dock.Right); link.VerticalAlignment = VerticalAlignment.Bottom;
            dp.Children.Add(link);
        }
        var t = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // 4x20 gradient accent bar
        var g = new LinearGradientBrush(BRAND, System.Windows.Media.Color.FromRgb((byte)(BRAND.R * .8), (byte)(BRAND.G * .8), (byte)(BRAND.B * .8)), 90);
        t.Children.Add(new Border { Width = 4, Height = 20, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 10, 0), Background = g, VerticalAlignment = VerticalAlignment.Center });
        t.Children.Add(Heading(title, 20));
        dp.Children.Add(t);
        return dp;
    }

    /// <summary>Adaptive tile grid. StackPanel/WrapPanel size every child to its own natural
    /// width, so once the tiles cram into two columns they bleed out of the card and the last
    /// column clips. This recomputes columns from the real container width on each resize.</summary>
    public static FrameworkElement Grid(IList<FrameworkElement> items, double minItem, double gap = 12, int maxCols = 6)
    {
        var host = new Grid();
        void Layout(double w)
        {
            if (w <= 0) return;
            // Columns are as many minimum-width tiles as fit, counting one gap per tile. Example:
            // w = 900, minItem = 200, gap = 12 gives (912/212) = 4 columns, capped by maxCols.
            int cols = Math.Max(1, Math.Min(maxCols, (int)((w + gap) / (minItem + gap))));
            // Fewest empty cells in the last row: when the natural column count
            // would leave gaps, try narrower counts (down to about half, never
            // below 2) and keep the one that fills the grid most evenly.
            if (items.Count > cols && cols > 2)
            {
                int best = cols, bestGap = int.MaxValue;
                // Candidates run from the natural count down to half of it, never below 2.
                // Example: 11 items at 5 columns: 5 leaves 4 empty, 4 leaves 1, 3 leaves 1. The
                // strict less-than keeps 4, the wider tie.
                for (int c = cols; c >= Math.Max(2, (cols + 1) / 2); c--)
                {
                    int rem = items.Count % c;
                    int g = rem == 0 ? 0 : c - rem;
                    if (g < bestGap) { bestGap = g; best = c; }
                }
                cols = best;
            }
            // Rebuild ONLY when the column count actually changes. Reflowing the same N
            // tiles into a grid of the same shape just churns geometry without producing a
            // different picture, and an interactive app resizes constantly.
            if (host.Tag is int prev && prev == cols && host.Children.Count == items.Count) return;
            host.Tag = cols;
            host.Children.Clear(); host.ColumnDefinitions.Clear(); host.RowDefinitions.Clear();
            for (int c = 0; c < cols; c++) host.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int rows = (items.Count + cols - 1) / cols;
            for (int r = 0; r < rows; r++) host.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                (it.Parent as Panel)?.Children.Remove(it);
                int c = i % cols, r = i / cols;
                // Gaps are split in half between neighbours, and outer edges get none, so tiles
                // sit flush with the container.
                it.Margin = new Thickness(c == 0 ? 0 : gap / 2, r == 0 ? 0 : gap / 2, c == cols - 1 ? 0 : gap / 2, r == rows - 1 ? 0 : gap / 2);
                System.Windows.Controls.Grid.SetColumn(it, c); System.Windows.Controls.Grid.SetRow(it, r);
                host.Children.Add(it);
            }
        }
        host.SizeChanged += (_, a) => Layout(a.NewSize.Width);
        host.Loaded += (_, __) => Layout(host.ActualWidth);
        // An initial guess width fills the grid before the first real measure; SizeChanged and
        // Loaded then lay it out again from the actual width.
        Layout(900);
        return host;
    }

    /// <summary>Stack a two-panel grid (columns 0 and 2, with a gutter column between)
    /// into a single column below a breakpoint.
    ///
    /// Reflowing rows rather than resizing columns is what makes this watchable:
    /// a column definition sized to 0 still holds whatever Star width it had at
    /// the moment of the switch, so a panel that was wide while the window was
    /// big stays wide, overlaps its neighbour, and is then clipped by its card
    /// padding.</summary>
    private static readonly DependencyProperty StackColProperty = DependencyProperty.RegisterAttached("StackCol", typeof(int), typeof(UiKit), new PropertyMetadata(0));
    private static readonly DependencyProperty StackMarginProperty = DependencyProperty.RegisterAttached("StackMargin", typeof(Thickness), typeof(UiKit), new PropertyMetadata(default(Thickness)));

    public static void Stack(Grid g, double bp)
    {
        GridLength[] w0 = null;
        int mode = -1;
        g.SizeChanged += (_, e) =>
        {
            int m = e.NewSize.Width < bp ? 1 : 0;
            // The handler works only on grids with at least three columns, and acts only when the
            // width crosses the breakpoint, not on every resize.
            if (m == mode || g.ColumnDefinitions.Count < 3) return;
            mode = m;
            // Original column widths are captured once, on the first switch, so returning to wide
            // mode restores them exactly.
            if (w0 == null) { w0 = new GridLength[g.ColumnDefinitions.Count]; for (int c = 0; c < w0.Length; c++) w0[c] = g.ColumnDefinitions[c].Width; }
            g.RowDefinitions.Clear();
            if (m == 1) { g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); }
            for (int c = 0; c < g.ColumnDefinitions.Count; c++)
                g.ColumnDefinitions[c].Width = m == 1 ? (c == 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(0)) : w0[c];
            foreach (UIElement ch in g.Children)
            {
                var fe = ch as FrameworkElement; if (fe == null) continue;
                // Each child's original column and margin are captured the first time it is seen,
                // so repeated switches never compound the extra top margin.
                if (fe.ReadLocalValue(StackColProperty) == DependencyProperty.UnsetValue)
                { fe.SetValue(StackColProperty, System.Windows.Controls.Grid.GetColumn(fe)); fe.SetValue(StackMarginProperty, fe.Margin); }
                int col = (int)fe.GetValue(StackColProperty);
                var m0 = (Thickness)fe.GetValue(StackMarginProperty);
                // Any child originally in column 2 or beyond becomes the second stacked row.
                bool second = col >= 2;
                if (m == 1)
                {
                    System.Windows.Controls.Grid.SetColumn(fe, 0); System.Windows.Controls.Grid.SetRow(fe, second ? 1 : 0); System.Windows.Controls.Grid.SetColumnSpan(fe, 3);
                    // once stacked, the second panel gets extra room above it
                    fe.Margin = second ? new Thickness(m0.Left, m0.Top + 14, m0.Right, m0.Bottom) : m0;
                }
                else { System.Windows.Controls.Grid.SetColumn(fe, col); System.Windows.Controls.Grid.SetRow(fe, 0); System.Windows.Controls.Grid.SetColumnSpan(fe, 1); fe.Margin = m0; }
            }
        };
    }

    public static WrapPanel Wrap() => new() { Orientation = Orientation.Horizontal };

    /// <summary>Raster images shipped under assets/img, decoded once and cached.</summary>
    private static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage> Img = new();

    public static System.Windows.Media.Imaging.BitmapImage LoadBitmap(string name)
    {
        // Only successful loads are cached; a name that matches no image is tried again on every
        // call.
        if (Img.TryGetValue(name, out var hit)) return hit;
        foreach (string ext in new[] { ".jpg", ".png" })
        {
            try
            {
                var b = new System.Windows.Media.Imaging.BitmapImage();
                b.BeginInit();
                b.UriSource = new Uri("pack://application:,,,/assets/img/" + name + ext);
                // OnLoad decodes eagerly so the bitmap can be frozen and shared across threads and
                // elements.
                b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                b.EndInit(); b.Freeze();
                Img[name] = b;
                return b;
            }
            catch { }
        }
        return null;
    }
    public static FrameworkElement Image(string name, double radius, double height = double.NaN)
    {
        var img = LoadBitmap(name);
        // With no image, the border shows a plain surface fill.
        var b = new Border { CornerRadius = new CornerRadius(radius), Background = img != null ? new ImageBrush(img) { Stretch = System.Windows.Media.Stretch.UniformToFill } : ToBrush(SURF2), Height = height };
        // smooth downscaling of the picture
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(b, System.Windows.Media.BitmapScalingMode.HighQuality);
        return b;
    }
    public static string ImgName(string path)
    {
        // An empty path maps to the "contact" image name.
        if (string.IsNullOrEmpty(path)) return "contact";
        string f = path.Substring(path.LastIndexOf('/') + 1);
        int d = f.LastIndexOf('.');
        // The extension is dropped only when the dot is not the first character, so a name like
        // ".hidden" is kept whole.
        return d > 0 ? f.Substring(0, d) : f;
    }

    /// <summary>Page -> card entrance: a rise-in motion. Per-card translate so a
    /// grid staggers instead of the whole panel animating at once.</summary>
    public static void Enter(FrameworkElement e, int i)
    {
        var tr = new System.Windows.Media.TranslateTransform(0, 18);
        // When a thawed transform group exists (as MakeTappable installs), the rise is appended to
        // it so the press and hover transforms survive; otherwise any existing transform is
        // replaced.
        if (e.RenderTransform is System.Windows.Media.TransformGroup tg && !tg.IsFrozen) tg.Children.Add(tr);
        else e.RenderTransform = tr;
        e.Opacity = 0;
        // The stagger is capped at the 13th card: 45 ms per index, at most 540 ms, so long lists
        // do not wait ever longer to appear.
        var delay = TimeSpan.FromMilliseconds(Math.Min(i, 12) * 45);
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        e.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)) { BeginTime = delay, EasingFunction = ease });
        tr.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, new System.Windows.Media.Animation.DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(460)) { BeginTime = delay, EasingFunction = ease });
    }

    /// <summary>Badge mount pop: back-eased scale-in with a fade.</summary>
    public static void Pop(FrameworkElement e)
    {
        var s = new System.Windows.Media.ScaleTransform(.7, .7);
        // Any earlier render transform is replaced, including one set by MakeTappable.
        e.RenderTransform = s; e.RenderTransformOrigin = new System.Windows.Point(.5, .5);
        var grow = new System.Windows.Media.Animation.DoubleAnimation(.7, 1, TimeSpan.FromMilliseconds(380)) { EasingFunction = new System.Windows.Media.Animation.BackEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut, Amplitude = .5 } };
        s.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        s.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        e.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
    }

    /// <summary>Number count-up. Drives the text's own string value.</summary>
    public static void CountUp(TextBlock t, double to, int dec, string suffix, int delayMs)
    {
        // Wall-clock start shifted by the delay; before that moment elapsed time is negative and
        // the clamp holds progress at 0.
        var start = DateTime.Now.AddMilliseconds(delayMs);
        EventHandler frame = null;
        frame = (_, _) =>
        {
            // Progress is clamped to 0..1, so during the delay the text shows zero and after 1200
            // ms it holds at the target. Example: 600 ms in gives p = 0.5, eased to 1 - 0.5^3 =
            // 0.875.
            double p = Math.Max(0, Math.Min(1, (DateTime.Now - start).TotalMilliseconds / 1200.0));
            // ease-out cubic
            p = 1 - Math.Pow(1 - p, 3);
            // Invariant culture keeps the decimal point a dot whatever the user's locale. Example:
            // to = 42.5, dec = 1, p = 0.875 gives "37.2" before the suffix.
            t.Text = (to * p).ToString("F" + dec, System.Globalization.CultureInfo.InvariantCulture) + suffix;
            if (p >= 1) System.Windows.Media.CompositionTarget.Rendering -= frame;
        };
        System.Windows.Media.CompositionTarget.Rendering += frame;
    }
}
