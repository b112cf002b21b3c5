/*
 * Builds the contact screen into a caller-supplied panel, plus a share card and a list-row helper
 * that the screen also uses. ContactParts appends four blocks in order: a map and details split,
 * an hours and service-area split, the share card, and a feedback and links split. Shop text comes
 * from AppStore lookups made while the screen is built. The feedback form is the exception: it
 * reads its fields only when its button is clicked. Every action is handed to MainWindow methods
 * such as Maps, Copy, Call, Wa, Open, Toast and Share. ShareAppCard's save button calls
 * SaveQrPoster, which copies a bundled JPG to a file the user picks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SollaVo;

internal static partial class Screens
{
    // ─── Contact — the map, a details card and a feedback form ───
    private static void ContactParts(MainWindow a, StackPanel p)
    {
        var split = new Grid();
        // The 18-px middle column is a gap; the rest is split 1.3 to 1.0, so with 478 px left the
        // map gets about 270 px and the details about 208 px.
        split.ColumnDefinitions.Add(new() { Width = new(1.3, GridUnitType.Star) });
        split.ColumnDefinitions.Add(new() { Width = new(18) });
        split.ColumnDefinitions.Add(new() { Width = new(1.0, GridUnitType.Star) });
        UiKit.Stack(split, 760);

        // The map panel.
        var mapCard = new Grid { Height = 330 };
        mapCard.Children.Add(UiKit.Image("map", 22, 330));
        var pulse = EffectFactory.Pulse(UiKit.BRAND, 10); pulse.HorizontalAlignment = HorizontalAlignment.Center; pulse.VerticalAlignment = VerticalAlignment.Center;
        mapCard.Children.Add(pulse);
        // This pill has no handler of its own; the tap on it reaches the handler attached to the
        // whole map card below.
        var open = new Border
        {
            Background = UiKit.ToBrush(UiKit.BLUE), CornerRadius = new CornerRadius(99), Padding = new Thickness(16, 9, 16, 9),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(14),
            Child = UiKit.CreateText(AppStore.Translate("openMaps"), 13.5, Colors.White, 800)
        };
        mapCard.Children.Add(open);
        // The whole card, image and pulse included, runs a.Maps when tapped.
        UiKit.MakeTappable(mapCard, a.Maps, true);
        split.Children.Add(mapCard);

        // The details panel — address, phones, email.
        var detail = UiKit.Col();
        Grid.SetColumn(detail, 2);
        var infoCard = UiKit.Col();
        infoCard.Children.Add(IconRow("i-pin", AppStore.Translate("address"), AppStore.GetShopString("addr"), UiKit.BRAND));
        var locButtons = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        locButtons.ColumnDefinitions.Add(new());
        locButtons.ColumnDefinitions.Add(new() { Width = new(10) });
        locButtons.ColumnDefinitions.Add(new());
        locButtons.Children.Add(UiKit.Primary(AppStore.Translate("directions"), "i-nav", a.Maps));
        // Copies the shop name and address joined by a comma, read when the screen is built rather
        // than at click time.
        var cp = UiKit.Ghost("Copy", "i-copy", () => a.Copy(AppStore.GetShopString("name") + ", " + AppStore.GetShopString("addr")));
        Grid.SetColumn(cp, 2);
        locButtons.Children.Add(cp);
        infoCard.Children.Add(locButtons);
        detail.Children.Add(UiKit.Card(infoCard));

        var callCard = UiKit.Col();
        // Passing null leaves out the subtitle, because the numbers are listed in their own rows
        // below.
        callCard.Children.Add(IconRow("i-phone", AppStore.Translate("phones"), null, UiKit.SuccessColor));
        // Each key k reads its number from the shop string k + "t", so "p1" reads "p1t". Because
        // foreach gives every pass its own key, each call button dials its own number.
        foreach (var key in new[] { "p1", "p2" })
        {
            var dp = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            var call = new Border { Background = UiKit.ToBrush(UiKit.SuccessColor), CornerRadius = new CornerRadius(99), Padding = new Thickness(16, 8, 16, 8), Child = UiKit.CreateText(AppStore.Translate("call"), 13, Colors.White, 800) };
            UiKit.MakeTappable(call, () => a.Call(AppStore.GetShopString(key + "t")), false);
            // The docked button has to be added before the text, so that the last child, the
            // number, fills the space left of the button.
            DockPanel.SetDock(call, Dock.Right);
            dp.Children.Add(call);
            dp.Children.Add(UiKit.CreateText(AppStore.GetShopString(key + "t"), 17, UiKit.TEXT, 800));
            callCard.Children.Add(dp);
        }
        // The button label shows the first number, "p1t"; the message itself goes through a.Wa.
        callCard.Children.Add(UiKit.WithMargin(UiKit.WaBtn(AppStore.Translate("whatsapp") + "  " + AppStore.GetShopString("p1t"), () => a.Wa("Hi SollaVo")), 0, 14, 0, 0));
        callCard.Children.Add(UiKit.WithMargin(UiKit.Btn("Instagram  " + AppStore.GetShopString("instaT"), "i-img", UiKit.ParseColor("#d62976"), Colors.White, () => a.Open(AppStore.GetShopString("insta")), false), 0, 10, 0, 0));
        // When the shop email string is empty, a fixed fallback address is used both in the label
        // and in the mailto link, which also carries a preset subject.
        callCard.Children.Add(UiKit.WithMargin(UiKit.Ghost("Email  " + (AppStore.GetShopString("email").Length > 0 ? AppStore.GetShopString("email") : "hello@shop.example"), "i-send", () => a.Open("mailto:" + (AppStore.GetShopString("email").Length > 0 ? AppStore.GetShopString("email") : "hello@shop.example") + "?subject=Enquiry%20-%20Ixreto%20Infotech")), 0, 10, 0, 0));
        detail.Children.Add(UiKit.WithMargin(UiKit.Card(callCard), 0, 14, 0, 0));
        split.Children.Add(detail);
        p.Children.Add(split);

        // Hours + service area side by side.
        var grid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = new(18) });
        grid.ColumnDefinitions.Add(new());
        UiKit.Stack(grid, 640);
        var hours = UiKit.Col();
        // A non-null result from Hours.Now marks the shop as closed. Its Hours.Line text is then
        // shown in red; otherwise the "hoursV" text is shown in the success colour.
        var closed = Hours.Now();
        hours.Children.Add(IconRow("i-clock", AppStore.Translate("hours"), closed != null ? Hours.Line(closed) : AppStore.Translate("hoursV"), closed != null ? UiKit.RED : UiKit.SuccessColor));
        var names = new[] { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
        // The cast gives 0 for Sunday through 6 for Saturday, matching the order of the names
        // array.
        var today = (int)NowIST().DayOfWeek;
        // Starting at 1 and taking i % 7 lists Monday (1) through Saturday (6) first and Sunday
        // last: i = 7 gives d = 0.
        for (int i = 1; i <= 7; i++)
        {
            var d = i % 7;
            bool isToday = d == today;
            var dp = new DockPanel { Margin = new Thickness(0, i == 1 ? 12 : 2, 0, 0) };
            // Every day shows the same fixed time range; only the colour changes for today.
            var time = UiKit.CreateText("8:00 AM – 10:00 PM", 14, isToday ? UiKit.SuccessColor : UiKit.MUTED, 600);
            DockPanel.SetDock(time, Dock.Right);
            dp.Children.Add(time);
            dp.Children.Add(UiKit.CreateText(names[d] + (isToday ? "  (today)" : ""), 14, isToday ? UiKit.SuccessColor : UiKit.TEXT, isToday ? 800 : 500));
            // The row's spacing is moved from the inner panel to the Border, so the 12-px gap
            // above the first row and the 2-px gaps after it stay outside the tinted highlight.
            hours.Children.Add(new Border
            {
                Padding = new Thickness(12, 7, 12, 7), CornerRadius = new CornerRadius(10),
                Background = isToday ? UiKit.ToBrush(UiKit.WithAlpha(UiKit.SuccessColor, 0.12)) : Brushes.Transparent,
                Child = dp, Margin = dp.Margin
            });
            // Zeroed after the copy, so the spacing is not applied twice.
            dp.Margin = new Thickness(0);
        }
        grid.Children.Add(UiKit.Card(hours));

        var area = UiKit.Col();
        Grid.SetColumn(area, 2);
        area.Children.Add(UiKit.Card(Stack(
            IconRow("i-bag", AppStore.Translate("pay"), AppStore.Translate("payV"), UiKit.BLUE),
            UiKit.WithMargin(IconRow("i-nav", AppStore.Translate("area"), AppStore.Translate("areaV"), UiKit.BRAND), 0, 14, 0, 0))));
        var who = AppStore.GetArray("who");
        var whoPanel = UiKit.Col();
        // Each "who" entry is read as a pair: index 0 is the title and index 1 is the body. An
        // empty array still adds the section heading and an empty card.
        for (int i = 0; i < who.Count; i++)
        {
            // Icons follow position: the first three entries get their own icon, and the fourth
            // and later all share the shield. Colours alternate, with even rows brand and odd rows
            // blue.
            string icon = i switch { 0 => "i-bag", 1 => "i-cam", 2 => "i-tool", _ => "i-shield" };
            whoPanel.Children.Add(UiKit.WithMargin(IconRow(icon, AppStore.ToDisplayString(who[i][0]), AppStore.ToDisplayString(who[i][1]), i % 2 == 0 ? UiKit.BRAND : UiKit.BLUE), 0, i == 0 ? 0 : 14, 0, 0));
        }
        area.Children.Add(UiKit.WithMargin(UiKit.Section("What to send us"), 2, 18, 2, 12));
        area.Children.Add(UiKit.Card(whoPanel));
        grid.Children.Add(area);
        p.Children.Add(grid);

        // Share the app — QR card, scan to download.
        p.Children.Add(UiKit.WithMargin(UiKit.Section("Share the app"), 2, 18, 2, 12));
        p.Children.Add(ShareAppCard(a));

        // Feedback on the left · office & tools on the right.
        var feedbackSplit = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        feedbackSplit.ColumnDefinitions.Add(new());
        feedbackSplit.ColumnDefinitions.Add(new() { Width = new(18) });
        feedbackSplit.ColumnDefinitions.Add(new());
        UiKit.Stack(feedbackSplit, 640);
        var fb = UiKit.Col();
        // The third Field gets true, unlike name and phone.
        var nmF = new Field(AppStore.Translate("name")); var phF = new Field(AppStore.Translate("phone")); var msF = new Field(AppStore.Translate("message"), true);
        fb.Children.Add(nmF); fb.Children.Add(UiKit.WithMargin(phF, 0, 10, 0, 0)); fb.Children.Add(UiKit.WithMargin(msF, 0, 10, 0, 0));
        fb.Children.Add(UiKit.WithMargin(UiKit.WaBtn(AppStore.Translate("send"), () =>
        {
            // Only the trimmed message is required; name and phone may be empty and are sent as
            // blank lines.
            var msg = msF.Text.Trim();
            if (msg.Length == 0) { a.Toast("Please write a message"); return; }
            a.Wa("Feedback for SollaVo\nName: " + nmF.Text.Trim() + "\nPhone: " + phF.Text.Trim() + "\n\n" + msg);
        }), 0, 12, 0, 0));
        feedbackSplit.Children.Add(Stack(UiKit.Section(AppStore.Translate("feedback")), UiKit.Card(fb)));

        var office = UiKit.Col();
        office.Children.Add(ListItem("i-send", "Copy shop details to share", () => a.Share("SollaVo — mobile accessories, IT hardware, repairs and CCTV in Lakeside, Rivertown. " + AppStore.GetShopString("addr") + " · " + AppStore.GetShopString("p1t"))));
        office.Children.Add(ListItem("i-shield", AppStore.ToDisplayString(AppStore.Content["legal"]["privacy"]["t"]), () => Legal(a, "privacy")));
        office.Children.Add(ListItem("i-list", AppStore.ToDisplayString(AppStore.Content["legal"]["terms"]["t"]), () => Legal(a, "terms")));
        office.Children.Add(ListItem("i-redo", "Update & settings", () => a.ShowTab(6)));
        // The smaller pad argument sets the padding for the links card.
        var tools = Stack(UiKit.Section("More"), UiKit.Card(office, pad: 6));
        Grid.SetColumn(tools, 2);
        feedbackSplit.Children.Add(tools);
        p.Children.Add(feedbackSplit);
    }

    // ─── Share the app — QR card (scan to download) ──────────────────
    public static FrameworkElement ShareAppCard(MainWindow a)
    {
        var grid = new Grid();
        // The Auto column fits the fixed 176-px QR ring, the 20-px column is a gap, and the text
        // takes the remaining width.
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(20) });
        grid.ColumnDefinitions.Add(new());
        UiKit.Stack(grid, 520);

        // QR in a gradient ring.
        var ring = new Border
        {
            Width = 176, Height = 176, CornerRadius = new CornerRadius(22), Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = new LinearGradientBrush(Color.FromRgb(242, 107, 29), Color.FromRgb(168, 85, 247), 45)
        };
        // The bundled QR sharpened with nearest-neighbour so the black modules stay crisp.
        var qrSrc = UiKit.LoadBitmap("app-qr");
        var inner = new Border { CornerRadius = new CornerRadius(18), Background = Brushes.White, Padding = new Thickness(6) };
        // If the bitmap fails to load, the white inner box is left empty and the rest of the card
        // is still built.
        if (qrSrc != null)
        {
            var qr = new Image { Source = qrSrc, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(qr, BitmapScalingMode.NearestNeighbor);
            inner.Child = qr;
        }
        ring.Child = inner;
        grid.Children.Add(ring);

        var copy = UiKit.Col();
        Grid.SetColumn(copy, 2);
        copy.VerticalAlignment = VerticalAlignment.Center;
        copy.Children.Add(UiKit.CreateText("Scan to get the SollaVo app", 18, UiKit.TEXT, 800, true));
        copy.Children.Add(UiKit.WithMargin(UiKit.CreateText("Point any phone camera at the code. Android downloads the APK, iPhone opens the app page and a Windows PC gets the installer — automatically. Free, no ads, no login.", 14, UiKit.MUTED, 500, true), 0, 6, 0, 0));
        var badges = UiKit.Wrap();
        badges.Margin = new Thickness(0, 10, 0, 0);
        // Each badge uses its colour twice: at 14 % alpha for the pill background and at full
        // strength for the label.
        foreach (var (label, color) in new[] { ("Android", Color.FromRgb(22, 163, 74)), ("iPhone / iPad", Color.FromRgb(71, 85, 105)), ("Windows PC", Color.FromRgb(37, 99, 235)) })
        {
            badges.Children.Add(new Border
            {
                Background = UiKit.ToBrush(UiKit.WithAlpha(color, 0.14)), CornerRadius = new CornerRadius(99),
                Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 6),
                Child = UiKit.CreateText(label, 12.5, color, 800)
            });
        }
        copy.Children.Add(badges);

        var buttons = UiKit.Wrap();
        buttons.Margin = new Thickness(0, 8, 0, 0);
        buttons.Children.Add(UiKit.WithMargin(UiKit.Btn("Save QR poster (JPG)", "i-down", UiKit.BRAND, Colors.White, () => SaveQrPoster(a), false), 0, 0, 10, 8));
        // GET_URL is shared by the copy and send buttons, so both pass on the same link.
        buttons.Children.Add(UiKit.WithMargin(UiKit.Ghost("Copy download link", "i-send", () => a.Copy(GET_URL)), 0, 0, 10, 8));
        // EscapeDataString encodes the spaces, colon and slashes so that the whole message
        // survives as the text query value.
        buttons.Children.Add(UiKit.WithMargin(UiKit.WaBtn("Send on WhatsApp", () => a.Open("https://wa.me/?text=" + Uri.EscapeDataString("Download the free SollaVo app: " + GET_URL))), 0, 0, 10, 8));
        copy.Children.Add(buttons);
        grid.Children.Add(copy);
        return UiKit.Card(grid);
    }

    // Saves the bundled JPG poster wherever the user picks, so it can be dropped into posts.
    static void SaveQrPoster(MainWindow a)
    {
        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = "SollaVo-App-QR.jpg", Filter = "JPEG image|*.jpg", DefaultExt = ".jpg",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
            };
            // ShowDialog returns a nullable bool. Anything but true, as on cancel, returns quietly
            // with no toast.
            if (dlg.ShowDialog(a) != true) return;
            // Reads the poster from the application's pack resources; both streams are disposed
            // when the method exits.
            using var src = Application.GetResourceStream(new Uri("pack://application:,,,/assets/img/app-qr-poster.jpg")).Stream;
            // File.Create replaces the contents of an existing file at the chosen path.
            using var fs = System.IO.File.Create(dlg.FileName);
            src.CopyTo(fs);
            a.Toast("QR poster saved");
        }
        catch (Exception e) { Program.Log("qr-save", e); a.Toast("Could not save the QR poster"); }
    }

    /// <summary>
    /// Builds one link row: an icon badge on the left, a chevron on the right, the label filling
    /// the middle, and a tint while the pointer hovers.
    /// </summary>
    public static FrameworkElement ListItem(string icon, string t, Action click)
    {
        var dp = new DockPanel { Margin = new Thickness(0) };
        var badge = UiKit.Badge(icon, UiKit.BRAND);
        DockPanel.SetDock(badge, Dock.Left);
        dp.Children.Add(badge);
        // Both docked items are added before the label so that the label, as the last child, takes
        // the leftover width.
        var chev = Chevron();
        DockPanel.SetDock(chev, Dock.Right);
        dp.Children.Add(chev);
        var label = UiKit.CreateText(t, 15, UiKit.TEXT, 700);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(14, 0, 0, 0);
        dp.Children.Add(label);
        var row = new Border { Padding = new Thickness(12), CornerRadius = new CornerRadius(14), Background = Brushes.Transparent, Child = dp };
        // Hover swaps the background to SURF2 and back to transparent. A transparent rather than
        // null background keeps the empty padding area responsive to mouse events.
        row.MouseEnter += (_, _) => row.Background = UiKit.ToBrush(UiKit.SURF2);
        row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
        // Returns whatever MakeTappable returns for the row, so callers add that element, not the
        // Border directly.
        return UiKit.MakeTappable(row, click, false);
    }
}
