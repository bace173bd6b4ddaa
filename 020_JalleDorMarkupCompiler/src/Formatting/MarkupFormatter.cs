using System;
using System.Collections.Generic;
using System.Text;
using JalleDor.Markup.Compiler.Parsing;
using JalleDor.Markup.Compiler.Syntax;
using JalleDor.Markup.Compiler.Transforms;

namespace JalleDor.Markup.Compiler.Formatting;

/// <summary>
/// Renders a Markup syntax tree back into source text, with consistent indentation on the
/// element spine and C# code bodies re-indented line by line by their brace depth.
/// <para>
/// Elements whose content holds text or an expression, and only inline children, are laid out
/// <b>inline</b>, exactly as written. Other elements are laid out as a block, with their
/// children indented one level. Code and style blocks get a blank line before them, and a blank
/// line separates directives from the other top-level sections.
/// </para>
/// </summary>
public static class MarkupFormatter
{
    private const string IndentUnit = "    ";
    // Caps the indentation written for deeply nested input.
    private const int MaxIndent = 64;

    private static readonly char[] LineBreaks = { '\n', '\r' };

    /// <summary>
    /// The formatted text of <paramref name="tree"/>. Documents that carry error-severity
    /// diagnostics are returned unchanged, since their tree structure may be fragments.
    /// </summary>
    public static string Format(MarkupSyntaxTree tree)
    {
        return TryFormat(tree, out var formatted)
            ? formatted
            : tree.Source.Text;
    }

    /// <summary>
    /// Formats <paramref name="tree"/>, refusing (and returning <c>false</c>) when it carries
    /// error-severity diagnostics whose tree structure may be fragments.
    /// </summary>
    public static bool TryFormat(MarkupSyntaxTree tree, out string formatted)
    {
        foreach (var diagnostic in tree.Diagnostics)
            if (diagnostic.IsError)
            {
                // The out value is the source text on refusal, so callers can use it either way.
                formatted = tree.Source.Text;
                return false;
            }

        formatted = Format(tree.Root);
        return true;
    }

    internal static string Format(DocumentSyntax document)
    {
        document = WhitespaceNormalizer.Normalize(document);
        var writer = new Writer();
        // The document body starts at the left margin.
        WriteTopLevel(writer, document.Items);
        return writer.ToString();
    }

    /// <summary>
    /// Top-level items at the document margin. When any top-level text or expression is present
    /// the document is in <b>mixed</b> mode: a line break only goes where it is free and at
    /// least one side is a block node. Without any text the document is <b>block</b>-laid-out:
    /// every item gets its own line.
    /// </summary>
    private static void WriteTopLevel(Writer w, IReadOnlyList<SyntaxNode> items)
    {
        // Mixed layout is chosen only when text or an expression sits directly at the top level.
        // Text nested in elements does not count.
        var layout = HasText(items) ? Layout.Mixed : Layout.Block;
        for (int i = 0; i < items.Count; i++)
        {
            bool sameLine = false;
            if (i > 0)
            {
                var prev = items[i - 1];
                if (ShouldBreak(layout, prev, items[i]))
                {
                    w.NewLine();
                    // A blank line separates sections and precedes each code or style block.
                    if (Category(prev) != Category(items[i])
                        || Category(items[i]) == 2)
                        w.NewLine();
                }
                else
                    sameLine = true;
            }

            WriteNode(w, items, i, sameLine);
        }

        // The output ends with a line break unless the last item ends in a space.
        if (items.Count > 0 && CanBreakAfter(items[items.Count - 1]))
            w.NewLine();
    }

    /// <summary>
    /// Whether a line break goes between two adjacent nodes under <paramref name="layout"/>.
    /// <see cref="Layout.Inline"/> content is one markup run, so nothing is ever inserted and
    /// the author's adjacency is preserved; block content breaks between every two nodes;
    /// mixed content only breaks where doing so is free and at least one side is a block node.
    /// </summary>
    private static bool ShouldBreak(Layout layout, SyntaxNode prev, SyntaxNode next)
    {
        switch (layout)
        {
            case Layout.Block:
                return true;
            case Layout.Mixed:
                return CanBreak(prev, next) && (IsBlockNode(prev) || IsBlockNode(next));
            default:
                // Inline layout never breaks, so the author's adjacency is kept.
                return false;
        }
    }

