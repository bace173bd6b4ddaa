/*
 * Turns selector text, or a rule prelude already split into CSS component values, into a
 * SelectorList of complex selectors, each a chain of compound selectors joined by combinators.
 * Parse tokenizes a string and hands it to ParseRulePrelude, which creates one private Parser per
 * call and, after a successful parse, rejects lists whose MatchDepth exceeds the limit. Inside
 * Parser, ParseList splits on commas, ParseComplex splits each item into compounds and
 * combinators, and ParseCompound reads the simple selectors, recursing back into ParseList for
 * functional pseudo-classes. Syntax errors are handled by recording the latest failure detail in
 * the Parser's fields and returning null or false up the chain, where the caller turns it into a
 * diagnostic. The '&' counter, function depth and :has() flag are shared by all these recursive
 * calls and must be restored or read in the right order.
 */
using JalleDor.Css.Syntax;
using JalleDor.Css.Values;

namespace JalleDor.Css.Selectors;

/// <summary>
/// 解析 Selectors 4 选择器。输入是 component value 序列。
/// </summary>
public static class SelectorParser
{
    /// <summary>函数式伪类的参数（<c>:not()</c> 的内部等）允许的最大嵌套函数深度，防止恶意输入栈溢出。</summary>
    internal const int MaxFunctionNesting = 32;

    /// <summary>单条选择器的匹配开销上限：复合选择器数量与嵌套层数（含父规则）之和。</summary>
    internal const int MaxMatchDepth = 1024;

    /// <summary>顶层入口，解析一条选择器。</summary>
    public static SelectorList Parse(string text,
        List<CssDiagnostic>? diagnostics = null)
    {
        // A null string throws. An empty string is allowed: it yields no component values, its one
        // empty item fails as a missing selector, and the caller gets an empty list plus one Error
        // diagnostic.
        ArgumentNullException.ThrowIfNull(text);

        // When the caller passes no list, diagnostics go into a local list that is dropped on
        // return, so errors are silent but parsing behaves the same.
        var doc = diagnostics ?? [];
        // The whole text is read as one run of component values with blocks and functions already
        // nested, which is why an attribute block or a functional pseudo-class occupies a single
        // position below.
        var parser = new CssParser(new CssSourceText(text), doc);
        var values = parser.ConsumeAllComponentValues();

        SourceRange range;
        // The range spans the first to the last component value and is default when there are
        // none. It anchors the complexity error and the position reported for a missing last item.
        range = values.Count == 0
            ? default
            : new(values[0].Range.Start, values[^1].Range.End);

        // A top-level parse has no parent rule and is not relative. An invalid selector yields an
        // empty list, and the cause is recorded in the diagnostics.
        return ParseRulePrelude(values, null, false, doc, range) ?? new SelectorList(Array.Empty<ComplexSelector>());
    }

    /// <summary>供 <see cref="Css.Rules.RuleCollector"/> 把规则的 prelude 交给选择器解析。</summary>
    internal static SelectorList? ParseRulePrelude(
        IReadOnlyList<CssComponentValue> prelude, SelectorList? parent, bool nested,
        List<CssDiagnostic> diagnostics, SourceRange preludeRange)
    {
        // A fresh Parser per prelude means the '&' counter, function depth, :has() flag and
        // failure detail start clean for every rule.
        var parser = new Parser(parent, diagnostics);

        // The nested flag becomes the relative flag, so inside a nested rule an item may begin
        // with a combinator and receives the implicit parent prefix from ParseComplex.
        var list = parser.ParseList(prelude, 0, prelude.Count, forgiving: false, nested, preludeRange);
        // The complexity check runs only on a successful parse and returns null without calling
        // ReportFailure, so such a rule produces just this AW2006 error and not the stored failure
        // detail as well.
        if (list != null && list.MatchDepth > MaxMatchDepth) {
            diagnostics.Add(new(
                "AW2006",
                CssDiagnosticSeverity.Error,
                $"选择器过于复杂：复合选择器数量与嵌套层数（含父规则）之和超过 {MaxMatchDepth}，整条规则被丢弃。请拆分选择器或减少嵌套。",
                preludeRange));

            return null;
        }

        // A null list means some step called Fail and forwarded null upward; the recorded message,
        // code and range become one Error. For example, "a > > b" reports "expected selector" at
        // the second '>'.
        if (list == null) {
            parser.ReportFailure(CssDiagnosticSeverity.Error, "，整条规则被丢弃");
        }

        return list;
    }

    private sealed class Parser
    {
        /// <summary>
        /// The enclosing rule's selector list, or null when there is none. It is bound into every
        /// NestingSelector built here and decides whether an implicit prefix is a scope-root
        /// selector.
        /// </summary>
        private readonly SelectorList? _parent;
        /// <summary>
        /// Receives diagnostics; ReportFailure dereferences it, so the Parser relies on a non-null
        /// list, which ParseRulePrelude passes through from its non-nullable parameter.
        /// </summary>
        private readonly List<CssDiagnostic>? _d;
        /// <summary>出现过几次 <c>&amp;</c>——决定是否补隐式的嵌套前缀。</summary>
        private int _nestingCount;
        /// <summary>:is()/:not()/… 的参数里嵌套了几层函数。</summary>
        private int _functionDepth;
        /// <summary>
        /// True only while the arguments of a :has() are being parsed. It rejects a nested :has()
        /// at any depth and makes relative items receive the HasAnchorSelector prefix.
        /// </summary>
        private bool _inHas;

        // 最近一次失败的细节（喂给诊断）。
        private SourceRange _failRange;
        /// <summary>
        /// The failure fields hold only the latest failure: Fail overwrites them and ReportFailure
        /// reads them. A report must therefore happen before another Fail runs, or it will describe
        /// the wrong failure.
        /// </summary>
        private string _failCode = "AW2006";
        private string _failMessage = "无效的选择器";

        public Parser(SelectorList? parent,
            List<CssDiagnostic>? diagnostics)
        {
            _parent = parent;
            _d = diagnostics;
        }

