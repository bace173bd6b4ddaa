/*
 * Computes the in-between and summed values of CSS properties for animations and transitions. The
 * boxed public Interpolate unwraps both endpoints into AnimatedValue and calls the internal
 * Interpolate. That method tries TryInterpolateCore and, when it fails, falls back to Discrete,
 * which picks one endpoint. TryInterpolateCore sends sizing properties under interpolate-size
 * allow-keywords to Size and everything else to AnimationDispatch. Most per-type helpers share the
 * shape (a, b, progress or accumulate, nonNegative, out result) and return whether a real blend
 * was produced; length math goes through Combine and LinearAccumulator. Everything is static and
 * holds no mutable state.
 */
using System;
using JalleDor.Css.Values;
using Math = System.Math;

namespace JalleDor.Css.Animation;

/// <summary>
/// Per-property math behind CSS animations and transitions.  Given a property
/// id, its used <c>from</c>/<c>to</c> values and a progress value, produces
/// the used value halfway (or wherever) between them, in the spec's
/// "by computed value type" sense.
/// </summary>
public static class CssInterpolation
{
    /// <summary>
    /// Exclusive upper bound on property ids. Interpolate throws for an id at or above it, and
    /// IsInterpolable reports such ids as false before it asks AnimationDispatch.
    /// </summary>
    private const ushort PropertyIdCount = 237;

    /// <summary>
    /// Interpolates boxed used values of the same property.
    /// </summary>
    public static bool Interpolate(CssPropertyId id, object from, object to, double progress, out object result)
        => Interpolate(id, from, to, progress, CssInterpolateSize.NumericOnly, out result);

    /// <summary>
    /// Interpolates two boxed used values, honouring <c>interpolate-size</c>
    /// for the size properties.
    /// </summary>
    public static bool Interpolate(CssPropertyId id, object from, object to,
        double progress, CssInterpolateSize interpolateSize, out object result)
    {
        // Null endpoints throw instead of falling back. The id range check runs after both null
        // checks, so a null endpoint is reported even when the id is also out of range.
        if (from is null) throw new ArgumentNullException(nameof(from));
        if (to is null) throw new ArgumentNullException(nameof(to));
        if ((ushort)id >= PropertyIdCount) throw new ArgumentOutOfRangeException(nameof(id));
        var a = AnimatedValue.FromObject(from);
        var b = AnimatedValue.FromObject(to);
        AnimatedValue r;
        // The bool only tells which path produced the value; r is always assigned, by the discrete
        // fallback when the smooth path fails, so result is never left unset.
        var used = Interpolate(id, in a, in b, progress, interpolateSize, out r);
        result = r.Value;
        return used;
    }

    /// <remarks>Internal unboxed form used by batch animation evaluation.</remarks>
    internal static bool Interpolate(CssPropertyId id, in AnimatedValue from, in AnimatedValue to, double progress,
        CssInterpolateSize interpolateSize, out AnimatedValue result)
    {
        // A property-specific blend is tried first. If it declines, Discrete overwrites whatever
        // TryInterpolateCore left in result, so callers always get a usable value and false marks
        // an endpoint snap.
        if (TryInterpolateCore(id, in from, in to, progress, interpolateSize, out result)) return true;
        result = Discrete(id, in from, in to, progress);
        return false;
    }

    /// <summary>
    /// Only these seven sizing ids can take the allow-keywords branch in TryInterpolateCore and
    /// TryAddCore. Every other id goes to AnimationDispatch even when interpolate-size is
    /// allow-keywords.
    /// </summary>
    internal static bool SupportsIntrinsicSizeInterpolation(CssPropertyId id)
        => id is CssPropertyId.Width or CssPropertyId.Height or CssPropertyId.MinWidth
            or CssPropertyId.MaxWidth or CssPropertyId.MinHeight or CssPropertyId.MaxHeight
            or CssPropertyId.FlexBasis;

    /// <summary>
    /// The size branch needs allow-keywords, a supported id and SizeValue on both sides. If either
    /// endpoint is not a SizeValue, the call drops through to AnimationDispatch as usual.
    /// </summary>
    internal static bool TryInterpolateCore(CssPropertyId id, in AnimatedValue from, in AnimatedValue to, double progress,
        CssInterpolateSize interpolateSize, out AnimatedValue result)
    {
        // interpolate-size: allow-keywords ⇒ size-aware path for size properties
        if (interpolateSize == CssInterpolateSize.AllowKeywords
            && SupportsIntrinsicSizeInterpolation(id)
            && from.TryGetValue(out SizeValue sa)
            && to.TryGetValue(out SizeValue sb))
        {
            // With allowKeywords, keyword sizes such as auto are turned into calc-size forms, so
            // auto to 200px can blend. This fails only when the two bases cannot merge, for
            // example min-content against max-content.
            if (Size(sa, sb, progress, nonNegative: true, allowKeywords: true, out SizeValue s2))
            {
                result = new AnimatedValue(s2);
                return true;
            }
            // Once the size branch is entered, a failed Size does not retry through
            // AnimationDispatch. The false return makes the caller apply Discrete.
            result = from;
            return false;
        }
        return AnimationDispatch.TryInterpolate(id, in from, in to, progress, out result);
    }

    /// <summary>
    /// Same gate as TryInterpolateCore, but it routes to SizeAdd for additive and accumulative
    /// composition.
    /// </summary>
    internal static bool TryAddCore(CssPropertyId id, in AnimatedValue from, in AnimatedValue to, bool accumulate,
        CssInterpolateSize interpolateSize, out AnimatedValue result)
    {
        if (interpolateSize == CssInterpolateSize.AllowKeywords
            && SupportsIntrinsicSizeInterpolation(id)
            && from.TryGetValue(out SizeValue sa)
            && to.TryGetValue(out SizeValue sb))
        {
            if (SizeAdd(sa, sb, accumulate, nonNegative: true, allowKeywords: true, out SizeValue s2))
            {
                result = new AnimatedValue(s2);
                return true;
            }
            // On failure the second operand is kept, matching the Add helpers below, which leave b
            // in result.
            result = to;
            return false;
        }
        return AnimationDispatch.TryAdd(id, in from, in to, accumulate, out result);
    }

    /// <summary>Whether <paramref name="id"/> is animatable with this helper, i.e. a non-discrete property.</summary>
    public static bool IsInterpolable(CssPropertyId id)
        => (ushort)id < PropertyIdCount && AnimationDispatch.IsInterpolable(id);

    /// <summary>The discrete (two-value or endpoint) result at progress <paramref name="p"/> in [0, 1].</summary>
    internal static AnimatedValue Discrete(CssPropertyId id, in AnimatedValue from, in AnimatedValue to, double p)
    {
        // The special display rule applies only when exactly one side is none. Block to none at
        // p=0.7 still returns block (from), and none to block at p=0.1 already returns block (to),
        // so the non-none value shows across the whole open interval.
        if (id == CssPropertyId.Display
            && from.TryGetEnum(out CssDisplay da) && to.TryGetEnum(out CssDisplay db)
            && (da == CssDisplay.None) != (db == CssDisplay.None))
        {
            if (p <= 0) return from;
            if (p >= 1) return to;
            return db == CssDisplay.None ? from : to;
        }
        // Every other discrete pair flips at the midpoint, and p=0.5 itself already yields to.
        // This includes display pairs where both sides or neither side is none.
        return p < 0.5 ? from : to;
    }

    /// <summary>
    /// The blend is unclamped, so eased progress outside [0, 1] extrapolates: Lerp(10, 20, 1.5) is
    /// 10 + 10 × 1.5 = 25. The helpers below apply their own ranges afterwards.
    /// </summary>
    private static double Lerp(double a, double b, double p) => a + (b - a) * p;

