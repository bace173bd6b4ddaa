/*
 * Turns CSS source text into a rule tree. The constructor tokenizes the whole input up front, and
 * one cursor index then walks that token list for every later call. ParseStyleSheet drives the top
 * level: at-keywords go to ConsumeAtRule and everything else to ConsumeQualifiedRule, and both
 * recurse through ConsumeBlockContents. That method tries each item as a declaration first and
 * rewinds the cursor to parse it as a nested rule when that fails. Functions and simple blocks
 * collect their values in one shared scratch list, which each level appends to and truncates back
 * to its entry mark. Problems never throw: they are appended to the caller's diagnostics list, and
 * the construct is skipped or kept as a raw block, with two depth counters bounding the recursion.
 */
using System.Text;
using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.Css.Syntax;

/// <summary>
/// css-syntax-3 的 <b>组件值层</b>（<see cref="ConsumeComponentValue"/>
/// <c>[§5.4.9]</c> 与 <see cref="ConsumeSimpleBlock"/> <c>[§5.4.8]</c>），
/// 加上为生成属性引擎而做的 <b>规则层</b>：产出自定义的规则 AST（尽量接近规范，见
/// 系统设计.md §7.2.3），规则与声明都携带源码范围，供 SourceRange 溯源使用。<br />
/// <para/>
/// 规则按顶层上下文 <c>[§5.4.5、§5.4.6]</c> 切分：顶层中的 at 规则交给
/// <see cref="ConsumeAtRule"/>，其他规则交给 <see cref="ConsumeQualifiedRule"/>
/// （构建 <see cref="CssStyleRule"/> 时立即解析嵌套与声明）；规则块内部按
/// <see cref="ConsumeBlockContents"/> <c>[§5.4.7]</c> 的语义消费，把内容区分为
/// 声明与嵌套规则。
/// </summary>
internal sealed class CssParser
{
    /// <summary>
    /// 组件值层的显式递归深度上限：函数、括号与块的每一层递归都经过
    /// <see cref="ConsumeUntilClose"/>，计数器在此递增、返回前归还。
    /// 超过上限后内层内容按平坦 token 消费（<see cref="ConsumeFlatUntilClose"/>），不再递归。
    /// </summary>
    private const int MaxComponentDepth = 256;

    /// <summary>
    /// <see cref="ConsumeBlockContents"/> 的递归深度上限：规则块内的嵌套规则与 at 规则
    /// 都经由它递归，每级又各自进入
    /// <see cref="ConsumeQualifiedRule"/> / <see cref="ConsumeAtRule"/>。
    /// 组件值深度守卫覆盖不到这条路径，故单独设限；超过上限的块整体丢弃。
    /// </summary>
    private const int MaxRuleDepth = 64;

    // 解析器生命周期内复用的组件值临时缓冲：简单块、函数与声明值都从这里取区段，
    // 扫描后按区段长度一次性拷出，再回收到入口水位（RemoveRange 仅重置计数不释放）。
    // 嵌套时区段相邻追加、LIFO 回收；解析单线程，无并发访问。
    private readonly List<CssComponentValue> _cvScratch = new(32);

    // 从 mark 处拷出恰好 count 个构件值；count 为 0 时返回空数组
    private static CssComponentValue[] CopyScratch(List<CssComponentValue> scratch, int mark, int count)
    {
        // A zero or negative count returns an empty array, so an empty region (for example mark 5
        // with Count still 5) allocates nothing.
        if (count <= 0)
        {
            return [];
        }

        // The copy must be taken before the caller truncates the scratch list, because the
        // returned array is the only part that survives; for example mark 3 and count 2 copies the
        // scratch items at indices 3 and 4.
        var arr = new CssComponentValue[count];
        scratch.CopyTo(mark, arr, 0, count);
        return arr;
    }

    /// <summary>
    /// The original source is kept so raw prelude and value text can be sliced from it by source
    /// position.
    /// </summary>
    private readonly CssSourceText _src;
    private readonly List<CssDiagnostic> _d;
    /// <summary>
    /// Produced once by the tokenizer. Peek, Consume and SkipWhitespace read it without bounds
    /// checks and rely on the last entry being an EndOfFile token, which the cursor never moves
    /// past.
    /// </summary>
    private readonly List<CssToken> _t;
    /// <summary>
    /// Shared cursor into the token list. ParseStyleSheet resets it, and ConsumeBlockContents saves
    /// and restores it to backtrack from a failed declaration attempt.
    /// </summary>
    private int _i;
    /// <summary>
    /// Current nesting of functions and blocks. ConsumeUntilClose increments it on entry and
    /// decrements it on every return path.
    /// </summary>
    private int _componentDepth;
    /// <summary>
    /// Current nesting of rule blocks. ConsumeBlockContents increments it and restores it in a
    /// finally block, or at once when the limit is hit.
    /// </summary>
    private int _ruleDepth;

    /// <summary>
    /// Tokenizing runs before any parsing, so tokenizer diagnostics precede parser diagnostics in
    /// the shared list.
    /// </summary>
    public CssParser(CssSourceText source, List<CssDiagnostic> diagnostics)
    {
        _src = source;
        _d = diagnostics;
        _t = new CssTokenizer(source, diagnostics).ReadAll();
    }

    /// <summary>
    /// No bounds check is done; this is sound only while the cursor stays on or before the final
    /// EndOfFile token.
    /// </summary>
    private CssToken Peek => _t[_i];

    /// <summary>
    /// At EndOfFile the cursor stays put, so repeated calls at the end keep returning EndOfFile
    /// instead of running off the list.
    /// </summary>
    private CssToken Consume()
    {
        var t = _t[_i];
        if (t.Type != CssTokenType.EndOfFile)
        {
            _i++;
        }

        return t;
    }

    /// <summary>
    /// The loop advances without an end check and stops only because the EndOfFile token is not
    /// whitespace.
    /// </summary>
    private void SkipWhitespace()
    {
        while (_t[_i].Type == CssTokenType.Whitespace)
        {
            _i++;
        }
    }

    /// <summary>
    /// Diagnostics go into the list supplied by the constructor's caller; nothing is thrown.
    /// </summary>
    private void Report(string code, CssDiagnosticSeverity severity, string message, SourceRange range)
    {
        _d.Add(new CssDiagnostic(code, severity, message, range));
    }

    /// <summary>
    /// Shorthand for an error-severity report that uses the parser's fixed syntax-error code.
    /// </summary>
    private void SyntaxError(string message, SourceRange range) =>
        Report("AW2008", CssDiagnosticSeverity.Error, message, range);

    // -------------------------------------------------------------------
    // 样式表 / 规则列表 [§5.4.5、§5.4.6]
    // -------------------------------------------------------------------

    public List<CssRule> ParseStyleSheet() => ParseStyleSheet(0, true);

    public List<CssRule> ParseStyleSheet(int startOffset) => ParseStyleSheet(startOffset, startOffset == 0);

    public List<CssRule> ParseStyleSheet(int startOffset, bool importAllowed)
    {
        var rules = new List<CssRule>();
        // Resetting the cursor lets the same parser instance parse again from another offset over
        // the same token list.
        _i = 0;
        while (_i < _t.Count && _t[_i].Range.Start.Offset < startOffset)
        {
            _i++;
        }

        // If every token starts before the offset, the cursor is clamped to the last token, so
        // Peek sees EndOfFile and an empty list is returned.
        if (_i >= _t.Count)
        {
            _i = _t.Count - 1; // EndOfFile
        }

        while (true)
        {
            switch (Peek.Type)
            {
                case CssTokenType.EndOfFile:
                    return rules;
                case CssTokenType.Whitespace:
                case CssTokenType.CDO:
                case CssTokenType.CDC:
                    // [§5.4.5] 顶层的空白与 CDO/CDC 直接跳过
                    _i++;
                    continue;
                case CssTokenType.AtKeyword:
                {
                    // A null result means the at-rule was rejected or yields no rule, as with
                    // @charset; its diagnostics are already reported, so the loop just moves on.
                    var rule = ConsumeAtRule(BlockContext.TopLevel, null);
                    if (rule == null)
                    {
                        continue;
                    }

                    // An @import that arrives after other content is reported and left out of the
                    // result, and the window stays closed.
                    if (rule is CssImportRule)
                    {
                        if (!importAllowed)
                        {
                            Report("AW2009", CssDiagnosticSeverity.Error,
                                "@import 必须出现在除 @charset 与 @layer 语句以外的所有规则之前，该规则被忽略。",
                                rule.Range);
                            continue;
                        }
                    }
                    else if (rule is not CssLayerStatementRule)
                    {
                        // 未知的 at 规则不影响后续 @import 的有效性；已知但暂不支持的 at 规则仍算正常内容
                        if (rule is not CssUnknownAtRule { IsKnownUnsupported: false })
                        {
                            // Only a CssUnknownAtRule whose IsKnownUnsupported is false keeps the
                            // @import window open; a known-but-unsupported at-rule and every built
                            // at-rule other than an @layer statement close it.
                            importAllowed = false;
                        }
                    }

                    rules.Add(rule);
                    break;
                }
                default:
                {
                    // Top-level qualified rules are parsed with nested false, so ';' and '}'
                    // become part of the prelude instead of ending the rule, and the invalid flag
                    // is ignored.
                    var rule = ConsumeQualifiedRule(BlockContext.TopLevel, null, false, out _);
                    if (rule != null)
                    {
                        rules.Add(rule);
                        // Only a rule that was actually built closes the @import window; dropped
                        // rules leave it open.
                        importAllowed = false;
                    }

                    break;
                }
            }
        }
    }

