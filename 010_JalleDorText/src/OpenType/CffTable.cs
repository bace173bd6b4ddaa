/*
 * Reads a CFF or CFF2 table held in memory and exposes the pieces a charstring interpreter looks
 * up per glyph. Parse builds the table once: Load walks the header and Top DICT, then reads the
 * Global Subrs, CharStrings and optional FDArray INDEXes, and turns each font dict and its Private
 * DICT into a FontDict. Later lookups read the same byte span on demand. GetFontDict resolves a
 * glyph through FDSelect, GetRegionCount reads the variation store for blend, GlyphForStandardCode
 * goes through the charset, and TryGetDesignFontMatrix combines the stored FontMatrix arrays.
 * Every position kept in a field is an offset from the start of the table.
 */
using System.Numerics;

namespace JalleDor.Text.OpenType;

/// <summary>
/// 'CFF ' / 'CFF2' — the parts of a Compact Font Format table the charstring interpreter needs:
/// CharStrings, global and local subroutines, FDSelect/FDArray of CID fonts, the charset (for
/// seac) and the variation store's region counts (for blend).
/// </summary>
internal sealed class CffTable
{
    /// <summary>An INDEX: <see cref="Count"/> objects whose bytes are found through <see cref="Get"/>.</summary>
    internal readonly struct Index
    {
        private readonly int _offsets;   // position of the offset array
        private readonly int _offSize;
        private readonly int _dataBase;  // position before the first data byte (offsets are 1-based)

        public Index(int count, int offsets, int offSize, int dataBase)
        {
            Count = count;
            _offsets = offsets;
            _offSize = offSize;
            _dataBase = dataBase;
        }

        public int Count { get; }

        /// <summary>Position and length of object <paramref name="i"/> within the table.</summary>
        public void Get(ReadOnlySpan<byte> s, int i, out int start, out int length)
        {
            // The unsigned compare rejects a negative i and an i of Count or more in one test, so
            // an empty INDEX always throws here.
            if ((uint) i >= (uint) Count)
                throw new InvalidFontException($"CFF INDEX entry {i} is out of range.");
            // Offsets i and i+1 bound object i, and the array holds Count+1 offsets, so the last
            // object ends at the final offset.
            int a = ReadOffset(s, _offsets + i * _offSize, _offSize);
            int b = ReadOffset(s, _offsets + (i + 1) * _offSize, _offSize);
            // Offsets start at 1, so an offset below 1 or a b before a means a corrupt array; b is
            // also checked against the span length so the returned range stays inside the table.
            if (a < 1 || b < a || _dataBase + b > s.Length)
                throw new InvalidFontException("CFF INDEX offsets are invalid.");
            // Example: dataBase 12 with offsets 1 and 4 gives start 13 and length 3.
            start = _dataBase + a;
            length = b - a;
        }

        /// <summary>Reads an INDEX at <paramref name="p"/>; returns the position after it.</summary>
        public static Index Read(ReadOnlySpan<byte> s, int p, bool cff2, out int end)
        {
            // CFF2 INDEX counts are 32-bit and CFF ones are 16-bit; the position then moves past
            // whichever was read.
            int count = cff2 ? (int) Be.U32(s, p) : Be.U16(s, p);
            p += cff2 ? 4 : 2;
            // An empty INDEX has no offSize byte and no offset array, so it ends right after the
            // count; its offsets are never read because Get rejects every index.
            if (count == 0)
            {
                end = p;
                return new Index(0, p, 1, p);
            }
            int offSize = Be.U8(s, p++);
            if (offSize is < 1 or > 4) throw new InvalidFontException("CFF INDEX offSize is invalid.");
            int offsets = p;
            // Offsets are 1-based from the byte before the data, so dataBase is one less than
            // where the data begins. Example: count 2, offSize 1 and offsets at 10 put the three
            // offsets at 10..12, the data at 13 and dataBase at 12.
            int dataBase = offsets + (count + 1) * offSize - 1;
            // The last offset is the data size plus one, so dataBase + last is the first byte
            // after the INDEX.
            int last = ReadOffset(s, offsets + count * offSize, offSize);
            end = dataBase + last;
            if (end > s.Length) throw new InvalidFontException("CFF INDEX runs past the table.");
            return new Index(count, offsets, offSize, dataBase);
        }

        private static int ReadOffset(ReadOnlySpan<byte> s, int p, int size)
        {
            int v = 0;
            // Accumulates offSize bytes big-endian; bytes 01 02 give 258.
            for (int k = 0; k < size; k++) v = (v << 8) | Be.U8(s, p + k);
            return v;
        }
    }

