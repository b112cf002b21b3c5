/*
 * Builds the admin panel's shared form pieces, its idle auto-lock and its dashboard home page. The
 * form helpers (Label, Text, Pass, Choice, Date, Check) each add a caption and a control to a
 * panel and return the control so the caller can read it back. Touch records activity, and a
 * single 20-second timer started by Tick compares that time with LockAfter, then lays a
 * full-window lock layer over the pages until the user unlocks or signs out. The dashboard loads a
 * saved layout, creates default widgets the first time, fetches stats for the chosen period and
 * lays widget cards out, pairing half-width cards side by side.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using U = SollaVo.UiKit;

namespace SollaVo;

/// <summary>
/// Native admin panel: shared form helpers, idle auto-lock and the dashboard home page.
/// </summary>
internal static partial class AdminPanel
{
    /// <summary>
    /// Closes the most recently opened page tracked in open; an empty list makes this a no-op.
    /// </summary>
    private static void Back()
    {
        if (open.Count > 0)
        {
            var page = open[^1];
            win.ClosePage(page);
            open.Remove(page);
        }
    }

    /// <summary>Plain tappable text link.</summary>
    private static FrameworkElement Link(string s, Action a)
    {
        var t = U.CreateText(s, 14, Theme2.BLUE, 700);
        t.Tag = a;
        return U.MakeTappable(t, a);
    }

    /// <summary>
    /// Replaces everything in the box with a single loading line, so a caller fills the box again
    /// once its data arrives.
    /// </summary>
    private static void Wait(Panel box)
    {
        box.Children.Clear();
        box.Children.Add(U.WithMargin(U.CreateText("Loading…", 14, Theme2.MUTED, 600, true), 4, 24, 0, 24));
    }

    private static void Note(Panel box, string s) =>
        box.Children.Add(U.WithMargin(Theme2.Paragraph(s, 14), 4, 20, 0, 20));

    /// <summary>
    /// Adds an empty red status line to the panel and returns it so a form can later write errors
    /// or progress into it.
    /// </summary>
    private static TextBlock Status(Panel b)
    {
        var t = U.CreateText("", 13.5, U.RED, 600, true);
        b.Children.Add(U.WithMargin(t, 0, 10, 0, 0));
        return t;
    }

    /// <summary>
    /// Switches a status line from red to muted and shows a saving message, reusing the same
    /// TextBlock that Status created.
    /// </summary>
    private static void Busy(TextBlock t) { t.Foreground = U.ToBrush(Theme2.MUTED); t.Text = "Saving…"; }

    /// <summary>List card: title and subtitle on the left, value and pill on the right; tappable when a click is given.</summary>
    private static Border Item(string title, string? sub, string? right, string? pill,
        System.Windows.Media.Color pc, Action? click = null)
    {
        // The right-hand meta column is added and docked first so the title column, added last,
        // fills whatever width is left.
        var dp = new DockPanel { LastChildFill = true };
        var meta = U.Col();
        meta.HorizontalAlignment = HorizontalAlignment.Right;
        if (right != null)
        {
            var rt = U.CreateText(right, 15, Theme2.INK, 800);
            rt.HorizontalAlignment = HorizontalAlignment.Right;
            meta.Children.Add(rt);
        }
        if (pill != null)
        {
            meta.Children.Add(U.WithMargin(new Border { Child = U.Pill(pill, pc), HorizontalAlignment = HorizontalAlignment.Right }, 0, 4, 0, 0));
        }
        DockPanel.SetDock(meta, Dock.Right);
        dp.Children.Add(U.WithMargin(meta, 12, 0, 0, 0));
        var texts = U.Col();
        texts.Children.Add(U.CreateText(title, 15, Theme2.INK, 700));
        // A null or empty subtitle adds no second line, so the card shows only the title.
        if (!string.IsNullOrEmpty(sub))
        {
            texts.Children.Add(U.CreateText(sub, 13, Theme2.MUTED, 500, true));
        }
        dp.Children.Add(texts);
        var card = Theme2.Card(dp, 14, 16);
        card.Margin = new Thickness(0, 0, 0, 10);
        if (click != null)
        {
            U.MakeTappable(card, click);
        }
        return card;
    }

    /// <summary>Key/value row: grey label on the left, value right-aligned.</summary>
    private static void AddKeyValue(Panel box, string k, string v)
    {
        // The value is added first and docked right, so the grey label fills the remaining width
        // on the left; MaxWidth 520 makes long values wrap rather than push the label away.
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
        var val = U.CreateText(v, 14, Theme2.INK, 700, true);
        val.TextAlignment = TextAlignment.Right;
        val.MaxWidth = 520;
        DockPanel.SetDock(val, Dock.Right);
        row.Children.Add(val);
        row.Children.Add(U.CreateText(k, 14, Theme2.MUTED, 500, true));
        box.Children.Add(row);
    }

    private static Border Card(Panel inner)
    {
        var c = Theme2.Card(inner, 16, 18);
        c.Margin = new Thickness(0, 0, 0, 12);
        return c;
    }

    /// <summary>Single-choice chip group.</summary>
    private static FrameworkElement Chips(string[] vals, string[] labels, string cur, Action<string> pick)
    {
        // Builds one tappable chip per value, marking the one equal to cur as selected; labels is
        // indexed by the same positions as vals.
        var wrap = U.Wrap();
        wrap.Margin = new Thickness(0, 4, 0, 8);
        for (var i = 0; i < vals.Length; i++)
        {
            // Copying the value into a variable inside the loop gives each tap handler its own
            // value, so tapping the third chip calls pick with vals[2].
            var v = vals[i];
            wrap.Children.Add(U.MakeTappable(Theme2.Chip(labels[i], v == cur), () => pick(v)));
        }
        return wrap;
    }

    /// <summary>Themed confirmation — red action, grey "Cancel".</summary>
    private static void Confirm(string title, string body, string ok, Action a)
    {
        // The dialog passes null as the cancel action, so "Cancel" only dismisses it and a runs
        // only on the red button.
        win.Dialog("i-trash", U.RED, title, body, ok, a, "Cancel", null);
    }

    // ---- themed controls -------------------------------------------------

    private static TextBlock Label(Panel p, string s)
    {
        var t = U.CreateText(s, 13, Theme2.MUTED, 700, true);
        p.Children.Add(U.WithMargin(t, 2, 12, 0, 6));
        return t;
    }

    /// <summary>Labelled text box.</summary>
    private static Screens.Field Text(Panel p, string label, string? val = "", bool multi = false)
    {
        Label(p, label);
        // A null starting value becomes an empty string.
        var f = new Screens.Field(label, multi) { Text = val ?? "" };
        p.Children.Add(f);
        return f;
    }

    private static PasswordBox Pass(Panel p, string label)
    {
        Label(p, label);
        var pw = new PasswordBox
        {
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = U.ToBrush(Theme2.INK), CaretBrush = U.ToBrush(Theme2.BLUE), FontFamily = U.Font,
            FontSize = 15 * U.TextScale, Padding = new Thickness(12, 10, 12, 10), FocusVisualStyle = null
        };
        var bd = new Border
        {
            Background = U.ToBrush(Theme2.FIELD), BorderBrush = U.ToBrush(Theme2.LINE), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Child = U.PasswordField(pw)
        };
        // The border turns blue while the password box has keyboard focus and returns to the line
        // colour when focus leaves.
        pw.GotKeyboardFocus += (_, _) => bd.BorderBrush = U.ToBrush(Theme2.BLUE);
        pw.LostKeyboardFocus += (_, _) => bd.BorderBrush = U.ToBrush(Theme2.LINE);
        p.Children.Add(bd);
        return pw;
    }

    /// <summary>Labelled dropdown.</summary>
    private static ChoiceSelector Choice(Panel p, string label, string[] vals, string[] labels, string cur)
    {
        Label(p, label);
        var s = new ChoiceSelector(vals, labels, cur);
        p.Children.Add(s.Box);
        return s;
    }

    private static DatePicker Date(Panel p, string label, string ymd)
    {
        Label(p, label);
        var dp = new DatePicker
        {
            FontFamily = U.Font, FontSize = 14.5 * U.TextScale, SelectedDateFormat = DatePickerFormat.Long,
            Padding = new Thickness(8), MinHeight = 40
        };
        Theme2.Style(dp);
        // Only an exact yyyy-MM-dd string is accepted, for example "2024-03-05"; anything else
        // leaves the picker with no date selected.
        if (DateTime.TryParseExact(ymd, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
        {
            dp.SelectedDate = d;
        }
        p.Children.Add(dp);
        return dp;
    }

    /// <summary>
    /// With no date picked this yields today's date, so the result is always a yyyy-MM-dd string in
    /// the same format Date parses.
    /// </summary>
    private static string FormatYmd(DatePicker d) => (d.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static CheckBox Check(Panel p, string label, bool on)
    {
        var c = new CheckBox
        {
            Content = U.CreateText(label, 14, Theme2.INK, 500, true), IsChecked = on,
            Margin = new Thickness(0, 10, 0, 0), VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        Theme2.Style(c);
        p.Children.Add(c);
        return c;
    }

    /// <summary>
    /// An indeterminate (null) check state counts as off.
    /// </summary>
    private static bool IsOn(CheckBox c) => c.IsChecked == true;

    // ---- dashboard auto-lock --------------------------------------------
    // Stays signed in, but locks when idle and needs the password to unlock.

    /// <summary>Marks the user as active.</summary>
    public static void Touch() => lastTouch = DateTime.UtcNow;

    /// <summary>
    /// Only one timer exists at a time; a second call while it runs does nothing.
    /// </summary>
    private static void Tick()
    {
        if (ticker != null)
        {
            return;
        }
        ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        ticker.Tick += (_, _) =>
        {
            // The timer removes itself when no pages are open or nobody is signed in. The next
            // Tick call then creates a fresh one. Pages the window closed by itself (a tab picked
            // in the title bar) no longer count.
            open.RemoveAll(p => p.Parent == null);
            // With no open pages or no signed-in user the timer stops and clears itself, so a
            // later Tick call starts a fresh one.
            if (open.Count == 0 || currentUser == null)
            {
                ticker.Stop();
                ticker = null;
                return;
            }
            // Locks only once per idle spell: after Lock sets Locked the check is skipped until an
            // unlock clears it.
            if (!Locked && DateTime.UtcNow - lastTouch > LockAfter)
            {
                Lock();
            }
        };
        ticker.Start();
    }

    /// <summary>
    /// Repeated calls while already locked, or with nobody signed in, return without adding a
    /// second lock layer.
    /// </summary>
    private static void Lock()
    {
        if (Locked || currentUser == null)
        {
            return;
        }
        Locked = true;
        // Closes any open overlay first so nothing stays above the lock layer.
        win.CloseOverlay();
        // The grid is painted with the page background, so it hides the pages beneath while the
        // layer is shown.
        var holder = new Grid { Background = U.ToBrush(Theme2.BG) };
        var box = new StackPanel { Width = 420, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var lockBadge = U.Badge("i-lock", Theme2.BLUE, 64);
        lockBadge.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(lockBadge);
        var title = Theme2.Heading("Admin Panel locked", 22);
        title.TextAlignment = TextAlignment.Center;
        box.Children.Add(U.WithMargin(title, 0, 14, 0, 4));
        // Names the still-signed-in user by name and username, read from currentUser.
        var msg = Theme2.Paragraph("No activity for 10 minutes. " + GetString(currentUser, "name", "") + " (" + GetString(currentUser, "username", "") + ") is still signed in. Enter your password to continue.", 14);
        msg.TextAlignment = TextAlignment.Center;
        box.Children.Add(msg);
        var pw = Pass(box, "Password");
        var statusText = U.CreateText("", 13.5, U.RED, 600, true);
        statusText.TextAlignment = TextAlignment.Center;
        box.Children.Add(U.WithMargin(statusText, 0, 8, 0, 0));
        async void Go()
        {
            if (pw.Password.Length == 0)
            {
                statusText.Text = "Enter your password.";
                return;
            }
            try
            {
                await Call("admin/login", BuildObject(
                    "username", GetString(currentUser, "username", ""), "password", pw.Password,
                    "platform", "desktop", "machine", Environment.MachineName));
                UnlockView();
            }
            catch (ApiError ex) { statusText.Text = ex.Message; }
        }
        // The unlock that runs is LockForm's (admin/unlock, then Touch), so the panel does not lock again at once.
        var form = new LockForm { passwordBox = pw, statusText = statusText };
        pw.KeyDown += form.OnKeyDown;
        box.Children.Add(U.WithMargin(Theme2.Primary("Unlock", "i-lock", form.Unlock), 0, 12, 0, 0));
        var signOutLink = U.MakeTappable(U.CreateText("Sign out instead", 14, Theme2.MUTED, 700), SignOut);
        signOutLink.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(U.WithMargin(signOutLink, 0, 16, 0, 0));
        holder.Children.Add(box);
        // Keeping the layer in lockView lets UnlockView remove exactly this element later.
        lockView = holder;
        win.AddLayer(holder);
        // Puts the cursor in the password box so the user can type straight away.
        pw.Focus();
    }

    /// <summary>
    /// Clears the lock flag and removes the lock layer if one is shown; a call with no layer only
    /// resets the flag.
    /// </summary>
    private static void UnlockView()
    {
        Locked = false;
        if (lockView != null)
        {
            win.RemoveLayer(lockView);
            lockView = null;
        }
    }

    /// <summary>
    /// Any failure of the logout call is swallowed, so the local sign-out below runs every time.
    /// </summary>
    private static async void SignOut()
    {
        try { await Call("admin/logout", new JsonObject()); }
        catch { }
        // Clearing the token and the user also makes the idle timer stop itself on its next tick.
        AuthToken = "";
        currentUser = null;
        CloseAdmin();
        win.Toast("Signed out of the Admin Panel");
    }

    // ---- dashboard layout -----------------------------------------------

    private static async Task LoadLayout()
    {
        // Any failure, or a response without a layout object, leaves an empty layout, and
        // NativeWidgets then creates the default widgets into it.
        try { layout = GetObject(await Call("admin/dash-layout"), "layout") ?? new JsonObject(); }
        catch { layout = new JsonObject(); }
    }

    /// <summary>Native dashboard settings in the saved layout (default widgets created on first use).</summary>
    private static JsonObject NativeWidgets()
    {
        // Needs layout to be loaded first, because the default settings are written back into it.
        var nat = GetObject(layout, "native");
        if (nat == null || nat["w"] is not JsonArray)
        {
            var w = new JsonArray();
            var i = 0;
            // Eleven defaults, each given as type, metric key and colour; the widget ids run w0 to
            // w10 in this order.
            foreach (var d in new[] { new[] { "kpi", "sales", "#D6202A" }, new[] { "kpi", "bills", "#2563EB" },
                new[] { "kpi", "onlineOrders", "#059669" }, new[] { "kpi", "open", "#EA580C" },
                new[] { "tasks", "", "#2563EB" }, new[] { "quick", "", "" }, new[] { "chart", "", "#D6202A" },
                new[] { "bills", "", "" }, new[] { "recent", "", "" }, new[] { "stock", "", "" },
                new[] { "popular", "", "" } })
            {
                // KPI widgets start half width and every other type full width, all visible and
                // without a custom title.
                w.Add(BuildObject("id", "w" + i++, "t", d[0], "m", d[1], "c", d[2], "title", "", "size",
                    d[0] == "kpi" ? "half" : "full", "hide", false));
            }
            // The default period is "30", matching the fallback used when days is read elsewhere.
            nat = BuildObject("w", w, "days", "30");
            layout!["native"] = nat;
        }
        return nat;
    }

    /// <summary>
    /// Picks a display title: a custom title first, then for KPI widgets the label of the matching
    /// metric, then the label of the widget type, and finally the raw type.
    /// </summary>
    private static string WTitle(JsonObject w)
    {
        if (GetString(w, "title", "").Length > 0)
        {
            return GetString(w, "title", "");
        }
        var t = GetString(w, "t", "");
        // For example {t:"kpi", m:"sales", title:""} returns the second column of the METRICS row
        // whose first column is "sales".
        if (t == "kpi")
        {
            foreach (var row in METRICS)
            {
                if (row[0] == GetString(w, "m", ""))
                {
                    return row[1];
                }
            }
        }
        foreach (var row in WTYPES)
        {
            if (row[0] == t)
            {
                return row[1];
            }
        }
        return t;
    }

    private static System.Windows.Media.Color WidgetColor(JsonObject w)
    {
        // An empty colour falls back to #D6202A, and a value that fails to parse falls back to the
        // theme blue.
        try { return U.ParseColor(GetString(w, "c", "#D6202A").Length > 0 ? GetString(w, "c", "#D6202A") : "#D6202A"); }
        catch { return Theme2.BLUE; }
    }

    /// <summary>Signed-in landing page: period picker, task bell, signed-in user and dashboard.</summary>
    private static void Home()
    {
        // homeBody is kept so the period picker can redraw the dashboard into the same panel.
        homeBody = Body();
        var tools = U.Row();
        var nat = NativeWidgets();
        periodBox = new System.Windows.Controls.ComboBox
        {
            FontFamily = U.Font, FontSize = 13.5 * U.TextScale, FontWeight = FontWeights.SemiBold,
            Padding = new Thickness(10, 7, 10, 7), MinHeight = 38, MinWidth = 170,
            VerticalContentAlignment = VerticalAlignment.Center,
            FocusVisualStyle = null
        };
        Theme2.Style(periodBox);
        foreach (var p in DayFilterLabels)
        {
            periodBox.Items.Add("🕒  " + p);
        }
        // IndexOf gives -1 when the saved period is not in DAYS, and Math.Max turns that into the
        // first option; labels are assumed to sit at the same indexes as DAYS.
        periodBox.SelectedIndex = Math.Max(0, Array.IndexOf(DAYS, GetString(nat, "days", "30")));
        periodBox.SelectionChanged += (_, _) =>
        {
            if (periodBox.SelectedIndex < 0)
            {
                return;
            }
            // Writes the chosen period into the layout, saves it and reloads the dashboard for the
            // new range.
            NativeWidgets()["days"] = DAYS[periodBox.SelectedIndex];
            SaveLayout(false);
            Dash(homeBody);
        };
        tools.Children.Add(periodBox);
        // Bell = my tasks; the dot lights up when something is open.
        var bellBtn = new Grid { Width = 40, Height = 38, Margin = new Thickness(10, 0, 0, 0) };
        bellBtn.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(10), BorderBrush = U.ToBrush(Theme2.LINE), BorderThickness = new Thickness(1),
            Background = U.ToBrush(Theme2.CARD)
        });
        bellBtn.Children.Add(U.Center(U.Ico("i-bell", 18, Theme2.INK)));
        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 9, Height = 9, Fill = U.ToBrush(Theme2.RED),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 7, 9, 0), Visibility = Visibility.Collapsed
        };
        bellBtn.Children.Add(dot);
        // Kept in a field so each Dash call can refresh the dot.
        bellDot = dot;
        bellBtn.ToolTip = "My tasks";
        tools.Children.Add(U.MakeTappable(bellBtn, Tasks));
        var who = U.Row();
        who.Margin = new Thickness(14, 0, 0, 0);
        who.Children.Add(Theme2.Avatar(GetString(currentUser!, "name", ""), 38));
        var texts = U.Col();
        texts.Margin = new Thickness(9, 0, 0, 0);
        texts.VerticalAlignment = VerticalAlignment.Center;
        texts.Children.Add(U.CreateText(GetString(currentUser!, "name", ""), 14, Theme2.INK, 700));
        texts.Children.Add(U.CreateText(GetString(currentUser!, "roleLabel", ""), 12, Theme2.MUTED, 500));
        who.Children.Add(texts);
        tools.Children.Add(who);
        // The page is pushed before Dash runs, so the body is on screen while the stats load.
        Push("Admin Panel", homeBody, null, tools, true);
        Dash(homeBody);
    }

    /// <summary>
    /// Rebuilds the whole dashboard on each call: a button row, a host grid for the widgets and a
    /// footer, with the host filled once stats arrive so the footer stays at the bottom.
    /// </summary>
    private static async void Dash(StackPanel b)
    {
        b.Children.Clear();
        var days = GetString(NativeWidgets(), "days", "30");
        var top = U.Row();
        top.HorizontalAlignment = HorizontalAlignment.Right;
        top.Margin = new Thickness(0, 0, 0, 14);
        top.Children.Add(Theme2.Small("Lock now", Lock));
        top.Children.Add(U.WithMargin(Theme2.Small("Customize dashboard", EditDash), 8, 0, 0, 0));
        b.Children.Add(top);
        var host = new Grid();
        b.Children.Add(host);
        var footer = U.CreateText("Signed in as " + GetString(currentUser!, "name", "") + " · @" + GetString(currentUser!, "username", "")
            + ". Use the menu bar above for every section. GST returns, reports and backups open on the website.",
            12.5, Theme2.MUTED, 500, true);
        footer.TextAlignment = TextAlignment.Center;
        b.Children.Add(U.WithMargin(footer, 0, 14, 0, 0));
        // Keep the bell dot fresh.
        if (bellDot != null)
        {
            // Asks for the user's open tasks and shows the red dot only when the open count in
            // "mine" is above zero.
            Run("admin/tasks?scope=mine&status=open", null, j =>
            {
                var m = GetObject(j, "mine");
                bellDot.Visibility = m != null && GetLong(m, "open") > 0 ? Visibility.Visible : Visibility.Collapsed;
            }, null);
        }
        JsonObject? st = null;
        // Without the view permission no stats are fetched, st stays null and every metric reads
        // as zero.
        if (Can("dash", 'v'))
        {
            Wait(host);
            // On an API error the message is shown in place of the widgets.
            try { st = await Call("admin/stats?days=" + days); }
            catch (ApiError ex) { host.Children.Clear(); Note(host, ex.Message); return; }
        }
        DrawDash(host, st);
    }

    private static FrameworkElement Menu(string ic, string t, Action a)
    {
        var row = new DockPanel();
        var badge = U.Badge(ic, Theme2.BLUE, 38);
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);
        row.Children.Add(U.WithMargin(U.CreateText(t, 15, Theme2.INK, 700, true), 12, 0, 0, 0));
        ((FrameworkElement)row.Children[1]).VerticalAlignment = VerticalAlignment.Center;
        var c = Theme2.Card(row, 14, 16);
        U.MakeTappable(c, a);
        return c;
    }

    /// <summary>
    /// Reads one dashboard number: stock keys come from the "stock" object and every other key from
    /// "totals"; a null stats object gives 0.
    /// </summary>
    private static long Metric(JsonObject? s, string k)
    {
        if (s == null)
        {
            return 0;
        }
        var totals = GetObject(s, "totals");
        var stock = GetObject(s, "stock");
        return k switch
        {
            "stockValue" => GetLong(stock, "value"),
            "stockUnits" => GetLong(stock, "units"),
            "lowStock" => GetLong(stock, "low"),
            "outStock" => GetLong(stock, "out"),
            _ => GetLong(totals, k)
        };
    }

    /// <summary>
    /// The keys whose values are amounts of money.
    /// </summary>
    private static bool IsMoney(string k) =>
        k == "sales" || k == "billSales" || k == "orderSales" || k == "avg" || k == "stockValue";

    /// <summary>
    /// Walks the widgets in saved order, skipping hidden ones and any for which Widget returns no
    /// card.
    /// </summary>
    private static void DrawDash(Grid host, JsonObject? s)
    {
        host.Children.Clear();
        var col = U.Col();
        host.Children.Add(col);
        Grid? pair = null;
        foreach (var w in Each(GetArray(NativeWidgets(), "w")))
        {
            if (GetBool(w, "hide"))
            {
                continue;
            }
            var card = Widget(w, s);
            if (card == null)
            {
                continue;
            }
            // Half-width cards fill a two-column grid with a 12-unit gap: the first opens a new
            // row and the second lands in column 2 and closes it, so kpi, kpi, kpi, kpi, tasks
            // gives two rows of two cards, then tasks at full width.
            if (GetString(w, "size", "") == "half")
            {
                if (pair == null)
                {
                    pair = new Grid { Margin = new Thickness(0, 0, 0, 12) };
                    pair.ColumnDefinitions.Add(new ColumnDefinition());
                    pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
                    pair.ColumnDefinitions.Add(new ColumnDefinition());
                    pair.Children.Add(card);
                    col.Children.Add(pair);
                }
                else
                {
                    Grid.SetColumn(card, 2);
                    pair.Children.Add(card);
                    pair = null;
                }
            }
            else
            {
                // A full-width card ends any half-filled row, so a lone half card keeps its row to
                // itself.
                pair = null;
                card.Margin = new Thickness(0, 0, 0, 12);
                col.Children.Add(card);
            }
        }
    }
}