    /// <summary>style 属性：<c>声明 [§5.4.3]</c>。</summary>
    public List<CssDeclaration> ParseDeclarationList()
    {
        var declarations = new List<CssDeclaration>();
        // topLevelList true makes a stray '}' an error that is skipped instead of ending the list,
        // and makes EOF a normal end. The Declarations context rejects nested rules, and AddRule
        // returns before it would touch the null rules list.
        ConsumeBlockContents(BlockContext.Declarations, null, declarations, null, true);
        return declarations;
    }

    /// <summary>
    /// 一次消费全部构件值 <c>[§5.4.12]</c>，直到文件结尾。
    /// </summary>
    public List<CssComponentValue> ConsumeAllComponentValues()
    {
        var values = new List<CssComponentValue>();
        // Each iteration consumes at least one token, because ConsumeComponentValue always
        // advances when it is not at EndOfFile, and the loop condition excludes EndOfFile.
        while (Peek.Type != CssTokenType.EndOfFile)
        {
            values.Add(ConsumeComponentValue());
        }

        return values;
    }

    // -------------------------------------------------------------------
    // 组件值与简单块 [§5.4.8、§5.4.9]
    // -------------------------------------------------------------------

    internal CssComponentValue ConsumeComponentValue()
    {
        // Opening brackets and function tokens start nested structures. Every other token,
        // including a stray closing bracket, is returned as the value itself.
        var consumed = Consume();
        switch (consumed.Type)
        {
            case CssTokenType.LeftBracket:
            case CssTokenType.LeftParen:
            case CssTokenType.LeftBrace:
                return ConsumeSimpleBlock(consumed);
            case CssTokenType.Function:
                return ConsumeFunction(consumed);
            default:
                return consumed;
        }
    }

    /// <summary>
    /// Any type other than '[' and '{' is treated as '(' and maps to ')', so only opening token
    /// types should be passed in.
    /// </summary>
    private static CssTokenType Mirror(CssTokenType open) => open switch
    {
        CssTokenType.LeftBracket => CssTokenType.RightBracket,
        CssTokenType.LeftBrace => CssTokenType.RightBrace,
        _ => CssTokenType.RightParen,
    };

    /// <summary>
    /// The resulting character becomes CssSimpleBlock.Open, which later checks match against '('
    /// and '{'.
    /// </summary>
    private static char OpenChar(CssTokenType open) => open switch
    {
        CssTokenType.LeftBracket => '[',
        CssTokenType.LeftBrace => '{',
        _ => '(',
    };

    // ---- ConsumeSimpleBlock [§5.4.8] ------------------------------------
    // token 本身即用作值：子构件值直接指向扫描得到的 token 实例
    private CssSimpleBlock ConsumeSimpleBlock(CssToken open)
    {
        // The mark is the scratch length on entry. For example, if an enclosing function has
        // already placed 3 values, this block records mark 3, appends its own values after them,
        // copies them out and truncates back to 3, so the function resumes appending at index 3.
        var mark = _cvScratch.Count;
        var closed = ConsumeUntilClose(Mirror(open.Type), _cvScratch, out var end);
        // 拷出后回收到入口水位：各层缓冲不跨层泄漏，根级缓冲保持小容量
        var values = CopyScratch(_cvScratch, mark, _cvScratch.Count - mark);
        _cvScratch.RemoveRange(mark, _cvScratch.Count - mark);
        // The range runs from the opening token to the closer's end, or to the EOF start if
        // unclosed; closed records which of the two happened.
        return new CssSimpleBlock(OpenChar(open.Type), values, new SourceRange(open.Range.Start, end), closed);
    }

    // ---- ConsumeFunction [§5.4.8] ---------------------------------------
    private CssFunction ConsumeFunction(CssToken fn)
    {
        // Same scratch pattern as simple blocks. A function always closes on ')', and its name is
        // taken from the function token's value.
        var mark = _cvScratch.Count;
        var closed = ConsumeUntilClose(CssTokenType.RightParen, _cvScratch, out var end);
        var arguments = CopyScratch(_cvScratch, mark, _cvScratch.Count - mark);
        _cvScratch.RemoveRange(mark, _cvScratch.Count - mark);
        return new CssFunction(fn.Value, arguments, new SourceRange(fn.Range.Start, end), closed);
    }

    /// <summary>
    /// 消费到匹配的闭合 token <c>[§5.4.8]</c>，供简单块与函数共用。
    /// 返回 false 表示遇到 EOF 而未闭合（解析器发出缺失闭合的诊断），
    /// <paramref name="end"/> 为闭合（或 EOF）处的源码位置。
    /// </summary>
    internal bool ConsumeUntilClose(CssTokenType close, List<CssComponentValue> values, out SourcePosition end)
    {
        // Nesting past 256 levels switches to the flat consumer. Every return path decrements the
        // counter so that sibling structures see the same depth as each other.
        if (++_componentDepth > MaxComponentDepth)
        {
            var flat = ConsumeFlatUntilClose(close, values, out end);
            _componentDepth--;
            return flat;
        }

        while (true)
        {
            var token = Peek;
            // The closing token is consumed but not added to the values.
            if (token.Type == close)
            {
                _i++;
                end = token.Range.End;
                _componentDepth--;
                return true;
            }

            // At EOF the structure stays open: end is the EOF start, a warning is reported, and
            // the cursor stays on EOF so that every enclosing level also stops.
            if (token.Type == CssTokenType.EndOfFile)
            {
                end = token.Range.Start;
                Report("AW2008", CssDiagnosticSeverity.Warning,
                    $"缺少 '{CloseChar(close)}'：块在文件结尾处未闭合。", token.Range);
                _componentDepth--;
                return false;
            }

            // Recursion happens here, so one level of nesting costs one level of the depth
            // counter.
            values.Add(ConsumeComponentValue());
        }
    }

    /// <summary>
    /// 括号嵌套超过 <see cref="MaxComponentDepth"/> 的退化输入：按平坦 token 消费到匹配的闭合处，
    /// 不再为内层创建结构节点、不递归进入 <see cref="ConsumeComponentValue"/>；
    /// 匹配的闭合 token 本身不加入 <paramref name="values"/>。
    /// </summary>
    private bool ConsumeFlatUntilClose(CssTokenType close, List<CssComponentValue> values, out SourcePosition end)
    {
        // Reported once per flat fallback, at the token where flattening begins.
        Report("AW2008", CssDiagnosticSeverity.Warning,
            $"括号嵌套超过 {MaxComponentDepth} 层，内层内容不再结构化。", Peek.Range);
        // The stack holds the expected closers, with the requested one at the bottom. For close
        // ')' and input 'a [ b ] )', '[' pushes ']', the ']' pops it and is kept as a value, then
        // ')' empties the stack and returns true without being added.
        var stack = new List<CssTokenType> { close };
        while (true)
        {
            var token = Peek;
            if (token.Type == CssTokenType.EndOfFile)
            {
                // At EOF the flat path returns false with no further warning beyond the nesting
                // one.
                end = token.Range.Start;
                return false;
            }

            _i++;
            switch (token.Type)
            {
                case CssTokenType.LeftBracket:
                case CssTokenType.LeftParen:
                case CssTokenType.LeftBrace:
                    stack.Add(Mirror(token.Type));
                    break;
                case CssTokenType.Function:
                    stack.Add(CssTokenType.RightParen);
                    break;
                default:
                    // A closer that does not match the top of the stack is kept as an ordinary
                    // token, so mismatched closers never unbalance the stack.
                    if (token.Type == stack[^1])
                    {
                        stack.RemoveAt(stack.Count - 1);
                        if (stack.Count == 0)
                        {
                            end = token.Range.End;
                            return true;
                        }
                    }

                    break;
            }

            values.Add(token);
        }
    }

    /// <summary>
    /// Used only to name the expected closer in the unclosed-block warning.
    /// </summary>
    private static char CloseChar(CssTokenType close) => close switch
    {
        CssTokenType.RightBracket => ']',
        CssTokenType.RightBrace => '}',
        _ => ')',
    };

    // -------------------------------------------------------------------
    // 规则层：§5.4.5 / §5.4.6 / §5.4.7（见类注释）
    // -------------------------------------------------------------------

