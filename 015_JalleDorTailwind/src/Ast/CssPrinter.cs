/*
 * Turns a list of AST nodes into CSS text, either pretty (two spaces of indent per nesting level,
 * one item per line) or minified. Print chooses the mode once for the whole tree. It then feeds
 * each top-level node, in order, to a recursive walker. All output goes into one StringBuilder, so
 * children land inside their parent's braces. Only Rule, AtRule, Declaration and Comment nodes
 * produce text; a node of any other kind is skipped along with all of its children.
 */
using System.Collections.Generic;
using System.Text;

namespace JalleDor.Tailwind.Ast;

internal static class CssPrinter
{
    /// <summary>
    /// The result joins the output of each top-level node in list order, so an empty list yields an
    /// empty string.
    /// </summary>
    public static string Print(List<AstNode> ast, bool minify)
    {
        var sb = new StringBuilder();
        if (minify)
            foreach (var node in ast) PrintMinified(node, sb);
        else
            foreach (var node in ast) PrintPretty(node, 0, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Depth 3, for example, writes six spaces.
    /// </summary>
    private static void Indent(StringBuilder sb, int depth)
    {
        for (int i = 0; i < depth; i++) sb.Append("  ");
    }

    private static void PrintPretty(AstNode node, int depth, StringBuilder sb)
    {
        switch (node.Kind)
        {
            case AstKind.Rule:
                Indent(sb, depth);
                sb.Append(node.Selector).Append(" {\n");
                foreach (var child in node.Nodes)
                    PrintPretty(child, depth + 1, sb);
                Indent(sb, depth);
                sb.Append("}\n");
                break;

            case AstKind.AtRule:
                Indent(sb, depth);
                // An at-rule with no children prints as a statement, e.g. name "import" and params
                // "x" give "import x;". Name is written as stored, with no '@' added here.
                if (node.Nodes.Count == 0)
                {
                    sb.Append(node.Name).Append(' ').Append(node.Params).Append(";\n");
                }
                else
                {
                    sb.Append(node.Name);
                    // With params, one space sits on each side of them before the brace. With
                    // empty params, a single space separates name and brace.
                    if (node.Params.Length > 0) sb.Append(' ').Append(node.Params).Append(' ');
                    else sb.Append(' ');
                    sb.Append("{\n");
                    foreach (var child in node.Nodes)
                        PrintPretty(child, depth + 1, sb);
                    Indent(sb, depth);
                    sb.Append("}\n");
                }
                break;

            case AstKind.Declaration:
                Indent(sb, depth);
                // Property and value are written verbatim with ": " between them. The Important
                // flag adds " !important" before the semicolon.
                sb.Append(node.Property).Append(": ").Append(node.Value);
                if (node.Important)
                    sb.Append(" !important");
                sb.Append(";\n");
                break;

            case AstKind.Comment:
                Indent(sb, depth);
                // No padding is added inside the delimiters, so any spaces must be part of Value.
                sb.Append("/*").Append(node.Value).Append("*/\n");
                break;
        }
    }

    private static void PrintMinified(AstNode node, StringBuilder sb)
    {
        switch (node.Kind)
        {
            case AstKind.Rule:
                sb.Append(node.Selector).Append('{');
                foreach (var child in node.Nodes)
                    PrintMinified(child, sb);
                // Drops the last child's semicolon before closing, e.g. "a{color:red;" becomes
                // "a{color:red" and then "a{color:red}". An empty block ends in '{', so nothing is
                // trimmed.
                TrimSemicolon(sb);
                sb.Append('}');
                break;

            case AstKind.AtRule:
                if (node.Nodes.Count == 0)
                {
                    sb.Append(node.Name).Append(' ').Append(node.Params).Append(';');
                }
                else
                {
                    sb.Append(node.Name);
                    // No space before the brace here, e.g. name "media" with params "screen" gives
                    // "media screen{".
                    if (node.Params.Length > 0) sb.Append(' ').Append(node.Params);
                    sb.Append('{');
                    foreach (var child in node.Nodes)
                        PrintMinified(child, sb);
                    TrimSemicolon(sb);
                    sb.Append('}');
                }
                break;

            case AstKind.Declaration:
                sb.Append(node.Property).Append(':').Append(node.Value);
                // The minified form has no space before !important.
                if (node.Important)
                    sb.Append("!important");
                sb.Append(';');
                break;

            case AstKind.Comment:
                // Only comment text starting with '!' survives minification. Other comments,
                // including null or empty ones, produce nothing.
                if (node.Value is not null && node.Value.Length > 0 && node.Value[0] == '!')
                    sb.Append("/*").Append(node.Value).Append("*/");
                break;
        }
    }

    /// <summary>
    /// Removes at most one character, and only when the builder's last character is ';'. Because
    /// the builder holds all output so far, this checks whatever the last child wrote.
    /// </summary>
    private static void TrimSemicolon(StringBuilder sb)
    {
        if (sb.Length > 0 && sb[^1] == ';')
            sb.Length--;
    }
}
