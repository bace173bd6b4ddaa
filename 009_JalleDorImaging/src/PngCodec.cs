/*
 * Converts between PNG files and bitmaps. Decode walks the chunks after the signature and checks
 * the CRC of each critical one. It keeps the IHDR fields, PLTE and tRNS, and appends every IDAT
 * body to one stream. At IEND, Reconstruct sizes the filtered data from the interlace passes,
 * inflates exactly that many bytes, unfilters each row against the row above it and expands every
 * pixel to RGBA. Encode goes the other way: it unpremultiplies, drops alpha when every pixel is
 * opaque, picks a filter per row, deflates, and writes IHDR, IDAT and IEND through WriteChunk.
 * Both directions share Signature and the CRC table.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using JalleDor.Graphics;

namespace JalleDor.Imaging;

/// <summary>
/// Decoder and encoder for Portable Network Graphics.
/// </summary>
/// <remarks>
/// <para>
/// Decoding takes every standard bit depth and color type, palettes with tRNS transparency and
/// Adam7 interlacing; ancillary chunks other than tRNS are skipped. 16-bit samples are rounded to
/// 8 bits.
/// </para>
/// <para>
/// Encoding writes 8-bit RGBA (RGB when every pixel is opaque), non-interlaced, with a filter
/// chosen per row.
/// </para>
/// </remarks>
public static class PngCodec
{
    private static readonly byte[] Signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Built once when the class is initialized; Crc uses it to fold in one byte per lookup.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>Whether <paramref name="header"/> (the start of a file) carries the PNG signature.</summary>
    public static bool CanDecode(ReadOnlySpan<byte> header) => header.StartsWith(Signature);

    /// <summary>Decodes a PNG file into a premultiplied bitmap.</summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported PNG file.</exception>
    public static Bitmap Decode(byte[] data)
    {
        // Checked outside the try, so this exception is never rewrapped by DecodeGuard.
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        byte[] rgba;
        int width, height;
        try
        {
            rgba = DecodeRgba(data, out width, out height);
        }
        catch (Exception e) when (DecodeGuard.IsInternalFailure(e))
        {
            // Only exceptions that DecodeGuard.IsInternalFailure accepts are replaced by its
            // wrapper; any others propagate unchanged.
            throw DecodeGuard.Wrap("PNG", e);
        }
        return Bitmap.FromRgbaUnpremultiplied(rgba, new PixelSize(width, height));
    }

    /// <summary>Reads and decodes a PNG file from disk.</summary>
    public static Bitmap Load(string path) => Decode(File.ReadAllBytes(path));

    private static byte[] DecodeRgba(byte[] data, out int width, out int height)
    {
        if (!CanDecode(data))
        {
            throw new InvalidDataException("Not a PNG file.");
        }

        // The out parameters must be assigned on every path, so they start at zero until IHDR sets
        // them.
        width = height = 0;
        int bitDepth = 0, colorType = 0, interlace = 0;
        byte[]? palette = null;
        byte[]? trns = null;
        // A zlib stream may be split across many IDAT chunks, so their bodies are joined in file
        // order before inflating.
        var idat = new MemoryStream();
        bool sawHeader = false;
        int pos = Signature.Length;
        while (true)
        {
            // Each chunk is a length, a four-letter type, the data and a CRC over type and data.
            if (pos + 12 > data.Length)
            {
                throw new InvalidDataException("PNG data is truncated.");
            }
            uint length = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos));
            // Comparing as uint also rejects lengths of 2^31 and above, which would turn negative
            // when cast to int below.
            if (length > (uint)(data.Length - pos - 12))
            {
                throw new InvalidDataException("PNG chunk is truncated.");
            }
            string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
            var body = new ReadOnlySpan<byte>(data, pos + 8, (int)length);
            // Lower case first letter marks an ancillary chunk; only critical chunks must pass
            // the CRC check.
            bool critical = (data[pos + 4] & 0x20) == 0;
            // The CRC covers the 4 type bytes plus the data, and the stored value follows straight
            // after the data.
            if (critical && Crc(data.AsSpan(pos + 4, (int)length + 4))
                != BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(pos + 8 + (int)length)))
            {
                throw new InvalidDataException($"PNG {type} chunk fails its CRC check.");
            }
            // Moved past the whole chunk before it is handled; the switch below reads only type
            // and body.
            pos += 12 + (int)length;

            // Any chunk before IHDR fails here, including PLTE or IDAT.
            if (!sawHeader && type != "IHDR")
            {
                throw new InvalidDataException("PNG does not start with IHDR.");
            }
            // Types not listed, including every other ancillary chunk, fall through and are
            // skipped. A file that never reaches IEND ends in the truncation error at the top of
            // the loop.
            switch (type)
            {
                case "IHDR":
                    // Width (4), height (4), bit depth, color type, compression, filter and
                    // interlace make 13 bytes.
                    if (length < 13)
                    {
                        throw new InvalidDataException("PNG IHDR is truncated.");
                    }
                    sawHeader = true;
                    uint w = BinaryPrimitives.ReadUInt32BigEndian(body);
                    uint h = BinaryPrimitives.ReadUInt32BigEndian(body.Slice(4));
                    bitDepth = body[8];
                    colorType = body[9];
                    interlace = body[12];
                    bool valid = colorType switch
                    {
                        0 => bitDepth is 1 or 2 or 4 or 8 or 16,
                        3 => bitDepth is 1 or 2 or 4 or 8,
                        2 or 4 or 6 => bitDepth is 8 or 16,
                        _ => false,
                    };
                    // The compression and filter method bytes must be 0, and interlace may only be
                    // 0 (none) or 1 (Adam7).
                    if (!valid || body[10] != 0 || body[11] != 0 || interlace > 1)
                    {
                        throw new InvalidDataException("PNG header is invalid.");
                    }
                    // The uint sizes pass through DecodeLimits before they are cast to int below.
                    DecodeLimits.CheckDimensions(w, h, "PNG");
                    DecodeLimits.CheckBudget((long)w * h, data.Length, "PNG");
                    width = (int)w;
                    height = (int)h;
                    break;
                case "PLTE":
                    palette = body.ToArray();
                    break;
                case "tRNS":
                    trns = body.ToArray();
                    break;
                case "IDAT":
                    idat.Write(body);
                    break;
                case "IEND":
                    // Anything after IEND is never read.
                    return Reconstruct(idat, width, height, bitDepth, colorType, interlace, palette, trns);
            }
        }
    }

    /// <summary>Inflates the image data, undoes the filters and expands every pixel to RGBA.</summary>
    private static byte[] Reconstruct(MemoryStream idat, int width, int height, int bitDepth, int colorType,
                                      int interlace, byte[]? palette, byte[]? trns)
    {
        if (colorType == 3 && palette is null)
        {
            throw new InvalidDataException("PNG palette image has no PLTE chunk.");
        }
        // Color type 6 falls to the default of 4; IHDR has already rejected every other color
        // type.
        int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        int bitsPerPixel = channels * bitDepth;
        // The filter's byte distance: whole pixels, and at least one byte.
        int bpp = Math.Max(1, bitsPerPixel / 8);

        // Adam7 passes as (x start, y start, x step, y step); a plain image is one pass.
        ReadOnlySpan<int> passes = interlace == 0
            ? [0, 0, 1, 1]
            : [0, 0, 8, 8, 4, 0, 8, 8, 0, 4, 4, 8, 2, 0, 4, 4, 0, 2, 2, 4, 1, 0, 2, 2, 0, 1, 1, 2];
        // Counts one filter byte per row plus the row's packed bytes rounded up. Example: a plain
        // 10-pixel-wide 1-bit image needs (10 + 7) / 8 = 2 bytes per row, so 3 with the filter
        // byte.
        long total = 0;
        for (int p = 0; p < passes.Length; p += 4)
        {
            // A ceiling division. Example: width 10 in the pass starting at x 4 with step 8 gives
            // (10 − 4 + 7) / 8 = 1 column. Passes that start beyond a small image give zero and
            // add nothing.
            long pw = (width - passes[p] + passes[p + 2] - 1) / passes[p + 2];
            long ph = (height - passes[p + 1] + passes[p + 3] - 1) / passes[p + 3];
            if (pw > 0 && ph > 0)
            {
                total += ph * (1 + (pw * bitsPerPixel + 7) / 8);
            }
        }

        // checked makes an oversized total throw instead of wrapping to a wrong length.
        byte[] raw = new byte[checked((int)total)];
        idat.Position = 0;
        using (var inflater = new ZLibStream(idat, CompressionMode.Decompress))
        {
            int read = 0;
            // Reads until raw is full, since one Read may return fewer bytes; data left in the
            // stream after that is ignored.
            while (read < raw.Length)
            {
                int n = inflater.Read(raw, read, raw.Length - read);
                if (n == 0)
                {
                    throw new InvalidDataException("PNG image data is truncated.");
                }
                read += n;
            }
        }

        // Gray and RGB images name one transparent color in tRNS; palettes give one alpha per entry.
        int transparentGray = colorType == 0 && trns is { Length: >= 2 } ? trns[0] << 8 | trns[1] : -1;
        // These stay −1 unless tRNS applies, so no sample can match them; the values are compared
        // with raw samples at the file's bit depth, before scaling.
        int transparentR = -1, transparentG = -1, transparentB = -1;
        if (colorType == 2 && trns is { Length: >= 6 })
        {
            transparentR = trns[0] << 8 | trns[1];
            transparentG = trns[2] << 8 | trns[3];
            transparentB = trns[4] << 8 | trns[5];
        }

        var rgba = new byte[checked(width * height * 4)];
        // Walks raw pass by pass in the same order that total was summed.
        int offset = 0;
        for (int p = 0; p < passes.Length; p += 4)
        {
            int x0 = passes[p], y0 = passes[p + 1], dx = passes[p + 2], dy = passes[p + 3];
            int pw = (width - x0 + dx - 1) / dx;
            int ph = (height - y0 + dy - 1) / dy;
            if (pw <= 0 || ph <= 0)
            {
                continue;
            }
            int stride = (pw * bitsPerPixel + 7) / 8;
            // A fresh zero row for each pass, because the first row of a pass has no row above it.
            Span<byte> previous = new byte[stride];
            for (int row = 0; row < ph; row++)
            {
                Span<byte> line = raw.AsSpan(offset + 1, stride);
                // The byte before each row names its filter type.
                Unfilter(raw[offset], line, previous, bpp);
                offset += stride + 1;
                int y = y0 + row * dy;
                for (int col = 0; col < pw; col++)
                {
                    // Places the pass pixel at its full-image position. Example: in the pass
                    // starting at x 4 with step 8, column 1 goes to x 12.
                    int o = ((y * width) + x0 + col * dx) * 4;
                    int r, g, b, a = 255;
                    switch (colorType)
                    {
                        case 0:
                        {
                            int v = Sample(line, col, bitDepth);
                            a = v == transparentGray ? 0 : 255;
                            r = g = b = ToByte(v, bitDepth);
                            break;
                        }
                        case 3:
                        {
                            int index = Sample(line, col, bitDepth);
                            // Indices past the palette read as opaque black.
                            if (index * 3 + 2 < palette!.Length)
                            {
                                r = palette[index * 3];
                                g = palette[index * 3 + 1];
                                b = palette[index * 3 + 2];
                            }
                            else
                            {
                                r = g = b = 0;
                            }
                            // Entries beyond a short tRNS stay fully opaque.
                            a = trns is not null && index < trns.Length ? trns[index] : 255;
                            break;
                        }
                        default:
                        {
                            // Gray with alpha stores two samples per pixel and RGB or RGBA store
                            // three or four, so the first sample of pixel col is at col ×
                            // channels.
                            int s0 = Sample(line, col * channels, bitDepth);
                            if (colorType == 4)
                            {
                                r = g = b = ToByte(s0, bitDepth);
                                a = ToByte(Sample(line, col * 2 + 1, bitDepth), bitDepth);
                                break;
                            }
                            int s1 = Sample(line, col * channels + 1, bitDepth);
                            int s2 = Sample(line, col * channels + 2, bitDepth);
                            r = ToByte(s0, bitDepth);
                            g = ToByte(s1, bitDepth);
                            b = ToByte(s2, bitDepth);
                            if (colorType == 6)
                            {
                                a = ToByte(Sample(line, col * 4 + 3, bitDepth), bitDepth);
                            }
                            else if (s0 == transparentR && s1 == transparentG && s2 == transparentB)
                            {
                                a = 0;
                            }
                            break;
                        }
                    }
                    rgba[o] = (byte)r;
                    rgba[o + 1] = (byte)g;
                    rgba[o + 2] = (byte)b;
                    rgba[o + 3] = (byte)a;
                }
                // The row is now unfiltered, and it becomes the row above for the next unfilter.
                line.CopyTo(previous);
            }
        }
        return rgba;
    }

    /// <summary>Sample <paramref name="index"/> of a row of <paramref name="depth"/>-bit samples.</summary>
    private static int Sample(ReadOnlySpan<byte> line, int index, int depth) => depth switch
    {
        8 => line[index],
        16 => line[index * 2] << 8 | line[index * 2 + 1],
        // Sub-byte samples are packed from the most significant bit.
        _ => (line[index * depth / 8] >> (8 - depth - (index * depth % 8))) & ((1 << depth) - 1),
    };

    /// <summary>Scales a sample to 8 bits. Example: 2-bit 2 gives 170, 16-bit 0x8080 gives 128.</summary>
    private static int ToByte(int v, int depth) => depth switch
    {
        8 => v,
        16 => (v * 255 + 32767) / 65535,
        _ => v * 255 / ((1 << depth) - 1),
    };

    /// <summary>Undoes one row's filter in place (spec section 9).</summary>
    private static void Unfilter(int filter, Span<byte> line, ReadOnlySpan<byte> previous, int bpp)
    {
        // Byte += wraps modulo 256, as the spec requires for every filter.
        switch (filter)
        {
            case 0:
                break;
            case 1:
                for (int i = bpp; i < line.Length; i++)
                {
                    line[i] += line[i - bpp];
                }
                break;
            case 2:
                for (int i = 0; i < line.Length; i++)
                {
                    line[i] += previous[i];
                }
                break;
            case 3:
                for (int i = 0; i < line.Length; i++)
                {
                    // The sum is taken in int before halving, so a carry past 255 is not lost.
                    int left = i >= bpp ? line[i - bpp] : 0;
                    line[i] += (byte)((left + previous[i]) >> 1);
                }
                break;
            case 4:
                for (int i = 0; i < line.Length; i++)
                {
                    int left = i >= bpp ? line[i - bpp] : 0;
                    int upLeft = i >= bpp ? previous[i - bpp] : 0;
                    line[i] += Paeth(left, previous[i], upLeft);
                }
                break;
            default:
                throw new InvalidDataException("PNG row has an unknown filter type.");
        }
    }

    /// <summary>The neighbor closest to left + up - upLeft, ties going to left, then up.</summary>
    private static byte Paeth(int a, int b, int c)
    {
        // Example: a 10, b 20, c 15 gives p 15 and distances 5, 5, 0, so c is returned.
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return (byte)(pa <= pb && pa <= pc ? a : pb <= pc ? b : c);
    }

    /// <summary>
    /// Encodes a bitmap as a PNG file. The pixels are unpremultiplied on the way, so decoding the
    /// result gives back the same premultiplied pixels.
    /// </summary>
    public static byte[] Encode(Bitmap bitmap)
    {
        if (bitmap is null)
        {
            throw new ArgumentNullException(nameof(bitmap));
        }

        byte[] rgba = bitmap.ToRgbaUnpremultiplied();
        int width = bitmap.Width, height = bitmap.Height;
        bool opaque = true;
        // Stops at the first alpha that is not 255.
        for (int i = 3; i < rgba.Length && opaque; i += 4)
        {
            opaque = rgba[i] == 255;
        }
        int channels = opaque ? 3 : 4;
        // Row length without the filter byte; best and candidate add one slot for it.
        int stride = width * channels;

        var compressed = new MemoryStream();
        using (var deflater = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true))
        {
            var previous = new byte[stride];
            var line = new byte[stride];
            var best = new byte[stride + 1];
            var candidate = new byte[stride + 1];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0, s = y * width * 4; x < width; x++, s += 4)
                {
                    // Copies only the first channels bytes of each pixel, so RGB output drops the
                    // alpha byte.
                    rgba.AsSpan(s, channels).CopyTo(line.AsSpan(x * channels));
                }
                // Each filter is tried and the one with the smallest sum of absolute (signed)
                // residuals kept, the usual heuristic.
                long bestScore = long.MaxValue;
                for (int filter = 0; filter <= 4; filter++)
                {
                    candidate[0] = (byte)filter;
                    long score = 0;
                    for (int i = 0; i < stride; i++)
                    {
                        // Neighbors sit one pixel back in the same channel and read as zero for
                        // the first pixel, which matches the decoder's bpp at 8 bits.
                        int left = i >= channels ? line[i - channels] : 0;
                        int upLeft = i >= channels ? previous[i - channels] : 0;
                        int predictor = filter switch
                        {
                            0 => 0,
                            1 => left,
                            2 => previous[i],
                            3 => (left + previous[i]) >> 1,
                            _ => Paeth(left, previous[i], upLeft),
                        };
                        byte residual = (byte)(line[i] - predictor);
                        candidate[i + 1] = residual;
                        // The residual counts as signed: 250 counts as 6, and 3 counts as 3.
                        score += residual < 128 ? residual : 256 - residual;
                    }
                    // A strict test keeps the lowest filter number on ties; swapping the buffers
                    // avoids copying the row.
                    if (score < bestScore)
                    {
                        bestScore = score;
                        (best, candidate) = (candidate, best);
                    }
                }
                // The chosen row is written with its filter byte in front.
                deflater.Write(best);
                (previous, line) = (line, previous);
            }
        }

        var output = new MemoryStream();
        output.Write(Signature);
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.Slice(4), height);
        header[8] = 8;
        header[9] = (byte)(opaque ? 2 : 6);
        WriteChunk(output, "IHDR", header);
        // GetBuffer avoids a copy, but only its first Length bytes hold data.
        WriteChunk(output, "IDAT", compressed.GetBuffer().AsSpan(0, (int)compressed.Length));
        // IEND has an empty body, so only its type goes into the CRC.
        WriteChunk(output, "IEND", default);
        return output.ToArray();
    }

    private static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> body)
    {
        Span<byte> head = stackalloc byte[8];
        BinaryPrimitives.WriteInt32BigEndian(head, body.Length);
        System.Text.Encoding.ASCII.GetBytes(type, head.Slice(4));
        output.Write(head);
        output.Write(body);
        // Left unfinished, then continued over the body, this gives the same CRC as a single pass
        // over type and body together.
        uint crc = Crc(head.Slice(4), 0xFFFFFFFF, final: false);
        crc = Crc(body, crc, final: true);
        Span<byte> tail = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(tail, crc);
        output.Write(tail);
    }

    /// <summary>The CRC-32 of ISO 3309 that every chunk carries.</summary>
    private static uint Crc(ReadOnlySpan<byte> bytes, uint crc = 0xFFFFFFFF, bool final = true)
    {
        foreach (byte b in bytes)
        {
            // Reflected table-driven CRC: the low byte selects a table entry and the rest shifts
            // down by eight bits.
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }
        return final ? crc ^ 0xFFFFFFFF : crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (int k = 0; k < 8; k++)
            {
                // The reflected form of the standard CRC-32 polynomial.
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            table[n] = c;
        }
        return table;
    }
}
