/*
 * Builds the home screen's cards and grids for a WPF window from content held in AppStore: a live
 * open/closed timeline for today, tool tiles, an ask card with starter questions, counting stats,
 * category, service, guide and kit grids, a photo gallery with a full-screen viewer, numbered
 * steps and chip lists. Most builders read a named array or object from AppStore, turn each
 * positional or keyed row into a card through UiKit, and hand the list to UiKit.Grid via
 * ToElementList. Taps lead back into MainWindow by switching tabs, pushing a page, opening
 * WhatsApp or dispatching through Tool. The gallery viewer keeps its current index in one
 * ViewerState object, which its arrow buttons, key handler and Show all share.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Animation;
using System.Text.Json.Nodes; using System.Windows.Shapes;
namespace SollaVo;

static partial class Screens
{
    // ---------------- Today card: live open/closed timeline ----------------
    private static FrameworkElement TodayCard()
    {
        // mins counts minutes since midnight by the NowIST clock, while open comes separately from
        // IsOpen, so the colour and the countdown follow different sources.
        var n = NowIST(); var open = IsOpen(); int mins = n.Hour * 60 + n.Minute;
        // frac is the share of the opening span already gone, clamped to 0..1; if OpenH were 8 and
        // CloseH 22, at 15:00 it is (900 - 480) / 840 = 0.5.
        double frac = Math.Max(0, Math.Min(1, (mins - OpenH * 60) / (double)((CloseH - OpenH) * 60)));
        var col = UiKit.Col();
        // The countdown uses CloseH from the plain clock even on override days; at 19:25 with
        // CloseH 22, left = 1320 - 1165 = 155, which shows as "2 h 35 m".
        string status; if (open) { int left = CloseH * 60 - mins; status = AppStore.Translate("open") + " · closes in " + left / 60 + " h " + left % 60 + " m"; }
        else status = AppStore.Translate("closed") + " · " + AppStore.Translate("opensAt");
        var spec = Hours.Now(); if (spec != null) status = Hours.Line(spec);                 // per-day/holiday overrides the clock line
        // A missing or empty override title shows as "Holiday" in the subtitle.
        var title = spec != null ? AppStore.ToDisplayString(spec["title"]) : null;
        col.Children.Add(IconRow("i-clock", status, spec != null ? (string.IsNullOrEmpty(title) ? "Holiday" : title) + " · normal hours " + AppStore.Translate("hoursV")
            : "Today · " + AppStore.Translate("hoursV"), open ? UiKit.SuccessColor : UiKit.RED));
        // When closed, the bar is empty if an override spec applies or the day has not opened yet,
        // and full once closing time has passed.
        col.Children.Add(UiKit.WithMargin(EffectFactory.DayBar(open ? frac : (spec != null || mins < OpenH * 60 ? 0.0 : 1.0), open), 0, 16, 0, 4));
        // Three equal columns put the hour labels at the bar's left end, middle and right end.
        var labels = new Grid(); labels.ColumnDefinitions.Add(new ColumnDefinition()); labels.ColumnDefinitions.Add(new ColumnDefinition()); labels.ColumnDefinitions.Add(new ColumnDefinition());
        // These hour labels are fixed text and do not follow OpenH or CloseH, so changing the
        // hours means editing them as well.
        var l1 = UiKit.CreateText("8 AM", 11.5, UiKit.FAINT, 600, false); var l2 = UiKit.CreateText("3 PM", 11.5, UiKit.FAINT, 600);
        var l3 = UiKit.CreateText("10 PM", 11.5, UiKit.FAINT, 600); l2.HorizontalAlignment = HorizontalAlignment.Center; l3.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(l2, 1); Grid.SetColumn(l3, 2); labels.Children.Add(l1); labels.Children.Add(l2); labels.Children.Add(l3);
        col.Children.Add(labels);
        return UiKit.Card(col, 18, 22);
    }

    // ---------------- Tools grid ----------------
    private static FrameworkElement ToolsGrid(MainWindow w) => UiKit.Grid(ToElementList(AppStore.GetArray("tools").Select((t, i) =>
    {
        // Each tools row is read by position: [0] tool id, [1] badge icon, [2] label, [3] colour.
        var col = UiKit.Col(); var b = UiKit.Badge(AppStore.ToDisplayString(t![1]), UiKit.ParseColor(AppStore.ToDisplayString(t[3])), 46); b.HorizontalAlignment = HorizontalAlignment.Center; col.Children.Add(b);
        var tx = UiKit.CreateText(AppStore.ToDisplayString(t[2]), 13, UiKit.TEXT, 700, true); tx.TextAlignment = TextAlignment.Center; tx.Margin = new Thickness(0, 10, 0, 0); col.Children.Add(tx);
        // The tap passes the row's id to Tool, and Enter is given the row index i.
        var card = TapCard(col, () => Tool(w, AppStore.ToDisplayString(t[0])), 14); UiKit.Enter(card, i); return (FrameworkElement)card;
    })), 120, 12, 8);

    public static void Tool(MainWindow w, string id)
    {
        // Ids not matched by any case fall through and do nothing, because the switch has no
        // default.
        switch (id) { case "calc": Calc(w); break; case "charger": Charger(w); break; case "warranty": Warranty(w); break; case "saved": Saved(w); break;
            case "live": Live(w); break; case "myreq": MyReq(w); break;
            // The three request ids share one Wizard and pass their own id on to it.
            case "repairReq": case "amcReq": case "quote": Wizard(w, id); break;
            case "planner": Planner(w); break; }
    }

    private static FrameworkElement AskCard(MainWindow w)
    {
        var inner = UiKit.Col();
        var top = new DockPanel();
        var orb = EffectFactory.Orbit("i-spark", Colors.White, 92); DockPanel.SetDock(orb, Dock.Right); top.Children.Add(orb);
        var left = UiKit.Col(); left.VerticalAlignment = VerticalAlignment.Center;
        left.Children.Add(UiKit.CreateText(AppStore.Translate("askTitle"), 22, Colors.White, 800, true));
        left.Children.Add(UiKit.CreateText(AppStore.Translate("askSub"), 14.5, System.Windows.Media.Color.FromArgb(238, 255, 255, 255), 500, true));
        top.Children.Add(left); inner.Children.Add(top);
        var starters = new WrapPanel(); starters.Margin = new Thickness(0, 14, 0, 0);
        // Starters come from the current language, falling back to the "en" list when that
        // language has none, and only the first five are shown; each row's [1] is the question
        // text.
        foreach (var s in (AppStore.Content["starters"]![AppStore.Lang] ?? AppStore.Content["starters"]!["en"])!.AsArray().Take(5))
        {
            var qs = AppStore.ToDisplayString(s![1]);
            var chip = new Border { Background = UiKit.ToBrush(Color.FromArgb(51, 255, 255, 255)), CornerRadius = new CornerRadius(99), Padding = new Thickness(14, 8, 14, 8), Child = UiKit.CreateText(qs, 13, Colors.White, 700), Margin = new Thickness(0, 0, 8, 8) };
            // A chip switches to tab 2 and asks the question right away, while a tap elsewhere on
            // the tile only switches tabs.
            UiKit.MakeTappable(chip, () => { w.ShowTab(2); w.ai.Ask(qs); });
            starters.Children.Add(chip);
        }
        inner.Children.Add(starters);
        // Any accent other than "ixreto" derives the gradient from the brand colour, lifted for
        // readability against white text; that accent keeps a fixed blue gradient.
        bool fromBrand = Theme.Accent != "ixreto";
        var grad = fromBrand
            ? new LinearGradientBrush(Theme.Readable(UiKit.BRAND, 3.0), Theme.Readable(Theme.Mix(UiKit.BRAND, Colors.White, 0.28), 2.4), 20)
            : new LinearGradientBrush(UiKit.ParseColor("#1f5eff"), UiKit.ParseColor("#22b8ff"), 20);
        var tile = new Border { CornerRadius = new CornerRadius(24), Padding = new Thickness(26, 22, 26, 16), Background = grad, Child = inner };
        return UiKit.MakeTappable(tile, () => w.ShowTab(2));
    }

    private static FrameworkElement StatsRow() => UiKit.Grid(ToElementList(AppStore.GetArray("stats").Select((r, i) =>
    {
        // The number starts at "0" for CountUp to animate, and colours alternate between brand and
        // blue by row index parity.
        var col = UiKit.Col(); var num = UiKit.CreateText("0", 32, i % 2 == 0 ? UiKit.BRAND : UiKit.BLUE, 800); num.HorizontalAlignment = HorizontalAlignment.Center;
        var lbl = UiKit.CreateText(AppStore.ToDisplayString(r![2]), 13, UiKit.MUTED, 600, true); lbl.TextAlignment = TextAlignment.Center;
        // Row [0] is read as a number and [1] as an int for CountUp, and the delay grows by 120
        // per row: 300 for row 0, 420 for row 1, 540 for row 2.
        col.Children.Add(num); col.Children.Add(lbl); UiKit.CountUp(num, AppStore.Num(r[0]), AppStore.GetInt(r[1]), "", 300 + i * 120); return (FrameworkElement)UiKit.Card(col, 16, 22);
    })), 160, 12, 4);

    private static FrameworkElement CatCard(MainWindow w, JsonNode c, double imgH)
    {
        // The image is cast to Border so that only its top corners are rounded, matching the card,
        // with the text body below.
        var col = UiKit.Col(); var img = (Border)UiKit.Image(UiKit.ImgName(AppStore.ToDisplayString(c["img"])), 0, imgH);
        img.CornerRadius = new CornerRadius(18, 18, 0, 0); col.Children.Add(img);
        var body = UiKit.Col(); body.Margin = new Thickness(14, 12, 14, 14);
        var r = UiKit.Row(); r.Children.Add(UiKit.Ico(AppStore.ToDisplayString(c["icon"]), 16, UiKit.BRAND)); r.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.LocalizeNode(c["name"]), 15, UiKit.TEXT, 800), 8, 0, 0, 0));
        body.Children.Add(r); var s = UiKit.CreateText(AppStore.ToDisplayString(c["sub"]), 12.5, UiKit.MUTED, 500, true); s.Margin = new Thickness(0, 4, 0, 0); body.Children.Add(s);
        col.Children.Add(body);
        return TapCard(col, () => Category(w, c), 0);
    }
    /// <summary>
    /// The caller supplies both the minimum column width and the image height, so the same category
    /// cards fit different layouts.
    /// </summary>
    private static FrameworkElement CatGrid(MainWindow w, double min, double imgH) =>
        UiKit.Grid(ToElementList(AppStore.GetArray("cats").Select((c, i) => { var el = CatCard(w, c!, imgH); UiKit.Enter(el, i); return el; })), min, 14, 4);

    private static FrameworkElement SvxGrid(MainWindow w) => UiKit.Grid(ToElementList(AppStore.GetArray("svx").Select(s =>
    {
        // The row's "c" colour drives the accent bar, the gradient that fades to half alpha and
        // every bullet dot.
        var c = UiKit.ParseColor(AppStore.ToDisplayString(s!["c"])); var col = UiKit.Col();
        col.Children.Add(new Border { Width = 44, Height = 5, CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left,
            Background = new LinearGradientBrush(c, UiKit.WithAlpha(c, .5), 0) });
        col.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.ToDisplayString(s["t"]), 16, UiKit.TEXT, 800, true), 0, 12, 0, 8));
        // Each entry in "d" becomes a bulleted line, with the dot docked left and nudged down by 7
        // to sit beside the first line of wrapped text.
        foreach (var d in s["d"]!.AsArray()) { var row = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var dot = new Ellipse { Width = 6, Height = 6, Fill = UiKit.ToBrush(c), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 7, 8, 0) };
            DockPanel.SetDock(dot, Dock.Left); row.Children.Add(dot); row.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(d), 13, UiKit.MUTED, 500, true)); col.Children.Add(row); }
        var wa = UiKit.Row(); wa.Margin = new Thickness(0, 8, 0, 0); wa.Children.Add(UiKit.Ico("i-wa", 16, UiKit.WhatsAppColor)); wa.Children.Add(UiKit.WithMargin(UiKit.CreateText("Ask on WhatsApp", 13, UiKit.WhatsAppColor, 800), 6, 0, 0, 0));
        col.Children.Add(wa);
        // A tap anywhere on the card sends the row's "wa" text to w.Wa.
        return (FrameworkElement)TapCard(col, () => w.Wa(AppStore.ToDisplayString(s["wa"])), 18);
    })), 240, 14, 4);

    private static FrameworkElement GuideCard(MainWindow w, string id, JsonNode g)
    {
        var col = UiKit.Col();
        // The fixed-height grid layers the icon badge over the picture's bottom-left corner, on a
        // translucent black background so it stays visible.
        var img = new Grid { Height = 110 };
        var pic = (Border)UiKit.Image(UiKit.ImgName(AppStore.ToDisplayString(g["img"])), 0, 110);
        pic.CornerRadius = new CornerRadius(18, 18, 0, 0);
        img.Children.Add(pic);
        var badge = UiKit.Badge(AppStore.ToDisplayString(g["icon"]), Colors.White, 36); badge.Background = UiKit.ToBrush(Color.FromArgb(102, 0, 0, 0));
        badge.HorizontalAlignment = HorizontalAlignment.Left; badge.VerticalAlignment = VerticalAlignment.Bottom; badge.Margin = new Thickness(12);
        img.Children.Add(badge);
        col.Children.Add(img);
        var body = UiKit.Col(); body.Margin = new Thickness(14, 12, 14, 14);
        body.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(g["title"]), 15, UiKit.TEXT, 800, true)); body.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(g["sub"]), 12.5, UiKit.MUTED, 500, true));
        col.Children.Add(body);
        return TapCard(col, () => Guide(w, id), 0);
    }
    /// <summary>
    /// Ids with no entry in "guides" are dropped, and the cards keep the order of the ids array.
    /// </summary>
    private static FrameworkElement GuideGrid(MainWindow w, JsonArray ids) { var gs = AppStore.GetObject("guides"); return UiKit.Grid(ToElementList(ids.Select(x => AppStore.ToDisplayString(x)).Where(id => gs[id] != null).Select(id => GuideCard(w, id, gs[id]!))), 230, 14, 4); }

    private static FrameworkElement Kits(MainWindow w) => UiKit.Grid(ToElementList(AppStore.GetArray("kits").Select(r =>
    {
        // Each kits row is read by position: [0] name, [1] description, [2] colour for the badge
        // and the call-to-action text.
        var c = UiKit.ParseColor(AppStore.ToDisplayString(r![2]));
        return (FrameworkElement)TapCard(Stack(UiKit.Badge("i-bag", c, 42), UiKit.WithMargin(UiKit.CreateText(AppStore.ToDisplayString(r[0]), 15.5, UiKit.TEXT, 800, true), 0, 12, 0, 2), UiKit.CreateText(AppStore.ToDisplayString(r[1]), 13, UiKit.MUTED, 500, true),
            UiKit.WithMargin(UiKit.CreateText(AppStore.Translate("askAvail") + " →", 13, c, 800), 0, 10, 0, 0)),
            () => w.Wa("Hi SollaVo, I want the " + AppStore.ToDisplayString(r[0]) + " (" + AppStore.ToDisplayString(r[1]) + "). Please share price and stock."), 18);
    })), 230, 14, 4);

    // ---------------- Gallery (tap → full-screen viewer with keyboard) ----------------
    private static FrameworkElement Gallery(MainWindow w)
    {
        var g = AppStore.GetArray("gallery");
        // The whole gallery array is captured so the viewer can step through every photo, not just
        // the one tapped.
        return UiKit.Grid(ToElementList(g.Select((it, i) =>
        {
            var grid = new Grid { Height = 190 };
            grid.Children.Add(UiKit.Image(AppStore.ToDisplayString(it![0]), 18, 190));
            // The gradient stays transparent down to the middle and darkens toward the bottom,
            // which keeps the white caption readable.
            grid.Children.Add(new Border { CornerRadius = new CornerRadius(18), Background = new LinearGradientBrush(
                new GradientStopCollection { new(Color.FromArgb(0, 0, 0, 0), .5), new(Color.FromArgb(176, 0, 0, 0), 1) }, 90) });
            var cap = UiKit.CreateText(AppStore.ToDisplayString(it[1]), 14, Colors.White, 700, true); cap.VerticalAlignment = VerticalAlignment.Bottom; cap.Margin = new Thickness(14, 0, 14, 12);
            grid.Children.Add(cap);
            int ix = i;
            // Each row's [0] is the image name and [1] the caption, and the tapped index becomes
            // the viewer's start.
            return (FrameworkElement)UiKit.MakeTappable(grid, () => Viewer(w, g, ix), true);
        })), 260, 14, 3);
    }

    private static void Viewer(MainWindow w, JsonArray g, int start)
    {
        var v = new ViewerState { Items = g };
        v.Frame = new Grid { Background = Brushes.Black };
        v.img = new System.Windows.Controls.Image { Stretch = Stretch.Uniform, Margin = new Thickness(20) };
        // High-quality scaling keeps photos smooth as Uniform stretch resizes them to the frame.
        RenderOptions.SetBitmapScalingMode(v.img, BitmapScalingMode.HighQuality);
        v.Frame.Children.Add(v.img);
        v.cap = UiKit.CreateText("", 15, Colors.White, 700, false);
        v.cap.HorizontalAlignment = HorizontalAlignment.Center; v.cap.VerticalAlignment = VerticalAlignment.Bottom; v.cap.Margin = new Thickness(0, 0, 0, 24);
        v.Frame.Children.Add(v.cap);
        // idx must be set before Show so that the first photo displayed is the tapped one.
        v.idx = start;
        v.Frame.Children.Add(v.NavButton(false)); v.Frame.Children.Add(v.NavButton(true));
        // The frame has to be focusable, and gets focus on Loaded, so that Left and Right key
        // presses reach OnKeyDown.
        v.Frame.Focusable = true;
        v.Frame.KeyDown += v.OnKeyDown; v.Frame.Loaded += v.OnLoaded;
        // Show fills the image and caption before the frame is pushed as a page titled "Inside our
        // shop".
        v.Show();
        w.Push("Inside our shop", v.Frame, false);
    }

    /// <summary>The gallery viewer's state: the photo and caption shown, arrows and Left/Right keys
    /// that wrap around the ends, as the Hero's arrows do.</summary>
    private sealed class ViewerState
    {
        /// <summary>
        /// These fields are shared by the arrow closures, the key handler and Show, so every path
        /// moves the same index.
        /// </summary>
        public JsonArray Items = null!; public Grid Frame = null!; public System.Windows.Controls.Image img = null!; public TextBlock cap = null!; public int idx;

        public FrameworkElement NavButton(bool next)
        {
            var b = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(24), Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)), HorizontalAlignment = next ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18), Child = UiKit.Center(UiKit.Ico("i-right", 20, Colors.White)) };
            // The previous button reuses the right-arrow icon, flipped horizontally about point
            // (10, 10), the centre of the 20-unit icon.
            if (!next) b.Child.RenderTransform = new ScaleTransform(-1, 1, 10, 10);
            // The closure reads idx when tapped, not when built, so each tap steps from the photo
            // currently shown.
            return UiKit.MakeTappable(b, () => Go(idx + (next ? 1 : -1)), false);
        }

        public void OnKeyDown(object s, System.Windows.Input.KeyEventArgs e)
        {
            // Marking the arrow keys handled stops them from bubbling further once they have
            // changed photo.
            if (e.Key is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right) { Go(idx + (e.Key == System.Windows.Input.Key.Right ? 1 : -1)); e.Handled = true; }
        }

        public void OnLoaded(object s, RoutedEventArgs e) => Frame.Focus();

        /// <summary>
        /// The double modulo wraps both ends: with 5 items, -1 gives (-1 + 5) % 5 = 4 and 5 gives
        /// (0 + 5) % 5 = 0.
        /// </summary>
        void Go(int i) { idx = (i % Items.Count + Items.Count) % Items.Count; Show(); }

        public void Show()
        {
            img.Source = UiKit.LoadBitmap(AppStore.ToDisplayString(Items[idx]![0]));
            cap.Text = AppStore.ToDisplayString(Items[idx]![1]);
        }
    }

    /// <summary>
    /// Each step row is read by position: [0] title and [1] description, numbered from 1 in order.
    /// </summary>
    public static FrameworkElement Steps(JsonArray s)
    {
        var col = UiKit.Col();
        for (int i = 0; i < s.Count; i++)
        {
            var st = s[i]; var row = new DockPanel();
            var rail = UiKit.Col(); rail.Margin = new Thickness(0, 0, 14, 0);
            var num = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = UiKit.ToBrush(UiKit.BRAND),
                Child = UiKit.Center(UiKit.CreateText((i + 1).ToString(), 13, Colors.White, 800, false)) };
            rail.Children.Add(num);
            // The connector line is added only between steps, so the last number has no tail below
            // it.
            if (i < s.Count - 1) rail.Children.Add(new Rectangle { Width = 2, Height = 30, Fill = UiKit.ToBrush(UiKit.LINE), HorizontalAlignment = HorizontalAlignment.Center });
            DockPanel.SetDock(rail, Dock.Left); row.Children.Add(rail);
            var body = UiKit.Col(); body.Margin = new Thickness(0, 4, 0, 6);
            body.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(st![0]), 15, UiKit.TEXT, 800, true));
            body.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(st[1]), 13.5, UiKit.MUTED, 500, true));
            row.Children.Add(body); col.Children.Add(row); UiKit.Enter(row, i);
        }
        return UiKit.Card(col, 18, 22);
    }

    private static FrameworkElement Chips(List<string> list)
    {
        var wrap = UiKit.Wrap();
        // Every string becomes a chip with false passed to UiKit.Chip, in list order.
        foreach (var c in list) wrap.Children.Add(UiKit.Chip(c, false));
        return wrap;
    }
}
