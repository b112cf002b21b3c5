/*
 * Builds the shop-related WPF screens from JSON content and AppStore state. A block renderer turns
 * a JSON array, whose first element names the kind of block, into sections. There are also a table
 * builder that sizes columns by text length, the shop tab page, a category page with per-item
 * stars and stock questions, a saved-items page and an empty-state panel. Pages are filled into a
 * Body panel and then either returned through TabPage or opened with a.Push. The category page
 * keys favourites as "categoryId:index", and the saved page reads entries from
 * AppStore.List("favs") and toggles them off by that same id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SollaVo;

internal static partial class Screens
{
    /// <summary>
    /// Element 0 of bk picks the block kind, and what the later elements mean depends on that kind;
    /// for example a table block is [kind, title, header list, row lists]. An unrecognised kind
    /// adds nothing to b.
    /// </summary>
    private static void Block(MainWindow a, StackPanel b, JsonArray bk)
    {
        string type = AppStore.ToDisplayString(bk[0]);
        switch (type)
        {
            case "chips":
                Add(b, Chips(AppStore.ToStringList(bk[1])), 16);
                break;
            case "items":
                b.Children.Add(UiKit.Section(AppStore.ToDisplayString(bk[1])));
                // Here bk[1] is the section title, bk[2] is the icon name shared by every card,
                // and bk[3] holds rows of [title, subtitle]. The card colour alternates by index,
                // so row 0 is brand and row 1 is blue.
                b.Children.Add(UiKit.Grid(ToElementList(bk[3].AsArray().Select((r, i) => (FrameworkElement)UiKit.Card(IconRow(AppStore.ToDisplayString(bk[2]), AppStore.ToDisplayString(r[0]), AppStore.ToDisplayString(r[1]), i % 2 == 0 ? UiKit.BRAND : UiKit.BLUE), 18, 22))), 320, 12, 3));
                break;
            case "steps":
                b.Children.Add(UiKit.Section(AppStore.ToDisplayString(bk[1])));
                b.Children.Add(Steps(bk[2].AsArray()));
                break;
            case "calc":
                b.Children.Add(UiKit.Section("Storage calculator"));
                b.Children.Add(CalcView(a));
                break;
            case "table":
                b.Children.Add(UiKit.Section(AppStore.ToDisplayString(bk[1])));
                // Each row in bk[3] becomes its own string list, so rows may differ in length;
                // Table fills the missing cells.
                b.Children.Add(Table(AppStore.ToStringList(bk[2]), [.. bk[3].AsArray().Select(static r => AppStore.ToStringList(r))]));
                break;
            case "tips":
                b.Children.Add(UiKit.Section(AppStore.ToDisplayString(bk[1])));
                var tips = UiKit.Col();
                int ti = 0;
                foreach (JsonNode t in bk[2].AsArray())
                {
                    // ti++ compares before it increments, so only the first tip gets a zero top
                    // margin and every later one gets 10.
                    var line = new DockPanel { Margin = new Thickness(0, ti++ != 0 ? 10 : 0, 0, 0) };
                    var icon = UiKit.Ico("i-spark", 16, UiKit.BRAND);
                    icon.VerticalAlignment = VerticalAlignment.Top;
                    icon.Margin = new Thickness(0, 3, 10, 0);
                    // The icon docks left and the text, added last, takes the remaining width
                    // because a DockPanel fills with its last child by default.
                    DockPanel.SetDock(icon, Dock.Left);
                    line.Children.Add(icon);
                    line.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(t), 14.5, UiKit.TEXT, 500, true));
                    tips.Children.Add(line);
                }
                b.Children.Add(new Border { Background = UiKit.ToBrush(UiKit.BRAND_SOFT), CornerRadius = new CornerRadius(18), Padding = new Thickness(20), Child = tips });
                break;
            case "stats":
                // Stats and calc blocks read nothing from bk beyond the kind.
                Add(b, StatsRow(), 16);
                break;
            case "faq":
                b.Children.Add(UiKit.Section(AppStore.ToDisplayString(bk[1])));
                b.Children.Add(Faq(bk[2].AsArray()));
                break;
            case "note":
                // A note block uses only bk[1] as its body text, under a fixed "Note" title.
                Add(b, new Border { Background = UiKit.ToBrush(UiKit.WithAlpha(UiKit.BLUE, 0.1)), CornerRadius = new CornerRadius(16), Padding = new Thickness(18), Child = IconRow("i-shield", "Note", AppStore.ToDisplayString(bk[1]), UiKit.BLUE) }, 18);
                break;
        }
    }

    // --- Table ---

    public static FrameworkElement Table(List<string> head, List<List<string>> rows)
    {
        var grid = new Grid();
        // Each column's weight comes from its longest text: the header length, and each cell
        // length capped at 40. A result of 3 or less gives an Auto column; otherwise the star
        // weight is clamped to 6..28. For example, cells of 12 and 55 characters give 40, which
        // becomes star 28. A header "GB" with cells "64" gives 2, which becomes Auto.
        for (int c = 0; c < head.Count; c++)
        {
            var len = (head[c] ?? "").Length;
            foreach (var r in rows)
                if (c < r.Count)
                    len = Math.Max(len, Math.Min(r[c].Length, 40));
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = len <= 3 ? GridLength.Auto : new GridLength(Math.Max(6, Math.Min(len, 28)), GridUnitType.Star) });
        }
        // Row 0 holds the header, so data row i is placed at grid row i + 1.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The header background spans every column and rounds only its top corners to sit inside
        // the outer border's radius of 16.
        var headBg = new Border { Background = UiKit.ToBrush(UiKit.SURF2), CornerRadius = new CornerRadius(15, 15, 0, 0) };
        Grid.SetColumnSpan(headBg, head.Count);
        grid.Children.Add(headBg);
        for (int c = 0; c < head.Count; c++)
        {
            var t = UiKit.CreateText(head[c], 12.5, UiKit.MUTED, 800, true);
            t.Margin = new Thickness(14, 11, 10, 11);
            Grid.SetColumn(t, c);
            grid.Children.Add(t);
        }
        for (int i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each data row gets a one-pixel top rule across all columns as a separator. It is
            // added before that row's texts, so it draws beneath them.
            var line = new Border { BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetRow(line, i + 1);
            Grid.SetColumnSpan(line, head.Count);
            grid.Children.Add(line);
            for (int c = 0; c < head.Count; c++)
            {
                // A row shorter than the header shows empty cells, and extra cells beyond
                // head.Count are never read. The first column is emphasised with the main text
                // colour and weight 700.
                var t = UiKit.CreateText(c < rows[i].Count ? rows[i][c] : "", 13.5, c == 0 ? UiKit.TEXT : UiKit.MUTED, c == 0 ? 700 : 500, true);
                t.Margin = new Thickness(14, 11, 10, 11);
                Grid.SetRow(t, i + 1);
                Grid.SetColumn(t, c);
                grid.Children.Add(t);
            }
        }
        return new Border { Background = UiKit.ToBrush(UiKit.SURF), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Child = grid };
    }

    // --- Shop ---

    public static FrameworkElement Shop(MainWindow a)
    {
        // The order of the Children.Add calls below sets the top-to-bottom order of the page.
        var p = Body();
        p.Children.Add(TabTitle(AppStore.Translate("shop"), AppStore.Translate("priceNote")));
        p.Children.Add(Store.Block(a));
        p.Children.Add(UiKit.Section("Shop by category"));
        p.Children.Add(new Stage3D("computer", 260, "In the Shop") { Margin = new Thickness(0, 0, 0, 18) });
        p.Children.Add(CatGrid(a, 230, 130));

        // Both pinned cards open a pushed sub-page when tapped rather than building content
        // inline.
        List<FrameworkElement> pinned =
        [
            TapCard(IconRow("i-mob", "Charger finder", "Pick your phone and see the right charger and cable", UiKit.ParseColor("#a855f7"), Chevron()), () => Charger(a), 18),
            TapCard(IconRow("i-star", "Saved items", "Products you starred", UiKit.ParseColor("#14b8a6"), Chevron()), () => Saved(a), 18),
        ];
        Add(p, UiKit.Grid(pinned, 340, 14, 2), 18);

        p.Children.Add(UiKit.Section("Combo kits"));
        p.Children.Add(Kits(a));
        p.Children.Add(Footer(a));

        return TabPage(p);
    }

    /// <summary>
    /// c is a category node read for img, lead, id, icon, name and items, where each item is
    /// [title, subtitle].
    /// </summary>
    private static void Category(MainWindow a, JsonNode c)
    {
        var p = Body();
        var hero = new Grid { Height = 220 };
        hero.Children.Add(UiKit.Image(UiKit.ImgName(AppStore.ToDisplayString(c["img"])), 22, 220));
        // At angle 90 the gradient runs from transparent at the top to mostly opaque black at the
        // bottom, darkening the area where the lead text sits.
        hero.Children.Add(new Border { CornerRadius = new CornerRadius(22), Background = new System.Windows.Media.LinearGradientBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0), System.Windows.Media.Color.FromArgb(187, 0, 0, 0), 90) });
        var lead = UiKit.CreateText(AppStore.ToDisplayString(c["lead"]), 16, System.Windows.Media.Colors.White, 600, true);
        lead.VerticalAlignment = VerticalAlignment.Bottom;
        lead.Margin = new Thickness(24, 0, 24, 20);
        hero.Children.Add(lead);
        p.Children.Add(hero);

        p.Children.Add(new Stage3D(AppStore.ToDisplayString(c["id"]), 260) { Margin = new Thickness(0, 16, 0, 0) });
        var items = c["items"].AsArray();
        var cards = new List<FrameworkElement>();
        for (int i = 0; i < items.Count; i++)
        {
            var r = items[i];
            // The favourite id is built from the category id and the item's position, so "ssd"
            // with index 2 gives "ssd:2". Reordering items changes which product an existing star
            // points to.
            var id = AppStore.ToDisplayString(c["id"]) + ":" + i;
            var star = new Border { Width = 34, Height = 34, Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.Hand };
            // fav redraws the star from the stored state; it runs once for the initial look and
            // again after every toggle.
            void fav()
            {
                var on = AppStore.IsFav(id);
                star.Child = UiKit.Center(UiKit.Ico(on ? "i-faved" : "i-star", 20, on ? Gold : UiKit.FAINT, Gold));
            }
            fav();
            star.MouseLeftButtonUp += (_, e) =>
            {
                AppStore.ToggleFav(id, AppStore.ToDisplayString(r[0])!, AppStore.ToDisplayString(r[1])!);
                fav();
                // Marking the click handled keeps it from also reaching the elements that contain
                // the star.
                e.Handled = true;
            };
            var col = UiKit.Col();
            col.Children.Add(IconRow(AppStore.ToDisplayString(c["icon"]), AppStore.ToDisplayString(r[0]), AppStore.ToDisplayString(r[1]), i % 2 == 0 ? UiKit.BRAND : UiKit.BLUE, star));
            var ask = new Border { Background = UiKit.ToBrush(UiKit.WithAlpha(UiKit.WhatsAppColor, 0.12)), CornerRadius = new CornerRadius(99), Padding = new Thickness(14, 8, 14, 8), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(54, 12, 0, 0), Child = UiKit.CreateText(AppStore.Translate("askAvail"), 13, UiKit.WhatsAppColor, 800, false) };
            // The name is captured once so the stock-question message built on tap uses this
            // item's title.
            var name = AppStore.ToDisplayString(r[0])!;
            UiKit.MakeTappable(ask, () => a.Wa($"Hi SollaVo, do you have {name} in stock? Please share the price."), false);
            col.Children.Add(ask);
            var card = UiKit.Card(col, 18, 22);
            UiKit.Enter(card, i);
            cards.Add(card);
        }
        Add(p, UiKit.Grid(cards, 340, 14, 3), 18);
        // The element returned by Add is left-aligned so the button does not stretch across the
        // page.
        Add(p, UiKit.WaBtn(AppStore.Translate("askAvail"), () => a.Wa($"Hi SollaVo, do you have these in stock: {AppStore.LocalizeNode(c["name"])}? Please share prices.")), 20).HorizontalAlignment = HorizontalAlignment.Left;
        a.Push(AppStore.LocalizeNode(c["name"]), p, true);
    }

    /// <summary>
    /// Each saved entry is read for its "id", "t" (title) and "s" (subtitle) fields.
    /// </summary>
    private static void Saved(MainWindow a)
    {
        var p = Body();
        var favs = AppStore.List("favs");
        // With no favourites, only the empty-state panel is added, because the loop below has
        // nothing to iterate.
        if (favs.Count == 0)
            p.Children.Add(Empty("i-star", "No saved items yet", "Click the star on any product to save it here."));
        foreach (JsonNode f in favs)
        {
            var title = AppStore.ToDisplayString(f["t"])!;
            var id = AppStore.ToDisplayString(f["id"])!;
            // card starts as null! because the delete handler closes over it before it is assigned
            // further down. The handler can only run after a click, by which point card is set.
            Border card = null!;
            var del = new Border { Width = 34, Height = 34, Background = System.Windows.Media.Brushes.Transparent, Cursor = Cursors.Hand, Child = UiKit.Center(UiKit.Ico("i-trash", 20, UiKit.FAINT)) };
            del.MouseLeftButtonUp += (_, e) =>
            {
                // An empty title and subtitle are passed here. The card is removed from the page only
                // after the 220 ms fade finishes, so a click on a card already removed does nothing.
                if (!AppStore.IsFav(id)) return;
                // The IsFav check above guarantees that this toggle turns the favourite off.
                AppStore.ToggleFav(id, "", "");
                var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
                fade.Completed += (_, _) => p.Children.Remove(card);
                card.BeginAnimation(UIElement.OpacityProperty, fade);
                e.Handled = true;
            };
            var stack = Stack(
                IconRow("i-star", title, AppStore.ToDisplayString(f["s"])!, Gold, del),
                UiKit.WithMargin(UiKit.MakeTappable(UiKit.CreateText(AppStore.Translate("askAvail") + " →", 13, UiKit.WhatsAppColor, 800, false), () => a.Wa($"Hi SollaVo, is {title} available?"), false), 54, 10, 0, 0)
            );
            card = UiKit.Card(stack, 18, 22);
            card.Margin = new Thickness(0, 0, 0, 10);
            p.Children.Add(card);
        }
        // The page is titled with a fixed English string rather than a translated one.
        a.Push("Saved items", p, true);
    }

    // --- Shared ---

    public static FrameworkElement Empty(string icon, string t, string s)
    {
        // The stack centres an orbiting icon, a heading and a paragraph, and centres both texts as
        // well, so the panel reads as a centred column.
        var stack = UiKit.Col();
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Margin = new Thickness(20, 50, 20, 20);
        var glyph = EffectFactory.Orbit(icon, UiKit.BRAND, 150);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(glyph);
        var title = UiKit.Heading(t);
        title.TextAlignment = TextAlignment.Center;
        title.Margin = new Thickness(0, 16, 0, 6);
        stack.Children.Add(title);
        var sub = UiKit.Paragraph(s);
        sub.TextAlignment = TextAlignment.Center;
        stack.Children.Add(sub);
        return stack;
    }
}