    /// <summary>
    /// The blend runs in double, and the optional clamp to zero is applied before the value goes
    /// through CalcMath.Finite. The method always returns true, so plain float properties never
    /// fall back to Discrete.
    /// </summary>
    internal static bool Float(float a, float b, double p, bool nonNegative, out float result)
    {
        double v = Lerp(a, b, p);
        if (nonNegative && v < 0.0) v = 0.0;
        result = CalcMath.Finite(v);
        return true;
    }

    /// <summary>
    /// Add and accumulate give the same plain sum here because accumulate is not read. With
    /// nonNegative, -3 + 1 becomes 0.
    /// </summary>
    internal static bool FloatAdd(float a, float b, bool accumulate, bool nonNegative, out float result)
    {
        double v = (double)a + b;
        if (nonNegative && v < 0.0) v = 0.0;
        result = CalcMath.Finite(v);
        return true;
    }

    /// <summary>
    /// The blend is clamped to [0, 1] whatever nonNegative says, so an overshooting easing cannot
    /// leave that range: Lerp(0.2, 0.8, 1.5) = 1.1 becomes 1.
    /// </summary>
    internal static bool Alpha(float a, float b, double p, bool nonNegative, out float result)
    { result = (float)CalcMath.Clamp(Lerp(a, b, p), 0.0, 1.0); return true; }

    /// <summary>
    /// A sum past the range saturates, so 0.7 + 0.6 = 1.3 gives 1.
    /// </summary>
    internal static bool AlphaAdd(float a, float b, bool accumulate, bool nonNegative, out float result)
    { result = (float)CalcMath.Clamp((double)a + b, 0.0, 1.0); return true; }

    /// <summary>
    /// Font weight stays in [1, 1000]: Lerp(100, 900, -0.5) = -300 is clamped up to 1.
    /// </summary>
    internal static bool FontWeight(float a, float b, double p, bool nonNegative, out float result)
    { result = (float)CalcMath.Clamp(Lerp(a, b, p), 1.0, 1000.0); return true; }

    internal static bool FontWeightAdd(float a, float b, bool accumulate, bool nonNegative, out float result)
    { result = (float)CalcMath.Clamp((double)a + b, 1.0, 1000.0); return true; }

    /// <summary>
    /// Rounds halves upward rather than away from zero, so 2.5 gives 3 and -2.5 gives -2. Results
    /// beyond the int range saturate instead of wrapping.
    /// </summary>
    private static int RoundInt(double v)
    {
        v = Math.Floor(v + 0.5);
        return v > int.MaxValue ? int.MaxValue : v < int.MinValue ? int.MinValue : (int)v;
    }

    /// <summary>
    /// Rounding comes before the optional zero clamp. Lerp(1, 4, 0.5) = 2.5 rounds to 3, and
    /// Lerp(-4, 2, 0.25) = -2.5 rounds to -2 and then clamps to 0 when nonNegative is set.
    /// </summary>
    internal static bool Integer(int a, int b, double p, bool nonNegative, out int result)
    {
        result = RoundInt(Lerp(a, b, p));
        if (nonNegative && result < 0) result = 0;
        return true;
    }

    /// <summary>
    /// The sum is taken in double, so int.MaxValue + 1 saturates to int.MaxValue through RoundInt
    /// instead of overflowing. Neither accumulate nor nonNegative is read.
    /// </summary>
    internal static bool IntegerAdd(int a, int b, bool accumulate, bool nonNegative, out int result)
    {
        result = RoundInt((double)a + b); return true;
    }

    /// <summary>
    /// Auto on either side is not blendable. The method leaves a and returns false so the caller's
    /// discrete rule decides.
    /// </summary>
    internal static bool IntegerOrAuto(IntegerOrAuto a, IntegerOrAuto b, double p, bool nonNegative, out IntegerOrAuto result)
    {
        if (a.IsAuto || b.IsAuto) { result = a; return false; }
        result = new IntegerOrAuto(RoundInt(Lerp(a.Value, b.Value, p)));
        return true;
    }

    /// <summary>
    /// The additive form keeps b when either side is auto.
    /// </summary>
    internal static bool IntegerOrAutoAdd(IntegerOrAuto a, IntegerOrAuto b, bool accumulate, bool nonNegative, out IntegerOrAuto result)
    {
        if (a.IsAuto || b.IsAuto) { result = b; return false; }
        result = new IntegerOrAuto(RoundInt((double)a.Value + b.Value)); return true;
    }

    /// <summary>
    /// When neither side is visible, the pair is handed to the discrete rule. Otherwise the
    /// endpoints hold at p ≤ 0 and p ≥ 1 and the whole interior is visible: hidden to visible at
    /// p=0.01 is already visible, and visible to collapse at p=0.99 is still visible.
    /// </summary>
    internal static bool Visibility(CssVisibility a, CssVisibility b, double p, bool nonNegative,
        out CssVisibility result)
    {
        if (a != CssVisibility.Visible && b != CssVisibility.Visible) { result = a; return false; }
        result = p <= 0 ? a : p >= 1 ? b : CssVisibility.Visible;
        return true;
    }

    /// <summary>Weighted sum of two mutually-linear <see cref="Values.LengthPercentage"/> components, folding calcs linearly.</summary>
    internal static LengthPercentage Combine(LengthPercentage a, double wa, LengthPercentage b, double wb)
    {
        // The fast path runs when neither side carries calc. Length and percentage parts are
        // weighted separately: Combine(10px, 0.75, 50%, 0.25) gives 7.5px + 12.5%. The percentage
        // flag stays set if either input had one, even when its weighted part is zero.
        if (a.Calc is null && b.Calc is null)
            return Values.LengthPercentage.Linear(CalcMath.Finite(a.Length * wa + b.Length * wb),
                                           CalcMath.Finite(a.Percentage * wa + b.Percentage * wb),
                                           a.HasPercentage || b.HasPercentage);
        // If either side is a calc, both are flattened into one linear sum. Plain parts add into a
        // single leaf, and equal non-linear sub-expressions share one weight.
        LinearAccumulator acc = default;
        acc.Add(a, wa);
        acc.Add(b, wb);
        return acc.Build();
    }

    /// <summary>
    /// A plain value becomes a single Leaf holding its px and percent parts, so it can be nested
    /// inside calc or calc-size trees.
    /// </summary>
    private static CalcExpression ToExpression(LengthPercentage v)
        => v.Calc ?? new CalcExpression.Leaf(v.Length, v.Percentage);

    /// <summary>
    /// A pure length simply clamps to 0px. A length-percentage with both parts non-negative is kept
    /// as is. Any other value, such as 20% − 10px or a calc, has a sign that depends on the
    /// percentage basis, so it is wrapped as max(value, 0px) to be resolved later.
    /// </summary>
    private static LengthPercentage ClampNonNegative(LengthPercentage v)
    {
        if (v.Calc is null)
        {
            if (!v.HasPercentage)
                return v.Length < 0 ? Values.LengthPercentage.FromPx(0f) : v;
            if (v.Length >= 0 && v.Percentage >= 0)
                return v;
        }
        // An existing max(_, 0px) is already clamped; do not reclamp it.
        else if (v.Calc is CalcExpression.MinMax { IsMin: false, Arguments.Count: 2 } max
                 && max.Arguments[1] is CalcExpression.Leaf { Px: 0, Percent: 0 })
        {
            return v;
        }
        // Only the outermost node is inspected for an existing max(_, 0px). A clamp nested deeper
        // does not stop a new wrapper from being added.
        return Values.LengthPercentage.FromCalc(new CalcExpression.MinMax(false,
            new[] { ToExpression(v), new CalcExpression.Leaf(0, 0) }));
    }