    // ---- ConsumeQualifiedRule [§5.4.6] ----------------------------------
    // ctx 决定块内容的语义；nested 表示处于某个块内部（遇到 ';' 或 '}' 即放弃）。
    // invalid 表示规则已成形但被判无效，调用方据此切断当前的声明序列
    private CssRule? ConsumeQualifiedRule(BlockContext ctx, CssStyleRule? parentStyle, bool nested, out bool invalid)
    {
        // The prelude collects component values until a '{'; start is remembered so error spans
        // begin at the first token of the item.
        invalid = false;
        var prelude = new List<CssComponentValue>();
        var start = Peek;
        while (true)
        {
            var token = Peek;
            switch (token.Type)
            {
                case CssTokenType.EndOfFile:
                    // At EOF nothing is kept. Nested items and top-level rules get different
                    // messages, and the span is clamped by Span if it would run backwards.
                    SyntaxError(
                        nested ? UnparsableItem(ctx) + "，已丢弃到文件结尾。" : "规则缺少声明块 '{…}'，已丢弃。",
                        Span(start.Range.Start, token.Range.Start));
                    return null;
                case CssTokenType.Semicolon:
                    // At top level a ';' is not special: it falls through to the shared add below
                    // and becomes part of the prelude.
                    if (nested)
                    {
                        SyntaxError(UnparsableItem(ctx) + "，已丢弃到下一个 ';'。", Span(start.Range.Start, token.Range.Start));
                        return null;
                    }

                    break;
                case CssTokenType.RightBrace:
                    // 顶层的 '}' 计入 prelude，继续等待 '{'；块内则丢弃到块结尾（交还上层）
                    if (nested)
                    {
                        // Inside a block the '}' is left unconsumed so the enclosing
                        // ConsumeBlockContents closes on it.
                        SyntaxError(UnparsableItem(ctx) + "，已丢弃到块结尾。", Span(start.Range.Start, token.Range.Start));
                        return null;
                    }

                    _i++;
                    prelude.Add(token);
                    continue;
                case CssTokenType.LeftBrace:
                {
                    // If the prelude so far reads like '--name:', the '{' belongs to a custom
                    // property value rather than to a rule body.
                    if (StartsWithCustomPropertyColon(prelude))
                    {
                        // 形如 «--x: a{1}b {…}» 的自定义属性声明 [§5.4.6 步骤 2.3]
                        if (nested)
                        {
                            // Nested: the rest of the would-be declaration is skipped up to and
                            // including ';', or up to the enclosing '}', with no further
                            // diagnostic.
                            ConsumeBadDeclarationRemnants();
                        }
                        else
                        {
                            // Top level: the block is consumed first so the cursor moves past its
                            // '}', and only then is the error reported.
                            var brace = Consume();
                            ConsumeSimpleBlock(brace);
                            SyntaxError("顶层不能声明自定义属性，已丢弃。", Span(start.Range.Start, token.Range.Start));
                        }

                        return null;
                    }

                    // The '{' is consumed here, and each builder then consumes the block contents
                    // through the matching '}'.
                    var block = Consume();
                    // Inside @keyframes every qualified rule is a keyframe, so the style-rule and
                    // selector path is bypassed.
                    if (ctx == BlockContext.Keyframes)
                    {
                        return BuildKeyframeRule(prelude, block, out invalid);
                    }

                    if (ctx == BlockContext.Declarations)
                    {
                        // In a declaration-only context the whole block is consumed raw and thrown
                        // away, and invalid tells the caller that a rule was formed but rejected.
                        var consumed = ConsumeSimpleBlock(block);
                        Report("AW2011", CssDiagnosticSeverity.Error,
                            "此处只允许声明，嵌套规则被丢弃。", Span(start.Range.Start, consumed.Range.End));
                        invalid = true;
                        return null;
                    }

                    // nested is passed on so the selector parser resolves the prelude relative to
                    // the parent rule only when one exists.
                    return BuildStyleRule(prelude, block, parentStyle, nested, out invalid);
                }
            }

            // Any other token, including a top-level ';', joins the prelude as a component value.
            prelude.Add(ConsumeComponentValue());
        }
    }

    /// <summary>
    /// TopLevel and GroupTopLevel share the default message, since both expect only rules.
    /// </summary>
    private static string UnparsableItem(BlockContext ctx) => ctx switch
    {
        BlockContext.Declarations => "无效的声明（应为 '名称: 值'）",
        BlockContext.Keyframes => "无效的关键帧规则（应为 'from|to|百分比 { … }'）",
        BlockContext.StyleRule => "无法解析为声明（'名称: 值'）或嵌套规则（'选择器 { … }'）",
        _ => "无法解析为规则（缺少 '{…}' 块）",
    };

    /// <summary>prelude 是否以 «--name :» 开头（忽略前导与中间的空白）。</summary>
    private static bool StartsWithCustomPropertyColon(List<CssComponentValue> prelude)
    {
        // For example ' --x : a' matches, while '--x a:' and 'x:' do not.
        var i = 0;
        while (i < prelude.Count && prelude[i] is CssToken { Type: CssTokenType.Whitespace })
        {
            i++;
        }

        if (i >= prelude.Count || prelude[i] is not CssToken { Type: CssTokenType.Ident } name
            || !name.Value.StartsWith("--", StringComparison.Ordinal))
        {
            return false;
        }

        i++;
        while (i < prelude.Count && prelude[i] is CssToken { Type: CssTokenType.Whitespace })
        {
            i++;
        }

        return i < prelude.Count && prelude[i] is CssToken { Type: CssTokenType.Colon };
    }

    // ---- 构建 CssStyleRule，并按规范消费块内容 [§5.4.7] ----
    // invalid：选择器无效时整条规则连同块被丢弃
    private CssRule? BuildStyleRule(List<CssComponentValue> prelude, CssToken brace, CssStyleRule? parentStyle, bool nested, out bool invalid)
    {
        invalid = false;

        // Leading and trailing whitespace is excluded; an all-whitespace prelude collapses to a
        // zero-width range at the '{'.
        var preludeRange = TrimmedRange(prelude, brace.Range.Start);
        // The raw text is sliced from the original source between the trimmed bounds, so it keeps
        // the author's spelling.
        var raw = _src.Slice(preludeRange.Start, preludeRange.End);
        // 解析选择器列表；嵌套时相对于父规则的选择器
        var selectors = SelectorParser.ParseRulePrelude(prelude,
            parentStyle?.Selectors, nested && parentStyle != null, _d, preludeRange);
        // A null list means the selector parser has already reported the problem. The block is
        // still consumed so the cursor ends after its '}', and invalid lets a nested caller break
        // its declaration run.
        if (selectors == null)
        {
            ConsumeSimpleBlock(brace);
            invalid = true;
            return null;
        }

        // The rule is created before its block is parsed so nested rules and nested declarations
        // can refer to it as their parent. Its range ends at the '{' until it is widened once the
        // block closes.
        var rule = new CssStyleRule(prelude.Count == 0 ? Array.Empty<CssComponentValue>() : prelude.ToArray(),
            raw, selectors, parentStyle, preludeRange, new SourceRange(preludeRange.Start, brace.Range.End));

        var decls = new List<CssDeclaration>();
        var rules = new List<CssRule>();
        // topLevelList is false here, so a '}' ends the block and EOF produces an unclosed-block
        // warning.
        var end = ConsumeBlockContents(BlockContext.StyleRule, rule, decls, rules, topLevelList: false);

        // Empty results reuse shared empty instances instead of allocating per rule.
        rule._declarations = decls.Count == 0 ? CssRule.NoDeclarations : decls.ToArray();
        rule._children = rules.Count == 0 ? CssRule.NoRules : rules.ToArray();
        rule.Range = new SourceRange(preludeRange.Start, end);
        // Each direct child, whether a nested rule or a wrapped declaration run, gets this rule as
        // its Parent.
        for (var i = 0; i < rules.Count; i++)
        {
            rules[i].Parent = rule;
        }

        return rule;
    }

    // ---- 构建关键帧 ------------------------------------------------------
    // 块内容按声明列表消费；invalid：关键帧选择器无效时该关键帧被丢弃
    private CssRule? BuildKeyframeRule(List<CssComponentValue> prelude, CssToken brace, out bool invalid)
    {
        invalid = false;

        var preludeRange = TrimmedRange(prelude, brace.Range.Start);
        var list = new List<CssDeclaration>();
        // The block is consumed before the selectors are checked, so even a rejected keyframe
        // leaves the cursor after its '}'. The Declarations context rejects any rule inside a
        // keyframe.
        var end = ConsumeBlockContents(BlockContext.Declarations, null, list, null, topLevelList: false);

        var selectors = ParseKeyframeSelectors(prelude);
        if (selectors == null)
        {
            Report("AW2009", CssDiagnosticSeverity.Error,
                "无效的关键帧选择器：只允许 from、to 与 0%–100% 的百分比，用逗号分隔。该关键帧被丢弃。", preludeRange);
            invalid = true;
            return null;
        }

        // !important 声明在关键帧中无效，报告后忽略
        var declarations = new List<CssDeclaration>(list.Count);
        // Declarations marked !important are dropped with a warning; the others keep their order.
        foreach (var decl in list)
        {
            if (decl.Important)
            {
                Report("AW2010", CssDiagnosticSeverity.Warning,
                    "关键帧中不允许带 !important 的声明，按规范被忽略。请去掉 !important。", decl.Range);
                continue;
            }

            declarations.Add(decl);
        }

        return new CssKeyframeRule(selectors, _src.Slice(preludeRange.Start, preludeRange.End), declarations,
            new SourceRange(preludeRange.Start, end));
    }

    private static List<double>? ParseKeyframeSelectors(List<CssComponentValue> prelude)
    {
        // The loop runs one step past the end so the last selector is closed by the null sentinel
        // exactly as a comma would close it. 'from, 50%, to' gives 0, 0.5 and 1, while '120%',
        // 'from to', a trailing comma or an empty prelude gives null.
        var result = new List<double>();
        CssToken? current = null;
        var havePending = false;
        for (var i = 0; i <= prelude.Count; i++)
        {
            var value = i < prelude.Count ? prelude[i] : null;
            if (value is CssToken { Type: CssTokenType.Comma } || value == null)
            {
                if (current == null)
                {
                    return null;
                }

                if (current.Type == CssTokenType.Percentage)
                {
                    // Both bounds are inclusive, so 0% and 100% are accepted.
                    if (current.Number < 0 || current.Number > 100)
                    {
                        return null;
                    }

                    // Percentages are stored as fractions, so 50% becomes 0.5.
                    result.Add(current.Number / 100);
                }
                else if (current.IsIdent("from"))
                {
                    result.Add(0);
                }
                else if (current.IsIdent("to"))
                {
                    result.Add(1);
                }
                else
                {
                    return null;
                }

                current = null;
                havePending = true;
            }
            else if (value is not CssToken { Type: CssTokenType.Whitespace })
            {
                // Functions and blocks, which are not plain tokens, also reject the whole list.
                if (current != null || value is not CssToken sel)
                {
                    return null; // 两个选择器之间缺逗号（空白不算分隔）
                }

                current = sel;
            }
        }

        return havePending ? result : null;
    }

