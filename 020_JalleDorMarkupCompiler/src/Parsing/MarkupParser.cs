/*
 * Turns the text of a markup component into a tree of text, elements, fragments, comments,
 * expressions, control-flow blocks, directives, `@code` blocks and style blocks. `ParseDocument`
 * calls `ParseNode` repeatedly, which dispatches on `<` and `@`. Markup recurses through
 * `ParseChildren`, and brace bodies go through `ParseCodeNodes`, which hands statement-start `<`
 * and `@` back to the markup parsers. All parsers share the cursor `_pos`, a depth counter capped
 * at `MaxNesting`, and `_openTags`, a stack of open tag names pushed and popped in pairs around
 * each body. The main loops step one character whenever a step consumed nothing. Bracket matching
 * goes through one `DelimiterMatcher`, while `LineEnd` and `BraceInLine` cache their last answer.
 */
using System;

using System.Collections.Generic;

using JalleDor.Markup.Compiler.Syntax;

namespace JalleDor.Markup.Compiler.Parsing;

/// <summary>可用声明性标记编写的 Razor 风格 UI 组件的语法分析器。</summary>
/// <remarks>
/// <para>将文本按三段词法解析：外层为 <b>UI 标记</b>，<c>@name</c> / <c>@(e)</c> / <c>@{ }</c> 之内为 <b>C#（语句形态）</b>，
/// C# 里的 <c>&lt;</c> 可以开始内嵌标记；指令与 <c>@code</c> 以字面量 C# 捕获，组件的编译由宿主做。</para>
/// <para>不变式：分析器绝不抛出异常 —— 任何格式错误都转为诊断。</para>
/// </remarks>
internal sealed class MarkupParser
{
    /// <summary>
    /// Depth budget shared by all recursive parsers. Elements, fragments and `@:` lines each cost
    /// one level, and brace bodies and switch bodies cost `CodeBodyWeight`. Once the budget is
    /// exceeded, `TooDeep` turns the rest of the text into one text node.
    /// </summary>
    internal const int MaxNesting = 200;
    private const int CodeBodyWeight = 3;
    private readonly SourceText _source;
    private readonly string _s;
    private readonly DiagnosticBag _diag;
    private readonly DelimiterMatcher _matcher;
    /// <summary>
    /// Shared read position into `_s`; each parse method leaves it just past what it consumed.
    /// </summary>
    private int _pos;
    /// <summary>
    /// Current depth; every increment is paired with a decrement after the nested parse returns, so
    /// it is zero again at top level.
    /// </summary>
    private int _nesting;
    /// <summary>
    /// Set by `ParseDocument` once a top-level node counts as content under `IsContent`;
    /// `ParseDirective` then reports any known directive that comes after it.
    /// </summary>
    private bool _topSeenContent;
    /// <summary>
    /// Allocated on first full-length quoted-value scan, one byte per position plus one. Bit 0b01
    /// marks positions where a double-quoted scan to end of text found no closing quote, and 0b10
    /// does the same for single quotes.
    /// </summary>
    private byte[] _valueScanFailed;
    /// <summary>
    /// `FindTypeArgsClose` gives up after this many characters from the opening `&lt;`.
    /// </summary>
    private const int MaxTypeArgumentsScan = 1024;
    /// <summary>
    /// Ordinal, case-sensitive lookup in `UnsupportedDirectiveNames`, so `Page` does not match
    /// `page`.
    /// </summary>
    internal static bool IsUnsupportedDirectiveName(string name) => UnsupportedDirectiveNames.Contains(name);
    /// <summary>
    /// Read by `IsOpenInSegment`, to decide whether an end tag belongs to an outer element, and by
    /// `ParseStyle`, to detect an enclosing `svg`.
    /// </summary>
    private readonly List<string> _openTags = new();   // 打开的元素名；片段记作 ""，语句流边界记作 null
    private int _implicitEnd = -1;               // 最近一个隐式表达式的结束位（紧随其后的 @ 不按邮箱处理）
    private int _lineEndFrom = -1, _lineEnd = -1; // LineEnd 的缓存
    private int _braceFrom = -1, _braceLineEnd = -1, _brace = -1; // BraceInLine 的缓存

    public MarkupParser(SourceText source, DiagnosticBag diagnostics)
    {
        _source = source;
        _s = source.Text;
        _diag = diagnostics;
        // One matcher for the whole text; `FindClose` delegates every bracket lookup to it.
        _matcher = new DelimiterMatcher(_s, memoize: true);
    }

    public DocumentSyntax ParseDocument()
    {
        var nodes = new List<SyntaxNode>();
        while (_pos < _s.Length)
        {
            var before = _pos;
            var c0 = nodes.Count;
            ParseNode(nodes, Context.TopLevel);
            // Only nodes added by this step are examined, starting at `c0`. After `<p>` or a
            // non-blank text node, any later `@using` is reported as misplaced, while blank lines
            // and comments before it are not.
            for (var i = c0; i < nodes.Count; i++) if (IsContent(nodes[i])) _topSeenContent = true;
            if (_pos == before) _pos++; // 任何情况都推进，杜绝死循环
        }
        return new DocumentSyntax(new TextSpan(0, _s.Length), nodes);
    }

    /// <summary>
    /// Directives, comments and whitespace-only text do not count as content, so they may precede
    /// directives without triggering the ordering error.
    /// </summary>
    private static bool IsContent(SyntaxNode n) => n switch
    {
        DirectiveSyntax => false,
        CommentSyntax => false,
        TextSyntax t => !IsWhitespace(t.Text),
        _ => true,
    };

    // ---------------------------------------------------------------- 节点 ----------------------------------------------------------------

    private void ParseNode(List<SyntaxNode> into, Context ctx)
    {
        // Dispatch works on the current character and the next one. `</` is a stray end tag, `<>`
        // a fragment, `<` plus a letter or `_` an element or style, and `<!--` an HTML comment.
        // Any other `<` is reported and kept as a one-character text node, so parsing continues.
        var c = _s[_pos];
        var c1 = Peek(1);
        switch (c)
        {
            case '<':
                switch (c1)
                {
                    case '/':
                        ParseStrayEndTag();
                        break;
                    case '>':
                        into.Add(ParseFragment());
                        break;
                    default:
                        if (IsTagNameStart(c1)) into.Add(ParseElementOrStyle());
                        else if (IsHtmlCommentStart(_pos)) into.Add(ParseHtmlComment());
                        else
                        {
                            var start = _pos++;
                            _diag.Error("AW4001", new TextSpan(start, 1), "无法识别的 <；字面量 < 请写作 &lt;");
                            into.Add(new TextSyntax(new TextSpan(start, 1), "<", "<"));
                        }
                        break;
                }
                break;
            // `@@` and email-like `@` fall through to `ParseText`, which keeps them inside the
            // text.
            case '@' when c1 != '@' && !IsEmailAt(_pos):
                ParseAt(into, ctx);
                break;
            default:
                ParseText(into, ctx);
                break;
        }
    }

    /// <summary>纯文本，到 <c>&lt;</c>、作为进入点的 <c>@</c> 或（行级文本中）行末为止。</summary>
    private void ParseText(List<SyntaxNode> into, Context ctx)
    {
        // Stops before `<`, before an `@` that starts code, and, in `LineText` context, before a
        // line break, which is left for `ParseLineText`. For example, `a@@b` is consumed as one
        // four-character node.
        var start = _pos;
        while (_pos < _s.Length)
        {
            var c = _s[_pos];
            if (c == '<') break;
            if (ctx == Context.LineText && (c == '\n' || c == '\r')) break;
            if (c == '@')
            {
                if (Peek(1) == '@') { _pos += 2; continue; }               // @@ 是字面量整体，整体吃掉
                // 邮箱 @（规则见 IsEmailAt）留在文本里；其它 @ 一律当进入点
                if (!IsEmailAt(_pos)) break;
            }
            _pos++;
        }

        // No node is produced when nothing was consumed; the caller's progress check then advances
        // the cursor.
        if (_pos == start) return;
        var raw = _s.Substring(start, _pos - start);
        // The node keeps the raw slice together with its entity-decoded form from
        // `Entities.Decode`.
        into.Add(new TextSyntax(TextSpan.FromBounds(start, _pos), raw, Entities.Decode(raw, true)));
    }

    /// <summary>邮箱判定：<c>@</c> 前一个字符是字母或数字（且不是紧接在隐式表达式之后），后面紧跟标识符首字符。</summary>
    private bool IsEmailAt(int at) => at > 0 && at != _implicitEnd && char.IsLetterOrDigit(_s[at - 1]) && IsIdentStart(PeekAt(at + 1));

