/*
 * Lookup helpers for color glyphs, bitmap glyphs and variation coordinates, each reading
 * big-endian data straight from the table bytes on every call. COLR version 0 layers take their
 * colors from CPAL through GetColor, and the foreground marker is left as a null color. The sbix
 * and CBDT lookups share the same strike choice and both return PNG data measured through PngSize,
 * with bearings scaled from the strike's ppem to the requested size. Normalize turns user axis
 * values into -1..1 coordinates, which avar then remaps.
 */
using System;
using JalleDor.Graphics.Text;

namespace JalleDor.Text.OpenType
{
    internal sealed partial class CpalTable
    {
        /// <summary>The color of <paramref name="entry"/> in palette <paramref name="palette"/> (records are BGRA), or null.</summary>
        public Color? GetColor(int palette, int entry)
        {
            // An out-of-range palette or entry gives null rather than throwing.
            if ((uint) palette >= (uint) _numPalettes || (uint) entry >= (uint) _numPaletteEntries) return null;
            var s = _data.Span;
            // The u16 at 12 + 2*palette is the index of that palette's first color record, and
            // entry is added to it. Example: palette start 8 with entry 3 reads record 11, 44
            // bytes past the records offset.
            int record = Be.U16(s, 12 + palette * 2) + entry;
            if (record >= _numColorRecords) return null;
            int p = _colorRecordsOffset + record * 4;
            // Record bytes are blue, green, red and alpha, reordered here into RGBA.
            return Color.FromRgba(s[p + 2], s[p + 1], s[p], s[p + 3]);
        }
    }

