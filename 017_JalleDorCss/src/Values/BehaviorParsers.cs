/*
 * Parses the touch-action, contain, scroll-snap, scrollbar-gutter, will-change and container-name
 * values from a ValueReader. Each parser returns null to reject the value. touch-action and
 * contain test their standalone keywords first and otherwise build a bit set from space-separated
 * words, rejecting duplicates and conflicting words. The text helpers turn those bit sets back
 * into keywords in a fixed order. will-change and container-name collect identifier lists,
 * rejecting reserved words, with a shared size cap.
 */
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>Value parsers for the touch, containment and scrolling-behavior
/// properties.</summary>
internal static class BehaviorParsers
{
    /// <summary>
    /// will-change and container-name compare their collected count against this before each add,
    /// using greater-than.
    /// </summary>
    private const int MaxItems = 1024;

    public static CssValue? TouchAction(ref ValueReader r)
    {
        // These keywords return without checking for trailing tokens.
        if (r.TryIdent("auto")) return new PrecomputedValue<CssTouchAction>(CssTouchAction.Auto);
        if (r.TryIdent("none")) return new PrecomputedValue<CssTouchAction>(CssTouchAction.None);
        if (r.TryIdent("manipulation"))
            return new PrecomputedValue<CssTouchAction>(CssTouchAction.Manipulation);

        // value starts as Auto and gathers flags. If it is still Auto after the loop, no word was
        // read.
        var value = CssTouchAction.Auto;
        while (!r.AtEnd)
        {
            // Each word maps to its flag and the flags it conflicts with. A horizontal pan
            // excludes every horizontal pan, a vertical pan every vertical pan, and pinch-zoom
            // only itself. "pan-x pan-y pinch-zoom" is accepted, while "pan-left pan-x" is
            // rejected.
            var (flag, excludes) = r.PeekIdentLower() switch
            {
                "pan-x" => (CssTouchAction.PanX, CssTouchAction.PanX | CssTouchAction.PanLeft | CssTouchAction.PanRight),
                "pan-left" => (CssTouchAction.PanLeft, CssTouchAction.PanX | CssTouchAction.PanLeft | CssTouchAction.PanRight),
                "pan-right" => (CssTouchAction.PanRight, CssTouchAction.PanX | CssTouchAction.PanLeft | CssTouchAction.PanRight),
                "pan-y" => (CssTouchAction.PanY, CssTouchAction.PanY | CssTouchAction.PanUp | CssTouchAction.PanDown),
                "pan-up" => (CssTouchAction.PanUp, CssTouchAction.PanY | CssTouchAction.PanUp | CssTouchAction.PanDown),
                "pan-down" => (CssTouchAction.PanDown, CssTouchAction.PanY | CssTouchAction.PanUp | CssTouchAction.PanDown),
                "pinch-zoom" => (CssTouchAction.PinchZoom, CssTouchAction.PinchZoom),
                _ => (CssTouchAction.Auto, CssTouchAction.Auto),
            };
            // The Auto marker covers unknown words, non-identifiers, and auto/none/manipulation
            // appearing after other words.
            if (flag is CssTouchAction.Auto || (value & excludes) != 0) return null;
            value |= flag;
            r.Advance();
        }
        // Empty input leaves value at Auto and is rejected.
        return value != CssTouchAction.Auto ? new PrecomputedValue<CssTouchAction>(value) : null;
    }

    /// <summary>Serialization of a specified touch-action - a bit combination
    /// serializes in fixed flag order rather than as authored.</summary>
    internal static string TouchActionText(CssTouchAction f)
    {
        if (f == CssTouchAction.Auto) return "auto";
        if (f == CssTouchAction.None) return "none";
        if (f == CssTouchAction.Manipulation) return "manipulation";
        // Authored order is lost: "pan-y pan-x" serializes as "pan-x pan-y".
        var parts = new List<string>(3);
        if ((f & CssTouchAction.PanX) != 0) parts.Add("pan-x");
        if ((f & CssTouchAction.PanLeft) != 0) parts.Add("pan-left");
        if ((f & CssTouchAction.PanRight) != 0) parts.Add("pan-right");
        if ((f & CssTouchAction.PanY) != 0) parts.Add("pan-y");
        if ((f & CssTouchAction.PanUp) != 0) parts.Add("pan-up");
        if ((f & CssTouchAction.PanDown) != 0) parts.Add("pan-down");
        if ((f & CssTouchAction.PinchZoom) != 0) parts.Add("pinch-zoom");
        return string.Join(" ", parts);
    }

