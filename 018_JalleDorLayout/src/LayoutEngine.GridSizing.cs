using System;

namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{
    /// <summary>
    /// A grid item's self-alignment in both axes (§11 of css-align-3) as ItemJustify codes:
    /// justify-self auto takes the container's justify-items and align-self auto its
    /// align-items. Start and end are taken in the container's inline direction, so under rtl
    /// left is the end side. Safe is set only for an explicit safe keyword.
    /// </summary>
    private static void ResolveItemAlignment(LayoutStyle container, LayoutNode item, bool rtl,
        out byte jAlign, out byte aAlign, out bool jSafe, out bool aSafe)
    {
        LayoutStyle s = item.Style;
        // normal behaves as stretch, except for boxes with an aspect ratio, which behave as start.
        byte normal = s.IsReplaced || s.AspectRatio.HasValue ? (byte)ItemJustify.Start : (byte)ItemJustify.Stretch;

        // JustifySelf sits one above JustifyItems, and AlignSelf one above AlignItems.
        byte js = (byte)s.JustifySelf;
        byte j = (js & LayoutAlignment.ValueMask) == 0
            ? (byte)container.JustifyItems
            : (byte)(((js & LayoutAlignment.ValueMask) - 1) | (js & LayoutAlignment.OverflowMask));
        jSafe = (j & LayoutAlignment.OverflowMask) == LayoutAlignment.SafeFlag;
        bool selfFlipped = (s.Direction == Direction.Rtl) != rtl;
        jAlign = (byte)((JustifyItems)(j & LayoutAlignment.ValueMask) switch
        {
            JustifyItems.Stretch => ItemJustify.Stretch,
            JustifyItems.Start or JustifyItems.FlexStart => ItemJustify.Start,
            JustifyItems.End or JustifyItems.FlexEnd => ItemJustify.End,
            JustifyItems.Center => ItemJustify.Center,
            JustifyItems.Left => rtl ? ItemJustify.End : ItemJustify.Start,
            JustifyItems.Right => rtl ? ItemJustify.Start : ItemJustify.End,
            JustifyItems.SelfStart => selfFlipped ? ItemJustify.End : ItemJustify.Start,
            JustifyItems.SelfEnd => selfFlipped ? ItemJustify.Start : ItemJustify.End,
            // Baseline alignment is not done in the inline axis: first baseline falls back to
            // start and last baseline to end.
            JustifyItems.Baseline => ItemJustify.Start,
            JustifyItems.LastBaseline => ItemJustify.End,
            _ => (ItemJustify)normal,
        });

        byte asf = (byte)s.AlignSelf;
        byte a = (asf & LayoutAlignment.ValueMask) == 0
            ? (byte)container.AlignItems
            : (byte)(((asf & LayoutAlignment.ValueMask) - 1) | (asf & LayoutAlignment.OverflowMask));
        aSafe = (a & LayoutAlignment.OverflowMask) == LayoutAlignment.SafeFlag;
        aAlign = (byte)((AlignItems)(a & LayoutAlignment.ValueMask) switch
        {
            AlignItems.Stretch => ItemJustify.Stretch,
            AlignItems.Start or AlignItems.FlexStart => ItemJustify.Start,
            AlignItems.End or AlignItems.FlexEnd => ItemJustify.End,
            AlignItems.Center => ItemJustify.Center,
            AlignItems.Baseline => ItemJustify.Baseline,
            AlignItems.LastBaseline => ItemJustify.LastBaseline,
            _ => (ItemJustify)normal,
        });
    }

    /// <summary>
    /// The grid track sizing algorithm (css-grid-2 §11.3-§11.8) for one axis: initializes the
    /// tracks, resolves intrinsic track sizes from the items (span by span, then the items that
    /// cross flexible tracks), maximizes tracks, expands flexible tracks and stretches auto
    /// tracks. Returns the sum of the track bases and the gaps between visible tracks.
    /// </summary>
    /// <param name="constraint">0 sizes against the definite <paramref name="space"/>, 1 under a
    /// min-content constraint, 2 under a max-content constraint.</param>
    /// <param name="space">The available grid space (definite for constraint 0).</param>
    /// <param name="pctBasis">The basis of percentage track sizes; NaN makes them auto.</param>
    /// <param name="min">The container's inner min size, which an indefinite fr size may not undercut.</param>
    /// <param name="max">The container's inner max size, which maximizing and fr sizing may not exceed.</param>
    /// <param name="stretchTo">The size auto tracks stretch to fill; NaN for none.</param>
    private const long FlexGroup = 1L << 21;

    private float SizeAxis(GTrack[] t, int n, GItem[] items, int count, bool columns, byte constraint,
        float space, float pctBasis, float gap, float min, float max, float stretchTo)
    {
        // A definite sizing pass without a definite size is sized as under max-content.
        if (constraint == 0 && !LayoutMath.IsDef(space)) constraint = 2;

        // §11.4: initialize each track's base size and growth limit.
        for (int i = 0; i < n; i++) InitTrack(ref t[i], pctBasis);

        // What each item spans decides its minimum contribution (§6.6), so it is set before any
        // contribution is measured. Every contribution is then measured up front: measuring can
        // lay out nested grids, which reuse the scratch state of the distribution below.
        var keys = new long[count];
        var order = new int[count];
        for (int k = 0; k < count; k++)
        {
            ref GItem it = ref items[k];
            int s0 = columns ? it.C0 : it.R0, s1 = columns ? it.C1 : it.R1;
            bool autoMin = false, flex = false, allFixed = true;
            float fixedMax = 0f;
            int vis = 0;
            for (int i = s0; i < s1; i++)
            {
                ref GTrack tr = ref t[i];
                if (tr.Collapsed) continue;
                vis++;
                if (tr.MinK == 1) autoMin = true;
                if (tr.MaxK == 4) flex = true;
                if (tr.MaxK == 0) fixedMax += tr.MaxV;
                else allFixed = false;
            }
            it.SpansAutoMin = autoMin;
            it.CrossesFlex = flex;
            it.FixedMax = allFixed ? fixedMax + gap * Math.Max(0, vis - 1) : float.PositiveInfinity;
            it.MinC = it.MaxC = it.Minimum = float.NaN;
            PrecomputeContributions(ref it, columns);
            // Items that cross a flexible track are handled last and together (§11.5 step 4);
            // the others go by span, then by their lines, so equal spans sit next to each other.
            long group = flex ? FlexGroup : s1 - s0;
            keys[k] = (group << 40) | ((long)(s0 & 0xFFFFF) << 20) | (long)(s1 & 0xFFFFF);
            order[k] = k;
        }
        Array.Sort(keys, order);

        // §11.5: resolve intrinsic track sizes, one span group at a time, each through the five
        // phases (intrinsic minimums, content-based minimums, max-content minimums, intrinsic
        // maximums, max-content maximums).
        for (int q0 = 0; q0 < count;)
        {
            long group = keys[q0] >> 40;
            int q1 = q0;
            while (q1 < count && keys[q1] >> 40 == group) q1++;
            bool flexMode = group == FlexGroup;
            for (int phase = 1; phase <= 5; phase++)
            {
                DistributeRuns(t, items, order, q0, q1, columns, phase, constraint, flexMode, gap);
                ApplyPlanned(t, phase);
            }
            q0 = q1;
        }
        // Tracks still without a finite growth limit (flexible or empty ones) take their base.
        for (int i = 0; i < n; i++)
        {
            if (float.IsPositiveInfinity(t[i].Limit)) t[i].Limit = t[i].Base;
            t[i].InfGrow = false;
        }

        int visible = CountVisible(t, n);
        float gaps = gap * Math.Max(0, visible - 1);

        // §11.6: maximize tracks. The free space is zero under a min-content constraint and
        // infinite under a max-content one, where the container's max size still bounds it.
        if (constraint == 0) GrowToLimits(t, n, space - gaps);
        else if (constraint == 2) GrowToLimits(t, n, (float.IsFinite(max) ? max : float.PositiveInfinity) - gaps);

        // §11.7: expand flexible tracks.
        if (constraint != 1)
        {
            float frac = 0f;
            bool anyFlex = false;
            for (int i = 0; i < n; i++) if (t[i].MaxK == 4) { anyFlex = true; break; }
            if (anyFlex)
            {
                if (constraint == 0)
                {
                    float used = gaps;
                    for (int i = 0; i < n; i++) used += t[i].Base;
                    if (space - used > 0f) frac = FindFrSize(t, 0, n, space, gap);
                }
                else
                {
                    // Indefinite: the largest of each flexible track's base per flex factor and
                    // the fr size each flex-crossing item needs for its max-content contribution.
                    for (int i = 0; i < n; i++)
                        if (t[i].MaxK == 4 && !t[i].Collapsed)
                            frac = Math.Max(frac, t[i].Flex > 1f ? t[i].Base / t[i].Flex : t[i].Base);
                    for (int k = 0; k < count; k++)
                    {
                        ref GItem it = ref items[k];
                        if (!it.CrossesFlex) continue;
                        int s0 = columns ? it.C0 : it.R0, s1 = columns ? it.C1 : it.R1;
                        frac = Math.Max(frac, FindFrSize(t, s0, s1, Contribution(ref it, columns, 1), gap));
                    }
                    // The container's min and max sizes bound the grid this fr size makes.
                    float total = SumWithFraction(t, n, frac) + gaps;
                    if (total < min) frac = FindFrSize(t, 0, n, min, gap);
                    else if (total > max) frac = FindFrSize(t, 0, n, max, gap);
                }
                for (int i = 0; i < n; i++)
                    if (t[i].MaxK == 4 && !t[i].Collapsed && frac * t[i].Flex > t[i].Base)
                        t[i].Base = frac * t[i].Flex;
            }
        }

        // §11.8: stretch auto tracks over the remaining free space.
        float sum = gaps;
        for (int i = 0; i < n; i++) sum += t[i].Base;
        if (LayoutMath.IsDef(stretchTo) && stretchTo - sum > 0f)
        {
            int autoTracks = 0;
            for (int i = 0; i < n; i++) if (t[i].MaxK == 1 && !t[i].Collapsed) autoTracks++;
            if (autoTracks > 0)
            {
                float add = (stretchTo - sum) / autoTracks;
                for (int i = 0; i < n; i++) if (t[i].MaxK == 1 && !t[i].Collapsed) t[i].Base += add;
                sum = stretchTo;
            }
        }
        return sum;
    }
}