    /// <summary>Per-glyph private data: local subroutines and the default vsindex.</summary>
    internal struct FontDict
    {
        /// <summary>
        /// The default vsindex from the Private DICT (operator 22), or 0 when the Private DICT has
        /// none.
        /// </summary>
        public int VsIndex;
        /// <summary>
        /// LocalSubrs is only meaningful when this is set, because a default Index has Count 0.
        /// </summary>
        public bool HasLocalSubrs;
        public Index LocalSubrs;
        /// <summary>
        /// The font dict's own six-value FontMatrix, or null when it has none.
        /// </summary>
        public float[]? FontMatrix;
    }

    private readonly ReadOnlyMemory<byte> _data;
    /// <summary>
    /// Holds at least one entry once Load finishes; a font without an FDArray gets a single dict
    /// built from the Top DICT.
    /// </summary>
    private FontDict[] _fonts = Array.Empty<FontDict>();
    /// <summary>
    /// The table offset of FDSelect, or -1 when the font has none.
    /// </summary>
    private int _fdSelect = -1;
    /// <summary>
    /// The charset operand: 0, 1 and 2 name predefined charsets and any other value is a table
    /// offset; it is 0 when the Top DICT has no charset.
    /// </summary>
    private int _charset;
    /// <summary>
    /// The table offset of the CFF2 variation store (operator 24), or -1 when there is none.
    /// </summary>
    private int _vstore = -1;
    /// <summary>
    /// The Top DICT FontMatrix, kept only when it has exactly six values.
    /// </summary>
    private float[]? _topMatrix;

    public bool IsCff2 { get; }
    public int GlyphCount { get; private set; }
    public Index CharStrings { get; private set; }
    public Index GlobalSubrs { get; private set; }
    public ReadOnlySpan<byte> Span => _data.Span;

    private CffTable(ReadOnlyMemory<byte> data, bool cff2)
    {
        _data = data;
        IsCff2 = cff2;
    }

    /// <summary>
    /// Builds and fully loads the table. A numGlyphs of 0 or less leaves GlyphCount equal to the
    /// CharStrings count.
    /// </summary>
    public static CffTable Parse(ReadOnlyMemory<byte> data, bool isCff2, int numGlyphs)
    {
        var t = new CffTable(data, isCff2);
        t.Load(numGlyphs);
        return t;
    }

    private void Load(int numGlyphs)
    {
        ReadOnlySpan<byte> s = _data.Span;
        if (s.Length < 5) throw new InvalidFontException("CFF table is too short.");
        // Header byte 2 is hdrSize, so any header extension is skipped.
        int hdrSize = Be.U8(s, 2);
        Dictionary<int, float[]> top;
        int p;
        if (IsCff2)
        {
            // CFF2 has no Name or String INDEX: the Top DICT follows the header directly, its
            // length is the u16 at byte 3, and the Global Subrs come right after it.
            int topLength = Be.U16(s, 3);
            top = ParseDict(s, hdrSize, topLength);
            p = hdrSize + topLength;
        }
        else
        {
            // CFF keeps the Top DICT inside an INDEX between the Name and String INDEXes; reading
            // all three leaves p at the Global Subrs INDEX.
            Index.Read(s, hdrSize, false, out p);                 // Name INDEX
            Index topIndex = Index.Read(s, p, false, out p);      // Top DICT INDEX
            Index.Read(s, p, false, out p);                       // String INDEX
            if (topIndex.Count < 1) throw new InvalidFontException("CFF has no Top DICT.");
            // Only the first Top DICT is used.
            topIndex.Get(s, 0, out int ts, out int tl);
            top = ParseDict(s, ts, tl);
        }
        GlobalSubrs = Index.Read(s, p, IsCff2, out _);

        // Operator 17 holds the CharStrings offset; as with every offset read here, its last
        // operand is taken.
        if (!top.TryGetValue(17, out float[]? cs) || cs.Length < 1)
            throw new InvalidFontException("CFF has no CharStrings.");
        CharStrings = Index.Read(s, (int) cs[^1], IsCff2, out _);
        // Example: 300 charstrings with numGlyphs 250 give 250, and numGlyphs 0 gives 300.
        GlyphCount = Math.Min(CharStrings.Count, numGlyphs > 0 ? numGlyphs : CharStrings.Count);
        // Operator 15 is the charset and 24 the variation store. Escaped operators are keyed as
        // 1200 plus their second byte, so 1207 is FontMatrix, 1236 FDArray and 1237 FDSelect.
        _charset = top.TryGetValue(15, out float[]? charset) && charset.Length > 0 ? (int) charset[^1] : 0;
        if (top.TryGetValue(24, out float[]? vs) && vs.Length > 0) _vstore = (int) vs[^1];
        if (top.TryGetValue(1207, out float[]? fm) && fm.Length == 6) _topMatrix = fm;

        if (top.TryGetValue(1236, out float[]? fdArray) && fdArray.Length > 0)
        {
            // Each FDArray entry becomes its own FontDict. FDSelect is only recorded in this
            // branch, so without an FDArray it is ignored.
            Index fds = Index.Read(s, (int) fdArray[^1], IsCff2, out _);
            _fonts = new FontDict[fds.Count];
            for (int i = 0; i < fds.Count; i++)
            {
                fds.Get(s, i, out int fs, out int fl);
                _fonts[i] = ReadFontDict(s, ParseDict(s, fs, fl));
            }
            if (top.TryGetValue(1237, out float[]? sel) && sel.Length > 0)
                _fdSelect = (int) sel[^1];
        }
        else
        {
            // Without an FDArray, the Top DICT itself carries the Private operator.
            _fonts = new[] { ReadFontDict(s, top) };
        }
        // An empty FDArray still yields one default dict, so GetFontDict can always read
        // _fonts[0].
        if (_fonts.Length == 0) _fonts = new[] { new FontDict() };
    }

