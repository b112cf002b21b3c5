/*
 * Decides whether the shop is closed for a festival and builds the matching store-front banner.
 * Closures are objects with "from" and "until" times written in Indian time. They are loaded once
 * from a cached file or the bundled resource, or passed in through Set, and held in one shared
 * static field. Now, ReopenedToday and Next check that list against the current UTC time, and
 * Label, When and Line turn one closure into text. Card combines these: a current closure gives a
 * "closed" banner, one that ended earlier today gives an "open again" banner, and otherwise there
 * is no banner.
 */
using System;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace SollaVo;
internal static class Hours
{
    /// <summary>
    /// Null until the list is first loaded or set; once filled, every lookup uses it without
    /// reading the file again.
    /// </summary>
    private static JsonArray? list;
    private static string CacheFile => System.IO.Path.Combine(AppStore.Dir, "festivals.json");
    /// <summary>
    /// A null argument is ignored, so the list already held stays in use.
    /// </summary>
    public static void Set(JsonArray a) { if (a != null) list = a; }
    public static string Json => list?.ToJsonString() ?? "";
    private static JsonArray All()
    {
        if (list != null) return list;
        // A missing or unreadable cache file, or one without a "closures" array, leaves the list
        // null so that the bundled copy is tried next.
        try { if (System.IO.File.Exists(CacheFile)) list = (JsonNode.Parse(System.IO.File.ReadAllText(CacheFile)) as JsonObject)?["closures"] as JsonArray; } catch { }
        if (list == null) try { list = (JsonNode.Parse(AppStore.Res("festivals.json")) as JsonObject)?["closures"] as JsonArray; } catch { }
        // Falling back to an empty array also stops later calls from retrying the file and the
        // resource.
        return list ??= new JsonArray();
    }
    private static DateTime? Utc(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        if (s!.Length > 16) s = s[..16]; // drop any seconds
        // Text longer than ten characters is read as a date plus a time, and anything shorter as a
        // bare date. The result is shifted from Indian time to UTC, so a bare date (midnight IST)
        // becomes 18:30 UTC of the previous day. Text that fits neither pattern gives null.
        return DateTime.TryParseExact(s, s.Length > 10 ? "yyyy-MM-dd'T'HH:mm" : "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? DateTime.SpecifyKind(d - IstOff, DateTimeKind.Utc) : null;
    }
    /// <summary>
    /// Returns "" when the object or key is missing or when the value is not a JSON string.
    /// </summary>
    private static string S(JsonObject? c, string k) { var v = c?[k] as JsonValue; return v != null && v.TryGetValue<string>(out var s) ? s : ""; }

    public static JsonObject? Now()
    {
        try
        {
            var now = DateTime.UtcNow;
            // The first closure in list order whose window covers now wins. Entries with missing,
            // unparseable or reversed times are skipped.
            foreach (var x in All())
                if (x is JsonObject c && Utc(S(c, "from")) is { } f && Utc(S(c, "until")) is { } u && u > f && now >= f && now < u) return c;
        }
        catch { }
        return null;
    }

    /// <summary>The holiday that ended earlier today (Indian time). Drives the post-holiday "we're open" banner.</summary>
    public static JsonObject? ReopenedToday()
    {
        try
        {
            var now = DateTime.UtcNow;
            var today = (now + IstOff).Date;
            // Only the end time is checked here, and whole days are compared in IST. A closure
            // that ended at 09:00 IST therefore keeps matching until midnight IST.
            foreach (var x in All())
                if (x is JsonObject c && Utc(S(c, "until")) is { } u && now >= u && (u + IstOff).Date == today) return c;
        }
        catch { }
        return null;
    }
    /// <summary>
    /// Takes the label for the current language, then the English label, then a generic "Closed
    /// till" phrase built from the "reopen" text.
    /// </summary>
    public static string Label(JsonObject c) => (S(c?["label"] as JsonObject, AppStore.Lang) is { Length: > 0 } l ? l : S(c?["label"] as JsonObject, "en")) is { Length: > 0 } r ? r : "Closed till " + (S(c, "reopen") is { Length: > 0 } x ? x : "the holiday ends");
    /// <summary>
    /// Shows the end time in IST on a 12-hour clock and adds minutes only when they are nonzero.
    /// 18:30 gives "…, 6:30 PM" and 09:00 gives "…, 9 AM"; an unparseable "until" gives "".
    /// </summary>
    public static string When(JsonObject c) => Utc(S(c, "until")) is { } u ? (u + IstOff).ToString("ddd d MMM, h", System.Globalization.CultureInfo.InvariantCulture) + ((u + IstOff).Minute > 0 ? ":" + (u + IstOff).ToString("mm", System.Globalization.CultureInfo.InvariantCulture) : "") + " " + ((u + IstOff).Hour < 12 ? "AM" : "PM") : "";
    private static readonly TimeSpan IstOff = TimeSpan.FromMinutes(330);
    public static string Line(JsonObject c) => Label(c) + " · opens " + When(c);

    /// <summary>The signed in shop's business hours — 8 to 22 when the shop sets none.</summary>
    public static int OpenH => AppStore.GetInt(AppStore.Shop["open"]) != 0 ? AppStore.GetInt(AppStore.Shop["open"]) : 8;

    /// <summary>
    /// A value that reads as 0 falls back to the default, the same as the opening hour above.
    /// </summary>
    public static int CloseH => AppStore.GetInt(AppStore.Shop["close"]) != 0 ? AppStore.GetInt(AppStore.Shop["close"]) : 22;

    /// <summary>Time until the shop next opens or closes, judged in IST as Screens.IsOpen does: a
    /// closure lasts to its "until", then today's close, today's opening or tomorrow's.</summary>
    public static TimeSpan UntilChange()
    {
        var now = DateTime.UtcNow;
        // During a closure the result is the time left until it ends, and regular hours are
        // ignored.
        if (Now() is { } c && Utc(S(c, "until")) is { } u) return u - now;
        var ist = now + IstOff;
        // Compares whole hours only. With hours 8 and 22, 23:10 IST gives tomorrow's 08:00, which
        // is 8 h 50 min away.
        return (ist.Hour < OpenH ? ist.Date.AddHours(OpenH) : ist.Hour < CloseH ? ist.Date.AddHours(CloseH) : ist.Date.AddDays(1).AddHours(OpenH)) - ist;
    }

    /// <summary>The next closure still to come and the time until it starts: the festival countdown.</summary>
    public static (JsonObject c, TimeSpan left)? Next()
    {
        (JsonObject c, TimeSpan left)? next = null;
        try
        {
            var now = DateTime.UtcNow;
            // Keeps the closure with the earliest future start; when two starts are equal, the
            // earlier list entry stays.
            foreach (var x in All())
                if (x is JsonObject c && Utc(S(c, "from")) is { } f && Utc(S(c, "until")) is { } u && u > f && f > now && (next == null || f - now < next.Value.left)) next = (c, f - now);
        }
        catch { }
        return next;
    }

    /// <summary>The store-front banner: "we're closed till X" on a holiday, OR "we're open again" the morning it lifts. Null otherwise.</summary>
    public static FrameworkElement? Card(MainWindow w)
    {
        try
        {
            JsonObject c; bool closed;
            // A current closure takes priority over one that ended earlier today.
            if (Now() is { } h) { c = h; closed = true; }
            else if (ReopenedToday() is { } r) { c = r; closed = false; }
            else return null;

            var bg = closed ? UiKit.ParseColor("#fde68a") : UiKit.ParseColor("#bbf7d0");
            var fg = closed ? UiKit.ParseColor("#7c1d1d") : UiKit.ParseColor("#065f46");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var ico = new TextBlock
            {
                Text = closed ? "🪔" : "🎉", FontSize = 34, Margin = new Thickness(0, 0, 16, 0),
                VerticalAlignment = VerticalAlignment.Top, FontFamily = new FontFamily("Segoe UI Emoji")
            };
            grid.Children.Add(ico);

            var col = UiKit.Col(0);
            Grid.SetColumn(col, 1);
            // A closed banner uses the "title" text or falls back to the label. The reopened
            // banner names the "reopen" day or says "Today".
            col.Children.Add(UiKit.CreateText(closed ? (S(c, "title") is { Length: > 0 } t ? t : Label(c)) : "We are open again · " + (S(c, "reopen") is { Length: > 0 } day ? day : "Today"), 20, bg, 800, true));
            col.Children.Add(UiKit.WithMargin(UiKit.CreateText(closed ? S(c, "msg") : (S(c, "openMsg") is { Length: > 0 } openMsg ? openMsg : "We are open again from today."), 14, UiKit.WithAlpha(Colors.White, 0.92), 500, true), 0, 6, 0, 0));

            var pills = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // The "back in business" pill (closed till X) OR a usual "Open today 8–10".
            pills.Children.Add(new Border
            {
                Background = UiKit.ToBrush(bg), CornerRadius = new CornerRadius(99), Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(0, 0, 10, 6), VerticalAlignment = VerticalAlignment.Center,
                Child = UiKit.CreateText(closed ? "Opens " + (S(c, "reopen") is { Length: > 0 } bd ? bd + " · " : "") + When(c) : "Open today 8 AM – 10 PM", 13, fg, 800, false)
            });
            // The WhatsApp button appears only while the shop is closed, and its prefilled message
            // names the reopen day.
            if (closed)
            {
                var reopen = S(c, "reopen") is { Length: > 0 } text ? text : "the holiday ends";
                var wa = UiKit.WaBtn("WhatsApp", () => w.Wa("Hello SollaVo, I have a question (I know the shop is closed till " + reopen + ")."));
                wa.Margin = new Thickness(0, 0, 0, 6);
                pills.Children.Add(wa);
            }
            col.Children.Add(pills);
            grid.Children.Add(col);

            var wrap = new Border
            {
                CornerRadius = new CornerRadius(20), Padding = new Thickness(22, 18, 22, 14),
                Margin = new Thickness(0, 0, 0, 18),
                Background = new LinearGradientBrush(closed ? UiKit.ParseColor("#7c1d1d") : UiKit.ParseColor("#065f46"), closed ? UiKit.ParseColor("#9a3412") : UiKit.ParseColor("#0f766e"), 20),
                Child = grid
            };
            // Gives screen readers a spoken name for the whole banner.
            System.Windows.Automation.AutomationProperties.SetName(wrap, closed ? Line(c) : "We are open again");
            return wrap;
        }
        catch (Exception ex) { Program.Log("hours-card", ex); return null; }
    }
}
