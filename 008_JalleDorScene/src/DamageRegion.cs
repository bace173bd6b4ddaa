using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace JalleDor.Scene;

/// <summary>
/// Collection-expression builder for <see cref="DamageRegion"/>.
/// </summary>
public static class DamageRegionBuilder
{
    /// <summary>
    /// An empty span yields the shared Empty instance, so no new region is allocated for it.
    /// </summary>
    public static DamageRegion Create(ReadOnlySpan<PixelRect> rects)
        => rects.Length == 0 ? DamageRegion.Empty : new DamageRegion(rects);
}

/// <summary>
/// The dirty part of a frame, as pixel rectangles (§5.6).
/// </summary>
/// <remarks>
/// Immutable. <see cref="Full(PixelSize)"/> covers the whole surface. Call
/// <see cref="Coalesce"/> to merge overlapping rectangles before handing a
/// region to a backend.
/// </remarks>
[CollectionBuilder(typeof(DamageRegionBuilder), nameof(DamageRegionBuilder.Create))]
public sealed partial class DamageRegion
{
    /// <summary>
    /// Shared by every empty region; it is safe to share because it is read-only and never mutated.
    /// </summary>
    private static readonly ReadOnlyCollection<PixelRect> s_empty =
        new ReadOnlyCollection<PixelRect>(Array.Empty<PixelRect>());

    public static DamageRegion Empty { get; } = new DamageRegion();

    private readonly ReadOnlyCollection<PixelRect> _rects;

    public DamageRegion()
    {
        _rects = s_empty;
    }

    /// <summary>
    /// Takes ownership of the array without copying, so callers must pass a fresh array and never
    /// touch it afterwards. Empty rects are not filtered here.
    /// </summary>
    private DamageRegion(PixelRect[] nonEmptyOwned)
    {
        _rects = nonEmptyOwned.Length == 0
            ? s_empty
            : new ReadOnlyCollection<PixelRect>(nonEmptyOwned);
    }

    /// <summary>
    /// Null input gives an empty region, and empty rects are dropped. The rects are copied, so
    /// later changes to the source do not reach the region.
    /// </summary>
    public DamageRegion(IEnumerable<PixelRect>? rects)
    {
        if (rects is null)
        {
            _rects = s_empty;
            return;
        }

        var list = new List<PixelRect>();
        // Presizing only when the count is known avoids regrowth; lazy sequences fall back to
        // normal growth.
        if (rects is System.Collections.Generic.ICollection<PixelRect> c)
            list.Capacity = c.Count;
        foreach (var r in rects)
            if (!r.IsEmpty)
                list.Add(r);
        _rects = list.Count == 0 ? s_empty : new ReadOnlyCollection<PixelRect>(list.ToArray());
    }

    /// <summary>
    /// As the sequence form: empty rects are dropped and the rest copied.
    /// </summary>
    public DamageRegion(ReadOnlySpan<PixelRect> rects)
    {
        var list = new List<PixelRect>(rects.Length);
        foreach (var r in rects)
            if (!r.IsEmpty)
                list.Add(r);
        _rects = list.Count == 0 ? s_empty : new ReadOnlyCollection<PixelRect>(list.ToArray());
    }

    /// <summary>
    /// Copies the list into an owned array.
    /// </summary>
    private DamageRegion(IReadOnlyList<PixelRect> rects)
    {
        // Copies every rect as given, including empty ones.
        var owned = new PixelRect[rects.Count];
        for (int i = 0; i < owned.Length; i++) owned[i] = rects[i];
        _rects = owned.Length == 0 ? s_empty : new ReadOnlyCollection<PixelRect>(owned);
    }

    public IReadOnlyList<PixelRect> Rects => _rects;
    public int Count => _rects.Count;
    public bool IsEmpty => _rects.Count == 0;

    /// <summary>Enumerates the rects; also what lets a collection expression build a region.</summary>
    public IEnumerator<PixelRect> GetEnumerator() => _rects.GetEnumerator();

