using System;
using System.IO;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Decodes the PNG payloads of colour bitmap glyphs: 8-bit greyscale, RGB, palette (with tRNS),
/// grey-alpha and RGBA images, not interlaced. Anything else gives null and the glyph falls back
/// to its outline.
/// </summary>
internal static class PngGlyph
{
    public static Bitmap? Decode(ReadOnlySpan<byte> png)
    {
        try { return DecodeCore(png); }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentException or InvalidDataException or EndOfStreamException) { return null; }
    }

    private static Bitmap? DecodeCore(ReadOnlySpan<byte> png)
    {
        if (png.Length < 33 || !png.Slice(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })) { return null; }
        int width = 0, height = 0, depth = 0, type = 0, interlace = 0;
        byte[] palette = [], alphas = [];
        var idat = new MemoryStream();
        for (int p = 8; p + 8 <= png.Length;)
        {
            int length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.Slice(p));
            ReadOnlySpan<byte> chunk = png.Slice(p + 8, length);
            switch (System.Text.Encoding.ASCII.GetString(png.Slice(p + 4, 4)))
            {
                case "IHDR":
                    width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(chunk);
                    height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(chunk.Slice(4));
                    depth = chunk[8]; type = chunk[9]; interlace = chunk[12];
                    break;
                case "PLTE": palette = chunk.ToArray(); break;
                case "tRNS": alphas = chunk.ToArray(); break;
                case "IDAT": idat.Write(chunk); break;
            }
            p += 12 + length;
        }
        int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
        if (depth != 8 || channels == 0 || interlace != 0 || width <= 0 || height <= 0 || (long)width * height > 4096 * 4096) { return null; }
        idat.Position = 0;
        using var inflate = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress);
        int stride = width * channels;
        var raw = new byte[(stride + 1) * height];
        inflate.ReadExactly(raw);
        var rgba = new byte[width * height * 4];
        var prior = new byte[stride];
        var line = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            int filter = raw[y * (stride + 1)];
            raw.AsSpan(y * (stride + 1) + 1, stride).CopyTo(line);
            for (int i = 0; i < stride; i++)
            {
                int a = i >= channels ? line[i - channels] : 0, b = prior[i], c = i >= channels ? prior[i - channels] : 0;
                line[i] += (byte)(filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => Paeth(a, b, c), _ => 0 });
            }
            for (int x = 0; x < width; x++)
            {
                int s = x * channels, d = (y * width + x) * 4;
                byte r, g, bl, al = 255;
                switch (type)
                {
                    case 0: r = g = bl = line[s]; break;
                    case 3:
                        int index = line[s];
                        r = palette[index * 3]; g = palette[index * 3 + 1]; bl = palette[index * 3 + 2];
                        if (index < alphas.Length) { al = alphas[index]; }
                        break;
                    case 4: r = g = bl = line[s]; al = line[s + 1]; break;
                    default:
                        r = line[s]; g = line[s + 1]; bl = line[s + 2];
                        if (type == 6) { al = line[s + 3]; }
                        break;
                }
                rgba[d] = r; rgba[d + 1] = g; rgba[d + 2] = bl; rgba[d + 3] = al;
            }
            (prior, line) = (line, prior);
        }
        return Bitmap.FromRgbaUnpremultiplied(rgba, new PixelSize(width, height), PixelFormat.Bgra8888);
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
