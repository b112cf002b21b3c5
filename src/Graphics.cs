/*
 * Builds decorative WPF visuals and a settings toggle row. Each animated builder first creates its
 * shapes and keeps references to their transforms. It then gives UiKit.Live two callbacks: one
 * starts looping animations on those transforms, and the other clears them by passing null to
 * BeginAnimation. The toggle row shares one private ToggleSwitch object between its construction
 * code and its click handler. A click flips that object's state, recolours the track, slides the
 * knob and reports the new state to the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

using Border = System.Windows.Controls.Border;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;

namespace SollaVo
{
    /// <summary>Looping animations: aurora, document orbit, shield sweep.</summary>
    internal static class Graphics
    {
        /// <summary>
        /// Returns a sine-eased animation that repeats forever. With reverse true it runs from,
        /// then to, then back, so one full cycle lasts 2*sec and never jumps at the wrap. beginSec
        /// delays the first start so that sibling animations can be staggered.
        /// </summary>
        static DoubleAnimation Loop(double from, double to, double sec, bool reverse = true, double beginSec = 0)
        {
            return new DoubleAnimation(from, to, TimeSpan.FromSeconds(sec))
            {
                AutoReverse = reverse,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(beginSec),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
        }

        /// <summary>
        /// The canvas clips to the given height and is not hit-testable, so the drifting blobs can
        /// overflow their slot invisibly without blocking clicks.
        /// </summary>
        public static FrameworkElement Aurora(double height)
        {
            var root = new Canvas { Height = height, ClipToBounds = true, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Top };
            Color[] col = { UiKit.BRAND, UiKit.BLUE, Color.FromRgb(20, 184, 166) };
            var parts = new (Ellipse e, TranslateTransform t, int i)[3];
            for (int i = 0; i < 3; i++)
            {
                // Each blob fades from its colour at alpha 0.2 (dark theme) or 0.13 (light theme)
                // at the centre to the same colour at zero alpha at the edge, so it has no visible
                // border.
                var g = new RadialGradientBrush(UiKit.WithAlpha(col[i], UiKit.Dark ? 0.2 : 0.13), Color.FromArgb(0, col[i].R, col[i].G, col[i].B));
                var e = new Ellipse { Width = 260, Height = 200, Fill = g };
                // The starting offsets step by 70 in X and 20 in Y: blob 0 sits at (-40,-50), blob
                // 1 at (30,-30) and blob 2 at (100,-10).
                var tt = new TranslateTransform(i * 70 - 40, i * 20 - 50);
                e.RenderTransform = tt;
                root.Children.Add(e);
                parts[i] = (e, tt, i);
            }
            // Each blob gets its own ranges and periods, so the three never move in step. For blob
            // 1, X runs from 10 to 100 over 9 s and Y runs from -50 to 10 over 6.5 s.
            UiKit.Live(root,
                () => { foreach (var p in parts) { p.t.BeginAnimation(TranslateTransform.XProperty, Loop(p.i * 70 - 60, p.i * 70 + 30, 7 + p.i * 2)); p.t.BeginAnimation(TranslateTransform.YProperty, Loop(p.i * 20 - 70, p.i * 20 - 10, 5 + p.i * 1.5)); } },
                () => { foreach (var p in parts) { p.t.BeginAnimation(TranslateTransform.XProperty, null); p.t.BeginAnimation(TranslateTransform.YProperty, null); } });
            return root;
        }

        public static FrameworkElement Docs(double size)
        {
            var root = new Grid { Width = size, Height = size, IsHitTestVisible = false };
            root.Children.Add(new Ellipse { Fill = UiKit.ToBrush(UiKit.WithAlpha(UiKit.BRAND, 0.07)) });
            // The halo scales about its centre because of the 0.5,0.5 transform origin, so the
            // pulse grows evenly in all directions.
            var halo = new Ellipse { Width = size * 0.66, Height = size * 0.66, Fill = UiKit.ToBrush(UiKit.WithAlpha(UiKit.BRAND, 0.11)), RenderTransformOrigin = new Point(.5, .5) };
            var hs = new ScaleTransform(1, 1); halo.RenderTransform = hs;
            root.Children.Add(halo);
            string[] exts = { "PDF", "JPG", "XLS", "DOC" };
            Color[] cols = { UiKit.ParseColor("#ef4444"), UiKit.ParseColor("#3b82f6"), UiKit.ParseColor("#16a34a"), UiKit.ParseColor("#6366f1") };
            var cards = new (FrameworkElement f, TranslateTransform t, RotateTransform r)[4];
            var R = size / 2;
            // Card sizes come from the radius. For size 200, R is 100 and each card is 36 by 46.
            var w = R * 0.36; var h = R * 0.46;
            for (int i = 0; i < 4; i++)
            {
                // Adding a quarter of pi places the four cards on the diagonals, at 45, 135, 225
                // and 315 degrees, not on the axes.
                double ang = Math.PI * 2 * (i / 4.0) + Math.PI / 4;
                var card = new Grid { Width = w, Height = h, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                card.Children.Add(new Border { Background = UiKit.ToBrush(UiKit.SURF), CornerRadius = new CornerRadius(R * 0.07), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.2 } });
                var pg = UiKit.Col(0);
                pg.Margin = new Thickness(w * 0.18, h * 0.16, w * 0.18, 0);
                // Adds three placeholder text lines, each at least 2 high. The third line gets a
                // right margin of w*0.25, which makes it shorter, like the end of a paragraph.
                for (int k = 0; k < 3; k++) pg.Children.Add(new Border { Height = System.Math.Max(2, R * 0.025), CornerRadius = new CornerRadius(2), Background = UiKit.ToBrush(UiKit.WithAlpha(UiKit.MUTED, 0.35)), Margin = new Thickness(0, 0, k == 2 ? w * 0.25 : 0, h * 0.07) });
                card.Children.Add(pg);
                var ext = new Border
                {
                    Height = h * 0.38,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = UiKit.ToBrush(cols[i]),
                    CornerRadius = new CornerRadius(0, 0, R * 0.07, R * 0.07),
                    Child = UiKit.Center(UiKit.CreateText(exts[i], R * 0.12, Colors.White, 800, false))
                };
                card.Children.Add(ext);
                var rot = new RotateTransform((i % 2 == 0) ? -6 : 6);
                // X uses 0.72R and Y uses 0.66R, so the orbit is slightly flattened. For R=100,
                // card 0 rests near (50.9, 46.7).
                var shift = new TranslateTransform(Math.Cos(ang) * R * 0.72, Math.Sin(ang) * R * 0.66);
                // The rotation comes before the shift, so each card tilts about its own centre
                // first and then moves out to its orbit spot. In the other order the tilt would
                // swing the whole offset card around.
                var tg = new TransformGroup();
                tg.Children.Add(rot);
                tg.Children.Add(shift);
                card.RenderTransform = tg;
                card.RenderTransformOrigin = new Point(.5, .5);
                root.Children.Add(card);
                cards[i] = (card, shift, rot);
            }
            // orbit node (brand->cyan)
            var node = new Ellipse { Width = size * 0.36, Height = size * 0.36, Fill = new LinearGradientBrush(UiKit.BRAND, UiKit.ParseColor("#22b8ff"), 45) };
            root.Children.Add(node);
            var icon = UiKit.Ico("i-folder", size * 0.17, Colors.White); UiKit.Center(icon);
            root.Children.Add(icon);
            // shine
            var shine = new Rectangle { Width = size * 0.30, Height = 2, Fill = UiKit.ToBrush(Color.FromArgb(153, 255, 255, 255)), RadiusX = 1, RadiusY = 1, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            var st = new TranslateTransform(); shine.RenderTransform = st;
            root.Children.Add(shine);
            UiKit.Live(root,
                () =>
                {
                    hs.BeginAnimation(ScaleTransform.ScaleXProperty, Loop(.96, 1.05, 1.6));
                    hs.BeginAnimation(ScaleTransform.ScaleYProperty, Loop(.96, 1.05, 1.6));
                    for (int i = 0; i < 4; i++)
                    {
                        var cd = cards[i];
                        // The bob is centred on the card's current Y, its orbit position. For card
                        // 0 with R=100, it moves between about 41.7 and 51.7 over 1.5 s.
                        var y0 = cd.t.Y;
                        cd.t.BeginAnimation(TranslateTransform.YProperty, Loop(y0 - R * 0.05, y0 + R * 0.05, 1.5 + i * 0.2, beginSec: i * .25));
                        // Even cards swing between -10 and -2 degrees and odd cards between 2 and
                        // 10, straddling their resting tilt of -6 or 6. The swing gets slower and
                        // starts later with the card index.
                        cd.r.BeginAnimation(RotateTransform.AngleProperty, Loop((i % 2 == 0) ? -10 : 2, (i % 2 == 0) ? -2 : 10, 2.2 + i * .3, beginSec: i * .2));
                    }
                    // The shine line travels up and down by 14% of size on either side of centre,
                    // reversing every 1.1 s.
                    st.BeginAnimation(TranslateTransform.YProperty, Loop(-size * 0.14, size * 0.14, 1.1));
                },
                () =>
                {
                    hs.BeginAnimation(ScaleTransform.ScaleXProperty, null); hs.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                    foreach (var cd in cards) { cd.t.BeginAnimation(TranslateTransform.YProperty, null); cd.r.BeginAnimation(RotateTransform.AngleProperty, null); }
                    st.BeginAnimation(TranslateTransform.YProperty, null);
                });
            return root;
        }

        /// <summary>Shield with a shine sweeping across while enabled.</summary>
        public static FrameworkElement Shield(Color color, double size)
        {
            var root = new Grid { Width = size, Height = size, IsHitTestVisible = false };
            var glow = new Ellipse { Fill = UiKit.ToBrush(UiKit.WithAlpha(color, 0.13)) };
            root.Children.Add(glow);
            // The outline is drawn in a roughly 100-unit space. Uniform stretch scales it into the
            // 0.68 by 0.80 box without distortion.
            var sh = new Path { Data = Geometry.Parse("M50,10 L84,23 C84,60 70,80 50,92 C30,80 16,60 16,23 Z"), Fill = UiKit.ToBrush(UiKit.WithAlpha(color, 0.92)), Stretch = Stretch.Uniform, Width = size * 0.68, Height = size * 0.80 };
            root.Children.Add(sh);
            // A vertical gradient makes the band fade from clear to semi-opaque white (alpha 112)
            // along its height.
            var sweep = new Rectangle { Width = size * 0.70, Height = size * 0.22, Fill = new LinearGradientBrush(Color.FromArgb(0, 255, 255, 255), Color.FromArgb(112, 255, 255, 255), 90), VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center };
            var st = new TranslateTransform(); sweep.RenderTransform = st;
            // clip sweep to shield shape
            var clipper = new Grid { Width = size * 0.68, Height = size * 0.80 };
            clipper.Children.Add(sweep);
            clipper.Clip = null;
            // The shield's RenderedGeometry is only computed after layout, so the clip is set on
            // Loaded. The clipper has the same size as the shield and shares its centred slot, so
            // the copied outline lines up with the shield.
            clipper.Loaded += (_, __) => { clipper.Clip = sh.RenderedGeometry.Clone(); };
            root.Children.Add(clipper);
            var icon = new Viewbox { Width = size * 0.68, Height = size * 0.80, Stretch = Stretch.Uniform };
            var checkMark = new Canvas();
            // The 68 by 82 canvas has the same proportions as the shield box, so the Viewbox
            // scales the check mark by the same factor the shield uses.
            checkMark.Width = 68; checkMark.Height = 82;
            checkMark.Children.Add(new Path
            {
                Data = Geometry.Parse("M23,41 L31,49 L46,33"),
                Stroke = Brushes.White,
                StrokeThickness = 6,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            });
            icon.Child = checkMark;
            root.Children.Add(icon);
            UiKit.Live(root,
                () =>
                {
                    // This animation does not reverse. The band slides from a quarter-size above
                    // the top to 85% of size down, then restarts above; for size 100 it goes from
                    // -25 to 85 every 2.6 s.
                    st.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-size * 0.25, size * 0.85, TimeSpan.FromSeconds(2.6)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } });
                    glow.BeginAnimation(UIElement.OpacityProperty, Loop(0.6, 1, 1.6));
                },
                () => { st.BeginAnimation(TranslateTransform.YProperty, null); glow.BeginAnimation(UIElement.OpacityProperty, null); });
            return root;
        }
        /// <summary>Toggle with animated thumb + state sub-label.</summary>
        public static FrameworkElement Toggle(string icon, Color color, string title, string? sub, bool on, Action<bool> changed)
        {
            var sw = new ToggleSwitch();
            sw.changed = changed;
            // The transparent background makes the gaps between children hit-testable, so a click
            // anywhere on the row toggles.
            var dp = new DockPanel { Margin = new Thickness(0, 6, 0, 6), Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
            sw.track = new Border { Width = 46, Height = 26, CornerRadius = new CornerRadius(13), VerticalAlignment = VerticalAlignment.Center };
            var th = new Ellipse { Width = 20, Height = 20, Fill = Brushes.White, HorizontalAlignment = HorizontalAlignment.Left, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 1, Opacity = .25 } };
            // The track is 46 wide and the knob is 20, so X values of 3 (off) and 23 (on) leave a
            // 3-unit gap at either end.
            sw.KnobTransform = new TranslateTransform(on ? 23 : 3, 0); th.RenderTransform = sw.KnobTransform;
            sw.track.Child = th;
            sw.IsOn = on;
            // This call only sets the track colour, because the knob was already placed by the
            // transform's initial value.
            sw.UpdateVisual(false);
            // The track and badge are docked first. The text, added last, fills the space left
            // between them.
            DockPanel.SetDock(sw.track, Dock.Right); dp.Children.Add(sw.track);
            var badge = UiKit.Badge(icon, color, 40); DockPanel.SetDock(badge, Dock.Left); dp.Children.Add(badge);
            var txt = UiKit.Col(0); txt.Margin = new Thickness(12, 0, 12, 0); txt.VerticalAlignment = VerticalAlignment.Center;
            txt.Children.Add(UiKit.CreateText(title, 14.5, UiKit.TEXT, 800, true));
            if (sub != null) txt.Children.Add(UiKit.CreateText(sub, 12.5, UiKit.MUTED, 500, true));
            dp.Children.Add(txt);
            dp.MouseLeftButtonUp += sw.HandleClick;
            return dp;
        }

        private sealed class ToggleSwitch
        {
            public Border track;
            public bool IsOn;
            public TranslateTransform KnobTransform;
            public Action<bool> changed;

            /// <summary>
            /// The track colour always switches at once. Only the knob animates, and only when anim
            /// is true.
            /// </summary>
            internal void UpdateVisual(bool anim)
            {
                track.Background = UiKit.ToBrush(IsOn ? UiKit.SuccessColor : UiKit.WithAlpha(UiKit.MUTED, 0.35));
                // Leaving out From makes the knob animate from its current position, so a quick
                // second click reverses smoothly. BackEase adds a small overshoot before the knob
                // settles.
                if (anim) KnobTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(IsOn ? 23 : 3, TimeSpan.FromMilliseconds(240)) { EasingFunction = new System.Windows.Media.Animation.BackEase { Amplitude = .5, EasingMode = EasingMode.EaseOut } });
            }

            internal void HandleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                // The event is marked handled so that enclosing elements do not also react to this
                // mouse-up. The state is flipped and the visuals updated before the callback runs,
                // so the callback sees the new value.
                e.Handled = true;
                IsOn = !IsOn;
                UpdateVisual(true);
                changed(IsOn);
            }
        }
    }
}
