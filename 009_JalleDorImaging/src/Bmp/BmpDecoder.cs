/*
 * Converts a BMP or ICO device-independent bitmap into an RGBA byte array with rows top to bottom
 * and four bytes per pixel. DecodeDib parses the info header (the 12-byte core form, or a longer
 * form of 16 to 1024 bytes), reads any bit masks and the color table, and checks the compression
 * and bit-depth pair. It then hands the pixels to DecodeRle, DecodeIndexed, an inline 24-bit loop
 * or DecodeBitfields. Palette entries are packed uints with red in the low byte and alpha in the
 * top byte, which Put unpacks in R, G, B, A order. For icon entries without usable alpha, the
 * 1-bit AND mask after the pixel rows then clears the alpha of masked pixels.
 */
namespace JalleDor.Imaging.Bmp;

/// <summary>
/// Decodes Windows BMP / DIB structures to RGBA. The same routines serve
/// both images (<c>BM</c> file header) and ICO entries without one; in the
/// latter case the AND mask after the pixels supplies transparency, BI_RLE
/// entries have no AND mask, and the DIB height is double the image height.
/// </summary>
internal static class BmpDecoder
{
    /// <summary>
    /// Values of the header's compression field; BI_RLE8 and BI_RLE4 are also passed on to
    /// DecodeRle as the rle4 flag.
    /// </summary>
    const int BI_RGB = 0, BI_RLE8 = 1, BI_RLE4 = 2, BI_BITFIELDS = 3;
    const int BI_JPEG = 4, BI_PNG = 5, BI_ALPHABITFIELDS = 6;

