using System.Collections.Immutable;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation;

/// <summary>
/// CSS Animations: the resolved form of an <c>@keyframes</c> block.
/// </summary>
/// <remarks>
/// At construction the keyframe groups are ORDERED BY OFFSET and frozen. Blocks sharing an
/// offset keep their source order (the insertion sort is stable).
/// </remarks>
public sealed class CssKeyframes
{
    /// <summary>
    /// Parse diagnostics from every keyframe block are appended to the caller's list.
    /// </summary>
    internal CssKeyframes(CssKeyframesRule rule, List<CssDiagnostic> diagnostics)
    {
        Rule = rule;

        var haul = new List<KeyframeGroup>(rule.Keyframes.Count);
        var props = new HashSet<CssPropertyId>();
        var customs = new HashSet<string>(StringComparer.Ordinal);

        foreach (var kf in rule.Keyframes)
        {
            // Parse the block's declarations in ISOLATION.
            var decls = PropertyDeclarationBlock.Parse(kf.Declarations, diagnostics);

            // Null means the block did not set it. Null also takes part in group matching, so an
            // unset easing only joins another unset easing.
            CssEasingFunction? easing = null;
            CssCompositeOperation? composite = null;
            var filtered = new List<ParsedDeclaration>(decls.Normal.Length);

            for (var i = 0; i < decls.Normal.Length; i++)
            {
                var d = decls.Normal[i];
                // Custom properties skip the animatability check below and are always kept.
                if (d.IsCustom)
                {
                    filtered.Add(d);
                    continue;
                }

                if (d.Id == CssPropertyId.AnimationTimingFunction)
                {
                    // Only the first list entry is used. An empty or differently typed value
                    // leaves the easing unset.
                    if (d.Value is PrecomputedValue<CssList<CssEasingFunction>> l && l.Value.Count > 0)
                        easing = l.Value[0];
                    continue;
                }

                if (d.Id == CssPropertyId.AnimationComposition)
                {
                    if (d.Value is PrecomputedValue<CssList<CssAnimationComposition>> c && c.Value.Count > 0)
                        composite = (CssCompositeOperation)c.Value[0];
                    continue;
                }

                if (CssProperties.Get(d.Id).Animatable == CssAnimatable.No)
                    continue;
                filtered.Add(d);
            }

            // A block with several offsets, such as "0%, 100%", adds the same filtered
            // declarations to a group at each offset.
            foreach (var offset in kf.Offsets)
            {
                // A later block at the same offset with the SAME easing and composite joins the
                // earlier group; its declarations follow the earlier ones, so they win at Seal.
                KeyframeGroup? g = null;
                // A block at an already seen offset but with a different easing or composite gets
                // its own group at that offset.
                for (var i = 0; i < haul.Count; i++)
                {
                    var h = haul[i];
                    if (h.Offset == offset && Equals(h.Easing, easing) && h.Composite == composite)
                    {
                        g = h; break;
                    }
                }

                if (g is null)
                    haul.Add(g = new KeyframeGroup(offset, easing, composite));
                g.Declarations.AddRange(filtered);
            }
        }

        // Stable insertion sort ascending by offset, so equal offsets keep source order.
        var groups = new List<KeyframeGroup>(haul.Count);
        // The strict greater-than keeps equal offsets in arrival order. Offsets 1, 0, 0.5 become
        // 0, 0.5, 1.
        for (var i = 0; i < haul.Count; i++)
        {
            var j = groups.Count;
            while (j > 0 && groups[j - 1].Offset > haul[i].Offset) j--;
            groups.Insert(j, haul[i]);
        }

        // Seal in order: the last declaration wins; the survivors define the property summary.
        foreach (var g in groups)
        {
            // Seal sets the mask bits that Declares reads when the tracks are built below, so it
            // must run first.
            g.Seal();
            foreach (var f in g.Frozen)
            {
                if (f.IsCustom) customs.Add(f.CustomName!);
                else props.Add(f.Id);
            }
        }

        Groups = groups;
        var sortedProps = new List<CssPropertyId>(props);
        // Properties are sorted by enum value. Tracks is built in this same order and relies on
        // it.
        sortedProps.Sort();
        Properties = sortedProps;
        var sortedCustoms = new List<string>(customs);
        sortedCustoms.Sort(StringComparer.Ordinal);
        CustomProperties = sortedCustoms;

        // Per-property tracks. Each track is every group that declares the property, in offset
        // order (the sort above is stable, so two groups at the same offset keep their source
        // order). When the first entry is not at 0 or the last is not at 1, a phantom entry
        // (group -1) is added at that boundary.
        var tracks = new KeyframePropertyTrack[sortedProps.Count];
        // The capacity leaves room for the two phantom entries. The list is reused across
        // properties.
        var frames = new List<KeyframeIntervalEntry>(groups.Count + 2);
        for (var i = 0; i < sortedProps.Count; i++)
        {
            var id = sortedProps[i];
            frames.Clear();
            for (var g = 0; g < groups.Count; g++)
            {
                var group = groups[g];
                if (!group.Declares(id)) continue;
                frames.Add(new KeyframeIntervalEntry(group.Offset, g, group.Easing, group.Composite));
            }
            // Every id here came from a sealed group, so the list is never empty. A property
            // declared only at 0.5 yields entries at 0 (phantom), 0.5 and 1 (phantom).
            if (frames.Count > 0 && frames[0].Offset != 0d)
                frames.Insert(0, new KeyframeIntervalEntry(0d, -1, null, null));
            if (frames.Count > 0 && frames[frames.Count - 1].Offset != 1d)
                frames.Add(new KeyframeIntervalEntry(1d, -1, null, null));
            // The frames are copied out because the list is cleared for the next property.
            tracks[i] = new KeyframePropertyTrack(id, [.. frames]);
        }
        Tracks = tracks;

        // The simple tier: no custom properties, at least one longhand, and EVERY group
        // REPLACES (no composite, or replace).
        var simple = customs.Count == 0 && sortedProps.Count > 0;
        for (var g = 0; simple && g < groups.Count; g++)
            if (groups[g].Composite is { } c && c != CssCompositeOperation.Replace) simple = false;
        IsSimpleReplace = simple;

        // The fast lane is a STRICTER subset of the simple tier: only opacity and transform.
        var fast = simple;
        for (var t = 0; fast && t < sortedProps.Count; t++)
            switch (sortedProps[t])
            {
                case CssPropertyId.Opacity:
                case CssPropertyId.Transform:
                    break;
                default:
                    fast = false;
                    break;
            }
        IsFastComposited = fast;
    }

    /// <summary>True when the per-element value bake may use the table-replace (simple) tier.</summary>
    internal bool IsSimpleReplace { get; }

    /// <summary>True when the set is in the simple tier and animates only opacity and transform.</summary>
    internal bool IsFastComposited { get; }

    /// <summary>The source rule, with its keyframe blocks intact and offsets unsorted.</summary>
    public CssKeyframesRule Rule { get; }

    /// <summary><c>@keyframes</c> name, as written in the source (custom names are case-
    /// sensitive, so no case folding).</summary>
    public string Name => Rule.Name;

    /// <summary>The standard longhands animated anywhere in the set, in ordinal order — the
    /// per-element fold's interpolation working set.</summary>
    public IReadOnlyList<CssPropertyId> Properties { get; }

    /// <summary>The custom properties animated anywhere in the set, in ordinal order.</summary>
    public IReadOnlyList<string> CustomProperties { get; }

    internal IReadOnlyList<KeyframeGroup> Groups { get; }

    /// <summary>Per-property timing lanes, index-aligned with <see cref="Properties"/>.</summary>
    internal KeyframePropertyTrack[] Tracks { get; }
}
