/*
 * Parses fixed-layout font metric tables from big-endian bytes at fixed offsets. Each parser first
 * throws InvalidFontException for a span shorter than it requires. The header-style tables are
 * copied into property objects. The horizontal metrics table keeps the raw bytes and decodes
 * advances and side bearings per glyph on demand, bounded by the glyph and metric counts it was
 * given.
 */
namespace JalleDor.Text.OpenType;

/// <summary>'head' — global font header (units per em, bounding box, index-to-loc format).</summary>
internal sealed class HeadTable
{
    public ushort UnitsPerEm { get; private set; }
    public short XMin { get; private set; }
    public short YMin { get; private set; }
    public short XMax { get; private set; }
    public short YMax { get; private set; }
    public ushort MacStyle { get; private set; }
    public short IndexToLocFormat { get; private set; }

    /// <summary>
    /// MacStyle bit 0 marks bold and bit 1 marks italic.
    /// </summary>
    public bool IsBold => (MacStyle & 0x0001) != 0;
    public bool IsItalic => (MacStyle & 0x0002) != 0;

    public static HeadTable Parse(ReadOnlySpan<byte> s)
    {
        if (s.Length < 54) throw new InvalidFontException("'head' table is too short.");
        var table = new HeadTable
        {
            UnitsPerEm = Be.U16(s, 18),
            XMin = Be.I16(s, 36),
            YMin = Be.I16(s, 38),
            XMax = Be.I16(s, 40),
            YMax = Be.I16(s, 42),
            MacStyle = Be.U16(s, 44),
            IndexToLocFormat = Be.I16(s, 50),
        };
        // A zero unitsPerEm is refused, so a parsed table always reports a nonzero value.
        if (table.UnitsPerEm == 0) throw new InvalidFontException("'head' unitsPerEm is zero.");
        return table;
    }
}

/// <summary>'hhea' — horizontal header (ascent/descent/line gap, metric count).</summary>
internal sealed class HheaTable
{
    public short Ascender { get; private set; }
    public short Descender { get; private set; }
    public short LineGap { get; private set; }
    public ushort AdvanceWidthMax { get; private set; }
    public short CaretSlopeRise { get; private set; }
    public short CaretSlopeRun { get; private set; }
    /// <summary>
    /// Read from bytes 34–35, which is why at least 36 bytes are required.
    /// </summary>
    public ushort NumberOfHMetrics { get; private set; }

    public static HheaTable Parse(ReadOnlySpan<byte> s)
    {
        if (s.Length < 36) throw new InvalidFontException("'hhea' table is too short.");
        return new HheaTable
        {
            Ascender = Be.I16(s, 4),
            Descender = Be.I16(s, 6),
            LineGap = Be.I16(s, 8),
            AdvanceWidthMax = Be.U16(s, 10),
            CaretSlopeRise = Be.I16(s, 18),
            CaretSlopeRun = Be.I16(s, 20),
            NumberOfHMetrics = Be.U16(s, 34),
        };
    }
}

/// <summary>'maxp' — maximum profile (glyph count).</summary>
internal static class MaxpTable
{
    public static ushort ParseNumGlyphs(ReadOnlySpan<byte> s)
    {
        if (s.Length < 6) throw new InvalidFontException("'maxp' table is too short.");
        // The glyph count sits at bytes 4–5, so six bytes suffice.
        return Be.U16(s, 4);
    }
}

/// <summary>
/// 'hmtx' — horizontal metrics: advance widths and left side bearings.
/// Glyphs past <c>numberOfHMetrics</c> reuse the last advance.
/// </summary>
internal sealed class HmtxTable
{
    private readonly ReadOnlyMemory<byte> _data;
    private readonly int _numberOfHMetrics;
    private readonly int _numGlyphs;

    public HmtxTable(ReadOnlyMemory<byte> data, int numberOfHMetrics, int numGlyphs)
    {
        _data = data;
        // The metric count is clamped to the 4-byte records actually present. A header claiming
        // 500 with a 1200-byte table keeps 300.
        _numberOfHMetrics = Math.Min(numberOfHMetrics, data.Length / 4);
        _numGlyphs = numGlyphs;
    }

    /// <summary>Advance width in font units.</summary>
    public int GetAdvance(int glyph)
    {
        // Glyph ids at or past numGlyphs, negative ids, or a table with no long metrics all give
        // 0.
        if ((uint) glyph >= (uint) _numGlyphs || _numberOfHMetrics == 0) return 0;
        // Glyphs past the long records reuse the last advance. With 300 records, glyph 450 reads
        // record 299 at byte 1196.
        int i = Math.Min(glyph, _numberOfHMetrics - 1);
        return Be.U16(_data.Span, i * 4);
    }