    /// <summary>
    /// 0 = directive, 1 = other content, 2 = code or style block. Used to put a blank line
    /// between page-level sections.
    /// </summary>
    private static int Category(SyntaxNode n)
    {
        // Code and style blocks form their own category, so they get a blank line both before them
        // and after them.
        return n is DirectiveSyntax ? 0 : n is CodeBlockSyntax or StyleBlockSyntax ? 2 : 1;
    }

    private static void WriteChildren(Writer w, IReadOnlyList<SyntaxNode> children, Layout layout)
    {
        for (int i = 0; i < children.Count; i++)
        {
            bool sameLine = false;
            if (i > 0)
            {
                if (ShouldBreak(layout, children[i - 1], children[i]))
                    w.NewLine();
                else
                    sameLine = true;
            }

            WriteNode(w, children, i, sameLine);
        }
    }

    private static bool HasText(IReadOnlyList<SyntaxNode> nodes)
    {
        foreach (var n in nodes)
            if (n is TextSyntax or ExpressionSyntax)
                return true;
        return false;
    }

    /// <summary>
    /// Whether a node is laid out inline: text, expressions, self-closing elements, and
    /// elements/fragments with inline content. Everything else surfaces on its own line.
    /// </summary>
    private static bool IsInlineNode(SyntaxNode n)
    {
        return n switch
        {
            TextSyntax or ExpressionSyntax => true,
            ElementSyntax e => e.IsSelfClosing || IsInlineContent(e.Children),
            FragmentSyntax f => IsInlineContent(f.Children),
            _ => false,
        };
    }

    /// <summary>
    /// Whether an element's content renders inline: it is empty, or every child is inline and
    /// the content has text or an expression (an element holding only tags is a block element).
    /// </summary>
    private static bool IsInlineContent(IReadOnlyList<SyntaxNode> children)
    {
        if (children.Count == 0)
            return true;

        // A list holding only tags is laid out as a block even when every tag is inline. For
        // example, `<ul><li>a</li></ul>` gives a block `ul` with an inline `li`.
        if (!HasText(children))
            return false;

        foreach (var c in children)
            if (!IsInlineNode(c))
                return false;

        return true;
    }

    /// <summary>
    /// Whether a node is laid out as a block: on its own line (possibly indented), surrounded
    /// by line breaks, with inner content indented.
    /// </summary>
    private static bool IsBlockNode(SyntaxNode n)
    {
        return !IsInlineNode(n);
    }

    /// <summary>
    /// Whether a line break may be inserted between two adjacent nodes: never after text that
    /// ends in a space or tab, and never before text that starts with one.
    /// </summary>
    private static bool CanBreak(SyntaxNode prev, SyntaxNode next)
    {
        if (!CanBreakAfter(prev))
            return false;

        return CanBreakBefore(next);
    }

    private static bool CanBreakAfter(SyntaxNode n)
    {
        // Non-text nodes and empty text never block a break.
        if (n is not TextSyntax t || t.Text.Length == 0)
            return true;

        return !IsSpace(t.Text[t.Text.Length - 1]);
    }

    private static bool CanBreakBefore(SyntaxNode n)
    {
        if (n is not TextSyntax t || t.Text.Length == 0)
            return true;

        return !IsSpace(t.Text[0]);
    }

    private static bool IsSpace(char c)
    {
        return c == ' ' || c == '\t';
    }

    private static bool IsLineBreak(char c)
    {
        return c == '\n' || c == '\r';
    }

    // Node output.

