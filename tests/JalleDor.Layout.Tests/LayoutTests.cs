/*
 * Builds small layout trees in code, computes them at a given viewport size and checks the
 * resulting positions, sizes and used grid tracks. BoxMeasure gives leaves an exact content size,
 * and HeightProbe records the constraints a leaf is measured with. Each expectation is a number
 * worked out by hand: flex growth, grid fr and auto tracks, spans, named areas and subgrids, auto
 * table columns and spans, block heights, pixel snapping and local relayout. The Compute helper
 * uses a fresh engine on every call, while the relayout and repeat tests keep one engine across
 * calls.
 */
using JalleDor.Layout;

namespace JalleDor.Layout.Tests;

public class LayoutTests
{
    /// <summary>A leaf of a fixed content size; the size can be changed after layout.</summary>
    private sealed class BoxMeasure(float w, float h) : LayoutMeasure
    {
        /// <summary>
        /// The fields are public and mutable, so a test can change the content size after a layout
        /// and check whether a relayout picks up the change.
        /// </summary>
        public float W = w, H = h;
        /// <summary>
        /// Ignores the constraints and always returns the same size, so a leaf's content size in
        /// each expectation is exactly W × H.
        /// </summary>
        public override Size Measure(LayoutNode node, in MeasureConstraints constraints) => new(W, H);
    }

    private static LayoutNode Node(LayoutStyle style, params LayoutNode[] children)
    {
        var n = new LayoutNode(style);
        foreach (var c in children) n.AddChild(c);
        return n;
    }

    /// <summary>
    /// A leaf with no children whose content size comes from BoxMeasure; without a style it uses
    /// the default.
    /// </summary>
    private static LayoutNode Leaf(float w, float h, LayoutStyle? style = null) =>
        new(style ?? LayoutStyle.Default) { Measure = new BoxMeasure(w, h) };

    /// <summary>
    /// A new engine per call means that nothing cached by an earlier layout takes part.
    /// </summary>
    private static void Compute(LayoutNode root, float w, float h) => new LayoutEngine().Compute(root, new Size(w, h));

    [Fact]
    public void FlexRowSharesWidthBetweenGrowingChildren()
    {
        // There are three children with grow 1 and no width, so the 300 px row splits as 300 / 3 =
        // 100 each, placed at x 0, 100 and 200.
        var kids = new[] { 0, 1, 2 }.Select(_ => Node(new LayoutStyle { FlexGrow = 1, Height = 10 })).ToArray();
        var root = Node(new LayoutStyle { Display = Display.Flex, Width = 300 }, kids);
        Compute(root, 300, 100);
        Assert.Equal(new[] { 100f, 100f, 100f }, kids.Select(k => k.Width));
        Assert.Equal(new[] { 0f, 100f, 200f }, kids.Select(k => k.X));
    }

    [Fact]
    public void GridFrColumnsSplitTheWidth()
    {
        // The two items auto-place into the 1fr and 2fr columns, which share 300 px as 100 and
        // 200.
        LayoutNode a = Node(LayoutStyle.Default), b = Node(LayoutStyle.Default);
        var root = Node(new LayoutStyle
        {
            Display = Display.Grid,
            GridTemplateColumns = GridTrackList.Of(GridTrackSize.Fr(1), GridTrackSize.Fr(2)),
        }, a, b);
        Compute(root, 300, 100);
        Assert.Equal(new[] { 100f, 200f }, root.UsedTracksX!);
        Assert.Equal((0f, 100f), (a.X, a.Width));
        Assert.Equal((100f, 200f), (b.X, b.Width));
    }

    [Fact]
    public void GridAutoColumnTakesItsContentBeforeTheFrColumn()
    {
        var root = Node(new LayoutStyle
        {
            Display = Display.Grid,
            GridTemplateColumns = GridTrackList.Of(GridTrackSize.Auto, GridTrackSize.Fr(1)),
        }, Leaf(50, 10), Leaf(20, 10));
        // The auto column takes its item's content width of 50, which leaves 300 - 50 = 250 for
        // the 1fr column.
        Compute(root, 300, 100);
        Assert.Equal(new[] { 50f, 250f }, root.UsedTracksX!);
    }