        /// <summary>报告最近一次失败。<paramref name="severity"/> 由调用方根据上下文选
        /// （普通选择器 Error，宽容列表项 Warning）。</summary>
        public void ReportFailure(CssDiagnosticSeverity severity, string suffix)
        {
            // The message is the stored text, the caller's suffix and a closing Chinese full stop,
            // placed at the stored range with the stored code.
            _d!.Add(new(_failCode, severity, _failMessage + suffix + "。", _failRange));
        }

        // 失败时记下细节并返回 null；选择器列表错一项整个列表无效（宽容列表除外）。
        private T? Fail<T>(string message, SourceRange range, string code = "AW2006") where T : class
        {
            // Recording the detail and returning null lets each check fail with one return
            // statement. Higher levels only forward the null, so the specific message set at the
            // point of failure is what gets reported.
            _failCode = code;
            _failMessage = message;
            _failRange = range;

            return null;
        }

        /// <summary>
        /// A boolean form for checks that build no selector, such as CheckNoPseudoElements and the
        /// named-prefix rejection in ParseTypeSelector.
        /// </summary>
        private bool Fail(string message, SourceRange range, string code = "AW2006")
        {
            Fail<object>(message, range, code);
            return false;
        }

        private static bool IsWs(CssComponentValue v)
        {
            return v is CssToken { Type: CssTokenType.Whitespace };
        }

        // ---------------------------- 选择器列表 ----------------------------

        /// <summary>解析逗号分隔列表。<paramref name="forgiving"/>：宽容列表 <c>:is()/:where()</c> 的参数里无效项被整个丢弃。</summary>
        public SelectorList? ParseList(IReadOnlyList<CssComponentValue> v, int start, int end,
            bool forgiving, bool relative, SourceRange wholeRange)
        {
            // Items are split only at top-level comma tokens; commas inside functions or blocks
            // are nested in those values and never reach this loop.
            var items = new List<ComplexSelector>();

            var itemStart = start;
            // The loop runs one past the last value so that i == end acts as a final comma. For
            // "a, b" (values a, comma, whitespace, b; end 4), items are parsed over [0,1) and
            // [2,4).
            for (var i = start; i <= end; i++) {
                var isComma = i < end && v[i] is CssToken { Type: CssTokenType.Comma };
                if (!isComma && i < end) {
                    continue;
                }

                // For an empty item, the diagnostic point is the start of the comma that closes
                // it, or the end of the whole range for the last item. For example, "a," reports a
                // missing selector at the end of the text.
                var item = ParseComplex(v, itemStart, i, relative, i < end ? v[i].Range.Start : wholeRange.End, wholeRange);
                // A non-forgiving list fails as a whole on its first bad item. A forgiving one
                // (:is()/:where()) turns the recorded failure into a Warning and skips the item,
                // so it can end up with no items at all.
                if (item == null) {
                    if (!forgiving) {
                        return null;
                    }

                    ReportFailure(CssDiagnosticSeverity.Warning, "，该项在宽容选择器列表中被忽略");
                    itemStart = i + 1;
                    continue;
                }

                items.Add(item);
                itemStart = i + 1;
            }

            // An empty array reaches this point only for a forgiving list whose items were all
            // dropped, because a non-forgiving list returns null on any failed item.
            return new(items.Count == 0 ? [] : items.ToArray());
        }

        // ---------------------------- 复合选择器链 ----------------------------

        private ComplexSelector? ParseComplex(IReadOnlyList<CssComponentValue> v, int start, int end, bool relative, SourcePosition endPos, SourceRange wholeRange)
        {
            // Keeps the untrimmed start so that an item made only of whitespace can still be
            // located at its first value.
            var itemStart = start;

            // 先掐掉两侧的空白；只含空白的项按"缺少选择器"报告。
            while (start < end && IsWs(v[start])) {
                start++;
            }

            while (end > start && IsWs(v[end - 1])) {
                end--;
            }

            // An empty item is located at its first value if it has one, at the start of the whole
            // range when the list is empty, and otherwise at the end position passed in by
            // ParseList.
            if (start >= end) {
                var at = itemStart < v.Count ? v[itemStart].Range.Start : v.Count == 0 ? wholeRange.Start : endPos;
                return Fail<ComplexSelector>("缺少选择器", new(at, at));
            }

            // Covers the trimmed item. It is used for the pseudo-element placement error and
            // stored on the result.
            var range = new SourceRange(v[start].Range.Start, v[end - 1].Range.End);
            // Snapshot of the '&' count. The difference after parsing tells whether this item
            // wrote '&', or a counted :scope, itself.
            var nestingAtStart = _nestingCount;

            // 复杂选择器以 combinator 开头（:has() 的相对选择器：":has(> img)"、":has(+ img)"、":has(~ img)"）
            Combinator? implicitCombinator = null;
            // Only relative lists (nested rules and :has() arguments) accept a leading combinator.
            // It is remembered and later joins the synthetic first compound to the written one, so
            // "> img" inside :has() becomes anchor > img.
            if (TryCombinator(v, start, out var leading)) {
                if (!relative) {
                    return Fail<ComplexSelector>($"选择器不能以组合器 '{v[start]}' 开头", v[start].Range);
                }

                implicitCombinator = leading;
                start++;
                while (start < end && IsWs(v[start])) {
                    start++;
                }
            }

            var compounds = new List<CompoundSelector>();
            var combinators = new List<Combinator>();
            for (;;) {
                // ParseCompound moves start past the compound. The two lists stay parallel, so
                // combinators[i] joins compounds[i] and compounds[i + 1].
                var compound = ParseCompound(v, ref start, end);
                if (compound == null) {
                    return null;
                }

                compounds.Add(compound);

                // Whitespace is tracked because on its own it is the descendant combinator. "a b"
                // becomes Descendant, while "a>b" and "a > b" both become Child because whitespace
                // around an explicit combinator is skipped.
                var hadWs = false;
                while (start < end && IsWs(v[start])) {
                    start++;
                    hadWs = true;
                }

                if (start >= end) {
                    break;
                }

                if (TryCombinator(v, start, out var combinator)) {
                    start++;
                    while (start < end && IsWs(v[start])) {
                        start++;
                    }

                    // A combinator at the end of the item, as in "a >", has nothing after it and
                    // is reported at the last value.
                    if (start >= end) {
                        return Fail<ComplexSelector>("组合器后缺少选择器", v[end - 1].Range);
                    }

                    combinators.Add(combinator);
                    continue;
                }

                if (!hadWs) {
                    return Fail<ComplexSelector>($"选择器中出现意外的 '{v[start]}'", v[start].Range);
                }

                // Whitespace followed by anything other than a combinator, as in "a b", records a
                // descendant combinator and loops to parse the next compound.
                combinators.Add(Combinator.Descendant);
            }

            // Every compound except the last is checked, so "a::before b" fails while "a
            // b::before" is accepted.
            for (var i = 0; i < compounds.Count - 1; i++) {
                if (compounds[i].PseudoElement != null) {
                    return Fail<ComplexSelector>("伪元素必须位于选择器末尾，其后不能再接组合器", range);
                }
            }

            // 本项里出现过几次 '&'。
            var nestedDelta = _nestingCount - nestingAtStart;

            // Marks that a synthetic first compound was added. It is passed to the ComplexSelector
            // together with whether a leading combinator was written.
            var containsScopeRoot = false;
            // Inside :has(), every relative item is anchored on the :has() subject. "img" with no
            // leading combinator gets the default Combinator value between anchor and img, while
            // "+ img" gets NextSibling.
            if (relative && _inHas) {
                compounds.Insert(0, new([HasAnchorSelector.Instance], null, CompoundSelector.NoSelectors, true));
                combinators.Insert(0, implicitCombinator.GetValueOrDefault());
                containsScopeRoot = true;
            }
            else if (relative) {
                // 嵌套里写的相对选择器（最常见的是以组合器开头的 "> .child"）：合成的首个复合选择器必须
                // 能匹配规则所属的元素本身，否则 "> .child"（隐式 &）会变成"任何后代的子级"。
                //
                // 首个复合选择器显式写了 '&' 时不这么做，否则 ".p { & { &:hover {} } }" 这种嵌套一层的
                // '&' 会额外匹配一层自己。
                if (implicitCombinator != null || nestedDelta == 0) {
                    // The synthetic compound is a scope-root selector when the parent list is a
                    // scope root, otherwise a nesting selector bound to the parent. Nested ">
                    // .child" becomes [&, .child] joined by Child, while "&:hover" (nestedDelta 1,
                    // no leading combinator) is left as written.
                    SimpleSelector scopeRoot = _parent?.IsScopeRoot ?? false ? ScopeRootSelector.Implicit : new NestingSelector(_parent);
                    compounds.Insert(0, new([scopeRoot], null, CompoundSelector.NoSelectors, true));
                    combinators.Insert(0, implicitCombinator.GetValueOrDefault());
                    containsScopeRoot = true;
                }
            }

            // An item with a single compound has no combinators and gets an empty array.
            return new([.. compounds], combinators.Count == 0 ? [] : combinators.ToArray(), containsScopeRoot, implicitCombinator != null, range);
        }

