/*
 * A statement block wraps a code body. The code body holds a run of nodes with flags for a found
 * opening brace and for closure. Raw C# code is a leaf that holds only its text.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class StatementBlockSyntax : SyntaxNode
{
    public StatementBlockSyntax(TextSpan span, CodeBodySyntax body)
        : base(span)
    {
        Body = body;
    }

    public CodeBodySyntax Body { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => new SyntaxNode[] { Body };
}

public sealed class CSharpCodeSyntax : SyntaxNode
{
    public CSharpCodeSyntax(TextSpan span, string code)
        : base(span)
    {
        Code = code;
    }

    public string Code { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => None;
}

/// <summary>
/// HasOpenBrace and IsClosed are stored separately, so a body can record an opening brace but no
/// closing one.
/// </summary>
public sealed class CodeBodySyntax : SyntaxNode
{
    public CodeBodySyntax(
        TextSpan span,
        IReadOnlyList<SyntaxNode> nodes,
        bool hasOpenBrace,
        bool isClosed)
        : base(span)
    {
        Nodes = nodes;
        HasOpenBrace = hasOpenBrace;
        IsClosed = isClosed;
    }

    public IReadOnlyList<SyntaxNode> Nodes { get; }
    public bool HasOpenBrace { get; }
    public bool IsClosed { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => Nodes;
}
