/*
 * Caches atlas slots holding rasterised path coverage, keyed by a PathMaskKey that captures path
 * geometry, transform, stroke, device area and anti-aliasing. TryGet checks each slot against its
 * page generation, so repacking an atlas page expires that page's entries. Add stores slots only
 * from non-transient pages, and when the map is full it runs at most one median-frame trim per
 * frame. The key hashes all of its inputs once at construction and compares them field by field in
 * Equals, using the stored hash as a fast reject. PruneInvalid lets callers sweep expired entries
 * without waiting for lookups to find them.
 */
using JalleDor.Graphics;
using JalleDor.Render.Raster;
using System.Numerics;

namespace JalleDor.Render.Gpu.Atlas;

/// <summary>
/// Cache of rasterised path masks in the atlas. Entries whose slot was invalidated are dropped on lookup;
/// when full, entries used at or before the median frame are trimmed once per frame.
/// </summary>
internal sealed class PathMaskCache
{
    public const int DefaultMaxEntries = 2048;

    /// <summary>Paths with more points than this are not cached.</summary>
    public const int MaxCachedPoints = 4096;

    /// <summary>
    /// Entry is a class so TryGet can refresh LastUsed on the stored instance without re-inserting
    /// it into the map.
    /// </summary>
    private readonly Dictionary<PathMaskKey, Entry> _map = new();
    /// <summary>
    /// Frame of the last trim; -1 means none yet, so the first Add that finds the map full always
    /// trims.
    /// </summary>
    private long _lastTrimFrame = -1;

    public PathMaskCache(int maxEntries = DefaultMaxEntries)
    {
        // Capacities below 16 are raised to 16.
        MaxEntries = Math.Max(16, maxEntries);
    }

    public int MaxEntries { get; }
    public int Count => _map.Count;
    public long Hits { get; private set; }
    public long Misses { get; private set; }

    public bool TryGet(in PathMaskKey key, long frame, out AtlasSlot slot)
    {
        if (_map.TryGetValue(key, out Entry? entry))
        {
            // A slot is valid only while its page's generation is unchanged, so an Invalidate on
            // the page expires every slot packed before it.
            if (entry.Slot.IsValid)
            {
                entry.LastUsed = frame;
                entry.Slot.Touch(frame);
                slot = entry.Slot;
                Hits++;
                return true;
            }
            // An expired entry is removed here, and the lookup counts as a miss.
            _map.Remove(key);
        }
        Misses++;
        slot = default;
        return false;
    }

    /// <summary>Cache a slot; slots on transient pages are never cached.</summary>
    public void Add(in PathMaskKey key, AtlasSlot slot, long frame)
    {
        if (slot.Page is null || slot.Page.IsTransient) { return; }
        // The frame guard stops a burst of Adds in one frame from re-sorting the whole map each
        // time; later Adds in that frame fall through to the next check.
        if (_map.Count >= MaxEntries && _lastTrimFrame != frame)
        {
            _lastTrimFrame = frame;
            Trim(frame);
        }
        // If the map is still full after trimming, for example because every entry was used this
        // frame, the slot is simply not cached.
        if (_map.Count >= MaxEntries) { return; }
        _map[key] = new Entry { Slot = slot, LastUsed = frame };
    }

    /// <summary>Drop every entry whose slot is no longer valid.</summary>
    public void PruneInvalid()
    {
        if (_map.Count == 0) { return; }
        List<PathMaskKey>? stale = null;
        foreach (KeyValuePair<PathMaskKey, Entry> pair in _map)
        {
            if (!pair.Value.Slot.IsValid)
            {
                (stale ??= new List<PathMaskKey>()).Add(pair.Key);
            }
        }
        if (stale is null) { return; }
        foreach (PathMaskKey key in stale)
        {
            _map.Remove(key);
        }
    }

    private void Trim(long frame)
    {
        var lastUsed = new List<long>(_map.Count);
        foreach (Entry entry in _map.Values)
        {
            lastUsed.Add(entry.LastUsed);
        }
        lastUsed.Sort();
        // Count / 2 picks the upper middle value: for LastUsed values 3, 5, 7 and 9 it picks 7, so
        // at frame 10 the entries last used at 3, 5 and 7 are removed and only 9 stays.
        long median = lastUsed[lastUsed.Count / 2];
        var remove = new List<PathMaskKey>();
        foreach (KeyValuePair<PathMaskKey, Entry> pair in _map)
        {
            // Entries used in the current frame are kept even when they are at or below the
            // median, so slots drawn this frame stay cached.
            if (!pair.Value.Slot.IsValid || (pair.Value.LastUsed <= median && pair.Value.LastUsed < frame))
            {
                remove.Add(pair.Key);
            }
        }
        foreach (PathMaskKey key in remove)
        {
            _map.Remove(key);
        }
    }

    public void Clear() => _map.Clear();

    private sealed class Entry
    {
        public AtlasSlot Slot;
        public long LastUsed;
    }
}

