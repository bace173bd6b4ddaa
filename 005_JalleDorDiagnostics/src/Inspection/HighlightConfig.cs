namespace JalleDor.Diagnostics.Inspection;

/// <summary>
/// Colors and annotations for highlighting a node.
/// </summary>
public sealed class HighlightConfig
{
    /// <summary>Fill of the content region.</summary>
    public Color ContentColor { get; set; } = Color.FromRgba(111, 168, 220, 168);

    /// <summary>Fill of the padding region.</summary>
    public Color PaddingColor { get; set; } = Color.FromRgba(147, 196, 125, 140);

    /// <summary>Fill of the border region.</summary>
    public Color BorderColor { get; set; } = Color.FromRgba(255, 229, 153, 168);

    /// <summary>Fill of the margin region.</summary>
    public Color MarginColor { get; set; } = Color.FromRgba(246, 178, 107, 168);

    /// <summary>Draw rulers along the node's edges.</summary>
    public bool ShowRulers { get; set; }

    /// <summary>Draw guide lines extended from the node's edges.</summary>
    public bool ShowExtensionLines { get; set; }

    /// <summary>Draw the info tooltip; on by default.</summary>
    public bool ShowInfo { get; set; } = true;
}
