/*
 * Works out the collapsed table borders for a table grid and publishes them on the table node, and
 * also holds the pooled scratch storage and private record types used by flex, grid and table
 * layout. ResolveCollapsedBorders builds a slot map of which cell covers each grid position and
 * picks a winning segment for every horizontal and vertical border line through BorderCandidate.
 * It then gives each cell and the table half of the widest segment on each edge.
 * StoreCollapsedBorders copies those segments, plus the line positions taken from
 * ColX/ColW/RowY/RowH, into the table's TableCollapsedBorders, so it reads results that the
 * resolve pass and track placement leave in the TableGrid. GridAxis and GridOccupancy serve grid
 * track naming and dense auto-placement, and TableGrid holds the per-table tracks, cells and
 * border scratch.
 */
using System;
using System.Collections.Generic;
using JalleDor.Foundation;
using JalleDor.Layout;
using JalleDor.Text;

namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{
    /// <summary>
    /// Returns false only when the grid has more slots than MaxCollapsedSlots, leaving g untouched;
    /// otherwise it fills g's border data and returns true. lsI and rsI map logical start and end
    /// to physical sides, so in RTL a column's start border is read from its Right side.
    /// </summary>
    private bool ResolveCollapsedBorders(LayoutNode table, TableGrid g, bool rtl)
    {
        int R = g.RowCount, C = g.NCols;
        // The long product keeps a very large row-by-column count from overflowing int before the
        // limit check.
        if ((long)R * C > MaxCollapsedSlots) return false;
        var lsI = rtl ? TableBorderSide.Right : TableBorderSide.Left;
        var rsI = rtl ? TableBorderSide.Left : TableBorderSide.Right;
        float maxW = 0f;

        // With no rows or no columns there are no segments: the table keeps half of its own border
        // widths, the segment arrays are zeroed and every cell gets a zero collapsed border.
        if (R == 0 || C == 0)
        {
            BoxEdges tb = ResolveBorder(table.Style);
            g.CollapsedTableBorder = new BoxEdges(tb.Left / 2f, tb.Top / 2f, tb.Right / 2f, tb.Bottom / 2f);
            g.CollapsedMaxWidth = 0f;
            if (g.HSeg.Length > 0) Array.Clear(g.HSeg, 0, g.HSeg.Length);
            if (g.VSeg.Length > 0) Array.Clear(g.VSeg, 0, g.VSeg.Length);
            for (int i = 0; i < g.CellCount; i++)
            {
                LayoutNode n = g.Cells[i].Node;
                var z = default(BoxEdges);
                SetCollapsedBorder(n, in z);
            }
            return true;
        }

        int total = R * C;
        // Slot grows by doubling and is then fully overwritten, so stale contents from a pooled
        // grid never matter.
        if (g.Slot.Length < total) g.Slot = new int[Math.Max(total, g.Slot.Length * 2)];
        int[] slot = g.Slot;
        // Slot holds the index of the cell covering each row-major position, or -1 for an empty
        // position; when cells overlap, the first cell in order keeps the position. A RowSpan of 0
        // counts as 1 and spans are clipped to the grid, so a cell at row 1 with RowSpan 3 in a
        // 2-row grid covers only row 1.
        for (int i = 0; i < total; i++) slot[i] = -1;
        for (int c = 0; c < g.CellCount; c++)
        {
            ref TCell tc = ref g.Cells[c];
            int r1 = Math.Min(R, tc.Row + Math.Max(1, tc.RowSpan));
            int c1 = Math.Min(C, tc.Col + tc.ColSpan);
            for (int r = tc.Row; r < r1; r++)
                for (int cc = tc.Col; cc < c1; cc++)
                    if (slot[r * C + cc] < 0) slot[r * C + cc] = c;
        }

        // Track-level owners: which `<col>` node covers a column, and which `<colgroup>`.
        for (int i = 0; i < C; i++) g.ColNodeOf[i] = g.ColGroupOf[i] = -1;
        // Each column or column-group node marks its columns Start..Start+Span, clipped to C; a
        // later node of the same kind overwrites an earlier one for a shared column.
        for (int i = 0; i < g.ColNodeCount; i++)
        {
            ref TColNode N = ref g.ColNodes[i];
            bool isGroup = N.Node.Style.Display == Display.TableColumnGroup;
            for (int cc = N.Start; cc < N.Start + N.Span && cc < C; cc++)
            {
                if (isGroup) g.ColGroupOf[cc] = i;
                else g.ColNodeOf[cc] = i;
            }
        }

        // H stores R+1 border rows of C segments each, indexed br*C+c, and V stores C+1 border
        // columns of R segments, indexed bc*R+r; for R=2 and C=3 that is 9 and 8 segments.
        int hLen = (R + 1) * C, vLen = (C + 1) * R;
        if (g.HSeg.Length < hLen) g.HSeg = new CollapsedBorderSegment[Math.Max(hLen, g.HSeg.Length * 2)];
        if (g.VSeg.Length < vLen) g.VSeg = new CollapsedBorderSegment[Math.Max(vLen, g.VSeg.Length * 2)];
        CollapsedBorderSegment[] H = g.HSeg, V = g.VSeg;

        // Vertical borders: between cell columns on a row, plus the table's own left/right.
        for (int bc = 0; bc <= C; bc++)
        {
            // A column-group border only competes where the line actually separates two different
            // groups (cgL != cgR), so lines inside one group ignore it.
            int cgL = bc > 0 ? g.ColGroupOf[bc - 1] : -1, cgR = bc < C ? g.ColGroupOf[bc] : -1;
            for (int r = 0; r < R; r++)
            {
                int iL = bc > 0 ? slot[r * C + (bc - 1)] : -1, iR = bc < C ? slot[r * C + bc] : -1;
                // The same cell on both sides means a column-spanning cell crosses this line, so
                // the segment is emptied and skipped.
                if (iL >= 0 && iL == iR) { V[bc * R + r] = default(CollapsedBorderSegment); continue; }
                var cand = default(BorderCandidate);
                // A later candidate replaces the current best only when
                // CollapsedBorderSegment.Beats prefers it, so the first candidate considered is
                // kept on anything Beats does not rank higher.
                if (iL >= 0) cand.Consider(g.Cells[iL].Node, rsI, TableBorderOrigin.Cell);
                if (iR >= 0) cand.Consider(g.Cells[iR].Node, lsI, TableBorderOrigin.Cell);
                // Row and row-group borders take part only on the table's outer vertical lines.
                if (bc == 0 || bc == C)
                {
                    TableBorderSide side = bc == 0 ? lsI : rsI;
                    cand.Consider(g.Rows[r].Node, side, TableBorderOrigin.Row);
                    cand.Consider(g.Groups[g.Rows[r].Group].Node, side, TableBorderOrigin.RowGroup);
                }
                // Column nodes compete on both sides of every vertical line, using their end side
                // on the left of the line and their start side on the right.
                if (bc > 0 && g.ColNodeOf[bc - 1] >= 0) cand.Consider(g.ColNodes[g.ColNodeOf[bc - 1]].Node, rsI, TableBorderOrigin.Column);
                if (bc < C && g.ColNodeOf[bc] >= 0) cand.Consider(g.ColNodes[g.ColNodeOf[bc]].Node, lsI, TableBorderOrigin.Column);
                if (cgL >= 0 && cgL != cgR) cand.Consider(g.ColNodes[cgL].Node, rsI, TableBorderOrigin.ColumnGroup);
                if (cgR >= 0 && cgL != cgR) cand.Consider(g.ColNodes[cgR].Node, lsI, TableBorderOrigin.ColumnGroup);
                if (bc == 0) cand.Consider(table, lsI, TableBorderOrigin.Table);
                if (bc == C) cand.Consider(table, rsI, TableBorderOrigin.Table);
                // A Hidden style from any candidate yields a zero-width hidden segment; with no
                // candidates at all, the default segment is stored.
                var res = cand.Result;
                V[bc * R + r] = res;
                if (res.Width > maxW) maxW = res.Width;
            }
        }

        // Horizontal borders: between cell rows, plus the table's own top/bottom.
        for (int br = 0; br <= R; br++)
        {
            // Row-group borders only take part at group boundaries: gAbove is set only when row
            // br-1 is the last row of its group, and gBelow only when row br is the first.
            // Consider ignores a null node.
            LayoutNode gAbove = null, gBelow = null;
            if (br > 0) { ref TGroup G = ref g.Groups[g.Rows[br - 1].Group]; if (G.First + G.Count - 1 == br - 1) gAbove = G.Node; }
            if (br < R) { ref TGroup G = ref g.Groups[g.Rows[br].Group]; if (G.First == br) gBelow = G.Node; }
            for (int c = 0; c < C; c++)
            {
                // Equal cell indices above and below mean a row-spanning cell crosses this line,
                // so no border is drawn there.
                int iA = br > 0 ? slot[(br - 1) * C + c] : -1, iB = br < R ? slot[br * C + c] : -1;
                if (iA >= 0 && iA == iB) { H[br * C + c] = default(CollapsedBorderSegment); continue; }
                var cand = default(BorderCandidate);
                if (iA >= 0) cand.Consider(g.Cells[iA].Node, TableBorderSide.Bottom, TableBorderOrigin.Cell);
                if (iB >= 0) cand.Consider(g.Cells[iB].Node, TableBorderSide.Top, TableBorderOrigin.Cell);
                if (br > 0) cand.Consider(g.Rows[br - 1].Node, TableBorderSide.Bottom, TableBorderOrigin.Row);
                if (br < R) cand.Consider(g.Rows[br].Node, TableBorderSide.Top, TableBorderOrigin.Row);
                cand.Consider(gAbove, TableBorderSide.Bottom, TableBorderOrigin.RowGroup);
                cand.Consider(gBelow, TableBorderSide.Top, TableBorderOrigin.RowGroup);
                // Only the table's top and bottom lines take borders from column nodes, column
                // groups and the table itself.
                if (br == 0 || br == R)
                {
                    TableBorderSide side = br == 0 ? TableBorderSide.Top : TableBorderSide.Bottom;
                    if (g.ColNodeOf[c] >= 0) cand.Consider(g.ColNodes[g.ColNodeOf[c]].Node, side, TableBorderOrigin.Column);
                    if (g.ColGroupOf[c] >= 0) cand.Consider(g.ColNodes[g.ColGroupOf[c]].Node, side, TableBorderOrigin.ColumnGroup);
                    cand.Consider(table, side, TableBorderOrigin.Table);
                }
                var res = cand.Result;
                H[br * C + c] = res;
                if (res.Width > maxW) maxW = res.Width;
            }
        }
        g.CollapsedMaxWidth = maxW;

        // Per-cell allocation: half of the widest segment on each of the cell's edges.
        for (int c = 0; c < g.CellCount; c++)
        {
            // Each cell edge takes the widest segment along it and keeps half, since the neighbour
            // on the other side of the line gets the other half. With top segments of 2 and 4
            // under a two-column cell, tw is 4 and the top edge is 2.
            ref TCell tc = ref g.Cells[c];
            int r0 = tc.Row, r1 = Math.Min(R, tc.Row + Math.Max(1, tc.RowSpan));
            int c0 = tc.Col, c1 = Math.Min(C, tc.Col + tc.ColSpan);
            float lw = 0f, rw = 0f, tw = 0f, bw = 0f;
            for (int cc = c0; cc < c1; cc++)
            {
                // r1 is the border row just below the cell's last row; it is at most R, and H has
                // R+1 border rows, so the index stays in range.
                tw = Math.Max(tw, H[r0 * C + cc].Width);
                bw = Math.Max(bw, H[r1 * C + cc].Width);
            }
            for (int r = r0; r < r1; r++)
            {
                lw = Math.Max(lw, V[c0 * R + r].Width);
                rw = Math.Max(rw, V[c1 * R + r].Width);
            }
            // V lines follow logical column order, so in RTL the line after the cell (c1) is
            // physically on its left; startW and endW therefore hold the physical left and right
            // widths in BoxEdges' left, top, right, bottom order.
            float startW = rtl ? rw : lw, endW = rtl ? lw : rw;
            LayoutNode n = tc.Node;
            var edges = new BoxEdges(startW / 2f, tw / 2f, endW / 2f, bw / 2f);
            SetCollapsedBorder(n, in edges);
        }

        // Table-level half-widths, taken from the outermost segments of the grid.
        float endL = 0f, endR = 0f;
        // endL and endR carry the widest top and bottom segments across all columns, taken from
        // the first and last border rows of H.
        for (int cc = 0; cc < C; cc++) { endL = Math.Max(endL, H[cc].Width); endR = Math.Max(endR, H[R * C + cc].Width); }
        // The table's side widths come from the row-0 segments of the first and last vertical
        // lines only.
        float tStart = V[0].Width, tEnd = V[C * R].Width;
        g.CollapsedTableBorder = new BoxEdges((rtl ? tEnd : tStart) / 2f, endL / 2f, (rtl ? tStart : tEnd) / 2f, endR / 2f);
        return true;
    }

    // Publish the collapsed-border grid through the public segment APIs. Edge column/row lines
    // use the same direction sign as the placed cell content (RTL: line at `ColX+ColW`), per
    // <https://w3c.github.io/csswg-drafts/css-tables-3/#border-conflict-resolution>.
    private static void StoreCollapsedBorders(LayoutNode table, TableGrid g, bool rtl)
    {
        // Line positions and segments go into the table's lazily created TableCollapsedBorders.
        // Arrays are reallocated only when their length changes, and _snapValid is reset on every
        // call.
        int R = g.RowCount;
        int C = g.NCols;
        TableCollapsedBorders cb = table._collapsedBorders ?? (table._collapsedBorders = new TableCollapsedBorders());
        cb._rows = R;
        cb._cols = C;
        cb._maxWidth = g.CollapsedMaxWidth;
        cb._snapValid = false;
        int lineCols = C > 0 ? C + 1 : 0, lineRows = R > 0 ? R + 1 : 0;
        if (cb._colLines.Length != lineCols) cb._colLines = new float[lineCols];
        if (cb._rowLines.Length != lineRows) cb._rowLines = new float[lineRows];
        for (int i = 0; i < C; i++) cb._colLines[i] = rtl ? g.ColX[i] + g.ColW[i] : g.ColX[i];
        if (C > 0) cb._colLines[C] = rtl ? g.ColX[C - 1] : g.ColX[C - 1] + g.ColW[C - 1];
        for (int i = 0; i < R; i++) cb._rowLines[i] = g.RowY[i];
        // The closing row line is the bottom of the last row, giving R+1 lines in all.
        if (R > 0) cb._rowLines[R] = g.RowY[R - 1] + g.RowH[R - 1];
        // The segment counts match the H and V layouts from ResolveCollapsedBorders and drop to
        // zero when either axis is empty. Only the leading entries are copied because pooled HSeg
        // and VSeg may be longer.
        int hLen = R > 0 && C > 0 ? (R + 1) * C : 0, vLen = R > 0 && C > 0 ? (C + 1) * R : 0;
        if (cb._h.Length != hLen) cb._h = new CollapsedBorderSegment[hLen];
        if (cb._v.Length != vLen) cb._v = new CollapsedBorderSegment[vLen];
        Array.Copy(g.HSeg, cb._h, hLen);
        Array.Copy(g.VSeg, cb._v, vLen);
    }

    private float _viewportW = float.NaN;
    private float _viewportH = float.NaN;

    public bool RecordUsedTracks { get; set; } = true;
    /// <summary>
    /// Reusable scratch collections and arrays, kept across layout calls on this engine so repeated
    /// layouts can reuse them.
    /// </summary>
    private readonly Stack<List<LayoutNode>> _listPool = new();
    private readonly Stack<LayoutNode> _hideStack = new();
    private readonly Stack<FlexItem[]> _itemPool = new();
    private readonly Stack<FlexLine[]> _linePool = new();
    private readonly Stack<GItem[]> _gItemPool = new();
    private readonly Stack<GTrack[]> _gTrackPool = new();
    private readonly Stack<GridAxis> _gAxisPool = new();
    private readonly Stack<GridOccupancy> _gOccPool = new();
    private readonly List<int> _gScratchLines = new();
    private int[] _gIdx = new int[16];
    private float[] _gKeys = new float[16];
    private float[] _gCap = new float[16], _gWeight = new float[16];
    private int[] _gOrd = new int[16];
    private readonly List<int> _gTouched = new();
    private readonly Stack<InlineLayoutContext> _inlineContexts = new();
    private readonly Stack<TableGrid> _tablePool = new();

    /// <summary>
    /// One resolved track of a grid container's axis (a CSS grid row or column track).
    /// </summary>
    private struct GTrack
    {
        public GridTrackSize Fn;
        public bool Collapsed;
        public bool AutoFit;
        public byte MinK, MaxK;
        public float MinV, MaxV;
        public float Flex;
        public float Base, Limit, Planned, Inc;
        public bool InfGrow;
        public bool Touched;
        public bool Inflexible;
        public float Pos;                                 // track position along its axis
        /// <summary>
        /// End is Pos plus Base, so it is only meaningful once both the track position and its base
        /// size have been set.
        /// </summary>
        public float End => Pos + Base;
    }

    private sealed class SubgridAxisData
    {
        public int Count;
        public GTrack[] Tracks = Array.Empty<GTrack>();
        public GridAxis ParentAxis;
        public int ParentStart;
        public float Gap;
    }
    // One grid axis: track sizes in declared order, the named-line map, and the implicit-track
    // sizing functions. The columns and rows axes share this class; `IsRow` only matters for
    // the area-name lookups, which read different edges depending on the axis.
    private sealed class GridAxis
    {
        public readonly List<GridTrackSize> Sizes = new();
        public readonly List<bool> AutoFit = new();
        public int Explicit;
        public bool IsSubgrid;
        public GridTrackSize[] Auto = Array.Empty<GridTrackSize>();
        public Dictionary<string, List<int>> Names;
        public int NameCount;
        public GridAreas Areas;
        public bool IsRow;
        public int Min, Max;

        /// <summary>
        /// Auto, IsRow, Min and Max are left as they are, so a reused axis keeps them until the
        /// caller assigns new values.
        /// </summary>
        public void Reset()
        {
            Sizes.Clear();
            AutoFit.Clear();
            Explicit = 0;
            IsSubgrid = false;
            Names?.Clear();   // keep the dictionary, so a pooled engine allocates it at most once
            NameCount = 0;
            Areas = null;
        }

        /// <summary>
        /// Keeps each name's line list ascending and free of duplicates; NameCount counts recorded
        /// entries, and once it reaches MaxRecordedLineNames every later name is dropped. Adding 3
        /// to {2,5} inserts at ~BinarySearch = 1, giving {2,3,5}, while adding 5 again is ignored.
        /// </summary>
        public void AddName(string name, int line)
        {
            if (NameCount >= MaxRecordedLineNames) return;
            Names ??= new Dictionary<string, List<int>>(StringComparer.Ordinal);
            if (!Names.TryGetValue(name, out List<int> list)) Names[name] = list = new List<int>();
            if (list.Count == 0 || list[^1] < line) { list.Add(line); NameCount++; return; }
            if (list[^1] is var last && last != line)
            {
                int at = list.BinarySearch(line);
                if (at < 0) { list.Insert(~at, line); NameCount++; }
            }
        }

        // Grid lines a name resolves to here: an explicit `grid-template-areas` name (`foo-start`/
        // `foo-end`) as well as any `[name]`, since the start/end lines themselves carry the
        // corresponding implicit name (https://w3c.github.io/csswg-drafts/css-grid-2/#grid-areas).
        public List<int> Lines(string name, List<int> scratch)
        {
            // Without a matching area line, the stored list itself is returned, not a copy, and
            // may be null. When an area line applies, the explicit lines are merged into scratch
            // in sorted order: foo-start at {1,4} plus an area start at 2 gives {1,2,4}.
            List<int> explicitN = null;
            Names?.TryGetValue(name, out explicitN);
            int area = -1;
            if (Areas is not null)
            {
                bool start = name.EndsWith("-start", StringComparison.Ordinal);
                bool end = !start && name.EndsWith("-end", StringComparison.Ordinal);
                if (start || end)
                {
                    // Strips the 6-character "-start" or 4-character "-end" suffix to get the area
                    // name.
                    string actualName = name[..^(start ? 6 : 4)];
                    if (Areas.TryFind(actualName, out GridArea a))
                        area = IsRow ? (start ? a.RowStart : a.RowEnd) : (start ? a.ColumnStart : a.ColumnEnd);
                }
            }
            if (area < 0) return explicitN;       // may be null
            scratch.Clear();
            if (explicitN is not null) scratch.AddRange(explicitN);
            int at = scratch.BinarySearch(area);
            if (at < 0) scratch.Insert(~at, area);
            return scratch;
        }

        /// <summary>
        /// Explicit indices return their declared size and empty Auto gives GridTrackSize.Auto;
        /// otherwise Auto repeats forward past the explicit tracks and backward before index 0.
        /// With three Auto entries and two Sizes, index 5 maps to Auto[0], index -1 to Auto[2],
        /// index -3 to Auto[0] and index -4 to Auto[2].
        /// </summary>
        public GridTrackSize SizeOf(int line)
        {
            if (line >= 0 && line < Sizes.Count) return Sizes[line];
            int n = Auto.Length;
            if (n == 0) return GridTrackSize.Auto;
            if (line >= Sizes.Count) return Auto[(line - Sizes.Count) % n];
            int k = -line;
            return Auto[(n - k % n) % n];
        }
    }

    // Per-band coverage for the dense placer (https://w3c.github.io/csswg-drafts/css-grid-2/#auto-placement-algo).
    // For every major-axis band the covered minor ranges are kept as a run list, so a target
    // rectangle's collision scan and a "band completely full" probe walk runs rather than cells.
    private sealed class GridOccupancy
    {
        /// <summary>
        /// _starts is sorted, and band i spans majors from _starts[i] up to _starts[i+1], the last
        /// band having no end. Each band list holds half-open minor runs as unsorted, possibly
        /// overlapping n0,n1 pairs.
        /// </summary>
        private readonly List<int> _starts = new();
        private readonly List<List<int>> _bands = new();
        private readonly Stack<List<int>> _free = new();
        private readonly List<long> _sortScratch = new();

        public void Reset()
        {
            // Reset must run before first use: it installs the band starting at int.MinValue that
            // Find depends on, and recycles the old band lists through _free.
            foreach (List<int> band in _bands) { band.Clear(); _free.Push(band); }
            _bands.Clear();
            _starts.Clear();
            _starts.Add(int.MinValue);
            _bands.Add(Rent());
        }

        private List<int> Rent() => _free.Count > 0 ? _free.Pop() : new List<int>();
        /// <summary>
        /// Binary search for the last band whose start is at most major; the upward-rounded
        /// midpoint keeps the loop moving when hi is lo+1, and the int.MinValue band guarantees a
        /// valid answer.
        /// </summary>
        private int Find(int major)
        {
            int lo = 0, hi = _starts.Count - 1;
            while (lo < hi) { int mid = (lo + hi + 1) >> 1; if (_starts[mid] <= major) lo = mid; else hi = mid - 1; }
            return lo;
        }

        /// <summary>
        /// Makes major a band boundary by copying the containing band's runs into a new band that
        /// starts there, and returns that band's index. With starts {MinValue, 3}, Split(5) gives
        /// {MinValue, 3, 5} and returns 2.
        /// </summary>
        private int Split(int major)
        {
            int i = Find(major);
            if (_starts[i] == major) return i;
            List<int> copy = Rent();
            copy.AddRange(_bands[i]);
            _starts.Insert(i + 1, major);
            _bands.Insert(i + 1, copy);
            return i + 1;
        }

        /// <summary>
        /// After both splits, bands a..b-1 cover exactly [m0, m1). When m1 &gt; m0, Split(m1)
        /// inserts only after index a, so a stays valid.
        /// </summary>
        public void Add(int m0, int m1, int n0, int n1)
        {
            int a = Split(m0), b = Split(m1);
            for (int k = a; k < b; k++) { _bands[k].Add(n0); _bands[k].Add(n1); }
        }

        // First position at/after `from` that is not completely covered over [n0, n1).
        public int SkipFull(int from, int n0, int n1)
        {
            // Returns the first position at or after from whose band leaves part of [n0, n1)
            // uncovered. If the final, unbounded band is also full, its start (or from) is
            // returned anyway.
            for (int i = Find(from); i < _starts.Count; i++)
            {
                if (!Covers(_bands[i], n0, n1)) return Math.Max(from, _starts[i]);
                if (i + 1 >= _starts.Count) return Math.Max(from, _starts[i]);
                from = _starts[i + 1];
            }
            return from;
        }

        /// <summary>
        /// An empty minor range counts as covered. Overlapping runs are packed with the start in
        /// the high 32 bits so sorting orders them by start, and a sweep then extends the reach:
        /// [0,2),[1,3),[3,5) covers [0,4), while [0,2),[3,4) leaves a gap at 2.
        /// </summary>
        private bool Covers(List<int> b, int n0, int n1)
        {
            if (b.Count == 0 || n1 <= n0) return n1 <= n0;
            var runs = _sortScratch;
            runs.Clear();
            for (int i = 0; i < b.Count; i += 2) if (b[i + 1] > n0 && b[i] < n1) runs.Add(((long)b[i] << 32) | (uint)b[i + 1]);
            runs.Sort();
            long reach = n0;
            foreach (long k in runs)
            {
                int s = (int)(k >> 32), e = (int)(uint)k;
                if (s > reach) return false;
                if (e > reach) reach = e;
                if (reach >= n1) return true;
            }
            return reach >= n1;
        }

        // Largest overlapping run end over [n0, n1) on bands in [m0, m1); nextMajor is raised to the
        // start of the band after each band with an overlap.
        public int Collide(int m0, int m1, int n0, int n1, out int nextMajor)
        {
            int e = int.MinValue;
            nextMajor = int.MinValue;
            for (int i = Find(m0); i < _starts.Count && _starts[i] < m1; i++)
            {
                List<int> b = _bands[i];
                bool hit = false;
                for (int k = 0; k < b.Count; k += 2)
                    if (b[k] < n1 && b[k + 1] > n0) { if (b[k + 1] > e) e = b[k + 1]; hit = true; }
                if (hit) nextMajor = Math.Max(nextMajor, i + 1 < _starts.Count ? _starts[i + 1] : int.MaxValue);
            }
            return e;
        }
    }

    // The resolved `<table>` grid: the placed-cell descriptors, the track metrics and the
    // collapsed-border scratch.
    private sealed class TableGrid
    {
        /// <summary>
        /// Cells, Rows, Groups and ColNodes grow by doubling and are valid only up to their counts.
        /// The column arrays are indexed by column and sized by EnsureCols; the row arrays are
        /// indexed by row and sized by EnsureRowArrays.
        /// </summary>
        public TCell[] Cells = new TCell[16];
        public int CellCount;
        public TRow[] Rows = new TRow[8];
        public int RowCount;
        public TGroup[] Groups = new TGroup[4];
        public int GroupCount;
        public TColNode[] ColNodes = new TColNode[4];
        public int ColNodeCount;
        public int NCols;
        public int VisibleCols;
        public int VisibleRows;
        public bool AnyColCollapsed;
        public bool AnyRowCollapsed;
        public int[] Occ = new int[16];
        public float[] ColMin = new float[16], ColMax = new float[16], ColPct = new float[16], ColW = new float[16], ColX = new float[16];
        public float[] ColSpec = new float[16];
        public bool[] ColFixed = new bool[16];
        public float[] RowH = new float[8], RowY = new float[8], RowB = new float[8], RowD = new float[8];
        public bool[] RowHasB = new bool[8];
        public bool[] ColCollapsed = new bool[16];
        public bool[] RowCollapsed = new bool[8];
        public float CollapsedMaxWidth;
        public BoxEdges CollapsedTableBorder;
        public int[] Slot = Array.Empty<int>();
        public int[] ColNodeOf = new int[16], ColGroupOf = new int[16];
        public CollapsedBorderSegment[] HSeg = Array.Empty<CollapsedBorderSegment>(), VSeg = Array.Empty<CollapsedBorderSegment>();
        public readonly List<LayoutNode> OutOfFlow = new();
        public readonly List<LayoutNode> Captions = new();

        /// <summary>
        /// Node references are nulled so a pooled grid holds no nodes; other element fields and
        /// arrays such as Slot and ColNodeOf keep old values until they are rewritten.
        /// </summary>
        public void Reset()
        {
            for (int i = 0; i < CellCount; i++) Cells[i].Node = null;
            for (int i = 0; i < RowCount; i++) Rows[i].Node = null;
            for (int i = 0; i < GroupCount; i++) Groups[i].Node = null;
            for (int i = 0; i < ColNodeCount; i++) ColNodes[i].Node = null;
            Array.Clear(HSeg, 0, HSeg.Length);
            Array.Clear(VSeg, 0, VSeg.Length);
            CellCount = RowCount = GroupCount = ColNodeCount = NCols = 0;
            AnyColCollapsed = AnyRowCollapsed = false;
            OutOfFlow.Clear();
            Captions.Clear();
        }

        /// <summary>
        /// All column arrays are resized together, so Occ's length stands for the capacity of every
        /// one of them.
        /// </summary>
        public void EnsureCols(int n)
        {
            if (Occ.Length >= n) return;
            int cap = Math.Max(n, Occ.Length * 2);
            Array.Resize(ref Occ, cap); Array.Resize(ref ColMin, cap); Array.Resize(ref ColMax, cap);
            Array.Resize(ref ColPct, cap); Array.Resize(ref ColW, cap); Array.Resize(ref ColX, cap); Array.Resize(ref ColSpec, cap);
            Array.Resize(ref ColFixed, cap); Array.Resize(ref ColCollapsed, cap);
            Array.Resize(ref ColNodeOf, cap); Array.Resize(ref ColGroupOf, cap);
        }
        /// <summary>
        /// RowH's length stands for every row array's capacity; this reads RowCount, so it must be
        /// called after the rows have been added.
        /// </summary>
        public void EnsureRowArrays()
        {
            if (RowH.Length >= RowCount) return;
            int cap = Math.Max(RowCount, RowH.Length * 2);
            Array.Resize(ref RowH, cap); Array.Resize(ref RowY, cap); Array.Resize(ref RowB, cap); Array.Resize(ref RowD, cap);
            Array.Resize(ref RowHasB, cap); Array.Resize(ref RowCollapsed, cap);
        }
        /// <summary>
        /// The returned slot keeps non-Node fields from earlier use, and the reference goes stale
        /// if a later AddCell resizes Cells.
        /// </summary>
        public ref TCell AddCell()
        {
            if (CellCount == Cells.Length) Array.Resize(ref Cells, Cells.Length * 2);
            return ref Cells[CellCount++];
        }
        public int AddRow(LayoutNode node, int group, float minH)
        {
            if (RowCount == Rows.Length) Array.Resize(ref Rows, Rows.Length * 2);
            Rows[RowCount] = new TRow { Node = node, Group = group, MinH = minH };
            return RowCount++;
        }
        public int AddGroup(LayoutNode node)
        {
            if (GroupCount == Groups.Length) Array.Resize(ref Groups, Groups.Length * 2);
            // First is the current RowCount, so a group must be added before its rows; Count
            // starts at 0.
            Groups[GroupCount] = new TGroup { Node = node, First = RowCount, Count = 0 };
            return GroupCount++;
        }
        public int AddColNode(LayoutNode node, int start, int span, int parent)
        {
            if (ColNodeCount == ColNodes.Length) Array.Resize(ref ColNodes, ColNodes.Length * 2);
            ColNodes[ColNodeCount] = new TColNode { Node = node, Start = start, Span = span, Parent = parent };
            return ColNodeCount++;
        }
    }
    // Resolved winner of one border edge.
    private struct BorderCandidate
    {
        public CollapsedBorderSegment Best;
        public bool Any;
        public bool Hidden;
        /// <summary>
        /// A Hidden style on any candidate makes the whole edge hidden and ignores every later
        /// candidate. A None style still competes with width 0, and the first non-hidden candidate
        /// is always taken.
        /// </summary>
        public void Consider(LayoutNode node, TableBorderSide side, TableBorderOrigin origin)
        {
            if (node is null || Hidden) return;
            LayoutStyle s = node.Style;
            TableBorderStyle bs = s.TableBorderStyles[side];
            if (bs == TableBorderStyle.Hidden) { Hidden = true; return; }
            Edges<float> e = s.Border;
            float w = bs == TableBorderStyle.None ? 0f
                : Pos(side switch { TableBorderSide.Top => e.Top, TableBorderSide.Right => e.Right, TableBorderSide.Bottom => e.Bottom, _ => e.Left });
            var seg = new CollapsedBorderSegment(w, bs, node, side, origin);
            if (!Any || seg.Beats(in Best)) { Best = seg; Any = true; }
        }
        public readonly CollapsedBorderSegment Result =>
            Hidden ? new CollapsedBorderSegment(0f, TableBorderStyle.Hidden, null, TableBorderSide.Top, TableBorderOrigin.Table)
            : Any ? Best : default;
    }

    private struct FlexCtx
    {
        public bool IsRow;
        public bool Wrap;
        public bool MainReversed;
        public bool CrossReversed;
        public float InnerMain, InnerCross;
        public float PctW, PctH;
        public AvailableSpace AvailMain, AvailCross;
        public float MainGap, CrossGap;
    }

    private struct FlexItem
    {
        public LayoutNode Node;
        public float MarginMainStart, MarginMainEnd, MarginCrossStart, MarginCrossEnd;
        public bool AutoMainStart, AutoMainEnd, AutoCrossStart, AutoCrossEnd;
        public float PbMain, PbCross;
        public float SizeMain, SizeCross;
        public float MinMain, MaxMain, MinCross, MaxCross;
        public bool MinResolved;
        public byte Align;
        public bool SafeCross;
        public float Grow, Shrink;
        public float BaseSize;
        public float Hypothetical;
        public bool BaseFromMaxContent;
        public float Target;
        public float HypCross;
        public float TargetCross;
        public float Violation;
        public bool Frozen;
        public float OffsetMain, OffsetCross;
        public float Baseline;
        public float ResMainStart, ResMainEnd, ResCrossStart, ResCrossEnd;
    }

    // One flex line: the item index range it covers, its cross size and its cross-axis offset.
    private struct FlexLine
    {
        public int Start;
        public int Count;
        public float Cross;
        public float Offset;
        public float MaxBaseline;
        public float MaxLastBelow;
    }

    private struct GItem
    {
        public LayoutNode Node;
        public int R0, R1, C0, C1;
        public bool RowDef, ColDef;
        public int RowSpan, ColSpan;
        public byte JAlign, AAlign;
        public bool JSafe, ASafe;
        public float MinC, MaxC;
        public float Minimum;
        public bool SpansAutoMin;
        public bool CrossesFlex;
        public float FixedMax;
        public float AreaW;
        public float WidthFor;
        public float W;
        public float MT, MB;
        public float BaseAscent, BaseDescent, BaseShim;
        public float SubExtra;
        public SubgridAxisData SubCol;
    }

    private struct TCell
    {
        public LayoutNode Node;
        public int Row, Col;
        public int RowSpan, ColSpan;
        public int Group;
        public float Min, Max, Pct;
        public bool Fixed;
        public float SpecW, SpecPct;
        public float H;
        public float ContentH;
        public float Baseline;
        public CellVerticalAlign Align;
    }

    private struct TColNode
    {
        public LayoutNode Node;
        public int Start;
        public int Span;
        public int Parent;
        public bool HasColumns;
    }

    /// <summary>
    /// A group's rows are the contiguous range First..First+Count-1; the horizontal border pass
    /// relies on this to find group boundaries.
    /// </summary>
    private struct TGroup
    {
        public LayoutNode Node;
        public int First;
        public int Count;
    }

    private struct TRow
    {
        public LayoutNode Node;
        public int Group;
        public float MinH;
    }
}
