/*
 * Builds three WPF pages as partial members of Screens: a shop details page, an update and
 * settings page, and a contact page, each returning TabPage wrapping a Body column. Shop text,
 * lists and legal titles come from AppStore; user choices are read with AppStore.Get or GetB and
 * written back with AppStore.Set. Settings actions call back into the MainWindow passed in, for
 * example to show a tab, rebuild the window, show toasts or dialogs, or reach the chat panel
 * through a.ai. The details and contact pages share ContactParts and Footer, so both show the same
 * contact block and footer.
 */
namespace SollaVo;

using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

internal static partial class Screens
{
    // ---- Details --------------------------------------------------------------

    public static FrameworkElement Details(MainWindow a)
    {
        // Each section is appended to v in order, so the order of Add calls here is the
        // top-to-bottom order on screen.
        var v = Body();
        v.Children.Add(TabTitle("Shop details",
            "Everything about SollaVo, saved inside the app — no website needed"));

        v.Children.Add(new Stage3D("about", 260, "Our Shop") { Margin = new Thickness(0, 0, 0, 18) });

        // Branded banner
        var banner = new Border
        {
            CornerRadius = new CornerRadius(22), Padding = new Thickness(24),
            Background = new System.Windows.Media.LinearGradientBrush(UiKit.BRAND, UiKit.ParseColor("#22b8ff"), 20),
        };
        var bRow = new DockPanel();
        var logo = new Border { Width = 84, Height = 84, CornerRadius = new CornerRadius(42), Background = System.Windows.Media.Brushes.White };
        logo.Child = new Border
        {
            Width = 58, Height = 58,
            Background = new System.Windows.Media.ImageBrush(UiKit.LoadBitmap("ixreto-mark")) { Stretch = System.Windows.Media.Stretch.Uniform },
        };
        // Docking the logo left makes the last child, bInfo, fill the remaining width beside it.
        DockPanel.SetDock(logo, Dock.Left);
        bRow.Children.Add(logo);
        var bInfo = UiKit.Col();
        bInfo.Margin = new Thickness(20, 0, 0, 0);
        bInfo.VerticalAlignment = VerticalAlignment.Center;
        // Name and address come from AppStore.GetShopString, while the tagline beneath is a fixed
        // string.
        bInfo.Children.Add(UiKit.CreateText(AppStore.GetShopString("name"), 26, System.Windows.Media.Colors.White, 800));
        bInfo.Children.Add(UiKit.WithMargin(UiKit.CreateText("Mobile accessories · IT hardware · Repairs · CCTV", 14.5,
            System.Windows.Media.Color.FromArgb(240, 255, 255, 255), 600, true), 0, 2, 0, 0));
        bInfo.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.GetShopString("addr"), 13, System.Windows.Media.Color.FromArgb(216, 255, 255, 255), 500, true), 0, 6, 0, 0));
        bRow.Children.Add(bInfo);
        banner.Child = bRow;
        v.Children.Add(banner);

        v.Children.Add(UiKit.WithMargin(TodayCard(), 0, 16, 0, 0));

        v.Children.Add(UiKit.WithMargin(UiKit.Section("About us", null), 2, 22, 2, 12));
        // Each "about30" entry is read as an array whose items 0, 1 and 2 go to IconRow in that
        // order, one card per entry, laid out by UiKit.Grid.
        v.Children.Add(UiKit.Grid(ToElementList(AppStore.GetArray("about30").Select(r => (FrameworkElement)UiKit.Card(
            IconRow(AppStore.ToDisplayString(r[0]), AppStore.ToDisplayString(r[1]), AppStore.ToDisplayString(r[2]), UiKit.BRAND), 16, 22))), 300, 12, 6));

        v.Children.Add(UiKit.WithMargin(UiKit.Section("What we sell", null), 2, 22, 2, 12));
        // Category accents alternate on the index: entry 0 uses BRAND, entry 1 BLUE, entry 2 BRAND
        // again, and so on.
        v.Children.Add(UiKit.Grid(ToElementList(AppStore.GetArray("cats").Select((c, i) => (FrameworkElement)UiKit.Card(
            IconRow(AppStore.ToDisplayString(c["icon"]), AppStore.LocalizeNode(c["name"]), AppStore.ToDisplayString(c["sub"]), i % 2 == 0 ? UiKit.BRAND : UiKit.BLUE), 16, 22))), 300, 12, 6));

        v.Children.Add(UiKit.WithMargin(UiKit.Section("Our services", null), 2, 22, 2, 12));
        v.Children.Add(UiKit.Grid(ToElementList(AppStore.GetArray("services").Select(sv =>
        {
            var stack = UiKit.Col();
            stack.Children.Add(IconRow(AppStore.ToDisplayString(sv["icon"]), AppStore.LocalizeNode(sv["title"]), AppStore.ToDisplayString(sv["sub"]), UiKit.SuccessColor));
            // The points field is optional; when it is missing or not a JSON array the card shows
            // only its icon row and the ask button.
            if (sv["points"] is JsonArray pts)
                foreach (var p in pts)
                {
                    // The left margin of 54 indents each bullet row under the icon row's text
                    // rather than under its icon.
                    var pr = new DockPanel { Margin = new Thickness(54, 8, 0, 0) };
                    var dot = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = UiKit.ToBrush(UiKit.SuccessColor), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 7, 10, 0) };
                    DockPanel.SetDock(dot, Dock.Left);
                    pr.Children.Add(dot);
                    pr.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(p), 13.5, UiKit.MUTED, 500, true));
                    stack.Children.Add(pr);
                }
            var ghost = UiKit.WithMargin(UiKit.Ghost("Ask Ixreto AI about this", "i-spark", () =>
            {
                // Switches to tab 2 first, then asks through a.ai using the service's localized
                // title, so the question names the service shown on this card.
                a.ShowTab(2);
                a.ai.Ask("Tell me about your " + AppStore.LocalizeNode(sv["title"]) + " service");
            }), 0, 14, 0, 0);
            stack.Children.Add(ghost);
            return (FrameworkElement)UiKit.Card(stack, 18, 22);
        })), 380, 12, 6));

        v.Children.Add(UiKit.WithMargin(UiKit.Section(AppStore.Translate("why"), null), 2, 22, 2, 12));
        v.Children.Add(UiKit.Grid(ToElementList(AppStore.GetArray("why").Select(r => (FrameworkElement)UiKit.Card(
            IconRow(AppStore.ToDisplayString(r[0]), AppStore.ToDisplayString(r[1]), AppStore.ToDisplayString(r[2]), UiKit.BLUE), 16, 22))), 260, 12, 6));

        v.Children.Add(UiKit.WithMargin(UiKit.Section("Who we serve", null), 2, 22, 2, 12));
        // Chips gets the "serve" array flattened to strings by AppStore.ToStringList, one chip per
        // string.
        v.Children.Add(Chips(AppStore.ToStringList(AppStore.GetArray("serve"))));

        v.Children.Add(UiKit.WithMargin(UiKit.Section("Contact and visit", null), 2, 26, 2, 12));
        // ContactParts appends its own elements straight into v, which is why v is passed instead
        // of a returned element.
        ContactParts(a, v);
        v.Children.Add(Footer(a));
        return TabPage(v);
    }

    // ---- Update ---------------------------------------------------------------

    public static FrameworkElement UpdateView(MainWindow a)
    {
        var v = Body();
        // Caps the width of the settings column at 860 so cards do not stretch across a wide
        // window.
        v.MaxWidth = 860;
        v.Children.Add(TabTitle("Update & settings", "Get the newest version, see where the app is installed and change your settings"));

        var upd = UiKit.Col();
        var uRow = new DockPanel();
        var ulogo = new Border { Width = 64, Height = 64 };
        ulogo.Background = new System.Windows.Media.ImageBrush(UiKit.LoadBitmap("ixreto-mark")) { Stretch = System.Windows.Media.Stretch.Uniform };
        DockPanel.SetDock(ulogo, Dock.Left);
        uRow.Children.Add(ulogo);
        var uInfo = UiKit.Col();
        uInfo.Margin = new Thickness(16, 0, 0, 0);
        uInfo.VerticalAlignment = VerticalAlignment.Center;
        uInfo.Children.Add(UiKit.Heading("SollaVo " + AppStore.Version, 21));
        uInfo.Children.Add(UiKit.CreateText("Native Windows app", 13.5, UiKit.MUTED, 600, true));
        uRow.Children.Add(uInfo);

        upd.Children.Add(uRow);
        // When "lastCheck" is stored empty or absent, the status shows a prompt instead of a date;
        // otherwise it shows the stored value after "Last checked:".
        var status = UiKit.CreateText(AppStore.Get("lastCheck", "").Length > 0
            ? "Last checked: " + AppStore.Get("lastCheck", "") : "Tap the button to check for a new version.",
            14, UiKit.MUTED, 600, true);
        status.Margin = new Thickness(0, 16, 0, 0);
        upd.Children.Add(status);
        // Hands MainWindow a callback bound to this status text, so a.CheckUpdate can report
        // progress; ok true paints it SuccessColor, false MUTED. Each new build of this page
        // replaces the callback with one for its own text block.
        a.UpdStatus = (msg, ok) => { status.Text = msg; status.Foreground = UiKit.ToBrush(ok ? UiKit.SuccessColor : UiKit.MUTED); };
        upd.Children.Add(UiKit.WithMargin(UiKit.Primary("Check for updates", "i-redo", () => a.CheckUpdate(true)), 0, 14, 0, 0));
        v.Children.Add(UiKit.Card(upd, 22, 22));

        // Path lookup falls back from Environment.ProcessPath to the main module file name, then
        // to an empty string, so dir is never null but can be empty.
        string dir = System.IO.Path.GetDirectoryName(Environment.ProcessPath
            ?? System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "") ?? "";
        var loc = UiKit.Col();
        loc.Children.Add(IconRow("i-folder", "Installed in", dir, UiKit.BLUE));
        var lb = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        lb.ColumnDefinitions.Add(new ColumnDefinition());
        lb.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        lb.ColumnDefinitions.Add(new ColumnDefinition());
        // Opening is skipped when dir is empty; copying is not checked and copies whatever dir
        // holds.
        lb.Children.Add(UiKit.Ghost("Open folder", "i-folder", () => { if (dir.Length > 0) a.OpenFolder(dir); }));
        var cp = UiKit.Ghost("Copy path", "i-copy", () => a.Copy(dir));
        Grid.SetColumn(cp, 2);
        lb.Children.Add(cp);
        loc.Children.Add(lb);
        loc.Children.Add(UiKit.WithMargin(UiKit.CreateText("To move the app, uninstall it and run the setup again: it asks where to install. Updates always go to the same folder.",
            12.5, UiKit.FAINT, 500, true), 0, 12, 0, 0));
        v.Children.Add(UiKit.WithMargin(UiKit.Card(loc, 18, 22), 0, 14, 0, 0));

        v.Children.Add(UiKit.WithMargin(ThemeCard(a), 0, 14, 0, 0));

        v.Children.Add(UiKit.WithMargin(UiKit.Card(Stack(
            IconRow("i-lock", "Admin Panel (staff only)",
                "Native Admin Panel: dashboard you can edit, bills with PDF, WhatsApp and email, parties, stock, vouchers, cash book and admin users. Sign in with your username and password.", UiKit.BRAND),
            UiKit.WithMargin(UiKit.Primary("Open Admin panel", "i-lock", () => AdminPanel.Open()), 0, 12, 0, 0)), 18, 22), 0, 14, 0, 0));

        // Array order must match the segment labels below: index 0 English, 1 Gujarati, 2 Hindi.
        string[] langKeys = { "en", "gu", "hi" };
        v.Children.Add(UiKit.WithMargin(UiKit.Card(Stack(
            IconRow("i-list", AppStore.Translate("lang"), AppStore.Translate("langSub"), UiKit.BLUE),
            UiKit.WithMargin(Segment(new[] { "English", "ગુજરાતી", "हिन्दी" }, Array.IndexOf(langKeys, AppStore.Lang), i =>
            {
                // Sets the in-memory language and persists it under "lang", then after a 220 ms
                // delay rebuilds the window and reopens tab 6 so the new language shows.
                AppStore.Lang = langKeys[i];
                AppStore.Set("lang", langKeys[i]);
                Delay(220, () => a.Rebuild(() => a.ShowTab(6)));
            }), 0, 14, 0, 0)), 18, 22), 0, 14, 0, 0));

        // Text size
        v.Children.Add(UiKit.WithMargin(UiKit.Card(Stack(
            IconRow("i-text", "Text size", "Make words smaller or bigger in the whole app", UiKit.SuccessColor),
            UiKit.WithMargin(Segment(new[] { "Small", "Medium", "Large" }, int.TryParse(AppStore.Get("textSize", "1"), out var ti) ? ti : 1, i =>
            {
                // Stores the chosen index as text, applies it with UiKit.TextSize, then rebuilds
                // like the language switch; a stored value that fails to parse shows as index 1,
                // Medium.
                AppStore.Set("textSize", i.ToString());
                UiKit.TextSize(i);
                Delay(220, () => a.Rebuild(() => a.ShowTab(6)));
            }), 0, 14, 0, 0),
            UiKit.WithMargin(UiKit.CreateText("Preview:\nIxreto Infotech\nMarket Road, Springfield", 14, UiKit.MUTED, 500, true), 0, 12, 0, 0)), 18, 22), 0, 14, 0, 0));

        var privacy = UiKit.Col();
        // File access: lets Ixreto AI attach a file you pick and save the
        // files it makes with a Save as window.
        privacy.Children.Add(Graphics.Toggle("i-folder", UiKit.BLUE, "File access for Ixreto AI",
            "Attach files from this PC and save the files Ixreto AI makes with the Save as window. Turn off when you don't need it.",
            ChatPanel.FileAccess, on =>
            {
                // Marking "fileAccessAsked" as true records that the user has made a choice,
                // alongside the on or off value itself.
                AppStore.Set("fileAccess", on);
                AppStore.Set("fileAccessAsked", true);
                // Tells the chat panel to update its attach and save controls.
                a.ai?.AccessChanged();
                a.Toast(on ? "File access is on" : "File access is off. Ixreto AI can't open or save files now.");
            }));
        var lockRow = Graphics.Toggle("i-lock", UiKit.BRAND, "Lock Ixreto AI with a PIN",
            "Ask for a PIN to open your chats (again after 1 minute minimised or 2 minutes in the background)", Lock.HasPin, on =>
            {
                // Lock.Create and Lock.Remove report through this callback; on failure a rebuild
                // after 150 ms recreates the toggle from Lock.HasPin, so it shows the lock's real
                // state.
                Action<bool> result = ok =>
                {
                    if (!ok)
                        Delay(150, () => a.Rebuild(() => a.ShowTab(6))); // toggle back off
                    else
                        a.AiUnlocked = true; // they just typed the PIN: keep it open
                };
                if (on) Lock.Create(a, result);
                else Lock.Remove(a, result);
            });
        privacy.Children.Add(lockRow);
        privacy.Children.Add(Graphics.Toggle("i-shield", UiKit.SuccessColor, "Privacy screen",
            "Hide this window from screenshots, screen recorders and screen sharing",
            AppStore.GetB("privacyScreen"), on =>
            {
                AppStore.Set("privacyScreen", on);
                // Saves the setting and applies it to the live window through Sec.CaptureGuard in
                // the same step, so no restart is needed.
                Sec.CaptureGuard(a, on);
                a.Toast(on ? "Privacy screen on" : "Privacy screen off");
            }));
        v.Children.Add(UiKit.WithMargin(UiKit.Card(privacy, 14, 22), 0, 14, 0, 0));

        // Auto-delete chats: older chats go away on their own.
        int[] keepVals = { 0, 7, 30, 90 };
        // Unknown stored values fall back safely: "30" gives curKeep 30, index 2, "30 days"; "14"
        // is not in keepVals, IndexOf returns -1 and Math.Max selects index 0, "Never", without
        // changing the stored value.
        int.TryParse(AppStore.Get("chatKeep", "0"), out var curKeep);
        v.Children.Add(UiKit.WithMargin(UiKit.Card(Stack(
            IconRow("i-clock", "Auto-delete chats", "Remove old chats from this PC automatically (pinned chats stay)", UiKit.BLUE),
            UiKit.WithMargin(Segment(new[] { "Never", "7 days", "30 days", "90 days" }, Math.Max(0, Array.IndexOf(keepVals, curKeep)), i =>
            {
                AppStore.Set("chatKeep", keepVals[i].ToString());
                // Prune runs right after the new setting is saved, then FillSide refreshes the
                // chat side list if the chat panel exists.
                ChatPanel.Prune();
                a.ai?.FillSide();
                a.Toast(keepVals[i] == 0 ? "Chats are kept" : "Chats older than " + keepVals[i] + " days are deleted");
            }), 0, 14, 0, 0)), 18, 22), 0, 14, 0, 0));

        var sec = UiKit.Col();
        var srow = new DockPanel();
        var shield = Graphics.Shield(UiKit.SuccessColor, 60);
        DockPanel.SetDock(shield, Dock.Left);
        srow.Children.Add(shield);
        var sInfo = UiKit.Col();
        sInfo.Margin = new Thickness(14, 0, 0, 0);
        sInfo.VerticalAlignment = VerticalAlignment.Center;
        sInfo.Children.Add(UiKit.Heading("Security", 18));
        sInfo.Children.Add(UiKit.CreateText("All protections are on", 13, UiKit.SuccessColor, 700, true));
        srow.Children.Add(sInfo);
        sec.Children.Add(srow);
        // si counts the security lines so UiKit.Enter gets 1 for the first row through 7 for the
        // last, giving each row its own order index.
        int si = 0;
        foreach (var line in new[]
        {
            "No account, ads, trackers or analytics: your saved data stays on this PC. Only what you choose to send (WhatsApp, calls, Ixreto AI messages) leaves the PC",
            "Chats, requests and settings are encrypted on this PC with Windows data protection (only your Windows account can read them)",
            "All connections use HTTPS",
            "Updates download only from store.example and must match their SHA-256 checksum before they run",
            "Links are filtered: only web, phone, mail and WhatsApp links open",
            "Files are read only when you pick them; programs and fake files (wrong type) are refused",
            "Optional PIN lock for Ixreto AI (the PIN is stored only as a salted hash)",
        })
        {
            var row = new DockPanel { Margin = new Thickness(4, 10, 0, 0) };
            var ck = UiKit.Ico("i-check", 15, UiKit.SuccessColor);
            ck.VerticalAlignment = VerticalAlignment.Top;
            ck.Margin = new Thickness(0, 2, 10, 0);
            DockPanel.SetDock(ck, Dock.Left);
            row.Children.Add(ck);
            row.Children.Add(UiKit.CreateText(line, 14, UiKit.MUTED, 500, true));
            sec.Children.Add(row);
            UiKit.Enter(row, ++si);
        }
        v.Children.Add(UiKit.WithMargin(UiKit.Card(sec, 18, 22), 0, 14, 0, 0));

        var about = UiKit.Col();
        about.Children.Add(ListItem("i-trash", "Clear my requests", () => a.Dialog("i-trash", UiKit.RED,
            "Clear my requests", "Delete the quote and service requests saved on this PC?", "Delete",
            () => { AppStore.SaveList("reqs", new JsonArray()); a.Toast("Requests deleted"); })));
        about.Children.Add(ListItem("i-trash", AppStore.Translate("clear"), () => a.Dialog("i-trash", UiKit.RED,
            AppStore.Translate("clear"), AppStore.Translate("clearSub"), "Delete", () => { a.ai.ClearAll(); Lock.Reset(); a.AiUnlocked = false; a.Toast("Chats deleted"); })));
        about.Children.Add(ListItem("i-spark", "Show intro again", () => a.Onboarding()));
        // Privacy and terms titles come from the "t" field of each entry under Content["legal"],
        // and the same key is passed to Legal.
        about.Children.Add(ListItem("i-shield", AppStore.ToDisplayString(AppStore.Content["legal"]["privacy"]["t"]), () => Legal(a, "privacy")));
        about.Children.Add(ListItem("i-list", AppStore.ToDisplayString(AppStore.Content["legal"]["terms"]["t"]), () => Legal(a, "terms")));
        v.Children.Add(UiKit.WithMargin(UiKit.Card(about, 6, 22), 0, 14, 0, 0));

        return TabPage(v);
    }

    /// <summary>
    /// Contact page: a title, a 3D stage, then the same ContactParts and Footer used at the end of
    /// the details page.
    /// </summary>
    public static FrameworkElement Contact(MainWindow a)
    {
        var v = Body();
        v.Children.Add(TabTitle(AppStore.Translate("contact"), "Visit, call or WhatsApp — we reply quickly"));
        v.Children.Add(new Stage3D("contact", 260, "Find Us") { Margin = new Thickness(0, 0, 0, 18) });
        ContactParts(a, v);
        v.Children.Add(Footer(a));
        return TabPage(v);
    }
}
