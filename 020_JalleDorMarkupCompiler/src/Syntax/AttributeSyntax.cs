/*
 * An attribute in a start tag, held as its name, an optional parameter, a directive flag and a
 * value node. The value node is the attribute's only child.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class AttributeSyntax : SyntaxNode
{
    public AttributeSyntax(
        TextSpan span,
        string name,
        TextSpan nameSpan,
        bool isDirective,
        string? parameter,
        AttributeValueSyntax value,
        TextSpan? parameterSpan = null)
        : base(span)
    {
        Name = name;
        NameSpan = nameSpan;
        IsDirective = isDirective;
        Parameter = parameter;
        ParameterSpan = parameterSpan;
        Value = value;
    }

    public string Name { get; }
    public TextSpan NameSpan { get; }
    public bool IsDirective { get; }
    public string? Parameter { get; }
    public TextSpan? ParameterSpan { get; }
    public AttributeValueSyntax Value { get; }
    public string FullName => (IsDirective ? "@" : "") + Name + (Parameter != null ? ":" + Parameter : "");

    public override IEnumerable<SyntaxNode> ChildNodes()
    {
        return Value == null ? None : new SyntaxNode[] { Value };
    }
}