    private static void WriteNode(
        Writer w,
        IReadOnlyList<SyntaxNode> siblings,
        int index,
        bool sameLineAsPrevious)
    {
        switch (siblings[index])
        {
            case TextSyntax t:
                // A text run that starts with a lone `@` is escaped to `@@`, except directly
                // after a letter or digit on the same line, where it reads as part of an
                // e-mail address.
                if (t.Text.Length > 0 && t.Text[0] == '@' && !t.Text.StartsWith(
                    "@@", StringComparison.Ordinal)
                    && (!sameLineAsPrevious || !w.EmailAdjacent))
                    w.Write("@" + t.Text);
                else
                    w.Write(t.Text);
                return;
            case ExpressionSyntax e:
            {
                // Following text that would continue the expression forces the explicit form.
                bool extendsImplicit = index + 1 < siblings.Count
                    && siblings[index + 1] is TextSyntax after && after.Text.Length > 0
                    && ExtendsImplicit(after.Text);
                // An implicit `@x` written straight after a letter or digit would read as part of
                // an e-mail address, so the explicit form is used.
                WriteExpression(w, e, (sameLineAsPrevious && w.EmailAdjacent) || extendsImplicit);
                return;
            }
            case ElementSyntax element:
                WriteElement(w, element);
                return;
            case FragmentSyntax fragment:
                w.Write("<>");
                WriteContent(w, fragment.Children);
                w.Write("</>");
                return;
            case CommentSyntax comment:
                // Unclosed comments are written without their terminator, as in the source.
                w.Write(comment.IsHtml
                    ? "<!--" + comment.Content + (comment.IsClosed ? "-->" : "")
                    : "@*" + comment.Content + (comment.IsClosed ? "*@" : ""));
                return;
            case DirectiveSyntax d:
                // The value is added only when non-empty, so a bare directive has no trailing
                // space.
                w.Write("@" + d.Name + (d.Value.Length > 0 ? " " + d.Value : ""));
                return;
            case CodeBlockSyntax code:
                WriteCodeBlock(w, code);
                return;
            case StyleBlockSyntax style:
                // SVG style blocks keep their attributes; their content is written verbatim.
                if (style.IsSvg)
                {
                    w.Write("<style");
                    foreach (var a in style.Attributes)
                    {
                        w.Write(" "); WriteAttribute(w, a);
                    }
                    w.Write(">");
                    w.WriteRaw(style.Content);
                    w.Write("</style>");
                    return;
                }
                // Outside SVG, only the global flag of the style attributes is kept.
                var renderBlock = style;
                w.Write(renderBlock.IsGlobal ? "<style global>" : "<style>");
                w.WriteRaw(renderBlock.Content);
                w.Write("</style>");
                return;
            case StatementBlockSyntax statement:
                w.Write("@");
                WriteBody(w, statement.Body);
                return;
            case IfSyntax ifNode:
                WriteIf(w, ifNode);
                return;
            case LoopSyntax loop:
                w.Write("@" + loop.Keyword + " (" + loop.Header + ")");
                // The loop body's `{` goes on the line after the header, as with `if` branches.
                w.NewLine();
                WriteBody(w, loop.Body);
                return;
            case SwitchSyntax switchNode:
                WriteSwitch(w, switchNode);
                return;
            case LineTextSyntax lt:
                w.Write("@:");
                for (var i = 0; i < lt.Children.Count; i++)
                    WriteNode(w, lt.Children, i, true);
                return;
            case CSharpCodeSyntax raw:
                // Loose C# code is written trimmed.
                w.Write(raw.Code.Trim());
                return;
        }
    }

    /// <summary>
    /// Whether emitting <paramref name="text"/> directly after an expression would extend it
    /// into part of the same Razor expression: a member chain, call, index, null-forgiving or
    /// nullable continuation, or further identifier characters.
    /// </summary>
    private static bool ExtendsImplicit(string text)
    {
        // Callers pass only non-empty text.
        char c = text[0];
        return c == '.' || c == '(' || c == '[' || c == '!' || c == '?'
            || MarkupParser.IsIdentPart(c);
    }

    private static void WriteExpression(Writer w, ExpressionSyntax e, bool forceExplicit)
    {
        // Code that would read as an unsupported directive name keeps the explicit form.
        if (e.IsExplicit || forceExplicit || MarkupParser.IsUnsupportedDirectiveName(e.Code))
            w.Write("@(" + e.Code + ")");
        else
            w.WriteImplicitExpression("@" + e.Code);
    }

    // Elements.

