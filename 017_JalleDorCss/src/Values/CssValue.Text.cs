/*
 * Parses keyword-set properties into flag enums, and font feature and variation lists into
 * `CssList` values. The set parsers peek at the next identifier without consuming it, reject
 * unknown, repeated or conflicting keywords, and call `Advance` only after accepting one. Each
 * `*Text` method writes the flags back out in a fixed order that does not depend on the source
 * order. Feature and variation tags must pass `IsTag`, and variation numbers are computed to plain
 * floats while parsing.
 */
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

// ===================== extended text families =================================================

internal static partial class TextParsers
{
    /// <summary>
    /// A single static environment, used only to build the fixed `LengthContext` that
    /// `FontVariationSettings` evaluates numbers with.
    /// </summary>
    private static readonly CssEnvironment s_env = new CssEnvironment();

    // ----- text-decoration-line (css-text-decor-4 §3.1) ----------------------------------------

    /// <summary><c>none | [ underline || overline || line-through || blink || spelling-error ||
    /// grammar-error ]</c> — none combines with nothing.</summary>
    public static CssValue? DecorationLine(ref ValueReader r)
    {
        if (r.TryIdent("none"))
        {
            return new PrecomputedValue<CssTextDecorationLine>(CssTextDecorationLine.None);
        }

        var flags = CssTextDecorationLine.None;
        while (!r.AtEnd)
        {
            // A non-identifier or unknown name maps to `None`, which the next check rejects.
            var f = r.PeekIdentLower() switch
            {
                "underline" => CssTextDecorationLine.Underline,
                "overline" => CssTextDecorationLine.Overline,
                "line-through" => CssTextDecorationLine.LineThrough,
                "blink" => CssTextDecorationLine.Blink,
                "spelling-error" => CssTextDecorationLine.SpellingError,
                "grammar-error" => CssTextDecorationLine.GrammarError,
                _ => CssTextDecorationLine.None,
            };
            // Rejects unknown keywords and repeats; "underline underline" fails on the second
            // word.
            if (f == CssTextDecorationLine.None || (flags & f) != 0)
            {
                return null;
            }

            // spelling-error and grammar-error must each stand alone. This check rejects one that
            // arrives after another keyword, and the next check rejects anything arriving after
            // one. So both "underline spelling-error" and "spelling-error underline" return null.
            if (f is CssTextDecorationLine.SpellingError or CssTextDecorationLine.GrammarError
                && flags != CssTextDecorationLine.None)
            {
                return null;
            }

            if (flags is CssTextDecorationLine.SpellingError or CssTextDecorationLine.GrammarError)
            {
                return null;
            }

            flags |= f;
            r.Advance();
        }

        // Empty input leaves the flags at `None` and is rejected.
        return flags == CssTextDecorationLine.None ? null : new PrecomputedValue<CssTextDecorationLine>(flags);
    }

    internal static string DecorationLineText(CssTextDecorationLine f)
    {
        if (f == CssTextDecorationLine.None)
        {
            return "none";
        }

        // Keywords come out in enum order, not source order: "line-through underline" serializes
        // as "underline line-through".
        var parts = new List<string>(4);
        if ((f & CssTextDecorationLine.Underline) != 0)
        {
            parts.Add("underline");
        }

        if ((f & CssTextDecorationLine.Overline) != 0)
        {
            parts.Add("overline");
        }

        if ((f & CssTextDecorationLine.LineThrough) != 0)
        {
            parts.Add("line-through");
        }

        if ((f & CssTextDecorationLine.Blink) != 0)
        {
            parts.Add("blink");
        }

        if ((f & CssTextDecorationLine.SpellingError) != 0)
        {
            parts.Add("spelling-error");
        }

        if ((f & CssTextDecorationLine.GrammarError) != 0)
        {
            parts.Add("grammar-error");
        }

        return string.Join(" ", parts);
    }

    // ----- font-variant-numeric (css-fonts-4 §13) ----------------------------------------------

