/*
 * Produces a new document whose markup text has its runs of whitespace collapsed, leaving code,
 * attributes and statement headers as they are. Normalize starts VisitList on the top-level items.
 * VisitList normalizes text nodes in markup content and hands every other node to Visit. Visit
 * rebuilds container nodes around freshly visited children and returns leaves unchanged. Inside
 * code bodies, switch sections and line text, text nodes are kept as written, but nested elements
 * and fragments there turn normalization back on for their own children. The input tree is not
 * modified.
 */
using System.Collections.Generic;
using System.Text;
using JalleDor.Markup.Compiler.Parsing;
using JalleDor.Markup.Compiler.Syntax;

namespace JalleDor.Markup.Compiler.Transforms;

/// <summary>
/// Collapses insignificant whitespace in markup text.
/// </summary>
public static class WhitespaceNormalizer
{
    public static DocumentSyntax Normalize(DocumentSyntax document)
    {
        return new DocumentSyntax(document.Span, VisitList(document.Items, true));
    }

    /// <summary>
    /// Normalizes a maximal run of markup text.
    ///
    /// - tab characters become spaces
    /// - lines are trimmed of spaces at their inner edges (NBSP is content)
    /// - every line-break between content lines becomes one space
    /// - returns null when nothing remains
    /// </summary>
    public static string? NormalizeText(string raw)
    {
        // Finds the last line holding something other than spaces and tabs; no separator space is
        // written after that line. With no such line the index stays at 0.
        List<string> lines = SplitLines(raw);
        int lastContentLine = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            if (HasContent(lines[i]))
            {
                lastContentLine = i;
            }
        }

        StringBuilder sb = new StringBuilder(raw.Length);
        for (int i = 0; i < lines.Count; i++)
        {
            string current = lines[i].Replace('\t', ' ');
            // The first line keeps its leading spaces and the last line keeps its trailing spaces,
            // so only the inner edges around breaks are trimmed. A single line therefore comes
            // back as it was, apart from tabs.
            if (i > 0)
            {
                current = current.TrimStart(' ');
            }

            if (i < lines.Count - 1)
            {
                current = current.TrimEnd(' ');
            }

            // Whitespace-only lines inside the run trim to empty and are skipped, so blank lines
            // add no extra space.
            if (current.Length == 0)
            {
                continue;
            }

            sb.Append(current);
            // Each written line except the last content line gets one trailing space, which stands
            // for the break after it.
            if (i != lastContentLine)
            {
                sb.Append(' ');
            }
        }

        // Null tells VisitList to drop the text node; empty input splits into one empty line and
        // so gives null.
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Only space and tab count as blank; any other character, including a no-break space, counts
    /// as content.
    /// </summary>
    private static bool HasContent(string line)
    {
        foreach (char ch in line)
        {
            if (ch != ' ' && ch != '\t')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splits on CR, LF or CRLF, with a CRLF pair counting as one break. There is always one more
    /// line than there are breaks, so "a\r\nb\n" gives "a", "b" and "".
    /// </summary>
    private static List<string> SplitLines(string raw)
    {
        List<string> lines = new List<string>();
        int lineStart = 0;
        for (int i = 0; i < raw.Length; i++)
        {
            char c = raw[i];
            if (c != '\r' && c != '\n')
            {
                continue;
            }

            lines.Add(raw.Substring(lineStart, i - lineStart));
            if (c == '\r' && i + 1 < raw.Length && raw[i + 1] == '\n')
            {
                i++;
            }

            lineStart = i + 1;
        }

        lines.Add(raw.Substring(lineStart));
        return lines;
    }

    /// <summary>
    /// normalizeText decides whether TextSyntax nodes directly in this list are collapsed. With it
    /// off, text nodes still pass to Visit, which returns them unchanged.
    /// </summary>
    private static IReadOnlyList<SyntaxNode> VisitList(
        IReadOnlyList<SyntaxNode> nodes,
        bool normalizeText)
    {
        List<SyntaxNode> result = new List<SyntaxNode>(nodes.Count);
        foreach (SyntaxNode node in nodes)
        {
            if (normalizeText && node is TextSyntax text)
            {
                string? normalized = NormalizeText(text.Text);
                if (normalized == null)
                {
                    continue;
                }

                // The original span is kept even though the text shrinks, and Value is recomputed
                // by decoding entities in the normalized text.
                result.Add(new TextSyntax(text.Span, normalized, Entities.Decode(normalized, true)));
            }
            else
            {
                result.Add(Visit(node));
            }
        }

        return result;
    }

    private static SyntaxNode Visit(SyntaxNode node)
    {
        switch (node)
        {
            case ElementSyntax element:
                return new ElementSyntax(
                    element.Span,
                    element.Name,
                    element.NameSpan,
                    element.TypeArguments,
                    element.Attributes,
                    VisitList(element.Children, normalizeText: true),
                    element.IsSelfClosing,
                    element.StartTagSpan,
                    element.EndTagSpan);

            case FragmentSyntax fragment:
                return new FragmentSyntax(
                    fragment.Span,
                    VisitList(fragment.Children, normalizeText: true),
                    fragment.StartTagSpan,
                    fragment.EndTagSpan);

            case StatementBlockSyntax statementBlock:
                return new StatementBlockSyntax(
                    statementBlock.Span,
                    VisitBody(statementBlock.Body));

            case IfSyntax ifSyntax:
                List<IfBranchSyntax> branches = new List<IfBranchSyntax>(ifSyntax.Branches.Count);
                foreach (IfBranchSyntax branch in ifSyntax.Branches)
                {
                    branches.Add(new IfBranchSyntax(
                        branch.Span,
                        branch.BranchKind,
                        branch.Condition,
                        branch.ConditionSpan,
                        VisitBody(branch.Body)));
                }

                return new IfSyntax(ifSyntax.Span, branches);

            case LoopSyntax loop:
                return new LoopSyntax(
                    loop.Span,
                    loop.LoopKind,
                    loop.Header,
                    loop.HeaderSpan,
                    VisitBody(loop.Body));

            case SwitchSyntax switchSyntax:
                List<SwitchSectionSyntax> sections = new List<SwitchSectionSyntax>(switchSyntax.Sections.Count);
                foreach (SwitchSectionSyntax section in switchSyntax.Sections)
                {
                    sections.Add(new SwitchSectionSyntax(
                        section.Span,
                        section.Labels,
                        VisitList(section.Nodes, normalizeText: false)));
                }

                return new SwitchSyntax(
                    switchSyntax.Span,
                    switchSyntax.Expression,
                    switchSyntax.ExpressionSpan,
                    sections,
                    switchSyntax.HasOpenBrace,
                    switchSyntax.IsClosed);

            case LineTextSyntax lineText:
                return new LineTextSyntax(lineText.Span, VisitList(lineText.Children, normalizeText: false));

            // Leaves such as text, expressions, comments and code blocks are returned as the same
            // instance.
            default:
                return node;
        }
    }

    private static CodeBodySyntax VisitBody(CodeBodySyntax body)
    {
        return new CodeBodySyntax(
            body.Span,
            VisitList(body.Nodes, normalizeText: false),
            body.HasOpenBrace,
            body.IsClosed);
    }
}
