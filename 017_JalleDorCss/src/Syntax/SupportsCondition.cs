using JalleDor.Css.Selectors; using JalleDor.Css.Values;

namespace JalleDor.Css.Syntax;

/// <summary>Evaluates an `@supports <supports-condition>`: `not` / `and` / `or` over parenthesised terms, each a nested condition, a declaration `(property: value)` (supported when the property is custom, or known and its parser accepts the value) or a `selector(…)` function. Returns null when the condition is not valid syntax.</summary>
internal static class SupportsCondition
{
    private const int MaxDepth = 32;        // Caps the recursion condition → in-parens → condition.

    /// <param name="values">The block's component values (real whitespace tokens; `property` must be an <c>Ident</c>).</param>
    /// <param name="start">Index where the condition begins.</param>
    public static bool? Evaluate(IReadOnlyList<CssComponentValue> values, int start = 0)
    {
        int i = start;
        var r = Condition(values, ref i, 0);
        SkipWs(values, ref i);
        // The whole input must be consumed; "(a:b) x" is invalid, not false.
        return r.HasValue && i == values.Count ? r : null;
    }

    private static void SkipWs(IReadOnlyList<CssComponentValue> v, ref int i)
    { while (i < v.Count && v[i] is CssToken { Type: CssTokenType.Whitespace }) i++; }

    private static bool IsIdent(IReadOnlyList<CssComponentValue> v, int i, string lower)
        => i < v.Count && v[i] is CssToken t && t.IsIdent(lower);

    /// <summary>`<supports-condition>` = [not] <in-parens>; and-parens / or-parens.</summary>
    private static bool? Condition(IReadOnlyList<CssComponentValue> v, ref int i, int depth)
    {
        if (depth > MaxDepth) return null;
        SkipWs(v, ref i);
        // `not <in-parens> | <in-parens> [ and <in-parens> ]* | <in-parens> [ or <in-parens> ]*`: `and` and `or` are never mixed at one level, and a missing operand makes the whole condition invalid.
        if (IsIdent(v, i, "not"))
        { i++; SkipWs(v, ref i); var r = InParens(v, ref i, depth); return r.HasValue ? !r : null; }
        var first = InParens(v, ref i, depth);
        if (!first.HasValue) return null;
        bool acc = first.Value; string? op = null;
        while (true)
        {
            // Restoring the mark leaves trailing whitespace unconsumed when no operator follows.
            int mark = i;
            SkipWs(v, ref i);
            string? next = IsIdent(v, i, "and") ? "and" : IsIdent(v, i, "or") ? "or" : null;
            if (next == null) { i = mark; break; }
            if (op != null && op != next) return null;      // Mixed and/or without parens
            op = next;
            i++;
            SkipWs(v, ref i);
            var r = InParens(v, ref i, depth);
            if (!r.HasValue) return null;
            // Every operand is parsed even after the result is settled, so a malformed later
            // operand still makes the condition invalid.
            acc = next == "and" ? acc && r.Value : acc || r.Value;
        }
        return acc;
    }

    /// <summary>`<supports-in-parens>`: a parenthesised nested condition or declaration, or a `selector(…)` function.</summary>
    private static bool? InParens(IReadOnlyList<CssComponentValue> v, ref int i, int depth)
    {
        if (i >= v.Count) return null;
        var cv = v[i];
        if (cv is CssSimpleBlock { Open: '(' } block)
        {
            i++;
            // A block that starts with another block, `not` or a function is tried as a nested condition first; otherwise it is a declaration.
            var inner = block.Values;
            int j = 0; SkipWs(inner, ref j);
            // If the nested parse fails or leaves tokens over, the block falls back to a
            // declaration, which yields false rather than null; "(foo bar)" is false.
            if (j < inner.Count && (inner[j] is CssSimpleBlock { Open: '(' } || IsIdent(inner, j, "not") || inner[j] is CssFunction))
            {
                int k = 0; var c = Condition(inner, ref k, depth + 1); SkipWs(inner, ref k);
                if (c.HasValue && k == inner.Count) return c;
            }
            return Declaration(inner);
        }
        // `<supports-selector-fn>` = `selector(` <complex-selector> `)`: supported when its arguments parse as exactly one selector; any other function is unsupported.
        if (cv is CssFunction fn)
        {
            i++;
            if (CssSerializer.ToAsciiLower(fn.Name) == "selector")
            {
                var selDiags = new List<CssDiagnostic>();
                var span = fn.Arguments.Count > 0 ? new SourceRange(fn.Arguments[0].Range.Start, fn.Arguments[^1].Range.End) : default;
                var sel = JalleDor.Css.Selectors.SelectorParser.ParseRulePrelude(fn.Arguments, null, false, selDiags, span);
                // Exactly one selector is required; a list such as "a, b" is unsupported.
                return sel is { Count: 1 };
            }
            return false;
        }
        // Any other value in this position is a syntax error.
        return null;
    }

    /// <summary>A declaration <c>(name: value)</c> is supported iff it is a custom property, or CssProperties recognises the property and its property parser accepts the value.</summary>
    private static bool? Declaration(IReadOnlyList<CssComponentValue> inner)
    {
        int i = 0; SkipWs(inner, ref i);
        if (i >= inner.Count || inner[i] is not CssToken { Type: CssTokenType.Ident } nameToken) return false;
        i++;
        SkipWs(inner, ref i);
        if (i >= inner.Count || inner[i] is not CssToken { Type: CssTokenType.Colon }) return false;
        i++;
        var value = new List<CssComponentValue>();
        for (; i < inner.Count; i++) value.Add(inner[i]);
        Trim(value);
        // Strip a `!important` (and the whitespace around it) so the property-parser TryParseValue overloads — which reject the `!` delim — accept the value.
        if (value.Count >= 2 && value[^1] is CssToken { } bang && bang.IsIdent("important"))
        {
            int k = value.Count - 2;
            while (k >= 0 && value[k] is CssToken { Type: CssTokenType.Whitespace }) k--;
            // Only "!" then "important" is stripped; "(color: red important)" keeps the ident in
            // the value.
            if (k >= 0 && value[k] is CssToken { } d && d.IsDelim('!')) { value.RemoveRange(k, value.Count - k); Trim(value); }
        }
        // A custom property is supported even with an empty value, e.g. "(--x:)".
        if (nameToken.Value!.StartsWith("--", StringComparison.Ordinal)) return true;   // A custom property accepts any value.
        if (value.Count == 0) return false;                                             // An empty value is no valid declaration
        if (!CssProperties.TryGet(nameToken.Value!, out var prop)) return false;       // Unknown property: unsupported
        // The parsed values go into a throwaway list; only the bool result matters.
        return PropertyParsers.TryParseValue(prop, value, new List<PropertyValue>());
    }

    private static void Trim(List<CssComponentValue> list)
    {
        while (list.Count > 0 && list[^1] is CssToken { Type: CssTokenType.Whitespace }) list.RemoveAt(list.Count - 1);
        int s = 0;
        while (s < list.Count && list[s] is CssToken { Type: CssTokenType.Whitespace }) s++;
        if (s > 0) list.RemoveRange(0, s);
    }
}