    private static void WriteElement(Writer w, ElementSyntax e)
    {
        w.Write("<" + e.Name);
        if (e.TypeArguments != null)
            w.Write("<" + e.TypeArguments + ">");

        foreach (var attr in e.Attributes)
        {
            w.Write(" ");
            WriteAttribute(w, attr);
        }

        if (e.IsSelfClosing)
        {
            w.Write(" />");
            return;
        }

        w.Write(">");
        WriteContent(w, e.Children);
        w.Write("</" + e.Name + (e.TypeArguments != null ? "<" + e.TypeArguments + ">" : "") + ">");
    }

    /// <summary>
    /// Writes an element's content, laid out per <see cref="IsInlineContent"/>.
    /// </summary>
    private static void WriteContent(Writer w, IReadOnlyList<SyntaxNode> children)
    {
        if (children.Count == 0)
            return;

        if (IsInlineContent(children))
        {
            WriteChildren(w, children, Layout.Inline);
            return;
        }

        var layout = HasText(children) ? Layout.Mixed : Layout.Block;

        // First and last child get a leading/trailing break unless they start or end
        // with a space.
        bool breakFirst = CanBreakBefore(children[0]);
        bool breakLast = CanBreakAfter(children[children.Count - 1]);

        // The indent is raised before the first break so the children get one more level. It is
        // lowered before the last break so the closing tag returns to the parent's level.
        w.Indent++;
        if (breakFirst)
            w.NewLine();
        WriteChildren(w, children, layout);
        w.Indent--;

        if (breakLast)
            w.NewLine();
    }

    private static void WriteAttribute(Writer w, AttributeSyntax a)
    {
        w.Write(a.FullName);
        var value = a.Value;
        if (value == null)
            return;

        w.Write("=");
        // A quote of '\0' marks an unquoted value. Such values are always written quoted unless
        // they are a single expression.
        if (value.Quote == '\0')
        {
            // An unquoted single-expression value is written as an expression.
            if (value.SingleExpression is { } single)
            {
                WriteExpression(w, single, false);
                return;
            }

            var text = value.LiteralText ?? "";
            // Single quotes are used only when the text has a double quote but no single quote.
            // Otherwise double quotes are used.
            char q = text.IndexOf('"') >= 0 && text.IndexOf('\'') < 0 ? '\'' : '"';
            // This is only true when both quote kinds are present, so each `"` becomes `&quot;`.
            // For example, a"b'c is written as "a&quot;b'c".
            if (text.IndexOf(q) >= 0)
                text = text.Replace("\"", "&quot;");
            w.Write(q + text + q);
            return;
        }

        // A quoted value is rebuilt with its original quote character, literal parts verbatim and
        // expressions in their original form.
        var sb = new StringBuilder();
        sb.Append(value.Quote);
        foreach (var p in value.Parts)
        {
            switch (p)
            {
                case AttributeLiteralSyntax lit:
                    sb.Append(lit.Text);
                    break;
                case ExpressionSyntax expr:
                    sb.Append(expr.IsExplicit ? "@(" + expr.Code + ")" : "@" + expr.Code);
                    break;
            }
        }

        sb.Append(value.Quote);
        w.Write(sb.ToString());
    }

    // Code blocks.

    private static void WriteIf(Writer w, IfSyntax i)
    {
        for (int k = 0; k < i.Branches.Count; k++)
        {
            var branch = i.Branches[k];
            // Each else branch starts on the line after the previous branch's `}`.
            if (k > 0)
                w.NewLine();

            switch (branch.BranchKind)
            {
                case IfBranchKind.If:
                    w.Write("@if (" + branch.Condition + ")");
                    break;
                case IfBranchKind.ElseIf:
                    w.Write("else if (" + branch.Condition + ")");
                    break;
                default:
                    w.Write("else");
                    break;
            }

            w.NewLine();
            WriteBody(w, branch.Body);
        }
    }

