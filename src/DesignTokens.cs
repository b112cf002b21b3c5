namespace SollaVo;

/// <summary>
/// Theme colors and design metrics.
/// Dark is the header/footer structure; Light is the body.
/// </summary>
internal static class DesignTokens
{
    // ---- Dark ----
    public const string DarkBg       = "#05070c";  // page + header/footer background
    public const string DarkSurf     = "#0c121b";  // cards / panels
    public const string DarkSurf2    = "#111a26";  // raised / hover surface
    public const string DarkLine     = "#1c2838";  // rules & borders
    public const string DarkText     = "#e8eef7";  // primary text (headings over dark)
    public const string DarkMuted    = "#9aa8bd";  // secondary text (over dark)
    public const string DarkFaint    = "#7a889e";  // labels / tertiary (over dark)
    public const string DarkBrand    = "#4d8bff";  // primary actions (header/footer ground)
    /// <summary>
    /// Lighter than DarkBrand because brand-coloured text needs more contrast on dark surfaces than
    /// a filled brand button does.
    /// </summary>
    public const string DarkBrandText= "#7aa8ff";  // primary *text* on dark surfaces
    /// <summary>
    /// Same value as DarkBg, so text on a filled primary button matches the page background; change
    /// both together.
    /// </summary>
    public const string DarkOnBrand  = "#05070c";  // text ON a filled primary button
    public const string DarkBrandSoft= "#0f1d3a";  // primary-tinted tag/stat backgrounds
    public const string DarkAccent   = "#22d3ee";  // accent
    public const string DarkAccentText="#67e8f9";  // accent *text* on dark surfaces
    public const string DarkAccentSoft="#0d2733";  // accent-tinted tag backgrounds
    public const string DarkBlue     = "#6ea1ff";  // informational (used as text on dark)
    public const string DarkOk       = "#2fd07a";  // success
    /// <summary>
    /// Kept separate from DarkOk so WhatsApp buttons can follow their own green without shifting
    /// success states.
    /// </summary>
    public const string DarkWa       = "#25c464";  // WhatsApp chrome
    public const string DarkOnWa     = "#04210f";  // text on WhatsApp green
    public const string DarkRed      = "#ff5a5a";  // danger / error

    // ---- Light (body) ----
    public const string LightBg      = "#eef2f7";
    public const string LightSurf    = "#ffffff";
    public const string LightSurf2   = "#e6ecf4";
    public const string LightLine    = "#d5deea";
    public const string LightText    = "#0b1220";
    public const string LightMuted   = "#4b5a70";
    public const string LightFaint   = "#6b7488";
    public const string LightBrand   = "#1f5eff";
    /// <summary>
    /// Darker than LightBrand so brand-coloured text keeps its contrast on light surfaces.
    /// </summary>
    public const string LightBrandText="#1846c4";  // primary *text* on light surfaces
    public const string LightOnBrand = "#ffffff";  // text ON a filled primary button
    public const string LightBrandSoft="#e8f0ff";
    public const string LightAccent  = "#0891b2";
    public const string LightAccentText="#0e7490"; // accent *text* on light surfaces
    public const string LightAccentSoft="#e0f7fb";
    public const string LightBlue    = "#1d5fd1";  // informational text on light
    public const string LightOk      = "#0f7a3e";
    public const string LightWa      = "#1fa855";
    /// <summary>
    /// Same dark green as DarkOnWa; both button greens are bright enough to carry dark text.
    /// </summary>
    public const string LightOnWa    = "#04210f";
    public const string LightRed     = "#c81e1e";

    // ---- Metrics ----
    public const double RadiusSmall = 10, RadiusMedium = 14, RadiusLarge = 20, RadiusExtraLarge = 28, RPill = 999;
    /// <summary>
    /// Animation durations in milliseconds, as int so they can feed TimeSpan.FromMilliseconds
    /// directly; keep Fast &lt; Base &lt; Slow so relative pacing holds.
    /// </summary>
    public const int MsFast = 140, MsBase = 220, MsSlow = 420;
}
