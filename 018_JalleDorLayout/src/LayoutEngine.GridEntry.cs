/*
 * Entry point for grid layout, plus pooling of scratch storage. GItem and GTrack arrays and
 * GridAxis objects are taken from stacks instead of being allocated per layout. A set of shared
 * index, key, capacity, weight and order arrays grows on demand.
 */
using System;

namespace JalleDor.Layout
{
    // ═════════════════════════════════════════════════════════════════════
    // CSS Grid Layout (§11)
    // ═════════════════════════════════════════════════════════════════════

    public sealed partial class LayoutEngine
    {
        // ── Scratch allocation ───────────────────────────────────────────

        private GItem[] RentGItems(int n)
        {
            // A pooled array is taken whatever its size; one that is too small is replaced by a
            // new array of at least double its length.
            var a = _gItemPool.Count > 0 ? _gItemPool.Pop()
                : new GItem[Math.Max(n, 8)];
            if (a.Length < n) a = new GItem[Math.Max(n, a.Length * 2)];
            return a;
        }

        private GTrack[] RentGTracks(int n)
        {
            var a = _gTrackPool.Count > 0 ? _gTrackPool.Pop()
                : new GTrack[Math.Max(n, 8)];
            if (a.Length < n) a = new GTrack[Math.Max(n, a.Length * 2)];
            // Track arrays are cleared over the first n entries, so reused tracks start from
            // default values; item arrays are not cleared.
            Array.Clear(a, 0, n);
            return a;
        }
        private void ReturnGTracks(GTrack[] a) { if (a != null) _gTrackPool.Push(a); }

        private GridAxis RentAxis()
        {
            var a = _gAxisPool.Count > 0 ? _gAxisPool.Pop() : new GridAxis();
            // Reset before reuse so no state carries over from an earlier layout.
            a.Reset();
            return a;
        }

        private void EnsureScratch(int n)
        {
            // All five scratch arrays grow together, sized by _gIdx, and their contents are not
            // kept.
            if (_gIdx.Length >= n) return;
            int s = Math.Max(n, _gIdx.Length * 2);
            _gIdx = new int[s]; _gKeys = new float[s];
            _gCap = new float[s]; _gWeight = new float[s]; _gOrd = new int[s];
        }

        // ═════════════════════════════════════════════════════════════════
        // Grid container
        // ═════════════════════════════════════════════════════════════════

        private LayoutOutput ComputeGrid(LayoutNode node, in LayoutInput input)
            => ComputeGridCore(node, in input, null, null);

        // ═════════════════════════════════════════════════════════════════
        // Grid container and subgrid tests
        // ═════════════════════════════════════════════════════════════════

        private static bool IsGridContainer(LayoutNode n) =>
            n.Measure == null && n.Style.Display is Display.Grid or Display.InlineGrid;

        /// <summary>
        /// A subgrid axis requires the node itself to be a grid container without a measure
        /// function.
        /// </summary>
        private static bool IsSubgridCol(LayoutNode n) =>
            IsGridContainer(n) && n.Style.GridTemplateColumns is { IsSubgrid: true };
        private static bool IsSubgridRow(LayoutNode n) =>
            IsGridContainer(n) && n.Style.GridTemplateRows is { IsSubgrid: true };
    }
}
