/*
 * Builds WPF screens and widgets for theming and for the tool pages: a theme preview, preset
 * tiles, a hue slider, segmented and chip pickers, a two-column tool layout, data-driven wizards,
 * a saved-requests list and a charger finder. Wizards read their field definitions from the
 * "wizards" store object and keep the current answers in a dictionary. Every edit reruns
 * Estimators.Compute, and the answer panel's text goes into the chat message. Each screen is built
 * into Body() and shown with a.Push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace SollaVo;

internal static partial class Screens
{
    // ---- Theme page : big live preview + preset tiles ----
    static FrameworkElement ThemePreview()
    {
        // The header row adds the dot and the pill before the app name, because a DockPanel's last
        // child fills the space that is left.
        var row = new DockPanel();
        var dot = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = UiKit.ToBrush(UiKit.BRAND) };
        DockPanel.SetDock(dot, Dock.Left); row.Children.Add(dot);
        string summary = Theme.Summary();
        // Any summary that starts with "Custom" is shown only as "Custom", so the pill stays
        // short.
        var pill = UiKit.Pill(summary.StartsWith("Custom") ? "Custom" : summary, UiKit.BRAND); DockPanel.SetDock(pill, Dock.Right); row.Children.Add(pill);
        var appName = UiKit.WithMargin(UiKit.CreateText("SollaVo", 15, UiKit.TEXT, 800), 10, 0, 0, 0); appName.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(appName);
        // Two equal columns with a 10px gutter. The buttons are for looks only, so their actions
        // do nothing.
        var actions = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        actions.ColumnDefinitions.Add(new ColumnDefinition());
        actions.Children.Add(UiKit.Primary("Primary", null, () => { }));
        var gh = UiKit.Ghost("Second", null, () => { }); Grid.SetColumn(gh, 2); actions.Children.Add(gh);
        var card = UiKit.Card(Stack(UiKit.CreateText("Preview", 12, UiKit.FAINT, 700, true),
                                UiKit.CreateText("Fast chargers, CCTV and repairs", 15, UiKit.TEXT, 700, true),
                                UiKit.CreateText("This is how cards, text and buttons look.", 13, UiKit.MUTED, 500, true),
                                actions), 16, 22);
        // The outer frame uses the live background and line colours, so the preview follows
        // whichever theme is active.
        var bg = new Border { Background = UiKit.ToBrush(UiKit.BackgroundColor), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(20), Padding = new Thickness(14) };
        bg.Child = Stack(row, UiKit.WithMargin(card, 0, 12, 0, 0));
        return bg;
    }
    static FrameworkElement PresetTile(string[] pr, Action on)
    {
        // pr holds the name, mode, accent and tint. Mode "auto" follows UiKit.Dark, and any other
        // mode except "light" is dark. Only "black" sets the black flag. pr[3] must parse as an
        // int or int.Parse throws.
        var cols = Theme.Palette(pr[1] == "auto" ? UiKit.Dark : pr[1] != "light", pr[1] == "black", pr[2], 0, int.Parse(pr[3]));
        // A tile counts as selected only when its mode, accent and tint all match the current
        // Theme values.
        bool sel = pr[1] == Theme.Mode && pr[2] == Theme.Accent && int.Parse(pr[3]) == Theme.Tint;
        var inner = new DockPanel();
        // Palette slots as used here: 0 is the tile background, 1 the mini card, 3 the borders and
        // bar, 4 and 5 the text bars, and 7 the accent.
        var strip = RoundedBar(cols[7], 14, 14, 0); DockPanel.SetDock(strip, Dock.Left); inner.Children.Add(strip);
        var s = RoundedBar(cols[3], double.NaN, 6, 0); s.HorizontalAlignment = HorizontalAlignment.Stretch; s.Margin = new Thickness(8, 0, 0, 0);
        inner.Children.Add(s);
        var mini = new Border { Background = UiKit.ToBrush(cols[1]), BorderBrush = UiKit.ToBrush(cols[3]), BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(10), Padding = new Thickness(8), Margin = new Thickness(0, 8, 0, 0),
                                Child = Stack(RoundedBar(cols[4], 60, 5, 0), RoundedBar(cols[5], 40, 4, 6), new Border { Height = 12, CornerRadius = new CornerRadius(6), Background = UiKit.ToBrush(cols[7]), Margin = new Thickness(0, 8, 0, 0) }) };
        var nameRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The check icon is docked right before the name is added, so the name takes the remaining
        // width and trims with an ellipsis.
        if (sel) { var ok = UiKit.Ico("i-check", 16, cols[7]); DockPanel.SetDock(ok, Dock.Right); nameRow.Children.Add(ok); }
        nameRow.Children.Add(new TextBlock { Text = pr[0], FontSize = 13.5 * UiKit.TextScale, FontWeight = FontWeights.ExtraBold, Foreground = UiKit.ToBrush(cols[4]), FontFamily = UiKit.Font, TextTrimming = TextTrimming.CharacterEllipsis });
        // The selected tile is marked by a brand-coloured 2.5px border instead of a 1px line
        // border.
        var tile = new Border { Background = UiKit.ToBrush(cols[0]), BorderBrush = UiKit.ToBrush(sel ? UiKit.BRAND : UiKit.LINE), BorderThickness = new Thickness(sel ? 2.5 : 1),
                                CornerRadius = new CornerRadius(16), Padding = new Thickness(10),
                                Child = Stack(inner, mini, nameRow) };
        tile.ToolTip = pr[0] + " theme" + (sel ? " (selected)" : "");
        AutomationProperties.SetName(tile, pr[0] + " theme");
        return UiKit.MakeTappable(tile, on, true);
    }

    // ---- Hue slider ----
    static FrameworkElement HueSlider(int start, Action<int> changed)
    {
        var stops = new GradientStopCollection();
        // Makes 13 stops at hues 0, 30, … 330, and 359, since k=12 would give 360, which is
        // clamped. Each stop sits at k/12 along the track. Lightness is 0.56 in dark mode and 0.46
        // otherwise.
        for (int k = 0; k <= 12; k++) stops.Add(new GradientStop(Theme.HslToColor(Math.Min(359, k * 30), 0.78, UiKit.Dark ? 0.56 : 0.46), k / 12.0));
        // The transparent background lets the whole 32px-high grid take mouse hits, not just the
        // track and knob. Focusable allows arrow-key control.
        var g = new Grid { Height = 32, Focusable = true, Cursor = Cursors.Hand, Background = Brushes.Transparent, FocusVisualStyle = null };
        var track = new Border { Height = 14, CornerRadius = new CornerRadius(7), Background = new LinearGradientBrush(stops, 0), VerticalAlignment = VerticalAlignment.Center };
        var knob = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = Brushes.White, BorderBrush = UiKit.ToBrush(UiKit.TEXT),
                            BorderThickness = new Thickness(2.5), HorizontalAlignment = HorizontalAlignment.Left,
                            Effect = new DropShadowEffect { BlurRadius = 6, ShadowDepth = 1, Opacity = 0.3 } };
        var tt = new TranslateTransform(); knob.RenderTransform = tt;
        g.Children.Add(track); g.Children.Add(knob);
        // Maps hue 0–359 to the travel left after the knob width. For example, width 300 with a
        // 26px knob gives 274, and hue 180 gives X ≈ 137.4.
        void place() => tt.X = Math.Max(0, g.ActualWidth - knob.ActualWidth) * start / 359.0;
        void jumpTo(double x)
        {
            // Before layout the span is zero or less, so the method returns without changing the
            // hue or calling back.
            double span = g.ActualWidth - knob.ActualWidth;
            if (span <= 0) return;
            // Centres the knob under the pointer. For example, x=150 with span 274 gives
            // (150−13)/274 = 0.5, and 0.5×359 = 179.5, which rounds to 180.
            start = (int)Math.Round(Math.Clamp((x - knob.ActualWidth / 2) / span, 0, 1) * 359);
            place();
            // The callback fires on every drag step, even when the rounded hue has not changed.
            changed(start);
        }
        g.SizeChanged += (_, _) => place();
        // Capturing the mouse keeps a drag working outside the control. MouseMove only acts while
        // the capture is held.
        g.MouseLeftButtonDown += (_, e) => { g.CaptureMouse(); jumpTo(e.GetPosition(g).X); };
        g.MouseMove += (_, e) => { if (g.IsMouseCaptured) jumpTo(e.GetPosition(g).X); };
        g.MouseLeftButtonUp += (_, _) => g.ReleaseMouseCapture();
        g.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Left || e.Key == Key.Right)
            {
                // An arrow key moves the knob centre by 3 pixels, not by a fixed number of hue
                // steps. With a 274px span that is about 4 hue units.
                jumpTo((e.Key == Key.Right ? 3 : -3) + tt.X + knob.ActualWidth / 2);
                e.Handled = true;
            }
        };
        // FocusVisualStyle is null, so keyboard focus is shown by switching the knob border to the
        // brand colour.
        g.GotKeyboardFocus += (_, _) => knob.BorderBrush = UiKit.ToBrush(UiKit.BRAND);
        g.LostKeyboardFocus += (_, _) => knob.BorderBrush = UiKit.ToBrush(UiKit.TEXT);
        AutomationProperties.SetName(g, "Colour slider");
        return g;
    }

    static void Delay(int ms, Action f)
    {
        // A one-shot timer on the current dispatcher. It stops itself before calling f, so f runs
        // once, on that dispatcher's thread.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); f(); };
        t.Start();
    }

    /// <summary>Sliding segmented picker.</summary>
    public static FrameworkElement Segment(string[] items, int sel, Action<int> pick)
    {
        // A negative selection is raised to 0. Values above the item count are not clamped.
        sel = Math.Max(0, sel);
        var host = new Grid();
        // A single left-aligned highlight slides beneath the labels. Its width is set on resize
        // and its position comes from the TranslateTransform.
        var highlight = new Border { CornerRadius = new CornerRadius(11), Background = UiKit.ToBrush(UiKit.BRAND), HorizontalAlignment = HorizontalAlignment.Left, RenderTransform = new TranslateTransform() };
        host.Children.Add(highlight);
        var row = new UniformGrid { Rows = 1, Columns = items.Length };
        var labels = new List<TextBlock>();
        // cur remembers the chosen index, so a resize can snap the highlight back to the right
        // slot.
        int cur = sel;
        for (int k = 0; k < items.Length; k++)
        {
            int index = k;
            var txt = UiKit.CreateText(items[k], 13.5, k == sel ? Colors.White : UiKit.TEXT, 700);
            txt.HorizontalAlignment = HorizontalAlignment.Center; txt.VerticalAlignment = VerticalAlignment.Center;
            // The transparent background makes the whole padded cell clickable, not just the
            // glyphs.
            var holder = new Border { Background = Brushes.Transparent, Padding = new Thickness(6, 10, 6, 10), Child = txt, Cursor = Cursors.Hand };
            holder.MouseLeftButtonUp += (_, _) =>
            {
                cur = index;
                for (int j = 0; j < labels.Count; j++) labels[j].Foreground = UiKit.ToBrush(j == index ? Colors.White : UiKit.TEXT);
                var tt = (TranslateTransform)highlight.RenderTransform;
                // Slides to index × cell width over 260ms. For example, width 300 with 3 items
                // puts index 2 at X=200.
                tt.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(index * row.ActualWidth / items.Length, new Duration(TimeSpan.FromMilliseconds(260))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                // pick runs after the visuals update, and also runs when the item that is already
                // chosen is tapped again.
                pick(index);
            };
            labels.Add(txt); row.Children.Add(holder);
        }
        host.Children.Add(row);
        host.SizeChanged += (_, e) =>
        {
            // The held animation value is cleared first. Without that, it would override the new
            // X, and the highlight would stay at its old offset after a resize.
            highlight.Width = e.NewSize.Width / items.Length;
            ((TranslateTransform)highlight.RenderTransform).BeginAnimation(TranslateTransform.XProperty, null);
            ((TranslateTransform)highlight.RenderTransform).X = cur * e.NewSize.Width / items.Length;
        };
        // The 4px padding leaves a rim of track colour around the sliding highlight.
        return new Border { Background = UiKit.ToBrush(UiKit.SURF2), CornerRadius = new CornerRadius(14), Padding = new Thickness(4), Child = host };
    }

    public static FrameworkElement Choice(string[] items, int sel, Action<int> pick)
    {
        // With sel = −1 no chip starts highlighted, which the wizard relies on when a default is
        // missing.
        var wrap = UiKit.Wrap(); var chips = new List<Border>();
        for (int k = 0; k < items.Length; k++)
        {
            int index = k;
            var c = UiKit.Chip(items[k], k == sel);
            // A tap restyles every chip: brand background, border and white text for the picked
            // one, neutral colours for the rest. Each chip's child must be a TextBlock or the cast
            // throws.
            UiKit.MakeTappable(c, () => { for (int j = 0; j < chips.Count; j++) { bool on = j == index; chips[j].Background = UiKit.ToBrush(on ? UiKit.BRAND : UiKit.SURF2); chips[j].BorderBrush = UiKit.ToBrush(on ? UiKit.BRAND : UiKit.LINE); ((TextBlock)chips[j].Child).Foreground = UiKit.ToBrush(on ? Colors.White : UiKit.TEXT); } pick(index); }, false);
            chips.Add(c); wrap.Children.Add(c);
        }
        return wrap;
    }

    /// <summary>
    /// The label has a default top gap of 18 and a fixed gap of 8 below.
    /// </summary>
    static FrameworkElement Label(string t, double top = 18) => UiKit.WithMargin(UiKit.CreateText(t, 14.5, UiKit.TEXT, 800, true), 0, top, 0, 8);

    /// <summary>Tool layout: inputs on the left, the answer card on the right.</summary>
    static FrameworkElement ToolLayout(FrameworkElement form, FrameworkElement side)
    {
        var g = new Grid();
        // Columns split 1.2 : 24px : 1. For example, 1024px wide leaves 1000, giving about 545 and
        // 455.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(form);
        // The side panel is top-aligned so it does not stretch to the height of the form.
        Grid.SetColumn(side, 2); side.VerticalAlignment = VerticalAlignment.Top;
        g.Children.Add(side);
        return g;
    }

    // ---- Wizards ----
    public static void Wizard(MainWindow a, string id)
    {
        // The wizard definition is looked up by id. Its keys art, lead, fields, outTitle, note,
        // cta and title drive the rest of this method.
        var w = AppStore.GetObject("wizards")[id];
        var b = Body();
        var head = new DockPanel();
        var art = EffectFactory.Orbit(AppStore.ToDisplayString(w["art"]), UiKit.BRAND, 96);
        DockPanel.SetDock(art, Dock.Left); head.Children.Add(art);
        var lead = UiKit.Paragraph(AppStore.ToDisplayString(w["lead"]), 15.5); lead.VerticalAlignment = VerticalAlignment.Center; lead.Margin = new Thickness(18, 0, 0, 0);
        head.Children.Add(lead);
        b.Children.Add(head);

        // vals maps each field key to its current answer. recalc replaces the answer panel with
        // one paragraph from Estimators.Compute.
        var vals = new Dictionary<string, string>();
        var outp = UiKit.Col();
        void recalc() { outp.Children.Clear(); outp.Children.Add(UiKit.Paragraph(Estimators.Compute(id, vals))); }

        var form = UiKit.Col();
        // Each field is an array of kind, label, key, then either the options and default (for
        // "seg") or the Field's first argument (for any other kind).
        foreach (JsonNode f in w["fields"].AsArray())
        {
            form.Children.Add(Label(AppStore.ToDisplayString(f[1])));
            string key = AppStore.ToDisplayString(f[2]);
            if (AppStore.ToDisplayString(f[0]) == "seg")
            {
                var opts = AppStore.ToStringList(f[3]).ToArray();
                // If the default is not among the options, the index is −1, the value starts empty
                // and no chip is shown as selected.
                int defIndex = Array.IndexOf(opts, AppStore.ToDisplayString(f[4]));
                vals[key] = defIndex >= 0 ? opts[defIndex] : "";
                form.Children.Add(Choice(opts, defIndex, (i) => { vals[key] = opts[i]; recalc(); }));
            }
            else
            {
                // Text fields start empty. Two fields that share a key write to the same entry, so
                // the later edit wins.
                vals[key] = "";
                var fld = new Field(AppStore.ToDisplayString(f[3]), false); fld.Changed += (v) => { vals[key] = v; recalc(); };
                form.Children.Add(fld);
            }
        }

        // Right side: live answer + CTA
        var result = new Border { Background = UiKit.ToBrush(UiKit.BRAND_SOFT), CornerRadius = new CornerRadius(20), Padding = new Thickness(22) };
        var resultBody = UiKit.Col();
        resultBody.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.ToDisplayString(w["outTitle"]), 13.5, UiKit.BRAND, 800, true), 0, 0, 0, 12));
        resultBody.Children.Add(outp);
        result.Child = resultBody;

        var side = UiKit.Col(); side.Margin = new Thickness(0, 18, 0, 0);
        side.Children.Add(result);
        // The note line is added only when the note text is non-empty.
        if (AppStore.ToDisplayString(w["note"]).Length > 0) side.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.ToDisplayString(w["note"]), 13, UiKit.MUTED, 500, true), 4, 10, 4, 0));
        // The message is built at tap time from PanelText(outp), so it carries the latest answer.
        // It reads: title, a blank line, then "outTitle: answer".
        side.Children.Add(UiKit.WithMargin(UiKit.WaBtn(AppStore.ToDisplayString(w["cta"]), () => ContactActions.ChatText(a, AppStore.ToDisplayString(w["title"]) + "\n\n" + AppStore.ToDisplayString(w["outTitle"]) + ": " + PanelText(outp))), 0, 16, 0, 0));
        side.Children.Add(WhereNote(a));

        // This runs once after every field has been seeded, so the first answer reflects the
        // defaults.
        recalc();
        b.Children.Add(ToolLayout(form, side));
        a.Push(AppStore.ToDisplayString(w["title"]), b, true);
    }

    /// <summary>The text of the answer panel's lines, one per line.</summary>
    static string PanelText(StackPanel p) => string.Join("\n", p.Children.OfType<TextBlock>().Select(t => t.Text));

    // ---- My requests ----
    static void MyReq(MainWindow a)
    {
        var b = Body();
        // Requests come from the "reqs" store list. When it is empty, a placeholder card is shown
        // instead.
        var arr = AppStore.List("reqs");
        if (arr.Count == 0) b.Children.Add(Empty("i-copy", "No requests yet", "Quotes, repair and AMC requests you send appear here."));
        foreach (JsonNode it in arr)
        {
            var head = new DockPanel();
            // A missing or non-numeric "at" leaves 0, which shows as the Unix epoch in local time.
            long at = 0; try { at = it["at"].GetValue<long>(); } catch { }
            // Invariant culture gives the day, abbreviated month, year and a 12-hour time with
            // AM/PM, whatever the user's locale.
            var when = UiKit.CreateText(DateTimeOffset.FromUnixTimeMilliseconds(at).LocalDateTime.ToString("d MMM yyyy, h:mm tt", System.Globalization.CultureInfo.InvariantCulture), 12.5, UiKit.FAINT, 600);
            // The date is docked right first, and the pill fills the rest but stays left-aligned.
            DockPanel.SetDock(when, Dock.Right); head.Children.Add(when);
            var pill = UiKit.Pill(AppStore.ToDisplayString(it["type"]), UiKit.BRAND); pill.HorizontalAlignment = HorizontalAlignment.Left; head.Children.Add(pill);
            string type = AppStore.ToDisplayString(it["type"]), text = AppStore.ToDisplayString(it["text"]);
            var cardBody = Stack(head, UiKit.WithMargin(UiKit.CreateText(text, 14, UiKit.TEXT, 500, true), 0, 10, 0, 8),
                                 UiKit.MakeTappable(UiKit.CreateText("Send again on WhatsApp →", 13.5, UiKit.WhatsAppColor, 800), () => a.Wa("Hi SollaVo, " + type + " request:\n" + text), false));
            var card = UiKit.Card(cardBody, 18, 22);
            card.Margin = new Thickness(0, 0, 0, 10);
            b.Children.Add(card);
        }
        a.Push("My requests", b, true);
    }

    // ---- Charger finder ----
    static void Charger(MainWindow a)
    {
        var b = Body();
        b.Children.Add(UiKit.Paragraph("Pick your phone. We show the right port, charger and cable.", 15.5));
        var ph = AppStore.GetObject("phones");
        // Phone names follow the key order of the "phones" object. The picker index maps to an
        // entry in this list.
        var names = ph.Select(kv => kv.Key).ToList();
        var res = UiKit.Col();
        void show(int idx)
        {
            var info = ph[names[idx]];
            // Each pick clears the result panel and rebuilds it from that phone's entry.
            res.Children.Clear();
            // The image box starts at 0.88 scale around its centre and grows to full size when it
            // loads.
            var box = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1),
                                   HorizontalAlignment = HorizontalAlignment.Center, Padding = new Thickness(8), Margin = new Thickness(0, 14, 0, 0),
                                   RenderTransform = new ScaleTransform(0.88, 0.88), RenderTransformOrigin = new Point(0.5, 0.5) };
            box.Child = new Image { Width = 180, Height = 380, Stretch = System.Windows.Media.Stretch.Uniform, Source = UiKit.LoadBitmap(UiKit.ImgName(AppStore.ToDisplayString(info["img"]))) };
            // Loaded fires each time a fresh box enters the tree, so the scale-in and staggered
            // entrance replay on every pick.
            box.Loaded += (_, _) =>
            {
                ((ScaleTransform)box.RenderTransform).BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.88, 1, new Duration(TimeSpan.FromMilliseconds(650))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                ((ScaleTransform)box.RenderTransform).BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.88, 1, new Duration(TimeSpan.FromMilliseconds(650))) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
                EffectFactory.EntranceChildren(res, 60, 70);
            };
            res.Children.Add(box);
            // Four icon rows (first, second, charger, cable), then the note and a chat button that
            // sends empty text.
            var blocks = Stack(EffectFactory.Row(AppStore.ToDisplayString(info["first"]), "i-zap", UiKit.BRAND),
                               EffectFactory.Row(AppStore.ToDisplayString(info["second"]), "i-cable", UiKit.BRAND),
                               EffectFactory.Row(AppStore.ToDisplayString(info["charger"]), "i-plug", UiKit.BRAND),
                               EffectFactory.Row(AppStore.ToDisplayString(info["cable"]), "i-point", UiKit.BRAND),
                               EffectFactory.Note(AppStore.ToDisplayString(info["note"])),
                               UiKit.WithMargin(UiKit.Primary("Chat us on WhatsApp", "i-wa", () => ContactActions.ChatText(a, "")), 0, 16, 0, 0));
            res.Children.Add(Stack(blocks));
        }
        // The chip picker starts on index 0 to match the show(0) call below.
        var pickers = Stack(Label("Your phone", 16), Choice(names.ToArray(), 0, show));
        var layout = ToolLayout(pickers, UiKit.WithMargin(UiKit.Card(res, 22, 22), 0, 16, 0, 0));
        b.Children.Add(layout);
        // Fills the result once, so the screen opens with the first phone shown.
        show(0);
        a.Push("Charger finder", b, true);
    }
}
