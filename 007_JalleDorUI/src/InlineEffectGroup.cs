using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// A decorating inline element within a contiguous run of text that carries
/// an effect, and the labels enacting it — which segments, which
/// decorations, which subtrees of the run's atomic boxes. A connecting join
/// is one way in which a decorating element carries an effect too.<br/>
/// <see cref="Start"/>..<see cref="End"/> is the span of descendants of
/// <see cref="Element"/> laid out in that run — empty when its whole
/// content is atomic boxes, which sit in tree order — and
/// <see cref="DecoStart"/>..<see cref="DecoEnd"/> the part of
/// <see cref="InlineDecoration"/>s in a layout, whose element chains
/// may begin earlier in the run than the layout's break interior.<br/>
/// The atomic range is maintained independently of whether the element
/// carries an effect, so a group contained in another's atomic region is
/// cut on the containing subtree alone.
/// </summary>
internal readonly struct InlineEffectGroup {
    public readonly Element Element;
    public readonly int Parent;
    public readonly int Start, End;
    public readonly int DecoStart, DecoEnd;
    public readonly int AtomicStart, AtomicEnd;
    public readonly float Opacity;
    public readonly BlendMode Blend;
    /// <summary>
    /// Same compares Filter with object.Equals, so two null filters count as the same.
    /// </summary>
    public readonly Filter? Filter;

    public InlineEffectGroup(Element element, int parent, int start, int end,
            int decoStart, int decoEnd, int atomicStart, int atomicEnd,
            float opacity, BlendMode blend, Filter? filter) {
        Element = element; Parent = parent;
        Start = start; End = end;
        DecoStart = decoStart; DecoEnd = decoEnd;
        AtomicStart = atomicStart; AtomicEnd = atomicEnd;
        Opacity = opacity; Blend = blend; Filter = filter;
    }

    /// <summary>Value equality over every field, for an interior of value-equal decorations to reuse its enactment.</summary>
    public bool Same(in InlineEffectGroup o) =>
            Element == o.Element && Parent == o.Parent
            && Start == o.Start && End == o.End
            && DecoStart == o.DecoStart && DecoEnd == o.DecoEnd
            && AtomicStart == o.AtomicStart && AtomicEnd == o.AtomicEnd
            && Opacity.Equals(o.Opacity) && Blend == o.Blend
            && Equals(Filter, o.Filter);
}

/// <summary>
/// The effect enactment of one interior: the groups, the layout content
/// offsets at which a segment begins an effect region, and the per-segment
/// and per-decoration labels pointing where each effect begins and ends —
/// which of the element's fragments in a segment a label belongs to is
/// decided while painting.
/// </summary>
internal sealed class InlineEffects {
    public readonly InlineEffectGroup[] Groups;
    public readonly int[] Breaks;
    public readonly int[] SegmentLabels;
    public readonly int[] DecoLabels;
    public readonly int[] AtomicLabels;
    public readonly bool HasFilter;

    public InlineEffects(InlineEffectGroup[] groups, int[] breaks,
            int[] segmentLabels, int[] decoLabels, int[] atomicLabels, bool hasFilter) {
        Groups = groups; Breaks = breaks;
        SegmentLabels = segmentLabels; DecoLabels = decoLabels;
        AtomicLabels = atomicLabels; HasFilter = hasFilter;
    }

    /// <summary>
    /// Whether another interior encloses the same groups, so its
    /// enactment — per decoration by reference, per glyph otherwise —
    /// may be adopted rather than rebuilt.
    /// </summary>
    public bool Same(InlineEffects? o) {
        // Only the groups are compared, position by position. Breaks and the label arrays take no
        // part, and a different group count or order rejects reuse.
        if (o is null || o.Groups.Length != Groups.Length) return false;
        for (int i = 0; i < Groups.Length; i++) {
            if (!Groups[i].Same(o.Groups[i])) return false;
        }
        return true;
    }
}
