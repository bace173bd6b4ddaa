using System.Runtime.CompilerServices;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;

namespace JalleDor.Render.Raster;

/// <summary>
/// Destination-read analysis of a display list. For every pushed layer it records
/// whether a paint directly inside it reads the destination (so the layer needs a
/// transparent isolation surface), and whether a paint outside any layer does.
/// Perspective layers are never marked; paints inside them mark nothing.
/// </summary>
internal static class LayerIsolation {
    // Nested display lists recurse; the depth bound keeps a pathological nesting
    // cycle from recursing forever.
    private const int MaxDepth = 256;

    public static Summary Analyze(DisplayList list) => Analyze(list, 0);

    /// <summary>
    /// Weak keys mean an entry never keeps its list alive and goes away once the list is collected.
    /// Lookups go by reference, so an equal but distinct list is scanned again.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DisplayList, Summary>
        s_cache = new();

    // Conservative fallback when the depth bound is hit: every group reads as
    // needing isolation and the top level as reading the destination.
    private static readonly Summary s_conservative = new(Array.Empty<bool>(), topLevelReadsDestination: true);

    private static Summary Analyze(DisplayList list, int depth) {
        // Cached for the lifetime of the (immutable) list, so unchanged and
        // nested lists are scanned once and reused.
        if (s_cache.TryGetValue(list, out Summary cached)) return cached;
        // This is checked after the cache lookup, and the conservative result returns before it
        // could be cached. A list first reached too deep can still get its exact summary from a
        // shallower call.
        if (depth >= MaxDepth) return s_conservative;
        Summary summary = Scan(list, depth);
        try {
            // Add throws ArgumentException when another thread stored the same key first.
            s_cache.Add(list, summary);
        } catch (ArgumentException) {
            // Two render threads submitting the same immutable list raced past
            // TryGetValue; both computed identical summaries, so use the
            // winner's.
            if (s_cache.TryGetValue(list, out Summary raced)) return raced;
        }
        return summary;
    }

    /// <summary>
    /// Modes that Blender does not support count as not reading the destination.
    /// </summary>
    private static bool ReadsDestination(BlendMode mode) =>
        mode != BlendMode.SourceOver && Blender.IsSupported(mode);

    private static Summary Scan(DisplayList list, int depth) {
        var needs = new List<bool>();
        // Index into needs of each open group; -1 marks a perspective layer,
        // which is never isolated.
        var open = new Stack<int>();
        bool topLevel = false;

        void Mark() {
            // Only the innermost open group is marked and outer groups stay unmarked. Inside a
            // perspective layer nothing is marked.
            if (open.Count > 0) {
                int depthIndex = open.Peek();
                if (depthIndex >= 0) needs[depthIndex] = true;
            }
            else topLevel = true;
        }

        var reader = list.GetReader();
        while (reader.MoveNext()) {
            switch (reader.Op) {
                case DrawOp.PushLayer:
                    // The mark comes before the push. A layer's own blend mode composites it onto
                    // the enclosing group, so it marks that group, not itself.
                    if (ReadsDestination(reader.Read<PushLayerCmd>().BlendMode)) Mark();
                    // The slot index equals the number of PushLayer ops seen so far, which is the
                    // push-order index Summary uses.
                    open.Push(needs.Count);
                    needs.Add(false);
                    break;
                case DrawOp.PushPerspectiveLayer:
                    if (ReadsDestination(reader.Read<PushPerspectiveLayerCmd>().BlendMode)) Mark();
                    // Perspective layers take no slot in needs, so they do not shift the indices
                    // of later groups.
                    open.Push(-1);
                    break;
                case DrawOp.PopLayer:
                    // A pop with no open group is ignored.
                    if (open.Count > 0) open.Pop();
                    break;

                case DrawOp.DrawDisplayList: {
                    Summary nested = Analyze(
                        reader.GetResource<DisplayList>(reader.Read<DrawDisplayListCmd>().DisplayListRef),
                        depth + 1);
                    // Only the nested list's top-level reads carry over, because its own groups
                    // are indexed in its own summary.
                    if (nested.TopLevelReadsDestination) Mark();
                    break;
                }

                // Paints with a supported blend mode other than source-over read
                // the destination.
                case DrawOp.FillRect:
                    if (ReadsDestination(reader.Read<FillRectCmd>().Paint.BlendMode)) Mark();
                    break;
                case DrawOp.FillRoundRect:
                    if (ReadsDestination(reader.Read<FillRoundRectCmd>().Paint.BlendMode)) Mark();
                    break;
                case DrawOp.StrokeRect:
                    if (ReadsDestination(reader.Read<StrokeRectCmd>().Paint.BlendMode)) Mark();
                    break;
                case DrawOp.StrokeRoundRect:
                    if (ReadsDestination(reader.Read<StrokeRoundRectCmd>().Paint.BlendMode)) Mark();
                    break;
                case DrawOp.DrawLine:
                    if (ReadsDestination(reader.Read<DrawLineCmd>().Paint.BlendMode)) Mark();
                    break;
                case DrawOp.FillPath:
                    if (ReadsDestination(reader.Read<FillPathCmd>().Paint.BlendMode)) Mark();
                    break;
                case DrawOp.StrokePath:
                    if (ReadsDestination(reader.Read<StrokePathCmd>().Paint.BlendMode)) Mark();
                    break;
                case DrawOp.DrawGlyphRun:
                    if (ReadsDestination(reader.Read<DrawGlyphRunCmd>().Paint.BlendMode)) Mark();
                    break;

                default:
                    break;
            }
        }

        return new Summary(needs.ToArray(), topLevel);
    }

    /// <summary>
    /// Per-list destination-read summary. <see cref="NeedsIsolation"/>[d] is true
    /// when a paint inside the d-th pushed layer reads the destination, meaning
    /// that layer must be a transparent isolation surface. Indexed in push order.
    /// </summary>
    internal sealed class Summary {
        public Summary(bool[] needsIsolation, bool topLevelReadsDestination) {
            NeedsIsolation = needsIsolation;
            TopLevelReadsDestination = topLevelReadsDestination;
        }

        /// <summary>
        /// Every caller of a cached summary gets this same array, so it must not be written to.
        /// </summary>
        public bool[] NeedsIsolation { get; }

        /// <summary>True when a paint outside any layer reads the destination.</summary>
        public bool TopLevelReadsDestination { get; }

        /// <summary>True when the group at <paramref name="index"/> must be a
        /// transparent isolation surface; indices outside the summary count as
        /// needing isolation.</summary>
        public bool Needs(int index) =>
            (uint)index >= (uint)NeedsIsolation.Length || NeedsIsolation[index];
    }
}