    /// <summary>
    /// Dispatches on the character after `@`: `*` comment, `(` explicit expression, `{` statement
    /// block, `:` line text, otherwise a keyword, directive or implicit expression. Anything that
    /// is not an identifier start is reported and emitted as a literal `@`.
    /// </summary>
    private void ParseAt(List<SyntaxNode> into, Context ctx)
    {
        var start = _pos;
        var c1 = Peek(1);
        switch (c1)
        {
            case '*':
                into.Add(ParseComment());
                break;
            case '(':
                into.Add(ParseExplicitExpression());
                break;
            case '{':
                into.Add(ParseStatementBlock());
                break;
            case ':':
                into.Add(ParseLineText());
                break;
            default:
                if (!IsIdentStart(c1))
                {
                    _pos++;
                    _diag.Error("AW4006", new TextSpan(start, 1), "@ 之后应为标识符、( 或 {；字面量 @ 请写作 @@");
                    into.Add(new TextSyntax(new TextSpan(start, 1), "@", "@"));
                    break;
                }

                // The whole identifier is read, so `@iffy` yields `iffy` and becomes an implicit
                // expression, not an `if`.
                var word = ReadIdentifierAt(start + 1);
                switch (word)
                {
                    case "if": into.Add(ParseIf()); break;
                    case "foreach": into.Add(ParseLoop(LoopKind.Foreach, word)); break;
                    case "for": into.Add(ParseLoop(LoopKind.For, word)); break;
                    case "while": into.Add(ParseLoop(LoopKind.While, word)); break;
                    case "switch": into.Add(ParseSwitch()); break;
                    case "code": into.Add(ParseCodeBlock()); break;
                    case "else":
                        // if 的体消费整段 if/else if/else 链；走到这里的 else 必然没有配对的 if
                        _pos = start + 5;
                        _diag.Error("AW4007", new TextSpan(start, 5), "else 没有对应的 @if（else 应紧跟在 @if 的 } 之后）");
                        into.Add(new TextSyntax(new TextSpan(start, 5), "@else", "@else"));
                        break;
                    default:
                        if (DirectiveNames.Contains(word))
                        {
                            into.Add(ParseDirective(word));
                        }
                        else if (ctx == Context.TopLevel && _nesting == 0
                            && UnsupportedDirectiveNames.Contains(word) && CSharpScanner.IsAtLineStart(_s, start)
                            && IsBlankOrEol(start + 1 + word.Length))
                        {
                            // 不支持的 Razor 指令（@page/@inject/@layout 等）：仅在顶层行首、关键字后只有空白或换行时按指令处理并报告
                            into.Add(ParseDirective(word));
                        }
                        else
                        {
                            into.Add(ParseImplicitExpression());
                        }
                        break;
                }
                break;
        }
    }

    /// <summary><c>at</c> 处是空白、换行或文本尽头。</summary>
    private bool IsBlankOrEol(int at) => PeekAt(at) is '\0' or ' ' or '\t' or '\r' or '\n';

    /// <summary>注释 @* … *@。</summary>
    private CommentSyntax ParseComment()
    {
        // The search for `*@` starts after the opening `@*`, so `@**@` is an empty, closed
        // comment. Without a terminator the rest of the text becomes the comment, marked as not
        // closed.
        var start = _pos;
        var end = _s.IndexOf("*@", start + 2, StringComparison.Ordinal);
        if (end < 0)
        {
            _diag.Error("AW4006", new TextSpan(start, 2), "注释 @* 缺少配对的 *@");
            _pos = _s.Length;
            return new CommentSyntax(TextSpan.FromBounds(start, _pos), _s.Substring(start + 2), false);
        }
        _pos = end + 2;
        return new CommentSyntax(TextSpan.FromBounds(start, _pos), _s.Substring(start + 2, end - start - 2), true);
    }

    private bool IsHtmlCommentStart(int at) =>
        PeekAt(at) == '<' && PeekAt(at + 1) == '!' && PeekAt(at + 2) == '-' && PeekAt(at + 3) == '-';

    /// <summary>
    /// The bodies `&lt;!--&gt;` and `&lt;!---&gt;` are accepted as closed, empty comments.
    /// Otherwise the first `--` followed by `&gt;` or `!&gt;` ends the comment, and any other `--`
    /// is passed over.
    /// </summary>
    private CommentSyntax ParseHtmlComment()
    {
        var start = _pos;
        var bodyStart = start + 4;

        if (PeekAt(bodyStart) == '>' ||
            (PeekAt(bodyStart) == '-' && PeekAt(bodyStart + 1) == '>'))
        {
            _pos = PeekAt(bodyStart) == '>' ? bodyStart + 1 : bodyStart + 2;
            return new CommentSyntax(TextSpan.FromBounds(start, _pos), "", true, isHtml: true);
        }

        // The search resumes one character after each `--`, so overlapping dashes are tried. In
        // `<!-- a --->` the first `--` is followed by `-`, the next one by `>`, and the body is `
        // a -`.
        for (var search = _s.IndexOf("--", bodyStart, StringComparison.Ordinal); search >= 0; search = _s.IndexOf("--", search + 1, StringComparison.Ordinal))
        {
            var end = PeekAt(search + 2) == '>' ? search + 3 :
                      PeekAt(search + 2) == '!' && PeekAt(search + 3) == '>' ? search + 4 :
                      -1;
            if (end < 0) continue;

            _pos = end;
            return new CommentSyntax(TextSpan.FromBounds(start, _pos), _s.Substring(bodyStart, search - bodyStart), true, isHtml: true);
        }

        _diag.Error("AW4006", new TextSpan(start, 4), "注释 <!-- 缺少配对的 -->");
        _pos = _s.Length;
        return new CommentSyntax(TextSpan.FromBounds(start, _pos), _s.Substring(bodyStart), false, isHtml: true);
    }

    /// <summary>显式表达式 @( … )（括号配对由词法分析担保）。</summary>
    private ExpressionSyntax ParseExplicitExpression()
    {
        // Indices: `start` is the `@` and `open` is the `(`. When the parenthesis is unmatched,
        // the expression runs to the end of the line and the cursor continues from there.
        var start = _pos;                  // @
        var open = _pos + 1;               // (
        var close = FindClose(open);

        int innerEnd, next;
        if (close < 0)
        {
            _diag.Error("AW4006", new TextSpan(start, 2), "@( 缺少配对的 )");
            innerEnd = next = LineEnd(open + 1);
        }
        else
        {
            innerEnd = close;
            next = close + 1;
            // Whitespace-only contents such as `@( )` are reported, but a node is still returned.
            if (IsWhitespace(_s, open + 1, innerEnd)) _diag.Error("AW4006", TextSpan.FromBounds(start, next), "@( ) 中的表达式为空");
        }

        _pos = next;
        var inner = TextSpan.FromBounds(open + 1, innerEnd);
        return new ExpressionSyntax(TextSpan.FromBounds(start, next), _source.ToString(inner), inner, isExplicit: true, isIncompleteMemberAccess: false);
    }

    /// <summary>
    /// 隐式表达式：<c>@name</c> / <c>@obj.Member</c> / <c>@obj.M(args)</c> / <c>@arr[i]</c> / <c>@a.B(x)[0].C</c>。
    /// 吃掉成员访问链与配对括号；不含运算符，需要运算符请用显式形式。
    /// </summary>
    private ExpressionSyntax ParseImplicitExpression()
    {
        // Reads an identifier followed by any number of member accesses and bracketed argument or
        // index lists. It stops at the first other character, so `@a + b` yields just `a`.
        var start = _pos;                  // @
        var i = start + 1;
        i = SkipIdentifier(i);

        var usesMemberAccess = false;
        TextSpan? question = null;
        while (i < _s.Length)
        {
            var c = _s[i];

            // 成员访问：. ?. 后面紧跟标识符（数字不是合法的 C# 成员名，小数 1.5 保持不动）
            if (c == '.' && IsIdentStart(PeekAt(i + 1))) { i = SkipIdentifier(i + 1); continue; }
            if (c == '?' && PeekAt(i + 1) == '.' && IsIdentStart(PeekAt(i + 2))) { i = SkipIdentifier(i + 2); continue; }
            // A `!` followed by `.` or `[` is taken as part of the chain, as in `@x!.Y`.
            if (c == '!' && (PeekAt(i + 1) == '.' || PeekAt(i + 1) == '[')) { i++; continue; }
            // A `.` or `?.` not followed by an identifier is still consumed. For `@name.` at the
            // end of a sentence the expression text becomes `name.`, flagged incomplete, with the
            // span pointing at the first such dot.
            if (c == '.' || (c == '?' && PeekAt(i + 1) == '.'))
            {
                var at = c == '.' ? i : i + 1;
                usesMemberAccess = true;
                question ??= new TextSpan(at, 1);
                i = at + 1;
                continue;
            }

            // 配对括号：调用参数 / 下标
            if (c is '(' or '[')
            {
                // Brackets are matched through `FindClose`, so `@M(a, (b))[0]` is consumed whole.
                // When a bracket is unmatched, the expression is cut at `ExpressionRecoveryEnd`
                // and the chain stops.
                var close = FindClose(i);
                if (close < 0)
                {
                    _diag.Error("AW4006", new TextSpan(i, 1), $"表达式中的 {c} 缺少配对的 {(c == '(' ? ')' : ']')}");
                    i = ExpressionRecoveryEnd(i + 1);
                    break;
                }

                i = close + 1;
                continue;
            }

            break;
        }

        // `_implicitEnd` makes an `@` right after this expression start a new expression, as
        // `IsEmailAt` checks.
        _pos = i; _implicitEnd = i;
        var inner = TextSpan.FromBounds(start + 1, i);
        return new ExpressionSyntax(TextSpan.FromBounds(start, i), _source.ToString(inner), inner, isExplicit: false, isIncompleteMemberAccess: usesMemberAccess, incompleteMemberAccessSpan: question);
    }

    /// <summary>缺少配对括号时找到可恢复的位置，避免吞掉同一行的普通文本。</summary>
    private int ExpressionRecoveryEnd(int from)
    {
        // Recovery stops at a `}` or at the start of a tag within the line, else at line end. For
        // `@Foo(bar <b>x</b>` the expression ends just before `<b>`.
        var lineEnd = LineEnd(from);
        for (var i = from; i < lineEnd; i++)
        {
            var c = _s[i];
            if (c == '}') return i;
            if (c == '<' && (PeekAt(i + 1) == '>' || PeekAt(i + 1) == '/' || IsTagNameStart(PeekAt(i + 1)))) return i;
        }

        return lineEnd;
    }

    /// <summary>行级文本 @: …，到行末为止。</summary>
    private SyntaxNode ParseLineText()
    {
        // Parses `@:` content in `LineText` context up to, but not including, the line break,
        // which stays for the enclosing parser. The line costs one nesting level.
        var start = _pos;
        if (_nesting >= MaxNesting) return TooDeep(start);
        _pos += 2;
        var children = new List<SyntaxNode>();
        _nesting++;
        while (_pos < _s.Length && _s[_pos] != '\n' && _s[_pos] != '\r')
        {
            var before = _pos;
            ParseNode(children, Context.LineText);
            if (_pos == before) _pos++;
        }
        _nesting--;
        return new LineTextSyntax(TextSpan.FromBounds(start, _pos), children);
    }

