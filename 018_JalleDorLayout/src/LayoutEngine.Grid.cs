/*
 * Lays out a grid container: it resolves padding, border and styled sizes, gathers in-flow
 * children into pooled GItem records, and builds the grid by expanding both template axes and
 * placing items. Columns are sized and positioned before rows, because each item's area width
 * feeds row baselines and row sizing. In perform mode every item is laid out and out-of-flow
 * children get a static position; otherwise only the items a baseline request needs are measured.
 * When the width is unknown and the columns are not inherited from a parent subgrid, the grid is
 * built and sized once to find a content width, then rebuilt against it. Rented lists, axes,
 * occupancy and track arrays all go back to their pools in the finally block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{

    private LayoutOutput ComputeGridCore(LayoutNode node, in LayoutInput input,
        SubgridAxisData? subCol, SubgridAxisData? subRow)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, so deeply
        // nested layout calls fail with that exception instead of overflowing the stack.
        RuntimeHelpers.EnsureSufficientExecutionStack();

        LayoutStyle s = node.Style;
        bool perform = input.IsPerform;

        BoxEdges pad = ResolvePadding(s, input.ParentWidth);
        BoxEdges border = ResolveBorder(s);
        float bpx = pad.Horizontal + border.Horizontal;
        float bpy = pad.Vertical + border.Vertical;

        // Style sizes are resolved only in Inherent mode; otherwise the limits are unconstrained
        // apart from border plus padding.
        bool restart = input.Sizing == SizingMode.Inherent;
        StyleSizes styled;
        if (restart)
            ResolveSizes(node, input.ParentWidth, input.ParentHeight, bpx, bpy, out styled, float.NaN, float.NaN);
        else
            styled = StyleSizes.Unconstrained(bpx, bpy);

        // An axis inherited from a parent subgrid takes its size only from the input, ignoring
        // this node's own styled size.
        float knownWidth = subCol is null ? LayoutMath.Or(input.KnownWidth, styled.ClampedWidth) : input.KnownWidth;
        float knownHeight = subRow is null ? LayoutMath.Or(input.KnownHeight, styled.ClampedHeight) : input.KnownHeight;
        if (restart && subCol is null && subRow is null)
            RatioAsMinHeight(s, ref knownWidth, ref knownHeight, bpx, bpy, ref styled, input.KnownHeight);

        // Measure-only shortcut: with a definite width, and a definite height or a width-only
        // request, and no baseline wanted, nothing inside the grid changes the answer. Height may
        // be NaN here when only width was asked.
        if (!perform && LayoutMath.IsDef(knownWidth) &&
            (LayoutMath.IsDef(knownHeight) || input.WidthOnly) &&
            !input.RequestBaseline && !input.RequestLastBaseline)
            return new LayoutOutput(knownWidth, knownHeight, float.NaN);

        bool rtl = s.Direction == Direction.Rtl;

        var margin = ResolveMargin(s, input.ParentWidth, out int _);
        var flow = RentList();
        CollectChildren(node, flow, perform);
        SortByOrder(flow);

        // Two passes over the children: the first counts in-flow ones so the rented item array can
        // be sized, and the second fills it in 'order' sequence.
        int count = 0;
        for (int k = 0; k < flow.Count; k++)
            if (!flow[k].Style.IsOutOfFlow) count++;
        var items = RentGItems(count);
        count = 0;
        bool hasSubCol = false, hasSubRow = false;
        for (int k = 0; k < flow.Count; k++)
        {
            LayoutNode n = flow[k];
            if (n.Style.IsOutOfFlow) continue;
            ref GItem it = ref items[count++];
            // The array is pooled, so each slot is reset before use.
            it = default;
            it.Node = n;
            ResolveItemAlignment(s, n, rtl, out it.JAlign, out it.AAlign, out it.JSafe, out it.ASafe);
            if (IsSubgridCol(n)) hasSubCol = true;
            if (IsSubgridRow(n)) hasSubRow = true;
        }

        // Content-box limits: border plus padding is removed and the result floored at zero, e.g.
        // MinWidth 100 with bpx 20 gives 80, and MinWidth 10 gives 0.
        float minCw = Math.Max(0f, styled.MinWidth - bpx);
        float maxCw = Math.Max(0f, styled.MaxWidth - bpx);
        float minRh = Math.Max(0f, styled.MinHeight - bpy);
        float maxRh = Math.Max(0f, styled.MaxHeight - bpy);
        float innerW = LayoutMath.IsDef(knownWidth) ? Math.Max(0f, knownWidth - bpx) : float.NaN;
        float innerH = LayoutMath.IsDef(knownHeight) ? Math.Max(0f, knownHeight - bpy) : float.NaN;

        GridAxis colAx = RentAxis(), rowAx = RentAxis();
        GridOccupancy occ = _gOccPool.Count > 0 ? _gOccPool.Pop() : new GridOccupancy();
        GTrack[]? cols = null, rows = null;
        int nCols = 0, nRows = 0;
        bool outerCols = subCol is null, outerRows = subRow is null;

        float fragmentation = float.NaN;
        float baseline = float.NaN;

        try
        {
            // Only the low six bits are compared, so the stretch check ignores any higher bits the
            // value carries.
            bool needStretchCols = (JustifyContent)((byte)s.JustifyContent & 63) is JustifyContent.Normal or JustifyContent.Stretch;
            bool needStretchRows = (AlignContent)((byte)s.AlignContent & 63) is AlignContent.Normal or AlignContent.Stretch;

            // Intrinsic width pass: the grid is built and the columns are sized only to learn a
            // width. The tracks are then discarded and the grid is rebuilt below.
            if (!LayoutMath.IsDef(knownWidth) && subCol is null)
            {
                BuildGrid(s, items, count, innerW, innerH, minCw, maxCw, minRh, maxRh,
                    colAx, rowAx, occ, subCol, subRow, out cols, out nCols, out rows, out nRows);

                // The column gap is resolved with no width reference, since the width is what this
                // pass is finding.
                float gap = Math.Max(0f, s.ColumnGap.ResolveOrZero(float.NaN));
                GItem[] sizeItems = items;
                int sizeCount = count;
                if (hasSubCol)
                    BuildColSizingItems(items, count, colAx, rowAx, gap, float.NaN, rtl,
                        out sizeItems, out sizeCount);

                // Margins and border plus padding come off the available width before it is
                // compared with the content sizes.
                AvailableSpace avail = input.AvailableWidth.Shrink(margin.Horizontal + bpx);
                float width;
                // Mode 1 sizes columns to min-content and mode 2 to max-content. A definite space
                // gives fit-content: with max-content 300, min-content 120 and 200 available the
                // width is 200; with 100 available it is 120.
                switch (avail.Kind)
                {
                    case AvailableSpaceKind.MinContent:
                        width = SizeAxis(cols, nCols, sizeItems, sizeCount, true, 1, float.NaN, float.NaN,
                            gap, minCw, maxCw, float.NaN);
                        break;
                    case AvailableSpaceKind.MaxContent:
                        width = SizeAxis(cols, nCols, sizeItems, sizeCount, true, 2, float.NaN, float.NaN,
                            gap, minCw, maxCw, float.NaN);
                        break;
                    default:
                        float maxContent = SizeAxis(cols, nCols, sizeItems, sizeCount, true, 2, float.NaN, float.NaN,
                            gap, minCw, maxCw, float.NaN);
                        if (maxContent <= avail.Value)
                            width = maxContent;
                        else
                        {
                            float minContent = SizeAxis(cols, nCols, sizeItems, sizeCount, true, 1, float.NaN, float.NaN,
                                gap, minCw, maxCw, float.NaN);
                            width = Math.Min(maxContent, Math.Max(minContent, avail.Value));
                        }
                        break;
                }
                // Border plus padding is added back, then the result is clamped to the styled min
                // and max.
                knownWidth = LayoutMath.Clamp(width + bpx, styled.MinWidth, styled.MaxWidth);

                if (input.WidthOnly)
                    return new LayoutOutput(knownWidth, float.NaN, float.NaN);

                // The tracks from the sizing pass are returned and the variables cleared, so the
                // finally block cannot hand the same arrays back twice.
                innerW = Math.Max(0f, knownWidth - bpx);
                if (outerCols) ReturnGTracks(cols);
                if (outerRows) ReturnGTracks(rows);
                cols = rows = null;
            }

            // The final grid is built against the now-known inner width, so percentage tracks and
            // auto-repeat counts see the real width.
            BuildGrid(s, items, count, innerW, innerH, minCw, maxCw, minRh, maxRh,
                colAx, rowAx, occ, subCol, subRow, out cols, out nCols, out rows, out nRows);

            // A subgrid uses the parent's gap; otherwise the column gap resolves against the inner
            // width.
            float cgap = subCol is not null ? subCol.Gap : Math.Max(0f, s.ColumnGap.ResolveOrZero(innerW));
            if (subCol is null)
            {
                GItem[] sizeItems = items;
                int sizeCount = count;
                if (hasSubCol)
                    BuildColSizingItems(items, count, colAx, rowAx, cgap, innerW, rtl,
                        out sizeItems, out sizeCount);
                // Mode 0 sizes against the definite inner width. Normal or stretch justification
                // passes that width as the stretch target.
                SizeAxis(cols, nCols, sizeItems, sizeCount, true, 0, innerW, innerW, cgap,
                    minCw, maxCw, needStretchCols ? innerW : float.NaN);
                byte jc = MapJustify(s.JustifyContent, false, out bool alwaysSafe);
                PositionTracks(cols, nCols, innerW, cgap, jc, alwaysSafe);
            }

            for (int k = 0; k < count; k++)
            {
                ref GItem it = ref items[k];
                // C1 is the exclusive end line, so an item on C0 = 1, C1 = 3 spans from
                // cols[1].Pos to cols[2].End, gaps included.
                it.AreaW = Math.Max(0f, cols[it.C1 - 1].End - cols[it.C0].Pos);
                it.WidthFor = float.NaN;
                if (hasSubCol && it.Node is { } m && IsSubgridCol(m))
                    it.SubCol = CreateSubgridAxisData(m, cols, it.C0, it.C1, colAx, cgap, it.AreaW, true, rtl);
            }

            float[]? baselines = null, descents = null;
            // Row baselines need the column widths just computed, and must be known before rows
            // are sized.
            ComputeRowBaselines(items, count, nRows, ref baselines, ref descents);

            float rgap = subRow is not null ? subRow.Gap : Math.Max(0f, s.RowGap.ResolveOrZero(innerH));
            if (subRow is null)
            {
                GItem[] sizeItems = items;
                int sizeCount = count;
                if (hasSubRow)
                    BuildRowSizingItems(items, count, cols, colAx, rowAx, cgap, rgap, innerH, rtl,
                        out sizeItems, out sizeCount);
                // Stretch target for rows: the definite inner height, else a positive minimum row
                // height, else none.
                float scale = !needStretchRows ? float.NaN :
                    LayoutMath.IsDef(innerH) ? innerH : (minRh > 0f ? minRh : float.NaN);
                // An unknown height sizes rows to max-content (mode 2), and their total then
                // decides the container height.
                float total = SizeAxis(rows, nRows, sizeItems, sizeCount, false,
                    LayoutMath.IsDef(innerH) ? (byte)0 : (byte)2, innerH, innerH,
                    rgap, minRh, maxRh, scale);
                if (!LayoutMath.IsDef(knownHeight))
                {
                    // In Inherent mode the height goes through ResolveIntrinsicHeight with the
                    // style sizes; otherwise the track total plus bpy is just clamped.
                    knownHeight = restart
                        ? ResolveIntrinsicHeight(s, in styled, total + bpy, input.ParentHeight, bpy)
                        : LayoutMath.Clamp(total + bpy, styled.MinHeight, styled.MaxHeight);
                    innerH = Math.Max(0f, knownHeight - bpy);
                }
                byte ac = MapAlignContent(s.AlignContent, false, out bool acSafe);
                PositionTracks(rows, nRows, innerH, rgap, ac, acSafe);
            }

            if (perform)
            {
                // Used tracks are recorded before children: a subgrid child reads the
                // parent's used lines to inherit them.
                if (RecordUsedTracks)
                    RecordGridTracks(node, cols, nCols, rows, nRows, rtl, innerW);
            }

            // The first item has the smallest row start, with ties going to the smaller column
            // start; on a full tie the earlier item in order is kept.
            int firstIdx = -1, lastIdx = -1;
            if (perform || input.RequestBaseline)
                for (int k = 0; k < count; k++)
                {
                    ref GItem it = ref items[k];
                    if (firstIdx < 0 || it.R0 < items[firstIdx].R0 ||
                        (it.R0 == items[firstIdx].R0 && it.C0 < items[firstIdx].C0)) firstIdx = k;
                }
            // The last item has the largest row end. Because the tie check uses >=, the later item
            // in order wins when column starts are equal too.
            if (input.RequestLastBaseline)
                for (int k = 0; k < count; k++)
                {
                    ref GItem it = ref items[k];
                    if (lastIdx < 0 || it.R1 > items[lastIdx].R1 ||
                        (it.R1 == items[lastIdx].R1 && it.C0 >= items[lastIdx].C0)) lastIdx = k;
                }

            // Origin of the content box, offset by border and padding, from which items and static
            // positions are placed.
            float cbLeft = border.Left + pad.Left;
            float cbTop = border.Top + pad.Top;

            if (perform)
            {
                float cw = 0f, ch = 0f;
                for (int k = 0; k < count; k++)
                {
                    ref GItem it = ref items[k];
                    LayoutNode n = it.Node!;
                    SubgridAxisData? sr = hasSubRow && IsSubgridRow(n)
                        ? CreateSubgridAxisData(n, rows, it.R0, it.R1, rowAx, rgap, it.AreaW, false, rtl)
                        : null;
                    LayoutOutput item = LayoutGridItem(ref it, cols, rows, innerW,
                        cbLeft, cbTop, rtl, RunMode.PerformLayout,
                        wantBaseline: false, wantLast: false, baselines, descents, it.SubCol, sr);
                    AccumulateExtent(n, ref cw, ref ch);
                    // The container baseline is the first item's y plus its baseline, or plus its
                    // height when it has none.
                    if (k == firstIdx) baseline = n._y + (LayoutMath.IsDef(item.Baseline) ? item.Baseline : item.Height);
                }

                // Out-of-flow children are not placed in tracks. They get the content box as their
                // static area, aligned to the start edge (2 under rtl), plus the grid as their
                // containing block.
                for (int k = 0; k < flow.Count; k++)
                {
                    LayoutNode n = flow[k];
                    if (!n.Style.IsOutOfFlow) continue;
                    n._staticX = cbLeft; n._staticY = cbTop;
                    n._staticW = innerW; n._staticH = innerH;
                    n._staticAlignX = rtl ? (byte)2 : (byte)0; n._staticAlignY = 0;
                    SetGridContainingBlock(n, node, colAx, rowAx, cols, nCols, rows, nRows,
                        knownWidth, knownHeight, pad, border, rtl);
                }

                FinishContainer(node, knownWidth, knownHeight, baseline, pad, border, cw, ch);
            }
            else
            {
                // Measure mode lays out only the chosen item in ComputeSize mode, then reads its
                // offset from _gLastItemY after the call.
                if (input.RequestBaseline && firstIdx >= 0)
                {
                    ref GItem it = ref items[firstIdx];
                    LayoutNode n = it.Node!;
                    SubgridAxisData? sr = hasSubRow && IsSubgridRow(n)
                        ? CreateSubgridAxisData(n, rows, it.R0, it.R1, rowAx, rgap, it.AreaW, false, rtl)
                        : null;
                    LayoutOutput item = LayoutGridItem(ref it, cols, rows, innerW,
                        cbLeft, cbTop, rtl, RunMode.ComputeSize, wantBaseline: true, wantLast: false,
                        baselines, descents, it.SubCol, sr);
                    baseline = _gLastItemY + (LayoutMath.IsDef(item.Baseline) ? item.Baseline : item.Height);
                }
                // Same as above for the last item, using its last baseline or falling back to its
                // height.
                if (input.RequestLastBaseline && lastIdx >= 0)
                {
                    ref GItem it = ref items[lastIdx];
                    LayoutNode n = it.Node!;
                    SubgridAxisData? sr = hasSubRow && IsSubgridRow(n)
                        ? CreateSubgridAxisData(n, rows, it.R0, it.R1, rowAx, rgap, it.AreaW, false, rtl)
                        : null;
                    LayoutOutput item = LayoutGridItem(ref it, cols, rows, innerW,
                        cbLeft, cbTop, rtl, RunMode.ComputeSize, wantBaseline: false, wantLast: true,
                        baselines, descents, it.SubCol, sr);
                    fragmentation = _gLastItemY + (LayoutMath.IsDef(item.Last) ? item.Last : item.Height);
                }
            }

            var o = new LayoutOutput(knownWidth, knownHeight, baseline);
            // The last baseline is attached only when it was asked for, so HasLastBaseline marks
            // whether the value is meaningful.
            if (input.RequestLastBaseline) { o.LastBaseline = fragmentation; o.HasLastBaseline = true; }
            return o;
        }
        finally
        {
            // Tracks taken from a parent subgrid belong to the parent and are not returned here.
            if (outerCols) ReturnGTracks(cols);
            if (outerRows) ReturnGTracks(rows);

            _gAxisPool.Push(colAx); _gAxisPool.Push(rowAx);
            _gOccPool.Push(occ);
            // Slots are cleared before pooling so the pooled array drops its references to nodes.
            Array.Clear(items, 0, count);
            _gItemPool.Push(items);
            ReturnList(flow);
        }
    }

    /// <summary>
    /// Stores used track sizes and start positions on the node for each axis. Columns are mirrored
    /// under rtl, and existing arrays are reused when their length still fits.
    /// </summary>
    private static void RecordGridTracks(LayoutNode node, GTrack[] cols, int nCols, GTrack[] rows, int nRows,
        bool rtl, float innerW)
    {
        node._usedTracksX = CollectTracks(cols, nCols, rtl, innerW, node._usedTracksX, node._usedTrackPositionsX, out float[] pos);
        node._usedTrackPositionsX = pos;
        node._usedTracksY = CollectTracks(rows, nRows, false, float.NaN, node._usedTracksY, node._usedTrackPositionsY, out pos);
        node._usedTrackPositionsY = pos;
    }

    private static float[] CollectTracks(GTrack[] tracks, int count, bool mirror, float inner,
        float[]? sizeReuse, float[]? posReuse, out float[] positions)
    {
        // Collapsed tracks are not in the virtual grid.
        int n = 0;
        for (int i = 0; i < count; i++) if (!tracks[i].Collapsed) n++;

        // A stored array is reused only when its length equals the visible track count; zero
        // tracks share the empty array.
        var sizes = sizeReuse is not null && sizeReuse.Length == n ? sizeReuse : n == 0 ? Array.Empty<float>() : new float[n];
        positions = posReuse is not null && posReuse.Length == n ? posReuse : n == 0 ? Array.Empty<float>() : new float[n];
        for (int i = 0, k = 0; i < count; i++)
        {
            GTrack t = tracks[i];
            if (t.Collapsed) continue;
            sizes[k] = Math.Max(0f, t.Base);
            // Mirroring measures from the right edge: with inner 300, a track at 0 of size 100 is
            // recorded at 200.
            positions[k] = mirror ? inner - t.Pos - t.Base : t.Pos;
            k++;
        }
        return sizes;
    }

    /// <summary>
    /// Both axes are expanded before placement because PlaceItems resolves lines against them.
    /// Tracks are built afterwards so they cover any implicit lines placement added. An axis with
    /// no lines still gets one track.
    /// </summary>
    private void BuildGrid(LayoutStyle s, GItem[] items, int count,
        float innerW, float innerH, float minW, float maxW, float minH, float maxH,
        GridAxis colAx, GridAxis rowAx, GridOccupancy occ,
        SubgridAxisData? subCol, SubgridAxisData? subRow,
        out GTrack[] cols, out int nCols, out GTrack[] rows, out int nRows)
    {
        GridAreas? areas = s.GridTemplateAreas;
        if (subCol is not null)
            ExpandSubgridAxis(colAx, s.GridTemplateColumns, areas, false,
                subCol.ParentAxis, subCol.ParentStart, subCol.Count);
        else
            ExpandAxis(colAx, s.GridTemplateColumns, s.GridAutoColumns, areas, false, innerW, minW, maxW, s.ColumnGap);
        if (subRow is not null)
            ExpandSubgridAxis(rowAx, s.GridTemplateRows, areas, true,
                subRow.ParentAxis, subRow.ParentStart, subRow.Count);
        else
            ExpandAxis(rowAx, s.GridTemplateRows, s.GridAutoRows, areas, true, innerH, minH, maxH, s.RowGap);

        PlaceItems(s, items, count, colAx, rowAx, occ);

        if (subCol is not null) { nCols = subCol.Count; cols = subCol.Tracks; }
        else
        {
            nCols = Math.Max(1, colAx.Max - colAx.Min);
            cols = BuildTracks(colAx, nCols, items, count, columns: true);
        }
        if (subRow is not null) { nRows = subRow.Count; rows = subRow.Tracks; }
        else
        {
            nRows = Math.Max(1, rowAx.Max - rowAx.Min);
            rows = BuildTracks(rowAx, nRows, items, count, columns: false);
        }
    }

    // A subgrid axis spans `count` of the parent's tracks and takes line names from
    // the parent's lines and areas within that span and from its own subgrid line-name list.
    private static void ExpandSubgridAxis(GridAxis ax, GridTrackList template, GridAreas? areas,
        bool isRow, GridAxis parentAx, int parentStart, int count)
    {
        // Only the span's size and line names are set; track sizes come from the parent's tracks
        // in BuildGrid.
        ax.Reset();
        ax.IsRow = isRow;
        ax.IsSubgrid = true;
        ax.Areas = areas;
        ax.Auto = Array.Empty<GridTrackSize>();
        ax.Explicit = count;
        int parentEnd = parentStart + count;
        if (parentAx.Names is not null)
            foreach (KeyValuePair<string, List<int>> kv in parentAx.Names)
            {
                var list = kv.Value;
                int i = list.BinarySearch(parentStart);
                if (i < 0) i = ~i;
                for (; i < list.Count && list[i] <= parentEnd; i++)
                    ax.AddName(kv.Key, list[i] - parentStart);
            }
        // Each parent area edge inside the span becomes a rebased "name-start" or "name-end" line.
        if (parentAx.Areas is not null)
            foreach (GridArea a in parentAx.Areas.Areas)
            {
                int ls = isRow ? a.RowStart : a.ColumnStart;
                int le = isRow ? a.RowEnd : a.ColumnEnd;
                if (ls >= parentStart && ls <= parentEnd) ax.AddName(a.Name + "-start", ls - parentStart);
                if (le >= parentStart && le <= parentEnd) ax.AddName(a.Name + "-end", le - parentStart);
            }

        GridSubgridLineNames[] segs = template.SubgridNameArray;
        if (segs.Length != 0)
        {
            // A span of count tracks has count + 1 lines, which is what the subgrid name list
            // fills.
            int nLines = count + 1;
            int fixedSum = 0, auto = 0; bool seenAuto = false;
            foreach (GridSubgridLineNames g in segs)
            {
                // Only the first auto-fill segment repeats to fill; every other segment counts as
                // Count times its line lists, capped at 10 000.
                if (g.Kind == GridRepeatKind.AutoFill && !seenAuto) { seenAuto = true; auto = g.Lines.Count; continue; }
                fixedSum += (int)Math.Min((long)g.Count * g.Lines.Count, 10_000);
            }
            // Example: 4 tracks give 5 lines; with 1 fixed line and 2 lines per auto repeat, reps
            // = (5 - 1) / 2 = 2.
            int reps = auto > 0 ? Math.Max(1, (nLines - fixedSum) / auto) : 1;
            int line = 0; bool seenAuto2 = false;
            foreach (GridSubgridLineNames g in segs)
            {
                int rep = g.Kind == GridRepeatKind.AutoFill && !seenAuto2 ? reps : g.Count;
                if (g.Kind == GridRepeatKind.AutoFill) seenAuto2 = true;
                string[][] arr = g.LineArray;
                // Names are assigned line by line and stop once the last line (count) is passed,
                // so surplus names are dropped.
                for (int n = 0; n < rep && line <= count; n++)
                    for (int j = 0; j < arr.Length && line <= count; line++, j++)
                        foreach (string name in arr[j]) ax.AddName(name, line);
            }
        }
    }

    private GTrack[] BuildTracks(GridAxis ax, int n, GItem[] items, int count, bool columns)
    {
        // Track i stands for line i + ax.Min; Min may be below zero when placement added tracks
        // before the explicit grid.
        var t = RentGTracks(n);
        bool hasAutoFit = false;
        for (int i = 0; i < n; i++)
        {
            int line = i + ax.Min;
            t[i].Fn = ax.SizeOf(line);
            if (line >= 0 && line < ax.AutoFit.Count && ax.AutoFit[line]) { t[i].AutoFit = true; hasAutoFit = true; }
        }
        for (int i = 0; i < count; i++)
        {
            ref GItem it = ref items[i];
            // Item lines are rebased so track indices start at zero, matching the track array.
            if (columns) { it.C0 -= ax.Min; it.C1 -= ax.Min; }
            else { it.R0 -= ax.Min; it.R1 -= ax.Min; }
        }

        // auto-fit track collapse: a track out of the area range of every item
        if (hasAutoFit)
        {
            // Difference array: each item adds 1 at its start and subtracts 1 at its end, so a
            // running sum counts items over each track. An item on 1 to 3 marks tracks 1 and 2. Up
            // to 128 entries live on the stack.
            Span<int> counts = n + 1 <= 128 ? stackalloc int[n + 1] : new int[n + 1];
            for (int i = 0; i < count; i++)
            {
                ref GItem it = ref items[i];
                int lo = columns ? it.C0 : it.R0, hi = columns ? it.C1 : it.R1;
                counts[lo]++; counts[hi]--;
            }
            int occupied = 0;
            for (int i = 0; i < n; i++)
            {
                occupied += counts[i];
                if (t[i].AutoFit && occupied == 0) t[i].Collapsed = true;
            }
        }
        return t;
    }

    private static void ExpandAxis(GridAxis ax, GridTrackList? template, GridTrackList? auto,
        GridAreas? areas, bool isRow, float size, float min, float max, LengthPercentage gapStyle)
    {
        // Rebuilds the axis from scratch; subgrid templates are skipped here and only grow to
        // cover the areas.
        ax.Reset();
        ax.IsRow = isRow;
        ax.Areas = areas;
        ax.Auto = FlattenAuto(auto);

        if (template != null && !template.IsSubgrid)
        {
            // Only the first auto-repeat segment uses the computed repeat count; later non-count
            // segments run once.
            int repeatCount = template.HasAutoRepeat ? AutoRepeatCount(template, size, min, max, gapStyle) : 1;
            bool seenRepeat = false;
            bool anyNames = template.HasNames;
            int line = 0;
            foreach (GridTrackRepeat seg in template.SegmentArray)
            {
                int reps = seg.Kind == GridRepeatKind.Count ? seg.Count : (seenRepeat ? 1 : repeatCount);
                if (seg.Kind != GridRepeatKind.Count) seenRepeat = true;
                GridTrackSize[] tracks = seg.TrackArray;
                // A segment's name array has one more entry than its tracks: entry i names the
                // line before track i, and the last names the line after.
                string[][] segNames = seg.NameArray;
                bool autoFit = seg.Kind == GridRepeatKind.AutoFit;
                // A segment with no tracks adds only its names, at the current line.
                if (tracks.Length == 0)
                {
                    if (anyNames) foreach (string name in segNames[0]) ax.AddName(name, line);
                    continue;
                }
                // Tracks are capped at 9999 per axis, so a huge repeat count cannot grow the list
                // without bound.
                for (int r = 0; r < reps && ax.Sizes.Count < 9999; r++)
                {
                    for (int i = 0; i < tracks.Length; i++)
                    {
                        if (anyNames) foreach (string name in segNames[i]) ax.AddName(name, line);
                        if (ax.Sizes.Count >= 9999) break;
                        ax.Sizes.Add(tracks[i]);
                        ax.AutoFit.Add(autoFit);
                        line++;
                    }
                    if (anyNames) foreach (string name in segNames[tracks.Length]) ax.AddName(name, line);
                }
            }
        }

        // grow to cover areas
        int needed = areas is null ? 0 : Math.Min(isRow ? areas.Rows : areas.Columns, 9999);
        // When template areas need more lines than the template gave, auto tracks are appended,
        // cycling through the auto list or falling back to auto.
        for (int i = 0; ax.Sizes.Count < needed; i++)
        {
            ax.Sizes.Add(ax.Auto.Length == 0 ? GridTrackSize.Auto : ax.Auto[i % ax.Auto.Length]);
            ax.AutoFit.Add(false);
        }
        // Every track added so far is explicit; tracks added later by placement are implicit.
        ax.Explicit = ax.Sizes.Count;
    }

    private static GridTrackSize[] FlattenAuto(GridTrackList? auto)
    {
        // All auto segments are concatenated in order, capped at 10 000 sizes.
        if (auto is null) return Array.Empty<GridTrackSize>();
        var list = new List<GridTrackSize>();
        foreach (GridTrackRepeat r in auto.SegmentArray)
            foreach (GridTrackSize t in r.TrackArray)
                if (list.Count < 10_000) list.Add(t);
        return list.ToArray();
    }

    private static int AutoRepeatCount(GridTrackList list, float size, float min, float max, LengthPercentage gapStyle)
    {
        // Reference size: a definite size, else a finite max (at least min), else a positive min
        // rounded up to fill it, else one repetition.
        float basis;
        bool fill = false;
        if (LayoutMath.IsDef(size)) basis = size;
        else if (!float.IsPositiveInfinity(max)) { basis = Math.Max(max, min); }
        else if (min > 0f) { basis = min; fill = true; }
        else return 1;
        float gap = Math.Max(0f, gapStyle.ResolveOrZero(basis));

        double fixedSum = 0, varSum = 0;
        long fixedCount = 0, varCount = 0;
        bool seenRepeat = false;
        foreach (GridTrackRepeat r in list.SegmentArray)
        {
            // The first non-count segment is the repeated one. Its tracks sum per repetition, each
            // counted as at least 1 so the division stays finite. Other segments are fixed, scaled
            // by their count.
            bool first = r.Kind != GridRepeatKind.Count && !seenRepeat;
            if (r.Kind != GridRepeatKind.Count) seenRepeat = true;
            int reps = first ? 1 : r.Count;
            foreach (GridTrackSize t in r.TrackArray)
            {
                float b = FixedTrackSize(t, basis);
                if (first) { varSum += Math.Max(1f, b); varCount++; }
                else { fixedSum += (double)b * reps; fixedCount += reps; }
            }
        }
        if (varCount == 0) return 1;
        // Example with basis 500, one 100px repeated track and gap 10: target = 500 + 10 = 510,
        // per = 110, floor gives 4. Four tracks plus three gaps is 430, and five would be 540.
        double target = basis - fixedSum - (fixedCount - 1) * (double)gap;
        double per = varSum + varCount * gap;
        double n = fill ? Math.Ceiling(target / per) : Math.Floor(target / per);
        // The count is capped so fixed plus repeated tracks stay within 9999, and is at least 1.
        long maxN = Math.Max(1, (9999 - fixedCount) / varCount);
        if (double.IsNaN(n) || n < 1) n = 1;
        return (int)Math.Min(n, maxN);
    }

    // Size contribution of a track at the reference `basis`, for the auto-repeat
    // count heuristic. Percentages resolve against the basis itself.
    private static float FixedTrackSize(GridTrackSize t, float basis)
    {
        if (!t.IsFitContent && t.Max.Kind == GridBreadthKind.Length)
        {
            float mx = t.Max.Length.ResolveOrNaN(basis);
            if (LayoutMath.IsDef(mx)) return Math.Max(0f, LayoutMath.Lim(mx));
        }
        if (t.Min.Kind == GridBreadthKind.Length)
        {
            float mn = t.Min.Length.ResolveOrNaN(basis);
            if (LayoutMath.IsDef(mn)) return Math.Max(0f, LayoutMath.Lim(mn));
        }
        return 0f;
    }
}
