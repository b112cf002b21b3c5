/*
 * Runs the warranty list screen: a home-screen summary card, a full page of item cards and an
 * add/edit sheet, all backed by the list stored under WKEY through AppStore. Every change goes
 * through WSave or WRemove, which rebuild and save the whole list, and then WFill redraws the page
 * and WRefreshHome redraws the home card. WSorted supplies the shared order, so the page and the
 * summary always agree on which item comes first. Field is the text input used by the edit sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SollaVo;

internal static partial class Screens
{
    /// <summary>
    /// Rounded text input that shows a hint until something is typed. The hint sits behind the
    /// transparent TextBox in the same Grid cell, so it shows through while the box is empty.
    /// </summary>
    public class Field : Border
    {
        public readonly TextBox Box;
        private readonly TextBlock placeholder;
        public string Text { get { return Box.Text; } set { Box.Text = value; } }
        public event Action<string> Changed;
        /// <summary>
        /// When multi is true, the box accepts Enter, wraps lines, is at least 84 tall and aligns
        /// the box and hint to the top instead of centring them.
        /// </summary>
        public Field(string hint, bool multi = false)
        {
            Background = UiKit.ToBrush(UiKit.SURF2); BorderBrush = UiKit.ToBrush(UiKit.LINE);
            BorderThickness = new Thickness(1); CornerRadius = new CornerRadius(14);
            Padding = new Thickness(12, 10, 12, 10);
            var stack = new Grid();
            Box = new TextBox
            {
                Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                Foreground = UiKit.ToBrush(UiKit.TEXT), CaretBrush = UiKit.ToBrush(UiKit.BRAND),
                FontFamily = UiKit.Font, FontSize = 15 * UiKit.TextScale,
                AcceptsReturn = multi, TextWrapping = multi ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = multi ? 84 : 0,
                VerticalContentAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center,
                SelectionBrush = UiKit.ToBrush(UiKit.BRAND)
            };
            placeholder = UiKit.CreateText(hint, 15, UiKit.FAINT, 500);
            placeholder.IsHitTestVisible = false;
            placeholder.Margin = new Thickness(3, 0, 0, 0);
            placeholder.VerticalAlignment = multi ? VerticalAlignment.Top : VerticalAlignment.Center;
            stack.Children.Add(placeholder);
            stack.Children.Add(Box);
            Child = stack;
            // Assigning Text in code also raises TextChanged, so a prefilled field hides its hint
            // and notifies Changed listeners in the same way typing does.
            Box.TextChanged += (s, e) =>
            {
                placeholder.Visibility = Box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                Changed?.Invoke(Box.Text);
            };
            Box.GotKeyboardFocus += (s, e) => BorderBrush = UiKit.ToBrush(UiKit.BRAND);
            Box.LostKeyboardFocus += (s, e) => BorderBrush = UiKit.ToBrush(UiKit.LINE);
            // Clicking the padding around the box still moves focus into it.
            MouseLeftButtonDown += (s, e) => Box.Focus();
        }
    }

    /// <summary>
    /// A corner radius of half the height makes both ends fully round. For example, h = 8 gives a
    /// radius of 4.
    /// </summary>
    internal static Border RoundedBar(Color c, double w, double h, double top = 0)
    {
        var m = new Border();
        m.Width = w; m.Height = h; m.CornerRadius = new CornerRadius(h / 2);
        m.Background = UiKit.ToBrush(c);
        m.HorizontalAlignment = HorizontalAlignment.Left; m.Margin = new Thickness(0, top, 0, 0);
        return m;
    }

// ------------------------------------------------------------------
// Warranty Wallet
// ------------------------------------------------------------------

    private static string WLeftText(int d)
    {
        // Below 60 days the count is shown in days, then in whole 30-day months, then in whole
        // years from 24 such months on. For example, 45 gives "45 days left", 400 gives 13 months,
        // 800 gives 26 months and so "2 years left", and -1 gives "Warranty ended 1 day ago".
        if (d < 0) return "Warranty ended " + (-d) + (d == -1 ? " day ago" : " days ago");
        if (d == 0) return "Warranty ends today";
        if (d < 60) return d + (d == 1 ? " day left" : " days left");
        var mo = d / 30;
        if (mo >= 24) return (mo / 12) + " years left";
        return mo + " months left";
    }
    /// <summary>
    /// Below 0 days the tone is RED, from 0 to 30 days inclusive it is the fixed hex colour, and
    /// above 30 it is the success colour.
    /// </summary>
    private static Color WTone(int d) { if (d < 0) return UiKit.RED; if (d <= 30) return UiKit.ParseColor("#f59e0b"); return UiKit.SuccessColor; }

    private static List<JsonNode> WSorted()
    {
        // Items with days left come first, ordered by fewest days, then ended items ordered by how
        // recently they ended. For example, days [-5, 10, -1, 200] sort to 10, 200, -1, -5.
        return AppStore.List(WKEY).Where(o => o != null).OrderBy(o => WLeft(o) < 0 ? 1 : 0).ThenBy(o => WLeft(o) >= 0 ? WLeft(o) : -WLeft(o)).ToList();
    }

    private static FrameworkElement WarrantyCard(MainWindow a)
    {
        // The wrapper is kept in wHome so WRefreshHome can later swap its content without
        // rebuilding the tappable card.
        wHome = UiKit.MakeTappable(UiKit.Card(WHomeInner(), 18, 22), () => Warranty(a), true);
        return wHome;
    }
    /// <summary>
    /// Does nothing until the home card has been built at least once.
    /// </summary>
    private static void WRefreshHome() { if (wHome != null) wHome.Child = WHomeInner(); }
    private static FrameworkElement WHomeInner()
    {
        var items = WSorted();
        string sub;
        // Because of the WSorted order, items[0] can only be ended if every item has ended. In
        // that case the summary says so instead of naming an item.
        if (items.Count == 0) sub = "Save your bills & warranty dates. We remind you before they end.";
        else { var top = items[0]; int d = WLeft(top); sub = items.Count + (items.Count == 1 ? " item" : " items") + " · " + (d < 0 ? "all warranties ended" : AppStore.ToDisplayString(top["name"]) + ": " + WLeftText(d).ToLowerInvariant()); }
        var row = new DockPanel();
        var badge = UiKit.SolidBadge("i-shield", UiKit.ParseColor("#14b8a6"), 46);
        DockPanel.SetDock(badge, Dock.Left); row.Children.Add(badge);
        var chev = Chevron(); DockPanel.SetDock(chev, Dock.Right); chev.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(chev);
        var col = UiKit.Col(0); col.Margin = new Thickness(14, 0, 8, 0); col.VerticalAlignment = VerticalAlignment.Center;
        var title = UiKit.Row();
        title.Children.Add(UiKit.CreateText("Warranty Wallet", 16, UiKit.TEXT, 800));
        var newp = UiKit.Pill("NEW", UiKit.BRAND); newp.Margin = new Thickness(8, 0, 0, 0); title.Children.Add(newp);
        col.Children.Add(title);
        col.Children.Add(UiKit.CreateText(sub, 13.5, UiKit.MUTED, 500, true));
        row.Children.Add(col);
        return row;
    }

    public static void Warranty(MainWindow a)
    {
        var page = Body();
        page.MaxWidth = 860;
        // WFill gets the page itself, so the item cards and the edit sheet can redraw this page in
        // place after a change.
        WFill(a, page);
        a.Push("Warranty Wallet", page, true);
    }

    private static void WFill(MainWindow a, StackPanel page)
    {
        // The page is always rebuilt from scratch, and the home summary is refreshed at the same
        // time so both reflect the same saved list.
        page.Children.Clear();
        WRefreshHome();
        var items = WSorted();
        // The ended count is derived as Count - active. For example, days [3, 40, 100, -2, -30]
        // give 3 active, 1 ending soon and 2 ended.
        int active = items.Count(o => WLeft(o) >= 0);
        int soon = items.Count(o => { int d = WLeft(o); return d >= 0 && d <= 30; });

        var head = UiKit.Col(0);
        head.Children.Add(UiKit.CreateText("Your warranties, safe in one place", 19, Colors.White, 800, true));
        // An empty list shows a prompt, and any other list shows the three counts.
        head.Children.Add(UiKit.WithMargin(UiKit.CreateText(items.Count == 0
            ? "Add what you bought - phone, earbuds, laptop, SSD, CCTV kit - and never miss a free repair again."
            : active + " active · " + soon + " ending within 30 days · " + (items.Count - active) + " ended", 14, UiKit.WithAlpha(Colors.White, 0.92), 600, true), 0, 6, 0, 0));
        var hero = new Border { CornerRadius = new CornerRadius(22), Padding = new Thickness(22), Child = head };
        hero.Background = new LinearGradientBrush(UiKit.ParseColor("#0f766e"), UiKit.ParseColor("#14b8a6"), 0);
        page.Children.Add(hero);
        var add = UiKit.Primary("Add an item", "i-new", () => WEdit(a, page, null));
        add.Margin = new Thickness(0, 14, 0, 0); add.HorizontalAlignment = HorizontalAlignment.Left;
        page.Children.Add(add);

        if (items.Count == 0)
        {
            page.Children.Add(Empty("i-shield", "No items yet", "Tip: add the bill number or serial number in the note, so a claim is quick."));
        }
        else
        {
            foreach (var o in items)
            {
                var card = WItem(a, page, o);
                card.Margin = new Thickness(0, 12, 0, 0);
                page.Children.Add(card);
            }
            var note = UiKit.CreateText("Saved only on this PC. Nothing is uploaded.", 12.5, UiKit.FAINT, 600, true);
            note.TextAlignment = TextAlignment.Center;
            note.Margin = new Thickness(0, 16, 0, 8);
            page.Children.Add(note);
        }
    }

    private static Border WItem(MainWindow a, StackPanel page, JsonNode o)
    {
        // The day count is read once here and reused for the colour, the status text and the claim
        // button label.
        int d = WLeft(o);
        var tone = WTone(d);
        int ci = WCat(AppStore.ToDisplayString(o["cat"]));
        string id = AppStore.ToDisplayString(o["id"]);

        // Declared before the delete handler so the handler can capture it. It is assigned at the
        // end of the method, before any click can fire.
        Border card = null;
        var del = new Border { Width = 34, Height = 34, Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Child = UiKit.Center(UiKit.Ico("i-trash", 20, UiKit.FAINT)), ToolTip = "Delete" };
        del.MouseLeftButtonUp += (s, e) =>
        {
            // The item is removed from storage at once, and the page is rebuilt only after the
            // fade finishes.
            WRemove(id);
            // Quick fade so it never looks like a page reload.
            var fade = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(220)));
            fade.Completed += (x, y) => WFill(a, page);
            card.BeginAnimation(UIElement.OpacityProperty, fade);
            // Stops the click from bubbling up to parent elements.
            e.Handled = true;
        };

        var col = UiKit.Col(0);
        col.Children.Add(IconRow(WICON[ci], AppStore.ToDisplayString(o["name"]), WCATS[ci] + " · bought " + WFmt(WBought(o)), tone, del));

        // Warranty life bar: how much of the warranty is left.
        var bought = WBought(o);
        var end = WEnd(o);
        // The bar needs the length of the warranty period, from the bought date to the end date.
        double total = (end - bought).TotalDays;
        // The fraction of the warranty still left, clamped to 0..1, and 0 when the end is not
        // after the bought date, so total is never divided by zero. For example, a 365-day
        // warranty with 73 days left gives 0.2.
        double rem = end <= bought ? 0 : Math.Max(0, Math.Min(1, (end - DateTime.Today).TotalDays / total));
        var track = new Grid { Height = 8, Margin = new Thickness(0, 14, 0, 0) };
        // The two star columns split the width as rem to 1 - rem, such as 0.2* and 0.8*. The
        // 0.0001 floor keeps each weight positive.
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.0001, rem), GridUnitType.Star) });
        track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.0001, 1 - rem), GridUnitType.Star) });
        var bg = new Border { Background = UiKit.ToBrush(UiKit.SURF2), CornerRadius = new CornerRadius(99) };
        Grid.SetColumnSpan(bg, 2);
        track.Children.Add(bg);
        // Without a column set, this coloured fill goes into column 0, so it covers only the part
        // still left. The grey background spans both columns.
        track.Children.Add(new Border { Background = UiKit.ToBrush(tone), CornerRadius = new CornerRadius(99) });
        col.Children.Add(track);

        var status = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        var when = UiKit.CreateText((d < 0 ? "Ended " : "Ends ") + WFmt(end), 12.5, UiKit.FAINT, 600);
        DockPanel.SetDock(when, Dock.Right);
        status.Children.Add(when);
        status.Children.Add(UiKit.CreateText(WLeftText(d), 14, tone, 800));
        col.Children.Add(status);

        if (!string.IsNullOrEmpty(AppStore.ToDisplayString(o["note"])))
            col.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.ToDisplayString(o["note"]), 13, UiKit.MUTED, 500, true), 0, 6, 0, 0));

        var actions = UiKit.Row(); actions.Margin = new Thickness(0, 12, 0, 0); actions.HorizontalAlignment = HorizontalAlignment.Left;
        // The label depends on whether the warranty has ended, but both labels lead to WClaim.
        actions.Children.Add(UiKit.WaBtn(d < 0 ? "Ask about repair" : "Claim warranty", () => WClaim(a, o)));
        var edit = UiKit.Ghost("Edit", "i-text", () => WEdit(a, page, o));
        edit.Margin = new Thickness(10, 0, 0, 0);
        actions.Children.Add(edit);
        col.Children.Add(actions);

        card = UiKit.Card(col, 18, 22);
        return card;
    }

    private static void WClaim(MainWindow a, JsonNode o)
    {
        int d = WLeft(o);
        // Builds a message from the item's fields, ends it with an empty "Problem:" line for the
        // user to fill in, and leaves out the note line when there is no note.
        var m = "Hi SollaVo, " + (d < 0 ? "I need help with a repair." : "I want to claim warranty.") + "\n"
              + "• Item: " + AppStore.ToDisplayString(o["name"]) + " (" + AppStore.ToDisplayString(o["cat"]) + ")\n"
              + "• Bought: " + WFmt(WBought(o)) + "\n"
              + "• Warranty: " + (d < 0 ? "ended " : "valid till ") + WFmt(WEnd(o))
              + (string.IsNullOrEmpty(AppStore.ToDisplayString(o["note"])) ? "" : "\n• Note: " + AppStore.ToDisplayString(o["note"]))
              + "\n• Problem: ";
        // Records a request entry before the message is passed on to a.Wa.
        AppStore.AddRequest("Warranty", AppStore.ToDisplayString(o["name"]) + " · " + WLeftText(d));
        a.Wa(m);
    }

    private static void WRemove(string id)
    {
        var arr = new JsonArray();
        // Keeps every entry whose id differs from the given one. A JsonNode can belong to only one
        // parent, so each kept entry is re-parsed into a fresh node before it is added to the new
        // array.
        foreach (var x in AppStore.List(WKEY))
            if (x != null && AppStore.ToDisplayString(x["id"]) != id) arr.Add(JsonNode.Parse(x.ToJsonString()));
        AppStore.SaveList(WKEY, arr);
    }
    private static void WSave(JsonObject item)
    {
        var arr = new JsonArray();
        bool done = false;
        foreach (var x in AppStore.List(WKEY))
        {
            if (x == null) continue;
            if (AppStore.ToDisplayString(x["id"]) == AppStore.ToDisplayString(item["id"])) { arr.Add(item); done = true; }
            else arr.Add(JsonNode.Parse(x.ToJsonString()));
        }
        if (!done) arr.Add(item);
        AppStore.SaveList(WKEY, arr);
    }

    private static void WEdit(MainWindow a, StackPanel page, JsonNode old)
    {
        var col = UiKit.Col(0);
        // A new item starts as "mobile" with 12 months. An edited one starts from its stored
        // values, which the Choice callbacks then update through these captured locals.
        string cat = old == null ? "mobile" : AppStore.ToDisplayString(old["cat"]);
        int months = old == null ? 12 : WMonths(old);

        col.Children.Add(Label("What did you buy?", 0));
        var name = new Field("e.g. Redmi Note 14, boAt earbuds, 512 GB SSD");
        if (old != null) name.Text = AppStore.ToDisplayString(old["name"]);
        name.Box.MaxLength = 60;
        col.Children.Add(name);

        col.Children.Add(Label("Type", 14));
        // Choice reports an index, and the callback turns it back into the category text that gets
        // stored.
        col.Children.Add(Choice(WCATS, WCat(cat), i => cat = WCATS[i]));

        col.Children.Add(Label("Bought on (e.g. " + WFmt(DateTime.Today) + ")", 14));
        var date = new Field("d MMM yyyy") { Text = WFmt(old == null ? DateTime.Today : WBought(old)) };
        col.Children.Add(date);

        col.Children.Add(Label("Warranty", 14));
        // A stored month count that is not one of the WMONTH_N options falls back to option index
        // 2.
        int sel = Math.Max(0, Array.IndexOf(WMONTH_N, months));
        if (Array.IndexOf(WMONTH_N, months) < 0) sel = 2;
        col.Children.Add(Choice(WMONTHS, sel, i => months = WMONTH_N[i]));

        col.Children.Add(Label("Note (optional)", 14));
        var note = new Field("Bill no., serial / IMEI, colour…");
        if (old != null) note.Text = AppStore.ToDisplayString(old["note"]);
        note.Box.MaxLength = 120;
        col.Children.Add(note);

        var err = UiKit.CreateText("", 13, UiKit.RED, 700, true);
        err.Margin = new Thickness(0, 8, 0, 0);
        err.Visibility = Visibility.Collapsed;
        col.Children.Add(err);

        col.Children.Add(UiKit.WithMargin(UiKit.Primary(old == null ? "Save item" : "Save changes", "i-check", () =>
        {
            var itemName = name.Text.Trim();
            if (itemName.Length == 0)
            {
                err.Text = "Please type the item name.";
                err.Visibility = Visibility.Visible;
                name.Box.Focus();
                return;
            }
            DateTime boughtOn;
            // DATE_FMT is tried first under the invariant culture, then a looser parse under the
            // user's current culture. The error is shown only when both fail.
            if (!DateTime.TryParseExact(date.Text.Trim(), DATE_FMT, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out boughtOn)
                && !DateTime.TryParse(date.Text.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out boughtOn))
            {
                err.Text = "Please type the date like " + WFmt(DateTime.Today) + ".";
                err.Visibility = Visibility.Visible;
                date.Box.Focus();
                return;
            }
            // A purchase date in the future is clamped to today, so the stored bought date is
            // never later than the day it was saved.
            if (boughtOn.Date > DateTime.Today) boughtOn = DateTime.Today;
            var noteText = note.Text.Trim();
            // A new item gets the current Unix time in milliseconds, in hex, as its id, and an
            // edited item keeps its old id, so WSave replaces it in place. The bought date is
            // stored as milliseconds at local midnight. Name and note are cut to 60 and 120
            // characters, the same limits as the boxes' MaxLength.
            WSave(new JsonObject
            {
                ["id"] = old == null ? DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString("x") : AppStore.ToDisplayString(old["id"]),
                ["name"] = itemName.Length > 60 ? itemName.Substring(0, 60) : itemName,
                ["cat"] = cat,
                ["bought"] = new DateTimeOffset(boughtOn.Date).ToUnixTimeMilliseconds(),
                ["months"] = months,
                ["note"] = noteText.Length > 120 ? noteText.Substring(0, 120) : noteText
            });
            // Closes the sheet first, then rebuilds the page, which also refreshes the home card
            // through WFill.
            a.CloseOverlay();
            a.Toast(old == null ? "Saved to your Warranty Wallet" : "Saved");
            WFill(a, page);
        }), 0, 18, 0, 0));
        a.Sheet(old == null ? "Add to Warranty Wallet" : "Edit item", col);
    }
}