    private static void WriteSwitch(Writer w, SwitchSyntax s)
    {
        w.Write("@switch (" + s.Expression + ")");
        w.NewLine();
        w.Write("{");
        int indent = w.Indent;

        foreach (var section in s.Sections)
        {
            // This is reset for each section because WriteCodeNodes leaves the indent at its own
            // base level. Labels sit one level in, and statements sit two levels in when labels
            // exist, otherwise one.
            w.Indent = indent + 1;
            foreach (var label in section.Labels)
            {
                w.NewLine();
                w.Write(label.Text.Trim());
            }

            // Section statements sit one level below their case labels.
            WriteCodeNodes(w, section.Nodes, section.Labels.Count > 0 ? indent + 2 : indent + 1);
        }

        w.Indent = indent;
        w.NewLine();
        w.Write("}");
    }

    private static void WriteBody(Writer w, CodeBodySyntax body)
    {
        w.Write("{");
        // The level is captured before the body so the closing `}` lines up with the opening line.
        int indent = w.Indent;
        WriteCodeNodes(w, body.Nodes, indent + 1);
        w.Indent = indent;
        w.NewLine();
        w.Write("}");
    }

    private static void WriteCodeNodes(Writer w, IReadOnlyList<SyntaxNode> nodes, int indent)
    {
        // One indenter spans all code pieces of the body, so braces opened in one piece and closed
        // in another still balance.
        var indenter = new CodeIndenter();
        foreach (var n in nodes)
        {
            if (n is CSharpCodeSyntax cs)
            {
                indenter.WriteCode(w, cs.Code, indent);
                continue;
            }

            // Embedded markup node: on its own line, at the markup level of the code before it.
            w.Indent = indent + indenter.MarkupLevel;
            w.NewLine();
            WriteNode(w, new[] { n }, 0, false);
            indenter.AfterStatement();
        }

        // Callers rely on w.Indent being back at the base level after nested markup has changed
        // it.
        w.Indent = indent;
    }

    private static void WriteCodeBlock(Writer w, CodeBlockSyntax cb)
    {
        w.Write("@code {");
        int indent = w.Indent;
        new CodeIndenter().WriteCode(w, cb.Code, indent + 1);
        w.Indent = indent;
        w.NewLine();
        // An unclosed code block is written without `}`, matching the source.
        if (cb.IsClosed)
            w.Write("}");
    }

    /// <summary>
    /// Re-indents the interior of a C# code context by <c>{</c>/<c>}</c> nesting depth while
    /// preserving its text. Each character is classified (code / literal / comment / protected),
    /// so a <c>{</c> or <c>}</c> inside a string or a comment never moves the nesting depth. A
    /// line is re-emitted trimmed, one indent unit per nesting level, one level deeper when it
    /// continues a statement. A string or comment that spans lines moves with its first line —
    /// its continuation lines are written verbatim.
    /// </summary>
    private sealed class CodeIndenter
    {
        public int Depth { get; private set; }

        /// <summary>
        /// Indent level for an embedded markup node following this code: the code's brace
        /// depth, one level deeper when the preceding code does not end in a terminator
        /// (the markup continues a statement).
        /// </summary>
        public int MarkupLevel => Depth + (IsTerminator(_prevEnd) ? 0 : 1);

        /// <summary>
        /// Starting at '{' means the first line is never treated as a continuation, and MarkupLevel
        /// starts at Depth.
        /// </summary>
        private char _prevEnd = '{';
        private bool _pendingBlank;
        private bool _wroteAny;

        private static bool IsTerminator(char c)
        {
            return c == ';' || c == '{' || c == '}' || c == ':' || c == ']';
        }

        /// <summary>
        /// Records that an embedded markup statement was written: it ends like a <c>;</c>.
        /// </summary>
        public void AfterStatement()
        {
            _prevEnd = ';';
            // A blank line pending before an embedded markup node is discarded, because
            // WriteCodeNodes writes the node without checking it.
            _pendingBlank = false;
            _wroteAny = true;
        }