    public static CssValue? Contain(ref ValueReader r)
    {
        // As with touch-action, these return without checking for trailing tokens.
        if (r.TryIdent("none")) return new PrecomputedValue<CssContain>(CssContain.None);
        if (r.TryIdent("strict")) return new PrecomputedValue<CssContain>(CssContain.Strict);
        if (r.TryIdent("content")) return new PrecomputedValue<CssContain>(CssContain.Content);

        var value = CssContain.None;
        while (!r.AtEnd)
        {
            var flag = r.PeekIdentLower() switch
            {
                "size" => CssContain.Size,
                "inline-size" => CssContain.InlineSize,
                "layout" => CssContain.Layout,
                "style" => CssContain.Style,
                "paint" => CssContain.Paint,
                _ => CssContain.None,
            };
            // Unknown words and repeated words, such as "paint paint", reject the value.
            if (flag == CssContain.None || (value & flag) != 0) return null;
            // size and inline-size exclude each other: "layout size" is accepted, "size
            // inline-size" is rejected.
            if (flag is CssContain.Size or CssContain.InlineSize)
                if ((value & (CssContain.Size | CssContain.InlineSize)) != 0) return null;
            value |= flag;
            r.Advance();
        }
        // No words at all gives None, which is rejected here because only the explicit none
        // keyword may produce it.
        return value != CssContain.None ? new PrecomputedValue<CssContain>(value) : null;
    }

    /// <summary>Serialization of a specified contain value - the named
    /// shorthands, otherwise the set in <c>size/inline-size/layout/
    /// style/paint</c> order.</summary>
    internal static string ContainText(CssContain f)
    {
        if (f == CssContain.None) return "none";
        if (f == CssContain.Strict) return "strict";
        if (f == CssContain.Content) return "content";
        // Named shorthands are used only for exact matches; "paint layout" serializes as "layout
        // paint".
        var parts = new List<string>(4);
        if ((f & CssContain.Size) != 0) parts.Add("size");
        if ((f & CssContain.InlineSize) != 0) parts.Add("inline-size");
        if ((f & CssContain.Layout) != 0) parts.Add("layout");
        if ((f & CssContain.Style) != 0) parts.Add("style");
        if ((f & CssContain.Paint) != 0) parts.Add("paint");
        return string.Join(" ", parts);
    }

    public static CssValue? ScrollSnapType(ref ValueReader r)
    {
        // The cast value is used only as a not-matched marker for unknown or missing identifiers.
        var axis = r.PeekIdentLower() switch
        {
            "none" => CssScrollSnapAxis.None,
            "x" => CssScrollSnapAxis.X,
            "y" => CssScrollSnapAxis.Y,
            "block" => CssScrollSnapAxis.Block,
            "inline" => CssScrollSnapAxis.Inline,
            "both" => CssScrollSnapAxis.Both,
            _ => (CssScrollSnapAxis)0xff,
        };
        if (axis == (CssScrollSnapAxis)0xff) return null;
        r.Advance();
        var mandatory = false;
        // none takes no strictness word. Other axes accept an optional mandatory or proximity, and
        // proximity leaves mandatory false. "x" gives (X, false), "both mandatory" gives (Both,
        // true), and "y other" is rejected.
        if (axis != CssScrollSnapAxis.None && !r.AtEnd)
        {
            if (r.TryIdent("mandatory")) mandatory = true;
            else if (!r.TryIdent("proximity")) return null;
        }
        return new PrecomputedValue<CssScrollSnapType>(new CssScrollSnapType(axis, mandatory));
    }

    public static CssValue? ScrollSnapAlign(ref ValueReader r)
    {
        // The first keyword is the block alignment; a single keyword also becomes the inline one,
        // so "start" gives (Start, Start).
        var block = ScrollSnapAlignmentWord(r.PeekIdentLower());
        if (block is null) return null;
        r.Advance();
        var inline = block;
        // A second keyword, when present, sets inline: "none center" gives (None, Center). Any
        // third token is left unconsumed.
        if (!r.AtEnd)
        {
            inline = ScrollSnapAlignmentWord(r.PeekIdentLower());
            if (inline is null) return null;
            r.Advance();
        }
        return new PrecomputedValue<CssScrollSnapAlign>(new CssScrollSnapAlign(block.Value, inline.Value));
    }