        /// <summary>
        /// <paramref name="pos"/> 处是否为组合器 <c>&gt;</c>、<c>+</c> 或 <c>~</c>。
        /// </summary>
        private static bool TryCombinator(IReadOnlyList<CssComponentValue> v, int pos, out Combinator combinator)
        {
            combinator = Combinator.Descendant;

            // Only delim tokens can be combinators. The bounds check uses the whole list rather
            // than the item end, and both callers pass a position already checked to be inside the
            // item.
            if (pos >= v.Count || v[pos] is not CssToken { Type: CssTokenType.Delim } token) {
                return false;
            }

            switch (token.Delim) {
            case '>': combinator = Combinator.Child; break;
            case '+': combinator = Combinator.NextSibling; break;
            case '~': combinator = Combinator.SubsequentSibling; break;
            default: return false;
            }

            return true;
        }

        // ---------------------------- 复合选择器 ----------------------------

        private CompoundSelector? ParseCompound(IReadOnlyList<CssComponentValue> v, ref int pos, int end)
        {
            // Remembers where this compound began so that consuming nothing can be detected at the
            // end.
            var start = pos;
            List<SimpleSelector>? specifiers = null;
            PseudoElementSelector? pseudoElement = null;
            List<SimpleSelector>? pseudoClasses = null;

            // An optional type or universal selector is read first and, when present, becomes the
            // first entry of specifiers. Only a named namespace prefix makes this step fail.
            if (!ParseTypeSelector(v, ref pos, end, out specifiers)) {
                return null;
            }

            while (pos < end) {
                var c = v[pos];

                // 空白、逗号与紧贴的组合器结束当前复合选择器，交给调用方处理。
                if (c is CssToken { Type: CssTokenType.Whitespace or CssTokenType.Comma }
                    || c is CssToken { Type: CssTokenType.Delim, Delim: '+' or '>' or '~' }) {
                    break;
                }

                switch (c) {
                // An ID selector is rejected after a pseudo-element, and only hashes typed as
                // identifiers are accepted.
                case CssToken { Type: CssTokenType.Hash } hash:
                    if (pseudoElement != null) {
                        return AfterPseudoElement(pseudoElement, c);
                    }

                    // #123 这类非标识符的 hash 不是合法的 ID 选择器。
                    if (hash.HashType != CssHashType.Id) {
                        return Fail<CompoundSelector>($"无效的 ID 选择器 '{c}'：ID 必须是合法标识符（不能以数字开头）", hash.Range);
                    }

                    specifiers ??= [];
                    specifiers.Add(new IdSelector(hash.Value));
                    pos++;
                    break;

                case CssToken { Type: CssTokenType.Delim } delim when delim.Delim == '.':
                    if (pseudoElement != null) {
                        return AfterPseudoElement(pseudoElement, c);
                    }

                    // The class name must directly follow '.'. ". a" fails because the whitespace
                    // is a separate value.
                    if (pos + 1 < end && v[pos + 1] is CssToken { Type: CssTokenType.Ident } name) {
                        specifiers ??= [];
                        specifiers.Add(new ClassSelector(name.Value));
                        pos += 2;
                        break;
                    }

                    return Fail<CompoundSelector>("'.' 后需要类名", delim.Range);

                case CssToken { Type: CssTokenType.Colon } colon:
                    // Two adjacent colon tokens mean a pseudo-element. A second pseudo-element in
                    // the same compound is reported as unsupported with AW2004.
                    if (pos + 1 < end && v[pos + 1] is CssToken { Type: CssTokenType.Colon }) {
                        if (pseudoElement != null) {
                            return Fail<CompoundSelector>("暂不支持在伪元素之后再接伪元素", c.Range, "AW2004");
                        }

                        pos += 2;
                        if (pos >= end) {
                            return Fail<CompoundSelector>("'::' 后需要伪元素名", c.Range);
                        }

                        // :: 后面既可以是伪元素名也可以是函数（::part()、::highlight()、::slotted()）。
                        pseudoElement = ParsePseudoElement(v[pos], legacy: false);
                        if (pseudoElement == null) {
                            return null;
                        }

                        pos++;
                        break;
                    }

                    {
                        // With a single colon, the next value (an identifier or a function) goes
                        // to ParsePseudoClass together with the colon, so diagnostics start at
                        // ':'.
                        pos++;
                        if (pos >= end) {
                            return Fail<CompoundSelector>("':' 后需要伪类名", c.Range);
                        }

                        var pseudo = ParsePseudoClass(v[pos], colon);
                        if (pseudo == null) {
                            return null;
                        }

                        pos++;

                        // For the legacy single-colon forms such as ":before", ParsePseudoClass
                        // returns a PseudoElementSelector, and it fills the same slot that
                        // "::before" would.
                        if (pseudo is PseudoElementSelector legacy) {
                            if (pseudoElement != null) {
                                return Fail<CompoundSelector>("暂不支持在伪元素之后再接伪元素", c.Range, "AW2004");
                            }

                            pseudoElement = legacy;
                        }
                        else if (pseudoElement != null) {
                            // 伪元素之后只有状态类伪类（:hover、:focus、:disabled 这类）是合法的，其他一律拒绝。
                            if (pseudo is not PseudoClassSelector { IsStatePseudoClass: true }) {
                                return Fail<CompoundSelector>($"伪元素 '{pseudoElement}' 之后不支持 '{pseudo}'（伪元素之后只能接状态类伪类，如 :hover）", new SourceRange(c.Range.Start, v[pos - 1].Range.End), "AW2004");
                            }

                            // State pseudo-classes written after a pseudo-element go into their
                            // own list instead of specifiers. For example, "a::before:hover" keeps
                            // :hover out of the element's specifiers.
                            pseudoClasses ??= [];
                            pseudoClasses.Add(pseudo);
                        }
                        else {
                            specifiers ??= [];
                            specifiers.Add(pseudo);
                        }

                        break;
                    }

                case CssToken { Type: CssTokenType.Delim } delim when delim.Delim == '&':
                    if (pseudoElement != null) {
                        return AfterPseudoElement(pseudoElement, c);
                    }

                    // '&' becomes a NestingSelector bound to the parent list. It also increments
                    // the shared counter that ParseComplex uses to decide whether to add an
                    // implicit prefix.
                    specifiers ??= [];
                    specifiers.Add(new NestingSelector(_parent));
                    _nestingCount++;
                    pos++;
                    break;

                case CssToken { Type: CssTokenType.Ident } or CssToken { Type: CssTokenType.Delim, Delim: '*' or '|' }:
                    // 类型选择器只能出现在复合选择器的最前面。
                    return Fail<CompoundSelector>($"类型选择器 '{c}' 必须出现在复合选择器的开头", c.Range);

                // An attribute selector arrives as one '[' simple block, so it takes a single
                // position here and ParseAttribute sees only its contents.
                case CssSimpleBlock { Open: '[' } block:
                    if (pseudoElement != null) {
                        return AfterPseudoElement(pseudoElement, c);
                    }

                    if (ParseAttribute(block) is not { } attr) {
                        return null;
                    }

                    specifiers ??= [];
                    specifiers.Add(attr);
                    pos++;
                    break;

                default:
                    return Fail<CompoundSelector>($"选择器中出现意外的 '{c}'", c.Range);
                }
            }

            // Nothing was consumed, meaning the value at pos ended the compound at once, such as
            // the second '>' in "a > > b". The range falls back to default when pos is past the
            // end of the list.
            if (pos == start) {
                return Fail<CompoundSelector>("期望选择器", pos < v.Count ? v[pos].Range : default);
            }

            // Empty parts share CompoundSelector.NoSelectors. The final false is the flag that, in
            // this file, only ParseComplex's synthetic first compound sets to true.
            return new(specifiers?.ToArray() ?? CompoundSelector.NoSelectors, pseudoElement, pseudoClasses?.ToArray() ?? CompoundSelector.NoSelectors, false);
        }