    /// <summary>
    /// Equal endpoints return a unchanged, so an identical calc is not rebuilt as (1−p)·e + p·e.
    /// With nonNegative set, the clamp runs whenever p leaves [0, 1], or inside [0, 1] when the
    /// result is a plain negative length. LerpLength(0px, 100px, -0.2, true) gives −20px, which
    /// clamps to 0px.
    /// </summary>
    internal static LengthPercentage LerpLength(LengthPercentage a, LengthPercentage b, double p, bool nonNegative)
    {
        if (a.Equals(b)) return a;
        var r = Combine(a, 1 - p, b, p);
        return !nonNegative || !(p < 0) && !(p > 1)
               && (r.Calc is not null || !(r.Length < 0) || r.HasPercentage)
            ? r
            : ClampNonNegative(r);
    }

    /// <summary>
    /// The method always succeeds because Combine can express any pair, falling back to calc when
    /// needed.
    /// </summary>
    internal static bool LengthPercentage(LengthPercentage a, LengthPercentage b, double p, bool nonNegative, out LengthPercentage result)
    { result = LerpLength(a, b, p, nonNegative); return true; }

    /// <summary>
    /// This is a plain weight-1 sum; accumulate is not read. With nonNegative the sum always goes
    /// through ClampNonNegative, which leaves values that are provably non-negative untouched.
    /// </summary>
    internal static bool LengthPercentageAdd(LengthPercentage a, LengthPercentage b, bool accumulate, bool nonNegative, out LengthPercentage result)
    {
        result = Combine(a, 1, b, 1);
        if (nonNegative) result = ClampNonNegative(result);
        return true;
    }

    /// <summary>
    /// With keywords off, a pair such as auto and 100px blends only if one side is already
    /// calc-size; otherwise it fails.
    /// </summary>
    internal static bool Size(SizeValue a, SizeValue b, double p, bool nonNegative, out SizeValue result)
        => Size(a, b, p, nonNegative, allowKeywords: false, out result);

    /// <summary>
    /// Two plain length-percentages use LerpLength. Any other pair is mapped to
    /// basis-plus-expression form, the two bases are merged, and the expressions are blended. Auto
    /// to 200px at p=0.25 becomes a calc-size with basis auto, whose expression CombineExpressions
    /// builds from the size keyword at weight 0.75 and 200px at weight 0.25.
    /// </summary>
    internal static bool Size(SizeValue a, SizeValue b, double p, bool nonNegative, bool allowKeywords, out SizeValue result)
    {
        if (a.IsLengthPercentage && b.IsLengthPercentage)
        {
            result = SizeValue.From(LerpLength(a.Value, b.Value, p, nonNegative));
            return true;
        }
        // Without allowKeywords and with no calc-size side, keyword pairs stay discrete.
        if (!a.IsCalcSize && !b.IsCalcSize && !allowKeywords) { result = a; return false; }

        if (!TryAsCalcSize(a, out var ba, out var ea) || !TryAsCalcSize(b, out var bb, out var eb)
            || !TryMergeBasis(ba, bb, out var merged)) { result = a; return false; }
        // These endpoint shortcuts run only after the bases have merged. At p=0, p=1 or for equal
        // values, the original keyword or value comes back unchanged rather than wrapped in
        // calc-size.
        if (a.Equals(b) || p == 0) { result = a; return true; }
        if (p == 1) { result = b; return true; }
        var expr = CalcSizeValue.CombineExpressions(ea, 1 - p, eb, p);
        // Unlike LerpLength, the clamp is applied only when extrapolating outside [0, 1].
        if (nonNegative && (p < 0 || p > 1))
            expr = ClampCalcSizeNonNegative(expr);
        // TryAsCalcSize never yields a LengthPercentage basis, so merged is always Any or a
        // keyword basis, and the second constructor argument is left at default.
        result = SizeValue.FromCalcSize(new CalcSizeValue(merged, default, expr));
        return true;
    }

    internal static bool SizeAdd(SizeValue a, SizeValue b, bool accumulate, bool nonNegative, out SizeValue result)
        => SizeAdd(a, b, accumulate, nonNegative, allowKeywords: false, out result);

    /// <summary>
    /// This mirrors Size with weights 1 and 1, and failures keep b. When nonNegative is set, the
    /// summed calc-size expression is always clamped, not just on extrapolation.
    /// </summary>
    internal static bool SizeAdd(SizeValue a, SizeValue b, bool accumulate, bool nonNegative, bool allowKeywords, out SizeValue result)
    {
        if (a.IsLengthPercentage && b.IsLengthPercentage)
        {
            LengthPercentageAdd(a.Value, b.Value, accumulate, nonNegative, out var r);
            result = SizeValue.From(r);
            return true;
        }
        if (!a.IsCalcSize && !b.IsCalcSize && !allowKeywords) { result = b; return false; }
        if (!TryAsCalcSize(a, out var ba, out var ea) || !TryAsCalcSize(b, out var bb, out var eb)
            || !TryMergeBasis(ba, bb, out var merged)) { result = b; return false; }
        var expr = CalcSizeValue.CombineExpressions(ea, 1, eb, 1);
        if (nonNegative)
            expr = ClampCalcSizeNonNegative(expr);
        result = SizeValue.FromCalcSize(new CalcSizeValue(merged, default, expr));
        return true;
    }

    /// <summary>
    /// Each size becomes a basis and an expression over the size placeholder. A plain length has
    /// basis Any and is its own expression. Each keyword uses itself as the basis with the bare
    /// size keyword as the expression. A calc-size passes through as is. Any other SizeKind fails.
    /// </summary>
    private static bool TryAsCalcSize(SizeValue v, out CalcSizeBasisKind basis, out CalcExpression? expr)
    {
        switch (v.Kind)
        {
            case SizeKind.LengthPercentage:
                basis = CalcSizeBasisKind.Any;
                expr = ToExpression(v.Value);
                return true;
            case SizeKind.Auto:
                basis = CalcSizeBasisKind.Auto;
                expr = CalcExpression.SizeKeyword.Instance;
                return true;
            case SizeKind.MinContent:
                basis = CalcSizeBasisKind.MinContent;
                expr = CalcExpression.SizeKeyword.Instance;
                return true;
            case SizeKind.MaxContent:
                basis = CalcSizeBasisKind.MaxContent;
                expr = CalcExpression.SizeKeyword.Instance;
                return true;
            case SizeKind.FitContent:
                basis = CalcSizeBasisKind.FitContent;
                expr = CalcExpression.SizeKeyword.Instance;
                return true;
            case SizeKind.Content:
                basis = CalcSizeBasisKind.Content;
                expr = CalcExpression.SizeKeyword.Instance;
                return true;
            case SizeKind.CalcSize:
                CalcSizeValue csv = v.CalcSize;
                if (csv.BasisKind == CalcSizeBasisKind.LengthPercentage)
                {
                    // Substitute the <length-percentage> basis for `size`
                    // and treat the result as the `any` basis.
                    basis = CalcSizeBasisKind.Any;
                    expr = CalcSizeValue.SubstituteSize(csv.Expression,
                        ToExpression(csv.BasisLength));
                    return true;
                }
                basis = csv.BasisKind;
                expr = csv.Expression;
                return true;
            default:
                basis = CalcSizeBasisKind.Any;
                expr = null;
                return false;
        }
    }

    /// <summary>
    /// Equal bases merge trivially, and Any adopts the other side, so Any with Auto gives Auto. Two
    /// different non-Any bases, such as Auto and MinContent, cannot merge, and the caller fails.
    /// </summary>
    private static bool TryMergeBasis(CalcSizeBasisKind a, CalcSizeBasisKind b, out CalcSizeBasisKind merged)
    {
        if (a == b) { merged = a; return true; }
        // An `any` basis takes on the other side's basis.
        if (a == CalcSizeBasisKind.Any) { merged = b; return true; }
        if (b == CalcSizeBasisKind.Any) { merged = a; return true; }
        merged = CalcSizeBasisKind.Any;
        return false;
    }

