using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Value equality over gradient stop sequences: offsets compare IEEE-exactly,
/// colours componentwise. Lets <em>independently constructed</em> equal stop
/// sequences share one lut, e.g. two button styles that build equal
/// GradientStop[]s. Hash-combined over length + per-stop offset/colour bits.
/// </summary>
internal readonly struct StopsKey : IEquatable<StopsKey>
{
    private readonly IReadOnlyList<GradientStop> _stops;
    private readonly int _hash;

    public StopsKey(IReadOnlyList<GradientStop> stops)
    {
        _stops = stops;
        // Index loops over the two usual list shapes: arrays avoid an interface
        // dispatch per element; other IReadOnlyLists go through the indexer.
        if (stops is GradientStop[] arr)
        {
            int h = HashCodeCompat.Combine(KeyHash.Seed, arr.Length);
            for (int i = 0; i < arr.Length; i++)
            {
                ref var s = ref arr[i];
                // Both branches must combine in the same order. An array key and a list key with
                // equal stops have to hash equal, and Freeze reuses this hash.
                h = HashCodeCompat.Combine(h, s.Offset.GetHashCode(), KeyHash.Hash(s.Color));
            }
            _hash = h;
        }
        else
        {
            int count = stops.Count;
            int h = HashCodeCompat.Combine(KeyHash.Seed, count);
            for (int i = 0; i < count; i++)
            {
                var s = stops[i];
                h = HashCodeCompat.Combine(h, s.Offset.GetHashCode(), KeyHash.Hash(s.Color));
            }
            _hash = h;
        }
    }

    public IReadOnlyList<GradientStop> Stops => _stops;

    /// <summary>
    /// Detaches the key from the caller's list: a fresh array holding the
    /// current values, with the hash computed at construction. The entry then carries the
    /// frozen sequence (<see cref="GradientLutCache"/>), so a list mutated
    /// after the entry is built can neither retag an existing entry nor steer
    /// a later lookup into it.
    /// </summary>
    public StopsKey Freeze()
    {
        if (_stops is GradientStop[] arr)
        {
            var copy = new GradientStop[arr.Length];
            Array.Copy(arr, copy, arr.Length);
            // Reusing the hash is valid only because the copy holds exactly the values hashed at
            // construction.
            return new StopsKey(copy, _hash);
        }
        else
        {
            var copy = new GradientStop[_stops.Count];
            for (int i = 0; i < copy.Length; i++) copy[i] = _stops[i];
            return new StopsKey(copy, _hash);
        }
    }
    private StopsKey(GradientStop[] frozen, int hash) { _stops = frozen; _hash = hash; }

    public bool Equals(StopsKey other)
    {
        // Unequal hashes reject most mismatches before any element is compared.
        if (_hash != other._hash) return false;
        // Two arrays (the frozen case): direct element access instead of an
        // interface indexer per element. Arbitrary IReadOnlyLists keep the
        // interface path.
        if (_stops is GradientStop[] a && other._stops is GradientStop[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (!KeyHash.Same(a[i].Offset, b[i].Offset) ||
                    !KeyHash.Same(a[i].Color, b[i].Color)) return false;
            return true;
        }
        int n = _stops.Count;
        if (n != other._stops.Count) return false;
        for (int i = 0; i < n; i++)
            if (!KeyHash.Same(_stops[i].Offset, other._stops[i].Offset) ||
                !KeyHash.Same(_stops[i].Color, other._stops[i].Color)) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is StopsKey k && Equals(k);
    public override int GetHashCode() => _hash;
}

/// <summary>
/// Bounded LRU of premultiplied gradient lookup tables keyed by
/// <see cref="StopsKey"/>, layered over a per-brush identity fast path:
/// repeat submissions of one brush keep a direct reference
/// (<see cref="GradientBrush"/> is immutable, so identity implies value
/// equality), and a rebuilt brush over equal stops hits the map instead of
/// relerping. The fast path and the LRU link structure assume the
/// single-thread-per-device contract of <see cref="GraphicsDevice"/>.
/// </summary>
/// <remarks>
/// Every <c>_map</c> member is exactly one node of the doubly linked list
/// running from <c>_head</c> to <c>_tail</c>; a node in no chain has null links.
/// </remarks>
internal sealed class GradientLutCache
{
    public const int DefaultMaxEntries = 256;

    private sealed class Entry
    {
        public Entry(StopsKey key, Vector4[] lut) { Key = key; Lut = lut; }
        public StopsKey Key { get; }   // the detached frozen snapshot, never the caller's list
        public Vector4[] Lut { get; }
        public Entry? Prev, Next;
    }

    private readonly Dictionary<StopsKey, Entry> _map = new();
    private readonly int _maxEntries;
    private Entry? _head;   // most recent
    private Entry? _tail;   // least recent (first eviction victim)

    /// <summary>
    /// At least one entry, so a full map always has a tail to evict.
    /// </summary>
    public GradientLutCache(int maxEntries = DefaultMaxEntries) =>
        _maxEntries = Math.Max(1, maxEntries);

    public int Count => _map.Count;
    public long Builds { get; private set; }

    // Identity fast path: the previously submitted brush and its lut.
    private GradientBrush? _lastBrush;
    private Vector4[]? _lastLut;
    private StopsKey _lastKey;

    public Vector4[] Get(GradientBrush brush) => Get(brush, out _);

    /// <summary>
    /// Returns the brush's lut and, through <paramref name="key"/>, the
    /// lut's key — the <em>frozen</em> value snapshot, not the caller's
    /// list, so nothing downstream keys a cache on the live
    /// <see cref="GradientBrush.Stops"/>.
    /// </summary>
    public Vector4[] Get(GradientBrush brush, out StopsKey key)
    {
        // An identity hit skips hashing and the recency update, so the entry may be evicted
        // meanwhile. The returned lut stays usable because it is never written after it is built.
        if (ReferenceEquals(brush, _lastBrush)) { key = _lastKey; return _lastLut!; }
        // This key wraps the live list and serves only the lookup; the map always stores a frozen
        // copy.
        var k = new StopsKey(brush.Stops);
        if (_map.TryGetValue(k, out var e))
        {
            MoveToFront(e);
        }
        else
        {
            // Eviction happens before insertion, so Count never exceeds _maxEntries.
            if (_map.Count >= _maxEntries && _tail is { } victim)
            {
                Unlink(victim);
                _map.Remove(victim.Key);
            }
            // One extra slot repeats the end colour, so a lookup index that rounds up to Size
            // stays in bounds.
            var lut = new Vector4[GradientLut.Size + 1];
            GradientLut.Build(brush.Stops, lut.AsSpan(0, GradientLut.Size));
            lut[GradientLut.Size] = lut[GradientLut.Size - 1];
            Builds++;
            // The map is keyed by e.Key, the frozen snapshot, never by k.
            e = new Entry(k.Freeze(), lut);
            _map[e.Key] = e;
            MoveToFront(e);
        }
        _lastBrush = brush;
        _lastLut = e.Lut;
        _lastKey = e.Key;
        key = e.Key;
        return e.Lut;
    }

    private void MoveToFront(Entry e)
    {
        if (ReferenceEquals(_head, e)) return;      // already most recent
        // For a new node this is a no-op: its links are null and it is neither head nor tail.
        Unlink(e);
        e.Next = _head;
        if (_head != null) _head.Prev = e;
        _head = e;
        // Only the first node inserted into an empty list becomes the tail here.
        _tail ??= e;
    }

    // A node that is in no chain (null links, not head or tail) is left unchanged.
    private void Unlink(Entry e)
    {
        // The ends are moved only when this node actually is the head or tail, so an unlinked node
        // leaves them alone.
        if (e.Prev != null) e.Prev.Next = e.Next;
        else if (ReferenceEquals(_head, e)) _head = e.Next;
        if (e.Next != null) e.Next.Prev = e.Prev;
        else if (ReferenceEquals(_tail, e)) _tail = e.Prev;
        e.Prev = e.Next = null;
    }
}
