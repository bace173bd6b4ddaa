/*
 * Nodes for control flow written in markup: if chains, loops and switches. Each statement keeps
 * its header text and span as strings and puts the markup it controls in a CodeBodySyntax, or in
 * sections for a switch. As a result, tree walks reach the bodies but never the headers. Optional
 * keyword and brace spans let later stages point at those tokens.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class IfSyntax : SyntaxNode
{
    public IfSyntax(TextSpan span, IReadOnlyList<IfBranchSyntax> branches)
        : base(span)
    {
        Branches = branches;
    }

    /// <summary>
    /// The branches in source order, each with its own kind, condition and body.
    /// </summary>
    public IReadOnlyList<IfBranchSyntax> Branches { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => Branches;
}

public sealed class IfBranchSyntax : SyntaxNode
{
    public IfBranchSyntax(
        TextSpan span,
        IfBranchKind branchKind,
        string condition,
        TextSpan conditionSpan,
        CodeBodySyntax body,
        TextSpan? keywordSpan = null)
        : base(span)
    {
        BranchKind = branchKind;
        Condition = condition;
        ConditionSpan = conditionSpan;
        Body = body;
        KeywordSpan = keywordSpan;
    }

    public IfBranchKind BranchKind { get; }
    public string Condition { get; }
    public TextSpan ConditionSpan { get; }
    public CodeBodySyntax Body { get; }
    public TextSpan? KeywordSpan { get; }

    /// <summary>
    /// Only the body is a child; the condition stays text and is never walked.
    /// </summary>
    public override IEnumerable<SyntaxNode> ChildNodes() => new SyntaxNode[] { Body };
}

public sealed class LoopSyntax : SyntaxNode
{
    public LoopSyntax(
        TextSpan span,
        LoopKind loopKind,
        string header,
        TextSpan headerSpan,
        CodeBodySyntax body,
        TextSpan? keywordSpan = null)
        : base(span)
    {
        LoopKind = loopKind;
        Header = header;
        HeaderSpan = headerSpan;
        Body = body;
        KeywordSpan = keywordSpan;
    }

    public LoopKind LoopKind { get; }
    public string Header { get; }
    public TextSpan HeaderSpan { get; }
    public CodeBodySyntax Body { get; }
    public TextSpan? KeywordSpan { get; }
    /// <summary>
    /// Maps the kind back to its keyword: Foreach gives "foreach", For gives "for", and any other
    /// value falls through to "while".
    /// </summary>
    public string Keyword => LoopKind switch { LoopKind.Foreach => "foreach", LoopKind.For => "for", _ => "while" };

    public override IEnumerable<SyntaxNode> ChildNodes() => new SyntaxNode[] { Body };
}

public sealed class SwitchSyntax : SyntaxNode
{
    public SwitchSyntax(
        TextSpan span,
        string expression,
        TextSpan expressionSpan,
        IReadOnlyList<SwitchSectionSyntax> sections,
        bool hasOpenBrace,
        bool isClosed,
        TextSpan? keywordSpan = null,
        TextSpan? braceSpan = null)
        : base(span)
    {
        Expression = expression;
        ExpressionSpan = expressionSpan;
        Sections = sections;
        HasOpenBrace = hasOpenBrace;
        IsClosed = isClosed;
        KeywordSpan = keywordSpan;
        BraceSpan = braceSpan;
    }

    public string Expression { get; }
    public TextSpan ExpressionSpan { get; }
    public IReadOnlyList<SwitchSectionSyntax> Sections { get; }
    /// <summary>
    /// HasOpenBrace and IsClosed let a switch whose opening or closing brace is missing still form
    /// a node.
    /// </summary>
    public bool HasOpenBrace { get; }
    public bool IsClosed { get; }
    public TextSpan? KeywordSpan { get; }
    public TextSpan? BraceSpan { get; }

    /// <summary>
    /// The children are the sections only; the switched expression is text.
    /// </summary>
    public override IEnumerable<SyntaxNode> ChildNodes() => Sections;
}

public sealed class SwitchSectionSyntax : SyntaxNode
{
    public SwitchSectionSyntax(
        TextSpan span,
        IReadOnlyList<SwitchLabelSyntax> labels,
        IReadOnlyList<SyntaxNode> nodes)
        : base(span)
    {
        Labels = labels;
        Nodes = nodes;
    }

    public IReadOnlyList<SwitchLabelSyntax> Labels { get; }
    public IReadOnlyList<SyntaxNode> Nodes { get; }

    /// <summary>
    /// Yields the labels before the nodes, so every label of a section is visited before its
    /// content.
    /// </summary>
    public override IEnumerable<SyntaxNode> ChildNodes()
    {
        foreach (SwitchLabelSyntax label in Labels)
        {
            yield return label;
        }

        foreach (SyntaxNode node in Nodes)
        {
            yield return node;
        }
    }
}

/// <summary>
/// A single label of a switch section, held as its text with a flag for the default label; it has
/// no children.
/// </summary>
public sealed class SwitchLabelSyntax : SyntaxNode
{
    public SwitchLabelSyntax(TextSpan span, string text, bool isDefault)
        : base(span)
    {
        Text = text;
        IsDefault = isDefault;
    }

    public string Text { get; }
    public bool IsDefault { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => None;
}