    /// <summary>
    /// 指令：取到行末；<c>@attribute</c> 的 <c>[ … ]</c> 取到配对的 <c>]</c>，未知指令可带 <c>{ … }</c> 体。
    /// 尾随 <c>;</c> 不属于本体并被裁掉（未知指令除外）。
    /// </summary>
    private DirectiveSyntax ParseDirective(string word)
    {
        // The keyword span covers `@` plus the word. The body starts after spaces and tabs on the
        // same line, so a directive never takes its argument from a following line, except for
        // unknown-directive braces.
        var start = _pos;
        var keyword = new TextSpan(start, 1 + word.Length);

        var kind = word switch
        {
            "using" => DirectiveKind.Using,
            "namespace" => DirectiveKind.Namespace,
            "inherits" => DirectiveKind.Inherits,
            "implements" => DirectiveKind.Implements,
            "typeparam" => DirectiveKind.TypeParam,
            "attribute" => DirectiveKind.Attribute,
            _ => DirectiveKind.Unknown,
        };

        _pos = keyword.End;
        while (_pos < _s.Length && (_s[_pos] == ' ' || _s[_pos] == '\t')) _pos++;
        var bodyStart = _pos;
        var lineEnd = LineEnd(_pos);

        // @attribute [ … ]：取到配对的 ]
        if (kind == DirectiveKind.Attribute && Peek(0) == '[')
        {
            var close = FindClose(_pos);
            if (close < 0)
            {
                _diag.Error("AW4006", new TextSpan(_pos, 1), "@attribute 的 [ 缺少配对的 ]");
                _pos = lineEnd;
            }
            else _pos = close + 1;
        }
        else if (kind == DirectiveKind.Unknown)
        {
            // 本行或下一行开头的 { 开始指令体，取到配对的 }；没有 { 就只取到行尾
            var brace = BraceInLine(_pos);
            if (brace < 0 && lineEnd < _s.Length)
            {
                var at = SkipWhitespace(lineEnd);
                if (at < _s.Length && _s[at] == '{') brace = at;
            }
            var close = brace >= 0 ? FindClose(brace) : -1;
            _pos = close >= 0 ? close + 1 : lineEnd;
        }
        else
        {
            _pos = lineEnd;
        }

        // Trailing whitespace is trimmed, then, for known kinds, one trailing `;` and the
        // whitespace before it. `@using System.Linq;  ` gives the body `System.Linq`.
        var bodyEnd = _pos;
        while (bodyEnd > bodyStart && char.IsWhiteSpace(_s[bodyEnd - 1])) bodyEnd--;
        if (kind != DirectiveKind.Unknown && bodyEnd > bodyStart && _s[bodyEnd - 1] == ';')
        {
            bodyEnd--;
            while (bodyEnd > bodyStart && char.IsWhiteSpace(_s[bodyEnd - 1])) bodyEnd--;
        }

        var bodySpan = TextSpan.FromBounds(bodyStart, bodyEnd);
        var body = _source.ToString(bodySpan);
        var span = TextSpan.FromBounds(start, _pos);

        // Unknown kinds are always reported. Known kinds are reported when their body is empty,
        // when nested, or after top-level content has been seen, yet still produce a node.
        if (kind == DirectiveKind.Unknown)
        {
            _diag.Error("AW4007", keyword, "不支持的指令 @" + word);
        }
        else if (body.Length == 0)
        {
            _diag.Error("AW4007", keyword, $"指令 @{word} 缺少参数");
        }

        if (kind != DirectiveKind.Unknown)
        {
            if (_nesting > 0) _diag.Error("AW4007", keyword, $"指令 @{word} 只能出现在文件顶层");
            else if (_topSeenContent) _diag.Error("AW4007", keyword, $"指令 @{word} 必须位于文件开头（标记、@code 与 <style> 之前）");
        }
        return new DirectiveSyntax(span, kind, word, keyword, body, bodySpan);
    }

    /// <summary>
    /// <c>@code { … }</c>：字面量 C#，源码逐字保留；不扫描其中的标记。
    /// </summary>
    private CodeBlockSyntax ParseCodeBlock()
    {
        // The keyword span is the five characters of `@code`. Whitespace, including line breaks,
        // may separate it from `{`. The body between the braces is kept verbatim, and no markup or
        // `@` inside is examined.
        var start = _pos;
        var keyword = new TextSpan(start, 5);
        if (_nesting > 0) _diag.Error("AW4007", keyword, "@code 只能出现在文件顶层");

        var after = SkipWhitespace(start + 5);
        if (PeekAt(after) != '{')
        {
            _diag.Error("AW4006", keyword, "@code 之后应为 {");
            _pos = start + 5;
            return new CodeBlockSyntax(keyword, "", new TextSpan(_pos, 0), isClosed: false);
        }

        var close = FindClose(after);
        if (close < 0)
        {
            _diag.Error("AW4006", new TextSpan(after, 1), "@code 的 { 缺少配对的 }");
            _pos = _s.Length;
            var bodyTail = TextSpan.FromBounds(after + 1, _pos);
            return new CodeBlockSyntax(TextSpan.FromBounds(start, _pos), _source.ToString(bodyTail), bodyTail, isClosed: false);
        }

        _pos = close + 1;
        var body = TextSpan.FromBounds(after + 1, close);
        return new CodeBlockSyntax(TextSpan.FromBounds(start, _pos), _source.ToString(body), body, isClosed: true);
    }

    // ------------------------------------------------------------ 元素 / 样式 ------------------------------------------------------------

    private SyntaxNode ParseElementOrStyle()
    {
        // `style` is handed to `ParseStyle` before the depth check.
        var start = _pos;                  // <
        var nameStart = start + 1;
        var nameEnd = SkipTagName(nameStart);
        var name = _s.Substring(nameStart, nameEnd - nameStart);
        var nameSpan = TextSpan.FromBounds(nameStart, nameEnd);

        if (name == "style") return ParseStyle(start, nameSpan);

        if (_nesting >= MaxNesting) return TooDeep(start);

        _pos = nameEnd;

        string? typeArgs = null;
        TextSpan? typeArgsSpan = null;
        // Type arguments are read only when `ElementSyntax.Classify` says component and `<`
        // immediately follows the name. `<Grid<TItem> Items=...>` yields `TItem`.
        if (ElementSyntax.Classify(name) == ElementKind.Component && Peek(0) == '<')
        {
            var outerLt = _pos;
            var typeArgsClose = FindTypeArgsClose(outerLt);
            if (typeArgsClose < 0)
            {
                _diag.Error("AW4001", new TextSpan(outerLt, 1), $"<{name}< 的类型实参缺少配对的 >");
                _pos = outerLt + 1;
                // An unmatched type-argument list ends the element right after the inner `<`, with
                // no attributes; the remainder is reparsed as ordinary content.
                return new IncompleteElementSyntax(TextSpan.FromBounds(start, _pos), name, nameSpan, Array.Empty<AttributeSyntax>(), new TextSpan(outerLt, 1));
            }

            typeArgsSpan = TextSpan.FromBounds(outerLt + 1, typeArgsClose);
            typeArgs = _s.Substring(outerLt + 1, typeArgsClose - outerLt - 1).Trim();
            _pos = typeArgsClose + 1;
        }

        var attributes = ParseAttributes(out var tagEnd);
        // The open-tag span runs from `<` through the consumed `>` or `/>`.
        var openTag = TextSpan.FromBounds(start, _pos);

        if (tagEnd == TagEnd.Missing)
        {
            _diag.Error("AW4001", nameSpan, $"开始标签 <{name}> 缺少 > 或 />");
            return new IncompleteElementSyntax(openTag, name, nameSpan, attributes, new TextSpan(_pos, 0));
        }

        if (tagEnd == TagEnd.SelfClose)
        {
            return new ElementSyntax(openTag, name, nameSpan, typeArgs, attributes,
                Array.Empty<SyntaxNode>(), isSelfClosing: true, openTag, null, typeArgsSpan);
        }

        // <img> / <input> 是空元素：容忍紧随的同名结束标签，否则按自闭合处理并报告
        if (IsVoidLike(name))
        {
            var ws = SkipWhitespace(_pos);
            if (PeekAt(ws) == '<' && PeekAt(ws + 1) == '/')
            {
                ReadEndTag(ws, out var endName, out var endEnd, out var endWellFormed, out var endSpan);
                if (endName == name && endWellFormed)
                {
                    _pos = endEnd;
                    return new ElementSyntax(TextSpan.FromBounds(start, endEnd), name, nameSpan, typeArgs, attributes,
                        Array.Empty<SyntaxNode>(), false, openTag, TextSpan.FromBounds(ws, endEnd), typeArgsSpan, endSpan);
                }
            }
            if (tagEnd == TagEnd.Open)
                _diag.Error("AW4001", nameSpan, $"<{name}> 是空元素，请写作 <{name} />");
            return new ElementSyntax(openTag, name, nameSpan, typeArgs, attributes,
                Array.Empty<SyntaxNode>(), isSelfClosing: true, openTag, null, typeArgsSpan);
        }

        // The name is pushed and depth raised only for the duration of `ParseChildren`, then both
        // are undone in reverse order. The cursor is left after the end tag or wherever the
        // children stopped.
        var children = new List<SyntaxNode>();
        _nesting++;
        _openTags.Add(name);
        var close = ParseChildren(children, name, out var endTagSpan);
        _openTags.RemoveAt(_openTags.Count - 1);
        _nesting--;

        // With a null `close`, the element is still returned with its children so far, and the
        // missing end tag is reported.
        if (close == null) _diag.Error("AW4001", nameSpan, $"元素 <{name}> 缺少结束标签 </{name}>");

        return new ElementSyntax(TextSpan.FromBounds(start, _pos), name, nameSpan, typeArgs, attributes, children,
            isSelfClosing: false, openTag, close, typeArgsSpan, endTagSpan);
    }

