using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// What relative lengths resolve against: font sizes, the environment's viewport sizes,
/// an optional query container, line-height registers, font metrics and color scheme.
/// </summary>
public readonly struct LengthContext {
    /// <summary>Context without container sizes.</summary>
    public LengthContext(double fontSize, double rootFontSize, CssEnvironment environment)
        : this(fontSize, rootFontSize, environment, null, double.NaN, double.NaN) { }

    /// <summary>
    /// Container-aware context: <paramref name="containers"/> resolves
    /// <c>cqw/cqh/…</c>; without a container the viewport fallback applies.
    /// </summary>
    public LengthContext(double fontSize, double rootFontSize, CssEnvironment environment,
                         ContainerLengthSource? containers)
        : this(fontSize, rootFontSize, environment, containers, double.NaN, double.NaN) { }

    /// <summary>
    /// Register-aware context: <paramref name="lineHeight"/>/
    /// <paramref name="rootLineHeight"/> are the <c>lh</c>/<c>rlh</c>
    /// registers - NaN while unsettled.
    /// </summary>
    public LengthContext(
        double fontSize,
        double rootFontSize,
        CssEnvironment environment,
        ContainerLengthSource? containers,
        double lineHeight,
        double rootLineHeight
    )
        : this(fontSize, rootFontSize, environment, containers,
               lineHeight, rootLineHeight, null, null) { }

    /// <summary>
    /// Color scheme used by <see cref="ResolveColor"/>; null leaves colors unresolved.
    /// </summary>
    internal ColorSchemeSource? ColorScheme { get; }

    /// <summary>
    /// Resolves a color token against this context's color scheme.
    /// </summary>
    internal CssColor ResolveColor(CssColor color) =>
        color.DependsOnColorScheme && ColorScheme is { } scheme ? scheme.Resolve(color) : color;

    /// <summary>
    /// Every public constructor funnels into this one, so colorScheme and fontMetrics stay null
    /// unless an internal caller supplies them.
    /// </summary>
    internal LengthContext(double fontSize, double rootFontSize, CssEnvironment environment, ContainerLengthSource? containers, double lineHeight, double rootLineHeight, ColorSchemeSource? colorScheme, FontMetricsSource? fontMetrics = null)
    {
        FontMetrics = fontMetrics;
        FontSize = fontSize;
        RootFontSize = rootFontSize;
        // Environment is the only argument checked, because every viewport unit and the container
        // fallback dereference it. A default(LengthContext) skips this constructor and leaves
        // Environment null.
        Environment = environment ?? throw new ArgumentNullException(nameof(environment));
        Containers = containers;
        LineHeight = lineHeight;
        RootLineHeight = rootLineHeight;
        ColorScheme = colorScheme;
    }


    /// <summary>
    /// <see cref="FontMetricsSource"/>: a real font's measurements instead of the
    /// em fallbacks. Null keeps the fallback.
    /// </summary>
    internal FontMetricsSource? FontMetrics { get; }
    /// <summary>
    /// NaN means unsettled, and CssLength.ToPx then uses 1.2 × FontSize instead. Example: a 16px
    /// font gives 19.2px per lh.
    /// </summary>
    public double LineHeight { get; }
    /// <summary>
    /// NaN here falls back to 1.2 × RootFontSize for rlh in the same way.
    /// </summary>
    public double RootLineHeight { get; }
    /// <summary>Null when no ancestor is a query container: the sizes then fall back
    /// to the <see cref="CssEnvironment"/> viewport.</summary>
    public ContainerLengthSource? Containers { get; }
    public double FontSize { get; }
    public double RootFontSize { get; }
    public CssEnvironment Environment { get; }
}
