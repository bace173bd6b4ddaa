/*
 * Converts a computed CSS style into the layout engine's LayoutStyle, and orders an element's
 * children for painting. Map first picks a display mode, then fills in the box, position, sizing,
 * edge and item properties, and then adds table, flex or grid container properties depending on
 * that display. Real table displays are used only when the caller passes tables; otherwise table
 * boxes are approximated with flow and flex boxes. Grid track lists and template areas are
 * converted once per CSS value object and cached in weak tables keyed by that object. PaintOrder
 * builds on OrderedChildren, which sorts flex and grid children by `order`, and then places the
 * marker and generated boxes around them in a caller-owned scratch list.
 */
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Layout;
using LengthPercentage = JalleDor.Layout.LengthPercentage;

namespace JalleDor.UI;

internal static class LayoutMapper {
    /// <summary>
    /// Style for anonymous text boxes: the engine defaults, with no CSS property mapped onto them.
    /// </summary>
    public static readonly LayoutStyle AnonymousText = LayoutStyle.Default;

    /// <summary>
    /// Shared inline styles; the RTL variant differs from InlineContent only in direction.
    /// </summary>
    public static readonly LayoutStyle InlineContent = LayoutStyle.Default with { Display = Display.Inline };
    public static readonly LayoutStyle InlineContentRtl = InlineContent with { Direction = Direction.Rtl };

    /// <summary>
    /// Caches converted track lists by CSS value instance, so mapping the same computed value again
    /// reuses the result. ConditionalWeakTable matches keys by reference, not by value equality,
    /// and keeps an entry only while its key object is alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CssGridTrackList, GridTrackList>
        s_trackLists = new();

    /// <summary>
    /// Same per-instance cache as s_trackLists, for grid-template-areas.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CssGridTemplateAreas, GridAreas>
        s_areas = new();