    /// <summary>片段 <c>&lt;&gt; … &lt;/&gt;</c>。</summary>
    private SyntaxNode ParseFragment()
    {
        // Fragments push `""` onto `_openTags`; a matching end tag is `</>`.
        var start = _pos;
        if (_nesting >= MaxNesting) return TooDeep(start);
        _pos += 2;                         // <>
        var keyword = new TextSpan(start, 2);

        var children = new List<SyntaxNode>();
        _nesting++;
        _openTags.Add("");
        var close = ParseChildren(children, "", out _);
        _openTags.RemoveAt(_openTags.Count - 1);
        _nesting--;

        if (close == null) _diag.Error("AW4001", keyword, "片段 <> 缺少结束标签 </>");
        return new FragmentSyntax(TextSpan.FromBounds(start, _pos), children, keyword, close);
    }

    /// <summary>解析子节点，遇到与 <paramref name="closeName"/> 匹配的结束标签时返回它并停下。</summary>
    private TextSpan? ParseChildren(List<SyntaxNode> children, string closeName, out TextSpan? endTagNameSpan)
    {
        // Parses children until an end tag that closes this element, an end tag belonging to an
        // outer element, or end of text. `null` is returned in the last two cases.
        endTagNameSpan = null;
        while (_pos < _s.Length)
        {
            var before = _pos;

            if (_s[_pos] == '<' && Peek(1) == '/')
            {
                var lt = _pos;
                ReadEndTag(lt, out var name, out var after, out var wellFormed, out var nameSpan);
                var empty = name.Length == 0;

                // A matching name closes the element even without `>` (with an error). An empty
                // name counts only when well formed, so `</>` closes a fragment but `</` followed
                // by junk does not.
                if (name == closeName && (!empty || wellFormed))
                {
                    if (!wellFormed) _diag.Error("AW4001", TextSpan.FromBounds(lt, after), $"结束标签 </{name}> 缺少 >");
                    _pos = after;
                    endTagNameSpan = nameSpan;
                    return TextSpan.FromBounds(lt, after);
                }
                // 外层打开的同名标签留给外层收
                if ((!empty || wellFormed) && IsOpenInSegment(name)) return null;

                // An end tag that matches nothing open in this segment is skipped and reported,
                // and scanning continues.
                _pos = after;
                _diag.Error("AW4001", TextSpan.FromBounds(lt, after),
                    closeName.Length == 0 && _openTags.Count > 0
                        ? $"多余的结束标签 </{name}>（当前打开的是片段 <>）"
                        : $"多余的结束标签 </{name}>（当前打开的是 <{closeName}>）");
                continue;
            }

            ParseNode(children, Context.Element);
            if (_pos == before) _pos++;
        }
        return null;
    }

    /// <summary>外层（不含最内层）打开的标签里从内往外有无名为 name 的标签；遇到语句流边界即停。</summary>
    private bool IsOpenInSegment(string name)
    {
        for (var i = _openTags.Count - 2; i >= 0; i--)
        {
            var tag = _openTags[i];
            if (tag == null) return false;
            if (tag == name) return true;
        }
        return false;
    }

    /// <summary>没有对应开始标签的结束标签：跳过并报告。</summary>
    private void ParseStrayEndTag()
    {
        // Consumes the end tag, or just `</name` when `>` is missing, so the cursor always moves
        // past `</`.
        var lt = _pos;
        ReadEndTag(lt, out var name, out var after, out _, out _);
        _pos = after;
        _diag.Error("AW4001", TextSpan.FromBounds(lt, after), $"多余的结束标签 </{name}>，没有对应的开始标签");
    }

    /// <summary>在 <paramref name="pos"/> 处（该处是 <c>&lt;/</c>）读取结束标签：<c>&lt;/name</c>［类型参数］<c>&gt;</c>。</summary>
    private void ReadEndTag(int pos, out string name, out int end, out bool wellFormed, out TextSpan nameSpan)
    {
        // The name may be empty, as in `</>`. Whitespace is allowed before `>`, so `</Grid<TItem>
        // >` is well formed. Without `>`, the end is placed after the name and type arguments, and
        // the rest is left unconsumed.
        var nameStart = pos + 2;
        var nameEnd = IsTagNameStart(PeekAt(nameStart)) ? SkipTagName(nameStart) : nameStart;
        name = _s.Substring(nameStart, nameEnd - nameStart);
        nameSpan = TextSpan.FromBounds(nameStart, nameEnd);

        var i = nameEnd;
        // 泛型组件的结束标签 </Comp<T>>：跳过名称后的类型参数
        if (PeekAt(i) == '<' && name.Length > 0)
        {
            var typeArgsClose = FindTypeArgsClose(i);
            if (typeArgsClose >= 0) i = typeArgsClose + 1;
        }
        var gt = SkipWhitespace(i);
        if (PeekAt(gt) == '>') { end = gt + 1; wellFormed = true; }
        else { end = i; wellFormed = false; }
    }

    private int FindTypeArgsClose(int open)
    {
        // Counts nested angle brackets from `open` and returns the `>` that brings the depth back
        // to zero. For `<List<int>>` scanned from the `<` before `int`, it returns the first `>`,
        // leaving the second to close the tag. It gives up on line breaks, quotes, `/`, `@` or
        // `=`.
        var depth = 0;
        for (var i = open; i < Math.Min(_s.Length, open + MaxTypeArgumentsScan); i++)
        {
            var c = _s[i];
            if (c == '<') depth++;
            else if (c == '>')
            {
                depth--;
                if (depth == 0) return i;
            }
            else if (c is '\n' or '\r' or '"' or '\'' or '/' or '@' or '=') return -1;
        }
        return -1;
    }

    /// <summary>
    /// Only these two names get the void-element treatment in `ParseElementOrStyle`.
    /// </summary>
    private static bool IsVoidLike(string name) => name is "img" or "input";

    /// <summary>解析开始标签内的属性，直到 <c>&gt;</c>、<c>/&gt;</c>、<c>&lt;</c> 或文本尾。</summary>
    private List<AttributeSyntax> ParseAttributes(out TagEnd tagEnd)
    {
        // Reads attributes until `>`, `/>`, a `<` that does not start a comment, or end of text.
        // Every unexpected character is reported and skipped, so each pass moves the cursor.
        var attributes = new List<AttributeSyntax>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        while (true)
        {
            _pos = SkipWhitespace(_pos);

            if (_pos >= _s.Length) { tagEnd = TagEnd.Missing; return attributes; }

            var c = _s[_pos];
            var c1 = Peek(1);

            if (c == '/' && c1 == '>') { _pos += 2; tagEnd = TagEnd.SelfClose; return attributes; }
            if (c == '>') { _pos += 1; tagEnd = TagEnd.Open; return attributes; }

            // 属性位置出现 <：注释跳过并报告，其它情况视为开始标签缺少 >
            if (c == '<')
            {
                if (IsHtmlCommentStart(_pos))
                {
                    var comment = ParseHtmlComment();
                    _diag.Error("AW4001", comment.Span, "开始标签内不支持 <!-- --> 注释");
                    continue;
                }
                tagEnd = TagEnd.Missing; return attributes;
            }

            // 属性
            var attrStart = _pos;
            string? eventName = null;
            TextSpan? eventNameSpan = null;
            string name;
            var isDirective = false;

            if (c == '@')
            {
                if (!IsIdentStart(c1))
                {
                    if (c1 == '*')
                    {
                        var comment = ParseComment();
                        _diag.Error("AW4001", comment.Span, "开始标签内不支持 @* *@ 注释");
                        continue;
                    }
                    _pos++;
                    _diag.Error("AW4001", new TextSpan(attrStart, 1), "开始标签中无效的 @：指令属性应为 @名称");
                    continue;
                }

                isDirective = true;
                // @name / @name:arg 指令属性
                var nameBase = _pos + 1;
                var e1 = nameBase;
                while (e1 < _s.Length && (IsIdentPart(_s[e1]) || _s[e1] == '-')) e1++;
                name = _s.Substring(nameBase, e1 - nameBase);
                _pos = e1;
                if (Peek(0) == ':' && IsIdentStart(Peek(1)))
                {
                    var argStart = _pos + 1;
                    var e2 = argStart;
                    while (e2 < _s.Length && (IsIdentPart(_s[e2]) || _s[e2] == '-')) e2++;
                    eventName = _s.Substring(argStart, e2 - argStart);
                    eventNameSpan = TextSpan.FromBounds(argStart, e2);
                    _pos = e2;
                }
            }
            else if (IsIdentStart(c))
            {
                // Plain names also allow `-`, `:` and `.`, so `aria-label` and `xlink:href` are
                // read as single names.
                var e = _pos + 1;
                while (e < _s.Length && (IsIdentPart(_s[e]) || _s[e] == '-' || _s[e] == ':' || _s[e] == '.')) e++;
                name = _s.Substring(_pos, e - _pos);
                _pos = e;
            }
            else
            {
                // 垃圾字符：跳过，报告，继续尝试恢复
                if (c is '"' or '\'')
                {
                    // 游离的引号值：跳到同一行的下一个同类引号之后
                    var quote = _s.IndexOf(c, _pos + 1);
                    // A stray quoted value is skipped through its closing quote only when that
                    // quote is on the same line; otherwise only the quote itself is skipped.
                    var lineEnd = LineEnd(_pos + 1);
                    _pos = quote >= 0 && quote < lineEnd ? quote + 1 : _pos + 1;
                }
                else _pos++;
                _diag.Error("AW4001", TextSpan.FromBounds(attrStart, _pos), $"开始标签中出现意外的字符 '{c}'");
                continue;
            }

            var nameSpan = TextSpan.FromBounds(attrStart, _pos);

            AttributeValueSyntax? value = null;
            // `=` may be surrounded by whitespace. Without `=`, the cursor returns to just after
            // the name, and the next pass skips the whitespace again.
            var scan = _pos;
            var eq = SkipWhitespace(scan);
            if (PeekAt(eq) == '=')
            {
                _pos = SkipWhitespace(eq + 1);
                value = ParseAttributeValue(name);
            }
            else
            {
                _pos = scan;
            }

            var span = TextSpan.FromBounds(attrStart, _pos);
            var attribute = new AttributeSyntax(span, name, nameSpan, isDirective, eventName, value, eventNameSpan);

            // Duplicates are reported by ordinal comparison of `FullName`, but the attribute is
            // still added to the list.
            if (!seen.Add(attribute.FullName)) _diag.Error("AW4005", nameSpan, "重复的属性 " + attribute.FullName);
            attributes.Add(attribute);
        }
    }

