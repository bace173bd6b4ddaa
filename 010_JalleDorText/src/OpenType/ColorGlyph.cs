/*
 * Describes color glyph output and validates the color font tables when they are loaded.
 * ColorGlyphLayer pairs an outline glyph with a palette index or resolved color. BitmapGlyphData
 * carries an encoded image together with its strike size, placement offset and optional
 * dimensions. The parsers for `CPAL`, `COLR`, `sbix` and `CBDT`/`CBLC` read each header and check
 * the declared counts and offsets against the table length, throwing InvalidFontException when
 * they do not fit. Each parser then keeps the raw bytes together with the checked values.
 */
using System;
using System.Collections.Generic;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;

namespace JalleDor.Text.OpenType
{
    /// <summary>One layer of a color glyph: an outline glyph filled with a palette color.</summary>
    public readonly struct ColorGlyphLayer
    {
        /// <summary>
        /// Color and PaletteIndex are stored independently; UseForegroundColor depends only on the
        /// index.
        /// </summary>
        public ColorGlyphLayer(ushort glyphId, ushort paletteIndex, Color? color)
        {
            GlyphId = glyphId;
            PaletteIndex = paletteIndex;
            Color = color;
        }

        /// <summary>The glyph to rasterize for this layer.</summary>
        public ushort GlyphId { get; }

        /// <summary>Palette entry index, or 0xFFFF when the foreground color should be used.</summary>
        public ushort PaletteIndex { get; }

        /// <summary>Resolved palette color; <c>null</c> when <see cref="UseForegroundColor"/> is true.</summary>
        public Color? Color { get; }

        public bool UseForegroundColor => PaletteIndex == 0xFFFF;
    }