    /// <summary>
    /// The scale argument is used only to snap border widths. With tables, table displays map to
    /// real table boxes. With inlineFormatting, inline-block and inline-table become
    /// Display.InlineBlock instead of the inline flex column approximation.
    /// </summary>
    public static LayoutStyle Map(ComputedStyle s, float scale, bool tables = false, bool inlineFormatting = false) {
        var inlineBlock = false;
        Display display;
        // In table mode a table display skips MapDisplay, so inlineBlock stays false. Without
        // table mode, MapDisplay approximates it, e.g. display:table becomes Flow and table-row
        // becomes Flex.
        if (tables && MapTableDisplay(s.Display) is { } tableDisplay) {
            display = tableDisplay;
        } else {
            display = MapDisplay(s.Display, out inlineBlock);
        }

        // Only inline-block and inline-table are promoted here. Other inline-level values such as
        // inline keep InlineFlex with inlineBlock still true. inline-table reaches this switch
        // only without table mode, because MapTableDisplay turns it into Table otherwise.
        if (inlineBlock && inlineFormatting) {
            switch (s.Display) {
                case CssDisplay.InlineBlock or CssDisplay.InlineTable:
                    display = Display.InlineBlock;
                    inlineBlock = false;
                    break;
            }
        }
        // Base properties that apply to every display; the container-specific groups are layered
        // on below with further `with` copies.
        var style = LayoutStyle.Default with {
            Display = display,
            Direction = s.Direction == CssDirection.Rtl ? Direction.Rtl : Direction.Ltr,
            Position = s.Position switch {
                CssPosition.Relative => Position.Relative,
                CssPosition.Absolute => Position.Absolute,
                CssPosition.Fixed => Position.Fixed,
                CssPosition.Sticky => Position.Sticky,
                _ => Position.Static
            },
            BoxSizing = s.BoxSizing == CssBoxSizing.BorderBox ? BoxSizing.BorderBox : BoxSizing.ContentBox,
            OverflowX = MapOverflow(s.OverflowX),
            OverflowY = MapOverflow(s.OverflowY),
            Width = ToDimension(s.Width),
            Height = ToDimension(s.Height),
            MinWidth = ToDimension(s.MinWidth),
            MinHeight = ToDimension(s.MinHeight),
            MaxWidth = ToDimension(s.MaxWidth),
            MaxHeight = ToDimension(s.MaxHeight),
            AspectRatio = s.AspectRatio.Resolve(null),
            Margin = new Edges<LengthPercentageAuto>(ToAuto(s.MarginTop), ToAuto(s.MarginRight),
                ToAuto(s.MarginBottom), ToAuto(s.MarginLeft)),
            Padding = new Edges<LengthPercentage>(ToLength(s.PaddingTop), ToLength(s.PaddingRight),
                ToLength(s.PaddingBottom), ToLength(s.PaddingLeft)),
            Border = new Edges<float>(BorderWidth(s.BorderTopWidth, s.BorderTopStyle, scale),
                BorderWidth(s.BorderRightWidth, s.BorderRightStyle, scale),
                BorderWidth(s.BorderBottomWidth, s.BorderBottomStyle, scale),
                BorderWidth(s.BorderLeftWidth, s.BorderLeftStyle, scale)),
            Inset = new Edges<LengthPercentageAuto>(ToAuto(s.Top), ToAuto(s.Right), ToAuto(s.Bottom),
                ToAuto(s.Left)),
            FlexGrow = s.FlexGrow,
            FlexShrink = s.FlexShrink,
            FlexBasis = ToDimension(s.FlexBasis),
            AlignSelf = MapAlignSelf(s.AlignSelf),
            Order = s.Order,
            JustifySelf = MapJustifySelf(s.JustifySelf),
            GridRowStart = ToLine(s.GridRowStart),
            GridRowEnd = ToLine(s.GridRowEnd),
            GridColumnStart = ToLine(s.GridColumnStart),
            GridColumnEnd = ToLine(s.GridColumnEnd)
        };
        // Inline-level boxes kept as an inline flex column stack their content vertically. They
        // return here, so the flex, grid and gap properties from their CSS are never read.
        if (inlineBlock) return style with { FlexDirection = FlexDirection.Column };

        // The `or` patterns bind inside `is`, so this reads as tables && (display is any table
        // part). Table parts return with table properties only and never get flex or grid
        // container values.
        if (tables && display is Display.Table or Display.TableRowGroup or Display.TableHeaderGroup
            or Display.TableFooterGroup or Display.TableRow or Display.TableCell or Display.TableColumnGroup
            or Display.TableColumn or Display.TableCaption)
            return MapTableProperties(s, style);

        // Without table mode a row was mapped to Flex by MapDisplay. Here it is laid out as a
        // horizontal row of cells aligned to the top, and the CSS flex properties and gaps are
        // ignored.
        if (s.Display == CssDisplay.TableRow && !tables)
            return style with {
                FlexDirection = FlexDirection.Row,
                AlignItems = AlignItems.Start
            };

        // Flex container properties apply only to real flex displays; table rows and inline-level
        // boxes have already returned above.
        if (display is Display.Flex or Display.InlineFlex) style = style with {
            FlexDirection = s.FlexDirection switch {
                CssFlexDirection.RowReverse => FlexDirection.RowReverse,
                CssFlexDirection.Column => FlexDirection.Column,
                CssFlexDirection.ColumnReverse => FlexDirection.ColumnReverse,
                _ => FlexDirection.Row
            },
            FlexWrap = s.FlexWrap switch {
                CssFlexWrap.Wrap => FlexWrap.Wrap,
                CssFlexWrap.WrapReverse => FlexWrap.WrapReverse,
                _ => FlexWrap.NoWrap
            },
            JustifyContent = MapJustify(s.JustifyContent),
            AlignItems = MapAlignItems(s.AlignItems),
            AlignContent = MapAlignContent(s.AlignContent)
        };
        if (display is Display.Flex or Display.InlineFlex) {
            // Only a length-percentage gap is copied; any other kind of gap value leaves the
            // default from LayoutStyle.Default.
            if (s.RowGap.Kind == SizeKind.LengthPercentage) style = style with { RowGap = ToLength(s.RowGap.Value) };
            if (s.ColumnGap.Kind == SizeKind.LengthPercentage) style = style with { ColumnGap = ToLength(s.ColumnGap.Value) };
        } else if (display is Display.Grid or Display.InlineGrid) {
            // The GridAutoFlow cast copies the numeric value, so the CSS and layout auto-flow
            // enums must keep the same numbering and flag bits.
            style = style with {
                GridTemplateColumns = ToTrackList(s.GridTemplateColumns),
                GridTemplateRows = ToTrackList(s.GridTemplateRows),
                GridTemplateAreas = ToAreas(s.GridTemplateAreas),
                GridAutoColumns = ToAutoTracks(s.GridAutoColumns),
                GridAutoRows = ToAutoTracks(s.GridAutoRows),
                GridAutoFlow = (GridAutoFlow)(byte)s.GridAutoFlow,
                JustifyItems = MapJustifyItems(s.JustifyItems),
                JustifyContent = MapJustify(s.JustifyContent),
                AlignItems = MapAlignItems(s.AlignItems),
                AlignContent = MapAlignContent(s.AlignContent)
            };
            if (s.RowGap.Kind == SizeKind.LengthPercentage) style = style with { RowGap = ToLength(s.RowGap.Value) };
            if (s.ColumnGap.Kind == SizeKind.LengthPercentage) style = style with { ColumnGap = ToLength(s.ColumnGap.Value) };
        }

        return style;
    }

