/*
 * Models a CSS length as a number plus a unit code and converts it to CSS pixels against a
 * LengthContext. The order of the unit enum carries meaning. IsAbsolute, IsFontRelative,
 * IsFontMetricRelative, IsViewportRelative and IsContainerRelative test by position, and
 * s_unitTexts is indexed by the enum value, so adding or moving a unit means updating these
 * together. TryParseUnit and UnitText map between unit text and codes. ToPx takes its basis per
 * unit from the context's font sizes, line-height registers, font metrics, viewport sizes or
 * container source, and uses fixed factors for absolute units.
 */
using System;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>CSS length unit per CSS Values 3.</summary>
public enum CssLengthUnit : byte {
    // Absolute.
    Px,
    Cm,
    Mm,
    Q,
    In,
    Pt,
    Pc,
    // Font-relative.
    Em,
    Rem,
    Ex,
    Ch,
    // Viewport-relative.
    Vw,
    Vh,
    Vmin,
    Vmax,
    Vi,
    Vb,
    Svw,
    Svh,
    Svmin,
    Svmax,
    Lvw,
    Lvh,
    Lvmin,
    Lvmax,
    Dvw,
    Dvh,
    Dvmin,
    Dvmax,
    // Percentage (needs a percentage basis).
    Percent,
    // Container-relative.
    Cqw,
    Cqh,
    Cqi,
    Cqb,
    Cqmin,
    Cqmax,
    // Line-height-relative.
    Lh,
    Rlh,
    // Font-metric and root-font-metric units.
    Cap,
    /// <summary>
    /// Lh through Ric must stay the last members, because IsFontRelative takes everything from Lh
    /// on and IsFontMetricRelative everything from Cap on.
    /// </summary>
    Ic,
    Rex,
    Rch,
    Rcap,
    Ric,
}