    /// <summary>
    /// Reads items until the matching '}' or EOF, putting declarations into ownDecls or into later
    /// run lists and rules into rules. It returns the block's end position, which is the '}' end or
    /// the EOF start.
    /// </summary>
    private SourcePosition ConsumeBlockContents(BlockContext ctx, CssStyleRule? parentStyle, List<CssDeclaration> ownDecls,
        List<CssRule>? rules, bool topLevelList)
    {
        // Beyond 64 levels the block is skipped flat up to its '}' and contributes nothing. The
        // counter is restored here because the try/finally below is never entered on this path.
        if (++_ruleDepth > MaxRuleDepth)
        {
            _ruleDepth--;
            var flat = new List<CssComponentValue>();
            Report("AW2008", CssDiagnosticSeverity.Error,
                $"规则嵌套超过 {MaxRuleDepth} 层，该块被丢弃。", Peek.Range);
            // The flattened tokens are collected only to advance the cursor and are then
            // discarded.
            ConsumeFlatUntilClose(CssTokenType.RightBrace, flat, out var end);
            return end;
        }

        // 只有样式规则块与声明列表接受声明
        var declsAllowed = ctx is BlockContext.StyleRule or BlockContext.Declarations;
        // Declarations are kept only in style-rule bodies and declaration lists, and rules are
        // kept everywhere except in declaration lists.
        var allowRules = ctx != BlockContext.Declarations;
        // pending starts as ownDecls. After the first rule, later declarations go to a fresh list
        // that becomes a nested-declarations rule, which preserves source order; 'a:1; .x{} b:2;
        // c:3' puts a in ownDecls, then the .x rule, then one wrapped run that holds b and c.
        var pending = ownDecls;

        // A run still collecting into ownDecls is never wrapped; only runs started after a rule
        // are turned into rules.
        void Flush()
        {
            if (pending.Count == 0)
            {
                return;
            }

            if (!ReferenceEquals(pending, ownDecls))
            {
                rules!.Add(NestedDeclarations(pending));
            }

            // A new list starts even when pending was ownDecls, so after an invalid rule ownDecls
            // stops growing and later declarations form a separate run.
            pending = [];
        }

        // 嵌套规则之后出现的声明收集到新的列表，按出现顺序包装为嵌套声明规则
        void AddRule(CssRule rule)
        {
            // In a declaration-only context rules are discarded here without being stored.
            if (!allowRules)
            {
                return;
            }

            Flush();
            rules!.Add(rule);
            // When the first rule arrives while declarations still go to ownDecls, later
            // declarations switch to a new list.
            if (ReferenceEquals(pending, ownDecls))
            {
                pending = [];
            }
        }

        // 块结束时把尚未落地的尾随声明包装为嵌套声明规则
        void FlushAtEnd()
        {
            // ownDecls is left for the caller, and only a non-empty trailing run is wrapped.
            if (!ReferenceEquals(pending, ownDecls) && pending.Count > 0)
            {
                rules!.Add(NestedDeclarations(pending));
            }
        }

        // Every caller checks that the list is non-empty first, so reading its first and last
        // elements for the range is sound.
        CssNestedDeclarationsRule NestedDeclarations(List<CssDeclaration> list) => new(list, parentStyle!,
            new SourceRange(list[0].Range.Start, list[^1].Range.End));

        try
        {
            while (true)
            {
                var token = Peek;
                switch (token.Type)
                {
                    // Whitespace and stray semicolons between items are skipped, which also
                    // consumes the ';' that ends each declaration.
                    case CssTokenType.Whitespace:
                    case CssTokenType.Semicolon:
                        _i++;
                        continue;
                    case CssTokenType.EndOfFile:
                        // For a top-level list such as a style attribute, reaching EOF is the
                        // normal end and is not reported.
                        if (!topLevelList)
                        {
                            Report("AW2008", CssDiagnosticSeverity.Warning, "缺少 '}'：块在文件结尾处未闭合。", token.Range);
                        }

                        FlushAtEnd();
                        return token.Range.Start;
                    case CssTokenType.RightBrace:
                        // A top-level list has no enclosing block, so '}' is reported as an error
                        // and skipped.
                        if (topLevelList)
                        {
                            _i++;
                            SyntaxError("多余的 '}'。", token.Range);
                            continue;
                        }

                        _i++;
                        FlushAtEnd();
                        return token.Range.End;
                    case CssTokenType.AtKeyword:
                    {
                        // The current context is passed on so that IsAllowed can reject at-rules
                        // that are not permitted here.
                        var rule = ConsumeAtRule(ctx, parentStyle);
                        if (rule != null)
                        {
                            AddRule(rule);
                        }

                        continue;
                    }
                }

                // [§5.4.7] 先尝试按声明 [§5.4.3] 消费，失败则回退按嵌套规则消费
                var save = _i;
                // The cursor must be saved first because TryConsumeDeclaration may advance over a
                // name, a colon and a value before it decides the item is not a declaration.
                var decl = TryConsumeDeclaration();
                if (decl != null)
                {
                    if (declsAllowed)
                    {
                        // The declaration joins the current run, which is ownDecls until a rule
                        // has been seen.
                        pending.Add(decl);
                    }
                    else
                    {
                        // The declaration was fully consumed, so the item is dropped with an error
                        // rather than retried as a rule.
                        Report("AW2010", CssDiagnosticSeverity.Error,
                            ctx == BlockContext.Keyframes
                                ? "@keyframes 块中只允许关键帧规则，声明被丢弃。"
                                : "此处不允许声明（顶层或顶层分组规则中只能写规则），声明被丢弃。", decl.Range);
                    }

                    continue;
                }

                // The same tokens are read again, this time as a rule prelude.
                _i = save;
                // nested true means a ';' or '}' before any '{' abandons the item instead of
                // swallowing the rest of the block.
                var qualified = ConsumeQualifiedRule(ctx, parentStyle, true, out var invalid);
                if (qualified != null)
                {
                    AddRule(qualified);
                }
                else if (invalid && allowRules)
                {
                    // 无效的嵌套规则切断声明序列
                    Flush();
                }
            }
        }
        finally
        {
            // The rule depth is restored on every exit from the loop.
            _ruleDepth--;
        }
    }

    /// <summary>
    /// 尝试消费一条声明：名称为首个标识 token，其后是冒号与值 <c>[§5.4.3]</c>。
    /// 非自定义属性的值中，非空白构件值之后紧跟 '{' 或值含 '{…}' 块且不止一个构件值时，
    /// 视为不是声明并返回 null，由调用方回退按嵌套规则消费。
    /// 成功返回的声明不含尾部空白，末尾的 <c>!important</c> 被识别并去掉。
    /// </summary>
    private CssDeclaration? TryConsumeDeclaration()
    {
        // Only an identifier can start a declaration. Later null returns leave the cursor
        // advanced, so the caller has to restore it.
        var name = Peek;
        if (name.Type != CssTokenType.Ident)
        {
            return null;
        }

        _i++;
        SkipWhitespace();

        var colon = Peek;
        // Whitespace may sit between the name and the colon, but anything else, as in 'a b: c',
        // means this is not a declaration.
        if (colon.Type != CssTokenType.Colon)
        {
            return null;
        }

        _i++;
        SkipWhitespace();

        // Custom property names keep their case and may contain '{' anywhere in their value.
        var isCustom = name.Value.StartsWith("--", StringComparison.Ordinal);
        // The value is gathered in the shared scratch list from this mark; the finally block
        // truncates back to it on both success and null returns.
        var mark = _cvScratch.Count;
        var prevNonWs = false;

        try
        {
            while (true)
            {
                var token = Peek;
                // The terminators are not consumed here. ConsumeBlockContents skips the ';' and
                // closes its block on the '}'.
                if (token.Type is CssTokenType.Semicolon or CssTokenType.RightBrace or CssTokenType.EndOfFile)
                {
                    break;
                }

                // 非自定义属性：值之后紧跟 '{' 时不是声明
                if (!isCustom && token.Type == CssTokenType.LeftBrace && prevNonWs)
                {
                    // With 'a:hover {', the '{' follows the non-whitespace value 'hover', so the
                    // item is handed back to be parsed as a nested rule.
                    return null;
                }

                // A '{' that is the first value reaches this point and is consumed whole as a
                // simple block; the brace check further down decides whether it is kept.
                var consumed = ConsumeComponentValue();
                if (consumed is not CssToken { Type: CssTokenType.Whitespace })
                {
                    prevNonWs = true;
                }

                _cvScratch.Add(consumed);
            }

            // 去掉尾部空白，再识别 !important [§5.4.3 步骤 8、9]
            var end = _cvScratch.Count - 1;
            // Trailing whitespace is trimmed. If end drops below mark, the value is empty.
            while (end >= mark && _cvScratch[end] is CssToken { Type: CssTokenType.Whitespace })
            {
                end--;
            }

            // The declaration range ends at the last non-whitespace value, including any
            // '!important', or at the colon's end when the value is empty.
            var bangEnd = end >= mark ? _cvScratch[end].Range.End : colon.Range.End;
            var important = false;
            // For 'red ! important', end starts at 'important', bang walks back over the
            // whitespace to '!', and end then settles on 'red', so the value is just 'red' and
            // important is true.
            if (end >= mark && _cvScratch[end] is CssToken maybeBang && maybeBang.IsIdent("important"))
            {
                var bang = end - 1;
                while (bang >= mark && _cvScratch[bang] is CssToken { Type: CssTokenType.Whitespace })
                {
                    bang--;
                }

                // Without a '!' before it, 'important' stays as an ordinary word of the value.
                if (bang >= mark && _cvScratch[bang] is CssToken delim && delim.IsDelim('!'))
                {
                    important = true;
                    end = bang - 1;
                    while (end >= mark && _cvScratch[end] is CssToken { Type: CssTokenType.Whitespace })
                    {
                        end--;
                    }
                }
            }

            // The count is zero when the value is empty or held only whitespace.
            var count = end - mark + 1;

            // 非自定义属性：值中含 '{…}' 块且不止一个非空白构件值时不是声明
            if (!isCustom)
            {
                // 'a: {x}' alone stays a declaration, while 'a: {x} b' has a brace block plus
                // another non-whitespace value and is handed back as a rule attempt.
                var sawBrace = false;
                var nonWsCount = 0;
                for (var i = 0; i < count; i++)
                {
                    var item = _cvScratch[mark + i];
                    if (item is CssToken { Type: CssTokenType.Whitespace })
                    {
                        continue;
                    }

                    nonWsCount++;
                    if (item is CssSimpleBlock { Open: '{' })
                    {
                        sawBrace = true;
                    }
                }

                if (sawBrace && nonWsCount > 1)
                {
                    return null;
                }
            }

            // An empty value gets a zero-width range at the colon's end.
            var valueRange = count > 0
                ? new SourceRange(_cvScratch[mark].Range.Start, _cvScratch[mark + count - 1].Range.End)
                : new SourceRange(colon.Range.End, colon.Range.End);
            // Ordinary property names are ASCII-lowercased, and custom property names keep their
            // exact case.
            var key = isCustom ? name.Value : CssSerializer.ToAsciiLower(name.Value);
            var value = CopyScratch(_cvScratch, mark, count);
            // The raw value text is sliced from the source, and the whole declaration spans from
            // the name start to bangEnd.
            return new CssDeclaration(key, value, important, _src.Slice(valueRange.Start, valueRange.End),
                new SourceRange(name.Range.Start, bangEnd), name.Range, valueRange);
        }
        finally
        {
            // Truncating here keeps an enclosing block's scratch region intact whatever the
            // outcome.
            _cvScratch.RemoveRange(mark, _cvScratch.Count - mark);
        }
    }