        private CompoundSelector? AfterPseudoElement(PseudoElementSelector pe, CssComponentValue c)
        {
            return Fail<CompoundSelector>($"伪元素 '{pe}' 之后不能再接 '{c}'", c.Range);
        }

        /// <summary>类型选择器 / 通用选择器 / 命名空间前缀（<c>prefix|name</c>、<c>*|name</c>、<c>|name</c>、<c>*|*</c>）。</summary>
        private bool ParseTypeSelector(IReadOnlyList<CssComponentValue> v, ref int pos, int end, out List<SimpleSelector>? simples)
        {
            simples = null;

            // Returning true with simples null means there is no type selector and the compound
            // starts with another simple selector. Non-token values such as blocks take this path
            // too.
            if (pos >= end || v[pos] is not CssToken first) {
                return true;
            }

            // prefix := ident '|'，或 '*' '|'。
            var hasMaybePrefix = first.Type == CssTokenType.Ident || first.IsDelim('*');
            // In the three-token form "X|name", an identifier prefix is rejected with AW2004 and
            // "*|" is skipped, so "*|div" reads as "div" and "*|*" as the universal selector.
            if (hasMaybePrefix && pos + 2 < end && v[pos + 1] is CssToken { } bar && bar.IsDelim('|')
                && v[pos + 2] is CssToken { } nameToken && (nameToken.Type == CssTokenType.Ident || nameToken.IsDelim('*'))) {
                if (first.Type == CssTokenType.Ident) {
                    return Fail("不支持命名空间前缀 '" + first.Value + "|'（JalleDor 没有 XML 命名空间）", first.Range, "AW2004");
                }

                pos += 2;
                first = nameToken;
            }
            else if (first.IsDelim('|') && pos + 1 < end && v[pos + 1] is CssToken { } bareName
                && (bareName.Type == CssTokenType.Ident || bareName.IsDelim('*'))) {
                // 空前缀（无命名空间）。
                pos++;
                // A leading '|' means no namespace; it is skipped and the following name is used.
                first = bareName;
            }
            else if (!hasMaybePrefix) {
                return true;
            }

            // first now points at the name token. An identifier becomes a TypeSelector with its
            // text as written, '*' becomes the shared UniversalSelector, and one position is
            // consumed.
            if (first.Type == CssTokenType.Ident) {
                simples = [new TypeSelector(first.Value)];
            }
            else {
                simples = [UniversalSelector.Instance];
            }

            pos++;
            return true;
        }