    /// <summary>属性值：无引号（<c>name=text</c> 或 <c>name=@value</c>）或引号包围。</summary>
    private AttributeValueSyntax ParseAttributeValue(string attrName)
    {
        // Quoted values go to `ParseQuotedValue`. An unquoted `@(...)` or `@name` becomes one
        // expression part with quote `\0`, and anything else is read as one literal.
        var start = _pos;
        var c = Peek(0);

        if (c is '"' or '\'') return ParseQuotedValue(c);

        if (c == '@')
        {
            var c1 = Peek(1);
            if (c1 == '(' || IsIdentStart(c1))
            {
                var expr = c1 == '(' ? (SyntaxNode)ParseExplicitExpression() : ParseImplicitExpression();
                return new AttributeValueSyntax(expr.Span, quote: '\0', new[] { expr });
            }
        }

        // A value position holding end of text, `>`, `<` or `/>` yields an empty value and an
        // error.
        if (c is '\0' or '>' or '<' || (c == '/' && Peek(1) == '>'))
        {
            _diag.Error("AW4004", new TextSpan(start, 0), $"属性 {attrName} 的 = 之后缺少值");
            return new AttributeValueSyntax(new TextSpan(start, 0), quote: '\0', Array.Empty<SyntaxNode>());
        }

        // 无引号值：读到空白 / > / < / 引号 / />。@@ 是逐字的 @，整体吃掉
        while (_pos < _s.Length)
        {
            // In unquoted values an `@` is never parsed as an expression: it is reported unless
            // `@@` or email-like, and kept as literal text.
            var ch = _s[_pos];
            if (char.IsWhiteSpace(ch) || ch == '>' || ch == '<' || ch is '"' or '\'' || (ch == '/' && Peek(1) == '>')) break;
            if (ch == '@')
            {
                if (Peek(1) == '@') { _pos += 2; continue; }
                if (!IsEmailAt(_pos)) _diag.Error("AW4006", new TextSpan(_pos, 1), "属性值中的 @ 之后应为标识符或 (；字面量 @ 请写作 @@");
            }
            _pos++;
        }
        if (_pos == start) _pos++;     // 本函数从不做零进度

        var raw = _s.Substring(start, _pos - start);
        var span = TextSpan.FromBounds(start, _pos);
        return new AttributeValueSyntax(span, quote: '\0', new SyntaxNode[] { new AttributeLiteralSyntax(span, raw, Entities.Decode(raw, true)) });
    }

    /// <summary>引号属性值：<c>@</c>-分隔的文本与隐式/显式表达式，到配对引号为止。</summary>
    private AttributeValueSyntax ParseQuotedValue(char quote)
    {
        // The first attempt scans to the end of text. When it fails, diagnostics raised during
        // that attempt are dropped with `Truncate`, and the value is rescanned only to the end of
        // its line.
        var start = _pos;
        var before = _diag.Count;
        var parts = new List<SyntaxNode>();
        if (TryParseValueParts(start + 1, _s.Length, quote, parts)) return new AttributeValueSyntax(TextSpan.FromBounds(start, _pos), quote, parts);

        // 缺少结束引号：丢弃扫描到文件尾时产生的诊断，只在本行内重扫
        _diag.Truncate(before);
        parts.Clear();
        var close = LineEnd(start + 1);
        TryParseValueParts(start + 1, close, quote, parts);
        _diag.Error("AW4006", new TextSpan(start, 1), $"属性值缺少结束引号 {quote}");
        return new AttributeValueSyntax(TextSpan.FromBounds(start, _pos), quote, parts);
    }

    /// <summary>
    /// 依次解析引号值的各分段，直到 <paramref name="quote"/> 或 <paramref name="limit"/>。
    /// 扫描到文件尾（<paramref name="limit"/> 等于文本长度）时，记下未能找到闭引号的位置，后续同类引号的扫描遇到这些位置即停，避免重复扫描。
    /// 返回 true 时 <see cref="_pos"/> 停在闭引号之后，否则未配对。
    /// </summary>
    private bool TryParseValueParts(int from, int limit, char quote, List<SyntaxNode> parts)
    {
        // `Flush` turns the text since `litStart` into a literal part. `litStart` moves past each
        // embedded expression so literals and expressions alternate in order.
        _pos = from;
        var litStart = from;

        void Flush(int end)
        {
            if (end > litStart) { var raw = _s.Substring(litStart, end - litStart); parts.Add(new AttributeLiteralSyntax(TextSpan.FromBounds(litStart, end), raw, Entities.Decode(raw, true))); }
        }

        // The bit selects which quote kind's failure marks this scan reads and writes in
        // `_valueScanFailed`.
        var flag = quote == '"' ? (byte)0b01 : (byte)0b10;
        var pending = default(List<int>);
        if (limit == _s.Length) { _valueScanFailed ??= new byte[_s.Length + 1]; pending = new List<int>(); }

        while (_pos < limit)
        {
            var c = _s[_pos];
            // On full-length scans each visited position is recorded, except an `@` preceded by a
            // letter or digit. Reaching a position a previous failed scan for the same quote kind
            // already marked ends this scan as failed. Positions covered by embedded expressions
            // are jumped over and never recorded.
            if (pending != null && !(c == '@' && _pos > 0 && char.IsLetterOrDigit(_s[_pos - 1])))
            {
                if ((_valueScanFailed[_pos] & flag) != 0) break;
                pending.Add(_pos);
            }
            if (c == quote)
            {
                Flush(_pos);
                _pos++;
                return true;
            }

            if (c == '@')
            {
                var c1 = Peek(1);
                // `@@` stays inside the literal text, undecoded here.
                if (c1 == '@') { _pos += 2; continue; }                        // @@ 是逐字的 @
                // 表达式部分（@(expr) / @name / @a.B(x)[0]）把值拆成分段；邮箱 @ 留在文本里
                if (c1 == '(' || (IsIdentStart(c1) && !IsEmailAt(_pos)))
                {
                    Flush(_pos);
                    parts.Add(c1 == '(' ? (SyntaxNode)ParseExplicitExpression() : ParseImplicitExpression());
                    litStart = _pos;
                    continue;
                }

                if (!IsIdentStart(c1))
                {
                    _diag.Error("AW4006", new TextSpan(_pos, 1), "属性值中的 @ 之后应为标识符或 (；字面量 @ 请写作 @@");
                }
            }

            _pos++;
        }

        // After a failed full-length scan, all recorded positions get this quote's bit, so later
        // full scans of the same quote kind stop when they reach them.
        if (pending != null) foreach (var key in pending) _valueScanFailed[key] |= flag;
        // When an expression part ran past `limit`, no trailing literal is added. Otherwise the
        // text up to the stopping point becomes the last literal part of the unclosed value.
        if (_pos > limit) return false;
        Flush(_pos);
        return false;
    }

    /// <summary>
    /// <c>&lt;style [global]&gt;</c> 样式块。<c>global</c> 让块跳出组件的样式隔离，见 <see cref="StyleBlockSyntax.Global"/>；
    /// 其余属性一律报告。位于内联 <c>&lt;svg&gt;</c> 内时属于 SVG 文档，不支持 <c>global</c> 与指令属性。
    /// </summary>
    private StyleBlockSyntax ParseStyle(int start, TextSpan nameSpan)
    {
        // `inSvg` is true when any entry on the open-tag stack, across statement boundaries, is
        // `svg`. Style blocks are neither depth-counted nor pushed onto the stack.
        _pos = nameSpan.End;
        var attrs = ParseAttributes(out var tagEnd);

        var isolation = false;
        var inSvg = false;
        foreach (var tag in _openTags) if (tag == "svg") inSvg = true;
        foreach (var attr in attrs)
        {
            if (inSvg)
            {
                if (attr.IsDirective || attr.Name == "global")
                    _diag.Error("AW4010", attr.NameSpan, "内联 <svg> 中的 <style> 属于 SVG 文档，不支持 " + attr.FullName);
            }
            else if (!attr.IsDirective && attr.Name == "global" && attr.Parameter is null)
            {
                if (attr.Value is not null) _diag.Error("AW4010", attr.Span, "<style> 的 global 不接受值，只写 global 即可");
                isolation = true;
            }
            else
            {
                _diag.Error("AW4010", attr.NameSpan, "<style> 不支持属性 " + attr.FullName + "（只允许 global）");
            }
        }

        // Outside `svg`, any nesting is reported. Inside `svg`, a style block may appear at any
        // depth.
        if (_nesting > 0 && !inSvg) _diag.Error("AW4010", nameSpan, "<style> 只能出现在文件顶层");

        if (tagEnd == TagEnd.SelfClose)
            return new StyleBlockSyntax(TextSpan.FromBounds(start, _pos), isolation, attrs, "", new TextSpan(_pos, 0), true, inSvg);

        if (tagEnd == TagEnd.Missing)
        {
            _diag.Error("AW4001", nameSpan, "开始标签 <style> 缺少 >");
            return new StyleBlockSyntax(TextSpan.FromBounds(start, _pos), isolation, attrs, "", new TextSpan(_pos, 0), isClosed: false, isSvg: inSvg);
        }

        var contentStart = _pos;
        var from = contentStart;
        while (true)
        {
            // Content is raw text up to `</style` not followed by a tag-name character, so
            // `</styles>` is part of the content. No markup or `@` inside is parsed.
            var close = _s.IndexOf("</style", from, StringComparison.Ordinal);
            if (close < 0) break;
            var after = close + 7;
            if (IsTagNamePart(PeekAt(after))) { from = after; continue; }   // </styleX> 不是结束标签

            var ws = SkipWhitespace(after);
            var content = TextSpan.FromBounds(contentStart, close);
            // A missing `>` on the end tag is reported, and the cursor stops right after
            // `</style`.
            if (PeekAt(ws) == '>') _pos = ws + 1;
            else
            {
                _diag.Error("AW4001", TextSpan.FromBounds(close, after), "结束标签 </style> 缺少 >");
                _pos = after;
            }
            return new StyleBlockSyntax(TextSpan.FromBounds(start, _pos), isolation, attrs, _source.ToString(content), content, isClosed: true, isSvg: inSvg);
        }

        _diag.Error("AW4001", nameSpan, "<style> 缺少结束标签 </style>");
        _pos = _s.Length;
        var rest = TextSpan.FromBounds(contentStart, _pos);
        return new StyleBlockSyntax(TextSpan.FromBounds(start, _pos), isolation, attrs, _source.ToString(rest), rest, isClosed: false, isSvg: inSvg);
    }

