namespace JalleDor.Imaging.Jpeg;

/// <summary>
/// A canonical Huffman table from a DHT segment (spec C.2), with 9-bit
/// lookup tables for the short codes and MaxCode/ValOffset for the rest.
/// </summary>
internal sealed class JpegHuffmanTable
{
    /// <summary>Bits the lookup tables are indexed by.</summary>
    public const int FastBits = 9;

    /// <summary>
    /// By the next 9 bits: code length from bit 8 up and the symbol in the
    /// low 8 bits, or zero when the code is longer than 9 bits.
    /// </summary>
    public readonly int[] Lookup = new int[1 << FastBits];

    /// <summary>
    /// By the next 9 bits, for AC tables: a nonzero entry when the code and
    /// its value bits both fit in 9 bits, packing the bits consumed in bits
    /// 0-3, the zero run in bits 4-7 and the signed value from bit 8 up.
    /// </summary>
    public readonly int[] FastAc = new int[1 << FastBits];

    /// <summary>Largest code of each length 1..16, -1 when there is none.</summary>
    public readonly int[] MaxCode = new int[17];

    /// <summary>Added to a code of each length gives its index in <see cref="Values"/>.</summary>
    public readonly int[] ValOffset = new int[17];

    /// <summary>The symbols in code order.</summary>
    public readonly byte[] Values;

    /// <summary>
    /// Builds the table from <paramref name="bits"/>[1..16], the number of
    /// codes of each length, and the symbols in code order.
    /// </summary>
    public JpegHuffmanTable(byte[] bits, byte[] values)
    {
        Values = values;
        int code = 0;
        int k = 0;
        for (int length = 1; length <= 16; length++)
        {
            ValOffset[length] = k - code;
            for (int i = 0; i < bits[length]; i++, k++, code++)
            {
                if (length <= FastBits)
                {
                    // Every 9-bit index that starts with this code maps to it.
                    int shift = FastBits - length;
                    for (int j = code << shift, last = (code + 1) << shift; j < last; j++)
                    {
                        Lookup[j] = (length << 8) | values[k];
                    }
                }
            }
            MaxCode[length] = bits[length] == 0 ? -1 : code - 1;
            // Canonical codes of one length must fit in that many bits.
            if (code > 1 << length)
            {
                throw new InvalidDataException("Bad JPEG Huffman table.");
            }
            code <<= 1;
        }

        for (int i = 0; i < Lookup.Length; i++)
        {
            int entry = Lookup[i];
            if (entry == 0)
            {
                continue;
            }
            int length = entry >> 8;
            int run = (entry >> 4) & 15;
            int size = entry & 15;
            if (size == 0 || length + size > FastBits)
            {
                continue;
            }
            // The value bits follow the code inside the same 9 bits. Example: length 2, size 3
            // and index 0b01_101_xxxx give raw 5, which extends to 5.
            int raw = ((i << length) & ((1 << FastBits) - 1)) >> (FastBits - size);
            int value = raw >= 1 << (size - 1) ? raw : raw - (1 << size) + 1;
            FastAc[i] = (value * 256) | (run << 4) | (length + size);
        }
    }

    private static readonly JpegHuffmanTable?[] s_standard = new JpegHuffmanTable?[4];

    /// <summary>
    /// The example tables of spec Annex K.3, used by streams (Motion JPEG)
    /// that omit DHT: slot 0 takes the luminance table, other slots the
    /// chrominance one.
    /// </summary>
    public static JpegHuffmanTable Standard(bool dc, int slot)
    {
        int index = (dc ? 0 : 2) + (slot == 0 ? 0 : 1);
        return s_standard[index] ??= index switch
        {
            0 => new JpegHuffmanTable([0, 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0], Sequence(12)),
            1 => new JpegHuffmanTable([0, 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0], Sequence(12)),
            2 => new JpegHuffmanTable([0, 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7D],
                AcValues([0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13,
                          0x51, 0x61, 0x07, 0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xA1, 0x08, 0x23, 0x42,
                          0xB1, 0xC1, 0x15, 0x52, 0xD1, 0xF0, 0x24, 0x33, 0x62, 0x72, 0x82])),
            _ => new JpegHuffmanTable([0, 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77],
                AcValues([0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51,
                          0x07, 0x61, 0x71, 0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xA1, 0xB1,
                          0xC1, 0x09, 0x23, 0x33, 0x52, 0xF0, 0x15, 0x62, 0x72, 0xD1, 0x0A, 0x16, 0x24,
                          0x34, 0xE1, 0x25, 0xF1])),
        };
    }

    private static byte[] Sequence(int count)
    {
        var values = new byte[count];
        for (int i = 0; i < count; i++)
        {
            values[i] = (byte)i;
        }
        return values;
    }

    /// <summary>
    /// The Annex K AC symbol lists: after the listed head, every remaining
    /// run/size symbol (sizes 1..10) follows in ascending order.
    /// </summary>
    private static byte[] AcValues(byte[] head)
    {
        var values = new List<byte>(head);
        for (int symbol = 0; symbol < 256; symbol++)
        {
            if ((symbol & 15) is >= 1 and <= 10 && Array.IndexOf(head, (byte)symbol) < 0)
            {
                values.Add((byte)symbol);
            }
        }
        return values.ToArray();
    }
}