        public void WriteCode(Writer w, string code, int indent)
        {
            var cls = Classify(code);

            int start = 0;
            string prevTerminator = "";
            // The `<=` lets a line that starts right after a final line break be processed as an
            // empty line, which can set a pending blank line. With empty code the loop ends at
            // once.
            while (start <= code.Length)
            {
                int eol = start;
                while (eol < code.Length && code[eol] != '\n' && code[eol] != '\r')
                    eol++;

                // This is the width of the line break. CRLF counts as 2 and a lone CR or LF as 1.
                // For example, "a\r\nb" gives eol 1, brk 2 and a next start of 3.
                int brk = eol >= code.Length
                    ? 0
                    : code[eol] == '\r' && eol + 1 < code.Length && code[eol + 1] == '\n'
                    ? 2
                    : 1;

                // The line continues a multi-line literal or comment.
                bool leadProtected = start > 0 && cls[start - 1] == CharClass.Protected;
                // The line break after this line belongs to a multi-line literal or comment.
                bool trailProtected = brk > 0 && cls[eol] == CharClass.Protected;
                string raw = code.Substring(start, eol - start);

                // A blank first line is skipped.
                if (start != 0 || raw.Trim().Length != 0)
                    WriteLine(w, raw, code, cls, start, eol, leadProtected, trailProtected,
                        indent, prevTerminator);

                if (brk == 0)
                    break;

                // The original break is kept so a continuation line of a multi-line literal or
                // comment can replay it exactly. Every other line break is written as '\n' by
                // Writer.NewLine.
                prevTerminator = code.Substring(eol, brk);
                start = eol + brk;
            }
        }

        private void WriteLine(
            Writer w,
            string raw,
            string code,
            CharClass[] cls,
            int start,
            int end,
            bool leadProtected,
            bool trailProtected,
            int indent,
            string prevTerminator)
        {
            if (leadProtected)
            {
                // Continuation of a multi-line literal or comment: written verbatim after its
                // original line ending.
                w.WriteRaw(prevTerminator);
                // Trailing spaces are trimmed only on the atom's last line. Elsewhere they are
                // part of the literal or comment text.
                w.WriteRaw(trailProtected ? raw : raw.TrimEnd());
                _wroteAny = true;
                UpdateState(code, cls, start, end);
                return;
            }

            // When the line break belongs to a multi-line atom, trailing whitespace is kept
            // because it is inside that atom.
            string text = trailProtected ? raw.TrimStart() : raw.Trim();
            if (text.Length == 0)
            {
                // Consecutive blank lines collapse into one pending blank line. Blank lines before
                // any written line are dropped.
                if (_wroteAny)
                    _pendingBlank = true;
                return;
            }

            // The line closes a block when its first non-space character is a code `}`.
            int closes = 0;
            for (int i = start; i < end; i++)
            {
                if (cls[i] == CharClass.Space)
                    continue;
                if (cls[i] != CharClass.Code || code[i] != '}')
                    break;
                closes = 1;
                break;
            }
            // The line is indented one extra level when it continues a statement, meaning the
            // previous code character was not a terminator. For example, at Depth 1 after "if
            // (x)", the line "y();" goes to depth 2, but "{" stays at 1.
            bool continued = text[0] != '#' && closes == 0 && text[0] != '{'
                && !IsTerminator(_prevEnd);
            // A line starting with a code `}` is placed at the level it closes. The clamp keeps
            // unbalanced closers at the margin.
            int depth = Depth - closes + (continued ? 1 : 0);
            if (depth < 0)
                depth = 0;

            // Only the very first line can follow an already open line such as "@code {" or a "{",
            // so the `#` text is appended there rather than on a new line.
            if (start == 0 && text[0] == '#')
            {
                // A `#` line at the start of the code stays on the current line behind a space.
                w.Write(" " + text);
                _wroteAny = true;
                UpdateState(code, cls, start, end);
                return;
            }

            if (_pendingBlank)
                w.NewLine();
            _pendingBlank = false;
            w.Indent = indent + depth;
            w.NewLine();
            w.Write(text);
            _wroteAny = true;

            UpdateState(code, cls, start, end);
        }

        private void UpdateState(string code, CharClass[] cls, int start, int end)
        {
            for (int i = start; i < end; i++)
            {
                var k = cls[i];
                if (k == CharClass.Code)
                {
                    char c = code[i];
                    if (c == '{')
                        Depth++;
                    else if (c == '}' && Depth > 0)
                        Depth--;
                    _prevEnd = c;
                }
                else if (k == CharClass.Literal)
                {
                    // A line ending in a literal counts as unterminated, so the next line indents
                    // as a continuation.
                    _prevEnd = '"';
                }
                // Comment text never changes the line-joining state.
            }
        }
    }

