/*
 * Turns CSS component values into media query lists and container query conditions, reporting
 * problems as diagnostics instead of throwing. Parse splits the list at top-level commas, and
 * ParseQuery reads each piece as an optional not/only modifier with a media type and an "and"
 * condition, or as a bare condition. ParseCondition and ParseInParens recurse through not/and/or
 * and parenthesized blocks, and ParseFeature reads the leaf features. ParseFeature matches the
 * plain, boolean and range forms with TryParseFeatureSyntax and checks them against Lookup and
 * IsValidValue. In container mode, style() is read by the parallel ParseStyle* methods.
 * Unrecognized pieces become MediaGeneralEnclosed with a warning, while a structurally broken
 * query becomes an invalid MediaQuery with an error.
 */
using System;
using System.Collections.Generic;
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Media;

/// <summary>
/// 媒体查询与容器查询条件的解析（W3C media-queries-5 §3.6 / css-conditional-5 §5）。
/// 范围形式（<c>&lt;mf-comparison&gt;</c> 由 token 组合而成，<c>&lt;=</c>/<c>&gt;=</c> 中的 <c>=</c> 须紧跟、中间无空白）：
/// <c>ident mf-comparison value</c>；<c>value mf-comparison ident</c>，以及顺序约束的复合形式
/// <c>value mf-lt ident mf-lt value</c> 与 <c>value mf-gt ident mf-gt value</c>。
/// </summary>
internal static class MediaQueryParser
{
    /// <summary>
    /// Length, Ratio and Resolution features accept range comparisons (see FeatureDef.IsRange);
    /// Discrete features accept only equality against one of their keywords.
    /// </summary>
    private enum ValueType { Length, Ratio, Resolution, Discrete }

    /// <summary>
    /// Compared against the lowercased type name; a type missing from this list still parses, but
    /// ParseTypeAndCondition adds a warning for it.
    /// </summary>
    private static readonly string[] KnownMediaTypes =
    {
        "all", "screen", "print", "tty", "tv", "projection", "handheld", "braille", "embossed", "aural", "speech"
    };

    /// <summary>
    /// Describes one supported feature: its value kind and, for discrete features, the allowed
    /// lowercase keywords. Range kinds are built with no keywords, so params gives them an empty
    /// array.
    /// </summary>
    private sealed class FeatureDef
    {
        public FeatureDef(ValueType type, params string[] keywords)
        {
            Type = type;
            Keywords = keywords;
        }

        public ValueType Type { get; }
        public string[] Keywords { get; }
        public bool IsRange => Type != ValueType.Discrete;
    }

    /// <summary>
    /// A position inside the slice [start, end) of a component list. The constructor and Next both
    /// skip whitespace, so Peek only ever sees a non-whitespace item, or null at the end. Because
    /// this is a struct, parsing methods take it by ref so that what they consume moves the
    /// caller's position; a plain copy would advance on its own.
    /// </summary>
    private struct Cursor
    {
        private readonly IReadOnlyList<CssComponentValue> _values;
        private readonly int _end;
        private int _index;

        public Cursor(IReadOnlyList<CssComponentValue> values, int start, int end)
        {
            _values = values;
            _index = start;
            _end = end;
            SkipWs();
        }

        public bool AtEnd => _index >= _end;

        /// <summary>
        /// Returns null at the end; the PeekIdent checks and the type tests in callers rely on this
        /// to fail quietly.
        /// </summary>
        public CssComponentValue? Peek => _index >= _end ? null : _values[_index];

