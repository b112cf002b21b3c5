using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SollaVo;

/// <summary>Screens — pure presentation. Builds the pages the main window shows.</summary>
internal static partial class Screens
{
    private static readonly Color Gold = (Color)ColorConverter.ConvertFromString("#F0C75E");

    public const string GET_URL = "https://store.example/get.html";

    // ── Warranty ──
    private const string WKEY = "warranty";

    private static readonly string[] WCATS =
        ["general", "electronics", "home", "automotive", "mobile", "grocery", "beauty", "apparel", "other"];

    private static readonly string[] WICON =
        ["i-package", "i-body", "i-home", "i-car", "i-cpu", "i-cart", "i-tower", "i-chip", "i-pencil"];

    private static readonly string[] WMONTHS =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// Each number here is the month number for the name at the same index in WMONTHS, so both
    /// arrays must keep the same order.
    /// </summary>
    private static readonly int[] WMONTH_N = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12];
    private static readonly string[] DATE_FMT = ["d MMM yyyy", "dd-MM-yyyy", "yyyy-MM-dd", "MM/dd/yyyy", "M/d/yyyy"];

    private static Border wHome;

    /// <summary>The shop's hours, kept with the closures in Hours.</summary>
    private static int OpenH => Hours.OpenH;
    private static int CloseH => Hours.CloseH;

    /// <summary>A fresh page body — every tab builds into its own.</summary>
    public static StackPanel Body() => new();

    private static T Add<T>(Panel p, T e, double top = 0) where T : FrameworkElement
    {
        // Only the top margin is replaced; left, right and bottom set on the element before the
        // call survive.
        e.Margin = new Thickness(e.Margin.Left, top, e.Margin.Right, e.Margin.Bottom);
        p.Children.Add(e);
        return e;
    }

    // ───────── Business hours & service ─────────

    /// <summary>The clock to judge hours by. Hours are compared in the fixed IST time zone, never
    /// whatever clock the machine happens to sit on.</summary>
    public static DateTime NowIST() =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, IST());

    private static TimeZoneInfo IST()
    {
        // Windows registers the zone as "India Standard Time"; on other systems the lookup throws
        // and the IANA id is tried next.
        try { return TimeZoneInfo.FindSystemTimeZoneById("India Standard Time"); }
        catch
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata"); }
            catch { return TimeZoneInfo.CreateCustomTimeZone("IST", TimeSpan.FromMinutes(330), "IST", "IST"); }
        }
    }

    /// <summary>Open right now? A festival or leave overrides the set service hours — it goes by
    /// IST, the shop's own day.</summary>
    public static bool IsOpen()
    {
        // Any current festival or leave closes the shop whatever the clock says, so this check
        // runs before the hours are read.
        if (Hours.Now() != null) return false;
        var h = NowIST().Hour;
        // The open hour counts as open and the close hour does not: with 8 and 22, 21:59 is open
        // and 22:00 is closed. Only whole hours compare, and a close hour at or below the open
        // hour makes this always false.
        return h >= OpenH && h < CloseH;
    }

    // ───────── The common page shell every primary tab shares ─────────

    private static FrameworkElement TabPage(StackPanel b) => MainWindow.Scroll(b, 1120);

    // ───────── Settings shared widgets ─────────

    /// <summary>A row that reads — an icon, a title, a subtitle and an optional trailing control
    /// vertically centred beside the text.</summary>
    public static FrameworkElement IconRow(string icon, string t, string s, Color c,
                                           FrameworkElement? right = null)
    {
        var dock = new DockPanel();
        var badge = UiKit.Badge(icon, c, 40);
        // The badge sits at the top so that it stays level with the title when the subtitle wraps
        // onto more lines.
        badge.VerticalAlignment = VerticalAlignment.Top;
        DockPanel.SetDock(badge, Dock.Left);
        dock.Children.Add(badge);

        // The trailing control is docked before the text because the last child of a DockPanel
        // fills the remaining space; added after, it would take the fill slot instead.
        if (right != null)
        {
            DockPanel.SetDock(right, Dock.Right);
            right.VerticalAlignment = VerticalAlignment.Center;
            dock.Children.Add(right);
        }

        var txt = UiKit.Col();
        txt.Margin = new Thickness(14, 0, 8, 0);
        txt.VerticalAlignment = VerticalAlignment.Center;
        txt.Children.Add(UiKit.CreateText(t, 15, UiKit.TEXT, 800));
        // A null or empty subtitle adds no second line, so the row shrinks to the title alone.
        if (!string.IsNullOrEmpty(s)) txt.Children.Add(UiKit.CreateText(s, 13.5, UiKit.MUTED, 500));
        dock.Children.Add(txt);
        return dock;
    }

    private static FrameworkElement Chevron() => UiKit.Ico("i-right", 18, UiKit.FAINT);

    private static Border TapCard(UIElement child, Action click, double pad = 18) =>
        UiKit.MakeTappable(UiKit.Card(child, pad), click);

    private static StackPanel Stack(params FrameworkElement[] items)
    {
        var sp = UiKit.Col();
        foreach (var i in items) sp.Children.Add(i);
        return sp;
    }

    // ───────── Shared pieces ─────────

    /// <summary>The closing block every tab ends on — the shop's name and the pair of legal markers.
    /// Each one opens its own sheet.</summary>
    private static FrameworkElement Footer(MainWindow a)
    {
        var col = UiKit.Col();
        col.HorizontalAlignment = HorizontalAlignment.Center;
        col.Margin = new Thickness(0, 34, 0, 0);

        var title = UiKit.CreateText("Northwind Computers", 12.5, UiKit.FAINT, 700, false);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        col.Children.Add(title);

        var loc = UiKit.CreateText("Riverside, Springfield", 12.5, UiKit.FAINT, 500, false);
        loc.HorizontalAlignment = HorizontalAlignment.Center;
        col.Children.Add(loc);

        // Privacy and Terms — each opens its own sheet.
        var row = UiKit.Row();
        row.HorizontalAlignment = HorizontalAlignment.Center;
        row.Margin = new Thickness(0, 6, 0, 4);
        // The link captions come from the loaded content, not literals, so the content must carry
        // legal.privacy.t and legal.terms.t.
        row.Children.Add(UiKit.MakeTappable(UiKit.CreateText(AppStore.ToDisplayString(AppStore.Content["legal"]["privacy"]["t"]), 12.5, UiKit.BRAND, 700, false), () => Legal(a, "privacy"), false));
        row.Children.Add(UiKit.CreateText("   ·   ", 12.5, UiKit.FAINT, 500, false));
        row.Children.Add(UiKit.MakeTappable(UiKit.CreateText(AppStore.ToDisplayString(AppStore.Content["legal"]["terms"]["t"]), 12.5, UiKit.BRAND, 700, false), () => Legal(a, "terms"), false));
        col.Children.Add(row);

        var ver = UiKit.CreateText($"App version {AppStore.Version}", 11.5, UiKit.FAINT, 500, false);
        ver.HorizontalAlignment = HorizontalAlignment.Center;
        col.Children.Add(ver);
        return col;
    }

    private static FrameworkElement TabTitle(string t, string? s)
    {
        var col = UiKit.Col();
        col.Margin = new Thickness(2, 18, 0, 16);
        col.Children.Add(UiKit.Heading(t, 32));
        // Only null drops the subtitle; an empty string still adds a line.
        if (s != null) col.Children.Add(UiKit.CreateText(s, 15, UiKit.MUTED, 500));
        return col;
    }

    private static List<FrameworkElement> ToElementList(IEnumerable<FrameworkElement> e) => e.ToList();
}
