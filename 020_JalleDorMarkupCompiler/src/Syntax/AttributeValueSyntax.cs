/*
 * An attribute value is a list of parts, literals and expressions, kept with its quote character.
 * The properties below read that list only when it has zero or one part and give null otherwise,
 * so callers can tell a plain value from a mixed or computed one.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class AttributeValueSyntax : SyntaxNode
{
    public AttributeValueSyntax(TextSpan span, char quote, IReadOnlyList<SyntaxNode> parts)
        : base(span)
    {
        Quote = quote;
        Parts = parts;
    }

    public char Quote { get; }
    public IReadOnlyList<SyntaxNode> Parts { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => Parts;

    /// <summary>
    /// Non-null only for exactly one part that is an expression; a lone literal or any mix of parts
    /// gives null.
    /// </summary>
    public ExpressionSyntax? SingleExpression
    {
        get
        {
            if (Parts.Count != 1)
            {
                return null;
            }
            return Parts[0] as ExpressionSyntax;
        }
    }

    public string? LiteralValue
    {
        get
        {
            // A value with no parts counts as the empty literal rather than null.
            if (Parts.Count == 0)
            {
                return "";
            }

            if (Parts.Count == 1 && Parts[0] is AttributeLiteralSyntax literal)
            {
                return literal.Value;
            }

            return null;
        }
    }

    /// <summary>
    /// Follows the same rules as LiteralValue but returns the literal's Text instead of its Value.
    /// </summary>
    public string? LiteralText
    {
        get
        {
            if (Parts.Count == 0)
            {
                return "";
            }

            if (Parts.Count == 1 && Parts[0] is AttributeLiteralSyntax literal)
            {
                return literal.Text;
            }

            return null;
        }
    }
}

public sealed class AttributeLiteralSyntax : SyntaxNode
{
    public AttributeLiteralSyntax(TextSpan span, string text, string value)
        : base(span)
    {
        Text = text;
        Value = value;
    }

    public string Text { get; }
    public string Value { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => None;
}
