/*
 * Parses the content, quotes and list-style-type declarations into specified values and turns
 * content into its computed form. Content items are read one token at a time by Item and collected
 * into a ContentValue; when no item needs an element, the computed list is built once at parse
 * time with a fixed length context, else ComputeContent builds it later for each element. Quotes
 * and list-style-type are stored as already-computed values. Counter style names are case-folded
 * only when they match a predefined style.
 */
using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

// content and counter-style names and their computed-value serialization.

/// <summary>§2.2 cascading list-item marker (css-lists-3 §3.2.2).
/// <see cref="IsNone"/> is <c>list-style-type: none</c>; else a counter
/// style name or a string.</summary>
public readonly struct CssListStyleType : System.IEquatable<CssListStyleType>
{
    /// <summary>
    /// Passing null for both arguments gives the none value; a non-null text makes it a string
    /// marker.
    /// </summary>
    public CssListStyleType(string? counterStyle, string? text)
    {
        CounterStyle = counterStyle;
        Text = text;
    }

    /// <summary>
    /// The default struct has both fields null, so IsNone is true for it.
    /// </summary>
    public static CssListStyleType None => default;

    public string? CounterStyle { get; }
    public string? Text { get; }
    public bool IsNone => CounterStyle is null && Text is null;

    public bool Equals(CssListStyleType o) => CounterStyle == o.CounterStyle && Text == o.Text;
    public override bool Equals(object? obj) => obj is CssListStyleType o && Equals(o);
    /// <summary>
    /// Equality compares both strings ordinally and case-sensitively, so "MyStyle" and "mystyle"
    /// are different values with different hashes.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine(CounterStyle?.GetHashCode() ?? 0, Text?.GetHashCode() ?? 0);
    public static bool operator ==(CssListStyleType a, CssListStyleType b) => a.Equals(b);
    public static bool operator !=(CssListStyleType a, CssListStyleType b) => !a.Equals(b);
    /// <summary>
    /// A string marker serializes as a quoted CSS string; otherwise the counter style name is
    /// written as stored, or "none" when both are null.
    /// </summary>
    public override string ToString() => Text is null ? CounterStyle ?? "none" : CssSerializer.SerializeString(Text);
}

internal static class ContentParsers
{
    /// <summary>
    /// Used only to build the fixed length context for contents that are computed eagerly at parse
    /// time.
    /// </summary>
    private static readonly CssEnvironment s_env = new CssEnvironment();

    /// <summary>css-lists-3 §3.2.2 predefined counter styles. Only used to
    /// decide whether the computed list-style-type is stored as the keyword
    /// or verbatim as an author-defined name.</summary>
    private static readonly HashSet<string> PredefinedCounterStyles = new HashSet<string>(System.StringComparer.Ordinal)
    {
        "disc", "circle", "square", "decimal", "decimal-leading-zero",
        "lower-roman", "upper-roman", "lower-greek", "lower-alpha", "lower-latin",
        "upper-alpha", "upper-latin", "armenian", "georgian", "lower-armenian",
        "upper-armenian", "hebrew", "cjk-decimal", "cjk-ideographic",
        "hiragana", "katakana", "hiragana-iroha", "katakana-iroha",
        "disclosure-open", "disclosure-closed", "arabic-indic", "bengali",
        "devanagari", "japanese-informal", "japanese-formal",
        "korean-hangul-formal", "simp-chinese-informal", "simp-chinese-formal",
        "trad-chinese-informal", "trad-chinese-formal", "ethiopic-numeric",
        "persian", "thai", "tamil",
    };

    /// <summary>
    /// Computed holds the result built at parse time, or null when computing had to wait for an
    /// element.
    /// </summary>
    internal sealed class ContentValue : CssValue
    {
        public ContentValue(CssContentKind kind, SpecifiedItem[] items, string? alt, CssContent? computed)
        {
            Kind = kind;
            Items = items;
            Alt = alt;
            Computed = computed;
        }

        public CssContentKind Kind { get; }
        public SpecifiedItem[] Items { get; }
        public string? Alt { get; }
        public CssContent? Computed { get; }
    }

