/*
 * Defines length formulas that turn a percentage basis, and for calc-size() also a size basis,
 * into px. LayoutCalc gives the one-argument Resolve and a HasPercentage flag that callers check
 * before resolving against an unknown (NaN) basis. LayoutCalcSize adds the size basis, and its
 * one-argument Resolve passes NaN as that basis. LinearCalcSize is the built-in linear formula
 * with value equality, so types that compare their formula with Equals treat identical linear
 * formulas as equal.
 */
using System;

namespace JalleDor.Layout;

/// <summary>
/// 长度公式：以百分比基数求值为具体长度（px）；所需基数不可用时结果为 NaN。
/// </summary>
public abstract class LayoutCalc
{
    /// <summary>
    /// 以百分比基数解析为具体长度（px）。
    /// </summary>
    public abstract float Resolve(float percentBasis);

    /// <summary>
    /// 公式是否依赖百分比基数。<see langword="false"/> 表示基数不确定时公式仍可求值。
    /// </summary>
    public virtual bool HasPercentage
    {
        // Defaults to true, the cautious answer: LengthMath.Resolve then returns NaN for a NaN
        // basis without calling Resolve.
        get => true;
    }
}

/// <summary>
/// <c>calc-size()</c> 公式：除百分比基数外还以尺寸基数求值。
/// </summary>
public abstract class LayoutCalcSize : LayoutCalc
{
    /// <summary>basis 的种类。</summary>
    public abstract CalcSizeBasis Basis { get; }

    /// <summary>不提供尺寸基数（<see cref="float.NaN"/>）地求值。</summary>
    public override float Resolve(float percentBasis) => Resolve(percentBasis, float.NaN);

    /// <summary>
    /// 以百分比基数与尺寸基数求值。
    /// </summary>
    public abstract float Resolve(float percentBasis, float sizeBasis);

    /// <summary>basis 的数值；默认 0。</summary>
    public virtual float BasisValue
    {
        get => 0f;
    }

    /// <summary><c>Basis == Calc</c> 时的 basis 公式；无则 <see langword="null"/>。</summary>
    public virtual LayoutCalc BasisCalc
    {
        get => null;
    }

    /// <summary>求值是否用到尺寸基数。</summary>
    public virtual bool UsesSize
    {
        get => true;
    }
}

/// <summary>
/// 内建的线性 calc-size 式：<c>offset</c> + <c>scale × 尺寸基数</c> + <c>percent × 百分比基</c>，
/// 尺寸基数经 <see cref="Resolve(float, float)"/> 注入。
/// 所需基数为 NaN 时结果为 NaN。
/// </summary>
public sealed class LinearCalcSize : LayoutCalcSize, IEquatable<LinearCalcSize>
{
    public LinearCalcSize(
        CalcSizeBasis basis,
        float scale = 1f,
        float offsetPx = 0f,
        float percent = 0f,
        float basisValue = 0f,
        LayoutCalc basisCalc = null)
    {
        Basis = basis;
        // 默认 basis 不用尺寸基数。
        Scale = basis == default ? 0f : scale;
        OffsetPx = offsetPx;
        Percent = percent;
        BasisValue = basisValue;
        BasisCalc = basisCalc;
    }

    public override CalcSizeBasis Basis
    {
        get;
    }

    public float Scale
    {
        get;
    }

    public float OffsetPx
    {
        get;
    }

    public float Percent
    {
        get;
    }

    /// <inheritdoc cref="LayoutCalcSize.BasisValue"/>
    public override float BasisValue
    {
        get;
    }

    /// <inheritdoc cref="LayoutCalcSize.BasisCalc"/>
    public override LayoutCalc BasisCalc
    {
        get;
    }

    /// <summary>
    /// True when a percentage can enter the result: a non-zero Percent, a Percent basis, or a Calc
    /// basis whose formula has one. A Calc basis with no formula counts as having one.
    /// </summary>
    public override bool HasPercentage =>
        Percent != 0f || (Basis == CalcSizeBasis.Percent) ||
        (Basis == CalcSizeBasis.Calc && (BasisCalc?.HasPercentage ?? true));

    /// <summary>
    /// basis 非默认且 scale ≠ 0。
    /// </summary>
    public override bool UsesSize => Scale != 0f && Basis != default;

    public override float Resolve(float percentBasis, float sizeBasis)
    {
        // Each term checks its basis only when it contributes, so a NaN basis for an unused term
        // does not spoil the result. Example: offset 10, scale 1, percent 50, size basis 200 and
        // percent basis 400 give 10 + 200 + 200 = 410; a NaN percent basis gives NaN.
        float total = OffsetPx;
        if (Scale != 0f)
        {
            if (float.IsNaN(sizeBasis))
                return float.NaN;
            total += sizeBasis * Scale;
        }

        if (Percent != 0f)
        {
            if (float.IsNaN(percentBasis))
                return float.NaN;
            total += percentBasis * (Percent * 0.01f);
        }

        return total;
    }

    /// <summary>
    /// BasisCalc is compared through object.Equals, so a nested LinearCalcSize compares by its
    /// fields.
    /// </summary>
    public bool Equals(LinearCalcSize other) =>
        other != null && Basis == other.Basis && Scale.Equals(other.Scale) &&
        OffsetPx.Equals(other.OffsetPx) && Percent.Equals(other.Percent) &&
        BasisValue.Equals(other.BasisValue) && Equals(BasisCalc, other.BasisCalc);

    public override bool Equals(object obj) => obj is LinearCalcSize o && Equals(o);

    /// <summary>
    /// Mixes the six fields in two groups of three because HashCodeCompat takes at most four
    /// values.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine(
        HashCodeCompat.Combine((int)Basis, Scale.GetHashCode(), OffsetPx.GetHashCode()),
        HashCodeCompat.Combine(Percent.GetHashCode(), BasisValue.GetHashCode(),
            BasisCalc?.GetHashCode() ?? 0));
}