    private static CalcExpression ClampCalcSizeNonNegative(CalcExpression expr)
    {
        // With no size and no percentage term the expression is a constant. EvaluateCore(0, 0)
        // decides its sign: a negative result is replaced by a 0 leaf, and a non-negative one is
        // kept.
        if (!expr.HasSize && !expr.HasPercentage)
            return expr.EvaluateCore(0, 0) < 0
                ? new CalcExpression.Leaf(0, 0)
                : expr;
        // `max(x, 0px)`  cannot be evaluated without knowing `size`/percentage
        // bases, but the expression can be preserved. Do not recursively
        // reclamp existing `max(_, 0px)` expressions.
        if (expr is CalcExpression.MinMax { IsMin: false, Arguments.Count: 2 } max
            && max.Arguments[1] is CalcExpression.Leaf { Px: 0, Percent: 0 })
            return expr;
        return new CalcExpression.MinMax(false,
            new[] { expr, new CalcExpression.Leaf(0, 0) });
    }

    /// <summary>
    /// Both corner components are clamped to non-negative by passing true, whatever the nonNegative
    /// argument says, so overshoot never produces a negative radius.
    /// </summary>
    internal static bool Radius(CornerRadius a, CornerRadius b, double p, bool nonNegative, out CornerRadius result)
    {
        result = new CornerRadius(LerpLength(a.Horizontal, b.Horizontal, p, true),
                                  LerpLength(a.Vertical, b.Vertical, p, true));
        return true;
    }

    /// <summary>
    /// Each summed component is always clamped, again independently of nonNegative.
    /// </summary>
    internal static bool RadiusAdd(CornerRadius a, CornerRadius b, bool accumulate, bool nonNegative, out CornerRadius result)
    {
        result = new CornerRadius(ClampNonNegative(Combine(a.Horizontal, 1, b.Horizontal, 1)),
                                  ClampNonNegative(Combine(a.Vertical, 1, b.Vertical, 1)));
        return true;
    }

    /// <summary>
    /// Positions are never clamped, so extrapolation may give negative offsets; the method always
    /// succeeds.
    /// </summary>
    internal static bool Position(PositionValue a, PositionValue b, double p, bool nonNegative, out PositionValue result)
    {
        result = new PositionValue(LerpLength(a.X, b.X, p, false), LerpLength(a.Y, b.Y, p, false));
        return true;
    }

    internal static bool PositionAdd(PositionValue a, PositionValue b, bool accumulate, bool nonNegative, out PositionValue result)
    {
        result = new PositionValue(Combine(a.X, 1, b.X, 1), Combine(a.Y, 1, b.Y, 1));
        return true;
    }

    /// <summary>
    /// The kinds must match and normal never blends, so 1.2 against 24px stays discrete. The result
    /// is floored at 0 and keeps the number or px kind of a.
    /// </summary>
    internal static bool LineHeight(LineHeight a, LineHeight b, double p, bool nonNegative, out LineHeight result)
    {
        if (a.Kind != b.Kind || a.Kind == LineHeightKind.Normal) { result = a; return false; }
        float v = (float)Math.Max(0.0, Lerp(a.Value, b.Value, p));
        result = a.Kind == LineHeightKind.Number ? Values.LineHeight.FromNumber(v) : Values.LineHeight.FromPx(v);
        return true;
    }

    /// <summary>
    /// The additive form follows the same kind rules, keeps b on failure, and floors the sum at 0.
    /// </summary>
    internal static bool LineHeightAdd(LineHeight a, LineHeight b, bool accumulate, bool nonNegative, out LineHeight result)
    {
        if (a.Kind != b.Kind || a.Kind == LineHeightKind.Normal) { result = b; return false; }
        float v = Math.Max(0f, a.Value + b.Value);
        result = a.Kind == LineHeightKind.Number ? Values.LineHeight.FromNumber(v) : Values.LineHeight.FromPx(v);
        return true;
    }

    /// <summary>
    /// The ratio is blended in log space, exp(lerp(ln a, ln b, p)), so 1 to 4 at p=0.5 gives 2
    /// rather than 2.5. Auto or a missing ratio on either side fails with a.
    /// </summary>
    internal static bool AspectRatio(AspectRatioValue a, AspectRatioValue b, double p, bool nonNegative, out AspectRatioValue result)
    {
        if (a.IsAuto || b.IsAuto || a.Ratio is null || b.Ratio is null)
        {
            result = a;
            return false;
        }
        double v = Math.Exp(Lerp(Math.Log(a.Ratio.Value), Math.Log(b.Ratio.Value), p));
        result = new AspectRatioValue(false, CalcMath.Finite(v), 1f);
        return true;
    }

    /// <summary>
    /// Only two length forms blend, with no clamp; any keyword side stays discrete.
    /// </summary>
    internal static bool VerticalAlign(CssVerticalAlign a, CssVerticalAlign b, double p, bool nonNegative,
        out CssVerticalAlign result)
    {
        if (a.Kind != CssVerticalAlignKind.Length || b.Kind != CssVerticalAlignKind.Length)
        { result = a; return false; }
        result = new CssVerticalAlign(CssVerticalAlignKind.Length, LerpLength(a.Length, b.Length, p, false));
        return true;
    }

    /// <summary>
    /// The hanging and each-line flags must agree on both sides, and the flags of a are carried
    /// over. Only the unclamped length is blended.
    /// </summary>
    internal static bool TextIndent(CssTextIndent a, CssTextIndent b, double p, bool nonNegative, out CssTextIndent result)
    {
        if (a.Hanging != b.Hanging || a.EachLine != b.EachLine) { result = a; return false; }
        result = new CssTextIndent(LerpLength(a.Length, b.Length, p, false), a.Hanging, a.EachLine);
        return true;
    }

    /// <summary>
    /// Both sides must share the IsLength form. The blended value is floored at 0.
    /// </summary>
    internal static bool TabSize(CssTabSize a, CssTabSize b, double p, bool nonNegative, out CssTabSize result)
    {
        if (a.IsLength != b.IsLength) { result = a; return false; }
        result = new CssTabSize((float)Math.Max(0.0, Lerp(a.Value, b.Value, p)), a.IsLength);
        return true;
    }

    /// <summary>
    /// Only two length thicknesses blend, unclamped; any other kind stays discrete.
    /// </summary>
    internal static bool DecorationThickness(CssDecorationThickness a, CssDecorationThickness b, double p,
        bool nonNegative, out CssDecorationThickness result)
    {
        if (a.Kind != CssDecorationThicknessKind.Length || b.Kind != CssDecorationThicknessKind.Length)
        { result = a; return false; }
        result = new CssDecorationThickness(CssDecorationThicknessKind.Length,
            LerpLength(a.Length, b.Length, p, false));
        return true;
    }

    /// <summary>
    /// Both axes are floored at 0 independently, and the method always succeeds.
    /// </summary>
    internal static bool BorderSpacing(CssBorderSpacing a, CssBorderSpacing b, double p, bool nonNegative,
        out CssBorderSpacing result)
    {
        result = new CssBorderSpacing((float)Math.Max(0.0, Lerp(a.Horizontal, b.Horizontal, p)),
            (float)Math.Max(0.0, Lerp(a.Vertical, b.Vertical, p)));
        return true;
    }

