/*
 * Builds the app's WPF look from a light or dark palette chosen by UiKit.Dark. Init fills the
 * static color fields, loads the display font once and calls Styles, which parses XAML control
 * templates with those colors written into the markup. The public builders then return ready-made
 * elements that all read the same static palette: text, cards, tiles, avatars, pill buttons, a
 * rupee line chart, a page header and a gradient navigation bar. Init must therefore run before
 * any builder. The bar's dropdowns share static popup state (openPop, sidePops), so opening one
 * menu closes the others and a leaf click closes the whole stack.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;

namespace SollaVo;

// UI vocabulary and primitives: theme tokens, Space Grotesk display type, pill buttons,
// card / titled sections, summary tiles, avatars, and the two-level blue navigation bar
// with instant flyout menus.
internal static class Theme2
{
    /// <summary>
    /// Copy of UiKit.Dark taken at the last Init; Styles compares it with stylesDark to decide
    /// whether the parsed templates still match the palette.
    /// </summary>
    public static bool Dark;
    /// <summary>
    /// Palette used by every builder. Each field holds default(Color), which is fully transparent,
    /// until Init assigns it.
    /// </summary>
    public static Color BG, CARD, LINE, INK, MUTED, FAINT, BLUE, KICK, SOFT, FIELD, OK, RED;

    // Global display font — Space Grotesk embedded as assets/fonts/sg-700.ttf: the app copies it
    // to its fonts folder once, the FontFamily maps '#Space Grotesk' faces to it, with Segoe UI /
    // UiKit.Font as fallback.
    public static FontFamily Disp;

    /// <summary>
    /// Fixed colors shared by both palettes: the bar's gradient ends, the gold hover wash and the
    /// navy hover text.
    /// </summary>
    public static readonly Color NAV1 = UiKit.ParseColor("#24418F"), NAV2 = UiKit.ParseColor("#1B3170"), GOLD = UiKit.ParseColor("#FFD862"), HoverText = UiKit.ParseColor("#1B2A55");

    /// <summary>
    /// Call at startup and again after UiKit.Dark changes. Every palette field is reassigned, and
    /// Styles(false) rebuilds the templates only when the palette flag differs from the cached one.
    /// </summary>
    public static void Init()
    {
        Dark = UiKit.Dark;
        if (Dark)
        {   // dark palette
            BG = UiKit.ParseColor("#0C1423"); CARD = UiKit.ParseColor("#142137"); LINE = UiKit.ParseColor("#2D405E");
            INK = UiKit.ParseColor("#EDF3FF"); MUTED = UiKit.ParseColor("#B0BED3"); FAINT = UiKit.ParseColor("#7D8DA8");
            BLUE = UiKit.ParseColor("#4F8BFF"); KICK = UiKit.ParseColor("#7FA8FF"); SOFT = UiKit.ParseColor("#1A2A47"); FIELD = UiKit.ParseColor("#101B2E");
        }
        else
        {
            BG = UiKit.ParseColor("#F4F7FC"); CARD = Colors.White; LINE = UiKit.ParseColor("#DCE4EF");
            INK = UiKit.ParseColor("#0B1529"); MUTED = UiKit.ParseColor("#4D5C74"); FAINT = UiKit.ParseColor("#8A97AB");
            BLUE = UiKit.ParseColor("#2563EB"); KICK = UiKit.ParseColor("#185DF2"); SOFT = UiKit.ParseColor("#ECEFF4"); FIELD = Colors.White;
        }
        // Success and error colors come from UiKit in both palettes.
        OK = UiKit.SuccessColor; RED = UiKit.RED;
        Disp ??= LoadDisp();      // load the embedded font once per process
        Styles(false);
    }

    /// <summary>
    /// Color.ToString gives "#AARRGGBB" hex, which XAML accepts as a brush value, so palette colors
    /// can be spliced straight into the template strings.
    /// </summary>
    private static string X(Color c) => c.ToString();

    /// <summary>
    /// force rebuilds even when the cache matches. Each template is a Parse of an interpolated
    /// string, where doubled braces emit the single braces of markup extensions such as {Binding}.
    /// </summary>
    public static void Styles(bool force)
    {
        if (stylesMade && !force && stylesDark == Dark) return;   // palette-keyed cache
        // The flags are set before parsing, so a template that fails to parse is not tried again
        // until the palette changes or force is passed.
        stylesMade = true; stylesDark = Dark;
        try
        {
            // The ToggleButton is two-way bound to IsDropDownOpen with ClickMode Press, so the
            // list opens on mouse-down. ComboBox finds the popup by the name PART_Popup, and the
            // StackPanel marked IsItemsHost holds the items.
            comboT = (ControlTemplate)XamlReader.Parse($@"<ControlTemplate {NS} TargetType='ComboBox'>
 <Grid>
  <ToggleButton Focusable='False' ClickMode='Press' IsChecked='{{Binding IsDropDownOpen, Mode=TwoWay, RelativeSource={{RelativeSource TemplatedParent}}}}'>
   <ToggleButton.Template><ControlTemplate TargetType='ToggleButton'>
    <Border x:Name='bd' Background='{X(FIELD)}' BorderBrush='{X(LINE)}' BorderThickness='1' CornerRadius='10'>
     <Path HorizontalAlignment='Right' VerticalAlignment='Center' Margin='0,0,14,0' Data='M0,0 L5,5 L10,0' Stroke='{X(MUTED)}' StrokeThickness='1.8'/>
    </Border>
    <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='{X(BLUE)}'/></Trigger>
     <Trigger Property='IsChecked' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='{X(BLUE)}'/></Trigger></ControlTemplate.Triggers>
   </ControlTemplate></ToggleButton.Template>
  </ToggleButton>
  <ContentPresenter IsHitTestVisible='False' Margin='14,0,34,0' Content='{{TemplateBinding SelectionBoxItem}}' ContentTemplate='{{TemplateBinding SelectionBoxItemTemplate}}' VerticalAlignment='Center' HorizontalAlignment='Left' TextElement.Foreground='{X(INK)}'/>
  <Popup x:Name='PART_Popup' Placement='Bottom' IsOpen='{{TemplateBinding IsDropDownOpen}}' AllowsTransparency='True' Focusable='False' PopupAnimation='Fade'>
   <Border Background='{X(CARD)}' BorderBrush='{X(LINE)}' BorderThickness='1' CornerRadius='10' Margin='0,4,0,8' Padding='4' MinWidth='{{Binding ActualWidth, RelativeSource={{RelativeSource TemplatedParent}}}}' MaxHeight='{{TemplateBinding MaxDropDownHeight}}'>
    <ScrollViewer VerticalScrollBarVisibility='Auto'><StackPanel IsItemsHost='True' KeyboardNavigation.DirectionalNavigation='Contained'/></ScrollViewer>
   </Border>
  </Popup>
 </Grid>
</ControlTemplate>");
            // IsSelected is declared after IsHighlighted, so when both are true the later trigger
            // wins and the selected blue shows.
            comboItemS = (Style)XamlReader.Parse($@"<Style {NS} TargetType='ComboBoxItem'>
 <Setter Property='Foreground' Value='{X(INK)}'/>
 <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBoxItem'>
  <Border x:Name='b' Background='Transparent' CornerRadius='7' Padding='12,8,12,8'><ContentPresenter/></Border>
  <ControlTemplate.Triggers>
   <Trigger Property='IsHighlighted' Value='True'><Setter TargetName='b' Property='Background' Value='{X(SOFT)}'/></Trigger>
   <Trigger Property='IsSelected' Value='True'><Setter TargetName='b' Property='Background' Value='{X(BLUE)}'/><Setter Property='Foreground' Value='#FFFFFFFF'/></Trigger>
  </ControlTemplate.Triggers>
 </ControlTemplate></Setter.Value></Setter>
</Style>");
            // DatePicker looks up PART_Root, PART_TextBox, PART_Button and PART_Popup by name; the
            // popup is left empty here for the control to fill.
            dateT = (ControlTemplate)XamlReader.Parse($@"<ControlTemplate {NS} TargetType='DatePicker'>
 <Border x:Name='bd' Background='{X(FIELD)}' BorderBrush='{X(LINE)}' BorderThickness='1' CornerRadius='10'>
  <Grid x:Name='PART_Root'>
   <Grid.ColumnDefinitions><ColumnDefinition/><ColumnDefinition Width='Auto'/></Grid.ColumnDefinitions>
   <DatePickerTextBox x:Name='PART_TextBox' Foreground='{X(INK)}' CaretBrush='{X(INK)}' Background='Transparent' BorderThickness='0' Padding='12,8,8,8' VerticalContentAlignment='Center'>
    <DatePickerTextBox.Template><ControlTemplate TargetType='DatePickerTextBox'><ScrollViewer x:Name='PART_ContentHost' Margin='12,0,4,0' VerticalAlignment='Center'/></ControlTemplate></DatePickerTextBox.Template>
   </DatePickerTextBox>
   <Button x:Name='PART_Button' Grid.Column='1' Width='40' Focusable='False' Cursor='Hand'>
    <Button.Template><ControlTemplate TargetType='Button'><Border Background='Transparent'>
     <Canvas Width='16' Height='16' VerticalAlignment='Center' HorizontalAlignment='Center'>
      <Rectangle Width='15' Height='13' Canvas.Top='2.5' RadiusX='2.5' RadiusY='2.5' Stroke='{X(MUTED)}' StrokeThickness='1.5'/>
      <Line X1='0.5' Y1='6.5' X2='15' Y2='6.5' Stroke='{X(MUTED)}' StrokeThickness='1.5'/>
      <Line X1='4.5' Y1='0.5' X2='4.5' Y2='4' Stroke='{X(MUTED)}' StrokeThickness='1.5'/>
      <Line X1='10.5' Y1='0.5' X2='10.5' Y2='4' Stroke='{X(MUTED)}' StrokeThickness='1.5'/>
     </Canvas></Border></ControlTemplate></Button.Template>
   </Button>
   <Popup x:Name='PART_Popup' AllowsTransparency='True' Placement='Bottom' PlacementTarget='{{Binding ElementName=PART_TextBox}}' StaysOpen='False'/>
  </Grid>
 </Border>
 <ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='{X(BLUE)}'/></Trigger>
  <Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='bd' Property='BorderBrush' Value='{X(BLUE)}'/></Trigger></ControlTemplate.Triggers>
</ControlTemplate>");
            // The tick path stays collapsed until IsChecked, and a disabled box fades to half
            // opacity.
            checkT = (ControlTemplate)XamlReader.Parse($@"<ControlTemplate {NS} TargetType='CheckBox'>
 <StackPanel Orientation='Horizontal' Background='Transparent'>
  <Border x:Name='b' Width='20' Height='20' CornerRadius='6' BorderThickness='1.5' BorderBrush='{X(MUTED)}' Background='{X(FIELD)}' VerticalAlignment='Center'>
   <Path x:Name='ck' Data='M4,10 L8.5,14 L16,5.5' Stroke='#FFFFFFFF' StrokeThickness='2.2' StrokeStartLineCap='Round' StrokeEndLineCap='Round' StrokeLineJoin='Round' Visibility='Collapsed' Margin='-1.5'/>
  </Border>
  <ContentPresenter Margin='10,0,0,0' VerticalAlignment='Center'/>
 </StackPanel>
 <ControlTemplate.Triggers>
  <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='{X(BLUE)}'/></Trigger>
  <Trigger Property='IsChecked' Value='True'><Setter TargetName='b' Property='Background' Value='{X(BLUE)}'/><Setter TargetName='b' Property='BorderBrush' Value='{X(BLUE)}'/><Setter TargetName='ck' Property='Visibility' Value='Visible'/></Trigger>
  <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.5'/></Trigger>
 </ControlTemplate.Triggers>
</ControlTemplate>");
        }
        catch (Exception) { comboT = dateT = checkT = null; comboItemS = null; }
    }

    // Themed ComboBox / DatePicker / CheckBox — when the templates failed to parse, the controls
    // keep the stock theme-aware WPF styles.
    public static void Style(Control c)
    {
        // Rebuilds the templates first if the palette has changed since they were parsed.
        Styles(false);
        // Removes the dashed focus rectangle for every control passed in, including types the
        // switch leaves alone.
        c.FocusVisualStyle = null;
        switch (c)
        {
            // Each case applies only when its template parsed. If it did not, the control falls
            // out of the switch with its stock template, and any other control type is left
            // unchanged.
            case ComboBox a when comboT != null:
                a.Template = comboT; a.ItemContainerStyle = comboItemS; a.Foreground = UiKit.ToBrush(INK); a.Cursor = Cursors.Hand; break;
            case DatePicker b when dateT != null:
                b.Template = dateT; b.Foreground = UiKit.ToBrush(INK); break;
            case CheckBox d when checkT != null:
                d.Template = checkT; d.Foreground = UiKit.ToBrush(INK); break;
        }
    }

    /// <summary>
    /// Parsed once per palette and shared by every control styled with it.
    /// </summary>
    static ControlTemplate comboT, dateT, checkT;
    static Style comboItemS;
    // the templates hardcode brushes; the cache is keyed on the palette so toggling Dark rebuilds them
    static bool stylesDark, stylesMade;
    /// <summary>
    /// Default WPF and x: namespaces put on each root element so that XamlReader.Parse can resolve
    /// element names and x:Name.
    /// </summary>
    const string NS = "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'";

    // y-axis: picks a round step ≈ max/4 (1/2/2.5/5/10 × 10^k) and returns its size in rupees.
    static double NiceStep(double max)
    {
        // Non-positive or zero data gets a step of 1. Because the chosen multiplier is never below
        // n, four steps always reach max. For max 37000: raw 9250, mag 1000, n 9.25, giving 10 ×
        // 1000 = 10000. For max 900: raw 225, mag 100, n 2.25, giving 2.5 × 100 = 250.
        if (max <= 0) return 1;
        double raw = max / 4, mag = Math.Pow(10, Math.Floor(Math.Log10(raw))), n = raw / mag;
        return (n <= 1 ? 1 : n <= 2 ? 2 : n <= 2.5 ? 2.5 : n <= 5 ? 5 : 10) * mag;
    }

    // Axis label: 100000 → '1L', 50000 → '50k', 35000 → '35k', 12500000 → '1.3Cr'.
    static string ShortRs(double r)
    { string t(double v) => v == Math.Floor(v) ? ((long)v).ToString() : v.ToString("0.#", CultureInfo.InvariantCulture);
      // t prints whole numbers without decimals through a long cast and other values with at most
      // one decimal and an invariant dot, so 250 gives '250' and 2500 gives '2.5k'. Thresholds run
      // crore (1e7), then lakh (1e5), then thousand.
      return r >= 1e7 ? t(r / 1e7) + "Cr" : r >= 1e5 ? t(r / 1e5) + "L" : r >= 1e3 ? t(r / 1e3) + "k" : t(r); }

    // Min/max monthly/daily line chart: a Canvas sized by its host Grid, redrawn on every
    // SizeChanged — gridlines + rupee axis labels, gradient area under the curve, a blue polyline,
    // round markers with tooltips, weekday/date ticks in Indian time.
    public static FrameworkElement LineChart(double[] paise, long[] labels, bool monthly, double height)
    {
        // Height is fixed by the caller and width comes from layout; the Canvas has no size of its
        // own and places every child absolutely.
        var host = new Grid { Height = height, Background = Brushes.Transparent, ClipToBounds = false };
        var canvas = new Canvas();
        host.Children.Add(canvas);
        // en-IN supplies the month and day names in tick labels and the digit grouping in
        // tooltips.
        var culture = CultureInfo.GetCultureInfo("en-IN");

        // A missing index or a timestamp of zero or below gives an empty label. Values above 1e11
        // are taken as milliseconds and divided by 1000, and the instant is shown at UTC+5:30.
        // Monthly data uses 'MMM yy', seven or fewer points use the weekday and longer series use
        // 'dd MMM'.
        string FormatLabel(int i, int n)
        {
            long ts = i < labels.Length ? labels[i] : 0;
            if (ts <= 0) return "";
            if (ts > 100_000_000_000) ts /= 1000;   // ms tolerance
            var d = DateTimeOffset.FromUnixTimeSeconds(ts).ToOffset(TimeSpan.FromHours(5.5)).DateTime;
            return d.ToString(monthly ? "MMM yy" : n <= 7 ? "ddd" : "dd MMM", culture);
        }

        void Draw()
        {
            // Every resize throws away all children and rebuilds the chart from scratch.
            canvas.Children.Clear();
            int Count = paise.Length;
            double w = host.ActualWidth;
            // With no data or a width under 40 the canvas stays empty.
            if (Count == 0 || w < 40) return;
            // paise are divided by 100 to get rupees, and the axis top is four steps. A peak of
            // 3,700,000 paise (₹37000) gives step 10000 and top 40000.
            double step = NiceStep(paise.Max() / 100.0), top = step * 4;
            const double LeftMargin = 54, RightMargin = 10, TopMargin = 10, BottomMargin = 28;   // left gutter holds the rupee axis labels
            double ContentWidth = w - LeftMargin - RightMargin, ContentHeight = height - TopMargin - BottomMargin;
            // The curve uses a fixed blue, not the BLUE field, so it looks the same in both
            // palettes.
            var curve = UiKit.ParseColor("#2563EB");
            // Five gridlines from the baseline (t = 0, solid) to the top (t = 4, dashed). Each
            // label is a right-aligned box in the left gutter, raised 8 px to sit on its line.
            for (int t = 0; t <= 4; t++)
            {
                double y = TopMargin + ContentHeight - ContentHeight * t / 4;
                var grid = new Line { X1 = LeftMargin, X2 = LeftMargin + ContentWidth, Y1 = y, Y2 = y, Stroke = UiKit.ToBrush(LINE), StrokeThickness = 1,
                    StrokeDashArray = t == 0 ? null : new DoubleCollection { 4, 4 } };
                canvas.Children.Add(grid);
                var lab = UiKit.CreateText("₹" + ShortRs(step * t), 11, MUTED, 600, false);
                lab.TextAlignment = TextAlignment.Right; lab.Width = LeftMargin - 8;
                Canvas.SetLeft(lab, 0); Canvas.SetTop(lab, y - 8);
                canvas.Children.Add(lab);
            }
            // A single point has no spacing and is placed at the horizontal middle.
            double XStep = Count > 1 ? ContentWidth / (Count - 1) : 0;
            // y scales rupees against top. With rs 20000, top 40000 and ContentHeight 200, y = 10
            // + 200 − 100 = 110.
            Point PointAt(int i) { double rs = paise[i] / 100.0; return new Point(LeftMargin + (Count > 1 ? XStep * i : ContentWidth / 2), TopMargin + ContentHeight - ContentHeight * rs / top); }
            var pts = new PointCollection();
            for (int i = 0; i < Count; i++) pts.Add(PointAt(i));
            // Copies the curve and closes it down to the baseline under the last and first points.
            // The early return guarantees at least one point.
            var area = new PointCollection(pts) { new Point(pts[Count - 1].X, TopMargin + ContentHeight), new Point(pts[0].X, TopMargin + ContentHeight) };
            // A gradient angle of 90 runs top to bottom, fading from 30% alpha under the line to
            // 2% at the baseline.
            canvas.Children.Add(new Polygon { Points = area, Fill = new LinearGradientBrush(UiKit.WithAlpha(curve, 0.30), UiKit.WithAlpha(curve, 0.02), 90) });
            canvas.Children.Add(new Polyline { Points = pts, Stroke = UiKit.ToBrush(curve), StrokeThickness = 2.4,
                StrokeLineJoin = PenLineJoin.Round });
            // Stride that keeps the date ticks to about seven. Count 30 gives every 5, so indices
            // 0, 5, …, 25 are labeled.
            int every = (int)Math.Ceiling(Count / 7.0);
            for (int i = 0; i < Count; i++)
            {
                var p = pts[i]; string tk = FormatLabel(i, Count);
                var dot = new Ellipse { Width = 9, Height = 9, Fill = UiKit.ToBrush(CARD), Stroke = UiKit.ToBrush(curve), StrokeThickness = 2,
                    Cursor = Cursors.Hand, ToolTip = (tk.Length > 0 ? tk + "  " : "") + "₹" + (paise[i] / 100.0).ToString("#,##,##0", culture) };
                // The tooltip appears at once on hover instead of after the default delay.
                ToolTipService.SetInitialShowDelay(dot, 0);
                if (Count > 40) { dot.Width = dot.Height = 6; dot.StrokeThickness = 1.5; }   // yearly/quarterly points stay readable
                Canvas.SetLeft(dot, p.X - dot.Width / 2); Canvas.SetTop(dot, p.Y - dot.Height / 2);
                canvas.Children.Add(dot);
                // The last point also gets a tick when it sits more than half a stride past the
                // previous labeled one. For Count 30, 29 % 5 = 4 > 2, so index 29 is labeled; for
                // Count 27, 26 % 5 = 1, so it is not, which avoids two overlapping labels.
                if (i % every == 0 || (i == Count - 1 && (Count - 1) % every > every / 2))
                {
                    var lab = UiKit.CreateText(tk, 11, MUTED, 600, false); lab.Width = 70; lab.TextAlignment = TextAlignment.Center;
                    // The 70-px label is centered on the point, then clamped between x = 24 and w
                    // − 70 so it stays inside the chart.
                    double lx = Math.Max(LeftMargin - 30, Math.Min(w - 70, p.X - 35));
                    Canvas.SetLeft(lab, lx); Canvas.SetTop(lab, height - BottomMargin + 8);
                    canvas.Children.Add(lab);
                }
            }
        }

        // Drawing happens only on SizeChanged, so the first draw comes with the first layout pass.
        // The lambdas read the paise and labels arrays when they run, so changes to those arrays
        // show at the next resize.
        host.SizeChanged += (_, _) => Draw();
        return host;
    }

    // Space Grotesk 700 for headings; WPF has no platform font, so the .ttf ships embedded and is
    // unpacked to the app's fonts folder for FontFamily.
    static FontFamily LoadDisp()
    {
        try
        {
            // The font lives under AppStore.Dir in a fonts subfolder, which is created if needed.
            var dir = System.IO.Path.Combine(AppStore.Dir, "fonts");
            System.IO.Directory.CreateDirectory(dir);
            var f = System.IO.Path.Combine(dir, "sg-700.ttf");
            // The font file is copied only when absent, so an existing file in the fonts folder is
            // never overwritten. It is written under a temporary name and moved in whole.
            if (!System.IO.File.Exists(f))
            {
                // Any failure here, reading the resource or writing the file, lands in the catch
                // and the method returns UiKit.Font.
                using (var src = Application.GetResourceStream(new Uri("pack://application:,,,/assets/fonts/sg-700.ttf")).Stream)
                using (var dst = System.IO.File.Create(f + ".tmp")) src.CopyTo(dst);
                // Because of the temporary name, an interrupted copy leaves only the .tmp file, so
                // the next run finds f missing and copies again.
                System.IO.File.Move(f + ".tmp", f, true);
            }
            // The base URI must end in a backslash to be read as a folder. './#Space Grotesk' then
            // picks that family from the files in it, and Segoe UI serves as the fallback.
            var fam = new FontFamily(new Uri(dir.TrimEnd('\\') + "\\"), "./#Space Grotesk, Segoe UI");
            // If no typeface resolves, control falls through to the UiKit.Font fallback.
            if (fam.GetTypefaces().Count > 0) return fam;
        }
        catch { }
        return UiKit.Font;
    }

    // ---------------- type helpers ----------------
    public static TextBlock Text(string s, double size, Color c, int w = 400, bool wrap = true) => UiKit.CreateText(s, size, c, w, wrap);
    /// <summary>
    /// Bold display font with line height 1.25 × size, so a 24-pt heading gets 30.
    /// </summary>
    public static TextBlock Heading(string s, double size) { var t = UiKit.CreateText(s, size, INK, 700, true); t.FontFamily = Disp; t.FontWeight = FontWeights.Bold; t.LineHeight = size * 1.25; return t; }
    public static TextBlock Paragraph(string s, double size = 14) => UiKit.CreateText(s, size, MUTED, 500, true);
    /// <summary>
    /// Null gives an empty kicker; text is upper-cased with invariant rules so the result does not
    /// depend on the user's culture.
    /// </summary>
    public static TextBlock Kicker(string s) => UiKit.CreateText((s ?? "").ToUpperInvariant(), 11.5, KICK, 800, false);

    // ---------------- cards & sections ----------------
    public static Border Card(UIElement child = null, double pad = 18, double radius = 16)
    {
        // Thin LINE border with padding 18 and radius 16 by default.
        var b = new Border { Background = UiKit.ToBrush(CARD), BorderBrush = UiKit.ToBrush(LINE), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(radius), Padding = new Thickness(pad), Child = child };
        // The soft shadow is used only in the light palette.
        if (!Dark) b.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.05, Color = Colors.Black, Direction = 270 };
        return b;
    }

    /// <summary>
    /// The action button is docked right before the title is added, so with LastChildFill the title
    /// takes the remaining width. A null inner gives a card with only the header row.
    /// </summary>
    public static Border Titled(string title, UIElement inner, string action = null, Action click = null)
    {
        var body = UiKit.Col();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12), LastChildFill = true };
        if (action != null) { var a = Small(action, click); DockPanel.SetDock(a, Dock.Right); head.Children.Add(a); }
        var t = UiKit.CreateText(title, 16, INK, 700, false); t.VerticalAlignment = VerticalAlignment.Center; head.Children.Add(t);
        body.Children.Add(head);
        if (inner != null) body.Children.Add(inner);
        return Card(body);
    }

    // ---------------- summary tile (rounded icon box over a pastel wash) ----------------
    public static Border Tile(string icon, Color c, double box = 44)
    {
        // The rupee sign is drawn as text at 45% of the box; any other string goes to UiKit.Ico at
        // 48%.
        UIElement glyph = icon == "₹" ? UiKit.Center(UiKit.CreateText("₹", box * 0.45, c, 800, false)) : UiKit.Center(UiKit.Ico(icon, box * 0.48, c));
        // The wash is the tile color at 22% alpha in dark mode and 12% in light mode.
        return new Border { Width = box, Height = box, CornerRadius = new CornerRadius(12), Background = UiKit.ToBrush(UiKit.WithAlpha(c, Dark ? 0.22 : 0.12)), Child = glyph, VerticalAlignment = VerticalAlignment.Top };
    }

    // ---------------- avatar (initials on a blue→purple gradient) ----------------
    public static FrameworkElement Avatar(string name, double box = 38)
    {
        // Two or more words give the first letters of the first and last word ('north star' →
        // 'NS'). One word gives its first two characters, and null or blank gives '?'.
        var parts = (name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var init = parts.Length == 0 ? "?" : parts.Length == 1 ? parts[0][..Math.Min(2, parts[0].Length)]
            : "" + parts[0][0] + parts[^1][0];
        var c = new Grid { Width = box, Height = box };
        c.Children.Add(new Ellipse { Fill = new LinearGradientBrush(UiKit.ParseColor("#2563EB"), UiKit.ParseColor("#7C3AED"), 45) });
        c.Children.Add(UiKit.Center(UiKit.CreateText(init.ToUpperInvariant(), box * 0.36, Colors.White, 800, false)));
        return c;
    }

    // ---------------- buttons (pill radius 10) ----------------
    static Border Btn(string text, string icon, Color bg, Color fg, Action click, bool outline, double size, Thickness pad, double minH)
    {
        // Shared by all pill buttons: an optional icon 3 pt larger than the text with 8 px of
        // spacing, then bold text, centered on a radius-10 background.
        var r = UiKit.Row(); r.HorizontalAlignment = HorizontalAlignment.Center;
        if (icon != null) r.Children.Add(UiKit.WithMargin(UiKit.Ico(icon, size + 3, fg), 0, 0, 8, 0));
        r.Children.Add(UiKit.CreateText(text, size, fg, 700, false));
        var b = new Border { Background = UiKit.ToBrush(bg), CornerRadius = new CornerRadius(10), Padding = pad, MinHeight = minH, Child = r, Cursor = Cursors.Hand };
        if (outline) { b.BorderBrush = UiKit.ToBrush(LINE); b.BorderThickness = new Thickness(1); }
        // Dims slightly on hover and restores full opacity on leave.
        b.MouseEnter += (_, _) => b.Opacity = 0.88;
        b.MouseLeave += (_, _) => b.Opacity = 1;
        // The click is wired by UiKit.MakeTappable; the result is what every public button builder
        // returns.
        return UiKit.MakeTappable(b, click, false);
    }

    /// <summary>
    /// Filled blue call-to-action and an outlined card-colored variant share the same 44-px minimum
    /// height and padding.
    /// </summary>
    public static Border Primary(string t, string ic, Action a) => Btn(t, ic, BLUE, Colors.White, a, false, 14, new Thickness(18, 11, 18, 11), 44);
    public static Border Ghost(string t, string ic, Action a) => Btn(t, ic, CARD, INK, a, true, 14, new Thickness(18, 11, 18, 11), 44);

    /// <summary>
    /// Compact outlined button, used by Titled for a section's action.
    /// </summary>
    public static Border Small(string t, Action a)
    { var b = Btn(t, null, CARD, INK, a, true, 13, new Thickness(12, 6, 12, 6), 32); b.VerticalAlignment = VerticalAlignment.Center; return b; }

    /// <summary>
    /// Compact filled button; Header also uses it to replace text links.
    /// </summary>
    public static Border SmallBlue(string t, Action a)
    { var b = Btn(t, null, BLUE, Colors.White, a, false, 13.5, new Thickness(14, 8, 14, 8), 36); b.VerticalAlignment = VerticalAlignment.Center; return b; }

    // active = blue pill with white text, inactive = card pill with ink text
    public static Border Chip(string s, bool on)
    {
        // A radius of 99 keeps the ends fully round at any height. No click handler is attached,
        // so callers wire their own.
        return new Border { Background = UiKit.ToBrush(on ? BLUE : CARD), BorderBrush = UiKit.ToBrush(on ? BLUE : LINE), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(99), Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 0, 8, 8),
            Child = UiKit.CreateText(s, 13, on ? Colors.White : INK, 700, false), Cursor = Cursors.Hand };
    }

    // a section heading in the display font
    public static FrameworkElement Section(string title)
    {
        var t = UiKit.CreateText(title, 17, INK, 700, true); t.FontFamily = Disp; t.FontWeight = FontWeights.Bold;
        t.Margin = new Thickness(2, 22, 2, 10);
        return t;
    }

    // ---------------- instant flyout menu bar — NAV1→NAV2 gradient ----------------
    public sealed class Entry   // One: Label + Go for a leaf, or Label + Sub for a submenu group
    {
        /// <summary>
        /// With both Go and Sub null, MenuBox draws the entry as an uppercase section header.
        /// </summary>
        public string Label; public Action Go; public List<Entry> Sub;
        public Entry(string l, Action g) { Label = l; Go = g; }
        public Entry(string l, List<Entry> sub) { Label = l; Sub = sub; }
    }

    /// <summary>
    /// Every submenu popup created under the current dropdown, at all depths, so CloseMenus can
    /// close them together.
    /// </summary>
    static readonly List<Popup> sidePops = new();   // submenu levels currently open
    /// <summary>
    /// The top-level dropdown currently shown, or null.
    /// </summary>
    static Popup openPop;

    // bar button: transparent by default, gold wash + navy ink on hover
    static Border BarText(string caption, string icon, Action click, bool round = true)
    {
        // An icon-only button (caption null) gets 9 px side padding and a captioned one 12 px.
        var row = UiKit.Row();
        if (icon != null) row.Children.Add(UiKit.Ico(icon, 17, Colors.White));
        TextBlock text = null;
        if (caption != null)
        {
            text = UiKit.CreateText(caption, 13, Colors.White, 700, false);
            if (icon != null) text.Margin = new Thickness(7, 0, 0, 0);
            row.Children.Add(text);
        }
        var border = new Border { Padding = new Thickness(caption == null ? 9 : 12, 7, caption == null ? 9 : 12, 7),
            CornerRadius = new CornerRadius(round ? 8 : 0), Background = Brushes.Transparent, Child = row,
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 2, 0) };
        void SetHighlight(bool on)
        {
            border.Background = on ? UiKit.ToBrush(GOLD) : Brushes.Transparent;
            if (text != null) text.Foreground = UiKit.ToBrush(on ? HoverText : Colors.White);
            // The icon is rebuilt in the new color, replacing the first child only when that child
            // is the Viewbox that UiKit.Ico is expected to return.
            if (icon != null && row.Children[0] is Viewbox) { row.Children.RemoveAt(0); row.Children.Insert(0, UiKit.Ico(icon, 17, on ? HoverText : Colors.White)); }
        }
        border.MouseEnter += (_, _) => SetHighlight(true);
        border.MouseLeave += (_, _) => SetHighlight(false);
        // Handled keeps the click from bubbling further
        border.MouseLeftButtonUp += (_, e) => { e.Handled = true; click?.Invoke(); };
        return border;
    }

    /// <summary>
    /// Each category key becomes a caption with a ▾ that opens its entries in a dropdown. The
    /// right-hand entries are plain buttons that call Go directly.
    /// </summary>
    public static FrameworkElement Bar(Action back, Action home, IList<KeyValuePair<string, List<Entry>>> cats, IList<Entry> right)
    {
        var bar = new Border { Background = new LinearGradientBrush(NAV1, NAV2, 0), MinHeight = 46, Padding = new Thickness(14, 6, 14, 6) };
        var dock = new DockPanel { LastChildFill = true };

        var rightBox = UiKit.Row(); DockPanel.SetDock(rightBox, Dock.Right);
        // The loop variable is copied so each lambda calls its own entry.
        foreach (var ee in right) { var e = ee; rightBox.Children.Add(BarText(ee.Label, null, () => e.Go())); }
        dock.Children.Add(rightBox);   // Right is claimed first so the right-hand entries always show

        // back + home pinned leftmost
        var left = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (back != null) left.Children.Add(BarText(null, "i-back", back));
        if (home != null) left.Children.Add(BarText(null, "i-home", home));
        if (left.Children.Count > 0)
        {
            left.Children.Add(new Border { Width = 1, Height = 22, Background = UiKit.ToBrush(UiKit.WithAlpha(Colors.White, 0.25)), Margin = new Thickness(6, 0, 8, 0) });
        }

        foreach (var kv in cats)
        {
            if (kv.Value.Count == 0) continue;   // empty categories are skipped
            // btn is declared before it is assigned so the click lambda can capture the button it
            // belongs to; Drop uses it as the popup's anchor.
            var items = kv.Value; Border btn = null;
            btn = BarText(kv.Key + " ▾", null, () => Drop(btn, items));
            left.Children.Add(btn);
        }

        dock.Children.Add(left);   // WrapPanel claims the remaining width, wrapping to extra rows
        bar.Child = dock;
        return bar;
    }

    /// <summary>
    /// openPop is set to null before its IsOpen is cleared, so the Closed handler that runs in
    /// Drop's popup finds nothing left to reset.
    /// </summary>
    static void CloseMenus()
    {
        foreach (var p in sidePops) p.IsOpen = false;
        sidePops.Clear();
        if (openPop != null) { var p = openPop; openPop = null; p.IsOpen = false; }
    }

    /// <summary>
    /// Builds one menu level and calls itself for each submenu. Each level keeps its own
    /// highlighted row and its own child popups (level), and also registers them in the shared
    /// sidePops. top selects the flat-topped shape joined to the bar.
    /// </summary>
    static Border MenuBox(List<Entry> items, bool top)
    {
        var col = UiKit.Col();
        var level = new List<Popup>();
        Border hotRow = null; TextBlock hotTx = null, hotAr = null;
        // Returns the single highlighted row of this level to its normal colors, with INK text and
        // a MUTED arrow.
        void ClearHot()
        {
            if (hotRow == null) return;
            hotRow.Background = Brushes.Transparent; hotTx.Foreground = UiKit.ToBrush(INK);
            if (hotAr != null) hotAr.Foreground = UiKit.ToBrush(MUTED);
            hotRow = null; hotTx = hotAr = null;
        }
        void CloseLevel() { foreach (var p in level) p.IsOpen = false; }

        foreach (var entry in items)
        {
            // The first header gets a top margin of 6 and later ones 12 to separate groups.
            if (entry.Sub == null && entry.Go == null)   // section header row
            { col.Children.Add(UiKit.WithMargin(UiKit.CreateText(entry.Label.ToUpperInvariant(), 11, KICK, 800, false), 16, col.Children.Count == 0 ? 6 : 12, 16, 4)); continue; }

            var label = UiKit.CreateText(entry.Label, 13.5, INK, 700, false);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(label);
            TextBlock arrow = null;
            if (entry.Sub != null)
            {
                arrow = UiKit.CreateText("›", 16, MUTED, 800, false); arrow.Margin = new Thickness(18, -2, 0, 0);
                Grid.SetColumn(arrow, 1); grid.Children.Add(arrow);
            }
            // Rows with a submenu keep less right padding because the › arrow fills that space.
            var row = new Border { Padding = new Thickness(16, 7, entry.Sub != null ? 12 : 22, 7), Background = Brushes.Transparent, Child = grid, Cursor = Cursors.Hand };
            Popup side = null;
            // Highlights the row, closes sibling flyouts at this level and opens this row's
            // flyout. The flyout is built on first hover and reused afterwards, and it is placed
            // in the row's grid.
            void OpenSide()
            {
                ClearHot();
                hotRow = row; hotTx = label; hotAr = arrow;
                row.Background = UiKit.ToBrush(NAV2); label.Foreground = Brushes.White;
                if (arrow != null) arrow.Foreground = Brushes.White;
                CloseLevel();
                if (side == null)
                {
                    side = new Popup { PlacementTarget = row, Placement = PlacementMode.Right, StaysOpen = true, AllowsTransparency = true,
                        HorizontalOffset = -2, VerticalOffset = -7,
                        Child = new Border { Padding = new Thickness(0, 0, 16, 20), Child = MenuBox(entry.Sub, false) } };
                    grid.Children.Add(side); level.Add(side); sidePops.Add(side);
                }
                side.IsOpen = true;
            }
            // Submenu rows have no MouseLeave handler, so the parent stays highlighted while the
            // pointer moves into its flyout.
            if (entry.Sub != null)
            {
                row.MouseEnter += (_, _) => OpenSide();
                row.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenSide(); };
            }
            else
            {
                // Hovering a leaf closes any open sibling flyout and moves the highlight to this
                // row.
                row.MouseEnter += (_, _) => { CloseLevel(); ClearHot(); hotRow = row; hotTx = label; row.Background = UiKit.ToBrush(NAV2); label.Foreground = Brushes.White; };
                // Clears only when this row is still the highlighted one, so a highlight already
                // moved elsewhere is kept.
                row.MouseLeave += (_, _) => { if (hotRow == row) ClearHot(); };
                // The whole menu stack closes before the action runs.
                row.MouseLeftButtonUp += (_, e) => { e.Handled = true; CloseMenus(); entry.Go(); };
            }
            col.Children.Add(row);
        }

        var panel = new Border { Background = UiKit.ToBrush(CARD), BorderBrush = UiKit.ToBrush(LINE),
            BorderThickness = top ? new Thickness(1, 0, 1, 1) : new Thickness(1),
            CornerRadius = top ? new CornerRadius(0, 0, 10, 10) : new CornerRadius(10),
            Padding = new Thickness(0, 6, 0, 8), MinWidth = top ? 260 : 230 };
        // the ScrollViewer scrolls the rows, capped to the work area height
        panel.Child = new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = Math.Max(300, SystemParameters.WorkArea.Height - 140) };
        panel.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Opacity = 0.18, Color = Colors.Black, Direction = 270 };
        return panel;
    }

    /// <summary>
    /// Only one dropdown is shown at a time. StaysOpen false lets a click outside close it, and the
    /// padded wrapper leaves room for the drop shadow.
    /// </summary>
    static void Drop(FrameworkElement anchor, List<Entry> items)
    {
        CloseMenus();
        var pop = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            Child = new Border { Padding = new Thickness(0, 0, 16, 20), Child = MenuBox(items, true) }, VerticalOffset = 6 };
        // On close, all submenus go with it. openPop is reset only if it still refers to this
        // popup, so a newer dropdown is not forgotten.
        pop.Closed += (_, _) => { foreach (var p in sidePops) p.IsOpen = false; sidePops.Clear(); if (Equals(openPop, pop)) openPop = null; };
        openPop = pop;
        pop.IsOpen = true;
    }

    // ---------------- page header: kicker (uppercase blue, 11.5) / title (24/700) + action/tools ----------------
    public static FrameworkElement Header(string kicker, string title, FrameworkElement action, FrameworkElement tools)
    {
        // White or card-colored band with a bottom rule. Tools dock right, and the kicker and
        // title fill the rest.
        var wrap = new Border { Background = UiKit.ToBrush(CARD), BorderBrush = UiKit.ToBrush(LINE), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(28, 16, 28, 16) };
        var dock = new DockPanel { LastChildFill = true };
        var toolBox = UiKit.Row(); DockPanel.SetDock(toolBox, Dock.Right); toolBox.VerticalAlignment = VerticalAlignment.Center;
        if (action != null)
        {
            (action.Parent as Panel)?.Children.Remove(action);   // a text action is re-skinned as a blue pill
            // A TextBlock action must carry its click Action in Tag; it is replaced by a blue pill
            // with the same text.
            // The pill keeps following the link's Visibility, which its screen may still change.
            if (action is TextBlock ft) { action = SmallBlue(ft.Text, (Action)ft.Tag); action.SetBinding(UIElement.VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = ft }); }
            // A 14-px gap separates the action from tools when both are present.
            toolBox.Children.Add(UiKit.WithMargin(action, 0, 0, tools != null ? 14 : 0, 0));
        }
        if (tools != null) toolBox.Children.Add(tools);
        dock.Children.Add(toolBox);
        // The title box is added last so it fills the width left of the tools.
        var titleBox = UiKit.Col(0); titleBox.VerticalAlignment = VerticalAlignment.Center;
        titleBox.Children.Add(Kicker(kicker));
        titleBox.Children.Add(UiKit.WithMargin(Heading(title, 24), 0, 3, 0, 0));
        dock.Children.Add(titleBox);
        wrap.Child = dock;
        return wrap;
    }
}