    // 解析失败声明剩余值的吞吐 [§5.4.3 步骤 5]：可恢复，不再报错
    private void ConsumeBadDeclarationRemnants()
    {
        // A ';' is consumed to end the remnant, while '}' and EOF are left for the enclosing block
        // loop.
        while (true)
        {
            switch (Peek.Type)
            {
                case CssTokenType.Semicolon:
                    _i++;
                    return;
                case CssTokenType.EndOfFile:
                case CssTokenType.RightBrace:
                    return;
            }

            ConsumeComponentValue();
        }
    }

    /// <summary>
    /// KnownUnsupported and Unknown both keep their raw content; they differ only in the warning
    /// text and in the known flag stored on the resulting rule.
    /// </summary>
    private enum AtRuleKind
    {
        Media,
        Layer,
        Keyframes,
        FontFace,
        Import,
        Charset,
        Supports,
        Container,
        StartingStyle,
        Property,
        CounterStyle,
        Scope,
        KnownUnsupported,
        Unknown,
    }

    private enum BlockContext
    {
        TopLevel,
        GroupTopLevel,
        StyleRule,
        Keyframes,
        Declarations,
    }

    /// <summary>
    /// The name must already be ASCII-lowercased; ConsumeAtRule does that before calling.
    /// </summary>
    private static AtRuleKind Classify(string lowerName) => lowerName switch
    {
        "media" => AtRuleKind.Media,
        "layer" => AtRuleKind.Layer,
        "keyframes" => AtRuleKind.Keyframes,
        "font-face" => AtRuleKind.FontFace,
        "import" => AtRuleKind.Import,
        "charset" => AtRuleKind.Charset,
        "supports" => AtRuleKind.Supports,
        "container" => AtRuleKind.Container,
        "starting-style" => AtRuleKind.StartingStyle,
        "property" => AtRuleKind.Property,
        "counter-style" => AtRuleKind.CounterStyle,
        "scope" => AtRuleKind.Scope,
        // 规范中存在但暂不支持的 at 规则：内容保留但不生效
        "namespace" or "document" or "page" or "font-feature-values" or "font-palette-values"
            or "view-transition" or "position-try" => AtRuleKind.KnownUnsupported,
        _ => AtRuleKind.Unknown,
    };

    private static bool IsAllowed(AtRuleKind kind, BlockContext ctx) => kind switch
    {
        AtRuleKind.Import or AtRuleKind.Charset => ctx == BlockContext.TopLevel,
        AtRuleKind.Media or AtRuleKind.Layer or AtRuleKind.Supports or AtRuleKind.Container
            or AtRuleKind.StartingStyle or AtRuleKind.Scope =>
            ctx is BlockContext.TopLevel or BlockContext.GroupTopLevel or BlockContext.StyleRule,
        AtRuleKind.Keyframes or AtRuleKind.FontFace or AtRuleKind.Property or AtRuleKind.CounterStyle =>
            ctx is BlockContext.TopLevel or BlockContext.GroupTopLevel,
        _ => ctx is BlockContext.TopLevel or BlockContext.GroupTopLevel or BlockContext.StyleRule,
    };

    // ---- ConsumeAtRule [§5.4.2] ----
    // 先按名称分类并按 ctx 判断是否允许，再消费 prelude 与可选的块，最后按名称构建规则
    private CssRule? ConsumeAtRule(BlockContext ctx, CssStyleRule? parentStyle)
    {
        // The at-keyword is consumed first, and its name is lowercased for classification and for
        // messages.
        var kw = Consume();
        var name = CssSerializer.ToAsciiLower(kw.Value);
        var kind = Classify(name);
        // Only at top level does a '}' join the prelude; inside any block it ends the at-rule.
        var inBlock = ctx != BlockContext.TopLevel;

        // Permission is computed up front but enforced only in AtRule, so a disallowed rule is
        // still consumed in full, block included, before it is reported and dropped.
        var allowed = IsAllowed(kind, ctx);

        var prelude = new List<CssComponentValue>();
        ScopePrelude? scope = null;
        while (true)
        {
            var token = Peek;
            switch (token.Type)
            {
                // A ';' ends a block-less at-rule, and the range includes the ';'.
                case CssTokenType.Semicolon:
                    _i++;
                    return AtRule(null, null, token.Range.End);
                case CssTokenType.EndOfFile:
                    // At EOF the range ends at the last prelude value, or at the keyword when the
                    // prelude is empty.
                    return AtRule(null, null, prelude.Count > 0 ? prelude[^1].Range.End : kw.Range.End);
                case CssTokenType.RightBrace:
                    if (inBlock)
                    {
                        // The '}' is left unconsumed so the enclosing block closes on it.
                        return AtRule(null, null, prelude.Count > 0 ? prelude[^1].Range.End : kw.Range.End);
                    }

                    _i++;
                    prelude.Add(token); // 顶层的 '}' 计入 prelude，继续等待 '{'
                    continue;
                case CssTokenType.LeftBrace:
                {
                    var block = Consume();

                    // 不允许的、不接受块的或未知的 at 规则：整块按原样消费
                    if (!allowed || kind is AtRuleKind.Import or AtRuleKind.Charset
                        or AtRuleKind.KnownUnsupported or AtRuleKind.Unknown)
                    {
                        // These keep the block as a raw simple block, consumed whole so the cursor
                        // passes its '}'. AtRule then drops it if disallowed, yields nothing for
                        // @charset, lets BuildImport reject it, or wraps it as an unknown rule.
                        var raw = ConsumeSimpleBlock(block);
                        return AtRule(raw, null, raw.Range.End);
                    }

                    if (kind == AtRuleKind.Scope)
                    {
                        // The @scope prelude is parsed before its body, because the body needs the
                        // synthetic :scope parent rule.
                        scope = ParseScopePrelude(prelude, parentStyle, new SourceRange(kw.Range.Start, block.Range.Start));
                        if (scope == null)
                        {
                            // With an invalid prelude the block is consumed raw, and BuildScope
                            // returns null when it sees that raw block.
                            var raw = ConsumeSimpleBlock(block);
                            return AtRule(raw, null, raw.Range.End);
                        }
                    }

                    var contents = new BlockResult();
                    switch (kind)
                    {
                        // @scope bodies use the style-rule context with the synthetic :scope rule
                        // as parent, so bare declarations become nested declarations of it.
                        case AtRuleKind.Scope:
                            // @scope 块内的声明与规则以虚构的 :scope 规则为父规则
                            contents.End = ConsumeBlockContents(BlockContext.StyleRule, scope!.Body,
                                contents.Decls, contents.Rules, topLevelList: false);
                            break;
                        case AtRuleKind.Media:
                        case AtRuleKind.Layer:
                        case AtRuleKind.Supports:
                        case AtRuleKind.Container:
                        case AtRuleKind.StartingStyle:
                            // Group rules take on their surroundings: inside a style rule they
                            // stay StyleRule so declarations are accepted; otherwise they use
                            // GroupTopLevel, where declarations are rejected.
                            contents.End = ConsumeBlockContents(
                                parentStyle == null ? BlockContext.GroupTopLevel : BlockContext.StyleRule,
                                parentStyle, contents.Decls, contents.Rules, topLevelList: false);
                            break;
                        case AtRuleKind.Keyframes:
                            // The Keyframes context makes every qualified rule in the block a
                            // keyframe, so rules carries the keyframes and declarations are
                            // rejected.
                            contents.End = ConsumeBlockContents(BlockContext.Keyframes, null,
                                contents.Decls, contents.Rules, topLevelList: false);
                            break;
                        case AtRuleKind.FontFace or AtRuleKind.Property or AtRuleKind.CounterStyle:
                            // Descriptor blocks are read as plain declaration lists, and any rule
                            // inside is rejected.
                            contents.End = ConsumeBlockContents(BlockContext.Declarations, null,
                                contents.Decls, contents.Rules, topLevelList: false);
                            break;
                    }

                    // contents.End is the block's closing position, so the range spans from the
                    // keyword to the '}'.
                    return AtRule(null, contents, contents.End);
                }
            }

            // Prelude values are full component values, so parenthesized groups and functions
            // arrive as CssSimpleBlock and CssFunction.
            prelude.Add(ConsumeComponentValue());
        }

        // Local helper that closes over kw, name, kind, allowed, prelude and scope. It reports and
        // drops disallowed rules, otherwise it dispatches to the matching builder.
        CssRule? AtRule(CssSimpleBlock? rawBlock, BlockResult? contents, SourcePosition end)
        {
            var range = new SourceRange(kw.Range.Start, end);
            CssRule? rule;
            if (!allowed)
            {
                // An unknown at-rule in a disallowed context gets the unknown-rule warning instead
                // of the placement error.
                if (kind == AtRuleKind.Unknown)
                {
                    ReportUnknown(name, range, known: false);
                }
                else
                {
                    Report("AW2011", CssDiagnosticSeverity.Error,
                        $"@{name} 不能出现在此处，已丢弃。", range);
                }

                return null;
            }

            rule = kind switch
            {
                AtRuleKind.Media => BuildMedia(name, prelude, contents, parentStyle, range),
                AtRuleKind.Layer => BuildLayer(prelude, contents, parentStyle, range),
                AtRuleKind.Keyframes => BuildKeyframes(prelude, contents, range),
                AtRuleKind.FontFace => BuildFontFace(prelude, contents, range),
                AtRuleKind.Import => BuildImport(prelude, rawBlock, range),
                AtRuleKind.Supports => BuildSupports(prelude, contents, parentStyle, range),
                AtRuleKind.Container => BuildContainer(prelude, contents, parentStyle, range),
                AtRuleKind.StartingStyle => BuildStartingStyle(prelude, contents, parentStyle, range),
                AtRuleKind.Property => BuildProperty(prelude, contents, range),
                AtRuleKind.CounterStyle => BuildCounterStyle(prelude, contents, range),
                AtRuleKind.Scope => BuildScope(prelude, contents, scope, rawBlock, range),
                // @charset 不产生规则
                AtRuleKind.Charset => null,
                AtRuleKind.KnownUnsupported => Unknown(name, prelude, rawBlock, known: true, range),
                _ => Unknown(name, prelude, rawBlock, known: false, range),
            };
            if (rule != null)
            {
                // Children built during block parsing are re-parented to the at-rule they sit in.
                foreach (var child in rule.ChildRules)
                {
                    child.Parent = rule;
                }
            }

            return rule;
        }
    }