    /// <summary>
    /// Element-children in paint order: the list marker and the ::before box come first, the ::after box last.
    /// Without generated content the ordered child list is returned as-is; otherwise the result is written into
    /// <paramref name="scratch"/>.
    /// </summary>
    internal static System.Collections.Generic.IReadOnlyList<Element> PaintOrder(Element container,
        System.Collections.Generic.List<Element> scratch) {
        // Only container boxes can carry generated content or a marker.
        var hasGen = container is { Render.Kind: BoxKind.Container };
        // Non-container boxes skip both lookups, so for them the pair and the marker stay null and
        // the fast path below is taken.
        var (genBefore, genAfter) = hasGen ? RenderPipeline.GeneratedOf(container) : (null, null);
        var marker = hasGen ? RenderPipeline.MarkerBoxOf(container) : null;
        // Fast path: the result may be the container's own child list or scratch, as chosen by
        // OrderedChildren.
        if (genBefore is null && genAfter is null && marker is null) return OrderedChildren(container, scratch);
        // The children are first copied into a separate list because `ordered` can be scratch
        // itself; clearing scratch before copying would drop the children. The capacity adds room
        // for the marker, ::before and ::after.
        var ordered = OrderedChildren(container, scratch);
        var seq = new System.Collections.Generic.List<Element>(ordered.Count + 3);
        if (marker is not null) seq.Add(marker);
        if (genBefore is not null) seq.Add(genBefore);
        seq.AddRange(ordered);
        if (genAfter is not null) seq.Add(genAfter);
        // Scratch is reused for the result, so the caller must consume it before passing the same
        // list again.
        scratch.Clear();
        scratch.AddRange(seq);
        return scratch;
    }

