/*
 * Parses vertical-align, letter- and word-spacing, text-indent, tab-size,
 * text-decoration-thickness and border-spacing into small value objects, and resolves those
 * objects into computed structs. Each parser reads tokens from a `ValueReader` and returns null to
 * reject the input. Keyword choices and calc nodes are stored in a shared `LengthKeywordValue` or
 * `PairValue`. The matching `Compute*` method casts its argument back to that type and evaluates
 * the stored node against a `LengthContext`, so it must only receive values from its own parser.
 */
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>Parsers and compute functions for the text, decoration, spacing and paint families.</summary>
internal static partial class TextParsers
{
    /// <summary>
    /// One carrier shared by several properties, so what `Keyword` means depends on the parser that
    /// built it: vertical-align uses 0–7 for keywords and 8 for a length, tab-size uses 0 for a
    /// number and 1 for a length, thickness uses 0 auto, 1 from-font and 2 a length.
    /// </summary>
    internal sealed class LengthKeywordValue : CssValue
    {
        public LengthKeywordValue(int keyword, CalcNode? node, int flags = 0)
        {
            Keyword = keyword;
            Node = node;
            Flags = flags;
        }

        public int Keyword { get; }
        /// <summary>
        /// Null when a keyword alone is the value; the compute methods then use `default` for the
        /// length part.
        /// </summary>
        public CalcNode? Node { get; }

        /// <summary>Ident flags, where the keyword alone doesn't determine the value.</summary>
        public int Flags { get; }
    }

    // ----- vertical-align (§4) -----------------------------------------------------------------

    /// <summary>
    /// <c>baseline | sub | super | text-top | text-bottom | middle | top | bottom | &lt;length-percentage&gt;</c>
    /// (§4.1) — a percentage is relative to <c>line-height</c>.
    /// </summary>
    public static CssValue? VerticalAlign(ref ValueReader r)
    {
        var value = r.Next();
        if (value is CssToken { Type: CssTokenType.Ident } ident)
        {
            // `ComputeVerticalAlign` casts these integers straight to `CssVerticalAlignKind`, so
            // each number here has to match that enum's underlying value.
            var keyword = CssSerializer.ToAsciiLower(ident.Value) switch
            {
                "baseline" => 0,
                "sub" => 1,
                "super" => 2,
                "text-top" => 3,
                "text-bottom" => 4,
                "middle" => 5,
                "top" => 6,
                "bottom" => 7,
                _ => -1,
            };
            return keyword < 0 ? null : new LengthKeywordValue(keyword, null);
        }

        // A bare 0 parses as a length.
        var node = ValueParsers.LengthPercentageNode(value, nonNegative: false);
        // 8 marks the length case, so "3px" is stored as keyword 8 with a node for 3px.
        return node is null ? null : new LengthKeywordValue(8, node);
    }

    public static CssVerticalAlign ComputeVerticalAlign(CssValue v, in LengthContext ctx)
    {
        // The cast throws `InvalidCastException` if the value was built by a parser that does not
        // produce `LengthKeywordValue`.
        var k = (LengthKeywordValue)v;
        return new CssVerticalAlign((CssVerticalAlignKind)k.Keyword,
            k.Node is null ? default : k.Node.Compute(in ctx).ToLengthPercentage());
    }

    // ----- letter-spacing / word-spacing (§7) --------------------------------------------------

    /// <summary><c>normal | &lt;length-percentage&gt;</c> (§7.1.2, §7.1.4) — a percentage is
    /// relative to the font size, which needs the resolved style at compute time.</summary>
    public static CssValue? Spacing(ref ValueReader r)
    {
        if (r.TryIdent("normal"))
        {
            // Stores normal as a 0px length, so "normal" and "0px" give identical stored values.
            return new NumericValue(CalcLeaf.Length(CssLength.Px(0)));
        }

        var node = ValueParsers.LengthPercentageNode(r.Next(), nonNegative: false);
        return node is null ? null : new NumericValue(node);
    }

    // ----- text-indent (§8.1) ------------------------------------------------------------------

    /// <summary>
    /// <c>&lt;length-percentage&gt; &amp;&amp; hanging? &amp;&amp; each-line?</c> (§8.1) — the
    /// flags make the sequence one group, in any order.
    /// </summary>
    public static CssValue? TextIndent(ref ValueReader r)
    {
        CalcNode? node = null;
        var flags = 0;
        // Bit 1 marks hanging and bit 2 marks each-line, and each may appear once in any position.
        // Any other token must be the single length, and a second length fails the `node is not
        // null` check. For example, "hanging 2em each-line" ends with flags 3 and a node for 2em.
        while (!r.AtEnd)
        {
            if ((flags & 1) == 0 && r.TryIdent("hanging"))
            {
                flags |= 1;
            }
            else if ((flags & 2) == 0 && r.TryIdent("each-line"))
            {
                flags |= 2;
            }
            else if (node is not null
                     || (node = ValueParsers.LengthPercentageNode(r.Next(), nonNegative: false)) is null)
            {
                return null;
            }
        }

        // The flags alone are not a value, so "hanging" with no length is rejected.
        return node is null ? null : new LengthKeywordValue(0, node, flags);
    }