    private FontDict ReadFontDict(ReadOnlySpan<byte> s, Dictionary<int, float[]> dict)
    {
        var fd = new FontDict();
        if (dict.TryGetValue(1207, out float[]? fm) && fm.Length == 6 && !ReferenceEquals(dict, null))
            fd.FontMatrix = fm;
        if (dict.TryGetValue(18, out float[]? priv) && priv.Length >= 2)
        {
            // Private (operator 18) holds the size and then the offset. Its Subrs offset (operator
            // 19) is relative to the start of the Private DICT, not the table.
            int size = (int) priv[0], offset = (int) priv[1];
            var pd = ParseDict(s, offset, size);
            if (pd.TryGetValue(19, out float[]? subrs) && subrs.Length > 0)
            {
                fd.LocalSubrs = Index.Read(s, offset + (int) subrs[^1], IsCff2, out _);
                fd.HasLocalSubrs = true;
            }
            if (pd.TryGetValue(22, out float[]? vsindex) && vsindex.Length > 0)
                fd.VsIndex = (int) vsindex[^1];
        }
        return fd;
    }

    public FontDict GetFontDict(int glyph)
    {
        // With one dict or no FDSelect, every glyph uses the first dict.
        if (_fonts.Length == 1 || _fdSelect < 0) return _fonts[0];
        ReadOnlySpan<byte> s = _data.Span;
        int format = Be.U8(s, _fdSelect);
        int fd = 0;
        switch (format)
        {
            // Format 0 stores one font dict index byte per glyph, right after the format byte.
            case 0:
                fd = Be.U8(s, _fdSelect + 1 + glyph);
                break;
            // Formats 3 and 4 hold ranges of (first glyph, fd) followed by a sentinel glyph.
            // Format 3 uses u16 glyphs and u8 fds in 3-byte records; format 4 uses u32 glyphs and
            // u16 fds in 6-byte records.
            case 3:
            case 4:
            {
                bool wide = format == 4;
                int n = wide ? (int) Be.U32(s, _fdSelect + 1) : Be.U16(s, _fdSelect + 1);
                int rec = _fdSelect + (wide ? 5 : 3);
                int size = wide ? 6 : 3;
                for (int i = 0; i < n; i++)
                {
                    int first = wide ? (int) Be.U32(s, rec + i * size) : Be.U16(s, rec + i * size);
                    // The next record's first glyph, or the sentinel for the last range, is the
                    // exclusive end of this range. Example: ranges (0, fd 0) and (10, fd 2) with
                    // sentinel 50 give glyph 12 fd 2. A glyph outside every range keeps fd 0.
                    int next = wide ? (int) Be.U32(s, rec + (i + 1) * size) : Be.U16(s, rec + (i + 1) * size);
                    if (glyph >= first && glyph < next)
                    {
                        fd = wide ? Be.U16(s, rec + i * size + 4) : Be.U8(s, rec + i * size + 2);
                        break;
                    }
                }
                break;
            }
            default:
                throw new InvalidFontException("CFF FDSelect format is not supported.");
        }
        if ((uint) fd >= (uint) _fonts.Length) throw new InvalidFontException("CFF FDSelect index is out of range.");
        return _fonts[fd];
    }