        /// <summary>
        /// Zero-based k-th non-whitespace item from the current position, without consuming
        /// anything. For "not", whitespace, "screen", PeekAt(1) returns "screen"; it returns null
        /// when fewer than k+1 items remain.
        /// </summary>
        public CssComponentValue? PeekAt(int k)
        {
            var seen = 0;
            for (var i = _index; i < _end; i++)
            {
                if (_values[i] is CssToken tok && tok.Type == CssTokenType.Whitespace)
                {
                    continue;
                }

                if (seen++ == k)
                {
                    return _values[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Has no bounds check, so callers only call it after Peek has shown a value.
        /// </summary>
        public CssComponentValue Next()
        {
            var value = _values[_index++];
            SkipWs();
            return value;
        }

        /// <summary>
        /// The argument is a lowercase keyword; at the end Peek is null, so the result is false.
        /// </summary>
        public bool PeekIdent(string lower)
        {
            return Peek is CssToken tok && tok.IsIdent(lower);
        }

        private void SkipWs()
        {
            while (_index < _end && _values[_index] is CssToken tok && tok.Type == CssTokenType.Whitespace)
            {
                _index++;
            }
        }
    }

    /// <summary>
    /// ParseFeature passes the name already lowercased and stripped of any min-/max- prefix. Each
    /// call builds a new FeatureDef, and null means the feature is unsupported, which ParseFeature
    /// reports as a warning rather than an invalid query.
    /// </summary>
    private static FeatureDef? Lookup(string name, bool container)
    {
        if (container)
        {
            return LookupContainer(name);
        }

        return name switch
        {
            "width" or "height" => new FeatureDef(ValueType.Length),
            "forced-colors" => new FeatureDef(ValueType.Discrete, "none", "active"),
            "prefers-contrast" => new FeatureDef(ValueType.Discrete, "no-preference", "more", "less", "custom"),
            "inverted-colors" => new FeatureDef(ValueType.Discrete, "none", "inverted"),
            "scripting" => new FeatureDef(ValueType.Discrete, "none", "initial-only", "enabled"),
            "prefers-reduced-transparency" => new FeatureDef(ValueType.Discrete, "no-preference", "reduce"),
            "prefers-reduced-data" => new FeatureDef(ValueType.Discrete, "no-preference", "reduce"),
            "color-gamut" => new FeatureDef(ValueType.Discrete, "srgb", "p3", "rec2020"),
            "dynamic-range" or "video-dynamic-range" => new FeatureDef(ValueType.Discrete, "standard", "high"),
            "update" => new FeatureDef(ValueType.Discrete, "none", "slow", "fast"),
            "display-mode" => new FeatureDef(ValueType.Discrete, "browser", "fullscreen", "standalone", "minimal-ui", "picture-in-picture", "window-controls-overlay"),
            "aspect-ratio" => new FeatureDef(ValueType.Ratio),
            "resolution" => new FeatureDef(ValueType.Resolution),
            "orientation" => new FeatureDef(ValueType.Discrete, "portrait", "landscape"),
            "prefers-color-scheme" => new FeatureDef(ValueType.Discrete, "light", "dark"),
            "prefers-reduced-motion" => new FeatureDef(ValueType.Discrete, "no-preference", "reduce"),
            "hover" or "any-hover" => new FeatureDef(ValueType.Discrete, "none", "hover"),
            "any-pointer" or "pointer" => new FeatureDef(ValueType.Discrete, "none", "coarse", "fine"),
            _ => null
        };
    }

    /// <summary>
    /// 容器查询可查询的 size 特性（conditional-5 §5.5）；仅布局维度已知，其余性质
    /// （resolution/位置类与媒体查询同名特性）按规范视为未知。
    /// </summary>
    private static FeatureDef? LookupContainer(string name)
    {
        return name switch
        {
            "width" or "height" or "inline-size" or "block-size" => new FeatureDef(ValueType.Length),
            "aspect-ratio" => new FeatureDef(ValueType.Ratio),
            "orientation" => new FeatureDef(ValueType.Discrete, "portrait", "landscape"),
            _ => null
        };
    }

    /// <summary>
    /// An empty or whitespace-only list means a list that always matches. Any other list is cut at
    /// top-level comma tokens. Commas inside parentheses are held in nested block values, so they
    /// never split the list here.
    /// </summary>
    public static MediaQueryList Parse(IReadOnlyList<CssComponentValue> values, List<CssDiagnostic> diagnostics)
    {

        var hasContent = false;
        foreach (var v in values)
        {
            if (!(v is CssToken tok && tok.Type == CssTokenType.Whitespace))
            {
                hasContent = true;
                break;
            }
        }

        if (!hasContent)
        {
            return MediaQueryList.Empty; // 空即永真
        }

        var queries = new List<MediaQuery>();
        var start = 0;
        // The loop runs one past the end so that the final segment is flushed. An empty segment,
        // as after a trailing comma in "screen,", reaches ParseQuery with nothing to read, and it
        // becomes an invalid query.
        for (var i = 0; i <= values.Count; i++)
        {
            if (i == values.Count || (values[i] is CssToken tok && tok.Type == CssTokenType.Comma))
            {
                queries.Add(ParseQuery(values, start, i, diagnostics));
                start = i + 1;
            }
        }

        return new MediaQueryList(queries);
    }

    /// <summary>
    /// Reads from start to the end of the list with container rules enabled: style() is accepted
    /// and the smaller container feature table is used. It returns null if there is nothing to
    /// read, if the parse fails, or if anything is left over. Warnings added while parsing stay in
    /// the list even when null is returned.
    /// </summary>
    public static MediaCondition? ParseContainerCondition(IReadOnlyList<CssComponentValue> values, int start, List<CssDiagnostic> diagnostics)
    {
        var c = new Cursor(values, start, values.Count);
        if (c.AtEnd)
        {
            return null;
        }

        var condition = ParseCondition(ref c, allowOr: true, diagnostics, container: true);
        return condition != null && c.AtEnd ? condition : null;
    }

    /// <summary>
    /// The source range is computed from the whole segment before parsing, so the error points at
    /// the full query.
    /// </summary>
    private static MediaQuery ParseQuery(IReadOnlyList<CssComponentValue> values, int start, int end, List<CssDiagnostic> diagnostics)
    {
        var range = RangeOf(values, start, end);
        var c = new Cursor(values, start, end);
        var modifier = MediaQueryModifier.None;
        string? type = null;
        MediaCondition? condition = null;
        bool ok;

        if (c.Peek is CssToken t && t.Type == CssTokenType.Ident)
        {
            var low = CssSerializer.ToAsciiLower(t.Value);
            // "not" or "only" counts as a modifier only when another identifier follows it. For
            // example, "not screen" gives a Not modifier with type screen, while "not (hover)"
            // falls through to the negated-condition branch below. "only (hover)" reaches
            // ParseTypeAndCondition, which refuses "only" as a type.
            if ((low == "not" || low == "only") && c.PeekAt(1) is CssToken t2 && t2.Type == CssTokenType.Ident)
            {
                c.Next();
                modifier = low == "not" ? MediaQueryModifier.Not : MediaQueryModifier.Only;
                ok = ParseTypeAndCondition(ref c, ref type, ref condition, diagnostics);
            }
            else if (low == "not")
            {
                condition = ParseCondition(ref c, allowOr: true, diagnostics);
                ok = condition != null && c.AtEnd;
            }
            else
            {
                ok = ParseTypeAndCondition(ref c, ref type, ref condition, diagnostics);
            }
        }
        else
        {
            condition = ParseCondition(ref c, allowOr: true, diagnostics);
            ok = condition != null && c.AtEnd;
        }

        // A failed query keeps no modifier, type or condition; only the invalid flag and the range
        // survive, and an error is reported.
        if (!ok)
        {
            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Error,
                "无效的媒体查询，按规范视为 not all（永不成立）。", range));
            return new MediaQuery(MediaQueryModifier.None, null, null, invalid: true, range);
        }

        return new MediaQuery(modifier, type, condition, invalid: false, range);
    }

    /// <summary>
    /// Reads a media type, stored lowercased, followed optionally by "and" and a condition. An
    /// unknown type only warns and is still recorded. The result is false if anything else follows
    /// the type, or if the condition does not use up the rest of the segment.
    /// </summary>
    private static bool ParseTypeAndCondition(ref Cursor c, ref string? type, ref MediaCondition? condition,
        List<CssDiagnostic> diagnostics)
    {
        if (c.Peek is not CssToken t || t.Type != CssTokenType.Ident)
        {
            return false;
        }

        var low = CssSerializer.ToAsciiLower(t.Value);
        // These words are rejected as type names, so "only and" or a lone "layer" makes the query
        // invalid.
        if (low is "not" or "only" or "and" or "or" or "layer")
        {
            return false; // 这些关键词不能作媒体类型
        }

        c.Next();
        type = low;
        if (Array.IndexOf(KnownMediaTypes, low) < 0)
        {
            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                $"未知的媒体类型 '{t.Value}'，该查询永不成立。", t.Range));
        }

