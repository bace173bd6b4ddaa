/*
 * Builds small GIF, BMP and ICO/CUR files (with their DIB payloads) byte by byte, makes the RGBA
 * pixel buffers they hold, splits WebP files into RIFF chunks, and passes pixels through SkiaSharp
 * so tests can compare a decoder's output with Skia's. Pixel buffers are always 4 bytes per pixel
 * in R, G, B, A order, row by row. SkiaEncode, SkiaDecode and MakeBmp all expect that layout.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace JalleDor.Imaging.Tests;

/// <summary>Makes the small image files the tests decode, and decodes them with SkiaSharp for reference.</summary>
internal static class TestFiles
{
    /// <summary>A smooth opaque w x h pattern, unpremultiplied RGBA.</summary>
    public static byte[] Pattern(int w, int h)
    {
        var rgba = new byte[w * h * 4];
        for (int y = 0, i = 0; y < h; y++)
            for (int x = 0; x < w; x++, i += 4)
            {
                // Each channel is cast to byte, which wraps. At x = 3, y = 2 the pixel is (36, 38,
                // 180, 255). Red wraps to x * 12 - 256 once x reaches 22.
                rgba[i] = (byte)(x * 12); rgba[i + 1] = (byte)(y * 19); rgba[i + 2] = (byte)(200 - (x + y) * 4); rgba[i + 3] = 255;
            }
        return rgba;
    }

    public static byte[] Solid(int w, int h, byte r, byte g, byte b, byte a)
    {
        var rgba = new byte[w * h * 4];
        for (int i = 0; i < rgba.Length; i += 4) { rgba[i] = r; rgba[i + 1] = g; rgba[i + 2] = b; rgba[i + 3] = a; }
        return rgba;
    }

    public static byte[] SkiaEncode(byte[] rgba, int w, int h, Func<SKPixmap, SKData> encode)
    {
        // The array is pinned so the native pixmap can address it. It stays pinned until the
        // encoder returns and its bytes are copied out, and it is freed even if encoding throws.
        var handle = GCHandle.Alloc(rgba, GCHandleType.Pinned);
        try
        {
            // Row bytes follow from the image info, so rgba must hold at least w * h * 4 bytes of
            // unpremultiplied RGBA.
            using var pixmap = new SKPixmap(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Unpremul), handle.AddrOfPinnedObject());
            using SKData data = encode(pixmap);
            return data.ToArray();
        }
        finally { handle.Free(); }
    }

    public static byte[] SkiaDecode(byte[] file, SKAlphaType alpha = SKAlphaType.Unpremul)
    {
        using var codec = SKCodec.Create(SKData.CreateCopy(file));
        // Decoding to RGBA8888 gives the same byte layout as Pattern. Unpremul is the default so
        // semi-transparent pixels compare with unpremultiplied sources.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, alpha);
        var rgba = new byte[info.BytesSize];
        // A failed or incomplete decode fails the test here instead of returning a zero-filled
        // buffer.
        Assert.Equal(SKCodecResult.Success, codec.GetPixels(info, rgba));
        return rgba;
    }

    public static int MaxDifference(byte[] a, byte[] b)
    {
        Assert.Equal(a.Length, b.Length);
        int max = 0;
        // Returns the largest absolute difference of any single channel byte, or 0 for equal or
        // empty arrays.
        for (int i = 0; i < a.Length; i++) max = Math.Max(max, Math.Abs(a[i] - b[i]));
        return max;
    }

    /// <summary>
    /// A GIF89a with a 4-color global palette and one image per frame; the LZW data sends a clear
    /// code before every pixel, so codes stay 3 bits wide.
    /// </summary>
    public static byte[] MakeGif(int w, int h, byte[] palette, int loops,
                             params (int X, int Y, int W, int H, int Delay, int Disposal, int Transparent, byte[] Pixels)[] frames)
    {
        var s = new MemoryStream();
        s.Write("GIF89a"u8);
        // Width and height are written as 16-bit little-endian values. Then 0x81 declares a global
        // color table of 2^(1+1) = 4 entries, so palette must be 12 RGB bytes; background index
        // and aspect ratio are 0.
        s.Write([(byte)w, (byte)(w >> 8), (byte)h, (byte)(h >> 8), 0x81, 0, 0]);
        s.Write(palette);
        // The NETSCAPE2.0 application extension carries the 16-bit loop count, where 0 means loop
        // forever.
        s.Write([0x21, 0xFF, 11, .."NETSCAPE2.0"u8, 3, 1, (byte)loops, (byte)(loops >> 8), 0]);
        foreach (var f in frames)
        {
            // Disposal goes into bits 2-4 and bit 0 flags transparency. A negative Transparent
            // means none, and index 0 is then written in its place.
            byte packed = (byte)(f.Disposal << 2 | (f.Transparent >= 0 ? 1 : 0));
            s.Write([0x21, 0xF9, 4, packed, (byte)f.Delay, (byte)(f.Delay >> 8), (byte)Math.Max(0, f.Transparent), 0]);
            // Left, top, width and height each get only a low byte, so frames must fit within 255
            // pixels. Packed 0 means no local palette, and the final 2 is the LZW minimum code
            // size, which makes clear 4 and end-of-information 5.
            s.Write([0x2C, (byte)f.X, 0, (byte)f.Y, 0, (byte)f.W, 0, (byte)f.H, 0, 0, 2]);
            // Each palette index p becomes the pair (4, p), and the stream ends with 5. Indexes
            // must be below 4 to fit in 3 bits.
            var codes = f.Pixels.SelectMany(p => new[] { 4, (int)p }).Append(5).ToArray();
            // Codes are packed least-significant bit first into codes.Length * 3 bits, rounded up
            // to whole bytes. One pixel of index 2 gives codes 4, 2, 5: nine bits, stored as 0x54,
            // 0x01.
            var lzw = new byte[(codes.Length * 3 + 7) / 8];
            for (int i = 0; i < codes.Length; i++)
                for (int bit = 0; bit < 3; bit++)
                    if ((codes[i] >> bit & 1) != 0) lzw[(i * 3 + bit) / 8] |= (byte)(1 << ((i * 3 + bit) % 8));
            // Each data sub-block holds at most 255 bytes behind its length byte. The zero byte
            // after them ends the image data.
            foreach (var chunk in lzw.Chunk(255)) { s.WriteByte((byte)chunk.Length); s.Write(chunk); }
            s.WriteByte(0);
        }
        s.WriteByte(0x3B);
        return s.ToArray();
    }

    /// <summary>A w x h 24-bit bottom-up BMP of the given opaque RGBA pixels.</summary>
    public static byte[] MakeBmp(byte[] rgba, int w, int h)
    {
        // Each row is padded to a multiple of 4 bytes: w = 5 gives 15 pixel bytes and a stride of
        // 16.
        int stride = (w * 3 + 3) & ~3;
        // The first 54 bytes are the 14-byte file header plus the 40-byte info header. Pixels
        // start right after them, at the offset written below.
        var bmp = new byte[54 + stride * h];
        "BM"u8.CopyTo(bmp);
        BitConverter.TryWriteBytes(bmp.AsSpan(2), bmp.Length);
        BitConverter.TryWriteBytes(bmp.AsSpan(10), 54);
        BitConverter.TryWriteBytes(bmp.AsSpan(14), 40);
        BitConverter.TryWriteBytes(bmp.AsSpan(18), w);
        // A positive height marks rows stored bottom-up. Compression and the remaining header
        // fields stay 0.
        BitConverter.TryWriteBytes(bmp.AsSpan(22), h);
        BitConverter.TryWriteBytes(bmp.AsSpan(26), (short)1);
        BitConverter.TryWriteBytes(bmp.AsSpan(28), (short)24);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Source row y lands at file row h - 1 - y, with channels in B, G, R order; alpha
                // is dropped.
                int s = (y * w + x) * 4, d = 54 + (h - 1 - y) * stride + x * 3;
                bmp[d] = rgba[s + 2]; bmp[d + 1] = rgba[s + 1]; bmp[d + 2] = rgba[s];
            }
        return bmp;
    }

    /// <summary>An icon (type 1) or cursor (type 2) file holding the given images.</summary>
    public static byte[] MakeIco(int type, params (int Size, byte[] Image)[] images)
    {
        var s = new MemoryStream();
        // The header holds a reserved word, the type word and the image count, of which only the
        // low byte is written.
        s.Write([0, 0, (byte)type, 0, (byte)images.Length, 0]);
        // Image data begins after the 6-byte header and one 16-byte entry per image. For example,
        // two images of 100 and 200 bytes get offsets 38 and 138.
        int offset = 6 + 16 * images.Length;
        foreach (var (size, image) in images)
        {
            // Planes and bit count for an icon; the hotspot (3, 5) for a cursor.
            s.Write([(byte)size, (byte)size, 0, 0, (byte)(type == 2 ? 3 : 1), 0, (byte)(type == 2 ? 5 : 32), 0]);
            // After width, height, a zero color count, a reserved byte and the two words above
            // come the image's byte length and its offset, each 32 bits.
            s.Write(BitConverter.GetBytes(image.Length));
            s.Write(BitConverter.GetBytes(offset));
            offset += image.Length;
        }
        // Images follow the directory in the same order, matching the offsets computed above.
        foreach (var (_, image) in images) s.Write(image);
        return s.ToArray();
    }

    /// <summary>An icon's 32-bit DIB of a solid color: header with doubled height, BGRA rows, AND mask.</summary>
    public static byte[] IconDib(int size, byte r, byte g, byte b)
    {
        // The AND mask has one bit per pixel, with rows padded to 32 bits. Size 16 gives 4 bytes
        // per row and 64 bytes in all.
        int mask = ((size + 31) / 32 * 4) * size;
        var dib = new byte[40 + size * size * 4 + mask];
        BitConverter.TryWriteBytes(dib.AsSpan(0), 40);
        BitConverter.TryWriteBytes(dib.AsSpan(4), size);
        BitConverter.TryWriteBytes(dib.AsSpan(8), size * 2);
        BitConverter.TryWriteBytes(dib.AsSpan(12), (short)1);
        BitConverter.TryWriteBytes(dib.AsSpan(14), (short)32);
        // Every pixel is opaque B, G, R, 255, and the mask stays all zero bits.
        for (int i = 40; i < 40 + size * size * 4; i += 4) { dib[i] = b; dib[i + 1] = g; dib[i + 2] = r; dib[i + 3] = 255; }
        return dib;
    }

    /// <summary>The chunks of a RIFF WebP file after its 12-byte header.</summary>
    public static List<(string Id, byte[] Chunk)> WebPChunks(byte[] file)
    {
        var chunks = new List<(string, byte[])>();
        // The loop stops once fewer than 8 bytes remain for a chunk header.
        for (int pos = 12; pos + 8 <= file.Length;)
        {
            int length = BitConverter.ToInt32(file, pos + 4);
            // The size is the 32-bit field after the FourCC, and an odd payload is followed by one
            // pad byte. For example, length 13 spans 8 + 13 + 1 = 22 bytes.
            int padded = 8 + length + (length & 1);
            // Each entry keeps the whole chunk, header and pad byte included, keyed by its ASCII
            // FourCC.
            chunks.Add((System.Text.Encoding.ASCII.GetString(file, pos, 4), file.AsSpan(pos, padded).ToArray()));
            pos += padded;
        }
        return chunks;
    }
}
