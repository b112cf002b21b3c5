/*
 * A WPF element that draws a floor plan chosen by a layout index, with n cameras spaced evenly
 * around its outer wall, each casting a swaying gradient wedge, plus a blinking dot and header
 * text. The constructor passes UiKit.Live an action that attaches a per-frame handler to
 * CompositionTarget.Rendering and one that detaches it. That handler advances the sway phase and
 * the grow animation, then asks for a redraw. Set changes the layout or the count and restarts the
 * grow animation. OnRender keeps the wedge geometry, its brush and both texts, and rebuilds each
 * only when the radius, DPI or count changes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SollaVo
{
    // The building plan under camera watch: each camera drops a scanning wedge onto the
    // floor. Vector-drawn and redrawn every frame while the view is live.
    public class PlanView : FrameworkElement
    {
        /// <summary>
        /// Freezes the object and returns that same instance, so frozen pens and brushes can be
        /// declared inline as shared read-only statics.
        /// </summary>
        static T Fz<T>(T f) where T : Freezable { f.Freeze(); return f; }
        static readonly Brush BG = Fz(new LinearGradientBrush(Color.FromRgb(15, 35, 71), Color.FromRgb(20, 48, 95), 45));
        static readonly Pen GRID = Fz(new Pen(Fz(new SolidColorBrush(Color.FromArgb(20, 255, 255, 255))), 1));
        static readonly Brush FLOOR = Fz(new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)));
        static readonly Pen ROOM = Fz(new Pen(Fz(new SolidColorBrush(Color.FromArgb(136, 185, 205, 242))), 1.4));
        static readonly Pen WALL = Fz(new Pen(Fz(new SolidColorBrush(Color.FromArgb(221, 214, 228, 255))), 2.4));
        static readonly Brush DOT = Fz(new SolidColorBrush(Color.FromRgb(31, 94, 255)));
        static readonly Brush REC_ON = Fz(new SolidColorBrush(Color.FromRgb(239, 68, 68)));
        static readonly Brush REC_OFF = Fz(new SolidColorBrush(Color.FromArgb(102, 239, 68, 68)));
        static readonly Typeface TF = new Typeface(UiKit.Font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        // Wedge texture: unit radius, brighter near the camera, apex at the origin
        static readonly RadialGradientBrush CONE = Fz(new RadialGradientBrush(Color.FromArgb(153, 34, 184, 255), Color.FromArgb(0, 34, 184, 255)) { MappingMode = BrushMappingMode.Absolute, Center = new Point(0, 0), GradientOrigin = new Point(0, 0), RadiusX = 1, RadiusY = 1 });
        /// <summary>
        /// n is the camera count and place picks the room layout; values other than 0, 1 or 2 fall
        /// to the default layout.
        /// </summary>
        int n = 4, place;
        double phase, grow = 1; // grow animates the wedges from their camera outward

        /// <summary>
        /// At MinValue the elapsed fraction is huge, so grow stays 1 and nothing animates until the
        /// first Set.
        /// </summary>
        DateTime growAt = DateTime.MinValue;
        readonly Stopwatch clock = Stopwatch.StartNew();
        FormattedText live, count;
        /// <summary>
        /// Starting at -1 forces the count text to be built on the first render.
        /// </summary>
        int countN = -1;
        double dpiFor;
        StreamGeometry wedge;
        double wedgeRad = -1;
        Brush coneB;

        public PlanView()
        {
            TimeSpan last = TimeSpan.Zero;
            EventHandler frame = (s, e) =>
            {
                // Rendering can fire more than once for the same frame time, and repeats are
                // skipped.
                if (e is RenderingEventArgs r) { if (r.RenderingTime == last) return; last = r.RenderingTime; }
                phase = clock.Elapsed.TotalSeconds * 1.2;
                double g = (DateTime.Now - growAt).TotalMilliseconds / 520;
                // g is the elapsed share of 520 ms, eased as a cubic from 0.25 up to 1; at g =
                // 0.5, 1 - 0.125 = 0.875 gives 0.25 + 0.656 ≈ 0.906.
                grow = g >= 1 ? 1 : 0.25 + 0.75 * (1 - Math.Pow(1 - g, 3));
                InvalidateVisual();
            };
            UiKit.Live(this, () => CompositionTarget.Rendering += frame, () => CompositionTarget.Rendering -= frame);
        }

        public void Set(int place, int n)
        {
            // Unchanged values return early so a repeated call does not restart the grow
            // animation.
            if (place == this.place && n == this.n) return;
            this.place = place; this.n = n; growAt = DateTime.Now; InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w < 10 || h < 10) return;
            // This rounded clip is popped at the end of OnRender, so each push must stay balanced.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, h), 20, 20));
            dc.DrawRectangle(BG, null, new Rect(0, 0, w, h));
            for (double x = 16; x < w; x += 16) dc.DrawLine(GRID, new Point(x, 0), new Point(x, h));
            for (double y = 16; y < h; y += 16) dc.DrawLine(GRID, new Point(0, y), new Point(w, y));

            // Floor plan: rooms as fractions of the floor rectangle
            var r = new Rect(w * 0.14, h * 0.20, w * 0.72, h * 0.64);
            // Each room is left, top, right and bottom as fractions of r.
            double[][] rooms = place switch
            {
                0 => new[] { new double[] { 0, 0, .55, .55 }, new double[] { .55, 0, 1, .55 }, new double[] { 0, .55, .35, 1 }, new double[] { .35, .55, 1, 1 } },
                1 => new[] { new double[] { 0, 0, 1, .7 }, new double[] { 0, .7, .6, 1 }, new double[] { .6, .7, 1, 1 } },
                2 => new[] { new double[] { 0, 0, .3, .45 }, new double[] { .35, 0, .65, .45 }, new double[] { .7, 0, 1, .45 }, new double[] { 0, .6, .45, 1 }, new double[] { .55, .6, 1, 1 } },
                _ => new[] { new double[] { 0, 0, .62, 1 }, new double[] { .62, 0, 1, .5 }, new double[] { .62, .5, 1, 1 } }
            };
            dc.DrawRoundedRectangle(FLOOR, null, r, 8, 8);
            foreach (var m in rooms) dc.DrawRectangle(null, ROOM, new Rect(r.Left + m[0] * r.Width, r.Top + m[1] * r.Height, (m[2] - m[0]) * r.Width, (m[3] - m[1]) * r.Height));
            dc.DrawRoundedRectangle(null, WALL, r, 8, 8);

            // Cameras walk the perimeter
            double perim = 2 * (r.Width + r.Height), cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
            // The radius shrinks as cameras are added: with min(w, h) = 300 and grow = 1, 4
            // cameras give 102, 10 give 78 and 20 give 60.
            double rad = Math.Max(1, Math.Min(w, h) * (n > 16 ? .20 : n > 8 ? .26 : .34) * grow);
            // While grow animates, the radius changes every frame and the geometry is rebuilt;
            // once grow settles, the cached wedge is reused.
            if (wedge == null || Math.Abs(wedgeRad - rad) > .01)
            {
                wedge = new StreamGeometry();
                using (var s = wedge.Open())
                {
                    s.BeginFigure(new Point(0, 0), true, true);
                    // The wedge spans the same angle on both sides of +x, so after rotation it is
                    // centred on the aim direction.
                    s.LineTo(new Point(rad * Math.Cos(-.5585053606381855), rad * Math.Sin(-.5585053606381855)), false, false);
                    s.ArcTo(new Point(rad * Math.Cos(.5585053606381855), rad * Math.Sin(.5585053606381855)), new Size(rad, rad), 0, false, SweepDirection.Clockwise, false, false);
                }
                // The brush reuses CONE's stops but sets its radius to rad, so the fade ends
                // exactly at the arc.
                wedge.Freeze(); wedgeRad = rad; coneB = Fz(new RadialGradientBrush(CONE.GradientStops) { MappingMode = BrushMappingMode.Absolute, Center = new Point(0, 0), GradientOrigin = new Point(0, 0), RadiusX = rad, RadiusY = rad });
            }
            for (int i = 0; i < n; i++)
            {
                // The half-step centres each camera in an equal share of the perimeter; with n = 4
                // they sit at 1/8, 3/8, 5/8 and 7/8 of it.
                double t = (i + .5) / n * perim;
                double sx, sy;
                // The distance is walked clockwise from the top-left corner: top, right, bottom,
                // then left edge.
                if (t < r.Width) { sx = r.Left + t; sy = r.Top; }
                else if (t < r.Width + r.Height) { sx = r.Right; sy = r.Top + (t - r.Width); }
                else if (t < 2 * r.Width + r.Height) { sx = r.Right - (t - r.Width - r.Height); sy = r.Bottom; }
                else { sx = r.Left; sy = r.Bottom - (t - 2 * r.Width - r.Height); }
                // Aim roughly toward the building center, swaying over time
                double a = Math.Atan2(cy - sy, cx - sx) + Math.Sin(phase + i * 1.3) * .32;
                // Translate is pushed before rotate, so the wedge turns about its apex at the
                // origin and is then moved to the camera.
                dc.PushTransform(new TranslateTransform(sx, sy));
                dc.PushTransform(new RotateTransform(a * 180 / Math.PI));
                dc.DrawGeometry(coneB, null, wedge);
                dc.Pop(); dc.Pop();
                dc.DrawEllipse(Brushes.White, null, new Point(sx, sy), 5.5, 5.5);
                dc.DrawEllipse(DOT, null, new Point(sx, sy), 3.5, 3.5);
            }

            // Live blink + HUD
            bool on = Math.Sin(phase * 4) > 0;
            dc.DrawEllipse(on ? REC_ON : REC_OFF, null, new Point(20, 20), 4, 4);
            double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // A DPI change also resets countN, so the count text is rebuilt at the new scale.
            if (live == null || dpiFor != ppd) { live = new FormattedText("LIVE PLAN", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, TF, 11.5, Brushes.White, ppd); countN = -1; dpiFor = ppd; }
            if (countN != n) { count = new FormattedText(n + (n == 1 ? " camera" : " cameras"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, TF, 13, Brushes.White, ppd); countN = n; }
            dc.DrawText(live, new Point(30, 12));
            // The count is right-aligned 16 px from the edge, using its measured width.
            dc.DrawText(count, new Point(w - count.Width - 16, 11));
            dc.Pop();
        }
    }
}
