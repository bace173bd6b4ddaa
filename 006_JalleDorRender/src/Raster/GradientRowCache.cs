using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// The exact parameter set a linear, radial, conical, or conic gradient was rendered with  -
/// which geometry it interpolates along, and how it wraps - independent of where on the
/// surface, at what coverage, paint size, or backend it is drawn. Two renders with the same
/// shape sample the same gradient regardless of the rectangle they fill.
/// </summary>
[System.Runtime.CompilerServices.Union]
internal readonly partial struct GradientShape : System.Runtime.CompilerServices.IUnion, IEquatable<GradientShape>
{
    /// <summary>
    /// Marks each kind of interpolation geometry.
    /// </summary>
    public const byte KindLinear = 1;
    public const byte KindRadial = 2;
    public const byte KindConical = 3;
    public const byte KindConic = 4;

    /// <summary>
    /// Only the fields of the current kind hold meaning. Float and double fields overlap in
    /// Payload, so reading the other set gives reinterpreted bits.
    /// </summary>
    private readonly Payload _p;
    /// <summary>
    /// Computed once in the constructor. A default instance has tag 0 and hash 0, so HasValue is
    /// false and Value is null.
    /// </summary>
    private readonly int _hash;
    private readonly byte _tag;
    private readonly byte _spread;

    /// <summary>
    /// Shape for a linear gradient along its axis from its start point.
    /// </summary>
    public GradientShape(LinearGradientShape s)
    {
        _tag = KindLinear;
        _spread = (byte)s.Spread;
        _p = new Payload
        {
            F0 = s.StartX,
            F1 = s.StartY,
            F2 = s.AxisX,
            F3 = s.AxisY,
        };

        // Kind and spread go into the hash, so the same numbers under another kind or spread mode
        // usually hash apart.
        int h = HashCodeCompat.Combine(KindLinear, _spread, s.StartX.GetHashCode(), s.StartY.GetHashCode());
        _hash = HashCodeCompat.Combine(h, s.AxisX.GetHashCode(), s.AxisY.GetHashCode());
    }

    public GradientShape(RadialGradientShape s)
    {
        _tag = KindRadial;
        _spread = (byte)s.Spread;
        _p = new Payload
        {
            F0 = s.CenterX,
            F1 = s.CenterY,
            F2 = s.InvRadius,
        };

        int h = HashCodeCompat.Combine(KindRadial, _spread, s.CenterX.GetHashCode(), s.CenterY.GetHashCode());
        _hash = HashCodeCompat.Combine(h, s.InvRadius.GetHashCode());
    }

    public GradientShape(ConicGradientShape s)
    {
        _tag = KindConic;
        _spread = (byte)s.Spread;
        _p = new Payload
        {
            F0 = s.CenterX,
            F1 = s.CenterY,
            F2 = s.StartAngle,
            F3 = s.SweepBias,
            F4 = s.SweepScale,
        };

        int h = HashCodeCompat.Combine(KindConic, _spread, s.CenterX.GetHashCode(), s.CenterY.GetHashCode());
        _hash = HashCodeCompat.Combine(h, s.StartAngle.GetHashCode(), s.SweepBias.GetHashCode(), s.SweepScale.GetHashCode());
    }

    public GradientShape(TwoPointConicalShape s)
    {
        _tag = KindConical;
        _spread = (byte)s.Spread;
        _p = new Payload
        {
            D0 = s.Fx,
            D1 = s.Fy,
            D2 = s.Norm,
            D3 = s.Cdx,
            D4 = s.Cdy,
            D5 = s.R0,
            D6 = s.Dr,
            D7 = s.A,
        };

        int h = HashCodeCompat.Combine(KindConical, _spread, s.Fx.GetHashCode(), s.Fy.GetHashCode());
        h = HashCodeCompat.Combine(h, s.Norm.GetHashCode(), s.Cdx.GetHashCode(), s.Cdy.GetHashCode());
        _hash = HashCodeCompat.Combine(h, s.R0.GetHashCode(), s.Dr.GetHashCode(), s.A.GetHashCode());
    }

    /// <summary>Whether a gradient shape has actually been assigned.</summary>
    public bool HasValue => _tag != 0;

    /// <summary>The underlying shape, or <see langword="null"/> if no shape has been given.</summary>
    public object? Value => _tag switch
    {
        KindLinear => new LinearGradientShape(_p.F0, _p.F1, _p.F2, _p.F3, (SpreadMode)_spread),
        KindRadial => new RadialGradientShape(_p.F0, _p.F1, _p.F2, (SpreadMode)_spread),
        KindConic => new ConicGradientShape(_p.F0, _p.F1, _p.F2, _p.F3, _p.F4, (SpreadMode)_spread),
        KindConical => new TwoPointConicalShape(_p.D0, _p.D1, _p.D2, _p.D3, _p.D4, _p.D5, _p.D6, _p.D7, (SpreadMode)_spread),
        _ => null,
    };

    /// <summary>Reads the shape as a linear gradient, if that is what it is.</summary>
    public bool TryGetValue(out LinearGradientShape value)
    {
        if (_tag == KindLinear)
        {
            value = new LinearGradientShape(_p.F0, _p.F1, _p.F2, _p.F3, (SpreadMode)_spread);
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>Reads the shape as a radial gradient, if that is what it is.</summary>
    public bool TryGetValue(out RadialGradientShape value)
    {
        if (_tag == KindRadial)
        {
            value = new RadialGradientShape(_p.F0, _p.F1, _p.F2, (SpreadMode)_spread);
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>Reads the shape as a conic gradient, if that is what it is.</summary>
    public bool TryGetValue(out ConicGradientShape value)
    {
        if (_tag == KindConic)
        {
            value = new ConicGradientShape(_p.F0, _p.F1, _p.F2, _p.F3, _p.F4, (SpreadMode)_spread);
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>Reads the shape as a two-point conical gradient, if that is what it is.</summary>
    public bool TryGetValue(out TwoPointConicalShape value)
    {
        if (_tag == KindConical)
        {
            value = new TwoPointConicalShape(_p.D0, _p.D1, _p.D2, _p.D3, _p.D4, _p.D5, _p.D6, _p.D7, (SpreadMode)_spread);
            return true;
        }

        value = default;
        return false;
    }

    public static GradientShape Linear(float startX, float startY, float axisX, float axisY, SpreadMode spread)
        => new(new LinearGradientShape(startX, startY, axisX, axisY, spread));

    public static GradientShape Radial(float centerX, float centerY, float invRadius, SpreadMode spread)
        => new(new RadialGradientShape(centerX, centerY, invRadius, spread));

    public static GradientShape Conical(double fx, double fy, double norm,
                                         double cdx, double cdy,
                                         double r0, double dr, double a,
                                         SpreadMode spread)
        => new(new TwoPointConicalShape(fx, fy, norm, cdx, cdy, r0, dr, a, spread));

    public static GradientShape Conic(float centerX, float centerY, float startAngle,
                                      float sweepBias, float sweepScale, SpreadMode spread)
        => new(new ConicGradientShape(centerX, centerY, startAngle, sweepBias, sweepScale, spread));

    /// <summary>
    /// Same kind, spread and parameters. The float kinds compare F0..F4 and the conical kind
    /// D0..D7, NaN-stable, so equal shapes also hash equal.
    /// </summary>
    public bool Equals(GradientShape other)
    {
        if (_tag != other._tag || _spread != other._spread || _hash != other._hash) { return false; }
        Payload a = _p, b = other._p;
        return _tag == KindConical
            ? a.D0.Equals(b.D0) && a.D1.Equals(b.D1) && a.D2.Equals(b.D2) && a.D3.Equals(b.D3)
              && a.D4.Equals(b.D4) && a.D5.Equals(b.D5) && a.D6.Equals(b.D6) && a.D7.Equals(b.D7)
            : a.F0.Equals(b.F0) && a.F1.Equals(b.F1) && a.F2.Equals(b.F2) && a.F3.Equals(b.F3) && a.F4.Equals(b.F4);
    }

    public override bool Equals(object? obj) => obj is GradientShape shape && Equals(shape);
    public override int GetHashCode() => _hash;

    /// <summary>
    /// Explicit layout lets the four-float, five-float and eight-double shapes share one 64-byte
    /// block. F0..F4 cover bytes 0-19 and D0..D7 cover bytes 0-63.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
    private struct Payload
    {
        [System.Runtime.InteropServices.FieldOffset(0)] public float F0;
        [System.Runtime.InteropServices.FieldOffset(4)] public float F1;
        [System.Runtime.InteropServices.FieldOffset(8)] public float F2;
        [System.Runtime.InteropServices.FieldOffset(12)] public float F3;
        [System.Runtime.InteropServices.FieldOffset(16)] public float F4;

        [System.Runtime.InteropServices.FieldOffset(0)] public double D0;
        [System.Runtime.InteropServices.FieldOffset(8)] public double D1;
        [System.Runtime.InteropServices.FieldOffset(16)] public double D2;
        [System.Runtime.InteropServices.FieldOffset(24)] public double D3;
        [System.Runtime.InteropServices.FieldOffset(32)] public double D4;
        [System.Runtime.InteropServices.FieldOffset(40)] public double D5;
        [System.Runtime.InteropServices.FieldOffset(48)] public double D6;
        [System.Runtime.InteropServices.FieldOffset(56)] public double D7;
    }
}
/// <summary>
/// A conic gradient's parameters: the pixel-space center, the angle its sweep starts at,
/// and the bias and scale applied to the swept angle.
/// </summary>
internal readonly record struct ConicGradientShape(
    float CenterX, float CenterY,
    float StartAngle, float SweepBias, float SweepScale,
    SpreadMode Spread);

/// <summary>
/// A two-point conical gradient's parameters, carrying the precomputed constants used to
/// interpolate it.
/// </summary>
internal readonly record struct TwoPointConicalShape(
    double Fx, double Fy, double Norm,
    double Cdx, double Cdy,
    double R0, double Dr, double A,
    SpreadMode Spread);

/// <summary>
/// Exact key for one straight horizontal run of gradient colors: the stop set, the gradient
/// shape, the surface-to-paint inverse matrix, the row, the start x, the pixel count and the
/// pixel format.
/// </summary>
internal readonly struct GradientRowKey : IEquatable<GradientRowKey>
{
    private readonly StopsKey _stops;
    private readonly GradientShape _shape;
    private readonly Matrix3x2 _inverse;
    private readonly int _y;
    private readonly int _x;
    private readonly int _count;
    private readonly bool _bgra;
    /// <summary>
    /// Includes the row index, so rows of one stream generally hash apart. SameStreamExceptRow
    /// ignores both this and _y.
    /// </summary>
    private readonly int _hash;

    public GradientRowKey(in StopsKey stops, in GradientShape shape, in Matrix3x2 inverse,
                          int y, int x, int count, bool bgra)
    {
        _stops = stops;
        _shape = shape;
        _inverse = inverse;
        _y = y;
        _x = x;
        _count = count;
        _bgra = bgra;

        int h = HashCodeCompat.Combine(stops.GetHashCode(), shape.GetHashCode(),
                                       y, x);
        h = HashCodeCompat.Combine(h, count, bgra ? 1 : 0,
                                   inverse.M11.GetHashCode());
        h = HashCodeCompat.Combine(h, inverse.M12.GetHashCode(),
                                   inverse.M21.GetHashCode(),
                                   inverse.M22.GetHashCode());
        h = HashCodeCompat.Combine(h, inverse.M31.GetHashCode(),
                                   inverse.M32.GetHashCode(), 0);
        _hash = h;
    }

    public bool Equals(GradientRowKey other)
    {
        // The cached hash and the integer fields are compared first, so most mismatches return
        // before the shape, matrix and stop comparisons run.
        if (_hash != other._hash || _y != other._y || _x != other._x
            || _count != other._count || _bgra != other._bgra)
            return false;
        if (!_shape.Equals(other._shape)) return false;
        if (!KeyHash.Same(_inverse.M11, other._inverse.M11)
            || !KeyHash.Same(_inverse.M12, other._inverse.M12)
            || !KeyHash.Same(_inverse.M21, other._inverse.M21)
            || !KeyHash.Same(_inverse.M22, other._inverse.M22)
            || !KeyHash.Same(_inverse.M31, other._inverse.M31)
            || !KeyHash.Same(_inverse.M32, other._inverse.M32))
            return false;
        return _stops.Equals(other._stops);
    }

    public override bool Equals(object? obj) => obj is GradientRowKey r && Equals(r);
    public override int GetHashCode() => _hash;
    public int Count => _count;

    /// <summary>
    /// Whether <paramref name="other"/> differs only in its row index - same stops, same
    /// geometry, same x/width, same format. Used by the budget path, which never frees room
    /// by evicting a row of the same stream the incoming row belongs to.
    /// </summary>
    public bool SameStreamExceptRow(in GradientRowKey other)
    {
        // Same checks as Equals minus _hash and _y, so keys that differ only in row index return
        // true.
        if (_x != other._x || _count != other._count || _bgra != other._bgra)
            return false;
        if (!_shape.Equals(other._shape)) return false;
        if (!KeyHash.Same(_inverse.M11, other._inverse.M11)
            || !KeyHash.Same(_inverse.M12, other._inverse.M12)
            || !KeyHash.Same(_inverse.M21, other._inverse.M21)
            || !KeyHash.Same(_inverse.M22, other._inverse.M22)
            || !KeyHash.Same(_inverse.M31, other._inverse.M31)
            || !KeyHash.Same(_inverse.M32, other._inverse.M32))
            return false;
        return _stops.Equals(other._stops);
    }
}

/// <summary>
/// Whole-row memoization for CPU gradient fills. Exact runs of gradient colors repeat
/// inside one surface and across frames; a hit replaces sampling the gradient again with
/// a copy of the stored row.
/// <para>
/// Eviction is LRU (move-accessed entries to the list front; evict from the tail) so rows
/// that remain hot are not discarded just because they were inserted early in the cache
/// lifetime.
/// </para>
/// <para>
/// Bounded two ways, both charged per row: <see cref="MaxPixels"/> counts total pixels and
/// <see cref="MaxBytes"/> counts the bytes actually stored.
/// </para>
/// </summary>
internal sealed class GradientRowCache
{
    /// <summary>
    /// Rows shorter than 256 pixels are never cached, because CanStore rejects them.
    /// </summary>
    public const int MinSpan = 256;
    /// <summary>
    /// Every row is charged 4 bytes per pixel, so _bytes stays 4 × _pixels. The pixel cap
    /// (4,000,000 pixels = 16,000,000 bytes) is reached before the byte cap of 16,777,216.
    /// </summary>
    public const long MaxPixels = 4_000_000;
    public const long MaxBytes = 16L * 1024 * 1024;

    private Entry<GradientRowKey>? _head;
    private Entry<GradientRowKey>? _tail;
    private long _pixels;
    private long _bytes;

    public long Hits { get; private set; }
    public long Misses { get; private set; }
    public long Evictions { get; private set; }
    public long CachedPixels => _pixels;
    public long CachedBytes => _bytes;
    public int Entries => _map.Count;

    public bool TryGet(in GradientRowKey key, out byte[] packed)
    {
        if (_map.TryGetValue(key, out Entry<GradientRowKey>? e))
        {
            MoveToFront(e);
            Hits++;
            // Hands out the cached array itself, not a copy, so writing into it changes what later
            // hits return. A miss yields an empty array, never null.
            packed = e.Packed;
            return true;
        }

        Misses++;
        packed = Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// Whether a row of <paramref name="count"/> pixels for this key can be stored: the run
    /// must be between <see cref="MinSpan"/> and <see cref="MaxPixels"/> pixels, and it must
    /// either fit in the budgets or be able to make room by evicting the least recently used
    /// row, which is never a row of the same stream.
    /// </summary>
    public bool CanStore(in GradientRowKey key, int count)
    {
        if (count < MinSpan || count > MaxPixels)
            return false;
        // The row fits without eviction. Otherwise only the current tail is consulted: a
        // same-stream tail refuses the row, since the eviction loop would stop there.
        if (_pixels + count <= MaxPixels && _bytes + (long)count * 4 <= MaxBytes)
            return true;
        Entry<GradientRowKey>? tail = _tail;
        return tail is not null && !tail.Key.SameStreamExceptRow(key);
    }

    /// <summary>
    /// Copies <paramref name="packed"/> (4 bytes per pixel, one pixel per index of the
    /// key's run) into the cache.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="packed"/> isn't exactly
    /// <c>key.Count * 4</c> bytes.</exception>
    public void Store(in GradientRowKey key, ReadOnlySpan<byte> packed)
    {
        int count = key.Count;
        if (packed.Length != count * 4)
            throw new ArgumentException(
                "Gradient row packed length does not match the key's pixel count.", nameof(packed));
        if (!CanStore(key, count))
            return;

        Entry<GradientRowKey>? existing;
        // An equal key implies an equal count. The stored buffer therefore has exactly
        // packed.Length bytes, and the overwrite leaves both budgets unchanged.
        if (_map.TryGetValue(key, out existing))
        {
            packed.CopyTo((Span<byte>)existing.Packed);
            MoveToFront(existing);
            return;
        }

        // Evict from the LRU tail until the row fits, but never a row of the same stream;
        // the first evicted buffer of matching length is reused for the new row.
        Entry<GradientRowKey>? donor = null;
        while (_pixels + count > MaxPixels || _bytes + (long)packed.Length > MaxBytes)
        {
            Entry<GradientRowKey>? tail = _tail;
            if (tail is null)
                break;
            if (tail.Key.SameStreamExceptRow(key))
                return;

            Unlink(tail);
            // Removed from the map under its old key before it can be rekeyed as the donor.
            // Rekeying an entry still in the map would leave its slot under a key it no longer
            // holds.
            _ = _map.Remove(tail.Key);
            // Pixels are recovered from the buffer length at 4 bytes each, so a 1,024-byte row
            // gives back 256 pixels.
            _pixels -= tail.Packed.Length >> 2;
            _bytes -= tail.Packed.Length;
            Evictions++;
            // Packed is a fixed-size array, so only an evicted buffer of exactly the incoming
            // length can hold the new row.
            if (donor is null && tail.Packed.Length == packed.Length)
                donor = tail;
        }

        Entry<GradientRowKey> entry;
        if (donor is not null)
        {
            packed.CopyTo((Span<byte>)donor.Packed);
            donor.Key = key;
            entry = donor;
        }
        else
            entry = new Entry<GradientRowKey>(key, packed.ToArray());

        _map[entry.Key] = entry;
        _pixels += count;
        _bytes += entry.Packed.Length;
        MoveToFront(entry);
    }

    /// <summary>
    /// Like <see cref="Store"/> but <i>takes</i> <paramref name="packed"/> (ownership moves
    /// into the cache; the caller must hand over <c>key.Count * 4</c> bytes and must not
    /// reuse the buffer afterward) instead of copying it. If the key is already cached, the
    /// existing entry's contents are refreshed from <paramref name="packed"/>.
    /// </summary>
    public void StoreOwned(in GradientRowKey key, byte[] packed)
    {
        if (packed.Length != key.Count * 4)
            throw new ArgumentException(
                "Gradient row packed length does not match the key's pixel count.", nameof(packed));

        int count = key.Count;
        if (!CanStore(key, count))
            return;

        Entry<GradientRowKey>? existing;
        if (_map.TryGetValue(key, out existing))
        {
            // The existing buffer stays in the cache and packed is only read here. It is not
            // adopted in this path.
            packed.AsSpan(0, existing.Packed.Length).CopyTo(existing.Packed);
            MoveToFront(existing);
            return;
        }

        // Same eviction as Store but with no donor reuse, since the incoming array itself becomes
        // the storage.
        while (_pixels + count > MaxPixels || _bytes + (long)packed.Length > MaxBytes)
        {
            Entry<GradientRowKey>? tail = _tail;
            if (tail is null)
                break;
            if (tail.Key.SameStreamExceptRow(key))
                return;
            Unlink(tail);
            _ = _map.Remove(tail.Key);
            _pixels -= tail.Packed.Length >> 2;
            _bytes -= tail.Packed.Length;
            Evictions++;
        }

        // The caller's array becomes the stored row with no copy, which is why it must not be
        // written afterwards.
        Entry<GradientRowKey> entry = new(key, packed);
        _map[entry.Key] = entry;
        _pixels += count;
        _bytes += entry.Packed.Length;
        MoveToFront(entry);
    }

    /// <summary>Empties the cache and resets the hit/miss/eviction counters.</summary>
    public void Clear()
    {
        _map.Clear();
        _head = _tail = null;
        _pixels = 0;
        _bytes = 0;
        // Counters reset as well, so hit and miss counts taken afterwards start from zero.
        Hits = Misses = Evictions = 0;
    }

    private void MoveToFront(Entry<GradientRowKey> e)
    {
        // Already at the front, which also covers a single-entry list.
        if (ReferenceEquals(_head, e))
            return;
        Unlink(e);
        e.Next = _head;
        if (_head is not null)
            _head.Prev = e;
        _head = e;
        // The tail is set only when the list was empty, i.e. for the first entry.
        _tail ??= e;
    }

    private void Unlink(Entry<GradientRowKey> e)
    {
        // The head and tail reference checks matter for a fresh entry. Its Prev and Next are null
        // but it is not in the list, so it must not clear _head or _tail.
        if (e.Prev is not null)
            e.Prev.Next = e.Next;
        else if (ReferenceEquals(_head, e))
            _head = e.Next;

        if (e.Next is not null)
            e.Next.Prev = e.Prev;
        else if (ReferenceEquals(_tail, e))
            _tail = e.Prev;

        // Cleared so a later MoveToFront or Unlink sees the entry as detached.
        e.Prev = e.Next = null;
    }

    private sealed class Entry<TKey>
    {
        public Entry<TKey>? Prev, Next;

        public Entry(TKey key, byte[] packed)
        {
            Key = key;
            Packed = packed;
        }

        /// <summary>
        /// Settable so an evicted entry can be rekeyed as a donor. Packed keeps the same array for
        /// the entry's whole life.
        /// </summary>
        public TKey Key { get; set; }
        public byte[] Packed { get; }
    }

    private readonly Dictionary<GradientRowKey, Entry<GradientRowKey>> _map = new();
}
