/*
 * Holds a sizing value as a kind, a number and an optional formula in one immutable struct.
 * Factory members build each kind. Resolve hands all three to LengthMath.Resolve, which yields px
 * or NaN; CalcSize has no case there, so that kind resolves to NaN. Equality compares all three,
 * using the formula's own Equals.
 */
using System;

namespace JalleDor.Layout;

/// <summary>
/// 尺寸属性的取值：<c>auto</c>、长度、百分比、<c>calc()</c>、<c>calc-size()</c>
/// 与 <c>min-content</c>/<c>max-content</c>/<c>fit-content</c>/<c>content</c> 关键字。
/// 默认值为 <see cref="Auto"/>。
/// </summary>
public readonly struct Dimension : IEquatable<Dimension>
{
    /// <summary>
    /// Formula for the Calc and CalcSize kinds. It is null for all others, because only Of and
    /// OfCalcSize pass one in.
    /// </summary>
    private readonly LayoutCalc _calc;

    /// <summary>
    /// Private, so each kind is paired only with the fields its factory sets: Value for Length and
    /// Percent, a formula for Calc and CalcSize.
    /// </summary>
    private Dimension(DimensionKind kind, float value, LayoutCalc calc)
    {
        Kind = kind;
        Value = value;
        _calc = calc;
    }

    public DimensionKind Kind
    {
        get;
    }

    /// <summary>
    /// Kind 为 <see cref="DimensionKind.Length"/> 时为绝对长度（px），为
    /// <see cref="DimensionKind.Percent"/> 时为百分比；其余种类零。
    /// </summary>
    public float Value
    {
        get;
    }

    /// <summary>Kind 为 Calc 或 CalcSize 时承载的公式；其余种类为 <see langword="null"/>。</summary>
    public LayoutCalc Calc
    {
        get => _calc;
    }

    /// <summary>Kind 为 <see cref="DimensionKind.CalcSize"/> 时承载的尺寸公式；
    /// 其余种类为 <see langword="null"/>。</summary>
    public LayoutCalcSize CalcSize
    {
        // The cast holds because only the OfCalcSize factories create this kind, and both store a
        // LayoutCalcSize.
        get => Kind == DimensionKind.CalcSize ? (LayoutCalcSize)_calc : null;
    }

    /// <summary>
    /// Relies on DimensionKind's zero value being Auto, so an uninitialised Dimension field also
    /// reads as auto.
    /// </summary>
    public static Dimension Auto => default; // Kind == Auto

    /// <summary><c>none</c>（与 <see cref="Auto"/> 同值）。</summary>
    public static Dimension None => default;

    public static Dimension MinContent => new Dimension(DimensionKind.MinContent, 0f, null);
    public static Dimension MaxContent => new Dimension(DimensionKind.MaxContent, 0f, null);
    public static Dimension FitContent => new Dimension(DimensionKind.FitContent, 0f, null);
    public static Dimension Content => new Dimension(DimensionKind.Content, 0f, null);

    public static Dimension Px(float px) => new Dimension(DimensionKind.Length, px, null);
    public static Dimension Percent(float percent) => new Dimension(DimensionKind.Percent, percent, null);

    /// <summary>
    /// CSS <c>calc()</c>——不可简化为长度或百分比的取值。
    /// 不含百分比的公式在基数不确定时仍可求值。
    /// </summary>
    public static Dimension Of(LayoutCalc calc) =>
        new Dimension(DimensionKind.Calc, 0f, calc ?? throw new ArgumentNullException(nameof(calc)));

    /// <summary>CSS <c>calc-size()</c>。</summary>
    public static Dimension OfCalcSize(LayoutCalcSize calcSize) =>
        new Dimension(DimensionKind.CalcSize, 0f,
            calcSize ?? throw new ArgumentNullException(nameof(calcSize)));

    /// <summary>以内建线性式 <see cref="LinearCalcSize"/> 构造 CSS <c>calc-size()</c>。</summary>
    public static Dimension OfCalcSize(
        CalcSizeBasis basis, float scale = 1f, float offsetPx = 0f,
        float percent = 0f, float basisValue = 0f, LayoutCalc basisCalc = null) =>
        new Dimension(DimensionKind.CalcSize, 0f,
            new LinearCalcSize(basis, scale, offsetPx, percent, basisValue, basisCalc));

    /// <summary>Kind 是否为 <c>auto</c>。</summary>
    public bool IsAuto => Kind == DimensionKind.Auto;

    /// <summary>px 数值隐式转换为长度。</summary>
    public static implicit operator Dimension(float px) => Px(px);

    /// <summary>
    /// 解析为具体尺寸（px）。<c>auto</c>、关键字、<c>calc-size()</c>、
    /// 不确定基数上的百分比与含百分比的 <c>calc()</c> 得 <c>NaN</c>。
    /// </summary>
    internal float Resolve(float basis) => LengthMath.Resolve(Kind, Value, _calc, basis);

    /// <summary>
    /// None and Auto are the same value, so they compare equal. A NaN Value still equals itself
    /// through float.Equals.
    /// </summary>
    public bool Equals(Dimension other) =>
        Kind == other.Kind && Value.Equals(other.Value) && Equals(_calc, other._calc);

    public override bool Equals(object obj) => obj is Dimension d && Equals(d);

    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, Value.GetHashCode(), _calc?.GetHashCode() ?? 0);

    public static bool operator ==(Dimension a, Dimension b) => a.Equals(b);
    public static bool operator !=(Dimension a, Dimension b) => !a.Equals(b);

    /// <summary>Debug 打点专用，不含渲染状态。</summary>
    public override string ToString() => LengthMath.Format(Kind, Value);
}