    // ------------------------------------------------------------ 语句流 ------------------------------------------------------------

    /// <summary>语句块 <c>@{ … }</c>。</summary>
    private StatementBlockSyntax ParseStatementBlock()
    {
        // The block's span ends where the brace body ends, including its `}` when closed.
        var start = _pos;            // @
        var body = ParseCodeBody(start + 1);
        return new StatementBlockSyntax(TextSpan.FromBounds(start, body.Span.End), body);
    }

    /// <summary>
    /// 花括号语句体 <c>{ … }</c>：C# 代码与其中出现的标记、<c>@</c> 结构交替的序列，到配对的 <c>}</c> 为止。
    /// </summary>
    /// <param name="bracePos"><c>{</c> 的位置。</param>
    private CodeBodySyntax ParseCodeBody(int bracePos)
    {
        // When the body would exceed the depth budget, `TooDeep` consumes the rest of the text and
        // an empty, unclosed body is returned.
        if (_nesting + CodeBodyWeight > MaxNesting) { TooDeep(bracePos); return new CodeBodySyntax(TextSpan.FromBounds(bracePos, _pos), Array.Empty<SyntaxNode>(), true, false); }
        _pos = bracePos + 1;
        var nodes = new List<SyntaxNode>();
        _nesting += CodeBodyWeight;
        // The `null` entry limits `IsOpenInSegment`, so `</div>` inside the body never closes a
        // `div` opened outside it.
        _openTags.Add(null);            // 语句流边界：内部的结束标签不能关闭外层元素
        var stop = ParseCodeNodes(nodes, false);
        _openTags.RemoveAt(_openTags.Count - 1);
        _nesting -= CodeBodyWeight;

        var closed = stop == CodeStop.Close;
        if (!closed) _diag.Error("AW4006", new TextSpan(bracePos, 1), "{ 缺少配对的 }");
        return new CodeBodySyntax(TextSpan.FromBounds(bracePos, _pos), nodes, true, closed);
    }

    private CodeStop ParseCodeNodes(List<SyntaxNode> nodes, bool switchMode)
    {
        var chunkStart = _pos;

        void Flush(int end)
        {
            // Whitespace-only stretches, such as the gap between an element and the closing brace,
            // produce no node.
            if (end > chunkStart && !IsWhitespace(_s, chunkStart, end))
                nodes.Add(new CSharpCodeSyntax(TextSpan.FromBounds(chunkStart, end), _s.Substring(chunkStart, end - chunkStart)));
        }

        var atomStart = true;
        var expectingCaseValue = false;
        var depth = 0;
        while (_pos < _s.Length)
        {
            var c = _s[_pos];
            var c1 = Peek(1);
            if (char.IsWhiteSpace(c)) { _pos++; continue; }

            // 注释与字符串字面量整体跳过：其中的 { } < @ 不参与扫描
            var skipped = CSharpScanner.SkipAtom(_s, _pos);
            if (skipped > _pos)
            {
                // Atoms accepted by `CSharpScanner.IsTriviaAtom` leave `atomStart` unchanged. Any
                // other skipped atom, such as a string, ends the statement start.
                if (!CSharpScanner.IsTriviaAtom(_s, _pos)) atomStart = false;
                _pos = skipped;
                continue;
            }

            if (c == '@')
            {
                if (c1 == '*') { Flush(_pos); nodes.Add(ParseComment()); chunkStart = _pos; continue; }
                // 位于语句开头的 @ 结构
                if (atomStart && (c1 == ':' || c1 == '(' || c1 == '{' || IsIdentStart(c1)))
                {
                    Flush(_pos);
                    ParseAt(nodes, Context.Element);
                    chunkStart = _pos;
                    atomStart = true;
                    continue;
                }
                _pos++;
                atomStart = false;
                continue;
            }

            // Off statement start, `<` is code, so in `x = a < b;` the `<` is a comparison. Inside
            // parentheses, as in `if (a < b)`, it is never reached because the parentheses are
            // skipped as a whole.
            if (c == '<' && atomStart)
            {
                if (IsHtmlCommentStart(_pos))
                {
                    Flush(_pos);
                    nodes.Add(ParseHtmlComment());
                    chunkStart = _pos;
                    continue;
                }

                // 位于语句开头的 < 开始标记
                if (c1 == '>' || IsTagNameStart(c1))
                {
                    Flush(_pos);
                    nodes.Add(c1 == '>' ? ParseFragment() : ParseElementOrStyle());
                    chunkStart = _pos;
                    atomStart = true;
                    continue;
                }

                // `</` at a statement start is consumed and reported as a stray end tag.
                if (c1 == '/')
                {
                    Flush(_pos);
                    ParseStrayEndTag();
                    chunkStart = _pos;
                    continue;
                }
            }

            switch (c)
            {
                // While a case value is pending, braces are skipped as a whole. In `case { Length:
                // 0 }:` the inner `:` neither ends the label nor changes `depth`.
                case '{':
                {
                    // case 值里的 { … }（如属性模式）整体跳过
                    if (expectingCaseValue)
                    {
                        var close = FindClose(_pos);
                        if (close >= 0) { _pos = close + 1; continue; }
                    }
                    depth++;
                    atomStart = true;
                    _pos++;
                    continue;
                }
                case '}':
                    if (depth == 0) { Flush(_pos); _pos++; return CodeStop.Close; }
                    depth--;
                    atomStart = true;
                    _pos++;
                    continue;
                case ';':
                    atomStart = true;
                    expectingCaseValue = false;
                    _pos++;
                    continue;
                // `::` is left alone. After `case Color.Red:` the statement starts again, so `<p>`
                // right after the label is markup.
                case ':':
                    // ':' 只在正在等 case 值时作为标签的终止符
                    if (expectingCaseValue && c1 != ':') { expectingCaseValue = false; atomStart = true; _pos++; continue; }
                    break;
                case '(':
                case '[':
                {
                    // Brackets jump to their match. When unmatched, the bracket is reported and
                    // only it is skipped.
                    var close = FindClose(_pos);
                    if (close < 0) _diag.Error("AW4006", new TextSpan(_pos, 1), $"{c} 缺少配对的 {(c == '(' ? ')' : ']')}");
                    _pos = close >= 0 ? close + 1 : _pos + 1;
                    atomStart = false;
                    continue;
                }
                default:
                    break;
            }

            if (IsIdentStart(c))
            {
                var ws = SkipIdentifier(_pos);
                var word = _s.Substring(_pos, ws - _pos);

                // switch 主体顶层语句开头的 case/default 标签
                if (switchMode && depth == 0 && atomStart && IsSwitchLabelAt(_pos, word))
                {
                    Flush(_pos);
                    return CodeStop.Label;
                }

                _pos = ws;

                // After a parenthesized header such as `if (ok)` a statement starts, so `if (ok)
                // <p>yes</p>` puts the element straight into the code body. An unmatched header
                // parenthesis skips to the end of the line.
                if (HeaderKeywords.Contains(word))
                {
                    var open = SkipWhitespace(_pos);
                    if (PeekAt(open) == '(')
                    {
                        var close = FindClose(open);
                        if (close < 0)
                        {
                            _diag.Error("AW4006", new TextSpan(open, 1), $"{word} 的 ( 缺少配对的 )");
                            _pos = LineEnd(open);
                        }
                        else _pos = close + 1;

                        atomStart = true;
                    }
                    else
                    {
                        atomStart = false;
                    }
                    continue;
                }

                if (StatementPrefixKeywords.Contains(word)) { atomStart = true; continue; }

                // 语句开头的 case / default（非 switch 模式或嵌套层）：其后直到 ':' 是 case 值
                if (atomStart && (word == "case" || word == "default")) { expectingCaseValue = true; atomStart = false; continue; }

                atomStart = false;
                continue;
            }

            // Operators, digits and other punctuation end the statement start.
            atomStart = false;
            _pos++;
        }

        Flush(_pos);
        return CodeStop.Eof;
    }

    /// <summary>switch 标签：<c>case</c>，或后面不跟 <c>(</c> / <c>.</c> 的 <c>default</c>。</summary>
    private bool IsSwitchLabelAt(int pos, string word)
    {
        // `pos + 7` is just past `default`. `default(T)` and `default.X` are expressions, while
        // `case` is always a label.
        if (word == "case") return true;
        if (word != "default") return false;
        var after = PeekAt(SkipWhitespace(pos + 7));
        return after != '(' && after != '.';                                  // default(T) / default.X 不是标签
    }

