using System;

namespace JalleDor.Css.Values;

/// <summary>Computed aspect-ratio (CSS Sizing & Box Sizing 4 §6): auto and/or a W/H preferred ratio, resolved against the natural ratio at used-value time.</summary>
public readonly struct AspectRatioValue : IEquatable<AspectRatioValue>
{
    /// <summary>
    /// False only in the default instance, so default(AspectRatioValue) is Auto with no ratio, and
    /// IsAuto, Ratio and ToString all take their no-ratio paths.
    /// </summary>
    private readonly bool _hasRatio;
    private readonly bool _autoWithRatio;

    /// <summary>
    /// Every constructed value has a ratio, even with auto false. A zero, NaN or negative dimension
    /// is kept as 0, which makes Ratio null.
    /// </summary>
    public AspectRatioValue(bool auto, float width, float height)
    {
        _hasRatio = true;
        _autoWithRatio = auto;
        Width = Clean(width);
        Height = Clean(height);
    }

    public static AspectRatioValue Auto => default;

    /// <summary>True when auto or with no ratio.</summary>
    public bool IsAuto => !_hasRatio || _autoWithRatio;

    public bool HasRatio => _hasRatio;
    public float Width { get; }
    public float Height { get; }

    /// <summary>Resolved preferred ratio (zero-dimension/NaN/inf guarded), ignoring auto.</summary>
    public float? Ratio
    {
        get
        {
            // Zero dimensions, including NaN or negatives cleaned to 0, give no ratio rather than
            // dividing by zero.
            if (!_hasRatio || Width <= 0f || Height <= 0f) { return null; }
            var r = Width / Height;
            // Extreme operands are rejected: MaxValue / 0.5 overflows to infinity, and a tiny
            // width over a huge height underflows to 0.
            return r <= 0f || float.IsInfinity(r) ? null : r;
        }
    }

    /// <summary>Used ratio: auto-with-ratio prefers the element's natural ratio when present; otherwise the preferred ratio, falling back to the natural ratio; null = no ratio.</summary>
    public float? Resolve(float? naturalRatio)
    {
        // An auto value with a ratio ("auto 16 / 9") yields to the natural ratio and uses its own
        // ratio only when the natural ratio is null.
        if (_autoWithRatio && naturalRatio.HasValue) { return naturalRatio; }
        // With no usable preferred ratio, including the default Auto, the natural ratio is used as
        // is, and it may be null.
        return Ratio ?? naturalRatio;
    }

    /// <summary>
    /// NaN and negatives, -infinity included because v &lt; 0 is tested first, become 0; +infinity
    /// becomes float.MaxValue. For example, -3 → 0 and +∞ → MaxValue.
    /// </summary>
    private static float Clean(float v) => float.IsNaN(v) || v < 0f ? 0f : float.IsInfinity(v) ? float.MaxValue : v;

    /// <summary>
    /// The dimensions are compared rather than the ratio, so 4 / 2 and 2 / 1 are not equal.
    /// </summary>
    public bool Equals(AspectRatioValue other) => _hasRatio == other._hasRatio && _autoWithRatio == other._autoWithRatio && Width.Equals(other.Width) && Height.Equals(other.Height);
    public override bool Equals(object? obj) => obj is AspectRatioValue other && Equals(other);
    /// <summary>
    /// Both flags are packed into bits 0 and 1 so all four flag combinations hash differently.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine((_hasRatio ? 1 : 0) | (_autoWithRatio ? 2 : 0), Width.GetHashCode(), Height.GetHashCode());
    public static bool operator ==(AspectRatioValue a, AspectRatioValue b) => a.Equals(b);
    public static bool operator !=(AspectRatioValue a, AspectRatioValue b) => !a.Equals(b);

    public override string ToString()
    {
        if (!_hasRatio) { return "auto"; }
        var r = ValueText.Number(Width) + " / " + ValueText.Number(Height);
        return _autoWithRatio ? "auto " + r : r;
    }
}

/// <summary>Unresolved &lt;position&gt;: x/y components as calc nodes (CSS Values 4 §4.6).</summary>
internal sealed class PositionSpecifiedValue : CssValue
{
    public PositionSpecifiedValue(CalcNode? x, CalcNode? y)
    {
        X = x;
        Y = y;
    }

    public CalcNode? X { get; }
    public CalcNode? Y { get; }
}

/// <summary>Specified aspect-ratio (CSS Sizing & Box Sizing 4 §6): auto flag plus optional width/height ratio terms.</summary>
internal sealed class AspectRatioSpecifiedValue : CssValue
{
    public AspectRatioSpecifiedValue(bool auto, CalcNode? width, CalcNode? height)
    {
        IsAuto = auto;
        Width = width;
        Height = height;
    }

    public static readonly AspectRatioSpecifiedValue Auto = new(true, null, null);

    public bool IsAuto { get; }
    public CalcNode? Width { get; }
    public CalcNode? Height { get; }
}
