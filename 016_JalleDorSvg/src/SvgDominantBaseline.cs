namespace JalleDor.Svg;

/// <summary>Which baseline of a text element's font is placed at <c>y</c>.</summary>
public enum SvgDominantBaseline : byte
{
    /// <summary>Inherit from the parent or use the font baseline per writing mode.</summary>
    Auto,

    /// <summary>The normal alphabetic baseline.</summary>
    Alphabetic,

    /// <summary>The vertical middle of the line.</summary>
    Middle,

    /// <summary>Glyphs are vertically centered on the text run.</summary>
    Central,

    /// <summary>The hanging baseline.</summary>
    Hanging,

    /// <summary>The top of the text run.</summary>
    TextTop,

    /// <summary>The bottom of the text run.</summary>
    TextBottom,

    /// <summary>The mathematical baseline.</summary>
    Mathematical,
}