        /// <summary>属性选择器。含未支持的特性（命名空间前缀）在返回 null 时给出诊断。</summary>
        private AttributeSelector? ParseAttribute(CssSimpleBlock block)
        {
            // Indexes walk the block's own values. SkipWs is a local function sharing i, so the
            // parse is a single forward scan.
            var v = block.Values;
            var i = 0;

            void SkipWs() { while (i < v.Count && IsWs(v[i])) { i++; } }

            SkipWs();

            if (i >= v.Count) {
                return Fail<AttributeSelector>("属性选择器缺少属性名", block.Range);
            }

            // 去掉命名空间前缀 '*|' 与空前缀 '|'；具名前缀不支持。
            if (i + 2 < v.Count && v[i + 1] is CssToken bar && bar.IsDelim('|')
                && v[i + 2] is CssToken { Type: CssTokenType.Ident }) {
                // In "[*|lang]" the "*|" is dropped, and "[ns|lang]" is rejected. Any other first
                // value followed by '|' and an identifier falls through and is checked as the
                // name.
                if (v[i] is CssToken pre && pre.IsDelim('*')) {
                    i += 2;
                }
                else if (v[i] is CssToken { Type: CssTokenType.Ident } prefix) {
                    return Fail<AttributeSelector>("不支持命名空间前缀 '" + prefix.Value + "|'", prefix.Range, "AW2004");
                }
            }
            else if (v[i] is CssToken emptyPrefix && emptyPrefix.IsDelim('|')
                && i + 1 < v.Count && v[i + 1] is CssToken { Type: CssTokenType.Ident }) {
                // A bare '|' before the name means no namespace and is skipped.
                i++;
            }

            // After prefix handling, v[i] must be the attribute name identifier.
            if (v[i] is not CssToken { Type: CssTokenType.Ident } nameToken) {
                return Fail<AttributeSelector>($"属性选择器需要属性名，得到 '{v[i]}'", v[i].Range);
            }

            i++;
            SkipWs();
            // A name alone, as in "[disabled]", yields the Exists operator with an empty value and
            // default case handling.
            if (i >= v.Count) {
                return new(nameToken.Value, AttributeOperator.Exists, string.Empty, AttributeCaseSensitivity.Default);
            }

            AttributeOperator op;
            // Operators are delim tokens. '=' alone is Equals; the two-character forms need their
            // first character directly followed by '=', so "^=" is Prefix but "^ =" fails.
            if (v[i] is CssToken { Type: CssTokenType.Delim } delim) {
                if (delim.Delim == '=') {
                    op = AttributeOperator.Equals;
                    i++;
                }
                else {
                    var twoPart = i + 1 < v.Count && v[i + 1] is CssToken eq && eq.IsDelim('=');
                    op = delim.Delim switch {
                        '~' => AttributeOperator.Includes,
                        '|' => AttributeOperator.DashMatch,
                        '^' => AttributeOperator.Prefix,
                        '$' => AttributeOperator.Suffix,
                        '*' => AttributeOperator.Substring,
                        _ => AttributeOperator.Exists
                    };

                    // Exists serves as the no-match marker here: an unknown delim, or a known one
                    // without a following '=', is reported as an invalid operator.
                    if (op == AttributeOperator.Exists || !twoPart) {
                        return Fail<AttributeSelector>($"无效的属性选择器运算符 '{delim}'（支持 = ~= |= ^= $= *=）", delim.Range);
                    }

                    i += 2;
                }
            }
            else {
                return Fail<AttributeSelector>($"属性选择器中出现意外的 '{v[i]}'", v[i].Range);
            }

            SkipWs();
            // The value must be an identifier or a string, so a numeric value such as "[x=1]"
            // fails while "[x="1"]" passes.
            if (i >= v.Count || v[i] is not CssToken { Type: CssTokenType.Ident or CssTokenType.String } valueToken) {
                return Fail<AttributeSelector>("属性选择器的运算符后需要标识符或字符串", i < v.Count ? v[i].Range : block.Range);
            }

            i++;
            SkipWs();

            // An optional trailing identifier sets case handling: i for insensitive, s for
            // sensitive. Any other identifier fails.
            var caseSensitivity = AttributeCaseSensitivity.Default;
            if (i < v.Count && v[i] is CssToken { Type: CssTokenType.Ident } flag) {
                if (flag.IsIdent("i")) {
                    caseSensitivity = AttributeCaseSensitivity.Insensitive;
                }
                else if (flag.IsIdent("s")) {
                    caseSensitivity = AttributeCaseSensitivity.Sensitive;
                }
                else {
                    return Fail<AttributeSelector>("未知的属性选择器标志 '" + flag.Value + "'（支持 i 与 s）", flag.Range);
                }

                i++;
                SkipWs();
            }

            // Anything left after the value and flag, such as a second value, fails the whole
            // attribute selector.
            if (i < v.Count) {
                return Fail<AttributeSelector>($"属性选择器中出现意外的 '{v[i]}'", v[i].Range);
            }

            return new(nameToken.Value, op, valueToken.Value, caseSensitivity);
        }

        // ---------------------------- 伪类 ----------------------------

        /// <summary>已知但暂不支持的伪类名（小写）。</summary>
        private static readonly string[] KnownUnsupportedPseudoClasses = [
            "state", "current", "past", "future",
            "nth-col", "nth-last-col", "blank",
            "picture-in-picture", "buffering", "stalled", "muted", "volume-locked", "seeking", "user-select-none"
        ];