    /// <summary>
    /// Decodes one BMP/ICO entry.
    /// </summary>
    public static byte[] DecodeDib(byte[] data, int dibOffset, int dibEnd, int pixelOffset,
        bool icon, out int width, out int height)
    {
        // The 4-byte header size field must fit before anything is read, because it selects the
        // layout of everything that follows.
        if (dibOffset + 4 > dibEnd)
        {
            throw new InvalidDataException("Truncated BMP header.");
        }

        int size = (int)ReadU32(data, dibOffset);

        // A 12-byte header is the BITMAPCOREHEADER form, with 16-bit width and height, 3-byte
        // palette entries and no compression field.
        bool core = size == 12;
        long w, h;
        int bitCount, compression = 0, colorsUsed = 0;
        bool topDown = false;

        uint rMask = 0, gMask = 0, bMask = 0, aMask = 0;
        bool havePalette = false;
        bool hasAlphaMask = false;

        int pos = dibOffset;
        if (core)
        {
            if (dibOffset + 12 > dibEnd) throw new InvalidDataException("Truncated BMP header.");
            // Core dimensions are unsigned 16-bit values, so h is never negative here and core
            // bitmaps are always read bottom-up.
            w = ReadU16(data, dibOffset + 4);
            h = ReadU16(data, dibOffset + 6);
            bitCount = ReadU16(data, dibOffset + 10);
            pos = dibOffset + 12;
        }
        else
        {
            if (size < 16 || size > 1024)
            {
                throw new NotSupportedException($"Unsupported BMP header size {size}.");
            }

            // Only the fields up to offset 40 are read at this point; the full declared size is
            // checked against dibEnd once pos is set below.
            if (dibOffset + Math.Min(size, 40) > dibEnd)
            {
                throw new InvalidDataException("Truncated BMP header.");
            }

            // The cast to int turns a height with its high bit set into a negative value, which
            // marks top-down storage further on.
            w = (int)ReadU32(data, dibOffset + 4);
            h = (int)ReadU32(data, dibOffset + 8);
            bitCount = ReadU16(data, dibOffset + 14);
            if (size >= 20)
            {
                compression = (int)ReadU32(data, dibOffset + 16);
            }

            if (size >= 36)
            {
                colorsUsed = (int)ReadU32(data, dibOffset + 32);
            }

            // A BITMAPINFOHEADER may be followed by separate bit masks.
            pos = dibOffset + size;
            if (pos > dibEnd)
            {
                throw new InvalidDataException("Truncated BMP header.");
            }

            // A 64-byte header is the OS/2 2.x form, in which compression values 3 and 4 mean
            // Huffman and RLE24 rather than bitfields and JPEG.
            if (size == 64 && compression is 3 or 4)
            {
                throw new NotSupportedException(
                    "OS/2 BMP Huffman / RLE24 compression is not supported.");
            }

            if (compression == BI_BITFIELDS || compression == BI_ALPHABITFIELDS)
            {
                bool hasAlpha = compression == BI_ALPHABITFIELDS;
                int masks;
                // Headers of 52 bytes or more hold the RGB masks at offset 40; shorter ones are
                // followed by 12 mask bytes, or 16 with alpha, and pos moves past them.
                if (size >= 52)
                {
                    masks = dibOffset + 40; // masks are part of V2+ headers
                }
                else
                {
                    masks = pos;
                    pos += hasAlpha ? 16 : 12;
                    if (pos > dibEnd)
                    {
                        throw new InvalidDataException("Truncated BMP color masks.");
                    }
                }

                rMask = ReadU32(data, masks);
                gMask = ReadU32(data, masks + 4);
                bMask = ReadU32(data, masks + 8);
                // The alpha mask sits at header offset 52 for headers of 56 bytes or more, or is
                // the fourth external mask for short headers. For 52 to 55 byte headers with
                // BI_ALPHABITFIELDS it is an extra dword after the header; aOffset stays -1 when
                // there is none.
                int aOffset = -1;
                if (size >= 56)
                {
                    aOffset = dibOffset + 52;
                }
                else if (hasAlpha && size < 52)
                {
                    aOffset = masks + 12;
                }
                else if (hasAlpha)
                {
                    aOffset = pos;
                    pos += 4;
                    if (pos > dibEnd)
                    {
                        throw new InvalidDataException("Truncated BMP color masks.");
                    }
                }

                if (aOffset >= 0)
                {
                    aMask = ReadU32(data, aOffset);
                    // A zero alpha mask leaves hasAlphaMask false, so an icon still gets its AND
                    // mask applied.
                    hasAlphaMask = aMask != 0;
                }

                // havePalette here only records that explicit masks were read, which stops the
                // default masks below from replacing them.
                havePalette = true;
            }
        }

        // A negative height means rows are stored top-first; the magnitude is the real height.
        if (h < 0)
        {
            topDown = true;
            h = -h;
        }

        if (icon)
        {
            // An icon's DIB height covers both the color rows and the AND mask rows, so a stored
            // height of 64 gives a 32-row image.
            h /= 2; // XOR + AND masks
        }

        // Dimensions are checked while still long, before the narrowing casts to int.
        DecodeLimits.CheckDimensions(w, h, "BMP");
        width = (int)w;
        height = (int)h;

        switch (compression)
        {
            case BI_RGB:
                if (bitCount is not (1 or 2 or 4 or 8 or 16 or 24 or 32))
                {
                    // 64-bit depth gets NotSupportedException; any other depth outside the list
                    // counts as malformed data.
                    throw bitCount == 64
                        ? new NotSupportedException("64-bit BMP is not supported.")
                        : new InvalidDataException($"Invalid BMP bit depth {bitCount}.");
                }

                break;
            case BI_RLE8:
                if (bitCount != 8)
                {
                    throw new InvalidDataException("BI_RLE8 requires 8 bits per pixel.");
                }

                break;
            case BI_RLE4:
                if (bitCount != 4)
                {
                    throw new InvalidDataException("BI_RLE4 requires 4 bits per pixel.");
                }

                break;
            case BI_BITFIELDS:
            case BI_ALPHABITFIELDS:
                if (bitCount is not (16 or 32))
                {
                    throw new InvalidDataException("BI_BITFIELDS requires 16 or 32 bits per pixel.");
                }

                break;
            case BI_JPEG:
            case BI_PNG:
                throw new NotSupportedException("BMP with embedded JPEG/PNG is not supported.");
            default:
                throw new NotSupportedException($"Unsupported BMP compression {compression}.");
        }

        // Color table.
        uint[]? palette = null;
        int cursor = pos;
        // Depths of 8 or less, including both RLE modes, need a palette; for deeper images cursor
        // stays at pos.
        if (bitCount <= 8)
        {
            int entrySize = core ? 3 : 4;
            int maxColors = 1 << bitCount;
            // A colorsUsed of 0, or one at or above 2^bitCount, means a full table; for example 4
            // bpp with colorsUsed 0 gives 16 colors.
            int colors = colorsUsed > 0 && colorsUsed < maxColors ? colorsUsed : maxColors;
            // With a file header's pixel offset, the table cannot run into the pixel data. For
            // example pos 54, pixelOffset 1078 and 4-byte entries allow (1078-54)/4 = 256 colors;
            // without a pixel offset the limit is dibEnd.
            int tableLimit = pixelOffset >= 0 && pixelOffset > pos ? pixelOffset : dibEnd;
            colors = Math.Min(colors, Math.Max(0, (tableLimit - pos) / entrySize));
            // An empty table is only fatal when the pixels must follow it; with an explicit offset
            // all entries simply stay opaque black.
            if (colors == 0 && pixelOffset < 0)
            {
                throw new InvalidDataException("Truncated BMP color table.");
            }

            // Always 256 entries, so any index from 8-bit data, RLE bytes or RLE4 nibbles is in
            // range; unread entries are opaque black.
            palette = new uint[256];
            for (int i = 0; i < palette.Length; i++)
            {
                palette[i] = 0xFF000000;
            }

            for (int i = 0; i < colors; i++)
            {
                int p = pos + i * entrySize;
                // File entries are stored blue, green, red, so blue goes to bits 16 to 23 and red
                // to the low byte that Put writes first.
                palette[i] = 0xFF000000u | (uint)data[p] << 16 | (uint)data[p + 1] << 8 | data[p + 2];
            }

            cursor = pos + colors * entrySize;
        }

        // Without a file header the pixel data starts right after the color table, or after the
        // header and masks.
        int pixels = pixelOffset >= 0 ? pixelOffset : cursor;
        if (pixels > dibEnd || pixels < dibOffset)
        {
            throw new InvalidDataException("Invalid BMP pixel data offset.");
        }

        if (compression is BI_RLE8 or BI_RLE4)
        {
            // The pixel budget is checked before the output buffer is allocated.
            DecodeLimits.CheckBudget((long)width * height, data.Length, "BMP");
            // checked makes an overflowing byte count throw instead of producing a short buffer.
            byte[] rgba = new byte[checked(width * height * 4)];
            DecodeRle(data, pixels, dibEnd, compression == BI_RLE4, palette!, rgba, width, height, topDown);
            return rgba; // no AND mask in RLE entries
        }

        // Rows are padded to 4-byte multiples. For example width 3 at 24 bpp gives stride
        // (72+31)/32*4 = 12 and rowBytes (72+7)/8 = 9.
        long stride = (w * bitCount + 31) / 32 * 4;
        long rowBytes = ((long)width * bitCount + 7) / 8;
        // The last row only needs its used bytes, not its padding, to lie inside dibEnd.
        if (pixels + stride * (height - 1) + rowBytes > dibEnd)
        {
            throw new InvalidDataException("Truncated BMP pixel data.");
        }

        byte[] result = new byte[checked(width * height * 4)];
        if (bitCount <= 8)
        {
            DecodeIndexed(data, pixels, (int)stride, bitCount, palette!, result, width, height, topDown);
        }
        else if (bitCount == 24)
        {
            for (int y = 0; y < height; y++)
            {
                // For bottom-up data, output row y comes from stored row height-1-y.
                int sr = pixels + (int)(stride * (topDown ? y : height - 1 - y));
                int d = y * width * 4;
                for (int x = 0; x < width; x++, sr += 3, d += 4)
                {
                    // Each 24-bit pixel is stored blue, green, red; alpha is set to fully opaque.
                    result[d] = data[sr + 2];
                    result[d + 1] = data[sr + 1];
                    result[d + 2] = data[sr];
                    result[d + 3] = 255;
                }
            }
        }
        else
        {
            // When no masks were read, 16-bit uses 5-5-5 and 32-bit uses the top byte as alpha.
            if (!havePalette)
            {
                // Default 16-bit layout is 555; 32-bit is blue/green/red.
                if (bitCount == 16)
                {
                    rMask = 0x7C00;
                    gMask = 0x03E0;
                    bMask = 0x001F;
                }
                else
                {
                    rMask = 0x00FF0000;
                    gMask = 0x0000FF00;
                    bMask = 0x000000FF;
                    aMask = 0xFF000000;
                    hasAlphaMask = true;
                }
            }

            // The return value replaces hasAlphaMask with whether any pixel had nonzero alpha, so
            // a 32-bit icon whose alpha is all zero still falls back to the AND mask.
            hasAlphaMask = DecodeBitfields(data, pixels, (int)stride, bitCount,
                rMask, gMask, bMask, hasAlphaMask ? aMask : 0, result, width, height, topDown);
        }

        if (icon && !hasAlphaMask)
        {
            // Apply the AND mask: set bits are transparent.
            long maskStride = (width + 31L) / 32 * 4;
            // The AND mask starts right after the color rows; each mask row holds width bits
            // padded to 32, so width 20 needs 4 bytes per row.
            long mask = pixels + stride * height;
            // If the mask does not fully fit, it is skipped and every pixel keeps its decoded
            // alpha.
            if (mask + maskStride * height <= dibEnd)
            {
                for (int y = 0; y < height; y++)
                {
                    int sr = (int)(mask + maskStride * (topDown ? y : height - 1 - y));
                    int d = y * width * 4 + 3;
                    for (int x = 0; x < width; x++, d += 4)
                    {
                        // Mask bits are read most significant bit first, so x = 0 tests 0x80 of
                        // the row's first byte.
                        if ((data[sr + (x >> 3)] & (0x80 >> (x & 7))) != 0)
                        {
                            result[d] = 0;
                        }
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Unpacks 1, 2, 4 or 8-bit indices packed most significant bit first. At 2 bpp, x = 5 reads
    /// byte 1 with shift 8-2*(1+1) = 4.
    /// </summary>
    static void DecodeIndexed(byte[] data, int start, int stride, int bpp, uint[] palette,
        byte[] rgba, int width, int height, bool topDown)
    {
        int perByte = 8 / bpp;
        int mask = (1 << bpp) - 1;
        for (int y = 0; y < height; y++)
        {
            int sr = start + stride * (topDown ? y : height - 1 - y);
            int d = y * width * 4;
            for (int x = 0; x < width; x++, d += 4)
            {
                int index;
                if (bpp == 8)
                {
                    index = data[sr + x];
                }
                else
                {
                    int shift = 8 - bpp * (x % perByte + 1);
                    index = data[sr + x / perByte] >> shift & mask;
                }

                // An index never exceeds 2^bpp-1, which is at most 255, so it always falls inside
                // the 256-entry palette.
                Put(rgba, d, palette[index]);
            }
        }
    }

    /// <summary>
    /// Writes the packed color low byte first, giving R, G, B, A for palette entries.
    /// </summary>
    static void Put(byte[] rgba, int d, uint c)
    {
        rgba[d] = (byte)c;
        rgba[d + 1] = (byte)(c >> 8);
        rgba[d + 2] = (byte)(c >> 16);
        rgba[d + 3] = (byte)(c >> 24);
    }

    /// <summary>
    /// Extracts each channel through its mask and returns whether any pixel had nonzero alpha.
    /// </summary>
    static bool DecodeBitfields(byte[] data, int start, int stride, int bpp,
        uint rMask, uint gMask, uint bMask, uint aMask, byte[] rgba, int width, int height, bool topDown)
    {
        var r = new Channel(rMask);
        var g = new Channel(gMask);
        var b = new Channel(bMask);
        var a = new Channel(aMask);
        bool sawAlpha = false;

        for (int y = 0; y < height; y++)
        {
            int sr = start + stride * (topDown ? y : height - 1 - y);
            int d = y * width * 4;
            for (int x = 0; x < width; x++, d += 4)
            {
                uint px;
                if (bpp == 16)
                {
                    // 16-bit pixels are little-endian words; rows are walked by advancing sr past
                    // each pixel.
                    px = (uint)(data[sr] | data[sr + 1] << 8);
                    sr += 2;
                }
                else
                {
                    px = ReadU32(data, sr);
                    sr += 4;
                }

                rgba[d] = r.Get(px);
                rgba[d + 1] = g.Get(px);
                rgba[d + 2] = b.Get(px);
                if (aMask != 0)
                {
                    byte alpha = a.Get(px);
                    rgba[d + 3] = alpha;
                    sawAlpha |= alpha != 0;
                }
                else
                {
                    rgba[d + 3] = 255;
                }
            }
        }

        // An alpha mask whose values are all zero is treated as absent, and the whole image is
        // made opaque.
        if (aMask != 0 && !sawAlpha)
        {
            // Some writers leave a zero alpha channel in 32-bit bitmaps.
            for (int i = 3; i < rgba.Length; i += 4)
            {
                rgba[i] = 255;
            }
        }

        return sawAlpha;
    }

    /// <summary>
    /// Decodes BI_RLE8 / BI_RLE4 data (MS-BMP 2.1.1.3). 16-bit variants
    /// cannot occur: 16-bit DIBs only support BI_RGB and BI_BITFIELDS.
    /// </summary>
    static void DecodeRle(byte[] data, int pos, int end, bool rle4, uint[] palette,
        byte[] rgba, int width, int height, bool topDown)
    {
        // x and y count in stored row order and line maps y to the output row. Pixels no command
        // reaches stay all-zero, which is transparent black.
        int x = 0, y = 0;
        // Every command needs two bytes; running out of data or rows ends decoding without an
        // error.
        while (pos + 1 < end && y < height)
        {
            int count = data[pos];
            int value = data[pos + 1];
            pos += 2;
            int line = topDown ? y : height - 1 - y;

            if (count > 0)
            {
                // Encoded run: `count` copies of one 4/8-bit value.
                int n = Math.Min(count, width - x);
                // n clips the run at the row end, so a run never wraps onto the next line.
                int d = (line * width + x) * 4;
                for (int i = 0; i < n; i++)
                {
                    // In RLE4 a run alternates the high and low nibble of value, starting with the
                    // high one.
                    int idx = rle4
                        ? (i & 1) == 0 ? value >> 4 : value & 0xF
                        : value;
                    Put(rgba, d, palette[idx]);
                    d += 4;
                }

                x = Math.Min(width, x + count);
                continue;
            }

            switch (value)
            {
                case 0: // end of line
                    x = 0;
                    y++;
                    break;
                case 1: // end of bitmap
                    return;
                case 2: // delta
                    // A delta needs two more bytes; if they are missing, decoding stops.
                    if (pos + 1 >= end)
                    {
                        return;
                    }

                    x = Math.Min(width, x + data[pos]);
                    // A delta that moves y to height or beyond ends the loop.
                    y += data[pos + 1];
                    pos += 2;
                    break;
                default: // absolute mode
                    // In RLE4 two indices share a byte, so 5 indices take 3 bytes, padded to 4 by
                    // the word alignment below.
                    int count2 = rle4 ? (value + 1) / 2 : value;
                    if (pos + count2 > end)
                    {
                        return;
                    }

                    int m = Math.Min(value, width - x);
                    int d = (line * width + x) * 4;
                    for (int i = 0; i < m; i++)
                    {
                        int idx = rle4
                            ? (i & 1) == 0 ? data[pos + i / 2] >> 4 : data[pos + i / 2] & 0xF
                            : data[pos + i];
                        Put(rgba, d, palette[idx]);
                        d += 4;
                    }

                    x = Math.Min(width, x + value);
                    // Absolute runs are word-aligned in the file.
                    pos += count2 + (count2 & 1);
                    break;
            }
        }
    }

    /// <summary>
    /// Little-endian readers that index the array directly, with no checks beyond the array's own
    /// bounds.
    /// </summary>
    public static uint ReadU32(byte[] d, int o) => d[o] | (uint)d[o + 1] << 8 | (uint)d[o + 2] << 16 | (uint)d[o + 3] << 24;
    public static int ReadU16(byte[] d, int o) => d[o] | d[o + 1] << 8;

    /// <summary>
    /// Extracts the value selected by a channel bit mask, widened to 8 bits.
    /// </summary>
    readonly struct Channel
    {
        readonly int _shift;
        readonly int _bits;
        readonly uint _max;
        readonly byte[]? _lut; // replicates sub-8-bit channels to 8 bits

        public Channel(uint mask)
        {
            _shift = 0;
            _bits = 0;
            _max = 0;
            _lut = null;
            if (mask == 0)
            {
                return; // channel absent: decodes to 0
            }

            // _shift becomes the count of zero bits below the mask's lowest set bit.
            while ((mask & 1) == 0)
            {
                mask >>= 1;
                _shift++;
            }

            // _bits becomes the span from the lowest to the highest set bit of the mask.
            while (mask != 0)
            {
                mask >>= 1;
                _bits++;
            }

            // Nonstandard masks wider than 8 bits keep only the high bits.
            if (_bits > 8)
            {
                // For example a 10-bit mask at shift 20 becomes shift 22 with 8 bits.
                _shift += _bits - 8;
                _bits = 8;
            }

            _max = (1u << _bits) - 1;
            if (_bits < 8)
            {
                // Each value is repeated down to the low bits, so at 5 bits v = 31 gives 248|7 =
                // 255 and v = 16 gives 128|4 = 132.
                _lut = new byte[1 << _bits];
                for (int v = 0; v < _lut.Length; v++)
                {
                    int b = 0;
                    for (int s = 8 - _bits; s > -_bits; s -= _bits)
                    {
                        b |= s >= 0 ? v << s : v >> -s;
                    }

                    _lut[v] = (byte)b;
                }
            }
        }

        public byte Get(uint v)
        {
            if (_bits == 0)
            {
                return 0;
            }

            // Shifts the field down and masks it, then widens it through the table when it is
            // under 8 bits.
            uint x = (v >> _shift) & _max;
            return _lut is not null ? _lut[x] : (byte)x;
        }
    }
}
