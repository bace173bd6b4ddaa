/*
 * Parses the per-layer background sub-values from a ValueReader: position axes, size, repeat,
 * attachment and box keywords. The comma-separated list properties send each item through the
 * shared List helper. It calls a per-item parser, caps the count and requires a comma between
 * items. Any failure yields null. Positions are reduced to CalcNode expressions, so an edge
 * keyword plus an offset becomes one node: right 20px becomes 100% minus 20px. Position, Size and
 * Repeat are internal single-layer parsers with no list handling. A single-layer parser rewinds
 * over a token it cannot use, leaving that token for its caller.
 */
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary><c>background-position</c>/<c>-size</c>/<c>-repeat</c>/<c>box</c> axis parsing.</summary>
internal static class BackgroundParsers
{
    /// <summary>
    /// List rejects a value once 1024 items have been collected and another one parses, so at most
    /// 1024 items are accepted per list.
    /// </summary>
    private const int MaxItems = 1024;

    /// <summary>
    /// Expression-bodied, so each read builds a fresh LengthContext and CssEnvironment rather than
    /// returning a shared one.
    /// </summary>
    internal static LengthContext NeutralContext => new(16, 16, new CssEnvironment());

    /// <summary>
    /// Formats each item and separates them with ", ": ["a", "b"] gives "a, b", and an empty list
    /// gives an empty string.
    /// </summary>
    internal static string Join<T>(IReadOnlyList<T> items, Func<T, string> format)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < items.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append(format(items[i]));
        }
        return sb.ToString();
    }

    /// <summary>
    /// A custom delegate is needed because the reader is passed by ref, which Func cannot express.
    /// </summary>
    private delegate bool ItemParser<T>(ref ValueReader r, out T item);

    /// <summary>
    /// Each pass parses one item, then either finishes at the end of input or demands a comma
    /// before the next item. Anything else after an item, such as a stray token, rejects the whole
    /// list rather than truncating it.
    /// </summary>
    private static List<T>? List<T>(ref ValueReader r, ItemParser<T> item)
    {
        var list = new List<T>();
        while (true)
        {
            // The cap is tested after an item parses, so the 1025th item invalidates the list
            // instead of being silently dropped.
            if (!item(ref r, out var parsed) || list.Count >= MaxItems) return null;
            list.Add(parsed);
            if (r.AtEnd) return list;
            if (!r.TryComma()) return null;
        }
    }

    // ---- Position -------------------------------------------------------

    public static CssValue? PositionX(ref ValueReader r)
    {
        // Each comma-separated item is one horizontal axis; the lambda is static, so it captures
        // nothing and only forwards the axis flag.
        var list = List(ref r, static (ref ValueReader x, out CalcNode n) => Axis(ref x, horizontal: true, out n));
        return list is { } ? new BackgroundPositionListValue([.. list]) : null;
    }

    public static CssValue? PositionY(ref ValueReader r)
    {
        // Same as PositionX but with the vertical keyword set (top/y-start, bottom/y-end).
        var list = List(ref r, static (ref ValueReader x, out CalcNode n) => Axis(ref x, horizontal: false, out n));
        return list is { } ? new BackgroundPositionListValue([.. list]) : null;
    }

    /// <summary>One axis of <c>background-position-x</c>/<c>-y</c>:
    /// <c>center</c>, a length/percentage, or an edge keyword with an optional
    /// offset from that edge, folded into one node.</summary>
    private static bool Axis(ref ValueReader r, bool horizontal, out CalcNode node)
    {
        // Pre-assigned so the out parameter is set on every false return.
        node = CalcLeaf.Percent(0);
        var keyword = r.PeekIdentLower();
        // center returns at once, so an offset after it is not read here; in "center 10px" the
        // list helper then finds neither the end nor a comma and rejects.
        if (keyword == "center") { r.Advance(); node = CalcLeaf.Percent(50); return true; }
        // min records that an edge keyword was read at all; end records that it names the far
        // edge, which is why right/bottom set both.
        bool min = false, end = false;
        if (keyword is not null)
        {
            // Only the keywords of this axis are accepted; a keyword from the other axis, or any
            // other identifier, fails the item before anything is consumed.
            if (horizontal ? keyword is "left" or "x-start" : keyword is "top" or "y-start") min = true;
            else if (horizontal ? keyword is "right" or "x-end" : keyword is "bottom" or "y-end") min = end = true;
            else return false;
            r.Advance();
        }
        CalcNode? offset = null;
        // The offset is optional and is tried only when a non-comma token remains.
        if (!r.AtEnd && r.Peek() is not CssToken { Type: CssTokenType.Comma })
        {
            int mark = r.Position;
            // nonNegative: false lets an offset be negative, e.g. left -5px.
            offset = ValueParsers.LengthPercentageNode(r.Next(), nonNegative: false);
            // A token that is not a length-percentage is rewound so the caller sees it.
            if (offset is null) r.Position = mark;
        }
        // Without an edge keyword, a bare offset is required; an empty item fails.
        if (!min && offset is null) return false;
        // Traced: "right 20px" gives 100% + (-20px); "30%" alone gives 30%; "left" alone gives 0%.
        node = Edge(end, offset);
        return true;
    }

    /// <summary>An edge-relative offset as one calc expression: <c>right
    /// 20px</c> is <c>100% - 20px</c>.</summary>
    private static CalcNode Edge(bool end, CalcNode? offset)
    {
        // A start edge adds nothing: the offset is the position itself, or 0% without one.
        if (!end) return offset ?? CalcLeaf.Percent(0);
        if (offset is null) return CalcLeaf.Percent(100);
        // Percent offsets fold into one leaf: right 25% becomes 75% instead of a calc tree.
        if (offset is CalcLeaf { Category: CalcCategory.Percent } p) return CalcLeaf.Percent(100 - p.Value);
        // subtracting the offset is adding its negation
        var negated = new CalcOperation(CalcOperation.Op.Negate, offset.Category, [offset]);
        // Any other offset yields Sum(100%, Negate(offset)); right 20px becomes 100% + (-20px).
        return new CalcOperation(CalcOperation.Op.Sum, CalcCategory.Percent, [CalcLeaf.Percent(100), negated]);
    }

    /// <summary>A one- to four-component <c>background-position</c>, parsed
    /// into <paramref name="x"/>/<paramref name="y"/>. Edge keywords may be
    /// followed by an offset from that edge; bare lengths/percentages give x
    /// then y. Three components need a leading keyword, four need two
    /// keyword/offset pairs. Forms that state the same axis twice or an
    /// offset without its own keyword are rejected.</summary>
    internal static bool Position(ref ValueReader r, out CalcNode x, out CalcNode y)
    {
        // Both axes start at 50%, so an axis the input never names stays centered.
        x = y = CalcLeaf.Percent(50);
        // Each entry is either a keyword with a null offset or a length-percentage with a null
        // word, never both.
        var items = new List<(string? Word, CalcNode? Offset)>(4);
        // Collection stops after four components, at the end of input, or at the first component
        // that is neither an accepted keyword nor a length-percentage. That component is rewound
        // and left for the caller.
        while (items.Count < 4 && !r.AtEnd)
        {
            int mark = r.Position;
            var component = r.Next();
            if (component is CssToken { Type: CssTokenType.Ident } id)
            {
                // ASCII-lowered so LEFT and Left match; x-start and the other logical keywords are
                // not accepted in this form.
                var word = CssSerializer.ToAsciiLower(id.Value);
                if (word is not ("left" or "right" or "top" or "bottom" or "center")) { r.Position = mark; break; }
                items.Add((word, null));
                continue;
            }
            if (ValueParsers.LengthPercentageNode(component, nonNegative: false) is not { } offset) { r.Position = mark; break; }
            items.Add((default, offset));
        }

        switch (items.Count)
        {
            // One component: a length sets x; top/bottom set y; left/right/center set x. "top"
            // gives x 50%, y 0%.
            case 1 when items[0] is var (word, offset):
                if (offset is { } only) { x = only; }
                else if (word is "top" or "bottom") y = KeywordEdge(word, null);
                else x = KeywordEdge(word!, null);
                // the second axis is left implicit and keeps its initial 50%
                return true;
            // Two components normally read x then y. A vertical first word or horizontal second
            // word swaps them, allowed only for two compatible keywords. "top left" gives 0% 0%,
            // "center left" gives x 0% y 50%, and "10px left", "left right" and "top top" fail.
            case 2 when items[0] is var (a, aOff) && items[1] is var (b, bOff):
                if (a is "top" or "bottom" || b is "left" or "right")
                {
                    if (aOff is not null || bOff is not null) return false;
                    if (a is "left" or "right" || b is "top" or "bottom") return false;
                    (a, b) = (b, a);
                }
                // A null word always comes with an offset here, so the keyword branch only runs
                // for real keywords.
                x = aOff ?? KeywordEdge(a!, null);
                y = bOff ?? KeywordEdge(b!, null);
                return true;
            // Traced: "right 10px top" calls Pair(right, 10px, top, null), giving x 100% + (-10px)
            // and y 0%. "left 10px 20px" has two offsets in a row and fails.
            case 3 when items[0] is var first && items[1] is var second && items[2] is var third:
            {
                // the leading component must be a keyword; the single offset
                // qualifies either it or the keyword after it
                string left;
                CalcNode? lOff = null, rOff = null;
                string? right;
                if (first.Word is null) return false;
                if (second.Offset is not null && third.Word is not null) { left = first.Word; lOff = second.Offset; right = third.Word; }
                else if (second.Word is not null && third.Offset is not null) { left = first.Word; right = second.Word; rOff = third.Offset; }
                else return false;
                return Pair(left, lOff, right, rOff, out x, out y);
            }
            // Four components must alternate keyword, offset, keyword, offset, as in "right 10px
            // bottom 20px".
            case 4 when items[0] is var h && items[1] is var v && items[2] is var hPair && items[3] is var vPair:
                if (h.Word is null || h.Offset is not null
                    || v.Word is not null || v.Offset is null
                    || hPair.Word is null || hPair.Offset is not null
                    || vPair.Word is not null || vPair.Offset is null) return false;
                // Pair then orders the two keyword/offset pairs by axis and validates them.
                return Pair(h.Word, v.Offset, hPair.Word, vPair.Offset, out x, out y);
            default:
                return false;
        }
    }

    /// <summary>
    /// Pair puts the two keyword/offset pairs in x, y order and checks them. An offset on center is
    /// rejected. A vertical keyword first, or a horizontal one second, swaps keywords and offsets
    /// together. After that the first must be horizontal or center and the second vertical or
    /// center. "bottom 5px left" swaps to x 0%, y 100% + (-5px); "left 10px left" fails the final
    /// check.
    /// </summary>
    private static bool Pair(string a, CalcNode? aOff, string b, CalcNode? bOff, out CalcNode x, out CalcNode y)
    {
        x = y = CalcLeaf.Percent(50);
        // center carries no offset and can only lead its axis
        if (aOff is not null && a == "center" || bOff is not null && b == "center") return false;
        if (a is "top" or "bottom" || b is "left" or "right")
        {
            (a, b) = (b, a);
            (aOff, bOff) = (bOff, aOff);
        }
        if (a is not ("left" or "right" or "center") || b is not ("top" or "bottom" or "center")) return false;
        x = KeywordEdge(a, aOff);
        y = KeywordEdge(b, bOff);
        return true;
    }

    /// <summary>
    /// Any keyword other than the four edges, in practice center, maps to 50% and ignores the
    /// offset. Pair rejects center with an offset beforehand.
    /// </summary>
    private static CalcNode KeywordEdge(string keyword, CalcNode? offset) => keyword switch
    {
        "left" or "top" => Edge(false, offset),
        "right" or "bottom" => Edge(true, offset),
        _ => CalcLeaf.Percent(50),
    };

    // ---- Size / repeat -------------------------------------------------

    public static CssValue? SizeList(ref ValueReader r)
    {
        // Each comma-separated item is one layer's size, built by Size.
        var list = List(ref r, static (ref ValueReader x, out SpecifiedBackgroundSize s) => Size(ref x, out s));
        return list is { } ? new BackgroundSizeListValue([.. list]) : null;
    }

    internal static bool Size(ref ValueReader r, out SpecifiedBackgroundSize size)
    {
        // Pre-assigned so the out parameter is set when the first component is unusable.
        size = SpecifiedBackgroundSize.Auto;
        // cover and contain stand alone; any token after them is left for the caller.
        if (r.TryIdent("cover")) { size = new SpecifiedBackgroundSize(CssBackgroundSizeKind.Cover, null, null); return true; }
        if (r.TryIdent("contain")) { size = new SpecifiedBackgroundSize(CssBackgroundSizeKind.Contain, null, null); return true; }
        CalcNode? a = null, b = null;
        // n counts up to two components, each auto or a length-percentage, width first.
        int n = 0;
        while (n < 2 && !r.AtEnd)
        {
            int mark = r.Position;
            var component = r.Next();
            // auto is stored as a null slot, so null means auto for that axis.
            if (component is CssToken { } t && t.IsIdent("auto")) { if (n == 0) a = null; else b = null; n++; continue; }
            // The first true is the nonNegative flag, so negative sizes stop the loop. The failed
            // token is rewound for the caller.
            if (ValueParsers.LengthPercentageNode(component, true, true) is not { } length) { r.Position = mark; break; }
            if (n == 0) a = length; else b = length;
            n++;
        }
        if (n == 0) return false;
        // Traced: "50%" gives Explicit(50%, null), "auto 20px" gives Explicit(null, 20px), and
        // "auto" gives Explicit(null, null).
        size = new SpecifiedBackgroundSize(CssBackgroundSizeKind.Explicit, a, n > 1 ? b : null);
        return true;
    }

    public static CssValue? RepeatList(ref ValueReader r)
    {
        // Layers are kept in a CssList joined with ", " for serialization.
        var list = List(ref r, static (ref ValueReader x, out CssBackgroundRepeat n) => Repeat(ref x, out n));
        return list is { } ? new PrecomputedValue<CssList<CssBackgroundRepeat>>(new CssList<CssBackgroundRepeat>([.. list], ", ")) : null;
    }

    /// <summary>
    /// Reads repeat-x and repeat-y alone, or one or two style keywords. One keyword is copied to
    /// both axes, so "round" gives (Round, Round). Two keywords give horizontal then vertical, so
    /// "space no-repeat" gives (Space, NoRepeat). A third keyword is not consumed.
    /// </summary>
    internal static bool Repeat(ref ValueReader r, out CssBackgroundRepeat repeat)
    {
        repeat = CssBackgroundRepeat.Repeat;
        var word = r.PeekIdentLower();
        if (word == "repeat-x") { r.Advance(); repeat = new CssBackgroundRepeat(CssBackgroundRepeatStyle.Repeat, CssBackgroundRepeatStyle.NoRepeat); return true; }
        if (word == "repeat-y") { r.Advance(); repeat = new CssBackgroundRepeat(CssBackgroundRepeatStyle.NoRepeat, CssBackgroundRepeatStyle.Repeat); return true; }
        if (RepeatStyle(word) is not { } h) return false;
        r.Advance();
        var v = h;
        if (RepeatStyle(r.PeekIdentLower()) is { } secondWord) { r.Advance(); v = secondWord; }
        repeat = new CssBackgroundRepeat(h, v);
        return true;
    }

    /// <summary>
    /// Matching is exact, so callers pass ASCII-lowered words; null and unknown words give null.
    /// </summary>
    private static CssBackgroundRepeatStyle? RepeatStyle(string? k) => k switch
    {
        "repeat" => CssBackgroundRepeatStyle.Repeat,
        "space" => CssBackgroundRepeatStyle.Space,
        "round" => CssBackgroundRepeatStyle.Round,
        "no-repeat" => CssBackgroundRepeatStyle.NoRepeat,
        _ => null,
    };

    // ---- Attachment / box ---------------------------------------------

    internal static CssBackgroundAttachment? Attachment(string? k) => k switch
    {
        "scroll" => CssBackgroundAttachment.Scroll,
        "fixed" => CssBackgroundAttachment.Fixed,
        "local" => CssBackgroundAttachment.Local,
        _ => null,
    };

    /// <summary>
    /// Exact lowercase matching like Attachment; any other word, including null, gives null.
    /// </summary>
    internal static CssBackgroundClip? Box(string? k) => k switch
    {
        "border-box" => CssBackgroundClip.BorderBox,
        "padding-box" => CssBackgroundClip.PaddingBox,
        "content-box" => CssBackgroundClip.ContentBox,
        "text" => CssBackgroundClip.Text,
        _ => null,
    };
}