    /// <summary>
    /// The lists must have the same count and the same tags in the same order, compared ordinally
    /// and so case-sensitively. On any mismatch the partly filled array is dropped and a is
    /// returned with false.
    /// </summary>
    internal static bool FontVariations(CssList<CssFontVariation> a, CssList<CssFontVariation> b, double p,
        bool nonNegative, out CssList<CssFontVariation> result)
    {
        result = a;
        if (a.Count != b.Count) return false;
        var out_ = new CssFontVariation[a.Count];
        for (int i = 0; i < out_.Length; i++)
        {
            if (!string.Equals(a[i].Tag, b[i].Tag, StringComparison.Ordinal)) return false;
            out_[i] = new CssFontVariation(a[i].Tag, (float)CalcMath.Finite(Lerp(a[i].Value, b[i].Value, p)));
        }
        result = new CssList<CssFontVariation>(out_, ", ");
        return true;
    }

    /// <summary>Interpolates two colors in Oklab with shorter hue interpolation, clamping the alpha.</summary>
    public static CssColor InterpolateColor(CssColor from, CssColor to, double progress)
    {
        // The bool from Color is discarded; Color returns true on every path.
        Color(from, to, progress, false, out CssColor result);
        return result;
    }

    /// <summary>
    /// Equal colors return a. Concrete colors are converted to WideColor, blended in Oklab with
    /// shorter hue, and converted back to sRGB. If either side depends on currentColor, the blend
    /// cannot be resolved yet, so a deferred color-mix in Oklab is built from both parsed colors
    /// and p, with text such as "color-mix(in oklab, A, B 30%)" at p=0.3.
    /// </summary>
    internal static bool Color(CssColor a, CssColor b, double p, bool nonNegative, out CssColor result)
    {
        if (a.Equals(b)) { result = a; return true; }
        if (!a.DependsOnCurrentColor && !b.DependsOnCurrentColor)
        {
            // Interpolate in Oklab with shorter hue; clamp the resulting alpha to [0, 1].
            var f = WideColor.FromSrgb(a.Value);
            var t = WideColor.FromSrgb(b.Value);
            var m = CssColorMath.Interpolate(in f, in t, p, CssColorSpace.Oklab, CssHueInterpolation.Shorter);
            // The color is rebuilt only when alpha has left [0, 1]. The space, channels and
            // missing flags are copied unchanged.
            if (m.Alpha < 0.0 || m.Alpha > 1.0)
                m = new WideColor(m.Space, m.C0, m.C1, m.C2, CalcMath.Clamp(m.Alpha, 0.0, 1.0), m.Missing);
            result = new CssColor(CssColorMath.ToSrgb(in m));
            return true;
        }
        string used = "color-mix(in oklab, " + a.ToString() + ", " + b.ToString()
            + " " + ValueText.Percent((float)(p * 100)) + ")";
        result = CssColor.Deferred(new CssColorMixExpression(
            CssColorSpace.Oklab, CssHueInterpolation.Shorter,
            a.ToParsed(), b.ToParsed(), p, 1, used));
        return true;
    }

    /// <summary>
    /// The colors are summed with alpha weighting: alpha = min(1, aA + bA), and each channel is the
    /// alpha-weighted sum divided by that alpha, capped at 1. Half-alpha red plus half-alpha blue
    /// gives r=0.5, b=0.5, alpha 1. Zero total alpha yields the default Color, which avoids
    /// dividing by zero; accumulate is not read.
    /// </summary>
    internal static bool ColorAdd(CssColor a, CssColor b, bool accumulate, bool nonNegative, out CssColor result)
    {
        if (a.DependsOnCurrentColor || b.DependsOnCurrentColor) { result = b; return false; }
        var ca = a.Value;
        var cb = b.Value;
        float alpha = Math.Min(1f, ca.A + cb.A);
        if (alpha <= 0f) { result = new CssColor(default(Color)); return true; }
        float r = (ca.R * ca.A + cb.R * cb.A) / alpha;
        float g = (ca.G * ca.A + cb.G * cb.A) / alpha;
        float bl = (ca.B * ca.A + cb.B * cb.A) / alpha;
        result = new CssColor(
            new Color(Math.Min(1f, r), Math.Min(1f, g), Math.Min(1f, bl), alpha));
        return true;
    }

    /// <summary>
    /// Auto on either side stays discrete; otherwise the inner colors blend with Color.
    /// </summary>
    internal static bool AutoColor(CssAutoColor a, CssAutoColor b, double p, bool nonNegative, out CssAutoColor result)
    {
        if (a.IsAuto || b.IsAuto) { result = a; return false; }
        Color(a.Color, b.Color, p, false, out var c);
        result = new CssAutoColor(c);
        return true;
    }

    /// <summary>
    /// The thumb and track are blended independently, and only when neither side is auto.
    /// </summary>
    internal static bool ScrollbarColor(CssScrollbarColor a, CssScrollbarColor b, double p, bool nonNegative,
        out CssScrollbarColor result)
    {
        if (a.IsAuto || b.IsAuto) { result = a; return false; }
        Color(a.Thumb, b.Thumb, p, false, out var thumb);
        Color(a.Track, b.Track, p, false, out var track);
        result = new CssScrollbarColor(thumb, track);
        return true;
    }

    /// <summary>
    /// Only two plain color paints blend; the result is rebuilt as a color paint with null as its
    /// third argument.
    /// </summary>
    internal static bool SvgPaint(CssSvgPaint a, CssSvgPaint b, double p, bool nonNegative, out CssSvgPaint result)
    {
        if (a.Kind != CssSvgPaintKind.Color || b.Kind != CssSvgPaintKind.Color) { result = a; return false; }
        Color(a.Color, b.Color, p, false, out var c);
        result = new CssSvgPaint(CssSvgPaintKind.Color, c, null);
        return true;
    }

    /// <summary>
    /// This is the neutral shadow used to pad the shorter list: zero offsets, blur and spread,
    /// transparent color, and the requested inset flag.
    /// </summary>
    private static Shadow ZeroShadow(bool inset) => new(0f, 0f, 0f, 0f, CssColor.Transparent, inset);

    /// <summary>
    /// The shorter list is padded with ZeroShadow. A pad for a copies b's inset and a pad for b
    /// copies sa's inset, so a mismatch can only arise between two real shadows; then a is returned
    /// with false. Blur is floored at 0, while offsets and spread are not. Two empty lists return a
    /// with true.
    /// </summary>
    internal static bool Shadows(ShadowList a, ShadowList b, double p, bool nonNegative, out ShadowList result)
    {
        result = a;
        int count = Math.Max(a.Shadows.Count, b.Shadows.Count);
        if (count == 0) return true;
        var outList = new Shadow[count];
        for (int i = 0; i < count; i++)
        {
            var sa = i < a.Shadows.Count ? a.Shadows[i] : ZeroShadow(b.Shadows[i].Inset);
            var sb = i < b.Shadows.Count ? b.Shadows[i] : ZeroShadow(sa.Inset);
            if (sa.Inset != sb.Inset) return false;
            Color(sa.Color, sb.Color, p, false, out CssColor color);
            outList[i] = new Shadow(
                (float)CalcMath.Finite(Lerp(sa.OffsetX, sb.OffsetX, p)),
                (float)CalcMath.Finite(Lerp(sa.OffsetY, sb.OffsetY, p)),
                (float)CalcMath.Finite(Math.Max(0.0, Lerp(sa.Blur, sb.Blur, p))),
                (float)CalcMath.Finite(Lerp(sa.Spread, sb.Spread, p)),
                color, sa.Inset);
        }
        result = new ShadowList(outList);
        return true;
    }

    /// <summary>
    /// Shadows are composed by concatenation, a's first and then b's, so two shadows plus one gives
    /// three; accumulate is not read.
    /// </summary>
    internal static bool ShadowsAdd(ShadowList a, ShadowList b, bool accumulate, bool nonNegative, out ShadowList result)
    {
        var outList = new Shadow[a.Shadows.Count + b.Shadows.Count];
        int i = 0;
        foreach (var s in a.Shadows) outList[i++] = s;
        foreach (var s in b.Shadows) outList[i++] = s;
        result = new ShadowList(outList);
        return true;
    }

