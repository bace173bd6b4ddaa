using JalleDor.Foundation;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>Parsing and computation of the <c>filter</c> property. A list whose lengths
/// and colors are all context-free is computed once at parse time; otherwise
/// <see cref="FilterListValue.Computed"/> stays null and the list is resolved
/// against the caller's context.</summary>
internal static class FilterParsers
{
    /// <summary>The default environment used to compute context-free lists.</summary>
    private static readonly CssEnvironment s_env = new();

    /// <summary>
    /// One parsed function. Kind decides which fields are used; the others stay null, zero or
    /// default.
    /// </summary>
    internal readonly struct SpecifiedFilter(CssFilterKind kind, double amount, CalcNode? length, CalcNode? x, CalcNode? y, CssColor color, string? url)
    {
        public CssFilterKind Kind { get; } = kind;

        /// <summary>The number argument of the amount filters, or the angle of
        /// <c>hue-rotate</c>.</summary>
        public double Amount { get; } = amount;

        /// <summary>&lt;shadow-radius&gt; or &lt;absolute-length [0,&infin;]&gt;; null otherwise.</summary>
        public CalcNode? Length { get; } = length;

        /// <summary>x-offset sub-parameter, drop-shadow only.</summary>
        public CalcNode? X { get; } = x;

        /// <summary>y-offset sub-parameter, drop-shadow only.</summary>
        public CalcNode? Y { get; } = y;

        public CssColor Color { get; } = color;

        public string? Url { get; } = url;
    }

    /// <summary>Either a computed <see cref="CssFilterList"/> or a syntactic
    /// <see cref="SpecifiedFilter"/> sequence with the color slots still
    /// unresolved. <see cref="ComputeList"/> resolves the syntactic form with the
    /// caller's context.</summary>
    internal sealed class FilterListValue(SpecifiedFilter[] filters, CssFilterList? computed) : CssValue
    {
        public SpecifiedFilter[] Filters { get; } = filters;

        public CssFilterList? Computed { get; } = computed;
    }

    /// <summary>
    /// Gives one function per entry, in order. Blur and the drop-shadow radius are floored at 0, so
    /// a calc that yields -3px becomes 0.
    /// </summary>
    internal static CssFilterList Compute(SpecifiedFilter[] arr, in LengthContext ctx)
    {
        var output = new CssFilterFunction[arr.Length];
        for (int i = 0; i < arr.Length; i++)
        {
            var f = arr[i];
            output[i] = f.Kind switch
            {
                CssFilterKind.Blur => new(CssFilterKind.Blur, Math.Max(0, dv(f.Length, in ctx))),
                CssFilterKind.DropShadow => new(CssFilterKind.DropShadow, Math.Max(0, dv(f.Length, in ctx)), dv(f.X, in ctx), dv(f.Y, in ctx), ctx.ResolveColor(f.Color)),
                CssFilterKind.Url => new(CssFilterKind.Url, 0, url: f.Url),
                _ => new(f.Kind, (float)f.Amount),
            };
        }
        return new(output);
    }

    /// <summary>Parses a filter list: <c>none</c>, or one or more filter functions and
    /// <c>url()</c> tokens. An unrecognized function (or a recognized one with a bad
    /// argument shape) rejects the whole property.</summary>
    public static CssValue? FilterList(ref ValueReader r)
    {
        // none becomes the shared empty computed list.
        if (r.TryIdent("none")) return new FilterListValue([], CssFilterList.None);
        var list = new List<SpecifiedFilter>();
        while (!r.AtEnd)
        {
            // More than 1024 functions rejects the whole value instead of truncating it.
            if (list.Count >= 1024) return null;
            var v = r.Next();
            SpecifiedFilter? f;
            // A bare url token; its value is stored as it stands.
            if (v is CssToken u && u.Type == CssTokenType.Url)
                f = new(CssFilterKind.Url, 0, null, null, null, default, u.Value);
            else if (v is CssFunction fn)
                f = Function(fn);
            else
                // Any other token at the value position lands here.
                return null;
            if (f is null)
                return null;
            list.Add(f.Value);
        }
        if (list.Count == 0)
            return null; // nothing but whitespace: not in the grammar
        var arr = list.ToArray();
        // A list with no context-dependent length or color is computed once here.
        bool contextual = false;
        foreach (var f in arr)
        {
            if (f.Length?.IsContextDependent == true || f.X?.IsContextDependent == true || f.Y?.IsContextDependent == true || f.Color.DependsOnColorScheme)
            {
                contextual = true;
                break;
            }
        }
        // A context-free list is computed here once, and ComputeList then returns that same object
        // to every caller.
        return new FilterListValue(arr, contextual ? null : Compute(arr, new(16, 16, s_env)));
    }

