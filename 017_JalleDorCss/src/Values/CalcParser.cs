/*
 * Turns the component values inside a CSS math function into a CalcNode tree, checking arity and
 * unit categories as it goes. ParseComponent is the entry point: a plain token becomes a leaf
 * through ParseToken, and a math function goes down through ParseFunction, which splits its
 * arguments on commas and hands each one to ParseSum. ParseSum calls ParseProduct, which calls
 * ParseValue, and ParseValue recurses back into ParseSum for parenthesised blocks and into
 * ParseFunction for nested functions. A depth value and a node counter passed by ref are shared
 * through the whole descent, and parsing stops once either passes MaxDepth or MaxNodes. Every
 * failure returns null rather than throwing.
 */
using System;
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// Recursive-descent parser for the CSS math functions that lexed to
/// <see cref="CssFunction"/> (CSS Values 4 §10): calc(), min(), max(),
/// clamp(), round(), mod(), rem(), sin/cos/tan, asin/acos/atan, atan2, pow,
/// sqrt, hypot, log, exp, abs and sign. <see cref="ParseCalcSizeSum"/> serves
/// the first argument of calc-size().
/// </summary>
internal static class CalcParser
{
    /// <summary>
    /// MaxDepth bounds the nesting of blocks and functions, and MaxNodes bounds the nodes counted
    /// in one parse; crossing either limit makes the parse return null.
    /// </summary>
    public const int MaxDepth = 32, MaxNodes = 1024;

    /// <summary>
    /// Names are compared ASCII case-insensitively, so "CALC" and "Min" match, and -webkit-calc is
    /// treated exactly like calc.
    /// </summary>
    public static bool IsMathFunction(string name) =>
        CssSerializer.ToAsciiLower(name) is "calc" or "sign" or "asin" or "acos"
            or "atan" or "sqrt" or "min" or "max" or "mod" or "rem" or "abs" or "sin"
            or "cos" or "tan" or "pow" or "log" or "exp" or "clamp" or "round"
            or "atan2" or "hypot" or "-webkit-calc";

    /// <summary>
    /// Returns null for anything that is neither a token nor a recognised math function.
    /// allowUnitlessZero only affects a bare top-level token, because ParseValue passes false for
    /// tokens inside a function.
    /// </summary>
    public static CalcNode? ParseComponent(CssComponentValue value, PercentMode percent,
        bool allowUnitlessZero)
    {
        if (value is CssToken t) return ParseToken(t, percent, allowUnitlessZero);
        if (value is CssFunction f && IsMathFunction(f.Name))
        {
            // The node budget starts at zero for each top-level function, so MaxNodes covers one
            // whole expression.
            int nodes = 0;
            CalcNode? c = ParseFunction(f, percent, 0, ref nodes);
            // A number, angle or time result that still carries a percentage is rejected, even
            // though it parsed.
            return c is not null
                && c.Category is CalcCategory.Number or CalcCategory.Angle or CalcCategory.Time
                && c.HasPercent ? null : c;
        }
        return null;
    }

