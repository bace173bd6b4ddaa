/*
 * A run of text: Text holds it as written, and the whitespace normalizer sets Value to the
 * entity-decoded form of that text.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class TextSyntax : SyntaxNode
{
    public TextSyntax(TextSpan span, string text, string value)
        : base(span)
    {
        Text = text;
        Value = value;
    }

    public string Text { get; }
    public string Value { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => None;
}