    [Fact]
    public void GridItemJustifySelfCenterCentersInItsTrack()
    {
        var item = Leaf(40, 10, new LayoutStyle { JustifySelf = JustifySelf.Center });
        var root = Node(new LayoutStyle
        {
            Display = Display.Grid,
            GridTemplateColumns = GridTrackList.Of(GridTrackSize.Px(100)),
        }, item);
        // The 40 px item is centred in the 100 px column, so it starts at (100 - 40) / 2 = 30.
        Compute(root, 300, 100);
        Assert.Equal((30f, 40f), (item.X, item.Width));
    }

    [Fact]
    public void GridRowStretchesAndAlignEndMovesItemDown()
    {
        // No rows are declared, so both items share one implicit row as tall as the 60 px leaf;
        // the 20 px leaf aligned to the end sits at 60 - 20 = 40.
        var tall = Leaf(10, 60);
        var low = Leaf(10, 20, new LayoutStyle { AlignSelf = AlignSelf.End });
        var root = Node(new LayoutStyle
        {
            Display = Display.Grid,
            GridTemplateColumns = GridTrackList.Of(GridTrackSize.Px(50), GridTrackSize.Px(50)),
        }, tall, low);
        Compute(root, 300, 100);
        Assert.Equal(60f, root.Height);
        Assert.Equal((40f, 20f), (low.Y, low.Height));
    }

    [Fact]
    public void SpanningGridItemWidensTheAutoColumnsOfAShrinkToFitGrid()
    {
        var span = Leaf(100, 10, new LayoutStyle { GridColumnStart = GridLine.Line(1), GridColumnEnd = GridLine.Span(2) });
        var root = Node(new LayoutStyle
        {
            Display = Display.InlineGrid,
            GridTemplateColumns = GridTrackList.Of(GridTrackSize.Auto, GridTrackSize.Auto),
        }, Leaf(20, 10), Leaf(20, 10), span);
        // The inline grid shrinks to its content, so the 100 px spanning item sets the width. The
        // 100 - 40 = 60 it needs beyond the two 20 px columns is shared, giving 20 + 30 = 50 per
        // column.
        Compute(root, 300, 100);
        Assert.Equal(100f, root.Width);
        Assert.Equal(new[] { 50f, 50f }, root.UsedTracksX!);
    }

    /// <summary>
    /// Wraps content in a top-aligned table cell; rowSpan defaults to a single row.
    /// </summary>
    private static LayoutNode Cell(LayoutNode content, int rowSpan = 1) =>
        Node(new LayoutStyle { Display = Display.TableCell, RowSpan = rowSpan, VerticalAlign = CellVerticalAlign.Top }, content);

    [Fact]
    public void AutoTableSizesColumnsToContent()
    {
        // Columns take their content widths of 30 and 70, so the table is 30 + 70 = 100 wide even
        // with 500 available.
        LayoutNode c1 = Cell(Leaf(30, 10)), c2 = Cell(Leaf(70, 10));
        var table = Node(new LayoutStyle { Display = Display.Table },
            Node(new LayoutStyle { Display = Display.TableRow }, c1, c2));
        Compute(table, 500, 500);
        Assert.Equal(100f, table.Width);
        Assert.Equal((30f, 70f), (c1.Width, c2.Width));
    }

    [Fact]
    public void ColumnSpanningCellWidensTheColumnsItSpans()
    {
        // The first row's cell spans both columns and needs 100, while the cells below need 20
        // each. The table becomes 100 wide and each column grows to 50.
        var wide = Node(new LayoutStyle { Display = Display.TableCell, ColumnSpan = 2 }, Leaf(100, 10));
        LayoutNode a = Cell(Leaf(20, 10)), b = Cell(Leaf(20, 10));
        var table = Node(new LayoutStyle { Display = Display.Table },
            Node(new LayoutStyle { Display = Display.TableRow }, wide),
            Node(new LayoutStyle { Display = Display.TableRow }, a, b));
        Compute(table, 500, 500);
        Assert.Equal((100f, 50f, 50f), (table.Width, a.Width, b.Width));
    }

    [Fact]
    public void RowSpanningCellGrowsTheRowsItSpans()
    {
        // The tall cell spans both rows and needs 100, while the single rows need 20 each. The
        // extra height is shared, so each row is 50 and the tall cell covers both rows.
        var tall = Cell(Leaf(10, 100), rowSpan: 2);
        LayoutNode r1 = Cell(Leaf(10, 20)), r2 = Cell(Leaf(10, 20));
        var table = Node(new LayoutStyle { Display = Display.Table },
            Node(new LayoutStyle { Display = Display.TableRow }, tall, r1),
            Node(new LayoutStyle { Display = Display.TableRow }, r2));
        Compute(table, 500, 500);
        Assert.Equal((100f, 50f, 50f), (tall.Height, r1.Height, r2.Height));
    }

