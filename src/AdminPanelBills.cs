/*
 * Builds the admin panel's sales-bill screens: a list of bills for a chosen period, a view of one
 * saved bill, a sheet for e-Invoice and e-Way bill numbers, a form that makes a new bill, and the
 * bill's PDF. Each screen fetches from an "admin/..." endpoint through Run and reads the JSON
 * reply with the GetString, GetLong and GetObject helpers. A list row opens BillView, and DrawBill
 * draws the reply into the page. The bill's buttons lead to GovEdit, to cancelling, or to
 * SharePdf. NewBill stores the fetched setup in the shared `setup` field before DrawNewBill reads
 * it, and DrawBill caches the shop settings in `shopSet` for WithShop. Money is held as whole
 * paise in longs, and BillEditor turns typed rupees into paise when it saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace SollaVo;

/// <summary>Bills screen, the new-bill builder and the printable bill.</summary>
internal static partial class AdminPanel
{
    /// <summary>One sales bill in the list.</summary>
    private static System.Windows.Controls.Border BillRow(JsonObject x)
    {
        // The status label is chosen in order: cancelled first, then e-Invoice, then the payment
        // mode. A cancelled bill that also has an einv object shows "Cancelled" in red.
        var t = GetObject(x, "totals")!;
        var paid = GetString(t, "payment", "Cash");
        var cancelled = GetString(x, "status", "") == "cancelled";
        var einv = GetObject(t, "einv") != null;
        var label = cancelled ? "Cancelled" : einv ? "e-Invoice" : paid;
        // Credit and Partial bills are orange because money is still owed on them. Cash, UPI and
        // the other modes use the success colour.
        var col = cancelled ? UiKit.RED :
            einv ? Theme2.BLUE :
            (paid == "Credit" || paid == "Partial") ? ORANGE : UiKit.SuccessColor;
        var party = GetString(GetObject(x, "buyer")!, "name", "");
        var id = GetString(x, "id", "");
        // The row title is "no · party", and an empty buyer name reads "Cash customer". The id is
        // captured so that a click opens that bill through BillView.
        return Item(GetString(x, "no", "") + " · " + (party.Length == 0 ? "Cash customer" : party),
            Nice(GetString(x, "day", "")), Money(GetLong(x, "total")), label, col, () => BillView(id));
    }

    /// <summary>The Bills screen.</summary>
    private static void Bills()
    {
        // The "New bill" link appears only when Can("bills", 'a') allows it; otherwise null is
        // passed and the page has no link.
        var page = new ListPage("Sales bills", Can("bills", 'a') ? Link("New bill", NewBill) : null, true);
        // Load reads page.Days each time it runs, so running it again fetches whatever period is
        // chosen at that moment.
        page.Load = () =>
        {
            Wait(page.Box);
            Run("admin/invoices?days=" + page.Days, null, j =>
            {
                // Clears whatever Wait put into the box before the reply's content is added.
                page.Box.Children.Clear();

                var list = GetArray(j, "invoices");
                // The summary card appears only when the reply carries a totals object. The bill
                // count comes from the list's length, not from the server.
                if (GetObject(j, "totals") is JsonObject t)
                {
                    var k = UiKit.Col();
                    AddKeyValue(k, "Bills", list.Count.ToString());
                    // Uses "total" when it is non-zero and falls back to "sales" otherwise. For
                    // example, totals {total: 0, sales: 125000} shows Money(125000).
                    AddKeyValue(k, "Total", Money(GetLong(t, "total") != 0 ? GetLong(t, "total") : GetLong(t, "sales")));
                    page.Box.Children.Add(Card(k));
                }
                // With no bills, the page holds only the summary card (if any) and a note.
                if (list.Count == 0)
                {
                    Note(page.Box, "No bills in this period.");
                    return;
                }
                foreach (var x in Each(list))
                    page.Box.Children.Add(BillRow(x));
            }, null);
        };
        page.Load();
    }

    /// <summary>One saved bill, with print / send.</summary>
    private static void BillView(string id)
    {
        var b = Body();
        // The page is pushed and set waiting before the fetch, so the reply is drawn into the same
        // panel b that is already on screen.
        Push("Bill", b, null, null, true);
        Wait(b);
        // The id is URL-encoded because it goes into the query string.
        Run("admin/invoice?id=" + UrlEncode(id), null, j => DrawBill(b, j), null);
    }

    /// <summary>Draws a saved bill into the page.</summary>
    private static void DrawBill(StackPanel b, JsonObject j)
    {
        // Clearing first lets DrawBill be called again on the same panel after a cancel or a
        // GovEdit save, so it redraws from the fresh reply instead of adding to the old one.
        b.Children.Clear();
        var inv = GetObject(j, "invoice")!;
        // Settings, totals and buyer fall back to empty objects, so a missing part reads as blank
        // fields and defaults rather than failing. Only "invoice" is expected to be present.
        var set = GetObject(j, "settings") ?? new JsonObject();
        var t = GetObject(inv, "totals") ?? new JsonObject();
        var who = GetObject(inv, "buyer") ?? new JsonObject();
        var cancelled = GetString(inv, "status", "") == "cancelled";

        var head = UiKit.Col();
        head.Children.Add(Theme2.Heading(GetString(inv, "no", ""), 22));
        head.Children.Add(UiKit.CreateText((GetString(inv, "kind", "") == "tax" ? "Tax invoice" : "Bill")
            + " · " + Nice(GetString(inv, "day", "")) + (cancelled ? " · CANCELLED" : ""), 13.5,
            cancelled ? UiKit.RED : Theme2.MUTED, 600, true));
        AddKeyValue(head, "Customer", GetString(who, "name", "").Length == 0 ? "Cash customer" : GetString(who, "name", ""));
        // Phone, email and GSTIN rows appear only when they hold text.
        if (GetString(who, "phone", "").Length > 0) AddKeyValue(head, "Phone", GetString(who, "phone", ""));
        if (GetString(who, "email", "").Length > 0) AddKeyValue(head, "Email", GetString(who, "email", ""));
        if (GetString(who, "gstin", "").Length > 0) AddKeyValue(head, "GSTIN", GetString(who, "gstin", ""));
        b.Children.Add(Card(head));

        var items = UiKit.Col();
        items.Children.Add(UiKit.CreateText("Items", 16, Theme2.INK, 800, true));
        foreach (var r in Each(GetArray(inv, "items")))
            AddKeyValue(items, GetString(r, "title", "") + "  ×" + Qty(GetDouble(r, "qty")), Money(GetLong(r, "amount")));
        b.Children.Add(Card(items));

        var tot = UiKit.Col();
        AddKeyValue(tot, "Taxable value", Money(GetLong(t, "taxable")));
        // CGST and SGST are shown together, gated only on CGST being above zero. IGST has its own
        // check, so a bill normally shows one tax pair or IGST.
        if (GetLong(t, "cgst") > 0) { AddKeyValue(tot, "CGST", Money(GetLong(t, "cgst"))); AddKeyValue(tot, "SGST", Money(GetLong(t, "sgst"))); }
        if (GetLong(t, "igst") > 0) AddKeyValue(tot, "IGST", Money(GetLong(t, "igst")));
        if (GetLong(t, "round") != 0) AddKeyValue(tot, "Round off", Money(GetLong(t, "round")));
        AddKeyValue(tot, "Total", Money(GetLong(inv, "total")));
        AddKeyValue(tot, "Payment", GetString(t, "payment", "Cash"));
        // The received and balance rows appear only when something was received now. The balance
        // is clamped at zero, so total 50000 with recv 60000 shows a balance of 0.
        if (GetLong(t, "recv") > 0)
        {
            AddKeyValue(tot, "Received now (" + GetString(t, "recvMode", "Cash") + ")", Money(GetLong(t, "recv")));
            AddKeyValue(tot, "Balance due", Money(Math.Max(0, GetLong(inv, "total") - GetLong(t, "recv"))));
        }
        b.Children.Add(Card(tot));

        var ein = GetObject(t, "einv");
        var ewb = GetObject(t, "ewb");
        // The government card is drawn only when an e-Invoice or an e-Way bill object exists, and
        // it is tinted blue at 10% alpha.
        if (ein != null || ewb != null)
        {
            var g = UiKit.Col();
            if (ein != null)
            {
                AddKeyValue(g, "IRN", GetString(ein, "irn", ""));
                AddKeyValue(g, "Ack No.", GetString(ein, "ack", ""));
                g.Children.Add(UiKit.CreateText("This bill has an e-Invoice number. Only Admin users can edit it now.",
                    12.5, Theme2.BLUE, 600, true));
            }
            if (ewb != null)
            {
                AddKeyValue(g, "e-Way bill", GetString(ewb, "no", ""));
                AddKeyValue(g, "Vehicle", GetString(ewb, "vehicle", ""));
            }
            var wrap = Card(g);
            wrap.Background = UiKit.ToBrush(UiKit.WithAlpha(Theme2.BLUE, 0.1));
            b.Children.Add(wrap);
        }

        var btns = new List<FrameworkElement>
        {
            Theme2.Primary("View / print bill", "i-file", () => WebDoc("Bill " + GetString(inv, "no", ""), "bill", GetString(inv, "id", ""))),
            UiKit.WaBtn("Send on WhatsApp with PDF", () => SharePdf(inv, set, true)),
            Theme2.Ghost("Send by email / Save PDF", "i-send", () => SharePdf(inv, set, false))
        };
        // Caches this bill's shop settings in the shared field, so a later WithShop call can skip
        // fetching bill-setup.
        shopSet = set;
        // The e-Invoice / e-Way editor is offered only for tax bills that are not cancelled, and
        // only to users with edit rights on bills.
        if (GetString(inv, "kind", "") == "tax" && Can("bills", 'e') && !cancelled)
            btns.Add(Theme2.Ghost("e-Invoice & e-Way bill details", "i-shield", () => GovEdit(inv, b)));
        // Cancelling also needs edit rights and a bill that is not already cancelled. After the
        // server confirms, the bill is fetched again and redrawn into b, so the heading shows
        // CANCELLED and these buttons disappear.
        if (Can("bills", 'e') && !cancelled)
            btns.Add(Theme2.Ghost("Cancel this bill", "i-x", () => Confirm(
                "Cancel " + GetString(inv, "no", "") + "?", "The bill stays in the list as cancelled and stock goes back.",
                "Cancel bill", () => Run("admin/invoice-cancel", BuildObject(new object[] { "id", GetString(inv, "id", "") }), r =>
                {
                    win!.Toast("Bill cancelled");
                    Run("admin/invoice?id=" + UrlEncode(GetString(inv, "id", "")), null, fresh => DrawBill(b, fresh), null);
                }, null))));

        b.Children.Add(UiKit.Grid(btns, 280, 10, 3));
    }

    /// <summary>IRN / e-Way bill numbers on a sent bill.</summary>
    private static void GovEdit(JsonObject inv, StackPanel b)
    {
        // The fields are prefilled from the saved einv and ewb objects. When either is missing,
        // its fields start empty.
        var t = GetObject(inv, "totals") ?? new JsonObject();
        var e = GetObject(t, "einv") ?? new JsonObject();
        var w = GetObject(t, "ewb") ?? new JsonObject();
        var body = UiKit.Col();
        body.Children.Add(Theme2.Paragraph("Copy these from the GST e-invoice and e-way bill portals. After an e-Invoice number is saved, only Admin users can edit the bill.", 14));
        var irn = Text(body, "IRN (64 characters)", GetString(e, "irn", ""), false);
        var ack = Text(body, "Ack No.", GetString(e, "ack", ""), false);
        var ackDate = Text(body, "Ack date (e.g. 2026-11-23 14:30)", GetString(e, "ackDate", ""), false);
        var no = Text(body, "e-Way bill number (12 digits)", GetString(w, "no", ""), false);
        var dt = Text(body, "e-Way bill date", GetString(w, "date", ""), false);
        var valid = Text(body, "Valid till", GetString(w, "valid", ""), false);
        // The transport mode uses the same strings as values and labels, and defaults to Road.
        var mode = Choice(body, "Transport mode", new[] { "Road", "Rail", "Air", "Ship" },
            new[] { "Road", "Rail", "Air", "Ship" }, GetString(w, "mode", "Road"));
        var veh = Text(body, "Vehicle number", GetString(w, "vehicle", ""), false);
        var tr = Text(body, "Transporter name", GetString(w, "transporter", ""), false);
        var tid = Text(body, "Transporter ID (GSTIN / TRANSIN)", GetString(w, "transId", ""), false);
        var dist = Text(body, "Distance (km)", GetString(w, "distance", ""), false);
        // The QR value has no field; it is carried over from the saved e-Invoice.
        var qr = GetString(e, "qr", "");
        var st = Status(body);
        body.Children.Add(UiKit.WithMargin(Theme2.Primary("Save details", null, () =>
        {
            // Both objects are sent on every save, even when blank, and all text is trimmed. The
            // QR is kept only while an IRN is present, so clearing the IRN also clears the QR.
            Run("admin/invoice-gov", BuildObject(new object[]
            {
                "id", GetString(inv, "id", ""),
                "einv", BuildObject(new object[]
                {
                    "irn", irn.Text.Trim(), "ack", ack.Text.Trim(),
                    "ackDate", ackDate.Text.Trim(),
                    "qr", irn.Text.Trim().Length == 0 ? "" : qr
                }),
                "ewb", BuildObject(new object[]
                {
                    "no", no.Text.Trim(), "date", dt.Text.Trim(), "valid", valid.Text.Trim(),
                    "mode", mode.Val, "vehicle", veh.Text.Trim(), "transporter", tr.Text.Trim(),
                    "transId", tid.Text.Trim(), "distance", dist.Text.Trim()
                })
            }), r =>
            {
                // On success the sheet closes and the bill panel is redrawn from a fresh fetch. st
                // is Run's status target, so errors appear inside the sheet.
                win!.CloseOverlay();
                win.Toast("Saved");
                Run("admin/invoice?id=" + UrlEncode(GetString(inv, "id", "")), null, fresh => DrawBill(b, fresh), null);
            }, st);
        }), 0, 12, 0, 0));
        // Shown as an overlay sheet, which CloseOverlay in the save handler closes.
        win!.Sheet("e-Invoice & e-Way bill", body);
    }

    /// <summary>New bill screen.</summary>
    private static void NewBill()
    {
        var b = Body();
        Push("New bill", b, null, null, true);
        Wait(b);
        // The reply is stored in the shared setup field before DrawNewBill runs, because
        // DrawNewBill reads settings, products and parties from that field and not from a
        // parameter.
        Run("admin/bill-setup", null, s =>
        {
            setup = s;
            DrawNewBill(b);
        }, null);
    }

    /// <summary>Builds the bill page.</summary>
    private static void DrawNewBill(StackPanel p)
    {
        // Each draw gets a fresh editor. Its fields are filled here before any handler that reads
        // them is wired up.
        var ed = new BillEditor();
        p.Children.Clear();
        ed.set = GetObject(setup, "settings") ?? new JsonObject();
        ed.prods = GetArray(setup, "products");
        ed.parties = Each(GetArray(setup, "parties")).ToList();

        ed.day = Date(p, "Bill date", Today());
        // A GST bill is the default unless the shop's scheme is "composition".
        ed.GstCheckBox = Check(p, "GST bill (tax invoice)", GetString(ed.set, "scheme", "") != "composition");
        ed.inc = Check(p, "Rates include GST", true);
        // Values and labels line up by index. The empty value at the front stands for a cash or
        // new customer, and a party's city is appended to its label when it has one.
        ed.party = Choice(p, "Party", new[] { "" }.Concat(ed.parties.Select(x => GetString(x, "id", ""))).ToArray(),
            new[] { "Cash customer / new customer" }.Concat(ed.parties.Select(x => GetString(x, "name", "") +
                (GetString(x, "city", "").Length > 0 ? " · " + GetString(x, "city", "") : ""))).ToArray(), "");
        ed.name = Text(p, "Customer name", "", false);
        ed.phone = Text(p, "Mobile (for WhatsApp)", "", false);
        ed.email = Text(p, "Email (for the PDF)", "", false);
        ed.gstin = Text(p, "Customer GSTIN (optional)", "", false);
        // Picking a party only fills the four boxes, which stay editable afterwards.
        ed.party.Changed += ed.FillPartyFields;

        Label(p, "Items");
        ed.rows = UiKit.Col();
        p.Children.Add(ed.rows);
        // lines and total must exist before AddLineRow, because it appends to lines and its
        // handlers call RefreshTotal, which writes total.Text. The GST box must also be set, since
        // AddLineRow reads it.
        ed.lines = new List<Line>();
        ed.total = UiKit.CreateText("", 17, Theme2.INK, 800, true);
        ed.GstCheckBox.Click += ed.OnGstToggled;
        ed.inc.Click += ed.OnInclusiveToggled;
        // The form starts with one empty item line.
        ed.AddLineRow();

        p.Children.Add(UiKit.WithMargin(Theme2.Ghost("Add item", "i-new", ed.AddLine), 0, 4, 0, 0));
        p.Children.Add(UiKit.WithMargin(ed.total, 0, 12, 0, 0));
        // The stored values are the short names (for example "Partial"), which
        // UpdatePaymentVisibility and SaveBill compare against. The labels are longer.
        ed.pay = Choice(p, "Payment", new[] { "Cash", "UPI", "Card", "Bank transfer", "Cheque",
            "Credit", "Partial", "Advance" },
            new[] { "Cash", "UPI", "Card", "Bank transfer", "Cheque", "Credit (pay later)",
                "Partial payment (part now, rest later)", "Advance (paid before)" }, "Cash");
        // The received-now panel stays hidden until Partial or Advance is chosen.
        ed.part = UiKit.Col();
        ed.part.Visibility = Visibility.Collapsed;
        p.Children.Add(ed.part);
        ed.recv = Text(ed.part, "Amount received now (₹)", "", false);
        var modes = new[] { "Cash", "UPI", "Card", "Bank transfer", "Cheque" };
        ed.recvMode = Choice(ed.part, "Received by", modes, modes, "Cash");
        // The advance checkbox sits inside the part panel, so it can show only while that panel is
        // visible.
        ed.booked = Check(ed.part, "Advance already entered as a receipt voucher", false);
        ed.pay.Changed += ed.UpdatePaymentVisibility;
        ed.deduct = Check(p, "Take these items out of stock", true);
        ed.note = Text(p, "Note on the bill (optional)", "", true);
        ed.StatusText = Status(p);
        // Shows the total for the starting line before anything is typed.
        ed.RefreshTotal();
        p.Children.Add(UiKit.WithMargin(Theme2.Primary("Save bill", "i-check", ed.SaveBill), 0, 8, 0, 0));
    }

    /// <summary>The new-bill form: its boxes, its item lines and the running total.</summary>
    sealed class BillEditor
    {
        /// <summary>
        /// These fields are set by DrawNewBill. rows holds one card per entry in lines, in the same
        /// order.
        /// </summary>
        public JsonObject set;
        public JsonArray prods;
        public List<JsonObject> parties;
        public DatePicker day;
        public CheckBox GstCheckBox, inc, booked, deduct;
        public ChoiceSelector party, pay, recvMode;
        public Screens.Field name, phone, email, gstin, recv, note;
        public StackPanel rows, part;
        public List<Line> lines;
        public TextBlock total, StatusText;

        /// <summary>A picked party fills the customer boxes; the cash customer empties them.</summary>
        internal void FillPartyFields(string id)
        {
            // An unknown id, including the empty cash-customer value, matches nothing and yields
            // an empty object, so all four boxes are cleared.
            var x = parties.FirstOrDefault(p => GetString(p, "id", "") == id) ?? new JsonObject();
            name.Text = GetString(x, "name", ""); phone.Text = GetString(x, "phone", "");
            email.Text = GetString(x, "email", ""); gstin.Text = GetString(x, "gstin", "");
        }

        /// <summary>The GST % of each line shows only on a GST bill.</summary>
        internal void OnGstToggled(object sender, RoutedEventArgs e)
        {
            // Hides or shows each line's GST % cell (the parent of its choice box), then
            // recalculates, since rates are ignored while GST is off.
            foreach (var l in lines) ((FrameworkElement)l.TaxRate.Box.Parent).Visibility = IsOn(GstCheckBox) ? Visibility.Visible : Visibility.Collapsed;
            RefreshTotal();
        }

        internal void OnInclusiveToggled(object sender, RoutedEventArgs e) => RefreshTotal();

        /// <summary>One item line; picking a product fills its name, HSN and rate.</summary>
        internal void AddLineRow()
        {
            var l = new Line();
            var box = UiKit.Col();
            // The product picker is shown only when the shop has products; otherwise each line is
            // typed by hand.
            var ps = Each(prods).ToList();
            if (ps.Count > 0)
            {
                var pick = Choice(box, "Product", new[] { "" }.Concat(ps.Select(x => GetString(x, "id", ""))).ToArray(),
                    new[] { "Other item (type it below)" }.Concat(ps.Select(x => GetString(x, "title", ""))).ToArray(), "");
                // Listing is set before the lookup, so picking "Other item" records an empty
                // listing. The handler fills Title, HsnCode and Rate, which are assigned further
                // down; this works because it only runs after the row is built.
                pick.Changed += id =>
                {
                    l.Listing = id;
                    var x = ps.FirstOrDefault(p => GetString(p, "id", "") == id);
                    if (x == null) return;
                    l.Title.Text = GetString(x, "title", ""); l.HsnCode.Text = GetString(x, "hsn", "");
                    // Price is in paise and is shown as rupees with two decimals, so 12550 becomes
                    // "125.50".
                    l.Rate.Text = (GetLong(x, "price") / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
                };
            }
            l.Title = Text(box, "Item", "");
            // Four equal columns: quantity, rate, HSN and GST %.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
            StackPanel Cell() { var c = UiKit.Col(); c.Margin = new Thickness(0, 0, 8, 0); grid.Children.Add(c); return c; }
            l.Qty = Text(Cell(), "Qty", "1");
            l.Rate = Text(Cell(), "Rate (₹)", "");
            l.HsnCode = Text(Cell(), "HSN", "");
            // GST % defaults to 18 and starts hidden when the bill is not a GST bill.
            l.TaxRate = Choice(Cell(), "GST %", GstValues, GstValues, "18");
            ((FrameworkElement)l.TaxRate.Box.Parent).Visibility = IsOn(GstCheckBox) ? Visibility.Visible : Visibility.Collapsed;
            box.Children.Add(grid);
            // Only quantity, rate and GST % feed the total; title and HSN do not.
            l.Qty.Changed += _ => RefreshTotal();
            l.Rate.Changed += _ => RefreshTotal();
            l.TaxRate.Changed += _ => RefreshTotal();
            l.View = Card(box);
            lines.Add(l);
            rows.Children.Add(l.View);
        }

        /// <summary>
        /// lines[^1] is the line just added, so its item box takes the focus.
        /// </summary>
        internal void AddLine() { AddLineRow(); lines[^1].Title.Box.Focus(); }

        /// <summary>The amount received now is asked for part payments and advances.</summary>
        internal void UpdatePaymentVisibility(string v)
        {
            // The part panel shows for Partial or Advance. The "already entered" box inside it
            // shows only for Advance.
            part.Visibility = v == "Partial" || v == "Advance" ? Visibility.Visible : Visibility.Collapsed;
            booked.Visibility = v == "Advance" ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void RefreshTotal()
        {
            double sum = 0, tax = 0;
            foreach (var l in lines)
            {
                // Text that is not a number counts as 0, and the rate counts as 0 while GST is
                // off.
                double a = Num(l.Qty.Text) * Num(l.Rate.Text), r = IsOn(GstCheckBox) ? Num(l.TaxRate.Val) : 0;
                // Rates with GST hold the tax inside them; rates without it get the tax on top.
                double t = IsOn(inc) ? a - a / (1 + r / 100) : a * r / 100;
                // Example: qty 2 at rate 118 with 18%. Inclusive gives a = 236, tax 236 − 236/1.18
                // = 36 and a sum of 236. Exclusive gives tax 42.48 and a sum of 278.48.
                sum += IsOn(inc) ? a : a + t;
                tax += t;
            }
            // Rupee sums are turned into paise and rounded before Money formats them. GST is shown
            // only on a GST bill.
            total.Text = "Total " + Money((long)Math.Round(sum * 100)) + (IsOn(GstCheckBox) ? " · GST " + Money((long)Math.Round(tax * 100)) : "");
        }

        /// <summary>Saves the bill, then shows it as saved.</summary>
        internal void SaveBill()
        {
            // Example: rate 125.5 is sent as 12550 and GST 18 as 1800. A non-GST bill sends gst 0
            // on every line.
            bool gst = IsOn(GstCheckBox);
            var items = new JsonArray();
            // Lines without an item name are left out. Rates go in paise and GST % in hundredths,
            // as a saved bill's items come back.
            foreach (var l in lines.Where(l => l.Title.Text.Trim().Length > 0))
                items.Add(BuildObject("listing", l.Listing ?? "", "title", l.Title.Text.Trim(), "hsn", l.HsnCode.Text.Trim(), "qty", Num(l.Qty.Text),
                    "rate", (long)Math.Round(Num(l.Rate.Text) * 100), "gst", gst ? (long)Math.Round(Num(l.TaxRate.Val) * 100) : 0L));
            // With no named lines, the message is shown and nothing is sent.
            if (items.Count == 0) { StatusText.Text = "Add at least one item."; return; }
            // recv is sent only while the part panel shows, that is for Partial or Advance;
            // otherwise it is 0. recvMode is sent either way.
            bool now = part.Visibility == Visibility.Visible;
            // The GSTIN is uppercased. booked can be true only for Advance, and partyId is empty
            // for a cash customer.
            var o = BuildObject("day", FormatYmd(day), "kind", gst ? "tax" : "plain", "inclusive", IsOn(inc), "partyId", party.Val,
                "buyer", BuildObject("name", name.Text.Trim(), "phone", phone.Text.Trim(), "email", email.Text.Trim(), "gstin", gstin.Text.Trim().ToUpperInvariant()),
                "items", items, "payment", pay.Val, "recv", now ? (long)Math.Round(Num(recv.Text) * 100) : 0L, "recvMode", recvMode.Val,
                "booked", pay.Val == "Advance" && IsOn(booked), "deduct", IsOn(deduct), "note", note.Text.Trim());
            // Busy marks the status line and Run reports errors into it. On success the form is
            // popped with Back, and the saved bill opens by the id in the reply.
            Busy(StatusText);
            Run("admin/invoice", o, r => { win.Toast("Bill saved"); Back(); BillView(GetString(r, "id")); }, StatusText);
        }
    }

    /// <summary>Reads a typed number; 0 when it isn't one.</summary>
    private static double Num(string s)
    {
        // Null becomes empty and a failed parse gives 0. The invariant culture reads "." as the
        // decimal point and "," as a group separator, so "1,250.50" gives 1250.5.
        return double.TryParse((s ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var r) ? r : 0;
    }

    /// <summary>Where a bill's PDF goes, in the documents folder.</summary>
    private static string BillPath(JsonObject inv)
    {
        // The folder is made under Documents when missing; CreateDirectory does nothing if it
        // already exists.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SollaVo Bills");
        Directory.CreateDirectory(dir);
        // Characters other than letters, digits, "_", "." and "-" become "-", so bill no
        // "INV/24/7" gives "INV-24-7.pdf". A bill without a number is saved as "Bill.pdf".
        return Path.Combine(dir, System.Text.RegularExpressions.Regex.Replace(GetString(inv, "no", "Bill"), "[^A-Za-z0-9_.\\-]", "-") + ".pdf");
    }

    private static string MakePdf(JsonObject inv, JsonObject s)
    {
        var d = BillDoc(inv, s);
        var path = BillPath(inv);
        // WriteAllBytes overwrites, so saving the same bill number again replaces its earlier PDF.
        File.WriteAllBytes(path, d.Bytes());
        return path;
    }

    /// <summary>The bill as a printable PDF.</summary>
    private static Pdf BillDoc(JsonObject inv, JsonObject s)
    {
        var t = GetObject(inv, "totals") ?? new JsonObject();
        var c = GetObject(inv, "buyer") ?? new JsonObject();
        // offset is the running vertical position and grows as each block is drawn.
        var d = new PdfCursor { pdf = new Pdf(), offset = 54 };
        d.pdf.Text(36, d.offset, 18, true, GetString(s, "legal", "SAMPLE TRADERS"), .84f, .13f, .16f);
        // Title order: a cancelled bill reads CANCELLED, then TAX INVOICE for tax bills, BILL OF
        // SUPPLY when totals.bos is set, and otherwise the shop's plainTitle or "INVOICE".
        var title = GetString(inv, "status", "") == "cancelled" ? "CANCELLED" :
            GetString(inv, "kind", "") == "tax" ? "TAX INVOICE" : GetBool(t, "bos") ? "BILL OF SUPPLY" : GetString(s, "plainTitle", "INVOICE");
        // The title, number and date are drawn at fixed y values (54, 70, 82), separate from
        // offset.
        d.pdf.TextR(559, 54, 14, true, title);
        d.pdf.TextR(559, 70, 9.5f, true, "No. " + GetString(inv, "no", ""));
        d.pdf.TextR(559, 82, 9.5f, false, "Date: " + Nice(GetString(inv, "day", "")));
        d.offset += 12;
        d.offset = d.pdf.Wrap(36, d.offset, 330, 9, false, GetString(s, "addr", ""));
        d.pdf.Text(36, d.offset, 9, false, "Phone: " + GetString(s, "phone", "") + "   Email: " + GetString(s, "email", ""), .12f, .16f, .22f);
        d.offset += 12;
        if (GetString(s, "gstin", "").Length > 0) { d.pdf.Text(36, d.offset, 9.5f, true, "GSTIN: " + GetString(s, "gstin", ""), .12f, .16f, .22f); d.offset += 12; }
        // Keeps the divider below the number and date block even when the shop address is short.
        // For example, an offset of 80 becomes max(80, 92) + 4 = 96.
        d.offset = Math.Max(d.offset, 92) + 4;
        d.pdf.Line(36, d.offset, 559, d.offset);
        d.offset += 14;
        d.pdf.Text(36, d.offset, 9.5f, true, "Bill to", .12f, .16f, .22f);
        d.offset += 12;
        d.pdf.Text(36, d.offset, 9.5f, true, GetString(c, "name", "").Length == 0 ? "Cash customer" : GetString(c, "name", ""), .12f, .16f, .22f);
        d.offset += 11;
        // Address, city and PIN are joined with spaces and trimmed, so a buyer with only a city
        // gets just the city.
        var addr = (GetString(c, "address", "") + " " + GetString(c, "city", "") + " " + GetString(c, "pin", "")).Trim();
        if (addr.Length > 0) d.offset = d.pdf.Wrap(36, d.offset, 360, 9.5f, false, addr);
        if (GetString(c, "phone", "").Length > 0) { d.pdf.Text(36, d.offset, 9.5f, false, "Phone: " + GetString(c, "phone", ""), .12f, .16f, .22f); d.offset += 11; }
        if (GetString(c, "gstin", "").Length > 0) { d.pdf.Text(36, d.offset, 9.5f, false, "GSTIN: " + GetString(c, "gstin", ""), .12f, .16f, .22f); d.offset += 11; }
        var ein = GetObject(t, "einv");
        var ewb = GetObject(t, "ewb");
        // The IRN and Ack lines appear whenever an einv object exists. The e-Way line also needs a
        // non-empty e-Way number.
        if (ein != null) { d.pdf.Text(36, d.offset, 8.5f, false, "IRN: " + GetString(ein, "irn", ""), .12f, .16f, .22f); d.offset += 11; d.pdf.Text(36, d.offset, 8.5f, false, "Ack No.: " + GetString(ein, "ack", "") + "   Ack date: " + GetString(ein, "ackDate", ""), .12f, .16f, .22f); d.offset += 11; }
        if (ewb != null && GetString(ewb, "no", "").Length > 0) { d.pdf.Text(36, d.offset, 8.5f, false, "e-Way bill: " + GetString(ewb, "no", "") + "   Vehicle: " + GetString(ewb, "vehicle", ""), .12f, .16f, .22f); d.offset += 11; }
        d.offset += 8;

        // These are the x starts of the six header columns. Amount is drawn separately at 555.
        float[] row = { 36, 58, 286, 336, 381, 451 };
        string[] head = { "#", "Item", "HSN", "Qty", "Rate", "GST %" };
        d.pdf.Rect(36, d.offset, 523, 16, .945f, .96f, .976f);
        for (var i = 0; i < head.Length; i++)
            d.pdf.Text(row[i] + 3, d.offset + 11, 9.5f, true, head[i], .12f, .16f, .22f);
        d.pdf.TextR(555, d.offset + 11, 9.5f, true, "Amount");
        d.offset += 20;
        var n = 0;
        foreach (var x in Each(GetArray(inv, "items")))
        {
            // A row starting below y 652 goes on a new page that begins at 46. The column header
            // is drawn only once, on the first page.
            if (d.offset > 652) { d.pdf.NewPage(); d.offset = 46; }
            n++;
            d.pdf.Text(row[0] + 3, d.offset + 8, 9.5f, false, n.ToString(), .12f, .16f, .22f);
            // The title wraps within 220 units. The row then ends at the lower of the wrapped
            // title and offset + 12, plus 4, and the rule is drawn 2 above that.
            var titleBottom = d.pdf.Wrap(row[1] + 3, d.offset + 8, 220, 9.5f, false, GetString(x, "title", ""));
            d.pdf.Text(row[2] + 3, d.offset + 8, 9.5f, false, GetString(x, "hsn", ""), .12f, .16f, .22f);
            d.pdf.Text(row[3] + 3, d.offset + 8, 9.5f, false, Qty(GetDouble(x, "qty")) + " " + GetString(x, "unit", ""), .12f, .16f, .22f);
            d.pdf.Text(row[4] + 3, d.offset + 8, 9.5f, false, FormatRupees(GetLong(x, "rate")), .12f, .16f, .22f);
            // GST % is stored in hundredths, so 1800 prints as 18.
            d.pdf.Text(row[5] + 3, d.offset + 8, 9.5f, false, Qty(GetLong(x, "gst") / 100.0), .12f, .16f, .22f);
            d.pdf.TextR(555, d.offset + 8, 9.5f, false, FormatRupees(GetLong(x, "amount")));
            d.offset = Math.Max(titleBottom, d.offset + 12) + 4;
            d.pdf.Line(36, d.offset - 2, 559, d.offset - 2);
        }
        d.offset += 8;
        // d is passed by ref so AddAmountRow can move the offset for the next row.
        AddAmountRow("Taxable value", GetLong(t, "taxable"), false, 9.5f, ref d);
        if (GetLong(t, "cgst") > 0) { AddAmountRow("CGST", GetLong(t, "cgst"), false, 9.5f, ref d); AddAmountRow("SGST", GetLong(t, "sgst"), false, 9.5f, ref d); }
        if (GetLong(t, "igst") > 0) AddAmountRow("IGST", GetLong(t, "igst"), false, 9.5f, ref d);
        if (GetLong(t, "round") != 0) AddAmountRow("Round off", GetLong(t, "round"), false, 9.5f, ref d);
        d.offset += 3;
        AddAmountRow("Total Rs.", GetLong(inv, "total"), true, 12, ref d);
        d.offset += 3;
        d.pdf.Text(389, d.offset, 9.5f, false, "Payment: " + GetString(t, "payment", "Cash"), .12f, .16f, .22f);
        d.offset += 12;
        if (GetLong(t, "recv") > 0)
        {
            d.pdf.Text(389, d.offset, 9.5f, false, "Received (" + GetString(t, "recvMode", "Cash") + "): " + FormatRupees(GetLong(t, "recv")), .12f, .16f, .22f);
            d.offset += 12;
            // As on screen, the balance never goes below zero.
            d.pdf.Text(389, d.offset, 9.5f, true, "Balance due: " + FormatRupees(Math.Max(0, GetLong(inv, "total") - GetLong(t, "recv"))), .12f, .16f, .22f);
            d.offset += 12;
        }
        // The total in words uses Words, which takes paise.
        d.offset = d.pdf.Wrap(36, d.offset + 6, 523, 9.5f, false, "Amount in words: " + Words(GetLong(inv, "total"))) + 6;
        if (GetString(t, "note", "").Length > 0) d.offset = d.pdf.Wrap(36, d.offset, 523, 9.5f, false, "Note: " + GetString(t, "note", ""));
        if (GetString(s, "bank", "").Length > 0) d.offset = d.pdf.Wrap(36, d.offset + 4, 523, 9.5f, false, "Bank: " + GetString(s, "bank", ""));
        if (GetString(s, "upi", "").Length > 0) { d.pdf.Text(36, d.offset + 4, 9.5f, false, "UPI: " + GetString(s, "upi", ""), .12f, .16f, .22f); d.offset += 14; }
        // Terms are the last wrapped block. The shop name, signature and footer are drawn at fixed
        // y values 766, 802 and 820, independent of offset.
        d.pdf.Wrap(36, d.offset + 6, 353, 9, false, "Terms: " + GetString(s, "terms", ""));
        d.pdf.TextR(555, 766, 9.5f, true, "For " + GetString(s, "legal", "SAMPLE TRADERS"));
        d.pdf.TextR(555, 802, 9.5f, false, GetString(s, "sign", "Authorised Signatory"));
        d.pdf.Text(36, 820, 8, false, "Made with the Sample Traders app · " + GetString(s, "web", "sampletraders.example"), .39f, .45f, .55f);
        d.pdf.Title = "Bill " + GetString(inv, "no", "");
        return d.pdf;
    }

    /// <summary>Numbers into English words (Indian grouping).</summary>
    private static string Two(long n) => n >= 20 ? TENS[n / 10] + (n % 10 > 0 ? " " + ONES[n % 10] : "") : ONES[n];
    /// <summary>
    /// Three puts ONES[hundreds] with " Hundred" in front of Two(last two digits). Two uses ONES
    /// directly below 20, so ONES is indexed up to 19; above that it uses TENS[n / 10] plus any
    /// ones.
    /// </summary>
    private static string Three(long n) => (n >= 100 ? ONES[n / 100] + " Hundred" + (n % 100 > 0 ? " " : "") : "") + (n % 100 > 0 ? Two(n % 100) : "");
    private static string Words(long paise)
    {
        // The rupee part is split Indian style: crore is 10^7, lakh 10^5, then thousand. For
        // example, 123456 rupees gives lakh 1, thousand 23 and 456 left over.
        var r = paise / 100;
        var p = paise % 100;
        // Zero is handled here because the grouping below would otherwise leave just "Rupees ".
        if (r == 0 && p == 0) return "Zero Rupees Only";
        var sb = new StringBuilder();
        long cr = r / 10000000; r %= 10000000;
        long lk = r / 100000; r %= 100000;
        long th = r / 1000; r %= 1000;
        if (cr > 0) sb.Append(Three(cr)).Append(" Crore ");
        if (lk > 0) sb.Append(Two(lk)).Append(" Lakh ");
        if (th > 0) sb.Append(Two(th)).Append(" Thousand ");
        if (r > 0) sb.Append(Three(r));
        var o = "Rupees " + sb.ToString().Trim();
        // Paise are named only when non-zero, for example 50 paise adds " and " + Two(50) + "
        // Paise".
        if (p > 0) o += " and " + Two(p) + " Paise";
        return o + " Only";
    }

    /// <summary>The shop's billing settings, fetched by any of the bill screens.</summary>
    private static void WithShop(Action<JsonObject> go)
    {
        // Uses the settings cached by DrawBill or an earlier fetch. Otherwise it fetches
        // bill-setup, caches the settings (an empty object if missing) and then calls go. go
        // therefore runs either at once or in the reply callback.
        if (shopSet != null) { go(shopSet); return; }
        Run("admin/bill-setup", null, j =>
        {
            shopSet = GetObject(j, "settings") ?? new JsonObject();
            go(shopSet);
        }, null);
    }

    /// <summary>
    /// Uses the same Documents folder and the same filename cleaning as BillPath, but for any given
    /// name.
    /// </summary>
    private static string DocPath(string name)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SollaVo Bills");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir,
            System.Text.RegularExpressions.Regex.Replace(name, "[^A-Za-z0-9_.\\-]", "-") + ".pdf");
    }
}
