/*
 * The root of a parsed document; its Items are the top-level nodes and are also its children.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class DocumentSyntax : SyntaxNode
{
    public DocumentSyntax(TextSpan span, IReadOnlyList<SyntaxNode> items)
        : base(span)
    {
        Items = items;
    }

    public IReadOnlyList<SyntaxNode> Items { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => Items;
}
