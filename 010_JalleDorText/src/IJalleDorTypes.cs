using System;
using JalleDor.Graphics;

namespace JalleDor.Text;


/// <summary>
/// The numeric values follow declaration order. Reordering members changes stored values, and 0
/// (the default) is the first member.
/// </summary>
public enum CaretMove : byte
{
    Left,
    Right,
    Backward,
    Forward,
    Up,
    Down,
    WordStart,
    WordEnd,
    LineStart,
    LineEnd,
    TextStart,
    TextEnd,
}

/// <summary>
/// Per-glyph facts a shaper reports besides the glyph id.
/// </summary>
[Flags]
public enum GlyphFlags : byte
{
    /// <summary>
    /// All bits must fit in a byte.
    /// </summary>
    None = 0,

    /// <summary>
    /// The glyph is the product of contextual shaping; breaking the text at it may change how it renders.
    /// </summary>
    UnsafeToBreak = 1 << 0,

    /// <summary>
    /// The glyph is not shown.
    /// </summary>
    Hidden = 1 << 1,
}

public enum OverflowWrap : byte
{
    Normal,
    BreakWord,
    Anywhere,
}

public enum ParagraphDirection : byte
{
    Auto,
    LeftToRight,
    RightToLeft,
}

public enum PlaceholderAlignment : byte
{
    Baseline,
    Top,
    Bottom,
    Middle,
    TextTop,
    TextBottom,
}

public enum TextAffinity : byte
{
    Downstream,
    Upstream,
}

public enum TextAlign : byte
{
    Start,
    End,
    Left,
    Right,
    Center,
    Justify,
}

[Flags]
public enum TextDecorationLine : byte
{
    /// <summary>
    /// The lines combine: Underline | LineThrough is 5.
    /// </summary>
    None = 0,
    Underline = 1 << 0,
    Overline = 1 << 1,
    LineThrough = 1 << 2,
}

public enum TextDecorationStyle : byte
{
    Solid,
    Double,
    Dotted,
    Dashed,
    Wavy,
}

public enum TextTransform : byte
{
    None,
    Uppercase,
    Lowercase,
    Capitalize,
}

public enum TextWrapStyle : byte
{
    Auto,
    Balance,
    Stable,
}

public enum UnderlinePosition : byte
{
    Auto,
    Under,
}

public enum WhiteSpace : byte
{
    Normal,
    NoWrap,
    Pre,
    PreWrap,
    PreLine,
    BreakSpaces,
}

public enum WordBreak : byte
{
    Normal,
    BreakAll,
    KeepAll,
}
