using System;
using System.IO;
using JalleDor.Graphics;
using JalleDor.Imaging.Bmp;

namespace JalleDor.Imaging;

/// <summary>
/// Decoder for the Windows BMP container: files that begin with a <see cref="BitmapFileHeader"/> and
/// embed a DIB.
/// </summary>
/// <remarks>
/// <para>
/// No encoder.
/// </para>
/// </remarks>
public static class BmpCodec
{
    /// <summary>Whether <paramref name="header"/> (the start of a file) is recognised as a BMP file.</summary>
    public static bool CanDecode(ReadOnlySpan<byte> header)
    {
        // The first two bytes must match the file header signature. Anything shorter cannot be a
        // BMP.
        if (header.Length < 2 || header[0] != 0x42 || header[1] != 0x4D)
        {
            return false;
        }

        // Most BMPs carry a BITMAPINFOHEADER at offset 14: accept only what the decoder implements.
        // A short header cannot be checked (the DIB may not be in memory yet), so it passes.
        if (header.Length < 18)
        {
            return true;
        }

        // The little-endian DIB header size at offset 14. A value of 12 or a value from 16 to 1024
        // inclusive passes, and anything else is refused.
        uint dibSize = (uint)(header[14] | (header[15] << 8) | (header[16] << 16) | (header[17] << 24));
        return dibSize == 12 || (dibSize >= 16 && dibSize <= 1024);
    }

    /// <summary>Decodes a BMP file.</summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported BMP file.</exception>
    public static Bitmap Decode(byte[] data)
    {
        byte[] rgba = DecodeRgba(data, out int width, out int height);
        return Bitmap.FromRgbaUnpremultiplied(rgba, new PixelSize(width, height));
    }

    /// <summary>
    /// Decodes a BMP file into unpremultiplied RGBA bytes, without creating a
    /// <see cref="Graphics.Bitmap"/>.
    /// </summary>
    internal static byte[] DecodeRgba(byte[] data, out int width, out int height)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        // CanDecode lets headers shorter than 18 bytes through, and decoding reads fields up to
        // offset 17.
        if (!CanDecode(data) || data.Length < 18)
        {
            throw new InvalidDataException("Not a BMP file.");
        }

        uint offset = BmpDecoder.ReadU32(data, 10);
        // The pixel data must start inside the file. This unsigned comparison also keeps the later
        // int cast non-negative.
        if (offset >= (uint)data.Length)
        {
            throw new InvalidDataException("Invalid BMP pixel data offset.");
        }

        try
        {
            // The pixel offset is absolute from the start of the file. The DIB begins at 14, right
            // after the file header.
            return BmpDecoder.DecodeDib(data, 14, data.Length, (int)offset, icon: false, out width, out height);
        }
        catch (Exception e) when (DecodeGuard.IsInternalFailure(e))
        {
            throw DecodeGuard.Wrap("BMP", e);
        }
    }

    /// <summary>Reads and decodes a BMP file from disk.</summary>
    public static Bitmap Load(string path) => Decode(File.ReadAllBytes(path));
}
