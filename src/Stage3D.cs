/*
 * Builds a WPF card that shows a scene photo as a tilted 3D plane over a blurred copy of the same
 * photo, with drifting bokeh spots, a floor reflection, corner brackets, a REC clock and an
 * optional label tag. The constructor picks the bitmap by scene key through the Photo table,
 * stacks the 2D layers and the Viewport3D scene, and wires mouse handlers that write the target
 * point tx/ty. Tick, subscribed to CompositionTarget.Rendering between Loaded and Unloaded, moves
 * cx/cy towards that target (or an idle path) with a damped spring. It then drives the rotations,
 * the parallax offsets, the glint and the key light from cx/cy. When the photo loads, Fit runs on
 * each SizeChanged to size the plane to the card and crop the texture, and a click that is not a
 * drag calls a MainWindow method chosen by scene.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace SollaVo;

/// <summary>A tactile 3D stage in a cyan-lit dark room.
/// Move the mouse to tilt the glass; elastic motion with velocity and overshoot;
/// parallax on every layer; slow auto-tilt when idle; specular glint.</summary>
public class Stage3D : Grid
{
    /// <summary>
    /// Returns the name unchanged; both photo lookups pass through it.
    /// </summary>
    static string Lt(string n) => n;  // decor labels: English only
    /// <summary>
    /// Not hit-testable, so moves and clicks fall to the background Border beneath and bubble up to
    /// this Grid's handlers.
    /// </summary>
    readonly Viewport3D vp = new() { ClipToBounds = true, IsHitTestVisible = false };
    /// <summary>
    /// The camera sits on the z axis, 3.2 units in front of the plane at z=0; Fit reads FieldOfView
    /// and Position.Z to size the plane, then changes only Position.Y.
    /// </summary>
    readonly PerspectiveCamera cam = new()
    {
        Position = new Point3D(0, 0, 3.2), LookDirection = new Vector3D(0, 0, -1),
        FieldOfView = 40, NearPlaneDistance = 0.1, FarPlaneDistance = 50
    };
    /// <summary>
    /// rx is set from cy and ry from cx in Tick; both are shared by the photo, ring and reflection
    /// transform groups, so all three tilt together.
    /// </summary>
    readonly AxisAngleRotation3D rx = new(new Vector3D(1, 0, 0), 0), ry = new(new Vector3D(0, 1, 0), 0);
    /// <summary>
    /// The meshes span -1..1, so after Fit ScaleX and ScaleY are the plane's half-width and
    /// half-height in world units.
    /// </summary>
    readonly ScaleTransform3D plane = new(1, 1, 1);
    readonly Border shine = new() { CornerRadius = new CornerRadius(22), IsHitTestVisible = false };
    /// <summary>
    /// Its GradientOrigin and Center are moved every frame in Tick to slide the glint.
    /// </summary>
    readonly RadialGradientBrush shineBrush = new(Color.FromArgb(44, 255, 255, 255), Colors.Transparent) { RadiusX = .6, RadiusY = .8 };
    /// <summary>
    /// Time origin for Tick; the idle motion and the 1.2 s intro are measured from construction,
    /// not from Loaded.
    /// </summary>
    readonly DateTime t0 = DateTime.Now;
    /// <summary>
    /// Set by MouseMove to the range -1..1: left or top edge -1, centre 0, right or bottom edge +1.
    /// </summary>
    double tx, ty;   // target cursor
    double cx, cy;   // current (inertial: damped spring)
    /// <summary>
    /// over is true while the mouse is inside; hooked keeps Tick subscribed at most once.
    /// </summary>
    bool over, hooked;
    TextBlock hint;
    /// <summary>
    /// With client-area animation turned off in system settings, the idle path, intro turn,
    /// twinkle, drift, scan line and blinking dots are skipped, but the spring still follows the
    /// mouse.
    /// </summary>
    readonly bool still = !SystemParameters.ClientAreaAnimation;
    /// <summary>
    /// Scene key to bitmap name; several keys share one photo, and an unknown or null scene falls
    /// back to "v8-hero-cctv".
    /// </summary>
    readonly static Dictionary<string, string> Photo = new()
    {
        ["home"] = "v8-hero-cctv", ["cctv"] = "v8-cctv-kit", ["install"] = "v8-cctv-kit",
        ["amc"] = "v8-cctv-kit", ["mobile"] = "v8-mobile-float", ["computer"] = "v8-computer-bench",
        ["network"] = "v8-computer-bench", ["audio"] = "v8-audio-plinth", ["services"] = "services",
        ["about"] = "store1", ["contact"] = "contact", ["get"] = "v8-mobile-float"
    };
    /// <summary>
    /// Kept so Fit can rebuild both brushes with a new crop.
    /// </summary>
    BitmapSource photoImg;
    EmissiveMaterial photoMat, reflMat;
    Image bgImg;
    readonly TranslateTransform bgTT = new();            // parallax: background layer
    /// <summary>
    /// Per spot: ellipse, its transform, base x and y as fractions of the card size, depth p in
    /// 0.15..1, and diameter d.
    /// </summary>
    readonly List<(Ellipse e, TranslateTransform t, double bx, double by, double p, double d)> bokeh = new();
    /// <summary>
    /// vx, vy are spring velocities; lastT is the time of the previous Tick, used for dt.
    /// </summary>
    double vx, vy, lastT;                                // damped spring
    /// <summary>
    /// Flips Y about CenterY, which Fit places just below the plane's bottom edge.
    /// </summary>
    readonly ScaleTransform3D mirror = new(1, -1, 1);    // reflection below surface (floor)
    /// <summary>
    /// Moved every frame in Tick against cx so the highlight slides opposite to the tilt.
    /// </summary>
    readonly PointLight keyLight = new(Color.FromRgb(255, 255, 255), new Point3D(0.6, 0.8, 1.6))
    { ConstantAttenuation = 0.9, LinearAttenuation = 0.12 };
    /// <summary>
    /// Fit sets its height to 20% of the card; it fades the reflection into the room colour.
    /// </summary>
    readonly Border floorFade = new() { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Bottom };
    /// <summary>
    /// Y is animated by Fit to sweep the scan line.
    /// </summary>
    readonly TranslateTransform scanT = new();
    TextBlock clock;

    /// <summary>
    /// height also scales the bokeh diameters; label, when given, is shown as a tag and used in the
    /// click message.
    /// </summary>
    public Stage3D(string scene, double height = 260, string label = null)
    {
        Height = height; ClipToBounds = true; Cursor = Cursors.Hand;
        ToolTip = "Photo from SollaVo - move the mouse over it to look around, click to open";

        // dark room background
        Children.Add(new Border
        {
            CornerRadius = new CornerRadius(22),
            BorderBrush = UiKit.ToBrush(UiKit.LINE), BorderThickness = new Thickness(1),
            Background = UiKit.Dark
                ? new LinearGradientBrush(Color.FromRgb(12, 26, 58), Color.FromRgb(4, 8, 20), 90)
                : new LinearGradientBrush(Color.FromRgb(247, 249, 252), Color.FromRgb(227, 234, 243), 90)
        });

        // Background: the same (blurred) photo filling the frame - proper parallax
        var bgBmp = UiKit.LoadBitmap(Lt(Photo.TryGetValue(scene ?? "", out var bf) ? bf : "v8-hero-cctv"));
        // Without a bitmap the blurred layer, the vignette and the rounded clip are all skipped.
        if (bgBmp != null)
        {
            bgImg = new Image
            {
                Source = bgBmp, Stretch = Stretch.UniformToFill, IsHitTestVisible = false,
                Opacity = UiKit.Dark ? 0.62 : 0.42,
                Effect = new BlurEffect { Radius = 42, KernelType = KernelType.Gaussian, RenderingBias = RenderingBias.Performance },
                RenderTransformOrigin = new Point(.5, .5)
            };
            var tg = new TransformGroup();
            // Scaled about the centre, the image overflows each edge by 15% of the card; the scale
            // comes before bgTT, so bgTT's offsets stay in plain pixels.
            tg.Children.Add(new ScaleTransform(1.3, 1.3));   // leave room for parallax
            tg.Children.Add(bgTT);
            bgImg.RenderTransform = tg;
            Children.Add(bgImg);
            // vignette: darker at the corners, photo opens up towards the middle
            var vk = UiKit.Dark ? Color.FromRgb(4, 8, 20) : Color.FromRgb(233, 239, 247);
            // Alpha runs from 16 at the centre to 184 at the rim.
            Children.Add(new Border
            {
                IsHitTestVisible = false,
                Background = new RadialGradientBrush(
                    Color.FromArgb(16, vk.R, vk.G, vk.B),
                    Color.FromArgb(184, vk.R, vk.G, vk.B))
                { RadiusX = .75, RadiusY = .75 }
            });
            SizeChanged += (s0, e0) =>
            {   // clip (so parallax does not show the edges of the background)
                // Rebuilt on every resize with the same 22 px radius as the border; it clips all
                // children, bokeh and viewport included.
                Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), 22, 22);
            };
        }

        // bokeh: glowing spots behind, drifting with parallax
        var rnd = new Random((scene ?? "").GetHashCode());
        // The generator is seeded from the scene string's hash, so cards with the same scene get
        // the same spots within one run.
        for (int i = 0; i < 12; i++)
        {
            // Colours cycle cyan, blue, deep blue by i % 3.
            var c = i % 3 == 0 ? Color.FromRgb(34, 211, 238)
                  : i % 3 == 1 ? Color.FromRgb(77, 139, 255) : Color.FromRgb(31, 94, 255);
            // Higher p means farther: smaller diameter, stronger blur and less parallax shift in
            // Tick.
            var p = .15 + rnd.NextDouble() * .85;       // depth factor
            int mxA = UiKit.Dark ? 114 : 76;              // dimmer spots on light theme
            // Alpha is mxA scaled by k and capped at 255; with mxA 114, k 1.25 gives 142, so the
            // ring near radius 0.9 is brightest.
            byte Ba(double k) => (byte)Math.Min(255, mxA * k);
            var rbb = new RadialGradientBrush(new GradientStopCollection {
                new GradientStop(Color.FromArgb(Ba(.62), c.R, c.G, c.B), 0),
                new GradientStop(Color.FromArgb(Ba(.8),  c.R, c.G, c.B), .7),
                new GradientStop(Color.FromArgb(Ba(1.25), c.R, c.G, c.B), .9),
                new GradientStop(Color.FromArgb(0,  c.R, c.G, c.B), 1) });
            // Example: height 260, random 0.5, p 0.5 gives 260 × 0.37 × 1.05 ≈ 101 px.
            var d = height * (0.16 + rnd.NextDouble() * 0.42) * (1.25 - p * 0.4);
            var tT = new TranslateTransform();
            var el = new Ellipse
            {
                Width = d, Height = d, Fill = rbb, IsHitTestVisible = false,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                RenderTransform = tT, Effect = new BlurEffect { Radius = 4 + p * 18, RenderingBias = RenderingBias.Performance }
            };
            // bx is in 0..1 and by in 0..0.85; the draw order p, diameter, bx, by fixes which
            // random value goes where.
            bokeh.Add((el, tT, rnd.NextDouble(), rnd.NextDouble() * .85, p, d));
            Children.Add(el);
        }
        // 3D layer: the photo as its own floating plane
        var img = UiKit.LoadBitmap(Lt(Photo.TryGetValue(scene ?? "", out var ph) ? ph : "v8-hero-cctv"));
        if (img != null)
        {
            photoImg = img;
            var brush = new ImageBrush(img) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox };
            // 28×18 cells give 29×19 vertices and 1008 triangles; WPF lights per vertex, so the
            // finer grid lets the glint and key light vary across the photo.
            var geo = Grid3D(28, 18);
            // Applied in order: scale, then tilt about X, then turn about Y.
            var tg = new Transform3DGroup();
            tg.Children.Add(plane);
            tg.Children.Add(new RotateTransform3D(rx));
            tg.Children.Add(new RotateTransform3D(ry));
            // The emissive layer shows the photo at full brightness whatever the lights; the black
            // diffuse adds nothing lit, and the specular layer adds the glint.
            photoMat = new EmissiveMaterial(brush);   // real photo, does not go in shadow (like a screen)
            var mat = new MaterialGroup();
            mat.Children.Add(new DiffuseMaterial(Brushes.Black));
            mat.Children.Add(photoMat);
            mat.Children.Add(new SpecularMaterial(UiKit.ToBrush(Color.FromArgb(112, 220, 234, 255)), 38));   // wider glint on the screen
            var model = new GeometryModel3D(geo, mat)
            { BackMaterial = new DiffuseMaterial(UiKit.ToBrush(Color.FromRgb(12, 18, 27))) };
            model.Transform = tg;
            // thin bevel ring behind the glass: reads as a physical card edge even before tilt
            var ringMat = new MaterialGroup();
            ringMat.Children.Add(new DiffuseMaterial(UiKit.ToBrush(Color.FromRgb(31, 79, 216))));
            ringMat.Children.Add(new EmissiveMaterial(UiKit.ToBrush(Color.FromArgb(96, 15, 34, 87))));
            ringMat.Children.Add(new SpecularMaterial(UiKit.ToBrush(Color.FromArgb(160, 159, 220, 255)), 24));
            // 0.09 units deep and sharing tg, so it scales and tilts with the photo; the same
            // BackMaterial makes the inner faces render too.
            var ring = new GeometryModel3D(Slab(0.09), ringMat) { BackMaterial = ringMat };
            ring.Transform = tg;
            // reflection on the floor: mirrored copy with a faint material
            reflMat = new EmissiveMaterial(brush);
            var rtg = new Transform3DGroup();
            rtg.Children.Add(plane);
            rtg.Children.Add(new RotateTransform3D(rx));
            rtg.Children.Add(new RotateTransform3D(ry));
            // The mirror comes after the rotations, so the flip happens in world space about the
            // line y = CenterY, below the tilted plane.
            rtg.Children.Add(mirror);
            var refl = new GeometryModel3D(geo, reflMat);
            refl.Transform = rtg;
            var lightsModel = new Model3DGroup();
            lightsModel.Children.Add(new AmbientLight(Color.FromRgb(80, 92, 120)));
            lightsModel.Children.Add(new DirectionalLight(Color.FromRgb(143, 180, 255), new Vector3D(-0.4, -0.5, -1)));
            lightsModel.Children.Add(keyLight);
            lightsModel.Children.Add(refl);
            lightsModel.Children.Add(ring);
            lightsModel.Children.Add(model);
            vp.Camera = cam;
            vp.Children.Add(new ModelVisual3D { Content = lightsModel });
            Children.Add(vp);
            // Matches the bottom colour of the room gradient for each theme, so the reflection
            // fades out into it.
            var fc = UiKit.Dark ? Color.FromRgb(4, 8, 20) : Color.FromRgb(227, 234, 243);
            floorFade.Background = new LinearGradientBrush(Color.FromArgb(0, fc.R, fc.G, fc.B), fc, 90);
            Children.Add(floorFade);
            // Passes the image aspect; Math.Max guards against a zero pixel height.
            SizeChanged += (s, e) => Fit((double)img.PixelWidth / Math.Max(1, img.PixelHeight));
        }
        // Added after the viewport, so the glint lies over the 3D layer across the whole card.
        shine.Background = shineBrush;   // glint across the screen
        Children.Add(shine);

        // 2D overlay: corner brackets (like a camera feed)
        var cyan = Color.FromRgb(42, 212, 255);
        // Each bracket draws only the two sides that face its own corner.
        foreach (var (a, v) in new[] { (HorizontalAlignment.Left, VerticalAlignment.Top),
                                       (HorizontalAlignment.Right, VerticalAlignment.Top),
                                       (HorizontalAlignment.Left, VerticalAlignment.Bottom),
                                       (HorizontalAlignment.Right, VerticalAlignment.Bottom) })
        {
            Children.Add(new Border
            {
                Width = 26, Height = 26, Margin = new Thickness(18), HorizontalAlignment = a, VerticalAlignment = v,
                IsHitTestVisible = false,
                BorderBrush = UiKit.ToBrush(cyan),
                BorderThickness = new Thickness(a == HorizontalAlignment.Left ? 2 : 0, v == VerticalAlignment.Top ? 2 : 0,
                                                a == HorizontalAlignment.Right ? 2 : 0, v == VerticalAlignment.Bottom ? 2 : 0)
            });
        }
        // security camera look: scanning line + REC with clock on top (scan line skipped when animation is disabled)
        if (!still)
        {
            // A 2 px line whose Y comes from the animation Fit starts on scanT.
            Children.Add(new Border
            {
                Height = 2, Margin = new Thickness(30, 0, 30, 0), VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false, RenderTransform = scanT, Opacity = .75,
                Background = new LinearGradientBrush(
                    new GradientStopCollection { new GradientStop(Colors.Transparent, 0), new GradientStop(cyan, .5), new GradientStop(Colors.Transparent, 1) }, 0)
            });
        }
        var recStack = new StackPanel { Orientation = Orientation.Horizontal };
        var dot = new Ellipse { Width = 7, Height = 7, Fill = UiKit.ToBrush(Color.FromRgb(255, 59, 59)), VerticalAlignment = VerticalAlignment.Center };
        if (!still)
        {
            dot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, .2, TimeSpan.FromSeconds(.7)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        }
        recStack.Children.Add(dot);
        // Initial text; Tick refreshes it.
        clock = new TextBlock { Text = "REC  " + DateTime.Now.ToString("HH:mm:ss"), FontFamily = new FontFamily("Consolas"), FontSize = 11, Margin = new Thickness(6, 0, 0, 0), Foreground = UiKit.ToBrush(cyan) };
        recStack.Children.Add(clock);
        Children.Add(new Border
        {
            Child = recStack, Margin = new Thickness(0, 26, 30, 0), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
            Background = UiKit.ToBrush(Color.FromArgb(168, 5, 10, 18)), Padding = new Thickness(8, 3, 8, 3), CornerRadius = new CornerRadius(6)
        });

        // label tag with a blinking dot
        if (label != null)
        {
            var tag = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var tagDot = new Ellipse { Width = 8, Height = 8, Fill = UiKit.ToBrush(Color.FromRgb(255, 59, 59)), VerticalAlignment = VerticalAlignment.Center };
            if (!still)
            {
                tagDot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, .25, TimeSpan.FromSeconds(.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            }
            tag.Children.Add(tagDot);
            tag.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, FontSize = 14, Margin = new Thickness(9, 0, 0, 0), Foreground = Brushes.White });
            Children.Add(new Border { Child = tag, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 7, 14, 7),
                Margin = new Thickness(26, 24, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
                Background = UiKit.ToBrush(Color.FromArgb(217, 11, 42, 107)),
                BorderBrush = UiKit.ToBrush(Color.FromArgb(102, 255, 255, 255)), BorderThickness = new Thickness(1) });
        }

        // hint under the edge: for 5 seconds only
        hint = new TextBlock { Text = "Move the mouse to look around · click to open", FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = UiKit.ToBrush(Color.FromRgb(232, 238, 247)) };
        var hb = new Border { Child = hint, CornerRadius = new CornerRadius(99), Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(0, 0, 0, 22), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false, Background = UiKit.ToBrush(Color.FromArgb(168, 5, 10, 18)) };
        Children.Add(hb);
        // The fade starts 5 s after construction and lasts 0.8 s; with the default fill behaviour
        // the hint then stays at opacity 0.
        hb.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, TimeSpan.FromSeconds(.8)) { BeginTime = TimeSpan.FromSeconds(5) });

        // Example: width 400 and X 300 gives tx = 300 / 400 × 2 - 1 = 0.5.
        MouseMove += (s, e) =>
        {
            var p = e.GetPosition(this);
            over = true;
            tx = p.X / Math.Max(1, ActualWidth) * 2 - 1;
            ty = p.Y / Math.Max(1, ActualHeight) * 2 - 1;
        };
        // Tick then switches to the idle path and the spring glides over to it.
        MouseLeave += (s, e) => over = false;
        // Shared by the down and up handlers through the closure.
        Point down = default;
        MouseLeftButtonDown += (s, e) => down = e.GetPosition(this);
        MouseLeftButtonUp += (s, e) =>
        {
            var pt = e.GetPosition(this);
            // A move of more than 8 px on either axis between press and release counts as a drag
            // and does nothing.
            if (Math.Abs(pt.X - down.X) > 8 || Math.Abs(pt.Y - down.Y) > 8)
            {
                return;  // it was a drag
            }
            // Acts only when the application's main window is a MainWindow.
            if (!(System.Windows.Application.Current?.MainWindow is MainWindow w))
            {
                return;
            }
            var target = scene ?? "";
            // home and cctv call ShowTab(4), contact and about call Maps(), and every other scene,
            // null and empty included, calls Wa; with label "3D · Audio" the message ends "about
            // audio.".
            if (target == "home" || target == "cctv")
            {
                w.ShowTab(4);
            }
            else if (target == "contact" || target == "about")
            {
                w.Maps();
            } else
            {
                w.Wa("Hello SollaVo, I would like to ask about " + (label ?? target).Replace("3D · ", "").Replace("SollaVo · ", "").ToLowerInvariant() + ".");
            }
            // Set only after one of the three calls has run.
            e.Handled = true;
        };
        // glowing outline around the card
        Children.Add(new Border
        {
            CornerRadius = new CornerRadius(22), BorderThickness = new Thickness(1.5), IsHitTestVisible = false,
            BorderBrush = new LinearGradientBrush(Color.FromArgb(204, 31, 94, 255), Color.FromArgb(153, 34, 184, 255), 30),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(31, 94, 255), BlurRadius = 18, ShadowDepth = 0, Opacity = .55 }
        });
        // Loaded and Unloaded can each fire more than once; hooked keeps subscribe and unsubscribe
        // paired, and unsubscribing stops the static Rendering event from holding this card.
        Loaded += (s, e) => { if (!hooked) { CompositionTarget.Rendering += Tick; hooked = true; } };
        Unloaded += (s, e) => { if (hooked) { CompositionTarget.Rendering -= Tick; hooked = false; } };
    }

    /// <summary>Plane grid nx*ny with UV matching the image orientation.</summary>
    static MeshGeometry3D Grid3D(int nx, int ny)
    {
        // Vertices run row by row from y=-1 up to y=+1; the texture v is flipped, 1 - v, so the
        // image's top row lands at the top of the plane.
        var m = new MeshGeometry3D();
        for (int j = 0; j <= ny; j++)
        {
            for (int i = 0; i <= nx; i++)
            {
                var u = (double)i / nx; var v = (double)j / ny;
                m.Positions.Add(new Point3D(u * 2 - 1, v * 2 - 1, 0));
                m.Normals.Add(new Vector3D(0, 0, 1));
                m.TextureCoordinates.Add(new Point(u, 1 - v));
            }
        }
        for (int j = 0; j < ny; j++)
        {
            for (int i = 0; i < nx; i++)
            {
                // a is the lower-left corner of a cell, b is to its right, c is above it and d is
                // above-right; a,b,d and a,d,c wind counter-clockwise seen from +z, so the front
                // faces the camera.
                int a = j * (nx + 1) + i, b = a + 1, c = a + nx + 1, d = c + 1;
                m.TriangleIndices.Add(a); m.TriangleIndices.Add(b); m.TriangleIndices.Add(d);
                m.TriangleIndices.Add(a); m.TriangleIndices.Add(d); m.TriangleIndices.Add(c);
            }
        }
        m.Freeze();
        return m;
    }

    /// <summary>Thin bevel ring: box around the glass from z=0 to z=-d (4 sides, no caps).</summary>
    static MeshGeometry3D Slab(double d)
    {
        var m = new MeshGeometry3D();
        // Each quad gets four vertices of its own with one normal, so the edges stay hard; the
        // triangles are k,k+1,k+2 and k,k+2,k+3.
        void Q(Point3D a, Point3D b, Point3D c, Point3D e, Vector3D n)
        {
            int k = m.Positions.Count;
            foreach (var p in new[] { a, b, c, e }) { m.Positions.Add(p); m.Normals.Add(n); }
            m.TriangleIndices.Add(k); m.TriangleIndices.Add(k + 1); m.TriangleIndices.Add(k + 2);
            m.TriangleIndices.Add(k); m.TriangleIndices.Add(k + 2); m.TriangleIndices.Add(k + 3);
        }
        // Negative z puts the ring behind the glass, away from the camera.
        double z = -d;
        Q(new Point3D(-1, -1, 0), new Point3D(-1, -1, z), new Point3D(-1, 1, z), new Point3D(-1, 1, 0), new Vector3D(-1, 0, 0));
        Q(new Point3D(1,  1, 0), new Point3D(1,  1, z), new Point3D(1, -1, z), new Point3D(1, -1, 0), new Vector3D(1, 0, 0));
        Q(new Point3D(-1, 1, 0), new Point3D(-1, 1, z), new Point3D(1, 1, z), new Point3D(1, 1, 0), new Vector3D(0, 1, 0));
        Q(new Point3D(1, -1, 0), new Point3D(1, -1, z), new Point3D(-1, -1, z), new Point3D(-1, -1, 0), new Vector3D(0, -1, 0));
        m.Freeze();
        return m;
    }

    /// <summary>Fit the plane to the card ratio and crop the texture to fill it.</summary>
    void Fit(double imgAspect)
    {
        double W = Math.Max(1, ActualWidth), H = Math.Max(1, ActualHeight), wh = W / H;
        // WPF's FieldOfView is horizontal, so d0 is the half-width visible at z=0; example: 40°, Z
        // 3.2 gives d0 ≈ 1.165, and a 400×260 card (wh ≈ 1.538) gives hwH ≈ 0.757.
        double d0 = Math.Tan(cam.FieldOfView * Math.PI / 360) * cam.Position.Z, hwH = d0 / wh;
        double fit = 0.86;   // flat frame fills almost the whole card (hero); bokeh around
        // The plane fills 86% of the visible width and 78% of the height; in the example ScaleX ≈
        // 1.00 and ScaleY ≈ 0.59.
        plane.ScaleX = d0 * fit; plane.ScaleY = hwH * 0.78;
        // The camera drops by 17% of the half-height while still looking along -z; Position.Z is
        // kept, so repeated calls give the same result.
        cam.Position = new Point3D(0, -hwH * 0.17, cam.Position.Z);   // camera low: gives perspective in the middle
        // Flipping about CenterY = -0.61 sends the bottom edge at -0.59 to -0.63, so the
        // reflection starts 0.04 below the plane.
        mirror.CenterY = -plane.ScaleY - 0.02;   // reflection hugs the surface
        floorFade.Height = H * 0.2;
        if (photoImg != null && photoMat != null)
        {
            // UniformToFill crop on the ImageBrush (in relative units: Viewbox within Viewport)
            var rect = imgAspect > wh ? new Rect((1 - wh / imgAspect) / 2, 0, wh / imgAspect, 1)
                                      : new Rect(0, (1 - imgAspect / wh) / 2, 1, imgAspect / wh);
            // Replaces the brush set in the constructor, which had no crop.
            photoMat.Brush = new ImageBrush(photoImg) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Viewbox = rect };
            if (reflMat != null)
            {   // reflection: same crop, faint
                reflMat.Brush = new ImageBrush(photoImg) { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Viewbox = rect,
                    Opacity = UiKit.Dark ? .26 : .2 };
            }
        }
        if (!still)
        {
            // BeginAnimation replaces the running sweep, so each resize restarts it from 8% to 90%
            // of the new height.
            scanT.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(H * .08, H * .9, TimeSpan.FromSeconds(3.2)) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }

    void Tick(object s, EventArgs e)
    {
        // Seconds since construction.
        var t = (DateTime.Now - t0).TotalSeconds;
        // idle: slow circling gaze (none with animation disabled)
        double ix = still ? 0 : Math.Sin(t * 0.50) * 0.9, iy = still ? 0 : Math.Cos(t * 0.37) * 0.6;
        // The target is the mouse while over, otherwise an idle path within ±0.9 by ±0.6.
        double gx = over ? tx : ix, gy = over ? ty : iy;
        // damped spring: glides towards the target with a slight overshoot
        double dt = Math.Min(.05, Math.Max(.001, t - lastT)); lastT = t;
        // Stiffness 70 and damping 11 give a damping ratio of about 0.66, so the motion overshoots
        // slightly; from rest towards 1 with dt 0.016, vx becomes 1.12 and cx 0.018.
        vx += ((gx - cx) * 70 - vx * 11) * dt;
        vy += ((gy - cy) * 70 - vy * 11) * dt;
        cx += vx * dt; cy += vy * dt;
        double W = Math.Max(1, ActualWidth), H = Math.Max(1, ActualHeight);
        // bokeh: drifting slowly, twinkling; shift depends on depth
        for (int i = 0; i < bokeh.Count; i++)
        {
            var b = bokeh[i];
            // Example: p 0.15 shifts by 41.8 px per unit of cx, and p 1 by 9.5 px.
            double sh = (1.25 - b.p) * 38;   // parallax shift
            // Positions come from the current size, with half the diameter subtracted to centre
            // the spot; X moves against cx while Y follows cy.
            b.t.X = b.bx * W - b.d / 2 - cx * sh + (still ? 0 : Math.Sin(t * 0.11 + i * 2.1) * 16);
            b.t.Y = b.by * H - b.d / 2 + cy * sh + (still ? 0 : Math.Cos(t * 0.09 + i) * 12);
            // Opacity twinkles between 0.55 and 1.
            b.e.Opacity = still ? 1 : 0.55 + 0.45 * Math.Pow(0.5 + 0.5 * Math.Sin(t * 0.45 + i * 1.7), 1.6);
        }
        // background layer barely counter-moves (parallax)
        bgTT.X = cx * 14; bgTT.Y = -cy * 10;
        // intro: for the first 1.2 s start turned and settle flat
        double introRy = still || t > 1.2 ? 0 : Math.Pow(1 - t / 1.2, 3) * -60;
        // cx = 1 turns the card by 14° and cy = 1 tilts it by 10°; the intro adds -60° at t=0,
        // -7.5° at 0.6 s and nothing after 1.2 s.
        ry.Angle = cx * 14 + introRy; rx.Angle = cy * 10;
        // REC clock: refreshed now and then, not every frame
        if (clock != null && (int)(t * 60) % 30 == 0)
        {
            // Runs while floor(t × 60) is a multiple of 30, that is in 1/60 s windows every half
            // second, so a frame may hit or miss a window.
            clock.Text = "REC  " + DateTime.Now.ToString("HH:mm:ss");
        }
        // glint: movable radial across the glass so the screen shines with light
        var rb = shineBrush; { var go = new Point(.5 + cx * .3, .3 + cy * .3); rb.GradientOrigin = go; rb.Center = go; }
        // The light moves against cx and with cy, plus a slow sway of ±0.3 when animation is on.
        keyLight.Position = new Point3D(-cx * 1.4 + (still ? 0 : Math.Sin(t * 0.23) * 0.3), 0.9 + cy * 0.8, 1.5);
    }
}
