/*
 * An element the parser could not finish, held as its name, its attributes and a ReasonSpan. Only
 * the attributes are exposed as children, since it holds no content.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class IncompleteElementSyntax : SyntaxNode
{
    public IncompleteElementSyntax(
        TextSpan span,
        string name,
        TextSpan nameSpan,
        IReadOnlyList<AttributeSyntax> attributes,
        TextSpan reasonSpan)
        : base(span)
    {
        Name = name;
        NameSpan = nameSpan;
        Attributes = attributes;
        ReasonSpan = reasonSpan;
    }

    public string Name { get; }
    public TextSpan NameSpan { get; }
    public IReadOnlyList<AttributeSyntax> Attributes { get; }
    public TextSpan ReasonSpan { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => Attributes;
}