    /// <summary>at 规则块的解析结果：块内声明放 <see cref="Decls"/>，块内规则放 <see cref="Rules"/>。</summary>
    private sealed class BlockResult
    {
        public readonly List<CssDeclaration> Decls = new();
        public readonly List<CssRule> Rules = new();
        /// <summary>
        /// Set by ConsumeBlockContents to the '}' end or to the EOF start.
        /// </summary>
        public SourcePosition End;
    }

    /// <summary>@scope 序言的解析结果：起始与结束选择器，以及块内容所属的虚构父规则。</summary>
    private sealed class ScopePrelude
    {
        /// <summary>
        /// Null when there is neither a start block nor a parent style rule.
        /// </summary>
        public SelectorList? Start;
        /// <summary>
        /// Null when the prelude has no 'to' clause.
        /// </summary>
        public SelectorList? End;
        /// <summary>
        /// Synthetic ':where(:scope)' rule used as the parent of the body's declarations and nested
        /// rules.
        /// </summary>
        public CssStyleRule? Body;
    }

    private void ReportUnknown(string name, SourceRange range, bool known)
    {
        var message = known
            ? $"@{name} 暂不支持（后置），其内容被保留但不会生效。"
            : $"未知的 at 规则 @{name}，其内容被忽略。";
        Report("AW2005", CssDiagnosticSeverity.Warning, message, range);
    }

    /// <summary>
    /// Warns and keeps the prelude and any raw block on a CssUnknownAtRule, with the known flag
    /// telling the two cases apart.
    /// </summary>
    private CssRule Unknown(string name, List<CssComponentValue> prelude, CssSimpleBlock? block, bool known, SourceRange range)
    {
        ReportUnknown(name, range, known);
        return new CssUnknownAtRule(name, prelude, block, known, range);
    }

    private void InvalidAtRule(string message, SourceRange range) =>
        Report("AW2009", CssDiagnosticSeverity.Error, message, range);

    // 嵌套在样式规则中的分组规则：块内直接声明包装为嵌套声明规则，置于子规则之前
    private static List<CssRule> GroupRules(BlockResult contents, CssStyleRule? parentStyle)
    {
        // Changes contents.Rules in place and returns it. Declarations are wrapped only when the
        // group sits inside a style rule, because the GroupTopLevel context rejects them and
        // leaves Decls empty.
        var rules = contents.Rules;
        if (parentStyle != null && contents.Decls.Count > 0)
        {
            var list = contents.Decls;
            rules.Insert(0, new CssNestedDeclarationsRule(list, parentStyle, new SourceRange(list[0].Range.Start, list[^1].Range.End)));
        }

        return rules;
    }

    // ---- @media：解析媒体查询列表并构建 CssMediaRule ----
    private CssRule? BuildMedia(string name, List<CssComponentValue> prelude, BlockResult? contents,
        CssStyleRule? parentStyle, SourceRange range)
    {
        // Without a block the @media rule is reported and dropped.
        if (contents == null)
        {
            InvalidAtRule($"@{name} 需要一个块，已丢弃。", range);
            return null;
        }

        // Query parse problems are reported into the same diagnostics list, and the prelude is
        // kept alongside the parsed queries.
        var queries = MediaQueryParser.Parse(prelude, _d);
        return new CssMediaRule(prelude, queries, GroupRules(contents, parentStyle), range);
    }

    // ---- @supports：条件无效时报错并按不成立处理 ----
    private CssRule? BuildSupports(List<CssComponentValue> prelude, BlockResult? contents,
        CssStyleRule? parentStyle, SourceRange range)
    {
        if (contents == null)
        {
            InvalidAtRule("@supports 需要一个块，已丢弃。", range);
            return null;
        }

        // A null result means the condition is invalid; it is reported and then treated as false.
        var matches = SupportsCondition.Evaluate(prelude, 0);
        if (matches == null)
        {
            InvalidAtRule("无效的 @supports 条件，规则按不成立处理。", range);
        }

        // The raw condition is re-serialized from the component values and trimmed, not sliced
        // from the source.
        var raw = CssComponentValue.ToCss(prelude).Trim();
        return new CssSupportsRule(prelude, raw, matches ?? false, GroupRules(contents, parentStyle), range);
    }

    // ---- @container：序言是可选的容器名与必选的容器条件；无效容器名或条件使规则被丢弃 ----
    private CssRule? BuildContainer(List<CssComponentValue> prelude, BlockResult? contents,
        CssStyleRule? parentStyle, SourceRange range)
    {
        if (contents == null)
        {
            InvalidAtRule("@container 需要一个块，已丢弃。", range);
            return null;
        }

        // An identifier other than 'not' is read as the container name, and 'not' starts the
        // condition instead. For 'card (width > 400px)', card is the name and the condition is
        // parsed from the value right after it.
        var i = 0;
        SkipWs(prelude, ref i);
        string? name = null;
        if (i < prelude.Count && prelude[i] is CssToken { Type: CssTokenType.Ident } nameToken
            && !nameToken.IsIdent("not"))
        {
            if (!BehaviorParsers.IsContainerName(nameToken.Value))
            {
                InvalidAtRule($"无效的容器名 '{nameToken.Value}'，@container 规则被丢弃。", range);
                return null;
            }

            name = nameToken.Value;
            i++;
        }

        var condition = MediaQueryParser.ParseContainerCondition(prelude, i, _d);
        if (condition == null)
        {
            InvalidAtRule("无效的 @container 条件（例：@container card (width > 400px)），规则被丢弃。", range);
            return null;
        }

        return new CssContainerRule(prelude, name, condition, GroupRules(contents, parentStyle), range);
    }

    // ---- @starting-style：除块外无序言 ----
    private CssRule? BuildStartingStyle(List<CssComponentValue> prelude, BlockResult? contents,
        CssStyleRule? parentStyle, SourceRange range)
    {
        if (contents == null)
        {
            InvalidAtRule("@starting-style 需要一个块，已丢弃。", range);
            return null;
        }

        // Any value other than whitespace in the prelude rejects the rule.
        foreach (var value in prelude)
        {
            if (value is not CssToken { Type: CssTokenType.Whitespace })
            {
                InvalidAtRule("@starting-style 不接受序言，规则被丢弃。", range);
                return null;
            }
        }

        return new CssStartingStyleRule(GroupRules(contents, parentStyle), range);
    }

