/*
 * Sums the weighted point deltas of every tuple into a caller-provided span, for one glyph at
 * normalized axis coordinates. For each tuple header, TryGetDeltas takes a peak, either embedded
 * or from the shared list, plus optional intermediate bounds, and weights it with Scalar. It
 * decodes the tuple's packed point numbers and deltas with ReadPoints and ReadDeltas. Tuples
 * covering all points add directly; sparse ones are completed by InterpolateUntouched, which works
 * along each contour with Fill and Interp. The constructor only records header fields, and all
 * later reads go through the retained bytes.
 */
using System.Numerics;

namespace JalleDor.Text.OpenType;

/// <summary>
/// 'gvar' — glyph variation deltas of TrueType variable fonts, with the interpolation of
/// untouched points (IUP).
/// </summary>
internal sealed class GvarTable
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _axisCount;
    private readonly int _sharedTupleCount;
    private readonly int _sharedTuplesOffset;
    private readonly int _glyphCount;
    private readonly bool _longOffsets;
    private readonly int _dataArrayOffset;

    private GvarTable(ReadOnlyMemory<byte> data, int axisCount)
    {
        ReadOnlySpan<byte> s = data.Span;
        if (s.Length < 20) throw new InvalidFontException("'gvar' table is too short.");
        _data = data;
        // Header fields: axis count at 4, shared tuple count at 6 and their offset at 8, glyph
        // count at 12, and flags at 14, with bit 0 selecting 32-bit glyph offsets. The data array
        // offset is at 16, and the glyph offset array starts at 20.
        _axisCount = Be.U16(s, 4);
        if (_axisCount != axisCount) throw new InvalidFontException("'gvar' axis count differs from 'fvar'.");
        _sharedTupleCount = Be.U16(s, 6);
        _sharedTuplesOffset = (int) Be.U32(s, 8);
        _glyphCount = Be.U16(s, 12);
        _longOffsets = (Be.U16(s, 14) & 1) != 0;
        _dataArrayOffset = (int) Be.U32(s, 16);
    }

    public static GvarTable Parse(ReadOnlyMemory<byte> data, int axisCount) => new(data, axisCount);

    private int GlyphOffset(ReadOnlySpan<byte> s, int i) =>
        _longOffsets ? (int) Be.U32(s, 20 + i * 4) : Be.U16(s, 20 + i * 2) * 2;

    /// <summary>
    /// Sums the deltas of <paramref name="glyph"/> at normalized <paramref name="coords"/> into
    /// <paramref name="deltas"/> (points then 4 phantom points). False when the glyph has no variations.
    /// </summary>
    public bool TryGetDeltas(int glyph, ReadOnlySpan<float> coords, ReadOnlySpan<Vector2> original, ReadOnlySpan<int> contourEnds, Span<Vector2> deltas)
    {
        ReadOnlySpan<byte> s = _data.Span;
        if ((uint) glyph >= (uint) _glyphCount) return false;
        int start = GlyphOffset(s, glyph), end = GlyphOffset(s, glyph + 1);
        if (end <= start) return false;
        ReadOnlySpan<byte> g = Be.Slice(s, _dataArrayOffset + start, end - start);
        // The caller sizes deltas as the glyph's points plus four phantoms; that length is also
        // the point count used when a tuple covers all points.
        int pointCount = deltas.Length;
        int tupleCount = Be.U16(g, 0);
        int dataOffset = Be.U16(g, 2);
        // Serialized data starts at dataOffset: the shared point numbers first, then each tuple's
        // points and deltas in header order.
        int serialized = dataOffset;
        int[] sharedPoints = null;
        if ((tupleCount & 0x8000) != 0)
            sharedPoints = ReadPoints(g, ref serialized);
        // Bit 15 flagged shared points; the low 12 bits are the tuple count.
        tupleCount &= 0x0FFF;

        Span<float> peak = stackalloc float[_axisCount];
        Span<float> lo = stackalloc float[_axisCount];
        Span<float> hi = stackalloc float[_axisCount];
        var tx = new float[pointCount];
        var ty = new float[pointCount];
        var touched = new bool[pointCount];
        bool any = false;
        int h = 4;
        for (int t = 0; t < tupleCount; t++)
        {
            int size = Be.U16(g, h);
            int index = Be.U16(g, h + 2);
            h += 4;
            // Tuple index bit 15 means the peak is embedded in the header; otherwise the low 12
            // bits pick a shared tuple. Bit 14 adds start and end tuples, and bit 13 gives the
            // tuple its own point numbers.
            if ((index & 0x8000) != 0)
            {
                for (int a = 0; a < _axisCount; a++) peak[a] = Be.F2Dot14(g, h + a * 2);
                h += _axisCount * 2;
            }
            else
            {
                int shared = index & 0x0FFF;
                if (shared >= _sharedTupleCount) throw new InvalidFontException("'gvar' shared tuple index is out of range.");
                for (int a = 0; a < _axisCount; a++) peak[a] = Be.F2Dot14(s, _sharedTuplesOffset + (shared * _axisCount + a) * 2);
            }
            bool intermediate = (index & 0x4000) != 0;
            if (intermediate)
            {
                for (int a = 0; a < _axisCount; a++) lo[a] = Be.F2Dot14(g, h + a * 2);
                for (int a = 0; a < _axisCount; a++) hi[a] = Be.F2Dot14(g, h + (_axisCount + a) * 2);
                h += _axisCount * 4;
            }

            int tupleData = serialized;
            // The data cursor advances by the tuple's size before the zero-scalar skip, so later
            // tuples still find their data.
            serialized += size;
            float scalar = Scalar(coords, peak, lo, hi, intermediate);
            if (scalar == 0) continue;

            int[] points = (index & 0x2000) != 0 ? ReadPoints(g, ref tupleData) : sharedPoints;
            // Null points means every point, so as many deltas are read as the caller has slots,
            // phantoms included.
            int n = points?.Length ?? pointCount;
            var xs = new int[n];
            var ys = new int[n];
            ReadDeltas(g, ref tupleData, xs);
            ReadDeltas(g, ref tupleData, ys);

            if (points is null)
            {
                for (int i = 0; i < n; i++)
                {
                    deltas[i].X += xs[i] * scalar;
                    deltas[i].Y += ys[i] * scalar;
                }
            }
            else
            {
                // The scratch arrays are shared across tuples, so they are zeroed here; every
                // point of a sparse tuple then starts untouched.
                Array.Clear(tx);
                Array.Clear(ty);
                Array.Clear(touched);
                for (int i = 0; i < n; i++)
                {
                    int pi = points[i];
                    // Point numbers past the caller's range are ignored.
                    if ((uint) pi >= (uint) pointCount) continue;
                    tx[pi] += xs[i];
                    ty[pi] += ys[i];
                    touched[pi] = true;
                }
                InterpolateUntouched(original, contourEnds, tx, ty, touched);
                for (int i = 0; i < pointCount; i++)
                {
                    deltas[i].X += tx[i] * scalar;
                    deltas[i].Y += ty[i] * scalar;
                }
            }
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Returns the product of per-axis factors. An axis whose peak is 0, or whose coordinate equals
    /// the peak, contributes 1, and coordinates past the given span count as 0. Without
    /// intermediates, peak 1 at coordinate 0.5 gives 0.5, while peak -1 at 0.25 gives 0. With start
    /// 0.2, peak 0.5 and end 1, coordinate 0.35 gives (0.35-0.2)/(0.5-0.2) = 0.5.
    /// </summary>
    private static float Scalar(ReadOnlySpan<float> coords, ReadOnlySpan<float> peak, ReadOnlySpan<float> lo, ReadOnlySpan<float> hi, bool intermediate)
    {
        float scalar = 1;
        for (int a = 0; a < peak.Length; a++)
        {
            float p = peak[a], c = a < coords.Length ? coords[a] : 0;
            if (p == 0 || c == p) continue;
            if (intermediate)
            {
                float s = lo[a], e = hi[a];
                // An axis whose start, peak and end are out of order, or whose range crosses zero,
                // is skipped rather than zeroing the tuple.
                if (s > p || p > e || (s < 0 && e > 0 && p != 0)) continue;
                if (c < s || c > e) return 0;
                scalar *= c < p ? (c - s) / (p - s) : (e - c) / (e - p);
            }
            else
            {
                if (c == 0 || c < Math.Min(0, p) || c > Math.Max(0, p)) return 0;
                scalar *= c / p;
            }
        }
        return scalar;
    }

    /// <summary>
    /// The count is one byte, or 15 bits over two bytes when its high bit is set, so 0x81 0x02 is
    /// 258; zero returns null, meaning all points. Runs follow, each of (control &amp; 0x7F) + 1
    /// values, 16-bit if bit 7 is set and 8-bit otherwise. Each value adds to a running total, so
    /// control 0x02 with bytes 3, 1, 4 yields points 3, 4, 8.
    /// </summary>
    private static int[] ReadPoints(ReadOnlySpan<byte> g, ref int p)
    {
        int count = Be.U8(g, p++);
        if ((count & 0x80) != 0) count = ((count & 0x7F) << 8) | Be.U8(g, p++);
        if (count == 0) return null;
        var points = new int[count];
        int value = 0;
        for (int i = 0; i < count;)
        {
            int control = Be.U8(g, p++);
            int run = (control & 0x7F) + 1;
            for (int r = 0; r < run && i < count; r++)
            {
                if ((control & 0x80) != 0) { value += Be.U16(g, p); p += 2; }
                else value += Be.U8(g, p++);
                points[i++] = value;
            }
        }
        return points;
    }

    /// <summary>
    /// Fills exactly into.Length values, each run being the control's low 6 bits plus one. Bit 7
    /// gives zeros without reading bytes, bit 6 gives signed 16-bit values, and otherwise the
    /// values are signed bytes. X deltas are read before Y through the same cursor.
    /// </summary>
    private static void ReadDeltas(ReadOnlySpan<byte> g, ref int p, int[] into)
    {
        for (int i = 0; i < into.Length;)
        {
            int control = Be.U8(g, p++);
            int run = (control & 0x3F) + 1;
            for (int r = 0; r < run && i < into.Length; r++)
            {
                if ((control & 0x80) != 0) into[i++] = 0;
                else if ((control & 0x40) != 0) { into[i++] = Be.I16(g, p); p += 2; }
                else into[i++] = Be.I8(g, p++);
            }
        }
    }

    /// <summary>Infers the deltas of points a tuple leaves out from their touched neighbours on the same contour.</summary>
    private static void InterpolateUntouched(ReadOnlySpan<Vector2> original, ReadOnlySpan<int> contourEnds, float[] dx, float[] dy, bool[] touched)
    {
        // A contour with no touched point keeps zero deltas, and a single touched point gives its
        // delta to the whole contour. Otherwise, each pair of consecutive touched points fills the
        // points between them, with the last wrapping to the first. A contour end past the arrays
        // stops processing.
        int start = 0;
        foreach (int end in contourEnds)
        {
            if (end >= touched.Length) break;
            var marks = new List<int>();
            for (int i = start; i <= end; i++)
                if (touched[i]) marks.Add(i);
            int count = end - start + 1;
            if (marks.Count == 1)
            {
                for (int i = start; i <= end; i++)
                    if (!touched[i]) { dx[i] = dx[marks[0]]; dy[i] = dy[marks[0]]; }
            }
            else
            {
                for (int m = 0; m < marks.Count; m++)
                    Fill(original, dx, dy, start, count, marks[m], marks[(m + 1) % marks.Count]);
            }
            start = end + 1;
        }
    }

    // Points strictly between touched points a and b (walking forward around the contour).
    private static void Fill(ReadOnlySpan<Vector2> o, float[] dx, float[] dy, int start, int count, int a, int b)
    {
        // Positions are relative to the contour start and wrap modulo its length, so a=7 and b=2
        // on a contour 0..9 fill points 8, 9, 0 and 1.
        for (int k = (a - start + 1) % count; start + k != b; k = (k + 1) % count)
        {
            int i = start + k;
            dx[i] = Interp(o[a].X, o[b].X, dx[a], dx[b], o[i].X);
            dy[i] = Interp(o[a].Y, o[b].Y, dy[a], dy[b], o[i].Y);
        }
    }

    private static float Interp(float a, float b, float da, float db, float x)
    {
        // Equal coordinates take the shared delta only when both deltas agree, else 0. Points
        // outside the range take the delta of the nearer end; points inside are interpolated
        // linearly. Ends at 100 (delta 10) and 200 (delta 30) give a point at 150 a delta of 20.
        if (a == b) return da == db ? da : 0;
        float min = Math.Min(a, b), max = Math.Max(a, b);
        float dmin = a < b ? da : db, dmax = a < b ? db : da;
        if (x <= min) return dmin;
        if (x >= max) return dmax;
        return dmin + (x - min) / (max - min) * (dmax - dmin);
    }
}
