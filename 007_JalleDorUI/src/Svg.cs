using JalleDor.Svg;

namespace JalleDor.UI;

/// <summary>A vector image node.</summary>
public sealed class Svg : ElementNode
{
    public Svg()
    {
    }

    /// <summary>Creates an SVG node for a parsed document.</summary>
    public Svg(SvgDocument document)
    {
        Document = document;
    }

    /// <summary>The immutable parsed SVG document. Parsing is intentionally left to the caller.</summary>
    public SvgDocument? Document { get; set; }

    /// <summary>An optional natural width hint in pixels.</summary>
    public float? Width { get; set; }

    /// <summary>An optional natural height hint in pixels.</summary>
    public float? Height { get; set; }

    /// <summary>Creates the runtime replaced-layout element.</summary>
    protected internal override Element CreateElement()
    {
        return new SvgElement();
    }

    /// <summary>Updates only changed SVG data and natural-size hints.</summary>
    protected internal override void Diff(ElementNode? oldNode, Element element)
    {
        base.Diff(oldNode, element);

        Svg? old = (Svg?)oldNode;
        SvgElement owner = (SvgElement)element;
        // Documents are compared by reference, so a new instance with identical content is still
        // pushed. The first render, with no old node, always pushes the document, even a null one.
        if (old is null || !ReferenceEquals(old.Document, Document))
        {
            owner.SetDocument(Document);
        }

        // Both hints go through one call, so a change to either one resends the pair.
        if (old is null || old.Width != Width || old.Height != Height)
        {
            owner.SetSizeHints(Width, Height);
        }
    }
}
