/*
 * Maps a list of items onto scroll offsets so that only the items near the viewport need to be
 * created. Virtualizer works in one of two modes. With a fixed item size, every row has the same
 * extent. Otherwise it stores per-item sizes, folds each row of lanes into a row size, and keeps
 * row size plus gap in a prefix-sum tree for offset lookups; from these it turns scroll offset and
 * viewport size into item ranges, positions and scroll targets. VirtualizerHost drives one
 * Virtualizer per layout cycle: Begin computes the items to render, Track records their row
 * elements, and after the root's layout pass it feeds rendered sizes into Measure, requesting a
 * rebuild when sizes or the range change and otherwise applying the pending scroll correction.
 * VirtualizerScrolling holds static helpers that move offsets between a Virtualizer and a
 * ScrollController.
 */
using System.Runtime.CompilerServices;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>Deterministic range, offset, size, and prefix computation with O(log n) range lookup.</summary>
public sealed class Virtualizer
{
    private VirtualizerOptions _options;
    private int _count;
    private int _lanes;
    private int _rows;
    /// <summary>
    /// Row extent in fixed mode: the fixed item size plus the gap, so row r starts at Base + r *
    /// _fixedExtent.
    /// </summary>
    private double _fixedExtent;
    private bool _fixed;
    /// <summary>
    /// Per-item sizes in measured mode; NaN marks an item not yet measured, whose size then comes
    /// from Estimate. The array can be longer than _count.
    /// </summary>
    private double[] _itemSizes = Array.Empty<double>();
    /// <summary>
    /// Row sizes without the gap, each the largest item size among the row's lanes; Measure
    /// compares a recomputed row size against this to get the delta for the tree.
    /// </summary>
    private double[] _rowSizes = Array.Empty<double>();
    /// <summary>
    /// Reused buffer of row size plus gap that Rebuild hands to the tree.
    /// </summary>
    private double[] _scratch = Array.Empty<double>();
    /// <summary>
    /// Holds one extent per row including the trailing gap, so Prefix(r) is the distance of row r
    /// from Base and Prefix(_rows) spans all rows.
    /// </summary>
    private readonly PrefixSumTree _tree = new();
    /// <summary>
    /// Sorted, de-duplicated sticky indices within [0, _count), so binary searches over it are
    /// valid.
    /// </summary>
    private int[] _sticky = Array.Empty<int>();
    private double _scrollOffset;
    private double _viewport;
    /// <summary>
    /// Result list reused by GetVirtualItems; its contents are replaced on every call.
    /// </summary>
    private readonly List<VirtualItem> _items = new();