    /// <summary><c>normal | [ figure-values || slashed-zero || numeric-spacing ||
    /// numeric-fraction || ordinal ]</c> — at most one of each axis group.</summary>
    public static CssValue? FontVariantNumeric(ref ValueReader r)
    {
        if (r.TryIdent("normal"))
        {
            return new PrecomputedValue<CssFontVariantNumeric>(CssFontVariantNumeric.Normal);
        }

        // Each mask groups mutually exclusive keywords. ordinal and slashed-zero act as their own
        // masks, so for those only a repeat is rejected.
        const CssFontVariantNumeric figures = CssFontVariantNumeric.LiningNums | CssFontVariantNumeric.OldstyleNums;
        const CssFontVariantNumeric spacing = CssFontVariantNumeric.ProportionalNums | CssFontVariantNumeric.TabularNums;
        const CssFontVariantNumeric fractions = CssFontVariantNumeric.DiagonalFractions | CssFontVariantNumeric.StackedFractions;

        var flags = CssFontVariantNumeric.Normal;
        while (!r.AtEnd)
        {
            var (f, axis) = r.PeekIdentLower() switch
            {
                "lining-nums" => (CssFontVariantNumeric.LiningNums, figures),
                "oldstyle-nums" => (CssFontVariantNumeric.OldstyleNums, figures),
                "proportional-nums" => (CssFontVariantNumeric.ProportionalNums, spacing),
                "tabular-nums" => (CssFontVariantNumeric.TabularNums, spacing),
                "diagonal-fractions" => (CssFontVariantNumeric.DiagonalFractions, fractions),
                "stacked-fractions" => (CssFontVariantNumeric.StackedFractions, fractions),
                "ordinal" => (CssFontVariantNumeric.Ordinal, CssFontVariantNumeric.Ordinal),
                "slashed-zero" => (CssFontVariantNumeric.SlashedZero, CssFontVariantNumeric.SlashedZero),
                _ => (CssFontVariantNumeric.Normal, CssFontVariantNumeric.Normal),
            };
            // "lining-nums oldstyle-nums" fails because the figures mask already has a bit set
            // when the second word arrives.
            if (f == CssFontVariantNumeric.Normal || (flags & axis) != 0)
            {
                return null;
            }

            flags |= f;
            r.Advance();
        }

        return flags == CssFontVariantNumeric.Normal ? null : new PrecomputedValue<CssFontVariantNumeric>(flags);
    }

    internal static string FontVariantNumericText(CssFontVariantNumeric f)
    {
        if (f == CssFontVariantNumeric.Normal)
        {
            return "normal";
        }

        var parts = new List<string>(4);
        // The output order is fixed: figures, spacing, fractions, ordinal, then slashed-zero.
        if ((f & CssFontVariantNumeric.LiningNums) != 0)
        {
            parts.Add("lining-nums");
        }

        if ((f & CssFontVariantNumeric.OldstyleNums) != 0)
        {
            parts.Add("oldstyle-nums");
        }

        if ((f & CssFontVariantNumeric.ProportionalNums) != 0)
        {
            parts.Add("proportional-nums");
        }

        if ((f & CssFontVariantNumeric.TabularNums) != 0)
        {
            parts.Add("tabular-nums");
        }

        if ((f & CssFontVariantNumeric.DiagonalFractions) != 0)
        {
            parts.Add("diagonal-fractions");
        }

        if ((f & CssFontVariantNumeric.StackedFractions) != 0)
        {
            parts.Add("stacked-fractions");
        }

        if ((f & CssFontVariantNumeric.Ordinal) != 0)
        {
            parts.Add("ordinal");
        }

        if ((f & CssFontVariantNumeric.SlashedZero) != 0)
        {
            parts.Add("slashed-zero");
        }

        return string.Join(" ", parts);
    }

    // ----- text-underline-position (css-text-decor-4 §5.2) -------------------------------------

