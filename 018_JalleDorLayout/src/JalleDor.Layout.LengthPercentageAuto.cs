/*
 * Adds auto to the length-percentage shape and holds the shared resolution and debug formatting.
 * LengthPercentageAuto keeps auto in a separate flag so its all-zero default is 0px, and its
 * Resolve returns NaN for auto before calling LengthMath. LengthMath.Resolve turns a kind, value,
 * formula and basis into px or NaN for Dimension, LengthPercentage and LengthPercentageAuto.
 */
using System;

namespace JalleDor.Layout;

/// <summary>
/// <c>auto ∨ &lt;length-percentage&gt;</c>——用于 <c>width</c>/<c>height</c>/<c>margin</c>/
/// <c>inset</c> 等属性。默认值为 0px。
/// </summary>
public readonly struct LengthPercentageAuto : IEquatable<LengthPercentageAuto>
{
    private readonly LayoutCalc _calc;
    private readonly DimensionKind _kind;
    /// <summary>
    /// Kept apart from _kind so the zero-value struct stays a 0px length instead of auto.
    /// </summary>
    private readonly bool _isAuto;

    private LengthPercentageAuto(DimensionKind kind, float value, LayoutCalc calc, bool isAuto)
    {
        _kind = kind;
        Value = value;
        _calc = calc;
        _isAuto = isAuto;
    }

    /// <summary>
    /// Entry point for the conversion from LengthPercentage. The zero kind is normalised to Length,
    /// and auto is never set.
    /// </summary>
    internal static LengthPercentageAuto From(DimensionKind kind, float value, LayoutCalc calc) =>
        new LengthPercentageAuto(kind == default ? DimensionKind.Length : kind,
            value, calc, false);

    /// <summary>
    /// Reads the flag first, so Auto and Zero differ in Kind and therefore in Equals and
    /// GetHashCode.
    /// </summary>
    public DimensionKind Kind => _isAuto
        ? DimensionKind.Auto
        : _kind == default ? DimensionKind.Length : _kind;

    public float Value
    {
        get;
    }

    public LayoutCalc Calc => _calc;

    public bool IsAuto => _isAuto;

    public static LengthPercentageAuto Zero => default;
    public static LengthPercentageAuto Auto => new LengthPercentageAuto(DimensionKind.Auto, 0f, null, true);

    public static LengthPercentageAuto Px(float px) => new LengthPercentageAuto(DimensionKind.Length, px, null, false);

    public static LengthPercentageAuto Percent(float percent) =>
        new LengthPercentageAuto(DimensionKind.Percent, percent, null, false);

    public static LengthPercentageAuto Of(LayoutCalc calc) =>
        new LengthPercentageAuto(DimensionKind.Calc, 0f, calc ?? throw new ArgumentNullException(nameof(calc)), false);

    public static implicit operator LengthPercentageAuto(float px) => Px(px);

    /// <summary>
    /// <c>auto</c> 与不可求值的取值均归 <see cref="float.NaN"/>；
    /// 无穷大也按 NaN 返回，与 <c>ResolveOrNaN</c> 同形。
    /// </summary>
    internal float Resolve(float basis)
    {
        if (_isAuto)
            return float.NaN;
        // Example: Percent(25) with basis 200 gives 50; with a NaN basis, LengthMath gives NaN.
        float v = LengthMath.Resolve(Kind, Value, _calc, basis);
        return float.IsInfinity(v) ? float.NaN : v;
    }

    public bool Equals(LengthPercentageAuto other) =>
        Kind == other.Kind && Value.Equals(other.Value) && Equals(_calc, other._calc);

    public override bool Equals(object obj) => obj is LengthPercentageAuto o && Equals(o);

    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Value.GetHashCode(), _calc?.GetHashCode() ?? 0);

    public static bool operator ==(LengthPercentageAuto a, LengthPercentageAuto b) => a.Equals(b);
    public static bool operator !=(LengthPercentageAuto a, LengthPercentageAuto b) => !a.Equals(b);

    /// <summary>Debug 打点专用，不含渲染状态。</summary>
    public override string ToString() => LengthMath.Format(Kind, Value);
}

/// <summary>
/// 长度类取值共用的求值与格式化。
/// </summary>
internal static class LengthMath
{
    /// <summary><c>auto</c> / <c>min-content</c> / <c>max-content</c> / <c>fit-content</c> /
    /// <c>content</c> / <c>calc-size()</c>、不确定基数上的百分比以及基数不确定时含百分比的
    /// <c>calc()</c> 返回 <see cref="float.NaN"/>。
    /// </summary>
    public static float Resolve(DimensionKind kind, float value, LayoutCalc calc, float basis)
    {
        switch (kind)
        {
            case DimensionKind.Length:
                // Length values, like every other resolved number below, pass through
                // LayoutMath.Lim before being returned.
                return LayoutMath.Lim(value);
            case DimensionKind.Percent:
                // Example: 25% of 200 gives 25 × 0.01 × 200 = 50 before the limit.
                if (!float.IsNaN(basis))
                    return LayoutMath.Lim(value * 0.01f * basis);
                return float.NaN; // 基数不确定
            case DimensionKind.Calc:
                // 基数不确定且公式含百分比时无法求值。
                if (float.IsNaN(basis) && calc.HasPercentage)
                    return float.NaN;
                // A formula without percentages is still called when the basis is NaN, so it must
                // not depend on that basis.
                return LayoutMath.Lim(calc.Resolve(basis));
            case DimensionKind.MinContent:
            case DimensionKind.MaxContent:
            case DimensionKind.FitContent:
            case DimensionKind.Content:
            case DimensionKind.Auto:
            // CalcSize has no case of its own and lands here, so a Dimension of that kind always
            // resolves to NaN through this path.
            default:
                return float.NaN; // 关键字 / 无基数（auto）= NaN
        }
    }

    /// <summary>打点专用格式化——不参与布局计算。</summary>
    public static string Format(DimensionKind kind, float value)
    {
        // Calc and CalcSize print placeholders because no formula is passed in. Any kind without a
        // case prints auto.
        switch (kind)
        {
            case DimensionKind.Length:
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
            case DimensionKind.Percent:
                return value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
            case DimensionKind.Calc:
                return "calc(...)";
            case DimensionKind.CalcSize:
                return "calc-size(...)";
            case DimensionKind.MinContent:
                return "min-content";
            case DimensionKind.MaxContent:
                return "max-content";
            case DimensionKind.FitContent:
                return "fit-content";
            case DimensionKind.Content:
                return "content";
            default:
                return "auto";
        }
    }
}