    /// <summary>Initializes a virtualizer for a number of items.</summary>
    public Virtualizer(int count, VirtualizerOptions? options = null)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        _options = options ?? VirtualizerOptions.Default;
        _count = count;
        // No measurements exist yet, so every slot starts as an estimate.
        Rebuild(keepMeasurements: false);
    }

    /// <summary>Gets the options.</summary>
    public VirtualizerOptions Options => _options;

    /// <summary>Replaces options atomically and rebuilds the prefix tree once.</summary>
    public void SetOptions(VirtualizerOptions options)
    {
        var previous = _options;
        _options = options ?? throw new ArgumentNullException(nameof(options));
        // Measurements survive only when the lane count and the fixed/measured mode both stay the
        // same; lane values below 1 compare as 1 because Rebuild treats them that way.
        bool compatible = Math.Max(1, previous.Lanes) == Math.Max(1, options.Lanes)
                          && previous.ItemSize.HasValue == options.ItemSize.HasValue;
        Rebuild(keepMeasurements: compatible);
    }

    /// <summary>Gets the logical item count.</summary>
    public int Count => _count;

    /// <summary>Gets a version that changes with every layout generation.</summary>
    public int Version { get; private set; }

    /// <summary>Gets whether all row extents come from a fixed size and an O(1) formula.</summary>
    public bool IsFixedSize => _fixed;

    /// <summary>Gets or sets content-box scroll offset.</summary>
    public double ScrollOffset
    {
        get => _scrollOffset;
        // NaN or infinite values are dropped and the previous offset is kept; negative values are
        // stored as given.
        set => _scrollOffset = Sanitize(value, _scrollOffset);
    }

    /// <summary>Gets or sets content-box viewport size.</summary>
    public double ViewportSize
    {
        get => _viewport;
        // Non-finite input keeps the old size, and the result is never below 0.
        set => _viewport = Math.Max(0, Sanitize(value, _viewport));
    }

    /// <summary>Gets contiguous row count.</summary>
    public int RowCount => _rows;

    /// <summary>Gets total scrollable content size, including padding.</summary>
    public double TotalSize
    {
        get
        {
            double padding = Finite(_options.PaddingStart) + Finite(_options.PaddingEnd);
            if (_rows == 0) return Math.Max(0, padding);
            // Every row extent includes a trailing gap, so one Gap is subtracted for the last row.
            // Example: 3 fixed rows of size 10 with gap 2 give 36 - 2 = 34, plus padding.
            double rowsSize = _fixed ? _rows * _fixedExtent : _tree.Prefix(_rows);
            return Math.Max(0, rowsSize - Gap + padding);
        }
    }

    private double Gap => Math.Max(0, Finite(_options.Gap));
    /// <summary>
    /// Offset of row 0 from the content origin, used by every row start and offset lookup.
    /// </summary>
    private double Base => Finite(_options.PaddingStart) + Finite(_options.ScrollMargin);

    /// <summary>Sets the item count by appending or truncating only the affected tail.</summary>
    public void SetCount(int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == _count) return;
        // Fixed mode keeps no per-item storage. When growing, the new tail is marked unmeasured;
        // when shrinking, entries past the new count stay in the array.
        if (!_fixed)
        {
            EnsureItemCapacity(count);
            for (int i = _count; i < count; i++) _itemSizes[i] = double.NaN;
        }
        _count = count;
        Rebuild(keepMeasurements: true);
    }

    /// <summary>Inserts a block without remeasuring unrelated items.</summary>
    public void InsertItems(int index, int count)
    {
        if (index < 0 || index > _count) throw new ArgumentOutOfRangeException(nameof(index));
        if (count < 0 || (long)_count + count > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 0) return;
        if (!_fixed)
        {
            EnsureItemCapacity(_count + count);
            // Shifts the tail right by count so existing measurements stay with their items, then
            // marks the inserted slots unmeasured.
            Array.Copy(_itemSizes, index, _itemSizes, index + count, _count - index);
            for (int i = index; i < index + count; i++) _itemSizes[i] = double.NaN;
        }
        _count += count;
        Rebuild(true);
    }

    /// <summary>Removes a block without remeasuring unrelated items.</summary>
    public void RemoveItems(int index, int count)
    {
        if (index < 0 || count < 0 || (long)index + count > _count) throw new ArgumentOutOfRangeException(nameof(index));
        if (count == 0) return;
        // Shifts the tail left over the removed block so later items keep their sizes.
        if (!_fixed) Array.Copy(_itemSizes, index + count, _itemSizes, index, _count - index - count);
        _count -= count;
        Rebuild(true);
    }

    /// <summary>Moves a block, keeping moved measurements attached to their items.</summary>
    public void MoveItems(int from, int to, int count)
    {
        if (from < 0 || count < 0 || (long)from + count > _count
            || to < 0 || (long)to + count > _count) throw new ArgumentOutOfRangeException(nameof(from));
        if (count == 0 || from == to) return;
        if (!_fixed)
        {
            // Saves the block, closes its gap, opens a gap at the target, and writes it back; to
            // is the block's position in the final order. Example: sizes a,b,c,d,e with from 1, to
            // 3, count 1 become a,c,d,b,e.
            var moved = new double[count];
            Array.Copy(_itemSizes, from, moved, 0, count);
            Array.Copy(_itemSizes, from + count, _itemSizes, from, _count - from - count);
            Array.Copy(_itemSizes, to, _itemSizes, to + count, _count - count - to);
            Array.Copy(moved, 0, _itemSizes, to, count);
        }
        Rebuild(true);
    }

    /// <summary>Forgets measurements and returns to estimates.</summary>
    public void ResetMeasurements()
    {
        // Fixed mode has nothing to forget.
        if (_fixed) return;
        for (int i = 0; i < _count; i++) _itemSizes[i] = double.NaN;
        Rebuild(true);
    }

    /// <summary>Gets whether an item size is measured instead of estimated.</summary>
    public bool IsMeasured(int index) => (uint)index >= (uint)_count
                                               ? throw new ArgumentOutOfRangeException(nameof(index))
                                               : _fixed || !double.IsNaN(_itemSizes[index]);

    /// <summary>Records a measured size. The returned value is a required scroll adjustment for already-passed rows.</summary>
    public double Measure(int index, double size)
    {
        if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
        // Invalid sizes return 0 without effect, so the estimate or earlier measurement remains.
        if (_fixed || double.IsNaN(size) || double.IsInfinity(size) || size < 0) return 0;
        if (_itemSizes[index] == size) return 0;
        _itemSizes[index] = size;
        // A row's size is the largest of its lanes, so a new item size can leave the row
        // unchanged; then delta is 0 and Version is not bumped.
        int row = index / _lanes;
        double next = ComputeRowSize(row);
        double delta = next - _rowSizes[row];
        if (delta == 0) return 0;
        double rowStart = RowStart(row);
        _rowSizes[row] = next;
        // Only this row's entry changes, so every later row start shifts by delta without a full
        // rebuild.
        _tree.Add(row, delta);
        Version++;
        // A row that starts above the offset pushes visible content by delta, so the offset moves
        // with it. Example: estimate 50 measured as 60 at row start 100 with offset 300 gives
        // offset 310 and a return of 10 for the caller's scroll controller.
        if (_options.AdjustScrollOnMeasure && rowStart < _scrollOffset)
        {
            _scrollOffset += delta;
            return delta;
        }
        return 0;
    }

    /// <summary>Gets an item's current virtual metrics.</summary>
    public VirtualItem GetItem(int index)
    {
        if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
        return MakeItem(index, false, 0);
    }

    /// <summary>Finds the first item whose extent intersects an absolute content offset.</summary>
    public int GetIndexAtOffset(double offset)
    {
        if (_count == 0) return -1;
        // The row found times the lane count gives the first item of that row; the clamp covers a
        // partial last row.
        return Math.Min(_count - 1, RowAt(offset, false) * _lanes);
    }

    /// <summary>Computes visible and overscanned ranges.</summary>
    public VirtualRange GetRange()
    {
        // An empty list reports -1 for every bound.
        if (_count == 0) return new VirtualRange(-1, -1, -1, -1);
        int first = FirstVisibleRow(_scrollOffset);
        // The strict lookup leaves out a row that starts exactly at the bottom edge; Max keeps
        // last at least first when the viewport is 0.
        int last = Math.Max(first, RowAt(_scrollOffset + _viewport, true));
        int overscan = Math.Max(0, _options.Overscan);
        // Computed in long so a huge overscan cannot overflow before clamping to [0, _rows - 1].
        int o1 = (int)Math.Max(0L, (long)first - overscan);
        int o2 = (int)Math.Min(_rows - 1L, (long)last + overscan);
        // Row bounds become item bounds; the last row may be partial. Example: 10 items in 3 lanes
        // with last row 3 gives 3*3+2 = 11, clamped to 9.
        return new VirtualRange(first * _lanes,
            (int)Math.Min(_count - 1L, (long)last * _lanes + _lanes - 1),
            o1 * _lanes,
            (int)Math.Min(_count - 1L, (long)o2 * _lanes + _lanes - 1));
    }

    /// <summary>Returns virtual items and enforces the configured render cap.</summary>
    public IReadOnlyList<VirtualItem> GetVirtualItems()
    {
        _items.Clear();
        VirtualRange range = GetRange();
        if (range.IsEmpty) return _items;
        int start = range.OverscanStartIndex;
        int end = range.OverscanEndIndex;
        int maxRendered = Math.Max(1, _options.MaxRenderedItems);
        // More items than the cap are in range, so the overscan is trimmed first.
        if (end - start + 1L > maxRendered)
        {
            long visible = (long)range.EndIndex - range.StartIndex + 1;
            if (visible >= maxRendered)
            {
                // The visible items alone fill the cap, so only the first maxRendered visible
                // items are kept.
                start = range.StartIndex;
                end = start + maxRendered - 1;
            }
            else
            {
                // Leftover capacity goes half before the visible range, then after, then any
                // unused after-share back before. Example: cap 10, 4 visible, 5 available before,
                // 2 after gives before 3, after 2, before 4, so 10 items.
                int slack = maxRendered - (int)visible;
                int before = Math.Min(range.StartIndex - start, slack / 2);
                int after = Math.Min(end - range.EndIndex, slack - before);
                before = Math.Min(range.StartIndex - start, slack - after);
                start = range.StartIndex - before;
                end = range.EndIndex + after;
            }
        }

        int pinned = -1;
        double pinnedStart = 0;
        if (_sticky.Length != 0)
        {
            // UpperBound minus one picks the last sticky index at or before the first visible
            // item.
            int candidate = UpperBound(_sticky, range.StartIndex) - 1;
            if (candidate >= 0)
            {
                pinned = _sticky[candidate];
                VirtualItem item = MakeItem(pinned, false, 0);
                // The pinned item sticks at the viewport top but never sits above its own
                // position.
                pinnedStart = Math.Max(_scrollOffset, item.Start);
                if (candidate + 1 < _sticky.Length)
                {
                    VirtualItem next = MakeItem(_sticky[candidate + 1], false, 0);
                    // When the next sticky item arrives, the pinned one is pushed up to end where
                    // it starts. Example: size 20, next start 500, offset 490 gives 480.
                    pinnedStart = Math.Min(pinnedStart, next.Start - item.Size);
                }
            }
        }
        // A pinned item that lies before the rendered range is prepended so it stays first in the
        // list.
        if (pinned >= 0 && pinned < start) _items.Add(MakeItem(pinned, true, pinnedStart));
        for (int i = start; i <= end; i++) _items.Add(MakeItem(i, i == pinned, pinnedStart));
        return _items;
    }

    /// <summary>Computes the content offset needed for an item and alignment.</summary>
    public double GetOffsetForIndex(int index, ScrollAlignment alignment = ScrollAlignment.Nearest)
    {
        if (_count == 0) return 0;
        // Out-of-range indices are clamped, so they scroll to the first or last item.
        index = Math.Max(0, Math.Min(_count - 1, index));
        VirtualItem item = MakeItem(index, false, 0);
        double start = Finite(_options.ScrollPaddingStart), end = Finite(_options.ScrollPaddingEnd);
        if (alignment == ScrollAlignment.Nearest)
        {
            // End is checked first, so an item taller than the viewport, spanning both edges,
            // aligns to End; an item inside both padded edges returns the current offset
            // unchanged.
            if (item.End >= _scrollOffset + _viewport - end) alignment = ScrollAlignment.End;
            else if (item.Start <= _scrollOffset + start) alignment = ScrollAlignment.Start;
            else return _scrollOffset;
        }
        // Start and Center begin at the item's start minus the scroll padding; Center then adds
        // half the size difference. Example: start 400, size 40, viewport 200, no padding gives
        // 400 + (40 - 200) / 2 = 320.
        double value = alignment == ScrollAlignment.End ? item.End + end : item.Start - start;
        if (alignment == ScrollAlignment.Center) value += (item.Size - _viewport) / 2;
        else if (alignment == ScrollAlignment.End) value -= _viewport;
        return ClampOffset(value);
    }

    /// <summary>Gets currently known maximum content offset.</summary>
    public double MaxScrollOffset => Math.Max(0, TotalSize + Finite(_options.ScrollMargin) - _viewport);
    private double ClampOffset(double v) => Math.Max(0, Math.Min(MaxScrollOffset, v));

    private VirtualItem MakeItem(int index, bool activeSticky, double stickyStart)
    {
        int row = index / _lanes;
        double start = RowStart(row);
        // Fixed items get the fixed size; measured items get their own size, not the row maximum.
        double size = _fixed ? _fixedExtent - Gap : ItemSize(index);
        // Marks any sticky index; active pinning is decided by the caller.
        bool pinned = _sticky.Length != 0 && Array.BinarySearch(_sticky, index) >= 0;
        return new VirtualItem(index, index % _lanes, start, size, pinned, activeSticky,
            activeSticky ? stickyStart : start);
    }

    /// <summary>
    /// Prefix(row) sums only the rows before row.
    /// </summary>
    private double RowStart(int row) => Base + (_fixed ? row * _fixedExtent : _tree.Prefix(row));

    private int FirstVisibleRow(double offset)
    {
        if (_rows == 0) return 0;
        double t = offset - Base;
        // Offsets at or before Base, and NaN, map to row 0.
        if (!(t > 0)) return 0;
        if (_fixed)
        {
            // With zero size and zero gap every row sits at the same offset, so the last row is
            // returned.
            if (_fixedExtent <= 0) return _rows - 1;
            double size = _fixedExtent - Gap;
            // Row r covers [r*E, r*E+size) and its gap follows, so an offset in a gap belongs to
            // the next row. Example: E 12, size 10, t 11 gives floor(1/12)+1 = 1.
            double first = size > 0 ? (t < size ? 0 : Math.Floor((t - size) / _fixedExtent) + 1) : Math.Ceiling(t / _fixedExtent);
            if (first >= _rows) return _rows - 1;
            int fixedRow = (int)first;
            while (fixedRow > 0 && FixedRowVisible(fixedRow - 1, t, size)) fixedRow--;
            while (fixedRow < _rows - 1 && !FixedRowVisible(fixedRow, t, size)) fixedRow++;
            return fixedRow;
        }
        // The two tree searches are combined by taking the smaller row, and the result is clamped
        // to a valid row.
        int loose = _tree.Search(t + Gap, false);
        int strict = _tree.Search(t, true) + 1;
        return Math.Max(0, Math.Min(_rows - 1, Math.Min(loose, strict)));
    }

    private bool FixedRowVisible(int row, double t, double size)
    {
        double start = row * _fixedExtent;
        // A row counts when it ends after t or starts at or after t.
        return start + size > t || start >= t;
    }

    private int RowAt(double offset, bool strict)
    {
        if (_rows == 0) return 0;
        double t = offset - Base;
        // The strict form also maps an offset exactly at Base to row 0.
        if (t < 0 || (strict && t <= 0)) return 0;
        int row;
        if (_fixed)
        {
            if (_fixedExtent <= 0) return _rows - 1;
            double exact = t / _fixedExtent;
            // The strict form puts an exact row boundary into the row before it. Example: E 12, t
            // 24 gives 2 non-strict but 1 strict; t 25 gives 2 in both.
            if (strict) exact = Math.Ceiling(exact) - 1;
            row = exact >= _rows ? _rows - 1 : (int)Math.Floor(exact);
        }
        else row = _tree.Search(t, strict);
        return Math.Max(0, Math.Min(_rows - 1, row));
    }

    private double ItemSize(int index)
    {
        double measured = _itemSizes[index];
        return !double.IsNaN(measured) ? measured : Estimate(index);
    }

    private double Estimate(int index)
    {
        var estimator = _options.EstimateSize;
        // A per-index estimator takes precedence over the single estimated size; non-finite or
        // negative estimates become 0.
        double value = estimator is null ? _options.EstimatedItemSize : estimator(index);
        return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 ? value : 0;
    }

    private double ComputeRowSize(int row)
    {
        int first = row * _lanes;
        // The last row may hold fewer items than lanes.
        int last = Math.Min(_count, first + _lanes);
        double max = 0;
        for (int i = first; i < last; i++) max = Math.Max(max, ItemSize(i));
        return max;
    }

    private void Rebuild(bool keepMeasurements)
    {
        _lanes = Math.Max(1, _options.Lanes);
        // Ceiling of count divided by lanes, computed in long to avoid overflow near int.MaxValue.
        _rows = (int)(((long)_count + _lanes - 1) / _lanes);
        // Recomputed on every rebuild because the valid range depends on the current count.
        _sticky = NormalizeSticky(_options.StickyIndices);
        double? fixedSize = _options.ItemSize;
        _fixed = fixedSize.HasValue;
        Version++;
        if (_fixed)
        {
            double value = fixedSize!.Value;
            // An invalid fixed size becomes 0, leaving only the gap as the row extent.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) value = 0;
            _fixedExtent = value + Gap;
            _itemSizes = Array.Empty<double>();
            _rowSizes = Array.Empty<double>();
            // Fixed mode drops all per-item and per-row data, so measurements are lost when
            // switching modes.
            _tree.Build(Array.Empty<double>(), 0);
            return;
        }
        EnsureItemCapacity(_count);
        if (!keepMeasurements) for (int i = 0; i < _count; i++) _itemSizes[i] = double.NaN;
        // Row arrays at least double when they grow, and _scratch follows the length of _rowSizes.
        if (_rowSizes.Length < _rows) _rowSizes = new double[Math.Max(_rows, _rowSizes.Length * 2)];
        if (_scratch.Length < _rows) _scratch = new double[_rowSizes.Length];
        double gap = Gap;
        for (int row = 0; row < _rows; row++)
        {
            double size = ComputeRowSize(row);
            _rowSizes[row] = size;
            _scratch[row] = size + gap;
        }
        _tree.Build(_scratch, _rows);
    }

    private void EnsureItemCapacity(int count)
    {
        if (_itemSizes.Length >= count) return;
        // Doubles capacity up to 1073741823 but always reaches count; new slots start unmeasured.
        var next = new double[Math.Max(count, Math.Min(1073741823, _itemSizes.Length * 2))];
        Array.Copy(_itemSizes, next, _itemSizes.Length);
        for (int i = _itemSizes.Length; i < next.Length; i++) next[i] = double.NaN;
        _itemSizes = next;
    }

    private int[] NormalizeSticky(IReadOnlyList<int>? sticky)
    {
        if (sticky is null || sticky.Count == 0) return Array.Empty<int>();
        var values = new List<int>(sticky.Count);
        // Indices outside [0, _count) are dropped, then the rest is sorted and duplicates are
        // removed in place. Example: [5,2,5,-1] with count 10 becomes [2,5].
        foreach (int value in sticky) if (value >= 0 && value < _count) values.Add(value);
        values.Sort();
        int write = 0;
        for (int i = 0; i < values.Count; i++)
            if (write == 0 || values[write - 1] != values[i]) values[write++] = values[i];
        values.RemoveRange(write, values.Count - write);
        return values.ToArray();
    }

    private static int UpperBound(int[] a, int value)
    {
        int low = 0, high = a.Length;
        while (low < high)
        {
            int mid = (low + high) >> 1;
            // Returns the first position whose value exceeds the one given. Example: [2,5,9] with
            // 5 gives 2.
            if (a[mid] <= value) low = mid + 1; else high = mid;
        }
        return low;
    }

    private static double Finite(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : v;
    private static double Sanitize(double v, double fallback) => double.IsNaN(v) || double.IsInfinity(v) ? fallback : v;
}

