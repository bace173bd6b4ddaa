/*
 * Parses CSS property values from component values into specified-value objects for lengths,
 * numbers, angles, times, colours, sizes, fonts, positions, gradients, images and shadows. Most
 * public parsers take a ValueReader by ref, consume what they accept and return null on any
 * mismatch, leaving the caller to discard the declaration. Numeric parts all go through
 * CalcParser.ParseComponent and are filtered by CalcCategory, so literals and calc() expressions
 * share one path. Where a parser tries an optional part, it saves ValueReader.Position and
 * restores it on failure so the next step sees the same input. Gradients, positions and colour
 * stops are built from private helpers, and the context-free parts are evaluated against one
 * shared environment.
 */
using JalleDor.Css;
using JalleDor.Css.Syntax;
using JalleDor.Foundation;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace JalleDor.Css.Values;

/// <summary>Syntax parsers for the block and box family (§3, §4, §5, §6, §13.1, §11).</summary>
internal static class ValueParsers
{
    /// <summary>
    /// One environment shared by every context-free evaluation below (angles, times, and images
    /// with no context-dependent parts).
    /// </summary>
    private static readonly CssEnvironment s_env = new CssEnvironment();

    // ------------------------------------------------------------------ numeric

    /// <summary>A <c>&lt;length-percentage&gt;</c> (§3.2).</summary>
    public static CalcNode? LengthPercentageNode(CssComponentValue? v, bool nonNegative, bool allowPercent = true)
    {
        // Builds the calc tree, then keeps it only if its category is a length, a percentage or a
        // mix. The non-negative check applies only to a literal leaf; a calc() tree is not
        // range-checked here.
        if (v == null) return null;
        // With allowPercent false, PercentMode.None is used, so a percentage does not end up in
        // one of the accepted categories and the value is rejected.
        CalcNode? node = CalcParser.ParseComponent(v, allowPercent ? PercentMode.Length : PercentMode.None, true);
        if (node == null) return null;
        CalcCategory c = node.Category;
        if (c != CalcCategory.Length && c != CalcCategory.Percent && c != CalcCategory.LengthPercent) return null;
        // For example "-2px" with nonNegative set is rejected, while "calc(0px - 2px)" is a
        // CalcOperation and passes.
        if (nonNegative && node is CalcLeaf leaf && leaf.Value < 0) return null;
        return node;
    }

    /// <summary>A <c>&lt;number&gt;</c> (§10.1).</summary>
    public static CalcNode? NumberNode(CssComponentValue? v, bool nonNegative)
    {
        if (v == null) return null;
        // Percentages are not allowed, so only a plain number or a number-valued calc() survives
        // the category check.
        CalcNode? node = CalcParser.ParseComponent(v, PercentMode.None, false);
        if (node is not { Category: CalcCategory.Number }) return null;
        if (nonNegative && node is CalcLeaf leaf && leaf.Value < 0) return null;
        return node;
    }

    /// <summary>An <c>&lt;angle&gt;</c> in degrees. A unitless zero is accepted as <c>0deg</c>.</summary>
    public static bool TryAngle(CssComponentValue? v, out double degrees)
    {
        // The out value is zero on every failure path.
        degrees = 0;
        // This shortcut runs before the null check and before the category test, so a bare "0"
        // becomes 0 degrees although a plain number is not otherwise an angle.
        if (v is CssToken t && t.Type == CssTokenType.Number && t.Number == 0) return true;
        if (v == null) return false;
        CalcNode? node = CalcParser.ParseComponent(v, PercentMode.None, false);
        if (node is not { Category: CalcCategory.Angle }) return false;
        // The angle is computed immediately with a fixed LengthContext and the shared environment;
        // the result is made finite by CalcMath.FiniteDouble.
        var c = new LengthContext(16, 16, s_env);
        degrees = CalcMath.FiniteDouble(node.Compute(c).Number);
        return true;
    }

    /// <summary>A <c>&lt;time&gt;</c> (§26.9).</summary>
    public static bool TryTime(CssComponentValue? v, out double milliseconds)
    {
        milliseconds = 0;
        if (v == null) return false;
        CalcNode? node = CalcParser.ParseComponent(v, PercentMode.None, false);
        if (node is not { Category: CalcCategory.Time }) return false;
        // Same fixed context as TryAngle; the computed number is stored in the out value named
        // milliseconds.
        var c = new LengthContext(16, 16, s_env);
        milliseconds = CalcMath.FiniteDouble(node.Compute(c).Number);
        return true;
    }

    /// <summary>
    /// Propagates a failed parse as null so callers can chain it directly onto a node parser.
    /// </summary>
    private static CssValue? Numeric(CalcNode? node) => node is null ? null : new NumericValue(node);

    // ------------------------------------------------------------------ keyword

    /// <summary>A single keyword ident from a table (§2.2, §3.5).</summary>
    public static CssValue? Keyword(ref ValueReader r, KeywordTable table)
        => r.Next() is CssToken { Type: CssTokenType.Ident } t && table.TryGet(t.Value, out int id) ? KeywordValue.Of(id) : null;

    /// <summary><c>cursor</c> (§13.2): any number of images followed by an optional keyword.</summary>
    public static CssValue? Cursor(ref ValueReader r, KeywordTable table)
    {
        // Each image is a url() optionally followed by two hotspot numbers; anything else is read as the keyword.
        do
        {
            // Peek first so the component is consumed only when it turns out to be an image.
            CssComponentValue? v = r.Peek();
            // Both a url token and a url() function count as an image; the function name is
            // compared without ASCII case.
            if (v is CssToken { Type: CssTokenType.Url } || v is CssFunction { Name: var fn } && CssSerializer.EqualsIgnoreAsciiCase(fn, "url"))
            {
                r.Advance();
                // Hotspots are optional, but if a first number is present a second must follow,
                // e.g. "url(a.cur) 4 12, pointer" is accepted while "url(a.cur) 4, pointer" is
                // not.
                if (r.Peek() is CssToken { Type: CssTokenType.Number })
                {
                    r.Advance();
                    if (r.Next() is not CssToken { Type: CssTokenType.Number }) return null; // a lone hotspot coordinate
                }
                // continue jumps to the while condition, so after an image a comma is required to
                // go on.
                continue;
            }
            // The first non-image item ends the list: its keyword result is returned as the whole
            // value.
            return Keyword(ref r, table);
        } while (r.TryComma());
        // Reached only when an image is not followed by a comma, so a list of images with no
        // trailing keyword is rejected.
        return null;
    }

