using JalleDor.Foundation;

namespace JalleDor.Css.Values;

/// <summary>Specified <c>box-shadow</c> value: a comma-separated list of
/// shadows in written order. The layers are kept as syntactic trees; the
/// render-ready <see cref="Computed"/> list is memoised only while no layer
/// is context-dependent.</summary>
internal sealed class ShadowListValue : CssValue
{
    /// <summary>
    /// Feeds only the fixed context below, which is used just for layers that read nothing from it.
    /// </summary>
    private static readonly CssEnvironment s_defaultEnv = new();

    /// <summary>
    /// Empty list; the constructor maps it to ShadowList.None.
    /// </summary>
    public static readonly ShadowListValue None = new([]);

    public ShadowListValue(SpecifiedShadow[] shadows)
    {
        Shadows = shadows;
        // An empty list computes to the shared ShadowList.None, not to a new empty list.
        if (shadows.Length == 0)
            Computed = ShadowList.None;
        else if (shadows.All(static s =>
            !s.X.IsContextDependent && !s.Y.IsContextDependent &&
            (s.Blur is null || !s.Blur.IsContextDependent) &&
            (s.Spread is null || !s.Spread.IsContextDependent) &&
            !s.Color.DependsOnColorScheme))
        {
            // Any context works here: the check above has already excluded every layer that reads
            // one.
            var context = new LengthContext(16, 16, s_defaultEnv);
            // Blur is floored at 0, while offsets and spread keep their sign. An omitted blur or
            // spread is 0.
            Computed = new ShadowList(shadows.Select(s => new Shadow(
                CalcMath.Finite(s.X.Compute(in context).Px),
                CalcMath.Finite(s.Y.Compute(in context).Px),
                s.Blur is null ? 0 : Math.Max(0f, CalcMath.Finite(s.Blur.Compute(in context).Px)),
                s.Spread is null ? 0 : CalcMath.Finite(s.Spread.Compute(in context).Px),
                s.Color,
                s.Inset)).ToArray());
        }
    }

    /// <summary>
    /// Kept even when Computed is set, so the syntactic layers are always available.
    /// </summary>
    public SpecifiedShadow[] Shadows { get; }

    /// <summary>The render-ready shadows, or null when context-dependent.</summary>
    public ShadowList? Computed { get; }
}

/// <summary>One syntactic <c>&lt;shadow&gt;</c>.</summary>
/// <param name="X"><c>&lt;x-offset&gt;</c>.</param>
/// <param name="Y"><c>&lt;y-offset&gt;</c>.</param>
/// <param name="Blur"><c>&lt;blur-radius&gt;</c>, or null when omitted
/// (default <c>0</c>).</param>
/// <param name="Spread"><c>&lt;spread-distance&gt;</c>, or null when
/// omitted (default <c>0</c>).</param>
/// <param name="Color">Shadow color.</param>
/// <param name="Inset">An <c>inset</c> shadow.</param>
internal readonly struct SpecifiedShadow(CalcNode x, CalcNode y, CalcNode? blur, CalcNode? spread, CssColor color, bool inset)
{
    /// <summary><c>&lt;x-offset&gt;</c>.</summary>
    public CalcNode X { get; } = x;

    /// <summary><c>&lt;y-offset&gt;</c>.</summary>
    public CalcNode Y { get; } = y;

    /// <summary><c>&lt;blur-radius&gt;</c>, or null when omitted (default 0).</summary>
    public CalcNode? Blur { get; } = blur;

    /// <summary><c>&lt;spread-distance&gt;</c>, or null when omitted (default 0).</summary>
    public CalcNode? Spread { get; } = spread;

    /// <summary>Shadow color.</summary>
    public CssColor Color { get; } = color;

    /// <summary>An <c>inset</c> shadow.</summary>
    public bool Inset { get; } = inset;
}