/// <summary>Binds a virtualizer to a scroll controller and records measured row sizes after each layout pass.</summary>
internal sealed class VirtualizerHost
{
    /// <summary>
    /// Asks the owner to re-render; the owner is expected to call Begin again.
    /// </summary>
    private readonly Action _rebuild;
    private readonly ScrollController _owned = new();
    private ScrollController? _external;
    private readonly Virtualizer _virtualizer = new(0);
    private readonly List<RowBinding> _rows = new();
    private readonly List<VirtualItem> _items = new();
    private UIRoot? _root;
    /// <summary>
    /// Sum of Measure adjustments held until a layout pass leaves the range unchanged.
    /// </summary>
    private double _pendingAdjustment;
    /// <summary>
    /// Set by Begin and cleared by Deactivate; layout events are ignored while it is false.
    /// </summary>
    private bool _active;

    public VirtualizerHost(Action rebuild)
    {
        _rebuild = rebuild ?? throw new ArgumentNullException(nameof(rebuild));
    }

    /// <summary>
    /// The external controller, when set, replaces the owned one for every read and scroll.
    /// </summary>
    public ScrollController Controller => _external ?? _owned;

    public void UseController(ScrollController controller)
    {
        _external = controller;
    }

    public Virtualizer Virtualizer => _virtualizer;

