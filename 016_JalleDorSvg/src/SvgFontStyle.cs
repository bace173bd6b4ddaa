namespace JalleDor.Svg;

/// <summary>A rendered font style.</summary>
public enum SvgFontStyle : byte
{
    /// <summary>Upright glyphs.</summary>
    Normal,

    /// <summary>Italic glyphs.</summary>
    Italic,

    /// <summary>Oblique glyphs, usually synthesized from upright glyphs.</summary>
    Oblique,
}
