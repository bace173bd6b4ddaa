/*
 * Assigns grid items to line ranges on both axes, then supplies the track-sizing helpers that
 * spread item contributions across the tracks they span. PlaceItems resolves each item's lines
 * through ResolveSpan, ResolveLine, SpanForward and SpanBackward, fills a GridOccupancy in three
 * auto-placement passes, and writes the used line range back into both GridAxis objects. The
 * sizing half resets tracks with InitTrack, caches item contributions through Contribution,
 * MinimumWidth, MinimumHeight and EnsureItemWidth, and grows tracks with DistributeRuns and
 * DistributeExtra, recording increases in each track's Planned value and in _gTouched. Under
 * column auto-flow, columns are the major axis and rows the minor; otherwise the roles swap.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{
    /// <summary>
    /// Reads items[0..count) and writes their C0/C1/R0/R1, span and definite flags in place. It
    /// also sets Min and Max on both axes. Occupancy cells are always stored as (major range, minor
    /// range).
    /// </summary>
    private void PlaceItems(LayoutStyle s, GItem[] items, int count, GridAxis colAx, GridAxis rowAx, GridOccupancy occ)
    {
        // Both flags are bit tests on GridAutoFlow, so a column flow can also carry the dense bit.
        bool colFlow = (s.GridAutoFlow & GridAutoFlow.Column) != 0;
        bool dense = (s.GridAutoFlow & GridAutoFlow.RowDense) != 0;
        int ec = 0, er = 0; // explicit counts
        ec = colAx.Explicit;
        er = rowAx.Explicit;
        // sc and majC describe the minor axis (rows under column flow, columns otherwise): whether
        // it is a subgrid and its explicit track count. sr and minR describe the major axis the
        // same way.
        bool sc = colFlow ? rowAx.IsSubgrid : colAx.IsSubgrid;
        bool sr = colFlow ? colAx.IsSubgrid : rowAx.IsSubgrid;
        int majC = colFlow ? rowAx.Explicit : colAx.Explicit;
        int minR = colFlow ? colAx.Explicit : rowAx.Explicit;

        // Pass 1: resolve lines & spans; subgrid axes clamp them to the parent's tracks.
        for (int i = 0; i < count; i++)
        {
            // Taken by ref so every resolved value is written straight back into the array
            // element.
            ref GItem it = ref items[i];
            LayoutStyle cs = it.Node.Style;
            // ResolveSpan returns true only when the position is definite. For auto-positioned
            // items only the span output is meaningful.
            it.ColDef = ResolveSpan(cs.GridColumnStart, cs.GridColumnEnd, colAx, out it.C0, out it.C1, out it.ColSpan);
            it.RowDef = ResolveSpan(cs.GridRowStart, cs.GridRowEnd, rowAx, out it.R0, out it.R1, out it.RowSpan);
            if (colAx.IsSubgrid)
            {
                if (it.ColDef)
                {
                    ClampSubgridSpan(ref it.C0, ref it.C1, colAx.Explicit);
                    it.ColSpan = it.C1 - it.C0;
                }
                else
                {
                    // An auto-positioned item only keeps its span, which must not exceed the
                    // subgrid's track count.
                    it.ColSpan = Math.Min(it.ColSpan, colAx.Explicit);
                }
            }

            if (rowAx.IsSubgrid)
            {
                if (it.RowDef)
                {
                    ClampSubgridSpan(ref it.R0, ref it.R1, rowAx.Explicit);
                    it.RowSpan = it.R1 - it.R0;
                }
                else
                {
                    it.RowSpan = Math.Min(it.RowSpan, rowAx.Explicit);
                }
            }
        }

        // The occupancy object is reused, so cells from an earlier call are cleared before
        // anything is added.
        occ.Reset();

        // Both extents start as the explicit grid, [0, explicit count]. Definite lines below 0 or
        // past the end widen them, which is how implicit tracks appear.
        int mn0 = 0, mn1 = colFlow ? er : ec; // minor extent (first auto-flow dim)
        int jn0 = 0, jn1 = colFlow ? ec : er; // major extent (second auto-flow dim)
        // Grow the extents over every definite line and occupy the cells of
        // fully-definite items (negative lines start off-grid).
        for (int i = 0; i < count; i++)
        {
            ref GItem it = ref items[i];
            if (it.RowDef)
            {
                if (colFlow)
                {
                    mn0 = Math.Min(mn0, it.R0); mn1 = Math.Max(mn1, it.R1);
                }
                else
                {
                    jn0 = Math.Min(jn0, it.R0); jn1 = Math.Max(jn1, it.R1);
                }
            }

            if (it.ColDef)
            {
                if (colFlow)
                {
                    jn0 = Math.Min(jn0, it.C0); jn1 = Math.Max(jn1, it.C1);
                }
                else
                {
                    mn0 = Math.Min(mn0, it.C0); mn1 = Math.Max(mn1, it.C1);
                }
            }

            // Only items definite on both axes can be occupied now. Half-definite and auto items
            // are placed in the passes below, which must collide against these cells.
            if (it.RowDef && it.ColDef)
            {
                if (colFlow)
                {
                    occ.Add(it.C0, it.C1, it.R0, it.R1);
                }
                else
                {
                    occ.Add(it.R0, it.R1, it.C0, it.C1);
                }
            }
        }

        // Pass 2: items locked to a definite major line with an auto minor position
        Dictionary<int, int>? prevMin = null;
        // prevMin maps a major start line to the minor end of the last item placed there. In
        // non-dense mode this keeps items on the same major line in document order. Dense mode
        // ignores it and always searches from 0.
        for (int i = 0; i < count; i++)
        {
            ref GItem it = ref items[i];
            GetMajorMinor(ref it, colFlow, out bool majDef, out bool minDef, out int m0, out int m1, out _, out int minorSpan);
            // This pass only handles items whose major lines are definite and whose minor lines
            // are auto.
            if (!majDef || minDef)
            {
                continue;
            }

            int cursor = 0;
            if (!dense)
            {
                prevMin ??= new Dictionary<int, int>();
                prevMin.TryGetValue(m0, out cursor);
            }

            // A subgrid minor axis limits positions to its explicit tracks. Otherwise 10000 caps
            // the search, matching the clamp used in ResolveSpan.
            int j = cursor, limit = sc ? majC : 10000, r;
            for (; ; )
            {
                // When the span no longer fits below the limit, the item goes to the last position
                // that fits, with no further collision check.
                if (j + minorSpan > limit)
                {
                    j = Math.Max(0, limit - minorSpan);
                    break;
                }

                // Collide returns int.MinValue when the range is free. Otherwise the returned
                // value becomes the next candidate. For example, j=0 and r=3 moves j to 3; if r is
                // not past j, j still advances by one so the loop always progresses.
                if ((r = occ.Collide(m0, m1, j, j + minorSpan, out _)) == int.MinValue)
                {
                    break;
                }

                j = Math.Max(j + 1, r);
            }

            SetMinor(ref it, colFlow, j, j + minorSpan);
            if (!dense)
            {
                // The next item with the same major start begins its search after this item's
                // minor end.
                prevMin![m0] = j + minorSpan;
            }

            occ.Add(m0, m1, j, j + minorSpan);
            // Only a non-subgrid minor axis grows to include the newly placed item.
            if (!sc)
            {
                mn0 = Math.Min(mn0, j);
                mn1 = Math.Max(mn1, j + minorSpan);
            }
        }

        // Make the minor extent wide enough for the span of every item with an
        // auto minor position (subgrids keep the parent's extent).
        if (!sc)
        {
            // Every auto-minor item must fit somewhere between mn0 and mn1, or the wrap loop in
            // pass 3 could never place it. With mn0=0, mn1=3 and a minor span of 5, mn1 becomes 5.
            for (int i = 0; i < count; i++)
            {
                GetMajorMinor(ref items[i], colFlow, out _, out bool minDef, out _, out _, out _, out int minorSpan);
                if (!minDef)
                {
                    mn1 = Math.Max(mn1, Math.Min(mn0 + minorSpan, 10000));
                }
            }
        }

        // Pass 3: auto-placement cursor over the "auto" axis
        int cursorMajor = jn0, cursorMinor = mn0;
        // startMajor is the dense-mode restart point. majorLimit is the major axis's explicit
        // count for a subgrid, else the 10000 cap.
        int startMajor = jn0;
        int majorLimit = sr ? minR : 10000;
        for (int i = 0; i < count; i++)
        {
            ref GItem it = ref items[i];
            GetMajorMinor(ref it, colFlow, out bool majDef, out bool minDef, out _, out _, out int majorSpan, out int minorSpan);
            // Items with definite major lines were placed in pass 1 (both definite) or pass 2
            // (minor auto).
            if (majDef)
            {
                continue;
            }

            // Minor lines are fixed here, so only a major position is searched, starting at the
            // cursor.
            if (minDef)
            {
                int mj0 = colFlow ? it.R0 : it.C0, mj1 = colFlow ? it.R1 : it.C1;
                if (dense)
                {
                    // Dense mode restarts from whatever SkipFull returns for startMajor across the
                    // minor extent, instead of continuing from the previous item.
                    cursorMajor = startMajor = occ.SkipFull(startMajor, mn0, mn1);
                }
                else if (mj0 < cursorMinor)
                {
                    // In non-dense mode, a minor start before the cursor's minor position would
                    // place the item backwards, so the search moves on one major line.
                    cursorMajor++;
                }

                cursorMinor = mj0;
                // find a major position that fits these minor lines
                int j = cursorMajor;
                for (; ; )
                {
                    if (j + majorSpan > majorLimit)
                    {
                        j = Math.Max(0, majorLimit - majorSpan);
                        break;
                    }

                    int r = occ.Collide(j, j + majorSpan, mj0, mj1, out _);
                    if (r == int.MinValue)
                    {
                        break;
                    }

                    // Capping r at majorLimit means a collision reaching past the limit is caught
                    // by the overflow test on the next iteration.
                    j = Math.Max(j + 1, Math.Min(r, majorLimit));
                }

                cursorMajor = j;
                SetMajor(ref it, colFlow, j, j + majorSpan);
                occ.Add(j, j + majorSpan, mj0, mj1);
            }
            else
            {
                // Dense mode starts each fully auto item from the restart point and the first
                // minor line, so earlier gaps can be filled.
                if (dense)
                {
                    cursorMajor = startMajor = occ.SkipFull(startMajor, mn0, mn1);
                    cursorMinor = mn0;
                }

                // flow along minor, moving to the next major line when the span passes the minor extent.
                int j = cursorMajor, wrapAnchor = cursorMinor;
                // Scans minor positions within [mn0, mn1) on major line j. When the item's minor
                // span would pass mn1, it moves to the next major line and back to mn0.
                for (; ; )
                {
                    // Past the major limit, the item is pinned to the last major line that fits
                    // and to mn0, without a collision check.
                    if (j + majorSpan > majorLimit)
                    {
                        j = Math.Max(0, majorLimit - majorSpan);
                        wrapAnchor = mn0;
                        break;
                    }

                    if (wrapAnchor + minorSpan <= mn1)
                    {
                        int r = occ.Collide(j, j + majorSpan, wrapAnchor, wrapAnchor + minorSpan, out _);
                        if (r == int.MinValue)
                        {
                            break;
                        }

                        // Jumps to the position Collide reports, always at least one minor line
                        // further on.
                        wrapAnchor = Math.Max(wrapAnchor + 1, r);
                    }
                    else
                    {
                        j++;
                        wrapAnchor = mn0;
                    }
                }

                // The cursor keeps this item's start, not its end. The next item's scan begins
                // here and collides past this item.
                cursorMajor = j;
                cursorMinor = wrapAnchor;
                SetMajor(ref it, colFlow, j, j + majorSpan);
                SetMinor(ref it, colFlow, wrapAnchor, wrapAnchor + minorSpan);
                occ.Add(j, j + majorSpan, wrapAnchor, wrapAnchor + minorSpan);
            }

            // A subgrid major axis keeps its explicit extent, so only a non-subgrid major axis
            // grows to cover the item.
            if (!sr)
            {
                jn1 = Math.Max(jn1, colFlow ? it.C1 : it.R1);
                jn0 = Math.Min(jn0, colFlow ? it.C0 : it.R0);
            }
        }

        // Store back into axes (min may be negative with explicit tracks)
        if (colFlow)
        {
            // The major extent belongs to columns under column flow and to rows otherwise. The
            // minor extent takes the other axis. Min can be negative.
            colAx.Min = jn0; colAx.Max = jn1; rowAx.Min = mn0; rowAx.Max = mn1;
        }
        else
        {
            rowAx.Min = jn0; rowAx.Max = jn1; colAx.Min = mn0; colAx.Max = mn1;
        }

        // Clamp items to a subgrid axis's tracks again; other axes grow over every item.
        for (int i = 0; i < count; i++)
        {
            // Items placed at pinned or overflowing positions are clamped again on subgrid axes.
            // On other axes the extents grow to cover every item's final lines.
            ref GItem it = ref items[i];
            if (colAx.IsSubgrid)
            {
                ClampSubgridSpan(ref it.C0, ref it.C1, colAx.Explicit);
            }
            else
            {
                colAx.Min = Math.Min(colAx.Min, it.C0);
                colAx.Max = Math.Max(colAx.Max, it.C1);
            }

            if (rowAx.IsSubgrid)
            {
                ClampSubgridSpan(ref it.R0, ref it.R1, rowAx.Explicit);
            }
            else
            {
                rowAx.Min = Math.Min(rowAx.Min, it.R0);
                rowAx.Max = Math.Max(rowAx.Max, it.R1);
            }
        }

        // A subgrid axis always reports exactly its explicit tracks, whatever the items asked for.
        if (colAx.IsSubgrid)
        {
            colAx.Min = 0; colAx.Max = colAx.Explicit;
        }

        if (rowAx.IsSubgrid)
        {
            rowAx.Min = 0; rowAx.Max = rowAx.Explicit;
        }
    }

    // ---------- span resolution ----------

    private static void ClampSubgridSpan(ref int a, ref int b, int n)
    {
        // Keeps at least one track: a is limited to [0, n-1] and b to [a+1, n]. With n=4, a=6 and
        // b=9 this gives 3..4.
        a = Math.Max(0, Math.Min(a, n - 1));
        b = Math.Max(a + 1, Math.Min(b, n));
    }

    /// <summary>
    /// Translates row/column fields into the flow's major/minor roles, so the passes above are
    /// written once for both flow directions.
    /// </summary>
    private static void GetMajorMinor(ref GItem it, bool colFlow, out bool majDef, out bool minDef, out int m0, out int m1, out int majorSpan, out int minorSpan)
    {
        if (colFlow)
        {
            majDef = it.ColDef; minDef = it.RowDef; m0 = it.C0; m1 = it.C1; majorSpan = it.ColSpan; minorSpan = it.RowSpan;
        }
        else
        {
            majDef = it.RowDef; minDef = it.ColDef; m0 = it.R0; m1 = it.R1; majorSpan = it.RowSpan; minorSpan = it.ColSpan;
        }
    }

    /// <summary>
    /// Marks the major axis definite, so later passes treat the item as placed on it.
    /// </summary>
    private static void SetMajor(ref GItem it, bool colFlow, int a, int b)
    {
        if (colFlow)
        {
            it.C0 = a; it.C1 = b; it.ColDef = true;
        }
        else
        {
            it.R0 = a; it.R1 = b; it.RowDef = true;
        }
    }

    private static void SetMinor(ref GItem it, bool colFlow, int a, int b)
    {
        if (colFlow)
        {
            it.R0 = a; it.R1 = b; it.RowDef = true;
        }
        else
        {
            it.C0 = a; it.C1 = b; it.ColDef = true;
        }
    }

    /// <summary>
    /// Returns false when neither side is a line number or name. In that case only the span is set:
    /// the integer of an unnamed "span N", 1 for a named span, limited to [1, 10000].
    /// </summary>
    private bool ResolveSpan(GridLine start, GridLine end, GridAxis ax, out int a, out int b, out int span)
    {
        bool sDef = start.Kind == GridLineKind.Line;
        bool eDef = end.Kind == GridLineKind.Line;
        b = a = 0;
        span = 1;
        if (!sDef && !eDef)
        {
            if (start.IsSpan)
            {
                span = start.Name == null ? start.Integer : 1;
            }
            else if (end.IsSpan)
            {
                span = end.Name == null ? end.Integer : 1;
            }

            span = Math.Max(1, Math.Min(span, 10000));
            return false;
        }

        if (sDef && eDef)
        {
            a = ResolveLine(start, true, ax);
            b = ResolveLine(end, false, ax);
            // Reversed lines are swapped, and equal lines are widened to one track, so b > a
            // always holds.
            if (a > b)
            {
                (a, b) = (b, a);
            }

            if (a == b)
            {
                b = a + 1;
            }
        }
        else if (sDef)
        {
            a = ResolveLine(start, true, ax);
            // A start line with "span N" on the end counts forward from a; a start line with auto
            // on the end covers one track.
            b = end.IsSpan ? SpanForward(a, end, ax) : a + 1;
        }
        else
        {
            b = ResolveLine(end, false, ax);
            // The mirror case counts backward from the definite end line.
            a = start.IsSpan ? SpanBackward(b, start, ax) : b - 1;
        }

        // Lines are limited to [-10000, 10000] with b at least a+1. Start 4 with end "span 2"
        // resolves to a=3, b=5, span 2.
        a = Math.Max(-10000, Math.Min(a, 9999));
        b = Math.Max(a + 1, Math.Min(b, 10000));
        span = b - a;
        return true;
    }

    /// <summary>
    /// Converts a line reference to a zero-based line index. Results may fall before 0 or after the
    /// explicit grid.
    /// </summary>
    private int ResolveLine(GridLine g, bool isStart, GridAxis ax)
    {
        int n = ax.Explicit;
        if (g.Name == null)
        {
            if (g.Integer > 0)
            {
                return g.Integer - 1;
            }

            // Negative numbers count from the end. With 3 explicit tracks, -1 gives 3, the last
            // line, and -4 gives 0.
            return n + 1 + g.Integer;
        }

        int nth = g.Integer;
        // A bare name first matches the first line named with "-start" or "-end" (depending on the
        // side). If no such line exists, it is treated as the first line carrying the name itself.
        if (nth == 0)
        {
            var sc = ax.Lines(g.Name + (isStart ? "-start" : "-end"), _gScratchLines);
            if (sc != null && sc.Count > 0)
            {
                return sc[0];
            }

            nth = 1;
        }

        // Each list is read before the next Lines call that passes _gScratchLines.
        var list = ax.Lines(g.Name, _gScratchLines);
        int cnt = list?.Count ?? 0;
        if (nth > 0)
        {
            if (cnt >= nth)
            {
                return list![nth - 1];
            }
            // Missing named lines are counted past the explicit grid. With 4 tracks, 2 matching
            // lines and nth 3, the result is 5.
            return n + (nth - cnt);
        }

        nth = -nth;
        if (cnt >= nth)
        {
            return list![cnt - nth];
        }
        return -(nth - cnt);
    }

    /// <summary>
    /// Returns the end line for "span N" after start line from. An unnamed span simply adds N.
    /// </summary>
    private int SpanForward(int from, GridLine g, GridAxis ax)
    {
        int need = g.Integer;
        if (g.Name == null)
        {
            return from + need;
        }

        var list = ax.Lines(g.Name, _gScratchLines);
        int got = 0;
        if (list != null)
        {
            // BinarySearch needs the named lines in ascending order. Searching for from+1 and
            // taking the insertion point finds the first named line strictly after from.
            int i = list.BinarySearch(from + 1);
            if (i < 0)
            {
                i = ~i;
            }

            for (; i < list.Count; i++)
            {
                if (++got == need)
                {
                    return list[i];
                }
            }
        }

        // When too few named lines follow, the rest are counted past the explicit grid. With
        // Explicit=4, from=1, one named line found and need 3, the result is 6.
        return Math.Max(from, ax.Explicit) + (need - got);
    }

    private int SpanBackward(int from, GridLine g, GridAxis ax)
    {
        int need = g.Integer;
        if (g.Name == null)
        {
            return from - need;
        }

        var list = ax.Lines(g.Name, _gScratchLines);
        int got = 0;
        if (list != null)
        {
            // The insertion point for from, stepped back once, reaches the last named line
            // strictly before from.
            int i = list.BinarySearch(from);
            if (i < 0)
            {
                i = ~i;
            }

            for (i--; i >= 0; i--)
            {
                if (++got == need)
                {
                    return list[i];
                }
            }
        }

        return Math.Min(from, 0) - (need - got);
    }

    // ---------- flexible sizing ----------

    private static int CountVisible(GTrack[] t, int n)
    {
        // Counts tracks among the first n that are not collapsed.
        int c = 0;
        for (int i = 0; i < n; i++)
        {
            if (!t[i].Collapsed)
            {
                c++;
            }
        }

        return c;
    }

    private static float SumWithFraction(GTrack[] t, int n, float frac)
    {
        float sum = 0;
        for (int i = 0; i < n; i++)
        {
            // Total size if each flex track (max kind 4) gets frac per flex unit but never less
            // than its base. Base 50, flex 2, frac 20 gives max(50, 40) = 50.
            sum += t[i].MaxK == 4 ? Math.Max(t[i].Base, frac * t[i].Flex) : t[i].Base;
        }

        return sum;
    }

    // track kinds: 0 fixed, 1 auto, 2 min-content, 3 max-content, 4 flex, 5 fit-content
    private static void InitTrack(ref GTrack t, float pct)
    {
        // Clears the per-pass distribution state. A collapsed track becomes a fixed zero-size
        // track and nothing else is resolved.
        t.Planned = t.Inc = 0;
        t.InfGrow = t.Touched = t.Inflexible = false;
        t.Flex = 0;
        if (t.Collapsed)
        {
            t.MinK = t.MaxK = 0;
            t.MinV = t.MaxV = t.Base = t.Limit = 0;
            return;
        }

        ref GridTrackSize fn = ref t.Fn;
        t.MinV = t.MaxV = 0;

        switch (fn.Min.Kind)
        {
            case GridBreadthKind.Length:
                // pct is the percentage basis. A NaN result (a percentage with no definite basis)
                // makes the minimum behave as auto.
                float mv = fn.Min.Length.ResolveOrNaN(pct);
                if (LayoutMath.IsDef(mv))
                {
                    t.MinK = 0; t.MinV = Math.Max(0, LayoutMath.Lim(mv));
                }
                else
                {
                    t.MinK = 1;
                }
                break;
            case GridBreadthKind.MinContent: t.MinK = 2; break;
            case GridBreadthKind.MaxContent: t.MinK = 3; break;
            default: t.MinK = 1; break; // flex can't be min in well-formed css; fold into auto
        }

        if (fn.IsFitContent)
        {
            // fit-content keeps its argument in MaxV as kind 5. An unresolvable argument falls
            // back to max-content.
            float lv = fn.Max.Length.ResolveOrNaN(pct);
            if (LayoutMath.IsDef(lv))
            {
                t.MaxK = 5; t.MaxV = Math.Max(0, LayoutMath.Lim(lv));
            }
            else
            {
                t.MaxK = 3;
            }
        }
        else
        {
            switch (fn.Max.Kind)
            {
                case GridBreadthKind.Length:
                    float mv = fn.Max.Length.ResolveOrNaN(pct);
                    if (LayoutMath.IsDef(mv))
                    {
                        t.MaxK = 0; t.MaxV = Math.Max(0, LayoutMath.Lim(mv));
                    }
                    else
                    {
                        t.MaxK = 1;
                    }
                    break;
                case GridBreadthKind.Flex: t.MaxK = 4; t.Flex = fn.Max.Flex; break;
                case GridBreadthKind.MinContent: t.MaxK = 2; break;
                case GridBreadthKind.MaxContent: t.MaxK = 3; break;
                default: t.MaxK = 1; break;
            }
        }

        // Only fixed minimums start with a non-zero base. Only fixed maximums give a finite growth
        // limit, and the limit is raised to the base so Limit >= Base.
        t.Base = t.MinK == 0 ? t.MinV : 0;
        t.Limit = t.MaxK == 0 ? t.MaxV : float.PositiveInfinity;
        if (t.Limit < t.Base)
        {
            t.Limit = t.Base;
        }
    }

    private void PrecomputeContributions(ref GItem it, bool columns)
    {
        // warms the Min/Max/Minimum caches lazily
        Contribution(ref it, columns, 0);
        Contribution(ref it, columns, 1);
        Contribution(ref it, columns, 2);
    }

    /// <summary>
    /// order must list item indices so that items spanning the same [s, e) range are adjacent. Each
    /// such run is handled with one DistributeExtra call using the run's largest contribution.
    /// </summary>
    private void DistributeRuns(GTrack[] t, GItem[] items, ReadOnlySpan<int> order, int q0, int q1,
        bool columns, int phase, byte constraint, bool flexMode, float gap)
    {
        // In these cases a contribution is limited by the summed fixed limits of the spanned
        // tracks, via LimitSum and Limited.
        bool baseP = phase == 1 && constraint != 0 || // min-content / max-content
                     phase == 3 && constraint == 2; // max-content
        int r = q0;
        while (r < q1)
        {
            ref GItem first = ref items[order[r]];
            int s = columns ? first.C0 : first.R0;
            int e = columns ? first.C1 : first.R1;
            float lim = baseP ? LimitSum(t, s, e) : float.PositiveInfinity;
            float c = 0;
            while (r < q1)
            {
                ref GItem it = ref items[order[r]];
                if ((columns ? it.C0 : it.R0) != s)
                {
                    break;
                }

                if ((columns ? it.C1 : it.R1) != e)
                {
                    break;
                }

                // Only the maximum within a run is passed on, because identical spans need only
                // the largest requirement.
                c = Math.Max(c, PhaseContribution(ref it, lim, columns, phase, constraint));
                r++;
            }

            DistributeExtra(t, s, e, c, phase, constraint, flexMode, gap);
        }
    }

    /// <summary>
    /// Maps a phase to a contribution kind: 0 is min-content, 1 is max-content, 2 is the minimum
    /// contribution. Phases 1 and 3 may be limited by the track limits.
    /// </summary>
    private float PhaseContribution(ref GItem it, float limit, bool columns, int phase, byte constraint)
    {
        switch (phase)
        {
            case 1: return constraint != 0 ? Limited(ref it, limit, columns, 0) : Contribution(ref it, columns, 2);
            case 2: return Contribution(ref it, columns, 0);
            case 3: return constraint == 2 ? Limited(ref it, limit, columns, 1) : Contribution(ref it, columns, 1);
            case 4: return Contribution(ref it, columns, 0);
            default: return Contribution(ref it, columns, 1);
        }
    }

    /// <summary>
    /// Sum of MaxV over fixed and fit-content tracks. Any other track makes the range unlimited.
    /// Gaps are not included.
    /// </summary>
    private static float LimitSum(GTrack[] t, int a, int b)
    {
        float sum = 0;
        for (int i = a; i < b; i++)
        {
            byte mk = t[i].MaxK;
            if (mk == 0 || mk == 5)
            {
                sum += t[i].MaxV;
            }
            else
            {
                return float.PositiveInfinity;
            }
        }

        return sum;
    }

    private float Limited(ref GItem it, float limit, bool columns, int kind)
    {
        float c = Contribution(ref it, columns, kind);
        if (float.IsPositiveInfinity(limit))
        {
            return c;
        }

        // Clamped to the limit but never below the minimum contribution. With c=300, limit 200 and
        // minimum 120, the result is 200.
        return Math.Max(Math.Min(c, limit), Contribution(ref it, columns, 2));
    }

    /// <summary>
    /// Results are cached per kind in MinC, MaxC and Minimum. A non-definite value there means the
    /// kind has not been computed yet.
    /// </summary>
    private float Contribution(ref GItem it, bool columns, int kind)
    {
        if (kind == 0 && LayoutMath.IsDef(it.MinC))
        {
            return it.MinC;
        }

        if (kind == 1 && LayoutMath.IsDef(it.MaxC))
        {
            return it.MaxC;
        }

        if (kind == 2 && LayoutMath.IsDef(it.Minimum))
        {
            return it.Minimum;
        }

        // An item without a node contributes only a positive, finite SubExtra.
        LayoutNode n = it.Node;
        if (n == null)
        {
            // node-less item: contributes only its subgrid extra
            float sg = it.SubExtra > 0 && !float.IsInfinity(it.SubExtra) ? it.SubExtra : 0;
            it.MinC = it.MaxC = it.Minimum = sg;
            return sg;
        }

        LayoutStyle cs = n.Style;
        float c;
        if (columns)
        {
            // Columns measure the node's width under a min-content or max-content available width.
            // Margins and the subgrid extra are then added.
            var mar = ResolveMargin(cs, float.NaN, out _);
            if (kind == 2)
            {
                c = MinimumWidth(ref it, n, cs) + mar.Horizontal;
            }
            else
            {
                c = MeasureNode(n, float.NaN, float.NaN, float.NaN, float.NaN,
                        kind == 0 ? AvailableSpace.MinContent : AvailableSpace.MaxContent, AvailableSpace.MaxContent,
                        SizingMode.Inherent, false, true).Width
                    + mar.Horizontal;
            }

            c += it.SubExtra;
        }
        else
        {
            // Row sizes depend on the item's used width, so that width and its vertical margins
            // are resolved first.
            EnsureItemWidth(ref it);
            if (kind == 2)
            {
                c = MinimumHeight(ref it, n, cs) + it.MT + it.MB + it.BaseShim + it.SubExtra;
            }
            else
            {
                // row contributions are measured at the item's used width within its area;
                // a subgrid contributes its own track sizes measured at its used column widths
                c = (it.SubCol != null
                         ? MeasureSubgridNode(n, it.W, float.NaN, it.AreaW, float.NaN, SizingMode.Inherent, it.SubCol, false, false).Height
                         : MeasureNode(n, it.W, float.NaN, it.AreaW, float.NaN, AvailableSpace.Definite(it.AreaW),
                             AvailableSpace.MaxContent, SizingMode.Inherent, false, false).Height) + it.MT + it.MB + it.BaseShim
                  + it.SubExtra;
                // `!(c >= 0)` also catches NaN, so any negative, NaN or infinite measurement
                // counts as zero.
                if (!(c >= 0) || float.IsInfinity(c))
                {
                    c = 0;
                }

                // A row's height at a fixed width is the same for min- and max-content, so both
                // caches receive it.
                it.MinC = it.MaxC = c;
                return c;
            }
        }

        if (!(c >= 0) || float.IsInfinity(c))
        {
            c = 0;
        }

        switch (kind)
        {
            case 0: it.MinC = c; break;
            case 1: it.MaxC = c; break;
            default: it.Minimum = c; break;
        }

        return c;
    }

    // Minimum width of an item: its min-width, or the content-based minimum
    // clamped by its preferred, maximum and fixed track sizes.
    private float MinimumWidth(ref GItem it, LayoutNode n, LayoutStyle cs)
    {
        BoxEdges pad = ResolvePadding(cs, float.NaN);
        BoxEdges b = ResolveBorder(cs);
        float hExt = pad.Horizontal + b.Horizontal;
        float vExt = pad.Vertical + b.Vertical;
        // An explicit min-width wins. For content-box it adds padding and border, and the result
        // is never below padding plus border.
        if (!cs.MinWidth.IsAuto)
        {
            float add = cs.BoxSizing == BoxSizing.ContentBox ? hExt : 0;
            float mv = SizeValue(n, cs.MinWidth, float.NaN, float.NaN, float.NaN, add, true, float.NaN, false);
            if (!LayoutMath.IsDef(mv))
            {
                return hExt;
            }

            return Math.Max(mv, hExt);
        }

        int nsp = it.C1 - it.C0;
        // No content-based minimum applies to scroll containers, to items that don't span an
        // auto-min track, or to multi-track items crossing a flex track.
        if (cs.IsScrollContainer || !it.SpansAutoMin || (nsp > 1 && it.CrossesFlex))
        {
            return hExt;
        }

        float size = MeasureNode(n, float.NaN, float.NaN, float.NaN, float.NaN,
            AvailableSpace.MinContent, AvailableSpace.MaxContent, SizingMode.Content, false, true).Width;
        // A definite preferred width replaces the min-content width. The max-width, and any fixed
        // maximum track size less margins and SubExtra, then cap it.
        ResolveSizes(n, float.NaN, float.NaN, hExt, vExt, out var sz, float.NaN, float.NaN);
        if (LayoutMath.IsDef(sz.Width))
        {
            size = sz.Width;
        }

        size = Math.Min(size, sz.MaxWidth);
        if (!float.IsPositiveInfinity(it.FixedMax))
        {
            size = Math.Min(size, it.FixedMax - ResolveMargin(cs, float.NaN, out _).Horizontal - it.SubExtra);
        }

        // Min-content 180, width auto, max-width 150 and FixedMax 200 with 10 of margins give
        // min(180, 150, 190) = 150.
        return Math.Max(size, hExt);
    }

    private float MinimumHeight(ref GItem it, LayoutNode n, LayoutStyle cs)
    {
        // Vertical percentages resolve against the item's area width. MT and MB must already be
        // set by EnsureItemWidth.
        BoxEdges pad = ResolvePadding(cs, it.AreaW);
        BoxEdges b = ResolveBorder(cs);
        float hExt = pad.Horizontal + b.Horizontal;
        float vExt = pad.Vertical + b.Vertical;
        if (!cs.MinHeight.IsAuto)
        {
            float add = cs.BoxSizing == BoxSizing.ContentBox ? vExt : 0;
            float mv = SizeValue(n, cs.MinHeight, float.NaN, it.AreaW, float.NaN, add, false, float.NaN, false);
            if (!LayoutMath.IsDef(mv))
            {
                return vExt;
            }

            return Math.Max(mv, vExt);
        }

        int nsp = it.R1 - it.R0;
        if (cs.IsScrollContainer || !it.SpansAutoMin || (nsp > 1 && it.CrossesFlex))
        {
            return vExt;
        }

        // Automatic minimum height: content height at the item's used width.
        float size = it.SubCol != null
            ? MeasureSubgridNode(n, it.W, float.NaN, it.AreaW, float.NaN, SizingMode.Content, it.SubCol, false, false).Height
            : MeasureNode(n, it.W, float.NaN, it.AreaW, float.NaN,
                AvailableSpace.Definite(it.AreaW), AvailableSpace.MaxContent, SizingMode.Content, false, false).Height;
        ResolveSizes(n, it.AreaW, float.NaN, hExt, vExt, out var sz, float.NaN, float.NaN);
        if (LayoutMath.IsDef(sz.Height))
        {
            size = sz.Height;
        }

        size = Math.Min(size, sz.MaxHeight);
        if (!float.IsPositiveInfinity(it.FixedMax))
        {
            // The fixed track maximum is reduced by the vertical margins and the subgrid extra
            // before capping.
            size = Math.Min(size, it.FixedMax - it.MT - it.MB - it.SubExtra);
        }

        return Math.Max(size, vExt);
    }

    // ---------- distributing extra space across tracks (css-grid-2 11.5) ----------

    private void EnsureItemWidth(ref GItem it)
    {
        // WidthFor records the area width W was computed for. The work is redone only when AreaW
        // changes.
        if (it.WidthFor == it.AreaW)
        {
            return;
        }

        float areaW = it.AreaW;
        LayoutNode n = it.Node;
        LayoutStyle cs = n.Style;
        var m = ResolveMargin(cs, areaW, out int mauto);
        var pad = ResolvePadding(cs, areaW);
        var b = ResolveBorder(cs);
        float hExt = pad.Horizontal + b.Horizontal;
        // stretch items (no auto margins) get definite width = area width minus margins
        float stretch = it.SubCol == null && it.JAlign == (byte)ItemJustify.Stretch && (mauto & (int)Dir.XMask) == 0
            ? areaW - m.Horizontal
            : float.NaN;
        // A subgrid fills its grid area less margins, at least its padding and border.
        float w;
        if (it.SubCol != null)
        {
            // a subgrid's inline size is the used grid-area width;
            // its margins still sit outside
            w = Math.Max(hExt, areaW - m.Horizontal);
        }
        else
        {
            // The stretch value is offered to ResolveSizes as a definite width for stretch items
            // without auto horizontal margins.
            ResolveSizes(n, areaW, float.NaN, hExt, pad.Vertical + b.Vertical, out var sz, stretch, float.NaN);
            w = sz.ClampedWidth;
            if (!LayoutMath.IsDef(w))
            {
                // auto width: stretch items fill the area within their min/max widths;
                // other items take their width measured against the area.
                if (it.JAlign == (byte)ItemJustify.Stretch && cs.Width.IsAuto && (mauto & (int)Dir.XMask) == 0)
                {
                    // Auto-width stretch items fill the area less margins, clamped into their min
                    // and max widths.
                    w = LayoutMath.Clamp(areaW - m.Horizontal, sz.MinWidth, sz.MaxWidth);
                }
                else
                {
                    w = MeasureNode(n, float.NaN, float.NaN, areaW, float.NaN, AvailableSpace.Definite(areaW),
                        AvailableSpace.MaxContent, SizingMode.Inherent, false, true).Width;
                }
            }
        }

        // W, MT and MB are read by the row contribution and minimum-height code.
        it.W = w;
        it.MT = m.Top;
        it.MB = m.Bottom;
        it.WidthFor = areaW;
    }

    /// <summary>
    /// Grows the tracks of [a, b) so that together they hold the contribution. Per-track increases
    /// are kept in Inc and folded into Planned.
    /// </summary>
    private void DistributeExtra(GTrack[] t, int a, int b, float contribution, int phase, byte constraint,
        bool flexMode, float gap)
    {
        bool baseP = phase <= 3; // phases 1-3 grow base sizes, phases 4-5 growth limits
        // sizeD is the space the tracks already provide: base sizes in phases 1-3, finite limits
        // in later phases, plus gaps between visible tracks.
        float sizeD = 0;
        int vis = 0;
        for (int j = a; j < b; j++)
        {
            if (!t[j].Collapsed)
            {
                vis++;
            }

            sizeD += baseP || float.IsPositiveInfinity(t[j].Limit) ? t[j].Base : t[j].Limit;
        }

        sizeD += gap * Math.Max(0, vis - 1);
        // Contribution 300, two tracks of base 100 and a gap of 10 leave 90 to distribute. Zero,
        // negative or NaN leaves nothing to do.
        float space = contribution - sizeD;
        if (!(space > 0))
        {
            return;
        }

        EnsureScratch(b - a);
        var idx = _gIdx;
        var cap = _gCap;
        var wgt = _gWeight;
        int n = 0;
        float totalFlex = 0;
        for (int j = a; j < b; j++)
        {
            ref GTrack tr = ref t[j];
            if (!Affected(ref tr, phase, constraint, flexMode))
            {
                continue;
            }

            // Inc starts at zero for every affected track, so it holds only this call's share.
            tr.Inc = 0;

            // room each track has before reaching its limit
            float baseSz = baseP || float.IsPositiveInfinity(tr.Limit) ? tr.Base : tr.Limit;
            float limitedMax;
            if (baseP)
            {
                // In base phases a fit-content track may grow only to min(Limit, MaxV).
                limitedMax = tr.MaxK == 5 ? Math.Min(tr.Limit, tr.MaxV) : tr.Limit;
            }
            else
            {
                // In limit phases a finite limit not marked InfGrow is also the track's current
                // size, so its room is zero. It can then grow only in the beyond-limit step.
                limitedMax = !float.IsPositiveInfinity(tr.Limit) && !tr.InfGrow
                    ? tr.Limit // current limit is finite
                    : tr.MaxK == 5 ? tr.MaxV : float.PositiveInfinity;
            }

            idx[n] = j;
            cap[n] = Math.Max(0, limitedMax - baseSz);
            // Weights are flex factors in flex mode and equal otherwise. An all-zero flex total
            // falls back to equal weights below.
            wgt[n] = flexMode ? tr.Flex : 1;
            totalFlex += wgt[n];
            n++;
        }

        if (n == 0)
        {
            return;
        }

        if (flexMode && !(totalFlex > 0))
        {
            for (int j = 0; j < n; j++)
            {
                wgt[j] = 1;
            }
        }

        // WaterFill spreads space over the tracks within their caps. Its return value is treated
        // as the space still left.
        space = WaterFill(t, idx, cap, wgt, n, space);

        // Leftover space above a tiny tolerance goes past the caps, split by weight among the
        // tracks BeyondLimitTarget accepts.
        if (space > 0.0001f)
        {
            // space left beyond the limits goes to the tracks that may grow past them,
            // or to all affected tracks if there are none
            int ninf = 0;
            float totalW = 0;
            for (int j = 0; j < n; j++)
            {
                if (BeyondLimitTarget(ref t[idx[j]], phase, baseP))
                {
                    ninf++;
                    totalW += wgt[j];
                }
            }

            // In flex mode, or when no track qualifies, the leftover is split over all affected
            // tracks.
            bool all = ninf == 0 || flexMode;
            if (all)
            {
                totalW = 0;
                for (int j = 0; j < n; j++)
                {
                    totalW += wgt[j];
                }
            }

            if (totalW > 0)
            {
                for (int j = 0; j < n; j++)
                {
                    ref GTrack tr = ref t[idx[j]];
                    if (all || BeyondLimitTarget(ref tr, phase, baseP))
                    {
                        tr.Inc += space * (wgt[j] / totalW);
                    }
                }
            }
        }

        for (int j = 0; j < n; j++)
        {
            ref GTrack tr = ref t[idx[j]];
            // Planned keeps the largest increase across calls rather than a sum. Several spanning
            // groups asking for the same room do not grow a track twice.
            if (tr.Inc > tr.Planned)
            {
                tr.Planned = tr.Inc;
            }

            // Touched ensures each track index is added to _gTouched only once.
            if (!tr.Touched)
            {
                tr.Touched = true;
                _gTouched.Add(idx[j]);
            }
        }
    }

    private static bool BeyondLimitTarget(ref GTrack tr, int phase, bool baseP)
    {
        float baseSz = baseP || float.IsPositiveInfinity(tr.Limit) ? tr.Base : tr.Limit;
        // a fit-content track that is still below its limit may take more
        bool fitRoom = tr.MaxK == 5 && baseSz + tr.Inc < tr.MaxV;
        // Phases 1-2 accept auto, min-content and max-content maximums; phase 3 accepts auto and
        // max-content; later phases accept any maximum except a fit-content track with no room
        // left.
        return phase switch
        {
            1 or 2 => tr.MaxK is 1 or 2 or 3 || fitRoom,
            3 => tr.MaxK is 1 or 3 || fitRoom,
            _ => tr.MaxK != 5 || fitRoom
        };
    }

    private static bool Affected(ref GTrack tr, int phase, byte constraint, bool flexMode)
    {
        // Collapsed tracks never receive space.
        if (tr.Collapsed)
        {
            return false;
        }

        // Flex mode affects only tracks whose maximum is a flex factor, before the phase rules
        // below.
        if (flexMode && tr.MaxK != 4)
        {
            return false;
        }

        return phase switch
        {
            // phase 1: intrinsic min sizing functions
            1 => tr.MinK is 1 or 2 or 3,

            // phase 2: content-based min sizing functions
            2 => tr.MinK is 2 or 3,

            // phase 3: max-content constraint -> auto and max-content min functions, else max-content min functions
            3 => constraint == 2 ? tr.MinK is 1 or 3 : tr.MinK == 3,

            // phase 4: intrinsic max sizing functions
            4 => tr.MaxK is 1 or 2 or 3 or 5,

            // phase 5: auto, max-content and fit-content max sizing functions
            _ => tr.MaxK is 1 or 3 or 5
        };
    }
}
