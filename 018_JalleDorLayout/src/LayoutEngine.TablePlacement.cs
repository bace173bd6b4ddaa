/*
 * Builds and places the grid of a table layout in the shared TableGrid arrays. PlaceCell puts
 * cells into columns with an occupancy array for row spans, and EndGroup trims spans at each row
 * group's end. AddColumnGroup and AddColumn record column elements with their spans and parents.
 * Column widths come either from content bands (CellWidthContribution then DistributeAuto) or from
 * specified widths (FixedColumnSpecs then DistributeFixed), and MeasureCell then gets cell heights
 * at those widths. PlaceTable reads the widths together with row offsets, heights and baselines
 * already stored in the grid, and positions every part.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{
    /// <summary>
    /// Returns the row's own height only when it is a positive length that resolves without a
    /// reference size; percentages, auto and anything resolving to NaN or zero give 0.
    /// </summary>
    private static float RowMinHeight(LayoutNode row)
    {
        Dimension d = row.Style.Height;
        if (d.Kind != DimensionKind.Length) return 0f;
        float h = d.Resolve(float.NaN);
        if (!LayoutMath.IsDef(h) || !(h > 0f)) return 0f;
        return h;
    }

    /// <summary>
    /// Clears the occupancy marks of the current columns for a fresh placement pass; slots added
    /// later are zeroed by PlaceCell as the grid grows.
    /// </summary>
    private static void ResetOcc(TableGrid g)
    {
        for (int i = 0; i < g.NCols; i++) g.Occ[i] = 0;
    }

    /// <summary>
    /// Puts a cell at the first free column at or after the cursor in this row and returns the
    /// column after its span as the next cursor. Occ[i] holds the first row at which column i is
    /// free again, so a column is skipped while its mark exceeds the row. For example, a cell at
    /// row 2 with row span 3 marks its columns with 5, so rows 3 and 4 start past them.
    /// </summary>
    private static int PlaceCell(TableGrid g, int gi, int row, LayoutNode cell, int cursor)
    {
        LayoutStyle cs = cell.Style;
        while (cursor < g.NCols && g.Occ[cursor] > row) cursor++;
        // Once the free column is at or past the column limit, the cell is dropped: no TCell is
        // added and the cursor is returned as is.
        if (cursor >= MaxTableColumns) return cursor;
        int span = ClampSpan(cs.ColumnSpan, MaxTableColumnSpan);
        // A span crossing the column limit is cut short, e.g. a span of 4 starting two columns
        // before the limit keeps 2.
        if (cursor + span > MaxTableColumns) span = MaxTableColumns - cursor;
        // A row span of 0 or less is kept as 0, meaning the cell reaches to the end of its row
        // group.
        int rspan = cs.RowSpan <= 0 ? 0 : Math.Min(cs.RowSpan, MaxTableRowSpan);
        int end = cursor + span;
        // The grid grows only when the span reaches past the current column count, and the new
        // slots start unoccupied.
        if (end > g.NCols)
        {
            g.EnsureCols(end);
            for (int i = g.NCols; i < end; i++) g.Occ[i] = 0;
            g.NCols = end;
        }
        // An open span occupies until int.MaxValue; EndGroup later trims its RowSpan to the
        // group's last row.
        int stop = rspan == 0 ? int.MaxValue : row + rspan;
        // A one-row cell leaves no mark, since later rows need not skip it; Math.Max keeps a
        // longer span placed earlier from being shortened.
        if (rspan != 1)
            for (int i = cursor; i < end; i++) g.Occ[i] = Math.Max(g.Occ[i], stop);

        // AddCell returns a reference into the grid's storage, so the slot is reset to default,
        // leaving every field not set below at its default.
        ref TCell tc = ref g.AddCell();
        tc = default;
        tc.Node = cell;
        tc.Row = row;
        tc.Col = cursor;
        tc.ColSpan = span;
        tc.RowSpan = rspan;
        tc.Group = gi;
        return end;
    }

    /// <summary>
    /// Trims the row spans of a finished group's cells so none reaches past the group's last row.
    /// The walk goes backward from the newest cell and stops at the first cell of another group, so
    /// only the group's trailing run of cells is touched.
    /// </summary>
    private static void EndGroup(TableGrid g, int gi)
    {
        int gEnd = g.Groups[gi].First + g.Groups[gi].Count;
        for (int i = g.CellCount - 1; i >= 0; i--)
        {
            ref TCell tc = ref g.Cells[i];
            if (tc.Group != gi) break;
            // With First 3 and Count 2, gEnd is 5; a cell at row 4 with span 3, or with the open
            // span 0, gets span 1.
            if (tc.RowSpan == 0 || tc.Row + tc.RowSpan > gEnd)
                tc.RowSpan = gEnd - tc.Row;
        }
    }

    /// <summary>
    /// Records a column group and its columns and returns the cursor past them. The group entry is
    /// added first with span 0, so its index can be the parent of its columns and it precedes them
    /// in ColNodes; its span is filled in at the end.
    /// </summary>
    private int AddColumnGroup(TableGrid g, LayoutNode cg, int cursor, bool perform)
    {
        int start = cursor;
        int idx = g.AddColNode(cg, start, 0, -1);
        List<LayoutNode> kids = RentList();
        CollectChildren(cg, kids, perform);
        bool any = false;
        for (int k = 0; k < kids.Count; k++)
        {
            LayoutNode p = kids[k];
            // Only in-flow table-column children become columns; with perform set, each other
            // child subtree is hidden.
            if (p.Style.Display == Display.TableColumn && !p.Style.IsOutOfFlow)
            {
                cursor = AddColumn(g, p, cursor, perform, idx);
                any = true;
            }
            else if (perform) HideSubtree(p);
        }
        ReturnList(kids);
        // A group without column children covers its own column-span value instead.
        if (!any) cursor += ClampSpan(cg.Style.ColumnSpan, MaxTableColumnSpan);
        // Capping the cursor at the column limit keeps the stored span from covering columns
        // beyond it.
        if (cursor > MaxTableColumns) cursor = MaxTableColumns;
        g.ColNodes[idx].Span = cursor - start;
        g.ColNodes[idx].HasColumns = any;
        return cursor;
    }

    /// <summary>
    /// Records one column under the given parent entry and returns the cursor after it. The span is
    /// cut to the column limit, down to 0 once the cursor has reached it, and with perform set the
    /// column's children are hidden.
    /// </summary>
    private int AddColumn(TableGrid g, LayoutNode col, int cursor, bool perform, int parent)
    {
        int span = ClampSpan(col.Style.ColumnSpan, MaxTableColumnSpan);
        if (cursor + span > MaxTableColumns) span = Math.Max(0, MaxTableColumns - cursor);
        g.AddColNode(col, cursor, span, parent);
        if (perform)
        {
            List<LayoutNode> cch = col.ChildList;
            for (int k = 0; k < cch.Count; k++) HideSubtree(cch[k]);
        }
        return cursor + span;
    }

    /// <summary>
    /// Zeros the static-position fields of a table part so it holds no leftover static position.
    /// </summary>
    private void SetPartStaticPosition(LayoutNode c)
    {
        c._staticX = 0f;
        c._staticY = 0f;
        c._staticW = 0f;
        c._staticH = 0f;
        c._staticAlignX = 0;
        c._staticAlignY = 0;
    }

    /// <summary>
    /// Fills a cell's minimum, maximum and percentage widths for auto layout. Min is the larger of
    /// min-content width and min-width; a definite width makes the cell fixed with Min equal to
    /// Max. Otherwise Max is the max-content width limited by max-width but never below Min: with
    /// min-content 40, max-content 120 and max-width 100, Min is 40 and Max 100.
    /// </summary>
    private void CellWidthContribution(ref TCell c)
    {
        LayoutNode cn = c.Node;
        LayoutStyle s = cn.Style;
        float cwMin = MeasureNode(cn, float.NaN, float.NaN, float.NaN, float.NaN,
                                  AvailableSpace.MinContent, AvailableSpace.MaxContent,
                                  SizingMode.Content, false, true).Width;
        float cwMax = MeasureNode(cn, float.NaN, float.NaN, float.NaN, float.NaN,
                                  AvailableSpace.MaxContent, AvailableSpace.MaxContent,
                                  SizingMode.Content, false, true).Width;
        BoxEdges pad = ResolvePadding(s, float.NaN);
        BoxEdges bor = ResolveBorder(cn);
        StyleSizes z;
        // The padding and border sums let the resolved sizes account for the cell's box edges;
        // ResolveBorder gives the collapsed border when one is stored.
        ResolveSizes(cn, float.NaN, float.NaN, pad.Horizontal + bor.Horizontal, pad.Vertical + bor.Vertical,
                     out z, float.NaN, float.NaN);
        float min = Math.Max(cwMin, z.MinWidth);
        c.Fixed = LayoutMath.IsDef(z.Width);
        if (c.Fixed)
        {
            min = Math.Max(min, Math.Min(z.Width, Math.Max(z.MaxWidth, z.MinWidth)));
            c.Min = c.Max = min;
        }
        else
        {
            c.Min = min;
            c.Max = Math.Max(min, Math.Min(cwMax, z.MaxWidth));
        }
        // Only a positive percentage width counts, capped at 100.
        c.Pct = s.Width.Kind == DimensionKind.Percent && s.Width.Value > 0f
            ? Math.Min(100f, s.Width.Value) : 0f;
        c.Align = s.VerticalAlign;
    }

    /// <summary>
    /// Spreads an amount over the columns [c0, c1) in proportion to their weights, or evenly by the visible
    /// column count when the weights sum to nothing; columns flagged in <paramref name="skip"/> get no share.
    /// </summary>
    private static void Spread(float[] target, float[] weights, int c0, int c1, float amount,
                               float weightSum, bool[] skip, int visible)
    {
        for (int i = c0; i < c1; i++)
        {
            if (skip != null && skip[i]) continue;
            // With weights 1 and 2 (sum 3) and amount 30, the columns get 10 and 20.
            target[i] += weightSum > 0f ? amount * weights[i] / weightSum : amount / visible;
        }
    }

    /// <summary>CSS 2.1 §17.5.2.2: minimum, percentage, maximum bands against the assignable width.</summary>
    private static void DistributeAuto(TableGrid g, float assignable)
    {
        int n = g.NCols;
        if (n == 0) return;
        // The four sums are the table widths at each band edge: all minimums; percentage columns
        // at their share; fixed columns at their maximum too; all at maximum. A percentage column
        // never drops below its minimum.
        float sumMin = 0f, sumPct = 0f, sumFixMax = 0f, sumMax = 0f;
        for (int i = 0; i < n; i++)
        {
            float mn = g.ColMin[i];
            float pc = g.ColPct[i] > 0f ? Math.Max(mn, g.ColPct[i] * 0.01f * assignable) : float.NaN;
            sumMin += mn;
            sumPct += LayoutMath.IsDef(pc) ? pc : mn;
            sumFixMax += LayoutMath.IsDef(pc) ? pc : (g.ColFixed[i] ? g.ColMax[i] : mn);
            sumMax += LayoutMath.IsDef(pc) ? pc : g.ColMax[i];
        }

        if (assignable <= sumMax)
        {
            int seg; float lo, hi;
            // Picks the band holding the assignable width; t is the fraction across it. For sums
            // 100, 100, 150 and 300 with assignable 200, band 2 gives t = 50/150 = 1/3, and an
            // unfixed column with min 20 and max 80 gets 20 + 60/3 = 40.
            if (assignable <= sumMin) { seg = -1; lo = hi = sumMin; }
            else if (assignable <= sumPct) { seg = 0; lo = sumMin; hi = sumPct; }
            else if (assignable <= sumFixMax) { seg = 1; lo = sumPct; hi = sumFixMax; }
            else { seg = 2; lo = sumFixMax; hi = sumMax; }
            // An empty band leaves t at 0 rather than dividing by zero.
            float t = hi > lo ? (assignable - lo) / (hi - lo) : 0f;
            for (int i = 0; i < n; i++)
            {
                // Assignable width not above the minimum sum gives every column its minimum, so
                // the table overflows.
                if (seg < 0) { g.ColW[i] = g.ColMin[i]; continue; }
                float a = Guess(g, i, seg, assignable);
                float b = Guess(g, i, seg + 1, assignable);
                g.ColW[i] = a + (b - a) * t;
            }
            return;
        }

        // Past the maximum sum, each column starts at its maximum (or percentage width) and the
        // excess goes to a single class of columns.
        for (int i = 0; i < n; i++) g.ColW[i] = Guess(g, i, 3, assignable);
        float excess = assignable - sumMax;

        float sumFlex = 0f, sumFixed = 0f, sumPctSpec = 0f;
        int flexCols = 0, fixedCols = 0, pctCols = 0;
        // Collapsed columns are left out of the counts and get no excess.
        for (int i = 0; i < n; i++)
        {
            if (g.AnyColCollapsed && g.ColCollapsed[i]) continue;
            if (g.ColPct[i] > 0f) { pctCols++; sumPctSpec += g.ColPct[i]; }
            else if (g.ColFixed[i]) { fixedCols++; sumFixed += g.ColMax[i]; }
            else { flexCols++; sumFlex += g.ColMax[i]; }
        }
        for (int i = 0; i < n; i++)
        {
            if (g.AnyColCollapsed && g.ColCollapsed[i]) continue;
            bool pc = g.ColPct[i] > 0f, fx = !pc && g.ColFixed[i], fl = !pc && !fx;
            float add;
            // Excess goes to auto columns by their maximums when any exist, else to fixed columns,
            // else to percentage columns by percentage; the chosen class splits evenly when its
            // maximums sum to zero.
            if (flexCols > 0) add = !fl ? 0f : (sumFlex > 0f ? excess * g.ColMax[i] / sumFlex : excess / flexCols);
            else if (fixedCols > 0) add = !fx ? 0f : (sumFixed > 0f ? excess * g.ColMax[i] / sumFixed : excess / fixedCols);
            else if (pctCols > 0) add = !pc ? 0f : excess * g.ColPct[i] / sumPctSpec;
            else add = g.VisibleCols > 0 ? excess / g.VisibleCols : 0f;
            g.ColW[i] += add;
        }
    }

    /// <summary>
    /// Returns a column's width at band edge kind: 0 is the minimum, 1 puts percentage columns at
    /// their share of the assignable width, 2 also lifts fixed columns to their maximum, 3 takes
    /// the rest at their maximum. Percentage columns keep one value from kind 1 up.
    /// </summary>
    private static float Guess(TableGrid g, int i, int kind, float assignable)
    {
        float mn = g.ColMin[i];
        if (kind == 0) return mn;
        if (g.ColPct[i] > 0f) return Math.Max(mn, g.ColPct[i] * 0.01f * assignable);
        if (kind == 1) return mn;
        if (kind == 2) return g.ColFixed[i] ? g.ColMax[i] : mn;
        return g.ColMax[i];
    }

    /// <summary>
    /// Sets each column's specified length or percentage for fixed layout, in order: column
    /// elements, then first-row cells, then collapse. Min, max and fixed flags are cleared, since
    /// DistributeFixed reads only specs and percentages.
    /// </summary>
    private void FixedColumnSpecs(TableGrid g, float hs)
    {
        int n = g.NCols;
        for (int i = 0; i < n; i++)
        {
            g.ColSpec[i] = float.NaN;
            g.ColPct[i] = 0f;
            g.ColMin[i] = g.ColMax[i] = 0f;
            g.ColFixed[i] = false;
        }
        for (int ci = 0; ci < g.ColNodeCount; ci++)
        {
            ref TColNode cn = ref g.ColNodes[ci];
            // Entries with column children are skipped, so only columns and childless groups set
            // widths; a later entry over the same column overwrites an earlier one.
            if (cn.HasColumns) continue;
            Dimension d = cn.Node.Style.Width;
            for (int i = cn.Start; i < cn.Start + cn.Span && i < n; i++)
            {
                if (d.Kind == DimensionKind.Length) g.ColSpec[i] = Math.Max(0f, d.Resolve(float.NaN));
                else if (d.Kind == DimensionKind.Percent && d.Value > 0f) g.ColPct[i] = d.Value;
            }
        }
        for (int i = 0; i < g.CellCount; i++)
        {
            ref TCell c = ref g.Cells[i];
            // Every cell's alignment is refreshed here, though only first-row cells feed widths.
            c.Align = c.Node.Style.VerticalAlign;
            if (c.Row != 0) continue;
            LayoutNode cn = c.Node;
            LayoutStyle s = cn.Style;
            BoxEdges pad = ResolvePadding(s, float.NaN);
            BoxEdges bor = ResolveBorder(cn);
            StyleSizes z;
            ResolveSizes(cn, float.NaN, float.NaN, pad.Horizontal + bor.Horizontal, pad.Vertical + bor.Vertical,
                         out z, float.NaN, float.NaN);
            float pwp = s.Width.Kind == DimensionKind.Percent && s.Width.Value > 0f ? s.Width.Value : 0f;
            if (!LayoutMath.IsDef(z.Width) && pwp <= 0f) continue;
            int c0 = c.Col, c1 = c.Col + c.ColSpan;
            // A cell contributes only when none of its columns is already specified.
            bool taken = false;
            for (int j = c0; j < c1 && !taken; j++)
                taken = LayoutMath.IsDef(g.ColSpec[j]) || g.ColPct[j] > 0f;
            if (taken) continue;
            // A length is split evenly after the spacing inside the span: width 210 over 2 columns
            // with spacing 10 gives 100 each.
            for (int j = c0; j < c1; j++)
            {
                if (LayoutMath.IsDef(z.Width))
                    g.ColSpec[j] = Math.Max(0f, (z.Width - (c.ColSpan - 1) * hs) / c.ColSpan);
                else
                    g.ColPct[j] = pwp / c.ColSpan;
            }
        }
        // Collapsed columns end at zero regardless of earlier specs.
        if (g.AnyColCollapsed)
            for (int i = 0; i < n; i++)
                if (g.ColCollapsed[i]) { g.ColSpec[i] = 0f; g.ColPct[i] = 0f; }
    }

    /// <summary>
    /// Turns fixed-layout specs into widths. Lengths and percentage shares are summed and
    /// unspecified columns counted; unspecified columns share what is left evenly, or get 0 when
    /// nothing is left.
    /// </summary>
    private static void DistributeFixed(TableGrid g, float assignable)
    {
        int n = g.NCols;
        if (n == 0) return;
        float sumSpec = 0f, pctSum = 0f;
        int free = 0;
        for (int i = 0; i < n; i++)
        {
            if (LayoutMath.IsDef(g.ColSpec[i])) sumSpec += g.ColSpec[i];
            else if (g.ColPct[i] > 0f) pctSum += g.ColPct[i] * 0.01f * assignable;
            else free++;
        }
        float rem = assignable - sumSpec - pctSum;
        // When lengths and percentages overflow, percentages shrink into what lengths leave:
        // assignable 300, lengths 200 and a 50% column (150) give that column 150 × 100/150 = 100.
        // Lengths are not shrunk.
        float pctAvail = rem < 0f && pctSum > 0f ? Math.Max(0f, assignable - sumSpec) / pctSum : 1f;
        // With space left and no unspecified column, every specified column scales up: lengths 100
        // and 200 plus 20% of 500 give factor 1.25, so 125, 250 and 125.
        float sTarget = rem > 0f && free == 0 && sumSpec + pctSum > 0f ? assignable / (sumSpec + pctSum) : 1f;
        for (int i = 0; i < n; i++)
        {
            float w;
            if (LayoutMath.IsDef(g.ColSpec[i])) w = g.ColSpec[i] * sTarget;
            else if (g.ColPct[i] > 0f) w = g.ColPct[i] * 0.01f * assignable * pctAvail * sTarget;
            else w = rem > 0f ? rem / free : 0f;
            g.ColW[i] = w;
        }
    }

    /// <summary>
    /// Measures a cell at its final column width for its heights and baseline.
    /// </summary>
    private void MeasureCell(ref TCell c, float cw, float innerW)
    {
        LayoutNode cn = c.Node;
        LayoutStyle s = cn.Style;
        bool wantsBaseline = c.Align == CellVerticalAlign.Baseline;
        LayoutOutput pm = MeasureNode(cn, cw, float.NaN, innerW, float.NaN,
                                      AvailableSpace.Definite(cw), AvailableSpace.MaxContent,
                                      SizingMode.Inherent, wantsBaseline, false);
        float ch = pm.Height;
        // Explicit height, min-height or aspect ratio can make the box taller than its content, so
        // a content-mode pass gives the height that vertical alignment shifts within.
        if (!s.Height.IsAuto || !s.MinHeight.IsAuto || s.AspectRatio.HasValue)
            ch = MeasureNode(cn, cw, float.NaN, innerW, float.NaN,
                             AvailableSpace.Definite(cw), AvailableSpace.MaxContent,
                             SizingMode.Content, false, false).Height;
        c.ContentH = ch;
        c.H = Math.Max(pm.Height, ch);
        // Without a measured baseline, the content bottom inside bottom padding and border is
        // used, never negative.
        float bl = wantsBaseline ? pm.Baseline : float.NaN;
        if (!LayoutMath.IsDef(bl))
        {
            BoxEdges pad = ResolvePadding(s, innerW);
            BoxEdges bor = ResolveBorder(cn);
            bl = Math.Max(0f, ch - pad.Bottom - bor.Bottom);
        }
        c.Baseline = bl;
    }

    /// <summary>
    /// Positions columns, row groups, rows, cells and column elements, then finishes the table box
    /// and its scroll extent.
    /// </summary>
    private void PlaceTable(LayoutNode node, TableGrid g, float w, float h, float innerW,
                            float contentLeft, float contentTop, float hs, float vs,
                            bool rtl, float baseline, in BoxEdges pad, in BoxEdges bor, bool collapse)
    {
        int n = g.NCols;
        int m = g.RowCount;
        // Columns start one spacing in from the content edge; a collapsed column adds no spacing
        // after itself.
        float x = contentLeft + hs;
        for (int i = 0; i < n; i++)
        {
            g.ColX[i] = x;
            x += g.ColW[i] + (g.AnyColCollapsed && g.ColCollapsed[i] ? 0f : hs);
        }
        // Right-to-left mirrors each column within the inner width, so column 0 ends up rightmost.
        if (rtl)
            for (int i = 0; i < n; i++)
                g.ColX[i] = contentLeft + innerW - (g.ColX[i] - contentLeft) - g.ColW[i];
        float tableX = n > 0 ? Math.Min(g.ColX[0], g.ColX[n - 1]) : contentLeft;
        float tableW = n > 0 ? SpanWidth(g, 0, n, hs) : 0f;
        float tableH = Math.Max(0f, h - pad.Vertical - bor.Vertical);
        float minR = 0f, maxR = 0f;
        float contentTopY = m > 0 ? g.RowY[0] : contentTop + vs;
        float contentBottom = m > 0 ? g.RowY[m - 1] + g.RowH[m - 1] : contentTopY;
        // p is where an empty group sits: below the previous non-empty group plus spacing, less
        // that spacing when its last row is collapsed.
        float p = contentTop + vs;
        for (int gi = 0; gi < g.GroupCount; gi++)
        {
            ref TGroup tg = ref g.Groups[gi];
            float gy = tg.Count > 0 ? g.RowY[tg.First] : p;
            float gh = tg.Count > 0 ? g.RowY[tg.First + tg.Count - 1] + g.RowH[tg.First + tg.Count - 1] - gy : 0f;
            if (tg.Count > 0) p = gy + gh + vs;
            if (tg.Count > 0 && g.AnyRowCollapsed && g.RowCollapsed[tg.First + tg.Count - 1]) p -= vs;
            LayoutNode gn = tg.Node;
            // Groups span the table width over their rows; a row in a group node is placed
            // relative to the group, otherwise in table coordinates.
            if (gn != null) PlacePart(gn, tableX, gy, tableW, gh, innerW, tableH, rtl);
            for (int r = tg.First; r < tg.First + tg.Count; r++)
            {
                LayoutNode rn = g.Rows[r].Node;
                if (rn != null)
                    PlacePart(rn, tableX - (gn != null ? tableX : 0f), g.RowY[r] - (gn != null ? gy : 0f),
                              tableW, g.RowH[r], innerW, tableH, rtl);
            }
        }
        for (int ci = 0; ci < g.CellCount; ci++)
        {
            ref TCell c = ref g.Cells[ci];
            LayoutNode cn = c.Node;
            // A row span of 0 counts as one row.
            int r0 = c.Row, r1 = c.Row + Math.Max(1, c.RowSpan);
            float cw = SpanWidth(g, c.Col, c.ColSpan, hs);
            float ch = SpanHeight(g, r0, r1, vs);
            cn._tableCellClipped = g.AnyRowCollapsed && AnyCollapsed(g.RowCollapsed, r0, r1)
                || g.AnyColCollapsed && AnyCollapsed(g.ColCollapsed, c.Col, c.Col + c.ColSpan);
            // The smaller x of the first and last spanned column is the left edge in either
            // direction.
            float lx = Math.Min(g.ColX[c.Col], g.ColX[c.Col + c.ColSpan - 1]);
            float ly = g.RowY[r0];
            // The default case is baseline alignment, lining the cell's baseline up with the row's
            // when the row has one; negative shifts become 0.
            float shift = c.Align switch
            {
                CellVerticalAlign.Top => 0f,
                CellVerticalAlign.Middle => (ch - c.ContentH) / 2f,
                CellVerticalAlign.Bottom => ch - c.ContentH,
                _ => g.RowHasB[r0] ? g.RowB[r0] - c.Baseline : 0f,
            };
            shift = Math.Max(0f, shift);
            // A changed shift clears the final-layout flag so the cell is laid out again.
            if (cn._cellShift != shift) { cn._cellShift = shift; cn._hasFinal = false; }
            LayoutInput cell = new LayoutInput
            {
                KnownWidth = cw, KnownHeight = ch, ParentWidth = innerW, ParentHeight = float.NaN,
                AvailableWidth = AvailableSpace.Definite(cw), AvailableHeight = AvailableSpace.MaxContent,
                Mode = RunMode.PerformLayout, Sizing = SizingMode.Inherent,
            };
            ComputeNode(cn, in cell);
            ref TRow tr = ref g.Rows[r0];
            ref TGroup tg = ref g.Groups[tr.Group];
            // A cell is positioned relative to its first row's node if it has one, else that row's
            // group node, else the table.
            float ox = 0f, oy = 0f;
            if (tr.Node != null) { ox = tableX; oy = g.RowY[r0]; }
            else if (tg.Node != null) { ox = tableX; oy = tg.Count > 0 ? g.RowY[tg.First] : 0f; }
            RelativeOffset(cn.Style, innerW, tableH, rtl, out float rx, out float ry);
            cn._x = lx - ox + rx;
            cn._y = ly - oy + ry;
            cn._margin = default;
        }
        // Column elements cover the span from the first row's top to the last row's bottom.
        float ey = contentTopY;
        float eh = Math.Max(0f, contentBottom - contentTopY);
        for (int ci = 0; ci < g.ColNodeCount; ci++)
        {
            ref TColNode cn = ref g.ColNodes[ci];
            float cx, cw;
            // A column with no span or starting past the grid gets zero width at the table's left
            // edge.
            if (cn.Span <= 0 || cn.Start >= n) { cx = tableX; cw = 0f; }
            else
            {
                int end = Math.Min(n, cn.Start + cn.Span);
                cw = SpanWidth(g, cn.Start, end - cn.Start, hs);
                cx = Math.Min(g.ColX[cn.Start], g.ColX[end - 1]);
            }
            float ox = 0f, oy = 0f;
            // A column inside a group is placed relative to it; the group is already placed
            // because its entry precedes its columns.
            if (cn.Parent >= 0)
            {
                LayoutNode pn = g.ColNodes[cn.Parent].Node;
                ox = pn._x;
                oy = pn._y;
            }
            PlacePart(cn.Node, cx - ox, ey - oy, cw, eh, innerW, tableH, rtl);
        }

        if (collapse) StoreCollapsedBorders(node, g, rtl);

        // Rows are finished before the groups holding them.
        for (int r = 0; r < m; r++)
        {
            LayoutNode bn = g.Rows[r].Node;
            if (bn != null) FinishPart(bn);
        }
        for (int gi = 0; gi < g.GroupCount; gi++)
        {
            LayoutNode bn = g.Groups[gi].Node;
            if (bn != null) FinishPart(bn);
        }
        // Out-of-flow children take the content box's top-left corner and full inner width as
        // their static position.
        for (int k = 0; k < g.OutOfFlow.Count; k++)
        {
            LayoutNode c = g.OutOfFlow[k];
            c._staticX = contentLeft;
            c._staticY = contentTop;
            c._staticW = innerW;
            c._staticH = 0f;
            c._staticAlignX = rtl ? (byte)2 : (byte)0;
            c._staticAlignY = 0;
        }
        List<LayoutNode> kids = RentList();
        CollectChildren(node, kids, false);
        for (int k = 0; k < kids.Count; k++)
        {
            LayoutNode c = kids[k];
            // Only in-flow children that are not hidden count toward the extent.
            if (!c.Style.IsOutOfFlow && !c._hidden) AccumulateExtent(c, ref minR, ref maxR);
        }
        ReturnList(kids);
        FinishContainer(node, w, h, baseline, in pad, in bor, minR, maxR);
    }

    private static bool AnyCollapsed(bool[] collapsed, int from, int to)
    {
        // True when any flag in [from, to) is set.
        for (int i = from; i < to; i++) if (collapsed[i]) return true;
        return false;
    }

    /// <summary>
    /// Places a group, row or column box with its relative offset; margin, padding and border are
    /// zeroed, scroll size starts at the box size, and the part is flagged for final layout and
    /// rounding.
    /// </summary>
    private void PlacePart(LayoutNode n, float x, float y, float w, float h, float cbW, float cbH, bool rtl)
    {
        RelativeOffset(n.Style, cbW, cbH, rtl, out float ox, out float oy);
        n._x = x + ox;
        n._y = y + oy;
        n._w = w;
        n._h = h;
        n._margin = default;
        n._padding = default;
        n._border = default;
        n._baseline = float.NaN;
        n._scrollW = w;
        n._scrollH = h;
        n._isDirty = false;
        n._hidden = false;
        n._hasFinal = false;
        n._subtreeNeedsRound = true;
        n.ClearUsedTracks();
    }

    /// <summary>
    /// Sets a part's scroll size from its in-flow visible children, and for positioned parts also
    /// lays out out-of-flow descendants; scroll size never drops below the box size.
    /// </summary>
    private void FinishPart(LayoutNode n)
    {
        float minR = 0f, maxR = 0f;
        List<LayoutNode> kids = RentList();
        CollectChildren(n, kids, false);
        for (int k = 0; k < kids.Count; k++)
        {
            LayoutNode c = kids[k];
            if (!c.Style.IsOutOfFlow && !c._hidden) AccumulateExtent(c, ref minR, ref maxR);
        }
        ReturnList(kids);
        if (n.Style.Position != Position.Static) LayoutOutOfFlow(n, ref minR, ref maxR);
        n._scrollW = Math.Max(n._w, minR);
        n._scrollH = Math.Max(n._h, maxR);
    }

    /// <summary>
    /// A cell with a stored collapsed border uses it in place of the style border, so measurement
    /// sees the collapsed edges.
    /// </summary>
    private static BoxEdges ResolveBorder(LayoutNode n)
    {
        return n._hasCollapsedBorder && n.Style.Display == Display.TableCell
            ? n._collapsedBorder
            : ResolveBorder(n.Style);
    }

    /// <summary>
    /// Stores a cell's collapsed border; an unchanged value returns early so cached measurements
    /// survive, while a change empties the cache and clears the final-layout flag.
    /// </summary>
    private static void SetCollapsedBorder(LayoutNode cell, in BoxEdges edges)
    {
        if (cell._hasCollapsedBorder && cell._collapsedBorder.Equals(edges)) return;
        cell._collapsedBorder = edges;
        cell._hasCollapsedBorder = true;
        cell._cacheCount = 0;
        cell._hasFinal = false;
    }

    /// <summary>
    /// Drops stored collapsed borders and invalidates the caches of cells that had one, so later
    /// measurement uses style borders.
    /// </summary>
    private static void ClearCollapsedCellBorders(TableGrid g)
    {
        for (int i = 0; i < g.CellCount; i++)
        {
            LayoutNode cell = g.Cells[i].Node;
            if (!cell._hasCollapsedBorder) continue;
            cell._hasCollapsedBorder = false;
            cell._collapsedBorder = default;
            cell._cacheCount = 0;
            cell._hasFinal = false;
        }
    }
}
