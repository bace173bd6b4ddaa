/*
 * An element with its tag name, optional type arguments, attributes and children, plus spans for
 * the start tag, the end tag and their names. Closure is derived from those spans rather than
 * stored, and the element kind is computed from the name on each read.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class ElementSyntax : SyntaxNode
{
    public ElementSyntax(
        TextSpan span,
        string name,
        TextSpan nameSpan,
        string typeArguments,
        IReadOnlyList<AttributeSyntax> attributes,
        IReadOnlyList<SyntaxNode> children,
        bool isSelfClosing,
        TextSpan startTagSpan,
        TextSpan? endTagSpan,
        TextSpan? typeArgumentsSpan = null,
        TextSpan? endTagNameSpan = null)
        : base(span)
    {
        Name = name;
        NameSpan = nameSpan;
        TypeArguments = typeArguments;
        TypeArgumentsSpan = typeArgumentsSpan;
        Attributes = attributes;
        Children = children;
        IsSelfClosing = isSelfClosing;
        StartTagSpan = startTagSpan;
        EndTagSpan = endTagSpan;
        EndTagNameSpan = endTagNameSpan;
    }

    public string Name { get; }
    public TextSpan NameSpan { get; }
    public TextSpan OpenTagNameSpan => NameSpan;
    public string TypeArguments { get; }
    public TextSpan? TypeArgumentsSpan { get; }
    public IReadOnlyList<AttributeSyntax> Attributes { get; }
    public IReadOnlyList<SyntaxNode> Children { get; }
    public bool IsSelfClosing { get; }
    public TextSpan StartTagSpan { get; }
    public TextSpan? EndTagSpan { get; }
    public TextSpan? EndTagNameSpan { get; }
    /// <summary>
    /// An element is closed when written self-closing or when an end tag was found; an open tag
    /// with no end tag leaves EndTagSpan null.
    /// </summary>
    public bool IsClosed => IsSelfClosing || EndTagSpan != null;

    public ElementKind ElementKind => Classify(Name);

    /// <summary>
    /// Yields attributes first, then children, so a descendant walk visits every attribute before
    /// any content.
    /// </summary>
    public override IEnumerable<SyntaxNode> ChildNodes()
    {
        foreach (AttributeSyntax attribute in Attributes)
        {
            yield return attribute;
        }

        foreach (SyntaxNode child in Children)
        {
            yield return child;
        }
    }

    /// <summary>
    /// A linear search in declaration order, comparing FullName by ordinal string equality. When a
    /// name repeats, the first match wins; null means no attribute matched.
    /// </summary>
    public AttributeSyntax? FindAttribute(string fullName)
    {
        foreach (AttributeSyntax attribute in Attributes)
        {
            if (attribute.FullName == fullName)
            {
                return attribute;
            }
        }

        return null;
    }

    internal static ElementKind Classify(string name)
    {
        // The empty name and names that start without an uppercase letter and have no dot are
        // intrinsic. So "div" is intrinsic, "Button" is a component, and "ui.Card" is a component
        // because of its dot.
        if (name.Length == 0 || (!char.IsUpper(name[0]) && name.IndexOf('.') < 0))
        {
            return ElementKind.Intrinsic;
        }

        return ElementKind.Component;
    }
}
