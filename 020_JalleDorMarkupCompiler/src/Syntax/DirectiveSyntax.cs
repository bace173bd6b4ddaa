/*
 * A directive, held as its kind, name and value, each text with its own span so later stages can
 * point at the exact name or value; it has no child nodes.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class DirectiveSyntax : SyntaxNode
{
    public DirectiveSyntax(
        TextSpan span,
        DirectiveKind directiveKind,
        string name,
        TextSpan nameSpan,
        string value,
        TextSpan valueSpan)
        : base(span)
    {
        DirectiveKind = directiveKind;
        Name = name;
        NameSpan = nameSpan;
        Value = value;
        ValueSpan = valueSpan;
    }

    public DirectiveKind DirectiveKind { get; }
    public string Name { get; }
    public TextSpan NameSpan { get; }
    public string Value { get; }
    public TextSpan ValueSpan { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => None;
}