    private static CalcNode? ParseToken(CssToken t, PercentMode percent, bool allowUnitlessZero)
    {
        switch (t.Type)
        {
            case CssTokenType.Number:
                // With allowUnitlessZero, a bare 0 becomes 0px so it counts as a length; any other
                // number, such as 3, stays a plain number.
                if (allowUnitlessZero && t.Number == 0)
                    return CalcLeaf.Length(CssLength.Px(0));
                return CalcLeaf.Number(t.Number);
            case CssTokenType.Percentage:
                // PercentMode.None rejects percentages. Number mode divides by 100, so 50% becomes
                // 0.5, and every other mode keeps the raw value as a percent leaf.
                if (percent == PercentMode.None) return null;
                return percent == PercentMode.Number
                    ? CalcLeaf.Number(t.Number / 100d)
                    : CalcLeaf.Percent(t.Number);
            case CssTokenType.Dimension:
                // The unit is tried as a length first, then as an angle (converted to degrees),
                // then as a time (converted to milliseconds), passing the original unit along. An
                // unknown unit gives null.
                if (CssLength.TryParseUnit(t.Unit, out var unit))
                    return CalcLeaf.Length(new CssLength(t.Number, unit));
                if (CssUnits.TryAngleToDegrees(t.Number, t.Unit, out var deg))
                    return CalcLeaf.Angle(deg, t.Unit);
                if (CssUnits.TryTimeToMilliseconds(t.Number, t.Unit, out var ms))
                    return CalcLeaf.Time(ms, t.Unit);
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// calc-size()'s first argument is a &lt;calc-sum&gt; in which "size" may
    /// appear as a leaf — the one place CalcNode.Size is legal.
    /// </summary>
    public static CalcNode? ParseCalcSizeSum(IReadOnlyList<CssComponentValue> list,
        bool allowSize, int depth, ref int nodes) =>
        depth < MaxDepth ? ParseSum(list, PercentMode.Length, depth, ref nodes, allowSize) : null;

    // ----- functions -----------------------------------------------------

    private static CalcNode? ParseFunction(CssFunction f, PercentMode percent, int depth,
        ref int nodes, bool allowSize = false)
    {
        // Checked before the arguments are split, so a function already at MaxDepth fails without
        // descending further.
        if (depth >= MaxDepth) return null;
        string name = CssSerializer.ToAsciiLower(f.Name);
        // SplitCommas always returns at least one list, so args[0] exists even for an empty call.
        // That empty list then fails in ParseValue.
        var args = SplitCommas(f.Arguments);

        switch (name)
        {
            case "calc" or "-webkit-calc":
            {
                if (args.Count != 1) return null;
                CalcNode? inner = ParseSum(args[0], percent, depth + 1, ref nodes, allowSize);
                // calc wraps its single sum in a Calc node of the same category, so calc(1px)
                // stays a Length.
                return inner is null ? null
                    : new CalcOperation(CalcOperation.Op.Calc, inner.Category, new[] { inner });
            }

            case "min" or "max":
            {
                // No upper arity limit; a single argument is accepted.
                if (args.Count < 1) return null;
                var ops = new CalcNode[args.Count];
                for (int i = 0; i < args.Count; i++)
                {
                    CalcNode? sum = ParseSum(args[i], percent, depth + 1, ref nodes, allowSize);
                    if (sum is null) return null;
                    ops[i] = sum;
                }
                // Every argument must share one category, except that lengths and percentages
                // merge into LengthPercent. For example, min(1px, 2s) returns null.
                CalcCategory? cat = Combine(ops);
                return cat is { } c ? new CalcOperation(
                    name == "min" ? CalcOperation.Op.Min : CalcOperation.Op.Max, c, ops) : null;
            }

            case "clamp":
            {
                // clamp needs exactly three sums, and their categories are combined the same way
                // as for min and max.
                if (args.Count != 3) return null;
                var ops = new CalcNode[3];
                for (int i = 0; i < 3; i++)
                {
                    CalcNode? sum = ParseSum(args[i], percent, depth + 1, ref nodes, allowSize);
                    if (sum is null) return null;
                    ops[i] = sum;
                }
                CalcCategory? cat = Combine(ops);
                return cat is { } c ? new CalcOperation(CalcOperation.Op.Clamp, c, ops) : null;
            }

            case "round":
                return ParseRound(args, percent, depth, ref nodes, allowSize);

            case "mod" or "rem" or "atan2":
            {
                if (args.Count != 2 || !TryParseArgs(args, 0, percent, depth, ref nodes, allowSize, out var ops))
                    return null;
                CalcCategory? c = Combine(ops);
                if (!c.HasValue) return null;
                CalcFunctionKind kind = name == "mod" ? CalcFunctionKind.Mod
                    : name == "rem" ? CalcFunctionKind.Rem : CalcFunctionKind.Atan2;
                // mod and rem take the combined argument category, but atan2 always yields an
                // angle. For example, atan2(1px, 2px) is an Angle.
                return Function(kind, kind == CalcFunctionKind.Atan2 ? CalcCategory.Angle : c.Value, ops, ref nodes);
            }

            case "hypot":
            {
                // hypot takes one or more arguments of a shared or length-like category.
                if (!TryParseArgs(args, 0, percent, depth, ref nodes, allowSize, out var ops)) return null;
                CalcCategory? c = Combine(ops);
                return c.HasValue ? Function(CalcFunctionKind.Hypot, c.Value, ops, ref nodes) : null;
            }

            case "sign" or "abs":
            {
                if (args.Count != 1 || !TryParseArgs(args, 0, percent, depth, ref nodes, allowSize, out var ops))
                    return null;
                // abs keeps its argument's category, so abs(-3px) is a length; sign always yields
                // a number.
                return name == "abs"
                    ? Function(CalcFunctionKind.Abs, ops[0].Category, ops, ref nodes)
                    : Function(CalcFunctionKind.Sign, CalcCategory.Number, ops, ref nodes);
            }

            case "sin" or "cos" or "tan":
            {
                if (args.Count != 1 || !TryParseArgs(args, 0, percent, depth, ref nodes, allowSize, out var ops)) return null;
                // Only a number or an angle is accepted, and the result is always a number.
                if (ops[0].Category is not (CalcCategory.Number or CalcCategory.Angle)) return null;
                CalcFunctionKind kind = name == "sin" ? CalcFunctionKind.Sin
                    : name == "cos" ? CalcFunctionKind.Cos : CalcFunctionKind.Tan;
                return Function(kind, CalcCategory.Number, ops, ref nodes);
            }

            case "asin" or "acos" or "atan":
            {
                // The inverse functions need a plain number argument and yield an angle.
                if (args.Count != 1 || !TryParseArgs(args, 0, percent, depth, ref nodes, allowSize, out var ops)
                    || ops[0].Category != CalcCategory.Number) return null;
                CalcFunctionKind kind = name == "asin" ? CalcFunctionKind.Asin
                    : name == "acos" ? CalcFunctionKind.Acos : CalcFunctionKind.Atan;
                return Function(kind, CalcCategory.Angle, ops, ref nodes);
            }

            case "sqrt" or "pow" or "exp" or "log":
            {
                int min = name == "pow" ? 2 : 1;
                int max = name == "pow" || name == "log" ? 2 : 1;
                if (args.Count < min || args.Count > max
                    || !TryParseArgs(args, 0, percent, depth, ref nodes, allowSize, out var ops)) return null;
                foreach (CalcNode o in ops) if (o.Category != CalcCategory.Number) return null;
                CalcFunctionKind kind = name == "pow" ? CalcFunctionKind.Pow
                    : name == "sqrt" ? CalcFunctionKind.Sqrt
                    : name == "exp" ? CalcFunctionKind.Exp : CalcFunctionKind.Log;
                return Function(kind, CalcCategory.Number, ops, ref nodes);
            }

            default: return null;
        }
    }

    private static CalcNode? Function(CalcFunctionKind kind, CalcCategory category,
        CalcNode[] ops, ref int nodes)
    {
        // Charges one node to the shared budget before building, so each function result costs one
        // node on top of its arguments.
        if (++nodes > MaxNodes) return null;
        return new CalcOperation(kind, category, ops);
    }

    private static bool TryParseArgs(List<List<CssComponentValue>> args, int start,
        PercentMode percent, int depth, ref int nodes, bool allowSize, out CalcNode[] ops)
    {
        // ops is allocated before parsing, so when this returns false the array may be only partly
        // filled. It also returns false when start leaves nothing to parse.
        ops = new CalcNode[args.Count - start];
        for (int i = start; i < args.Count; i++)
        {
            CalcNode? n = ParseSum(args[i], percent, depth + 1, ref nodes, allowSize);
            if (n is null) return false;
            ops[i - start] = n;
        }
        return ops.Length > 0;
    }

    private static CalcNode? ParseRound(List<List<CssComponentValue>> args, PercentMode percent,
        int depth, ref int nodes, bool allowSize)
    {
        // <rounding-strategy> per §10.8, with "nearest" the default.
        CalcFunctionKind kind = CalcFunctionKind.RoundNearest;
        int off = 0;
        // A first argument that is exactly one of the four strategy keywords is consumed (off =
        // 1). Any other single identifier falls through and is parsed as a value, so round(pi)
        // still works.
        var first = SingleIdent(args[0]);
        if (first is not null)
        {
            switch (first)
            {
                case "nearest": kind = CalcFunctionKind.RoundNearest; off = 1; break;
                case "up": kind = CalcFunctionKind.RoundUp; off = 1; break;
                case "down": kind = CalcFunctionKind.RoundDown; off = 1; break;
                case "to-zero": kind = CalcFunctionKind.RoundToZero; off = 1; break;
            }
        }
        // One or two values must remain after the strategy. round(up, 7px, 2px) has count 2, while
        // round(up) has count 0 and fails.
        int count = args.Count - off;
        if (count is < 1 or > 2 || !TryParseArgs(args, off, percent, depth, ref nodes, allowSize, out var ops))
            return null;
        // With one value, only a number may be rounded: round(2.5) parses but round(3px) is null.
        // With two values, categories combine as in min and max.
        CalcCategory? cat = count == 1
            ? (ops[0].Category is CalcCategory.Number ? CalcCategory.Number : null)
            : Combine(ops);
        return cat is { } c ? Function(kind, c, ops, ref nodes) : null;
    }

    internal static string? SingleIdent(List<CssComponentValue> list)
    {
        // Yields the lowercased identifier only when the list holds exactly one ident besides
        // whitespace; an empty list or any other token gives null.
        string? result = null;
        foreach (var v in list)
        {
            if (v is CssToken t && t.Type == CssTokenType.Whitespace) continue;
            if (result is not null || v is not CssToken id || id.Type != CssTokenType.Ident) return null;
            result = CssSerializer.ToAsciiLower(id.Value);
        }
        return result;
    }

    internal static List<List<CssComponentValue>> SplitCommas(IReadOnlyList<CssComponentValue> args)
    {
        var result = new List<List<CssComponentValue>>();
        var cur = new List<CssComponentValue>();
        // Only top-level comma tokens split, because nested functions and blocks are single
        // component values. A trailing comma leaves an empty final list, which fails later in
        // ParseSum.
        foreach (var v in args)
        {
            if (v is CssToken t && t.Type == CssTokenType.Comma) { result.Add(cur); cur = new(); }
            else cur.Add(v);
        }
        result.Add(cur);
        return result;
    }

    // ----- <calc-sum> / <calc-product> / <calc-value> --------------------

    private static CalcNode? ParseSum(IReadOnlyList<CssComponentValue> list, PercentMode percent,
        int depth, ref int nodes, bool allowSize = false)
    {
        int i = 0;
        SkipWs(list, ref i);
        CalcNode? first = ParseProduct(list, ref i, percent, depth, ref nodes, allowSize);
        if (first is null) return null;
        List<CalcNode>? ops = null;
        while (true)
        {
            bool ws = SkipWs(list, ref i);
            if (i >= list.Count) break;
            // After the first term, anything other than whitespace followed by a + or - delimiter
            // makes the whole sum invalid.
            if (!ws || list[i] is not CssToken op ||
                (!op.IsDelim('+') && !op.IsDelim('-')))
                return null;                                             // trailing content
            i++;
            // Whitespace must also follow the operator, so "1px + (2px)" parses but "1px +(2px)"
            // returns null.
            if (!SkipWs(list, ref i)) return null;                       // requires surrounding whitespace
            CalcNode? rhs = ParseProduct(list, ref i, percent, depth, ref nodes, allowSize);
            if (rhs is null) return null;
            // Subtraction is stored as adding a Negate node, which costs an extra node: 10px - 2px
            // becomes Sum(10px, Negate(2px)).
            if (op.IsDelim('-')) { if (++nodes > MaxNodes) return null; rhs = new CalcOperation(CalcOperation.Op.Negate, rhs.Category, new[] { rhs }); }
            (ops ??= new List<CalcNode> { first }).Add(rhs);
        }
        if (ops is null) return first;                                   // single term: keep its category
        var arr = ops.ToArray();
        // For example, 1px + 50% combines to LengthPercent, while 1px + 2s returns null.
        CalcCategory? cat = Combine(arr);                                // sum of lengths/percents mix
        return cat is { } c && ++nodes <= MaxNodes ? new CalcOperation(CalcOperation.Op.Sum, c, arr) : null;
    }

    private static CalcNode? ParseProduct(IReadOnlyList<CssComponentValue> list, ref int i,
        PercentMode percent, int depth, ref int nodes, bool allowSize)
    {
        CalcNode? first = ParseValue(list, ref i, percent, depth, ref nodes, allowSize);
        if (first is null) return null;
        List<CalcNode>? factors = null;
        while (true)
        {
            // Whitespace is consumed only when * or / follows; otherwise i is restored, so
            // ParseSum still sees the whitespace it needs before + or -.
            int save = i;
            SkipWs(list, ref i);
            if (i >= list.Count || list[i] is not CssToken op || (!op.IsDelim('*') && !op.IsDelim('/')))
            {
                i = save; break;
            }
            i++;
            SkipWs(list, ref i);
            CalcNode? rhs = ParseValue(list, ref i, percent, depth, ref nodes, allowSize);
            if (rhs is null) return null;
            if (op.IsDelim('/'))
            {
                // The divisor must be a number, and division becomes multiplication by an Invert
                // node: 10px / 2 is Product(10px, Invert(2)).
                if (rhs.Category != CalcCategory.Number || ++nodes > MaxNodes) return null;
                rhs = new CalcOperation(CalcOperation.Op.Invert, CalcCategory.Number, new[] { rhs });
            }
            (factors ??= new List<CalcNode> { first }).Add(rhs);
        }
        if (factors is null) return first;
        // Product: at most one non-number factor (CSS Values §10.2).
        CalcCategory cat = CalcCategory.Number;
        bool seen = false;
        // The single non-number factor gives the product its category, so 2 * 3px is a Length and
        // 2px * 3px is null.
        foreach (var f in factors) if (f.Category != CalcCategory.Number)
        { if (seen) return null; seen = true; cat = f.Category; }
        return ++nodes <= MaxNodes ? new CalcOperation(CalcOperation.Op.Product, cat, factors.ToArray()) : null;
    }

    private static CalcNode? ParseValue(IReadOnlyList<CssComponentValue> list, ref int i,
        PercentMode percent, int depth, ref int nodes, bool allowSize)
    {
        // Every value visited costs one node, including a block or function, before its own
        // contents are counted.
        if (i >= list.Count || ++nodes > MaxNodes) return null;
        switch (list[i++])
        {
            case CssToken { Type: CssTokenType.Ident } id:
                // The only identifiers accepted are the math constants, plus size when allowSize
                // is set through ParseCalcSizeSum.
                switch (CssSerializer.ToAsciiLower(id.Value))
                {
                    case "pi": return CalcLeaf.Number(Math.PI);
                    case "e": return CalcLeaf.Number(Math.E);
                    case "infinity": return CalcLeaf.Number(double.PositiveInfinity);
                    case "-infinity": return CalcLeaf.Number(double.NegativeInfinity);
                    case "nan": return CalcLeaf.Number(double.NaN);
                    case "size" when allowSize: return CalcLeaf.Size;
                }
                return null;                                             // unknown constant
            // Unitless zero is off here, so a 0 inside a math function stays a number rather than
            // becoming 0px.
            case CssToken t: return ParseToken(t, percent, false);
            // Only parenthesis blocks are accepted; a square or curly block falls to the default
            // case and fails.
            case CssSimpleBlock { Open: '(' } b:
                return depth + 1 >= MaxDepth ? null : ParseSum(b.Values, percent, depth + 1, ref nodes, allowSize);
            case CssFunction f when IsMathFunction(f.Name):
                return ParseFunction(f, percent, depth + 1, ref nodes, allowSize);
            default: return null;
        }
    }

    private static CalcCategory? Combine(CalcNode[] ops)
    {
        // ops must be non-empty. For example, [Length, Percent, Length] combines to LengthPercent,
        // while [Number, Length] gives null.
        CalcCategory c = ops[0].Category;
        for (int i = 1; i < ops.Length; i++)
        {
            var x = ops[i].Category;
            if (x == c) continue;
            if (IsLengthLike(x) && IsLengthLike(c)) c = CalcCategory.LengthPercent;
            else return null;
        }
        return c;
    }

    private static bool IsLengthLike(CalcCategory c) =>
        c is CalcCategory.Length or CalcCategory.Percent or CalcCategory.LengthPercent;

    private static bool SkipWs(IReadOnlyList<CssComponentValue> list, ref int i)
    {
        // Reports whether any whitespace was skipped; ParseSum relies on this to require spaces
        // around + and -.
        bool any = false;
        while (i < list.Count && list[i] is CssToken { Type: CssTokenType.Whitespace }) { i++; any = true; }
        return any;
    }
}