    /// <summary>
    /// These are the identity filters used for padding. Brightness, contrast, opacity and saturate
    /// use amount 1, drop-shadow uses zero values with transparent, and every other kind uses
    /// amount 0.
    /// </summary>
    private static CssFilterFunction FilterIdentity(CssFilterKind kind) => kind switch
    {
        CssFilterKind.Brightness or CssFilterKind.Contrast or CssFilterKind.Opacity
            or CssFilterKind.Saturate => new CssFilterFunction(kind, 1, 0, 0, default, null),
        CssFilterKind.DropShadow => new CssFilterFunction(kind, 0, 0, 0, CssColor.Transparent, null),
        _ => new CssFilterFunction(kind, 0, 0, 0, default, null),
    };

    /// <summary>
    /// Hue rotation is left unbounded. Grayscale, invert, opacity and sepia are kept in [0, 1], so
    /// invert from 0 to 1 at p=1.2 gives 1. Every other kind is floored at 0.
    /// </summary>
    private static float ClampFilterAmount(CssFilterKind kind, double v) => kind switch
    {
        CssFilterKind.HueRotate => CalcMath.Finite(v),
        CssFilterKind.Grayscale or CssFilterKind.Invert or CssFilterKind.Opacity
            or CssFilterKind.Sepia => (float)CalcMath.Clamp(v, 0, 1),
        _ => CalcMath.Finite(Math.Max(0, v)),
    };

    /// <summary>
    /// The shorter list is padded with the identity of the other side's function kind, so padding
    /// never causes a kind mismatch. Blur 4 against blur 8 followed by grayscale 1, at p=0.5, gives
    /// blur 6 and grayscale 0.5. Mismatched kinds or any url filter return a with false.
    /// </summary>
    internal static bool Filters(CssFilterList a, CssFilterList b, double p, bool nonNegative, out CssFilterList result)
    {
        result = a;
        var aFunctions = a.Functions;
        var bFunctions = b.Functions;
        int count = Math.Max(aFunctions.Count, bFunctions.Count);
        if (count == 0) return true;
        var outList = new CssFilterFunction[count];
        for (int i = 0; i < count; i++)
        {
            var fa = i < aFunctions.Count ? aFunctions[i] : FilterIdentity(bFunctions[i].Kind);
            var fb = i < bFunctions.Count ? bFunctions[i] : FilterIdentity(fa.Kind);
            if (fa.Kind != fb.Kind || fa.Kind == CssFilterKind.Url) return false;
            // A drop-shadow bypasses ClampFilterAmount. Its amount is floored at 0, its offsets
            // are unclamped, and its color goes through Color.
            if (fa.Kind == CssFilterKind.DropShadow)
            {
                Color(fa.Color, fb.Color, p, false, out CssColor color);
                outList[i] = new CssFilterFunction(fa.Kind,
                    (float)CalcMath.Finite(Math.Max(0, Lerp(fa.Amount, fb.Amount, p))),
                    (float)CalcMath.Finite(Lerp(fa.OffsetX, fb.OffsetX, p)),
                    (float)CalcMath.Finite(Lerp(fa.OffsetY, fb.OffsetY, p)), color, null);
            }
            else outList[i] = new CssFilterFunction(fa.Kind,
                ClampFilterAmount(fa.Kind, Lerp(fa.Amount, fb.Amount, p)), 0, 0, default, null);
        }
        result = new CssFilterList(outList);
        return true;
    }

    /// <summary>
    /// Either side being none yields the other side; otherwise the two function lists are
    /// concatenated in order.
    /// </summary>
    internal static bool FiltersAdd(CssFilterList a, CssFilterList b, bool accumulate, bool nonNegative, out CssFilterList result)
    {
        if (a.IsNone) { result = b; return true; }
        if (b.IsNone) { result = a; return true; }
        var outList = new CssFilterFunction[a.Functions.Count + b.Functions.Count];
        int i = 0;
        foreach (var f in a.Functions) outList[i++] = f;
        foreach (var f in b.Functions) outList[i++] = f;
        result = new CssFilterList(outList);
        return true;
    }

