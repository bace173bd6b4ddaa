using System.Collections.Generic;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>Renders children outside normal flow without removing them from the accessibility tree.</summary>
public sealed class VisuallyHidden : Component
{
    /// <summary>Gets or sets content kept available to screen readers, focus traversal and scripts.</summary>
    public NodeList Children { get; set; } = null!;

    /// <summary>Adds extra classes to the host.</summary>
    public ClassValue? Class { get; set; }

    /// <summary>Merges extra styles after the hidden-content constraints.</summary>
    public StyleValue? Style { get; set; }

    /// <summary>Forwards unrecognized attributes to the host.</summary>
    [CaptureUnmatchedAttributes]
    public AttributeDictionary? Attributes { get; set; }

    /// <summary>Visually removes a compact independent block from layout calculations.</summary>
    public const string HiddenStyle =
        "position: absolute; border-width: 0; width: 1px; height: 1px; padding: 0; margin: -1px; " +
        "overflow: hidden; white-space: nowrap";

    /// <inheritdoc/>
    protected override Node Build() => PartProps.Apply(new Div
    {
        Style = HiddenStyle,
        Children = Children ?? [],
    }, Class, Style, Attributes);

    /// <inheritdoc/>
    protected override bool PropsEqual(Component other) => other is VisuallyHidden o &&
        EqualityComparer<NodeList>.Default.Equals(Children, o.Children) &&
        EqualityComparer<ClassValue?>.Default.Equals(Class, o.Class) &&
        EqualityComparer<StyleValue?>.Default.Equals(Style, o.Style) &&
        EqualityComparer<AttributeDictionary?>.Default.Equals(Attributes, o.Attributes);

    /// <inheritdoc/>
    protected override void AdoptProps(Component other)
    {
        // Must copy exactly the props compared in PropsEqual. A prop added to one and not the
        // other would be skipped or lost on update. Children may be null, and Build substitutes an
        // empty list for it.
        var o = (VisuallyHidden)other;
        Children = o.Children;
        Class = o.Class;
        Style = o.Style;
        Attributes = o.Attributes;
    }
}
