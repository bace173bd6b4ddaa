using System.Buffers.Binary;

namespace JalleDor.Imaging.Jpeg;

/// <summary>
/// Reads the one EXIF field the decoder uses: the orientation tag of IFD0.
/// </summary>
internal static class ExifReader
{
    private const int OrientationTag = 0x0112;

    /// <summary>
    /// Returns the orientation (1 to 8) from <paramref name="tiff"/>, the TIFF
    /// structure that follows "Exif\0\0" in APP1; 1 when it is absent or invalid.
    /// </summary>
    public static int ReadOrientation(ReadOnlySpan<byte> tiff)
    {
        if (tiff.Length < 8)
        {
            return 1;
        }
        // "II" is little-endian, "MM" big-endian; the magic number 42 follows.
        bool little;
        if (tiff[0] == 'I' && tiff[1] == 'I')
        {
            little = true;
        }
        else if (tiff[0] == 'M' && tiff[1] == 'M')
        {
            little = false;
        }
        else
        {
            return 1;
        }
        if (U16(tiff, 2, little) != 42)
        {
            return 1;
        }

        uint ifd = U32(tiff, 4, little);
        if (ifd > (uint)tiff.Length - 2)
        {
            return 1;
        }
        int count = U16(tiff, (int)ifd, little);
        for (int i = 0; i < count; i++)
        {
            // Entries are 12 bytes: tag, type, count and a 4-byte value field.
            int at = (int)ifd + 2 + i * 12;
            if (at + 12 > tiff.Length)
            {
                break;
            }
            if (U16(tiff, at, little) != OrientationTag)
            {
                continue;
            }
            // Type 3 is SHORT, held in the first two bytes of the value field.
            if (U16(tiff, at + 2, little) != 3)
            {
                return 1;
            }
            int orientation = U16(tiff, at + 8, little);
            return orientation is >= 1 and <= 8 ? orientation : 1;
        }
        return 1;
    }

    private static int U16(ReadOnlySpan<byte> d, int o, bool little) =>
        little ? BinaryPrimitives.ReadUInt16LittleEndian(d.Slice(o)) : BinaryPrimitives.ReadUInt16BigEndian(d.Slice(o));

    private static uint U32(ReadOnlySpan<byte> d, int o, bool little) =>
        little ? BinaryPrimitives.ReadUInt32LittleEndian(d.Slice(o)) : BinaryPrimitives.ReadUInt32BigEndian(d.Slice(o));
}