    /// <summary>
    /// Both values must be basic shapes of the same shape kind with the same geometry box. Anything
    /// else, including unlisted shape kinds, returns a with false.
    /// </summary>
    internal static bool ClipPath(CssClipPath a, CssClipPath b, double p, bool nonNegative, out CssClipPath result)
    {
        result = a;
        if (a.Kind != CssClipPathKind.Shape || b.Kind != CssClipPathKind.Shape
            || a.ShapeKind != b.ShapeKind || a.GeometryBox != b.GeometryBox)
            return false;
        switch (a.ShapeKind)
        {
            case CssBasicShapeKind.Inset:
                int count = Math.Max(a.InsetRadii.Count, b.InsetRadii.Count);
                // Missing radii on the shorter side are padded with default CornerRadius values,
                // and Radius keeps every blended corner non-negative.
                var radii = new CornerRadius[count];
                for (int i = 0; i < count; i++)
                    Radius(i < a.InsetRadii.Count ? a.InsetRadii[i] : default,
                           i < b.InsetRadii.Count ? b.InsetRadii[i] : default, p, true, out radii[i]);
                result = CssClipPath.Inset(
                    LerpLength(a.InsetTop, b.InsetTop, p, false),
                    LerpLength(a.InsetRight, b.InsetRight, p, false),
                    LerpLength(a.InsetBottom, b.InsetBottom, p, false),
                    LerpLength(a.InsetLeft, b.InsetLeft, p, false),
                    radii, a.GeometryBox);
                return true;
            case CssBasicShapeKind.Circle:
            case CssBasicShapeKind.Ellipse:
            {
                // Circle and ellipse radii blend only when both sides use the same radius kinds.
                // Length radii are clamped at 0, keyword radii are copied from a, and the center
                // blends as a position.
                if (a.RadiusXKind != b.RadiusXKind || a.RadiusYKind != b.RadiusYKind) return false;
                var x = a.RadiusXKind == CssShapeRadiusKind.Length
                    ? LerpLength(a.RadiusX, b.RadiusX, p, true) : a.RadiusX;
                var y = a.RadiusYKind == CssShapeRadiusKind.Length
                    ? LerpLength(a.RadiusY, b.RadiusY, p, true) : a.RadiusY;
                Position(a.Center, b.Center, p, false, out PositionValue c);
                result = CssClipPath.Ellipse(a.ShapeKind == CssBasicShapeKind.Circle,
                    a.RadiusXKind, x, a.RadiusYKind, y, c, a.GeometryBox);
                return true;
            }
            case CssBasicShapeKind.Polygon:
                // Polygons need the same fill rule and point count; points are blended pairwise
                // and left unclamped.
                if (a.FillRule != b.FillRule || a.Points.Count != b.Points.Count) return false;
                var pts = new (LengthPercentage X, LengthPercentage Y)[a.Points.Count];
                for (int i = 0; i < pts.Length; i++)
                    pts[i] = (LerpLength(a.Points[i].Item1, b.Points[i].Item1, p, false),
                        LerpLength(a.Points[i].Item2, b.Points[i].Item2, p, false));
                result = CssClipPath.Polygon(a.FillRule, pts, a.GeometryBox);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Transform lists are handed entirely to TransformInterpolation, and its result is always
    /// reported as a success.
    /// </summary>
    internal static bool Transform(CssTransformList a, CssTransformList b, double p, bool nonNegative, out CssTransformList result)
    {
        result = TransformInterpolation.Interpolate(a, b, p);
        return true;
    }

    /// <summary>
    /// Accumulation and plain addition map to different TransformInterpolation calls, Accumulate
    /// and Concat respectively.
    /// </summary>
    internal static bool TransformAdd(CssTransformList a, CssTransformList b, bool accumulate, bool nonNegative, out CssTransformList result)
    {
        result = accumulate
            ? TransformInterpolation.Accumulate(a, b)
            : TransformInterpolation.Concat(a, b);
        return true;
    }

    /// <summary>
    /// X and Y blend as unclamped length-percentages, and Z blends as a plain finite float.
    /// </summary>
    internal static bool TransformOrigin(CssTransformOrigin a, CssTransformOrigin b, double p, bool nonNegative, out CssTransformOrigin result)
    {
        result = new CssTransformOrigin(
            LerpLength(a.X, b.X, p, false), LerpLength(a.Y, b.Y, p, false),
            (float)CalcMath.Finite(Lerp(a.Z, b.Z, p)));
        return true;
    }

    internal static bool TransformOriginAdd(CssTransformOrigin a, CssTransformOrigin b, bool accumulate, bool nonNegative, out CssTransformOrigin result)
    {
        result = new CssTransformOrigin(Combine(a.X, 1, b.X, 1), Combine(a.Y, 1, b.Y, 1), a.Z + b.Z);
        return true;
    }

    /// <summary>
    /// The method fails with a if either side is negative. Otherwise the blend is floored at 0.
    /// </summary>
    internal static bool Perspective(float a, float b, double p, bool nonNegative, out float result)
    {
        if (a < 0 || b < 0) { result = a; return false; }  // `none`
        result = (float)CalcMath.Finite(Math.Max(0, Lerp(a, b, p)));
        return true;
    }

    /// <summary>
    /// Two none values stay none. If only one side is none, its X, Y and Z fields are blended as
    /// they stand.
    /// </summary>
    internal static bool Translate(CssTranslate a, CssTranslate b, double p, bool nonNegative, out CssTranslate result)
    {
        if (a.IsNone && b.IsNone) { result = a; return true; }
        result = new CssTranslate(LerpLength(a.X, b.X, p, false), LerpLength(a.Y, b.Y, p, false),
            (float)CalcMath.Finite(Lerp(a.Z, b.Z, p)));
        return true;
    }

    /// <summary>
    /// A none operand is the identity for addition, so the other operand is returned.
    /// </summary>
    internal static bool TranslateAdd(CssTranslate a, CssTranslate b, bool accumulate, bool nonNegative, out CssTranslate result)
    {
        if (a.IsNone) { result = b; return true; }
        if (b.IsNone) { result = a; return true; }
        result = new CssTranslate(Combine(a.X, 1, b.X, 1), Combine(a.Y, 1, b.Y, 1), a.Z + b.Z);
        return true;
    }

    /// <summary>
    /// None counts as 1 on every axis, so none to scale 3 at p=0.5 gives 2 on each axis.
    /// </summary>
    internal static bool Scale(CssScale a, CssScale b, double p, bool nonNegative, out CssScale result)
    {
        if (a.IsNone && b.IsNone) { result = a; return true; }
        float ax = a.IsNone ? 1f : a.X, ay = a.IsNone ? 1f : a.Y, az = a.IsNone ? 1f : a.Z;
        float bx = b.IsNone ? 1f : b.X, by = b.IsNone ? 1f : b.Y, bz = b.IsNone ? 1f : b.Z;
        result = new CssScale(
            (float)CalcMath.Finite(Lerp(ax, bx, p)),
            (float)CalcMath.Finite(Lerp(ay, by, p)),
            (float)CalcMath.Finite(Lerp(az, bz, p)));
        return true;
    }

    /// <summary>
    /// Accumulate adds the offsets from 1 per axis, so 2 and 3 give 4. Addition multiplies, so 2
    /// and 3 give 6.
    /// </summary>
    internal static bool ScaleAdd(CssScale a, CssScale b, bool accumulate, bool nonNegative, out CssScale result)
    {
        if (a.IsNone) { result = b; return true; }
        if (b.IsNone) { result = a; return true; }
        result = accumulate
            ? new CssScale(a.X + b.X - 1, a.Y + b.Y - 1, a.Z + b.Z - 1)
            : new CssScale(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        return true;
    }

    internal static bool Rotate(CssRotate a, CssRotate b, double p, bool nonNegative, out CssRotate result)
    {
        if (a.IsNone && b.IsNone) { result = a; return true; }
        // `none` takes the other side's axis with a zero angle.
        if (a.IsNone) a = new CssRotate(b.AxisX, b.AxisY, b.AxisZ, 0);
        if (b.IsNone) b = new CssRotate(a.AxisX, a.AxisY, a.AxisZ, 0);

        // With a shared axis the angles blend linearly, so 0 to 720 degrees at p=0.5 gives 360 and
        // multiple turns are kept. The axis of a is reused as given.
        if (SameAxis(a, b, out float x, out float y, out float z))
        {
            result = new CssRotate(x, y, z, (float)CalcMath.Finite(Lerp(a.Angle, b.Angle, p)));
            return true;
        }

        // Different axes: interpolate as quaternions.
        var qa = TransformInterpolation.AxisAngleToQuaternion(a.AxisX, a.AxisY, a.AxisZ, a.Angle);
        // The two rotations are slerped as quaternions, and the result is converted back to an
        // axis and angle.
        var qb = TransformInterpolation.AxisAngleToQuaternion(b.AxisX, b.AxisY, b.AxisZ, b.Angle);
        var q = TransformInterpolation.Slerp(in qa, in qb, p);
        TransformInterpolation.QuaternionToAxisAngle(in q, out double ax, out double ay, out double az, out double angle);
        result = new CssRotate((float)ax, (float)ay, (float)az, (float)CalcMath.Finite(angle));
        return true;
    }

    /// <summary>
    /// A none side is the identity. Shared axes add their angles directly; otherwise the
    /// quaternions are multiplied with b's first, and the product is converted back to an axis and
    /// angle.
    /// </summary>
    internal static bool RotateAdd(CssRotate a, CssRotate b, bool accumulate, bool nonNegative, out CssRotate result)
    {
        if (a.IsNone) { result = b; return true; }
        if (b.IsNone) { result = a; return true; }
        if (SameAxis(a, b, out float x, out float y, out float z))
        {
            result = new CssRotate(x, y, z, a.Angle + b.Angle);
            return true;
        }
        var qb = TransformInterpolation.AxisAngleToQuaternion(b.AxisX, b.AxisY, b.AxisZ, b.Angle);
        var qa = TransformInterpolation.AxisAngleToQuaternion(a.AxisX, a.AxisY, a.AxisZ, a.Angle);
        var q = TransformInterpolation.Multiply(in qb, in qa);
        TransformInterpolation.QuaternionToAxisAngle(in q, out double ax, out double ay, out double az, out double angle);
        result = new CssRotate((float)ax, (float)ay, (float)az, (float)CalcMath.Finite(angle));
        return true;
    }

    /// <summary>Same rotation axis (direction, compared after normalisation), so the angles add directly.</summary>
    private static bool SameAxis(CssRotate a, CssRotate b, out float x, out float y, out float z)
    {
        // The axis returned is a's, not normalised, so a matching pair keeps a's original axis
        // numbers.
        x = a.AxisX;
        y = a.AxisY;
        z = a.AxisZ;
        double la = Math.Sqrt((double)a.AxisX * a.AxisX + (double)a.AxisY * a.AxisY + (double)a.AxisZ * a.AxisZ);
        double lb = Math.Sqrt((double)b.AxisX * b.AxisX + (double)b.AxisY * b.AxisY + (double)b.AxisZ * b.AxisZ);
        // A zero-length axis cannot be normalised, so two axes match only if both are zero.
        if (la == 0 || lb == 0) return la == lb;
        double dx = a.AxisX / la - b.AxisX / lb, dy = a.AxisY / la - b.AxisY / lb, dz = a.AxisZ / la - b.AxisZ / lb;
        // The unit directions are compared by squared distance under 1e-12, about 1e-6 apart.
        // Opposite directions such as (0,0,1) and (0,0,-1) therefore count as different axes.
        return dx * dx + dy * dy + dz * dz < 1e-12;
    }

    /// <summary>
    /// Returns the least common multiple of the two list lengths, found with Euclid's gcd in long.
    /// Counts 4 and 6 give gcd 2 and 4 / 2 × 6 = 12. An empty list, or a multiple above 1024, gives
    /// 0, which callers treat as not blendable.
    /// </summary>
    private static int RepeatableLength(int a, int b)
    {
        if (a == 0 || b == 0) return 0;
        long x = a, y = b;
        while (y != 0)
        {
            long t = y;
            y = x % y;
            x = t;
        }
        long result = a / x * b;
        return result <= 1024 ? (int)result : 0;
    }

    /// <summary>
    /// Both lists are stretched to the common length through GetRepeated, so lists of 2 and 3
    /// produce 6 entries. A common length of 0 leaves a with false.
    /// </summary>
    internal static bool LengthPercentageList(CssList<LengthPercentage> a, CssList<LengthPercentage> b, double p,
        bool nonNegative, out CssList<LengthPercentage> result)
    {
        result = a;
        int count = RepeatableLength(a.Count, b.Count);
        if (count == 0) return false;
        if (count == 1)
        {
            result = CssList<LengthPercentage>.Single(LerpLength(a[0], b[0], p, nonNegative), ", ");
            return true;
        }
        var out_ = new LengthPercentage[count];
        for (int i = 0; i < out_.Length; i++) out_[i] = LerpLength(a.GetRepeated(i), b.GetRepeated(i), p, nonNegative);
        result = new CssList<LengthPercentage>(out_, ", ");
        return true;
    }

    /// <summary>
    /// This is the additive counterpart: entries are summed pairwise with weight 1, and b is kept
    /// on failure.
    /// </summary>
    internal static bool LengthPercentageListAdd(CssList<LengthPercentage> a, CssList<LengthPercentage> b, bool accumulate,
        bool nonNegative, out CssList<LengthPercentage> result)
    {
        result = b;
        int count = RepeatableLength(a.Count, b.Count);
        if (count == 0) return false;
        if (count == 1)
        {
            result = CssList<LengthPercentage>.Single(Combine(a[0], 1, b[0], 1), ", ");
            return true;
        }
        var out_ = new LengthPercentage[count];
        for (int i = 0; i < out_.Length; i++) out_[i] = Combine(a.GetRepeated(i), 1, b.GetRepeated(i), 1);
        result = new CssList<LengthPercentage>(out_, ", ");
        return true;
    }

    /// <summary>
    /// Each repeated pair must share its kind and its auto flags, or the whole list fails.
    /// Non-explicit kinds are copied from a. Explicit widths and heights blend with a zero clamp,
    /// and auto sides stay null.
    /// </summary>
    internal static bool BackgroundSizeList(CssList<CssBackgroundSize> a, CssList<CssBackgroundSize> b, double p,
        bool nonNegative, out CssList<CssBackgroundSize> result)
    {
        result = a;
        int count = RepeatableLength(a.Count, b.Count);
        if (count == 0) return false;
        var out_ = new CssBackgroundSize[count];
        for (int i = 0; i < out_.Length; i++)
        {
            var sa = a.GetRepeated(i);
            var sb = b.GetRepeated(i);
            if (sa.Kind != sb.Kind || sa.WidthIsAuto != sb.WidthIsAuto || sa.HeightIsAuto != sb.HeightIsAuto)
                return false;
            if (sa.Kind != CssBackgroundSizeKind.Explicit) { out_[i] = sa; continue; }
            out_[i] = new CssBackgroundSize(sa.WidthIsAuto ? null : LerpLength(sa.Width, sb.Width, p, true),
                sa.HeightIsAuto ? null : LerpLength(sa.Height, sb.Height, p, true));
        }
        result = new CssList<CssBackgroundSize>(out_, ", ");
        return true;
    }

    /// <summary>
    /// Builds a weighted linear combination: plain px and percent parts add into two running
    /// totals, and non-linear sub-expressions are kept as weighted terms. It is mutated through its
    /// methods, so it has to be used as a local variable, as Combine does.
    /// </summary>
    private struct LinearAccumulator
    {
        private double _px;
        private double _pct;
        private bool _hasPct;
        /// <summary>
        /// The list is created only when a non-linear term first appears; Build uses its absence to
        /// return a plain value.
        /// </summary>
        private System.Collections.Generic.List<(CalcExpression Term, double Weight)>? _terms;

        public void Add(LengthPercentage v, double w)
        {
            // Plain values add straight into the running totals, and only a calc is walked.
            if (v.Calc is null) { _px += v.Length * w; _pct += v.Percentage * w; _hasPct |= v.HasPercentage; return; }
            AddExpr(v.Calc, w, 0);
        }

        /// <summary>
        /// Sums spread the weight over their terms, and products fold their factor into the weight.
        /// Below depth 64 these are flattened; deeper nodes, and any other node kind, are kept as
        /// whole terms.
        /// </summary>
        private void AddExpr(CalcExpression e, double w, int depth)
        {
            switch (e)
            {
                case CalcExpression.Leaf leaf:
                    _px += leaf.Px * w;
                    _pct += leaf.Percent * w;
                    // Here a percentage is recorded only when the leaf's percent is non-zero,
                    // unlike Add, which copies the HasPercentage flag.
                    _hasPct |= leaf.Percent != 0;
                    break;
                case CalcExpression.Sum { Terms: var sums } when depth < 64:
                    foreach (var t in sums) AddExpr(t, w, depth + 1);
                    break;
                case CalcExpression.Product { Factor: var f, Operand: var operand } when depth < 64:
                    AddExpr(operand, w * f, depth + 1);
                    break;
                default:
                    // An opaque term may hide a percentage, so the flag is set. Terms equal under
                    // Equals share one weight, so 0.5 × max(10%, 5px) plus 0.5 × the same max
                    // becomes a single term of weight 1.
                    _hasPct = true;
                    _terms ??= new System.Collections.Generic.List<(CalcExpression Term, double Weight)>();
                    for (int i = 0; i < _terms.Count; i++)
                        if (_terms[i].Term.Equals(e))
                        {
                            _terms[i] = (e, _terms[i].Weight + w);
                            return;
                        }
                    _terms.Add((e, w));
                    break;
            }
        }

        /// <summary>
        /// With no opaque terms the result is plain. Otherwise the px/percent leaf comes first when
        /// non-zero, and terms with zero weight are dropped. A weight of 1 emits the term bare, and
        /// a lone term is returned without a Sum wrapper.
        /// </summary>
        public LengthPercentage Build()
        {
            if (_terms is null) return Values.LengthPercentage.Linear(CalcMath.Finite(_px), CalcMath.Finite(_pct), _hasPct);
            var terms = new System.Collections.Generic.List<CalcExpression>(_terms.Count + 1);
            if (_px != 0 || _pct != 0)
                terms.Add(new CalcExpression.Leaf(CalcMath.FiniteDouble(_px), CalcMath.FiniteDouble(_pct)));
            foreach (var (term, weight) in _terms)
                if (weight != 0)
                    terms.Add(weight == 1 ? term : new CalcExpression.Product(term, CalcMath.FiniteDouble(weight)));
            // If every term cancelled to weight 0 and the leaf is zero, the result is a plain zero
            // that keeps the percentage flag.
            if (terms.Count == 0) return Values.LengthPercentage.Linear(0, 0, _hasPct);
            return Values.LengthPercentage.FromCalc(terms.Count == 1 ? terms[0] : new CalcExpression.Sum(terms));
        }
    }
}
