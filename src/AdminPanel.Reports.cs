/*
 * Builds the admin report pages by fetching JSON from the server's admin endpoints and drawing it
 * as cards, headings and clickable rows. Each report method creates a ListPage, gives it a Load
 * closure and calls it once. Load shows a wait state, calls Run with a query built from the page's
 * period and any filter, and its callback clears the page's Box and rebuilds it from the reply.
 * Filter chips keep their choice in a captured local and call Load again. Rows can open a ledger,
 * a bill or a web document, and RLedgerPick lists ledgers that open RLedger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace SollaVo;

/// <summary>Admin reports over the accounting server (admin/trial, party-trial,
/// party-ledger, daybook, stock-summary, item-summary, stock-ageing,
/// serials, report, customers, quotes).</summary>
internal static partial class AdminPanel
{
    /// <summary>
    /// Formats a Unix time in seconds as a day string, shifted to a fixed +05:30 offset with
    /// invariant culture, such as "05 Jan" followed by the year. A value of zero or less counts as
    /// "no date" and gives "".
    /// </summary>
    private static string DayOf(long at)
    {
        if (at <= 0) return "";
        return DateTimeOffset.FromUnixTimeSeconds(at).ToOffset(TimeSpan.FromHours(5.5)).ToString("dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Turns an underscore status into display text: "in_stock" becomes "In stock". Only the first
    /// character is upper-cased and the rest is left as it is. Null or empty input gives "".
    /// </summary>
    private static string SentenceCase(string s)
    {
        s = (s ?? "").Replace('_', ' ');
        return s.Length == 0 ? s : char.ToUpper(s[0]) + s[1..];
    }

    /// <summary>
    /// Adds a card to the box and returns the column inside it, so callers can append key/value
    /// lines to that card. The muted heading is added only when head is non-empty, which lets
    /// callers pass null for a bare card.
    /// </summary>
    private static StackPanel Sum(Panel box, string head)
    {
        var c = UiKit.Col(0);
        if (!string.IsNullOrEmpty(head)) c.Children.Add(UiKit.WithMargin(UiKit.CreateText(head, 13, Theme2.MUTED, 600, true), 0, 0, 0, 4));
        box.Children.Add(Card(c));
        return c;
    }
    /// <summary>
    /// Adds a section heading with the title upper-cased. When right is given it is docked right
    /// and added before the title. Because a DockPanel's last child fills the remaining space, the
    /// title takes the rest of the row.
    /// </summary>
    private static void Head(Panel box, string t, string right)
    {
        var h = new DockPanel { Margin = new Thickness(4, 12, 4, 6) };
        if (right != null)
        {
            var tr = UiKit.CreateText(right, 13, Theme2.INK, 800, false);
            DockPanel.SetDock(tr, Dock.Right);
            h.Children.Add(tr);
        }
        h.Children.Add(UiKit.CreateText(t.ToUpperInvariant(), 12, Theme2.BLUE, 800, false));
        box.Children.Add(h);
    }
    /// <summary>
    /// Shows msg only when the list is null or has no items. Callers still loop over the same list
    /// afterwards, so an empty list simply draws no rows under the note.
    /// </summary>
    private static void Empty(Panel box, JsonArray? l, string msg) { if (l == null || l.Count == 0) Note(box, msg); }

    // ---------------- reports ----------------
    private static void RTrial()
    {
        // p starts as null! so the Load lambda can refer to the page. The lambda only runs after p
        // has been assigned on the next line.
        ListPage p = null!;
        p = new ListPage("Trial balance", null, true);
        p.Load = () =>
        {
            Wait(p.Box);
            // The period chosen on the page goes into the query as days. The reply is handled in
            // the callback, which rebuilds the whole box.
            Run("admin/trial?days=" + p.Days, null, j =>
            {
                // Clearing first means each reload replaces the previous render instead of
                // appending to it.
                p.Box.Children.Clear();
                var t = GetObject(j, "totals");
                var s = GetObject(j, "summary");
                var sum = Sum(p.Box, Period(j));
                AddKeyValue(sum, "Debit total", Money(GetLong(t, "dr")));
                AddKeyValue(sum, "Credit total", Money(GetLong(t, "cr")));
                // The difference is shown as an absolute value, so a debit-heavy result and a
                // credit-heavy result of the same size look alike.
                AddKeyValue(sum, "Difference", Money(Math.Abs(GetLong(j, "difference"))));
                AddKeyValue(sum, "Sales", Money(GetLong(s, "sales"))); AddKeyValue(sum, "Purchases", Money(GetLong(s, "purchases"))); AddKeyValue(sum, "Expenses", Money(GetLong(s, "expenses")));
                AddKeyValue(sum, "Gross profit", Money(GetLong(s, "grossProfit"))); AddKeyValue(sum, "Net profit", Money(GetLong(s, "netProfit")));
                AddKeyValue(sum, "Cash / bank", Money(GetLong(s, "cash")) + " / " + Money(GetLong(s, "bank")));
                foreach (JsonObject c in Each(GetArray(j, "checks")))
                {
                    // Only a check whose level is exactly "ok" gets the green OK tag. Any other
                    // level, or a missing one, is tagged "Check" in orange.
                    bool ok = GetString(c, "level", "") == "ok";
                    p.Box.Children.Add(Item(GetString(c, "text", ""), null, null, ok ? "OK" : "Check", ok ? UiKit.SuccessColor : ORANGE, null));
                }
                var groups = GetArray(j, "groups");
                Empty(p.Box, groups, "No entries in this period.");
                foreach (JsonObject g in Each(groups))
                {
                    // Each group heading shows "name · side", with the group's closing balance on
                    // the right.
                    Head(p.Box, GetString(g, "name", "") + " · " + GetString(g, "side", ""), DebitCreditText(GetLong(g, "closing")));
                    foreach (JsonObject r in Each(GetArray(g, "rows")))
                    {
                        var rr = r;
                        // Tapping an account row opens its ledger statement using the row's key.
                        // RLedger does nothing when that key is empty.
                        p.Box.Children.Add(Item(GetString(r, "name", ""), "Opening " + DebitCreditText(GetLong(r, "opening")) + " · Dr " + Money(GetLong(r, "dr")) + " · Cr " + Money(GetLong(r, "cr")), DebitCreditText(GetLong(r, "closing")), null, Theme2.BLUE, () => RLedger(GetString(rr, "key", ""), GetString(rr, "name", ""))));
                    }
                }
            });
        };
        // Runs the first fetch right away; the same closure stays on the page for later reloads.
        p.Load();
    }

    private static void RPartyTrial()
    {
        // The party filter lives in this captured local. It starts as "all" and is sent as the
        // kind query value on every load.
        string kind = "all";
        ListPage p = null!;
        p = new ListPage("Party-wise trial balance", null, true);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/party-trial?days=" + p.Days + "&kind=" + kind, null, j =>
            {
                p.Box.Children.Clear();
                // The chips are rebuilt on each render with the current kind selected. Picking one
                // stores the value and reloads, which redraws the chips with the new selection.
                p.Box.Children.Add(Chips(new[] { "all", "customer", "supplier" }, new[] { "All parties", "Customers", "Suppliers" }, kind, v =>
                {
                    kind = v; p.Load();
                }));
                var t = GetObject(j, "totals");
                var sum = Sum(p.Box, Period(j));
                AddKeyValue(sum, "Parties", GetLong(t, "count").ToString()); AddKeyValue(sum, "Debit", Money(GetLong(t, "dr"))); AddKeyValue(sum, "Credit", Money(GetLong(t, "cr")));
                AddKeyValue(sum, "Closing Dr", Money(GetLong(t, "closingDr"))); AddKeyValue(sum, "Closing Cr", Money(GetLong(t, "closingCr")));
                var rows = GetArray(j, "rows");
                Empty(p.Box, rows, "No parties with entries.");
                foreach (JsonObject r in Each(rows))
                {
                    var rr = r;
                    // The subtitle joins group, phone and city and trims the result, so missing
                    // phone or city leave no stray spaces at the ends. The tag shows the last
                    // activity day only when "last" is non-empty.
                    p.Box.Children.Add(Item(GetString(r, "name", ""),
                        (GetString(r, "group", "") + " · " + GetString(r, "phone", "") + " " + GetString(r, "city", "")).Trim() + " · " + GetLong(r, "entries") + " entries",
                        DebitCreditText(GetLong(r, "closing")), GetString(r, "last", "").Length > 0 ? Nice(GetString(r, "last", "")) : null, Theme2.BLUE, () => RLedger(GetString(rr, "key", ""), GetString(rr, "name", ""))));
                }
            });
        };
        p.Load();
    }

    private static void RLedgerPick()
    {
        // Requests the trial balance over a fixed 3660-day window, not a page period, only to
        // collect the ledgers to choose from.
        Run("admin/trial?days=3660", null, j =>
        {
            var list = new List<(string key, string name, string group)>();
            foreach (JsonObject g in Each(GetArray(j, "groups")))
                foreach (JsonObject r in Each(GetArray(g, "rows")))
                    if (!list.Any(x => x.key == GetString(r, "key", ""))) list.Add((GetString(r, "key", ""), GetString(r, "name", ""), GetString(g, "name", "")));
            // With nothing to list, a toast is shown and no sheet opens.
            if (list.Count == 0) { win.Toast("No ledgers yet. Add a bill or entry first."); return; }
            var stack = UiKit.Col(0);
            var rows = UiKit.Col(0);
            void Fill(string q)
            {
                rows.Children.Clear();
                q = q.Trim().ToLowerInvariant();
                int n = 0;
                foreach (var (key, name, group) in list)
                {
                    if (q.Length > 0 && name.ToLowerInvariant().IndexOf(q) < 0 && key.IndexOf(q) < 0) continue;
                    if (++n > 40) break;
                    rows.Children.Add(Item(name, Nice(group), null, null, Theme2.BLUE, () => RLedger(key, name)));
                }
                if (n == 0) Note(rows, "Nothing matches.");
            }
            // The picker that runs is LedgerPicker's, which also closes the sheet before the ledger opens.
            var pick = new LedgerPicker { rows = rows, list = list };
            // The search box and the initial empty filter both go through pick.Filter, so the
            // sheet opens showing the unfiltered list.
            Search(stack, "Search ledger or party", pick.Filter);
            stack.Children.Add(pick.rows);
            pick.Filter("");
            win.Sheet("Ledger statement · choose a ledger", new ScrollViewer { Content = stack, MaxHeight = 560, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        });
    }

    private static void RLedger(string key, string name)
    {
        // An empty key returns before any page is created, so rows without a key open nothing.
        if (string.IsNullOrEmpty(key)) return;
        ListPage p = null!;
        p = new ListPage(name, null, true);
        p.Load = () =>
        {
            Wait(p.Box);
            // The key is URL-encoded because it comes from server data and may contain characters
            // that are not safe in a query.
            Run("admin/party-ledger?key=" + UrlEncode(key) + "&days=" + p.Days, null, j =>
            {
                p.Box.Children.Clear();
                var sum = Sum(p.Box, "Ledger statement · " + Period(j));
                // Group and phone lines are added only when the reply has them, so ledgers that
                // are not parties show just the balances.
                if (GetString(j, "group", "").Length > 0) AddKeyValue(sum, "Group", GetString(j, "group", ""));
                if (GetString(j, "phone", "").Length > 0) AddKeyValue(sum, "Phone", GetString(j, "phone", ""));
                AddKeyValue(sum, "Opening", DebitCreditText(GetLong(j, "opening"))); AddKeyValue(sum, "Debit", Money(GetLong(j, "dr"))); AddKeyValue(sum, "Credit", Money(GetLong(j, "cr"))); AddKeyValue(sum, "Closing", DebitCreditText(GetLong(j, "closing")));
                var rows = GetArray(j, "rows");
                Empty(p.Box, rows, "No entries in this period.");
                foreach (JsonObject r in Each(rows))
                {
                    // Each statement row reads its debit and credit once; the right-hand amount is
                    // then chosen from them.
                    var rr = r; long dr = GetLong(r, "dr"), cr = GetLong(r, "cr");
                    // The title falls back to the entry type when text is empty. The right side
                    // shows "Dr" when the debit is positive and otherwise "Cr", so a row with both
                    // zero reads "Cr" followed by zero. A row is clickable only for a bill with a
                    // non-empty id.
                    p.Box.Children.Add(Item(GetString(r, "text", "").Length > 0 ? GetString(r, "text", "") : GetString(r, "type", ""),
                        Nice(GetString(r, "day", "")) + " · " + GetString(r, "type", "") + " · balance " + DebitCreditText(GetLong(r, "balance")),
                        dr > 0 ? "Dr " + Money(dr) : "Cr " + Money(cr), null, Theme2.BLUE, GetString(r, "doc", "") == "bill" && GetString(r, "id", "").Length > 0 ? () => BillView(GetString(rr, "id", "")) : null));
                }
            });
        };
        p.Load();
    }

    private static void RDayBook()
    {
        ListPage p = null!;
        p = new ListPage("Day book", null, true);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/daybook?days=" + p.Days, null, j =>
            {
                p.Box.Children.Clear();
                var sum = Sum(p.Box, Period(j) + " · " + GetLong(j, "count") + " entries");
                // Every key in the totals object becomes its own summary line with its value
                // formatted as money, so the server decides which totals appear.
                if (GetObject(j, "totals") is { } t) foreach (var kv in t) AddKeyValue(sum, kv.Key, Money(GetLong(t, kv.Key)));
                var es = GetArray(j, "entries");
                Empty(p.Box, es, "No entries in this period.");
                foreach (JsonObject e in Each(es))
                {
                    var ee = e;
                    var lines = new StringBuilder(Nice(GetString(e, "day", "")));
                    // Debit and credit lines are arrays shaped like [name, amount]. Elements that
                    // are not arrays are skipped by OfType. A missing or non-integer amount shows
                    // as zero; for example, ["Cash"] gives "Dr Cash" followed by a zero amount.
                    foreach (JsonArray d in GetArray(e, "dr").OfType<JsonArray>()) lines.Append("\nDr ").Append(d[0]?.ToString()).Append("  ").Append(Money(d.Count > 1 && d[1] is JsonValue dv && dv.TryGetValue<long>(out var dn) ? dn : 0));
                    foreach (JsonArray c in GetArray(e, "cr").OfType<JsonArray>()) lines.Append("\nCr ").Append(c[0]?.ToString()).Append("  ").Append(Money(c.Count > 1 && c[1] is JsonValue cv && cv.TryGetValue<long>(out var cn) ? cn : 0));
                    // Only entries whose doc is "bill" open the bill view. Other entries are not
                    // clickable.
                    p.Box.Children.Add(Item(GetString(e, "text", ""), lines.ToString(), Money(GetLong(e, "amount")), GetString(e, "type", ""), Theme2.BLUE, GetString(e, "doc", "") == "bill" ? () => BillView(GetString(ee, "id", "")) : null));
                }
            });
        };
        p.Load();
    }

    private static void RStockSummary()
    {
        ListPage p = null!;
        p = new ListPage("Stock summary", null, true);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/stock-summary?days=" + p.Days, null, j =>
            {
                p.Box.Children.Clear();
                var t = GetObject(j, "totals");
                var sum = Sum(p.Box, Period(j));
                AddKeyValue(sum, "Products", GetLong(t, "products").ToString()); AddKeyValue(sum, "Units in stock", GetLong(t, "units").ToString()); AddKeyValue(sum, "Stock value (sale price)", Money(GetLong(t, "value")));
                AddKeyValue(sum, "Stock value (cost)", Money(GetLong(t, "cost")));
                AddKeyValue(sum, "Received / sold", GetLong(t, "received") + " / " + GetLong(t, "sold"));
                AddKeyValue(sum, "Low / out of stock", GetLong(t, "low") + " / " + GetLong(t, "out"));
                var cats = GetArray(j, "categories");
                // The category card is drawn only when categories exist. A category without a name
                // falls back to its page value as the label.
                if (cats.Count > 0)
                {
                    Head(p.Box, "By category", null);
                    var cs = Sum(p.Box, null);
                    foreach (JsonObject c in Each(cats)) AddKeyValue(cs, GetString(c, "name", GetString(c, "page", "")), Money(GetLong(c, "value")));
                }
                var items = GetArray(j, "items");
                Empty(p.Box, items, "No products yet.");
                if (items.Count > 0) Head(p.Box, "Items", null);
                // The low-stock threshold comes from the reply, and zero or a missing value falls
                // back to 3. With the default, stock 0 is tagged "Out of stock" in red, 2 is
                // tagged "Low" in orange and 5 has no tag.
                long lowAt = GetLong(j, "lowAt");
                if (lowAt <= 0) lowAt = 3;
                foreach (JsonObject it in Each(items))
                {
                    long s = GetLong(it, "stock");
                    p.Box.Children.Add(Item(GetString(it, "title", ""), "In stock " + s + " · received " + GetLong(it, "received") + " · sold " + GetLong(it, "sold") + " · price " + Money(GetLong(it, "price")),
                        Money(GetLong(it, "value")), s <= 0 ? "Out of stock" : s <= lowAt ? "Low" : null, s <= 0 ? UiKit.RED : ORANGE, null));
                }
            });
        };
        p.Load();
    }

    private static void RItemSummary()
    {
        ListPage p = null!;
        p = new ListPage("Item stock summary", null, true);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/item-summary?days=" + p.Days, null, j =>
            {
                p.Box.Children.Clear();
                var t = GetObject(j, "totals");
                var sum = Sum(p.Box, Period(j));
                AddKeyValue(sum, "Opening", GetLong(t, "opening") + " · " + Money(GetLong(t, "openingValue")));
                AddKeyValue(sum, "In", GetLong(t, "inQty") + " · " + Money(GetLong(t, "inValue")));
                AddKeyValue(sum, "Out", GetLong(t, "outQty") + " · " + Money(GetLong(t, "outValue")));
                AddKeyValue(sum, "Closing", GetLong(t, "closing") + " · " + Money(GetLong(t, "closingValue")));
                AddKeyValue(sum, "Sales value", Money(GetLong(t, "salesValue")));
                var items = GetArray(j, "items");
                Empty(p.Box, items, "No stock movement in this period.");
                foreach (JsonObject it in Each(items))
                    p.Box.Children.Add(Item(GetString(it, "title", ""),
                        "Opening " + GetLong(it, "opening") + " · In " + GetLong(it, "inQty") + " · Out " + GetLong(it, "outQty") + (GetString(it, "hsn", "").Length > 0 ? " · HSN " + GetString(it, "hsn", "") : ""),
                        GetLong(it, "closing") + " " + GetString(it, "unit", "Nos"), it["closingValue"] == null ? null : Money(GetLong(it, "closingValue")), Theme2.BLUE, null));
            });
        };
        p.Load();
    }

    private static void RAgeing()
    {
        ListPage p = null!;
        // Ageing is a snapshot "as of" a day, so the request carries no days parameter.
        p = new ListPage("Stock ageing", null, false);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/stock-ageing", null, j =>
            {
                p.Box.Children.Clear();
                var t = GetObject(j, "totals");
                var sum = Sum(p.Box, "As of " + Nice(GetString(j, "asOf", "")));
                AddKeyValue(sum, "Products", GetLong(t, "products").ToString()); AddKeyValue(sum, "Quantity", GetLong(t, "qty").ToString()); AddKeyValue(sum, "Value", Money(GetLong(t, "value")));
                var buckets = GetArray(j, "buckets");
                var tb = GetArray(t, "buckets");
                // Bucket labels and bucket totals are paired by position. When one array is
                // longer, its extra entries are not shown.
                for (int i = 0; i < buckets.Count && i < tb.Count; i++)
                    AddKeyValue(sum, buckets[i]?.ToString() ?? "", GetLong(tb[i], "qty") + " · " + Money(GetLong(tb[i], "value")));
                var items = GetArray(j, "items");
                Empty(p.Box, items, "No stock to show.");
                foreach (JsonObject it in Each(items))
                {
                    // The oldest unit's age sets the colour: over 180 days is red, 91–180 is
                    // orange, and anything lower is green. For example, 200 gives red and 120
                    // gives orange.
                    long age = GetLong(it, "oldestDays");
                    p.Box.Children.Add(Item(GetString(it, "title", ""), "Qty " + GetLong(it, "qty") + (it["avgDays"] == null ? "" : " · average " + GetLong(it, "avgDays") + " days"),
                        Money(GetLong(it, "value")), "Oldest " + age + " days", age > 180 ? UiKit.RED : age > 90 ? ORANGE : UiKit.SuccessColor, null));
                }
            });
        };
        p.Load();
    }

    private static void RSerials()
    {
        // The status filter starts as "" (all). An empty status leaves the query string off
        // entirely rather than sending an empty parameter.
        string st = "";
        ListPage p = null!;
        p = new ListPage("Serial number register", null, false);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/serials" + (st.Length == 0 ? "" : "?status=" + st), null, j =>
            {
                p.Box.Children.Clear();
                p.Box.Children.Add(Chips(new[] { "", "in", "sold" }, new[] { "All", "In stock", "Sold" }, st, v =>
                {
                    st = v; p.Load();
                }));
                var sl = GetArray(j, "serials");
                Empty(p.Box, sl, "No serial numbers yet.");
                foreach (JsonObject r in Each(sl))
                {
                    // A serial counts as sold when it has a bill number, whatever its status text
                    // says. It opens the bill only when a bill id is also present.
                    var rr = r; bool sold = GetString(r, "billNo", "").Length > 0;
                    p.Box.Children.Add(Item(GetString(r, "serial", ""), GetString(r, "title", "") + (GetString(r, "inDay", "").Length > 0 ? " · in " + Nice(GetString(r, "inDay", "")) : "") + (sold ? " · bill " + GetString(r, "billNo", "") + " " + Nice(GetString(r, "outDay", "")) : ""),
                        null, SentenceCase(GetString(r, "status", "")), sold ? Theme2.BLUE : UiKit.SuccessColor, sold && GetString(r, "billId", "").Length > 0 ? () => BillView(GetString(rr, "billId", "")) : null));
                }
            });
        };
        p.Load();
    }

    private static void RBusiness()
    {
        ListPage p = null!;
        p = new ListPage("Business report", null, true);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/report?days=" + p.Days, null, j =>
            {
                p.Box.Children.Clear();
                var t = GetObject(j, "totals");
                var sum = Sum(p.Box, Period(j));
                AddKeyValue(sum, "Sales", Money(GetLong(t, "sales"))); AddKeyValue(sum, "Bills / online orders", GetLong(t, "bills") + " / " + GetLong(t, "orders")); AddKeyValue(sum, "GST collected", Money(GetLong(t, "tax")));
                AddKeyValue(sum, "Purchases (stock in)", Money(GetLong(t, "stock"))); AddKeyValue(sum, "Expenses", Money(GetLong(t, "expense"))); AddKeyValue(sum, "Net", Money(GetLong(t, "net")));
                // Months are shown in reverse of the server's order. Months with zero sales,
                // expense and stock are dropped, so the heading appears only when at least one
                // month has activity.
                var months = Each(GetArray(j, "months")).Reverse().Where(x => GetLong(x, "sales") != 0 || GetLong(x, "expense") != 0 || GetLong(x, "stock") != 0).ToList();
                if (months.Count > 0) Head(p.Box, "Month by month", null);
                foreach (JsonObject mo in months)
                {
                    string mn = GetString(mo, "month", "");
                    // A "yyyy-MM" month gets "-01" added so it parses as a date, and is then shown
                    // as the abbreviated month and year. A value that fails to parse is shown
                    // unchanged.
                    string lab = DateTime.TryParseExact(mn + "-01", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
                        ? d.ToString("MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : mn;
                    // The net tag is green when the month's net is zero or more and red when it is
                    // negative.
                    p.Box.Children.Add(Item(lab, GetLong(mo, "bills") + " bills · " + GetLong(mo, "orders") + " orders · expense " + Money(GetLong(mo, "expense")) + " · stock " + Money(GetLong(mo, "stock")),
                        Money(GetLong(mo, "sales")), "Net " + Money(GetLong(mo, "net")), GetLong(mo, "net") >= 0 ? UiKit.SuccessColor : UiKit.RED, null));
                }
                var cats = GetArray(j, "categories");
                if (cats.Count > 0)
                {
                    Head(p.Box, "Sales by category", null);
                    var cs = Sum(p.Box, null);
                    foreach (JsonObject c in Each(cats)) AddKeyValue(cs, GetString(c, "name", ""), Money(GetLong(c, "amount")));
                }
            });
        };
        p.Load();
    }

    private static void RCustomers()
    {
        ListPage p = null!;
        p = new ListPage("Website customers", null, false);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/customers", null, j =>
            {
                p.Box.Children.Clear();
                var cs = GetArray(j, "customers");
                var pk = GetObject(j, "pickup");
                var sum = Sum(p.Box, null);
                // The customer count is the number of rows returned, not a server total. The
                // pickup line appears only when the reply has a pickup object.
                AddKeyValue(sum, "Customers", cs.Count.ToString());
                if (pk != null) AddKeyValue(sum, "Shop pickup orders", GetLong(pk, "orders") + " · " + Money(GetLong(pk, "spent")));
                Empty(p.Box, cs, "No website customers yet.");
                foreach (JsonObject r in Each(cs))
                {
                    // Keeps only the digits of the phone. With 10 digits, "91" is put in front;
                    // with 11 or more, the digits are used as they are; with fewer than 10, the
                    // row is not clickable. The row then opens a chat address built from those
                    // digits.
                    string ph = Regex.Replace(GetString(r, "phone", ""), @"\D", "");
                    p.Box.Children.Add(Item(GetString(r, "name", "Customer"),
                        (GetString(r, "phone", "") + " " + GetString(r, "city", "")).Trim() + " · " + GetLong(r, "orders") + " orders · last " + DayOf(GetLong(r, "last")),
                        Money(GetLong(r, "spent")), null, Theme2.BLUE, ph.Length >= 10 ? () => win.Open("https://wa.me/" + (ph.Length == 10 ? "91" + ph : ph)) : null));
                }
            });
        };
        p.Load();
    }

    // ---------------- quotations ----------------
    private static void RQuotes()
    {
        ListPage p = null!;
        // The "New" link is offered only when Can grants 'a' on quotes; otherwise the page has no
        // header action.
        p = new ListPage("Sales quotations", Can("quotes", 'a') ? Link("New", () => Web("New quotation", "Transaction/Sales/Sales quotation")) : null, true);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/quotes?days=" + p.Days, null, j =>
            {
                p.Box.Children.Clear();
                var t = GetObject(j, "totals");
                var sum = Sum(p.Box, Period(j));
                AddKeyValue(sum, "Quotations", GetLong(t, "count") + " · " + Money(GetLong(t, "total"))); AddKeyValue(sum, "Open", GetLong(t, "open") + " · " + Money(GetLong(t, "openValue"))); AddKeyValue(sum, "Billed", GetLong(t, "billed").ToString());
                var qs = GetArray(j, "quotes");
                Empty(p.Box, qs, "No quotations in this period.");
                foreach (JsonObject qo in Each(qs))
                {
                    var qq = qo; string st = GetString(qo, "status", "");
                    // The subtitle adds validity, bill number and a GST marker only when each one
                    // is present.
                    p.Box.Children.Add(Item(GetString(qo, "no", "") + " · " + GetString(qo, "name", ""),
                        Nice(GetString(qo, "day", "")) + (GetString(qo, "validTill", "").Length > 0 ? " · valid till " + Nice(GetString(qo, "validTill", "")) : "") + (GetString(qo, "invoiceNo", "").Length > 0 ? " · bill " + GetString(qo, "invoiceNo", "") : "") + (GetBool(qo, "gst") ? " · GST" : ""),
                        Money(GetLong(qo, "total")), SentenceCase(st), st == "billed" || st == "won" ? UiKit.SuccessColor : st == "lost" || st == "cancelled" ? Theme2.FAINT : Theme2.BLUE,
                        GetString(qo, "invoiceId", "").Length > 0 ? () => BillView(GetString(qq, "invoiceId", "")) : () => WebDoc("Quotation " + GetString(qq, "no", ""), "quote", GetString(qq, "id", ""))));
                }
            });
        };
        p.Load();
    }
}