    /// <summary>
    /// Which fields are set depends on Kind; an attr() item has Kind String with Text null and Attr
    /// set, and Compute tests Attr first so it is told apart from a plain string.
    /// </summary>
    internal readonly struct SpecifiedItem
    {
        public SpecifiedItem(CssContentItemKind kind, string? text, string? separator, string? style,
            SpecifiedImage? image, string? attr, string? attrFallback)
        {
            Kind = kind;
            Text = text;
            Separator = separator;
            Style = style;
            Image = image;
            Attr = attr;
            AttrFallback = attrFallback;
        }

        public CssContentItemKind Kind { get; }
        public string? Text { get; }
        public string? Separator { get; }
        public string? Style { get; }
        public SpecifiedImage? Image { get; }
        public string? Attr { get; }
        public string? AttrFallback { get; }
    }

    // ---------------------------------------------- specified parsing
    public static CssValue? Content(ref ValueReader r)
    {
        // Both keywords produce an empty item list and a shared computed value, so ComputeContent
        // never recomputes them.
        if (r.TryIdent("normal")) return new ContentValue(CssContentKind.Normal, System.Array.Empty<SpecifiedItem>(), null, CssContent.Normal);
        if (r.TryIdent("none")) return new ContentValue(CssContentKind.None, System.Array.Empty<SpecifiedItem>(), null, CssContent.None);
        var items = new List<SpecifiedItem>();
        while (!r.AtEnd)
        {
            // `/` separates the list from the alternate text; anything
            // unparseable before that is a syntax error for the whole
            // declaration (CSS 2.1 §4.1.4: one bad item ⇒ ignored).
            if (r.Peek() is CssToken delim && delim.IsDelim('/')) break;
            // A 1025th item rejects the whole declaration rather than truncating it.
            if (items.Count >= 1024) return null;
            SpecifiedItem? item = Item(r.Next());
            if (item == null) return null;
            items.Add(item.Value);
        }
        // A lone "/" with no items before it also ends up here and is rejected.
        if (items.Count == 0) return null;   // an empty contents is a syntax error, not `none`
        string? alt = null;
        // Alternate text is one or more strings joined without separators; "/" followed by
        // nothing, or by any non-string token, rejects the declaration.
        if (r.TryDelim('/'))
        {
            var sb = new System.Text.StringBuilder();
            bool any = false;
            while (!r.AtEnd)
            {
                if (r.Next() is CssToken t && t.Type == CssTokenType.String)
                {
                    sb.Append(t.Value);
                    any = true;
                    continue;
                }
                return null;
            }
            if (!any) return null;
            alt = sb.ToString();
        }
        var specified = items.ToArray();
        bool deferred = false;
        // attr() needs the element's attributes and a context-dependent image needs the real
        // length context, so either one defers computing for the whole list.
        foreach (var it in specified) if (it.Attr != null || it.Image?.IsContextDependent == true) deferred = true;
        var computed = deferred ? null : Compute(specified, alt, null,
            new LengthContext(16, 16, s_env));
        return new ContentValue(CssContentKind.List, specified, alt, computed);
    }