        /// <summary>
        /// Maps an already lower-cased name to a keyword pseudo-class, or returns null when it is
        /// not one. "-webkit-autofill" shares the Autofill value.
        /// </summary>
        private static PseudoClass? KeywordPseudoClass(string lower)
        {
            return lower switch {
                "hover" => PseudoClass.Hover,
                "active" => PseudoClass.Active,
                "focus" => PseudoClass.Focus,
                "focus-visible" => PseudoClass.FocusVisible,
                "focus-within" => PseudoClass.FocusWithin,
                "disabled" => PseudoClass.Disabled,
                "enabled" => PseudoClass.Enabled,
                "checked" => PseudoClass.Checked,
                "placeholder-shown" => PseudoClass.PlaceholderShown,
                "first-child" => PseudoClass.FirstChild,
                "last-child" => PseudoClass.LastChild,
                "only-child" => PseudoClass.OnlyChild,
                "first-of-type" => PseudoClass.FirstOfType,
                "last-of-type" => PseudoClass.LastOfType,
                "only-of-type" => PseudoClass.OnlyOfType,
                "empty" => PseudoClass.Empty,
                "root" => PseudoClass.Root,
                "scope" => PseudoClass.Scope,
                "host" => PseudoClass.Host,
                "required" => PseudoClass.Required,
                "optional" => PseudoClass.Optional,
                "valid" => PseudoClass.Valid,
                "invalid" => PseudoClass.Invalid,
                "user-valid" => PseudoClass.UserValid,
                "user-invalid" => PseudoClass.UserInvalid,
                "read-only" => PseudoClass.ReadOnly,
                "read-write" => PseudoClass.ReadWrite,
                "indeterminate" => PseudoClass.Indeterminate,
                "default" => PseudoClass.Default,
                "in-range" => PseudoClass.InRange,
                "out-of-range" => PseudoClass.OutOfRange,
                "autofill" or "-webkit-autofill" => PseudoClass.Autofill,
                "open" => PseudoClass.Open,
                "closed" => PseudoClass.Closed,
                "popover-open" => PseudoClass.PopoverOpen,
                "modal" => PseudoClass.Modal,
                "fullscreen" => PseudoClass.Fullscreen,
                "target" => PseudoClass.Target,
                "target-within" => PseudoClass.TargetWithin,
                "visited" => PseudoClass.Visited,
                "link" => PseudoClass.Link,
                "any-link" => PseudoClass.AnyLink,
                "local-link" => PseudoClass.LocalLink,
                "defined" => PseudoClass.Defined,
                "playing" => PseudoClass.Playing,
                "paused" => PseudoClass.Paused,
                _ => null
            };
        }

        /// <param name="colon">诊断区间从 ':' 开始。</param>
        private SimpleSelector? ParsePseudoClass(CssComponentValue c, CssToken colon)
        {
            // The diagnostic range runs from the colon through the name or function, so ":foo" is
            // reported as a whole.
            var funcRange = new SourceRange(colon.Range.Start, c.Range.End);

            if (c is CssToken { Type: CssTokenType.Ident } name) {
                // Names are matched after ASCII lower-casing, so ":HOVER" equals ":hover", while
                // messages quote the name as written.
                var lower = CssSerializer.ToAsciiLower(name.Value);

                // 作用域根上下文里的 :scope 计入 '&' 的次数，同样抑制隐式的嵌套前缀。
                if (KeywordPseudoClass(lower) is { } keyword) {
                    // When the parent is a scope root, :scope counts like '&'. ParseComplex then
                    // sees a nonzero nestedDelta and adds no implicit scope-root prefix to an item
                    // that already names the scope.
                    if (keyword == PseudoClass.Scope && _parent?.IsScopeRoot == true) {
                        _nestingCount++;
                    }

                    return new PseudoClassSelector(keyword);
                }

                // Single-colon before, after, first-line and first-letter return legacy
                // pseudo-elements with the legacy flag set, which ParseCompound places in the
                // pseudo-element slot.
                switch (lower) {
                case "before":
                    // CSS2 的单冒号伪元素写法，视作 legacy。
                    return new PseudoElementSelector(PseudoElementKind.Before, PseudoElementSelector.NoParts, true, null);
                case "after":
                    return new PseudoElementSelector(PseudoElementKind.After, PseudoElementSelector.NoParts, true, null);
                case "first-line":
                    return new PseudoElementSelector(PseudoElementKind.FirstLine, PseudoElementSelector.NoParts, true, null);
                case "first-letter":
                    return new PseudoElementSelector(PseudoElementKind.FirstLetter, PseudoElementSelector.NoParts, true, null);

                default:
                    // Both branches report AW2004; the list only changes the wording between "not
                    // yet supported" and "unknown".
                    if (KnownUnsupportedPseudoClasses.Contains(lower)) {
                        return Fail<SimpleSelector>("暂不支持伪类 ':" + name.Value + "'", funcRange, "AW2004");
                    }

                    return Fail<SimpleSelector>("未知的伪类 ':" + name.Value + "'", funcRange, "AW2004");
                }
            }

            if (c is CssFunction fn) {
                // Each nested functional pseudo-class adds one level. With 32 levels already open
                // the next one fails instead of recursing, which bounds recursion through
                // ParseList for input like ":not(:not(:not(...)))".
                if (_functionDepth >= MaxFunctionNesting) {
                    return Fail<SimpleSelector>($"函数式伪类嵌套超过 {MaxFunctionNesting} 层", funcRange);
                }

                // The finally restores the depth on every exit, including the many early null
                // returns inside ParseFunctionalPseudoClass, so sibling functions start from the
                // same depth.
                _functionDepth++;
                try {
                    return ParseFunctionalPseudoClass(fn, funcRange);
                }
                finally {
                    _functionDepth--;
                }
            }

            return Fail<SimpleSelector>($"':' 后需要伪类名，得到 '{c}'", funcRange);
        }

