/*
 * Represents parsed media and container query conditions as a tree of MediaCondition nodes and
 * evaluates them under three-valued logic: True, False or Unknown. A MediaFeature holds a feature
 * name and its constraints. Evaluate reads a MediaEnvironment for @media, and EvaluateContainer
 * reads a ContainerQueryInput for container queries. Both dispatch on the name to the Range,
 * Ratio, Resolution, Discrete or ColorGamut helpers, and a name they do not handle gives Unknown.
 * MediaCombinedCondition folds its operands' results with and/or rules, and RequiredAxes unions
 * the container axes its features need. Style queries and unrecognised terms give Unknown for
 * @media, while ContainerStyleFeature compares normalised token text of custom properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Css.Cascade;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Media;

/// <summary>One value of a media feature test: a number, a dimension, an identifier or a ratio.</summary>
public readonly struct MediaValue
{
    /// <summary>
    /// The constructor stores the arguments as given. Lowercasing Unit and Ident, and passing a
    /// Denominator of 1 for anything but a ratio, are left to the caller.
    /// </summary>
    public MediaValue(MediaValueKind kind, double number, string unit, string ident, double denominator)
    {
        Kind = kind;
        Number = number;
        Unit = unit;
        Ident = ident;
        Denominator = denominator;
    }

    public MediaValueKind Kind { get; }

    public double Number { get; }

    /// <summary>Lowercase unit of a dimension; empty otherwise.</summary>
    public string Unit { get; }

    /// <summary>Lowercase identifier; empty otherwise.</summary>
    public string Ident { get; }

    /// <summary>1 except for a ratio.</summary>
    public double Denominator { get; }

    /// <summary>
    /// A ratio prints with spaces, as "16 / 9". The Number kind and any other kind fall to the last
    /// arm and print only Number.
    /// </summary>
    public override string ToString() => Kind switch
    {
        MediaValueKind.Dimension => CssSerializer.FormatNumber(Number) + Unit,
        MediaValueKind.Ident => Ident,
        MediaValueKind.Ratio => CssSerializer.FormatNumber(Number) + " / " + CssSerializer.FormatNumber(Denominator),
        _ => CssSerializer.FormatNumber(Number),
    };
}

/// <summary>One comparison of a feature against a value; the feature is always on the left.</summary>
public readonly struct MediaFeatureConstraint
{
    /// <summary>
    /// A two-sided range is held as several constraints on one feature. Every one of them must
    /// hold, as the loops in Range, Ratio and Resolution show.
    /// </summary>
    public MediaFeatureConstraint(MediaComparison comparison, MediaValue value)
    {
        Comparison = comparison;
        Value = value;
    }

    public MediaComparison Comparison { get; }

    public MediaValue Value { get; }
}

/// <summary>
/// A parenthesised feature test such as <c>(min-width: 600px)</c> (stored as width &gt;= 600px),
/// <c>(400px &lt; width &lt; 800px)</c> or the boolean form <c>(hover)</c>.
/// </summary>
public sealed class MediaFeature : MediaCondition
{
    /// <summary>
    /// This is the source text, not a rebuilt form. ToString therefore reproduces the input as
    /// written, including any min-/max- prefix that Name no longer carries.
    /// </summary>
    private readonly string _text;

    internal MediaFeature(string name, List<MediaFeatureConstraint> constraints, string text)
    {
        Name = name;
        Constraints = constraints;
        _text = text;
    }

    /// <summary>Lowercase feature name with any min-/max- prefix removed.</summary>
    public string Name { get; }

    public IReadOnlyList<MediaFeatureConstraint> Constraints { get; }

    /// <summary>CSS pixels per unit for an absolute or font-relative length; NaN for other units.</summary>
    public static double LengthFactor(string unit, double fontSize = 16) => unit switch
    {
        "px" => 1,
        "cm" => 96 / 2.54,
        "mm" => 96 / 25.4,
        "q" => 96 / 101.6,
        "in" => 96,
        "pt" => 96 / 72.0,
        "pc" => 16,
        "em" or "rem" => fontSize,
        "ex" or "ch" or "rex" or "rch" => fontSize / 2,
        "lh" or "rlh" => fontSize * 1.2,
        _ => double.NaN,
    };

    /// <summary>dppx per unit for a resolution; NaN for other units.</summary>
    public static double ResolutionFactor(string unit) => unit switch
    {
        "dppx" or "x" => 1,
        "dpi" => 1 / 96.0,
        "dpcm" => 2.54 / 96.0,
        _ => double.NaN,
    };

    internal override MediaTri Evaluate(MediaEnvironment e)
    {
        switch (Name)
        {
            case "width": return Range(e.Width, e.FontSize, e.FontSize);
            case "height": return Range(e.Height, e.FontSize, e.FontSize);
            case "aspect-ratio": return Ratio(e.Width, e.Height);
            // The comparison uses >=, so a square viewport counts as portrait.
            case "orientation": return Discrete(e.Height >= e.Width ? "portrait" : "landscape", null);
            case "resolution": return Resolution(e.Resolution);
            case "prefers-color-scheme": return Discrete(e.ColorScheme == MediaColorScheme.Dark ? "dark" : "light", null);
            // With a false value of "no-preference", the boolean form (prefers-reduced-motion) is
            // True only when the environment reports reduce.
            case "prefers-reduced-motion": return Discrete(e.PrefersReducedMotion ? "reduce" : "no-preference", "no-preference");
            case "prefers-reduced-transparency": return Discrete(e.PrefersReducedTransparency ? "reduce" : "no-preference", "no-preference");
            // The actual value is fixed at no-preference. The boolean form is therefore always
            // False, and only (prefers-reduced-data: no-preference) matches.
            case "prefers-reduced-data": return Discrete("no-preference", "no-preference");
            case "prefers-contrast":
                return Discrete(e.PrefersContrast switch
                {
                    MediaContrastPreference.More => "more",
                    MediaContrastPreference.Less => "less",
                    MediaContrastPreference.Custom => "custom",
                    _ => "no-preference",
                }, "no-preference");
            case "forced-colors": return Discrete(e.ForcedColors ? "active" : "none", "none");
            case "inverted-colors": return Discrete(e.InvertedColors ? "inverted" : "none", "none");
            case "scripting":
                return Discrete(e.Scripting switch
                {
                    MediaScripting.Enabled => "enabled",
                    MediaScripting.InitialOnly => "initial-only",
                    _ => "none",
                }, "none");
            case "color-gamut":
                // A wider gamut also satisfies the narrower ones.
                return ColorGamut(e.ColorGamut);
            case "dynamic-range" or "video-dynamic-range":
                // The boolean form is always True. "standard" always matches, and any other
                // keyword matches only when HighDynamicRange is set.
                if (Constraints.Count == 0) return MediaTri.True;
                return Constraints[0].Value.Ident == "standard" || e.HighDynamicRange ? MediaTri.True : MediaTri.False;
            // Print media reports none and every other media type reports fast. A query for any
            // other update keyword is therefore always False.
            case "update": return Discrete(e.MediaType == "print" ? "none" : "fast", "none");
            // With a null false value, the boolean form is True whenever DisplayMode is a non-null
            // string.
            case "display-mode": return Discrete(e.DisplayMode, null);
            case "hover": return Discrete(e.Hover == MediaHoverCapability.Hover ? "hover" : "none", "none");
            case "any-hover": return Discrete(e.AnyHover == MediaHoverCapability.Hover ? "hover" : "none", "none");
            case "pointer": return Discrete(Pointer(e.Pointer), "none");
            case "any-pointer": return Discrete(Pointer(e.AnyPointer), "none");
            // Unknown is returned rather than False, so a combined condition can still settle
            // through its other operands.
            default: return MediaTri.Unknown;
        }
    }

    /// <summary>
    /// Only the size features are answered here. Each returns Unknown when the container has no
    /// size on an axis it needs. The root font size is passed separately, so rem-family units use
    /// it while em-family units use the container's own font size.
    /// </summary>
    internal override MediaTri EvaluateContainer(in ContainerQueryInput input)
    {
        switch (Name)
        {
            case "width" or "inline-size":
                return input.HasWidth ? Range(input.Width, input.FontSize, input.RootFontSize) : MediaTri.Unknown;
            case "height" or "block-size":
                return input.HasHeight ? Range(input.Height, input.FontSize, input.RootFontSize) : MediaTri.Unknown;
            case "aspect-ratio":
                return input.HasWidth && input.HasHeight ? Ratio(input.Width, input.Height) : MediaTri.Unknown;
            case "orientation":
                return input.HasWidth && input.HasHeight ? Discrete(input.Height >= input.Width ? "portrait" : "landscape", null) : MediaTri.Unknown;
            default:
                return MediaTri.Unknown;
        }
    }

    /// <summary>
    /// Callers can ask which axes a container must expose for this feature. Features that are not
    /// size features need none.
    /// </summary>
    internal override ContainerAxes RequiredAxes => Name switch
    {
        "width" or "inline-size" => ContainerAxes.Inline,
        "height" or "block-size" => ContainerAxes.Block,
        "aspect-ratio" or "orientation" => ContainerAxes.Both,
        _ => ContainerAxes.None,
    };

    public override string ToString() => _text;

    private static string Pointer(MediaPointerCapability p) => p switch
    {
        MediaPointerCapability.Fine => "fine",
        MediaPointerCapability.Coarse => "coarse",
        _ => "none",
    };

    /// <summary>
    /// The queried keyword is mapped to a rank and compared with the integer value of
    /// MediaColorGamut, so that enum's values must rise in the same order. Example: an environment
    /// gamut of 1 queried with srgb gives 1 &gt;= 0, which is True. Queried with any keyword other
    /// than srgb or p3, it needs 2 and gives False.
    /// </summary>
    private MediaTri ColorGamut(MediaColorGamut gamut)
    {
        if (Constraints.Count == 0) return MediaTri.True;
        int wanted = Constraints[0].Value.Ident switch { "srgb" => 0, "p3" => 1, _ => 2 };
        return (int)gamut >= wanted ? MediaTri.True : MediaTri.False;
    }

    /// <summary>
    /// A discrete feature: equal to the keyword, or in the boolean form anything but
    /// <paramref name="falseValue"/> (null: always true).
    /// </summary>
    private MediaTri Discrete(string actual, string? falseValue)
    {
        if (Constraints.Count == 0)
            return actual != falseValue ? MediaTri.True : MediaTri.False;
        // Only the first constraint is consulted. The comparison is ordinal, so the queried
        // keyword must already be lowercase to match.
        return string.Equals(Constraints[0].Value.Ident, actual, StringComparison.Ordinal) ? MediaTri.True : MediaTri.False;
    }

    /// <summary>
    /// In the boolean form, any non-zero size is True. Otherwise each constraint's value is turned
    /// into pixels, and the first failing constraint returns False.
    /// </summary>
    private MediaTri Range(double actualPx, double fontSize, double rootFontSize)
    {
        if (Constraints.Count == 0)
            return actualPx != 0 ? MediaTri.True : MediaTri.False;
        foreach (var c in Constraints)
        {
            var v = c.Value;
            // A plain number is taken as pixels. Units starting with 'r' (rem, rex, rch, rlh) use
            // the root font size. Example: 40em at font size 16 gives 40 * 16 = 640px, and 3in
            // gives 3 * 96 = 288px.
            double px = v.Kind == MediaValueKind.Number
                ? v.Number
                : v.Number * LengthFactor(v.Unit, v.Unit.StartsWith('r') ? rootFontSize : fontSize);
            // An unrecognised unit makes the factor NaN, and the whole feature becomes Unknown. A
            // constraint listed before it that already failed returns False first.
            if (double.IsNaN(px)) return MediaTri.Unknown;
            if (!Compare(actualPx, c.Comparison, px)) return MediaTri.False;
        }

        return MediaTri.True;
    }

    /// <summary>
    /// In the boolean form, both sides must be non-zero. Otherwise each constraint compares
    /// width/height with Number/Denominator.
    /// </summary>
    private MediaTri Ratio(double width, double height)
    {
        if (Constraints.Count == 0)
            return width != 0 && height != 0 ? MediaTri.True : MediaTri.False;
        foreach (var c in Constraints)
        {
            // Cross-multiplying keeps 16/9 exact and treats 0/0 as degenerate.
            double lhs = width * c.Value.Denominator;
            // Example: a 1600 by 900 size tested against 16/9 gives lhs 1600 * 9 = 14400 and rhs
            // 16 * 900 = 14400. Equality holds.
            double rhs = c.Value.Number * height;
            // A 0/0 value makes the feature False whatever the comparison is. The check runs
            // before Compare, so the two zero products are never compared.
            if (c.Value.Denominator == 0 && c.Value.Number == 0) return MediaTri.False;
            if (!Compare(lhs, c.Comparison, rhs)) return MediaTri.False;
        }

        return MediaTri.True;
    }

    private MediaTri Resolution(double dppx)
    {
        if (Constraints.Count == 0)
            return dppx > 0 ? MediaTri.True : MediaTri.False;
        foreach (var c in Constraints)
        {
            // An identifier value maps to positive infinity. Units are converted to dppx; for
            // example, 192dpi gives 192 / 96 = 2. An unrecognised unit gives NaN, and every
            // Compare arm is false against NaN, so the result is False rather than Unknown.
            double want = c.Value.Kind == MediaValueKind.Ident ? double.PositiveInfinity : c.Value.Number * ResolutionFactor(c.Value.Unit);
            if (!Compare(dppx, c.Comparison, want)) return MediaTri.False;
        }

        return MediaTri.True;
    }

    private static bool Compare(double actual, MediaComparison op, double value)
    {
        // A small tolerance keeps unit conversions (such as 1in = 96px) exact enough for equality.
        const double eps = 1e-9;
        // Strict comparisons need the value to clear the tolerance, and inclusive ones allow it.
        // The last arm is equality within the tolerance. Example: 2.54cm converts through 96 /
        // 2.54 to about 96, which equality accepts even if rounding leaves it slightly off.
        return op switch
        {
            MediaComparison.Less => actual < value - eps,
            MediaComparison.LessOrEqual => actual <= value + eps,
            MediaComparison.Greater => actual > value + eps,
            MediaComparison.GreaterOrEqual => actual >= value - eps,
            _ => Math.Abs(actual - value) <= eps,
        };
    }
}

/// <summary><c>a and b and …</c> or <c>a or b or …</c> under three-valued logic.</summary>
public sealed class MediaCombinedCondition : MediaCondition
{
    internal MediaCombinedCondition(bool isAnd, List<MediaCondition> operands)
    {
        IsAnd = isAnd;
        Operands = operands;
    }

    public bool IsAnd { get; }

    public IReadOnlyList<MediaCondition> Operands { get; }

    internal override MediaTri Evaluate(MediaEnvironment environment)
    {
        // The seed is the identity for the operator. An empty and-list is therefore True and an
        // empty or-list is False.
        var result = IsAnd ? MediaTri.True : MediaTri.False;
        foreach (var c in Operands)
            result = Combine(result, c.Evaluate(environment));
        return result;
    }

    internal override MediaTri EvaluateContainer(in ContainerQueryInput input)
    {
        var result = IsAnd ? MediaTri.True : MediaTri.False;
        foreach (var c in Operands)
            result = Combine(result, c.EvaluateContainer(in input));
        return result;
    }

    internal override ContainerAxes RequiredAxes
    {
        get
        {
            var axes = ContainerAxes.None;
            // The union of the operands' axes means a container must expose every axis that any
            // operand needs.
            foreach (var c in Operands) axes |= c.RequiredAxes;
            return axes;
        }
    }

    /// <summary>and: False wins, then Unknown; or: True wins, then Unknown.</summary>
    private MediaTri Combine(MediaTri acc, MediaTri next)
    {
        // Example: and over True, Unknown, False moves the result True → Unknown → False. Or over
        // False, Unknown gives Unknown.
        MediaTri dominant = IsAnd ? MediaTri.False : MediaTri.True;
        if (acc == dominant || next == dominant) return dominant;
        if (acc == MediaTri.Unknown || next == MediaTri.Unknown) return MediaTri.Unknown;
        return acc;
    }

    public override string ToString()
        => string.Join(IsAnd ? " and " : " or ", System.Linq.Enumerable.Select(Operands, MediaNotCondition.Paren));
}

/// <summary>An unrecognised term kept for serialisation; it always evaluates to unknown.</summary>
public sealed class MediaGeneralEnclosed : MediaCondition
{
    private readonly string _text;

    internal MediaGeneralEnclosed(string text) => _text = text;

    /// <summary>
    /// An unrecognised term can never decide a query by itself. An or with a True operand still
    /// succeeds around it.
    /// </summary>
    internal override MediaTri Evaluate(MediaEnvironment environment) => MediaTri.Unknown;

    public override string ToString() => _text;
}

/// <summary><c>style(…)</c> in a container query: tests the container's custom properties.</summary>
public sealed class ContainerStyleQuery : MediaCondition
{
    internal ContainerStyleQuery(MediaCondition condition) => Condition = condition;

    public MediaCondition Condition { get; }

    /// <summary>Style queries have no meaning in @media.</summary>
    internal override MediaTri Evaluate(MediaEnvironment environment) => MediaTri.Unknown;

    /// <summary>
    /// This delegates to the inner condition, so any and/or nesting inside style() follows the
    /// usual combining rules.
    /// </summary>
    internal override MediaTri EvaluateContainer(in ContainerQueryInput input) => Condition.EvaluateContainer(in input);

    public override string ToString() => "style(" + Condition + ")";
}

/// <summary>
/// One style feature: <c>--name: value</c> compares the container's computed value, and the
/// boolean form <c>--name</c> is true when the property differs from its initial value.
/// </summary>
public sealed class ContainerStyleFeature : MediaCondition
{
    private readonly string _text;

    internal ContainerStyleFeature(string name, IReadOnlyList<CssComponentValue>? value, string text)
    {
        Name = name;
        Value = value;
        _text = text;
    }

    public string Name { get; }

    /// <summary>The queried value tokens; null for the boolean form.</summary>
    public IReadOnlyList<CssComponentValue>? Value { get; }

    internal override MediaTri Evaluate(MediaEnvironment environment) => MediaTri.Unknown;

    /// <summary>
    /// The fallback order is the container's own value, then the registered initial value, then the
    /// empty string. Example: an unregistered --x that the container does not set gives actual ""
    /// and initial "". The boolean form is then False, and (--x: 1) is False too.
    /// </summary>
    internal override MediaTri EvaluateContainer(in ContainerQueryInput input)
    {
        Values.CustomPropertyValue? initial = null;
        if (input.Registry is { } registry && registry.TryGet(Name, out var registered))
            initial = registered!.InitialValue;

        Values.CustomPropertyValue? actual = null;
        bool present = input.CustomProperties is { } map && map.TryGetValue(Name, out actual);
        string actualText = present ? Normalize(actual!.Tokens) : initial is null ? "" : Normalize(initial.Tokens);

        if (Value is null)
        {
            string initialText = initial is null ? "" : Normalize(initial.Tokens);
            // Differences are judged on normalised text, so values that differ only in whitespace
            // runs count as equal.
            return actualText != initialText ? MediaTri.True : MediaTri.False;
        }

        // The comparison is ordinal, so case differences in the serialised tokens make the values
        // unequal.
        return string.Equals(actualText, Normalize(Value), StringComparison.Ordinal) ? MediaTri.True : MediaTri.False;
    }

    public override string ToString() => _text;

    /// <summary>Serialises the tokens with surrounding whitespace trimmed and inner runs collapsed.</summary>
    private static string Normalize(IReadOnlyList<CssComponentValue> tokens)
    {
        var sb = new System.Text.StringBuilder();
        // The space flag defers whitespace until the next real token. Leading whitespace is
        // dropped because the builder is still empty, runs collapse to one space, and trailing
        // whitespace is never written. Example: [ws, a, ws, ws, b, ws] gives "a b".
        bool space = false;
        foreach (var t in tokens)
        {
            if (t is CssToken { Type: CssTokenType.Whitespace })
            {
                space = sb.Length > 0;
                continue;
            }

            if (space) sb.Append(' ');
            space = false;
            t.WriteCss(sb);
        }

        return sb.ToString();
    }
}
