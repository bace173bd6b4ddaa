/*
 * Describes an image node that creates an ImageElement and, on each reconciliation, pushes source,
 * alt text and size hints only when they differ from the previous node.
 */
using System;

namespace JalleDor.UI;

/// <summary>An image element.</summary>
public sealed class Image : ElementNode
{
    /// <summary>The picture.</summary>
    public ImageSource? Source { get; set; }

    /// <summary>Assistive text.</summary>
    public string? Alt { get; set; }

    /// <summary>Width hint for the element.</summary>
    public float? Width { get; set; }

    /// <summary>Height hint for the element.</summary>
    public float? Height { get; set; }

    protected internal override Element CreateElement() => new ImageElement();

    protected internal override void Diff(ElementNode? oldNode, Element element)
    {
        base.Diff(oldNode, element);
        Image? old = (Image?)oldNode;
        ImageElement image = (ImageElement)element;
        // A null old node means the element is fresh, so every setter runs once; after that each
        // runs only on change.
        if (old == null || old.Source != Source) image.SetSource(Source);
        if (old == null || !string.Equals(old.Alt, Alt, StringComparison.Ordinal))
            image.SetAlt(Alt);
        if (old == null || old.Width != Width || old.Height != Height) image.SetSizeHints(Width, Height);
    }
}
