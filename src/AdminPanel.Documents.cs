/*
 * Turns shop documents into PDFs and wires them to the screens that use them, and also provides
 * the online-order and party list and detail screens. BuildDocumentPdf lays out a page in points
 * from the shop settings and the document's fields. ViewDoc, PrintDoc and SaveOpen then preview,
 * print or save that same Pdf object. DocSheet and Doc rebuild the PDF through WithShop on each
 * action, so every click uses the current shop settings. Bills take a separate path through
 * MakePdf, which SavePdf opens and SharePdf sends by email or WhatsApp. The list pages keep their
 * filter and reload logic in a Load closure that their detail views call again after a change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SollaVo;

internal static partial class AdminPanel
{
    // ---------------------------------------------------------------- documents as PDF

    static void SaveOpen(Pdf pdf)
    {
        try
        {
            // The file name comes from the PDF title, so saving the same document again targets
            // the same path. Any failure in writing or opening is caught as a whole and reported
            // by one toast.
            string path = DocPath(pdf.Title);
            File.WriteAllBytes(path, pdf.Bytes());
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            win.Toast("PDF saved in Documents › SollaVo Bills");
        }
        catch { win.Toast("Could not save the PDF"); }
    }

    static void PrintDoc(Pdf pdf, bool choose)
    {
        try
        {
            // When choose is false the dialog is never shown, and PrintDocument sends to the
            // dialog's default queue.
            var d = new PrintDialog();
            if (choose)            // pick a printer and number of copies
            {
                d.UserPageRangeEnabled = false;
                // Cancelling the dialog returns before printing, so no toast is shown.
                if (d.ShowDialog() != true) return;
            }
            d.PrintDocument(pdf.Doc().DocumentPaginator, pdf.Title);
            // Only the default-printer message gets the queue name, because the concatenation
            // binds tighter than the ternary.
            win.Toast(choose ? "Sent to the printer" : "Sent to the default printer"
                + (d.PrintQueue != null ? " (" + d.PrintQueue.Name + ")" : ""));
        }
        catch (Exception e) { win.Toast("Could not print: " + e.Message); }
    }

    // A whole A4 page on screen: the same PDF the printer and the saved file use.
    static void ViewDoc(Pdf pdf, System.Action extra = null, string extraLabel = null)
    {
        var sp = Body();
        sp.MaxWidth = 900;

        // One row of actions at the top.
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        // Every action captures the same pdf, so printing and saving use exactly the pages shown
        // below.
        bar.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Primary("Print", "i-file", () => PrintDoc(pdf, false)), r: 10, b: 8));
        bar.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Ghost("Choose printer…", "i-file", () => PrintDoc(pdf, true)), r: 10, b: 8));
        bar.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Ghost("Save PDF", "i-send", () => SaveOpen(pdf)), r: 10, b: 8));
        // The optional fourth button appears only when the caller passes an action, and it uses
        // extraLabel as its text.
        if (extra != null) bar.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Ghost(extraLabel, "i-send", extra), r: 10, b: 8));
        sp.Children.Add(bar);

        // pdf.Count is read after the PDF is fully built, so a table that ran onto NewPage pages
        // shows every page here.
        for (int i = 0; i < pdf.Count; i++)
        {
            // White paper with a soft shadow so the page reads as a page, not a band.
            var page = new Border { Background = Brushes.White,
                                    Child = new Viewbox { Child = pdf.PageVisual(i), Stretch = Stretch.Uniform },
                                    Margin = new Thickness(0, 0, 0, 16),
                                    BorderBrush = UiKit.ToBrush(SollaVo.Theme2.LINE), BorderThickness = new Thickness(1),
                                    Effect = new System.Windows.Media.Effects.DropShadowEffect {
                                        BlurRadius = 18, ShadowDepth = 3, Opacity = 0.22,
                                        Color = Colors.Black, Direction = 270 } };
            // The Viewbox scales the page visual uniformly to the panel width, capped by MaxWidth
            // 900, so the A4 shape is kept.
            sp.Children.Add(page);
            // A page caption appears only for multi-page documents. Its top margin of -8 pulls it
            // up into the 16-point gap below each page.
            if (pdf.Count > 1) sp.Children.Add(UiKit.WithMargin(UiKit.CreateText("Page " + (i + 1) + " of " + pdf.Count, 12.5,
                SollaVo.Theme2.MUTED, 600, true), b: 16, t: -8));
        }
        // The header link prints to the default printer, like the first button in the bar.
        Push(pdf.Title + " · preview", sp, Link("Print", () => PrintDoc(pdf, false)), null, true);
    }

    // The preview of a document made with the shop's bill settings, in place of its sheet.
    static void Doc(Func<JsonObject, Pdf> make) => WithShop(s => { win.CloseOverlay(); ViewDoc(make(s)); });

    // The sheet with view / print / save actions for a document, plus Delete when one is given.
    static void DocSheet(string what, Func<JsonObject, Pdf> make, System.Action del)
    {
        // The PDF is not built when the sheet opens. Each button calls make through WithShop when
        // it is pressed, so every action builds a new PDF.
        var col = UiKit.Col(0);
        col.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Primary("View " + what, "i-file", () => Doc(make)), b: 8));
        col.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Ghost("Print", "i-file", () => WithShop(s => PrintDoc(make(s), false))), b: 8));
        col.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Ghost("Choose printer…", "i-file", () => WithShop(s => PrintDoc(make(s), true))), b: 8));
        col.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Ghost("Save PDF", "i-send", () => WithShop(s => SaveOpen(make(s)))), b: 8));
        // Delete appears only when the caller supplies del, so read-only documents such as the
        // order slip pass null.
        if (del != null)
            col.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Ghost("Delete", "i-trash", del), b: 8));
        // The sheet title upper-cases only the first letter of what. For example, "order A12"
        // becomes "Order A12".
        win.Sheet((char.ToUpper(what[0]) + what[1..]), col);
    }

    // Writes a document as a PDF: the company block, a title, the party, then whatever
    // the document has — an item table when it has items, plain label / value rows when it
    // is only a note — and words lines for the totals.
    // A4 is 595 x 842 points. Everything below is laid out in points from the top-left, so
    // the numbers can be read straight off the page they produce.
    static Pdf BuildDocumentPdf(JsonObject s, string title, string no, string day,
                      string partyHead, string party, string partySub,
                      string[][] kv, string[][] items, long total, string note)
    {
        // y is the running baseline in points from the top. Each block advances it, and later
        // blocks start from wherever the one before ended.
        var p = new Pdf();
        float y = 54;
        // The company block at the top: name and address down the left, title / number / date
        // down the right.
        p.Text(36, y, 18, true, GetString(s, "legal", "SOLLAVO"), 0.84f, 0.13f, 0.16f);
        // The right-hand column uses fixed offsets from the first baseline (0, 16 and 28), so the
        // date sits at 82 whatever the left column does.
        p.TextR(559, y + 0, 14, true, title);
        if (no.Length > 0) p.TextR(559, y + 16, 9.5f, true, "No. " + no);
        p.TextR(559, y + 28, 9.5f, false, "Date: " + Nice(day));
        // The address wraps within 330 points, and Wrap returns the y below its last line. A long
        // address therefore pushes the phone line down.
        y += 12;
        y = p.Wrap(36, y, 330, 9, false, GetString(s, "addr", ""));
        p.Text(36, y, 9, false, "Phone: " + GetString(s, "phone", "") + "   Email: " + GetString(s, "email", ""));
        y += 12;
        // The GSTIN line and its 12 points of space are added only when a GSTIN is set.
        if (GetString(s, "gstin", "").Length > 0) { p.Text(36, y, 9.5f, true, "GSTIN: " + GetString(s, "gstin", "")); y += 12; }
        // The rule is placed at y 96 or lower, so it always sits below the right column's date at
        // 82. For example, a one-line address may leave y near 90, and the rule then goes at 96
        // instead.
        y = Math.Max(y, 92) + 4;
        p.Line(36, y, 559, y);
        y += 14;

        // The party, labelled to fit what the document is. "Received from" for a receipt,
        // "To" for everything that is sent out or billed.
        if (!string.IsNullOrEmpty(party))
        {
            // The party block and its signature line appear only when party is non-empty. A party
            // with no name gets neither a heading nor a sub-line.
            p.Text(36, y, 9.5f, true, partyHead);
            y += 12;
            p.Text(36, y, 9.5f, true, party);
            y += 11;
            if (!string.IsNullOrEmpty(partySub))
                y = p.Wrap(36, y, 360, 9.5f, false, partySub);
            y += 6;
        }
        if (items != null && items.Length > 0)
        {
            // Column x positions are # 39, Item 61, Qty 366, Rate 416, and Amount right-aligned at
            // 555. The name wraps within 290 points, so it ends before Qty.
            float wName = 290;
            p.Rect(36, y, 523, 16, 0.945f, 0.96f, 0.976f);
            p.Text(39, y + 11, 9.5f, true, "#"); p.Text(61, y + 11, 9.5f, true, "Item");
            p.Text(366, y + 11, 9.5f, true, "Qty"); p.Text(416, y + 11, 9.5f, true, "Rate");
            p.TextR(555, y + 11, 9.5f, true, "Amount");
            y += 20;
            for (int i = 0; i < items.Length; i++)
            {
                // Rows start a new page once y passes 682, and the next page continues at 46. The
                // table header is not repeated there.
                if (y > 682)
                {
                    // The document has more items than one page holds; carry the table on.
                    p.NewPage();
                    y = 46;
                }
                p.Text(39, y + 8, 9.5f, false, (i + 1).ToString());
                // items[i] is read as name, quantity, rate and amount in that order, and each row
                // needs all four entries.
                float ny = p.Wrap(61, y + 8, wName, 9.5f, false, items[i][0]);
                p.Text(366, y + 8, 9.5f, false, items[i][1]);
                p.Text(416, y + 8, 9.5f, false, items[i][2]);
                p.TextR(555, y + 8, 9.5f, false, items[i][3]);
                // A row takes at least 12 points plus a 4-point gap. A name that wraps to more
                // lines grows the row to the y returned by Wrap.
                y = Math.Max(ny, y + 12) + 4;
                p.Line(36, y - 2, 559, y - 2);
            }
            y += 8;
        }
        if (kv != null)
            foreach (var r in kv)
            {
                // Rows whose value is empty are skipped. An order slip for an order without a bill
                // number, for example, has no Bill line.
                if (string.IsNullOrEmpty(r[1])) continue;
                if (y > 682)
                {
                    p.NewPage();
                    y = 46;
                }
                p.Text(36, y + 8, 9.5f, false, r[0]);
                // Labels sit at x 36 and values wrap in bold from x 186 over 373 points, reaching
                // the right margin at 559. Row height follows the same rule as the item rows.
                y = Math.Max(p.Wrap(186, y + 8, 373, 9.5f, true, r[1]), y + 12) + 4;
                p.Line(36, y - 2, 559, y - 2);
            }
        y += 14;
        // The total is printed wherever the content ended. On a page that was carried over, it
        // follows the last row on that page.
        p.Text(389, y, 12, true, "Total Rs.");
        p.TextR(555, y, 12, true, FormatRupees(total));
        y += 18;
        // The amount-in-words line wraps across the full 523-point width, and the note, when
        // given, starts 6 points below it.
        y = p.Wrap(36, y + 6, 523, 9.5f, false, "Amount in words: " + Words(total)) + 6;
        if (!string.IsNullOrEmpty(note)) p.Wrap(36, y, 523, 9.5f, false, "Note: " + note);

        // Signature lines.
        p.TextR(555, 766, 9.5f, true, "For " + GetString(s, "legal", "SOLLAVO"));
        // The signature block sits at fixed positions near the page bottom, on the last page,
        // whatever the content above reached.
        p.TextR(555, 802, 9.5f, false, GetString(s, "sign", "Authorised Signatory"));
        if (!string.IsNullOrEmpty(party))
            p.Text(36, 802, 9.5f, false, partyHead.StartsWith("Received") ? "Receiver's signature" : "Party's signature");
        p.Text(36, 820, 8, false, "Made with the SollaVo app · " + GetString(s, "web", "shop.example"), 0.39f, 0.45f, 0.55f);
        // The title keeps its first letter and lower-cases the rest, then adds the number or the
        // date when there is no number. For example, "ORDER SLIP" with number 17 becomes "Order
        // slip 17".
        p.Title = title[..1] + title[1..].ToLowerInvariant() + " " + (no.Length > 0 ? no : day);
        return p;
    }

    // The ready-to-print PDF kept in Documents (SollaVo Bills).
    static void SavePdf(JsonObject inv, JsonObject set)
    {
        try
        {
            // The value MakePdf returns is opened as a file through the shell, which hands it to
            // the system's PDF viewer.
            Process.Start(new ProcessStartInfo(MakePdf(inv, set)) { UseShellExecute = true });
            win.Toast("PDF saved in Documents › SollaVo Bills. Print it from the PDF viewer.");
        }
        catch { win.Toast("Could not make the PDF"); }
    }

    /// <summary>
    /// The method is async void, so the caller continues before the link upload finishes. Every
    /// failure is handled inside the method and shown only as a toast.
    /// </summary>
    static async void SharePdf(JsonObject inv, JsonObject set, bool wa)
    {
        string path;
        // If the PDF cannot be made, sharing stops here and nothing is opened.
        try { path = MakePdf(inv, set); } catch { win.Toast("Could not make the PDF"); return; }
        var b = GetObject(inv, "buyer") ?? new JsonObject();
        // When the buyer has no name, the greeting falls back to "Dear customer".
        string text = "Dear " + (GetString(b, "name").Length == 0 ? "customer" : GetString(b, "name"))
            + ",\nYour bill " + GetString(inv, "no") + " from SollaVo for " + Money(GetLong(inv, "total")) + " is attached.";

        // Put the PDF itself on the clipboard so the message carries the actual file.
        try { Clipboard.SetFileDropList(new System.Collections.Specialized.StringCollection { path }); } catch { }

        if (!wa)
        {
            // Email through the default mail app; when none opens, Gmail's compose page
            // takes over.
            string emailTo = Regex.Replace(GetString(b, "email"), @"[^A-Za-z0-9@._+\-,]", "");
            string sub = "Bill " + GetString(inv, "no") + " from SollaVo";
            string body = text + "\r\n\r\nThank you,\r\nSollaVo\r\n" + GetString(set, "phone");
            bool opened = false;
            try
            {
                // The mailto form adds "(PDF attached)" to the body, and the Gmail fallback below
                // does not.
                Process.Start(new ProcessStartInfo("mailto:" + emailTo
                    + "?subject=" + Uri.EscapeDataString(sub)
                    + "&body=" + Uri.EscapeDataString(body + "\r\n\r\n(PDF attached)"))
                    { UseShellExecute = true });
                opened = true;
            }
            catch { }
            // The browser fallback runs only when starting the mailto link throws. A mail app that
            // opens but is then closed does not trigger it.
            if (!opened) win.Open("https://mail.google.com/mail/?view=cm&fs=1&to=" + Uri.EscapeDataString(emailTo)
                + "&su=" + Uri.EscapeDataString(sub) + "&body=" + Uri.EscapeDataString(body));
            win.Toast("PDF copied. In the email press Ctrl+V to attach it, then Send.");
        }
        else
        {
            try
            {
                // The PDF is uploaded as base64 under the bill's id so the message can carry a
                // download link. If the call fails, the message is sent without the link.
                var link = await Call("admin/bill-link", BuildObject("kind", "bill", "id", GetString(inv, "id"),
                    "b64", Convert.ToBase64String(File.ReadAllBytes(path)), "name", Path.GetFileName(path)));
                text += "\nOpen or download the PDF: " + GetString(link, "url");
            }
            catch { }
            text += "\nThank you, SollaVo";

            // Only digits are kept, and a 10-digit number gets 91 in front. For example, "98765
            // 43210" becomes 919876543210, which is 12 digits.
            string ph = Regex.Replace(GetString(b, "phone"), @"\D", ""); if (ph.Length == 10) ph = "91" + ph;
            // The phone parameter is included only when at least 12 digits remain. Shorter numbers
            // send just the text and leave the choice of chat to the user.
            string q = (ph.Length >= 12 ? "phone=" + ph + "&" : "") + "text=" + Uri.EscapeDataString(text);
            bool done = false;
            bool whatsappApp = false;
            // The desktop app is tried only when a "whatsapp" protocol key exists under
            // HKEY_CLASSES_ROOT. A failed registry read counts as no app.
            try { using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("whatsapp"); whatsappApp = key != null; } catch { }
            if (whatsappApp)
            {
                try
                {
                    Process.Start(new ProcessStartInfo("whatsapp://send?" + q) { UseShellExecute = true });
                    done = true;
                }
                catch { }
            }
            // The web version opens when the app is not registered or when launching it throws.
            if (!done)
                win.Open("https://web.whatsapp.com/send?" + q);
            win.Toast("PDF copied. In the WhatsApp chat press Ctrl+V to attach it, then Send.");
        }
    }

    // ---------------------------------------------------------------- orders

    static string StatusLabel(string s)
    {
        // Unknown statuses are shown as their raw code. OrderStatusLabels holds the labels in the same order as
        // OrderStatuses.
        int i = Array.IndexOf(OrderStatuses, s);
        // For example, a status missing from OrderStatuses returns the text it was given
        // unchanged.
        return i < 0 ? s : OrderStatusLabels[i];
    }

    static void Orders()
    {
        var p = new ListPage("Online orders");
        // st is the current status filter. An empty value asks the server for all orders, and the
        // chips' callback changes it and reloads.
        string st = "";
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/orders?status=" + st, null, j =>
            {
                p.Box.Children.Clear();
                var cn = GetObject(j, "counts");
                // Chip values are "" plus OrderStatuses, and the labels are "All" plus each label
                // with its count when above zero. For example, three orders with the first status
                // show as that label with " (3)".
                p.Box.Children.Add(Chips(new[] { "" }.Concat(OrderStatuses).ToArray(),
                    new[] { "All" }.Concat(OrderStatuses.Select((x, i) => OrderStatusLabels[i] + (GetLong(cn, x) > 0 ? " (" + GetLong(cn, x) + ")" : ""))).ToArray(),
                    st, v => { st = v; p.Load(); }));
                var ord = GetArray(j, "orders");
                if (ord.Count == 0) { Note(p.Box, "No orders here."); return; }
                foreach (var x in Each(ord))
                {
                    var xx = x;
                    string s = GetString(x, "status");
                    // Cancelled orders get red, completed ones the success colour, and every other
                    // status blue. Tapping an order opens its view, passing Load so that view can
                    // refresh this list.
                    p.Box.Children.Add(Item(GetString(x, "code") + " · " + GetString(x, "name"), When(GetLong(x, "created")) + " · " + GetString(x, "label"),
                        Money(GetLong(x, "total")), StatusLabel(s), s == "cancelled" ? UiKit.RED : s == "completed" ? UiKit.SuccessColor : SollaVo.Theme2.BLUE,
                        () => OrderView(xx, p.Load)));
                }
            });
        };
        p.Load();
    }

    static void OrderView(JsonObject x, System.Action back)
    {
        var sp = Body();
        // The page is pushed before its contents are added, and the children below fill it in
        // place.
        Push("Order " + GetString(x, "code"), sp);

        var kv = UiKit.Col(0);
        AddKeyValue(kv, "Customer", GetString(x, "name"));
        AddKeyValue(kv, "Phone", GetString(x, "phone"));
        AddKeyValue(kv, "Delivery", GetString(x, "label"));
        // The parts are joined with spaces and trimmed, so an order with none of them set shows no
        // Address row.
        string addr = (GetString(x, "address") + " " + GetString(x, "landmark") + " " + GetString(x, "city") + " " + GetString(x, "pincode")).Trim();
        if (addr.Length > 0) AddKeyValue(kv, "Address", addr);
        if (GetString(x, "note").Length > 0) AddKeyValue(kv, "Note", GetString(x, "note"));
        AddKeyValue(kv, "Status", StatusLabel(GetString(x, "status")));
        AddKeyValue(kv, "Total", Money(GetLong(x, "total")));
        if (GetString(x, "invoice").Length > 0) AddKeyValue(kv, "Bill", GetString(x, "invoice"));
        sp.Children.Add(Card(kv));

        var items = UiKit.Col(0);
        items.Children.Add(UiKit.CreateText("Items", 16, SollaVo.Theme2.INK, 800, true));
        foreach (var i in Each(GetArray(x, "items")))
            AddKeyValue(items, GetString(i, "title") + " ×" + GetLong(i, "qty"), Money(GetLong(i, "price") * GetLong(i, "qty")));
        sp.Children.Add(Card(items));

        sp.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Ghost("View / print order slip", "i-file",
            () => DocSheet("order " + GetString(x, "code"), shop =>
            {
                var rows = GetArray(x, "items");
                var itemRows = Each(rows).Select(t => new[] { GetString(t, "title"), GetLong(t, "qty").ToString(), FormatRupees(GetLong(t, "price")), FormatRupees(GetLong(t, "price") * GetLong(t, "qty")) }).ToArray();
                // A positive value below 100,000,000,000 is read as seconds and scaled to
                // milliseconds. A value of 0 or less uses today's date instead.
                long createdMs = GetLong(x, "created"); if (createdMs > 0 && createdMs < 100000000000L) createdMs *= 1000;
                string orderDay = createdMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(createdMs).LocalDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : Today();
                string slipAddress = (GetString(x, "address") + " " + GetString(x, "landmark") + " " + GetString(x, "city") + " " + GetString(x, "pincode")).Trim();
                // The phone and address become the party sub-line. The Bill row may be empty and
                // is then dropped by BuildDocumentPdf.
                return BuildDocumentPdf(shop, "ORDER SLIP", GetString(x, "code"), orderDay,
                    "Customer", GetString(x, "name"), (GetString(x, "phone") + "  " + slipAddress).Trim(),
                    new[] { new[] { "Delivery", GetString(x, "label") }, new[] { "Status", StatusLabel(GetString(x, "status")) }, new[] { "Bill", GetString(x, "invoice") } },
                    itemRows, GetLong(x, "total"), GetString(x, "note"));
            }, null)), b: 8));

        // Only users with the 'e' right on orders get the status picker and its button.
        if (Can("orders", 'e'))
        {
            var sel = Choice(sp, "Order status", OrderStatuses, OrderStatusLabels, GetString(x, "status"));
            sp.Children.Add(UiKit.WithMargin(SollaVo.Theme2.Primary("Change status", "i-check", () =>
                Run("admin/order", BuildObject("id", GetString(x, "id"), "status", sel.Val), r =>
                {
                    win.Toast("Status changed to " + StatusLabel(sel.Val));
                    // After the server confirms, this page is popped and back reloads the order
                    // list so it shows the new status and counts.
                    Back();
                    back?.Invoke();
                })), t: 10, b: 8));
        }
        string ph = Regex.Replace(GetString(x, "phone"), @"\D", "");
        // The WhatsApp button needs at least 10 digits. Exactly 10 digits get 91 in front, and
        // longer numbers are used as they are.
        if (ph.Length >= 10)
        {
            sp.Children.Add(UiKit.WaBtn("WhatsApp the customer", () =>
                win.Open("https://wa.me/" + (ph.Length == 10 ? "91" + ph : ph)
                    + "?text=" + UrlEncode("Hello " + GetString(x, "name") + ", about your SollaVo order " + GetString(x, "code") + ": "))));
        }
    }

    // ---------------------------------------------------------------- parties

    static void Parties()
    {
        // p is declared before it is assigned so that the Add party link's lambda can reach p.Load
        // after construction.
        ListPage p = null;
        p = new ListPage("Parties", Can("parties", 'a') ? Link("Add party", () => PartyEdit(null, p.Load)) : null);
        p.Load = () =>
        {
            Wait(p.Box);
            Run("admin/parties", null, j =>
            {
                p.Box.Children.Clear();
                var pr = GetArray(j, "parties");
                if (pr.Count == 0) { Note(p.Box, "No parties yet. Add a customer, a supplier or an expense head."); return; }
                foreach (var x in Each(pr))
                {
                    var xx = x; long b = GetLong(x, "balance");
                    // A positive balance shows as "to receive" in blue and a negative one as "to
                    // pay" in red, with the amount always shown without a sign. Zero shows " 0" in
                    // the muted colour.
                    p.Box.Children.Add(Item(GetString(x, "name"), GetString(x, "phone"), Money(Math.Abs(b)),
                        b > 0 ? "to receive" : b < 0 ? "to pay" : " 0", b > 0 ? SollaVo.Theme2.BLUE : b < 0 ? UiKit.RED : UiKit.MUTED, () => PartyView(xx, p.Load)));
                }
            });
        };
        p.Load();
    }

    static void PartyView(JsonObject x, System.Action back)
    {
        var sp = Body();
        Push(GetString(x, "name"), sp, Can("parties", 'e') ? Link("Edit", () => PartyEdit(x, back)) : null);

        var kv = UiKit.Col(0);
        // Each pair is a JSON key and its display label, and only fields with a non-empty value
        // get a row.
        foreach (var f in new[] { new[] { "phone", "Phone" }, new[] { "email", "Email" }, new[] { "gstin", "GSTIN" },
                                   new[] { "pan", "PAN" }, new[] { "city", "City" }, new[] { "address", "Address" } })
            if (GetString(x, f[0]).Length > 0) AddKeyValue(kv, f[1], GetString(x, f[0]));
        long b = GetLong(x, "balance");
        AddKeyValue(kv, "Balance", Money(Math.Abs(b)) + (b > 0 ? " to receive" : b < 0 ? " to pay" : ""));
        sp.Children.Add(Card(kv));

        if (Can("vouchers", 'a'))
            sp.Children.Add(SollaVo.Theme2.Ghost("Add receipt / payment", "i-send", () => VoucherEdit("receipt", GetString(x, "id"))));

        sp.Children.Add(SollaVo.Theme2.Section("Ledger"));
        var box = UiKit.Col(0);
        sp.Children.Add(box);
        Wait(box);
        Run("admin/party-ledger?id=" + UrlEncode(GetString(x, "id")), null, j =>
        {
            box.Children.Clear();
            // The ledger is read from "rows" when that is an array, otherwise from "entries".
            var ar = (j["rows"] as JsonArray) ?? GetArray(j, "entries");
            if (ar.Count == 0) { Note(box, "No entries yet."); return; }
            foreach (var e in Each(ar))
            {
                // An entry shows its debit when it is above zero and otherwise its credit. The
                // running balance is shown without its sign.
                long dr = GetLong(e, "dr"), cr = GetLong(e, "cr");
                box.Children.Add(Item((GetString(e, "type") + " " + GetString(e, "no")).Trim(), Nice(GetString(e, "day")) + " · " + GetString(e, "text"),
                    dr > 0 ? Money(dr) + " Dr" : Money(cr) + " Cr", "Bal " + Money(Math.Abs(GetLong(e, "balance"))), SollaVo.Theme2.MUTED));
            }
        });
    }
}
