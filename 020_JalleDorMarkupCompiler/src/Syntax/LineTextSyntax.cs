/*
 * A line of text made of child nodes; the whitespace normalizer leaves text nodes directly inside
 * it unnormalized.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class LineTextSyntax : SyntaxNode
{
    public LineTextSyntax(TextSpan span, IReadOnlyList<SyntaxNode> children)
        : base(span)
    {
        Children = children;
    }

    public IReadOnlyList<SyntaxNode> Children { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => Children;
}