    public VirtualRange Range { get; private set; }

    public void SetOptions(VirtualizerOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        var previous = _virtualizer.Options;
        // Forwards only real changes, because Virtualizer.SetOptions always rebuilds and bumps
        // Version. Delegates use delegate equality and sticky lists use reference identity, so a
        // new list with the same contents still rebuilds.
        if (previous.ItemSize != options.ItemSize
            || previous.EstimatedItemSize != options.EstimatedItemSize
            || previous.Overscan != options.Overscan
            || previous.Lanes != options.Lanes
            || previous.Gap != options.Gap
            || previous.Horizontal != options.Horizontal
            || previous.PaddingStart != options.PaddingStart
            || previous.PaddingEnd != options.PaddingEnd
            || previous.ScrollPaddingStart != options.ScrollPaddingStart
            || previous.ScrollPaddingEnd != options.ScrollPaddingEnd
            || previous.ScrollMargin != options.ScrollMargin
            || previous.MaxRenderedItems != options.MaxRenderedItems
            || previous.EstimateSize != options.EstimateSize
            || previous.AdjustScrollOnMeasure != options.AdjustScrollOnMeasure
            || !ReferenceEquals(previous.StickyIndices, options.StickyIndices))
        {
            _virtualizer.SetOptions(options);
        }
    }