    /// <summary>Number of regions of ItemVariationData <paramref name="vsIndex"/> (CFF2 blend).</summary>
    public int GetRegionCount(int vsIndex)
    {
        if (_vstore < 0) throw new InvalidFontException("CFF2 blend without a variation store.");
        ReadOnlySpan<byte> s = _data.Span;
        // After the length comes the ItemVariationStore: a u16 format, a u32 region list offset,
        // the u16 data count at +6 and the u32 data offsets from +8.
        int store = _vstore + 2; // after the u16 length
        int count = Be.U16(s, store + 6);
        if ((uint) vsIndex >= (uint) count) throw new InvalidFontException("CFF2 vsindex is out of range.");
        int data = store + (int) Be.U32(s, store + 8 + vsIndex * 4);
        // In ItemVariationData, regionIndexCount follows itemCount and wordDeltaCount, at +4.
        return Be.U16(s, data + 4);
    }

    /// <summary>The glyph of a Standard Encoding code through the charset (seac), or -1.</summary>
    public int GlyphForStandardCode(int code)
    {
        int sid = StandardEncodingSid(code);
        if (sid <= 0) return -1;
        if (_charset == 0) return sid < GlyphCount ? sid : -1; // ISOAdobe: gid == sid
        // Charsets 1 and 2 are predefined and not handled here, so no glyph is found.
        if (_charset is 1 or 2) return -1;
        ReadOnlySpan<byte> s = _data.Span;
        int format = Be.U8(s, _charset);
        int p = _charset + 1;
        // Custom charsets omit glyph 0, so the first entry describes gid 1.
        int gid = 1;
        while (gid < GlyphCount)
        {
            // Format 0 lists one SID per glyph.
            if (format == 0)
            {
                if (Be.U16(s, p) == sid) return gid;
                p += 2;
                gid++;
            }
            else
            {
                // Formats 1 and 2 are ranges made of a first SID and a count of the SIDs that
                // follow it (u8 or u16). Example: a range with first 100 and left 2 at gid 5
                // covers SIDs 100..102, so SID 101 gives gid 6.
                int first = Be.U16(s, p);
                int left = format == 1 ? Be.U8(s, p + 2) : Be.U16(s, p + 2);
                if (sid >= first && sid <= first + left) return gid + sid - first;
                gid += left + 1;
                p += format == 1 ? 3 : 4;
            }
        }
        return -1;
    }

    private static int StandardEncodingSid(int code)
    {
        // Printable codes map directly, so code 65 gives SID 34.
        if (code >= 32 && code <= 126) return code - 31;
        ReadOnlySpan<byte> codes = new byte[]
        {
            161, 162, 163, 164, 165, 166, 167, 168, 169, 170, 171, 172, 173, 174, 175, 177, 178, 179, 180, 182,
            183, 184, 185, 186, 187, 188, 189, 191, 193, 194, 195, 196, 197, 198, 199, 200, 202, 203, 205, 206,
            207, 208, 225, 227, 232, 233, 234, 235, 241, 245, 248, 249, 250, 251,
        };
        // A listed code gets SID 96 plus its position in the list. Any other code gives 0, which
        // the caller treats as no glyph.
        int i = codes.IndexOf((byte) code);
        return i >= 0 ? 96 + i : 0;
    }

    /// <summary>
    /// The matrix from charstring units to font units when the FontMatrix is not the usual
    /// 1/unitsPerEm scale; false otherwise.
    /// </summary>
    public bool TryGetDesignFontMatrix(int glyph, int unitsPerEm, out Matrix3x2 matrix)
    {
        matrix = Matrix3x2.Identity;
        // A font dict's matrix is used only when there are several dicts and an FDSelect.
        float[]? fd = _fonts.Length > 1 && _fdSelect >= 0 ? GetFontDict(glyph).FontMatrix : null;
        if (_topMatrix is null && fd is null) return false;
        // A font dict's matrix is concatenated with the top one, unless both are absolute (1/1000 scales).
        Matrix3x2 m = fd is null ? ToMatrix(_topMatrix) : ToMatrix(fd) * ToMatrix(_topMatrix);
        // If concatenating two absolute scales leaves a near-zero scale (0.001 times 0.001 is
        // 1e-6), the font dict's matrix is used alone.
        if (fd is not null && Math.Abs(m.M11) < 1e-5f && Math.Abs(m.M12) < 1e-5f) m = ToMatrix(fd);
        // Converts to font units. The usual 0.001 scale with unitsPerEm 1000 becomes identity and
        // returns false, while unitsPerEm 2048 gives 2.048 and returns true.
        m *= Matrix3x2.CreateScale(unitsPerEm);
        if (Math.Abs(m.M11 - 1) < 1e-4f && Math.Abs(m.M22 - 1) < 1e-4f && Math.Abs(m.M12) < 1e-6f &&
            Math.Abs(m.M21) < 1e-6f && Math.Abs(m.M31) < 1e-3f && Math.Abs(m.M32) < 1e-3f)
            return false;
        matrix = m;
        return true;
    }

