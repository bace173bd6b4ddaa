/*
 * Turns the comma-separated values of the transition and animation longhands into precomputed
 * lists. Each list parser reads one item and returns a one-element list if the reader is then at
 * its end. Otherwise it demands a comma before every further item, and any bad item or separator
 * fails the whole value. Some item readers take a single component value (easings, names,
 * keywords); others work on the reader itself and rewind it on failure (times, iteration counts).
 * Numbers inside easing functions go through TryNumber, which computes number nodes against the
 * shared s_env.
 */
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// Assembly-internal parsers for the list and easing value types introduced with the
/// transition and animation longhands: comma-separated lists, easing functions,
/// play-state/direction/fill-mode items, and the keyframes animation name.
/// </summary>
internal static class AnimationParsers
{
    /// <summary>
    /// Shared environment for TryNumber's computations; nodes flagged context-dependent are refused
    /// before it is used.
    /// </summary>
    private static readonly CssEnvironment s_env = new();

    // ---- Times (transition-duration, -delay; animation-duration, -delay) ----

    public static CssValue? TimeList(ref ValueReader r, ValueFlags flags)
    {
        // Both flags come from the caller's ValueFlags; AllowAuto lets the `auto` keyword stand as
        // a list item.
        bool nonNegative = (flags & ValueFlags.NonNegative) != 0;
        bool allowAuto = (flags & ValueFlags.AllowAuto) != 0;
        if (!TryTime(ref r, nonNegative, allowAuto, out float first))
            return null;
        // A lone item such as `1s` becomes a one-element list without allocating the working list.
        if (r.AtEnd)
            return new PrecomputedValue<CssList<float>>(CssList<float>.Single(first, ", "));
        if (!r.TryComma())
            return null;
        // Each comma must be followed by a valid time, so `1s,` or `1s 2s` returns null rather
        // than a partial list.
        var times = new System.Collections.Generic.List<float>(4) { first };
        while (true)
        {
            if (!TryTime(ref r, nonNegative, allowAuto, out float t))
                return null;
            times.Add(t);
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        return new PrecomputedValue<CssList<float>>(new CssList<float>(times.ToArray(), ", "));
    }

    // Disallowed negative values and other tokens fail and leave the reader where it was.
    internal static bool TryTime(ref ValueReader r, bool nonNegative, bool allowAuto, out float ms)
    {
        ms = 0;
        int start = r.Position;
        var v = r.Next();
        // `auto` comes back as -1; with nonNegative set no real time can produce -1, so callers
        // can tell the keyword apart.
        if (allowAuto && v is CssToken { } kw && kw.IsIdent("auto"))
        {
            ms = -1;
            return true;
        }
        // ValueParsers.TryTime supplies the value; with nonNegative, `-200ms` is refused here, and
        // the rewind leaves the token for whatever is tried next.
        if (!ValueParsers.TryTime(v, out var seconds) || (nonNegative && seconds < 0))
        {
            r.Position = start;
            return false;
        }
        ms = (float)seconds;
        return true;
    }

    // ---- <easing-function> ----

    public static CssValue? EasingList(ref ValueReader r)
    {
        // Easing returns null for a missing or non-easing value, so a wrong first item fails the
        // whole list.
        var first = Easing(r.Next());
        if (first is null)
            return null;
        if (r.AtEnd)
            return new PrecomputedValue<CssList<CssEasingFunction>>(CssList<CssEasingFunction>.Single(first, ", "));
        if (!r.TryComma())
            return null;
        var items = new System.Collections.Generic.List<CssEasingFunction>(4) { first };
        while (true)
        {
            var item = Easing(r.Next());
            if (item is null)
                return null;
            items.Add(item);
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        return new PrecomputedValue<CssList<CssEasingFunction>>(new CssList<CssEasingFunction>(items.ToArray(), ", "));
    }

    /// <summary>
    /// One <c>&lt;easing-function&gt;</c>: a keyword, <c>cubic-bezier()</c>, <c>steps()</c> or
    /// <c>linear()</c>; null for anything else.
    /// </summary>
    internal static CssEasingFunction? Easing(CssComponentValue? v)
    {
        // Keywords match case-insensitively after ASCII lowering, so `EASE-IN` yields the shared
        // EaseIn instance.
        if (v is CssToken { Type: CssTokenType.Ident } id)
        {
            return CssSerializer.ToAsciiLower(id.Value) switch
            {
                "linear" => CssEasingFunction.Linear,
                "ease" => CssEasingFunction.Ease,
                "ease-in" => CssEasingFunction.EaseIn,
                "ease-out" => CssEasingFunction.EaseOut,
                "ease-in-out" => CssEasingFunction.EaseInOut,
                "step-start" => CssEasingFunction.StepStart,
                "step-end" => CssEasingFunction.StepEnd,
                _ => null,
            };
        }

        if (v is not CssFunction f)
            return null;
        // The reader is set up for every function, although linear() walks its raw arguments
        // itself.
        var r = new ValueReader(f.Arguments);
        switch (CssSerializer.ToAsciiLower(f.Name))
        {
            case "linear":
                return LinearPoints(f.Arguments);
            case "cubic-bezier":
            {
                // Four numbers; both x values must lie in [0, 1].
                var p = new double[4];
                for (int i = 0; i < 4; i++)
                {
                    if (i > 0 && !r.TryComma()) return null;
                    // Each of the four items must pass TryNumber, which accepts number nodes that
                    // need no context.
                    if (r.Next() is not { } c || !TryNumber(c, out p[i])) return null;
                }
                // Trailing arguments fail, and only x is bounded: `cubic-bezier(0.3, -0.5, 0.7,
                // 1.5)` is accepted, while an x of 1.2 is not.
                if (!r.AtEnd || p[0] < 0 || p[0] > 1 || p[2] < 0 || p[2] > 1) return null;
                return CssEasingFunction.CubicBezier(p[0], p[1], p[2], p[3]);
            }
            case "steps":
            {
                // The count must be an integer-typed number token, so `steps(2.0)` is rejected.
                if (r.Next() is not CssToken { Type: CssTokenType.Number, NumberType: CssNumberType.Integer } count)
                    return null;
                var position = CssStepPosition.JumpEnd;
                // Without a position the default is jump-end; `start` and `end` are accepted as
                // aliases of jump-start and jump-end.
                if (r.TryComma())
                {
                    switch (r.PeekIdentLower())
                    {
                        case "jump-start" or "start": position = CssStepPosition.JumpStart; break;
                        case "jump-end" or "end": position = CssStepPosition.JumpEnd; break;
                        case "jump-none": position = CssStepPosition.JumpNone; break;
                        case "jump-both": position = CssStepPosition.JumpBoth; break;
                        default: return null;
                    }
                    r.Advance();
                }
                // jump-none needs two steps to have an interval; the rest need one.
                int min = position == CssStepPosition.JumpNone ? 2 : 1;
                // `steps(1, jump-none)` returns null while `steps(2, jump-none)` passes; the
                // int.MaxValue bound keeps the cast below in range.
                if (!r.AtEnd || count.Number < min || count.Number > int.MaxValue) return null;
                return CssEasingFunction.Steps((int)count.Number, position);
            }
            default:
                return null;
        }
    }

    // `linear( <number> <percentage>? , … )`: distances are proportions of the
    // total duration. An omitted first input is 0 and an omitted last is 1; each
    // omitted input fills in between its neighbours (CSS Easing Functions §3.4).
    private static CssEasingFunction? LinearPoints(System.Collections.Generic.IReadOnlyList<CssComponentValue> args)
    {
        // Parallel lists in which outputs[k] and inputs[k] describe point k; NaN marks an input
        // still to be filled.
        var outputs = new System.Collections.Generic.List<double>();
        var inputs = new System.Collections.Generic.List<double>();
        var r = new ValueReader(args);
        // `linear()` with no arguments is invalid.
        if (r.AtEnd)
            return null;
        while (true)
        {
            double? output = null;
            var inputsOfPoint = new System.Collections.Generic.List<double>(2);
            // A stop is a number with up to two percentage inputs, in either order;
            // two inputs yield two points.
            while (!r.AtEnd && r.Peek() is not CssToken { Type: CssTokenType.Comma })
            {
                var v = r.Next();
                // The first number becomes the output; a second plain number in the same stop is
                // neither output nor percentage and fails.
                if (output is null && TryNumber(v, out double n)) { output = n; continue; }
                if (inputsOfPoint.Count < 2 && v is CssToken { Type: CssTokenType.Percentage } pct)
                {
                    inputsOfPoint.Add(pct.Number / 100.0);
                    continue;
                }
                return null;
            }
            if (output is null)
                return null;
            // A stop without a percentage gives one point with a NaN input; `0.5 25% 75%` gives
            // two points with the same output, a flat segment.
            if (inputsOfPoint.Count == 0)
            {
                outputs.Add(output.Value);
                inputs.Add(double.NaN);
            }
            foreach (var p in inputsOfPoint)
            {
                outputs.Add(output.Value);
                inputs.Add(p);
            }
            // Bound the point list.
            if (outputs.Count > 10000)
                return null;
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        int n0 = outputs.Count;
        // Example: `linear(0, 0.3, 1)` starts with inputs [NaN, NaN, NaN]. The first becomes 0 and
        // the last max(1, largest defined input) = 1, and the fill below sets the middle to 0.5.
        // With `linear(0, 0.5 150%, 1)` the last becomes 1.5.
        if (double.IsNaN(inputs[0])) inputs[0] = 0;
        if (n0 > 1 && double.IsNaN(inputs[n0 - 1])) inputs[n0 - 1] = System.Math.Max(1, MaxInput(inputs));
        // Keep the defined inputs non-decreasing, then fill the missing ones evenly
        // between the nearest defined ones.
        double prev = inputs[0];
        // Example: inputs 50% then 20% become 0.5 and 0.5, a vertical jump; NaN entries are
        // skipped and leave prev unchanged.
        for (int i = 1; i < n0; i++)
        {
            if (double.IsNaN(inputs[i])) continue;
            if (inputs[i] < prev) inputs[i] = prev;
            prev = inputs[i];
        }
        // With two or more points the last input is always defined, so the search for the next
        // defined input stops inside the list.
        for (int i = 1; i < n0; i++)
        {
            if (!double.IsNaN(inputs[i])) continue;
            int end = i;
            while (double.IsNaN(inputs[end])) end++;
            double start = inputs[i - 1], fin = inputs[end];
            for (int j = i; j < end; j++)
                inputs[j] = start + (fin - start) * (j - i + 1) / (end - i + 1);
            i = end;
        }
        return CssEasingFunction.Points(outputs.ToArray(), inputs.ToArray());
    }

    /// <summary>
    /// Returns the largest defined input, never below 0, ignoring NaN entries.
    /// </summary>
    internal static double MaxInput(System.Collections.Generic.List<double> l)
    {
        double max = 0;
        foreach (var x in l) if (!double.IsNaN(x) && x > max) max = x;
        return max;
    }

    private static bool TryNumber(CssComponentValue v, out double n)
    {
        n = 0;
        // Negative numbers are allowed. Nodes flagged context-dependent are refused; the rest are
        // computed against a fixed LengthContext(16, 16) and s_env, then passed through
        // CalcMath.FiniteDouble.
        var node = ValueParsers.NumberNode(v, nonNegative: false);
        if (node is null || node.IsContextDependent)
            return false;
        n = CalcMath.FiniteDouble(node.Compute(new LengthContext(16, 16, s_env)).Number);
        return true;
    }

    // ---- Identifier lists ----

    public static CssValue? TransitionProperty(ref ValueReader r)
    {
        // `none` is valid only as the entire value and yields an empty list; `none, opacity` fails
        // here, and `opacity, none` fails in TransitionPropertyName.
        if (r.TryIdent("none"))
            return r.AtEnd ? new PrecomputedValue<CssList<string>>(CssList<string>.Empty) : null;
        var first = TransitionPropertyName(r.Next());
        if (first is null)
            return null;
        if (r.AtEnd)
            return new PrecomputedValue<CssList<string>>(CssList<string>.Single(first, ", "));
        if (!r.TryComma())
            return null;
        var names = new System.Collections.Generic.List<string>(4) { first };
        while (true)
        {
            var name = TransitionPropertyName(r.Next());
            if (name is null)
                return null;
            names.Add(name);
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        return new PrecomputedValue<CssList<string>>(new CssList<string>(names.ToArray(), ", "));
    }

    // An unknown identifier matches nothing at runtime (CSS Transitions §2.1), so it
    // is kept; custom properties keep their case. `none` is valid only on its own,
    // and the wide keywords are excluded.
    internal static string? TransitionPropertyName(CssComponentValue v)
    {
        // Only identifiers qualify: `--Foo` is returned as written, while `Opacity` becomes
        // `opacity`.
        if (v is not CssToken { Type: CssTokenType.Ident, Value: { } name })
            return null;
        if (name.StartsWith("--", System.StringComparison.Ordinal))
            return name;
        var lower = JalleDor.Css.Syntax.CssSerializer.ToAsciiLower(name);
        return lower is "none" or "default" || CssWideKeywordValue.TryParse(lower, out _) ? null : lower;
    }

    public static CssValue? AnimationName(ref ValueReader r)
    {
        // A `none` item adds an empty string rather than ending the list, so `none, slide` is a
        // two-item list.
        var first = KeyframesName(r.Next());
        if (first is null)
            return null;
        if (r.AtEnd)
            return new PrecomputedValue<CssList<string>>(CssList<string>.Single(first, ", "));
        if (!r.TryComma())
            return null;
        var names = new System.Collections.Generic.List<string>(4) { first };
        while (true)
        {
            var name = KeyframesName(r.Next());
            if (name is null)
                return null;
            names.Add(name);
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        return new PrecomputedValue<CssList<string>>(new CssList<string>(names.ToArray(), ", "));
    }

    // `none` selects no animation (empty name); a string uses its value and an
    // identifier its text, case preserved — keyframes names are compared exactly.
    internal static string? KeyframesName(CssComponentValue v)
    {
        if (v is not CssToken tok)
            return null;
        switch (tok.Type)
        {
            case CssTokenType.String:
                // A quoted name is taken as is, so `"none"` names a keyframes rule rather than
                // selecting no animation.
                return tok.Value;
            case CssTokenType.Ident:
                {
                    var lower = JalleDor.Css.Syntax.CssSerializer.ToAsciiLower(tok.Value);
                    // Only the check ignores case: `NONE` selects no animation, `Initial` is
                    // rejected as a wide keyword, and `Slide` is returned as `Slide`.
                    return lower == "none" ? string.Empty : lower == "default" || CssWideKeywordValue.TryParse(lower, out _) ? null : tok.Value;
                }
            default:
                return null;
        }
    }

    public static CssValue? IterationCountList(ref ValueReader r)
    {
        if (!TryIterationCount(ref r, out float first))
            return null;
        if (r.AtEnd)
            return new PrecomputedValue<CssList<float>>(CssList<float>.Single(first, ", "));
        if (!r.TryComma())
            return null;
        var counts = new System.Collections.Generic.List<float>(4) { first };
        while (true)
        {
            if (!TryIterationCount(ref r, out float c))
                return null;
            counts.Add(c);
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        return new PrecomputedValue<CssList<float>>(new CssList<float>(counts.ToArray(), ", "));
    }

    internal static bool TryIterationCount(ref ValueReader r, out float n)
    {
        n = 1;
        int start = r.Position;
        var v = r.Next();
        // `infinite` maps to positive infinity; any other count must be a non-negative number, and
        // fractions such as `2.5` are allowed.
        if (v is CssToken { } kw && kw.IsIdent("infinite"))
        {
            n = float.PositiveInfinity;
            return true;
        }
        // A negative count or non-number rewinds the reader and leaves n at 1.
        if (!TryNumber(v, out double c) || c < 0)
        {
            r.Position = start;
            return false;
        }
        n = (float)c;
        return true;
    }

    // ---- Keyword lists (animation-direction / -fill-mode / -play-state) ----

    public static CssValue? KeywordList<T>(ref ValueReader r, KeywordTable table, System.Func<int, T> convert)
    {
        // Each item must be an identifier that the table knows; the table's integer id is turned
        // into T by convert.
        if (r.Next() is not CssToken first || first.Type != CssTokenType.Ident || !table.TryGet(first.Value, out int id))
            return null;
        T value = convert(id);
        if (r.AtEnd)
            return new PrecomputedValue<CssList<T>>(CssList<T>.Single(value, ", "));
        if (!r.TryComma())
            return null;
        var items = new System.Collections.Generic.List<T>(4) { value };
        while (true)
        {
            if (r.Next() is not CssToken t || t.Type != CssTokenType.Ident || !table.TryGet(t.Value, out int i))
                return null;
            items.Add(convert(i));
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        return new PrecomputedValue<CssList<T>>(new CssList<T>(items.ToArray(), ", "));
    }
}
