using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace SollaVo;

/// <summary>Animated 3D logo opening screen — tap to skip, fades into the app.</summary>
static class Splash
{
    public static void Show(MainWindow owner, Grid root, Action done)
    {
        static GeometryModel3D Quad(string img, double halfWidth, double halfHeight, double z, bool back)
        {
            var bmp = UiKit.LoadBitmap(img);
            if (bmp == null) return null;
            var brush = new ImageBrush(bmp) { Stretch = Stretch.Fill };
            // The frozen brush is shared by the front and back materials.
            brush.Freeze();
            var mesh = new MeshGeometry3D
            {
                Positions = new Point3DCollection { new Point3D(-halfWidth, -halfHeight, z), new Point3D(halfWidth, -halfHeight, z),
                    new Point3D(halfWidth, halfHeight, z), new Point3D(-halfWidth, halfHeight, z) },
                TextureCoordinates = new PointCollection { new Point(0, 1), new Point(1, 1), new Point(1, 0), new Point(0, 0) },
                TriangleIndices = new Int32Collection { 0, 1, 2, 0, 2, 3 },
            };
            var model = new GeometryModel3D(mesh, new DiffuseMaterial(brush));
            if (back) model.BackMaterial = new DiffuseMaterial(brush);
            return model;
        }

        var Overlay = new Grid { Background = new SolidColorBrush(Color.FromRgb(5, 7, 12)) };
        // Spanning every row and column covers the whole root. Max(1) handles a grid with no
        // definitions.
        Grid.SetRowSpan(Overlay, Math.Max(1, root.RowDefinitions.Count));
        Grid.SetColumnSpan(Overlay, Math.Max(1, root.ColumnDefinitions.Count));
        // Draws above the app's other content until the overlay is removed.
        Panel.SetZIndex(Overlay, 9999);
        TextOptions.SetTextFormattingMode(Overlay, TextFormattingMode.Ideal);
        Overlay.Children.Add(new Ellipse
        {
            Width = 560, Height = 560, Margin = new Thickness(0, 0, 0, 120), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false,
            Fill = new RadialGradientBrush(new GradientStopCollection { new GradientStop(Color.FromArgb(112, 31, 94, 255), 0),
                new GradientStop(Color.FromArgb(32, 31, 94, 255), 0.55), new GradientStop(Color.FromArgb(0, 31, 94, 255), 1) }),
        });

        // ---- 3D logo ----
        var stage = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var vp = new Viewport3D { Width = 300, Height = 300, ClipToBounds = false, IsHitTestVisible = false };
        PerspectiveCamera Camera = new() { Position = new Point3D(0, 0, 4.2), LookDirection = new Vector3D(0, 0, -1), FieldOfView = 36,
            NearPlaneDistance = 0.1, FarPlaneDistance = 50 };
        vp.Camera = Camera;
        var YawRotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), -540);
        var PitchRotation = new AxisAngleRotation3D(new Vector3D(1, 0, 0), 30);
        var Scale = new ScaleTransform3D(0.3, 0.3, 0.3);
        var lift = new TranslateTransform3D(0, 0, 0);
        var body = new Model3DGroup { Transform = new Transform3DGroup { Children = { new RotateTransform3D(YawRotation), new RotateTransform3D(PitchRotation), Scale, lift } } };
        body.Children.Add(new AmbientLight(Colors.White));

        // stacked side layers give the logo its depth
        for (int n = 16; n >= 0; n--)
        {
            // The 17 layers step from z = −0.24 to 0 and are added back to front. BackMaterial
            // keeps them visible while the logo spins past 90°. A layer whose bitmap fails to load
            // is skipped.
            var side = Quad("ld-side", 1, 1, -0.24 * n / 16, true);
            if (side != null) body.Children.Add(side);
        }
        // The face sits just in front of the z = 0 layer so the two do not fight for depth.
        var face = Quad("ld-face", 1, 1, 0.002, false);
        if (face != null) body.Children.Add(face);
        var markBmp = UiKit.LoadBitmap("logo-mark");
        if (markBmp != null)
        {
            double markWidth = 0.84;
            // Keeps the mark at the bitmap's aspect ratio. The Max guard avoids dividing by a zero
            // pixel width.
            double markHeight = markWidth * markBmp.PixelHeight / Math.Max(1, (double)markBmp.PixelWidth);
            // At z = 0.2 the mark floats in front of the face.
            var mark = Quad("logo-mark", markWidth, markHeight, 0.2, false);
            if (mark != null)
            {
                mark.Transform = new TranslateTransform3D(0, -0.03, 0);
                body.Children.Add(mark);
            }
        }
        vp.Children.Add(new ModelVisual3D { Content = body });
        var logo = new Grid { Width = 300, Height = 280, HorizontalAlignment = HorizontalAlignment.Center };
        // soft shadow under the logo
        logo.Children.Add(new Ellipse { Width = 170, Height = 26, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 8), IsHitTestVisible = false,
            Fill = new RadialGradientBrush(Color.FromArgb(153, 0, 0, 0), Color.FromArgb(0, 0, 0, 0)) });
        logo.Children.Add(vp);
        stage.Children.Add(logo);
        var title = new TextBlock { FontSize = 46, HorizontalAlignment = HorizontalAlignment.Center, FontFamily = new FontFamily("Bahnschrift, Segoe UI"),
            Foreground = new SolidColorBrush(Color.FromRgb(232, 238, 247)), Opacity = 0, RenderTransform = new TranslateTransform(0, 18), Margin = new Thickness(0, 6, 0, 0) };
        title.Inlines.Add(new Run("Nova ")); title.Inlines.Add(new Run("Repairs") { Foreground = new SolidColorBrush(Color.FromRgb(255, 138, 61)) });
        var sub = new TextBlock { Text = "Mobile · Computer · Audio · CCTV — Sample Road, Example City", FontSize = 13.5, HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = new SolidColorBrush(Color.FromArgb(179, 246, 239, 231)), FontFamily = UiKit.Font, Margin = new Thickness(0, 8, 0, 0), Opacity = 0, RenderTransform = new TranslateTransform(0, 18) };
        var barTrack = new Border { Width = 220, Height = 3, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(Color.FromArgb(32, 255, 255, 255)),
            ClipToBounds = true, Margin = new Thickness(0, 24, 0, 0), Opacity = 0 };
        var barFill = new Border { Width = 0, HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2),
            Background = new LinearGradientBrush(Color.FromRgb(34, 184, 255), Color.FromRgb(31, 94, 255), 0) };
        barTrack.Child = barFill;
        stage.Children.Add(title); stage.Children.Add(sub); stage.Children.Add(barTrack);
        Overlay.Children.Add(stage);
        Overlay.Children.Add(new TextBlock { Text = "Version " + AppStore.Version + "  ·  Safe & private  ·  No ads", FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(128, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 24), FontFamily = UiKit.Font });
        root.Children.Add(Overlay);

        // ---- animation ----
        title.BeginAnimation(UIElement.OpacityProperty, MakeAnimation(0, 1, 900, 500));
        title.RenderTransform.BeginAnimation(TranslateTransform.YProperty, MakeAnimation(18, 0, 900, 500));
        sub.BeginAnimation(UIElement.OpacityProperty, MakeAnimation(0, 1, 900, 700));
        sub.RenderTransform.BeginAnimation(TranslateTransform.YProperty, MakeAnimation(18, 0, 900, 700));
        barTrack.BeginAnimation(UIElement.OpacityProperty, MakeAnimation(0, 1, 500, 800));
        // The bar is full at 2.8 s, before the 3.1 s timer fires.
        barFill.BeginAnimation(FrameworkElement.WidthProperty, MakeAnimation(0, 220, 2200, 600, new CubicEase { EasingMode = EasingMode.EaseOut }));

        var StartTime = DateTime.UtcNow;
        DateTime? ZoomStart = null; double zoom = 0;
        void OnRendering(object s, EventArgs e)
        {
            double t = (DateTime.UtcNow - StartTime).TotalSeconds;
            if (t < 1.5)
            {
                var k = t / 1.5;
                // Exponential ease-out. d runs from 0 at k = 0 to about 0.999 at k = 1, because 1
                // − 2^−10 ≈ 0.999, so the spin slows sharply towards the end.
                var d = 1 - Math.Pow(2, -10 * k);
                // The yaw unwinds from −540° (one and a half turns) to about −0.5° at t = 1.5 s,
                // which lines up with the sway starting at 0°.
                YawRotation.Angle = -540 * (1 - d);
                PitchRotation.Angle = 30 - 22 * d;
                Scale.ScaleX = Scale.ScaleY = Scale.ScaleZ = 0.3 + 0.7 * d;
            }
            else
            {
                // The sway phase repeats every 3.2 s once the entry spin has ended.
                var phase = (t - 1.5) / 3.2 * 2 * Math.PI;
                // sin(phase − π/2) is −1 at the start, and the Min factor grows the amplitude from
                // 0 to full over 0.5 s. Yaw therefore begins at 0° with no jump and then swings
                // within ±22°.
                YawRotation.Angle = Math.Sin(phase - Math.PI / 2) * -22 * Math.Min(1, (t - 1.5) * 2);
                // Pitch holds near the ≈8° the entry ended on, swaying between 4° and 10°.
                PitchRotation.Angle = 7 - Math.Sin(phase) * 3;
                Scale.ScaleX = Scale.ScaleY = Scale.ScaleZ = 1;
                // Lift bobs between 0 and 0.06 units and is 0 at the start of the sway.
                lift.OffsetY = (Math.Sin(phase - Math.PI / 2) + 1) * 0.03;
            }
            if (ZoomStart != null)
            {
                // zoom goes from 0 to 1 over 650 ms and then holds at 1.
                zoom = Math.Min(1, (DateTime.UtcNow - ZoomStart.Value).TotalMilliseconds / 650);
                // Squared so the camera speeds up as it moves in. It travels from z = 4.2 to 0.8,
                // which is still in front of the mark at z = 0.2.
                Camera.Position = new Point3D(0, 0, 4.2 - 3.4 * zoom * zoom);
            }
        }
        CompositionTarget.Rendering += OnRendering;

        bool gone = false;
        void BeginDismiss()
        {
            // Guard so a tap, a key press and the timer can all call this, but the fade and done
            // run only once.
            if (gone) return; gone = true;
            ZoomStart = DateTime.UtcNow;
            DoubleAnimation Fade = MakeAnimation(1, 0, 520, 250, new CubicEase { EasingMode = EasingMode.EaseIn });
            // Unhooking the per-frame handler stops the logo updating after the overlay is
            // removed. An exception thrown by done is logged, not raised.
            Fade.Completed += (_, _) => { CompositionTarget.Rendering -= OnRendering; try { root.Children.Remove(Overlay); } catch { } try { done?.Invoke(); } catch (Exception ex) { Program.Log("splash", ex); } };
            Overlay.BeginAnimation(UIElement.OpacityProperty, Fade);
        }
        // Taps and keys are ignored for the first 1.2 s so the entry animation is seen.
        bool IsReadyToDismiss() => (DateTime.UtcNow - StartTime).TotalMilliseconds > 1200;
        Overlay.MouseLeftButtonUp += (s, e) => { if (IsReadyToDismiss()) BeginDismiss(); };
        // The overlay never has focus, so keys are taken from the window.
        owner.PreviewKeyDown += (s, e) => { if (IsReadyToDismiss()) BeginDismiss(); };
        // Failsafe so the app can never get stuck behind the splash
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(3100) };
        // At 3.1 s, plus the 250 ms delay and 520 ms fade, the overlay is removed and done is
        // called about 3.87 s after start.
        timer.Tick += (_, _) => { timer.Stop(); BeginDismiss(); };
        timer.Start();
    }
    internal static Duration MakeDuration(double ms) => new(TimeSpan.FromMilliseconds(ms));
    /// <summary>
    /// Times are in milliseconds. Without an easing argument the animation uses quintic ease-out.
    /// </summary>
    internal static DoubleAnimation MakeAnimation(double from, double to, double ms, double delay, IEasingFunction e = null)
        => new DoubleAnimation(from, to, MakeDuration(ms)) { BeginTime = TimeSpan.FromMilliseconds(delay), EasingFunction = e ?? new QuinticEase { EasingMode = EasingMode.EaseOut } };
}
