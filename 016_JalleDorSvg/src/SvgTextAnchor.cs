namespace JalleDor.Svg;

/// <summary>Text anchor relative to the origin.</summary>
public enum SvgTextAnchor : byte
{
    /// <summary>
    /// Start is zero, so a default-initialized anchor reads as Start.
    /// </summary>
    Start,
    Middle,
    End,
}