        private SimpleSelector? ParseFunctionalPseudoClass(CssFunction fn, SourceRange range)
        {
            // Function names are matched case-insensitively in ASCII. The arguments are the
            // function's component values and are parsed as full selector lists where needed.
            var lower = CssSerializer.ToAsciiLower(fn.Name);
            var args = fn.Arguments;

            switch (lower) {
            case "not": {
                // :not() takes a strict list. One bad argument invalidates the :not() and
                // therefore the enclosing rule, and pseudo-elements are refused.
                var inner = ParseList(args, 0, args.Count, forgiving: false, relative: false, fn.Range);
                if (inner == null) {
                    return null;
                }

                if (!CheckNoPseudoElements(inner, ":not()")) {
                    return null;
                }

                return new LogicalSelector(LogicalKind.Not, inner);
            }
            case "is":
            case "where": {
                // ParseList does not return null when forgiving is set, hence the null-forgiving
                // operator. Invalid items and items with pseudo-elements are dropped with
                // warnings; :is() and :where() differ only in the LogicalKind stored.
                var inner = DropPseudoElements(ParseList(args, 0, args.Count, forgiving: true, relative: false, fn.Range)!, ":" + lower + "()");

                return new LogicalSelector(lower == "is" ? LogicalKind.Is : LogicalKind.Where, inner);
            }
            case "nth-child":
                // Only the child-counting forms accept an "of S" clause; the of-type forms pass
                // allowOf as false.
                return ParseNth(fn, NthKind.Child, allowOf: true);
            case "nth-last-child":
                return ParseNth(fn, NthKind.LastChild, allowOf: true);
            case "nth-of-type":
                return ParseNth(fn, NthKind.OfType, allowOf: false);
            case "nth-last-of-type":
                return ParseNth(fn, NthKind.LastOfType, allowOf: false);

            case "has": {
                // _inHas stays true for the whole argument parse, so a :has() anywhere inside,
                // even under :is() or :not(), hits this check.
                if (_inHas) {
                    return Fail<SimpleSelector>("':has()' 不能嵌套在 ':has()' 中", range);
                }

                // The try/finally clears the flag on every exit. Relative parsing lets items begin
                // with a combinator and makes ParseComplex prefix each item with the :has()
                // anchor.
                _inHas = true;
                SelectorList? inner;
                try {
                    inner = ParseList(args, 0, args.Count, forgiving: false, relative: true, fn.Range);
                }
                finally {
                    _inHas = false;
                }

                if (inner == null) {
                    return null;
                }

                // :has() must end up with at least one relative selector.
                if (inner.Count == 0) {
                    return Fail<SimpleSelector>("':has()' 需要至少一个相对选择器", range);
                }

                if (!CheckNoPseudoElements(inner, ":has()")) {
                    return null;
                }

                return new HasSelector(inner);
            }
            case "dir": {
                // Exactly one identifier, ltr or rtl compared in lower case, is accepted; anything
                // left after it fails.
                var reader = new ValueReader(args);
                var direction = reader.PeekIdentLower();
                if (direction != "ltr" && direction != "rtl") {
                    return Fail<SimpleSelector>("':dir()' 的参数必须是 ltr 或 rtl", range);
                }

                reader.Advance();
                if (!reader.AtEnd) {
                    return Fail<SimpleSelector>("':dir()' 只接受一个参数", range);
                }

                return new DirSelector(direction == "rtl" ? StyleDirection.Rtl : StyleDirection.Ltr);
            }

            // 语言伪类 :lang(en-US,zh-CN)：参数是逗号分隔的语言范围列表。
            case "lang": {
                var ranges = new List<string>();
                var reader = new ValueReader(args);
                // Each round needs an identifier or string, followed by either the end or a comma.
                // Ranges keep their written text, so :lang(en, "zh-CN") yields two entries.
                while (true) {
                    if (reader.Next() is CssToken { Type: CssTokenType.Ident or CssTokenType.String } token) {
                        ranges.Add(token.Value);
                    }
                    else {
                        return Fail<SimpleSelector>("':lang()' 的参数必须是逗号分隔的语言范围", range);
                    }

                    if (reader.AtEnd) {
                        break;
                    }

                    if (!reader.TryComma()) {
                        return Fail<SimpleSelector>("':lang()' 的参数必须是逗号分隔的语言范围", range);
                    }
                }

                return new LangSelector(ranges);
            }

            case "host":
            case "host-context": {
                // The argument is parsed as a strict list and then narrowed to one item with one
                // compound, so ":host(.a .b)" and ":host(.a, .b)" both fail.
                var inner = ParseList(args, 0, args.Count, forgiving: false, relative: false, fn.Range);
                if (inner == null) {
                    return null;
                }

                // 参数只能是一个复合选择器（不接受组合器与列表）。
                if (inner.Count != 1 || inner[0].Compounds.Count != 1) {
                    return Fail<SimpleSelector>($"':{lower}()' 的参数必须是一个复合选择器", range);
                }

                if (!CheckNoPseudoElements(inner, ":" + lower + "()")) {
                    return null;
                }

                // The boolean selects host-context rather than plain host.
                return new HostFunctionSelector(lower == "host-context", inner);
            }

            default:
                if (KnownUnsupportedPseudoClasses.Contains(lower)) {
                    return Fail<SimpleSelector>($"暂不支持伪类 ':{fn.Name}()'", range, "AW2004");
                }

                return Fail<SimpleSelector>($"未知的伪类 ':{fn.Name}()'", range, "AW2004");
            }
        }

        /// <summary>
        /// Stops at the first selector with a pseudo-element and returns false, leaving that
        /// selector's range as the failure detail for the caller to report.
        /// </summary>
        private bool CheckNoPseudoElements(SelectorList list, string where)
        {
            foreach (var selector in list.Selectors) {
                if (selector.PseudoElement != null) {
                    return Fail($"伪元素不能出现在 {where} 中", selector.Range);
                }
            }

            return true;
        }

        /// <summary>宽容列表里带伪元素的项被丢弃，并给出警告。</summary>
        private SelectorList DropPseudoElements(SelectorList list, string where)
        {
            // cleaned stays null until the first pseudo-element item, so a list without one is
            // returned unchanged and uncopied. On the first hit the earlier items are copied in
            // and later clean items are appended, so [a, b::before, c] becomes [a, c].
            List<ComplexSelector>? cleaned = null;
            for (var i = 0; i < list.Count; i++) {
                var selector = list[i];
                if (selector.PseudoElement == null) {
                    cleaned?.Add(selector);
                    continue;
                }

                if (cleaned == null) {
                    cleaned = [];
                    for (var j = 0; j < i; j++) {
                        cleaned.Add(list[j]);
                    }
                }

                // Each dropped item records its own failure and reports it right away as a
                // Warning, so each dropped item gets exactly one diagnostic.
                Fail("伪元素不能出现在 " + where + " 中", selector.Range);
                ReportFailure(CssDiagnosticSeverity.Warning, "，该项在宽容选择器列表中被忽略");
            }

            return cleaned == null ? list : new(cleaned);
        }