/// <summary>CSS length value: number value + unit code.</summary>
public readonly struct CssLength : System.IEquatable<CssLength> {
    public CssLength(double value, CssLengthUnit unit) {
        Value = value;
        Unit = unit;
    }

    public double Value { get; }

    public CssLengthUnit Unit { get; }

    public static CssLength Px(double value) => new CssLength(value, CssLengthUnit.Px);

    /// <summary>True for <c>%&lt;x&gt;</c>.</summary>
    public bool IsPercentage => Unit == CssLengthUnit.Percent;

    /// <summary>True when the value needs no <see cref="LengthContext"/>.</summary>
    public bool IsAbsolute => (byte)Unit <= (byte)CssLengthUnit.Pc;

    /// <summary>True when the value needs font or line-height sizes: <c>em/rem/ex/ch</c>,
    /// <c>lh/rlh</c> and the font-metric units.</summary>
    public bool IsFontRelative =>
        (Unit >= CssLengthUnit.Em && Unit <= CssLengthUnit.Rem)
        || (Unit >= CssLengthUnit.Ex && Unit <= CssLengthUnit.Ch)
        || Unit >= CssLengthUnit.Lh;

    /// <summary>True for units resolved from font metrics: <c>ex/ch/cap/ic</c> and their
    /// root-font variants.</summary>
    public bool IsFontMetricRelative => Unit == CssLengthUnit.Ex || Unit == CssLengthUnit.Ch
        || Unit >= CssLengthUnit.Cap;

    /// <summary>True when the value needs the viewport size.</summary>
    public bool IsViewportRelative => Unit >= CssLengthUnit.Vw && Unit <= CssLengthUnit.Dvmax;

    /// <summary>True when the value needs a query container's size: <c>cqw/cqh/…</c>.</summary>
    public bool IsContainerRelative => Unit >= CssLengthUnit.Cqw && Unit <= CssLengthUnit.Cqmax;

    /// <summary>
    /// Computed value in CSS px. Percentages throw: they resolve against a property's
    /// percentage basis.
    /// </summary>
    public double ToPx(in LengthContext context) {
        // Each unit multiplies Value by its basis, and viewport and container units divide by 100
        // because they count hundredths of a size. For example, 2em at font size 16 gives 32, and
        // 50vw in a 1200px-wide viewport gives 600.
        switch (Unit) {
            case CssLengthUnit.Px:
                return Value;
            case CssLengthUnit.Em:
                return Value * context.FontSize;
            case CssLengthUnit.Rem:
                return Value * context.RootFontSize;
            // Example: with no FontMetrics source, 3ch becomes 3 times
            // FontMetricsSource.Fallback(Ch, FontSize).
            case CssLengthUnit.Ex: case CssLengthUnit.Ch: case CssLengthUnit.Cap: case CssLengthUnit.Ic:
                // Real font metrics when the context carries a source;
                // the em fallback otherwise.
                return Value * (context.FontMetrics?.Measure(Unit, in context)
                    ?? FontMetricsSource.Fallback(Unit, context.FontSize));
            case CssLengthUnit.Rex: case CssLengthUnit.Rch: case CssLengthUnit.Rcap: case CssLengthUnit.Ric:
                // Root-font variants: the fallback uses the root font size.
                return Value * (context.FontMetrics?.Measure(Unit, in context)
                    ?? FontMetricsSource.Fallback(Unit, context.RootFontSize));
            // vi is read as the width and vb as the height, whatever the writing mode.
            case CssLengthUnit.Vw:
            case CssLengthUnit.Vi:
                return Value * context.Environment.ViewportWidth / 100d;
            case CssLengthUnit.Vh:
            case CssLengthUnit.Vb:
                return Value * context.Environment.ViewportHeight / 100d;
            // Example: 10vmin in a 1200×800 viewport uses the smaller side, 800, giving 80.
            case CssLengthUnit.Vmin:
                return Value * Math.Min(context.Environment.ViewportWidth, context.Environment.ViewportHeight) / 100d;
            case CssLengthUnit.Vmax:
                return Value * Math.Max(context.Environment.ViewportWidth, context.Environment.ViewportHeight) / 100d;
            // Small/large viewport read their own environment sizes; dynamic uses the
            // current viewport.
            case CssLengthUnit.Svw:
                // Example: 100svh with a small viewport height of 640 gives 640, whatever the
                // current viewport height.
                return Value * context.Environment.SmallViewportWidth / 100d;
            case CssLengthUnit.Svh:
                return Value * context.Environment.SmallViewportHeight / 100d;
            case CssLengthUnit.Svmin:
                return Value * Math.Min(context.Environment.SmallViewportWidth,
                    context.Environment.SmallViewportHeight) / 100d;
            case CssLengthUnit.Svmax:
                return Value * Math.Max(context.Environment.SmallViewportWidth,
                    context.Environment.SmallViewportHeight) / 100d;
            case CssLengthUnit.Lvw:
                return Value * context.Environment.LargeViewportWidth / 100d;
            case CssLengthUnit.Lvh:
                return Value * context.Environment.LargeViewportHeight / 100d;
            case CssLengthUnit.Lvmin:
                return Value * Math.Min(context.Environment.LargeViewportWidth,
                    context.Environment.LargeViewportHeight) / 100d;
            case CssLengthUnit.Lvmax:
                return Value * Math.Max(context.Environment.LargeViewportWidth,
                    context.Environment.LargeViewportHeight) / 100d;
            // These read the same sizes as vw, vh, vmin and vmax, so 1dvw always equals 1vw in the
            // same context.
            case CssLengthUnit.Dvw:
                return Value * context.Environment.ViewportWidth / 100d;
            case CssLengthUnit.Dvh:
                return Value * context.Environment.ViewportHeight / 100d;
            case CssLengthUnit.Dvmin:
                return Value * Math.Min(context.Environment.ViewportWidth,
                    context.Environment.ViewportHeight) / 100d;
            case CssLengthUnit.Dvmax:
                return Value * Math.Max(context.Environment.ViewportWidth,
                    context.Environment.ViewportHeight) / 100d;
            // No px value exists for a percentage here, so callers check IsPercentage and resolve
            // it against their own basis before calling.
            case CssLengthUnit.Percent:
                throw new InvalidOperationException("百分比需要百分比基准，不能直接换算为 px。");
            // cqi is read as the container width and cqb as its height. Example: 10cqw with no
            // container falls back to the small viewport, so a 375px small viewport width gives
            // 37.5.
            case CssLengthUnit.Cqw:
            case CssLengthUnit.Cqi:
                return Value * ContainerWidth(in context) / 100d;
            case CssLengthUnit.Cqh:
            case CssLengthUnit.Cqb:
                return Value * ContainerHeight(in context) / 100d;
            // Each size falls back on its own, so one side may come from the container and the
            // other from the small viewport.
            case CssLengthUnit.Cqmin:
                return Value * Math.Min(ContainerWidth(in context), ContainerHeight(in context)) / 100d;
            case CssLengthUnit.Cqmax:
                return Value * Math.Max(ContainerWidth(in context), ContainerHeight(in context)) / 100d;

            // <c>lh</c>/<c>rlh</c>: the context's line-height registers, NaN while
            // unsettled; then 1.2 times the font size (normal leading).
            case CssLengthUnit.Lh:
                // Example: 1.5lh with an unsettled register at font size 16 uses 16 × 1.2 = 19.2,
                // giving 28.8.
                return Value * (double.IsNaN(context.LineHeight)
                    ? context.FontSize * 1.2 : context.LineHeight);
            case CssLengthUnit.Rlh:
                return Value * (double.IsNaN(context.RootLineHeight)
                    ? context.RootFontSize * 1.2 : context.RootLineHeight);

            // Only Cm, Mm, Q, In, Pt and Pc reach this branch, because every other member has its
            // own case. For example, 1cm ≈ 37.8px, 12pt = 16px and 1Q ≈ 0.945px. A code outside
            // the enum gets NaN from AbsoluteFactor.
            default:
                return Value * AbsoluteFactor(Unit);
        }
    }

    /// <summary>
    /// The container width in effect: a bound query container's size, else the small
    /// viewport.
    /// </summary>
    private static double ContainerWidth(in LengthContext c) =>
        c.Containers is { } g && g.TryGetWidth(out var w) ? w : c.Environment.SmallViewportWidth;

    /// <summary>
    /// Same as ContainerWidth: no source, or a false TryGetHeight, selects the small viewport
    /// height.
    /// </summary>
    private static double ContainerHeight(in LengthContext c) =>
        c.Containers is { } g && g.TryGetHeight(out var h) ? h : c.Environment.SmallViewportHeight;

    /// <summary>Absolute factors to px (CSS: 1in=96px, 1cm=96/2.54, pt=4/3).</summary>
    internal static double AbsoluteFactor(CssLengthUnit unit) => unit switch {
        CssLengthUnit.Px => 1d,
        CssLengthUnit.Cm => 96d / 2.54,
        CssLengthUnit.Mm => 96d / 25.4,
        CssLengthUnit.Q => 96d / 2.54 / 40,
        CssLengthUnit.In => 96d,
        CssLengthUnit.Pt => 96d / 72,
        CssLengthUnit.Pc => 96d / 6,
        _ => double.NaN,
    };

    /// <summary>Unit text → value.</summary>
    public static bool TryParseUnit(string unit, out CssLengthUnit result)
    {
        // result stays Px whenever false is returned.
        result = CssLengthUnit.Px;
        var length = unit.Length;
        // Every accepted unit name is 1 to 5 characters long (q up to svmin or cqmax), so other
        // lengths are rejected before the case is lowered.
        if (length < 1 || length > 5)
            return false;
        // Only ASCII case is folded, so EM and Em both give Em. % has no case here and returns
        // false.
        switch (CssSerializer.ToAsciiLower(unit)) {
            case "px": result = CssLengthUnit.Px; return true;
            case "cm": result = CssLengthUnit.Cm; return true;
            case "mm": result = CssLengthUnit.Mm; return true;
            case "q": result = CssLengthUnit.Q; return true;
            case "in": result = CssLengthUnit.In; return true;
            case "pt": result = CssLengthUnit.Pt; return true;
            case "pc": result = CssLengthUnit.Pc; return true;
            case "em": result = CssLengthUnit.Em; return true;
            case "rem": result = CssLengthUnit.Rem; return true;
            case "ex": result = CssLengthUnit.Ex; return true;
            case "ch": result = CssLengthUnit.Ch; return true;
            case "vw": result = CssLengthUnit.Vw; return true;
            case "vh": result = CssLengthUnit.Vh; return true;
            case "vmin": result = CssLengthUnit.Vmin; return true;
            case "vmax": result = CssLengthUnit.Vmax; return true;
            case "vi": result = CssLengthUnit.Vi; return true;
            case "vb": result = CssLengthUnit.Vb; return true;
            case "svw": result = CssLengthUnit.Svw; return true;
            case "svh": result = CssLengthUnit.Svh; return true;
            case "svmin": result = CssLengthUnit.Svmin; return true;
            case "svmax": result = CssLengthUnit.Svmax; return true;
            case "lvw": result = CssLengthUnit.Lvw; return true;
            case "lvh": result = CssLengthUnit.Lvh; return true;
            case "lvmin": result = CssLengthUnit.Lvmin; return true;
            case "lvmax": result = CssLengthUnit.Lvmax; return true;
            case "dvw": result = CssLengthUnit.Dvw; return true;
            case "dvh": result = CssLengthUnit.Dvh; return true;
            case "dvmin": result = CssLengthUnit.Dvmin; return true;
            case "dvmax": result = CssLengthUnit.Dvmax; return true;
            case "cqw": result = CssLengthUnit.Cqw; return true;
            case "cqh": result = CssLengthUnit.Cqh; return true;
            case "cqi": result = CssLengthUnit.Cqi; return true;
            case "cqb": result = CssLengthUnit.Cqb; return true;
            case "cqmin": result = CssLengthUnit.Cqmin; return true;
            case "cqmax": result = CssLengthUnit.Cqmax; return true;
            case "lh": result = CssLengthUnit.Lh; return true;
            case "rlh": result = CssLengthUnit.Rlh; return true;
            case "cap": result = CssLengthUnit.Cap; return true;
            case "ic": result = CssLengthUnit.Ic; return true;
            case "rex": result = CssLengthUnit.Rex; return true;
            case "rch": result = CssLengthUnit.Rch; return true;
            case "rcap": result = CssLengthUnit.Rcap; return true;
            case "ric": result = CssLengthUnit.Ric; return true;
            default:
                return false;
        }
    }

        /// <summary>
        /// Indexed by the enum value, so the order must match CssLengthUnit exactly, with % at the
        /// Percent position.
        /// </summary>
        private static readonly string[] s_unitTexts = {
        "px", "cm", "mm", "q", "in", "pt", "pc",
        "em", "rem", "ex", "ch",
        "vw", "vh", "vmin", "vmax", "vi", "vb",
        "svw", "svh", "svmin", "svmax", "lvw", "lvh", "lvmin", "lvmax", "dvw", "dvh", "dvmin", "dvmax",
        "%",
        "cqw", "cqh", "cqi", "cqb", "cqmin", "cqmax",
        "lh", "rlh",
        "cap", "ic", "rex", "rch", "rcap", "ric",
    };

    /// <summary>Unit → text.</summary>
    public static string UnitText(CssLengthUnit unit) =>
        (byte)unit < s_unitTexts.Length ? s_unitTexts[(int)unit] : string.Empty;

    /// <summary>
    /// Value.Equals treats two NaN values as equal, unlike ==, so NaN lengths with the same unit
    /// compare equal.
    /// </summary>
    public bool Equals(CssLength other) => Value.Equals(other.Value) && Unit == other.Unit;

    public override bool Equals(object? obj) => obj is CssLength o && Equals(o);

    public override int GetHashCode() => HashCodeCompat.Combine(Value.GetHashCode(), (int)Unit);

    public static bool operator ==(CssLength a, CssLength b) => a.Equals(b);

    public static bool operator !=(CssLength a, CssLength b) => !a.Equals(b);

    /// <summary>
    /// A percentage ends in %, and a unit code with no text gets no suffix.
    /// </summary>
    public override string ToString() => CssSerializer.FormatNumber(Value) + UnitText(Unit);
}
