
namespace JalleDor.Css.Values;

/// <summary>Shared resolved font facts behind cap/ic/ch/ex units.</summary>
public readonly struct CssFontMetrics(double xHeight, double zeroAdvance, double capHeight, double ideographicAdvance, double ascent = double.NaN)
{
    /// <summary>All NaN — every axis falls back.</summary>
    public static CssFontMetrics Unknown { get; } = new(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);

    /// <summary>
    /// NaN marks an unknown axis. Unknown sets all five to NaN, and a four-argument construction
    /// leaves Ascent NaN.
    /// </summary>
    public double XHeight { get; } = xHeight;

    public double ZeroAdvance { get; } = zeroAdvance;

    public double CapHeight { get; } = capHeight;

    public double IdeographicAdvance { get; } = ideographicAdvance;

    /// <summary>The font ascent; NaN when unknown.</summary>
    public double Ascent { get; } = ascent;
}

/// <summary>The engine boundary of the resolution: family, weight, style and size in,
/// font facts out.</summary>
public abstract class CssFontMetricsProvider
{
    /// <summary>Measure one line of CSS font facts for a family/style pair.</summary>
    public abstract CssFontMetrics GetMetrics(FontFamilyList families, float weight, CssFontStyle style, float fontSize);
}
