/*
 * Holds a length-percentage as a kind, a number and an optional calc formula, with no auto state.
 * Resolution goes through LengthMath.Resolve. The two internal wrappers differ only in how they
 * map a NaN or infinite result, and the implicit operators convert losslessly to
 * LengthPercentageAuto and Dimension.
 */
using System;

namespace JalleDor.Layout;

/// <summary>
/// <c>&lt;length-percentage&gt;</c>：长度、百分比或 <c>calc()</c>，不接受 <c>auto</c>。
/// 默认值为 0px。
///
/// <para>
/// 可为 <c>auto</c> 的取值见 <see cref="LengthPercentageAuto"/>。
/// </para>
/// </summary>
public readonly struct LengthPercentage : IEquatable<LengthPercentage>
{
    private readonly LayoutCalc _calc;
    /// <summary>
    /// Stored raw so that the all-zero default reads as Length through Kind. DimensionKind's zero
    /// value is Auto, which this type cannot hold.
    /// </summary>
    private readonly DimensionKind _kind;

    private LengthPercentage(DimensionKind kind, float value, LayoutCalc calc)
    {
        _kind = kind;
        Value = value;
        _calc = calc;
    }

    /// <summary>
    /// Normalising here lets default and Px(0) compare equal, because Equals and GetHashCode use
    /// Kind.
    /// </summary>
    public DimensionKind Kind => _kind == default ? DimensionKind.Length : _kind;

    /// <summary>原始值（px 或百分比）；<see cref="Kind"/> 为 Calc 时恒为 0，查询 <see cref="Calc"/>。</summary>
    public float Value
    {
        get;
    }

    public LayoutCalc Calc => _calc;

    /// <summary>零长度——<c>padding-*</c> / <c>border-*-width</c> 等的初值。</summary>
    public static LengthPercentage Zero => default; // Length, 0

    public static LengthPercentage Px(float px) => new LengthPercentage(DimensionKind.Length, px, null);

    public static LengthPercentage Percent(float percent) =>
        new LengthPercentage(DimensionKind.Percent, percent, null);

    public static LengthPercentage Of(LayoutCalc calc) =>
        new LengthPercentage(DimensionKind.Calc, 0f, calc ?? throw new ArgumentNullException(nameof(calc)));

    public static implicit operator LengthPercentage(float px) => Px(px);

    /// <summary>
    /// 无损转换为 <see cref="LengthPercentageAuto"/>。
    /// </summary>
    public static implicit operator LengthPercentageAuto(LengthPercentage v) =>
        LengthPercentageAuto.From(v.Kind, v.Value, v._calc);

    /// <summary>
    /// 无损转换为 <see cref="Dimension"/>（Length、Percent、Calc）。
    /// </summary>
    public static implicit operator Dimension(LengthPercentage v)
    {
        switch (v.Kind)
        {
            case DimensionKind.Percent: return Dimension.Percent(v.Value);
            case DimensionKind.Calc: return Dimension.Of(v._calc);
            default: return Dimension.Px(v.Value);
        }
    }

    /// <summary>解析为 px；不可确定值为 NaN，无穷大也按 NaN 返回。</summary>
    internal float ResolveOrNaN(float basis)
    {
        float resolve = LengthMath.Resolve(Kind, Value, _calc, basis);
        return float.IsInfinity(resolve) ? float.NaN : resolve;
    }

    /// <summary>解析为 px；NaN 与无穷大按 0 返回。</summary>
    internal float ResolveOrZero(float basis)
    {
        // Example: 50% against a NaN basis resolves to NaN. This method then returns 0, while
        // ResolveOrNaN returns NaN.
        float resolve = LengthMath.Resolve(Kind, Value, _calc, basis);
        return float.IsNaN(resolve) || float.IsInfinity(resolve) ? 0 : resolve;
    }

    /// <summary>
    /// The formula is compared through object.Equals, so two Calc values are equal when their
    /// formulas are.
    /// </summary>
    public bool Equals(LengthPercentage other) =>
        Kind == other.Kind && Value.Equals(other.Value) && Equals(_calc, other._calc);

    public override bool Equals(object obj) => obj is LengthPercentage o && Equals(o);

    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Value.GetHashCode(), _calc?.GetHashCode() ?? 0);

    public static bool operator ==(LengthPercentage a, LengthPercentage b) => a.Equals(b);
    public static bool operator !=(LengthPercentage a, LengthPercentage b) => !a.Equals(b);

    /// <summary>Debug 打点专用，不含渲染状态。</summary>
    public override string ToString() => LengthMath.Format(Kind, Value);
}
