using System;
using System.Collections.Generic;
using System.IO;
using JalleDor.Graphics;
using JalleDor.Imaging.Bmp;

namespace JalleDor.Imaging;

/// <summary>
/// A single image an icon or cursor file carries.
/// </summary>
public sealed class IconEntry
{
    internal IconEntry(int index, int width, int height, int bitsPerPixel, bool isPng,
                       int hotspotX, int hotspotY, int offset, int length)
    {
        Index = index;
        Width = width;
        Height = height;
        BitsPerPixel = bitsPerPixel;
        IsPng = isPng;
        HotspotX = hotspotX;
        HotspotY = hotspotY;
        Offset = offset;
        Length = length;
    }

    /// <summary>Position of the image within the file.</summary>
    public int Index { get; }

    /// <summary>Image width in pixels.</summary>
    public int Width { get; }

    /// <summary>Image height in pixels.</summary>
    public int Height { get; }

    /// <summary>Bit depth, 0 when the entry does not declare one.</summary>
    public int BitsPerPixel { get; }

    /// <summary>Whether the image is stored as a PNG stream rather than a BMP.</summary>
    public bool IsPng { get; }

    /// <summary>Cursor hotspot, left and top in pixels. Always zero for an <c>.ico</c>.</summary>
    public int HotspotX { get; }

    /// <summary>Cursor hotspot, left and top in pixels. Always zero for an <c>.ico</c>.</summary>
    public int HotspotY { get; }

    internal int Offset { get; }
    internal int Length { get; }
}

/// <summary>
/// Decoder for the icon (<c>.ico</c>) and cursor (<c>.cur</c>) container: a small table of contents
/// followed by images that are either BMP DIBs (without their <c>BITMAPFILEHEADER</c>) or PNG streams.
/// </summary>
/// <remarks>
/// <para>
/// No encoder.
/// </para>
/// <para>
/// Cursors place the hotspot in place of the color planes and bit count of an icon's directory entry.
/// </para>
/// </remarks>
public static class IcoCodec
{
    /// <summary>Whether <paramref name="header"/> (the start of a file) is an icon or cursor.</summary>
    public static bool CanDecode(ReadOnlySpan<byte> header)
    {
        // Both bytes of the first field are zero, the type is 1 or 2, and the little-endian image
        // count is nonzero.
        return header.Length >= 6
            && header[0] == 0
            && header[1] == 0
            && (header[2] == 1 || header[2] == 2)
            && header[3] == 0
            && (header[4] | header[5]) != 0;
    }

    /// <summary>
    /// Whether the file <see cref="CanDecode"/> recognises is a cursor (<c>.cur</c>) rather than an
    /// icon (<c>.ico</c>). The container type in the header tells them apart.
    /// </summary>
    public static bool IsCursor(ReadOnlySpan<byte> header)
    {
        return CanDecode(header) && header[2] == 2;
    }

    /// <summary>Lists the images an icon or cursor file carries without decoding any of them.</summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported icon or cursor file.</exception>
    public static IReadOnlyList<IconEntry> ReadEntries(byte[] data)
    {
        // Checked before the try, so the ArgumentException family is not misreported as a corrupt
        // file.
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (!CanDecode(data))
        {
            throw new InvalidDataException("Not an ICO/CUR file.");
        }

        try
        {
            return ReadEntriesCore(data);
        }
        catch (Exception e) when (DecodeGuard.IsInternalFailure(e))
        {
            throw DecodeGuard.Wrap("ICO", e);
        }
    }

    private static IReadOnlyList<IconEntry> ReadEntriesCore(byte[] data)
    {
        // Container type 2 marks a cursor, and 1 marks an icon.
        bool cursor = data[2] == 2;
        int count = data[4] | (data[5] << 8);
        var entries = new List<IconEntry>();

        for (int i = 0; i < count; i++)
        {
            // Directory entries are 16 bytes each and follow the 6-byte header. For example, entry
            // 2 starts at 6 + 32 = 38.
            int at = 6 + (i * 16);
            // A count larger than the directory actually present stops at the last complete entry
            // instead of failing.
            if (at + 16 > data.Length)
            {
                break;
            }

            // A stored 0 stands for 256, since one byte cannot hold 256.
            int width = data[at + 0] == 0 ? 256 : data[at + 0];
            int height = data[at + 1] == 0 ? 256 : data[at + 1];
            // In an icon these two fields are color planes and bit count. In a cursor they hold
            // the hotspot.
            int a = data[at + 4] | (data[at + 5] << 8);
            int b = data[at + 6] | (data[at + 7] << 8);
            uint length = BmpDecoder.ReadU32(data, at + 8);
            uint imageOffset = BmpDecoder.ReadU32(data, at + 12);

            // Empty images and images reaching outside the data are skipped. Subtracting from the
            // length avoids overflowing offset + length, because imageOffset < data.Length.
            if (length == 0 || imageOffset >= (uint)data.Length || length > (uint)(data.Length - imageOffset))
            {
                continue;
            }

            bool isPng = PngCodec.CanDecode(data.AsSpan((int)imageOffset, (int)length));
            // A PNG always reports 32 bits. A DIB's bit count sits at offset 14 and needs length
            // >= 16 to be read.
            int depth = isPng ? 32 : length >= 16 ? BmpDecoder.ReadU16(data, (int)imageOffset + 14) : 0;

            // A DIB header whose size field reads 12 keeps its bit count at offset 10 instead.
            if (!isPng && length >= 4 && BmpDecoder.ReadU32(data, (int)imageOffset) == 12 && length >= 12)
            {
                depth = BmpDecoder.ReadU16(data, (int)imageOffset + 10);
            }

            // Indices count only accepted entries, so a skipped slot shifts every later Index down
            // by one.
            entries.Add(new IconEntry(entries.Count, width, height, depth, isPng,
                                      hotspotX: cursor ? a : 0, hotspotY: cursor ? b : 0,
                                      offset: (int)imageOffset, length: (int)length));
        }

        // Because an empty list throws here, Pick always receives at least one entry from
        // ReadEntries.
        if (entries.Count == 0)
        {
            throw new InvalidDataException("ICO/CUR contains no valid entry.");
        }

        return entries;
    }