        private SimpleSelector? ParseNth(CssFunction fn, NthKind kind, bool allowOf)
        {
            var args = fn.Arguments;
            var pos = 0;

            // AnBParser reads the An+B part starting at pos and leaves pos after it. On failure,
            // the diagnostic quotes the trimmed argument text.
            if (!AnBParser.TryParse(args, ref pos, out var a, out var b)) {
                return Fail<SimpleSelector>("无效的 An+B 表达式 '" + CssComponentValue.ToCss(args).Trim() + "'（例：odd、even、3、2n+1、-n+3）", fn.Range);
            }

            while (pos < args.Count && IsWs(args[pos])) {
                pos++;
            }

            // Nothing follows the An+B apart from whitespace, so the result is a plain nth
            // selector with no of clause.
            if (pos == args.Count) {
                return new NthSelector(kind, a, b, null);
            }

            if (allowOf) {
                if (args[pos] is CssToken { } token && token.IsIdent("of")) {
                    pos++;
                    // The list after "of" is strict and runs from after the keyword to the end, so
                    // ":nth-child(2n+1 of .item)" filters on ".item". Whitespace before the list
                    // is trimmed by ParseComplex.
                    var ofList = ParseList(args, pos, args.Count, forgiving: false, relative: false, fn.Range);
                    if (ofList == null) {
                        return null;
                    }

                    if (!CheckNoPseudoElements(ofList, "of 子句")) {
                        return null;
                    }

                    return new NthSelector(kind, a, b, ofList);
                }
            }

            // Reached when an of-type form has extra values, or when a child form has something
            // other than "of" after the An+B.
            return Fail<SimpleSelector>($"An+B 之后出现意外的 '{args[pos]}'", args[pos].Range);
        }

        /// <summary>
        /// 伪元素（<c>::before</c>、<c>::part(icon)</c> 之类的函数式伪元素）；<paramref name="legacy"/> 区分
        /// CSS2 遗留的单冒号写法。
        /// </summary>
        private PseudoElementSelector? ParsePseudoElement(CssComponentValue c, bool legacy)
        {
            // Identifier names are lower-cased for matching, and the legacy flag is copied into
            // each selector built here.
            if (c is CssToken { Type: CssTokenType.Ident } name) {
                var lower = CssSerializer.ToAsciiLower(name.Value);
                switch (lower) {
                case "before":
                    return new(PseudoElementKind.Before, PseudoElementSelector.NoParts, legacy, null);
                case "after":
                    return new(PseudoElementKind.After, PseudoElementSelector.NoParts, legacy, null);
                case "placeholder":
                    return new(PseudoElementKind.Placeholder, PseudoElementSelector.NoParts, legacy, null);
                case "selection":
                    return new(PseudoElementKind.Selection, PseudoElementSelector.NoParts, legacy, null);
                case "first-line":
                    return new(PseudoElementKind.FirstLine, PseudoElementSelector.NoParts, legacy, null);
                case "first-letter":
                    return new(PseudoElementKind.FirstLetter, PseudoElementSelector.NoParts, legacy, null);
                case "marker":
                    return new(PseudoElementKind.Marker, PseudoElementSelector.NoParts, legacy, null);
                case "backdrop":
                    return new(PseudoElementKind.Backdrop, PseudoElementSelector.NoParts, legacy, null);
                case "file-selector-button":
                    return new(PseudoElementKind.FileSelectorButton, PseudoElementSelector.NoParts, legacy, null);
                case "details-content":
                    return new(PseudoElementKind.DetailsContent, PseudoElementSelector.NoParts, legacy, null);
                // Known pseudo-elements without support fail with AW2004, with wording distinct
                // from unknown ones.
                case "target-text" or "highlight" or "cue" or "slotted" or "grammar-error" or "spelling-error":
                    return Fail<PseudoElementSelector>("暂不支持伪元素 '::" + name.Value + "'", name.Range, "AW2004");

                default:
                    // Any "-webkit-" name is accepted as a Vendor pseudo-element that keeps the
                    // name as written.
                    if (lower.StartsWith("-webkit-", StringComparison.Ordinal)) {
                        return new(PseudoElementKind.Vendor, PseudoElementSelector.NoParts, legacy, name.Value);
                    }

                    return Fail<PseudoElementSelector>("未知的伪元素 '::" + name.Value + "'", name.Range, "AW2004");
                }
            }

            if (c is CssFunction fn) {
                // part() is the only functional pseudo-element accepted. Its names are collected
                // in order with whitespace skipped, so ::part(icon no-border) gives two names.
                if (CssSerializer.EqualsIgnoreAsciiCase(fn.Name, "part")) {
                    // ::part(icon no-border)：参数是空白分隔的名称。
                    var names = new List<string>();
                    foreach (var value in fn.Arguments) {
                        if (!IsWs(value)) {
                            if (value is CssToken { Type: CssTokenType.Ident } token) {
                                names.Add(token.Value);
                            }
                            else {
                                return Fail<PseudoElementSelector>("::part() 的参数必须是空白分隔的标识符", value.Range);
                            }
                        }
                    }

                    // An argument list that is empty or only whitespace fails.
                    if (names.Count == 0) {
                        return Fail<PseudoElementSelector>("::part() 至少需要一个名称", fn.Range);
                    }

                    return new(PseudoElementKind.Part, names, legacy, null);
                }

                return Fail<PseudoElementSelector>("暂不支持伪元素 '::" + fn.Name + "()'", fn.Range, "AW2004");
            }

            // A value that is neither an identifier nor a function after "::", such as a string,
            // fails.
            return Fail<PseudoElementSelector>($"'::' 后需要伪元素名，得到 '{c}'", c.Range);
        }
    }
}