    // ---- @property：prelude 是自定义属性名，块中含 syntax/inherits/initial-value ----
    private CssRule? BuildProperty(List<CssComponentValue> prelude, BlockResult? contents, SourceRange range)
    {
        if (contents == null)
        {
            InvalidAtRule("@property 需要一个块，已丢弃。", range);
            return null;
        }

        // The name must be '--' followed by at least one character, so '--' alone is rejected.
        var i = 0;
        SkipWs(prelude, ref i);
        if (i >= prelude.Count || prelude[i] is not CssToken { Type: CssTokenType.Ident } nameToken
            || !nameToken.Value.StartsWith("--", StringComparison.Ordinal) || nameToken.Value.Length <= 2)
        {
            InvalidAtRule("@property 的名称必须是自定义属性名（--name），规则被丢弃。", range);
            return null;
        }

        i++;
        SkipWs(prelude, ref i);
        // Anything after the name other than whitespace rejects the rule.
        if (i != prelude.Count)
        {
            InvalidAtRule("@property 的序言只能是一个自定义属性名，规则被丢弃。", range);
            return null;
        }

        CssPropertySyntax? syntax = null;
        bool? inherits = null;
        IReadOnlyList<CssComponentValue>? initial = null;
        // Descriptors are checked in source order. The first bad syntax or inherits aborts the
        // rule, and a later duplicate of a valid descriptor overwrites the earlier one.
        foreach (var d in contents.Decls)
        {
            switch (d.Name)
            {
                case "syntax":
                    // syntax must be exactly one string token; an unquoted value, or a string
                    // followed by anything else, is invalid.
                    syntax = d.Value is [CssToken { Type: CssTokenType.String } s] ? CssPropertySyntax.Parse(s.Value) : null;
                    if (syntax == null)
                    {
                        InvalidAtRule($"@property {nameToken.Value} 的 syntax 无效（应为 \"*\" 或如 \"<length> | auto\" 的字符串），规则被丢弃。", d.Range);
                        return null;
                    }

                    break;
                case "inherits":
                    // inherits must be exactly one true or false token.
                    if (d.Value is [CssToken { } b] && (b.IsIdent("true") || b.IsIdent("false")))
                    {
                        inherits = b.IsIdent("true");
                    }
                    else
                    {
                        InvalidAtRule($"@property {nameToken.Value} 的 inherits 必须是 true 或 false，规则被丢弃。", d.Range);
                        return null;
                    }

                    break;
                case "initial-value":
                    // initial-value is taken as it is and checked against the syntax only after
                    // every descriptor has been read.
                    initial = d.Value;
                    break;
                default:
                    Report("AW2009", CssDiagnosticSeverity.Warning,
                        $"@property 中未知的描述符 '{d.Name}'，已忽略。", d.NameRange);
                    break;
            }
        }

        // Both syntax and inherits are required.
        if (syntax == null || inherits == null)
        {
            InvalidAtRule($"@property {nameToken.Value} 缺少必需的 syntax 或 inherits 描述符，规则被丢弃。", range);
            return null;
        }

        // Only a universal '*' syntax may omit initial-value.
        if (initial == null && !syntax.IsUniversal)
        {
            InvalidAtRule($"@property {nameToken.Value} 的语法不是 \"*\" 时必须给出 initial-value，规则被丢弃。", range);
            return null;
        }

        if (initial != null && !syntax.IsValidInitialValue(initial))
        {
            InvalidAtRule($"@property {nameToken.Value} 的 initial-value 不符合语法 {syntax.Text} 或不是计算期独立的值"
                + "（不能含 em、视口单位或 var()），规则被丢弃。", range);
            return null;
        }

        // All descriptor declarations are kept on the rule, including unknown ones.
        return new CssPropertyRule(nameToken.Value, syntax, inherits.Value, initial, contents.Decls, range);
    }

    // ---- @counter-style：序言是计数器样式名；描述符交给 CounterStyleParser ----
    private CssRule? BuildCounterStyle(List<CssComponentValue> prelude, BlockResult? contents, SourceRange range)
    {
        if (contents == null)
        {
            InvalidAtRule("@counter-style 需要一个块，已丢弃。", range);
            return null;
        }

        var i = 0;
        SkipWs(prelude, ref i);
        // The first non-whitespace value is passed as the name token, or null when the prelude is
        // empty or the value is not a plain token.
        var name = Values.CounterStyleParser.CounterStyleName(i < prelude.Count ? prelude[i] as CssToken : null);
        // The index moves past the name slot even when no name was found; a null name rejects the
        // rule anyway.
        i++;
        SkipWs(prelude, ref i);

        // A value left after the name rejects the rule.
        if (name == null || i < prelude.Count)
        {
            InvalidAtRule("@counter-style 的序言必须是一个计数器样式名（不能是 none 或 CSS 全局关键字），规则被丢弃。", range);
            return null;
        }

        if (Values.CounterStyleParser.IsNonOverridable(name))
        {
            InvalidAtRule($"预定义计数器样式 {name} 不能被 @counter-style 重新定义，规则被丢弃。", range);
            return null;
        }

        // Descriptor validation reports into the diagnostics list, and the raw declarations are
        // stored as well.
        var style = Values.CounterStyleParser.Parse(name, contents.Decls, _d, range);

        return new CssCounterStyleRule(name, style, contents.Decls, range);
    }

    private ScopePrelude? ParseScopePrelude(List<CssComponentValue> prelude, CssStyleRule? parentStyle, SourceRange range)
    {
        // 序言是可选的 (起始选择器) 与可选的 to (结束选择器)；省略起始时沿用父样式规则的选择器。
        // 结束选择器相对于以起始选择器最大特异性构造的作用域根解析
        var i = 0;
        // Accepted shapes are '(start)', '(start) to (end)', 'to (end)' and an empty prelude.
        SkipWs(prelude, ref i);

        CssSimpleBlock? startBlock = null;
        if (i < prelude.Count && prelude[i] is CssSimpleBlock { Open: '(' } startBlock0)
        {
            startBlock = startBlock0;
            i++;
            SkipWs(prelude, ref i);
        }

        CssSimpleBlock? endBlock = null;
        // A 'to' must be followed by a parenthesized block, otherwise the prelude is invalid.
        if (i < prelude.Count && prelude[i] is CssToken { } toToken && toToken.IsIdent("to"))
        {
            i++;
            SkipWs(prelude, ref i);
            if (i >= prelude.Count || prelude[i] is not CssSimpleBlock { Open: '(' } endBlock0)
            {
                InvalidAtRule("@scope 的 to 之后需要括号中的选择器（例：@scope (.card) to (.content)），规则被丢弃。", range);
                return null;
            }

            endBlock = endBlock0;
            i++;
            SkipWs(prelude, ref i);
        }

        // Any leftover value, such as a second start block, rejects the prelude.
        if (i != prelude.Count)
        {
            InvalidAtRule("无效的 @scope 序言（应为 [(<scope-start>)]? [to (<scope-end>)]?），规则被丢弃。", range);
            return null;
        }

        var result = new ScopePrelude();

        // Start selectors are resolved relative to the parent's selectors when the @scope sits
        // inside a style rule.
        if (startBlock != null)
        {
            result.Start = SelectorParser.ParseRulePrelude(startBlock.Values,
                parentStyle?.Selectors, nested: parentStyle != null, _d,
                TrimmedRange(startBlock.Values, startBlock.Range.Start));
            if (result.Start == null)
            {
                return null;
            }
        }
        else if (parentStyle != null)
        {
            // An omitted start inside a style rule reuses the parent's selectors.
            result.Start = parentStyle.Selectors;
        }

        // The scope root takes the highest specificity of the start selectors, or zero when there
        // are none.
        var scopedStart = SelectorList.CreateScopeRoot(result.Start?.MaxSpecificity ?? Specificity.Zero);

        if (endBlock != null)
        {
            // End selectors are always parsed as nested, relative to the scope root.
            result.End = SelectorParser.ParseRulePrelude(endBlock.Values,
                scopedStart, nested: true, _d,
                TrimmedRange(endBlock.Values, endBlock.Range.Start));
            if (result.End == null)
            {
                return null;
            }
        }

        // The synthetic body rule has no prelude values and no parent, and its range is the
        // prelude span from the keyword to the '{'.
        result.Body = new CssStyleRule(Array.Empty<CssComponentValue>(), ":where(:scope)", scopedStart, null, range, range);
        return result;
    }

    private CssRule? BuildScope(List<CssComponentValue> prelude, BlockResult? contents,
        ScopePrelude? scope, CssSimpleBlock? rawBlock, SourceRange range)
    {
        // A raw block arrives here only when ParseScopePrelude has already failed and reported.
        if (rawBlock != null)
        {
            return null; // 序言无效，已在 ParseScopePrelude 中报错
        }

        if (contents == null || scope == null)
        {
            InvalidAtRule("@scope 需要一个块，已丢弃。", range);
            return null;
        }

        // 块内直接声明包装为以 :scope 规则为父的嵌套声明规则，置于子规则之前
        var children = contents.Rules;
        // Bare declarations are wrapped first so that they come before the child rules.
        if (contents.Decls.Count > 0)
        {
            var declarations = contents.Decls;
            children.Insert(0, new CssNestedDeclarationsRule(declarations, scope.Body!,
                new SourceRange(declarations[0].Range.Start, declarations[^1].Range.End)));
        }

        return new CssScopeRule(prelude, scope.Start, scope.End, children, range);
    }

    // @layer：语句形式至少一个层名，块形式至多一个层名；非法层名使规则被丢弃
    private CssRule? BuildLayer(List<CssComponentValue> prelude, BlockResult? contents,
        CssStyleRule? parentStyle, SourceRange range)
    {
        // '@layer a, b.c;' gives a statement with the names a and b.c, '@layer a, b { }' is
        // rejected, and '@layer { }' gives an anonymous layer block.
        var names = ParseLayerNames(prelude);
        if (names == null)
        {
            InvalidAtRule("无效的 @layer 名称：层名是用 '.' 连接的标识符，不能使用 CSS 全局关键字。规则被丢弃。", range);
            return null;
        }

        if (contents == null)
        {
            if (names.Count == 0)
            {
                InvalidAtRule("@layer 语句至少需要一个层名。", range);
                return null;
            }

            return new CssLayerStatementRule(names, range);
        }

        if (names.Count > 1)
        {
            InvalidAtRule("块形式的 @layer 只能有一个层名。", range);
            return null;
        }

        return new CssLayerBlockRule(names.Count == 1 ? names[0] : null, GroupRules(contents, parentStyle), range);
    }