    // Resolves an optional length to finite pixels; zero when absent.
    internal static float dv(CalcNode? n, in LengthContext c) => n is null ? 0 : CalcMath.Finite(n.Compute(in c).Px);

    /// <summary>
    /// Returns null for a name not listed or for extra or malformed arguments. Names match without
    /// regard to ASCII case.
    /// </summary>
    private static SpecifiedFilter? Function(CssFunction fn)
    {
        var name = CssSerializer.ToAsciiLower(fn.Name);
        var args = new ValueReader(fn.Arguments);
        switch (name)
        {
            case "url":
                // One <string> and nothing else.
                if (args.Next() is CssToken u && u.Type == CssTokenType.String && args.AtEnd)
                {
                    return new(CssFilterKind.Url, 0, null, null, null, default, u.Value);
                }
                return null;
            case "blur":
                // [0,∞] length; omitting it entirely is valid.
                if (args.AtEnd)
                    return new(CssFilterKind.Blur, 0, null, null, null, default, null);
                var ln = ValueParsers.LengthPercentageNode(args.Next(), true, false);
                return ln is not null && args.AtEnd ? new(CssFilterKind.Blur, 0, ln, null, null, default, null) : null;
            case "hue-rotate":
                // <angle>; omitted means 0.
                double angle = 0;
                // Zero or one angle; a second argument rejects the function.
                if (!args.AtEnd && (!ValueParsers.TryAngle(args.Next(), out angle) || !args.AtEnd)) return null;
                return new(CssFilterKind.HueRotate, angle, null, null, null, default, null);
            case "brightness" or "contrast" or "saturate" or "grayscale" or "invert" or "opacity" or "sepia":
                var kind = name switch
                {
                    "brightness" => CssFilterKind.Brightness,
                    "contrast" => CssFilterKind.Contrast,
                    "grayscale" => CssFilterKind.Grayscale,
                    "invert" => CssFilterKind.Invert,
                    "opacity" => CssFilterKind.Opacity,
                    "saturate" => CssFilterKind.Saturate,
                    _ => CssFilterKind.Sepia,
                };
                // Omitted means 1.
                double amount = 1;
                // A negative amount rejects, and so does any argument after the first.
                if (!args.AtEnd && (!TransformParsers.NumPct(args.Next(), out amount) || !args.AtEnd || amount < 0))
                    return null;
                // These four cap at 1, so invert(3) stores 1; brightness, contrast and saturate
                // keep values above 1.
                if (kind is CssFilterKind.Grayscale or CssFilterKind.Invert or CssFilterKind.Opacity or CssFilterKind.Sepia)
                    amount = Math.Min(1, amount);
                return new(kind, amount, null, null, null, default, null);
            case "drop-shadow":
                // <length>{2,3} and an optional <color> before or after them.
                CssColor? dropColor = null;
                var lens = new List<CalcNode>(3);
                bool nonlength = false;
                while (!args.AtEnd)
                {
                    var t = args.Peek();
                    // Only the first color is accepted. A second fails this test, then fails as a
                    // length, which rejects the function.
                    if (dropColor is null && CssColorParser.TryParse(t, out var c))
                    {
                        // A color after the lengths ends them.
                        if (lens.Count > 0) nonlength = true;
                        args.Advance();
                        dropColor = c;
                        continue;
                    }
                    // At most three lengths, and none after a trailing color.
                    if (nonlength || lens.Count == 3 || ValueParsers.LengthPercentageNode(t, false, false) is not { } l) return null;
                    args.Advance();
                    lens.Add(l);
                }
                // The first two lengths are the x and y offsets; a third is the blur.
                if (lens.Count < 2) return null;
                // A negative literal blur radius is invalid.
                if (lens.Count == 3 && lens[2] is CalcLeaf { Value: < 0 }) return null;
                // Lengths map to x, y and blur. With no color given, currentcolor is used.
                return new(CssFilterKind.DropShadow, 0, lens.Count == 3 ? lens[2] : null, lens[0], lens[1], dropColor ?? CssColor.CurrentColor, null);
            default:
                return null; // unrecognized → reject
        }
    }
    /// <summary>
    /// v must be a FilterListValue, or the cast throws InvalidCastException. dependent is true when
    /// the list was computed for this context.
    /// </summary>
    public static CssFilterList ComputeList(CssValue v, in LengthContext ctx, out bool dependent)
    {
        var fl = (FilterListValue)v;
        dependent = fl.Computed is null;
        return fl.Computed ?? Compute(fl.Filters, in ctx);
    }
}
