/*
 * Nodes for raw regions: a code block, a style block and a comment. Each keeps an IsClosed flag,
 * so an unterminated region still yields a node. Each holds its inner text as a string rather than
 * as child nodes.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Syntax;

public sealed class CodeBlockSyntax : SyntaxNode
{
    public CodeBlockSyntax(TextSpan span, string code, TextSpan codeSpan, bool isClosed)
        : base(span)
    {
        Code = code;
        CodeSpan = codeSpan;
        IsClosed = isClosed;
    }

    public string Code { get; }
    /// <summary>
    /// CodeSpan locates Code on its own, apart from Span, which belongs to the whole node.
    /// </summary>
    public TextSpan CodeSpan { get; }
    public bool IsClosed { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => None;
}

public sealed class StyleBlockSyntax : SyntaxNode
{
    public StyleBlockSyntax(
        TextSpan span,
        bool isGlobal,
        IReadOnlyList<AttributeSyntax> attributes,
        string content,
        TextSpan contentSpan,
        bool isClosed,
        bool isSvg = false)
        : base(span)
    {
        IsGlobal = isGlobal;
        Attributes = attributes;
        Content = content;
        ContentSpan = contentSpan;
        IsClosed = isClosed;
        IsSvg = isSvg;
    }

    /// <summary>
    /// The global and SVG flags are set only by the caller; the node does not derive them from its
    /// attributes or content.
    /// </summary>
    public bool IsGlobal { get; }
    public bool IsSvg { get; }
    public IReadOnlyList<AttributeSyntax> Attributes { get; }
    public string Content { get; }
    public TextSpan ContentSpan { get; }
    public bool IsClosed { get; }

    /// <summary>
    /// Only the attributes are children; Content stays a string, so a tree walk never enters the
    /// style text.
    /// </summary>
    public override IEnumerable<SyntaxNode> ChildNodes() => Attributes;
}

public sealed class CommentSyntax : SyntaxNode
{
    public CommentSyntax(TextSpan span, string content, bool isClosed, bool isHtml = false)
        : base(span)
    {
        Content = content;
        IsClosed = isClosed;
        IsHtml = isHtml;
    }

    public string Content { get; }
    public bool IsClosed { get; }
    public bool IsHtml { get; }

    public override IEnumerable<SyntaxNode> ChildNodes() => None;
}