        if (c.AtEnd)
        {
            return true;
        }

        if (!c.PeekIdent("and"))
        {
            return false;
        }

        c.Next();
        // With allowOr set to false, "screen and (a) or (b)" fails and the whole query becomes
        // invalid.
        condition = ParseCondition(ref c, allowOr: false, diagnostics);
        return condition != null && c.AtEnd;
    }

    /// <summary>
    /// (and|or) 混用是语法错误；不允许 or 时（媒体类型之后）遇到 or 失败（非法查询）。
    /// 仅 <paramref name="container"/> 时启用 style() 特性（conditional-5 §5）。
    /// </summary>
    private static MediaCondition? ParseCondition(ref Cursor c, bool allowOr, List<CssDiagnostic> diagnostics, bool container = false)
    {
        // "not" applies to exactly one parenthesized item. In "not (a) and (b)" the cursor stops
        // at "and", so a caller that requires AtEnd rejects it.
        if (c.PeekIdent("not"))
        {
            c.Next();
            var inner = ParseInParens(ref c, diagnostics, container);
            return inner == null ? null : new MediaNotCondition(inner);
        }

        var first = ParseInParens(ref c, diagnostics, container);
        if (first == null)
        {
            return null;
        }

        // The first connective fixes the operator for the whole level, and the loop then consumes
        // only that keyword.
        bool isAnd;
        if (c.PeekIdent("and"))
        {
            isAnd = true;
        }
        else if (c.PeekIdent("or"))
        {
            if (!allowOr)
            {
                return null;
            }

            isAnd = false;
        }
        else
        {
            return first;
        }

        var items = new List<MediaCondition> { first };
        var keyword = isAnd ? "and" : "or";
        while (c.PeekIdent(keyword))
        {
            c.Next();
            var next = ParseInParens(ref c, diagnostics, container);
            if (next == null)
            {
                return null;
            }

            items.Add(next);
        }

        // For "(a) and (b) or (c)", the loop takes "and (b)", stops at "or", and this check
        // returns null; mixing needs extra parentheses.
        if (c.PeekIdent(isAnd ? "or" : "and"))
        {
            return null; // 混用
        }

        return new MediaCombinedCondition(isAnd, items);
    }