    // ------------------------------------------------------------------ size (flexible lengths, §5)

    /// <summary>One flexible length in a size context.</summary>
    public static CssValue? Size(ref ValueReader r, ValueFlags flags)
    {
        // Keywords are handled first; anything else must be calc-size() or a length-percentage.
        CssComponentValue? v = r.Next();
        if (v is CssToken { Type: CssTokenType.Ident } id)
        {
            // Each keyword is accepted only when its flag is set in flags; an unknown or
            // disallowed ident falls through the switch.
            switch (CssSerializer.ToAsciiLower(id.Value))
            {
                case "auto" when (flags & ValueFlags.AllowAuto) != 0: return SizeSpecifiedValue.Keyword(SizeKind.Auto);
                case "none" when (flags & ValueFlags.AllowNone) != 0: return SizeSpecifiedValue.Keyword(SizeKind.None);
                case "normal" when (flags & ValueFlags.AllowNormal) != 0: return SizeSpecifiedValue.Keyword(SizeKind.Normal);
                case "content" when (flags & ValueFlags.AllowContent) != 0: return SizeSpecifiedValue.Keyword(SizeKind.Content);
                case "min-content" when (flags & ValueFlags.AllowIntrinsic) != 0: return SizeSpecifiedValue.Keyword(SizeKind.MinContent);
                case "max-content" when (flags & ValueFlags.AllowIntrinsic) != 0: return SizeSpecifiedValue.Keyword(SizeKind.MaxContent);
                case "fit-content" when (flags & ValueFlags.AllowIntrinsic) != 0: return SizeSpecifiedValue.Keyword(SizeKind.FitContent);
            }
            // An ident never falls through to the length parse, so "auto" without AllowAuto is
            // simply invalid.
            return null;
        }

        bool nonNeg = (flags & ValueFlags.NonNegative) != 0;
        // calc-size() is recognised only when intrinsic keywords are allowed.
        if ((flags & ValueFlags.AllowIntrinsic) != 0 && v is CssFunction fn && CssSerializer.EqualsIgnoreAsciiCase(fn.Name, "calc-size"))
        {
            // One node counter is shared across all recursive calc-size() parsing of this value,
            // capping the total work.
            int nodes = 0;
            CalcSizeNode? cs = ParseCalcSize(fn, flags, 0, ref nodes);
            return cs == null ? null : SizeSpecifiedValue.FromCalcSize(cs, nonNeg);
        }

        // The NonNegative flag is forwarded both to the length check and to the stored value.
        CalcNode? lp = LengthPercentageNode(v, nonNeg);
        return lp == null ? null : SizeSpecifiedValue.Length(lp, nonNeg);
    }

    /// <summary>The whole <c>calc-size()</c> body (§5.5): one or two comma-separated sums, exactly.</summary>
    private static CalcSizeNode? ParseCalcSize(CssFunction fn, ValueFlags flags, int depth, ref int nodes)
    {
        // Recursion stops at depth 32 and after 1024 nodes counted across the whole value; either
        // limit makes the parse fail.
        if (depth >= 32 || ++nodes > 1_024) return null;
        List<List<CssComponentValue>>? args = CalcParser.SplitCommas(fn.Arguments);
        int argCount = args.Count;
        // calc-size() takes exactly one basis and an optional calculation, so zero or three or
        // more comma-separated arguments are rejected.
        if (argCount is < 1 or > 2) return null;

        List<CssComponentValue> basis = args[0];
        CalcNode? basisLp = null;
        CalcSizeNode? nested = null;
        CalcSizeBasisKind kind;
        // The basis is one of three forms: a single keyword, a single nested calc-size(), or a
        // length-percentage sum.
        string? ident = CalcParser.SingleIdent(basis);
        if (ident != null)
        {
            switch (ident)
            {
                case "any": kind = CalcSizeBasisKind.Any; break;
                // "auto" and "content" are valid bases only when the property also allows them as
                // plain keywords; "any" and the intrinsic keywords are always accepted here.
                case "auto" when (flags & ValueFlags.AllowAuto) != 0: kind = CalcSizeBasisKind.Auto; break;
                case "content" when (flags & ValueFlags.AllowContent) != 0: kind = CalcSizeBasisKind.Content; break;
                case "min-content": kind = CalcSizeBasisKind.MinContent; break;
                case "max-content": kind = CalcSizeBasisKind.MaxContent; break;
                case "fit-content": kind = CalcSizeBasisKind.FitContent; break;
                default: return null;
            }
        }
        else if (SingleCalcSizeFunction(basis) is { } inner)
        {
            // A nested calc-size() adopts its inner basis kind and counts one level deeper.
            nested = ParseCalcSize(inner, flags, depth + 1, ref nodes);
            if (nested == null) return null;
            kind = nested.BasisKind;
        }
        else
        {
            // Anything else must parse as a sum whose category is a length, a percentage or a mix.
            basisLp = CalcParser.ParseCalcSizeSum(basis, false, depth + 1, ref nodes);
            CalcCategory? bc = basisLp?.Category;
            if (bc is not (CalcCategory.Length or CalcCategory.Percent or CalcCategory.LengthPercent)) return null;
            kind = CalcSizeBasisKind.LengthPercentage;
        }

        CalcNode calculation;
        if (argCount == 1)
        {
            // With one argument the basis alone is used; a bare "any" basis with no calculation is
            // rejected since it gives nothing to compute.
            if (nested == null && kind == CalcSizeBasisKind.Any) return null;
            // The single-argument form uses CalcLeaf.Size as the calculation.
            calculation = CalcLeaf.Size;
        }
        else
        {
            // The integral flag passed to the sum parser is false only for a plain "any" basis; a
            // nested basis or any other kind sets it.
            bool integral = nested != null || kind != CalcSizeBasisKind.Any;
            CalcNode? c = CalcParser.ParseCalcSizeSum(args[1], integral, depth + 1, ref nodes);
            CalcCategory? cc = c?.Category;
            if (cc is not (CalcCategory.Length or CalcCategory.Percent or CalcCategory.LengthPercent)) return null;
            calculation = c!;
        }
        // Exactly one of basisLp and nested is set for the LengthPercentage and nested forms; both
        // stay null for a keyword basis.
        return new CalcSizeNode(kind, basisLp, nested, calculation);
    }

