/*
 * Builds the admin screens for parties, products, receipts and payments, purchases and expenses,
 * the cash and bank book, receivables and payables, the activity log and admin users. Each list
 * screen creates a ListPage, assigns its Load callback and calls it once. The Load callbacks shown
 * here fetch JSON through Run and rebuild the page's Box from the reply. Each editor pushes a
 * fresh Body, builds its fields, and on Save marks its Status with Busy, packs the fields with
 * BuildObject and posts them through Run. On success it closes with Back, and PartyEdit and
 * ItemEdit also call the reload callback they were given.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace SollaVo;

/// <summary>Administration — the rest of the admin panel.</summary>
internal static partial class AdminPanel
{
    /// <summary>Add or edit a party. The PAN, TDS type and state code fill in
    /// from the GSTIN.</summary>
    static void PartyEdit(JsonObject x0, Action back)
    {
        // A missing party is replaced by an empty object so every GetString below falls back to
        // its default, while x0 stays null to mark the add case for the title, the id and the
        // delete button.
        var x = x0 ?? new JsonObject();
        var b = Body();
        Push(x0 == null ? "Add party" : "Edit party", b);
        var name = Text(b, "Party name", GetString(x, "name"));
        // The stored values and the labels are parallel arrays, and a new party defaults to
        // "customer".
        var kind = Choice(b, "Type", new[] { "customer", "supplier", "both" }, new[] { "Customer (Sundry Debtors)", "Supplier (Sundry Creditors)", "Customer and supplier" }, GetString(x, "kind", "customer"));
        var g = Text(b, "GSTIN (PAN and TDS type fill in by themselves)", GetString(x, "gstin"));
        var pan = Text(b, "PAN", GetString(x, "pan"));
        var tds = Choice(b, "TDS deductee type", TdsCodes, TdsLabels, GetString(x, "tdsType"));
        var nat = Choice(b, "TDS nature of payment", new[] { "", "contractor", "professional", "technical", "commission", "rent-building", "rent-machine", "goods", "interest" }, new[] { "Not set", "194C Contractor", "194J Professional fees", "194J Technical services", "194H Commission", "194I Rent - building", "194I Rent - machinery", "194Q Purchase of goods", "194A Interest" }, GetString(x, "tdsNature"));
        var stc = Text(b, "State code (2 digits, e.g. 24 Gujarat)", GetString(x, "stateCode"));
        // Each GSTIN edit is trimmed and uppercased, and with 12 or more characters the ten
        // characters from index 2 become the PAN. For example, "22AAAAA0000A1Z5" gives PAN
        // "AAAAA0000A", TDS type "A" and state code "22". The PAN box is written only when its
        // text differs.
        g.Changed += v =>
        {
            v = (v ?? "").Trim().ToUpperInvariant();
            if (v.Length >= 12)
            {
                var pp = v.Substring(2, 10);
                if (pan.Text != pp) pan.Text = pp;
                // The PAN's fourth character sets the TDS type only when it is in this fixed
                // letter set; otherwise the current choice is left alone.
                if ("PHCFABTLJG".IndexOf(pp[3]) >= 0) tds.Set(pp[3].ToString());
            }
            // This check does not need 12 characters, so typing just two leading digits already
            // fills the state code; a non-digit start leaves it untouched.
            if (v.Length >= 2 && System.Text.RegularExpressions.Regex.IsMatch(v.Substring(0, 2), @"^\d\d$")) stc.Text = v.Substring(0, 2);
        };
        pan.Changed += v =>
        {
            v = (v ?? "").Trim().ToUpperInvariant();
            // Typing the PAN directly updates the TDS type only at exactly ten characters, using
            // the same letter set as the GSTIN handler.
            if (v.Length == 10 && "PHCFABTLJG".IndexOf(v[3]) >= 0) tds.Set(v[3].ToString());
        };
        var phone = Text(b, "Mobile", GetString(x, "phone"));
        var email = Text(b, "Email", GetString(x, "email"));
        var addr = Text(b, "Address", GetString(x, "address"), true);
        var city = Text(b, "City", GetString(x, "city"));
        var pin = Text(b, "PIN code", GetString(x, "pin"));
        // The opening balance is stored as a signed count of hundredths of a rupee, with a
        // negative value meaning Cr. For example, -150000 shows "1500.00" with "To pay (Cr)", and
        // zero shows an empty box with Dr selected.
        long opn = GetLong(x, "opening");
        var opening = Text(b, "Opening balance (₹)", opn == 0 ? "" : (Math.Abs(opn) / 100.0).ToString("0.00", CultureInfo.InvariantCulture));
        var opType = Choice(b, "Opening balance is", new[] { "dr", "cr" }, new[] { "To receive (Dr)", "To pay (Cr)" }, opn < 0 ? "cr" : "dr");
        // The stored credit limit in hundredths is divided with whole-number division, so 250050
        // shows as "2500".
        var lim = Text(b, "Credit limit (₹, optional)", GetLong(x, "creditLimit") == 0 ? "" : (GetLong(x, "creditLimit") / 100).ToString());
        var days = Text(b, "Credit days (optional)", GetLong(x, "creditDays") == 0 ? "" : GetLong(x, "creditDays").ToString());
        var st = Status(b);
        b.Children.Add(UiKit.WithMargin(Theme2.Primary("Save party", "i-check", () =>
        {
            // Every field goes out as trimmed text, and the opening amount is sent unsigned with
            // openingType carrying the side. The note is copied over unchanged because no field
            // edits it, and active is always true.
            var o = BuildObject(new object[] { "name", name.Text.Trim(), "kind", kind.Val, "gstin", g.Text.Trim().ToUpperInvariant(), "pan", pan.Text.Trim().ToUpperInvariant(), "tdsType", tds.Val, "tdsNature", nat.Val, "stateCode", stc.Text.Trim(), "phone", phone.Text.Trim(), "email", email.Text.Trim(), "address", addr.Text.Trim(), "city", city.Text.Trim(), "pin", pin.Text.Trim(), "opening", opening.Text.Trim(), "openingType", opType.Val, "creditLimit", lim.Text.Trim(), "creditDays", days.Text.Trim(), "note", GetString(x, "note"), "active", true });
            // Only an edit sends the id; an add leaves it out.
            if (x0 != null) o["id"] = GetString(x, "id");
            Busy(st);
            // On success this pops the editor, pops one more screen when editing, then runs the
            // caller's callback if one was given.
            Run("admin/party", o, _ => { win.Toast("Party saved"); Back(); if (x0 != null) Back(); back?.Invoke(); }, st);
        }), 0, 8, 0, 0));
        // Delete appears only when editing with the 'd' right on parties. It runs only after
        // confirmation and, on success, pops two screens before reloading the caller.
        if (x0 != null && Can("parties", 'd')) b.Children.Add(UiKit.WithMargin(Theme2.Ghost("Delete party", "i-trash", () =>
            Confirm("Delete " + GetString(x, "name") + "?", "Only parties without bills or vouchers can be deleted.", "Delete", () =>
                Run("admin/party-delete", BuildObject(new object[] { "id", GetString(x, "id") }), _ => { win.Toast("Deleted"); Back(); Back(); back?.Invoke(); }))), 0, 10, 0, 0));
    }

    /// <summary>Stock (items and services).</summary>
    static void Items()
    {
        // The screen object holds the ListPage so AddItem and the row actions can reach Page.Load,
        // and the Add link exists only with the 'a' right on items.
        var a = new ProductListScreen();
        a.Page = new ListPage("Products & stock", Can("items", 'a') ? Link("Add product", a.AddItem) : null, false);
        a.Page.Load = a.LoadItems;
        a.Page.Load();
    }

    /// <summary>Add or edit a stock item.</summary>
    static void ItemEdit(JsonObject? x0, Action back)
    {
        var x = x0 ?? new JsonObject();
        var b = Body();
        Push(x0 == null ? "Add product" : "Edit product", b);
        // The hint appears only when adding, because a new product has no website switch here.
        if (x0 == null) b.Children.Add(Theme2.Paragraph("A new product made here is saved as “Bills only” (it can be used in bills straight away). To show it on the website with a photo, open it on the website Admin Panel.", 14));
        var title = Text(b, "Product name", GetString(x, "title"));
        var desc = Text(b, "Description", GetString(x, "description"), true);
        var page = Choice(b, "Website page", PAGES, new[] { "Shop", "Home", "Mobile", "Computer", "Audio", "CCTV", "Services", "About", "Contact" }, GetString(x, "page", "shop"));
        // The price is stored in hundredths, so 4999 shows "49.99", and an absent price leaves the
        // box empty rather than showing zero.
        var price = Text(b, "Price (₹)", x["price"] != null ? (GetLong(x, "price") / 100.0).ToString("0.00", CultureInfo.InvariantCulture) : "");
        var stock = Text(b, "Stock (quantity)", x["stock"] != null ? GetLong(x, "stock").ToString() : "0");
        // The website checkbox is built only when editing, so pub is null for a new product.
        var pub = x0 != null ? Check(b, "Show on the website", GetBool(x, "published")) : null;
        var st = Status(b);
        b.Children.Add(UiKit.WithMargin(Theme2.Primary("Save", "i-check", () =>
        {
            // show can be true only for an edited product whose box is ticked. bills is true when
            // not shown and either new or already bills-only. For example, a new product gets show
            // false and bills true, and an edited unticked product that was not bills-only gets
            // both false.
            bool show = pub != null && IsOn(pub);
            bool bills = !show && (x0 == null || GetBool(x, "billOnly"));
            // The price text becomes rounded hundredths, so "12.5" becomes 1250. The stock
            // quantity is cast to int, which drops any fraction.
            var o = BuildObject(new object[] { "title", title.Text.Trim(), "description", desc.Text.Trim(), "page", page.Val, "kind", "product", "published", show, "billOnly", bills, "price", (long)Math.Round(Num(price.Text) * 100), "stock", (int)Num(stock.Text) });
            if (x0 != null) o["id"] = GetString(x, "id");
            Busy(st);
            Run("admin/save", o, _ => { win.Toast("Saved"); Back(); back?.Invoke(); }, st);
        }), 0, 8, 0, 0));
    }

    /// <summary>The product list: the products the bill screen gets, each opening its editor.</summary>
    sealed class ProductListScreen
    {
        public ListPage Page;

        /// <summary>
        /// Passing Page.Load as the callback makes the list refetch once the new product is saved.
        /// </summary>
        internal void AddItem() => ItemEdit(null, Page.Load);

        internal void LoadItems()
        {
            Wait(Page.Box);
            // The product list comes from the bill-setup reply, the same source the bill screen
            // reads.
            Run("admin/bill-setup", null, j =>
            {
                Page.Box.Children.Clear();
                var ps = GetArray(j, "products");
                // An empty products array shows a note in place of rows and stops there.
                if (ps.Count == 0) { Note(Page.Box, "No products yet."); return; }
                foreach (var x in Each(ps))
                {
                    var xx = x;
                    // A row gets its edit action only with the 'e' right on items and shows an "On
                    // website" tag only when published.
                    Page.Box.Children.Add(Item(GetString(x, "title"), "Stock " + GetLong(x, "stock"), Money(GetLong(x, "price")),
                        GetBool(x, "published") ? "On website" : null, Theme2.BLUE, Can("items", 'e') ? () => ItemEdit(xx, Page.Load) : null));
                }
            });
        }
    }

    /// <summary>Receipts and payments.</summary>
    static void Vouchers()
    {
        var a = new VoucherListPanel();
        a.Kind = "";
        // The New receipt and New payment links are built only with the 'a' right on vouchers;
        // without it the page has no tool row.
        var tools = Can("vouchers", 'a') ? UiKit.Row() : null;
        if (tools != null)
        {
            tools.Children.Add(Link("New receipt", () => VoucherEdit("receipt", null)));
            tools.Children.Add(UiKit.WithMargin(Link("New payment", () => VoucherEdit("payment", null)), 16, 0, 0, 0));
        }
        a.Page = new ListPage("Receipts & payments", tools, true);
        a.Page.Load = a.LoadVouchers;
        a.Page.Load();
    }

    /// <summary>New receipt / payment against parties.</summary>
    static void VoucherEdit(string kind, string? partyId)
    {
        var b = Body();
        Push(kind == "receipt" ? "New receipt" : "New payment", b);
        // The form is built only after the party list arrives, and the wait placeholder is cleared
        // first.
        Wait(b);
        Run("admin/parties", null, pj =>
        {
            b.Children.Clear();
            var ps = Each(GetArray(pj, "parties")).ToList();
            var day = Date(b, "Date", Today());
            var kd = Choice(b, "Voucher", new[] { "receipt", "payment" }, new[] { "Receipt (money received)", "Payment (money paid)" }, kind);
            // Each party label carries its balance: positive reads Dr, negative reads Cr by
            // absolute value, and zero adds nothing. The passed partyId is preselected, and ""
            // when none is given.
            var party = Choice(b, "Party", ps.Select(p => GetString(p, "id")).ToArray(), ps.Select(p => { long bal = GetLong(p, "balance"); return GetString(p, "name") + (bal == 0 ? "" : " · " + Money(Math.Abs(bal)) + (bal > 0 ? " Dr" : " Cr")); }).ToArray(), partyId ?? "");
            var amt = Text(b, "Amount (₹)", "");
            var modes = new[] { "Cash", "UPI", "Card", "Bank transfer", "Cheque" };
            var mode = Choice(b, "Mode", modes, modes, "Cash");
            var pt = Choice(b, "Type", new[] { "", "part", "advance" }, new[] { "Against bills (on account)", "Partial payment", "Advance" }, "");
            var against = Text(b, "Against bill no. (optional)", "");
            var note = Text(b, "Note", "");
            var st = Status(b);
            b.Children.Add(UiKit.WithMargin(Theme2.Primary("Save", "i-check", () =>
            {
                Busy(st);
                // The amount goes out as raw trimmed text, and the kind comes from the choice, so
                // the user can switch between receipt and payment before saving.
                Run("admin/voucher", BuildObject(new object[] { "kind", kd.Val, "day", FormatYmd(day), "partyId", party.Val, "amount", amt.Text.Trim(), "mode", mode.Val, "ptype", pt.Val, "against", against.Text.Trim(), "note", note.Text.Trim() }), _ => { win.Toast("Saved"); Back(); }, st);
            }), 0, 8, 0, 0));
        });
    }

    /// <summary>Purchases (stock in) and expenses.</summary>
    static void Ledger(string kind)
    {
        var a = new LedgerListPanel();
        a.kind = kind;
        // Only kind "stock" makes a purchases page with the "stock" rights module; any other kind
        // makes an expenses page checked against "expenses".
        a.stock = a.kind == "stock";
        a.mod = a.stock ? "stock" : "expenses";
        a.page = new ListPage(a.stock ? "Purchases (stock in)" : "Expenses", Can(a.mod, 'a') ? Link(a.stock ? "New purchase" : "New expense", a.EditLedger) : null, true);
        a.page.Load = a.Reload;
        a.page.Load();
    }

    /// <summary>New expense / purchase.</summary>
    static void LedgerEdit(string kind)
    {
        bool stock = kind == "stock";
        var b = Body();
        Push(stock ? "New purchase" : "New expense", b);
        Wait(b);
        Run("admin/parties", null, pj =>
        {
            b.Children.Clear();
            var ps = Each(GetArray(pj, "parties")).ToList();
            var day = Date(b, "Date", Today());
            var title = Text(b, stock ? "What was bought" : "Expense for", "");
            var cats = new[] { "Rent", "Salary", "Electricity", "Internet & phone", "Transport & courier", "Repairs & tools", "Marketing", "Shop supplies", "Bank & fees", "Tax & GST payment", "Other" };
            // Exactly one of cat and qty is created, depending on stock, and the save handler
            // relies on that pairing when it uses the null-forgiving operator on each.
            ChoiceSelector? cat = null; Screens.Field? qty = null;
            if (!stock) cat = Choice(b, "Category", cats, cats, "Other"); else qty = Text(b, "Quantity", "1");
            // A leading "" entry labelled "No party" is prepended and selected by default, so a
            // party is optional unless the user picks one.
            var party = Choice(b, stock ? "Supplier" : "Paid to (optional)", new[] { "" }.Concat(ps.Select(p => GetString(p, "id"))).ToArray(), new[] { "No party" }.Concat(ps.Select(p => GetString(p, "name"))).ToArray(), "");
            var gm = Choice(b, "Bill type", new[] { "plain", "gst" }, new[] { "Without GST", "GST bill (claim input tax)" }, "plain");
            // The GST fields live in a collapsed column that the Bill type handler shows only
            // while "gst" is selected.
            var gb = UiKit.Col(0); gb.Visibility = Visibility.Collapsed; b.Children.Add(gb);
            var gstin = Text(gb, "Supplier GSTIN", ""); var billNo = Text(gb, "Supplier bill no.", "");
            var taxable = Text(gb, "Taxable value (₹)", ""); var rate = Choice(gb, "GST %", GstValues, GstValues, "18");
            gm.Changed += v => gb.Visibility = v == "gst" ? Visibility.Visible : Visibility.Collapsed;
            var amt = Text(b, "Total amount (₹)", "");
            var pf = Choice(b, "Paid from", new[] { "cash", "bank", "credit", "part_cash", "part_bank", "advance" }, new[] { "Cash", "Bank", "Credit (pay later)", "Partial payment from cash", "Partial payment from bank", "Advance (paid before)" }, "cash");
            // The amount-paid box is shown only for the part_cash and part_bank modes, yet paidAmt
            // is sent with whatever text it holds.
            var pb = UiKit.Col(0); pb.Visibility = Visibility.Collapsed; b.Children.Add(pb);
            var paid = Text(pb, "Amount paid now (₹)", "");
            pf.Changed += v => pb.Visibility = v.StartsWith("part_") ? Visibility.Visible : Visibility.Collapsed;
            var st = Status(b);
            b.Children.Add(UiKit.WithMargin(Theme2.Primary("Save", "i-check", () =>
            {
                var o = BuildObject(new object[] { "kind", kind, "day", FormatYmd(day), "title", title.Text.Trim(), "category", stock ? "Stock" : cat!.Val, "partyId", party.Val, "gmode", gm.Val, "amount", amt.Text.Trim(), "paidFrom", pf.Val, "paidAmt", paid.Text.Trim() });
                if (stock) o["qty"] = qty!.Text.Trim();
                // GST details are added only for a GST bill, so values typed and then hidden by
                // switching back to plain are not sent.
                if (gm.Val == "gst") { o["gstin"] = gstin.Text.Trim().ToUpperInvariant(); o["bill_no"] = billNo.Text.Trim(); o["taxable"] = taxable.Text.Trim(); o["rate"] = rate.Val; }
                Busy(st);
                Run("admin/ledger", o, _ => { win.Toast("Saved"); Back(); }, st);
            }), 0, 8, 0, 0));
        });
    }

    /// <summary>Cash & bank — every payment and money movement.</summary>
    static void Cash()
    {
        var a = new CashBookListState();
        a.acct = "cash";
        a.page = new ListPage("Cash & bank book", Can("cash", 'a') ? Link("New entry", a.EditCash) : null, true);
        a.page.Load = a.Reload;
        a.page.Load();
    }

    /// <summary>Money into or out of cash/bank outside of sales and purchases.</summary>
    static void CashEdit(string acct)
    {
        var b = Body();
        Push(acct == "bank" ? "Bank entry" : "Cash entry", b);
        var ins = new[] { "Cash sale", "Payment received from customer", "Advance received", "Owner added money", "Cash withdrawn from bank", "Opening balance", "Other money in" };
        var outs = new[] { "Expense", "Supplier payment", "Salary", "Rent", "Cash deposited in bank", "Owner took money", "Refund to customer", "Other money out" };
        var dir = Choice(b, "Money", new[] { "in", "out" }, new[] { "Money in", "Money out" }, "in");
        var cat = Choice(b, "Category", ins, ins, ins[0]);
        // Switching direction swaps the category list between the in and out sets, with the same
        // strings used as values and labels.
        dir.Changed += v => cat.Items(v == "in" ? ins : outs, v == "in" ? ins : outs);
        var day = Date(b, "Date", Today());
        var amt = Text(b, "Amount (₹)", "");
        var title = Text(b, "Details", "");
        var note = Text(b, "Note", "");
        var st = Status(b);
        b.Children.Add(UiKit.WithMargin(Theme2.Primary("Save", "i-check", () =>
        {
            Busy(st);
            Run("admin/cash", BuildObject(new object[] { "dir", dir.Val, "acct", acct, "day", FormatYmd(day), "amount", amt.Text.Trim(), "category", cat.Val, "title", title.Text.Trim(), "note", note.Text.Trim() }), _ => { win.Toast("Saved"); Back(); }, st);
        }), 0, 8, 0, 0));
    }

    /// <summary>Who owes us and who we owe (customers that still owe us first).</summary>
    static void Outstanding() => Outstanding("receivable");

    /// <summary>Who owes us and who we owe, opening on the requested side.</summary>
    static void Outstanding(string start)
    {
        // Any start value other than "payable" opens the receivable side.
        string ty = start == "payable" ? "payable" : "receivable";
        // p is declared before it is assigned so the Load lambda and the chip callback can refer
        // to the page itself.
        ListPage? p = null;
        p = new ListPage("Receivable & payable", null, false);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/outstanding?type=" + ty, null, j =>
            {
                p.Box.Children.Clear();
                // Picking a chip changes the captured side and calls Load again, which refetches
                // and rebuilds the whole box, chips included.
                p.Box.Children.Add(Chips(new[] { "receivable", "payable" }, new[] { "To receive", "To pay" }, ty, v => { ty = v; p.Load!(); }));
                var rows = GetArray(j, "rows");
                var sum = UiKit.Col(0);
                // The summary totals the amount of every row and counts the parties, and it is
                // still shown when the list is empty.
                AddKeyValue(sum, "Total", Money(Each(rows).Sum(r => GetLong(r, "amount"))));
                AddKeyValue(sum, "Parties", rows.Count.ToString());
                p.Box.Children.Add(Card(sum));
                if (rows.Count == 0) { Note(p.Box, "Nothing pending."); return; }
                foreach (var r in Each(rows))
                {
                    var x = r;
                    // All non-digits are stripped so the number can be length-checked and used in
                    // the reminder action.
                    string ph = System.Text.RegularExpressions.Regex.Replace(GetString(r, "phone"), @"\D", "");
                    // The age tag goes by the first bucket with a positive value, checking b3,
                    // then b2, then b1. The colour is red whenever overdue is above zero.
                    p.Box.Children.Add(Item(GetString(r, "name"), (GetString(r, "phone") + " " + GetString(r, "city")).Trim() + (GetLong(r, "overdue") > 0 ? " · overdue " + Money(GetLong(r, "overdue")) : ""),
                        Money(GetLong(r, "amount")), GetLong(r, "b3") > 0 ? "90+ days" : GetLong(r, "b2") > 0 ? "60+ days" : GetLong(r, "b1") > 0 ? "30+ days" : "Under 30 days", GetLong(r, "overdue") > 0 ? UiKit.RED : UiKit.SuccessColor,
                        ph.Length >= 10 && ty == "receivable" ? new Action(() => win.Open("https://wa.me/" + (ph.Length == 10 ? "91" + ph : ph) + "?text=" + UrlEncode("Dear " + GetString(x, "name") + ", a balance of " + Money(GetLong(x, "amount")) + " is pending with SollaVo. Kindly arrange the payment. Thank you."))) : null));
                }
            });
        };
        p.Load();
    }

    /// <summary>Activity log (who did what and when).</summary>
    static void Audit()
    {
        var p = new ListPage("Activity log", null, false);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/audit", null, j =>
            {
                p.Box.Children.Clear();
                var rows = GetArray(j, "events");
                if (rows.Count == 0) { Note(p.Box, "No activity yet."); return; }
                // Hyphens in the action name become spaces, and the user and detail are appended
                // only when non-empty, the detail on its own line.
                foreach (var x in Each(rows))
                    p.Box.Children.Add(Item(GetString(x, "action").Replace('-', ' '), When(GetLong(x, "at")) + (GetString(x, "who").Length > 0 ? " · " + GetString(x, "who") : "") + (GetString(x, "detail").Length > 0 ? "\n" + GetString(x, "detail") : ""),
                        null, null, Theme2.MUTED, null));
            });
        };
        p.Load();
    }

    /// <summary>Admin users and their rights.</summary>
    static void Users()
    {
        // data holds the latest users reply, and the Add user link does nothing until the first
        // load has filled it.
        JsonObject data = null!;
        ListPage? p = null;
        p = new ListPage("Admin users & rights", Link("Add user", () => { if (data != null) UserEdit(null, data, p!.Load); }), false);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/users", null, j =>
            {
                data = j;
                p.Box.Children.Clear();
                var all = GetArray(j, "users");
                var roles = GetObject(j, "roles");
                // A max of zero is shown as 50.
                p.Box.Children.Add(UiKit.WithMargin(Theme2.Paragraph("Every user signs in with a username and password. The owner and every Admin can add users and give rights. " + all.Count + " of " + (GetLong(j, "max") == 0 ? 50 : GetLong(j, "max")) + " users. Owner username: " + GetString(j, "ownerUsername"), 14), 0, 0, 0, 10));
                // Only the owner sees the buttons that rename the Admin and change the owner
                // username.
                if (Owner) p.Box.Children.Add(UiKit.WithMargin(Theme2.Ghost("Change Admin name", "i-head", OwnerName), 0, 0, 0, 10));
                if (Owner) p.Box.Children.Add(UiKit.WithMargin(Theme2.Ghost("Change owner username", "i-head", OwnerUsername), 0, 0, 0, 10));
                foreach (var x in Each(all))
                {
                    var uu = x;
                    string rk = GetString(x, "role");
                    // The role label comes from the roles map and falls back to the raw key.
                    // Inactive users show "Switched off" in the faint colour, and active admins
                    // are shown in red.
                    p.Box.Children.Add(Item(GetString(x, "name"), "@" + GetString(x, "username") + (GetLong(x, "lastAt") > 0 ? " · last used " + When(GetLong(x, "lastAt")) : " · not used yet") + (GetBool(x, "custom") ? " · custom rights" : ""),
                        null, GetBool(x, "active") ? GetString(roles, rk, rk) : "Switched off", GetBool(x, "active") ? (rk == "admin" ? UiKit.RED : Theme2.BLUE) : Theme2.FAINT,
                        () => UserEdit(uu, data, p!.Load)));
                }
            });
        };
        p.Load();
    }
}
