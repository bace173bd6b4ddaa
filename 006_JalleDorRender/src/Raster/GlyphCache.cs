using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.Graphics.Text;

namespace JalleDor.Render.Raster;

/// <summary>
/// LRU cache of <see cref="GlyphMask"/>s: bounded by entry count and total bytes, with hit,
/// miss and eviction counters. Instance-owned and not thread-safe: one owner uses it at a
/// time. Small glyph ids are also indexed in per-face fast buckets.
/// </summary>
internal sealed partial class GlyphCache
{
    /// <summary>
    /// Number of leading _fastBuckets slots in use, at most MaxFastBuckets; slot 0 is the most
    /// recently used.
    /// </summary>
    private int _fastBucketCount;

    /// <summary>Default entry bound.</summary>
    public const int DefaultMaxEntries = 8192;

    /// <summary>Default byte bound over coverage plus bookkeeping.</summary>
    public const long DefaultMaxBytes = 8L << 20;

    private const int MaxFastBuckets = 8;

    private GlyphMask? _head;
    private GlyphMask? _tail;
    private readonly Dictionary<GlyphKey, GlyphMask> _map = new Dictionary<GlyphKey, GlyphMask>();
    private readonly FaceFastBucket[] _fastBuckets = new FaceFastBucket[MaxFastBuckets];

