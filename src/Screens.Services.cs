/*
 * Builds the service-related screens from data read through AppStore: a rating card, review and
 * FAQ lists, the Services tab, and the pages for one service and one guide. Services is the entry
 * point. Its cards push a service page through Service, its guide cards push a guide page through
 * Guide, and its hero opens Planner. Each detail page is built as a new Body panel and handed to
 * MainWindow.Push along with its title. Accordion keeps its open state in a local captured by its
 * click handler, so each FAQ entry toggles on its own.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;

namespace SollaVo;

// ── Rating card + reviews + FAQ ───────────────────
internal static partial class Screens {
    /// <summary>
    /// Shows a fixed "5.0" score with five stars that pop in one after another, and two buttons
    /// that open the shop's review and Instagram links through MainWindow.Open.
    /// </summary>
    static FrameworkElement RatingCard(MainWindow a) {
        var s = UiKit.Col();
        var row = UiKit.Row();
        row.Children.Add(UiKit.CreateText("5.0", 44, UiKit.TEXT, 800));
        var col = UiKit.Col();
        col.Margin = new Thickness(16, 0, 0, 0);
        var stars = UiKit.Row();
        // Each star starts at scale zero and grows from its centre. Star 0 starts at 300 ms and
        // star 4 at 300 + 4·90 = 660 ms, so the last star settles at 1080 ms. BackEase overshoots
        // slightly past 1 before settling.
        for (int i = 0; i < 5; i++) {
            var st = UiKit.Ico("i-star", 22, Gold);
            var sct = new ScaleTransform(0, 0);
            st.RenderTransform = sct; st.RenderTransformOrigin = new Point(.5, .5);
            var da = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)) {
                BeginTime = TimeSpan.FromMilliseconds(300 + i * 90), EasingFunction = new BackEase { Amplitude = .8, EasingMode = EasingMode.EaseOut } };
            // One animation drives both axes, so each star grows evenly.
            sct.BeginAnimation(ScaleTransform.ScaleXProperty, da); sct.BeginAnimation(ScaleTransform.ScaleYProperty, da);
            stars.Children.Add(st);
        }
        col.Children.Add(stars);
        col.Children.Add(UiKit.CreateText(AppStore.Translate("rated"), 13.5, UiKit.MUTED, 600, wrap: true));
        row.Children.Add(col);
        s.Children.Add(row);
        s.Children.Add(UiKit.WithMargin(UiKit.Ghost("Write a Google review", "i-star", () => a.Open(AppStore.GetShopString("review"))), 0, 14, 0, 0));
        s.Children.Add(UiKit.WithMargin(UiKit.Ghost("Follow us on Instagram", "i-img", () => a.Open(AppStore.GetShopString("insta"))), 0, 8, 0, 0));
        return UiKit.Card(s, 18, 22);
    }

    // ── Reviews ───────────────────────────────────
    static FrameworkElement Reviews() => UiKit.Grid(ToElementList(AppStore.GetArray("reviews").Select<JsonNode?, FrameworkElement>(it => {
        // Every review shows five stars no matter what the data holds.
        var stars = UiKit.Row();
        for (int i = 0; i < 5; i++) stars.Children.Add(UiKit.Ico("i-star", 15, Gold));
        // Element 1 of each review array is the quoted text and element 0 is the line shown
        // beneath it in muted bold. A null entry throws at it![1].
        return UiKit.Card(Stack(stars, UiKit.WithMargin(UiKit.CreateText("“" + AppStore.ToDisplayString(it![1]) + "”", 14, UiKit.TEXT, 500, wrap: true), 0, 10, 0, 10), UiKit.CreateText(AppStore.ToDisplayString(it[0]), 13, UiKit.MUTED, 800, wrap: true)), 18, 22);
    })), 280, 14, 3);

    // ── FAQ ───────────────────────────────────────
    public static FrameworkElement Faq(JsonArray f) {
        var s = UiKit.Col();
        // Each FAQ item is a two-element array of question and answer, with 8 px of space below
        // each accordion.
        foreach (var item in f) s.Children.Add(UiKit.WithMargin(Accordion(AppStore.ToDisplayString(item![0]), AppStore.ToDisplayString(item[1])), 0, 0, 0, 8));
        return s;
    }

    /// <summary>
    /// Builds one collapsible question row. The chevron icon is rotated 90° when closed and 270°
    /// when open, and clicking anywhere on the row toggles the answer.
    /// </summary>
    static FrameworkElement Accordion(string q, string ans) {
        var body = UiKit.Col();
        // The transparent background lets the whole row take mouse clicks, including the empty
        // space between the text and the chevron.
        var row = new DockPanel { Margin = new Thickness(18, 15, 16, 15), Background = Brushes.Transparent, Cursor = Cursors.Hand };
        var chev = UiKit.Ico("i-right", 18, UiKit.FAINT);
        var rt = new RotateTransform(90);
        chev.RenderTransform = rt; chev.RenderTransformOrigin = new Point(.5, .5);
        DockPanel.SetDock(chev, Dock.Right);
        row.Children.Add(chev);
        row.Children.Add(UiKit.CreateText(q, 15, UiKit.TEXT, 700, wrap: true));
        var tb = UiKit.CreateText(ans, 14, UiKit.MUTED, 500, wrap: true);
        tb.Margin = new Thickness(18, 0, 18, 16);
        // ── measured accordion ──
        // The answer has no fixed height; we measure it at the current width and
        // animate a clip height, then release it once open so the card grows with content.
        var clip = new Border { Height = 0, ClipToBounds = true, Child = tb };
        body.Children.Add(row); body.Children.Add(clip);
        bool open = false;
        row.MouseLeftButtonUp += (_, _) => {
            open = !open;
            // Measuring with infinite height gives the answer's natural wrapped height at the
            // clip's width. The width has a floor of 100 so that a clip that has not been laid out
            // yet (width 0) still wraps sensibly. For example, if the answer measures 60, opening
            // animates the height from 0 to 60 over 280 ms.
            tb.Measure(new Size(Math.Max(100, clip.ActualWidth), double.PositiveInfinity));
            double h = tb.DesiredSize.Height;
            var a = new DoubleAnimation(open ? 0 : h, open ? h : 0, TimeSpan.FromMilliseconds(280))
                { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            // Once opening finishes, the animation is removed and the height is set to NaN (auto),
            // so later width changes can resize the answer instead of leaving it fixed at the
            // measured value.
            if (open) a.Completed += (_, _) => { clip.BeginAnimation(FrameworkElement.HeightProperty, null); clip.Height = double.NaN; }; // auto height
            else clip.Height = h;
            clip.BeginAnimation(FrameworkElement.HeightProperty, a);
            if (!open) a.Completed += (_, _) => { clip.BeginAnimation(FrameworkElement.HeightProperty, null); clip.Height = 0; };
            // Only a target angle is given, so the rotation starts from the chevron's current
            // angle, even if an earlier rotation is still running.
            rt.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(open ? 270 : 90, TimeSpan.FromMilliseconds(250)));
        };
        var wrap = new Border { Background = UiKit.ToBrush(UiKit.SURF), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16) };
        wrap.Child = body;
        return wrap;
    }

    // ── Services ──────────────────────────────────
    public static FrameworkElement Services(MainWindow a) {
        // Sections are added top to bottom in display order: title, 3D stage, planner hero,
        // service grid, tools, guides, call buttons and footer.
        var s = Body();
        s.Children.Add(TabTitle(AppStore.Translate("services"), "Repairs, CCTV, AMC and IT services"));
        s.Children.Add(new Stage3D("services", 260, "Repairs & Service") { Margin = new Thickness(0, 0, 0, 18) });

        // AI plan-my-service hero
        var p = new DockPanel();
        var orb = EffectFactory.Orbit("i-cam", Colors.White, 120);
        DockPanel.SetDock(orb, Dock.Right);
        p.Children.Add(orb);
        var pt = UiKit.Col(); pt.VerticalAlignment = VerticalAlignment.Center;
        pt.Children.Add(UiKit.CreateText(AppStore.Translate("planner"), 24, Colors.White, 800, wrap: true));
        pt.Children.Add(UiKit.CreateText(AppStore.Translate("plannerSub"), 15, Color.FromArgb(0xEE, 0xFF, 0xFF, 0xFF), 500, wrap: true));
        pt.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 10, 18, 10), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0,14,0,0), Child = UiKit.CreateText(AppStore.Translate("planIt") + "  →", 14, UiKit.ParseColor("#1d5fd1"), 800) });
        p.Children.Add(pt);
        // The whole gradient hero is tappable and opens Planner.
        s.Children.Add(UiKit.MakeTappable(new Border {
            CornerRadius = new CornerRadius(24), Padding = new Thickness(26, 22, 26, 22),
            Background = new LinearGradientBrush(UiKit.ParseColor("#1d5fd1"), UiKit.ParseColor("#4f8cff"), 20), Child = p
        }, () => Planner(a), false));

        s.Children.Add(UiKit.Section(AppStore.Translate("ourServices")));
        var all = AppStore.GetArray("services");
        // Each service object must provide img, icon, title and sub. Tapping a card opens Service
        // with that same JSON node, and the card's index is passed to UiKit.Enter.
        s.Children.Add(UiKit.Grid(ToElementList(all.Select<JsonNode?, FrameworkElement>((sv, i) => {
            var row = new DockPanel();
            var img = UiKit.Image(UiKit.ImgName(AppStore.ToDisplayString(sv!["img"])), 14, 86);
            img.Width = 86;
            DockPanel.SetDock(img, Dock.Left);
            row.Children.Add(img);
            var chev = Chevron();
            DockPanel.SetDock(chev, Dock.Right); row.Children.Add(chev);
            var col = UiKit.Col(); col.Margin = new Thickness(16, 0, 10, 0); col.VerticalAlignment = VerticalAlignment.Center;
            var head = UiKit.Row();
            head.Children.Add(UiKit.Ico(AppStore.ToDisplayString(sv["icon"]), 17, UiKit.BRAND));
            head.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.ToDisplayString(sv["title"]), 16, UiKit.TEXT, 800), 8, 0, 0, 0));
            col.Children.Add(head);
            col.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.ToDisplayString(sv["sub"]), 13, UiKit.MUTED, 500, wrap: true), 0, 4, 0, 0));
            row.Children.Add(col);
            var card = TapCard(row, () => Service(a, sv), 12);
            UiKit.Enter(card, i);
            return card;
        })), 400, 14, 2));

        // Smart tools
        s.Children.Add(UiKit.Section("Smart tools"));
        s.Children.Add(ToolsGrid(a));

        // Learn
        s.Children.Add(UiKit.Section("Guides"));
        var gs = AppStore.GetObject("guides");
        // svcGuides lists ids that are looked up in the guides object. An id with no match gives a
        // null g, and g!["icon"] then throws. Cards alternate colours: even indexes use BRAND and
        // odd indexes use BLUE.
        s.Children.Add(UiKit.Grid(ToElementList(AppStore.GetArray("svcGuides").Select<JsonNode?, FrameworkElement>((x, i) => {
            var id = AppStore.ToDisplayString(x); var g = gs[id];
            return TapCard(IconRow(AppStore.ToDisplayString(g!["icon"]), AppStore.ToDisplayString(g["title"]), AppStore.ToDisplayString(g["sub"]), i % 2 == 0 ? UiKit.BRAND : UiKit.BLUE, Chevron()), () => Guide(a, id), 18);
        })), 400, 14, 2));

        s.Children.Add(UiKit.Section(AppStore.Translate("callNow")));
        s.Children.Add(TwoButtons(UiKit.Primary(AppStore.Translate("call"), "i-phone", a.CallSheet), UiKit.WaBtn(AppStore.Translate("whatsapp"), () => a.Wa("Hi SollaVo, I need help with a service."))));
        s.Children.Add(Footer(a));
        return TabPage(s);
    }

    /// <summary>
    /// Places two buttons side by side in equal star columns with a 12 px gap. Because the width is
    /// fixed at 560, each button gets (560 − 12) / 2 = 274 px. x stays in the default column 0.
    /// </summary>
    static FrameworkElement TwoButtons(FrameworkElement x, FrameworkElement y) {
        var g = new Grid { MaxWidth = 560, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(x); Grid.SetColumn(y, 2); g.Children.Add(y);
        g.Width = 560;
        return g;
    }

    /// <summary>
    /// Builds the detail page for one service node: the image and text are in two equal columns
    /// with a 24 px gutter, followed by a 3D stage, a checklist of the "points" array and a contact
    /// section, all pushed under the service title.
    /// </summary>
    static void Service(MainWindow a, JsonNode s) {
        var page = Body();
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(UiKit.Image(UiKit.ImgName(AppStore.ToDisplayString(s["img"])), 22, 300));
        var col = UiKit.Col();
        Grid.SetColumn(col, 2);
        col.Children.Add(UiKit.Heading(AppStore.ToDisplayString(s["title"]), 28));
        col.Children.Add(UiKit.WithMargin(UiKit.Paragraph(AppStore.ToDisplayString(s["lead"]), 15.5), 0, 8, 0, 18));
        // The WhatsApp message includes the service title so the enquiry names the service.
        col.Children.Add(UiKit.WaBtn(AppStore.Translate("getQuote"), () => a.Wa("Hi SollaVo, I am interested in " + AppStore.ToDisplayString(s["title"]) + ". Please guide me.")));
        col.Children.Add(UiKit.WithMargin(UiKit.Ghost(AppStore.Translate("callNow"), "i-phone", a.CallSheet), 0, 10, 0, 0));
        g.Children.Add(col);
        page.Children.Add(g);
        var svc = AppStore.ToDisplayString(s["id"]);
        // The stage scene is chosen from the service id. "network" uses "computer", "install" and
        // "amc" use "cctv", and any other id falls back to "services".
        page.Children.Add(new Stage3D(svc == "network" ? "computer" : svc == "install" || svc == "amc" ? "cctv" : "services", 260, null) { Margin = new Thickness(0, 18, 0, 0) });
        var list = UiKit.Col();
        int i = 0;
        // "points" must exist, or the null-forgiving AsArray call throws.
        foreach (var item in s["points"]!.AsArray()) {
            // Only the first line gets no top margin, so the 12 px gaps appear only between items.
            var line = new DockPanel { Margin = new Thickness(0, i == 0 ? 0 : 12, 0, 0) };
            // small circled check badge
            var badge = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = UiKit.ToBrush(UiKit.WithAlpha(UiKit.SuccessColor, 0.15)),
                Child = UiKit.Center(UiKit.CreateText("✓", 12, UiKit.SuccessColor, 800)), VerticalAlignment = VerticalAlignment.Top };
            DockPanel.SetDock(badge, Dock.Left);
            line.Children.Add(badge);
            line.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.ToDisplayString(item), 15, UiKit.TEXT, 500, wrap: true), 12, 1, 0, 0));
            list.Children.Add(line);
            // The post-increment passes indexes 0, 1, 2, … to UiKit.Enter in list order.
            UiKit.Enter(line, i++);
        }
        page.Children.Add(UiKit.Section("What we do"));
        page.Children.Add(UiKit.Card(list, 18, 22));
        a.Push(AppStore.ToDisplayString(s["title"]), page, true);
    }

    /// <summary>
    /// Opens a guide page by id. An unknown id returns without pushing anything, so the tap does
    /// nothing.
    /// </summary>
    public static void Guide(MainWindow a, string id) {
        var g = AppStore.GetObject("guides")[id];
        if (g == null) return;
        var p = Body();
        var hero = new Grid { Height = 260 };
        hero.Children.Add(UiKit.Image(UiKit.ImgName(AppStore.ToDisplayString(g["img"])), 22, 260));
        // A vertical dark gradient, from nearly clear at the top to mostly opaque black at the
        // bottom, lies over the image so that the white title text aligned to the bottom stays
        // readable.
        hero.Children.Add(new Border { CornerRadius = new CornerRadius(22), Background = new LinearGradientBrush(Color.FromArgb(0x11, 0, 0, 0), Color.FromArgb(0xCC, 0, 0, 0), 90) });
        var col = UiKit.Col(); col.VerticalAlignment = VerticalAlignment.Bottom; col.Margin = new Thickness(26, 0, 26, 22);
        col.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(g["title"]), 30, Colors.White, 800, wrap: true));
        col.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(g["sub"]), 15, Color.FromArgb(0xDD, 0xFF, 0xFF, 0xFF), 500, wrap: true));
        hero.Children.Add(col);
        p.Children.Add(hero);
        p.Children.Add(UiKit.WithMargin(UiKit.Paragraph(AppStore.ToDisplayString(g["lead"]), 16), 0, 18, 0, 0));
        // Each entry in "blocks" must be an array. Block receives the page panel and adds its
        // content to it, in the order of the array.
        foreach (var b in g["blocks"]!.AsArray()) Block(a, p, b!.AsArray());
        // The WhatsApp button comes after all the blocks and is left-aligned instead of stretched.
        Add(p, UiKit.WithMargin(UiKit.WaBtn("Ask on WhatsApp", () => a.Wa("Hi SollaVo, I have a question.")), 0, 0, 0, 0), 24).HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        a.Push(AppStore.ToDisplayString(g["title"]), p, true);
    }
}
