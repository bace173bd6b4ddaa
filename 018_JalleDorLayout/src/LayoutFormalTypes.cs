namespace JalleDor.Layout;

public enum Display : byte
{
    Block, Flex, InlineFlex, Grid, InlineGrid, None, Contents,
    TableWrapper, Table, TableRowGroup, TableHeaderGroup, TableFooterGroup, TableRow, TableCell,
    TableColumnGroup, TableColumn, TableCaption, InlineBlock, InlineContent,
    /// <summary>Names the UI layer uses: a flow (block) box, and an inline formatting context.</summary>
    Flow = Block, Inline = InlineContent,
}
public enum Position : byte { Static, Relative, Absolute, Fixed, Sticky }
public enum Overflow : byte { Visible, Hidden, Clip, Scroll, Auto }
public enum Direction : byte { Ltr, Rtl }
public enum BoxSizing : byte { ContentBox, BorderBox }
public enum FlexDirection : byte { Row, RowReverse, Column, ColumnReverse }
public enum FlexWrap : byte { NoWrap, Wrap, WrapReverse }
public enum CalcSizeBasis : byte
{
    Any, Auto, MinContent, MaxContent, FitContent, Content, Length, Percent, Calc,
    /// <summary>Names the UI layer uses for the same kinds.</summary>
    StretchFitContent = FitContent, Percentage = Percent, PercentageCalc = Calc,
}
public enum DimensionKind : byte
{
    Auto, Length, Percent, Calc, MinContent, MaxContent, FitContent, Content, CalcSize
}

internal enum SizingMode : byte { Inherent, Content }
internal enum RunMode : byte { ComputeSize, PerformLayout }

public enum TableLayout : byte { Auto, Fixed }
public enum CaptionSide : byte { Top, Bottom }
public enum CellVerticalAlign : byte { Baseline, Top, Middle, Bottom }
public enum TableBorderOrigin : byte
{
    Table, ColumnGroup, Column, RowGroup, Row, Cell
}
public enum TableBorderSide : byte { Top, Right, Bottom, Left }
public enum TableBorderStyle : byte
{
    None, Inset, Groove, Outset, Ridge, Dotted, Dashed, Solid, Double, Hidden
}

