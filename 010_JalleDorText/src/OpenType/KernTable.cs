/*
 * Parses the table header once, keeping only horizontal, non-minimum subtables of format 0 or 2,
 * and later looks up pair values in them from the retained bytes. GetKerning sums, across the kept
 * subtables, the results of Format0, a binary search over sorted pairs, and Format2, a class
 * lookup into a value array.
 */
namespace JalleDor.Text.OpenType;

/// <summary>
/// 'kern' — the legacy kerning table: horizontal format 0 (sorted pairs) and format 2 (class
/// array) subtables, in both the OpenType (version 0) and Apple (version 1) headers.
/// </summary>
internal sealed class KernTable
{
    private readonly ReadOnlyMemory<byte> _data;
    /// <summary>
    /// Offset is where the format-specific data begins, past the subtable header. Header is the
    /// subtable's own start, from which format 2 offsets are measured.
    /// </summary>
    private readonly List<(int Offset, int Format, bool Cross, int Header)> _subtables = new();

    private KernTable(ReadOnlyMemory<byte> data)
    {
        ReadOnlySpan<byte> s = data.Span;
        _data = data;
        if (s.Length < 4) throw new InvalidFontException("'kern' table is too short.");
        // Apple tables start with a 32-bit version whose first 16 bits read 1, followed by a
        // 32-bit table count; their subtable headers are 8 bytes instead of 6.
        bool apple = Be.U16(s, 0) == 1;
        int count = apple ? (int) Be.U32(s, 4) : Be.U16(s, 2);
        int p = apple ? 8 : 4;
        for (int i = 0; i < count && p + (apple ? 8 : 6) <= s.Length; i++)
        {
            int length, format;
            bool horizontal, cross, minimum;
            if (apple)
            {
                length = (int) Be.U32(s, p);
                int coverage = Be.U16(s, p + 4);
                format = coverage & 0xFF;
                horizontal = (coverage & 0x8000) == 0;
                cross = (coverage & 0x4000) != 0;
                minimum = (coverage & 0x2000) != 0; // variation subtables are left out
                if (horizontal && !minimum && (format == 0 || format == 2))
                    _subtables.Add((p + 8, format, cross, p));
            }
            else
            {
                length = Be.U16(s, p + 2);
                int coverage = Be.U16(s, p + 4);
                format = coverage >> 8;
                horizontal = (coverage & 1) != 0;
                minimum = (coverage & 2) != 0;
                cross = (coverage & 4) != 0;
                if (horizontal && !minimum && (format == 0 || format == 2))
                    _subtables.Add((p + 6, format, cross, p));
            }
            // A non-positive length would never advance the cursor, so parsing stops.
            if (length <= 0) break;
            p += length;
        }
    }

    public static KernTable Parse(ReadOnlyMemory<byte> data) => new(data);

    /// <summary>Sum of the pair values of every horizontal subtable, in font units.</summary>
    public int GetKerning(ushort left, ushort right)
    {
        ReadOnlySpan<byte> s = _data.Span;
        int total = 0;
        foreach (var (offset, format, cross, header) in _subtables)
        {
            // Cross-stream subtables are recorded but contribute nothing.
            if (cross) continue;
            total += format == 0 ? Format0(s, offset, left, right) : Format2(s, header, offset, left, right);
        }
        return total;
    }

    private static int Format0(ReadOnlySpan<byte> s, int p, ushort left, ushort right)
    {
        int n = Be.U16(s, p);
        // Pair records start 8 bytes in, after the pair count and three search fields; each holds
        // left, right and a signed value in 6 bytes. Reading the first four bytes as one
        // big-endian integer gives left<<16 | right, so left 3 with right 5 compares as
        // 0x00030005. The search needs records sorted by that key.
        uint key = (uint) left << 16 | right;
        int lo = 0, hi = n - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            int rec = p + 8 + mid * 6;
            uint k = Be.U32(s, rec);
            if (k == key) return Be.I16(s, rec + 4);
            if (k < key) lo = mid + 1; else hi = mid - 1;
        }
        return 0;
    }

    // Format 2: offsets are from the subtable's start (its header included).
    private static int Format2(ReadOnlySpan<byte> s, int header, int p, ushort left, ushort right)
    {
        int start = header;
        int leftClass = ClassOf(s, start + Be.U16(s, p + 2), left);
        int rightClass = ClassOf(s, start + Be.U16(s, p + 4), right);
        int array = start + Be.U16(s, p + 6);
        // Class values are byte offsets, so left class plus right class added to the subtable
        // start lands on the value. A left class of 0, or a position before the array or past the
        // data, yields 0.
        int at = start + leftClass + rightClass;
        if (leftClass == 0 || at < array || at + 2 > s.Length) return 0;
        return Be.I16(s, at);
    }

    private static int ClassOf(ReadOnlySpan<byte> s, int table, ushort glyph)
    {
        int first = Be.U16(s, table), count = Be.U16(s, table + 2);
        int i = glyph - first;
        // A class table holds the first glyph, a glyph count, then one value per glyph; glyphs
        // outside that range are class 0.
        return i >= 0 && i < count ? Be.U16(s, table + 4 + i * 2) : 0;
    }
}