    /// <summary><c>auto | from-font | [ under || [ left | right ] ]</c>.</summary>
    public static CssValue? UnderlinePosition(ref ValueReader r)
    {
        if (r.TryIdent("auto"))
        {
            return new PrecomputedValue<CssTextUnderlinePosition>(CssTextUnderlinePosition.Auto);
        }

        if (r.TryIdent("from-font"))
        {
            return new PrecomputedValue<CssTextUnderlinePosition>(CssTextUnderlinePosition.FromFont);
        }

        var flags = CssTextUnderlinePosition.Auto;
        while (!r.AtEnd)
        {
            var id = r.PeekIdentLower();
            // under may appear once, and at most one of left or right. So "right under" is
            // accepted and serializes as "under right".
            if (id == "under" && (flags & CssTextUnderlinePosition.Under) == 0)
            {
                flags |= CssTextUnderlinePosition.Under;
            }
            else if ((id == "left" || id == "right") && (flags & (CssTextUnderlinePosition.Left | CssTextUnderlinePosition.Right)) == 0)
            {
                flags |= id == "left" ? CssTextUnderlinePosition.Left : CssTextUnderlinePosition.Right;
            }
            else
            {
                return null;
            }

            r.Advance();
        }

        // Empty input is rejected here.
        return flags == CssTextUnderlinePosition.Auto ? null : new PrecomputedValue<CssTextUnderlinePosition>(flags);
    }

    internal static string UnderlinePositionText(CssTextUnderlinePosition f)
    {
        if (f == CssTextUnderlinePosition.Auto)
        {
            return "auto";
        }

        // auto and from-font are compared as whole values before any bit is tested.
        if (f == CssTextUnderlinePosition.FromFont)
        {
            return "from-font";
        }

        var parts = new List<string>(2);
        if ((f & CssTextUnderlinePosition.Under) != 0)
        {
            parts.Add("under");
        }

        if ((f & CssTextUnderlinePosition.Left) != 0)
        {
            parts.Add("left");
        }

        if ((f & CssTextUnderlinePosition.Right) != 0)
        {
            parts.Add("right");
        }

        return string.Join(" ", parts);
    }

    // ----- color-scheme (css-color-adjust-1 §2.1) ----------------------------------------------

    /// <summary><c>normal | [ light | dark | &lt;custom-ident&gt; ]+ && only?</c> — wide keywords,
    /// <c>none</c> and the reserved <c>default</c> are excluded.</summary>
    public static CssValue? ColorScheme(ref ValueReader r)
    {
        if (r.TryIdent("normal"))
        {
            return new PrecomputedValue<CssColorScheme>(CssColorScheme.Normal);
        }

        var flags = CssColorScheme.Normal;
        var any = false;
        while (!r.AtEnd)
        {
            // Every token must be an identifier, so a comma or number rejects the value.
            if (r.Next() is not CssToken { Type: CssTokenType.Ident } token)
            {
                return null;
            }

            var id = CssSerializer.ToAsciiLower(token.Value);
            switch (id)
            {
                case "only":
                    if ((flags & CssColorScheme.Only) != 0)
                    {
                        return null;
                    }

                    flags |= CssColorScheme.Only;
                    break;
                case "normal":
                case "none":
                // These names may not appear as scheme names at all, even inside a longer list.
                case "default":
                    return null;
                default:
                    // CSS-wide keywords such as inherit are refused as custom scheme names.
                    if (CssWideKeywordValue.TryParse(id, out _))
                    {
                        return null;
                    }

                    // Custom names count toward `any` but store no bit. So "light foo" keeps only
                    // `Light`, "foo" alone is accepted with no scheme bits, and "only" alone fails
                    // because `any` stays false.
                    any = true;
                    if (id == "light")
                    {
                        flags |= CssColorScheme.Light;
                    }
                    else if (id == "dark")
                    {
                        flags |= CssColorScheme.Dark;
                    }

                    break;
            }
        }

        return any ? new PrecomputedValue<CssColorScheme>(flags) : null;
    }

    internal static string ColorSchemeText(CssColorScheme f)
    {
        // Without light or dark, the flags serialize as "only" or "normal"; for example, a parse
        // of "foo only" comes back as "only".
        if ((f & (CssColorScheme.Light | CssColorScheme.Dark)) == 0)
        {
            return (f & CssColorScheme.Only) != 0 ? "only" : "normal";
        }

        var parts = new List<string>(3);
        if ((f & CssColorScheme.Light) != 0)
        {
            parts.Add("light");
        }

        if ((f & CssColorScheme.Dark) != 0)
        {
            parts.Add("dark");
        }

        if ((f & CssColorScheme.Only) != 0)
        {
            parts.Add("only");
        }

        return string.Join(" ", parts);
    }

