/*
 * Renders a syntax tree as indented text, one line per node. Each line holds the node's KindName,
 * kind-specific details with strings quoted and escaped, and optionally its span. Children follow
 * depth-first, indented two more spaces. The structural mode drops spans, the explicit/implicit
 * flag and the attribute quote style, and it trims or normalizes code text.
 */
using System;
using System.Text;

namespace JalleDor.Markup.Compiler.Syntax
{
    public static class SyntaxPrinter
    {
        public static string Print(SyntaxNode node, bool includeSpans = false, bool structuralOnly = false)
        {
            var sb = new StringBuilder();
            // Spans are printed only when includeSpans is true and structuralOnly is false.
            Write(sb, node, 0, includeSpans && !structuralOnly, structuralOnly);
            return sb.ToString();
        }

        // Goes line by line: trim, drop blanks, and join with \n.
        private static string NormalizeCode(string code)
        {
            var sb = new StringBuilder();
            // Splitting on both `\n` and `\r` turns each CR LF into an empty piece, which is then
            // dropped. `  x = 1;\r\n\r\n  y();` becomes `x = 1;\ny();`.
            foreach (var line in code.Split('\n', '\r'))
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(trimmed);
            }
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, SyntaxNode node, int indent, bool spans, bool structural)
        {
            // Each depth level adds two spaces of indentation.
            sb.Append(' ', indent * 2).Append(node.KindName);
            // Node types not listed below print their KindName only, followed by the span and
            // their children.
            switch (node)
            {
                case DirectiveSyntax d:
                    sb.Append(' ').Append(d.Name).Append(' ').Append(Quote(d.Value));
                    break;
                case CodeBlockSyntax c:
                    sb.Append(' ').Append(Quote(structural ? NormalizeCode(c.Code) : c.Code));
                    if (!c.IsClosed) sb.Append(" (unclosed)");
                    break;
                case StyleBlockSyntax s:
                    if (s.IsGlobal) sb.Append(" global");
                    sb.Append(' ').Append(Quote(s.Content));
                    break;
                case CommentSyntax c:
                    if (c.IsHtml) sb.Append(" html");
                    sb.Append(' ').Append(Quote(c.Content));
                    break;
                case TextSyntax t:
                    sb.Append(' ').Append(Quote(t.Value));
                    break;
                case ExpressionSyntax e:
                    if (!structural)
                        sb.Append(e.IsExplicit ? " explicit" : " implicit");
                    sb.Append(' ').Append(Quote(e.Code));
                    break;
                case ElementSyntax e:
                    // No space between name and type arguments.
                    sb.Append(' ').Append(e.Name);
                    // A name `List` with type arguments `T` prints as `List<T>`.
                    if (e.TypeArguments != null) sb.Append('<').Append(e.TypeArguments).Append('>');
                    // The self-closing check comes first, so a self-closing element is never
                    // marked unclosed.
                    if (e.IsSelfClosing) sb.Append(" />");
                    else if (!e.IsClosed) sb.Append(" (unclosed)");
                    break;
                case FragmentSyntax f:
                    if (!f.IsClosed) sb.Append(" (unclosed)");
                    break;
                case IncompleteElementSyntax i:
                    sb.Append(' ').Append(i.Name).Append(" (incomplete)");
                    break;
                case AttributeSyntax a:
                    sb.Append(' ').Append(a.FullName);
                    break;
                case AttributeValueSyntax v:
                    if (structural) break;
                    // A quote character of `\0` prints as `unquoted`.
                    sb.Append(' ').Append(v.Quote == '\0' ? "unquoted" : v.Quote.ToString());
                    break;
                case AttributeLiteralSyntax l:
                    // Structural mode prints Value and the other mode prints Text.
                    sb.Append(' ').Append(Quote(structural ? l.Value : l.Text));
                    break;
                case CSharpCodeSyntax c:
                    sb.Append(' ').Append(Quote(structural ? NormalizeCode(c.Code) : c.Code));
                    break;
                case CodeBodySyntax c:
                    if (!c.IsClosed) sb.Append(" (unclosed)");
                    break;
                case IfBranchSyntax b:
                    sb.Append(' ').Append(b.BranchKind);
                    // The condition is printed only when it is not null.
                    if (b.Condition != null) sb.Append(' ').Append(Quote(structural ? b.Condition.Trim() : b.Condition));
                    break;
                case LoopSyntax l:
                    sb.Append(' ').Append(l.Keyword).Append(' ').Append(Quote(structural ? l.Header.Trim() : l.Header));
                    break;
                case SwitchSyntax s:
                    sb.Append(' ').Append(Quote(structural ? s.Expression.Trim() : s.Expression));
                    break;
                case SwitchLabelSyntax l:
                    sb.Append(' ').Append(Quote(structural ? l.Text.Trim() : l.Text));
                    break;
            }

            // The span goes after the kind-specific details and before the line break.
            if (spans) sb.Append(' ').Append(node.Span);
            sb.Append('\n');

            // Children are visited in ChildNodes order, so the recursion goes as deep as the tree
            // does.
            foreach (var child in node.ChildNodes())
                Write(sb, child, indent + 1, spans, structural);
        }

        /// <summary>
        /// Only newline, carriage return, tab, double quote and backslash are escaped; other
        /// characters are copied as they are. A null argument throws NullReferenceException at
        /// `s.Length`. Example: `a"b` becomes `"a\"b"`.
        /// </summary>
        private static string Quote(string s)
        {
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