    public void Mount(UIRoot root)
    {
        // Mounting the same root again is a no-op; a different root first unsubscribes the old one
        // and clears state.
        if (ReferenceEquals(_root, root)) return;
        Unmount();
        _root = root;
        if (root is not null) root.LayoutCompleted += OnLayoutCompleted;
    }

    public void Unmount()
    {
        if (_root is not null) _root.LayoutCompleted -= OnLayoutCompleted;
        _root = null;
        Deactivate();
    }

    public void Deactivate()
    {
        _active = false;
        _rows.Clear();
        _items.Clear();
        _pendingAdjustment = 0;
    }

    public IReadOnlyList<VirtualItem> Begin(int count, int includeIndex = -1)
    {
        _active = true;
        // The count is applied before syncing so the range is computed for the current item count.
        _virtualizer.SetCount(count);
        SyncViewport();
        Range = _virtualizer.GetRange();
        _rows.Clear();
        _items.Clear();
        // Copied because the virtualizer reuses and clears its list on the next call.
        foreach (VirtualItem item in _virtualizer.GetVirtualItems()) _items.Add(item);
        // An index outside the computed range, such as one that must stay alive, is added and the
        // list re-sorted by index; Range still reflects only the computed range.
        if ((uint)includeIndex < (uint)count && !Contains(includeIndex))
        {
            _items.Add(_virtualizer.GetItem(includeIndex));
            _items.Sort((a, b) => a.Index.CompareTo(b.Index));
        }
        return _items;
    }

