/*
 * Parses SVG paint, accent-color, scrollbar-color, stroke-width, text-shadow and line-clamp, and
 * serializes text-shadow lists. Colors are resolved at parse time and wrapped in
 * `PrecomputedValue`. Each such value is passed the color's `DependsOnColorScheme` flag, or for
 * scrollbar-color the OR of both colors' flags. Numeric results are wrapped in `NumericValue`, and
 * text-shadow reuses the shared shadow-list parser, then filters its output.
 */
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

// ===================== text-shadow / SVG paint (§7) ===========================================

internal static partial class TextParsers
{
    // ----- paint / colors (§14.1.1, css-ui-4 §4.1, css-scrollbars-1) ---------------------------

    /// <summary><c>none | &lt;color&gt; | url(&lt;SVG&gt;) [none | &lt;color&gt;]? | context-fill |
    /// context-stroke</c> (svg-1 §13.7).</summary>
    public static CssValue? SvgPaint(ref ValueReader r)
    {
        var value = r.Next();

        // A paint-server reference: a url token, or url() holding a single string, optionally
        // followed by a fallback of none or a color; without one the fallback is transparent.
        string? uri = null;
        // A paint-server reference has two spellings: an unquoted url token, or a `url()` function
        // whose only argument is a string.
        if (value is CssToken { Type: CssTokenType.Url } urlToken)
        {
            uri = urlToken.Value;
        }
        else if (value is CssFunction { } urlFn && CssSerializer.EqualsIgnoreAsciiCase(urlFn.Name, "url"))
        {
            var inner = new ValueReader(urlFn.Arguments);
            // Anything other than exactly one string inside `url()` rejects the whole value.
            if (inner.Next() is not CssToken { Type: CssTokenType.String } str || !inner.AtEnd)
            {
                return null;
            }

            uri = str.Value;
        }

        if (uri is not null)
        {
            var fallback = CssColor.Transparent;
            if (!r.AtEnd)
            {
                var fb = r.Next();
                // An explicit none fallback is stored as transparent, the same as having no
                // fallback, so "url(#a) none" and "url(#a)" produce equal values.
                if (fb is CssToken { } ih && ih.IsIdent("none"))
                {
                    fallback = CssColor.Transparent;
                }
                else if (!CssColorParser.TryParse(fb, out fallback))
                {
                    return null;
                }
            }

            // The second argument passes on the fallback color's color-scheme dependency.
            return new PrecomputedValue<CssSvgPaint>(new CssSvgPaint(CssSvgPaintKind.Url, fallback, uri),
                fallback.DependsOnColorScheme);
        }

        // Keywords are checked before color parsing, so none, context-fill and context-stroke
        // never reach `CssColorParser`.
        if (value is CssToken { Type: CssTokenType.Ident } ident)
        {
            switch (CssSerializer.ToAsciiLower(ident.Value))
            {
                case "none":
                    return new PrecomputedValue<CssSvgPaint>(new CssSvgPaint(CssSvgPaintKind.None, default, null));
                case "context-fill":
                    return new PrecomputedValue<CssSvgPaint>(new CssSvgPaint(CssSvgPaintKind.ContextFill, default, null));
                case "context-stroke":
                    return new PrecomputedValue<CssSvgPaint>(new CssSvgPaint(CssSvgPaintKind.ContextStroke, default, null));
            }
        }

        // An empty reader gives a null `value`, which is rejected here rather than passed to the
        // color parser.
        return value is not null && CssColorParser.TryParse(value, out var color)
            ? new PrecomputedValue<CssSvgPaint>(new CssSvgPaint(CssSvgPaintKind.Color, color, null), color.DependsOnColorScheme)
            : null;
    }

    /// <summary><c>auto | &lt;color&gt;</c> — accent-color (css-ui-4 §4.1).</summary>
    public static CssValue? AutoColor(ref ValueReader r)
    {
        var value = r.Next();
        // auto is tested before color parsing, so it becomes `CssAutoColor.Auto` instead of a
        // color attempt.
        if (value is CssToken { } tok && tok.IsIdent("auto"))
        {
            return new PrecomputedValue<CssAutoColor>(CssAutoColor.Auto);
        }

        return value is not null && CssColorParser.TryParse(value, out var color)
            ? new PrecomputedValue<CssAutoColor>(new CssAutoColor(color), color.DependsOnColorScheme)
            : null;
    }