    /// <summary>
    /// Decodes the largest image of an icon or cursor file.
    /// </summary>
    public static Bitmap Decode(byte[] data) => Decode(data, Pick(ReadEntries(data), 0));

    /// <summary>
    /// Decodes the image closest to <paramref name="preferredSize"/>: at least as large as it, and as
    /// small as such an image gets. Small targets therefore take a small image (16x16 from a
    /// 16/32/48 icon) and rely on the backend's scaler, rather than the largest image being
    /// downsampled. Zero asks for the largest image.
    /// </summary>
    /// <exception cref="InvalidDataException"><paramref name="data"/> is not a supported icon or cursor file.</exception>
    public static Bitmap Decode(byte[] data, int preferredSize) => Decode(data, Pick(ReadEntries(data), preferredSize));

    /// <summary>
    /// Decodes the image at a specific position in <paramref name="data"/>, as listed by
    /// <see cref="ReadEntries"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="data"/> or <paramref name="entry"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException"><paramref name="entry"/> does not belong to <paramref name="data"/>.</exception>
    /// <exception cref="InvalidDataException">The entry's image is corrupt.</exception>
    public static Bitmap Decode(byte[] data, IconEntry entry)
    {
        // A null entry falls through to DecodeRgba, whose Validate throws ArgumentNullException.
        if (entry is not null && entry.IsPng)
        {
            Validate(data, entry);
            var png = new byte[entry.Length];
            // PngCodec.Decode takes a whole array, so the image's bytes are copied out of the
            // container.
            Array.Copy(data, entry.Offset, png, 0, entry.Length);
            return PngCodec.Decode(png);
        }

        byte[] rgba = DecodeRgba(data, entry, out int width, out int height);
        return Bitmap.FromRgbaUnpremultiplied(rgba, new PixelSize(width, height));
    }

    private static void Validate(byte[] data, IconEntry entry)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (entry is null)
        {
            throw new ArgumentNullException(nameof(entry));
        }

        // Summed as long so the offset plus the length cannot wrap. This only checks that the
        // entry lies within the data.
        if (entry.Offset < 0 || (long)entry.Offset + entry.Length > data.Length)
        {
            throw new ArgumentException("Entry does not belong to this data.", nameof(entry));
        }
    }

    /// <summary>
    /// Decodes the entry's image into unpremultiplied RGBA bytes, without creating a
    /// <see cref="Graphics.Bitmap"/>.
    /// </summary>
    internal static byte[] DecodeRgba(byte[] data, IconEntry entry, out int width, out int height)
    {
        Validate(data, entry);

        if (entry.IsPng)
        {
            var png = new byte[entry.Length];
            Array.Copy(data, entry.Offset, png, 0, entry.Length);
            using Bitmap b = PngCodec.Decode(png);
            width = b.Width;
            height = b.Height;
            return b.ToRgbaUnpremultiplied();
        }

        try
        {
            return BmpDecoder.DecodeDib(data, entry.Offset, entry.Offset + entry.Length, -1, icon: true,
                                        out width, out height);
        }
        catch (Exception e) when (DecodeGuard.IsInternalFailure(e))
        {
            throw DecodeGuard.Wrap("ICO", e);
        }
    }

    /// <summary>
    /// Returns the only entry of a one-entry list, and null for an empty one.
    /// </summary>
    private static IconEntry Pick(IReadOnlyList<IconEntry> entries, int preferred)
    {
        IconEntry best = null;
        foreach (IconEntry e in entries)
        {
            if (best is null)
            {
                best = e;
                continue;
            }

            long candidate = (long)e.Width * e.Height;
            long current = (long)best.Width * best.Height;
            // The longer side decides fit. With 16, 32 and 48 entries, preferred 20 picks 32,
            // preferred 100 picks 48, and preferred 0 picks 48 because every entry fits.
            bool candidateFits = Math.Max(e.Width, e.Height) >= preferred;
            bool currentFits = Math.Max(best.Width, best.Height) >= preferred;

            // Among the ones at least as large as the target, prefer the smallest (closest), sparing
            // whoever resizes the one returned; otherwise prefer the largest. Targets at or
            // below the smallest entry in the file resolve to that smallest entry.
            bool better = candidateFits != currentFits
                ? candidateFits
                : candidate != current
                    ? (preferred > 0 && candidateFits ? candidate < current : candidate > current)
                    : e.BitsPerPixel > best.BitsPerPixel;

            // Equal areas fall back to the higher bit depth. A full tie keeps the earlier entry.
            if (better)
            {
                best = e;
            }
        }

        return best;
    }

    /// <summary>Reads and decodes an icon or cursor file from disk.</summary>
    public static Bitmap Load(string path) => Decode(File.ReadAllBytes(path));
}
