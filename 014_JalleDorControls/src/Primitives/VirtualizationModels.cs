/*
 * Stores sets of item indices as sorted, disjoint, inclusive ranges. IndexRange is one inclusive
 * span. IndexRangeList keeps the ordered ranges with a cached item count, merges overlapping or
 * touching ranges on Add, splits ranges on Remove, and shifts ranges when items are inserted into
 * or removed from the underlying data. It bumps Version when it changes. RangeIndexList shows a
 * fixed list of ranges as a flat read-only list of indices, mapping a position to an index by
 * binary search over prefix counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace JalleDor.Controls.Primitives;

public readonly struct IndexRange : IEquatable<IndexRange>
{
    /// <summary>
    /// Both ends are inclusive, so (5, 5) holds one index. Reversed ends throw.
    /// </summary>
    public IndexRange(int begin, int end)
    {
        if (end < begin)
        {
            throw new ArgumentException("End 不能小于 Begin。");
        }
        Begin = begin;
        End = end;
    }

    public int Begin { get; }
    public int End { get; }
    /// <summary>
    /// Inclusive count, e.g. 3..7 holds 5 indices.
    /// </summary>
    public int Count => End - Begin + 1;
    /// <summary>
    /// The unsigned cast does both bounds in one test, because an index below Begin wraps to a
    /// large value and fails.
    /// </summary>
    public bool Contains(int index) => (uint)(index - Begin) <= (uint)(End - Begin);

    public bool Equals(IndexRange o) => Begin == o.Begin && End == o.End;
    public override bool Equals(object? obj) => obj is IndexRange o && Equals(o);
    public override int GetHashCode() => HashCodeCompat.Combine(Begin, End);
    /// <summary>
    /// A single index prints as "4", and a longer span prints as "3..7".
    /// </summary>
    public override string ToString() => Begin == End
        ? Begin.ToString(CultureInfo.InvariantCulture)
        : FormattableString.Invariant($"{Begin}..{End}");
}

internal sealed class IndexRangeList
{
    private readonly List<IndexRange> _ranges = new();
    /// <summary>
    /// Kept as a long so totals beyond int.MaxValue do not wrap. Count clamps the value for
    /// callers.
    /// </summary>
    private long _count;

    public IReadOnlyList<IndexRange> Ranges => _ranges;
    public int Count => (int)Math.Min(_count, int.MaxValue);
    public bool IsEmpty => _ranges.Count == 0;
    /// <summary>
    /// -1 when the list is empty.
    /// </summary>
    public int First => _ranges.Count == 0 ? -1 : _ranges[0].Begin;
    public int Version { get; private set; }

    public IndexRange[] ToArray() => _ranges.ToArray();

    /// <summary>
    /// The ranges and count are copied but not Version, so the clone's Version starts at zero.
    /// </summary>
    public IndexRangeList Clone()
    {
        var clone = new IndexRangeList();
        clone._ranges.AddRange(_ranges);
        clone._count = _count;
        return clone;
    }

    public void Clear()
    {
        if (_ranges.Count > 0)
        {
            _ranges.Clear();
            _count = 0;
            Version++;
        }
    }

    /// <summary>
    /// Returns the first range whose End is at least index, or the range count if there is none.
    /// With ranges 2..4 and 8..9, index 5 gives 1 and index 4 gives 0.
    /// </summary>
    private int LowerBound(int index)
    {
        int lo = 0;
        int hi = _ranges.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            if (_ranges[mid].End < index) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }

    public bool Contains(int index)
    {
        int i = LowerBound(index);
        return i < _ranges.Count && _ranges[i].Begin <= index;
    }

    public int Add(int begin, int end)
    {
        if (end < begin) return 0;
        // Searching from begin - 1, and scanning up to end + 1 below, also catches ranges that
        // only touch the new span, so they merge. The guards avoid int overflow at the extremes.
        int lo = LowerBound(begin == int.MinValue ? begin : begin - 1);
        long covered = 0;
        int ns = begin, ne = end;
        int j = lo;
        while (j < _ranges.Count && _ranges[j].Begin <= (end == int.MaxValue ? end : end + 1))
        {
            IndexRange r = _ranges[j];
            // covered counts indices already present, so only new ones are reported. With ranges
            // 2..4 and 8..9, Add(5, 8) covers 0 of 2..4 and 1 of 8..9. The result is the single
            // range 2..9 and a return value of 3.
            covered += Math.Max(0L, (long)Math.Min(r.End, end) - Math.Max(r.Begin, begin) + 1);
            if (r.Begin < ns) ns = r.Begin;
            if (r.End > ne) ne = r.End;
            j++;
        }
        long added = ((long)end - begin + 1) - covered;
        // Every range that was touched is replaced by their union. If none was touched, this is a
        // plain insert at the sorted position.
        _ranges.RemoveRange(lo, j - lo);
        _ranges.Insert(lo, new IndexRange(ns, ne));
        _count += added;
        Version++;
        return (int)Math.Min(added, int.MaxValue);
    }

    public int Remove(int begin, int end)
    {
        // Only the first range visited can start before begin, and only the last can end after
        // end, so at most two pieces remain. Removing 3..8 from 2..4 and 8..9 leaves 2..2 and 9..9
        // and returns 3.
        if (end < begin || _ranges.Count == 0) return 0;
        int lo = LowerBound(begin);
        long removed = 0;
        var pieces = new List<IndexRange>(2);
        int j = lo;
        while (j < _ranges.Count && _ranges[j].Begin <= end)
        {
            IndexRange r = _ranges[j];
            removed += (long)Math.Min(r.End, end) - Math.Max(r.Begin, begin) + 1;
            if (r.Begin < begin) pieces.Add(new IndexRange(r.Begin, begin - 1));
            if (r.End > end) pieces.Add(new IndexRange(end + 1, r.End));
            j++;
        }
        // No overlap: nothing changes and Version stays the same.
        if (j == lo) return 0;
        _ranges.RemoveRange(lo, j - lo);
        _ranges.InsertRange(lo, pieces);
        _count -= removed;
        Version++;
        return (int)Math.Min(removed, int.MaxValue);
    }

    // 数据在 index 处插入 count 个项
    public void Insert(int index, int count)
    {
        // Only positions move. The new items are not added, so _count is unchanged, while Version
        // still bumps.
        if (count <= 0) return;
        Version++;
        int lo = LowerBound(index);
        // A range straddling index splits around the new gap, e.g. 2..6 with Insert(4, 3) becomes
        // 2..3 and 7..9.
        if (lo < _ranges.Count && _ranges[lo].Begin < index)
        {
            IndexRange r = _ranges[lo];
            _ranges[lo] = new IndexRange(r.Begin, index - 1);
            _ranges.Insert(lo + 1, new IndexRange(index + count, r.End + count));
            lo += 2;
        }
        while (lo < _ranges.Count)
        {
            IndexRange r = _ranges[lo];
            _ranges[lo] = new IndexRange(r.Begin + count, r.End + count);
            lo++;
        }
    }

    // 数据移除 [index, index + count) 处的项，返回实际移除的范围
    public List<IndexRange> RemoveItems(int index, int count)
    {
        // For example, ranges 2..3 and 7..9 with RemoveItems(3, 4) return [3..3]. Ranges 2..2 and
        // 7..9 are left, the latter shifts to 3..5, and the two then merge into 2..5.
        var removed = new List<IndexRange>();
        if (count <= 0) return removed;
        Version++;
        int end = index + count - 1;
        int lo = LowerBound(index);
        int j = lo;
        while (j < _ranges.Count && _ranges[j].Begin <= end)
        {
            IndexRange r = _ranges[j];
            removed.Add(new IndexRange(Math.Max(r.Begin, index), Math.Min(r.End, end)));
            j++;
        }
        if (removed.Count > 0) Remove(index, end);
        lo = LowerBound(index);
        for (int k = lo; k < _ranges.Count; k++)
        {
            IndexRange r = _ranges[k];
            _ranges[k] = new IndexRange(r.Begin - count, r.End - count);
        }
        // Closing the gap can make the ranges on either side of index touch, so they are joined
        // back into one.
        if (lo > 0 && lo < _ranges.Count && _ranges[lo - 1].End + 1 == _ranges[lo].Begin)
        {
            _ranges[lo - 1] = new IndexRange(_ranges[lo - 1].Begin, _ranges[lo].End);
            _ranges.RemoveAt(lo);
        }
        return removed;
    }

    // 只保留 [0, count)，返回被移除部分
    public List<IndexRange> Trim(int count)
    {
        // Every part at or past count is collected first and removed afterwards, so the loop never
        // walks a list that is changing. With 2..4 and 8..9, Trim(4) removes 4..4 and 8..9,
        // leaving 2..3.
        var removed = new List<IndexRange>();
        int lo = LowerBound(count);
        for (int i = lo; i < _ranges.Count; i++)
        {
            IndexRange r = _ranges[i];
            if (r.End >= count) removed.Add(new IndexRange(Math.Max(r.Begin, count), r.End));
        }
        foreach (IndexRange r in removed) Remove(r.Begin, r.End);
        return removed;
    }

    // 集合差 a \ b
    public static List<IndexRange> Except(IndexRangeList a, IndexRangeList b)
    {
        // Two-pointer sweep over both sorted lists. For example, a = 0..9 and b = 2..3, 6..6 give
        // 0..1, 4..5, 7..9.
        var result = new List<IndexRange>();
        int j = 0;
        var br = b._ranges;
        foreach (IndexRange x in a._ranges)
        {
            int cur = x.Begin;
            while (j < br.Count && br[j].End < cur) j++;
            // k scans forward without moving j, because one range of b can also cut the next range
            // of a.
            int k = j;
            while (cur <= x.End)
            {
                if (k >= br.Count || br[k].Begin > x.End)
                {
                    result.Add(new IndexRange(cur, x.End));
                    break;
                }
                IndexRange cut = br[k];
                if (cut.Begin > cur) result.Add(new IndexRange(cur, cut.Begin - 1));
                if (cut.End >= x.End) break;
                cur = cut.End + 1;
                k++;
            }
        }
        return result;
    }

    public override string ToString() => string.Join(",", _ranges);
}

internal sealed class RangeIndexList : IReadOnlyList<int>
{
    public static readonly RangeIndexList Empty = new(Array.Empty<IndexRange>());

    private readonly IReadOnlyList<IndexRange> _ranges;
    private readonly long[] _starts;
    private readonly int _count;

    /// <summary>
    /// The list is kept by reference while the prefix counts are computed once here, so the list
    /// must not change afterwards.
    /// </summary>
    public RangeIndexList(IReadOnlyList<IndexRange> ranges)
    {
        _ranges = ranges;
        // Each start is the flat position of a range's first index, e.g. ranges 2..4 and 8..9 give
        // starts 0 and 3 and a count of 5.
        _starts = new long[ranges.Count];
        long acc = 0;
        for (int i = 0; i < ranges.Count; i++)
        {
            _starts[i] = acc;
            acc += ranges[i].Count;
        }
        _count = (int)Math.Min(acc, int.MaxValue);
    }

    public int Count => _count;

    public int this[int index]
    {
        get
        {
            if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
            int lo = 0;
            int hi = _starts.Length - 1;
            while (lo < hi)
            {
                // Rounding the midpoint up lets lo = mid always make progress. With the ranges
                // above, position 3 lands in range 1 and returns 8, and position 2 returns 4.
                int mid = (lo + hi + 1) >> 1;
                if (_starts[mid] <= index) lo = mid;
                else hi = mid - 1;
            }
            return _ranges[lo].Begin + (int)(index - _starts[lo]);
        }
    }

    public IEnumerator<int> GetEnumerator()
    {
        foreach (IndexRange r in _ranges)
        {
            // Breaking after End is yielded, instead of testing i <= End, keeps i from overflowing
            // when End is int.MaxValue.
            for (int i = r.Begin; ; i++)
            {
                yield return i;
                if (i == r.End)
                {
                    break;
                }
            }
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