    internal sealed partial class ColrTable
    {
        /// <summary>The version 0 layers of <paramref name="glyph"/>, with colors from <paramref name="cpal"/>.</summary>
        public bool TryGetLayers(ushort glyph, CpalTable? cpal, int paletteIndex, out ColorGlyphLayer[]? layers)
        {
            layers = null;
            var s = _data.Span;
            // BaseGlyph records are 6 bytes (glyph, first layer, layer count) sorted by glyph, so
            // a binary search finds the glyph.
            int lo = 0, hi = _numBaseGlyphs - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                int rec = _baseGlyphsOffset + mid * 6;
                int g = Be.U16(s, rec);
                if (g < glyph) { lo = mid + 1; continue; }
                if (g > glyph) { hi = mid - 1; continue; }
                int first = Be.U16(s, rec + 2), count = Be.U16(s, rec + 4);
                // A glyph with no layers, or with layers past the layer array, is reported as not
                // found.
                if (count == 0 || first + count > _numLayers) return false;
                layers = new ColorGlyphLayer[count];
                for (int i = 0; i < count; i++)
                {
                    int l = _layersOffset + (first + i) * 4;
                    ushort palette = Be.U16(s, l + 2);
                    // Layer records are 4 bytes: a glyph and a palette entry. Entry 0xFFFF marks
                    // the foreground color and gets no color, as does every layer when cpal is
                    // null.
                    layers[i] = new ColorGlyphLayer(Be.U16(s, l), palette, palette == 0xFFFF ? null : cpal?.GetColor(paletteIndex, palette));
                }
                return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A PNG starts with an 8-byte signature and the IHDR chunk's 4-byte length, so the chunk type
    /// begins at 12 and the width and height are the u32s at 16 and 20.
    /// </summary>
    internal static class PngSize
    {
        /// <summary>Width and height from a PNG's IHDR, or zeros.</summary>
        public static (int Width, int Height) Read(ReadOnlySpan<byte> png) =>
            png.Length >= 24 && png[12] == (byte) 'I' && png[13] == (byte) 'H'
                ? ((int) Be.U32(png, 16), (int) Be.U32(png, 20))
                : (0, 0);
    }

    internal sealed partial class SbixTable
    {
        private static readonly uint PngFormat = OpenTypeTag.Make("png ");

        /// <summary>The PNG bitmap of <paramref name="glyph"/> from the strike best suited to <paramref name="size"/>.</summary>
        public bool TryGetGlyph(ushort glyph, float size, out BitmapGlyphData bitmap)
        {
            bitmap = default;
            if (glyph >= _numGlyphs || _strikeOffsets.Length == 0) return false;
            // The smallest strike at least as large as the size, else the largest.
            int best = -1;
            for (int i = 0; i < _strikePpems.Length; i++)
            {
                int p = _strikePpems[i];
                if (best < 0) { best = i; continue; }
                int b = _strikePpems[best];
                // Example: strikes of 20, 40 and 64 ppem choose 40 for size 32 and 64 for size
                // 100.
                if ((p >= size && (b < size || p < b)) || (b < size && p > b)) best = i;
            }
            var s = _data.Span;
            int strike = _strikeOffsets[best];
            int ppem = _strikePpems[best];
            for (int hop = 0; hop < 2; hop++)
            {
                // Glyph data offsets are u32s from the strike start, after its ppem and ppi; the
                // next glyph's offset ends this glyph's data.
                int start = strike + (int) Be.U32(s, strike + 4 + glyph * 4);
                int end = strike + (int) Be.U32(s, strike + 8 + glyph * 4);
                // Under 8 bytes there is no image, since only the origin offsets and the graphic
                // type would fit.
                if (end - start < 8) return false;
                uint type = Be.U32(s, start + 4);
                // A dupe record holds another glyph's id. The loop allows one redirection, so a
                // dupe that points to another dupe returns false.
                if (type == DupeTag)
                {
                    glyph = Be.U16(s, start + 8);
                    if (glyph >= _numGlyphs) return false;
                    continue;
                }
                if (type != PngFormat) return false;
                // The scale maps strike pixels to the requested size; size 32 from a 64 ppem
                // strike halves the offsets.
                float scale = ppem > 0 ? size / ppem : 1f;
                var png = _data.Slice(start + 8, end - start - 8);
                var (w, h) = PngSize.Read(png.Span);
                // The origin offsets place the image's bottom-left corner, y-up from the baseline.
                bitmap = new BitmapGlyphData(png, type, ppem, Be.I16(s, start) * scale, -(Be.I16(s, start + 2) + h) * scale, w, h);
                return true;
            }
            return false;
        }
    }

    internal sealed partial class CbdtTable
    {
        /// <summary>The PNG bitmap (image formats 17 and 18) of <paramref name="glyph"/> from the strike best suited to <paramref name="size"/>.</summary>
        public bool TryGetGlyph(ushort glyph, float size, out BitmapGlyphData bitmap)
        {
            bitmap = default;
            int best = -1;
            for (int i = 0; i < _strikes.Length; i++)
            {
                // Only strikes whose glyph range covers the glyph compete, and the choice follows
                // the same rule as sbix.
                if (glyph < _strikes[i].StartGlyph || glyph > _strikes[i].EndGlyph) continue;
                if (best < 0) { best = i; continue; }
                int p = _strikes[i].PpemY, b = _strikes[best].PpemY;
                if ((p >= size && (b < size || p < b)) || (b < size && p > b)) best = i;
            }
            if (best < 0) return false;
            StrikeInfo strike = _strikes[best];
            var bl = _cblc.Span;
            var bt = _cbdt.Span;
            for (int i = 0; i < strike.NumberOfIndexSubTables; i++)
            {
                // IndexSubTableArray records are 8 bytes: first glyph, last glyph and a u32 offset
                // from the array start to the subtable header.
                int rec = strike.IndexSubTableArrayOffset + i * 8;
                int first = Be.U16(bl, rec), last = Be.U16(bl, rec + 2);
                if (glyph < first || glyph > last) continue;
                int sub = strike.IndexSubTableArrayOffset + (int) Be.U32(bl, rec + 4);
                // The subtable header holds the index format, the image format and the offset of
                // the image data in CBDT.
                int indexFormat = Be.U16(bl, sub), imageFormat = Be.U16(bl, sub + 2);
                int imageData = (int) Be.U32(bl, sub + 4);
                int k = glyph - first, start, end;
                // Format 1 holds u32 offsets and format 3 u16 offsets, one per glyph plus one; the
                // next offset ends this glyph's image.
                if (indexFormat == 1) { start = (int) Be.U32(bl, sub + 8 + k * 4); end = (int) Be.U32(bl, sub + 12 + k * 4); }
                else if (indexFormat == 3) { start = Be.U16(bl, sub + 8 + k * 2); end = Be.U16(bl, sub + 10 + k * 2); }
                else return false;
                if (end <= start) return false;
                int p = imageData + start;
                int bearingX, bearingY, header;
                // Format 17 starts with 5-byte small metrics and format 18 with 8-byte big
                // metrics. Both put bearing X and Y at bytes 2 and 3, followed by the u32 PNG
                // length.
                if (imageFormat == 17) { bearingX = (sbyte) bt[p + 2]; bearingY = (sbyte) bt[p + 3]; header = 5; }
                else if (imageFormat == 18) { bearingX = (sbyte) bt[p + 2]; bearingY = (sbyte) bt[p + 3]; header = 8; }
                else return false;
                int length = (int) Be.U32(bt, p + header);
                var png = Be.Slice(_cbdt, p + header + 4, length);
                var (w, h) = PngSize.Read(png.Span);
                float scale = strike.PpemY > 0 ? size / strike.PpemY : 1f;
                // Bearings are scaled as in sbix; bearing Y is negated because it measures up to
                // the image top.
                bitmap = new BitmapGlyphData(png, PngTag, strike.PpemY, bearingX * scale, -bearingY * scale, w, h);
                return true;
            }
            return false;
        }
    }

    internal sealed partial class FvarTable
    {
        /// <summary>Normalized coordinates (-1..1) of <paramref name="variation"/>, mapped through avar.</summary>
        public void Normalize(in FontVariation variation, AvarTable? avar, Span<float> coords)
        {
            // Axes beyond the length of coords, and coords beyond the number of axes, are left
            // untouched.
            for (int i = 0; i < Axes.Length && i < coords.Length; i++)
            {
                VariationAxis axis = Axes[i];
                float v = axis.DefaultValue;
                // The last setting with the axis tag wins, and an axis without a setting uses its
                // default.
                foreach (VariationSetting setting in variation.Settings)
                    if (setting.Tag == axis.Tag) v = setting.Value;
                v = Math.Clamp(v, axis.MinValue, axis.MaxValue);
                // Example: with min 100, default 400 and max 900, the value 650 gives 0.5 and 250
                // gives -0.5. A side of zero width gives 0.
                float n = v < axis.DefaultValue
                    ? (axis.DefaultValue > axis.MinValue ? (v - axis.DefaultValue) / (axis.DefaultValue - axis.MinValue) : 0)
                    : (axis.MaxValue > axis.DefaultValue ? (v - axis.DefaultValue) / (axis.MaxValue - axis.DefaultValue) : 0);
                // When the font has an avar table, it remaps axis i afterwards.
                coords[i] = avar != null ? avar.Map(i, n) : n;
            }
        }
    }
}