    /// <summary>Left side bearing in font units; glyphs past the long metrics read the trailing array.</summary>
    public int GetLeftSideBearing(int glyph)
    {
        if ((uint) glyph >= (uint) _numGlyphs || _numberOfHMetrics == 0) return 0;
        if (glyph < _numberOfHMetrics) return Be.I16(_data.Span, glyph * 4 + 2);
        // With 300 long records, glyph 302 reads its bearing at byte 1204. A position past the
        // table's end yields 0.
        int at = _numberOfHMetrics * 4 + (glyph - _numberOfHMetrics) * 2;
        return at + 2 <= _data.Length ? Be.I16(_data.Span, at) : 0;
    }
}

/// <summary>
/// 'post' — italic angle, underline metrics and the fixed-pitch flag.
/// </summary>
internal sealed class PostTable
{
    public float ItalicAngle { get; private set; }
    public short UnderlinePosition { get; private set; }
    public short UnderlineThickness { get; private set; }
    public bool IsFixedPitch { get; private set; }

    public static PostTable Parse(ReadOnlySpan<byte> s)
    {
        if (s.Length < 16) throw new InvalidFontException("'post' table is too short.");
        // Any nonzero 32-bit isFixedPitch value at byte 12 counts as fixed pitch.
        return new PostTable
        {
            ItalicAngle = Be.Fixed(s, 4),
            UnderlinePosition = Be.I16(s, 8),
            UnderlineThickness = Be.I16(s, 10),
            IsFixedPitch = Be.U32(s, 12) != 0,
        };
    }
}

/// <summary>
/// 'OS/2' — weight/width/italic and the optional sTypo*/x-height/cap-height metrics.
/// </summary>
internal sealed class Os2Table
{
    public ushort Version { get; private set; }
    public short XAvgCharWidth { get; private set; }
    public ushort WeightClass { get; private set; }
    public ushort WidthClass { get; private set; }
    public short SubscriptYSize { get; private set; }
    public short StrikeoutSize { get; private set; }
    public short StrikeoutPosition { get; private set; }
    public ushort FsSelection { get; private set; }
    public bool HasTypoMetrics { get; private set; }
    public short TypoAscender { get; private set; }
    public short TypoDescender { get; private set; }
    public short TypoLineGap { get; private set; }
    public ushort WinAscent { get; private set; }
    public ushort WinDescent { get; private set; }
    public short XHeight { get; private set; }
    public short CapHeight { get; private set; }

    /// <summary>
    /// fsSelection bits 0, 5, 7 and 9 give italic, bold, use-typo-metrics and oblique.
    /// </summary>
    public bool IsItalic => (FsSelection & 0x0001) != 0;
    public bool IsBold => (FsSelection & 0x0020) != 0;
    public bool UseTypoMetrics => (FsSelection & 0x0080) != 0;
    public bool IsOblique => (FsSelection & 0x0200) != 0;

    public static Os2Table Parse(ReadOnlySpan<byte> s)
    {
        // At least 68 bytes are required. The later metric fields are read only when the table is
        // long enough to hold them.
        if (s.Length < 68) throw new InvalidFontException("'OS/2' table is too short.");
        var table = new Os2Table
        {
            Version = Be.U16(s, 0),
            XAvgCharWidth = Be.I16(s, 2),
            WeightClass = Be.U16(s, 4),
            WidthClass = Be.U16(s, 6),
            SubscriptYSize = Be.I16(s, 12),
            StrikeoutSize = Be.I16(s, 26),
            StrikeoutPosition = Be.I16(s, 28),
            FsSelection = Be.U16(s, 62),
        };
        // Tables of 78 bytes or more carry the typo and win metrics. Shorter ones leave
        // HasTypoMetrics false and those values at zero.
        if (s.Length >= 78)
        {
            table.HasTypoMetrics = true;
            table.TypoAscender = Be.I16(s, 68);
            table.TypoDescender = Be.I16(s, 70);
            table.TypoLineGap = Be.I16(s, 72);
            table.WinAscent = Be.U16(s, 74);
            table.WinDescent = Be.U16(s, 76);
        }
        // x-height and cap-height are read only from version 2 or later with at least 90 bytes;
        // otherwise both stay 0.
        if (table.Version >= 2 && s.Length >= 90)
        {
            table.XHeight = Be.I16(s, 86);
            table.CapHeight = Be.I16(s, 88);
        }
        return table;
    }
}
