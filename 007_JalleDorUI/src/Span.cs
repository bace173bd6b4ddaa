namespace JalleDor.UI;

/// <summary>The inline container element.</summary>
public sealed class Span : ElementNode
{
    /// <summary>An empty node, children are added with <see cref="ElementNode.Children"/>.</summary>
    public Span()
    {
    }

    /// <summary>A node initialized with a text child.</summary>
    public Span(string? content)
    {
        // A null content adds no child, giving the same node as the empty constructor.
        if (content != null) Children.Add(content);
    }

    protected internal override Element CreateElement() => new("span");
}