    [Fact]
    public void MeasuredLeafSetsItsHeightInABlock()
    {
        // In block flow the leaf fills the 200 px width whatever its measured 40, but its height
        // is the measured 25, which the root then wraps.
        var leaf = Leaf(40, 25);
        var root = Node(LayoutStyle.Default, leaf);
        Compute(root, 200, 100);
        Assert.Equal((200f, 25f), (leaf.Width, leaf.Height));
        Assert.Equal(25f, root.Height);
    }

    [Fact]
    public void RoundToPixelsSnapsEdgesToTheDeviceGrid()
    {
        // The root is 20.6 wide and 10.4 tall from its leaf. At scale 1 these snap to 21 and 10.
        // At scale 2 the grid step is half a pixel, so 10.4 × 2 = 20.8 rounds to 21, which gives
        // 10.5.
        var leaf = Leaf(10, 10.4f);
        var root = Node(new LayoutStyle { Width = 20.6f }, leaf);
        Compute(root, 100, 100);
        LayoutEngine.RoundToPixels(root, 1f);
        Assert.Equal(new Rect(0, 0, 21, 10), root.SnappedBorderBox);
        Assert.Equal(10.5f, LayoutEngine.SnapEdge(10.4f, 2f));
    }

    [Fact]
    public void RelayoutOfAFixedSizeParentKeepsTheRestClean()
    {
        // The parent has a fixed 100 × 50 box, so the leaf can grow from 10 to 30 without moving
        // anything outside the parent.
        var leaf = Leaf(20, 10);
        var parent = Node(new LayoutStyle { Width = 100, Height = 50 }, leaf);
        var root = Node(LayoutStyle.Default, parent);
        var engine = new LayoutEngine();
        engine.Compute(root, new Size(200, 200));
        ((BoxMeasure)leaf.Measure!).H = 30;
        // The leaf is laid out again inside its parent alone, and the root must not be left marked
        // dirty.
        Assert.True(engine.TryRelayoutCleanParent(leaf));
        Assert.Equal(30f, leaf.Height);
        Assert.False(root.IsDirty);
    }

    [Fact]
    public void RelayoutIsRefusedWhenTheParentSizeWouldChange()
    {
        var leaf = Leaf(20, 10);
        // Only a width is styled, so the parent's height follows its content; a taller leaf would
        // change it, and the local relayout must be refused.
        var parent = Node(new LayoutStyle { Width = 100 }, leaf);
        var engine = new LayoutEngine();
        engine.Compute(Node(LayoutStyle.Default, parent), new Size(200, 200));
        ((BoxMeasure)leaf.Measure!).H = 30;
        Assert.False(engine.TryRelayoutCleanParent(leaf));
    }
    [Fact]
    public void StyledHeightOfAFlexContainerAndALeafHoldsInBlockFlow()
    {
        // Styled heights take precedence in block flow. The flex container stays 100 tall with its
        // child stretched to that height, and the leaf keeps 50 instead of its measured 25.
        var flex = Node(new LayoutStyle { Display = Display.Flex, Height = 100 }, Node(new LayoutStyle { Width = 30 }));
        var leaf = Leaf(40, 25, new LayoutStyle { Height = 50 });
        Compute(Node(LayoutStyle.Default, flex, leaf), 300, 400);
        Assert.Equal((100f, 100f, 50f), (flex.Height, flex.GetChild(0).Height, leaf.Height));
    }

    [Fact]
    public void StretchedColumnItemTakesItsHeightFromTheAspectRatio()
    {
        // The item stretches across the 400 px column, and aspect ratio 2 gives it a height of 400
        // / 2 = 200.
        var item = Node(new LayoutStyle { AspectRatio = 2 }, Leaf(20, 10));
        Compute(Node(new LayoutStyle { Display = Display.Flex, FlexDirection = FlexDirection.Column, Width = 400 }, item), 500, 500);
        Assert.Equal((400f, 200f), (item.Width, item.Height));
    }