    private static SpecifiedItem? Item(CssComponentValue v)
    {
        // Counter names are compared after ASCII lower-casing, so "NONE" and "Inherit" are
        // rejected like "none" and "inherit".
        bool IsReserved(string c) { var l = CssSerializer.ToAsciiLower(c); return l == "none" || CssWideKeywordValue.TryParse(l, out _); }
        switch (v)
        {
            case CssToken { Type: CssTokenType.String } s:
                return new SpecifiedItem(CssContentItemKind.String, s.Value, null, null, null, null, null);
            case CssToken { Type: CssTokenType.Ident } id:
                // Quote keywords match case-insensitively; the item keeps only its kind.
                switch (CssSerializer.ToAsciiLower(id.Value))
                {
                    case "open-quote": return new SpecifiedItem(CssContentItemKind.OpenQuote, null, null, null, null, null, null);
                    case "close-quote": return new SpecifiedItem(CssContentItemKind.CloseQuote, null, null, null, null, null, null);
                    case "no-open-quote": return new SpecifiedItem(CssContentItemKind.NoOpenQuote, null, null, null, null, null, null);
                    case "no-close-quote": return new SpecifiedItem(CssContentItemKind.NoCloseQuote, null, null, null, null, null, null);
                    default: return null;   // normal/none handled upstream; unknown idents ⇒ syntax error
                }
            case CssFunction fn:
                string fname = CssSerializer.ToAsciiLower(fn.Name);
                var ar = new ValueReader(fn.Arguments);
                switch (fname)
                {
                    case "counter":
                    {
                        // <counter> = counter( <custom-ident>, <counter-style>? ) (§3.2.6)
                        if (!(ar.Next() is CssToken nm && nm.Type == CssTokenType.Ident && !IsReserved(nm.Value))) return null;
                        // The optional style is taken as any identifier and keeps its original
                        // case; it is not checked against reserved words here.
                        string? st = null;
                        if (ar.TryComma())
                        {
                            if (!(ar.Next() is CssToken sty && sty.Type == CssTokenType.Ident)) return null;
                            st = sty.Value;
                        }
                        // Any token left after the optional style makes the function invalid, and
                        // so the whole declaration.
                        return ar.AtEnd ? new SpecifiedItem(CssContentItemKind.Counter, nm.Value, null, st, null, null, null) : null;
                    }
                    case "counters":
                    {
                        // <counters> = counters( <custom-ident>, <string>, <counter-style>? ) (§3.2.7)
                        if (!(ar.Next() is CssToken nm && nm.Type == CssTokenType.Ident && !IsReserved(nm.Value))) return null;
                        // The separator string is required, so counters(x) or counters(x, y) with
                        // an identifier separator returns null.
                        if (!(ar.TryComma() && ar.Next() is CssToken sep && sep.Type == CssTokenType.String)) return null;
                        string? st = null;
                        if (ar.TryComma())
                        {
                            if (!(ar.Next() is CssToken sty && sty.Type == CssTokenType.Ident)) return null;
                            st = sty.Value;
                        }
                        return ar.AtEnd ? new SpecifiedItem(CssContentItemKind.Counters, nm.Value, sep.Value, st, null, null, null) : null;
                    }
                    case "attr":
                    {
                        // attr(name [, type-or-unit ['string']? <string>?]^?)
                        if (!(ar.Next() is CssToken nm && nm.Type == CssTokenType.Ident)) return null;
                        // Only string and raw-string are consumed; any other type identifier stays
                        // unread, then TryComma fails and AtEnd is false, so the item is rejected.
                        string typ = ar.PeekIdentLower();
                        if (typ == "string" || typ == "raw-string") ar.Advance();   // only the string types are accepted for content
                        string? fb = null;
                        if (ar.TryComma())
                        {
                            // <attr-fallback> = <'string'> | <declaration-value>
                            // An empty fallback is still a fallback (the attribute
                            // when present, the empty string otherwise):
                            if (ar.AtEnd) fb = "";
                            else if (ar.Next() is CssToken fs && fs.Type == CssTokenType.String) fb = fs.Value;
                            else return null;
                        }
                        // The attribute name is kept as written; the fallback is null when no
                        // comma was given and "" for a trailing comma.
                        return ar.AtEnd ? new SpecifiedItem(CssContentItemKind.String, null, null, null, null, nm.Value, fb) : null;
                    }
                    default:
                    {
                        // Any other function name is handed to the image parser, and a function it
                        // does not accept is a syntax error.
                        if (ValueParsers.Image(fn) is { } img)
                            return new SpecifiedItem(CssContentItemKind.Image, null, null, null, img, null, null);
                        return null;
                    }
                }
            // A bare url token is accepted only when the image parser takes it; otherwise it falls
            // through to the default case and is rejected.
            case CssToken { Type: CssTokenType.Url }
                when ValueParsers.Image(v) is { } img:
                return new SpecifiedItem(CssContentItemKind.Image, null, null, null, img, null, null);
            default:
                return null;
        }
    }

    // ------------------------------------------------ computed value

