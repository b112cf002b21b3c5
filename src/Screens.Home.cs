/*
 * Builds the home tab as one long scrolling column. It starts with a header bar holding the logo,
 * a greeting, a search box and a settings button, followed by a 3D stage, the optional hours and
 * festival cards, and a hero with a side panel. The rest is a run of content sections filled from
 * AppStore arrays, ending in a footer, and the whole column is wrapped by TabPage. Several blocks
 * re-arrange themselves from SizeChanged handlers that remember their last mode, so the layout is
 * rebuilt only when a width threshold is crossed. ClockCard owns a one-second DispatcherTimer that
 * runs only while its panel is loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Wpf;

namespace SollaVo
{
    static partial class Screens
    {
        // ============================== HOME PAGE ==============================
        public static FrameworkElement Home(MainWindow main)
        {
            // Every section is appended to body in order. The counter ord gives the entrance index
            // passed to UiKit.Enter, which is applied to the header, the stage, the hours and
            // festival cards and the hero grid.
            var body = Body();
            int ord = 0;

            // Quick action bar : settings + search above the hero
            var bar = new DockPanel { Margin = new Thickness(0, 14, 0, 16) };
            var gear = new Border {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
                Background = UiKit.ToBrush(UiKit.SURF), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1),
                Child = UiKit.Center(UiKit.Ico("i-gear", 20, UiKit.TEXT))
            };
            UiKit.MakeTappable(gear, () => main.ShowTab(6), true);
            // DockPanel docks children in the order they are added. The gear is docked right
            // first, so it sits at the far right and the search box docks to its left.
            DockPanel.SetDock(gear, Dock.Right);
            bar.Children.Add(gear);

            var srch = new Border {
                Height = 46, Width = 340, Margin = new Thickness(0, 0, 12, 0),
                CornerRadius = new CornerRadius(14),
                Background = UiKit.ToBrush(UiKit.SURF), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 0, 14, 0)
            };
            var sc = UiKit.Row();
            sc.Children.Add(UiKit.Ico("i-search", 18, UiKit.FAINT));
            sc.Children.Add(UiKit.WithMargin(UiKit.CreateText("Search products, repairs, CCTV…", 14, UiKit.FAINT, 500), 10, 0, 0, 0));
            srch.Child = sc;
            UiKit.MakeTappable(srch, () => Search(main));
            DockPanel.SetDock(srch, Dock.Right);
            bar.Children.Add(srch);
            // Index 1 of sc is the placeholder text, since index 0 is the search icon. The text is
            // captured here so the resize handler can hide it.
            var placeholder = sc.Children[1] as FrameworkElement;
            bar.SizeChanged += (_, e2) => {
                // The 44 is the gear width, the 12 is the search box's right margin and the 70 is
                // the logo's 56 width plus its 14 right margin. A bar 1000 px wide gives 544,
                // which is clamped to 340. A bar 560 px wide gives 104, which falls under 150, so
                // the placeholder collapses. A bar 400 px wide goes negative and is clamped to 46,
                // which leaves a square icon-only button.
                double w = Math.Max(46, Math.Min(340, e2.NewSize.Width - 44 - 12 - 70 - 330));
                srch.Width = w;
                if (placeholder != null) placeholder.Visibility = w < 150 ? Visibility.Collapsed : Visibility.Visible;
                // When the box is narrow the right padding is dropped, so the 18 px icon still
                // fits inside the 46 px minimum width.
                srch.Padding = w < 150 ? new Thickness(13, 0, 0, 0) : new Thickness(14, 0, 14, 0);
            };

            var wrap = UiKit.Col();
            // The greeting is picked from the hour. Before 12 it says morning, from 12 to 16 it
            // says afternoon, and from 17 on it says evening. For example, hour 16 gives "Good
            // afternoon".
            int hr = NowIST().Hour;
            var logo = new Border {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(16),
                Background = Brushes.White, BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new Border {
                    Background = new ImageBrush(UiKit.LoadBitmap("shree-mark")) { Stretch = Stretch.Uniform },
                    Margin = new Thickness(4)
                }
            };
            UiKit.MakeTappable(logo, () => main.ShowTab(0));
            DockPanel.SetDock(logo, Dock.Left);
            // The logo is docked left after both right-docked items. The greeting column is added
            // last, so it fills whatever space remains, because a DockPanel's LastChildFill
            // defaults to true.
            bar.Children.Add(logo);
            wrap.Children.Add(UiKit.CreateText(hr < 12 ? "Good morning" : (hr < 17 ? "Good afternoon" : "Good evening"), 14, UiKit.BRAND, 700, true));
            wrap.Children.Add(UiKit.Heading("Welcome to SollaVo", 28));
            wrap.Children.Add(UiKit.CreateText("Everything tech, under one roof · Market Road, Rivertown", 13, UiKit.MUTED, 500, true));
            bar.Children.Add(wrap);
            body.Children.Add(bar);
            UiKit.Enter(bar, ord++);

            var st = new Stage3D("home", 340, "SollaVo · Market Road, Rivertown") { Margin = new Thickness(0, 0, 0, 18) };
            body.Children.Add(st); UiKit.Enter(st, ord++);

            // Today's hours card + Festival countdown
            var hrs = Hours.Card(main);
            // Hours.Card and Fest.Card may return null, and a null card is skipped. In that case
            // ord is not advanced, so the entrance indexes of later blocks stay consecutive.
            if (hrs != null) { body.Children.Add(hrs); UiKit.Enter(hrs, ord++); }
            var fst = Fest.Card(main);
            if (fst != null) { body.Children.Add(fst); UiKit.Enter(fst, ord++); }

            // HERO + SIDE PANEL
            var top = new Grid();
            // The hero column takes 1.7 stars and the side panel 1 star, with an 18 px gap between
            // them. At 1200 px wide, the 1182 px that remain split into about 744 for the hero and
            // 438 for the side panel.
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.7, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var hero = new EffectFactory.Hero(AppStore.GetArray("slides"), 330);
            top.Children.Add(hero);

            var side = UiKit.Col();
            Grid.SetColumn(side, 2);
            side.Children.Add(ClockCard());
            side.Children.Add(TodayCard());

            // The position of each action in this array decides which handler runs in the switch
            // at the end of the loop.
            var acts = new (string ic, string lb, string col)[] {
                ("i-phone", AppStore.Translate("call"), "#ea580c"), ("i-wa", AppStore.Translate("whatsapp"), "#16a34a"),
                ("i-nav", AppStore.Translate("directions"), "#2563eb"), ("i-cal", AppStore.Translate("book"), "#7c3aed")
            };
            var cards = new List<FrameworkElement>();
            for (int i = 0; i < 4; i++)
            {
                // idx copies i so that each tap closure keeps its own index. A for-loop variable
                // is shared across iterations, so capturing i directly would leave every card
                // seeing 4 and opening the booking flow.
                int idx = i;
                var cell = new Grid { VerticalAlignment = VerticalAlignment.Center };
                cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var bd = UiKit.SolidBadge(acts[i].ic, UiKit.ParseColor(acts[i].col), 40);
                bd.VerticalAlignment = VerticalAlignment.Center; cell.Children.Add(bd);
                var lb = UiKit.CreateText(acts[i].lb, 14, UiKit.TEXT, 700, true);
                lb.VerticalAlignment = VerticalAlignment.Center; lb.Margin = new Thickness(12, 0, 0, 0); lb.TextWrapping = TextWrapping.Wrap;
                Grid.SetColumn(lb, 1);
                cell.Children.Add(lb);
                // Each cell keeps its own lastMode. It starts at -1, so the first size pass always
                // applies one of the two layouts.
                int lastMode = -1;
                cell.SizeChanged += (_, e2) => {
                    // When a cell is under 150 px wide, the label moves below the badge, both span
                    // the two columns and both are centred. At 150 px or wider, the label sits to
                    // the right of the badge in column 1.
                    int mode = e2.NewSize.Width < 150 ? 1 : 0;
                    if (mode == lastMode) return; lastMode = mode;
                    if (mode == 1) {
                        Grid.SetColumn(lb, 0); Grid.SetRow(lb, 1);
                        Grid.SetColumnSpan(lb, 2); Grid.SetColumnSpan(bd, 2);
                        bd.HorizontalAlignment = HorizontalAlignment.Center;
                        lb.Margin = new Thickness(0, 8, 0, 0); lb.TextAlignment = TextAlignment.Center;
                    } else {
                        Grid.SetColumn(lb, 1); Grid.SetRow(lb, 0);
                        Grid.SetColumnSpan(lb, 1); Grid.SetColumnSpan(bd, 1);
                        bd.HorizontalAlignment = HorizontalAlignment.Left;
                        lb.Margin = new Thickness(12, 0, 0, 0); lb.TextAlignment = TextAlignment.Left;
                    }
                };
                // Index 0 opens the call sheet, 1 opens WhatsApp with a prefilled greeting, 2
                // opens maps, and any other index starts a visit booking.
                cards.Add(TapCard(cell, () => { switch (idx) { case 0: main.CallSheet(); break; case 1: main.Wa("Hi SollaVo"); break; case 2: main.Maps(); break; default: BookVisit(main); break; } }, 12));
            }
            var ag = UiKit.WithMargin(UiKit.Grid(cards, 120, 10, 2), 0, 14, 0, 0);
            side.Children.Add(ag);
            top.Children.Add(side);

            int topMode = -1;
            top.SizeChanged += (_, e2) => {
                // Under 820 px the side panel drops below the hero; topMode starts at -1 so the first
                // size pass always applies one layout.
                int mode = e2.NewSize.Width < 820 ? 1 : 0;
                if (mode == topMode) return; topMode = mode;
                // The rows are cleared on every switch. In wide mode no rows are added, so the
                // Grid falls back to one implicit row and row 0 puts the side panel beside the
                // hero.
                top.RowDefinitions.Clear();
                if (mode == 1) {
                    top.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    top.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    // Narrow mode sets the gap and side columns to zero width and makes the hero
                    // span all three columns. This gives the hero the full width, while the side
                    // panel moves to row 1, also spanning all three.
                    top.ColumnDefinitions[1].Width = new GridLength(0);
                    top.ColumnDefinitions[2].Width = new GridLength(0);
                    Grid.SetColumnSpan(hero, 3);
                    Grid.SetRow(side, 1); Grid.SetColumn(side, 0); Grid.SetColumnSpan(side, 3);
                    side.Margin = new Thickness(0, 14, 0, 0);
                } else {
                    top.ColumnDefinitions[1].Width = new GridLength(18);
                    top.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
                    Grid.SetColumnSpan(hero, 1);
                    Grid.SetRow(side, 0); Grid.SetColumn(side, 2); Grid.SetColumnSpan(side, 1);
                    side.Margin = new Thickness(0);
                }
            };
            body.Children.Add(top);
            UiKit.Enter(top, ord++);

            // TICKER
            var tk = string.Join("", AppStore.GetArray("ticker").Select(x => AppStore.ToDisplayString(x) + "      ●      "));
            Add(body, EffectFactory.Ticker(tk), 18);

            // SMART TOOLS
            body.Children.Add(UiKit.Section("Smart tools")); body.Children.Add(ToolsGrid(main));

            // warranty
            Add(body, WarrantyCard(main), 14);
            Add(body, AskCard(main), 22);

            // Why people trust us
            body.Children.Add(UiKit.Section("Why people trust us"));
            body.Children.Add(StatsRow());

            // About in 30 seconds
            body.Children.Add(UiKit.Section("SollaVo in 30 seconds"));
            var a30 = AppStore.GetArray("about30");
            // Each about30 row supplies three display strings to IconRow. The accent colour
            // alternates by index, with BRAND for even rows and BLUE for odd rows.
            body.Children.Add(UiKit.Grid(ToElementList(a30.Select((r, i) => (FrameworkElement)UiKit.Card(IconRow(AppStore.ToDisplayString(r[0]), AppStore.ToDisplayString(r[1]), AppStore.ToDisplayString(r[2]), i % 2 == 0 ? UiKit.BRAND : UiKit.BLUE), 18, 22))), 300, 12, 3));

            // SHOP BY CATEGORY
            body.Children.Add(UiKit.Section(AppStore.Translate("shopBy"), AppStore.Translate("seeAll"), () => main.ShowTab(3)));
            body.Children.Add(CatGrid(main, 220, 92));

            // SERVICES
            body.Children.Add(UiKit.Section(AppStore.Translate("ourServices"), AppStore.Translate("seeAll"), () => main.ShowTab(1)));
            body.Children.Add(SvxGrid(main));

            // LIVE CCTV preview
            body.Children.Add(UiKit.Section("Live CCTV demo", "Open", () => Live(main)));
            var lg = new Grid();
            lg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            lg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            lg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            UiKit.Stack(lg, 760);
            // The preview shows only the first liveCams entry, using its first two fields.
            var cams = AppStore.GetArray("liveCams");
            var cam = new EffectFactory.CameraTile(AppStore.ToDisplayString(cams[0][0]), AppStore.ToDisplayString(cams[0][1]), 20) { Height = 240 };
            var ctWrap = new Grid();
            ctWrap.Children.Add(cam);
            // The hint shares the camera's grid cell and is pinned bottom-right over the video.
            // The alpha of 204 makes its black background about 80% opaque.
            var ctHint = new Border {
                Background = UiKit.ToBrush(Color.FromArgb(204, 0, 0, 0)), CornerRadius = new CornerRadius(99),
                Padding = new Thickness(14, 7, 14, 7), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12),
                Child = UiKit.CreateText("Click to see 4 cameras live", 13, Colors.White, 700)
            };
            ctWrap.Children.Add(ctHint);
            // The tap handler sits on the wrapper, so a click on either the video or the hint
            // opens the live view.
            UiKit.MakeTappable(ctWrap, () => Live(main), true);
            lg.Children.Add(ctWrap);
            var right = UiKit.Card(Stack(UiKit.CreateText("See your shop or home from anywhere", 18, UiKit.TEXT, 800, true), UiKit.WithMargin(UiKit.Paragraph("We install CCTV with mobile and PC live view, night vision and recording — and set it all up for you.", 14.5), 0, 6, 0, 14),
                UiKit.Primary("Open live demo", "i-cam", () => Live(main)), UiKit.WithMargin(UiKit.WaBtn(AppStore.Translate("getQuote"), () => Wizard(main, "quote")), 0, 10, 0, 0)), 22, 22);
            Grid.SetColumn(right, 2);
            lg.Children.Add(right);
            body.Children.Add(lg);

            // GUIDES & HELP STRIP
            body.Children.Add(UiKit.Section("Guides & help"));
            body.Children.Add(GuideGrid(main, AppStore.GetArray("homeGuides")));

            // COMBO
            body.Children.Add(UiKit.Section("Combo kits"));
            body.Children.Add(Kits(main));
            // INSIDE OUR SHOP
            body.Children.Add(UiKit.Section("Inside our shop"));
            body.Children.Add(Gallery(main));

            var hw = new Grid();
            hw.ColumnDefinitions.Add(new ColumnDefinition());
            hw.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            hw.ColumnDefinitions.Add(new ColumnDefinition());
            UiKit.Stack(hw, 700);
            var leftP = Stack(UiKit.Section("How it works"), Steps(AppStore.GetArray("how")));
            // The right-hand panel stacks the audience chips from the "serve" list above the
            // rating card, and it is placed in column 2 past the 18 px gap.
            var rightP = Stack(UiKit.Section("Who we serve"), Chips(AppStore.ToStringList(AppStore.GetArray("serve"))), UiKit.WithMargin(RatingCard(main), 0, 18, 0, 0));
            Grid.SetColumn(rightP, 2);
            hw.Children.Add(leftP); hw.Children.Add(rightP);
            body.Children.Add(hw);

            // WHY
            body.Children.Add(UiKit.Section(AppStore.Translate("why")));
            var why = AppStore.GetArray("why");
            // Each why row supplies three strings: the badge, the bold title and the muted text
            // below it. Badge colours alternate by index in the same way as the about30 cards.
            body.Children.Add(UiKit.Grid(ToElementList(why.Select((r, i) => (FrameworkElement)UiKit.Card(Stack(UiKit.Badge(AppStore.ToDisplayString(r[0]), i % 2 == 0 ? UiKit.BRAND : UiKit.BLUE, 44), UiKit.WithMargin(UiKit.CreateText(AppStore.ToDisplayString(r[1]), 15.5, UiKit.TEXT, 800, true), 0, 12, 0, 2), UiKit.CreateText(AppStore.ToDisplayString(r[2]), 13.5, UiKit.MUTED, 500, true)), 18, 22))), 230, 12, 4));
            // REVIEWS / FAQ / FOOTER
            body.Children.Add(UiKit.Section(AppStore.Translate("reviews")));
            body.Children.Add(Reviews());
            body.Children.Add(UiKit.Section("Questions"));
            body.Children.Add(Faq(AppStore.GetArray("faq")));
            body.Children.Add(Footer(main));
            // TabPage wraps the finished column, and the result is the element this screen
            // returns.
            return TabPage(body);
        }

        // Time-of-day countdown card for the home dashboard.
        static FrameworkElement ClockCard()
        {
            // Both texts start empty. DispatcherTimer fires its first Tick one interval after
            // Start, so the card stays blank for about a second after loading.
            var lbl = UiKit.CreateText("", 12.5, Color.FromArgb(204, 255, 255, 255), 600);
            var big = UiKit.CreateText("", 22, Colors.White, 800);
            var ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            ticker.Tick += (_, __) => {
                // The value in s is the remaining time, in seconds, until Hours next reports an
                // open or close change. IsOpen decides whether the label names the closing time or
                // the reopening time.
                double s = Hours.UntilChange().TotalSeconds;
                bool open = IsOpen();
                // The label times are the shop's own open and close hours.
                lbl.Text = open ? "Closes at " + DateTime.Today.AddHours(CloseH).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)
                                : "Back online at " + DateTime.Today.AddHours(OpenH).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
                // Negative remainders are clamped to zero. For example, s = 3725 shows "1h 02m
                // 05s", while s = 125 has no hours component and shows "02:05".
                var ts = TimeSpan.FromSeconds(Math.Max(0, s));
                big.Text = ts.Hours > 0 ? $"{ts.Hours}h {ts.Minutes:00}m {ts.Seconds:00}s" : $"{ts.Minutes:00}:{ts.Seconds:00}";
            };
            var st = UiKit.Col();
            var row = new DockPanel();
            var ico = new Border {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(13),
                Background = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
                Child = UiKit.Center(UiKit.Ico("i-clock", 20, Colors.White))
            };
            ico.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(ico, Dock.Left);
            row.Children.Add(ico);
            var txt = UiKit.Col();
            txt.Margin = new Thickness(14, 0, 8, 0); txt.VerticalAlignment = VerticalAlignment.Center;
            txt.Children.Add(lbl); txt.Children.Add(big);
            row.Children.Add(txt);
            st.Children.Add(row);
            // Tying the timer to Loaded and Unloaded stops the per-second updates while the card
            // is off screen. A running DispatcherTimer stays referenced by its dispatcher, so
            // without the Stop it would keep ticking and keep the card alive.
            st.Loaded += (_, __) => ticker.Start();
            st.Unloaded += (_, __) => ticker.Stop();

            var brand = UiKit.BRAND;
            // The gradient's second colour is the brand colour with each channel scaled by 0.78.
            // For example, a red value of 200 becomes 156, which gives a darker corner at a 45°
            // angle.
            var grad = new LinearGradientBrush(brand, Color.FromRgb((byte)(brand.R * .78), (byte)(brand.G * .78), (byte)(brand.B * .78)), 45);
            var card = new Border { CornerRadius = new CornerRadius(22), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12), Background = grad };
            card.Child = st;
            // The shadow is tinted with the brand colour. It is drawn at opacity 0.35 in the light
            // theme and 0.25 when UiKit.Dark is set.
            card.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = UiKit.BRAND, BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = UiKit.Dark ? 0.25 : 0.35 };
            return card;
        }
    }
}