/// <summary>
/// Identity of a vector-rasterised path mask: path + transform + stroke parameters + device area +
/// anti-aliasing, used to cache the rendered coverage in the atlas.
/// </summary>
internal readonly partial struct PathMaskKey : IEquatable<PathMaskKey>
{
    private readonly VectorPath _path;
    private readonly Stroke? _stroke;
    private readonly Matrix3x2 _matrix;
    private readonly PixelRect _area;
    private readonly bool _antiAlias;
    private readonly int _hash;

    public PathMaskKey(VectorPath path, Stroke? stroke, in Matrix3x2 matrix, PixelRect area, bool antiAlias)
    {
        _path = path;
        _stroke = stroke;
        _matrix = matrix;
        _area = area;
        _antiAlias = antiAlias;
        // The hash is computed once here over the same components Equals compares, so GetHashCode
        // is O(1), but constructing a key walks every verb and point.
        int hash = HashCodeCompat.Combine(KeyHash.Seed, (int)path.FillRule, area.GetHashCode(), antiAlias ? 1 : 0);
        hash = HashCodeCompat.Combine(hash,
            matrix.M11.GetHashCode(), matrix.M12.GetHashCode(), matrix.M21.GetHashCode());
        hash = HashCodeCompat.Combine(hash,
            matrix.M22.GetHashCode(), matrix.M31.GetHashCode(), matrix.M32.GetHashCode());
        foreach (PathVerb verb in path.Verbs)
        {
            // Verbs are folded in one byte at a time with a multiply-by-31 step rather than
            // through Combine.
            hash = unchecked(hash * 31 + (byte)verb);
        }
        foreach (Point point in path.Points)
        {
            hash = HashCodeCompat.Combine(hash, point.X.GetHashCode(), point.Y.GetHashCode());
        }
        if (stroke is not null) { hash = HashCodeCompat.Combine(hash, StrokeHash(stroke)); }
        _hash = hash;
    }

    /// <summary>Whether the path is small enough to cache its mask.</summary>
    public static bool IsCacheable(VectorPath path) => path.Points.Length <= PathMaskCache.MaxCachedPoints;

    private static int StrokeHash(Stroke s)
    {
        // Cap and Join share one int, with Join shifted up by eight bits.
        int hash = HashCodeCompat.Combine(s.Width.GetHashCode(), (int)s.Cap | ((int)s.Join << 8),
            s.MiterLimit.GetHashCode(), s.DashOffset.GetHashCode());
        IReadOnlyList<float>? dashes = s.Dashes;
        if (dashes is not null)
        {
            for (int i = 0; i < dashes.Count; i++) { hash = HashCodeCompat.Combine(hash, dashes[i].GetHashCode()); }
        }
        return hash;
    }

    private static bool StrokeEquals(Stroke? a, Stroke? b)
    {
        if (ReferenceEquals(a, b)) { return true; }
        if (a is null || b is null) { return false; }
        if (!KeyHash.Same(a.Width, b.Width) || a.Cap != b.Cap || a.Join != b.Join
            || !KeyHash.Same(a.MiterLimit, b.MiterLimit) || !KeyHash.Same(a.DashOffset, b.DashOffset))
        {
            return false;
        }
        IReadOnlyList<float>? da = a.Dashes;
        IReadOnlyList<float>? db = b.Dashes;
        // A null dash list equals only another null list; an empty list is not equal to null.
        if (da is null || db is null) { return da is null && db is null; }
        if (da.Count != db.Count) { return false; }
        for (int i = 0; i < da.Count; i++)
        {
            if (!KeyHash.Same(da[i], db[i])) { return false; }
        }
        return true;
    }

    private static bool SameMatrix(in Matrix3x2 a, in Matrix3x2 b) =>
        KeyHash.Same(a.M11, b.M11) && KeyHash.Same(a.M12, b.M12) && KeyHash.Same(a.M21, b.M21)
        && KeyHash.Same(a.M22, b.M22) && KeyHash.Same(a.M31, b.M31) && KeyHash.Same(a.M32, b.M32);

    /// <summary>
    /// Same path (by reference, or by fill rule, verbs and NaN-stable points), transform, stroke,
    /// area and antialiasing.
    /// </summary>
    public bool Equals(PathMaskKey other)
    {
        // The stored hash is checked first as a cheap reject before the component-by-component
        // float comparisons.
        if (_hash != other._hash || _antiAlias != other._antiAlias || !_area.Equals(other._area)
            || !SameMatrix(_matrix, other._matrix) || !StrokeEquals(_stroke, other._stroke)) { return false; }
        // When both keys hold the same path instance, the verb and point walk is skipped.
        if (ReferenceEquals(_path, other._path)) { return true; }
        if (_path.FillRule != other._path.FillRule || !_path.Verbs.SequenceEqual(other._path.Verbs)) { return false; }
        ReadOnlySpan<Point> a = _path.Points, b = other._path.Points;
        if (a.Length != b.Length) { return false; }
        for (int i = 0; i < a.Length; i++)
        {
            if (!KeyHash.Same(a[i].X, b[i].X) || !KeyHash.Same(a[i].Y, b[i].Y)) { return false; }
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is PathMaskKey other && Equals(other);
    public override int GetHashCode() => _hash;
}