public static class LayoutAlignment
{
    /// <summary>
    /// Alignment bytes keep the keyword in the low six bits and the safe or unsafe overflow
    /// modifier in the top two. For example, Center | Safe in AlignContent is 0b01000101. Mask with
    /// ValueMask before comparing keywords.
    /// </summary>
    public const byte ValueMask = 0b111111;
    public const byte SafeFlag = 0b01000000;
    public const byte UnsafeFlag = 0b10000000;
    public const byte OverflowMask = SafeFlag | UnsafeFlag;
}
/// <summary>
/// Keyword numbers differ across the alignment enums: Center is 5 here and 6 in AlignItems.
/// </summary>
public enum AlignContent : byte
{
    Normal = 0,
    FlexStart = 1,
    FlexEnd = 2,
    Start = 3,
    End = 4,
    Center = 5,
    SpaceBetween = 6,
    SpaceAround = 7,
    SpaceEvenly = 8,
    Stretch = 9,
    Baseline = 10,
    LastBaseline = 11,
    /// <summary>Masks the keyword bits (LayoutAlignment.ValueMask).</summary>
    Pos = 0b111111,
    Safe = 0b01000000,
    Unsafe = 0b10000000,
}
public enum AlignItems : byte
{
    Normal = 0,
    Stretch = 1,
    FlexStart = 2,
    FlexEnd = 3,
    Start = 4,
    End = 5,
    Center = 6,
    Baseline = 7,
    LastBaseline = 8,
    /// <summary>Masks the keyword bits (LayoutAlignment.ValueMask).</summary>
    Pos = 0b111111,
    Safe = 0b01000000,
    Unsafe = 0b10000000,
}
/// <summary>
/// Auto takes 0 here, so every keyword sits one above its AlignItems value, and a plain cast
/// between the two picks the wrong keyword.
/// </summary>
public enum AlignSelf : byte
{
    Auto = 0,
    Normal = 1,
    Stretch = 2,
    FlexStart = 3,
    FlexEnd = 4,
    Start = 5,
    End = 6,
    Center = 7,
    Baseline = 8,
    LastBaseline = 9,
    /// <summary>Masks the keyword bits (LayoutAlignment.ValueMask).</summary>
    Pos = 0b111111,
    Safe = 0b01000000,
    Unsafe = 0b10000000,
}
public enum JustifyContent : byte
{
    Normal = 0,
    FlexStart = 1,
    FlexEnd = 2,
    Start = 3,
    End = 4,
    Center = 5,
    SpaceBetween = 6,
    SpaceAround = 7,
    SpaceEvenly = 8,
    Stretch = 9,
    Baseline = 10,
    LastBaseline = 11,
    /// <summary>The main-axis start and end, as the UI layer names Start and End.</summary>
    MainStart = Start,
    MainEnd = End,
    /// <summary>Masks the keyword bits (LayoutAlignment.ValueMask).</summary>
    Pos = 0b111111,
    Safe = 0b01000000,
    Unsafe = 0b10000000,
}
public enum JustifyItems : byte
{
    Normal = 0,
    Stretch = 1,
    Start = 2,
    End = 3,
    Center = 4,
    Left = 5,
    Right = 6,
    FlexStart = 7,
    FlexEnd = 8,
    SelfStart = 9,
    SelfEnd = 10,
    Baseline = 11,
    LastBaseline = 12,
    Safe = 0b01000000,
    Unsafe = 0b10000000,
}
/// <summary>
/// Auto takes 0 here, so every keyword sits one above its JustifyItems value, and a plain cast
/// between the two picks the wrong keyword.
/// </summary>
public enum JustifySelf : byte
{
    Auto = 0,
    Normal = 1,
    Stretch = 2,
    Start = 3,
    End = 4,
    Center = 5,
    Left = 6,
    Right = 7,
    FlexStart = 8,
    FlexEnd = 9,
    SelfStart = 10,
    SelfEnd = 11,
    Baseline = 12,
    LastBaseline = 13,
    Safe = 0b01000000,
    Unsafe = 0b10000000,
}
public enum GridAutoFlow : byte { Row, Column, RowDense, ColumnDense }
#if DUPLICATE_DECLARATION // Left out: GridLineKind is built from GridTrackList.cs.
public enum GridLineKind : byte { Auto, Line, Span }
#endif
public enum GridBreadthKind : byte { Auto, Length, Flex, MinContent, MaxContent }
public enum GridRepeatKind : byte { Count, AutoFill, AutoFit }

/// <summary>
/// Which axes a box scrolls, as the UI layer reports them: bits 1/2 user-scrollable x/y, bits 4/8
/// scroll container x/y; None for a box that does not scroll.
/// </summary>
public static class ScrollAxes
{
    public const int None = 0;
}

/// <summary>
/// A flex item's resolved cross-axis alignment (FlexItem.Align): the codes InitItem assigns.
/// </summary>
internal static class FlexAlign
{
    public const byte Stretch = 0;
    public const byte FlexStart = 1;
    public const byte FlexEnd = 2;
    public const byte Center = 3;
    public const byte Baseline = 4;
    public const byte LastBaseline = 5;
}

/// <summary>
/// A grid item's resolved self-alignment in either axis (GItem.JAlign, GItem.AAlign), start and
/// end taken in the container's writing direction.
/// </summary>
internal enum ItemJustify : byte { Stretch, Start, End, Center, Baseline, LastBaseline }

/// <summary>The auto-margin bits of ResolveMargin: left 1, top 2, right 4, bottom 8.</summary>
[Flags]
internal enum Dir
{
    Left = 1, Top = 2, Right = 4, Bottom = 8,
    XMask = Left | Right,
}