    /// <summary><c>auto | &lt;color&gt;{2}</c> — scrollbar-color (css-scrollbars-1 §3.1): the
    /// thumb color, then the track color.</summary>
    public static CssValue? ScrollbarColor(ref ValueReader r)
    {
        var value = r.Next();
        if (value is CssToken { } tok && tok.IsIdent("auto"))
        {
            return new PrecomputedValue<CssScrollbarColor>(CssScrollbarColor.Auto);
        }

        // Both colors are required: "red" alone fails when the track token is missing.
        if (value is null || !CssColorParser.TryParse(value, out var thumb))
        {
            return null;
        }

        var trackValue = r.Next();
        // The value depends on the color scheme if either color does.
        return trackValue is not null && CssColorParser.TryParse(trackValue, out var track)
            ? new PrecomputedValue<CssScrollbarColor>(new CssScrollbarColor(thumb, track),
                thumb.DependsOnColorScheme || track.DependsOnColorScheme)
            : null;
    }

    // ----- stroke-width (§7.2) -----------------------------------------------------------------

    /// <summary><c>&lt;percentage&gt; | &lt;length&gt; | &lt;number&gt;</c> — a plain number is
    /// taken as px.</summary>
    public static CssValue? StrokeWidth(ref ValueReader r)
    {
        var value = r.Next();
        // Only a number that `NumberNode` returns as a bare `CalcLeaf` is converted; "2" becomes
        // 2px. Other number nodes fall through to the length parser below.
        if (ValueParsers.NumberNode(value, nonNegative: true) is CalcLeaf leaf)
        {
            return new NumericValue(CalcLeaf.Length(CssLength.Px(leaf.Value)));
        }

        var node = ValueParsers.LengthPercentageNode(value, nonNegative: true);
        return node is null ? null : new NumericValue(node);
    }

    // ----- text-shadow (§6.2) ------------------------------------------------------------------

    /// <summary><c>none | &lt;shadow-t#&gt;</c> — text shadow has no spread radius (the property's
    /// values are a <c>shadow-t</c>, not the box-shadow list).</summary>
    public static CssValue? TextShadow(ref ValueReader r)
    {
        var parsed = ValueParsers.ShadowList(ref r);
        // `ShadowList` accepts the box-shadow grammar, so inset or a spread radius is filtered out
        // here. For example, "1px 1px 2px 3px red" has a spread and is rejected.
        if (parsed is ShadowListValue list && list.Shadows.Any(s => s.Inset || s.Spread is not null))
        {
            return null;
        }

        return parsed;
    }

    /// <summary>
    /// Writes each shadow as color, x offset, y offset, blur, joined by ", ". Spread and inset are
    /// not written, which matches what `TextShadow` accepts.
    /// </summary>
    public static string TextShadowText(ShadowList list)
    {
        if (list.IsNone)
        {
            return "none";
        }

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < list.Shadows.Count; i++)
        {
            var s = list.Shadows[i];
            if (i > 0)
            {
                sb.Append(", ");
            }

            sb.Append(s.Color.ToString()).Append(' ').Append(ValueText.Px(s.OffsetX))
              .Append(' ').Append(ValueText.Px(s.OffsetY)).Append(' ').Append(ValueText.Px(s.Blur));
        }

        return sb.ToString();
    }

    // ----- line-clamp --------------------------------------------------------------------------

    /// <summary><c>none | &lt;integer [1,∞]&gt;</c> — <c>none</c> is stored as 0.</summary>
    public static CssValue? LineClamp(ref ValueReader r)
    {
        var value = r.Next();
        if (value is CssToken { } tok && tok.IsIdent("none"))
        {
            // 0 is free to mean none because the integer path below rejects anything under 1.
            return new NumericValue(CalcLeaf.Number(0));
        }

        // Only a literal integer token is accepted, so calc() expressions and non-integers are
        // rejected.
        if (value is not CssToken { Type: CssTokenType.Number, NumberType: CssNumberType.Integer } number
            || number.Number < 1)
        {
            return null;
        }

        // Very large integers are capped at `int.MaxValue`.
        return new NumericValue(CalcLeaf.Number(Math.Min(number.Number, int.MaxValue)));
    }
}
