/*
 * Hosts one piece of content. A non-null Content replaces Children entirely and becomes a one-item
 * list. Otherwise the Children list is used, or an empty list when it is null.
 */
using JalleDor.UI;

namespace JalleDor.Controls;

public class ContentControl : TemplatedControl
{
    public object? Content { get; set; }
    public Func<object, Node>? ContentTemplate { get; set; }
    public NodeList? Children { get; set; }

    protected NodeList BuildContent()
    {
        if (Content is { } content) return [Present(content, ContentTemplate)];
        return Children ?? [];
    }

    internal static Node Present(object content, Func<object, Node>? template = null)
    {
        // A Node is used as is, and the template is skipped. Otherwise the template is tried. If
        // there is no template, or it returns null, the result falls back to a text node built
        // from ToString.
        return content as Node ?? template?.Invoke(content) ?? new UI.Text(content.ToString());
    }

    protected override Node BuildTemplate()
    {
        return Apply(new Div { Children = BuildContent() }, "aw-content-control");
    }

    protected override bool PropsEqual(Component other) => other is ContentControl typed
        && base.PropsEqual(other)
        && EqualityComparer<object?>.Default.Equals(Content, typed.Content)
        && EqualityComparer<Func<object, Node>?>.Default.Equals(ContentTemplate, typed.ContentTemplate)
        && EqualityComparer<NodeList?>.Default.Equals(Children, typed.Children);
    /// <summary>
    /// Copies after the base copy, and casts without checking, so a non-ContentControl argument
    /// throws InvalidCastException.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var existing = (ContentControl)other;
        Content = existing.Content;
        ContentTemplate = existing.ContentTemplate;
        Children = existing.Children;
    }
}
