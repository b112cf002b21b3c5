/*
 * Builds the app's animated WPF pieces: a scrolling ticker, a pulse dot, an orbit badge, a typing
 * indicator, an opening-hours bar, a CCTV badge, a blink, staggered entrances, a photo carousel
 * (Hero) and a camera tile. Each looping animation is handed to UiKit.Live as a pair of callbacks.
 * The first starts the animations, and the second clears them by passing null to BeginAnimation.
 * This lets the same element start and stop repeatedly without stacking clocks. Hero and
 * CameraTile also own DispatcherTimers that they start and stop beside their animations. Most
 * one-shot motion shares the single ease-out curve Out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Text.Json.Nodes;
using System.Windows.Threading;

namespace SollaVo;

/// <summary>
/// Stateless factory; every method builds fresh elements and transforms, so results are never
/// shared between callers.
/// </summary>
internal static class EffectFactory
{
   /// <summary>
   /// One CubicEase is shared by many animations at once; it holds no per-animation state, so reuse
   /// is harmless.
   /// </summary>
   static readonly CubicEase Out = new() { EasingMode = EasingMode.EaseOut };

   /// <summary>Continuous marquee: duplicated text track that scrolls left while the element is live.</summary>
   public static FrameworkElement Ticker(string text)
   {
      // The fixed-height canvas clips the track, so only the window over the scrolling text is
      // visible.
      var clip = new Canvas { Height = 46, ClipToBounds = true };
      // Two identical text blocks form the loop. The second sits exactly one text width to the
      // right of the first.
      var t1 = UiKit.CreateText(text, 14.5, UiKit.TEXT, 700); var t2 = UiKit.CreateText(text, 14.5, UiKit.TEXT, 700);
      clip.Children.Add(t1); clip.Children.Add(t2);
      Canvas.SetTop(t1, 12); Canvas.SetTop(t2, 12);
      var tr = new TranslateTransform();
      // Both blocks share one transform so they move as a unit. After shifting by -w, t2 stands
      // where t1 began, so restarting at 0 looks seamless.
      t1.RenderTransform = tr; t2.RenderTransform = tr;
      UiKit.Live(clip, () =>
      {
         // Measuring happens in the start callback with unlimited space to get the full
         // single-line width of the current text.
         t1.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
         // The width is clamped to at least 1, so an empty text still gives a non-zero scroll
         // distance.
         var w = Math.Max(1, t1.DesiredSize.Width);
         Canvas.SetLeft(t1, 0); Canvas.SetLeft(t2, w);
         // The duration works out to about 55 px per second, with a 2 s minimum. For example, w =
         // 330 scrolls in 6 s, and w = 60 uses the 2 s floor.
         tr.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(0, -w, TimeSpan.FromSeconds(Math.Max(2, w / 55))) { RepeatBehavior = RepeatBehavior.Forever });
      }, () => tr.BeginAnimation(TranslateTransform.XProperty, null));
      return new Border { Background = UiKit.ToBrush(UiKit.BRAND_SOFT), CornerRadius = new CornerRadius(14), Child = clip, Padding = new Thickness(14, 0, 14, 0), ClipToBounds = true };
   }

   /// <summary>Expanding, fading pulse ring around a solid dot.</summary>
   public static FrameworkElement Pulse(Color c, double r)
   {
      // The grid is 3r square so the fully expanded ring fits without clipping.
      var g = new Grid { Width = r * 3, Height = r * 3, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
      // The ring is drawn at full 3r size in the colour at 35% alpha. The scale transform below
      // shrinks it.
      var ring = new Ellipse { Width = r * 3, Height = r * 3, Fill = UiKit.ToBrush(UiKit.WithAlpha(c, .35)), RenderTransformOrigin = new Point(.5, .5) };
      // The solid dot is 1.4r across, drawn above the ring.
      var b = new Ellipse { Width = r * 1.4, Height = r * 1.4, Fill = UiKit.ToBrush(c) };
      g.Children.Add(ring); g.Children.Add(b);
      // The ring starts at 0.4 scale, which is 1.2r, smaller than the 1.4r dot. It therefore
      // emerges from behind the dot as it grows.
      var st = new ScaleTransform(.4, .4); ring.RenderTransform = st;
      // One animation object drives both ScaleX and ScaleY, so the ring stays circular.
      var a = new DoubleAnimation(.4, 1, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = RepeatBehavior.Forever, EasingFunction = Out };
      // Opacity fades linearly over the same 1.4 s period as the growth, so the ring disappears
      // just as it reaches full size.
      UiKit.Live(g, () => { st.BeginAnimation(ScaleTransform.ScaleXProperty, a); st.BeginAnimation(ScaleTransform.ScaleYProperty, a); ring.BeginAnimation(Ellipse.OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = RepeatBehavior.Forever }); }, () => { st.BeginAnimation(ScaleTransform.ScaleXProperty, null); st.BeginAnimation(ScaleTransform.ScaleYProperty, null); ring.BeginAnimation(Ellipse.OpacityProperty, null); });
      return g;
   }

   /// <summary>Orbit badge: layered discs, a counter-rotating dashed ring, a breathing core with an icon and three rotating satellite dots.</summary>
   public static FrameworkElement Orbit(string icon, Color color, double size)
   {
      var root = new Grid { Width = size, Height = size };
      // Pure white switches to a monochrome look: white discs, white dots and a blue glyph.
      bool mono = color == Colors.White;
      // The outer disc has no size set, so it stretches to fill the size-by-size grid.
      root.Children.Add(new Ellipse { Fill = UiKit.ToBrush(UiKit.WithAlpha(mono ? Colors.White : color, mono ? .10 : .08)) });
      root.Children.Add(new Ellipse { Width = size * .74, Height = size * .74, Fill = UiKit.ToBrush(UiKit.WithAlpha(mono ? Colors.White : color, mono ? .16 : .14)) });
      // Stroke thickness scales with size (size/110) but never drops below 1 px.
      var dashed = new Ellipse { Width = size * .88, Height = size * .88, Stroke = UiKit.ToBrush(UiKit.WithAlpha(mono ? Colors.White : color, .45)), StrokeThickness = Math.Max(1, size / 110), StrokeDashArray = new DoubleCollection { 4, 4 } };
      root.Children.Add(dashed);
      // The core is 46% of the size, with a gradient toward 80% alpha of the colour, or plain
      // white in mono.
      var core = new Ellipse { Width = size * .46, Height = size * .46, Fill = mono ? Brushes.White : new LinearGradientBrush(color, UiKit.WithAlpha(color, .8), 45) };
      root.Children.Add(core);
      var glyph = UiKit.Ico(icon, size * .20, mono ? UiKit.BLUE : Colors.White);
      UiKit.Center(glyph);
      root.Children.Add(glyph);
      // The satellite canvas covers the whole badge and rotates about its centre, carrying all
      // three dots together.
      var sats = new Canvas { Width = size, Height = size, RenderTransformOrigin = new Point(.5, .5) };
      var cols = new[] { UiKit.BRAND, UiKit.BLUE, Color.FromRgb(20, 184, 166) };
      // The dots sit on a circle of radius 0.44 × size, inside the outer disc edge.
      var r = size * .44;
      for (int i = 0; i < 3; i++)
      {
         // The angles are spaced 120° apart, starting at the top: i=0 is -90°, i=1 is 30° and i=2
         // is 150°.
         var th = i * 2 * Math.PI / 3 - Math.PI / 2;
         var dot = new Ellipse { Width = Math.Max(6, size * .07), Height = Math.Max(6, size * .07), Fill = UiKit.ToBrush(mono ? Colors.White : cols[i]) };
         // Subtracting half the dot size centres each dot on its orbit point, not its top-left
         // corner.
         Canvas.SetLeft(dot, size / 2 + Math.Cos(th) * r - dot.Width / 2);
         Canvas.SetTop(dot, size / 2 + Math.Sin(th) * r - dot.Height / 2);
         sats.Children.Add(dot);
      }
      root.Children.Add(sats);
      var rt = new RotateTransform(); sats.RenderTransform = rt;
      var cst = new ScaleTransform(1, 1); core.RenderTransform = cst; core.RenderTransformOrigin = new Point(.5, .5);
      var rrt = new RotateTransform(); dashed.RenderTransform = rrt; dashed.RenderTransformOrigin = new Point(.5, .5);
      UiKit.Live(root, () =>
      {
         // The rotation restarts from the angle frozen at the last stop, reduced modulo 360. A
         // badge stopped at 725° resumes from 5° and runs to 365°.
         var a0 = rt.Angle % 360;
         rt.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(a0, a0 + 360, TimeSpan.FromSeconds(12)) { RepeatBehavior = RepeatBehavior.Forever });
         // The dashed ring counter-rotates more slowly (30 s per turn) and always restarts from
         // 0°.
         rrt.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, -360, TimeSpan.FromSeconds(30)) { RepeatBehavior = RepeatBehavior.Forever });
         // The core breathes between scale 1 and 1.07, reversing each 1.6 s with a sine ease.
         var s = new DoubleAnimation(1, 1.07, TimeSpan.FromSeconds(1.6)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
         cst.BeginAnimation(ScaleTransform.ScaleXProperty, s); cst.BeginAnimation(ScaleTransform.ScaleYProperty, s);
      }, () =>
      {
         // freeze rotation in place instead of snapping back to 0°
         var a0 = rt.Angle;
         // The animated angle must be read before the animation is cleared. Writing it back as the
         // base value keeps the dots where they stopped.
         rt.BeginAnimation(RotateTransform.AngleProperty, null); rt.Angle = a0;
         rrt.BeginAnimation(RotateTransform.AngleProperty, null);
         cst.BeginAnimation(ScaleTransform.ScaleXProperty, null); cst.BeginAnimation(ScaleTransform.ScaleYProperty, null);
      });
      return root;
   }

   /// <summary>Typing indicator: three staggered bouncing dots (900ms cycle) inside a bordered bubble.</summary>
   public static FrameworkElement Typing()
   {
      var row = UiKit.Row();
      // The transforms and dots are kept in matching lists so the start and stop callbacks can
      // reach each dot by index.
      List<TranslateTransform> tts = []; List<Ellipse> dots = [];
      for (int i = 0; i < 3; i++)
      {
         var d = new Ellipse { Width = 8, Height = 8, Fill = UiKit.ToBrush(UiKit.BRAND), Margin = new Thickness(3, 0, 3, 0), Opacity = .45 };
         var tt = new TranslateTransform(); d.RenderTransform = tt;
         tts.Add(tt); dots.Add(d);
         row.Children.Add(d);
      }
      UiKit.Live(row, () =>
      {
         for (int i = 0; i < 3; i++)
         {
            // Each dot starts 150 ms after the previous one: delays of 0, 150 and 300 ms.
            var delay = i * 150;
            // Both tracks loop on a fixed 900 ms cycle regardless of delay, so the three dots stay
            // in step.
            var kf = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromMilliseconds(900) };
            // The bounce track holds at 0 until the delay, rises 6 px by delay+220, lands by
            // delay+450 and then rests until 900. The third dot, for example, rises 300–520 ms and
            // lands at 750 ms.
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))));
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(-6, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + 220)), Out));
            kf.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + 450)), Out));
            kf.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(900))));
            tts[i].BeginAnimation(TranslateTransform.YProperty, kf);
            // The opacity track mirrors the bounce timing, brightening from 0.45 to 1 at the peak
            // and back.
            var kf2 = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromMilliseconds(900) };
            kf2.KeyFrames.Add(new LinearDoubleKeyFrame(.45, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))));
            kf2.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + 220))));
            kf2.KeyFrames.Add(new LinearDoubleKeyFrame(.45, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + 450))));
            kf2.KeyFrames.Add(new LinearDoubleKeyFrame(.45, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(900))));
            dots[i].BeginAnimation(UIElement.OpacityProperty, kf2);
         }
      }, () => { for (int i = 0; i < 3; i++) { tts[i].BeginAnimation(TranslateTransform.YProperty, null); dots[i].BeginAnimation(UIElement.OpacityProperty, null); } });
      return new Border { Background = UiKit.ToBrush(UiKit.SURF), BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Padding = new Thickness(16, 14, 16, 14), Child = row, HorizontalAlignment = HorizontalAlignment.Left };
   }

   /// <summary>Opening-hours bar: gradient fill ease-out animated to the day fraction, with a knob sliding to its end when open.</summary>
   public static FrameworkElement DayBar(double frac, bool open)
   {
      // The grid is 16 tall to fit the knob; the 8-high track and fill are centred inside it.
      var g = new Grid { Height = 16 };
      g.Children.Add(new Border { Height = 8, CornerRadius = new CornerRadius(4), Background = UiKit.ToBrush(UiKit.SURF2) });
      var fill = new Border
      {
         Height = 8, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Width = 0,
         Background = new LinearGradientBrush(UiKit.SuccessColor, open ? UiKit.BRAND : UiKit.FAINT, 0)
      };
      g.Children.Add(fill);
      // The knob is hidden when closed but still positioned, so toggling visibility later would
      // show it in place.
      var knob = new Ellipse { Width = 16, Height = 16, Fill = UiKit.ToBrush(UiKit.BRAND), Stroke = Brushes.White, StrokeThickness = 3, HorizontalAlignment = HorizontalAlignment.Left, Visibility = open ? Visibility.Visible : Visibility.Collapsed };
      g.Children.Add(knob);
      // The done flag separates the first real layout, which animates, from later resizes, which
      // snap.
      bool done = false;
      g.SizeChanged += (_, e) =>
      {
         // Widths under 2 px are skipped so a not-yet-laid-out grid does not consume the one-time
         // animation.
         if (e.NewSize.Width < 2) return;
         // The fill width is the grid width times frac. At 300 px and frac 0.5 the fill reaches
         // 150 and the knob's left edge 142, centring the 16 px knob on the fill end.
         var target = e.NewSize.Width * frac;
         // On resize, the running animations are cleared and the final values set directly. The
         // cast holds because done is only true after the TranslateTransform below has been
         // assigned.
         if (done) { fill.BeginAnimation(FrameworkElement.WidthProperty, null); fill.Width = target; knob.RenderTransform.BeginAnimation(TranslateTransform.XProperty, null); ((TranslateTransform)knob.RenderTransform).X = Math.Max(0, target - 8); return; }
         done = true;
         // The fill grows from 0 over 1.1 s with the shared ease-out.
         fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(0, target, TimeSpan.FromMilliseconds(1100)) { EasingFunction = Out });
         var t = new TranslateTransform(); knob.RenderTransform = t;
         // The knob slides from -8, centred on the bar start, to the fill end, using the same
         // timing as the fill.
         t.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-8, Math.Max(0, target - 8), TimeSpan.FromMilliseconds(1100)) { EasingFunction = Out });
      };
      return g;
   }

   /// <summary>CCTV badge: two staggered expanding rings (1.8s) around a 24dp gradient disc with a 13dp camera glyph; glows red when on.</summary>
   public static FrameworkElement CctvIcon(bool on)
   {
      // The negative horizontal margins let the 30 px badge overlap its neighbours slightly.
      var root = new Grid { Width = 30, Height = 30, Margin = new Thickness(-2, 0, -2, 0), VerticalAlignment = VerticalAlignment.Center };
      var c = UiKit.ParseColor("#e5484d");
      var rings = new Ellipse[2]; var sts = new ScaleTransform[2];
      for (int i = 0; i < 2; i++)
      {
         // The rings start invisible so the delayed second ring shows nothing before its first
         // cycle.
         rings[i] = new Ellipse { Width = 30, Height = 30, Stroke = UiKit.ToBrush(c), StrokeThickness = 1.6, RenderTransformOrigin = new Point(.5, .5), Opacity = 0 };
         // The rings grow from 0.7 to 1.25 scale, so they pass outside the 30 px grid at the end
         // of each cycle.
         sts[i] = new ScaleTransform(.7, .7); rings[i].RenderTransform = sts[i];
         root.Children.Add(rings[i]);
      }
      var disc = new Ellipse { Width = 24, Height = 24, Fill = new LinearGradientBrush(c, UiKit.BRAND, 45) };
      root.Children.Add(disc);
      root.Children.Add(UiKit.Center(UiKit.Ico("i-cam", 13, Colors.White)));
      // The red glow is added only when on; the rings animate either way.
      if (on) root.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 10, ShadowDepth = 0, Opacity = .5, Color = c };
      UiKit.Live(root, () =>
      {
         for (int i = 0; i < 2; i++)
         {
            // The second ring starts 900 ms late, half of the 1.8 s period, so one ring is always
            // mid-expansion.
            var begin = TimeSpan.FromMilliseconds(i * 900);
            var anim = new DoubleAnimation(.7, 1.25, new Duration(TimeSpan.FromSeconds(1.8))) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin };
            sts[i].BeginAnimation(ScaleTransform.ScaleXProperty, anim);
            sts[i].BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            rings[i].BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.7, 0, new Duration(TimeSpan.FromSeconds(1.8))) { RepeatBehavior = RepeatBehavior.Forever, BeginTime = begin });
         }
      }, () => { for (int i = 0; i < 2; i++) { sts[i].BeginAnimation(ScaleTransform.ScaleXProperty, null); sts[i].BeginAnimation(ScaleTransform.ScaleYProperty, null); rings[i].BeginAnimation(UIElement.OpacityProperty, null); } });
      return root;
   }

   /// <summary>Slow opacity blink (1 to 0.45 and back, 800ms each way) while the element is live.</summary>
   public static void Blink(FrameworkElement e) =>
      UiKit.Live(e, () => e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, .45, new Duration(TimeSpan.FromMilliseconds(800))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }), () => e.BeginAnimation(UIElement.OpacityProperty, null));

   /// <summary>A result line: an icon badge beside its text, as Screens.IconRow lays it out.</summary>
   public static FrameworkElement Row(string text, string icon, Color c)
   {
      // The top margin spaces consecutive rows.
      var row = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
      // The 36 px badge is docked left; the text, as the last child, fills the remaining width.
      var badge = UiKit.Badge(icon, c, 36); DockPanel.SetDock(badge, Dock.Left); row.Children.Add(badge);
      var t = UiKit.CreateText(text, 14.5, UiKit.TEXT, 700, true); t.Margin = new Thickness(12, 0, 0, 0); t.VerticalAlignment = VerticalAlignment.Center;
      row.Children.Add(t);
      return row;
   }

   /// <summary>A tinted note block, as the guides' "note" block.</summary>
   public static FrameworkElement Note(string text) =>
      new Border { Background = UiKit.ToBrush(UiKit.WithAlpha(UiKit.BLUE, 0.1)), CornerRadius = new CornerRadius(16), Padding = new Thickness(18), Margin = new Thickness(0, 16, 0, 0), Child = UiKit.CreateText(text, 13.5, UiKit.TEXT, 500, true) };

   /// <summary>Staggered rise-in of a panel's children, as UiKit.Enter: the first after start ms, each next one step ms later.
   /// A transform already on a child (e.g. a running scale) is kept alongside the rise.</summary>
   public static void EntranceChildren(Panel p, int step, int start)
   {
      // The running child index determines each child's delay.
      int i = 0;
      foreach (UIElement e in p.Children)
      {
         var tr = new TranslateTransform(0, 18);
         // An existing unfrozen transform, for example one still animating, is combined with the
         // rise in a TransformGroup. A frozen or missing transform is simply replaced.
         e.RenderTransform = e.RenderTransform is { IsFrozen: false } t ? new TransformGroup { Children = { t, tr } } : tr;
         // The delay grows linearly with index. With start 100 and step 60, children begin at 100,
         // 160, 220 ms and so on.
         var delay = TimeSpan.FromMilliseconds(start + step * i++);
         // The base opacity is set to 0 because the animation does not apply until its BeginTime.
         // Without this, a child would show fully, then vanish and fade in.
         e.Opacity = 0;
         e.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420)) { BeginTime = delay, EasingFunction = Out });
         // The 18 px rise runs 40 ms longer than the fade, so motion settles just after the child
         // is fully opaque.
         tr.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(460)) { BeginTime = delay, EasingFunction = Out });
      }
   }

   /// <summary>Auto-cycling photo carousel (crossfade + Ken-Burns zoom, dot pager, prev/next).</summary>
   public class Hero : Grid
   {
      /// <summary>
      /// Each slide is read as an array whose items 0, 1 and 2 give the image source, title and
      /// subtitle, as Show uses them.
      /// </summary>
      readonly JsonArray s;
      /// <summary>
      /// idx is the current slide; front is the index of the layer that currently shows it.
      /// </summary>
      int idx, front;
      /// <summary>
      /// Two image layers alternate: the new slide is loaded into the hidden one and faded in over
      /// the other.
      /// </summary>
      readonly Border[] layers = new Border[2];
      readonly TextBlock title, sub;
      readonly StackPanel dots, txt;
      readonly DispatcherTimer tm;

      public Hero(JsonArray slides, double height)
      {
         // The Clip is cleared; rounding comes from the host's clip set on resize.
         s = slides; Height = height; ClipToBounds = true; Clip = null;
         var host = new Border { CornerRadius = new CornerRadius(22), ClipToBounds = true };
         var g = new Grid();
         // Only layer 0 starts visible, matching front = 0.
         for (int i = 0; i < 2; i++) { layers[i] = new Border { Opacity = i == 0 ? 1 : 0, RenderTransformOrigin = new Point(.5, .5) }; g.Children.Add(layers[i]); }
         // A dark bottom gradient, transparent above 25%, keeps the white text readable.
         g.Children.Add(new Border { Background = new LinearGradientBrush(new GradientStopCollection { new(Color.FromArgb(0, 0, 0, 0), .25), new(Color.FromArgb(96, 0, 0, 0), .6), new(Color.FromArgb(232, 0, 0, 0), 1) }, 90) });
         txt = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(28, 0, 28, 44) };
         title = UiKit.CreateText("", 30, Colors.White, 800, true);
         sub = UiKit.CreateText("", 16, Color.FromArgb(238, 255, 255, 255), 500, true);
         txt.Children.Add(title); txt.Children.Add(sub);
         g.Children.Add(txt);
         dots = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(28, 0, 0, 20) };
         for (int i = 0; i < s.Count; i++)
         {
            // The index is copied so each dot's handler jumps to its own slide, not to the final
            // loop value.
            int k = i;
            var d = new Border { Height = 7, Width = 7, CornerRadius = new CornerRadius(4), Margin = new Thickness(0, 0, 6, 0), Background = Brushes.White, Opacity = .5, Cursor = Cursors.Hand };
            d.MouseLeftButtonUp += (_, _) => Go(k);
            dots.Children.Add(d);
         }
         g.Children.Add(dots);
         g.Children.Add(Arrow(false)); g.Children.Add(Arrow(true));
         host.Child = g;
         Children.Add(host);
         // The rounded clip is rebuilt at each size, since the geometry needs absolute dimensions.
         SizeChanged += (_, e) => host.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 22, 22);
         // The first slide is shown before the timer exists. Show does not use tm, and Go guards
         // it with ?.
         Show(0, true);
         tm = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
         // Each tick advances one slide; Go wraps past the end.
         tm.Tick += (_, _) => Go(idx + 1);
         // Live starts the timer only when the pointer is not over the carousel, and stops it
         // otherwise.
         UiKit.Live(this, () => { if (!IsMouseOver) tm.Start(); }, () => tm.Stop());
         // Hovering pauses auto-advance.
         MouseEnter += (_, _) => tm.Stop();
         // Auto-advance resumes only while visible and while UiKit.Paused is false.
         MouseLeave += (_, _) => { if (IsVisible && !UiKit.Paused) tm.Start(); };
      }

      /// <summary>
      /// Arrow builds a prev/next button that is hidden until the pointer enters the carousel.
      /// </summary>
      FrameworkElement Arrow(bool right)
      {
         var b = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)), HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14), Opacity = 0, Child = UiKit.Center(UiKit.Ico("i-right", 18, Colors.White)) };
         // The left arrow reuses the right icon, mirrored about x = 9, the centre of the 18 px
         // glyph.
         if (!right) b.Child.RenderTransform = new ScaleTransform(-1, 1, 9, 9);
         // The fade handlers attach to the Hero itself, so both arrows appear when the pointer
         // enters anywhere on the carousel.
         MouseEnter += (_, _) => b.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(200)));
         MouseLeave += (_, _) => b.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(200)));
         // The step is passed to Go, which wraps it. Pressing previous on slide 0 goes to the last
         // slide.
         UiKit.MakeTappable(b, () => Go(idx + (right ? 1 : -1)), false);
         return b;
      }

      /// <summary>
      /// The double modulo wraps both directions. With 4 slides, -1 becomes 3 and 4 becomes 0.
      /// Restarting the timer makes the next auto-advance a full 4.5 s after any manual jump.
      /// </summary>
      void Go(int i) { tm?.Stop(); Show((i % s.Count + s.Count) % s.Count, false); if (IsVisible && !IsMouseOver && !UiKit.Paused) tm?.Start(); }

      /// <summary>
      /// On the first call the image loads into the visible front layer with no fade. Later calls
      /// load into the hidden layer and crossfade it in.
      /// </summary>
      void Show(int i, bool first)
      {
         idx = i;
         var c = s[i].AsArray();
         var under = layers[1 - front];
         var over = layers[front];
         var l = first ? over : under;
         l.Background = new ImageBrush(UiKit.LoadBitmap(AppStore.ToDisplayString(c[0]))) { Stretch = Stretch.UniformToFill };
         // A new ScaleTransform restarts the slow zoom from 1 to 1.09 over 6 s. It then holds at
         // the end value, the default fill behaviour.
         var t = new ScaleTransform(1, 1); l.RenderTransform = t;
         t.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 1.09, TimeSpan.FromSeconds(6)));
         t.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 1.09, TimeSpan.FromSeconds(6)));
         if (!first)
         {
            // The incoming layer is raised above the outgoing one before its fade starts.
            Panel.SetZIndex(under, 1); Panel.SetZIndex(over, 0);
            // The outgoing layer is pinned fully opaque beneath, so the crossfade shows no
            // background gap.
            over.BeginAnimation(UIElement.OpacityProperty, null); over.Opacity = 1;
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700)) { EasingFunction = Out };
            // After the fade, the old layer is hidden only if it is still at the bottom. A quick
            // second switch may have raised it again, and hiding it then would blank the new
            // slide.
            fade.Completed += (_, _) => { if (Panel.GetZIndex(over) == 0) { over.BeginAnimation(UIElement.OpacityProperty, null); over.Opacity = 0; } };
            under.BeginAnimation(UIElement.OpacityProperty, fade);
            // Flipping front makes the next switch use the other layer.
            front = 1 - front;
         }
         title.Text = AppStore.ToDisplayString(c[1]); sub.Text = AppStore.ToDisplayString(c[2]);
         // The caption rises 16 px and fades in on every slide change.
         var tt = new TranslateTransform(0, 16); txt.RenderTransform = tt;
         tt.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(520)) { EasingFunction = Out });
         txt.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(520)));
         for (int k = 0; k < dots.Children.Count; k++)
         {
            var dd = (Border)dots.Children[k];
            // The active dot animates to a 26 px pill while the others return to 7 px.
            dd.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(k == i ? 26 : 7, TimeSpan.FromMilliseconds(300)) { EasingFunction = Out });
            dd.Opacity = k == i ? 1 : .5;
         }
      }
   }

   /// <summary>Camera tile: image shown in color, gray or tinted mode; overlay = REC blink, clock, motion box every 3s, scan beam and slow zoom.</summary>
   public class CameraTile : Grid
   {
      readonly Border img;
      readonly TextBlock clock;
      readonly Ellipse rec;
      readonly Rectangle scan;
      readonly Border motion;
      /// <summary>
      /// The colour bitmap and its grayscale copy are both kept, so mode switches only swap
      /// brushes.
      /// </summary>
      readonly BitmapSource color, gray;
      readonly DispatcherTimer tm;
      int mode;

      public CameraTile(string image, string label, double radius = 16)
      {
         ClipToBounds = true;
         color = UiKit.LoadBitmap(image);
         // A null colour image gives a null gray. If conversion throws, gray falls back to the
         // colour bitmap.
         try { gray = color == null ? null : new FormatConvertedBitmap(color, System.Windows.Media.PixelFormats.Gray8, null, 0); gray?.Freeze(); } catch { gray = color; }
         img = new Border { Background = new ImageBrush(color) { Stretch = Stretch.UniformToFill } };
         var host = new Border { CornerRadius = new CornerRadius(radius), Background = UiKit.ToBrush(Color.FromRgb(10, 15, 26)) };
         var g = new Grid();
         g.Children.Add(img);
         // The tint layer sits over the image; SetMode changes its colour.
         tint = new Border { Background = Brushes.Transparent };
         g.Children.Add(tint);
         // A radial vignette darkens the edges.
         g.Children.Add(new Border { Background = new RadialGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(136, 0, 0, 0)) { RadiusX = .8, RadiusY = .8 } });
         // The scan beam is a 40 px band that fades from transparent to faint white. It is
         // excluded from hit testing.
         scan = new Rectangle { Height = 40, VerticalAlignment = VerticalAlignment.Top, Fill = new LinearGradientBrush(Color.FromArgb(0, 255, 255, 255), Color.FromArgb(48, 255, 255, 255), 90), IsHitTestVisible = false };
         g.Children.Add(scan);
         // The motion box is invisible until the timer flashes it.
         motion = new Border { Width = 70, Height = 50, BorderBrush = UiKit.ToBrush(Color.FromRgb(34, 224, 122)), BorderThickness = new Thickness(1.6), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Opacity = 0 };
         g.Children.Add(motion);
         var top = new DockPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8) };
         var b = new Border { Background = UiKit.ToBrush(Color.FromArgb(153, 0, 0, 0)), CornerRadius = new CornerRadius(6), Padding = new Thickness(7, 3, 8, 3) };
         var rrow = UiKit.Row();
         rec = new Ellipse { Width = 8, Height = 8, Fill = UiKit.ToBrush(Color.FromRgb(255, 59, 59)), Margin = new Thickness(0, 0, 5, 0) };
         rrow.Children.Add(rec);
         rrow.Children.Add(UiKit.CreateText("REC", 11, Colors.White, 800));
         b.Child = rrow;
         DockPanel.SetDock(b, Dock.Left);
         top.Children.Add(b);
         clock = UiKit.CreateText("", 11, Color.FromArgb(221, 255, 255, 255), 700, false);
         clock.HorizontalAlignment = HorizontalAlignment.Right;
         clock.FontFamily = new FontFamily("Consolas");
         top.Children.Add(clock);
         g.Children.Add(top);
         var tag = new Border { Background = UiKit.ToBrush(Color.FromArgb(153, 0, 0, 0)), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Child = UiKit.CreateText(label, 11, Colors.White, 700) };
         g.Children.Add(tag);
         host.Child = g;
         Children.Add(host);
         SizeChanged += (_, e) => host.Clip = new RectangleGeometry(new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), radius, radius);
         // The random sequence is seeded from the image string's hash, so tiles with different
         // images usually place the motion box differently.
         var rnd = new Random(image.GetHashCode());
         int tick = 0;
         // One 500 ms timer drives the REC blink, the clock and the motion box.
         tm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
         tm.Tick += (_, _) =>
         {
            tick++;
            // REC toggles between 1 and 0.3 every tick, a 1 s blink cycle.
            rec.Opacity = tick % 2 == 0 ? 1 : .3;
            clock.Text = DateTime.Now.ToString("dd-MM-yyyy  HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            // The motion box appears every 6 ticks, about every 3 s, and only on tiles wider than
            // 100 px.
            if (tick % 6 == 0 && ActualWidth > 100)
            {
               // The left offset falls between 10 and ActualWidth - 80, and the top between 30 and
               // ActualHeight - 50. This keeps the 70×50 box clear of the top bar.
               motion.Margin = new Thickness(rnd.NextDouble() * (ActualWidth - 90) + 10, rnd.NextDouble() * (ActualHeight - 80) + 30, 0, 0);
               // The box fades in by 150 ms, holds until 1600 ms and fades out by 1900 ms, well
               // inside the 3 s interval.
               motion.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames { KeyFrames = { new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(150))), new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1600))), new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1900))) } });
            }
         };
         // The clock is filled at construction so it is not blank before the first tick or start.
         clock.Text = DateTime.Now.ToString("dd-MM-yyyy  HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
         var scanT = new TranslateTransform(); scan.RenderTransform = scanT;
         var zoomT = new ScaleTransform(1, 1); img.RenderTransform = zoomT; img.RenderTransformOrigin = new Point(.5, .5);
         // Each sweep runs from just above the top (-40) to the current height, at least 120, and
         // repeats every 3.2 s. The end point is captured when startScan runs, so it is re-run on
         // resize.
         Action startScan = () => scanT.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-40, Math.Max(120, ActualHeight), TimeSpan.FromSeconds(3.2)) { RepeatBehavior = RepeatBehavior.Forever });
         UiKit.Live(this, () =>
         {
            tm.Start();
            clock.Text = DateTime.Now.ToString("dd-MM-yyyy  HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            startScan();
            // The zoom breathes to 1.06 and back over 16 s per cycle.
            var z = new DoubleAnimation(1, 1.06, TimeSpan.FromSeconds(8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
            zoomT.BeginAnimation(ScaleTransform.ScaleXProperty, z); zoomT.BeginAnimation(ScaleTransform.ScaleYProperty, z);
         }, () =>
         {
            tm.Stop();
            scanT.BeginAnimation(TranslateTransform.YProperty, null);
            zoomT.BeginAnimation(ScaleTransform.ScaleXProperty, null); zoomT.BeginAnimation(ScaleTransform.ScaleYProperty, null);
         });
         // The sweep is restarted only when the height changes by more than 1 px while visible, so
         // it covers the new height.
         SizeChanged += (_, e) => { if (IsVisible && Math.Abs(e.NewSize.Height - e.PreviousSize.Height) > 1) startScan(); };
      }

      /// <summary>
      /// Mode 1 shows grayscale under a green tint. Mode 2 shows colour under a dark blue tint at
      /// 0.92 opacity. Any other value shows plain colour. The brief fade from 0.3 gives each
      /// switch a flash while the base Opacity holds the final value.
      /// </summary>
      public void SetMode(int m) { mode = m; img.Background = new ImageBrush(m == 1 ? gray : color) { Stretch = Stretch.UniformToFill }; tint.Background = m == 1 ? new SolidColorBrush(Color.FromArgb(48, 64, 255, 128)) : m == 2 ? new SolidColorBrush(Color.FromArgb(48, 16, 32, 96)) : Brushes.Transparent; img.Opacity = m == 2 ? .92 : 1; img.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(.3, m == 2 ? .92 : 1, TimeSpan.FromMilliseconds(400))); }
      /// <summary>
      /// The tint field is assigned in the constructor before SetMode can run.
      /// </summary>
      readonly Border tint;
   }
}