    /// <summary>Computed content: attr() is replaced by the element's
    /// attribute (or its fallback), images are computed, and the other
    /// items stay as specified.</summary>
    internal static CssContent Compute(SpecifiedItem[] items, string? alt, JalleDor.Css.Selectors.StyleElement? element,
        in LengthContext ctx)
    {
        // One computed item per specified item, in the same order.
        var computed = new CssContentItem[items.Length];
        for (int k = 0; k < items.Length; k++)
        {
            var it = items[k];
            if (it.Attr != null)
            {
                // attr() is replaced by the attribute's value; only when the
                // attribute is absent does the computed value carry the
                // fallback
                string? av = element?.GetAttribute(it.Attr);
                // The value is null both when no element is given and when the attribute is
                // absent; the fallback is used next, then the empty string, so the item is never
                // null.
                computed[k] = new CssContentItem(CssContentItemKind.String, av ?? it.AttrFallback ?? "", null, null, null);
            }
            else if (it.Kind == CssContentItemKind.Image)
            {
                // Item builds an Image-kind item only with a parsed image, so the image is present
                // here.
                computed[k] = new CssContentItem(CssContentItemKind.Image, null, null, null, it.Image!.Compute(in ctx));
            }
            else
            {
                // Quotes and counters are copied unchanged; they are resolved later, not at
                // computed-value time.
                computed[k] = new CssContentItem(it.Kind, it.Text, it.Separator, it.Style, null);
            }
        }
        return new CssContent(CssContentKind.List, computed, alt);
    }

    public static CssContent ComputeContent(CssValue v, JalleDor.Css.Selectors.StyleElement? element,
        in LengthContext ctx)
    {
        // The value must be the ContentValue produced by Content; another CssValue type throws an
        // invalid cast.
        var cv = (ContentValue)v;
        // The eagerly computed result is shared by all elements; a deferred list is recomputed on
        // each call with the given element and context.
        return cv.Computed ?? Compute(cv.Items, cv.Alt, element, in ctx);
    }

    // ---------------------------------------------------- quotes
    public static CssValue? Quotes(ref ValueReader r)
    {
        // Both keywords are accepted only as the first token; anything after them is not checked
        // here.
        if (r.TryIdent("auto")) return new PrecomputedValue<CssQuotes>(CssQuotes.Auto);
        if (r.TryIdent("none")) return new PrecomputedValue<CssQuotes>(CssQuotes.None);
        var q = new List<string>();
        while (!r.AtEnd)
        {
            // The count is tested before each add, so a 2049th string can be added; the 2050th
            // token, or an odd total, is rejected, so at most 2048 strings are accepted.
            if (!(r.Next() is CssToken t && t.Type == CssTokenType.String) || q.Count > 2048) return null;
            q.Add(t.Value);
        }
        // Strings are stored as open/close pairs, so an empty or odd-length list is a syntax
        // error.
        if (q.Count == 0 || q.Count % 2 != 0) return null;
        return new PrecomputedValue<CssQuotes>(new CssQuotes(false, q.ToArray()));
    }

    // ------------------------------------------------ list-style-type
    public static CssValue? ListStyleType(ref ValueReader r)
    {
        // Only one token is read here; a value such as a string or an identifier is taken from
        // that single token.
        if (!(r.Next() is CssToken t)) return null;
        if (t.Type == CssTokenType.String)
            return new PrecomputedValue<CssListStyleType>(new CssListStyleType(null, t.Value));
        if (t.Type != CssTokenType.Ident) return null;
        string v = CssSerializer.ToAsciiLower(t.Value);
        // Lower-cased before comparing, so "None" also gives the none value.
        if (v == "none") return new PrecomputedValue<CssListStyleType>(CssListStyleType.None);
        // "default" and the CSS-wide keywords cannot be used as counter style names.
        if (v == "default" || CssWideKeywordValue.TryParse(v, out _)) return null;
        // author-defined (@counter-style) names keep their canonical case;
        // the predefined ones serialize as the canonical lower-case keyword.
        return new PrecomputedValue<CssListStyleType>(new CssListStyleType(
            PredefinedCounterStyles.Contains(v) ? v : t.Value, null));
    }
}
