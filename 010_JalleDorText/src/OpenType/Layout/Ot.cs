using System;
using JalleDor.Text.OpenType.Layout.Model;
using JalleDor.Text.OpenType.Model;

namespace JalleDor.Text.OpenType.Layout;

/// <summary>
/// Primitives for reading coverage and class definition tables.
/// </summary>
internal static class Ot
{
    /// <summary>
    /// Coverage indices start at 0, so -1 is never a real index.
    /// </summary>
    public const int NotCovered = -1;

    /// <summary>
    /// Coverage index of <paramref name="glyph"/>; <see cref="NotCovered"/> when the table does not claim it.
    /// </summary>
    public static int Coverage(ReadOnlySpan<byte> s, int offset, int glyph)
    {
        // A coverage table starts with its format and then a count of glyphs (format 1) or of
        // ranges (format 2).
        int fmt = Be.U16(s, offset);
        int n = Be.U16(s, offset + 2);
        if (fmt == 1)
        {
            // Format 1 is a glyph array, 2 bytes per entry. The binary search finds glyphs only if
            // the array is sorted ascending.
            int lo = 0, hi = n - 1, at = offset + 4;
            while (lo <= hi)
            {
                // lo and hi are at most 65535 (the count is a U16), so the sum cannot overflow.
                int mid = (lo + hi) >> 1;
                int gid = Be.U16(s, at + mid * 2);
                if (gid < glyph) lo = mid + 1;
                else if (gid > glyph) hi = mid - 1;
                else return mid;
            }
            return NotCovered;
        }
        if (fmt == 2)
        {
            int lo = 0, hi = n - 1, at = offset + 4;
            while (lo <= hi)
            {
                // Each range record is 6 bytes: first glyph, last glyph, and the coverage index of
                // the first glyph.
                int mid = (lo + hi) >> 1, e = at + mid * 6;
                int start = Be.U16(s, e);
                if (glyph < start) { hi = mid - 1; continue; }
                if (glyph > Be.U16(s, e + 2)) { lo = mid + 1; continue; }
                // Worked example: range 10..20 with start index 5 gives glyph 13 index 5 + 3 = 8.
                return Be.U16(s, e + 4) + (glyph - start);
            }
            return NotCovered;
        }
        // Coverage reports a miss for any other format, even though AddCoverage marks every glyph
        // for it. The digest only answers "maybe".
        return NotCovered;
    }

    /// <summary>
    /// Class for <paramref name="glyph"/>; 0 when offset is nil or class absent.
    /// </summary>
    public static int ClassOf(ReadOnlySpan<byte> s, int offset, int glyph)
    {
        // Accepts both 0 and the -1 that Offset16 returns for a nil offset.
        if (offset <= 0) return 0;
        int fmt = Be.U16(s, offset);
        if (fmt == 1)
        {
            int start = Be.U16(s, offset + 2), count = Be.U16(s, offset + 4);
            int i = glyph - start;
            // The unsigned compare rejects both i < 0 and i >= count. With start 100 and count 3,
            // glyph 102 reads entry 2, and glyph 99 gives class 0.
            return (uint)i < (uint)count ? Be.U16(s, offset + 6 + i * 2) : 0;
        }
        if (fmt == 2)
        {
            int n = Be.U16(s, offset + 2);
            int lo = 0, hi = n - 1, at = offset + 4;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1, e = at + mid * 6;
                int start = Be.U16(s, e);
                if (glyph < start) { hi = mid - 1; continue; }
                if (glyph > Be.U16(s, e + 2)) { lo = mid + 1; continue; }
                return Be.U16(s, e + 4);
            }
        }
        return 0;
    }

    /// <summary>
    /// The 16-bit offset at <paramref name="at"/> added to <paramref name="baseOffset"/>; -1 when the offset is nil.
    /// </summary>
    public static int Offset16(ReadOnlySpan<byte> s, int baseOffset, int at)
    {
        int o = Be.U16(s, at);
        // -1 rather than 0, so that an absent subtable cannot be mistaken for one at the start of
        // the data.
        return o == 0 ? -1 : baseOffset + o;
    }

    /// <summary>
    /// Marks every glyph a coverage table claims, so the caller can skip the table outright. An unknown format marks everything.
    /// </summary>
    public static void AddCoverage(ref GlyphDigest digest, ReadOnlySpan<byte> s, int offset)
    {
        int fmt = Be.U16(s, offset);
        int n = Be.U16(s, offset + 2);
        if (fmt == 1)
        {
            for (int i = 0; i < n; i++) digest.Add(Be.U16(s, offset + 4 + i * 2));
            return;
        }
        if (fmt == 2)
        {
            for (int i = 0; i < n; i++)
            {
                int at = offset + 4 + i * 6;
                digest.AddRange(Be.U16(s, at), Be.U16(s, at + 2));
            }
            return;
        }
        // An unknown layout must not give a false miss, so every bit is set.
        digest.AddAll();
    }
}

/// <summary>
/// Conservative filter over the glyphs a coverage table claims. A clear bit is a definite miss.
/// </summary>
internal struct GlyphDigest
{
    // Three 64-bit masks over the glyph id taken at shifts 0, 4 and 9. A glyph may be present only if its bit is set in all three.
    private ulong _m0, _m1, _m2;

    /// <summary>
    /// After this, MayHave and MayIntersect always answer true.
    /// </summary>
    public void AddAll() => _m0 = _m1 = _m2 = ulong.MaxValue;

    public void Add(int g)
    {
        // The three masks see bits 0-5, 4-9 and 9-14 of the id. Worked example: glyph 1000 sets
        // bits 40, 62 and 1.
        _m0 |= 1UL << ((g) & 63);
        _m1 |= 1UL << ((g >> 4) & 63);
        _m2 |= 1UL << ((g >> 9) & 63);
    }

    public void AddRange(int a, int b)
    {
        if (b < a) return; // Inverted range matches nothing; coverage's search misses it too, so the digest must not light up.
        _m0 |= RangeMask(a, b, 0);
        _m1 |= RangeMask(a, b, 4);
        _m2 |= RangeMask(a, b, 9);
    }

    // A range spanning sixty-four or more shifted values sets every bit.
    private static ulong RangeMask(int a, int b, int shift)
    {
        int wa = a >> shift, wb = b >> shift;
        // wb - wa >= 63 means 64 or more values, which sets every bit anyway; this skips the loop.
        // Worked example: glyphs 0..1023 at shift 4 give wa 0 and wb 63.
        if (wb - wa >= 63) return ulong.MaxValue;
        ulong m = 0;
        // The & 63 wraps, so at shift 0 the range 60..70 sets bits 60-63 and 0-6.
        for (int w = wa; w <= wb; w++) m |= 1UL << (w & 63);
        return m;
    }

    public void Union(scoped in GlyphDigest o)
    {
        _m0 |= o._m0;
        _m1 |= o._m1;
        _m2 |= o._m2;
    }

    /// <summary>
    /// False is certain: the two sets share no glyph. True may be a false positive.
    /// </summary>
    public readonly bool MayIntersect(scoped in GlyphDigest o)
        => (_m0 & o._m0) != 0 && (_m1 & o._m1) != 0 && (_m2 & o._m2) != 0;

    public readonly bool MayHave(int g)
        => (_m0 & (1UL << ((g) & 63))) != 0
           && (_m1 & (1UL << ((g >> 4) & 63))) != 0
           && (_m2 & (1UL << ((g >> 9) & 63))) != 0;
}