    /// <summary>An embedded bitmap glyph (PNG payload for the formats this engine decodes).</summary>
    public readonly struct BitmapGlyphData
    {
        /// <summary>
        /// Width and height default to 0, meaning the size is unknown until the image is decoded.
        /// </summary>
        public BitmapGlyphData(ReadOnlyMemory<byte> imageBytes, uint formatTag, int ppem,
            float originX, float originY, int width = 0, int height = 0)
        {
            ImageBytes = imageBytes;
            FormatTag = formatTag;
            Ppem = ppem;
            OriginX = originX;
            OriginY = originY;
            Width = width;
            Height = height;
        }

        public ReadOnlyMemory<byte> ImageBytes { get; }

        /// <summary>Tag of the concrete image format (e.g. 'png ').</summary>
        public uint FormatTag { get; }

        /// <summary>Pixels per em of the chosen strike.</summary>
        public int Ppem { get; }

        /// <summary>Draw offset relative to the pen position and the baseline, in pixels.</summary>
        public float OriginX { get; }
        /// <summary>
        /// Same units and reference point as OriginX.
        /// </summary>
        public float OriginY { get; }

        /// <summary>Image dimensions when known without decoding (0 when unknown).</summary>
        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>
    /// Parser for the <c>CPAL</c> color palette table (versions 0 and 1). Its counts and offsets are
    /// validated against the supplied table bytes, and any structural inconsistency raises
    /// <see cref="InvalidFontException"/> at load time.
    /// </summary>
    internal sealed partial class CpalTable
    {
        /// <summary>
        /// The whole table is kept so that palette and color records can be read at the header
        /// offsets checked in Parse.
        /// </summary>
        private readonly ReadOnlyMemory<byte> _data;
        private readonly int _numPaletteEntries;
        private readonly int _numPalettes;
        private readonly int _numColorRecords;
        private readonly int _colorRecordsOffset;

        private CpalTable(ReadOnlyMemory<byte> data, int numPaletteEntries, int numPalettes,
            int numColorRecords, int colorRecordsOffset)
        {
            _data = data;
            _numPaletteEntries = numPaletteEntries;
            _numPalettes = numPalettes;
            _numColorRecords = numColorRecords;
            _colorRecordsOffset = colorRecordsOffset;
        }

        public int PaletteCount => _numPalettes;
        public int PaletteEntryCount => _numPaletteEntries;

        public static CpalTable Parse(ReadOnlyMemory<byte> data)
        {
            var span = data.Span;
            // 12 bytes is the version 0 header: four 16-bit fields followed by the 32-bit offset
            // to the color records.
            if (span.Length < 12)
                throw new InvalidFontException("'CPAL' table is too short.");

            int version = Be.U16(span, 0);
            // Versions 0 and 1 are accepted, but only the fields shared by both are read.
            if (version > 1)
                throw new InvalidFontException($"Unsupported 'CPAL' version {version}.");

            int numPaletteEntries = Be.U16(span, 2);
            int numPalettes = Be.U16(span, 4);
            int numColorRecords = Be.U16(span, 6);
            int colorRecordsOffset = Be.Offset32(span, 8);

            // The palette index array starts at offset 12, with 2 bytes per palette; three
            // palettes need at least 18 bytes. Long arithmetic prevents overflow.
            if (12L + numPalettes * 2L > span.Length)
                throw new InvalidFontException("'CPAL' palette indices are truncated.");
            // Each color record is 4 bytes, so 10 records at offset 20 need a table of at least 60
            // bytes.
            if (colorRecordsOffset + (long)numColorRecords * 4 > span.Length)
                throw new InvalidFontException("'CPAL' color records are out of range.");

            return new CpalTable(data, numPaletteEntries, numPalettes, numColorRecords, colorRecordsOffset);
        }
    }

    internal sealed partial class ColrTable
    {
        /// <summary>
        /// Counts and offsets from the header, already checked against the table length by Parse.
        /// </summary>
        private readonly ReadOnlyMemory<byte> _data;
        private readonly int _numBaseGlyphs;
        private readonly int _baseGlyphsOffset;
        private readonly int _layersOffset;
        private readonly int _numLayers;

        private ColrTable(ReadOnlyMemory<byte> data, int numBaseGlyphs, int baseGlyphsOffset,
            int layersOffset, int numLayers)
        {
            _data = data;
            _numBaseGlyphs = numBaseGlyphs;
            _baseGlyphsOffset = baseGlyphsOffset;
            _layersOffset = layersOffset;
            _numLayers = numLayers;
        }

        public static ColrTable Parse(ReadOnlyMemory<byte> data)
        {
            var span = data.Span;
            // The 14-byte header holds the version, the base glyph count, two 32-bit offsets and
            // the layer count.
            if (span.Length < 14)
                throw new InvalidFontException("'COLR' table is too short.");

            int version = Be.U16(span, 0);
            if (version > 1)
                throw new InvalidFontException($"Unsupported 'COLR' version {version}.");

            int numBaseGlyphs = Be.U16(span, 2);
            int baseGlyphsOffset = Be.Offset32(span, 4);
            int layersOffset = Be.Offset32(span, 8);
            int numLayers = Be.U16(span, 12);

            // Only the version 0 base glyph and layer records are read, also from a version 1 table.
            if (baseGlyphsOffset + (long)numBaseGlyphs * 6 > span.Length)
                throw new InvalidFontException("'COLR' base glyph records are out of range.");
            if (layersOffset + (long)numLayers * 4 > span.Length)
                throw new InvalidFontException("'COLR' layer records are out of range.");

            return new ColrTable(data, numBaseGlyphs, baseGlyphsOffset, layersOffset, numLayers);
        }
    }

    internal sealed partial class SbixTable
    {
        /// <summary>
        /// Index i in _strikeOffsets and _strikePpems describes the same strike.
        /// </summary>
        private readonly ReadOnlyMemory<byte> _data;
        private readonly int _numGlyphs;
        private readonly int[] _strikeOffsets;
        private readonly int[] _strikePpems;

        private SbixTable(ReadOnlyMemory<byte> data, int numGlyphs, int[] strikeOffsets, int[] strikePpems)
        {
            _data = data;
            _numGlyphs = numGlyphs;
            _strikeOffsets = strikeOffsets;
            _strikePpems = strikePpems;
        }

        public int StrikeCount => _strikeOffsets.Length;
        public IReadOnlyList<int> StrikePpems => _strikePpems;

        public static SbixTable Parse(ReadOnlyMemory<byte> data, int numGlyphs)
        {
            var span = data.Span;
            // The 8-byte header holds the version, a flags field that is not read, and the 32-bit
            // strike count at offset 4.
            if (span.Length < 8)
                throw new InvalidFontException("'sbix' table is too short.");

            int version = Be.U16(span, 0);
            if (version != 1)
                throw new InvalidFontException($"Unsupported 'sbix' version {version}.");
            uint numStrikes = Be.U32(span, 4);
            // The 4096 cap is tested first, so 8 + numStrikes * 4 is computed only for small
            // counts and cannot overflow.
            if (numStrikes > 4096 || (long)(8 + numStrikes * 4) > span.Length)
                throw new InvalidFontException("'sbix' strike count is invalid.");

            int count = (int)numStrikes;
            var offsets = new int[count];
            var ppems = new int[count];
            for (int i = 0; i < count; i++)
            {
                int o = Be.Offset32(span, 8 + i * 4);
                // Each strike needs its 4-byte ppem/ppi header and numGlyphs + 1 glyph data
                // offsets. With 100 glyphs, o + 408 must fit in the table.
                if (o + 4 + (long)(numGlyphs + 1) * 4 > span.Length)
                    throw new InvalidFontException("'sbix' strike offset is out of range.");
                offsets[i] = o;
                // The strike's ppem is the first 16-bit field at its offset.
                ppems[i] = Be.U16(span, o);
            }
            return new SbixTable(data, numGlyphs, offsets, ppems);
        }

        private static readonly uint DupeTag = OpenTypeTag.Make("dupe");
    }

    /// <summary>
    /// Parser for the embedded-bitmap strikes of the <c>CBDT</c>/<c>CBLC</c> tables.
    /// </summary>
    internal sealed partial class CbdtTable
    {
        /// <summary>
        /// Index data lives in the CBLC bytes and the bitmap payloads in the CBDT bytes; both are
        /// kept whole.
        /// </summary>
        private readonly ReadOnlyMemory<byte> _cblc;
        private readonly ReadOnlyMemory<byte> _cbdt;
        private readonly StrikeInfo[] _strikes;

        private CbdtTable(ReadOnlyMemory<byte> cblc, ReadOnlyMemory<byte> cbdt, StrikeInfo[] strikes)
        {
            _cblc = cblc;
            _cbdt = cbdt;
            _strikes = strikes;
        }

        public int StrikeCount => _strikes.Length;

        public static CbdtTable Parse(ReadOnlyMemory<byte> cblc, ReadOnlyMemory<byte> cbdt)
        {
            var bl = cblc.Span;
            var bt = cbdt.Span;
            // CBLC needs its 8-byte header (version and size count); CBDT needs at least its
            // 4-byte header.
            if (bl.Length < 8 || bt.Length < 4)
                throw new InvalidFontException("'CBLC'/'CBDT' table is too short.");

            uint numSizes = Be.U32(bl, 4);
            // BitmapSize records are 48 bytes each from offset 8. The 4096 cap keeps the unsigned
            // product from overflowing.
            if (numSizes > 4096 || (long)(8 + numSizes * 48) > bl.Length)
                throw new InvalidFontException("'CBLC' bitmapSizeTable is truncated.");

            int count = (int)numSizes;
            var strikes = new StrikeInfo[count];
            for (int i = 0; i < count; i++)
            {
                int r = 8 + i * 48;
                int arrayOffset = Be.Offset32(bl, r);
                // The subtable count is clamped so that the cast to int cannot become negative.
                int numSubTables = (int)Math.Min(int.MaxValue, Be.U32(bl, r + 8));
                int startGlyph = Be.U16(bl, r + 40), endGlyph = Be.U16(bl, r + 42);
                // Within a BitmapSize record, offset 44 is ppemX and offset 45 is ppemY; only
                // ppemY is kept.
                int ppemY = bl[r + 45];
                strikes[i] = new StrikeInfo(arrayOffset, numSubTables, startGlyph, endGlyph, ppemY);
            }
            return new CbdtTable(cblc, cbdt, strikes);
        }

        private static readonly uint PngTag = OpenTypeTag.Make("png ");

        /// <summary>
        /// One entry per BitmapSize record, holding only the fields needed to find a glyph's bitmap
        /// and the strike's vertical ppem.
        /// </summary>
        private readonly struct StrikeInfo
        {
            public StrikeInfo(int indexSubTableArrayOffset, int numberOfIndexSubTables,
                int startGlyph, int endGlyph, int ppemY)
            {
                IndexSubTableArrayOffset = indexSubTableArrayOffset;
                NumberOfIndexSubTables = numberOfIndexSubTables;
                StartGlyph = startGlyph;
                EndGlyph = endGlyph;
                PpemY = ppemY;
            }

            public int IndexSubTableArrayOffset { get; }
            public int NumberOfIndexSubTables { get; }
            public int StartGlyph { get; }
            public int EndGlyph { get; }
            public int PpemY { get; }
        }
    }
}
