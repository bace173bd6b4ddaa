namespace JalleDor.Svg;

/// <summary>Text decoration lines.</summary>
[Flags]
public enum SvgTextDecoration : byte
{
    /// <summary>No decoration.</summary>
    None = 0,

    /// <summary>Underline decoration.</summary>
    Underline = 1 << 0,

    /// <summary>Line-through (strikethrough) decoration.</summary>
    LineThrough = 1 << 1,

    /// <summary>Overline decoration.</summary>
    Overline = 1 << 2,
}