    // 层名：标识符用 '.' 连接；逗号分隔多名，任一名无效则返回 null；空序言返回空列表
    private static List<string>? ParseLayerNames(List<CssComponentValue> prelude)
    {
        // A small state machine: needIdent expects an identifier next, hasIdent marks a name in
        // progress, sawToken marks any non-whitespace value, and gap marks whitespace inside a
        // name.
        var result = new List<string>();
        var current = new StringBuilder();
        var needIdent = true;
        var sawToken = false;
        var hasIdent = false;
        var gap = false; // 名内出现过空白，其后再见分隔符或标识符即形态错误
        for (var i = 0; i <= prelude.Count; i++)
        {
            var value = i < prelude.Count ? prelude[i] : null;
            // A comma or the end sentinel closes the current name.
            if (value is CssToken { Type: CssTokenType.Comma } || value == null)
            {
                if (!hasIdent || needIdent)
                {
                    // An empty or whitespace-only prelude returns an empty list. A dangling '.',
                    // as in 'a.', or an empty slot, as in ',' or 'a,', returns null.
                    return value == null && !sawToken ? result : null;
                }

                result.Add(current.ToString());
                current.Clear();
                hasIdent = false;
                needIdent = true;
                gap = false;
                continue;
            }

            if (value is CssToken { Type: CssTokenType.Whitespace })
            {
                // Whitespace matters only once a name has started; leading whitespace before a
                // name is ignored.
                if (hasIdent)
                {
                    gap = true;
                }

                continue;
            }

            sawToken = true;
            if (value is not CssToken token)
            {
                return null; // 函数、块不在 <layer-name> 语法内
            }

            if (needIdent)
            {
                // For 'a. b', the whitespace after 'a.' sets gap, so 'b' is rejected; 'a b' and 'a
                // .b' fail in the branch below.
                if (token.Type != CssTokenType.Ident || hasIdent && gap)
                {
                    return null;
                }

                // Only the first identifier of each name is checked, so 'initial' is rejected but
                // 'a.initial' passes.
                if (!hasIdent && IsCssWideKeyword(token.Value))
                {
                    return null;
                }

                current.Append(token.Value);
                hasIdent = true;
                needIdent = false;
            }
            else
            {
                if (!token.IsDelim('.') || gap)
                {
                    return null;
                }

                current.Append('.');
                needIdent = true;
            }
        }

        return result;
    }

    // CSS 全局关键字（initial, inherit, unset, revert, revert-layer, default）
    internal static bool IsCssWideKeyword(string ident)
    {
        // The comparison uses ASCII lowercase, so 'INHERIT' matches as well.
        var lower = CssSerializer.ToAsciiLower(ident);
        return lower is "initial" or "inherit" or "unset" or "revert" or "revert-layer" or "default";
    }

    // ---- @keyframes：序言是一个标识符（不能是 none 或 CSS 全局关键字）或字符串 ----
    private CssRule? BuildKeyframes(List<CssComponentValue> prelude, BlockResult? contents, SourceRange range)
    {
        if (contents == null)
        {
            InvalidAtRule("@keyframes 需要一个块，已丢弃。", range);
            return null;
        }

        // The name must be the only non-whitespace value; a second value or a non-token value
        // clears it and rejects the rule.
        CssToken? nameToken = null;
        foreach (var value in prelude)
        {
            if (value is CssToken { Type: CssTokenType.Whitespace })
            {
                continue;
            }

            if (nameToken == null && value is CssToken t)
            {
                nameToken = t;
            }
            else
            {
                nameToken = null;
                break;
            }
        }

        // A string is accepted as it is, but an identifier must not be 'none' or a CSS-wide
        // keyword.
        if (nameToken is { Type: CssTokenType.String } || (nameToken is { Type: CssTokenType.Ident } ident
            && !IsCssWideKeyword(ident.Value) && !ident.IsIdent("none")))
        {
            var keyframes = new List<CssKeyframeRule>(contents.Rules.Count);
            // Only keyframe rules are kept from the block, in source order.
            foreach (var rule in contents.Rules)
            {
                if (rule is CssKeyframeRule kf)
                {
                    keyframes.Add(kf);
                }
            }

            return new CssKeyframesRule(nameToken.Value, keyframes, range);
        }

        InvalidAtRule("无效的 @keyframes 名称：需要一个标识符（不能是 none 或 CSS 全局关键字）或字符串。规则被丢弃。", range);
        return null;
    }

    private CssRule? BuildFontFace(List<CssComponentValue> prelude, BlockResult? contents, SourceRange range)
    {
        if (contents == null)
        {
            InvalidAtRule("@font-face 需要一个块，已丢弃。", range);
            return null;
        }

        // Any value other than whitespace in the prelude rejects the rule.
        foreach (var value in prelude)
        {
            if (value is not CssToken { Type: CssTokenType.Whitespace })
            {
                InvalidAtRule("@font-face 不接受序言，规则被丢弃。", range);
                return null;
            }
        }

        return new CssFontFaceRule(contents.Decls, range);
    }

    // @import：prelude 为 <string> | url(<string>)，后跟可选的 layer / layer(<name>)、
    // 可选的 supports(<条件>) 与媒体查询列表；不能带块
    private CssRule? BuildImport(List<CssComponentValue> prelude, CssSimpleBlock? block, SourceRange range)
    {
        // A block on @import is rejected here and not at placement time.
        if (block != null)
        {
            InvalidAtRule("@import 不能带块，规则被丢弃。", range);
            return null;
        }

        var i = 0;
        SkipWs(prelude, ref i);
        string? url = null;
        if (i < prelude.Count)
        {
            switch (prelude[i])
            {
                // A quoted string or an unquoted url(...) token supplies the address directly.
                case CssToken { Type: CssTokenType.String or CssTokenType.Url } t:
                    url = t.Value;
                    break;
                // A url() function is accepted only when its arguments are exactly one string with
                // optional whitespace around it.
                case CssFunction { } f when CssSerializer.EqualsIgnoreAsciiCase(f.Name, "url"):
                {
                    var j = 0;
                    SkipWs(f.Arguments, ref j);
                    if (j < f.Arguments.Count && f.Arguments[j] is CssToken { Type: CssTokenType.String } s)
                    {
                        j++;
                        SkipWs(f.Arguments, ref j);
                        if (j == f.Arguments.Count)
                        {
                            url = s.Value;
                        }
                    }

                    break;
                }
            }
        }

        if (url == null)
        {
            InvalidAtRule("@import 需要一个字符串或 url() 作为地址，规则被丢弃。", range);
            return null;
        }

        // This is safe because a non-null url means a value existed at this index.
        i++; // 跳过地址

        SkipWs(prelude, ref i);
        var layer = false;
        string? layerName = null;
        if (i < prelude.Count)
        {
            switch (prelude[i])
            {
                // layer / layer(<layer-name>)；layer() 内需要恰好一个合法层名
                case CssToken ident when ident.IsIdent("layer"):
                    layer = true;
                    i++;
                    SkipWs(prelude, ref i);
                    break;
                case CssFunction { } layerFn when CssSerializer.EqualsIgnoreAsciiCase(layerFn.Name, "layer"):
                {
                    // layer() arguments follow the same name rules, so 'layer(a.b)' gives a.b
                    // while 'layer()' and 'layer(a, b)' are rejected.
                    var innerNames = ParseLayerNames(new List<CssComponentValue>(layerFn.Arguments));
                    if (innerNames == null || innerNames.Count != 1)
                    {
                        InvalidAtRule("@import 的 layer() 中需要恰好一个层名，规则被丢弃。", range);
                        return null;
                    }

                    layer = true;
                    layerName = innerNames[0];
                    i++;
                    SkipWs(prelude, ref i);
                    break;
                }
            }
        }

        // supports(<条件>)：条件不能直接求值时，按加括号后的形式再求值一次
        string? supportsText = null;
        var supportsMatches = true; // 无 supports() 时为无条件导入
        if (i < prelude.Count && prelude[i] is CssFunction fn && CssSerializer.EqualsIgnoreAsciiCase(fn.Name, "supports"))
        {
            supportsText = CssComponentValue.ToCss(fn.Arguments).Trim();
            // If the arguments do not evaluate as a condition, they are wrapped in a synthetic '('
            // block and evaluated again; a second null counts as not matching through the == true
            // check.
            var matched = SupportsCondition.Evaluate(fn.Arguments, 0);
            supportsMatches = matched ?? SupportsCondition.Evaluate(
                new[] { new CssSimpleBlock('(', fn.Arguments, fn.Range, true) }, 0) == true;
            i++;
        }

        // The capacity clamps i to the prelude length, so it is never negative.
        var rest = new List<CssComponentValue>(Math.Max(prelude.Count - Math.Min(i, prelude.Count), 0));
        for (; i < prelude.Count; i++)
        {
            rest.Add(prelude[i]);
        }

        // Whatever remains is parsed as a media query list, which is empty when nothing follows.
        var media = MediaQueryParser.Parse(rest, _d);
        return new CssImportRule(url, layer, layerName, supportsText, media, range)
        {
            SupportsMatches = supportsMatches,
        };
    }

    // ---- 小工具 ---------------------------------------------------------
    private static void SkipWs(IReadOnlyList<CssComponentValue> list, ref int i)
    {
        // Stops at the first non-whitespace value or at the end, leaving the index there.
        while (i < list.Count && list[i] is CssToken { Type: CssTokenType.Whitespace })
        {
            i++;
        }
    }

    /// <summary>
    /// An end before the start collapses to a zero-width range at the start.
    /// </summary>
    private static SourceRange Span(SourcePosition start, SourcePosition end) =>
        new(start, end.Offset >= start.Offset ? end : start);

    /// <summary>
    /// For [ws, a, ws, b, ws] the range runs from a's start to b's end; an empty or all-whitespace
    /// list gives a zero-width range at the fallback position.
    /// </summary>
    private static SourceRange TrimmedRange(IReadOnlyList<CssComponentValue> values, SourcePosition fallback)
    {
        var start = 0;
        var end = values.Count - 1;
        while (start <= end && values[start] is CssToken { Type: CssTokenType.Whitespace })
        {
            start++;
        }

        while (start <= end && values[end] is CssToken { Type: CssTokenType.Whitespace })
        {
            end--;
        }

        return start > end ? new SourceRange(fallback, fallback) : new SourceRange(values[start].Range.Start, values[end].Range.End);
    }
}