    [Fact]
    public void GridItemPlacedByAreaNameGoesToThatArea()
    {
        // Placing by the area name resolves to that area's lines. The area side is the second row
        // and second column, so the item lands at x 50 and y 20 with size 60 × 30.
        var item = Node(new LayoutStyle { GridColumnStart = GridLine.Named("side"), GridRowStart = GridLine.Named("side") });
        var root = Node(new LayoutStyle
        {
            Display = Display.Grid,
            GridTemplateColumns = GridTrackList.Of(GridTrackSize.Px(50), GridTrackSize.Px(60)),
            GridTemplateRows = GridTrackList.Of(GridTrackSize.Px(20), GridTrackSize.Px(30)),
            GridTemplateAreas = GridAreas.FromRows("head head", "main side")!,
        }, item);
        Compute(root, 300, 100);
        Assert.Equal(new Rect(50, 20, 60, 30), item.BorderBox);
    }

    /// <summary>
    /// Records the available height the engine passes to a measured leaf, and always reports a 10 ×
    /// 10 content size.
    /// </summary>
    private sealed class HeightProbe : LayoutMeasure
    {
        public AvailableSpace Height;
        public override Size Measure(LayoutNode node, in MeasureConstraints constraints)
        {
            Height = constraints.Height;
            return new(10, 10);
        }
    }

    [Fact]
    public void MeasuredLeafSeesTheDefiniteAvailableHeight()
    {
        var probe = new HeightProbe();
        // The root is a block inside a 200 × 100 viewport, so its child's measure sees the
        // viewport height of 100 as definite.
        Compute(Node(LayoutStyle.Default, new LayoutNode(LayoutStyle.Default) { Measure = probe }), 200, 100);
        Assert.Equal(AvailableSpace.Definite(100), probe.Height);
    }

    [Fact]
    public void RepeatedLayoutOfAnUnchangedGridKeepsItsUsedTracks()
    {
        var root = Node(new LayoutStyle
        {
            Display = Display.Grid,
            GridTemplateColumns = GridTrackList.Of(GridTrackSize.Fr(1), GridTrackSize.Fr(2)),
        }, Node(LayoutStyle.Default), Node(LayoutStyle.Default));
        // A second Compute over the unchanged tree with the same engine must leave the used tracks
        // as the first pass set them.
        var engine = new LayoutEngine();
        engine.Compute(root, new Size(300, 100));
        engine.Compute(root, new Size(300, 100));
        Assert.Equal(new[] { 100f, 200f }, root.UsedTracksX!);
    }

    [Fact]
    public void NamedLineInANestedSubgridSizesTheTrackItIsPlacedIn()
    {
        var auto4 = GridTrackList.Of(GridTrackSize.Auto, GridTrackSize.Auto, GridTrackSize.Auto, GridTrackSize.Auto);
        var item = Leaf(100, 10, new LayoutStyle { GridColumnStart = GridLine.Named("d") });
        var inner = Node(new LayoutStyle { Display = Display.Grid, GridTemplateColumns = GridTrackList.Subgrid,
            GridColumnStart = GridLine.Line(2), GridColumnEnd = GridLine.Span(2) }, item);
        var outer = Node(new LayoutStyle { Display = Display.Grid, GridTemplateColumns = GridTrackList.Subgrid,
            GridColumnStart = GridLine.Line(2), GridColumnEnd = GridLine.Span(3) }, inner);
        var grid = Node(new LayoutStyle { Display = Display.InlineGrid, GridTemplateColumns = auto4,
            GridTemplateAreas = GridAreas.FromRows("a b c d")! }, outer);
        Compute(grid, 500, 100);
        Assert.Equal(new[] { 0f, 0f, 0f, 100f }, grid.UsedTracksX!);

        // The same nesting along the rows, with a one-column area template four rows tall, must
        // size only the fourth row.
        var rowItem = Leaf(10, 100, new LayoutStyle { GridRowStart = GridLine.Named("d") });
        var rowInner = Node(new LayoutStyle { Display = Display.Grid, GridTemplateRows = GridTrackList.Subgrid,
            GridRowStart = GridLine.Line(2), GridRowEnd = GridLine.Span(2) }, rowItem);
        var rowOuter = Node(new LayoutStyle { Display = Display.Grid, GridTemplateRows = GridTrackList.Subgrid,
            GridRowStart = GridLine.Line(2), GridRowEnd = GridLine.Span(3) }, rowInner);
        var rowGrid = Node(new LayoutStyle { Display = Display.Grid, GridTemplateRows = auto4,
            GridTemplateAreas = GridAreas.FromRows("a", "b", "c", "d")! }, rowOuter);
        Compute(rowGrid, 500, 1000);
        Assert.Equal(new[] { 0f, 0f, 0f, 100f }, rowGrid.UsedTracksY!);
    }
}
