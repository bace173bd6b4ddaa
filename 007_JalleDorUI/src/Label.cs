using System;

namespace JalleDor.UI;

/// <summary>A form label.</summary>
public sealed class Label : ElementNode
{
    /// <summary>An empty node, children are added with <see cref="ElementNode.Children"/>.</summary>
    public Label()
    {
    }

    /// <summary>A node initialized with a text child.</summary>
    public Label(string? text)
    {
        if (text != null) Children.Add(text);
    }

    /// <summary>The id of the labelled control, written to the element's <c>for</c> attribute.</summary>
    public string? For { get; set; }

    protected override bool MergeAttribute(string name, object? value)
    {
        // The markup attribute is "for", omit setting it to Attributes.
        if (string.Equals(name, "for", StringComparison.OrdinalIgnoreCase))
        {
            // A For set in code wins over markup, and the first "for" attribute wins among
            // several.
            For ??= AttributeText(name, value);
            return true;
        }
        return base.MergeAttribute(name, value);
    }

    protected internal override Element CreateElement() => new("label");

    protected internal override void Diff(ElementNode? oldNode, Element element)
    {
        // Written before base.Diff, so the base attribute pass sees the current For.
        Attributes["for"] = For;
        base.Diff(oldNode, element);
    }
}