    private static CssFunction? SingleCalcSizeFunction(List<CssComponentValue> list)
    {
        // Whitespace is skipped, the first calc-size() function is remembered, and any other item,
        // including a second calc-size(), yields null.
        CssFunction? f = null;
        foreach (CssComponentValue c in list)
        {
            switch (c)
            {
                case CssToken { Type: CssTokenType.Whitespace }: break;
                case CssFunction fn when f == null && CssSerializer.EqualsIgnoreAsciiCase(fn.Name, "calc-size"): f = fn; break;
                default: return null;
            }
        }
        return f;
    }

    /// <summary><c>&lt;length-percentage&gt;</c> signed (for safe insets, §14).</summary>
    public static CssValue? SignedLength(ref ValueReader r) => Numeric(LengthPercentageNode(r.Next(), false, false));

    /// <summary><c>&lt;length-percentage [0,∞]&gt;</c>.</summary>
    public static CssValue? LengthPercentage(ref ValueReader r, ValueFlags flags)
        => Numeric(LengthPercentageNode(r.Next(), (flags & ValueFlags.NonNegative) != 0));

    // ------------------------------------------------------------------ border-width (§4.1)

    /// <summary><c>&lt;line-width&gt;</c>: a non-negative length or the keywords thin/medium/thick (§2.6 step 6).</summary>
    public static CssValue? LineWidth(ref ValueReader r)
    {
        CssComponentValue? v = r.Next();
        if (v is CssToken { Type: CssTokenType.Ident } id)
        {
            // Keywords map to fixed pixel widths: thin is 1px, medium 3px, thick 5px; any other
            // ident is invalid.
            return CssSerializer.ToAsciiLower(id.Value) switch
            {
                "thin" => new NumericValue(CalcLeaf.Length(CssLength.Px(1))),
                "medium" => new NumericValue(CalcLeaf.Length(CssLength.Px(3))),
                "thick" => new NumericValue(CalcLeaf.Length(CssLength.Px(5))),
                _ => null,
            };
        }
        // Non-keyword widths must be non-negative lengths; percentages are not allowed.
        return Numeric(LengthPercentageNode(v, true, false));
    }

    // ------------------------------------------------------------------ colour (§4.1, §10)

    /// <summary>A <c>&lt;color&gt;</c>.</summary>
    public static CssValue? Color(ref ValueReader r)
    {
        var v = r.Next();
        // The item is consumed even when it is not a colour; on failure the value is null.
        return v != null && CssColorParser.TryParse(v, out CssColor color) ? new ColorValue(color) : null;
    }

    // ------------------------------------------------------------------ opacity (§11.2)

    /// <summary>A <c>&lt;number&gt;</c>, optionally restricted to non-negative values.</summary>
    public static CssValue? Number(ref ValueReader r, ValueFlags flags)
        => Numeric(NumberNode(r.Next(), (flags & ValueFlags.NonNegative) != 0));

    /// <summary><c>&lt;alpha-value&gt;</c>: a number or a percentage of one (§10.3).</summary>
    public static CssValue? Alpha(ref ValueReader r)
    {
        var v = r.Next();
        if (v == null) return null;
        // Percentages are parsed with PercentMode.Number; only a result in the Number category is
        // kept, e.g. "0.5" or "50%".
        CalcNode? node = CalcParser.ParseComponent(v, PercentMode.Number, false);
        return node is { Category: CalcCategory.Number } ? new NumericValue(node) : null;
    }

    // ------------------------------------------------------------------ z-index (§2.4)

    /// <summary><c>z-index</c>: an integer or <c>auto</c>.</summary>
    public static CssValue? IntegerOrAuto(ref ValueReader r)
    {
        var v = r.Next();
        // "auto" is checked before numbers and gets a shared instance.
        if (v is CssToken { Type: CssTokenType.Ident } i && i.IsIdent("auto")) return IntegerOrAutoValue.Auto;
        // a literal number with a fractional form is not an integer
        if (v is CssToken { Type: CssTokenType.Number, NumberType: CssNumberType.Number })
            return null;
        // Negative integers are allowed, so nonNegative is false.
        var node = NumberNode(v, false);
        return node == null ? null : new IntegerOrAutoValue(node);
    }

    // ------------------------------------------------------------------ border-radius component (§4.6)

    /// <summary>One corner component: a length-percentage, possibly followed by a second to form an elliptical
    /// corner (§4.6 — both components of a <c>border-radius</c> use exactly this shape).</summary>
    public static CssValue? Radius(ref ValueReader r)
    {
        // Both radii must be non-negative length-percentages.
        CalcNode? h = LengthPercentageNode(r.Next(), true);
        if (h == null) return null;
        // The second radius is optional: if the next item is not a valid radius, the reader is
        // rewound so the caller sees it.
        int save = r.Position;
        CalcNode? k = r.AtEnd ? null : LengthPercentageNode(r.Next(), true);
        if (k == null) r.Position = save;
        // A single radius is used for both axes, e.g. "10px" becomes a 10px by 10px circular
        // corner.
        return new RadiusValue(h, k ?? h);
    }

    // ------------------------------------------------------------------ font-family (§4.2, CSS Fonts 4 §5)