    internal static CssScrollSnapAlignment? ScrollSnapAlignmentWord(string? k) => k switch
    {
        "none" => CssScrollSnapAlignment.None,
        "start" => CssScrollSnapAlignment.Start,
        "end" => CssScrollSnapAlignment.End,
        "center" => CssScrollSnapAlignment.Center,
        _ => null,
    };

    /// <summary><c>scrollbar-gutter</c>: <c>auto</c>, or <c>stable</c> with an
    /// optional <c>both-edges</c> - in either order.</summary>
    public static CssValue? ScrollbarGutter(ref ValueReader r)
    {
        // auto returns without checking for trailing tokens.
        if (r.TryIdent("auto")) return KeywordValue.Of((int)CssScrollbarGutter.Auto);
        bool stable = false, bothEdges = false;
        // Each keyword is accepted once in either order: "both-edges stable" is accepted, while
        // "stable stable" is rejected.
        while (!r.AtEnd)
        {
            if (!stable && r.TryIdent("stable")) stable = true;
            else if (!bothEdges && r.TryIdent("both-edges")) bothEdges = true;
            else return null;
        }
        // both-edges alone is rejected; stable is required.
        if (!stable) return null;
        return KeywordValue.Of((int)(bothEdges ? CssScrollbarGutter.StableBothEdges : CssScrollbarGutter.Stable));
    }

    /// <summary>
    /// Any value other than the two stable forms serializes as "auto".
    /// </summary>
    public static string ScrollbarGutterText(CssScrollbarGutter value) => value switch
        {
            CssScrollbarGutter.Stable => "stable",
            CssScrollbarGutter.StableBothEdges => "stable both-edges",
            _ => "auto",
        };

    public static CssValue? WillChange(ref ValueReader r)
    {
        // auto is valid only as the whole value and maps to an empty list.
        if (r.TryIdent("auto"))
            return r.AtEnd ? new PrecomputedValue<CssList<string>>(CssList<string>.Empty) : null;

        var names = new List<string>();
        while (true)
        {
            // At least one identifier is required, and each one must be followed by the end of
            // input or a comma.
            if (r.Next() is not CssToken { Type: CssTokenType.Ident } token || names.Count > MaxItems) return null;
            // Names beginning with "--" keep their authored case; all others are ASCII-lowered.
            var word = token.Value.StartsWith("--", StringComparison.Ordinal) ? token.Value : CssSerializer.ToAsciiLower(token.Value);
            // The reserved words and CSS-wide keywords are rejected anywhere in the list, so
            // "opacity, all" fails.
            if (word is "will-change" or "none" or "all" or "auto" or "default"
                || CssWideKeywordValue.TryParse(word, out _)) return null;
            names.Add(word);
            if (r.AtEnd) break;
            if (!r.TryComma()) return null;
        }
        return new PrecomputedValue<CssList<string>>(new CssList<string>([.. names], ", "));
    }

    /// <summary>
    /// Unlike will-change, names are space-separated, not comma-separated, and keep their authored
    /// case.
    /// </summary>
    public static CssValue? ContainerName(ref ValueReader r)
    {
        // none is valid only as the whole value and maps to an empty list.
        if (r.TryIdent("none"))
            return r.AtEnd ? new PrecomputedValue<CssList<string>>(CssList<string>.Empty) : null;

        var names = new List<string>();
        while (!r.AtEnd)
        {
            if (r.Next() is not CssToken { Type: CssTokenType.Ident } token || !IsContainerName(token.Value) || names.Count > MaxItems) return null;
            names.Add(token.Value);
        }
        // Empty input yields no names and is rejected.
        return names.Count > 0 ? new PrecomputedValue<CssList<string>>(new CssList<string>([.. names], " ")) : null;
    }

    /// <summary>A container name may not be a query keyword or a CSS-wide
    /// keyword, compared case-insensitively.</summary>
    internal static bool IsContainerName(string name)
    {
        // The lowered copy is used only for the checks; ContainerName stores the original text.
        var word = CssSerializer.ToAsciiLower(name);
        if (word is "none" or "and" or "or" or "not" or "default") return false;
        return !CssWideKeywordValue.TryParse(word, out _);
    }
}