    /// <summary>
    /// Called only with the cursor on `case` or `default`, so checking the first character is
    /// enough to tell them apart. `default` needs a `:` after optional whitespace, and `case` uses
    /// `FindLabelColon`. The label text includes its colon: `case 1:` gives `case 1:`.
    /// </summary>
    private SwitchLabelSyntax ParseSwitchLabel()
    {
        var start = _pos;
        var isDefault = _s[start] == 'd';
        var wordEnd = SkipIdentifier(start);
        var afterWord = SkipWhitespace(wordEnd);
        var colon = isDefault ? (PeekAt(afterWord) == ':' ? afterWord + 1 : -1) : FindLabelColon(wordEnd);

        if (colon < 0)
        {
            // Without a colon, the label ends at the recovery point with trailing whitespace
            // trimmed, but never before the keyword's end.
            colon = Math.Max(wordEnd, TrimEndWhitespace(start, LabelRecoveryEnd(wordEnd)));
            _diag.Error("AW4006", TextSpan.FromBounds(start, colon), isDefault ? "default 之后缺少 :" : "case 标签缺少 :");
        }

        _pos = colon;
        return new SwitchLabelSyntax(TextSpan.FromBounds(start, colon), _s.Substring(start, colon - start), isDefault);
    }

    /// <summary>从 <paramref name="i"/> 开始找 case 标签结尾的 ':'，返回其后的位置；没找到返回 -1。</summary>
    private int FindLabelColon(int i)
    {
        // Returns the position after the label's `:`. Each unmatched `?` claims the next `:`, so
        // in `case int n when n > 0 ? true : false:` the first colon is skipped and the second
        // ends the label. `::`, `??`, `?.` and `?[` do not count.
        var brackets = 0;                                   // 未配对的条件运算符 ? 的个数；它们的 : 不是标签的结尾
        while (i < _s.Length)
        {
            var skipped = CSharpScanner.SkipAtom(_s, i);
            if (skipped > i) { i = skipped; continue; }

            var c = _s[i];
            var c1 = PeekAt(i + 1);

            if (IsIdentStart(c))
            {
                var end = SkipIdentifier(i);
                // Operator precedence matters here: `case` anywhere, or `default` only at line
                // start, ends the search with -1, unless preceded by `@` or `.`.
                if ((i <= 0 || (_s[i - 1] != '@' && _s[i - 1] != '.')) && (MatchKeyword(i, "case") || MatchKeyword(i, "default") && CSharpScanner.IsAtLineStart(_s, i))) return -1;
                i = end;
                continue;
            }

            switch (c)
            {
                case ':':
                    if (c1 == ':') { i += 2; continue; }
                    if (brackets > 0) { brackets--; i++; continue; }
                    return i + 1;
                case '?':
                    if (c1 == '?') { i += 2; continue; }
                    if (c1 is not '.' and not '[') brackets++;      // 条件运算符
                    break;
                // Bracketed groups are skipped whole, so colons inside them are ignored. An
                // unmatched group means no label colon.
                case '(' or '[' or '{':
                {
                    var close = FindClose(i);
                    if (close < 0) return -1;
                    i = close + 1;
                    continue;
                }
                case ')' or ';' or ']' or '}':
                    return -1;
            }
            i++;
        }
        return -1;
    }

    /// <summary>标签没有冒号时的恢复位置：本行内的语句边界或标记开头，否则行尾。</summary>
    private int LabelRecoveryEnd(int i)
    {
        // Recovery stays within the line. It skips atoms (clamped to the line end) and brackets
        // closed on the same line. It stops at `{`, `}`, `;`, or a tag start after whitespace. For
        // `case 1 <p>x</p>` it stops at `<`, so the label becomes `case 1`.
        var lineEnd = LineEnd(i);
        while (i < lineEnd)
        {
            var skipped = CSharpScanner.SkipAtom(_s, i);
            if (skipped > i) { i = Math.Min(skipped, lineEnd); continue; }
            var c = _s[i];
            if (c == '{' || c == '}' || c == ';') return i;
            if (c == '<' && i > 0 && char.IsWhiteSpace(_s[i - 1]) && (IsTagNameStart(PeekAt(i + 1)) || PeekAt(i + 1) == '>')) return i;
            if (c is '(' or '[')
            {
                var close = FindClose(i);
                if (close >= 0 && close < lineEnd) { i = close + 1; continue; }
            }
            i++;
        }
        return lineEnd;
    }

    private IfSyntax ParseIf()
    {
        var at = _pos;
        var branches = new List<IfBranchSyntax>();

        // Skips the three characters of `@if`.
        _pos = at + 3;
        var header = ParseHeader("if", out var headerSpan);
        var body = ParseBlockBody("if");
        branches.Add(new IfBranchSyntax(TextSpan.FromBounds(at, EndOf(body, headerSpan)),
            IfBranchKind.If, header, headerSpan, body, TextSpan.FromBounds(at, at + 3)));

        while (true)
        {
            var save = _pos;
            var ws = SkipWhitespace(_pos);
            // The `else` must be written without `@` after the closing brace; whitespace including
            // line breaks may precede it. With no match the cursor is restored, leaving the
            // whitespace for the caller. A separate `@else` is reported by `ParseAt`.
            if (!MatchKeyword(ws, "else")) { _pos = save; break; }

            var elseStart = ws;
            var afterElse = SkipWhitespace(ws + 4);

            if (MatchKeyword(afterElse, "if"))
            {
                _pos = afterElse + 2;
                var elseHeader = ParseHeader("else if", out var span);
                var body2 = ParseBlockBody("else if");
                branches.Add(new IfBranchSyntax(TextSpan.FromBounds(elseStart, EndOf(body2, span, afterElse + 2)),
                    IfBranchKind.ElseIf, elseHeader, span, body2, TextSpan.FromBounds(elseStart, afterElse + 2)));
                continue;
            }

            _pos = ws + 4;
            var elseBody = ParseBlockBody("else");
            // A plain `else` ends the chain, and its span covers at least the keyword even when
            // the body is missing.
            branches.Add(new IfBranchSyntax(TextSpan.FromBounds(elseStart, Math.Max(elseStart + 4, elseBody.Span.End)),
                IfBranchKind.Else, null, new TextSpan(elseStart + 4, 0), elseBody, TextSpan.FromBounds(ws, ws + 4)));
            break;
        }

        return new IfSyntax(TextSpan.FromBounds(at, branches[branches.Count - 1].Span.End), branches);
    }

    private LoopSyntax ParseLoop(LoopKind kind, string keyword)
    {
        var at = _pos;
        // The header text is the raw inside of the parentheses, e.g. `var item in Items`.
        _pos = at + 1 + keyword.Length;
        var header = ParseHeader(keyword, out var headerSpan);
        var body = ParseBlockBody(keyword);
        return new LoopSyntax(TextSpan.FromBounds(at, EndOf(body, headerSpan, at + 1 + keyword.Length)), kind, header, headerSpan, body, new TextSpan(at, 1 + keyword.Length));
    }

    private SwitchSyntax ParseSwitch()
    {
        var at = _pos;
        _pos = at + 7;
        var header = ParseHeader("switch", out var headerSpan);
        var afterHeader = _pos;
        var ws = SkipWhitespace(_pos);
        var keyword = new TextSpan(at, 7);

        var sections = new List<SwitchSectionSyntax>();

        if (PeekAt(ws) != '{')
        {
            _diag.Error("AW4006", new TextSpan(afterHeader, 0), "@switch 之后应为 {");
            return new SwitchSyntax(TextSpan.FromBounds(at, afterHeader), header, headerSpan, sections, false, false, keyword, null);
        }
        var openBrace = new TextSpan(ws, 1);

        // Over budget, `TooDeep` consumes the rest of the text and a switch with no sections is
        // returned.
        if (_nesting + CodeBodyWeight > MaxNesting) { TooDeep(ws); return new SwitchSyntax(TextSpan.FromBounds(at, _pos), header, headerSpan, sections, true, false, keyword, openBrace); }

        _pos = ws + 1;
        _nesting += CodeBodyWeight;
        _openTags.Add(null); // 语句流边界：内部的结束标签不能关闭外层元素
        var labels = new List<SwitchLabelSyntax>();
        var body = new List<SyntaxNode>();

        // Groups the pending labels with the body that follows them into one section, then clears
        // both. Consecutive labels like `case 1: case 2:` share a section because no body
        // separates them. A body before any label also forms a section.
        void FinishSection()
        {
            if (labels.Count == 0 && body.Count == 0) return;
            var start = labels.Count > 0 ? labels[0].Span.Start : body[0].Span.Start;
            var end = body.Count > 0 ? body[body.Count - 1].Span.End : labels[labels.Count - 1].Span.End;
            sections.Add(new SwitchSectionSyntax(TextSpan.FromBounds(start, end), labels.ToArray(), body.ToArray()));
            labels.Clear();
            body.Clear();
        }

        CodeStop stop;
        while (true)
        {
            var before = _pos;
            stop = ParseCodeNodes(body, switchMode: true);
            if (stop != CodeStop.Label) break;

            // A section is finished only once it has body nodes, so new labels keep accumulating
            // onto the same section until then.
            if (body.Count > 0) FinishSection();
            labels.Add(ParseSwitchLabel());
            if (_pos == before) _pos++;
        }
        FinishSection();
        _openTags.RemoveAt(_openTags.Count - 1);
        _nesting -= CodeBodyWeight;
        var closed = stop == CodeStop.Close;

        if (!closed) _diag.Error("AW4006", new TextSpan(ws, 1), "@switch 的 { 缺少配对的 }");
        return new SwitchSyntax(TextSpan.FromBounds(at, _pos), header, headerSpan, sections, true, closed, keyword, openBrace);
    }

