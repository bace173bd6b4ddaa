/*
 * Blends two values of a registered custom property. TryInterpolate first sets the discrete 50%
 * pick, then Interpolate drops whitespace and pairs items by position. InterpolateOne blends
 * colors, numbers, percentages and same-unit dimensions, and recurses into same-named functions
 * through InterpolateArguments. Any mismatch returns null back up the chain, which leaves the
 * discrete pick and a false result.
 */
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// Animation of a REGISTERED custom property: interpolate the tokens when the registered
/// syntax is typed (colors, numbers, percentages, dimensions with the same unit, and
/// functions of the same name), else (universal syntax, no registration, or any mismatch)
/// discrete switch at 50%.
/// </summary>
internal static class CustomPropertyInterpolation
{
    private const int MaxDepth = 16;

    public static bool TryInterpolate(RegisteredCustomProperty registration, CustomPropertyValue a, CustomPropertyValue b, double p, out CustomPropertyValue result)
    {
        // Set before any return so that every false result still carries the discrete value: p =
        // 0.3 yields a, and p = 0.5 yields b.
        result = p < 0.5 ? a : b;
        if (registration is null || registration.Syntax.IsUniversal) return false;
        // The same instance needs no blending, because result already holds one of the two
        // endpoints.
        if (ReferenceEquals(a, b)) return true;
        var interpolated = Interpolate(a.Tokens, b.Tokens, p, 0);
        if (interpolated is null) return false;
        result = new CustomPropertyValue(interpolated, false) { AttrTainted = a.AttrTainted || b.AttrTainted };
        return true;
    }

    /// <summary>True when the registration is typed (universal-syntax values are textual).</summary>
    public static bool IsTyped(RegisteredCustomProperty registration) =>
        registration is not null && !registration.Syntax.IsUniversal;

    private static IReadOnlyList<CssComponentValue>? Interpolate(IReadOnlyList<CssComponentValue> a, IReadOnlyList<CssComponentValue> b, double p, int depth)
    {
        // Caps recursion on deeply nested functions; going past MaxDepth counts as a mismatch.
        if (depth > MaxDepth) return null;
        var x = Significant(a);
        var y = Significant(b);
        // Items pair by position, so "1px 2px" against "3px" cannot blend.
        if (x.Count != y.Count) return null;
        var output = new List<CssComponentValue>(x.Count * 2);
        for (var i = 0; i < x.Count; i++)
        {
            // Whitespace was stripped by Significant, so a single space is put back between
            // blended items.
            if (i > 0) output.Add(CssToken.CreateWhitespace());
            var pair = InterpolateOne(x[i], y[i], p, depth);
            if (pair is null) return null;
            output.AddRange(pair);
        }
        return output;
    }

    private static List<CssComponentValue> Significant(IReadOnlyList<CssComponentValue> list)
    {
        var result = new List<CssComponentValue>(list.Count);
        foreach (var value in list)
            if (value is not CssToken { Type: CssTokenType.Whitespace }) result.Add(value);
        return result;
    }

    private static IReadOnlyList<CssComponentValue>? InterpolateOne(CssComponentValue a, CssComponentValue b, double p, int depth)
    {
        // Colors are tried before the token rules, so two parseable colors blend even when their
        // token types differ; the blend is re-tokenized from its serialized text.
        if (CssColorParser.TryParse(a, out var colorA) && CssColorParser.TryParse(b, out var colorB))
            return CssComponentValue.ParseList(CssInterpolation.InterpolateColor(colorA, colorB, p).ToString(), null);

        if (a is CssToken ta && b is CssToken tb)
        {
            if (ta.Type != tb.Type) return null;
            // For example, numbers 2 and 5 at p = 0.5 give 3.5; when both are integers,
            // Math.Floor(3.5 + 0.5) rounds this to 4.
            var n = ta.Number + (tb.Number - ta.Number) * p;
            switch (ta.Type)
            {
                case CssTokenType.Number:
                    return [CssToken.CreateNumber(CalcMath.FiniteDouble((ta.NumberType == CssNumberType.Integer && tb.NumberType == CssNumberType.Integer) ? Math.Floor(n + 0.5) : n))];
                case CssTokenType.Percentage:
                    return [CssToken.CreatePercentage(CalcMath.FiniteDouble(n))];
                case CssTokenType.Dimension:
                    // Units compare case-insensitively and the output keeps a's unit; "10px"
                    // against "2em" fails.
                    if (!string.Equals(ta.Unit, tb.Unit, StringComparison.OrdinalIgnoreCase)) return null;
                    return [CssToken.CreateDimension(CalcMath.FiniteDouble(n), ta.Unit!)];
                default:
                    // Any other token type survives only when both sides serialize identically.
                    return ta.ToCss() == tb.ToCss() ? [ta] : null;
            }
        }

        if (a is CssFunction fa && b is CssFunction fb && string.Equals(fa.Name, fb.Name, StringComparison.OrdinalIgnoreCase))
        {
            var args = InterpolateArguments(fa.Arguments, fb.Arguments, p, depth + 1);
            return args is null ? null : [new CssFunction(fa.Name, args, default, closed: true)];
        }

        return null;
    }

    private static IReadOnlyList<CssComponentValue>? InterpolateArguments(IReadOnlyList<CssComponentValue> a, IReadOnlyList<CssComponentValue> b, double p, int depth)
    {
        if (depth > MaxDepth) return null;
        var x = Significant(a);
        var y = Significant(b);
        if (x.Count != y.Count) return null;
        var output = new List<CssComponentValue>(x.Count * 2);
        for (var i = 0; i < x.Count; i++)
        {
            // Commas must sit at the same position on both sides and are copied unchanged.
            if (x[i] is CssToken { Type: CssTokenType.Comma })
            {
                if (y[i] is not CssToken { Type: CssTokenType.Comma }) return null;
                output.Add(x[i]);
                continue;
            }
            // No space follows a comma, so blended arguments come out as "1,2".
            if (i > 0 && x[i - 1] is not CssToken { Type: CssTokenType.Comma }) output.Add(CssToken.CreateWhitespace());
            var pair = InterpolateOne(x[i], y[i], p, depth);
            if (pair is null) return null;
            output.AddRange(pair);
        }
        return output;
    }
}