    public static CssTextIndent ComputeTextIndent(CssValue v, in LengthContext ctx)
    {
        var k = (LengthKeywordValue)v;
        // `TextIndent` never builds a value without a node, which is why `Node!` is used here.
        return new CssTextIndent(k.Node!.Compute(in ctx).ToLengthPercentage(),
            (k.Flags & 1) != 0, (k.Flags & 2) != 0);
    }

    // ----- tab-size (§3) -----------------------------------------------------------------------

    /// <summary><c>&lt;integer [0,∞]&gt; | &lt;length [0,∞]&gt;</c> (§3) — a unitless integer is
    /// columns, a length a measure.</summary>
    public static CssValue? TabSize(ref ValueReader r)
    {
        var value = r.Next();
        // The number is tried first, so a unitless value becomes keyword 0 (columns) before the
        // length parser sees it.
        var number = ValueParsers.NumberNode(value, nonNegative: true);
        if (number is not null)
        {
            return new LengthKeywordValue(0, number);
        }

        var length = ValueParsers.LengthPercentageNode(value, nonNegative: true);
        return length is null ? null : new LengthKeywordValue(1, length);
    }

    public static CssTabSize ComputeTabSize(CssValue v, in LengthContext ctx)
    {
        var k = (LengthKeywordValue)v;
        var r = k.Node!.Compute(in ctx);
        // Negative calc results are raised to 0 by `Math.Max`; for example, a number computing to
        // -3 gives 0 columns. The bool is true for the length form.
        return k.Keyword == 0
            ? new CssTabSize(Math.Max(0f, CalcMath.Finite(r.Number)), false)
            : new CssTabSize(Math.Max(0f, CalcMath.Finite(r.Px)), true);
    }

    // ----- text-decoration-thickness (§9.1.1) --------------------------------------------------

    /// <summary><c>auto | from-font | &lt;length [0,∞]&gt; | &lt;percentage [0,∞]&gt;</c> — a
    /// percentage is relative to the font size and needs the resolved style.</summary>
    public static CssValue? DecorationThickness(ref ValueReader r)
    {
        if (r.TryIdent("auto"))
        {
            return new LengthKeywordValue(0, null);
        }

        if (r.TryIdent("from-font"))
        {
            return new LengthKeywordValue(1, null);
        }

        var node = ValueParsers.LengthPercentageNode(r.Next(), nonNegative: false);
        return node is null ? null : new LengthKeywordValue(2, node);
    }

    public static CssDecorationThickness ComputeDecorationThickness(CssValue v, in LengthContext ctx)
    {
        var k = (LengthKeywordValue)v;
        // The kind is cast from `Keyword`, so the 0/1/2 values chosen in `DecorationThickness`
        // must match `CssDecorationThicknessKind`.
        return new CssDecorationThickness((CssDecorationThicknessKind)k.Keyword,
            k.Node is null ? default : k.Node.Compute(in ctx).ToLengthPercentage());
    }

    // ----- border-spacing (css2 §17.6.1) -------------------------------------------------------

    internal sealed class PairValue : CssValue
    {
        /// <summary>
        /// When only one length was given, `A` and `B` are the same node object, and
        /// `ComputeBorderSpacing` detects that by reference.
        /// </summary>
        public PairValue(CalcNode a, CalcNode b)
        {
            A = a;
            B = b;
        }

        public CalcNode A { get; }
        public CalcNode B { get; }
    }

    /// <summary><c>&lt;length&gt; &lt;length&gt;?</c> — two lengths, the second defaulting to the first.</summary>
    public static CssValue? BorderSpacing(ref ValueReader r)
    {
        var first = ValueParsers.LengthPercentageNode(r.Next(), nonNegative: true);
        if (first is null)
        {
            return null;
        }

        CalcNode? second = null;
        // The second length is optional. If a token is present but does not parse, the whole value
        // is rejected instead of ignoring that token.
        if (!r.AtEnd
            && (second = ValueParsers.LengthPercentageNode(r.Next(), nonNegative: true)) is null)
        {
            return null;
        }

        return new PairValue(first, second ?? first);
    }

    public static CssBorderSpacing ComputeBorderSpacing(CssValue v, in LengthContext ctx)
    {
        var p = (PairValue)v;
        var x = Math.Max(0f, CalcMath.Finite(p.A.Compute(in ctx).Px));
        // When both fields hold one shared node it is computed once; for example, "4px" yields x =
        // y = 4.
        var y = ReferenceEquals(p.A, p.B) ? x : Math.Max(0f, CalcMath.Finite(p.B.Compute(in ctx).Px));
        return new CssBorderSpacing(x, y);
    }
}