    // ------------------------------------------------------------ 内嵌表达式 ------------------------------------------------------------

    /// <summary>语句的头（<c>(表达式)</c>）；括号未闭合时取到本行的 <c>{</c> 或行尾。</summary>
    private string ParseHeader(string keyword, out TextSpan span)
    {
        // The header is the text inside the parentheses. If the parenthesis is unmatched, the
        // header runs to a `{` on the same line or to the line end.
        var open = SkipWhitespace(_pos);

        if (PeekAt(open) == '(')
        {
            var close = FindClose(open);
            if (close < 0)
            {
                _diag.Error("AW4006", new TextSpan(open, 1), $"{keyword} 的 ( 缺少配对的 )");
                var lineEnd = LineEnd(open + 1);
                var brace = BraceInLine(open + 1);
                var recoveryEnd = brace >= 0 ? brace : lineEnd;
                span = TextSpan.FromBounds(open + 1, recoveryEnd);
                _pos = recoveryEnd;
                return _source.ToString(span);
            }

            span = TextSpan.FromBounds(open + 1, close);
            _pos = close + 1;
            return _source.ToString(span);
        }

        _diag.Error("AW4006", new TextSpan(_pos, 0), $"@{keyword} 之后应为 (");

        // 缺少 ( 时，同行的 { 之前的内容作为头，{ 由 ParseBlockBody 照常解析
        var braceAt = BraceInLine(_pos);
        // Without `(`, text before a `{` on the same line becomes the header and the cursor stops
        // at the `{` so the body still parses; otherwise the header is empty.
        if (braceAt >= 0) { span = TextSpan.FromBounds(open, TrimEndWhitespace(open, braceAt)); _pos = braceAt; return _source.ToString(span); }

        span = new TextSpan(_pos, 0);
        return "";
    }

    /// <summary>分支体：必须是 <c>{ … }</c>。</summary>
    private CodeBodySyntax ParseBlockBody(string keyword)
    {
        // The `{` may follow whitespace. Without it, nothing is consumed and an empty, unbraced,
        // unclosed body is returned at the cursor.
        var at = SkipWhitespace(_pos);
        if (PeekAt(at) == '{') return ParseCodeBody(at);

        _diag.Error("AW4006", new TextSpan(_pos, 0), $"{keyword} 的语句体应以 {{ 开始");
        return new CodeBodySyntax(new TextSpan(_pos, 0), Array.Empty<SyntaxNode>(), false, false);
    }

    /// <summary>分支的结束位置：体、头与 <paramref name="fallback"/> 三者的最大者。</summary>
    private static int EndOf(CodeBodySyntax body, TextSpan header, int fallback = 0) => Math.Max(Math.Max(body.Span.End, header.End), fallback);

    /// <summary>
    /// The rest of the text becomes one text node, raw and decoded alike. The cursor moves to the
    /// end, so the enclosing loops finish.
    /// </summary>
    private SyntaxNode TooDeep(int start)
    {
        _diag.Error("AW4006", new TextSpan(start, 0), $"嵌套超过 {MaxNesting} 层，其余内容未解析");
        _pos = _s.Length;
        var raw = _s.Substring(start);
        return new TextSyntax(TextSpan.FromBounds(start, _pos), raw, raw);
    }

    // ------------------------------------------------------------ 词法辅助 ------------------------------------------------------------

    private int FindClose(int open) => _matcher.FindClose(open);

    private char Peek(int offset) => PeekAt(_pos + offset);

    /// <summary>
    /// `\0` doubles as the out-of-range result, so a NUL character in the text looks like end of
    /// text to callers.
    /// </summary>
    private char PeekAt(int at) => at >= 0 && at < _s.Length ? _s[at] : '\0';

    /// <summary>
    /// Whole-word ordinal match: `elseif` does not match `else`.
    /// </summary>
    private bool MatchKeyword(int at, string word)
    {
        return at + word.Length <= _s.Length
            && string.CompareOrdinal(_s, at, word, 0, word.Length) == 0
            && !IsIdentPart(PeekAt(at + word.Length));
    }

    private int SkipWhitespace(int at)
    {
        while (at < _s.Length && char.IsWhiteSpace(_s[at])) at++;
        return at;
    }

    private int TrimEndWhitespace(int start, int end)
    {
        while (end > start && char.IsWhiteSpace(_s[end - 1])) end--;
        return end;
    }

    /// <summary>当前行的结束位置（不含换行）。</summary>
    private int LineEnd(int at)
    {
        // The cached end is reused for any position between the cached start and end, since no
        // line break lies in that range. After `LineEnd(10)` returns 40, `LineEnd(25)` returns 40
        // without scanning.
        if (at >= _s.Length) return _s.Length;
        if (at >= _lineEndFrom && at <= _lineEnd) return _lineEnd;
        var end = at;
        while (end < _s.Length && _s[end] != '\n' && _s[end] != '\r') end++;
        _lineEndFrom = at; _lineEnd = end;
        return end;
    }

    /// <summary>本行内 <paramref name="at"/> 之后第一个 <c>{</c> 的位置；没有返回 -1。</summary>
    private int BraceInLine(int at)
    {
        var end = LineEnd(at);
        if (at >= end) return -1;
        // The cached result is reused on the same line when `at` is not before the cached start
        // and not past the cached brace. A cached -1 means the rest of the line has no `{` at all.
        if (at >= _braceFrom && end == _braceLineEnd && (_brace < 0 || at <= _brace)) return _brace;
        _braceFrom = at; _braceLineEnd = end;
        _brace = _s.IndexOf('{', at, end - at);
        return _brace;
    }

    /// <summary>跳过标识符字符。</summary>
    private int SkipIdentifier(int at)
    {
        while (at < _s.Length && IsIdentPart(_s[at])) at++;
        return at;
    }

    /// <summary>读取 <paramref name="at"/> 处的标识符（调用前已检查过首字符）。</summary>
    private string ReadIdentifierAt(int at) => _s.Substring(at, SkipIdentifier(at) - at);

    /// <summary>跳过标签名字符。</summary>
    private int SkipTagName(int at)
    {
        while (at < _s.Length && IsTagNamePart(_s[at])) at++;
        return at;
    }

    /// <summary>
    /// Only letters and `_` start an identifier; digits and `@` never do.
    /// </summary>
    internal static bool IsIdentStart(char c) => c == '_' || char.IsLetter(c);

    internal static bool IsIdentPart(char c) => c == '_' || char.IsLetterOrDigit(c);

    private static bool IsTagNameStart(char c) => c == '_' || char.IsLetter(c);
    /// <summary>
    /// Tag names may contain `.` and `-`, so `my-element` and `Forms.Input` are single names.
    /// </summary>
    private static bool IsTagNamePart(char c) => c == '_' || c == '.' || c == '-' || char.IsLetterOrDigit(c);

    private static bool IsWhitespace(string s) => IsWhitespace(s, 0, s.Length);

    private static bool IsWhitespace(string s, int start, int end)
    {
        for (var i = start; i < end; i++) if (!char.IsWhiteSpace(s[i])) return false;
        return true;
    }

    /// <summary>
    /// Names parsed by `ParseDirective` with a dedicated `DirectiveKind`.
    /// </summary>
    private static readonly HashSet<string> DirectiveNames = new(StringComparer.Ordinal)
    {
        "using", "namespace", "inherits", "implements", "typeparam", "attribute",
    };

    /// <summary>
    /// Names recognized only so they can be reported as unsupported directives at top level.
    /// </summary>
    private static readonly HashSet<string> UnsupportedDirectiveNames = new(StringComparer.Ordinal)
    {
        "page", "inject", "layout", "model", "section", "functions", "preservewhitespace", "rendermode",
        "addTagHelper", "removeTagHelper", "tagHelperPrefix", "helper",
    };

    /// <summary>
    /// Keywords whose parenthesized header is skipped as a whole in `ParseCodeNodes`, with a
    /// statement start after it.
    /// </summary>
    private static readonly HashSet<string> HeaderKeywords = new(StringComparer.Ordinal)
    {
        "if", "while", "for", "foreach", "using", "lock", "fixed",
    };

    /// <summary>
    /// Keywords followed directly by a statement, so markup may come right after them.
    /// </summary>
    private static readonly HashSet<string> StatementPrefixKeywords = new(StringComparer.Ordinal)
    {
        "else", "do", "try", "finally",
    };

    // ================================================================ 内部类型 ================================================================

    private enum Context
    {
        /// <summary>文件顶层。</summary>
        TopLevel,
        /// <summary>元素的子节点列表或语句流。</summary>
        Element,
        /// <summary>行级文本 <c>@:</c>：文本在行末结束。</summary>
        LineText,
    }

    /// <summary>
    /// Returned by `ParseCodeNodes`. `ParseCodeBody` treats only `Close` as closed, and
    /// `ParseSwitch` keeps looping while it sees `Label`.
    /// </summary>
    private enum CodeStop
    {
        /// <summary>遇到配对的 <c>}</c>，已消费。</summary>
        Close,
        /// <summary>遇到 <c>case</c>/<c>default</c> 标签，位置在关键字处。</summary>
        Label,
        /// <summary>输入用尽。</summary>
        Eof,
    }

    /// <summary>
    /// Returned by `ParseAttributes` to tell the element parsers how the open tag ended.
    /// </summary>
    private enum TagEnd
    {
        /// <summary>
        /// `&gt;` was consumed; children follow.
        /// </summary>
        Open,
        /// <summary>
        /// `/&gt;` was consumed; the element has no children.
        /// </summary>
        SelfClose,
        /// <summary>到文本尾或遇到 <c>&lt;</c> 都没有 <c>&gt;</c> 或 <c>/&gt;</c>。</summary>
        Missing,
    }
}