    /// <summary>
    /// Row bindings are read after layout to measure the rendered elements.
    /// </summary>
    public void Track(int index, Ref<Element> row) => _rows.Add(new RowBinding(index, row));

    public void SyncViewport()
    {
        bool horizontal = _virtualizer.Options.Horizontal;
        double offset = horizontal ? Controller.OffsetX : Controller.OffsetY;
        double max = horizontal ? Controller.MaxOffset.X : Controller.MaxOffset.Y;
        // The controller's offset is clamped to [0, max] before it reaches the virtualizer.
        _virtualizer.ScrollOffset = Math.Max(0, Math.Min(offset, max));
        _virtualizer.ViewportSize = horizontal ? Controller.ViewportSize.Width : Controller.ViewportSize.Height;
    }

    private void OnLayoutCompleted(UIRoot root)
    {
        // Events from another root, or after deactivation, are ignored.
        if (!_active || !ReferenceEquals(_root, root)) return;
        // New measurements already triggered a rebuild, so the range check waits for the next pass
        // and the pending adjustment is kept.
        if (MeasureRows()) return;
        SyncViewport();
        VirtualRange next = _virtualizer.GetRange();
        // Any change in the range needs a re-render; only when it is stable is the scroll
        // correction applied.
        if (next.StartIndex != Range.StartIndex || next.EndIndex != Range.EndIndex
            || next.OverscanStartIndex != Range.OverscanStartIndex
            || next.OverscanEndIndex != Range.OverscanEndIndex) _rebuild();
        else ApplyPendingAdjustment();
    }

