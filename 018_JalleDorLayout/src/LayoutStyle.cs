/*
 * Holds a box's layout properties as init-only values, so a style is fixed once built and changed
 * only by making a copy with a `with` expression. The constructor sets the non-zero defaults (auto
 * sizes and insets, flex shrink 1, spans of 1) before any object initializer runs, and the shared
 * Default instance carries exactly those defaults. Row and column gaps also record whether they
 * were assigned, so callers can tell an explicit zero gap from an unset one. Internal helpers
 * derive out-of-flow, shrink-to-fit and scroll-container status from position, display and
 * overflow.
 */
namespace JalleDor.Layout;

/// <summary>
/// Layout style of a box: display, sizing, box model, flex, grid and table properties.
/// </summary>
public sealed record LayoutStyle
{
    public Display Display { get; init; }
    public Position Position { get; init; }
    public BoxSizing BoxSizing { get; init; }
    public Direction Direction { get; init; }
    public Overflow OverflowX { get; init; }
    public Overflow OverflowY { get; init; }

    // Size
    public Dimension Width { get; init; }
    public Dimension Height { get; init; }
    public Dimension MinWidth { get; init; }
    public Dimension MinHeight { get; init; }
    public Dimension MaxWidth { get; init; }
    public Dimension MaxHeight { get; init; }
    public float? AspectRatio { get; init; }

    // Box model
    public Edges<LengthPercentageAuto> Margin { get; init; }
    public Edges<LengthPercentage> Padding { get; init; }
    public Edges<float> Border { get; init; }
    public Edges<LengthPercentageAuto> Inset { get; init; }

    // Flex
    public FlexDirection FlexDirection { get; init; }
    public FlexWrap FlexWrap { get; init; }
    public float FlexGrow { get; init; }
    public float FlexShrink { get; init; }
    public Dimension FlexBasis { get; init; }
    public JustifyContent JustifyContent { get; init; }
    public AlignItems AlignItems { get; init; }
    public AlignSelf AlignSelf { get; init; }
    public AlignContent AlignContent { get; init; }
    /// <summary>
    /// The init accessor stores the value and raises the explicit flag together, so assigning even
    /// a zero-length gap counts as set; a `with` copy carries both the field and the flag.
    /// </summary>
    public LengthPercentage RowGap { get => rowGap;
        init
        {
            rowGap = value;
            rowGapExplicit = true;
        }
    }

    public LengthPercentage ColumnGap
    {
        get => columnGap; init
        {
            columnGap = value;
            columnGapExplicit = true;
        }
    }

    /// <summary>
    /// Reports false for any style where RowGap was never assigned, including Default.
    /// </summary>
    public bool HasExplicitRowGap => rowGapExplicit;
    public bool HasExplicitColumnGap => columnGapExplicit;
    public int Order { get; init; }

    // Replaced element (image, video, etc.)
    public bool IsReplaced { get; init; }

    // Grid container properties
    public GridTrackList GridTemplateColumns { get; init; }
    public GridTrackList GridTemplateRows { get; init; }
    public GridAreas GridTemplateAreas { get; init; }
    public GridTrackList GridAutoColumns { get; init; }
    public GridTrackList GridAutoRows { get; init; }
    public GridAutoFlow GridAutoFlow { get; init; }

    // Grid item properties
    public GridLine GridRowStart { get; init; }
    public GridLine GridRowEnd { get; init; }
    public GridLine GridColumnStart { get; init; }
    public GridLine GridColumnEnd { get; init; }
    public JustifyItems JustifyItems { get; init; }
    public JustifySelf JustifySelf { get; init; }

    // Table container properties
    public float BorderSpacingX { get; init; }
    public float BorderSpacingY { get; init; }

    // Table layout
    public TableLayout TableLayout { get; init; }
    public CaptionSide CaptionSide { get; init; }

    // Table cell properties
    public CellVerticalAlign VerticalAlign { get; init; }
    public int ColumnSpan { get; init; }
    public int RowSpan { get; init; }

    // Table border model
    public bool BorderCollapse { get; init; }
    public TableBorderStyles TableBorderStyles { get; init; }

    // Table row visibility
    public bool VisibilityCollapse { get; init; }

    // Gaps
    private readonly LengthPercentage rowGap;
    private readonly LengthPercentage columnGap;

    // Flags
    private readonly bool rowGapExplicit;
    private readonly bool columnGapExplicit;

    /// <summary>
    /// Only Absolute and Fixed take the box out of flow; every other position value yields false.
    /// </summary>
    internal bool IsOutOfFlow => Position is Position.Absolute or Position.Fixed;

    /// <summary>
    /// IsReplaced wins regardless of display, so a replaced box shrinks to fit even when its
    /// Display is not one of the listed values.
    /// </summary>
    internal bool IsShrinkToFit =>
           Display is Display.InlineGrid or Display.InlineFlex or Display.InlineBlock or Display.Table
        or Display.TableWrapper || IsReplaced;

    /// <summary>
    /// One axis is enough: OverflowY set to Auto makes this true even when OverflowX is none of the
    /// three listed values.
    /// </summary>
    internal bool IsScrollContainer =>
           OverflowX is Overflow.Hidden or Overflow.Scroll or Overflow.Auto
        || OverflowY is Overflow.Hidden or Overflow.Scroll or Overflow.Auto;

    /// <summary>
    /// These defaults are written before initializer values, so initializers override them; the gap
    /// setters are not called here, which keeps both explicit flags false.
    /// </summary>
    public LayoutStyle()
    {
        Inset = new(LengthPercentageAuto.Auto);
        Padding = new();
        MinWidth = Dimension.Auto;
        MinHeight = Dimension.Auto;
        Width = Dimension.Auto;
        Height = Dimension.Auto;
        MaxWidth = Dimension.Auto;
        MaxHeight = Dimension.Auto;
        FlexShrink = 1f;
        ColumnSpan = 1;
        RowSpan = 1;
    }

    /// <summary>
    /// One instance is shared by every caller; its properties are init-only, so a caller needing
    /// different values makes a copy with `with` instead.
    /// </summary>
    public static LayoutStyle Default { get; } = new();
}