    /// <summary>Smallest rect covering every rect in the region;
    /// the default rect when empty.</summary>
    public PixelRect Bounds
    {
        get
        {
            var b = default(PixelRect);
            for (int i = 0; i < _rects.Count; i++)
                b = b.Union(_rects[i]);
            return b;
        }
    }

    /// <summary>Sum of every rect's <c>Width * Height</c>, which may double-
    /// count areas where the rects overlap (i.e. without calling
    /// <see cref="Coalesce"/> first).</summary>
    public long Area
    {
        get
        {
            long a = 0;
            for (int i = 0; i < _rects.Count; i++)
                a += (long)_rects[i].Width * _rects[i].Height;
            return a;
        }
    }

    public static DamageRegion FromRect(PixelRect rect)
        => rect.IsEmpty ? Empty : new DamageRegion(new[] { rect });

    public static DamageRegion FromRects(IEnumerable<PixelRect> rects)
        => new DamageRegion(rects);

    /// <summary>The whole surface as damage — the explicit full-frame case.</summary>
    public static DamageRegion Full(PixelSize size)
        => size.IsEmpty ? new DamageRegion() : FromRect(new PixelRect(0, 0, size.Width, size.Height));

    public DamageRegion Union(PixelRect rect)
    {
        // Appends without merging, so the result may hold overlapping or duplicate rects until
        // Coalesce.
        if (rect.IsEmpty) return this;
        var owned = new PixelRect[_rects.Count + 1];
        for (int i = 0; i < _rects.Count; i++)
            owned[i] = _rects[i];
        owned[owned.Length - 1] = rect;
        return new DamageRegion(owned);
    }

    public DamageRegion Union(DamageRegion? other)
    {
        // Returns an existing instance instead of copying; this is sound because regions are
        // immutable.
        if (other is null || other.IsEmpty) return this;
        if (IsEmpty) return other;
        var owned = new PixelRect[_rects.Count + other._rects.Count];
        for (int i = 0; i < _rects.Count; i++) owned[i] = _rects[i];
        for (int i = 0; i < other._rects.Count; i++) owned[_rects.Count + i] = other._rects[i];
        return new DamageRegion(owned);
    }

    /// <summary>Backend-friendly alias for <see cref="Union(PixelRect)"/>.</summary>
    public DamageRegion Merge(PixelRect rect) => Union(rect);

    /// <summary>
    /// Coalesce overlapping rects into their union (repeatedly, until no two
    /// rects intersect), per §5.6.2.
    /// </summary>
    public DamageRegion Coalesce()
    {
        // With fewer than two rects there is nothing to merge, so the same instance is returned.
        if (_rects.Count < 2) return this;
        var work = new List<PixelRect>(_rects);
        bool merged;
        do
        {
            merged = false;
            // The scan restarts from the first pair after every merge, because the grown rect may
            // now hit rects already checked.
            for (int i = 0; i < work.Count && !merged; i++)
            {
                for (int j = i + 1; j < work.Count; j++)
                {
                    if (work[i].Intersects(work[j]))
                    {
                        // The union is the bounding box, so merging can add area that was never
                        // dirty. For example, (0,0,10,10) and (5,5,10,10) merge to (0,0,15,15):
                        // 225 pixels instead of 175.
                        work[i] = work[i].Union(work[j]);
                        work.RemoveAt(j);
                        merged = true;
                        break;
                    }
                }
            }
        } while (merged);

        // An unchanged count means no merge happened, so the same instance is reused.
        return work.Count == _rects.Count ? this : new DamageRegion(work.ToArray());
    }

    public override string ToString()
        => IsEmpty
            ? "damage[none]"
            : System.FormattableString.Invariant($"damage[{_rects.Count} rects, bounds={Bounds}]");
}

internal static class PixelRectExtensions
{
    /// <summary>
    /// The comparisons are strict, so rects that only share an edge (a.Right == b.X) do not
    /// intersect and stay separate through Coalesce.
    /// </summary>
    public static bool Intersects(this PixelRect a, PixelRect b)
        => a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;
}