    private bool MeasureRows()
    {
        // Fixed mode never needs measuring.
        if (_virtualizer.IsFixedSize) return false;
        int version = _virtualizer.Version;
        foreach (RowBinding binding in _rows)
        {
            Element? row = binding.Row.Current;
            // Rows not created or not rendered keep their current sizes.
            if (row is null || !row.IsRendered) continue;
            double size = _virtualizer.Options.Horizontal ? row.BoundingRect.Width : row.BoundingRect.Height;
            if (double.IsNaN(size) || double.IsInfinity(size) || size < 0) continue;
            double changed = _virtualizer.Measure(binding.Index, size);
            if (changed != 0) _pendingAdjustment += changed;
        }
        // Measure bumps Version only when a row size changed, so an equal version means nothing
        // moved.
        if (_virtualizer.Version == version) return false;
        _rebuild();
        return true;
    }

    private void ApplyPendingAdjustment()
    {
        if (_pendingAdjustment == 0) return;
        double delta = _pendingAdjustment;
        // Cleared before applying so the same correction is not applied twice.
        _pendingAdjustment = 0;
        VirtualizerScrolling.ApplyAdjustment(_virtualizer, Controller, delta);
    }

    private bool Contains(int index)
    {
        foreach (VirtualItem item in _items) if (item.Index == index) return true;
        return false;
    }