    // ----- font-feature-settings / font-variation-settings -------------------------------------

    /// <summary><c>normal | [ &lt;string&gt; [ &lt;integer&gt; | on | off ]? ]#</c> — the tag is a
    /// four-character string.</summary>
    public static CssValue? FontFeatureSettings(ref ValueReader r)
    {
        if (r.TryIdent("normal"))
        {
            return new PrecomputedValue<CssList<CssFontFeature>>(CssList<CssFontFeature>.Empty);
        }

        var list = new List<CssFontFeature>();
        while (true)
        {
            // Each entry starts with a string tag that passes `IsTag`. The count check runs before
            // adding an entry, so a list may hold at most 1025 entries.
            if (r.Next() is not CssToken { Type: CssTokenType.String } tag || !IsTag(tag.Value) || list.Count > 1024)
            {
                return null;
            }

            // With no value after the tag, the feature is 1. "on" also gives 1, and "off" gives 0.
            var value = 1;
            var next = r.Peek();
            if (next is CssToken { Type: CssTokenType.Number, NumberType: CssNumberType.Integer } number)
            {
                if (number.Number < 0)
                {
                    return null;
                }

                // Non-negative integers above `int.MaxValue` are capped there.
                value = (int)Math.Min(number.Number, int.MaxValue);
                r.Advance();
            }
            else if (next is CssToken { } id && id.IsIdent("on"))
            {
                r.Advance();
            }
            else if (next is CssToken { } off && off.IsIdent("off"))
            {
                value = 0;
                r.Advance();
            }

            list.Add(new CssFontFeature(tag.Value, value));
            // Entries must be separated by commas; any other token after an entry rejects the
            // list.
            if (r.AtEnd)
            {
                break;
            }

            if (!r.TryComma())
            {
                return null;
            }
        }

        // Stored with ", " as the separator for joining entries.
        return new PrecomputedValue<CssList<CssFontFeature>>(
            new CssList<CssFontFeature>(list.ToArray(), separator: ", "));
    }

    /// <summary><c>normal | [ &lt;string&gt; &lt;number&gt; ]#</c> — as above, the number a float.</summary>
    public static CssValue? FontVariationSettings(ref ValueReader r)
    {
        if (r.TryIdent("normal"))
        {
            return new PrecomputedValue<CssList<CssFontVariation>>(CssList<CssFontVariation>.Empty);
        }

        var list = new List<CssFontVariation>();
        while (true)
        {
            if (r.Next() is not CssToken { Type: CssTokenType.String } tag || !IsTag(tag.Value) || list.Count > 1024)
            {
                return null;
            }

            // Unlike a feature entry, the number after a variation tag is required.
            var node = ValueParsers.NumberNode(r.Next(), nonNegative: false);
            // The value is resolved now with a fixed context, so numbers that depend on context
            // are rejected instead of being guessed.
            if (node is null || node.IsContextDependent)
            {
                return null;
            }

            var ctx = new LengthContext(16, 16, s_env);
            list.Add(new CssFontVariation(tag.Value, CalcMath.Finite(node.Compute(in ctx).Number)));
            if (r.AtEnd)
            {
                break;
            }

            if (!r.TryComma())
            {
                return null;
            }
        }

        return new PrecomputedValue<CssList<CssFontVariation>>(
            new CssList<CssFontVariation>(list.ToArray(), separator: ", "));
    }

    /// <summary>The OpenType tag class — four characters in U+0020–U+007E.</summary>
    private static bool IsTag(string s)
    {
        // The length is counted in UTF-16 code units. Any character outside the range fails the
        // check below, so only four printable ASCII characters pass.
        if (s.Length != 4)
        {
            return false;
        }

        foreach (var ch in s)
        {
            if (ch < 0x20 || ch > 0x7e)
            {
                return false;
            }
        }

        return true;
    }
}
