/*
 * Builds the camera planner's recommendation and the search overlay's result list. RenderPlan
 * reads the camera count, retention days, quality, place and extras held in CameraPlanState,
 * estimates storage from a per-quality rate in the app store, picks a disk and a channel count,
 * then redraws the stat cards and recommended rows and stores a text summary in plan and extras.
 * CamCountChip and ExtraChip change that state and then call RenderPlan, so the view always
 * follows the latest choice. SearchResults rebuilds its list on every query change by matching the
 * lowercased query against categories, their items, services, guides and tools, and it ends with
 * an AI-question entry.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SollaVo;

internal static partial class Screens
{
    // ===================================================================
    //  PLANNER
    // ===================================================================

    private sealed partial class CameraPlanState
    {
        internal void RenderPlan()
        {
            // Everything is rebuilt on each call, so clearing first keeps repeated renders from
            // chips from stacking up.
            res.Children.Clear();
            int cams = ncam, d = days[DayIndex];
            var calc = AppStore.GetObject("calcRate");
            var rateNode = calc[QualityKeys[QualityIndex]];
            // A quality key missing from calcRate falls back to a rate of 21.
            double rate = rateNode != null ? AppStore.Num(rateNode) : 21;
            // Rounds the camera count up to the next channel size, e.g. 5 → 8 and 17 → 32; counts
            // above 32 all get 64.
            int nvr = cams <= 4 ? 4 : cams <= 8 ? 8 : cams <= 16 ? 16 : cams <= 32 ? 32 : 64;
            // Example: 4 cameras at rate 21 for 30 days gives 4 × 21 × 30 / 1000 = 2.52, which is
            // compared against TB disk sizes.
            double gb = cams * rate * d / 1000;
            string size = null!; double cap = 0;
            // Takes the smallest listed size that covers the need, so 2.52 picks 4 TB.
            foreach (int s in new[] { 1, 2, 4, 6, 8, 10, 12, 16 })
                if (s >= gb) { size = s + " TB"; cap = s; break; }
            // Needs above 16 switch to several 8 TB disks, e.g. 20 → ceil(2.5) = 3 → "3 × 8 TB"
            // with cap 24.
            if (size == null) { int n = (int)Math.Ceiling(gb / 8); size = $"{n} × 8 TB"; cap = n * 8; }

            string placeKey = places[place];
            PlanPreview.Set(place, cams);
            sum.Text = $"{cams} cameras · {size} · {d} days";

            var grid = new UniformGrid { Rows = 1, Columns = 3 };
            var stats = new (double n, string suffix, string lab, System.Windows.Media.Color col)[]
            {
                (cams, "", "Cameras", UiKit.BRAND),
                (cap , " TB", "Storage", UiKit.BLUE),
                (nvr , "", "Channels", UiKit.BRAND),
            };
            for (int i = 0; i < stats.Length; i++)
            {
                var big = UiKit.CreateText("0", 26, stats[i].col, 800, false);
                big.HorizontalAlignment = HorizontalAlignment.Center;
                var lab = UiKit.CreateText(stats[i].lab, 12.5, UiKit.MUTED, 600, false);
                lab.HorizontalAlignment = HorizontalAlignment.Center;
                // The margins leave a 10-unit gap between neighbouring cards and none on the outer
                // edges.
                var card = new Border
                {
                    Background = UiKit.ToBrush(UiKit.SURF), CornerRadius = new System.Windows.CornerRadius(14),
                    Padding = new Thickness(0, 12, 0, 12),
                    Margin = new Thickness(i == 0 ? 0 : 5, 0, i == 2 ? 0 : 5, 0),
                    Child = Stack(big, lab)
                };
                grid.Children.Add(card);
                // The last argument grows by 60 per card, so the three counters start one after
                // another.
                UiKit.CountUp(big, stats[i].n, 0, stats[i].suffix, 60 * i);
            }
            res.Children.Add(grid);
            res.Children.Add(UiKit.WithMargin(UiKit.CreateText(AppStore.Translate("recommended"), 13.5, UiKit.BRAND, 800, true), 0, 16, 0, 12));

            // ExtraEnabled is read by position: 0 audio, 1 colour night vision, 2 Wi-Fi, 3
            // alarm/siren, 4 monitor.
            string nv = (ExtraEnabled[1] ? "colour night vision" : "IR night vision");
            // "NVR" alone is shown for factories, for Wi-Fi, or for quality index 2 and up. When
            // nvr equals cams, the "all channels used" text appears instead of spare room.
            var rows = new (string icon, string t, string desc)[]
            {
                ("i-cam", cams + " × " + QualityLabels[QualityIndex] + " cameras", (placeKey == "home_" ? "Indoor + outdoor, " : "Weather-proof, ") + nv + (ExtraEnabled[0] ? ", with audio" : "") + (ExtraEnabled[2] ? ", Wi-Fi" : "")),
                ("i-pc", nvr + "-channel " + ((placeKey == "factory" || ExtraEnabled[2] || QualityIndex >= 2) ? "NVR" : "DVR/NVR"), (nvr - cams > 0 ? "Room to add " + (nvr - cams) + " more cameras later" : "All channels used. Ask us for the next size up to add more later")),
                ("i-clock", size + " surveillance hard disk", "About " + d + " days of recording (needs ~" + gb.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " TB)"),
                ("i-mob", "Power supply, cabling and live view", "Mobile app setup by our team" + (ExtraEnabled[3] ? ", plus alarm / siren" : "") + (ExtraEnabled[4] ? ", plus monitor" : "")),
            };
            var sb = new System.Text.StringBuilder();
            // The text summary swaps the mobile row's title for an installation line. The
            // on-screen rows keep their own title.
            foreach (var r in rows) sb.Append("\n• ").Append(r.icon == "i-mob" ? "Installation, power supply and cabling" : r.t);
            // plan holds one bullet per row, each starting with a newline.
            plan = sb.ToString();
            // Names of the enabled extras in list order, joined with commas. This is empty when
            // none are on.
            extras = string.Join(", ", ExtraNames.Where((_, index) => ExtraEnabled[index]));

            for (int i = 0; i < rows.Length; i++)
            {
                // Icon colours alternate between brand and blue by row index.
                var row = IconRow(rows[i].icon, rows[i].t, rows[i].desc, i % 2 == 0 ? UiKit.BRAND : UiKit.BLUE, null);
                row.Margin = new Thickness(0, i == 0 ? 0 : 14, 0, 0);
                res.Children.Add(row);
                UiKit.Enter(row, i);
            }
        }
    }

    private sealed class CamCountChip
    {
        public int Count;
        public CameraPlanState Plan;

        internal void Apply()
        {
            // The count is set before rebuilding, because both calls read ncam.
            Plan.ncam = Count;
            // RebuildStepper must run before RenderPlan so the plan is drawn from the new camera count.
            Plan.RebuildStepper();
            Plan.RenderPlan();
        }
    }

    private sealed class ExtraChip
    {
        public int ExtraIndex;
        public Border ChipBorder;
        public CameraPlanState Plan;

        internal void Toggle()
        {
            // Flips the flag, redraws this chip, plays the pop, then re-renders so the plan text
            // reflects the new extra.
            Plan.ExtraEnabled[ExtraIndex] = !Plan.ExtraEnabled[ExtraIndex];
            RefreshChip();
            UiKit.Pop(ChipBorder);
            Plan.RenderPlan();
        }

        internal void RefreshChip()
        {
            bool on = Plan.ExtraEnabled[ExtraIndex];
            var nc = UiKit.Chip((on ? "✓ " : "+ ") + Plan.ExtraNames[ExtraIndex], on);
            var b = ChipBorder;
            // A fresh chip is built only to copy its look onto the existing border. Its child must
            // be detached first, because a WPF element can have only one parent.
            b.Background = nc.Background; b.BorderBrush = nc.BorderBrush; b.BorderThickness = nc.BorderThickness; var child = nc.Child; nc.Child = null; b.Child = child;
        }
    }

    // ===================================================================
    //  SEARCH OVERLAY
    // ===================================================================

    private sealed class SearchResults
    {
        public Field SearchBox;
        public StackPanel res;
        public MainWindow Main;

        internal void OnQueryChanged(string text) => ShowResults();

        // focus the keyboard when mounted
        internal void FocusBox(object s, RoutedEventArgs e) => SearchBox.Box.Focus();

        internal void ShowResults()
        {
            res.Children.Clear();
            // The query is trimmed and lowercased. Fewer than two characters shows the popular
            // chips instead of results.
            string q = SearchBox.Text.Trim().ToLowerInvariant();

            if (q.Length < 2)
            {
                // nothing typed yet – show some popular searches
                res.Children.Add(UiKit.CreateText("Popular", 13.5, UiKit.MUTED, 800, true));
                var wrap = UiKit.Wrap(); wrap.Margin = new Thickness(0, 8, 0, 0);
                foreach (string s in new[] { "charger", "cctv", "repair", "earbuds", "laptop", "AMC" })
                {
                    var c = UiKit.Chip(s, false);
                    // Tapping fills the search box with the chip text and puts the caret at its
                    // end.
                    UiKit.MakeTappable(c, () => { SearchBox.Text = s; SearchBox.Box.CaretIndex = s.Length; }, false);
                    wrap.Children.Add(c);
                }
                res.Children.Add(wrap);
                return;
            }

            int hits = 0;
            foreach (var c in AppStore.GetArray("cats"))
            {
                var cc = c;
                // Name and sub are joined with no separator, so a match can span the boundary
                // between them.
                if ((AppStore.LocalizeNode(c["name"]) + AppStore.ToDisplayString(c["sub"])).ToLowerInvariant().Contains(q))
                {
                    res.Children.Add(Hit(AppStore.ToDisplayString(c["icon"]), AppStore.LocalizeNode(c["name"]), "Category", () => Category(Main, cc)));
                    hits++;
                }
                // Each item is tested separately. One category can add its own hit plus a hit per
                // matching item, and all of them open that category.
                foreach (var it in c["items"]!.AsArray())
                {
                    var row = it!;
                    if ((AppStore.ToDisplayString(row[0]) + " " + AppStore.ToDisplayString(row[1])).ToLowerInvariant().Contains(q))
                    {
                        res.Children.Add(Hit(AppStore.ToDisplayString(c["icon"]), AppStore.ToDisplayString(row[0]), AppStore.LocalizeNode(c["name"]), () => Category(Main, cc)));
                        hits++;
                    }
                }
            }
            foreach (var s in AppStore.GetArray("services"))
            {
                var ss = s;
                // Title, sub and lead are joined with no separator before matching.
                if ((AppStore.ToDisplayString(s["title"]) + AppStore.ToDisplayString(s["sub"]) + AppStore.ToDisplayString(s["lead"])).ToLowerInvariant().Contains(q))
                {
                    res.Children.Add(Hit(AppStore.ToDisplayString(s["icon"]), AppStore.ToDisplayString(s["title"]), "Service", () => Service(Main, ss)));
                    hits++;
                }
            }
            foreach (var kv in AppStore.GetObject("guides"))
            {
                var gid = kv.Key;
                // Matching runs on the guide's whole JSON text, so property names count too. A
                // query such as "title" hits every guide that has a title field.
                if (kv.Value!.ToJsonString().ToLowerInvariant().Contains(q))
                {
                    res.Children.Add(Hit(AppStore.ToDisplayString(kv.Value["icon"]), AppStore.ToDisplayString(kv.Value["title"]), "Guide", () => Guide(Main, gid)));
                    hits++;
                }
            }
            // Tool rows are read by position: 0 id, 1 icon, 2 label. Only the label is searched.
            foreach (var t in AppStore.GetArray("tools"))
            {
                string tid = AppStore.ToDisplayString(t[0]);
                if (AppStore.ToDisplayString(t[2]).ToLowerInvariant().Contains(q))
                {
                    res.Children.Add(Hit(AppStore.ToDisplayString(t[1]), AppStore.ToDisplayString(t[2]), "Tool", () => Tool(Main, tid)));
                    hits++;
                }
            }

            // always offer the AI as a bonus
            string typed = SearchBox.Text.Trim();
            // The AI entry uses the trimmed text in its original case, not the lowercased query.
            // Tapping it closes open pages and switches to tab 2 before asking.
            res.Children.Add(Hit("i-spark", "Ask Nova AI: “" + typed + "”", "Get an instant answer", () => { Main.CloseAllPages(); Main.ShowTab(2); Main.ai.Ask(typed); }));
            // hits counts only real matches, so the AI entry never hides the no-match note.
            if (hits == 0) res.Children.Add(UiKit.WithMargin(UiKit.CreateText("No direct match. Ask Nova AI or message us.", 14, UiKit.MUTED, 500, true), 0, 10, 0, 0));
        }
    }
}