    private sealed class Writer
    {
        private readonly StringBuilder _sb = new StringBuilder();
        private bool _atLineStart = true;
        private bool _endsWithImplicit;

        public int Indent { get; set; }

        /// <summary>
        /// Whether the output ends, on the current line, in a letter or digit that is not part
        /// of an implicit expression — an <c>@</c> written now would read as an e-mail address.
        /// </summary>
        public bool EmailAdjacent =>
            !_atLineStart && !_endsWithImplicit && _sb.Length > 0
            && char.IsLetterOrDigit(_sb[_sb.Length - 1]);

        public void WriteImplicitExpression(string s)
        {
            Write(s);
            _endsWithImplicit = true;
        }

        public void Write(string s)
        {
            if (s.Length == 0)
                return;

            // Any later write clears the flag, so EmailAdjacent ignores only an implicit
            // expression written immediately before.
            _endsWithImplicit = false;
            if (_atLineStart)
            {
                // Indentation is capped at 64 levels (256 spaces), however deep the nesting.
                int levels = Indent < MaxIndent ? Indent : MaxIndent;
                for (int i = 0; i < levels; i++)
                    _sb.Append(IndentUnit);
                _atLineStart = false;
            }

            _sb.Append(s);
        }

        public void WriteRaw(string s)
        {
            if (s.Length == 0)
                return;

            _endsWithImplicit = false;
            _sb.Append(s);
            // Raw text is never indented. When it ends in a line break, the next Write indents as
            // at a line start.
            _atLineStart = IsLineBreak(s[s.Length - 1]);
        }

        public void NewLine()
        {
            // Output always uses '\n'. Only replayed continuation breaks keep their original form.
            _sb.Append('\n');
            _atLineStart = true;
            _endsWithImplicit = false;
        }

        public override string ToString()
        {
            return _sb.ToString();
        }
    }

    private enum CharClass : byte
    {
        /// <summary>Whitespace between code tokens.</summary>
        Space,
        /// <summary>Code — braces inside it move the nesting depth.</summary>
        Code,
        /// <summary>Literal on one line: braces are not code.</summary>
        Literal,
        /// <summary>Comment on one line: braces are not code.</summary>
        Comment,
        /// <summary>
        /// Interior of a literal or comment spanning lines: it is content that moves with
        /// its first line.
        /// </summary>
        Protected,
    }

    private enum Layout
    {
        Inline,
        Block,
        Mixed,
    }

    private static CharClass[] Classify(string code)
    {
        var cls = new CharClass[code.Length];
        int firstBreak = code.IndexOfAny(LineBreaks);
        if (firstBreak < 0)
            firstBreak = code.Length;

        int i = 0;
        while (i < code.Length)
        {
            // A `#` on the first line is plain code, not the start of an atom.
            int end = code[i] == '#' && i < firstBreak
                ? i
                : CSharpScanner.SkipAtom(code, i);
            // A positive length means a literal or comment atom starts at i. All of its characters
            // share one class, so braces inside it never change Depth.
            if (end > i)
            {
                bool comment = CSharpScanner.IsTriviaAtom(code, i);
                bool multiLine = code.IndexOfAny(LineBreaks, i, end - i) >= 0;
                var kind = multiLine ? CharClass.Protected : comment ? CharClass.Comment : CharClass.Literal;
                for (int j = i; j < end; j++)
                    cls[j] = kind;
                // The last character of a multi-line atom stays protected only when it is a
                // line break.
                if (multiLine && !comment)
                    cls[end - 1] = IsLineBreak(code[end - 1])
                        ? CharClass.Protected
                        : CharClass.Literal;
                else if (multiLine)
                    cls[end - 1] = IsLineBreak(code[end - 1])
                        ? CharClass.Protected
                        : CharClass.Comment;
                i = end;
                continue;
            }

            // Characters outside any atom are classified one at a time. Only these Code characters
            // can move Depth or _prevEnd.
            cls[i] = char.IsWhiteSpace(code[i]) ? CharClass.Space : CharClass.Code;
            i++;
        }

        return cls;
    }
}