    public GlyphCache(int maxEntries = DefaultMaxEntries, long maxBytes = DefaultMaxBytes)
    {
        if (maxEntries < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxEntries));
        }
        if (maxBytes < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        }
        MaxEntries = maxEntries;
        MaxBytes = maxBytes;
    }

    public int MaxEntries { get; }

    public long MaxBytes { get; }

    public int Count => _map.Count;

    public long Bytes { get; private set; }

    /// <summary>Lookups that found a mask (including cached-miss empties).</summary>
    public long Hits { get; private set; }

    /// <summary>Lookups that found nothing.</summary>
    public long Misses { get; private set; }

    /// <summary>Entries dropped to stay under the bounds.</summary>
    public long Evictions { get; private set; }

    /// <summary>
    /// Masks of one (face, variation, size, style, bold) tuple, indexed by glyph id and
    /// subpixel step, so small glyph ids are found without building a <see cref="GlyphKey"/>.
    /// </summary>
    internal sealed partial class FaceFastBucket(FontFace face, FontVariation variation, int sizeBucket, GlyphStyle style, int boldBucket)
    {
        public readonly FontFace Face = face;
        public readonly FontVariation Variation = variation;
        public readonly int SizeBucket = sizeBucket;
        public readonly GlyphStyle Style = style;
        public readonly int BoldBucket = (style & GlyphStyle.SyntheticBold) != 0 ? boldBucket : 0;
        public const int FastGlyphLimit = 512;
        public readonly GlyphMask?[] Masks = new GlyphMask?[FastGlyphLimit * GlyphKey.SubpixelSteps];

        /// <summary>Whether a glyph of this tuple belongs here; the bold bucket counts only for bold styles.</summary>
        public bool Matches(FontFace face, in FontVariation variation, int sizeBucket, GlyphStyle style, int boldBucket) =>
            ReferenceEquals(Face, face) && SizeBucket == sizeBucket && Style == style
            && BoldBucket == ((style & GlyphStyle.SyntheticBold) != 0 ? boldBucket : 0) && Variation.Equals(variation);
    }

    /// <summary>
    /// The bucket for the (face, variation, size, style, bold) tuple. A found bucket moves to
    /// the front; a new one is filled from the cached masks and inserted at the front.
    /// </summary>
    public FaceFastBucket GetOrCreateBucket(FontFace face, in FontVariation variation, int sizeBucket, GlyphStyle style, int boldBucket)
    {
        int count = _fastBucketCount;
        for (int i = 0; i < count; i++)
        {
            var candidate = _fastBuckets[i];
            if (candidate.Matches(face, in variation, sizeBucket, style, boldBucket))
            {
                // Swaps the hit with slot 0, so the old front bucket takes its place instead of
                // every slot shifting.
                if (i > 0)
                {
                    _fastBuckets[i] = _fastBuckets[0];
                    _fastBuckets[0] = candidate;
                }
                return candidate;
            }
        }

        var bucket = new FaceFastBucket(face, variation, sizeBucket, style, boldBucket);
        // A new bucket is filled from masks already cached, so it finds earlier rasterizations.
        for (var node = _head; node is not null; node = node.Next)
        {
            var key = node.Key;
            if (key.Glyph < FaceFastBucket.FastGlyphLimit
                && bucket.Matches(key.Face, key.Variation, key.SizeBucket, key.Style, key.BoldBucket))
            {
                // The index is glyph * 4 + subpixel step, which needs SubpixelX below
                // SubpixelSteps (4). Example: glyph 10 and step 3 give 43, within the 512 * 4
                // slots.
                bucket.Masks[(key.Glyph << 2) | key.SubpixelX] = node;
            }
        }

        // When all eight slots are full, the shift overwrites the last bucket and drops it; its
        // masks stay in the map and the list.
        int insertAt = count < MaxFastBuckets ? _fastBucketCount++ : MaxFastBuckets - 1;
        for (int i = insertAt; i > 0; i--)
        {
            _fastBuckets[i] = _fastBuckets[i - 1];
        }
        _fastBuckets[0] = bucket;
        return bucket;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void RecordFastHit(GlyphMask mask)
    {
        Hits++;
        MoveToFront(mask);
    }

    /// <summary>A cached mask for the key, promoted on hit; false on a miss.</summary>
    public bool TryGet(in GlyphKey key, out GlyphMask? mask)
    {
        if (_map.TryGetValue(key, out var hit))
        {
            Hits++;
            MoveToFront(hit);
            mask = hit;
            return true;
        }

        Misses++;
        mask = null;
        return false;
    }

    /// <summary>
    /// Stores a rasterized mask (possibly empty), then evicts from the LRU end until both
    /// bounds hold; the newest entry survives even when it alone exceeds a bound.
    /// </summary>
    public void Add(GlyphMask mask)
    {
        // A duplicate key is removed first so Bytes and the list drop the old mask; Dictionary.Add
        // would throw otherwise.
        if (_map.TryGetValue(mask.Key, out var replaced))
        {
            Remove(replaced);
        }

        _map.Add(mask.Key, mask);
        // Only the first matching bucket is updated.
        if (mask.Key.Glyph < FaceFastBucket.FastGlyphLimit && _fastBucketCount > 0)
        {
            var key = mask.Key;
            for (int i = 0; i < _fastBucketCount; i++)
            {
                var bucket = _fastBuckets[i];
                if (bucket.Matches(key.Face, key.Variation, key.SizeBucket, key.Style, key.BoldBucket))
                {
                    bucket.Masks[(key.Glyph << 2) | key.SubpixelX] = mask;
                    break;
                }
            }
        }

        Bytes += mask.Bytes;
        mask.Prev = null;
        mask.Next = _head;
        if (_head is not null)
        {
            _head.Prev = mask;
        }
        _head = mask;
        if (_tail is null)
        {
            _tail = mask;
        }

        // Evicts from the tail but stops at the new mask, so a single oversized mask stays and
        // Bytes remains above MaxBytes.
        while ((_map.Count > MaxEntries || Bytes > MaxBytes) && _tail is not null && !ReferenceEquals(_tail, mask))
        {
            Remove(_tail);
            Evictions++;
        }
    }

    /// <summary>Drops every entry and fast bucket; the counters are kept.</summary>
    public void Clear()
    {
        _map.Clear();
        // Buckets reference masks, so they are dropped together with the map.
        Array.Clear(_fastBuckets, 0, _fastBucketCount);
        _fastBucketCount = 0;
        _head = _tail = null;
        Bytes = 0;
    }

    /// <summary>Resets the atlas slot of every mask whose slot is no longer valid.</summary>
    internal void ClearInvalidSlots()
    {
        for (var node = _head; node is not null; node = node.Next)
        {
            if (node.Slot.Page is not null && !node.Slot.IsValid)
            {
                node.Slot = default;
            }
        }
    }

    private void Remove(GlyphMask m)
    {
        _map.Remove(m.Key);
        if (m.Key.Glyph < FaceFastBucket.FastGlyphLimit && _fastBucketCount > 0)
        {
            var key = m.Key;
            for (int i = 0; i < _fastBucketCount; i++)
            {
                var bucket = _fastBuckets[i];
                if (bucket.Matches(key.Face, key.Variation, key.SizeBucket, key.Style, key.BoldBucket))
                {
                    int index = (key.Glyph << 2) | key.SubpixelX;
                    // Clears the slot only while it still holds this mask.
                    if (ReferenceEquals(bucket.Masks[index], m))
                    {
                        bucket.Masks[index] = null;
                    }
                    break;
                }
            }
        }

        Bytes -= m.Bytes;
        Unlink(m);
    }

    /// <summary>
    /// A null neighbour means m was at that end, so head or tail moves instead.
    /// </summary>
    private void Unlink(GlyphMask m)
    {
        if (m.Prev is not null)
        {
            m.Prev.Next = m.Next;
        }
        else
        {
            _head = m.Next;
        }

        if (m.Next is not null)
        {
            m.Next.Prev = m.Prev;
        }
        else
        {
            _tail = m.Prev;
        }

        m.Prev = m.Next = null;
    }

    /// <summary>
    /// m must be linked in this list; the head is left as it is. Unlink clears its links before it
    /// is relinked at the front.
    /// </summary>
    private void MoveToFront(GlyphMask m)
    {
        if (ReferenceEquals(_head, m))
        {
            return;
        }

        Unlink(m);
        m.Next = _head;
        if (_head is not null)
        {
            _head.Prev = m;
        }
        _head = m;
        if (_tail is null)
        {
            _tail = m;
        }
    }
}