    /// <summary>
    /// A null array gives the default FontMatrix scale of 0.001.
    /// </summary>
    private static Matrix3x2 ToMatrix(float[]? f) =>
        f is null ? Matrix3x2.CreateScale(0.001f) : new Matrix3x2(f[0], f[1], f[2], f[3], f[4], f[5]);

    /// <summary>
    /// Parses a DICT into operator -> operands (escaped operators as 1200 + op). CFF2 blend
    /// operands keep only their default values.
    /// </summary>
    private Dictionary<int, float[]> ParseDict(ReadOnlySpan<byte> s, int start, int length)
    {
        var dict = new Dictionary<int, float[]>();
        var operands = new List<float>();
        int end = start + length;
        if (start < 0 || end > s.Length) throw new InvalidFontException("CFF DICT runs past the table.");
        int p = start;
        while (p < end)
        {
            // Operand encodings: 28 and 29 prefix 16-bit and 32-bit integers, and 30 a packed
            // real. Bytes 32..246 encode -107..107. Bytes 247..250 plus one more byte encode
            // 108..1131 (247 0 is 108), and 251..254 encode the matching negatives.
            int b0 = s[p++];
            // Bytes 0 to 24 are operators, and 12 escapes to a two-byte operator.
            if (b0 <= 21 || b0 is 22 or 23 or 24)
            {
                int op = b0;
                if (b0 == 12) op = 1200 + s[p++];
                if (op == 23)
                {
                    // blend: n defaults followed by n*k deltas, then n (the count); keep the defaults.
                    int n = (int) operands[^1];
                    operands.RemoveAt(operands.Count - 1);
                    // Example: n 2 with operands a b d1 d2 d3 d4 gives regions 2 and first 0, so
                    // the four deltas are removed and a b remain for the next operator.
                    int regions = Math.Max(0, (operands.Count - n) / Math.Max(1, n));
                    int first = operands.Count - n * (regions + 1);
                    if (first >= 0) operands.RemoveRange(first + n, n * regions);
                    continue;
                }
                // A repeated operator overwrites the earlier entry.
                dict[op] = operands.ToArray();
                operands.Clear();
            }
            else if (b0 == 28) { operands.Add(Be.I16(s, p)); p += 2; }
            else if (b0 == 29) { operands.Add(Be.I32(s, p)); p += 4; }
            else if (b0 == 30) operands.Add(ReadReal(s, ref p));
            else if (b0 >= 32 && b0 <= 246) operands.Add(b0 - 139);
            else if (b0 >= 247 && b0 <= 250) operands.Add((b0 - 247) * 256 + s[p++] + 108);
            else if (b0 >= 251 && b0 <= 254) operands.Add(-(b0 - 251) * 256 - s[p++] - 108);
            else throw new InvalidFontException($"Invalid CFF DICT byte {b0}.");
        }
        return dict;
    }

    private static float ReadReal(ReadOnlySpan<byte> s, ref int p)
    {
        var sb = new System.Text.StringBuilder();
        while (true)
        {
            // Each byte holds two nibbles, high nibble first; nibble 0xD matches no case and adds
            // nothing.
            int b = s[p++];
            for (int half = 0; half < 2; half++)
            {
                int nib = half == 0 ? b >> 4 : b & 0xF;
                switch (nib)
                {
                    case <= 9: sb.Append((char) ('0' + nib)); break;
                    case 0xA: sb.Append('.'); break;
                    case 0xB: sb.Append('E'); break;
                    case 0xC: sb.Append("E-"); break;
                    case 0xE: sb.Append('-'); break;
                    case 0xF:
                        // Nibble 0xF ends the number, and text that fails to parse gives 0.
                        // Example: bytes E2 A2 5F read as -2.25.
                        return float.TryParse(sb.ToString(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f;
                }
            }
        }
    }
}
