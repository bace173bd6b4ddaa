using System;

namespace JalleDor.UI;

/// <summary>A single string of text content.</summary>
/// <remarks>
///     <para><see cref="Content"/> covers the whole text payload; <see cref="BindContent"/> is
///     live-bound and takes precedence while set.</para>
/// </remarks>
public sealed class Text : ElementNode
{
    /// <summary>A text node, <see cref="Content"/> is set separately from the constructor for convenience.</summary>
    public Text()
    {
    }

    /// <summary>A text node with a plain string.</summary>
    /// <param name="content">Text content.</param>
    public Text(string content) => Content = content;

    /// <summary>The text content, written to the element on reconciliation when no binding is set.</summary>
    public string? Content { get; set; }

    /// <summary>Dynamic text binding. When set, the element's text content is bound to it.</summary>
    public Func<string?>? BindContent { get; set; }

    /// <summary>Binds the text node's content to a delegate.</summary>
    public static Text Bind(Func<string?> content) => new() { BindContent = content };

    /// <summary>
    /// Uses the same element type as TextBlock.
    /// </summary>
    protected internal override Element CreateElement() => new TextElement();

    protected internal override void Diff(ElementNode? oldNode, Element element)
    {
        base.Diff(oldNode, element);
        // The previous node is cast to Text, so passing a node of another type throws.
        Text? old = (Text?)oldNode;
        if (BindContent is { } bind)
        {
            // The binding is reapplied on every diff, even when the delegate is unchanged.
            element.SetBinding(ElementBindingTarget.TextContent, bind);
        }
        else
        {
            // When a binding is dropped, it is cleared before the static content is written.
            if (old?.BindContent != null) element.SetBinding(ElementBindingTarget.TextContent, null);
            // A fresh layer or previous content mismatch needs a write.
            if (old == null || old.BindContent != null || !string.Equals(old.Content, Content, StringComparison.Ordinal))
                ((TextElement)element).SetContent(Content);
        }
    }
}

/// <summary>A block of text content.</summary>
public class TextBlock : ElementNode
{
    /// <summary>A block with no content yet, set <see cref="Content"/> or use <see cref="Bind"/> for live content.</summary>
    public TextBlock()
    {
    }

    /// <summary>A block with a plain string.</summary>
    public TextBlock(string content) => Content = content;

    /// <summary>The block's string content, written through the element on reconciliation when no binding is set.</summary>
    public string? Content { get; set; }

    /// <summary>Dynamic text binding. When set, the element's text content is bound to it.</summary>
    public Func<string?>? BindContent { get; set; }

    /// <summary>Binds the node's content to a delegate.</summary>
    public static TextBlock Bind(Func<string?> content) => new() { BindContent = content };

    protected internal override Element CreateElement() => new TextElement();

    protected internal override void Diff(ElementNode? oldNode, Element element)
    {
        base.Diff(oldNode, element);
        // Paragraph and SelectableTextBlock inherit this diff and element, so they differ only by
        // type.
        TextBlock? old = (TextBlock?)oldNode;
        if (BindContent is { } bind)
        {
            element.SetBinding(ElementBindingTarget.TextContent, bind);
        } else
        {
            // Clears a binding removed since the previous node.
            if (old?.BindContent != null) element.SetBinding(ElementBindingTarget.TextContent, null);
            // A fresh layer or previous content mismatch needs a write, here.
            if (old == null || old.BindContent != null || !string.Equals(old.Content, Content, StringComparison.Ordinal))
                ((TextElement)element).SetContent(Content);
        }
    }
}

/// <summary>A block of prose paragraph text.</summary>
public sealed class Paragraph : TextBlock
{
    public Paragraph()
    {
    }
    public Paragraph(string content) : base(content) { }
}

/// <summary>A block of prose paragraph text that can be selected by the user.</summary>
public sealed class SelectableTextBlock : TextBlock
{
    public SelectableTextBlock()
    {
    }
    public SelectableTextBlock(string content) : base(content) { }
}