    /// <summary><c>font-family</c>: a comma list of <c>&lt;family-name&gt;</c> | generic family, with each run of
    /// unquoted identifiers treated as one name.</summary>
    public static CssValue? FontFamily(ref ValueReader r)
    {
        // Names are collected until input ends; each name must be followed by a comma or the end,
        // otherwise the whole value fails.
        var names = new List<FontFamilyName>();
        while (true)
        {
            FontFamilyName? name = FamilyName(ref r);
            if (name == null) return null;
            names.Add(name.Value);
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        return new FontFamilyValue(new FontFamilyList(names.ToArray()));
    }

    internal static FontFamilyName? FamilyName(ref ValueReader r)
    {
        var first = r.Next();
        // A quoted string is taken as a family name as written and is never treated as a generic
        // family.
        if (first is CssToken { Type: CssTokenType.String } str) return new FontFamilyName(str.Value, GenericFontFamily.None);
        if (first is not CssToken { Type: CssTokenType.Ident } id) return null;
        string word = CssSerializer.ToAsciiLower(id.Value);
        // CSS-wide keywords and "default" cannot start an unquoted family name.
        if (CssWideKeywordValue.TryParse(word, out _) || word == "default") return null;
        // A run of identifiers is one family name, joined by single spaces (CSS Fonts 4 §5.2.2 — white-space runs
        // collapse). Stopping at a quoted string would silently drop the trailing names and change the family.
        string? joined = null;
        // Further idents are absorbed into one name, e.g. "Times New Roman" becomes a single name
        // joined with single spaces and keeping the original case.
        while (r.Peek() is CssToken { Type: CssTokenType.Ident } more)
        {
            string lower = CssSerializer.ToAsciiLower(more.Value);
            // A reserved keyword anywhere inside a run invalidates the whole value.
            if (CssWideKeywordValue.TryParse(lower, out _) || lower == "default") return null;
            r.Advance();
            joined = (joined ?? id.Value) + " " + more.Value;
        }
        if (joined != null) return new FontFamilyName(joined, GenericFontFamily.None);
        // A single ident is checked for a generic family; a generic keeps the lower-cased word,
        // while any other ident keeps its original case.
        var generic = FontFamilyName.ParseGeneric(word);
        return generic != GenericFontFamily.None ? new FontFamilyName(word, generic) : new FontFamilyName(id.Value, GenericFontFamily.None);
    }

    // ------------------------------------------------------------------ font-size / font-weight / font-stretch (§6)

    /// <summary><c>font-size</c> (§6.1).</summary>
    public static CssValue? FontSize(ref ValueReader r)
    {
        var v = r.Next();
        if (v is CssToken { Type: CssTokenType.Ident } id)
        {
            string k = CssSerializer.ToAsciiLower(id.Value);
            // "larger" and "smaller" store a relative factor of 1.2 and its inverse (about 0.833),
            // with no length node.
            if (k == "larger") return new FontSizeValue(FontSizeValue.SizeKind.Larger, 1.2, null);
            if (k == "smaller") return new FontSizeValue(FontSizeValue.SizeKind.Smaller, 1.0 / 1.2, null);
            double factor = AbsoluteSizeFactor(k);
            // AbsoluteSizeFactor returns 0 for unknown words, which marks the ident invalid; e.g.
            // "x-large" stores a factor of 1.5.
            return factor > 0 ? new FontSizeValue(FontSizeValue.SizeKind.Absolute, factor, null) : null;
        }
        // Otherwise the size is a non-negative length-percentage, stored with a factor of 0.
        var node = LengthPercentageNode(v, true);
        return node == null ? null : new FontSizeValue(FontSizeValue.SizeKind.Length, 0, node);
    }

    /// <summary>Absolute keyword factors, presentational conformance profile Appendix A.</summary>
    internal static double AbsoluteSizeFactor(string lower) => lower switch
    {
        "xx-small" => 3.0 / 5,
        "x-small" => 3.0 / 4,
        "small" => 8.0 / 9,
        "medium" => 1,
        "large" => 6.0 / 5,
        "x-large" => 3.0 / 2,
        "xx-large" => 2,
        "xxx-large" => 3,
        _ => 0,
    };

    /// <summary><c>font-weight</c> (§6.2): <c>normal | bold | number | bolder | lighter</c>.</summary>
    public static CssValue? FontWeight(ref ValueReader r)
    {
        var v = r.Next();
        if (v is CssToken { Type: CssTokenType.Ident } id)
        {
            return CssSerializer.ToAsciiLower(id.Value) switch
            {
                "normal" => new FontWeightValue(CalcLeaf.Number(400), 0),
                "bold" => new FontWeightValue(CalcLeaf.Number(700), 0),
                "bolder" => FontWeightValue.Bolder,
                "lighter" => FontWeightValue.Lighter,
                _ => null,
            };
        }
        // Numeric weights must be non-negative numbers.
        var node = NumberNode(v, true);
        if (node == null) return null;
        // A literal must lie in 1 to 1000 inclusive, e.g. 0 or 1001 fail; calc() trees skip this
        // range check.
        if (node is CalcLeaf leaf && (leaf.Value < 1 || leaf.Value > 1000)) return null;
        return new FontWeightValue(node, 0);
    }

    /// <summary><c>font-stretch</c> (§6.3): <c>normal | ultra-condensed … ultra-expanded | &lt;percentage&gt;</c>.</summary>
    public static CssValue? FontStretch(ref ValueReader r)
    {
        var v = r.Next();
        if (v is CssToken { Type: CssTokenType.Ident } id)
        {
            // Keywords become percentages, e.g. "semi-condensed" gives 87.5%; StretchKeyword
            // returns 0 for unknown words, which fails the value.
            double kw = StretchKeyword(CssSerializer.ToAsciiLower(id.Value));
            return kw > 0 ? new NumericValue(CalcLeaf.Percent(kw)) : null;
        }
        if (v == null) return null;
        // Only a Percent-category result is kept, so plain numbers and lengths are rejected, as is
        // a negative literal percentage.
        CalcNode? node = CalcParser.ParseComponent(v, PercentMode.Length, false);
        return node is { Category: CalcCategory.Percent } && node is not CalcLeaf { Value: < 0 } ? new NumericValue(node) : null;
    }

    /// <summary>
    /// Maps each stretch keyword to its percentage from 50 to 200; 0 means the word is not a
    /// keyword.
    /// </summary>
    internal static double StretchKeyword(string lower) => lower switch
    {
        "ultra-condensed" => 50,
        "extra-condensed" => 62.5,
        "condensed" => 75,
        "semi-condensed" => 87.5,
        "normal" => 100,
        "semi-expanded" => 112.5,
        "expanded" => 125,
        "extra-expanded" => 150,
        "ultra-expanded" => 200,
        _ => 0,
    };

    // ------------------------------------------------------------------ line-height (§6.4)

    /// <summary><c>normal | &lt;number [0,∞]&gt; | &lt;length-percentage [0,∞]&gt;</c>.</summary>
    public static CssValue? LineHeight(ref ValueReader r)
    {
        var v = r.Next();
        // "normal" returns a shared instance before any numeric parse.
        if (v is CssToken { Type: CssTokenType.Ident } id && id.IsIdent("normal")) return LineHeightValue.Normal;
        if (v == null) return null;
        // Percentages keep the Percent category here, so the switch below can tell a unitless
        // number from a length-percentage.
        CalcNode? node = CalcParser.ParseComponent(v, PercentMode.Length, false);
        // A negative literal fails whatever its category; calc() trees are not range-checked.
        if (node is null or CalcLeaf { Value: < 0 }) return null;
        // A unitless number becomes the Number kind; a length, percentage or mix becomes the
        // Length kind; any other category fails.
        return node.Category switch
        {
            CalcCategory.Number => new LineHeightValue(LineHeightKind.Number, node),
            CalcCategory.Length or CalcCategory.Percent or CalcCategory.LengthPercent => new LineHeightValue(LineHeightKind.Length, node),
            _ => null,
        };
    }

    // ------------------------------------------------------------------ gradients and images (§11.3)

    /// <summary><c>background-image</c>: <c>none | &lt;image&gt;#</c>.</summary>
    public static CssValue? ImageList(ref ValueReader r)
    {
        // Each entry is either a parsed image or null for "none", in the order given.
        var specified = new List<SpecifiedImage?>(); // null = none
        bool dependent = false;
        while (true)
        {
            CssComponentValue? v = r.Next();
            if (v is CssToken t && t.IsIdent("none")) specified.Add(null);
            else
            {
                SpecifiedImage? img = Image(v);
                if (img == null) return null;
                // If any image depends on context, no computed list is built here.
                dependent |= img.IsContextDependent;
                specified.Add(img);
            }
            if (r.AtEnd) break;
            // Entries must be separated by commas; any other trailing item fails the whole list.
            if (!r.TryComma()) return null;
        }
        ImageList? computed = null;
        if (!dependent)
        {
            var imgs = new CssImage[specified.Count];
            // Computing is done only when no image depends on context, so the fixed context is
            // enough to produce the final images.
            var ctx = new LengthContext(16, 16, s_env); // context-free, so the viewport is never consulted
            // A null entry for "none" stays null in the computed array.
            for (int i = 0; i < imgs.Length; i++) imgs[i] = specified[i]?.Compute(ctx)!;
            // A list made of one "none" alone maps to the shared ImageList.None, while "none"
            // mixed with images keeps its null slot.
            computed = imgs.Length == 1 && imgs[0] == null ? global::JalleDor.Css.Values.ImageList.None : new ImageList(imgs);
        }
        // The specified list is always kept; the computed list is null when it must be resolved
        // later.
        return new ImageListValue([.. specified], computed);
    }

    /// <summary>One <c>&lt;image&gt;</c>: <c>url()</c>, a gradient, or <c>image-set()</c>.</summary>
    internal static SpecifiedImage? Image(CssComponentValue? v)
    {
        switch (v)
        {
            // A url token is used directly; a url() function must hold exactly one string.
            case CssToken { Type: CssTokenType.Url } u:
                return new SpecifiedUrlImage(u.Value);
            case CssFunction fn:
            {
                // Function names are matched after ASCII lower-casing, so "Linear-Gradient(" is
                // accepted.
                string name = CssSerializer.ToAsciiLower(fn.Name);
                switch (name)
                {
                    case "url":
                    {
                        var a = new ValueReader(fn.Arguments);
                        return a.Next() is CssToken { Type: CssTokenType.String } s && a.AtEnd ? new SpecifiedUrlImage(s.Value) : null;
                    }
                    case "linear-gradient": return LinearGradient(fn.Arguments, false);
                    case "repeating-linear-gradient": return LinearGradient(fn.Arguments, true);
                    case "radial-gradient": return RadialGradient(fn.Arguments, false);
                    case "repeating-radial-gradient": return RadialGradient(fn.Arguments, true);
                    case "conic-gradient": return ConicGradient(fn.Arguments, false);
                    case "repeating-conic-gradient": return ConicGradient(fn.Arguments, true);
                    case "image-set":
                    // The prefixed and unprefixed image-set forms share one parser.
                    case "-webkit-image-set": return SpecifiedImageSet.Parse(fn.Arguments);
                    default: return null;
                }
            }
            default: return null;
        }
    }

    /// <summary><c>[ &lt;color-interpolation-method&gt; ]?</c> — at most one per function (CSS Color 4 §12.1):
    /// <c>in space</c> and, for the polar spaces, an optional hue modifier <c>&lt;hue-interpolation-method&gt;</c>.</summary>
    private static bool TryInterpolation(ref ValueReader r, ref CssColorSpace? space, ref CssHueInterpolation hue, out bool error)
    {
        error = false;
        // Returns false without error when a method is already set or the next word is not "in";
        // only one interpolation clause is read per gradient.
        if (space.HasValue || !r.TryIdent("in")) return false;
        string? name = r.PeekIdentLower();
        // After "in", a missing or unknown colour space is an error, not an absent clause.
        if (name == null || !CssColorParser.TryColorSpace(name, true, out CssColorSpace cs))
        {
            error = true;
            return false;
        }
        r.Advance();
        string? modifier = r.PeekIdentLower();
        // A hue modifier is optional; if present it must be one of four words followed by "hue".
        if (modifier is "shorter" or "longer" or "increasing" or "decreasing")
        {
            // Only polar spaces accept a hue modifier; e.g. "in srgb longer hue" sets error.
            bool polar = cs == CssColorSpace.Lch || cs is CssColorSpace.Hsl or CssColorSpace.Hwb or CssColorSpace.Oklch;
            if (!polar)
            {
                error = true;
                return false;
            }
            r.Advance();
            if (!r.TryIdent("hue"))
            {
                error = true;
                return false;
            }
            // Stores the hue mode; the default arm covers "shorter".
            hue = modifier switch
            {
                "longer" => CssHueInterpolation.Longer,
                "increasing" => CssHueInterpolation.Increasing,
                "decreasing" => CssHueInterpolation.Decreasing,
                _ => CssHueInterpolation.Shorter,
            };
        }
        // The space is stored only when the whole clause parsed; without a modifier the hue stays
        // at the caller's value.
        space = cs;
        return true;
    }

    private static SpecifiedImage? LinearGradient(IReadOnlyList<CssComponentValue> args, bool repeating)
    {
        var r = new ValueReader(args);
        // Direction defaults to 180 degrees, with no corner.
        double angle = 180; // to bottom
        GradientCorner corner = GradientCorner.None;
        CssColorSpace? interp = null;
        CssHueInterpolation hue = CssHueInterpolation.Shorter;
        // The interpolation method may come first; a malformed one fails the whole gradient.
        bool sawInterp = TryInterpolation(ref r, ref interp, ref hue, out bool badInterp);
        if (badInterp) return null;
        // A comma right after the method means no direction was given, so colour stops follow at
        // once.
        if (sawInterp && r.TryComma())
        {
            // CSS Color 4 §12.1: with the interpolation method at the very start, the direction may not be
            // specified at all (it then defaults to the gradient line's initial value, to bottom). The direction
            // parse below would otherwise fail and the gradient would be dropped outright.
            SpecifiedStop[]? nd = ColorStops(ref r);
            return nd == null ? null : new SpecifiedLinearGradient(angle, corner, repeating, nd) { Interpolation = interp, Hue = hue };
        }
        int save = r.Position;
        if (r.TryIdent("to"))
        {
            // Up to two side words are read; dx and dy record -1 or 1 and a repeat of the same
            // axis stops the loop.
            int dx = 0, dy = 0;
            for (int words = 0; words < 2; words++)
            {
                string? word = r.PeekIdentLower();
                if (word == "left" && dx == 0) dx = -1;
                else if (word == "right" && dx == 0) dx = 1;
                else if (word == "top" && dy == 0) dy = -1;
                else if (word == "bottom" && dy == 0) dy = 1;
                else break;
                r.Advance();
            }
            // "to" with no valid side word fails.
            if (dx == 0 && dy == 0) return null;
            // Two words give a corner, e.g. "to top right" sets dx 1 and dy -1 and picks TopRight;
            // the angle then keeps its default here.
            if (dx != 0 && dy != 0)
            {
                corner = dy < 0 ? (dx < 0 ? GradientCorner.TopLeft : GradientCorner.TopRight)
                                : (dx < 0 ? GradientCorner.BottomLeft : GradientCorner.BottomRight);
            }
            else angle = dy < 0 ? 0 : dy > 0 ? 180 : (dx > 0 ? 90 : 270);
            // If the method was not before the direction, it may follow it.
            if (!sawInterp)
            {
                TryInterpolation(ref r, ref interp, ref hue, out badInterp);
                if (badInterp) return null;
            }
            // A direction must be followed by a comma before the stops.
            if (!r.TryComma()) return null;
        }
        else if (TryAngle(r.Next(), out double a))
        {
            angle = a;
            if (!sawInterp)
            {
                TryInterpolation(ref r, ref interp, ref hue, out badInterp);
                if (badInterp) return null;
            }
            if (!r.TryComma()) return null;
        }
        else
        {
            // Neither direction form matched, so the consumed item is put back and the stops start
            // at the first item.
            r.Position = save;
            // A leading method must be followed by a comma or a direction; it cannot run straight
            // into a colour stop.
            if (sawInterp) return null; // then at least one colour stop is required
        }
        SpecifiedStop[]? stops = ColorStops(ref r);
        return stops == null ? null : new SpecifiedLinearGradient(angle, corner, repeating, stops) { Interpolation = interp, Hue = hue };
    }

    /// <summary>CSS Images 3 §3.4.2. An omitted <c>from</c> is the same as <c>from 0deg</c>; the position is
    /// optional. The interpolation method may come before or after the direction and position.</summary>
    private static SpecifiedImage? ConicGradient(IReadOnlyList<CssComponentValue> args, bool repeating)
    {
        var r = new ValueReader(args);
        // Defaults: start at 0 degrees, centred at 50% 50%.
        double angle = 0;
        CalcNode x = CalcLeaf.Percent(50), y = CalcLeaf.Percent(50);
        CssColorSpace? interp = null;
        var hue = CssHueInterpolation.Shorter;
        // any records that some prelude part was read, since a prelude must end with a comma
        // before the stops.
        bool any = false;
        if (TryInterpolation(ref r, ref interp, ref hue, out bool badInterp)) any = true;
        if (badInterp) return null;
        if (r.TryIdent("from"))
        {
            // "from" must be followed by an angle; a bare 0 counts as 0deg.
            if (!TryAngle(r.Next(), out angle)) return null;
            any = true;
        }
        if (r.TryIdent("at"))
        {
            if (!Position(ref r, out x, out y)) return null;
            any = true;
        }
        // A second interpolation clause is tried only if none came first.
        if (!interp.HasValue && TryInterpolation(ref r, ref interp, ref hue, out badInterp)) any = true;
        if (badInterp) return null;
        if (any && !r.TryComma()) return null;
        // Conic stops are angular, so their positions are converted to percentages of a turn.
        SpecifiedStop[]? stops = ColorStops(ref r, true);
        return stops == null ? null : new SpecifiedConicGradient(angle, x, y, repeating, stops) { Interpolation = interp, Hue = hue };
    }

    private static SpecifiedImage? RadialGradient(IReadOnlyList<CssComponentValue> args, bool repeating)
    {
        var r = new ValueReader(args);
        CssColorSpace? interp = null;
        CssHueInterpolation hue = CssHueInterpolation.Shorter;
        bool any = TryInterpolation(ref r, ref interp, ref hue, out bool badInterp);
        if (badInterp) return null;
        RadialShape? shape = null;
        // The size defaults to farthest-corner and the position to the centre.
        var size = RadialSizeKeyword.FarthestCorner;
        bool sawSize = false;
        CalcNode? rx = null, ry = null;
        CalcNode x = CalcLeaf.Percent(50), y = CalcLeaf.Percent(50);
        bool sawPos = false;
        // At most two prelude words: a shape and a size, in either order.
        for (int words = 0; words < 2; words++)
        {
            var w = r.PeekIdentLower();
            // A shape is taken once; sawPos is set so the prelude must end with a comma.
            if (shape == null && w is "circle" or "ellipse")
            {
                shape = w == "circle" ? RadialShape.Circle : RadialShape.Ellipse;
                r.Advance();
                sawPos = true;
                continue;
            }
            // Once a size is seen, the loop ends so a second size is not read.
            if (sawSize) break; // at most one size
            // Non-keywords map to Explicit, which then means "try a length".
            var kw = w switch
            {
                "closest-side" => RadialSizeKeyword.ClosestSide,
                "closest-corner" => RadialSizeKeyword.ClosestCorner,
                "farthest-side" => RadialSizeKeyword.FarthestSide,
                "farthest-corner" => RadialSizeKeyword.FarthestCorner,
                _ => RadialSizeKeyword.Explicit,
            };
            if (kw != RadialSizeKeyword.Explicit)
            {
                size = kw;
                sawSize = sawPos = true;
                r.Advance();
                continue;
            }
            // An explicit size is one or two non-negative length-percentages; the second is
            // optional and the reader is rewound if it fails.
            int save = r.Position;
            CalcNode? a = LengthPercentageNode(r.Next(), true);
            if (a != null)
            {
                int save2 = r.Position;
                CalcNode? h = LengthPercentageNode(r.Next(), true);
                if (h == null) r.Position = save2;
                rx = a;
                ry = h; // null until given
                size = RadialSizeKeyword.Explicit;
                sawSize = sawPos = true;
                continue;
            }
            // Neither shape, keyword nor length: put the item back and end the prelude.
            r.Position = save;
            break;
        }
        // The shape is resolved from the radii when the size is explicit.
        if (size == RadialSizeKeyword.Explicit)
        {
            // Missing shape takes its computed value and missing `ry` takes
            // `rx` — CSS Images 3 §3.4.1. They are not one and the same
            // thing: the shape defaults from whether `ry` was given.
            if (ry == null)
            {
                // One radius means a circle, so "ellipse 10px" fails, as does a lone percentage
                // such as "10%", since the radius must be in the Length category.
                if (shape == RadialShape.Ellipse || rx!.Category != CalcCategory.Length) return null; // a lone
                // percentage resolves against two different axes, which a single linear coordinate cannot express
                shape = RadialShape.Circle;
            }
            else
            {
                // Two radii mean an ellipse, so "circle 10px 20px" fails.
                if (shape == RadialShape.Circle) return null; // a circle carries one radius only
                shape = RadialShape.Ellipse;
            }
        }
        // An "at" position may follow the shape and size.
        if (r.TryIdent("at"))
        {
            if (!Position(ref r, out x, out y)) return null;
            sawPos = true;
        }
        if (!any && TryInterpolation(ref r, ref interp, ref hue, out badInterp)) any = true;
        if (badInterp) return null;
        // Any prelude part, including a shape or size alone, must be followed by a comma before
        // the stops.
        if ((sawPos || any) && !r.TryComma()) return null;
        SpecifiedStop[]? stops = ColorStops(ref r);
        // An unspecified shape passes GetValueOrDefault, i.e. the enum's default value.
        return stops == null ? null : new SpecifiedRadialGradient(shape.GetValueOrDefault(), size, rx, ry, x, y, repeating, stops) { Interpolation = interp, Hue = hue };
    }

    /// <summary>One or more color stops, each optionally with up to two positions (§3.5.1): at least two in an
    /// entire gradient.</summary>
    private static SpecifiedStop[]? ColorStops(ref ValueReader r, bool angular = false)
    {
        var list = new List<SpecifiedStop>();
        // colored counts colour stops only; hints do not count toward the minimum of two.
        int colored = 0;
        // True at the start and after a hint, so a hint cannot start the list, follow another hint
        // or end it.
        bool expectStop = true; // first one, and after each comma
        while (true)
        {
            var v = r.Next();
            if (v == null) return null;
            if (CssColorParser.TryParse(v, out CssColor c))
            {
                colored++;
                int save = r.Position;
                // Up to two positions may follow a colour; each is optional, and the reader is
                // rewound when the next item is not a position.
                var p1 = r.AtEnd ? null : StopPosition(r.Next(), angular);
                if (p1 == null) { r.Position = save; list.Add(new SpecifiedStop(c, null, false)); }
                else
                {
                    list.Add(new SpecifiedStop(c, p1, false));
                    save = r.Position;
                    var p2 = r.AtEnd ? null : StopPosition(r.Next(), angular);
                    if (p2 == null) r.Position = save;
                    else list.Add(new SpecifiedStop(c, p2, false));
                }
                expectStop = false;
            }
            else
            {
                // A non-colour item is a transition hint, allowed only right after a colour stop.
                if (expectStop) return null;
                var pos = StopPosition(v, angular);
                if (pos == null) return null;
                // A hint carries a default colour and is flagged by the last argument.
                list.Add(new SpecifiedStop(default, pos, true)); // a transition hint
                expectStop = true;
            }
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        // Fails with fewer than two colour stops, e.g. "red" alone, or when the list ends on a
        // hint.
        return colored < 2 || expectStop ? null : list.ToArray();
    }

    private static CalcNode? StopPosition(CssComponentValue? v, bool angular)
    {
        // Linear and radial stops are signed length-percentages, so a negative position is kept.
        if (!angular) return LengthPercentageNode(v, false);
        // Angular stops are stored as percentages: a percentage is kept, a bare 0 is 0%, and an
        // angle is divided by 3.6, e.g. 90deg becomes 25%.
        if (v is CssToken { Type: CssTokenType.Percentage } p) return CalcLeaf.Percent(p.Number);
        if (v is CssToken { Type: CssTokenType.Number, Number: 0 }) return CalcLeaf.Percent(0);
        return TryAngle(v, out double a) ? CalcLeaf.Percent(a / 3.6) : null;
    }

    /// <summary>The two-value <c>&lt;position&gt;</c> (§3.8.2), resolved to one CalcNode per axis.</summary>
    public static CssValue? Position(ref ValueReader r)
        => Position(ref r, out CalcNode x, out CalcNode y) ? new PositionSpecifiedValue(x, y) : null;

    /// <summary>&lt;aspect-ratio&gt; (Sizing §3): <c>auto | &lt;ratio&gt; | auto &amp;&amp; &lt;ratio&gt;</c>;
    /// a ratio is <c>&lt;number&gt; [ / &lt;number&gt; ]?</c> with non-negative terms.</summary>
    public static CssValue? AspectRatio(ref ValueReader r)
    {
        bool auto = false;
        CalcNode? a = null, b = null;
        // At most two items are read: "auto" once, and one ratio, in either order, e.g. "auto 16 /
        // 9" or "16 / 9 auto".
        for (int n = 0; n < 2 && !r.AtEnd; n++)
        {
            if (!auto && r.TryIdent("auto")) { auto = true; continue; }
            // A second ratio, or a second "auto" that falls through here, fails the value.
            if (a != null) return null;
            a = NumberNode(r.Next(), true);
            if (a == null) return null;
            // The "/ denominator" part is optional; without it b stays null.
            if (r.TryDelim('/'))
            {
                b = NumberNode(r.Next(), true);
                if (b == null) return null;
            }
        }
        // "auto" alone gives the shared Auto value; no ratio and no auto fails.
        if (a == null)
            return auto ? AspectRatioSpecifiedValue.Auto : null;
        return new AspectRatioSpecifiedValue(auto, a, b);
    }

    /// <summary>The body of a <c>position</c>, shared with the gradients' <c>at</c> clause, using the
    /// one-, two- and four-component per-axis resolution.</summary>
    internal static bool Position(ref ValueReader r, out CalcNode x, out CalcNode y)
    {
        // Both axes start centred; each case below overwrites only what its components set.
        x = y = CalcLeaf.Percent(50);
        var components = new List<(string? Ident, CalcNode? Offset)>(4);
        // Collects up to four components, each an edge keyword or a signed length-percentage, and
        // stops at anything else with the reader rewound.
        while (components.Count < 4 && !r.AtEnd)
        {
            int save = r.Position;
            var v = r.Next();
            if (v is CssToken { Type: CssTokenType.Ident } id)
            {
                var kw = CssSerializer.ToAsciiLower(id.Value);
                if (kw is "left" or "right" or "top" or "bottom" or "center")
                {
                    components.Add((kw, null));
                    continue;
                }
                r.Position = save;
                break;
            }
            var node = LengthPercentageNode(v, false);
            if (node == null) { r.Position = save; break; }
            components.Add((null, node));
        }
        switch (components.Count)
        {
            // One component: a length sets x only, e.g. "10px" gives x 10px and y 50%.
            case 1:
            {
                var (kw, off) = components[0];
                if (off != null) { x = off; return true; }
                // A lone vertical keyword sets only the vertical axis;
                // the other axis stays centred.
                if (kw is "top" or "bottom") y = Edge(kw, null);
                else x = Edge(kw, null);
                return true;
            }
            case 2:
            {
                var (k1, v1) = components[0];
                var (k2, v2) = components[1];
                // A vertical keyword first swaps the pair into the canonical
                // horizontal-vertical order. A numeric length would fit
                // neither axis, so it and a keyword from the wrong axis
                // both fail (position = <position>, css-values-4).
                if (k1 is "top" or "bottom" || k2 is "left" or "right")
                {
                    if (v1 != null || v2 != null) return false;
                    // Contradictory pairs such as "left right" or "top bottom" fail here.
                    if (k1 is "left" or "right" || k2 is "top" or "bottom") return false;
                    (k1, k2) = (k2, k1);
                }
                // After the optional swap, e.g. "left 20%" gives x 0% and y 20%, while "center
                // top" gives x 50% and y 0%.
                x = v1 ?? Edge(k1, null);
                if (k1 is "top" or "bottom") return false;
                y = v2 ?? Edge(k2, null);
                if (k2 is "left" or "right") return false;
                return true;
            }
            case 4:
            {
                var (k1, v1) = components[0];
                var (k2, v2) = components[1];
                var (k3, v3) = components[2];
                var (k4, v4) = components[3];
                // Four components must alternate keyword, offset, keyword, offset, e.g. "right
                // 10px bottom 20px".
                if (k1 == null || v1 != null || k2 != null || v2 == null || k3 == null || v3 != null || k4 != null || v4 == null) return false;
                if (k1 == "center" || k3 == "center") return false; // a keyword may not pair with another
                // A vertical keyword first swaps both the keywords and their offsets so the
                // horizontal pair comes first.
                if (k1 is "top" or "bottom")
                {
                    (k1, k3) = (k3, k1);
                    (v2, v4) = (v4, v2);
                }
                // After the swap the first keyword must be horizontal and the second vertical;
                // "left 1px right 2px" fails here.
                if (k1 is not ("left" or "right") || k3 is not ("top" or "bottom")) return false;
                // Edge turns each keyword and offset into a node, e.g. "right 10px" becomes 100%
                // minus 10px.
                x = Edge(k1!, v2);
                y = Edge(k3!, v4);
                return true;
            }
            default: return false;
        }
    }

    /// <summary>
    /// top and left measure from 0%, bottom and right from 100% minus the offset, and any other
    /// keyword or null gives 50%.
    /// </summary>
    private static CalcNode Edge(string? keyword, CalcNode? offset) => keyword switch
    {
        "top" or "left" => offset ?? CalcLeaf.Percent(0),
        "bottom" or "right" => offset == null
            ? CalcLeaf.Percent(100)
            : new CalcOperation(CalcOperation.Op.Sum, CalcCategory.LengthPercent, new CalcNode[]
              {
                  CalcLeaf.Percent(100),
                  new CalcOperation(CalcOperation.Op.Negate, offset.Category, new CalcNode[] { offset }),
              }),
        _ => CalcLeaf.Percent(50),
    };

    // ------------------------------------------------------------------ shadow (§4.5)

    /// <summary><c>none | [ &lt;shadow&gt; ]#</c>.</summary>
    public static CssValue? ShadowList(ref ValueReader r)
    {
        // "none" is accepted only as the very first item and returns a shared empty value.
        if (r.TryIdent("none")) return ShadowListValue.None;
        var list = new List<SpecifiedShadow>();
        while (true)
        {
            // Shadows are comma-separated; a failed shadow or a missing comma fails the whole
            // list.
            SpecifiedShadow? s = Shadow(ref r);
            if (s == null) return null;
            list.Add(s.Value);
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        return new ShadowListValue([.. list]);
    }

    private static SpecifiedShadow? Shadow(ref ValueReader r)
    {
        // Each part may appear at most once and in any order: "inset", a colour, and one run of
        // lengths.
        bool inset = false;
        bool sawInset = false;
        CssColor? color = null;
        CalcNode[]? lengths = null;
        while (true)
        {
            CssComponentValue? ci = r.Peek();
            // Peeking lets the caller consume the comma that ends this shadow.
            if (ci is null || ci is CssToken { Type: CssTokenType.Comma }) break;
            if (!sawInset && ci is CssToken { } ti && ti.IsIdent("inset"))
            {
                r.Advance();
                inset = sawInset = true;
                continue;
            }
            // A colour is tried only while none has been seen, so a second colour falls through
            // and fails the length check.
            if (color == null && CssColorParser.TryParse(ci, out CssColor c)) { r.Advance(); color = c; continue; }
            // A second run of lengths means the parts were split, which fails.
            if (lengths != null) return null;
            lengths = new CalcNode[4];
            int n = 0;
            // Reads up to four lengths with no percentages; the first non-length is rewound for
            // the outer loop.
            while (n < 4)
            {
                int save = r.Position;
                CalcNode? l = r.AtEnd ? null : LengthPercentageNode(r.Next(), false, false);
                if (l == null) { r.Position = save; break; }
                lengths[n++] = l;
            }
            // At least the two offsets are required, and a literal negative blur fails; e.g. "2px
            // 2px -1px" is rejected.
            if (n < 2 || (lengths![2] is CalcLeaf { Value: < 0 })) return null;
        }
        // A shadow with no lengths, e.g. "red inset" alone, fails.
        if (lengths == null) return null;
        // Unset lengths are passed from the array as they stand, and a missing colour defaults to
        // currentColor.
        return new SpecifiedShadow(lengths[0], lengths[1], lengths[2], lengths[3], color ?? CssColor.CurrentColor, inset);
    }
}
