/*
 * Gathers the host-supplied values that value resolution needs from outside the stylesheet:
 * viewport sizes read from a media environment with optional small and large overrides, safe-area
 * insets, a clamped font scale, an accent colour, per-scheme system colour overrides and optional
 * font metrics. Derived sizes are recomputed on every read, so a change to the media environment
 * or an override shows up with no refresh call.
 */
namespace JalleDor.Css;

public sealed class CssEnvironment
{
    public CssEnvironment() : this(new Media.MediaEnvironment())
    {
    }

    public CssEnvironment(Media.MediaEnvironment media)
    {
        Media = media ?? throw new System.ArgumentNullException(nameof(media));
    }

    public Media.MediaEnvironment Media { get; }

    public double ViewportWidth => Media.Width;
    public double ViewportHeight => Media.Height;

    public double? SmallViewportWidthOverride { get; set; }
    public double? SmallViewportHeightOverride { get; set; }
    public double? LargeViewportWidthOverride { get; set; }
    public double? LargeViewportHeightOverride { get; set; }

    /// <summary>
    /// Each small or large size falls back to the plain viewport size when its override is null,
    /// e.g. a media width of 390 with no small override gives SmallViewportWidth 390.
    /// </summary>
    public double SmallViewportWidth => SmallViewportWidthOverride ?? ViewportWidth;
    public double SmallViewportHeight => SmallViewportHeightOverride ?? ViewportHeight;
    public double LargeViewportWidth => LargeViewportWidthOverride ?? ViewportWidth;
    public double LargeViewportHeight => LargeViewportHeightOverride ?? ViewportHeight;

    public double SafeAreaInsetTop { get; set; }
    public double SafeAreaInsetRight { get; set; }
    public double SafeAreaInsetBottom { get; set; }
    public double SafeAreaInsetLeft { get; set; }

    public double FontScale
    {
        get => _fontScale;
        set => _fontScale = SanitizeFontScale(value);
    }

    /// <summary>
    /// e.g. FontScale = 1.5 gives 24, while FontScale = 20 is clamped to 8 and gives 128.
    /// </summary>
    public double DefaultFontSize => 16.0d * _fontScale;

    private double _fontScale = 1.0d;

    /// <summary>
    /// NaN, infinities, zero and negatives fall back to 1; other values are clamped into [0.25, 8],
    /// so 0.1 becomes 0.25.
    /// </summary>
    private static double SanitizeFontScale(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value <= 0.0d)
        {
            return 1.0d;
        }

        return value < 0.25d ? 0.25d :
            value > 8.0d ? 8.0d :
            value;
    }

    public JalleDor.Foundation.Color? AccentColor { get; set; }

    /// <summary>
    /// Sparse tables indexed by the CssSystemColor value, allocated when a colour for that scheme
    /// is first set; a null entry means no override.
    /// </summary>
    private JalleDor.Foundation.Color?[]? _systemLight;
    private JalleDor.Foundation.Color?[]? _systemDark;

    public void SetSystemColor(Values.CssSystemColor color, JalleDor.Foundation.Color? light, JalleDor.Foundation.Color? dark)
    {
        int index = (int)color;
        // The cast to uint turns negative indexes into huge values, so this one comparison rejects
        // anything below 0 or at least 19, the table length.
        if ((uint)index >= 19u) throw new System.ArgumentOutOfRangeException(nameof(color));

        // A null argument only clears an existing entry and never allocates a table.
        if (light.HasValue) (_systemLight ??= new JalleDor.Foundation.Color?[19])[index] = light;
        else if (_systemLight != null) _systemLight[index] = null;

        if (dark.HasValue) (_systemDark ??= new JalleDor.Foundation.Color?[19])[index] = dark;
        else if (_systemDark != null) _systemDark[index] = null;
    }

    internal bool TryGetSystemColorOverride(Values.CssSystemColor color, bool dark, out JalleDor.Foundation.Color value)
    {
        // Returns false when this scheme's table was never allocated or has no entry for the
        // colour.
        JalleDor.Foundation.Color?[]? table = dark ? _systemDark : _systemLight;
        JalleDor.Foundation.Color? v = table?[(int)color];
        if (v.HasValue) { value = v.GetValueOrDefault(); return true; }
        value = default; return false;
    }

    public Values.CssFontMetricsProvider? FontMetrics { get; set; }

    /// <summary>
    /// Names match exactly and case-sensitively; a null or unknown name goes to default and yields
    /// 0 and false. The max-inset names report the same values as the plain insets.
    /// </summary>
    public bool TryGetEnvironmentVariable(string name, out double value)
    {
        switch (name)
        {
            case "safe-area-inset-top":
                value = SafeAreaInsetTop;
                return true;
            case "safe-area-inset-right":
                value = SafeAreaInsetRight;
                return true;
            case "safe-area-inset-bottom":
                value = SafeAreaInsetBottom;
                return true;
            case "safe-area-inset-left":
                value = SafeAreaInsetLeft;
                return true;
            case "safe-area-max-inset-top":
                value = SafeAreaInsetTop;
                return true;
            case "safe-area-max-inset-right":
                value = SafeAreaInsetRight;
                return true;
            case "safe-area-max-inset-bottom":
                value = SafeAreaInsetBottom;
                return true;
            case "safe-area-max-inset-left":
                value = SafeAreaInsetLeft;
                return true;
            default:
                value = 0.0d;
                return false;
        }
    }
}
