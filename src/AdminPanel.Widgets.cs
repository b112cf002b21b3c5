/*
 * Builds the cards of the admin dashboard and the editor for the user's own card list. Widget
 * turns one card description and the dashboard figures into a WPF element, or null when the card
 * kind is unknown or the user lacks the needed right. Some kinds draw at once from the figures;
 * others start a server request and fill their rows in its callback. The editor works in place on
 * the JsonArray that NativeWidgets returns: the move, hide, edit, add and remove actions change
 * that array and redraw. Only SaveLayout sends the layout to the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Gr = System.Windows.Controls.Grid;

namespace SollaVo
{
internal static partial class AdminPanel
{
    /* ---------- one card on the dashboard ----------------------------- */

    // w describes the card ({t, m?, c?, title?, size?, hide?}), s holds the
    // dashboard's figures. A kind the user may not see, or that is unknown,
    // gives no card.
    private static FrameworkElement Widget(JsonObject w, JsonObject s)
    {
        string type = GetString(w, "t", "");
        // The colour is worked out once and shared by every card kind below.
        Color color = WidgetColor(w);

        // One number: the title and the number beside the icon, a note
        // under them and a thin line in the card's colour.
        if (type == "kpi")
        {
            if (!Can("dash", 'v')) return null;
            string m = GetString(w, "m", "");
            long v = Metric(s, m);
            StackPanel h = UiKit.Col();
            // With the tile docked right and LastChildFill on, the title and number column takes
            // whatever width is left.
            DockPanel r = new DockPanel { LastChildFill = true };
            // Money metrics show the ₹ sign in the tile in place of an icon, so KIcon is reached
            // only for metrics that are not money.
            Border tile = Theme2.Tile(IsMoney(m) ? "₹" : KIcon(m), color, 44);
            DockPanel.SetDock(tile, Dock.Right);
            r.Children.Add(UiKit.WithMargin(tile, 10, 0, 0, 0));
            StackPanel col = UiKit.Col();
            col.Children.Add(UiKit.CreateText(WTitle(w), 13.5, Theme2.MUTED, 600));
            // NoWrap with an ellipsis keeps a long figure on one line, cut to the column's width,
            // so it does not make the card taller.
            TextBlock bigv = Theme2.Heading(IsMoney(m) ? Money(v) : v.ToString(), 25);
            bigv.TextWrapping = TextWrapping.NoWrap;
            bigv.TextTrimming = TextTrimming.CharacterEllipsis;
            col.Children.Add(UiKit.WithMargin(bigv, 0, 6, 0, 0));
            r.Children.Add(col);
            h.Children.Add(r);
            h.Children.Add(UiKit.WithMargin(UiKit.CreateText(KNote(m, v, s), 12.5, Theme2.MUTED, 700), 0, 8, 0, 0));
            h.Children.Add(new Border { Height = 2, Background = UiKit.ToBrush(color), Margin = new Thickness(0, 14, 0, 0) });
            Border kcard = Theme2.Card(h, 18, 16);
            kcard.Padding = new Thickness(18, 18, 18, 12);
            return kcard;
        }

        // This first switch only picks the header link. Quick and chart match no case here, so
        // both values stay null and Titled gets no link. Stock and popular both lead to the items
        // section.
        string linkText = null;
        Action linkClick = null;
        switch (type)
        {
            case "recent":  linkText = "View all"; linkClick = () => Section("orders"); break;
            case "bills":   linkText = "View all"; linkClick = () => Section("bills"); break;
            case "stock":
            case "popular": linkText = "View all"; linkClick = () => Section("items"); break;
            case "due":     linkText = "View all"; linkClick = () => Section("accounts"); break;
            case "tasks":   linkText = "View all"; linkClick = Tasks; break;
        }

        StackPanel body = UiKit.Col();
        switch (type)
        {
            // Big buttons for the jobs this user may do.
            case "quick":
                List<FrameworkElement> qtiles = new List<FrameworkElement>();
                if (Can("bills", 'a'))    qtiles.Add(Quick("i-new", "New bill", color, NewBill));
                if (Can("bills", 'v'))    qtiles.Add(Quick("i-file", "Bills", color, () => Section("bills")));
                if (Can("orders", 'v'))   qtiles.Add(Quick("i-bag", "Orders", color, () => Section("orders")));
                if (Can("parties", 'a'))  qtiles.Add(Quick("i-head", "Add party", color, () => PartyEdit(null, null)));
                if (Can("vouchers", 'a')) qtiles.Add(Quick("i-send", "Receipt", color, () => VoucherEdit("receipt", null)));
                if (Can("expenses", 'a')) qtiles.Add(Quick("i-clip", "Expense", color, () => LedgerEdit("expense")));
                if (Can("stock", 'a'))    qtiles.Add(Quick("i-down", "Purchase", color, () => LedgerEdit("stock")));
                if (Can("items", 'v'))    qtiles.Add(Quick("i-list", "Products", color, () => Section("items")));
                // A user allowed none of the eight jobs gets no card at all rather than an empty
                // one.
                if (qtiles.Count == 0) return null;
                body.Children.Add(UiKit.Grid(qtiles, 170, 10, 4));
                break;

            // Sales over the period as a line chart, with the total above it.
            case "chart":
                JsonArray sales = GetObject(s, "series")?["sales"] as JsonArray;
                // Without a sales series there is nothing to plot, so no card is made.
                if (sales == null) return null;
                // An entry that cannot be read as a double counts as 0, so one bad entry keeps the
                // chart's length. For example, [1200.5, 300, "x"] gives {1200.5, 300, 0}. The
                // heading then reads Money(1500) plus " in 3 days", because the cast to long drops
                // the .5.
                double[] values = sales.Select(x => { try { return x.GetValue<double>(); } catch { return 0; } }).ToArray();
                body.Children.Add(UiKit.CreateText(Money((long)values.Sum())
                    + (GetString(s, "unit", "") == "month" ? " in " + values.Length + " months"
                        : " in " + values.Length + " days"),
                    13, Theme2.MUTED, 600, true));
                // Labels are read the same way, with 0 for unreadable entries. A missing labels
                // array gives an empty array, never null.
                long[] labs = (s?["labels"] as JsonArray)?.Select(x => { try { return x.GetValue<long>(); } catch { return 0L; } }).ToArray() ?? new long[0];
                body.Children.Add(UiKit.WithMargin(Theme2.LineChart(values, labs, GetString(s, "unit", "") == "month", 220), 0, 10, 0, 0));
                break;

            // Best sellers in the period — name, quantity, value.
            case "popular":
                JsonArray pop = GetArray(s, "popular");
                if (pop.Count == 0) { body.Children.Add(Theme2.Paragraph("No sales in this period yet.")); break; }
                // At most six best sellers are listed, however many the figures hold.
                foreach (JsonObject q in Each(pop).Take(6))
                    AddKeyValue(body, GetString(q, "title", ""), GetLong(q, "qty") + " sold · " + Money(GetLong(q, "revenue")));
                break;

            // Products that run low, with how many are left.
            case "stock":
                JsonArray alerts = GetArray(GetObject(s, "stock"), "alerts");
                if (alerts.Count == 0) { body.Children.Add(Theme2.Paragraph("All products have more than 5 in stock.")); break; }
                foreach (JsonObject q in Each(alerts).Take(8))
                    AddKeyValue(body, GetString(q, "title", ""), GetLong(q, "stock") == 0 ? "Out of stock" : GetLong(q, "stock") + " left");
                break;

            // New online orders; a click opens the order.
            case "recent":
                if (!Can("orders", 'v')) return null;
                JsonArray fresh = GetArray(s, "fresh");
                if (fresh.Count == 0) { body.Children.Add(Theme2.Paragraph("No new online orders.")); break; }
                foreach (JsonObject f in Each(fresh))
                {
                    // The click handler captures this order object, so each row opens its own
                    // order.
                    JsonObject order = f;
                    body.Children.Add(Item(GetString(f, "code", "") + " · " + GetString(f, "name", ""),
                        When(GetLong(f, "created")), Money(GetLong(f, "total")), null, Theme2.MUTED,
                        () => OrderView(order, null)));
                }
                break;

            // Up to five bills of the last 7 days, loaded from the server.
            case "bills":
            {
                if (!Can("bills", 'v')) return null;
                StackPanel rows = UiKit.Col();
                // The rows panel goes into the body before the request, so the card shows at once.
                // The callback clears it and refills it when the reply comes.
                body.Children.Add(rows);
                Wait(rows);
                Run("admin/invoices?days=7", null, j =>
                {
                    rows.Children.Clear();
                    JsonArray list = GetArray(j, "invoices");
                    if (list.Count == 0) { rows.Children.Add(Theme2.Paragraph("No bills in the last 7 days.")); return; }
                    // Only the first five bills are shown, even if the server returns more.
                    foreach (JsonObject x in Each(list).Take(5))
                        rows.Children.Add(BillRow(x));
                });
                break;
            }

            // The signed-in user's open tasks, up to four of them.
            case "tasks":
            {
                StackPanel rows = UiKit.Col();
                body.Children.Add(rows);
                Wait(rows);
                Run("admin/tasks?scope=mine&status=open", null, j =>
                {
                    rows.Children.Clear();
                    // A missing "mine" object is replaced by an empty one, so the heading still
                    // draws.
                    JsonObject mine = GetObject(j, "mine") ?? new JsonObject();
                    // The heading turns red when anything is overdue. For open 3 and overdue 1 it
                    // reads "3 open · 1 overdue" in red. With overdue 0 it reads "3 open" in the
                    // card colour.
                    rows.Children.Add(UiKit.CreateText(GetLong(mine, "open") + " open"
                        + (GetLong(mine, "overdue") > 0 ? " · " + GetLong(mine, "overdue") + " overdue" : ""),
                        22, GetLong(mine, "overdue") > 0 ? UiKit.RED : color, 800));
                    string me = GetString(j, "me", "");
                    int n = 0;
                    foreach (JsonObject t in Each(GetArray(j, "tasks")))
                        if (GetString(t, "assignee", "") == me && n++ < 4)
                            AddKeyValue(rows, GetString(t, "title", ""), DueText(t));
                    if (n == 0) rows.Children.Add(Theme2.Paragraph("No pending tasks."));
                    // The "Open tasks" link is added after the rows whether or not any matched.
                    rows.Children.Add(UiKit.WithMargin(Link("Open tasks", Tasks), 0, 6, 0, 0));
                });
                break;
            }

            // The total that customers owe and how many parties owe it.
            case "due":
            {
                if (!Can("accounts", 'v')) return null;
                StackPanel rows = UiKit.Col();
                body.Children.Add(rows);
                Wait(rows);
                Run("admin/outstanding?type=receivable", null, j =>
                {
                    rows.Children.Clear();
                    JsonArray q = GetArray(j, "rows");
                    // The total is the sum of every row's amount. Rows of 500 and 1200 give
                    // Money(1700), and the note reads "2 parties owe money".
                    long amount = Each(q).Sum(r => GetLong(r, "amount"));
                    rows.Children.Add(UiKit.CreateText(Money(amount), 24, color, 800));
                    rows.Children.Add(Theme2.Paragraph(q.Count + " parties owe money"));
                });
                break;
            }

            // Any kind not handled above, including an empty "t", gives no card.
            default: return null;
        }
        // Titled wraps the body with the card's title and the link chosen in the first switch.
        return Theme2.Titled(WTitle(w), body, linkText, linkClick);
    }

    // The icon a kpi card shows for its number.
    private static string KIcon(string k)
    {
        // Metric keys not listed here fall through to the generic i-grid icon.
        switch (k)
        {
            case "bills":
            case "orders": return "i-cart";
            case "onlineOrders": return "i-bag";
            case "open": return "i-truck";
            case "sold":
            case "stockUnits":
            case "lowStock":
            case "outStock": return "i-list";
            case "customers": return "i-head";
        }
        return "i-grid";
    }

    // The short note under a kpi card's number.
    private static string KNote(string k, long v, JsonObject s)
    {
        // Without figures the note is empty.
        if (s == null) return "";
        JsonObject t = GetObject(s, "totals");
        switch (k)
        {
            // The orders note is built from the totals object, not from v, and splits the count
            // into bills and online orders.
            case "orders":    return GetLong(t, "bills") + " bills · " + GetLong(t, "onlineOrders") + " online orders";
            case "open":      return v != 0 ? "Waiting to be completed" : "Nothing waiting";
            case "lowStock":
            case "outStock":  return v != 0 ? "Needs attention" : "All good";
            // Every other metric, money metrics included, falls here. A value of 0 reads "No sales
            // yet".
            default:          return v != 0 ? "This period" : "No sales yet";
        }
    }

    // A quick-action tile: the label centred on a soft background, dimmed
    // while the mouse is over it.
    private static FrameworkElement Quick(string ic, string t, Color c, Action a)
    {
        TextBlock lbl = UiKit.CreateText(t, 14, Theme2.INK, 800, true);
        lbl.TextAlignment = TextAlignment.Center;
        Border tile = new Border
        {
            Background = UiKit.ToBrush(Theme2.SOFT), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 12, 10, 12),
            MinHeight = 46, Child = UiKit.Center(lbl), Cursor = System.Windows.Input.Cursors.Hand
        };
        // Hovering dims the tile to 0.85 opacity, and leaving restores it to full.
        tile.MouseEnter += (s, e) => tile.Opacity = 0.85;
        tile.MouseLeave += (s, e) => tile.Opacity = 1D;
        // MakeTappable runs a when the tile is tapped.
        return UiKit.MakeTappable(tile, a, false);
    }

    // One bar per value, scaled to the largest; empty values are pale.
    private static FrameworkElement Bars(double[] v, Color c)
    {
        Gr g = new Gr { Height = 150 };
        // The maximum is at least 1, so an empty or all-zero array never divides by zero. For v =
        // {0, 50, 100}, max is 100 and the heights are 2, 73 and 146.
        double max = Math.Max(1, v.Length == 0 ? 1 : v.Max());
        // There is one equal star column per value, so the bars share the width evenly.
        for (int i = 0; i < v.Length; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        for (int i = 0; i < v.Length; i++)
        {
            // A value of 0 or less gets the colour at 25% alpha. Above 60 bars the side margins
            // shrink from 2 to 0.5 so that thin bars still show.
            Border bar = new Border
            {
                Background = UiKit.ToBrush(v[i] > 0 ? c : UiKit.WithAlpha(c, 0.25)), CornerRadius = new CornerRadius(3, 3, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(v.Length > 60 ? .5 : 2, 0, v.Length > 60 ? .5 : 2, 0),
                Height = Math.Max(2, 146 * v[i] / max), ToolTip = Money((long)v[i])
            };
            Gr.SetColumn(bar, i);
            g.Children.Add(bar);
        }
        return g;
    }

    /* ---------- edit my dashboard ------------------------------------- */

    // Stores the edited card list as this user's own layout on the server.
    private static void SaveLayout(bool say)
    {
        // The widget list is cloned before it is stored, because a JsonNode that already has a
        // parent cannot be put under another one. The whole layout is cloned again for the request
        // body for the same reason.
        layout["native"] = NativeWidgets().DeepClone();
        Run("admin/dash-layout", BuildObject("layout", layout.DeepClone()), j =>
        {
            // The toast appears only when asked for, and only from the callback of the request.
            if (say) win.Toast("Dashboard saved");
        });
    }

    // The dashboard editor. Save stores the layout, goes back and redraws
    // the dashboard.
    private static void EditDash()
    {
        StackPanel body = Body();
        // Save starts the upload, leaves the editor, and redraws the home dashboard only when its
        // body panel exists.
        Push("Edit dashboard", body, Link("Save", () => { SaveLayout(true); Back(); if (homeBody != null) Dash(homeBody); }), null, true);
        DrawEdit(body);
    }

    // Every card with its move / show-hide / edit / remove buttons, then a
    // picker to add a card and a button to go back to the standard layout.
    private static void DrawEdit(StackPanel b)
    {
        // The list is rebuilt from scratch each time, which is why every button ends by calling
        // DrawEdit to show the changed array.
        b.Children.Clear();
        b.Children.Add(UiKit.WithMargin(Theme2.Paragraph("Change your own dashboard. Move cards up or down, hide or remove them, change the name, colour, size or the number shown, and add new cards. Click Save when done. Each user has their own dashboard."), 0, 0, 0, 12));

        JsonArray ws = GetArray(NativeWidgets(), "w");
        for (int i = 0; i < ws.Count; i++)
        {
            // Copying i gives each row's buttons their own index. Entries that are not objects are
            // skipped but still take up an index.
            int idx = i;
            if (!(ws[i] is JsonObject card)) continue;

            DockPanel dp = new DockPanel();
            StackPanel btns = UiKit.Row();
            DockPanel.SetDock(btns, Dock.Right);
            // Move ignores a shift past either end, so ▲ on the first card only redraws.
            btns.Children.Add(Mini("▲", () => { Move(ws, idx, -1); DrawEdit(b); }));
            btns.Children.Add(Mini("▼", () => { Move(ws, idx, 1); DrawEdit(b); }));
            // Hide toggles the flag on the card object itself. The card stays in the list, and the
            // editor dims its title.
            btns.Children.Add(Mini(GetBool(card, "hide") ? "Show" : "Hide", () => { card["hide"] = !GetBool(card, "hide"); DrawEdit(b); }));
            btns.Children.Add(Mini("Edit", () => WidgetEdit(card, b)));
            // After removal the later cards move up one place. The redraw then gives every button
            // a fresh index.
            btns.Children.Add(Mini("Remove", () => { ws.RemoveAt(idx); DrawEdit(b); }));
            dp.Children.Add(btns);

            StackPanel col = UiKit.Col();
            Ellipse dot = new Ellipse { Width = 12, Height = 12, Fill = UiKit.ToBrush(WidgetColor(card)), Margin = new Thickness(0, 0, 10, 0) };
            StackPanel r = UiKit.Row();
            r.Children.Add(dot);
            r.Children.Add(UiKit.CreateText(WTitle(card), 15, GetBool(card, "hide") ? Theme2.FAINT : Theme2.INK, 700));
            col.Children.Add(r);
            // WTYPES rows hold the kind at [0] and its label at [1]. A kind not found gives an
            // empty label.
            string info = WTYPES.FirstOrDefault(x => x[0] == GetString(card, "t", ""))?[1] ?? "";
            // Any size other than "half" is described as full width.
            col.Children.Add(UiKit.CreateText(info + " · " + (GetString(card, "size", "") == "half" ? "half width" : "full width") + (GetBool(card, "hide") ? " · hidden" : ""), 12.5, Theme2.MUTED, 500, true));
            dp.Children.Add(col);

            b.Children.Add(UiKit.WithMargin(Theme2.Card(dp, 12, 16), 0, 0, 0, 8));
        }

        StackPanel add = UiKit.Col();
        ChoiceSelector tsel = Choice(add, "Add a card", WTYPES.Select(x => x[0]).ToArray(), WTYPES.Select(x => x[1]).ToArray(), "kpi");
        add.Children.Add(UiKit.WithMargin(Theme2.Primary("Add this card", "i-new", () =>
        {
            // The list is capped at 30 cards. Past that, adding only shows a toast.
            if (ws.Count >= 30) { win.Toast("Up to 30 cards"); return; }
            // A new number card starts on sales; other kinds need no metric.
            string t = tsel.Val;
            // The id comes from the UTC tick count. The colour cycles through COLORS by card
            // count; with 7 cards and 5 colours it takes COLORS[2]. A number card starts at half
            // width on sales, other kinds at full width, and the empty title means the standard
            // name.
            ws.Add(BuildObject("id", "w" + DateTime.UtcNow.Ticks, "t", t, "m", t == "kpi" ? "sales" : "", "c", COLORS[ws.Count % COLORS.Length], "title", "", "size", t == "kpi" ? "half" : "full", "hide", false));
            DrawEdit(b);
        }), 0, 10, 0, 0));
        b.Children.Add(Card(add));

        // Reset asks first. It then drops the stored native list and calls NativeWidgets before
        // redrawing, and nothing reaches the server until Save.
        b.Children.Add(Theme2.Ghost("Reset to the standard dashboard", "i-redo", () => Confirm("Reset dashboard?", "Your cards go back to the standard layout.", "Reset", () => { layout.Remove("native"); NativeWidgets(); DrawEdit(b); })));
    }

    // A small bordered button on an edit row, 6 apart from the one before.
    private static FrameworkElement Mini(string s, Action a)
    {
        Border m = new Border
        {
            Background = UiKit.ToBrush(Theme2.FIELD), BorderBrush = UiKit.ToBrush(Theme2.LINE), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 6, 10, 6),
            Child = UiKit.CreateText(s, 12.5, Theme2.INK, 700)
        };
        // The 6 left margin spaces the buttons apart within their row.
        return UiKit.WithMargin(UiKit.MakeTappable(m, a, false), 6, 0, 0, 0);
    }

    // Shift a card one place up or down the list.
    private static void Move(JsonArray ws, int i, int d)
    {
        int j = i + d;
        // A target outside the list leaves the list unchanged.
        if (j < 0 || j >= ws.Count) return;
        // The two cards are swapped by writing clones, because a node still attached to the array
        // cannot be placed at another index.
        JsonNode x = ws[i].DeepClone(), y = ws[j].DeepClone();
        ws[i] = y;
        ws[j] = x;
    }

    // Change one card — its name, for a number card what it counts, its
    // colour, its size and whether it is hidden.
    private static void WidgetEdit(JsonObject w, StackPanel eb)
    {
        StackPanel b = UiKit.Col();
        // An empty title means the card keeps its standard name.
        Screens.Field title = Text(b, "Card name (empty = standard name)", GetString(w, "title", ""), false);
        ChoiceSelector metric = null;
        // Only number cards get a metric picker. For other kinds metric stays null, and "m" is
        // left untouched on Apply.
        if (GetString(w, "t", "") == "kpi")
            metric = Choice(b, "Number shown", METRICS.Select(x => x[0]).ToArray(), METRICS.Select(x => x[1]).ToArray(), GetString(w, "m", ""));
        ChoiceSelector color = Choice(b, "Colour", COLORS, COLORL, GetString(w, "c", COLORS[0]));
        ChoiceSelector size = Choice(b, "Size", new[] { "half", "full" }, new[] { "Half width", "Full width" }, GetString(w, "size", "full"));
        System.Windows.Controls.CheckBox hide = Check(b, "Hide this card", GetBool(w, "hide"));
        b.Children.Add(UiKit.WithMargin(Theme2.Primary("Apply", null, () =>
        {
            // The edits are written into the same object held in the editor's list, so DrawEdit
            // shows them at once and a later Save stores them. The name is trimmed first.
            w["title"] = title.Text.Trim();
            if (metric != null) w["m"] = metric.Val;
            w["c"] = color.Val;
            w["size"] = size.Val;
            w["hide"] = IsOn(hide);
            // The sheet closes before the editor is redrawn with the new values.
            win.CloseOverlay();
            DrawEdit(eb);
        }), 0, 16, 0, 0));
        win.Sheet("Edit card", b);
    }

    /* ---------- the screens a card opens ------------------------------ */

    // Open the standard screen of a section.
    private static void Section(string k)
    {
        // An unknown key does nothing. Stock and expenses share the Ledger screen, each with its
        // own kind.
        switch (k)
        {
            case "bills":    Bills(); break;
            case "orders":   Orders(); break;
            case "parties":  Parties(); break;
            case "items":    Items(); break;
            case "vouchers": Vouchers(); break;
            case "stock":    Ledger("stock"); break;
            case "expenses": Ledger("expense"); break;
            case "cash":     Cash(); break;
            case "accounts": Outstanding(); break;
            case "admin":    Users(); break;
            case "audit":    Audit(); break;
            case "tasks":    Tasks(); break;
        }
    }

    // A search field added to p that reports every change of its text.
    private static FrameworkElement Search(System.Windows.Controls.Panel p, string hint, Action<string> changed)
    {
        Screens.Field f = new Screens.Field(hint, false);
        f.Margin = new Thickness(0, 0, 0, 10);
        // Every change of text is passed on at once, with no delay or filtering.
        f.Changed += s => changed(s);
        p.Children.Add(f);
        // The field has already been added to p, so callers use the returned element only for
        // further setup.
        return f;
    }
}
}
