/*
 * An embedded code expression, held as its code and the span of that code. It records whether the
 * expression was explicit and, for an incomplete member access, a flag plus an optional span that
 * locates it; it has no children.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class ExpressionSyntax : SyntaxNode
{
    public ExpressionSyntax(
        TextSpan span,
        string code,
        TextSpan codeSpan,
        bool isExplicit,
        bool isIncompleteMemberAccess = false,
        TextSpan? incompleteMemberAccessSpan = null)
        : base(span)
    {
        Code = code;
        CodeSpan = codeSpan;
        IsExplicit = isExplicit;
        IsIncompleteMemberAccess = isIncompleteMemberAccess;
        IncompleteMemberAccessSpan = incompleteMemberAccessSpan;
    }

    public string Code { get; }
    public TextSpan CodeSpan { get; }
    public bool IsExplicit { get; }
    public bool IsIncompleteMemberAccess { get; }
    public TextSpan? IncompleteMemberAccessSpan { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => None;
}
