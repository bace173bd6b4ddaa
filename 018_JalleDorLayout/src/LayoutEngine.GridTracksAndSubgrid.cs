/*
 * Sizes and places grid tracks, sets up subgrid geometry and positions grid items in their areas.
 * WaterFill spreads space over tracks by weight with a cap per track: GrowToLimits calls it with
 * equal weights, and ApplyPlanned commits the planned growth of touched tracks to Base or Limit.
 * FindFrSize works out the fr size, and PositionTracks then turns the bases into start positions.
 * For subgrids, the parent's tracks are turned into SubgridAxisData. Subgrid children are
 * flattened into parent-level items, with SubExtra placeholders carrying margin, border and
 * padding, using pooled scratch that is always returned in finally. LayoutGridItem reads the row
 * maxima and BaseAscent values that ComputeRowBaselines fills, so that step must run first.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{
    // CDS growth: distribute free space proportional to each unfrozen track's
    // weight (the spanning item's base size or its share of the growth
    // limit), freezing tracks at their own limit (cap / weight key order),
    // redistributing leftover among the rest.
    private float WaterFill(GTrack[] t, int[] idx, float[] cap, float[] weight, int m, float space)
    {
        // These shared scratch arrays are reused on every call, so their first m slots are
        // overwritten; they must hold at least m entries.
        float[] keys = _gKeys;
        int[] ordIdx = _gOrd;
        for (int j = 0; j < m; j++)
        {
            ordIdx[j] = j;
            // The key is the space per unit of weight at which a track reaches its cap. A zero
            // weight gets +infinity, so that track sorts last and its share is always zero.
            keys[j] = weight[j] > 0f ? cap[j] / weight[j] : float.PositiveInfinity;
        }
        // The overload that takes two arrays sorts ordIdx along with keys in ascending order, so
        // the tracks that freeze soonest are handled first.
        Array.Sort(keys, ordIdx, 0, m);
        // The total weight of the tracks still unfrozen; each frozen track's weight is taken off
        // at the end of its pass.
        float active = 0f;
        for (int j = 0; j < m; j++)
        {
            active += weight[j];
        }

        // Example: space 10, caps 2 and 20, weights 1 and 1, giving keys 2 and 20. At k=0 the
        // share is 5, which is at least the cap 2, so the track takes 2, leaving space 8 and
        // active 1. At k=1 the share is 8, below the cap 20, so the remaining track gets all 8 and
        // the call returns 0.
        for (int k = 0; k < m; k++)
        {
            int j = ordIdx[k];
            float wj = weight[j];
            // The negated comparisons also stop the loop when active or space is NaN, not only
            // when they are zero.
            if (!(active > 0f) || !(space > 0f))
            {
                break;
            }
            float share = space * (wj / active);
            ref GTrack tj = ref t[idx[j]];
            // The track freezes at its cap and takes exactly that much. What is left is then
            // shared again among the tracks that follow.
            if (cap[j] <= share)
            {
                tj.Inc += cap[j];
                space -= cap[j];
            }
            else
            {
                // The keys are ascending, so every later track has cap/weight at least as large as
                // this one, and no later track can reach its cap either. The rest of the space is
                // therefore handed out in one go.
                for (int r = k; r < m; r++)
                {
                    int rr = ordIdx[r];
                    // Inc is added to and never set, so callers must zero it before the call.
                    t[idx[rr]].Inc += space * (weight[rr] / active);
                }
                return 0f;
            }
            active -= wj;
        }
        // Any space left over once every weighted track has frozen at its cap.
        return MathF.Max(0f, space);
    }

    /// <summary>
    /// Commits the Planned amount of each track listed in _gTouched. Phases up to 3 grow Base;
    /// later phases grow Limit. Planned and the Touched flag are then reset, and the list is
    /// emptied.
    /// </summary>
    private void ApplyPlanned(GTrack[] t, int phase)
    {
        bool toBase = phase <= 3;
        foreach (int i in _gTouched)
        {
            ref GTrack tr = ref t[i];
            if (toBase)
            {
                tr.Base += tr.Planned;
            }
            else if (float.IsPositiveInfinity(tr.Limit))
            {
                // An infinite limit can't be raised by adding, so it is replaced by Base plus the
                // planned growth; e.g. Base 30 and Planned 10 give Limit 40. Only phase 4 also
                // sets InfGrow.
                tr.Limit = tr.Base + tr.Planned;
                if (phase == 4)
                {
                    tr.InfGrow = true;
                }
            }
            else
            {
                tr.Limit += tr.Planned;
            }
            tr.Planned = 0f;
            tr.Touched = false;
            // Keeps Limit at least Base, since a base phase can push Base past a finite limit.
            if (tr.Limit < tr.Base)
            {
                tr.Limit = tr.Base;
            }
        }
        // Emptying the list after the commit, along with the Touched reset above, lets the next
        // phase start with no touched tracks.
        _gTouched.Clear();
    }

    // Grows the visible tracks toward their growth limits by sharing the free
    // space (the given size minus the tracks' bases) equally under each track's
    // limit; whatever is left once every track reaches its limit is discarded.
    private void GrowToLimits(GTrack[] t, int n, float free)
    {
        // Every one of the n tracks' bases is subtracted, including collapsed ones.
        for (int i = 0; i < n; i++)
        {
            free -= t[i].Base;
        }
        // Returns with no growth when the free space is zero, negative or NaN.
        if (!(free > 0f))
        {
            return;
        }

        // Called before _gIdx, _gCap and _gWeight are filled with up to n entries.
        EnsureScratch(n);
        int m = 0;
        for (int i = 0; i < n; i++)
        {
            if (!t[i].Collapsed)
            {
                // Inc has to start at zero because WaterFill only adds to it.
                t[i].Inc = 0f;
                _gIdx[m] = i;
                // The cap is the room left below Limit, with a floor of 0 when Limit is below
                // Base; an infinite Limit gives an infinite cap.
                _gCap[m] = MathF.Max(0f, t[i].Limit - t[i].Base);
                _gWeight[m] = 1f;
                m++;
            }
        }

        // Example: 100 free and caps 10, 50 and infinity with weight 1 each. The first share is
        // 33.3, so that track takes its cap of 10, leaving 90 over two tracks. Their shares are 45
        // each, below the cap 50, so both get 45, for 100 in total.
        WaterFill(t, _gIdx, _gCap, _gWeight, m, free);
        for (int k = 0; k < m; k++)
        {
            // WaterFill only records increments, so they are moved into Base here, for the visible
            // tracks only.
            t[_gIdx[k]].Base += t[_gIdx[k]].Inc;
        }
    }

    // §12.7.1: find the <fr> size that fits the leftover free space for a track
    // range, iterating up to (range-size) times to account for tracks whose fr-
    // scaled size falls below their base.
    private static float FindFrSize(GTrack[] t, int a, int b, float space, float gap)
    {
        // Clears Inflexible over [a, b) so each call starts with every MaxK 4 track counted as
        // flexible.
        int cntVisible = 0;
        for (int i = a; i < b; i++)
        {
            t[i].Inflexible = false;
            if (!t[i].Collapsed)
            {
                cntVisible++;
            }
        }
        // Gutters are counted only between visible tracks.
        float gaps = gap * MathF.Max(0, cntVisible - 1);

        // Each pass either returns or marks at least one more of the b - a tracks as inflexible.
        // When a pass finds nothing new to mark, it returns.
        for (int iter = 0; iter <= b - a; iter++)
        {
            float leftover = space - gaps;
            float flexFactors = 0f;
            for (int i = a; i < b; i++)
            {
                // Tracks that aren't MaxK 4, and those frozen in an earlier pass, use up their
                // Base from the leftover space instead of sharing by Flex.
                if (t[i].MaxK != 4 || t[i].Inflexible)
                {
                    leftover -= t[i].Base;
                }
                else
                {
                    flexFactors += t[i].Flex;
                }
            }

            // A flex sum below 1 is treated as 1, so tracks totalling less than 1fr don't fill the
            // whole space. E.g. a single 0.5fr track with leftover 100 gets hypo 100, which makes
            // it 50 wide.
            if (flexFactors < 1f)
            {
                flexFactors = 1f;
            }

            float hypo = leftover / flexFactors;
            bool changed = false;
            for (int i = a; i < b; i++)
            {
                // A flexible track whose share would fall below its Base is frozen at that base,
                // and another pass follows with the smaller leftover. Example: space 100, no gap,
                // two 1fr tracks with bases 70 and 0. The first pass gives hypo 50, which freezes
                // the first track; the next pass has leftover 30 over 1fr and returns 30.
                if (t[i].MaxK == 4 && !t[i].Inflexible && hypo * t[i].Flex < t[i].Base)
                {
                    t[i].Inflexible = true;
                    changed = true;
                }
            }

            if (!changed)
            {
                return hypo;
            }
        }
        return 0f;
    }

    // Run positions: `inner` is the definite content extent to distribute (NaN when
    // the grid's size is indefinite  -  tracks pack from the start line). Space
    // distribution (§8.3) applies to `inner` when it is definite.
    private static void PositionTracks(GTrack[] t, int n, float inner, float gap, byte dist, bool safe)
    {
        int cntVisible = CountVisible(t, n);
        float gaps = gap * MathF.Max(0, cntVisible - 1);
        // gaps is reused here as the total used extent: gutters plus the bases of all tracks.
        for (int i = 0; i < n; i++)
        {
            gaps += t[i].Base;
        }

        float lead = 0f;
        float inc = 0f;
        if (LayoutMath.IsDef(inner))
        {
            // Distribute receives the free space left in inner and the visible count. Its lead
            // becomes the start offset, and its inc is extra space added to each gutter.
            Distribute(dist, inner - gaps, cntVisible, safe, false, out lead, out inc);
        }

        float pos = lead;
        int k = 0;
        for (int i = 0; i < n; i++)
        {
            // A collapsed track gets a position but doesn't move pos, so it shares the start of
            // the next visible track.
            t[i].Pos = pos;
            if (!t[i].Collapsed)
            {
                pos += t[i].Base;
                // Gap and inc are added only between visible tracks, never after the last one.
                // E.g. bases 10 and 20 with gap 5 and lead 0 give positions 0 and 15.
                if (++k < cntVisible)
                {
                    pos += gap + inc;
                }
            }
        }
    }

    // §14.4: collected from baseline-aligned items before the row's height is
    // known. Each row records the highest ascent of any `first baseline` item that
    // starts in it, and the greatest descent of any `last baseline` item that *ends*
    // in it; each such item then gets the shim that lines it up with its row's
    // value. A grid with no baseline-aligned items allocates neither array.
    private void ComputeRowBaselines(GItem[] items, int count, int nRows,
        ref float[] rowMaxFirstAbove, ref float[] rowMaxLastBelow)
    {
        // A first scan finds out which baseline kinds occur, so arrays are allocated only for the
        // kinds present.
        bool anyFirst = false, anyLast = false;
        for (int i = 0; i < count; i++)
        {
            if (items[i].AAlign == 4) { anyFirst = true; }
            else if (items[i].AAlign == 5) { anyLast = true; }
        }

        if (!anyFirst && !anyLast)
        {
            return;
        }

        // An array is replaced only for a kind that is present; the other ref stays as the caller
        // passed it.
        if (anyFirst) { rowMaxFirstAbove = new float[nRows]; }
        if (anyLast) { rowMaxLastBelow = new float[nRows]; }

        for (int i = 0; i < count; i++)
        {
            ref GItem gi = ref items[i];
            if (gi.AAlign != 4 && gi.AAlign != 5)
            {
                continue;
            }

            LayoutNode k = gi.Node;
            if (k == null)
            {
                continue;
            }

            LayoutStyle ks = k.Style;
            if (ks.Margin.Top.IsAuto || ks.Margin.Bottom.IsAuto)
            {
                continue;  // auto margins take over block alignment  -  no baseline participation
            }

            // gi.W has to be settled here because it is the known width the item is measured at.
            EnsureItemWidth(ref gi);
            bool wantLast = gi.AAlign == 5;
            LayoutOutput co;
            if (gi.SubCol != null)
            {
                // §9.5: a subgrid item is measured against its inherited column geometry.
                co = MeasureSubgridNode(k, gi.W, float.NaN, gi.AreaW, float.NaN, SizingMode.Inherent,
                    gi.SubCol, requestBaseline: !wantLast, requestLastBaseline: wantLast);
            }
            else
            {
                // Measured at its known width and an indefinite height, against max-content
                // available height, in ComputeSize mode rather than PerformLayout.
                LayoutInput ci = new()
                {
                    KnownWidth = gi.W,
                    KnownHeight = float.NaN,
                    ParentWidth = gi.AreaW,
                    ParentHeight = float.NaN,
                    AvailableWidth = AvailableSpace.Definite(gi.AreaW),
                    AvailableHeight = AvailableSpace.MaxContent,
                    Mode = RunMode.ComputeSize,
                    Sizing = SizingMode.Inherent,
                    RequestBaseline = !wantLast,
                    RequestLastBaseline = wantLast,
                };
                co = ComputeNode(k, in ci);
            }

            // When the child reports no definite baseline, its bottom edge (Height) is used
            // instead. E.g. Height 40 with no baseline and margins MT 5, MB 3 give ascent 45 and
            // descent 3.
            float b = wantLast
                    ? (LayoutMath.IsDef(co.Last) ? co.Last : co.Height)
                    : (LayoutMath.IsDef(co.Baseline) ? co.Baseline : co.Height);
            gi.BaseAscent = gi.MT + b;
            gi.BaseDescent = co.Height - b + gi.MB;
            // First-baseline items are grouped by their start row R0 and last-baseline items by
            // their last row R1 - 1. Rows outside [0, nRows) are skipped.
            if (!wantLast && gi.R0 >= 0 && gi.R0 < nRows)
            {
                rowMaxFirstAbove[gi.R0] = MathF.Max(rowMaxFirstAbove[gi.R0], gi.BaseAscent);
            }
            else if (wantLast && gi.R1 - 1 >= 0 && gi.R1 - 1 < nRows)
            {
                rowMaxLastBelow[gi.R1 - 1] = MathF.Max(rowMaxLastBelow[gi.R1 - 1], gi.BaseDescent);
            }
        }

        // The second pass runs only once every row's maximum is known. Each item's shim is the row
        // maximum minus its own value, never below 0; e.g. a row ascent of 45 and an item ascent
        // of 30 give a shim of 15.
        for (int i = 0; i < count; i++)
        {
            ref GItem gi = ref items[i];
            if (gi.Node == null)
            {
                continue;
            }

            LayoutStyle ks = gi.Node.Style;
            if (ks.Margin.Top.IsAuto || ks.Margin.Bottom.IsAuto)
            {
                continue;
            }

            if (gi.AAlign == 4 && rowMaxFirstAbove != null && gi.R0 >= 0 && gi.R0 < nRows)
            {
                gi.BaseShim = MathF.Max(0f, rowMaxFirstAbove[gi.R0] - gi.BaseAscent);
            }
            else if (gi.AAlign == 5 && rowMaxLastBelow != null && gi.R1 - 1 >= 0 && gi.R1 - 1 < nRows)
            {
                gi.BaseShim = MathF.Max(0f, rowMaxLastBelow[gi.R1 - 1] - gi.BaseDescent);
            }
        }
    }

    // §9.5: measure `node` as a grid with the given inherited column geometry (its
    // own sizing path, ComputeGridCore  -  the tracks were just handed down from an
    // ancestor and mustn't be rebuilt).
    private LayoutOutput MeasureSubgridNode(LayoutNode node, float knownW, float knownH,
        float parentW, float parentH, SizingMode sizing,
        SubgridAxisData subCol, bool requestBaseline, bool requestLastBaseline)
    {
        LayoutInput li = new()
        {
            KnownWidth = knownW,
            KnownHeight = knownH,
            ParentWidth = parentW,
            ParentHeight = parentH,
            AvailableWidth = LayoutMath.IsDef(parentW) ? AvailableSpace.Definite(parentW) : AvailableSpace.MaxContent,
            AvailableHeight = AvailableSpace.MaxContent,
            Mode = RunMode.ComputeSize,
            Sizing = sizing,
            RequestBaseline = requestBaseline,
            RequestLastBaseline = requestLastBaseline,
        };
        // Only the column axis is inherited here; null is passed for the row axis.
        return ComputeGridCore(node, in li, subCol, null);
    }

    // ---------------------------------------------------------------------
    // §9  --  subgrid helpers (unused unless some node opts in).
    // ---------------------------------------------------------------------

    // outer edges (margin + border + padding) along one axis  -  row-axis
    // edges are plain vertical; column-axis edges swap under `rtl`; `pctW` is the
    // percentage basis.
    private static void SubgridMbp(LayoutStyle s, bool columns, bool rtl, float pctW,
        out float mbpStart, out float mbpEnd)
    {
        BoxEdges m = ResolveMargin(s, pctW, out _);
        BoxEdges pd = ResolvePadding(s, pctW);
        BoxEdges br = ResolveBorder(s);
        if (columns)
        {
            mbpStart = rtl ? m.Right + br.Right + pd.Right : m.Left + br.Left + pd.Left;
            mbpEnd = rtl ? m.Left + br.Left + pd.Left : m.Right + br.Right + pd.Right;
        }
        else
        {
            mbpStart = m.Top + br.Top + pd.Top;
            mbpEnd = m.Bottom + br.Bottom + pd.Bottom;
        }
    }

    // §9.3: the subgrid's own column-/row-gap, or the parent gap when unset.
    private static float ResolveSubgridGap(LayoutStyle s, bool columns, float pctBasis, float parentGap)
    {
        bool hasExplicit = columns ? s.HasExplicitColumnGap : s.HasExplicitRowGap;
        if (!hasExplicit)
        {
            return parentGap;
        }

        LengthPercentage g = columns ? s.ColumnGap : s.RowGap;
        // Negative gaps are clamped to 0. Callers in the sizing pre-pass pass NaN as the basis,
        // which leaves percentage handling to ResolveOrZero.
        return MathF.Max(0f, g.ResolveOrZero(pctBasis));
    }

    // §9.4: derive a subgrid's track list from its parent on one axis, shifting
    // the parent's tracks by `mbpStart`/`mbpEnd` (outer edge of the first/last
    // subgrid track) and scaling the gutters from `parentGap` to `subGap`
    // (half on each of a track's interior edges).
    private static GTrack[] DeriveSubgridTracks(GTrack[] parentTracks, int p0, int p1,
        float mbpStart, float mbpEnd, float parentGap, float subGap)
    {
        int n = p1 - p0;
        GTrack[] derived = new GTrack[n];
        // Each interior track edge moves by half the gap difference, so the gutter between derived
        // tracks becomes subGap. E.g. parentGap 10 and subGap 20 give 5, so each gutter grows from
        // 10 to 20. A smaller subGap makes the offset negative and widens the tracks.
        float halfDelta = (subGap - parentGap) * 0.5f;
        // pos0 is where the subgrid's content starts. Derived positions are relative to it, so the
        // first derived track always has Pos 0.
        float pos0 = parentTracks[p0].Pos + mbpStart;
        for (int i = 0; i < n; i++)
        {
            ref GTrack pt = ref parentTracks[p0 + i];
            // The first track's start and the last track's end give up the subgrid's margin,
            // border and padding instead of half a gap; a single track gives up both.
            float start = pt.Pos + (i == 0 ? mbpStart : halfDelta);
            float end = pt.End - (i == n - 1 ? mbpEnd : halfDelta);
            derived[i] = new GTrack
            {
                Collapsed = pt.Collapsed,
                Pos = start - pos0,
                Base = MathF.Max(0f, end - start),
            };
        }
        return derived;
    }

    // §9.2: the inherited axis a subgrid adopts wholesale  -  its tracks come
    // straight from the parent tracks it spans, not re-sized from their summed Base.
    private static SubgridAxisData CreateSubgridAxisData(LayoutNode subNode,
        GTrack[] parentTracks, int p0, int p1, GridAxis parentAx,
        float parentGap, float pctW, bool columns, bool parentRtl)
    {
        LayoutStyle s = subNode.Style;
        SubgridMbp(s, columns, parentRtl, pctW, out float mbpS, out float mbpE);
        // The span runs from the first spanned track's start to the last one's end, so it includes
        // the interior gutters.
        float spanLen = MathF.Max(0f, parentTracks[p1 - 1].End - parentTracks[p0].Pos);
        // This content extent is the percentage basis for the subgrid's own gap.
        float innerNominal = MathF.Max(0f, spanLen - mbpS - mbpE);
        float subGap = ResolveSubgridGap(s, columns, innerNominal, parentGap);
        return new SubgridAxisData
        {
            Tracks = DeriveSubgridTracks(parentTracks, p0, p1, mbpS, mbpE, parentGap, subGap),
            Count = p1 - p0,
            ParentAxis = parentAx,
            ParentStart = p0 + parentAx.Min,
            Gap = subGap,
        };
    }

    // §9.2: pre-size self-spanning column subgrids in the parent's *column* pass:
    // each such subgrid is expanded into its own items placed on the parent columns
    // it spans, with its margin+border+padding folded into the end tracks'
    // `SubExtra`, so the parent's track sizing sees the subgrid's content directly.
    private void BuildColSizingItems(GItem[] items, int count, GridAxis parentColAx, GridAxis parentRowAx,
        float parentColGap, float parentInnerW, bool parentRtl,
        out GItem[] result, out int resultCount)
    {
        List<GItem> list = new(count * 2);
        for (int i = 0; i < count; i++)
        {
            ref GItem it = ref items[i];
            LayoutNode k = it.Node;
            // Items that aren't column subgrids are copied through unchanged.
            if (k == null || !IsSubgridCol(k))
            {
                list.Add(it);
                continue;
            }

            // No percentage basis is available in this pre-pass, so NaN is passed for the edges
            // and the gap.
            SubgridMbp(k.Style, true, parentRtl, float.NaN, out float mbpS, out float mbpE);
            float subGap = ResolveSubgridGap(k.Style, true, float.NaN, parentColGap);
            // The subgrid item itself is not added; only its expanded children and edge
            // placeholders are. So the result can be longer or shorter than the input.
            CollectSubgridColItems(k, it.C0, it.C1, it.R0, it.R1, parentColAx, parentRowAx,
                mbpS, mbpE, parentColGap, subGap, parentRtl, list);
        }
        result = list.ToArray();
        resultCount = result.Length;
    }

    // `accMbpStart`/`accMbpEnd` accumulate this subgrid's own outer mbp plus that of
    // every enclosing subgrid whose edge coincides with it; `rootColGap` is the
    // outermost grid's `column-gap`, and each interior item edge carries half of
    // the gap excess `(subColGap - rootColGap)`.
    private void CollectSubgridColItems(LayoutNode subNode, int gC0, int gC1, int pR0, int pR1,
        GridAxis parentColAx, GridAxis parentRowAx,
        float accMbpStart, float accMbpEnd, float rootColGap, float subColGap, bool parentRtl,
        List<GItem> output)
    {
        // Throws InsufficientExecutionStackException rather than overflowing the stack when
        // subgrids are nested very deeply.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        LayoutStyle ss = subNode.Style;
        int subCols = gC1 - gC0;
        // A one-column subgrid puts both edges on the same track as a single placeholder; e.g.
        // start 8 and end 12 give one item with SubExtra 20.
        if (subCols == 1)
        {
            if (accMbpStart + accMbpEnd > 0f)
            {
                // Placeholders have no Node; they exist only to carry SubExtra on their columns.
                output.Add(new GItem { C0 = gC0, C1 = gC1, SubExtra = accMbpStart + accMbpEnd });
            }
        }
        else
        {
            // Across several columns, the start edges go on the first spanned column and the end
            // edges on the last.
            if (accMbpStart > 0f)
            {
                output.Add(new GItem { C0 = gC0, C1 = gC0 + 1, SubExtra = accMbpStart });
            }
            if (accMbpEnd > 0f)
            {
                output.Add(new GItem { C0 = gC1 - 1, C1 = gC1, SubExtra = accMbpEnd });
            }
        }

        // Gather the subgrid's own children first, then place them through its own
        // recursively-expanded tracks.
        List<LayoutNode> subChildren = RentList();
        // Rented scratch is returned in finally, including on the early return when there are no
        // children.
        GridAxis subColAx = RentAxis();
        GridAxis subRowAx = RentAxis();
        GridOccupancy subOcc = _gOccPool.Count > 0 ? _gOccPool.Pop() : new GridOccupancy();
        GItem[] subItems = null;
        int subCount = 0;

        try
        {
            CollectChildren(subNode, subChildren, false);
            SortByOrder(subChildren);
            for (int i = 0; i < subChildren.Count; i++)
            {
                if (!subChildren[i].Style.IsOutOfFlow)
                {
                    subCount++;
                }
            }

            // The edge placeholders added above are kept even when there are no in-flow children.
            if (subCount == 0)
            {
                return;
            }

            subItems = RentGItems(subCount);
            bool subRtl = ss.Direction == Direction.Rtl;
            int j = 0;
            for (int i = 0; i < subChildren.Count; i++)
            {
                LayoutNode k = subChildren[i];
                if (k.Style.IsOutOfFlow)
                {
                    continue;
                }
                ref GItem gi = ref subItems[j++];
                // Each pooled slot is reset to default before it is filled.
                gi = default;
                gi.Node = k;
                ResolveItemAlignment(ss, k, subRtl, out gi.JAlign, out gi.AAlign, out gi.JSafe, out gi.ASafe);
            }

            // The columns are taken from the parent: local column 0 maps to the parent's absolute
            // line gC0 + Min, spanning subCols columns.
            ExpandSubgridAxis(subColAx, ss.GridTemplateColumns, ss.GridTemplateAreas, false,
                parentColAx, gC0 + parentColAx.Min, subCols);
            if (IsSubgridRow(subNode))
            {
                ExpandSubgridAxis(subRowAx, ss.GridTemplateRows, ss.GridTemplateAreas, true,
                    parentRowAx, pR0 + parentRowAx.Min, pR1 - pR0);
            }
            else
            {
                // A subgrid that isn't a row subgrid builds its own rows with an indefinite size,
                // a minimum of 0 and no maximum.
                ExpandAxis(subRowAx, ss.GridTemplateRows, ss.GridAutoRows, ss.GridTemplateAreas, true,
                    float.NaN, 0f, float.PositiveInfinity, ss.RowGap);
            }
            // Placement fills each item's C0/C1 and R0/R1 in the subgrid's own coordinates, which
            // the loop below relies on.
            PlaceItems(ss, subItems, subCount, subColAx, subRowAx, subOcc);
            if (!subRowAx.IsSubgrid)
            {
                // Normalize the row extent to start at 0 rather than at the subgrid's
                // absolute parent-grid offset, or the height this subtree contributes
                // would carry that whole offset.
                for (int i = 0; i < subCount; i++)
                {
                    subItems[i].R0 -= subRowAx.Min;
                    subItems[i].R1 -= subRowAx.Min;
                }
            }

            // Gap excess is always measured against the root grid's gap, because rootColGap is
            // passed down unchanged at every level.
            float half = (subColGap - rootColGap) * 0.5f;
            for (int i = 0; i < subCount; i++)
            {
                ref GItem gi = ref subItems[i];
                // An item touching the subgrid's first or last column carries the accumulated edge
                // amount instead of half a gap. E.g. with accMbpStart 10 and half 4, an item over
                // columns 0 to 1 of three gets SubExtra 10 + 4 = 14.
                float extraStart = gi.C0 == 0 ? accMbpStart : half;
                float extraEnd = gi.C1 == subCols ? accMbpEnd : half;
                int absC0 = gC0 + gi.C0, absC1 = gC0 + gi.C1;
                if (gi.Node != null && IsSubgridCol(gi.Node))
                {
                    SubgridMbp(gi.Node.Style, true, subRtl, float.NaN,
                        out float s2, out float e2);
                    // A nested subgrid's gap falls back to this subgrid's gap, not the root's,
                    // while the extras stay relative to rootColGap.
                    float subGap2 = ResolveSubgridGap(gi.Node.Style, true, float.NaN, subColGap);
                    // The nested call works in this subgrid's columns; its output is then shifted
                    // to outer-grid columns.
                    int before = output.Count;
                    CollectSubgridColItems(gi.Node, gi.C0, gi.C1, gi.R0, gi.R1,
                        subColAx, subRowAx, s2 + extraStart, e2 + extraEnd, rootColGap, subGap2,
                        subRtl, output);
                    for (int q = before; q < output.Count; q++)
                    {
                        GItem o = output[q];
                        o.C0 += gC0;
                        o.C1 += gC0;
                        output[q] = o;
                    }
                    continue;
                }

                // A leaf item is placed in absolute parent columns; only column and alignment data
                // and SubExtra are copied.
                output.Add(new GItem
                {
                    Node = gi.Node,
                    C0 = absC0,
                    C1 = absC1,
                    JAlign = gi.JAlign,
                    AAlign = gi.AAlign,
                    JSafe = gi.JSafe,
                    ASafe = gi.ASafe,
                    SubExtra = extraStart + extraEnd,
                });
            }
        }
        finally
        {
            if (subItems != null)
            {
                // Slots are cleared before the array goes back to the pool, so the pool holds no
                // node references.
                Array.Clear(subItems, 0, subCount);
                _gItemPool.Push(subItems);
            }
            _gAxisPool.Push(subColAx);
            _gAxisPool.Push(subRowAx);
            _gOccPool.Push(subOcc);
            ReturnList(subChildren);
        }
    }

    // §9.2's row-axis half of `BuildColSizingItems`  -  a self-spanning subgrid in
    // the parent's *row* pass needs the same pre-sizing (one parent row per sub
    // row) as its column-axis counterpart.
    private void BuildRowSizingItems(GItem[] items, int count,
        GTrack[] parentCols, GridAxis parentColAx, GridAxis parentRowAx,
        float parentColGap, float parentRowGap, float parentInnerH, bool parentRtl,
        out GItem[] result, out int resultCount)
    {
        List<GItem> list = new(count * 2);
        for (int i = 0; i < count; i++)
        {
            ref GItem it = ref items[i];
            LayoutNode k = it.Node;
            if (k == null || !IsSubgridRow(k))
            {
                list.Add(it);
                continue;
            }

            // Unlike the column pass, row edges resolve percentages against the item's area width.
            SubgridMbp(k.Style, false, parentRtl, it.AreaW, out float mbpS, out float mbpE);
            float subGap = ResolveSubgridGap(k.Style, false, float.NaN, parentRowGap);
            // The item is passed by ref so its SubCol can be read, or its width settled, by the
            // callee.
            CollectSubgridRowItems(k, ref it, it.R0, it.R1, parentRowAx,
                mbpS, mbpE, parentRowGap, subGap, parentRtl, list);
        }
        result = list.ToArray();
        resultCount = result.Length;
    }

    // Takes `subItem` by `ref`: its `SubCol` (the inherited column geometry, when
    // the subgrid also spans parent columns) is read here, and otherwise
    // `EnsureItemWidth` settles its width in place for the subgrid's own column
    // sizing.
    private void CollectSubgridRowItems(LayoutNode subNode, ref GItem subItem, int gR0, int gR1,
        GridAxis parentRowAx, float accMbpStart, float accMbpEnd,
        float rootRowGap, float subRowGap, bool parentRtl,
        List<GItem> output)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();

        LayoutStyle ss = subNode.Style;
        int subRows = gR1 - gR0;
        if (subRows == 1)
        {
            if (accMbpStart + accMbpEnd > 0f)
            {
                output.Add(new GItem { R0 = gR0, R1 = gR1, SubExtra = accMbpStart + accMbpEnd });
            }
        }
        else
        {
            if (accMbpStart > 0f)
            {
                output.Add(new GItem { R0 = gR0, R1 = gR0 + 1, SubExtra = accMbpStart });
            }
            if (accMbpEnd > 0f)
            {
                output.Add(new GItem { R0 = gR1 - 1, R1 = gR1, SubExtra = accMbpEnd });
            }
        }

        List<LayoutNode> subChildren = RentList();
        GridAxis subColAx = RentAxis();
        GridAxis subRowAx = RentAxis();
        GridOccupancy subOcc = _gOccPool.Count > 0 ? _gOccPool.Pop() : new GridOccupancy();
        GItem[] subItems = null;
        GTrack[] colTrackArr = null;
        bool colFromPool = false;
        int subCount = 0;

        try
        {
            CollectChildren(subNode, subChildren, false);
            SortByOrder(subChildren);
            for (int i = 0; i < subChildren.Count; i++)
            {
                if (!subChildren[i].Style.IsOutOfFlow)
                {
                    subCount++;
                }
            }

            if (subCount == 0)
            {
                return;
            }

            subItems = RentGItems(subCount);
            bool subRtl = ss.Direction == Direction.Rtl;
            bool anyNestedSub = false;
            int j = 0;
            for (int i = 0; i < subChildren.Count; i++)
            {
                LayoutNode k = subChildren[i];
                if (k.Style.IsOutOfFlow)
                {
                    continue;
                }
                ref GItem gi = ref subItems[j++];
                gi = default;
                gi.Node = k;
                ResolveItemAlignment(ss, k, subRtl, out gi.JAlign, out gi.AAlign, out gi.JSafe, out gi.ASafe);
                // Any nested column subgrid turns on the column pre-sizing and the SubCol creation
                // below.
                if (IsSubgridCol(k))
                {
                    anyNestedSub = true;  // this row subgrid's nested sub-subgrid pre-sizing
                }
            }

            // Rows are always inherited from the parent's rows gR0 to gR1.
            ExpandSubgridAxis(subRowAx, ss.GridTemplateRows, ss.GridTemplateAreas, true,
                parentRowAx, gR0 + parentRowAx.Min, subRows);

            float subColGap;
            SubgridAxisData subCol = subItem.SubCol;
            // A subgrid that also spans parent columns takes its column tracks and gap from
            // SubCol. Otherwise it sizes its own columns inside its settled width.
            if (subCol != null)
            {
                ExpandSubgridAxis(subColAx, ss.GridTemplateColumns, ss.GridTemplateAreas, false,
                    subCol.ParentAxis, subCol.ParentStart, subCol.Count);
                PlaceItems(ss, subItems, subCount, subColAx, subRowAx, subOcc);
                // These tracks are borrowed from SubCol and not pooled, so colFromPool stays false
                // and they aren't returned.
                colTrackArr = subCol.Tracks;
                subColGap = subCol.Gap;
            }
            else
            {
                EnsureItemWidth(ref subItem);
                BoxEdges pdAx = ResolvePadding(ss, subItem.AreaW);
                BoxEdges brAx = ResolveBorder(ss);
                float hAxisSum = pdAx.Horizontal + brAx.Horizontal;
                // The inner width is the settled border-box width minus horizontal padding and
                // border, with a floor of 0.
                float innerW = MathF.Max(0f, subItem.W - hAxisSum);
                ResolveSizes(subNode, subItem.AreaW, float.NaN, hAxisSum, pdAx.Vertical + brAx.Vertical,
                    out StyleSizes subSz, float.NaN, float.NaN);
                float subMinInnerW = MathF.Max(0f, subSz.MinWidth - hAxisSum);
                float subMaxInnerW = MathF.Max(0f, subSz.MaxWidth - hAxisSum);

                ExpandAxis(subColAx, ss.GridTemplateColumns, ss.GridAutoColumns, ss.GridTemplateAreas, false,
                    innerW, subMinInnerW, subMaxInnerW, ss.ColumnGap);
                PlaceItems(ss, subItems, subCount, subColAx, subRowAx, subOcc);

                // At least one column is sized, even when placement yields no span.
                int colSubN = Math.Max(1, subColAx.Max - subColAx.Min);
                // The subgrid owns its own GTrack scratch; it is returned in `finally`.
                colTrackArr = BuildTracks(subColAx, colSubN, subItems, subCount, true);
                colFromPool = true;

                // Not a column subgrid, so it uses its own column-gap against innerW, with a floor
                // of 0.
                subColGap = ss.ColumnGap.ResolveOrZero(innerW);
                if (subColGap < 0f)
                {
                    subColGap = 0f;
                }

                GItem[] colItemsArr = subItems;
                int colCount = subCount;
                if (anyNestedSub)
                {
                    // Nested column subgrids are expanded into items so this subgrid's column
                    // sizing sees their content.
                    BuildColSizingItems(subItems, subCount, subColAx, subRowAx, subColGap, innerW, subRtl,
                        out colItemsArr, out colCount);
                }

                // Bits above the low six are masked off before the value is compared with Normal
                // and Stretch.
                JustifyContent subJc = (JustifyContent)((byte)ss.JustifyContent & 63);
                bool subStretches = subJc == JustifyContent.Normal || subJc == JustifyContent.Stretch;
                // Only a stretching subgrid passes innerW as its column limit; otherwise NaN is
                // passed.
                float subColLimit = subStretches ? innerW : float.NaN;
                SizeAxis(colTrackArr, colSubN, colItemsArr, colCount, true, (byte)0,
                    innerW, innerW, subColGap, subMinInnerW, subMaxInnerW, subColLimit);

                byte jAlign = MapJustify(ss.JustifyContent, false, out bool jSafe);
                // Columns are positioned within innerW using the subgrid's own justify-content
                // distribution.
                PositionTracks(colTrackArr, colSubN, innerW, subColGap, jAlign, jSafe);
            }

            float half = (subRowGap - rootRowGap) * 0.5f;
            for (int i = 0; i < subCount; i++)
            {
                ref GItem gi = ref subItems[i];
                // The area width runs from the first spanned column's start to the last one's end.
                gi.AreaW = MathF.Max(0f, colTrackArr[gi.C1 - 1].End - colTrackArr[gi.C0].Pos);
                gi.WidthFor = float.NaN;
                if (anyNestedSub)
                {
                    LayoutNode nd = gi.Node;
                    if (nd != null && IsSubgridCol(nd))
                    {
                        gi.SubCol = CreateSubgridAxisData(nd, colTrackArr, gi.C0, gi.C1, subColAx,
                            subColGap, gi.AreaW, columns: true, subRtl);
                    }
                }
                // The same first/last edge rule as in the column pass, applied to rows.
                float extraStart = gi.R0 == 0 ? accMbpStart : half;
                float extraEnd = gi.R1 == subRows ? accMbpEnd : half;
                int absR0 = gR0 + gi.R0, absR1 = gR0 + gi.R1;
                LayoutNode subInner = gi.Node;
                if (subInner != null && IsSubgridRow(subInner))
                {
                    SubgridMbp(subInner.Style, false, subRtl, gi.AreaW, out float s2, out float e2);
                    float subRowGap2 = ResolveSubgridGap(subInner.Style, false, float.NaN, subRowGap);
                    // `gi` is passed by ref after its SubCol is set above, so a nested row subgrid
                    // that also spans columns inherits this subgrid's column geometry.
                    // The nested call works in this subgrid's rows; its output is then shifted
                    // to outer-grid rows.
                    int before = output.Count;
                    CollectSubgridRowItems(subInner, ref gi, gi.R0, gi.R1, subRowAx,
                        s2 + extraStart, e2 + extraEnd, rootRowGap, subRowGap2, subRtl, output);
                    for (int q = before; q < output.Count; q++)
                    {
                        GItem o = output[q];
                        o.R0 += gR0;
                        o.R1 += gR0;
                        output[q] = o;
                    }
                    continue;
                }

                // Rows are converted to parent rows, but C0/C1 stay in this subgrid's own columns;
                // the column geometry travels as AreaW and SubCol.
                output.Add(new GItem
                {
                    Node = gi.Node,
                    R0 = absR0,
                    R1 = absR1,
                    C0 = gi.C0,
                    C1 = gi.C1,
                    JAlign = gi.JAlign,
                    AAlign = gi.AAlign,
                    JSafe = gi.JSafe,
                    ASafe = gi.ASafe,
                    AreaW = gi.AreaW,
                    WidthFor = gi.WidthFor,
                    SubExtra = extraStart + extraEnd,
                    SubCol = gi.SubCol,
                });
            }
        }
        finally
        {
            // Tracks are returned only when this call built them; borrowed SubCol tracks are not.
            if (colFromPool)
            {
                ReturnGTracks(colTrackArr);
            }

            if (subItems != null)
            {
                Array.Clear(subItems, 0, subCount);
                _gItemPool.Push(subItems);
            }
            _gAxisPool.Push(subColAx);
            _gAxisPool.Push(subRowAx);
            _gOccPool.Push(subOcc);
            ReturnList(subChildren);
        }
    }

    /// <summary>
    /// Lays out one item inside the area its spanned tracks cover. It resolves margins, padding and
    /// border, and with alignment 0 and no auto margins it fills the area. Subgrids are measured
    /// through ComputeGridCore, everything else through ComputeNode. Slack is then handed out by
    /// auto margins, baseline offsets or alignment, and the result is mirrored for RTL. In
    /// PerformLayout the position and margins are written to the node; the measured output is
    /// always returned.
    /// </summary>
    private LayoutOutput LayoutGridItem(ref GItem it, GTrack[] cols, GTrack[] rows, float innerW,
        float contentLeft, float contentTop, bool rtl, RunMode mode, bool wantBaseline, bool wantLast,
        float[] rowMaxFirstAbove, float[] rowMaxLastBelow,
        SubgridAxisData subCol, SubgridAxisData subRow)
    {
        LayoutNode k = it.Node;
        LayoutStyle ks = k.Style;

        float colPos = cols[it.C0].Pos;
        float bboxW = MathF.Max(0f, cols[it.C1 - 1].End - colPos);
        float rowPos = rows[it.R0].Pos;
        float bboxH = MathF.Max(0f, rows[it.R1 - 1].End - rowPos);

        // The code reads marginAuto as bit flags: 1 left, 2 top, 4 right, 8 bottom.
        BoxEdges mbp = ResolveMargin(ks, bboxW, out int marginAuto);
        BoxEdges pd = ResolvePadding(ks, bboxW);
        BoxEdges br = ResolveBorder(ks);

        float hAxisSum = pd.Horizontal + br.Horizontal;
        float vAxisSum = pd.Vertical + br.Vertical;

        float offStart = rtl ? mbp.Right : mbp.Left;
        float offEnd = rtl ? mbp.Left : mbp.Right;
        // On an axis with inherited subgrid geometry, auto margins are ignored and the item fills
        // its area.
        bool autoStart = subCol == null && (marginAuto & (rtl ? 4 : 1)) != 0;
        bool autoEnd = subCol == null && (marginAuto & (rtl ? 1 : 4)) != 0;
        bool autoTop = subRow == null && (marginAuto & 2) != 0;
        bool autoBottom = subRow == null && (marginAuto & 8) != 0;

        // With alignment 0 and no auto margins, the preferred size is the area minus the margins.
        float preferredW = subCol == null && it.JAlign == 0 && !autoStart && !autoEnd
            ? bboxW - mbp.Horizontal : float.NaN;
        float preferredH = subRow == null && it.AAlign == 0 && !autoTop && !autoBottom
            ? bboxH - mbp.Vertical : float.NaN;

        ResolveSizes(k, bboxW, bboxH, hAxisSum, vAxisSum, out StyleSizes sz, preferredW, preferredH);
        // An inherited axis fills the area minus margins, but never goes below padding plus
        // border. E.g. area 100 with margins 10 gives 90.
        float itemW = subCol != null ? MathF.Max(hAxisSum, bboxW - mbp.Horizontal) : sz.ClampedWidth;
        float itemH = subRow != null ? MathF.Max(vAxisSum, bboxH - mbp.Vertical) : sz.ClampedHeight;

        // §9.2: a self-spanning subgrid's columns are the spanned parent columns  - 
        // the area is that derived geometry, not a stretch of the measured content box.
        if (subCol == null && !LayoutMath.IsDef(itemW) && it.JAlign == 0 && ks.Width.IsAuto && !autoStart && !autoEnd)
        {
            // Fallback when the clamped width isn't definite. E.g. area 200, margins 20 and
            // MaxWidth 150 give 150.
            itemW = LayoutMath.Clamp(bboxW - mbp.Horizontal, sz.MinWidth, sz.MaxWidth);
        }
        if (subRow == null && !LayoutMath.IsDef(itemH) && it.AAlign == 0 && ks.Height.IsAuto && !autoTop && !autoBottom)
        {
            itemH = LayoutMath.Clamp(bboxH - mbp.Vertical, sz.MinHeight, sz.MaxHeight);
        }

        LayoutInput li = new()
        {
            KnownWidth = itemW,
            KnownHeight = itemH,
            ParentWidth = bboxW,
            ParentHeight = bboxH,
            AvailableWidth = AvailableSpace.Definite(bboxW),
            AvailableHeight = AvailableSpace.Definite(bboxH),
            Mode = mode,
            Sizing = SizingMode.Inherent,
            RequestBaseline = wantBaseline,
            RequestLastBaseline = wantLast,
        };
        LayoutOutput co = (subCol != null || subRow != null)
            ? ComputeGridCore(k, in li, subCol, subRow)  // §9.2: a subgrid item adopts inherited geometry
            : ComputeNode(k, in li);
        if ((subCol != null || subRow != null) && mode == RunMode.PerformLayout)
        {
            // §9.2: a subgrid item was laid out through `ComputeGridCore` against
            // inherited geometry rather than through `ComputeNode`, so its result is
            // recorded on the node directly and its subtree flagged for rounding.
            k._hasFinal = false;
            k._isDirty = false;
            k._hidden = false;
            k._subtreeNeedsRound = true;
            k._w = co.Width;
            k._h = co.Height;
            k._baseline = co.Baseline;
        }

        // Inline slack is the area width left after the measured width and both margins; it is
        // negative on overflow.
        float slackInline = bboxW - co.Width - offStart - offEnd;
        float oFinalX, oFinalY;
        if (subCol != null)
        {
            oFinalX = 0f;
        }
        else if (autoStart || autoEnd)
        {
            oFinalX = 0f;
            if (slackInline > 0f)
            {
                // Auto margins take only positive slack, split in half when both sides are auto;
                // when the item overflows they add nothing.
                if (autoStart && autoEnd) { offStart += slackInline / 2f; offEnd += slackInline / 2f; }
                else if (autoStart) offStart += slackInline;
                else offEnd += slackInline;
            }
        }
        else
        {
            // Safe alignment on overflow falls back to 1, which adds no offset. E.g. slack -20
            // with alignment 3 gives 0 instead of -10.
            byte jAlign = it.JSafe && slackInline < 0f ? (byte)1 : it.JAlign;
            // 2 puts all the slack before the item; 3 splits it in half.
            oFinalX = jAlign switch { 2 => slackInline, 3 => slackInline / 2f, _ => 0f };
        }

        float slackBlock = bboxH - co.Height - mbp.Top - mbp.Bottom;
        float marginTop = mbp.Top, marginBottom = mbp.Bottom, oFinalYrow = 0f;
        if (subRow != null)
        {
            oFinalY = 0f;
        }
        else if (autoTop || autoBottom)
        {
            oFinalY = 0f;
            if (slackBlock > 0f)
            {
                if (autoTop && autoBottom) { marginTop += slackBlock / 2f; marginBottom += slackBlock / 2f; }
                else if (autoTop) marginTop += slackBlock;
                else marginBottom += slackBlock;
            }
        }
        else if (it.AAlign == 4 && rowMaxFirstAbove != null)
        {
            oFinalY = 0f;
            // Shifts the item down so its ascent meets the row's largest first-baseline ascent,
            // the same amount as its BaseShim.
            oFinalYrow = rowMaxFirstAbove[it.R0] - it.BaseAscent;
        }
        else if (it.AAlign == 5 && rowMaxLastBelow != null)
        {
            oFinalY = 0f;
            // BaseAscent includes the top margin, so this puts the item's baseline rowMaxLastBelow
            // above the area's bottom. E.g. area 60, row value 10 and ascent 30 give an offset of
            // 20.
            oFinalYrow = bboxH - rowMaxLastBelow[it.R1 - 1] - it.BaseAscent;
        }
        else
        {
            byte aAlign = it.ASafe && slackBlock < 0f ? (byte)1 : it.AAlign;
            oFinalY = aAlign switch { 2 => slackBlock, 3 => slackBlock / 2f, _ => 0f };
        }

        float localX = colPos + offStart + oFinalX;
        float localY = rowPos + marginTop + oFinalY + oFinalYrow;
        // Under RTL, x is mirrored from the right edge of the content box. E.g. content left 0,
        // innerW 300, local x 20 and width 50 give 230.
        float absX = rtl ? contentLeft + innerW - localX - co.Width : contentLeft + localX;
        float absY = contentTop + localY;
        // Holds the absolute top before any relative offset, written on every call including
        // ComputeSize runs.
        _gLastItemY = absY;

        if (mode == RunMode.PerformLayout)
        {
            // Relative offsets are added only in PerformLayout, after alignment. Margins are
            // stored in physical order, with start and end swapped back under RTL.
            RelativeOffset(ks, bboxW, bboxH, rtl, out float relX, out float relY);
            k._x = absX + relX;
            k._y = absY + relY;
            k._margin = rtl
                ? new BoxEdges(offEnd, marginTop, offStart, marginBottom)
                : new BoxEdges(offStart, marginTop, offEnd, marginBottom);
        }
        return co;
    }
}
