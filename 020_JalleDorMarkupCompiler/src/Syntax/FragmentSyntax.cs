/*
 * A fragment: a start tag, children and an optional end tag, with no name or attributes. It has no
 * self-closing form, so IsClosed depends only on whether an end tag span was recorded.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class FragmentSyntax : SyntaxNode
{
    public FragmentSyntax(
        TextSpan span,
        IReadOnlyList<SyntaxNode> children,
        TextSpan startTagSpan,
        TextSpan? endTagSpan)
        : base(span)
    {
        Children = children;
        StartTagSpan = startTagSpan;
        EndTagSpan = endTagSpan;
    }

    public IReadOnlyList<SyntaxNode> Children { get; }
    public TextSpan StartTagSpan { get; }
    public TextSpan? EndTagSpan { get; }
    public bool IsClosed => EndTagSpan != null;

    public override IEnumerable<SyntaxNode> ChildNodes() => Children;
}
