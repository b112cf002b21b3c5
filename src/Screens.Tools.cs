/*
 * Builds several of the app's screens and the helpers they share. There is a clamped number
 * stepper, a storage calculator, a live camera demo, a CCTV planner, a visit-booking sheet, a
 * search page and warranty date helpers. Each screen reads its data from AppStore, builds a WPF
 * tree, and hands it to MainWindow through Push or Sheet. Screen state lives in locals captured by
 * the event delegates, or in a CameraPlanState for the planner. Handlers update that state and
 * then redraw the parts that depend on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SollaVo
{
    internal static partial class Screens
    {
        /// Number stepper — a TextBox between − and + buttons.
        private static System.Windows.FrameworkElement Stepper(
            System.Func<int> get, System.Action<int> set, int min, int max, System.Action changed)
        {
            // Three columns: fixed 64-pixel button columns at each side, and a star column for the
            // text box that takes the rest of the 340-pixel width.
            var grid = new System.Windows.Controls.Grid {
                MaxWidth = 380d, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 340d
            };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(64) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(64) });

            // Set while this code writes box.Text itself, so that the TextChanged handler ignores
            // those writes instead of calling set and changed again.
            bool sync = false;
            // MaxLength is the digit count of max, so max 64 allows two characters. That stops
            // long numbers, but values such as 99 still need the clamp below.
            var box = new System.Windows.Controls.TextBox {
                Text = get().ToString(), FontSize = 26d * UiKit.TextScale, FontWeight = System.Windows.FontWeights.ExtraBold, FontFamily = UiKit.Font,
                Foreground = UiKit.ToBrush(UiKit.TEXT), CaretBrush = UiKit.ToBrush(UiKit.BRAND), SelectionBrush = UiKit.ToBrush(UiKit.BRAND),
                Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new System.Windows.Thickness(0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                MaxLength = max.ToString().Length, ToolTip = "Type a number from " + min + " to " + max
            };
            var box_border = new System.Windows.Controls.Border
            {
                Background = UiKit.ToBrush(UiKit.SURF2), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(14), Margin = new System.Windows.Thickness(10, 0, 10, 0),
                Height = 52, Child = box
            };
            // Any typed text containing a non-digit is rejected, so a minus sign or a decimal
            // point can never be entered.
            box.PreviewTextInput += delegate(object s, System.Windows.Input.TextCompositionEventArgs e) {
                e.Handled = !e.Text.All(char.IsDigit);
            };
            // Pasted text is cancelled if it contains a non-digit; data that is not a string gives
            // null and is left alone.
            System.Windows.DataObject.AddPastingHandler(box, delegate(object s, System.Windows.DataObjectPastingEventArgs e) {
                var t = e.DataObject.GetData(typeof(string)) as string;
                if (t != null && !t.All(char.IsDigit)) e.CancelCommand();
            });
            box.TextChanged += delegate {
                if (sync) return;
                // Non-digits are stripped again here, as a second guard for text that reaches the
                // box by other routes.
                string raw = new string(box.Text.Where(char.IsDigit).ToArray());
                int v;
                // TryParse fails on an empty string. Otherwise the value is clamped: with min 1
                // and max 64, typing 0 stores 1 and typing 99 stores 64.
                if (int.TryParse(raw, out v)) {
                    v = System.Math.Max(min, System.Math.Min(max, v));
                    sync = true;
                    set(v);
                    // The box is rewritten only when stripping removed characters. A clamped value
                    // such as 99 stays visible until focus leaves and the lost-focus handler shows
                    // the stored value.
                    if (box.Text != raw) box.Text = raw;
                    sync = false;
                    changed();
                } else if (raw.Length == 0 && box.Text.Length > 0) {
                    sync = true;
                    box.Text = get().ToString();
                    sync = false;
                }
            };
            // Both focus and a mouse press highlight the border in the brand colour; losing focus
            // turns it back to the line colour.
            box.GotKeyboardFocus += delegate { box_border.BorderBrush = UiKit.ToBrush(UiKit.BRAND); };
            box.PreviewMouseLeftButtonDown += delegate { box_border.BorderBrush = UiKit.ToBrush(UiKit.BRAND); };
            // On leaving the box, its text is replaced by the value actually stored. This drops
            // empty or clamped-away input such as "99" becoming "64".
            box.LostKeyboardFocus += delegate {
                sync = true;
                box.Text = get().ToString();
                sync = false;
                box_border.BorderBrush = UiKit.ToBrush(UiKit.LINE);
            };
            // The Up key is consumed and focus kept on the box, so the arrow does not act on
            // anything else.
            box.KeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) {
                if (e.Key == System.Windows.Input.Key.Up) { System.Windows.Input.Keyboard.Focus(box); e.Handled = true; }
            };

            // Each button steps the stored value by one within min and max. Writing box.Text runs
            // TextChanged with sync off, which parses the same number and calls set and changed
            // once more.
            var minus = UiKit.Ghost("−", null, delegate { int v = System.Math.Max(min, get() - 1); set(v); box.Text = v.ToString(); changed(); });
            var plus = UiKit.Primary("+", null, delegate { int v = System.Math.Min(max, get() + 1); set(v); box.Text = v.ToString(); changed(); });
            // The minus button is left in column 0 by default, so only the border and the plus
            // button need a column set.
            System.Windows.Controls.Grid.SetColumn(box_border, 1);
            System.Windows.Controls.Grid.SetColumn(plus, 2);
            grid.Children.Add(minus);
            grid.Children.Add(box_border);
            grid.Children.Add(plus);
            return grid;
        }

        // ------------------------------------------------------------------ Calculator
        private static System.Windows.FrameworkElement CalcView(MainWindow a)
        {
            // Expects an object keyed by the resolution strings below. Each value is one camera's
            // daily usage, in units of which 1 TB holds 1000.
            var rate = AppStore.GetObject("calcRate");
            // These keys and the disk sizes below line up by index with the two Segment label
            // arrays, so ri and ti select both the label and the value.
            var res = new string[] { "2", "4", "5", "8" };
            int[] tbs = { 1, 2, 4, 8 };
            int cams = 4, ri = 0, ti = 0;
            var big = UiKit.CreateText("0", 56, UiKit.BRAND, 800, false);
            big.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            Action recalc = delegate {
                // A missing rate object or key counts as 0. That makes perDay 0, and the result
                // shows 0 days instead of dividing by zero.
                double perDay = cams * (rate?[res[ri]]?.GetValue<double>() ?? 0);
                double days = perDay > 0 ? tbs[ti] * 1000.0 / perDay : 0;
                // Example: 4 cameras at rate 20 give 80 per day. With 2 TB, 2000 / 80 = 25 shows
                // "25"; with 1 TB, 12.5 shows "12.5".
                big.Text = days == System.Math.Floor(days) ? ((long)days).ToString() : days.ToString("0.0");
            };
            // Left = controls · Right = result
            var left = Stack(
                Label("Cameras", 0),
                Stepper(delegate { return cams; }, delegate(int x) { cams = x; }, 1, 64, delegate { recalc(); }),
                Label("Resolution", 18), Segment(new string[] { "2MP", "4MP", "5MP", "8MP" }, 0, delegate(int i) { ri = i; recalc(); }),
                Label("Hard disk", 18), Segment(new string[] { "1 TB", "2 TB", "4 TB", "8 TB" }, 0, delegate(int i) { ti = i; recalc(); })
            );
            var result = UiKit.Col();
            result.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            result.Children.Add(big);
            var foot = UiKit.CreateText("days of continuous recording (H.265, approx.)", 14, UiKit.TEXT, 700, true); foot.TextAlignment = System.Windows.TextAlignment.Center;
            result.Children.Add(foot);
            var sub = UiKit.CreateText("Motion-only recording can last 2–3× longer. Estimate only.", 12.5, UiKit.MUTED, 500, true); sub.TextAlignment = System.Windows.TextAlignment.Center; sub.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            result.Children.Add(sub);
            var right = new System.Windows.Controls.Border
            {
                Background = UiKit.ToBrush(UiKit.BRAND_SOFT), CornerRadius = new System.Windows.CornerRadius(20), Padding = new System.Windows.Thickness(22, 26, 22, 26), Child = result
            };
            // Computes once up front, so the big number matches the default choices before the
            // user touches anything.
            recalc();
            return UiKit.Card(ToolLayout(left, right), 22, 22);
        }
        /// <summary>
        /// Wraps the calculator card in a page with an intro and a button that opens the planner,
        /// then pushes it as a new screen.
        /// </summary>
        private static void Calc(MainWindow a)
        {
            var main = Body();
            main.Children.Add(UiKit.Paragraph("See how many days of CCTV recording fit on your hard disk. Real days vary with motion, resolution and settings.", 15.5));
            Add(main, CalcView(a), 16);
            var cta = UiKit.Primary("Plan my CCTV and get a quote", "i-cam", delegate { Planner(a); });
            cta.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Add(main, cta, 18);
            a.Push("Storage calculator", main, true);
        }

        // ------------------------------------------------------------------ Live demo
        private static void Live(MainWindow a)
        {
            var main = Body();
            main.Children.Add(UiKit.Paragraph("This is how your cameras look in the mobile and PC app — live, with recording and night modes.", 15.5));
            var cams = new List<EffectFactory.CameraTile>();
            // Each liveCams entry is an array whose first two elements become the tile's two
            // strings; every tile is a fixed 220 pixels high.
            foreach (JsonNode c in AppStore.GetArray("liveCams")) cams.Add(new EffectFactory.CameraTile(AppStore.ToDisplayString(c[0]), AppStore.ToDisplayString(c[1]), 16) { Height = 220 });
            Add(main, UiKit.Grid(cams.Cast<System.Windows.FrameworkElement>().ToList(), 300, 12, 2), 16);
            main.Children.Add(Label("Camera mode", 18));
            // One mode index is applied to every tile, so all cameras switch together.
            var modes = Segment(new string[] { "Day", "Night IR", "ColorVu" }, 0, delegate(int m) { foreach (var c in cams) c.SetMode(m); });
            modes.MaxWidth = 480; modes.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; modes.Width = 480;
            main.Children.Add(modes);
            main.Children.Add(UiKit.Section("What you get", null, null));
            var feats = new List<System.Windows.FrameworkElement>();
            string[] ic = { "i-cam", "i-spark", "i-clock", "i-vol", "i-shield", "i-mob" };
            int i = 0;
            foreach (JsonNode r in AppStore.GetArray("liveFeatures"))
            {
                // Icons cycle through the six names by modulo. i is incremented before the colour
                // test, so the first card is blue, the second brand, and so on alternately.
                feats.Add(UiKit.Card(IconRow(ic[i++ % ic.Length], AppStore.ToDisplayString(r[0]), AppStore.ToDisplayString(r[1]), i % 2 == 1 ? UiKit.BLUE : UiKit.BRAND, null), 18, 22));
            }
            main.Children.Add(UiKit.Grid(feats, 320, 12, 3));
            var cta = UiKit.WaBtn(AppStore.Translate("getQuote"), delegate { Wizard(a, "quote"); });
            cta.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            Add(main, cta, 18);
            a.Push("Live CCTV demo", main, true);
        }

        // ------------------------------------------------------------------ planner
        // Where the request is SENT, and what it sounds like, in plain words.
        private static System.Windows.FrameworkElement WhereNote(MainWindow a)
        {
            // A bordered card holding a badge docked on the left and the text stack filling the
            // rest.
            var card = new System.Windows.Controls.Border {
                Background = UiKit.ToBrush(UiKit.SURF), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(18), Padding = new System.Windows.Thickness(18), Margin = new System.Windows.Thickness(0, 16, 0, 0)
            };
            var text = Stack(
                UiKit.CreateText("Where does my request go?", 15, UiKit.TEXT, 800, true),
                UiKit.WithMargin(UiKit.CreateText("WhatsApp opens with your details already typed, addressed to SollaVo (+91 90000 00000). Just press send. If WhatsApp is not installed on this PC, WhatsApp Web opens in your browser. We reply with the price, open 8 AM – 10 PM.", 13.5, UiKit.MUTED, 500, true), 0, 4, 0, 0),
                UiKit.WithMargin(UiKit.CreateText("A copy is saved in My requests.", 13, UiKit.SuccessColor, 700, true), 0, 6, 0, 0)
            );
            var wrap = new DockPanel();
            var badge = UiKit.Badge("i-wa", UiKit.WhatsAppColor, 42); badge.VerticalAlignment = VerticalAlignment.Top;
            DockPanel.SetDock(badge, Dock.Left);
            wrap.Children.Add(badge);
            text.Margin = new System.Windows.Thickness(14, 0, 0, 0);
            wrap.Children.Add(text);
            card.Child = wrap;
            return card;
        }


        /// <summary>The Planner's choices and output; Screens.PlannerAndSearch.cs holds its render and chips.</summary>
        private sealed partial class CameraPlanState
        {
            /// <summary>
            /// Filled from the planner data in the store. place indexes places, and DayIndex
            /// indexes days.
            /// </summary>
            public string[] places = null!;
            public int[] days = null!;
            /// <summary>
            /// QualityKeys and QualityLabels are parallel by index, both selected by QualityIndex.
            /// </summary>
            public readonly string[] QualityKeys = { "2", "4", "5", "8" };
            public readonly string[] QualityLabels = { "2MP HD", "4MP", "5MP", "8MP 4K" };
            public readonly string[] ExtraNames = { "Audio recording", "Colour night vision", "Wi-Fi cameras", "Alarm / siren", "TV / monitor", "Mobile live view" };
            /// <summary>
            /// Parallel to ExtraNames by index; each ExtraChip reads and toggles its own slot.
            /// </summary>
            public readonly bool[] ExtraEnabled = { false, true, false, false, false, true };   // suitable extras are already on
            public int place, ncam = 4, DayIndex, QualityIndex;
            /// <summary>
            /// Both start empty. plan is what the send button passes on, and extras is placed in
            /// the copied quotation text.
            /// </summary>
            public string plan = "", extras = "";
            public readonly StackPanel res = UiKit.Col();
            public readonly PlanView PlanPreview = new PlanView { Height = 200 };
            public readonly TextBlock sum = UiKit.CreateText("", 14, UiKit.TEXT, 800, false);
            // Rebuilds the camera stepper so it shows the current count.
            public Action RebuildStepper = null!;
        }

        public static void Planner(MainWindow a)
        {
            var main = Body();
            main.Children.Add(UiKit.Paragraph(AppStore.Translate("plannerSub") + ". Pick your place, type how many cameras you need and send it to us. We reply on WhatsApp with the best price.", 15.5));

            var planner = AppStore.GetObject("planner");
            // Day options come from the store as integers and keep their store order in the
            // segment.
            var st = new CameraPlanState { places = AppStore.ToStringList(planner["places"]).ToArray(), days = planner["days"].AsArray().Select(x => AppStore.GetInt(x)).ToArray() };
            // Selects the second day option by default, or the first when only one exists.
            st.DayIndex = Math.Min(1, st.days.Length - 1);
            System.Windows.FrameworkElement stepper = null;
            var name = new Field("Your name (optional)", false);
            var area = new Field("Area / city (optional)", false);

            // left column: the choices
            var form = UiKit.Col();
            form.Children.Add(Label(AppStore.Translate("place"), 0));
            form.Children.Add(Choice(st.places.Select(p => AppStore.Translate(p)).ToArray(), 0, delegate(int i) { st.place = i; st.RenderPlan(); }));

            // cameras — free text; optional chips for common counts
            form.Children.Add(Label(AppStore.Translate("cams") + "  (type 1 to 64)", 18));
            var stHost = new System.Windows.Controls.ContentControl();
            form.Children.Add(stHost);
            // Stepper reads its getter only when built, on losing focus and from its buttons. A
            // change to ncam made elsewhere therefore needs a freshly built stepper swapped into
            // the host.
            st.RebuildStepper = delegate {
                stepper = Stepper(
                    delegate { return st.ncam; }, delegate(int x) { st.ncam = x; },
                    1, 64, st.RenderPlan);
                stHost.Content = stepper;
            };
            // Built once now, so the host has a stepper before any chip is clicked.
            st.RebuildStepper();
            int[] quick = { 2, 4, 6, 8, 12, 16, 24, 32 };
            var wrap = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
            foreach (int count in quick) {
                var qb = UiKit.Chip(count + " cams", false);
                qb.Margin = new System.Windows.Thickness(0, 0, 8, 8);
                // Each chip gets its own object holding its count and the shared state, so every
                // handler keeps the right number.
                UiKit.MakeTappable(qb, new CamCountChip { Count = count, Plan = st }.Apply, false);
                wrap.Children.Add(qb);
            }
            form.Children.Add(wrap);

            form.Children.Add(Label("Camera quality", 10));
            form.Children.Add(Segment(st.QualityLabels, 0, delegate(int i) { st.QualityIndex = i; st.RenderPlan(); }));

            form.Children.Add(Label(AppStore.Translate("days"), 18));
            form.Children.Add(Segment(st.days.Select(x => x + " days").ToArray(), st.DayIndex, delegate(int i) { st.DayIndex = i; st.RenderPlan(); }));

            form.Children.Add(Label("Extras (click to add)", 18));
            var exWrap = new System.Windows.Controls.WrapPanel();
            for (int i = 0; i < st.ExtraNames.Length; i++)
            {
                // One chip object per extra, so every click handler toggles its own extra.
                var chip = new ExtraChip { ExtraIndex = i, Plan = st, ChipBorder = UiKit.Chip("", false) };
                // Sets the chip's first look before it is added, using the state's current extras.
                chip.RefreshChip();
                chip.ChipBorder.Margin = new System.Windows.Thickness(0, 0, 8, 8);
                UiKit.MakeTappable(chip.ChipBorder, chip.Toggle, false);
                exWrap.Children.Add(chip.ChipBorder);
            }
            form.Children.Add(exWrap);

            form.Children.Add(Label("Your details", 18));
            form.Children.Add(name);
            form.Children.Add(UiKit.WithMargin(area, 0, 10, 0, 0));
            // Runs once after all choices exist. The result panel, summary and preview it targets
            // were created with the state object, so they exist before the side column is built.
            st.RenderPlan();

            // right column: preview, summary, actions and result
            var side = UiKit.Col();
            side.Children.Add(st.PlanPreview);
            var box = new DockPanel { Margin = new System.Windows.Thickness(0, 16, 0, 0) };
            var ic = UiKit.Ico("i-cam", 16, UiKit.BRAND); DockPanel.SetDock(ic, Dock.Left);
            box.Children.Add(ic);
            st.sum.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            box.Children.Add(st.sum);
            side.Children.Add(box);

            // Call on the left, WhatsApp on the right.
            var row = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
            // Auto, gap and star columns: the call button takes its natural width and the send
            // button fills what remains.
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(10) });
            row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var call = UiKit.Ghost("Call", "i-phone", delegate { a.Call(); });
            row.Children.Add(call);
            // st.plan is read when the button is clicked, so it reflects the latest render.
            var send = UiKit.WaBtn("Send quotation", delegate { a.Bill(st.plan); });
            System.Windows.Controls.Grid.SetColumn(send, 2);
            row.Children.Add(send);
            side.Children.Add(row);
            var resCard = new System.Windows.Controls.Border
            {
                Background = UiKit.ToBrush(UiKit.BRAND_SOFT), CornerRadius = new System.Windows.CornerRadius(20), Padding = new System.Windows.Thickness(22), Child = st.res
            };
            side.Children.Add(UiKit.WithMargin(resCard, 0, 16, 0, 0));
            side.Children.Add(UiKit.WithMargin(UiKit.Ghost("Copy quotation text", "i-copy", delegate {
                // Built from the state at click time. The place name is lower-cased, and an empty
                // name or area is written as "-".
                string body =
                    "Hi SollaVo, please quote:\n" +
                    "• Place: " + AppStore.Translate(st.places[st.place]).ToLower() + "\n" +
                    "• Cameras: " + st.ncam + "\n" +
                    "• Camera: " + st.QualityLabels[st.QualityIndex] + "\n" +
                    "• Extras: " + st.extras + "\n" +
                    "• Storage: " + st.days[st.DayIndex] + " days recording\n" +
                    "• Name: " + (string.IsNullOrEmpty(name.Text) ? "-" : name.Text) +
                    " · Area: " + (string.IsNullOrEmpty(area.Text) ? "-" : area.Text);
                // The clipboard can be held by another process and SetText then throws; the user is
                // told it was not copied.
                try { System.Windows.Clipboard.SetText(body); }
                catch { System.Windows.MessageBox.Show("Could not copy the quotation text.", "SollaVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning); return; }
                // Reached only when SetText did not throw, because the catch branch returns.
                System.Windows.MessageBox.Show("Quotation text copied.", "SollaVo", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }), 0, 10, 0, 0));
            side.Children.Add(WhereNote(a));

            main.Children.Add(UiKit.WithMargin(ToolLayout(form, side), 0, 18, 0, 0));
            a.Push(AppStore.Translate("planner"), main, true);
        }

        // ------------------------------------------------------------------ book visit
        public static void BookVisit(MainWindow a)
        {
            var col = UiKit.Col();
            // Seven entries from today; the first two read "Today" and "Tomorrow". Later ones use
            // the invariant culture, so day and month names do not follow the PC's locale.
            var now = NowIST();
            string[] dates = Enumerable.Range(0, 7).Select(i => i == 0 ? "Today" : i == 1 ? "Tomorrow" : now.AddDays(i).ToString("ddd d MMM", System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            string[] times = { "10 AM", "12 PM", "3 PM", "5 PM", "7 PM", "9 PM" };
            string[] why = { "Shopping", "Repair", "CCTV", "Other" };
            // These defaults match the initial indexes given to the three Choice controls (0, 2
            // and 0), so untouched choices still send what is shown.
            string sd = dates[0], st = times[2], sw = why[0];
            col.Children.Add(Label(AppStore.Translate("visitDate"), 0));
            col.Children.Add(Choice(dates, 0, delegate(int i) { sd = dates[i]; }));
            col.Children.Add(Label(AppStore.Translate("visitTime"), 8));
            col.Children.Add(Choice(times, 2, delegate(int i) { st = times[i]; }));
            col.Children.Add(Label("Reason", 8));
            col.Children.Add(Choice(why, 0, delegate(int i) { sw = why[i]; }));
            col.Children.Add(UiKit.WithMargin(UiKit.WaBtn(AppStore.Translate("bookSend"), delegate {
                // Closes the sheet, records the request, then opens the prefilled WhatsApp message
                // built from the same three values.
                a.CloseOverlay();
                AppStore.AddRequest("Visit", "Day: " + sd + " · " + st + " · " + sw);
                a.Wa("Hi SollaVo, I want to visit the shop.\n• Day: " + sd + "\n• Time: " + st + "\n• For: " + sw);
            }), 0, 18, 0, 0));
            a.Sheet(AppStore.Translate("book"), col);
        }

        // ------------------------------------------------------------------ Search
        public static void Search(MainWindow a)
        {
            var main = Body();
            main.MaxWidth = 860;
            var SearchBox = new Field("Search products, repairs, CCTV…", false);
            main.Children.Add(SearchBox);
            var res = UiKit.Col();
            res.Margin = new System.Windows.Thickness(0, 14, 0, 0);
            main.Children.Add(res);

            // Holds the field, the result column and the window; it is wired to field changes and
            // shows its first results before the page is pushed.
            var sr = new SearchResults { SearchBox = SearchBox, res = res, Main = a };

            SearchBox.Changed += sr.OnQueryChanged;
            sr.ShowResults();
            a.Push("Search", main, true);
            // Focus waits for Loaded, because the field cannot take focus before it is in the
            // visual tree.
            SearchBox.Loaded += sr.FocusBox;
        }
        /// <summary>
        /// A tappable result row: icon badge on the left, chevron on the right, title and subtitle
        /// filling the middle, with an 8-pixel gap below each row.
        /// </summary>
        static System.Windows.FrameworkElement Hit(string icon, string t, string s, Action click)
        {
            var row = new DockPanel();
            var badge = UiKit.Badge(icon, UiKit.BRAND, 38); DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            var chev = Chevron(); DockPanel.SetDock(chev, Dock.Right);
            row.Children.Add(chev);
            var txt = UiKit.Col();
            txt.Margin = new System.Windows.Thickness(14, 0, 8, 0); txt.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            txt.Children.Add(UiKit.CreateText(t, 15, UiKit.TEXT, 700, false));
            txt.Children.Add(UiKit.CreateText(s, 12.5, UiKit.MUTED, 500, false));
            row.Children.Add(txt);
            var p = TapCard(row, click, 12);
            p.Margin = new System.Windows.Thickness(0, 0, 0, 8);
            return p;
        }

        // ------------------------------------------------------------------ warranty
        static int WCat(string c) { int i = Array.IndexOf(WCATS, c); return i >= 0 ? i : WCATS.Length - 1; }
        /// <summary>
        /// A missing or non-integer "bought" leaves ms at 0, which gives the Unix epoch date in
        /// local time. The time part is dropped so later day counts are whole.
        /// </summary>
        static DateTime WBought(JsonNode o)
        {
            long ms = 0;
            try { ms = o["bought"].GetValue<long>(); } catch { }
            return DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.Date;
        }
        /// <summary>
        /// A missing, zero or negative month count falls back to 12.
        /// </summary>
        static int WMonths(JsonNode o) { int m = AppStore.GetInt(o["months"]); return m > 0 ? m : 12; }
        static DateTime WEnd(JsonNode o) { return WBought(o).AddMonths(WMonths(o)); }
        /// <summary>
        /// Both dates are midnight, so the difference is whole days. Example: ending tomorrow gives
        /// 1, ending today 0, and ending yesterday -1.
        /// </summary>
        static int WLeft(JsonNode o) { return (int)Math.Floor((WEnd(o) - DateTime.Today).TotalDays); }
        /// <summary>
        /// Formats with the invariant culture, so month names stay in English whatever the system
        /// locale.
        /// </summary>
        static string WFmt(DateTime d) { return d.ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture); }
    }
}