    private readonly struct RowBinding
    {
        public RowBinding(int index, Ref<Element> row)
        {
            Index = index;
            Row = row;
        }

        public int Index { get; }
        public Ref<Element> Row { get; }
    }
}

/// <summary>Deterministic ownership of virtualizer offset and scroll-controller synchronization.</summary>
public static class VirtualizerScrolling
{
    /// <summary>Synchronizes viewport metrics and reports whether the safe overscan range changed.</summary>
    public static bool Sync(Virtualizer virtualizer, ScrollController controller)
    {
        if (virtualizer is null) throw new ArgumentNullException(nameof(virtualizer));
        if (controller is null) throw new ArgumentNullException(nameof(controller));
        VirtualRange before = virtualizer.GetRange();
        bool horizontal = virtualizer.Options.Horizontal;
        // The controller's offset is passed without clamping, unlike VirtualizerHost.SyncViewport.
        virtualizer.ScrollOffset = horizontal ? controller.OffsetX : controller.OffsetY;
        virtualizer.ViewportSize = horizontal ? controller.ViewportSize.Width : controller.ViewportSize.Height;
        VirtualRange after = virtualizer.GetRange();
        // A change in the visible end index alone reports false.
        return before.OverscanStartIndex != after.OverscanStartIndex
            || before.OverscanEndIndex != after.OverscanEndIndex
            || before.StartIndex != after.StartIndex;
    }

    /// <summary>Applies the scroll-parent adjustment required by a revised measured size.</summary>
    public static void ApplyAdjustment(Virtualizer virtualizer, ScrollController controller, double delta)
    {
        if (virtualizer is null) throw new ArgumentNullException(nameof(virtualizer));
        if (controller is null) throw new ArgumentNullException(nameof(controller));
        // Zero or NaN deltas are ignored; the shift is applied only along the main axis, with
        // JumpTo.
        if (delta == 0 || double.IsNaN(delta)) return;
        if (virtualizer.Options.Horizontal) controller.JumpTo(controller.OffsetX + delta, controller.OffsetY);
        else controller.JumpTo(controller.OffsetX, controller.OffsetY + delta);
    }

    /// <summary>Scrolls an item into the requested alignment, using the given animation if any.</summary>
    public static Task ScrollToIndex(Virtualizer virtualizer, ScrollController controller, int index,
        ScrollAlignment alignment = ScrollAlignment.Nearest, ScrollAnimation? animation = null)
    {
        if (virtualizer is null) throw new ArgumentNullException(nameof(virtualizer));
        if (controller is null) throw new ArgumentNullException(nameof(controller));
        // Index clamping and alignment are handled by GetOffsetForIndex; the cross-axis offset is
        // kept.
        double offset = virtualizer.GetOffsetForIndex(index, alignment);
        return virtualizer.Options.Horizontal
            ? controller.ScrollTo(offset, controller.OffsetY, animation)
            : controller.ScrollTo(controller.OffsetX, offset, animation);
    }
}