    /// <summary>
    /// Returns either the container's own child list or scratch. When the list is sorted, it is
    /// filled from the children in document order first, so scratch's earlier contents are
    /// discarded.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<Element> OrderedChildren(Element container,
        System.Collections.Generic.List<Element> scratch) {
        // Flex and grid containers order their children by `order`, stable by document position. When every
        // child's order is zero the child list is returned unchanged.
        var children = RenderPipeline.BoxChildrenOf(container);
        // Eligibility is judged on the computed CSS display, not the mapped layout display. So a
        // table row, laid out as flex without table mode, still keeps document order.
        var display = container.Render?.Style?.Display;
        var eligible = display is CssDisplay.Flex or CssDisplay.InlineFlex or CssDisplay.Grid or CssDisplay.InlineGrid;
        if (!eligible) return children;
        var anyNonZero = false;
        // The scan stops at the first nonzero order. A child with no render style counts as order
        // 0.
        for (var i = 0; i < children.Count && !anyNonZero; i++) {
            var ccs = children[i].Render?.Style;
            anyNonZero = ccs != null && ccs.Order != 0;
        }

        if (!anyNonZero) return children;

        scratch.Clear();
        for (var i = 0; i < children.Count; i++) scratch.Add(children[i]);
        // For more than 32 children an array sort is used. Each key packs the order into the high
        // 32 bits and the document index into the low 32, so all keys differ and the unstable
        // Array.Sort still keeps document order among equal orders. For example, order -1 at index
        // 5 gives a negative key, which sorts before order 0 at index 0, whose key is 0.
        if (scratch.Count > 32) {
            var keys = new long[scratch.Count];
            var list = scratch.ToArray();
            for (var i = 0; i < list.Length; i++) keys[i] = ((long)OrderOf(list[i]) << 32) | (uint)i;
            System.Array.Sort(keys, list);
            // The sorted array is copied back so the caller always receives scratch.
            for (var i = 0; i < list.Length; i++) scratch[i] = list[i];
            return scratch;
        }

        // Insertion sort for small lists. It shifts only elements whose order is strictly greater,
        // so equal orders keep document order; for example, orders [1, 0, 1] become [0, 1, 1] with
        // the two 1s in their original sequence.
        for (var i = 1; i < scratch.Count; i++) {
            var item = scratch[i];
            var key = OrderOf(item);
            var j = i - 1;
            while (j >= 0 && OrderOf(scratch[j]) > key) {
                scratch[j + 1] = scratch[j];
                j--;
            }

            scratch[j + 1] = item;
        }

        return scratch;

        // Elements without a render style sort as order 0, matching the zero check in the scan
        // above.
        int OrderOf(Element d) => d.Render?.Style?.Order ?? 0;
    }

    /// <summary>
    /// Marks a box as replaced. A non-null used ratio overrides the ratio mapped from CSS; null
    /// keeps the mapped one.
    /// </summary>
    public static LayoutStyle ForReplaced(LayoutStyle mapped, float? usedRatio)
        => mapped with { IsReplaced = true, AspectRatio = usedRatio ?? mapped.AspectRatio };

    /// <summary>
    /// A none or hidden style gives zero width whatever width was specified. Any other style passes
    /// the width and device scale through BoxPainter.SnapWidth.
    /// </summary>
    private static float BorderWidth(float width, CssLineStyle style, float scale)
        => style is CssLineStyle.None or CssLineStyle.Hidden ? 0 : BoxPainter.SnapWidth(width, scale);

    /// <summary>
    /// Returns null for non-table values so Map falls back to MapDisplay. inline-table folds into
    /// Table, so its inline-level placement is not carried in table mode.
    /// </summary>
    private static Display? MapTableDisplay(CssDisplay d) => d switch {
        CssDisplay.Table or CssDisplay.InlineTable => Display.Table,
        CssDisplay.TableRowGroup => Display.TableRowGroup,
        CssDisplay.TableHeaderGroup => Display.TableHeaderGroup,
        CssDisplay.TableFooterGroup => Display.TableFooterGroup,
        CssDisplay.TableRow => Display.TableRow,
        CssDisplay.TableCell => Display.TableCell,
        CssDisplay.TableCaption => Display.TableCaption,
        CssDisplay.TableColumnGroup => Display.TableColumnGroup,
        CssDisplay.TableColumn => Display.TableColumn,
        _ => null
    };

    /// <summary>
    /// Tables get spacing, layout mode and collapse. With collapsed borders the spacing is forced
    /// to 0 whatever border-spacing says. Cells get vertical alignment and border styles, and
    /// captions get only their side. All other parts (rows, row groups, columns, column groups) get
    /// border styles and the visibility:collapse flag.
    /// </summary>
    private static LayoutStyle MapTableProperties(ComputedStyle s, LayoutStyle style) => style.Display switch {
        Display.Table => style with {
            BorderSpacingX = s.BorderCollapse == CssBorderCollapse.Collapse ? 0 : s.BorderSpacing.Horizontal,
            BorderSpacingY = s.BorderCollapse == CssBorderCollapse.Collapse ? 0 : s.BorderSpacing.Vertical,
            TableLayout = s.TableLayout == CssTableLayout.Fixed ? TableLayout.Fixed : TableLayout.Auto,
            BorderCollapse = s.BorderCollapse == CssBorderCollapse.Collapse,
            TableBorderStyles = TableBorderStylesOf(s)
        },
        Display.TableCell => style with {
            VerticalAlign = s.VerticalAlign.Kind switch {
                CssVerticalAlignKind.Middle => CellVerticalAlign.Middle,
                CssVerticalAlignKind.Bottom or CssVerticalAlignKind.TextBottom => CellVerticalAlign.Bottom,
                CssVerticalAlignKind.Sub => CellVerticalAlign.Baseline,
                _ => CellVerticalAlign.Top
            },
            TableBorderStyles = TableBorderStylesOf(s)
        },
        Display.TableCaption => style with {
            CaptionSide = s.CaptionSide == CssCaptionSide.Bottom ? CaptionSide.Bottom : CaptionSide.Top
        },
        _ => style with {
            TableBorderStyles = TableBorderStylesOf(s),
            // visibility:collapse is carried for the table parts other than cells and captions.
            VisibilityCollapse = s.Visibility == CssVisibility.Collapse
        }
    };

    /// <summary>
    /// Edge order is top, right, bottom, left, the same order used for the Edges values in Map.
    /// </summary>
    private static TableBorderStyles TableBorderStylesOf(ComputedStyle s) => new(
        ToTableBorderStyle(s.BorderTopStyle),
        ToTableBorderStyle(s.BorderRightStyle),
        ToTableBorderStyle(s.BorderBottomStyle),
        ToTableBorderStyle(s.BorderLeftStyle));

    /// <summary>
    /// None, and any line style not listed, both map to TableBorderStyle.None.
    /// </summary>
    internal static TableBorderStyle ToTableBorderStyle(CssLineStyle style) => style switch {
        CssLineStyle.Hidden => TableBorderStyle.Hidden,
        CssLineStyle.Double => TableBorderStyle.Double,
        CssLineStyle.Dotted => TableBorderStyle.Dotted,
        CssLineStyle.Dashed => TableBorderStyle.Dashed,
        CssLineStyle.Solid => TableBorderStyle.Solid,
        CssLineStyle.Groove => TableBorderStyle.Groove,
        CssLineStyle.Ridge => TableBorderStyle.Ridge,
        CssLineStyle.Inset => TableBorderStyle.Inset,
        CssLineStyle.Outset => TableBorderStyle.Outset,
        _ => TableBorderStyle.None
    };

    /// <summary>
    /// Layout display used outside table mode. Table boxes, list items and flow roots become flow
    /// blocks, rows become flex rows, and columns and column groups are dropped as None.
    /// </summary>
    private static Display MapDisplay(CssDisplay d, out bool inlineBlock) {
        inlineBlock = false;
        switch (d) {
            case CssDisplay.Block or CssDisplay.ListItem or CssDisplay.Table or CssDisplay.TableRowGroup
                or CssDisplay.TableHeaderGroup or CssDisplay.TableFooterGroup or CssDisplay.TableCell
                or CssDisplay.TableCaption or CssDisplay.FlowRoot:
                return Display.Flow;
            case CssDisplay.TableRow:
                return Display.Flex;
            case CssDisplay.TableColumnGroup or CssDisplay.TableColumn:
                return Display.None;
            case CssDisplay.Flex:
                return Display.Flex;
            case CssDisplay.Grid:
                return Display.Grid;
            case CssDisplay.InlineFlex:
                return Display.InlineFlex;
            case CssDisplay.InlineGrid:
                return Display.InlineGrid;
            case CssDisplay.None:
                return Display.None;
            case CssDisplay.Contents:
                return Display.Contents;
            // Every value not listed above, including inline, inline-block and inline-table, ends
            // here and sets the inlineBlock flag that Map checks.
            default:
                // Inline-level boxes are laid out as an inline flex column.
                inlineBlock = true;
                return Display.InlineFlex;
        }
    }

    /// <summary>
    /// Any overflow value not listed maps to Visible.
    /// </summary>
    private static Overflow MapOverflow(CssOverflow o) => o switch {
        CssOverflow.Hidden => Overflow.Hidden,
        CssOverflow.Scroll => Overflow.Scroll,
        CssOverflow.Auto => Overflow.Auto,
        CssOverflow.Clip => Overflow.Clip,
        _ => Overflow.Visible
    };

    // Safe/unsafe overflow bits (Safe=0x40, Unsafe=0x80) sit at the same positions in the CSS and layout
    // alignment enums, so they are carried over unchanged.
    private static byte MapOverflowFlags(int cssValue) => (byte)(cssValue & 0xC0) switch {
        0x40 => 0x40, // Safe
        0x80 => 0x80, // Unsafe
        _ => 0
    };

    /// <summary>
    /// The overflow flags come from the raw enum value, and the position comes from
    /// CssAlignment.Position; the two are ORed back together. For example, `safe center` becomes
    /// Center with the 0x40 bit set.
    /// </summary>
    private static JustifyContent MapJustify(CssJustifyContent j) {
        var flags = MapOverflowFlags((int)j);
        JustifyContent position = CssAlignment.Position(j) switch {
            CssJustifyContent.FlexStart => JustifyContent.FlexStart,
            CssJustifyContent.FlexEnd => JustifyContent.FlexEnd,
            // start/end and left/right map to the main-axis start/end.
            CssJustifyContent.Start or CssJustifyContent.Left => JustifyContent.MainStart,
            CssJustifyContent.End or CssJustifyContent.Right => JustifyContent.MainEnd,
            CssJustifyContent.Center => JustifyContent.Center,
            CssJustifyContent.SpaceBetween => JustifyContent.SpaceBetween,
            CssJustifyContent.SpaceAround => JustifyContent.SpaceAround,
            CssJustifyContent.SpaceEvenly => JustifyContent.SpaceEvenly,
            CssJustifyContent.Stretch => JustifyContent.Stretch,
            CssJustifyContent.Baseline => JustifyContent.Baseline,
            CssJustifyContent.LastBaseline => JustifyContent.LastBaseline,
            _ => JustifyContent.Normal
        };
        return position | (JustifyContent)flags;
    }

    /// <summary>
    /// self-start and self-end fold into FlexStart and FlexEnd, because the layout AlignItems enum
    /// has no separate values for them. Unlisted positions become Normal.
    /// </summary>
    private static AlignItems MapAlignItems(CssAlignItems a) {
        var flags = MapOverflowFlags((int)a);
        AlignItems position = CssAlignment.Position(a) switch {
            CssAlignItems.Start => AlignItems.Start,
            CssAlignItems.End => AlignItems.End,
            CssAlignItems.Center => AlignItems.Center,
            CssAlignItems.FlexStart or CssAlignItems.SelfStart => AlignItems.FlexStart,
            CssAlignItems.FlexEnd or CssAlignItems.SelfEnd => AlignItems.FlexEnd,
            CssAlignItems.Baseline => AlignItems.Baseline,
            CssAlignItems.LastBaseline => AlignItems.LastBaseline,
            CssAlignItems.Stretch => AlignItems.Stretch,
            _ => AlignItems.Normal
        };
        return position | (AlignItems)flags;
    }

    /// <summary>
    /// Same folding as MapAlignItems. Normal is mapped explicitly, and unlisted positions become
    /// Auto.
    /// </summary>
    private static AlignSelf MapAlignSelf(CssAlignSelf a) {
        var flags = MapOverflowFlags((int)a);
        AlignSelf position = CssAlignment.Position(a) switch {
            CssAlignSelf.Normal => AlignSelf.Normal,
            CssAlignSelf.Start => AlignSelf.Start,
            CssAlignSelf.End => AlignSelf.End,
            CssAlignSelf.Center => AlignSelf.Center,
            CssAlignSelf.FlexStart or CssAlignSelf.SelfStart => AlignSelf.FlexStart,
            CssAlignSelf.FlexEnd or CssAlignSelf.SelfEnd => AlignSelf.FlexEnd,
            CssAlignSelf.Baseline => AlignSelf.Baseline,
            CssAlignSelf.LastBaseline => AlignSelf.LastBaseline,
            CssAlignSelf.Stretch => AlignSelf.Stretch,
            _ => AlignSelf.Auto
        };
        return position | (AlignSelf)flags;
    }

    /// <summary>
    /// Unlike MapJustify, left, right, self-start and self-end keep their own values here. Unlisted
    /// positions become Normal.
    /// </summary>
    private static JustifyItems MapJustifyItems(CssJustifyItems j) {
        var flags = MapOverflowFlags((int)j);
        JustifyItems position = CssAlignment.Position(j) switch {
            CssJustifyItems.Start => JustifyItems.Start,
            CssJustifyItems.FlexStart => JustifyItems.FlexStart,
            CssJustifyItems.SelfStart => JustifyItems.SelfStart,
            CssJustifyItems.Left => JustifyItems.Left,
            CssJustifyItems.End => JustifyItems.End,
            CssJustifyItems.FlexEnd => JustifyItems.FlexEnd,
            CssJustifyItems.SelfEnd => JustifyItems.SelfEnd,
            CssJustifyItems.Right => JustifyItems.Right,
            CssJustifyItems.Center => JustifyItems.Center,
            CssJustifyItems.Baseline => JustifyItems.Baseline,
            CssJustifyItems.LastBaseline => JustifyItems.LastBaseline,
            CssJustifyItems.Stretch => JustifyItems.Stretch,
            _ => JustifyItems.Normal
        };
        return position | (JustifyItems)flags;
    }

    /// <summary>
    /// Same one-to-one mapping as MapJustifyItems, with Normal explicit and unlisted positions
    /// becoming Auto.
    /// </summary>
    private static JustifySelf MapJustifySelf(CssJustifySelf j) {
        var flags = MapOverflowFlags((int)j);
        JustifySelf position = CssAlignment.Position(j) switch {
            CssJustifySelf.Normal => JustifySelf.Normal,
            CssJustifySelf.Start => JustifySelf.Start,
            CssJustifySelf.FlexStart => JustifySelf.FlexStart,
            CssJustifySelf.SelfStart => JustifySelf.SelfStart,
            CssJustifySelf.Left => JustifySelf.Left,
            CssJustifySelf.End => JustifySelf.End,
            CssJustifySelf.FlexEnd => JustifySelf.FlexEnd,
            CssJustifySelf.SelfEnd => JustifySelf.SelfEnd,
            CssJustifySelf.Right => JustifySelf.Right,
            CssJustifySelf.Center => JustifySelf.Center,
            CssJustifySelf.Baseline => JustifySelf.Baseline,
            CssJustifySelf.LastBaseline => JustifySelf.LastBaseline,
            CssJustifySelf.Stretch => JustifySelf.Stretch,
            _ => JustifySelf.Auto
        };
        return position | (JustifySelf)flags;
    }

    /// <summary>
    /// A none value maps to null. Otherwise GetValue runs BuildTrackList only when this instance
    /// has no cached entry, so later calls with the same object return the same GridTrackList.
    /// </summary>
    internal static GridTrackList? ToTrackList(CssGridTrackList v) => v.IsNone ? null : s_trackLists.GetValue(v, BuildTrackList);

    // Subgrid list: line-name groups only.
    private static GridTrackList BuildSubgridTrackList(CssGridTrackList v) {
        // A bare `subgrid` with no line names returns the shared GridTrackList.Subgrid instance.
        if (v.Components.Count == 0) return GridTrackList.Subgrid;
        var groups = new System.Collections.Generic.List<GridSubgridLineNames>();
        var lines = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<string>>();

        // Consecutive line-name components outside a repeat are gathered into one group with count
        // 1. The group is flushed before each repeat and at the end, so the order of groups
        // follows the source.
        void Flush() {
            if (lines.Count > 0) {
                groups.Add(new GridSubgridLineNames(GridRepeatKind.Count, 1, lines.ToArray()));
                lines.Clear();
            }
        }

        foreach (var c in v.Components) {
            if (c.Kind == CssGridComponentKind.LineNames) {
                lines.Add(c.Names);
            } else if (c.Kind == CssGridComponentKind.Repeat && c.Repeat is { } rep) {
                Flush();
                var repNames = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<string>>(
                    rep.Components.Count);
                foreach (var rc in rep.Components) {
                    if (rc.Kind == CssGridComponentKind.LineNames) repNames.Add(rc.Names);
                }

                // A repeat without names contributes nothing.
                if (repNames.Count > 0) {
                    // Only auto-fill is kept as a repeat kind; every other repeat kind is treated
                    // as a fixed count.
                    var kind = rep.Kind == CssGridRepeatKind.AutoFill ? GridRepeatKind.AutoFill : GridRepeatKind.Count;
                    groups.Add(new GridSubgridLineNames(kind, rep.Count, repNames));
                }
            }
        }

        Flush();
        return GridTrackList.CreateSubgrid(groups);
    }

    /// <summary>
    /// A non-repeat run becomes a count-1 segment in which names has one more entry than tracks:
    /// entry k holds the names on the line before track k, and the last entry holds the names after
    /// the final track. For example, `[a] 10px [b c] 1fr` gives tracks [10px, 1fr] and names [[a],
    /// [b, c], []].
    /// </summary>
    private static GridTrackList BuildTrackList(CssGridTrackList v) {
        if (v.IsSubgrid) return BuildSubgridTrackList(v);

        var segments = new System.Collections.Generic.List<GridTrackRepeat>();
        var tracks = new System.Collections.Generic.List<GridTrackSize>();
        var names = new System.Collections.Generic.List<System.Collections.Generic.List<string>> { new() };

        // Emits a segment only if it has a track or leading names, then resets to one empty name
        // slot. Names written after a track stay as that segment's trailing entry, so in `10px [x]
        // repeat(...)` the name x ends the first segment.
        void Flush() {
            if (tracks.Count > 0 || names[0].Count > 0)
                segments.Add(new GridTrackRepeat(GridRepeatKind.Count, 1, tracks.ToArray(),
                    names.ConvertAll(static n => (System.Collections.Generic.IReadOnlyList<string>)n.ToArray())));

            tracks.Clear();
            names.Clear();
            names.Add([]);
        }

        foreach (var c in v.Components)
            switch (c.Kind) {
                case CssGridComponentKind.LineNames:
                    names[^1].AddRange(c.Names);
                    break;
                case CssGridComponentKind.Track:
                    tracks.Add(ToTrackSize(c.Track));
                    names.Add([]);
                    break;
                default:
                    // Any component that is neither line names nor a track is taken as a repeat.
                    // The pending plain tracks are flushed first so segments keep source order.
                    Flush();
                    var r = c.Repeat!;
                    var rtracks = new System.Collections.Generic.List<GridTrackSize>();
                    var rnames = new System.Collections.Generic.List<System.Collections.Generic.List<string>> {
                        new()
                    };
                    // Within a repeat the same names-around-tracks layout is built, and any
                    // component that is not line names is read as a track.
                    foreach (var rc in r.Components)
                        if (rc.Kind == CssGridComponentKind.LineNames) {
                            rnames[^1].AddRange(rc.Names);
                        } else {
                            rtracks.Add(ToTrackSize(rc.Track));
                            rnames.Add([]);
                        }

                    // Repeat kinds other than auto-fill and auto-fit become a fixed count using
                    // r.Count.
                    var kind = r.Kind switch {
                        CssGridRepeatKind.AutoFill => GridRepeatKind.AutoFill,
                        CssGridRepeatKind.AutoFit => GridRepeatKind.AutoFit,
                        _ => GridRepeatKind.Count
                    };
                    segments.Add(new GridTrackRepeat(kind, r.Count, rtracks,
                        rnames.ConvertAll(static n => (System.Collections.Generic.IReadOnlyList<string>)n.ToArray())));
                    break;
            }

        // Flushes trailing tracks or names after the last repeat. If the list has no tracks and no
        // names, the result has no segments.
        Flush();
        return new GridTrackList(segments);
    }

    // The implicit grid-auto-* track sizes: a single `auto` track means no implicit track list;
    // every other value becomes a track list.
    private static GridTrackList? ToAutoTracks(CssGridTrackList v) =>
        v.Components.Count == 1 && v.Components[0].Kind == CssGridComponentKind.Track
        && v.Components[0].Track.Equals(CssGridTrackSize.Auto)
            ? null
            : ToTrackList(v);

    /// <summary>
    /// minmax maps both bounds. fit-content uses only the length of the Max breadth. Every other
    /// form becomes a single track sized by Min.
    /// </summary>
    private static GridTrackSize ToTrackSize(CssGridTrackSize t) => t.Form switch {
        CssGridTrackForm.MinMax => GridTrackSize.MinMax(ToBreadth(t.Min), ToBreadth(t.Max)),
        CssGridTrackForm.FitContent => GridTrackSize.FitContent(ToLength(t.Max.Length)),
        _ => GridTrackSize.Of(ToBreadth(t.Min))
    };

    /// <summary>
    /// Any breadth kind not listed, such as auto, becomes GridBreadth.Auto.
    /// </summary>
    private static GridBreadth ToBreadth(CssGridBreadth b) => b.Kind switch {
        CssGridBreadthKind.Length => GridBreadth.Of(ToLength(b.Length)),
        CssGridBreadthKind.Flex => GridBreadth.Fr(b.Flex),
        CssGridBreadthKind.MinContent => GridBreadth.MinContent,
        CssGridBreadthKind.MaxContent => GridBreadth.MaxContent,
        _ => GridBreadth.Auto
    };

    /// <summary>
    /// Uses the same per-instance weak caching as ToTrackList; none maps to null.
    /// </summary>
    private static GridAreas? ToAreas(CssGridTemplateAreas a) => a.IsNone ? null : s_areas.GetValue(a, BuildAreas);

    /// <summary>
    /// Copies each area's name and its row and column line bounds unchanged, and passes the
    /// template's row and column counts through.
    /// </summary>
    private static GridAreas BuildAreas(CssGridTemplateAreas a) {
        var areas = new GridArea[a.Areas.Count];
        for (var i = 0; i < areas.Length; i++) {
            var ar = a.Areas[i];
            areas[i] = new GridArea(ar.Name, ar.RowStart, ar.RowEnd, ar.ColumnStart, ar.ColumnEnd);
        }

        return new GridAreas(a.Rows, a.Columns, areas);
    }

    /// <summary>
    /// For the Line kind a zero integer means only a name was given, because grid line numbers are
    /// never 0. Span keeps both the count and the optional name, and every other kind becomes Auto.
    /// </summary>
    private static GridLine ToLine(CssGridLine l) => l.Kind switch {
        CssGridLineKind.Line => l.Integer == 0 ? GridLine.Named(l.Name) : GridLine.Line(l.Integer, l.Name),
        CssGridLineKind.Span => GridLine.Span(l.Integer, l.Name),
        _ => GridLine.Auto
    };

    /// <summary>
    /// Start/End and FlexStart/FlexEnd stay distinct here. Unlisted positions become Normal, and
    /// the safe/unsafe bits are carried over as in MapJustify.
    /// </summary>
    private static AlignContent MapAlignContent(CssAlignContent a) {
        var flags = MapOverflowFlags((int)a);
        AlignContent position = CssAlignment.Position(a) switch {
            CssAlignContent.FlexStart => AlignContent.FlexStart,
            CssAlignContent.Start => AlignContent.Start,
            CssAlignContent.FlexEnd => AlignContent.FlexEnd,
            CssAlignContent.End => AlignContent.End,
            CssAlignContent.Center => AlignContent.Center,
            CssAlignContent.SpaceBetween => AlignContent.SpaceBetween,
            CssAlignContent.SpaceAround => AlignContent.SpaceAround,
            CssAlignContent.SpaceEvenly => AlignContent.SpaceEvenly,
            CssAlignContent.Stretch => AlignContent.Stretch,
            CssAlignContent.Baseline => AlignContent.Baseline,
            CssAlignContent.LastBaseline => AlignContent.LastBaseline,
            _ => AlignContent.Normal
        };
        return position | (AlignContent)flags;
    }

    /// <summary>
    /// Three cases: a fixed value becomes Px; a value with no calc and a zero length part is a pure
    /// percentage; anything mixed, such as calc(50% + 10px), is wrapped in CssLayoutCalc to be
    /// resolved during layout.
    /// </summary>
    internal static LengthPercentage ToLength(Css.Values.LengthPercentage v) => v.IsFixed
        ? LengthPercentage.Px(v.Length)
        : v.Calc is null && v.Length == 0
            ? LengthPercentage.Percent(v.Percentage)
            : LengthPercentage.Of(new CssLayoutCalc(v));

    /// <summary>
    /// Same three-way split as ToLength, producing a Dimension.
    /// </summary>
    private static Dimension ToDimension(Css.Values.LengthPercentage v) => v.IsFixed
        ? Dimension.Px(v.Length)
        : v.Calc is null && v.Length == 0
            ? Dimension.Percent(v.Percentage)
            : Dimension.Of(new CssLayoutCalc(v));

    /// <summary>
    /// Intrinsic keywords map to their Dimension values, and calc-size is wrapped. Any other kind,
    /// such as auto, becomes Dimension.Auto.
    /// </summary>
    internal static Dimension ToDimension(SizeValue v) => v.Kind switch {
        SizeKind.LengthPercentage => ToDimension(v.Value),
        SizeKind.CalcSize => Dimension.OfCalcSize(new CssLayoutCalcSize(v.CalcSize)),
        SizeKind.MinContent => Dimension.MinContent,
        SizeKind.MaxContent => Dimension.MaxContent,
        SizeKind.FitContent => Dimension.FitContent,
        SizeKind.Content => Dimension.Content,
        _ => Dimension.Auto
    };

    /// <summary>
    /// Any kind other than length-percentage, including intrinsic keywords, becomes Auto for
    /// margins and insets. Otherwise it uses the same px, percentage or calc split as ToLength.
    /// </summary>
    private static LengthPercentageAuto ToAuto(SizeValue v) => v.Kind != SizeKind.LengthPercentage
        ? LengthPercentageAuto.Auto
        : v.Value.IsFixed
            ? LengthPercentageAuto.Px(v.Value.Length)
            : v.Value.Calc is null && v.Value.Length == 0
                ? LengthPercentageAuto.Percent(v.Value.Percentage)
                : LengthPercentageAuto.Of(new CssLayoutCalc(v.Value));

    // True when two computed styles agree on every property group that affects layout.
    public static bool LayoutGroupsSame(ComputedStyle a, ComputedStyle b)
        => Equals(a.BoxGroup, b.BoxGroup) && Equals(a.PositionGroup, b.PositionGroup)
                                          && Equals(a.FlexGroup, b.FlexGroup)
                                          && BorderLayoutSame(a.BorderGroup, b.BorderGroup);

    /// <summary>Compares the layout-relevant border widths and styles of two <see cref="BorderStyleGroup"/>s.</summary>
    private static bool BorderLayoutSame(BorderStyleGroup a, BorderStyleGroup b)
        => ReferenceEquals(a, b) || (a.BorderTopWidth.Equals(b.BorderTopWidth)
                                     && a.BorderRightWidth.Equals(b.BorderRightWidth)
                                     && a.BorderBottomWidth.Equals(b.BorderBottomWidth)
                                     && a.BorderLeftWidth.Equals(b.BorderLeftWidth)
                                     && a.BorderTopStyle == b.BorderTopStyle
                                     && a.BorderRightStyle == b.BorderRightStyle
                                     && a.BorderBottomStyle == b.BorderBottomStyle
                                     && a.BorderLeftStyle == b.BorderLeftStyle);
}