    /// <summary>
    /// Reads one parenthesized block or function. A null result means the enclosing condition is
    /// malformed.
    /// </summary>
    private static MediaCondition? ParseInParens(ref Cursor c, List<CssDiagnostic> diagnostics, bool container)
    {
        var peek = c.Peek;
        if (peek is CssSimpleBlock block && block.Open == '(')
        {
            c.Next();
            // 内部：先尝试嵌套条件，否则作媒体特性
            var inner = new Cursor(block.Values, 0, block.Values.Count);
            // A block that begins with another block, "not" or a function is first tried as a
            // nested condition. Its warnings go to a scratch list and are kept only if that
            // attempt uses up the whole block, so a failed attempt leaves nothing behind before
            // falling back to ParseFeature. ParseFeature never returns null.
            if (!inner.AtEnd)
            {
                if (inner.Peek is CssSimpleBlock { Open: '(' } || inner.PeekIdent("not") || inner.Peek is CssFunction)
                {
                    var nestedDiag = new List<CssDiagnostic>();
                    var nested = ParseCondition(ref inner, diagnostics: nestedDiag, allowOr: true, container: container);
                    if (nested != null && inner.AtEnd)
                    {
                        diagnostics.AddRange(nestedDiag);
                        return nested;
                    }
                }
            }

            return ParseFeature(block, diagnostics, container);
        }

        // A function outside container style() is kept as MediaGeneralEnclosed with a warning.
        // That makes it unknown, not invalid, so the surrounding query still parses.
        if (peek is CssFunction f)
        {
            c.Next();
            if (container && CssSerializer.EqualsIgnoreAsciiCase(f.Name, "style"))
            {
                return ParseStyleQuery(f, diagnostics);
            }

            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                container
                    ? $"暂不支持的容器查询 '{f.ToCss()}'（scroll-state() 等后置），按规范视为未知（不成立）。"
                    : $"无法识别的媒体条件 '{f.ToCss()}'，按规范视为未知（不成立）。", f.Range));
            return new MediaGeneralEnclosed(f.ToCss());
        }

        // Anything else, such as a bare identifier or number, is not a valid item, so null is
        // returned.
        return null;
    }

    /// <summary>
    /// 容器样式查询 <c>style(…)</c>（conditional-5 §5.4）：
    /// 参数是条件或单个特性（自定义属性名:值 / 布尔形态）。
    /// </summary>
    private static MediaCondition? ParseStyleQuery(CssFunction f, List<CssDiagnostic> diagnostics)
    {
        var c = new Cursor(f.Arguments, 0, f.Arguments.Count);
        // "style()" with no arguments is kept as an unknown condition rather than failing the
        // container condition.
        if (c.AtEnd)
        {
            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                $"空的容器样式查询 '{f.ToCss()}'，按规范视为未知（不成立）。", f.Range));
            return new MediaGeneralEnclosed(f.ToCss());
        }

        // Arguments beginning with a block or "not" are read only as a condition. If that fails
        // there is no retry as a single feature; the whole style() becomes unknown.
        if (c.Peek is CssSimpleBlock { Open: '(' } || c.PeekIdent("not"))
        {
            var nestedDiag = new List<CssDiagnostic>();
            var nested = ParseStyleCondition(ref c, allowOr: true, nestedDiag);
            if (nested != null && c.AtEnd)
            {
                diagnostics.AddRange(nestedDiag);
                return new ContainerStyleQuery(nested);
            }

            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                $"无效的容器样式查询 '{f.ToCss()}'，按规范视为未知（不成立）。", f.Range));
            return new MediaGeneralEnclosed(f.ToCss());
        }

        // 单特性形式 style(--x: 404)：与括号形式同一特性判据（自定义属性名）。
        var feature = ParseStyleFeature(f.Arguments, f.Range, f.ToCss(), diagnostics);
        // ParseStyleFeature returns either a ContainerStyleFeature or a MediaGeneralEnclosed whose
        // warning it has already added. Only the first is wrapped, so an invalid feature makes the
        // whole style() unknown.
        return feature is ContainerStyleFeature ? new ContainerStyleQuery(feature) : new MediaGeneralEnclosed(f.ToCss());
    }

    /// <summary>
    /// Mirrors ParseCondition: one "not" per item, and a single connective per level, with mixing
    /// rejected. The leaves come from ParseStyleInParens.
    /// </summary>
    private static MediaCondition? ParseStyleCondition(ref Cursor c, bool allowOr, List<CssDiagnostic> diagnostics)
    {
        if (c.PeekIdent("not"))
        {
            c.Next();
            var inner = ParseStyleInParens(ref c, diagnostics);
            return inner == null ? null : new MediaNotCondition(inner);
        }

        var first = ParseStyleInParens(ref c, diagnostics);
        if (first == null)
        {
            return null;
        }

        bool isAnd;
        if (c.PeekIdent("and"))
        {
            isAnd = true;
        }
        else if (c.PeekIdent("or"))
        {
            if (!allowOr)
            {
                return null;
            }

            isAnd = false;
        }
        else
        {
            return first;
        }

        var items = new List<MediaCondition> { first };
        var keyword = isAnd ? "and" : "or";
        while (c.PeekIdent(keyword))
        {
            c.Next();
            var next = ParseStyleInParens(ref c, diagnostics);
            if (next == null)
            {
                return null;
            }

            items.Add(next);
        }

        if (c.PeekIdent(isAnd ? "or" : "and"))
        {
            return null; // 混用
        }

        return new MediaCombinedCondition(isAnd, items);
    }

    /// <summary>style() 里一项：括号内的嵌套条件，或单个特性。</summary>
    private static MediaCondition? ParseStyleInParens(ref Cursor c, List<CssDiagnostic> diagnostics)
    {
        // Unlike ParseInParens, a block that begins with a function is not tried as a nested
        // condition. It goes straight to ParseStyleFeature, which then reports it as an invalid
        // feature.
        var peek = c.Peek;
        if (peek is CssSimpleBlock block && block.Open == '(')
        {
            c.Next();
            var inner = new Cursor(block.Values, 0, block.Values.Count);
            if (!inner.AtEnd && (inner.Peek is CssSimpleBlock { Open: '(' } || inner.PeekIdent("not")))
            {
                var nestedDiag = new List<CssDiagnostic>();
                var nested = ParseStyleCondition(ref inner, allowOr: true, nestedDiag);
                if (nested != null && inner.AtEnd)
                {
                    diagnostics.AddRange(nestedDiag);
                    return nested;
                }
            }

            return ParseStyleFeature(block.Values, block.Range, block.ToCss(), diagnostics);
        }

        // Functions nested inside style() are never interpreted; each is kept as unknown with a
        // warning.
        if (peek is CssFunction f)
        {
            c.Next();
            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                $"无法识别的容器样式条件 '{f.ToCss()}'，按规范视为未知（不成立）。", f.Range));
            return new MediaGeneralEnclosed(f.ToCss());
        }

        return null;
    }

    /// <summary>
    /// 容器样式特性（conditional-5 §5.4）：属性名—值形式 <c>--prop: value</c>，
    /// 或布尔形态 <c>--custom</c>；目前仅支持自定义属性。
    /// </summary>
    private static MediaCondition? ParseStyleFeature(IReadOnlyList<CssComponentValue> values, SourceRange range, string originalText,
        List<CssDiagnostic> diagnostics)
    {
        // 去首尾空白
        var start = 0;
        // Trims leading and trailing whitespace so that "( --x )" and "(--x)" read the same.
        var end = values.Count;
        while (start < end && values[start] is CssToken tok0 && tok0.Type == CssTokenType.Whitespace)
        {
            start++;
        }

        while (end > start && values[end - 1] is CssToken tok1 && tok1.Type == CssTokenType.Whitespace)
        {
            end--;
        }

        // The first remaining item must be an identifier; a number or block here makes the feature
        // unknown.
        if (start >= end || values[start] is not CssToken nameTok || nameTok.Type != CssTokenType.Ident)
        {
            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                $"无效的容器样式特性 '{originalText}'，按规范视为未知（不成立）。", range));
            return new MediaGeneralEnclosed(originalText);
        }

        // The name keeps its original case. Unlike media feature names, custom property names are
        // not lowercased.
        var name = nameTok.Value;
        // Requires a name starting with "--" that has at least one more character, so "--" alone
        // and ordinary property names are refused.
        if (!name.StartsWith("--", StringComparison.Ordinal) || name.Length <= 2)
        {
            // 目前仅支持自定义属性 <dashed-ident>。
            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                $"容器样式查询目前仅支持自定义属性（--*），'{originalText}' 按规范视为未知（不成立）。", range));
            return new MediaGeneralEnclosed(originalText);
        }

        var i = start + 1;
        while (i < end && values[i] is CssToken ws && ws.Type == CssTokenType.Whitespace)
        {
            i++;
        }

        // Nothing after the name means the boolean form: the value is null and the text is just
        // the name.
        if (i >= end)
        {
            // 布尔形态：存在性意图（conditional-5 §5.4：style(--x) 等价 not style(--x: 初值)）。
            return new ContainerStyleFeature(name, null, name);
        }

        // After the name, the only thing allowed is a colon; for example "--x 1" is refused.
        if (values[i] is not CssToken colon || colon.Type != CssTokenType.Colon)
        {
            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                $"无效的容器样式特性 '{originalText}'（缺少 ':'），按规范视为未知（不成立）。", range));
            return new MediaGeneralEnclosed(originalText);
        }

        i++;
        while (i < end && values[i] is CssToken ws2 && ws2.Type == CssTokenType.Whitespace)
        {
            i++;
        }

        // 查询里不允许 !important。
        var last = end - 1;
        // Looks for a trailing "important" identifier whose previous non-whitespace item is a '!'
        // delimiter. Whitespace between them is allowed, so "1 ! important" is caught too. An
        // "important" without the '!' stays part of the value.
        if (last >= i && values[last] is CssToken impTok && impTok.IsIdent("important"))
        {
            var bang = last - 1;
            while (bang >= i && values[bang] is CssToken wsBang && wsBang.Type == CssTokenType.Whitespace)
            {
                bang--;
            }

            if (bang >= i && values[bang] is CssToken bangTok && bangTok.IsDelim('!'))
            {
                diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                    $"容器样式查询不允许 !important：'{originalText}'，按规范视为未知（不成立）。", range));
                return new MediaGeneralEnclosed(originalText);
            }
        }

        // 值为声明值：按自定义属性/ident声明值的规范语法原样保留（含属性替换、calc()）。
        var valueItems = new CssComponentValue[end - i];
        // Copies the value items, internal whitespace included; trailing whitespace was already
        // trimmed. An empty value such as "--x:" gives a zero-length array.
        for (var j = i; j < end; j++)
        {
            valueItems[j - i] = values[j];
        }

        // Only a value made of a single revert or revert-layer identifier is refused; other
        // CSS-wide keywords pass through as ordinary values.
        if (valueItems.Length == 1
            && valueItems[0] is CssToken wideTok
            && wideTok.Type == CssTokenType.Ident
            && CssWideKeywordValue.TryParse(wideTok.Value, out var wide)
            && (wide == CssWideKeyword.Revert || wide == CssWideKeyword.RevertLayer))
        {
            // ResolvedDeclarationList 无「撤销到上一级联来源」语义（revert-rule-3 §3.3），按规范作未知。
            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                $"容器样式查询不支持 '{wideTok.Value}'：'{originalText}'，按规范视为未知（不成立）。", range));
            return new MediaGeneralEnclosed(originalText);
        }

        // The canonical text is the name, a colon and a space, then the serialized value; for
        // example "--x: 404". An empty value gives "--x:".
        var text = valueItems.Length == 0
            ? name + ":"
            : name + ": " + CssComponentValue.ToCss(valueItems);
        return new ContainerStyleFeature(name, valueItems, text);
    }

    /// <summary>
    /// Always returns a condition: either a MediaFeature or a MediaGeneralEnclosed with a warning,
    /// never null. Its text is the serialization of the whole block.
    /// </summary>
    private static MediaCondition ParseFeature(CssSimpleBlock block, List<CssDiagnostic> diagnostics, bool container)
    {
        var text = block.ToCss();
        var items = new List<CssComponentValue>();
        var wsBefore = new List<bool>();
        var pendingWs = false;
        // Drops whitespace but records, for each kept item, whether whitespace came before it.
        // TryComparison needs this to tell "<=" from "< =". For "(width < = 10px)", the '=' has
        // whitespace before it, so it is not attached and the syntax fails.
        foreach (var v in block.Values)
        {
            if (v is CssToken tk && tk.Type == CssTokenType.Whitespace)
            {
                pendingWs = true;
            }
            else
            {
                items.Add(v);
                wsBefore.Add(pendingWs);
                pendingWs = false;
            }
        }

        // rawName keeps its original case for messages; matching uses the lowercased name below.
        if (TryParseFeatureSyntax(items, wsBefore, out var rawName, out var constraints))
        {
            var name = CssSerializer.ToAsciiLower(rawName);
            string? prefix = null;
            // A min-/max- prefix is removed before lookup. For "(min-width: 600px)", Lookup gets
            // "width", and the single Equal constraint on 600px is rewritten to GreaterOrEqual.
            if (name.StartsWith("min-", StringComparison.Ordinal))
            {
                prefix = "min";
                name = name.Substring(4);
            }
            else if (name.StartsWith("max-", StringComparison.Ordinal))
            {
                prefix = "max";
                name = name.Substring(4);
            }

            var def = Lookup(name, container);
            string? error = null;
            if (def == null)
            {
                error = $"不支持的媒体特性 '{rawName}'";
            }
            else if (prefix != null)
            {
                // min-/max- 简写只能是单约束的 '{name}: 值' 形式
                if (!def.IsRange || constraints.Count != 1
                    || constraints[0].Comparison != MediaComparison.Equal
                    || items.Count < 2 || !(items[1] is CssToken colonTok && colonTok.Type == CssTokenType.Colon))
                {
                    // Rejected cases include "(min-orientation: portrait)" (a discrete feature),
                    // "(min-width > 1px)" (the second item is not a colon) and "(min-width)" (no
                    // constraints at all).
                    error = $"'{rawName}' 只能以 '{rawName}: 值' 的形式使用";
                }
                else
                {
                    constraints[0] = new MediaFeatureConstraint(prefix == "min" ? MediaComparison.GreaterOrEqual : MediaComparison.LessOrEqual, constraints[0].Value);
                }
            }

            // Each constraint is checked. A boolean form such as "(hover)" has no constraints,
            // passes this loop and becomes a feature with an empty constraint list. "(orientation
            // > portrait)" fails here because discrete features only allow equality.
            if (error == null && def != null)
            {
                foreach (var cst in constraints)
                {
                    if (!def.IsRange && cst.Comparison != MediaComparison.Equal)
                    {
                        error = $"离散特性 '{name}' 不能使用范围比较";
                        break;
                    }

                    if (!IsValidValue(def, cst.Value))
                    {
                        error = $"媒体特性 '{name}' 的值 '{cst.Value}' 无效";
                        break;
                    }
                }
            }

            if (error == null)
            {
                // The stored name is the lowercased name without its prefix, so "MIN-WIDTH: 600px"
                // is stored as width >= 600px.
                return new MediaFeature(name, constraints, text);
            }

            // A known syntax with an unsupported feature or bad value becomes unknown with a
            // warning that lists the supported features. The list is the container one or the
            // media one, depending on the mode.
            diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
                error + (container
                    ? "，该条件按规范视为未知（不成立）。容器查询支持：width、height、inline-size、block-size、aspect-ratio、orientation。"
                    : "，该条件按规范视为未知（不成立）。支持：width、height、aspect-ratio、orientation、resolution、prefers-color-scheme、prefers-reduced-motion、prefers-contrast、prefers-reduced-transparency、forced-colors、inverted-colors、scripting、hover、pointer、any-hover、any-pointer、color-gamut、dynamic-range、update、display-mode。"), block.Range));
            return new MediaGeneralEnclosed(text);
        }

        // Reached when the block's items match none of the feature forms, for example "(width: 1px
        // 2px)".
        diagnostics.Add(new CssDiagnostic("AW2007", CssDiagnosticSeverity.Warning,
            $"无法识别的媒体条件 '{text}'，按规范视为未知（不成立）。", block.Range));
        return new MediaGeneralEnclosed(text);
    }

    /// <summary>
    /// Checks a value against the feature's kind. TryValue has already lowercased units and
    /// identifiers, so comparisons here are exact.
    /// </summary>
    private static bool IsValidValue(FeatureDef def, MediaValue v)
    {
        switch (def.Type)
        {
            case ValueType.Length:
                // A unitless length is accepted only when it is exactly 0. A dimension is accepted
                // when LengthFactor knows its unit, which it signals by not returning NaN.
                return v.Kind == MediaValueKind.Number && v.Number == 0
                       || v.Kind == MediaValueKind.Dimension && !double.IsNaN(MediaFeature.LengthFactor(v.Unit));
            case ValueType.Resolution:
                // A resolution must be a non-negative dimension with a unit known to
                // ResolutionFactor, or the identifier "infinite".
                return v.Kind == MediaValueKind.Dimension && !double.IsNaN(MediaFeature.ResolutionFactor(v.Unit)) && v.Number >= 0
                       || v.Kind == MediaValueKind.Ident && v.Ident == "infinite";
            case ValueType.Ratio:
                // A ratio is a lone non-negative number such as "2", read with denominator 1, or a
                // numerator/denominator pair with both parts non-negative.
                return v.Kind == MediaValueKind.Number && v.Number >= 0
                       || v.Kind == MediaValueKind.Ratio && v.Number >= 0 && v.Denominator >= 0;
            default:
                return v.Kind == MediaValueKind.Ident && Array.IndexOf(def.Keywords, v.Ident) >= 0;
        }
    }

    /// <summary>
    /// Tries the forms in this order: a lone identifier (boolean), "name: value", "name op value",
    /// and finally "value op name", optionally followed by "op value". Each form must use up every
    /// item. On success name is set; constraints may be empty only for the boolean form.
    /// </summary>
    private static bool TryParseFeatureSyntax(List<CssComponentValue> items, List<bool> wsBefore, out string? name, out List<MediaFeatureConstraint> constraints)
    {
        name = null;
        constraints = new List<MediaFeatureConstraint>();
        if (items.Count == 0)
        {
            return false;
        }

        if (items.Count == 1)
        {
            if (items[0] is CssToken const1 && const1.Type == CssTokenType.Ident)
            {
                name = const1.Value;
                return true;
            }

            return false;
        }

        if (items[0] is CssToken const0 && const0.Type == CssTokenType.Ident
            && items[1] is CssToken colon && colon.Type == CssTokenType.Colon)
        {
            var k = 2;
            // "(width: 600px 700px)" fails here because the value stops before the end of the
            // items.
            if (!TryValue(items, ref k, out var v) || k != items.Count)
            {
                return false;
            }

            name = const0.Value;
            constraints.Add(new MediaFeatureConstraint(MediaComparison.Equal, v));
            return true;
        }

        if (items[0] is CssToken idTok && idTok.Type == CssTokenType.Ident)
        {
            // "(width >= 600px)" gives a single GreaterOrEqual constraint. If it does not match,
            // the value-first form below is still tried.
            var k = 1;
            if (TryComparison(items, wsBefore, ref k, out var op) && TryValue(items, ref k, out var val) && k == items.Count)
            {
                name = idTok.Value;
                constraints.Add(new MediaFeatureConstraint(op, val));
                return true;
            }
        }

        var i = 0;
        if (!TryValue(items, ref i, out var first))
        {
            return false;
        }

        if (!TryComparison(items, wsBefore, ref i, out var op1))
        {
            return false;
        }

        if (i >= items.Count || !(items[i] is CssToken featTok) || featTok.Type != CssTokenType.Ident)
        {
            return false;
        }

        i++;
        name = featTok.Value;
        // The comparison is flipped so that every constraint reads as name-op-value. For example,
        // "600px < width" is stored as width Greater 600px.
        constraints.Add(new MediaFeatureConstraint(Flip(op1), first));
        if (i == items.Count)
        {
            return true;
        }

        if (!TryComparison(items, wsBefore, ref i, out var op2))
        {
            return false;
        }

        if (!TryValue(items, ref i, out var last) || i != items.Count)
        {
            return false;
        }

        // In the three-part form, both comparisons must point the same way. "400px <= width <
        // 800px" gives width >= 400px and width < 800px, while "10px < width > 20px" is rejected.
        // An '=' in either position counts as neither less nor greater, so it is also rejected.
        var less1 = op1 == MediaComparison.Less || op1 == MediaComparison.LessOrEqual;
        var less2 = op2 == MediaComparison.Less || op2 == MediaComparison.LessOrEqual;
        var greater1 = op1 == MediaComparison.Greater || op1 == MediaComparison.GreaterOrEqual;
        var greater2 = op2 == MediaComparison.Greater || op2 == MediaComparison.GreaterOrEqual;
        if (!(less1 && less2) && !(greater1 && greater2))
        {
            return false;
        }

        // The second comparison already has the name on its left, so it is stored without
        // flipping.
        constraints.Add(new MediaFeatureConstraint(op2, last));
        return true;
    }

    /// <summary>
    /// Mirrors a comparison so the feature name can move to the left side; Equal stays Equal.
    /// </summary>
    private static MediaComparison Flip(MediaComparison op)
    {
        switch (op)
        {
            case MediaComparison.Less:
                return MediaComparison.Greater;
            case MediaComparison.LessOrEqual:
                return MediaComparison.GreaterOrEqual;
            case MediaComparison.Greater:
                return MediaComparison.Less;
            case MediaComparison.GreaterOrEqual:
                return MediaComparison.LessOrEqual;
            default:
                return MediaComparison.Equal;
        }
    }

    /// <summary>
    /// &lt;mf-comparison&gt;：'='，或 '&lt;' / '&gt;'；其后紧跟（中间无空白）的 '=' 组成 &lt;= / &gt;=。
    /// </summary>
    private static bool TryComparison(List<CssComponentValue> items, List<bool> wsBefore, ref int k, out MediaComparison op)
    {
        op = MediaComparison.Equal;
        if (k >= items.Count || !(items[k] is CssToken tok) || tok.Type != CssTokenType.Delim)
        {
            return false;
        }

        // Uses the whitespace flags to decide whether a following '=' belongs to this operator. In
        // "<=" it is attached; in "< =" it is not, and the lone '=' then fails as a value.
        var eqAttached = k + 1 < items.Count && items[k + 1] is CssToken n && n.IsDelim('=') && !wsBefore[k + 1];
        switch (tok.Delim)
        {
            case '=':
                k++;
                op = MediaComparison.Equal;
                return true;
            case '<':
                op = eqAttached ? MediaComparison.LessOrEqual : MediaComparison.Less;
                k += eqAttached ? 2 : 1;
                return true;
            case '>':
                op = eqAttached ? MediaComparison.GreaterOrEqual : MediaComparison.Greater;
                k += eqAttached ? 2 : 1;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Reads one value starting at k and advances k past it; k is left unchanged on failure.
    /// Strings, functions and blocks are not values here.
    /// </summary>
    private static bool TryValue(List<CssComponentValue> items, ref int k, out MediaValue value)
    {
        value = default;
        if (k >= items.Count || !(items[k] is CssToken tok))
        {
            return false;
        }

        switch (tok.Type)
        {
            case CssTokenType.Number:
                // A number, a '/' delimiter and another number form a ratio. Whitespace was
                // removed earlier, so "16 / 9" reads like "16/9", giving numerator 16 and
                // denominator 9. The index moves forward by three.
                if (k + 2 < items.Count && items[k + 1] is CssToken tok1 && tok1.IsDelim('/')
                    && items[k + 2] is CssToken tok2 && tok2.Type == CssTokenType.Number)
                {
                    value = new MediaValue(MediaValueKind.Ratio, tok.Number, string.Empty, string.Empty, tok2.Number);
                    k += 3;
                    return true;
                }

                // Any other number is read as a plain number with denominator 1. That lets a lone
                // number serve as a ratio value in IsValidValue.
                value = new MediaValue(MediaValueKind.Number, tok.Number, string.Empty, string.Empty, 1);
                k++;
                return true;
            case CssTokenType.Dimension:
                value = new MediaValue(MediaValueKind.Dimension, tok.Number, CssSerializer.ToAsciiLower(tok.Unit), string.Empty, 1);
                k++;
                return true;
            case CssTokenType.Ident:
                value = new MediaValue(MediaValueKind.Ident, 0, string.Empty, CssSerializer.ToAsciiLower(tok.Value), 1);
                k++;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Gives the span from the first to the last non-whitespace item in [start, end), used to
    /// locate diagnostics.
    /// </summary>
    private static SourceRange RangeOf(IReadOnlyList<CssComponentValue> values, int start, int end)
    {
        var s = start;
        var e = end - 1;
        while (s <= e && values[s] is CssToken tok1 && tok1.Type == CssTokenType.Whitespace)
        {
            s++;
        }

        while (e >= s && values[e] is CssToken tok2 && tok2.Type == CssTokenType.Whitespace)
        {
            e--;
        }

        // A segment with no content gets a zero-width range: at the start of its first item, or,
        // after a trailing comma where start equals Count, at the end of the last value. When
        // there are no values at all, default is returned.
        if (s > e)
        {
            return start < values.Count ? new SourceRange(values[start].Range.Start, values[start].Range.Start) : (values.Count > 0 ? new SourceRange(values[values.Count - 1].Range.End, values[values.Count - 1].Range.End) : default);
        }

        return new SourceRange(values[s].Range.Start, values[e].Range.End);
    }
}
