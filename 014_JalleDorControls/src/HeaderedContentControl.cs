/*
 * Stacks an optional header above the content. The content div is marked with part content. When
 * Header is non-null, a header div marked with part header is placed before it, presented by the
 * same rules as Content but using HeaderTemplate.
 */
using JalleDor.UI;

namespace JalleDor.Controls;

public sealed class HeaderedContentControl : ContentControl
{
    public object? Header { get; set; }
    public Func<object, Node>? HeaderTemplate { get; set; }

    protected override Node BuildTemplate()
    {
        var content = new Div { Children = BuildContent() };
        content.Attributes["part"] = "content";
        var root = new Div();
        // A null Header adds no header slot, leaving only the content div.
        if (Header is { } header)
        {
            var slot = new Div { Children = [Present(header, HeaderTemplate)] };
            slot.Attributes["part"] = "header";
            root.Children.Add(slot);
        }
        root.Children.Add(content);
        return Apply(root, "aw-headered-content-control");
    }

    protected override bool PropsEqual(Component other) => other is HeaderedContentControl typed
        && base.PropsEqual(other)
        && EqualityComparer<object?>.Default.Equals(Header, typed.Header)
        && EqualityComparer<Func<object, Node>?>.Default.Equals(HeaderTemplate, typed.HeaderTemplate);
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var existing = (HeaderedContentControl)other;
        Header = existing.Header;
        HeaderTemplate = existing.HeaderTemplate;
    }
}
