/*
 * Picks a fallback placement when the floating element overflows, moving one candidate further on
 * each reset. Each run appends the current placement's overflows to the history kept in FlipData.
 * When the next candidate is allowed, it stores the new index and asks for a placement reset. Once
 * the candidates run out, it chooses from that history: a placement that fits on its first checked
 * value, else the fallback strategy's pick. Nothing runs while the arrow reports a nonzero
 * alignment offset.
 */
using System.Runtime.InteropServices;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Moves the floating element to a fallback placement when the current one
/// overflows, trying the candidates in order across retries and otherwise
/// settling on the best fit or the initial placement.
/// </summary>
public sealed class FlipMiddleware : PopperMiddleware
{
    public FlipMiddleware() : base("flip") { }

    public bool MainAxis { get; init; } = true;

    public FlipCrossAxis CrossAxis { get; init; } = FlipCrossAxis.Check;

    public bool FlipAlignment { get; init; } = true;

    /// <summary>Explicit fallback order; overrides expansion when non-null.</summary>
    public IReadOnlyList<Placement>? FallbackPlacements { get; init; }

    public FlipFallbackStrategy FallbackStrategy { get; init; }

    public FallbackAxisSideDirection FallbackAxisSideDirection { get; init; }

    public DetectOverflowOptions? Overflow { get; init; }

    public override PopperMiddlewareResult Compute(PopperState state)
    {
        var data = state.Data;
        if (data.Arrow?.AlignmentOffset is { } skewing && skewing != 0)
        {
            // Flipping across an anchor-skewed edge would misplace the anchor.
            return PopperMiddlewareResult.None;
        }

        var placement = state.Placement;
        var initial = state.InitialPlacement;
        var initialSideAxis = initial.SideAxis;
        var rtl = state.Rtl;
        // Fallbacks in priority order: the explicit list as given, or the aligned variants when
        // the initial placement has an alignment and FlipAlignment is on, or else only the
        // opposite side.
        List<Placement> rest;
        if (FallbackPlacements is not null)
        {
            rest = [.. FallbackPlacements];
        }
        else if (!initial.IsBase && FlipAlignment)
        {
            rest = PopperEngine.GetExpandedPlacements(initial);
        }
        else
        {
            rest = [initial.Opposite];
        }

        var perpendicular = FallbackAxisSideDirection != FallbackAxisSideDirection.None;
        // Perpendicular-axis placements are only appended to generated lists; an explicit list is
        // never extended.
        if (FallbackPlacements is null && perpendicular)
        {
            rest.AddRange(PopperEngine.GetOppositeAxisPlacements(
                initial, FlipAlignment, FallbackAxisSideDirection, rtl));
        }

        List<Placement> candidates = [initial, .. rest];
        var overflow = state.DetectOverflow(Overflow);
        // Values are added positionally: the main side first if MainAxis is on, then the two
        // alignment sides unless CrossAxis is None. Later code reads index 0 and index 1 by
        // position.
        var overflows = new List<float>(3);
        if (MainAxis)
        {
            overflows.Add(overflow[placement.Side]);
        }

        if (CrossAxis != FlipCrossAxis.None)
        {
            var (first, second) = PopperEngine.GetAlignmentSides(placement, state.Rects, rtl);
            overflows.Add(overflow[first]);
            overflows.Add(overflow[second]);
        }

        var history = data.Flip?.Overflows ?? [];
        var updated = new List<PlacementOverflow>(1 + history.Count);
        // SetCount sizes the list to the history plus one slot for the current placement, and the
        // span is filled in place.
        CollectionsMarshal.SetCount(updated, 1 + history.Count);
        var span = CollectionsMarshal.AsSpan(updated);
        var i = 0;
        foreach (var entry in history)
        {
            span[i++] = entry;
        }

        span[i] = new PlacementOverflow(placement, [.. overflows]);
        // A positive value means overflow. If every value is at or below zero, or nothing was
        // checked, the placement fits and no FlipData is written.
        if (overflows.All(o => o <= 0))
        {
            return PopperMiddlewareResult.None;
        }

        var index = (data.Flip?.Index ?? 0) + 1;
        if (index < candidates.Count)
        {
            var next = candidates[index];
            // With CrossAxis set to Alignment, a candidate on the other side axis is tried only
            // once every recorded placement on the initial side axis has overflowed its first
            // value.
            if (CrossAxis != FlipCrossAxis.Alignment
                || initialSideAxis == next.SideAxis
                || updated.All(d =>
                    d.Placement.SideAxis != initialSideAxis
                    || (d.Overflows.Count > 0 && d.Overflows[0] > 0)))
            {
                data.Flip = new FlipData(index, updated);
                return new PopperMiddlewareResult { ResetPlacement = next };
            }
        }

        // Out of candidates: among history entries whose first value is not positive, keep the one
        // with the smallest second value. If the first such entry has only one value, it wins
        // outright.
        Placement? resetPlacement = null;
        var minimum = float.PositiveInfinity;
        var hasNonZeroCross = true;
        foreach (var entry in updated)
        {
            if (entry.Overflows.Count == 0 || entry.Overflows[0] > 0)
            {
                continue;
            }

            if (resetPlacement is null)
            {
                resetPlacement = entry.Placement;
                hasNonZeroCross = entry.Overflows.Count > 1;
                minimum = hasNonZeroCross ? entry.Overflows[1] : 0;
            }
            else if (hasNonZeroCross
                     && entry.Overflows.Count >= 2
                     && entry.Overflows[1] < minimum)
            {
                minimum = entry.Overflows[1];
                resetPlacement = entry.Placement;
            }
        }

        if (resetPlacement is null)
        {
            // BestFit sums only the positive overflows, so [10, -5, 3] totals 13, and keeps the
            // lowest total. With perpendicular fallbacks it skips entries that are off the initial
            // side axis unless they lie on Y. InitialPlacement goes back to the start, and any
            // other value chooses nothing.
            switch (FallbackStrategy)
            {
                case FlipFallbackStrategy.BestFit:
                    var least = float.PositiveInfinity;
                    foreach (var entry in updated)
                    {
                        if (perpendicular
                            && entry.Placement.SideAxis != initialSideAxis
                            && entry.Placement.SideAxis != Axis.Y)
                        {
                            continue;
                        }

                        var total = 0f;
                        foreach (var o in entry.Overflows)
                        {
                            if (o > 0)
                            {
                                total += o;
                            }
                        }

                        if (total < least)
                        {
                            least = total;
                            resetPlacement = entry.Placement;
                        }
                    }

                    break;
                case FlipFallbackStrategy.InitialPlacement:
                    resetPlacement = initial;
                    break;
            }
        }

        // A choice equal to the current placement gives no reset.
        return resetPlacement is { } reset && reset != placement
            ? new PopperMiddlewareResult { ResetPlacement = reset }
            : PopperMiddlewareResult.None;
    }
}
