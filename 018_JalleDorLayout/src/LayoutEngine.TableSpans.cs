using System;

namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{
    /// <summary>
    /// CSS 2.1 §17.5.2.2 auto table layout, steps 1-2: each column's minimum and maximum width,
    /// percentage and fixed flag from the column elements and from the cells, single-column cells
    /// first, then spanning cells widening the columns they span. Collapsed columns take nothing.
    /// </summary>
    private void AutoColumnConstraints(TableGrid g, float hs)
    {
        int n = g.NCols;
        for (int i = 0; i < n; i++)
        {
            g.ColMin[i] = g.ColMax[i] = g.ColPct[i] = 0f;
            g.ColFixed[i] = false;
        }

        // A column element's width is a floor for both the minimum and the maximum; only
        // columns without child columns give widths.
        for (int ci = 0; ci < g.ColNodeCount; ci++)
        {
            ref TColNode cn = ref g.ColNodes[ci];
            if (cn.HasColumns) continue;
            Dimension d = cn.Node.Style.Width;
            for (int i = cn.Start; i < cn.Start + cn.Span && i < n; i++)
            {
                if (d.Kind == DimensionKind.Length)
                {
                    float w = Math.Max(0f, d.Resolve(float.NaN));
                    if (!LayoutMath.IsDef(w)) continue;
                    g.ColMin[i] = Math.Max(g.ColMin[i], w);
                    g.ColMax[i] = Math.Max(g.ColMax[i], w);
                    g.ColFixed[i] = true;
                }
                else if (d.Kind == DimensionKind.Percent && d.Value > 0f)
                {
                    g.ColPct[i] = Math.Max(g.ColPct[i], Math.Min(100f, d.Value));
                }
            }
        }

        int maxSpan = 1;
        for (int k = 0; k < g.CellCount; k++)
        {
            ref TCell c = ref g.Cells[k];
            CellWidthContribution(ref c);
            if (c.ColSpan != 1)
            {
                maxSpan = Math.Max(maxSpan, c.ColSpan);
                continue;
            }
            int i = c.Col;
            g.ColMin[i] = Math.Max(g.ColMin[i], c.Min);
            g.ColMax[i] = Math.Max(g.ColMax[i], c.Max);
            g.ColPct[i] = Math.Max(g.ColPct[i], c.Pct);
            if (c.Fixed) g.ColFixed[i] = true;
        }

        // Spanning cells, narrower spans first, grow the spanned columns' minimums and maximums
        // in proportion to their maximums (evenly when those are all zero). A spanning cell's
        // percentage beyond what its columns already claim goes to their columns without one.
        bool[] skip = g.AnyColCollapsed ? g.ColCollapsed : null;
        for (int span = 2; span <= maxSpan; span++)
        {
            for (int k = 0; k < g.CellCount; k++)
            {
                ref TCell c = ref g.Cells[k];
                if (c.ColSpan != span) continue;
                int c0 = c.Col, c1 = Math.Min(n, c.Col + c.ColSpan);
                int visible = 0, unpct = 0;
                float sumMin = 0f, sumMax = 0f, sumPct = 0f, sumUnpctMax = 0f;
                for (int i = c0; i < c1; i++)
                {
                    if (skip != null && skip[i]) continue;
                    visible++;
                    sumMin += g.ColMin[i];
                    sumMax += g.ColMax[i];
                    sumPct += g.ColPct[i];
                    if (g.ColPct[i] <= 0f) { unpct++; sumUnpctMax += g.ColMax[i]; }
                }
                if (visible == 0) continue;
                float spacing = (visible - 1) * hs;
                if (c.Min > sumMin + spacing)
                    Spread(g.ColMin, g.ColMax, c0, c1, c.Min - sumMin - spacing, sumMax, skip, visible);
                if (c.Max > sumMax + spacing)
                    Spread(g.ColMax, g.ColMax, c0, c1, c.Max - sumMax - spacing, sumMax, skip, visible);
                if (c.Pct > sumPct && unpct > 0)
                {
                    float extra = c.Pct - sumPct;
                    for (int i = c0; i < c1; i++)
                    {
                        if ((skip != null && skip[i]) || g.ColPct[i] > 0f) continue;
                        g.ColPct[i] = sumUnpctMax > 0f ? extra * g.ColMax[i] / sumUnpctMax : extra / unpct;
                    }
                }
            }
        }

        // Percentages past a total of 100 are cut, in column order.
        float pctTotal = 0f;
        for (int i = 0; i < n; i++)
        {
            if (g.AnyColCollapsed && g.ColCollapsed[i])
            {
                g.ColMin[i] = g.ColMax[i] = g.ColPct[i] = 0f;
                continue;
            }
            g.ColPct[i] = Math.Min(g.ColPct[i], Math.Max(0f, 100f - pctTotal));
            pctTotal += g.ColPct[i];
            if (g.ColMax[i] < g.ColMin[i]) g.ColMax[i] = g.ColMin[i];
        }
    }

    /// <summary>
    /// Row-spanning cells grow the visible rows they span until those rows (with the spacing
    /// between them) hold the cell, in proportion to the rows' heights, or evenly when those are
    /// all zero. A baseline cell also needs the room its baseline shift takes in its first row.
    /// </summary>
    private static void DistributeRowSpans(TableGrid g, float vs)
    {
        for (int k = 0; k < g.CellCount; k++)
        {
            ref TCell c = ref g.Cells[k];
            if (c.RowSpan <= 1) continue;
            int r0 = c.Row, r1 = Math.Min(g.RowCount, c.Row + c.RowSpan);
            float need = c.H;
            if (c.Align == CellVerticalAlign.Baseline && g.RowHasB[r0])
                need += Math.Max(0f, g.RowB[r0] - c.Baseline);
            float extra = need - SpanHeight(g, r0, r1, vs);
            if (!(extra > 0f)) continue;
            int visible = 0;
            float total = 0f;
            for (int r = r0; r < r1; r++)
            {
                if (g.AnyRowCollapsed && g.RowCollapsed[r]) continue;
                visible++;
                total += g.RowH[r];
            }
            if (visible == 0) continue;
            for (int r = r0; r < r1; r++)
            {
                if (g.AnyRowCollapsed && g.RowCollapsed[r]) continue;
                g.RowH[r] += total > 0f ? extra * g.RowH[r] / total : extra / visible;
            }
        }
    }
}
