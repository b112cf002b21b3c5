/*
 * Builds the settings-related screens of the main window: the encrypted chat sync overlay, the
 * legal text pages, the settings tab and the themes page. Each builder stacks UiKit elements into
 * a column. The sync dialog goes to ShowOverlay, legal and themes pages go to Push, and
 * SettingsView returns its page wrapped by TabPage for the caller to place. Language and text size
 * choices write to AppStore and rebuild the window on tab 6 after a short delay. Theme choices
 * change Theme fields and call Theme.Apply and then ReTheme, which rebuilds the window and reopens
 * the themes page at the same scroll offset.
 */
using System;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SollaVo
{
    internal static partial class Screens
    {
        /// <summary>
        /// The layout is chosen once, when the dialog is built, from ChatSync.IsEnabled. Nothing
        /// redraws it when sync state changes, so every action that changes state also closes the
        /// overlay.
        /// </summary>
        public static void SyncDialog(MainWindow a)
        {
            var col = UiKit.Col();
            var mark = UiKit.Badge("i-shield", UiKit.SuccessColor, 56);
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            col.Children.Add(mark);
            var head = UiKit.Heading(ChatSync.IsEnabled ? "Encrypted chat sync is on" : "Encrypted chat sync", 20);
            head.TextAlignment = TextAlignment.Center;
            head.Margin = new Thickness(0, 12, 0, 6);
            col.Children.Add(head);
            // Created before the branch but added to the column only in the turn-on layout, where
            // it starts empty and later shows either progress or the error text returned by
            // ChatSync.Enable.
            var msg = UiKit.CreateText("", 13.0, UiKit.RED, 600, true);
            msg.TextWrapping = TextWrapping.Wrap;
            msg.Margin = new Thickness(0, 8, 0, 0);

            if (ChatSync.IsEnabled)
            {
                // LastSync holds Unix milliseconds, and 0 means no sync has happened yet;
                // otherwise it is shown in local time, for example "5 Mar, 2:07 PM".
                string last = ChatSync.LastSync == 0 ? "not yet"
                    : DateTimeOffset.FromUnixTimeMilliseconds(ChatSync.LastSync).LocalDateTime.ToString("d MMM, h:mm tt");
                // The last error gets its own line only when it is non-empty; .Length is read
                // directly, so LastError must not be null here.
                var st = UiKit.Paragraph("Your chats are encrypted on this PC with your passphrase before upload. SollaVo cannot read them.\n\nSync code: "
                    + ChatSync.Code + "\nLast sync: " + last + (ChatSync.LastError.Length > 0 ? "\n" + ChatSync.LastError : ""), 14);
                st.TextWrapping = TextWrapping.Wrap;
                col.Children.Add(st);
                var btns = UiKit.Col();
                btns.Margin = new Thickness(0, 18, 0, 0);
                // The overlay is closed and the toast shown before ChatSync.SyncNow is called.
                btns.Children.Add(UiKit.Primary("Sync now", null, () => { a.CloseOverlay(); a.Toast("Syncing…"); ChatSync.SyncNow(); }));
                // Disable(false) stops syncing but leaves local chats in place; FillSide runs only
                // when a.ai exists, so the chat side list is refreshed if it is present.
                btns.Children.Add(UiKit.WithMargin(UiKit.Ghost("Turn off (keep chats on this PC)", null, () =>
                { ChatSync.Disable(false); a.ai?.FillSide(); a.CloseOverlay(); a.Toast("Sync is off"); }), 0, 8, 0, 0));
                // Same steps as the button above, but Disable(true) also removes the cloud copy,
                // as the toast says.
                btns.Children.Add(UiKit.WithMargin(UiKit.Ghost("Turn off and delete the cloud copy", null, () =>
                { ChatSync.Disable(true); a.ai?.FillSide(); a.CloseOverlay(); a.Toast("Sync is off and the cloud copy is deleted"); }), 0, 8, 0, 0));
                btns.Children.Add(UiKit.WithMargin(UiKit.Ghost("Close", null, a.CloseOverlay), 0, 8, 0, 0));
                col.Children.Add(btns);
            }
            else
            {
                var sub = UiKit.Paragraph("Optional. Use the same sync code and passphrase on the website, the Android app and this PC. Everything is encrypted on the device (AES-256). If you forget the passphrase nobody can open the cloud copy. Photos are not synced.", 13.5);
                sub.TextWrapping = TextWrapping.Wrap;
                col.Children.Add(sub);

                // The placeholder shows the code's expected shape only; the typed text is passed
                // unchanged to ChatSync.Enable, which reports any problem as an error string.
                var code = new Field("Sync code  XXXX-XXXX-XXXX-XXXX-XXXX", false)
                { Margin = new Thickness(0, 14, 0, 0) };
                col.Children.Add(code);
                var newLink = UiKit.CreateText("Make a new sync code (first device)", 13.0, UiKit.BRAND, 700, true);
                newLink.Margin = new Thickness(4, 8, 0, 0);
                newLink.Cursor = System.Windows.Input.Cursors.Hand;
                // Clicking overwrites whatever is in the code field with a fresh code from
                // ChatSync.NewCode.
                newLink.MouseLeftButtonUp += (s, e) => code.Text = ChatSync.NewCode();
                col.Children.Add(newLink);

                // Styled transparent and borderless so the surrounding Border supplies the look;
                // the font size is multiplied by UiKit.TextScale so it follows the app's text size
                // setting.
                var pass = new PasswordBox
                {
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = UiKit.ToBrush(UiKit.TEXT),
                    CaretBrush = UiKit.ToBrush(UiKit.BRAND),
                    FontFamily = UiKit.Font,
                    FontSize = 15 * UiKit.TextScale,
                    VerticalContentAlignment = VerticalAlignment.Center
                };
                var passWrap = new Border
                {
                    Background = UiKit.ToBrush(UiKit.SURF2),
                    BorderBrush = UiKit.ToBrush(UiKit.LINE),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(12, 10, 12, 10),
                    Child = UiKit.PasswordField(pass),
                    ToolTip = "Sync passphrase (10+ characters, never sent)",
                    Margin = new Thickness(0, 10, 0, 0)
                };
                col.Children.Add(UiKit.WithMargin(UiKit.CreateText("Sync passphrase (10+ characters, never sent)", 12.5, UiKit.MUTED, 600, true), 4, 12, 0, 0));
                col.Children.Add(passWrap);

                col.Children.Add(msg);
                var btnRow = new Grid { Margin = new Thickness(0, 18, 0, 0) };
                btnRow.ColumnDefinitions.Add(new ColumnDefinition());
                btnRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                btnRow.ColumnDefinitions.Add(new ColumnDefinition());
                btnRow.Children.Add(UiKit.Ghost("Cancel", null, a.CloseOverlay));
                // Captured by the Turn on handler and local to this dialog instance, it drops
                // clicks that arrive while Enable is still awaited. It is cleared after the await
                // whatever the result, so a failed attempt can be retried.
                bool working = false;
                var turnOn = UiKit.Primary("Turn on sync", null, async () =>
                {
                    if (working) return;
                    working = true;
                    msg.Foreground = UiKit.ToBrush(UiKit.MUTED);
                    msg.Text = "Encrypting and connecting… (a few seconds)";
                    // A null result means success; any other value is a message for the user and
                    // is shown in red below the fields.
                    string err = await ChatSync.Enable(code.Text, pass.Password);
                    working = false;
                    if (err == null)
                    {
                        // The passphrase is wiped from the box before the overlay is closed.
                        pass.Clear();
                        a.CloseOverlay();
                        a.Toast("Encrypted sync is on");
                        // Refreshes the chat side list, because the sync may have brought in chats.
                        a.ai?.FillSide();
                    }
                    else
                    {
                        msg.Foreground = UiKit.ToBrush(UiKit.RED);
                        msg.Text = err;
                    }
                });
                // Column 2 is the right-hand button slot, column 1 is the 10-pixel gap, and Cancel
                // stays in column 0 by default.
                Grid.SetColumn(turnOn, 2);
                btnRow.Children.Add(turnOn);
                col.Children.Add(btnRow);
            }

            var panel = new Border
            {
                Background = UiKit.ToBrush(UiKit.SURF),
                CornerRadius = new CornerRadius(24),
                Padding = new Thickness(28, 24, 28, 22),
                Width = 460,
                Child = col
            };
            panel.Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 8, Opacity = 0.25 };
            a.ShowOverlay(panel, false);
        }

        // ===== Legal (Privacy Policy / Terms)
        public static void Legal(MainWindow a, string key)
        {
            // The key comes from the callers in SettingsView, "privacy" or "terms". The node must
            // hold t (title), sub, upd and s. Each entry of s is a pair: index 0 is the section
            // heading and index 1 is an array of paragraphs.
            JsonNode lg = AppStore.Content["legal"][key];
            var col = Body();
            col.MaxWidth = 860;
            var card = new Border
            {
                Background = UiKit.ToBrush(UiKit.BRAND_SOFT),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(20),
                Child = Stack(IconRow(key == "privacy" ? "i-shield" : "i-list", AppStore.ToDisplayString(lg["t"]), AppStore.ToDisplayString(lg["sub"]), UiKit.BRAND),
                    UiKit.WithMargin(UiKit.CreateText("Last updated: " + AppStore.ToDisplayString(lg["upd"]), 12.5, UiKit.MUTED, 600, true), 54, 8, 0, 0))
            };
            col.Children.Add(card);
            // Counts sections for their headings. The prefix ++n increments before concatenation,
            // so the first heading reads "1. ", the second "2. ", and so on.
            int n = 0;
            foreach (JsonNode s in lg["s"].AsArray())
            {
                col.Children.Add(UiKit.WithMargin(UiKit.CreateText((++n) + ". " + AppStore.ToDisplayString(s[0]), 18, UiKit.TEXT, 800, true), 0, 24, 0, 10));
                foreach (JsonNode p in s[1].AsArray())
                {
                    // Each paragraph is a DockPanel with the dot docked left and the text filling
                    // the rest; the dot's 9-pixel top margin lines it up with the first text line.
                    var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                    var dot = new System.Windows.Shapes.Ellipse { Width = 6, Height = 6, Fill = UiKit.ToBrush(UiKit.BRAND), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2, 9, 12, 0) };
                    DockPanel.SetDock(dot, Dock.Left);
                    row.Children.Add(dot);
                    row.Children.Add(UiKit.CreateText(AppStore.ToDisplayString(p), 15, UiKit.MUTED, 500, true));
                    col.Children.Add(row);
                }
            }
            // The phone number comes from the shop string "p1t".
            col.Children.Add(UiKit.WithMargin(UiKit.CreateText("Questions? Call " + AppStore.GetShopString("p1t") + " or WhatsApp us.", 13.5, UiKit.FAINT, 600, true), 0, 18, 0, 0));
            a.Push(AppStore.ToDisplayString(lg["t"]), col, true);
        }

        // ===== Settings
        public static FrameworkElement SettingsView(MainWindow a)
        {
            var col = Body();
            col.MaxWidth = 820;
            col.Children.Add(TabTitle(AppStore.Translate("settings"), "Theme, language, updates and your data"));

            col.Children.Add(UiKit.WithMargin(ThemeCard(a), 0, 14, 0, 0));

            // The order must match the segment labels below, because the current language is
            // chosen by the index of AppStore.Lang in this array, and a tapped index maps back
            // through it.
            string[] langs = { "en", "gu", "hi" };
            var langCard = UiKit.Card(Stack(IconRow("i-list", AppStore.Translate("lang"), AppStore.Translate("langSub"), UiKit.BLUE),
                UiKit.WithMargin(Segment(new[] { "English", "ગુજરાતી", "हिन्दी" }, Array.IndexOf(langs, AppStore.Lang),
                    i => { AppStore.Lang = langs[i]; AppStore.Set("lang", langs[i]); Delay(220, () => { a.Rebuild(() => a.ShowTab(6)); }); }), 0, 14, 0, 0)), 18, 22);
            col.Children.Add(UiKit.WithMargin(langCard, 0, 14, 0, 0));

            // Text size is stored as a string index, "0" Small, "1" Medium, "2" Large; text that
            // does not parse falls back to 1. For example, a stored "2" preselects Large.
            int ts;
            col.Children.Add(UiKit.WithMargin(UiKit.Card(Stack(IconRow("i-text", "Text size", "Make words smaller or bigger in the whole app", UiKit.SuccessColor),
                UiKit.WithMargin(Segment(new[] { "Small", "Medium", "Large" }, !int.TryParse(AppStore.Get("textSize", "1"), out ts) ? 1 : ts,
                    i => { AppStore.Set("textSize", i.ToString()); UiKit.TextSize(i); Delay(220, () => { a.Rebuild(() => a.ShowTab(6)); }); }), 0, 14, 0, 0),
                UiKit.WithMargin(UiKit.CreateText("Preview:\nSollaVo\nStation Road, Sampleton", 14, UiKit.MUTED, 500, true), 0, 12, 0, 0)), 18, 22), 0, 14, 0, 0));

            var cards = UiKit.Col();
            cards.Children.Add(ListItem("i-redo", "Check for updates", () => { a.Toast("Checking…"); a.CheckUpdate(true); }));
            // Only runs after the confirm dialog: it clears all chats, resets Lock and marks the
            // AI area as locked again.
            cards.Children.Add(ListItem("i-trash", AppStore.Translate("clear"), () => a.Dialog("i-trash", UiKit.RED, AppStore.Translate("clear"), AppStore.Translate("clearSub"), "Delete", () => { a.ai.ClearAll(); Lock.Reset(); a.AiUnlocked = false; a.Toast("Chats deleted"); })));
            // Requests are cleared by replacing the saved "reqs" list with an empty JSON array.
            cards.Children.Add(ListItem("i-copy", "Clear my requests", () => { AppStore.SaveList("reqs", new JsonArray()); a.Toast("Requests cleared"); }));
            cards.Children.Add(ListItem("i-spark", "Show intro again", a.Onboarding));
            cards.Children.Add(ListItem("i-shield", AppStore.ToDisplayString(AppStore.Content["legal"]["privacy"]["t"]), () => Legal(a, "privacy")));
            cards.Children.Add(ListItem("i-list", AppStore.ToDisplayString(AppStore.Content["legal"]["terms"]["t"]), () => Legal(a, "terms")));
            cards.Children.Add(ListItem("i-lock", "Admin Panel (staff sign-in with username and password)", () => AdminPanel.Open()));
            col.Children.Add(UiKit.WithMargin(UiKit.Card(cards, 6, 22), 0, 14, 0, 0));
            var aboutCol = UiKit.Col();
            aboutCol.HorizontalAlignment = HorizontalAlignment.Center;
            // The bitmap is drawn as the Border's background, stretched uniformly within the 64×64
            // square.
            var badge = new Border
            {
                Width = 64,
                Height = 64,
                Background = new ImageBrush(UiKit.LoadBitmap("shree-mark")) { Stretch = Stretch.Uniform },
                HorizontalAlignment = HorizontalAlignment.Center
            };
            aboutCol.Children.Add(badge);
            var brand = UiKit.Heading("SollaVo", 18);
            brand.HorizontalAlignment = HorizontalAlignment.Center;
            brand.Margin = new Thickness(0, 8, 0, 0);
            aboutCol.Children.Add(brand);
            var ver = UiKit.CreateText("Version " + AppStore.Version + " · Native Windows app", 13, UiKit.MUTED, 600);
            ver.HorizontalAlignment = HorizontalAlignment.Center;
            aboutCol.Children.Add(ver);
            col.Children.Add(UiKit.WithMargin(UiKit.Card(aboutCol, 18, 22), 0, 14, 0, 0));
            // Returned rather than pushed, so the caller decides where the settings tab page is
            // shown.
            return TabPage(col);
        }

        /// <summary>
        /// Three round dots preview the current background, surface and accent colours; tapping the
        /// card opens the full Themes page.
        /// </summary>
        static FrameworkElement ThemeCard(MainWindow a)
        {
            // a tiny preview of the current background / surface / accent
            var prev = UiKit.Row();
            foreach (Color c in new[] { UiKit.BackgroundColor, UiKit.SURF2, UiKit.BRAND })
                prev.Children.Add(new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = UiKit.ToBrush(c), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1), Margin = new Thickness(4, 0, 0, 0) });
            var right = UiKit.Row(); right.Children.Add(prev); right.Children.Add(UiKit.WithMargin(Chevron(), 10, 0, 0, 0));
            return TapCard(IconRow("i-spark", "Themes & colours", Theme.Summary(), UiKit.BRAND, right), () => Themes(a));
        }

        // re-skin the app and open the Themes page again WITHOUT a screen flash,
        // keeping the palette scroll where the person left it
        static void ReTheme(MainWindow a)
        {
            // The offset is read before the rebuild, because the rebuild replaces the scroll
            // viewer.
            double keep = 0;
            var sv = a.TopScroll();
            if (sv != null) keep = sv.VerticalOffset;
            // After a 120 ms delay the window is rebuilt on tab 6 and the Themes page is pushed
            // with Instant set. The finally block clears Instant even if Themes throws, so later
            // pages still animate.
            Delay(120, () => a.Rebuild(() =>
            {
                a.ShowTab(6);
                a.Instant = true;
                try { Themes(a); } finally { a.Instant = false; }
                var newScroll = a.TopScroll();
                // UpdateLayout measures the new viewer first, so the saved offset is applied
                // against the page's real height.
                if (newScroll != null) { newScroll.UpdateLayout(); newScroll.ScrollToVerticalOffset(keep); }
            }));
        }

        // ONE page of chosen palettes, the accent colours and a custom colour
        public static void Themes(MainWindow a)
        {
            var col = Body();
            col.MaxWidth = 820;
            col.Children.Add(ThemePreview());

            // auto / light / dark / black
            string[] modes = { "auto", "light", "dark", "black" };
            // Math.Max(0, …) selects Auto when Theme.Mode is not one of the four listed modes.
            var modeCard = UiKit.Card(Stack(IconRow("i-spark", "Look", "Auto follows Windows. Black is pure black, great on OLED screens and at night.", UiKit.BRAND),
                UiKit.WithMargin(Segment(new[] { AppStore.Translate("auto"), AppStore.Translate("light"), AppStore.Translate("dark"), "Black" }, Math.Max(0, Array.IndexOf(modes, Theme.Mode)),
                    i => { Theme.Mode = modes[i]; Theme.Save(); Theme.Apply(a); ReTheme(a); }), 0, 14, 0, 0)), 18, 22);
            col.Children.Add(UiKit.WithMargin(modeCard, 0, 14, 0, 0));

            // the ready-made palettes
            var tiles = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Margin = new Thickness(-5, 10, -5, 0) };
            // Each preset is a string array whose first element is the name stored in
            // Theme.Preset.
            foreach (string[] p in Theme.Presets)
                tiles.Children.Add(UiKit.WithMargin(PresetTile(p, () => { Theme.Preset = p[0]; Theme.Apply(a); ReTheme(a); }), 5, 5, 5, 5));
            col.Children.Add(UiKit.WithMargin(UiKit.Card(Stack(IconRow("i-list", "Ready themes", "One click sets the look, colour and background together.", UiKit.BLUE), tiles), 18, 22), 0, 14, 0, 0));

            // the accent colour
            var swatches = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // AccentIds and AccName are parallel arrays indexed by the same i.
            for (int i = 0; i < Theme.AccentIds.Length; i++)
            {
                // Declared inside the loop body so each swatch's tap handler captures its own id
                // rather than a shared loop variable.
                string id = Theme.AccentIds[i];
                bool sel = id == Theme.Accent;
                Color c = Theme.AccentColor(id, 0, UiKit.Dark);
                var sw = new Border
                {
                    Width = 44,
                    Height = 44,
                    CornerRadius = new CornerRadius(22),
                    Background = UiKit.ToBrush(c),
                    Margin = new Thickness(0, 0, 12, 12),
                    ToolTip = Theme.AccName[i] + (sel ? " (selected)" : "")
                };
                if (sel)
                {
                    sw.BorderBrush = UiKit.ToBrush(UiKit.TEXT);
                    sw.BorderThickness = new Thickness(3);
                    sw.Child = UiKit.Center(UiKit.Ico("i-check", 20, Colors.White));
                }
                System.Windows.Automation.AutomationProperties.SetName(sw, Theme.AccName[i]);
                swatches.Children.Add(UiKit.MakeTappable(sw, () => { Theme.Accent = id; Theme.Save(); Theme.Apply(a); ReTheme(a); }));
            }
            // Index returns a negative value when Theme.Accent is not a listed id, for example
            // "custom", which gives the "your own colour" label.
            string selName = Theme.Index(Theme.Accent) >= 0 ? "Selected: " + Theme.AccName[Theme.Index(Theme.Accent)] : "Selected: your own colour";
            col.Children.Add(UiKit.WithMargin(UiKit.Card(Stack(IconRow("i-star", "Accent colour", "Buttons, highlights, links and the selected tab.", UiKit.BRAND),
                swatches, UiKit.CreateText(selName, 13.0, UiKit.MUTED, 600, true)), 18, 22), 0, 14, 0, 0));

            // custom colour
            int hue = Theme.Hue;
            var sample = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(12) };
            var cust = UiKit.CreateText("", 13.5, UiKit.MUTED, 700);
            cust.VerticalAlignment = VerticalAlignment.Center;
            // Redraws the sample square and the "Hue N°" label from hue. It is called once right
            // away so the initial hue shows before any drag.
            Action refresh = () =>
            {
                sample.Background = UiKit.ToBrush(UiKit.FromHue(hue));
                cust.Text = "Hue " + hue + "°";
            };
            refresh();
            // The slider, Theme.Hue and the accent colour all run in degrees, 0–359.
            var slider = HueSlider(hue, v => { hue = v; refresh(); });
            // Setting Accent to "custom" makes the theme take its accent from Theme.Hue.
            var use = UiKit.Primary("Use this colour", "i-check", () => { Theme.Hue = hue; Theme.Accent = "custom"; Theme.Save(); Theme.Apply(a); ReTheme(a); });
            // Sample and button are docked to the sides before the label is added; a DockPanel
            // fills its remaining space with its last child, so the label must come last.
            var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
            DockPanel.SetDock(sample, Dock.Left);
            row.Children.Add(sample);
            DockPanel.SetDock(use, Dock.Right);
            row.Children.Add(use);
            row.Children.Add(UiKit.WithMargin(cust, 12, 0, 12, 0));
            col.Children.Add(UiKit.WithMargin(UiKit.Card(Stack(IconRow("i-new", "Your own colour", "Drag (or use the arrow keys) to pick any colour. It is adjusted so button text stays easy to read.", UiKit.SuccessColor),
                UiKit.WithMargin(slider, 0, 14, 0, 0), row), 18, 22), 0, 14, 0, 0));

            // the faint wash of accent colour behind the app
            col.Children.Add(UiKit.WithMargin(UiKit.Card(Stack(IconRow("i-img", "Background tint", "Give the background a little of your accent colour.", UiKit.BLUE),
                UiKit.WithMargin(Segment(new[] { "Off", "Soft", "Strong" }, Theme.Tint, i => { Theme.Tint = i; Theme.Save(); Theme.Apply(a); ReTheme(a); }), 0, 14, 0, 0)), 18, 22), 0, 14, 0, 0));

            // Resets preset, mode, accent and tint to their defaults but leaves Theme.Hue
            // untouched, so a previously chosen custom hue is still loaded into the slider later.
            var reset = UiKit.Ghost("Reset to " + Theme.DefName, "i-redo", () => { Theme.Preset = Theme.DefName; Theme.Mode = "auto"; Theme.Accent = Theme.DefAccent; Theme.Tint = 0; Theme.Save(); Theme.Apply(a); ReTheme(a); });
            reset.HorizontalAlignment = HorizontalAlignment.Left;
            col.Children.Add(UiKit.WithMargin(reset, 0, 16, 0, 0));
            col.Children.Add(UiKit.WithMargin(UiKit.CreateText("Your theme is saved only on this PC.", 12.5, UiKit.FAINT, 500, true), 0, 10, 0, 0));
            a.Push("Themes & colours", col, true);
        }
    }
}
