namespace JalleDor.Imaging.Jpeg;

/// <summary>
/// Dequantization and the accurate integer 8x8 inverse DCT (the
/// Loeffler-Ligtenberg-Moschytz factorisation with 13-bit constants), as
/// JPEG decoders commonly use it.
/// </summary>
internal static class JpegIdct
{
    private const int ConstBits = 13;
    private const int Pass1Bits = 2;

    // Constants scaled by 2^13. Example: Fix0_541196100 = round(0.541196100 * 8192) = 4433.
    private const int Fix0_298631336 = 2446;
    private const int Fix0_390180644 = 3196;
    private const int Fix0_541196100 = 4433;
    private const int Fix0_765366865 = 6270;
    private const int Fix0_899976223 = 7373;
    private const int Fix1_175875602 = 9633;
    private const int Fix1_501321110 = 12299;
    private const int Fix1_847759065 = 15137;
    private const int Fix1_961570560 = 16069;
    private const int Fix2_053119869 = 16819;
    private const int Fix2_562915447 = 20995;
    private const int Fix3_072711026 = 25172;

    /// <summary>
    /// Dequantizes the 64 natural-order <paramref name="coefs"/> by
    /// <paramref name="quant"/>, inverse-transforms them and writes the 8x8
    /// level-shifted samples to <paramref name="dst"/>, rows
    /// <paramref name="stride"/> bytes apart.
    /// </summary>
    public static unsafe void Transform(short* coefs, int* quant, byte* dst, int stride)
    {
        int* ws = stackalloc int[64];

        // Pass 1: columns, results scaled up by 2^Pass1Bits.
        for (int col = 0; col < 8; col++)
        {
            short* c = coefs + col;
            int* q = quant + col;
            int* w = ws + col;
            if (c[8] == 0 && c[16] == 0 && c[24] == 0 && c[32] == 0 && c[40] == 0 && c[48] == 0 && c[56] == 0)
            {
                // A column with only a DC term is flat.
                int dc = c[0] * q[0] << Pass1Bits;
                for (int r = 0; r < 64; r += 8)
                {
                    w[r] = dc;
                }
                continue;
            }
            Butterfly(c[0] * q[0], c[8] * q[8], c[16] * q[16], c[24] * q[24],
                      c[32] * q[32], c[40] * q[40], c[48] * q[48], c[56] * q[56],
                      ConstBits - Pass1Bits, 0, w, 8);
        }

        // Pass 2: rows, undoing Pass1Bits and the 8x scale, plus the level shift of 128.
        int* row = stackalloc int[8];
        for (int r = 0; r < 8; r++)
        {
            int* w = ws + r * 8;
            byte* d = dst + (long)r * stride;
            Butterfly(w[0], w[1], w[2], w[3], w[4], w[5], w[6], w[7],
                      ConstBits + Pass1Bits + 3, 128, row, 1);
            for (int x = 0; x < 8; x++)
            {
                int v = row[x];
                d[x] = v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;
            }
        }
    }

    /// <summary>
    /// One 8-point inverse DCT of inputs <paramref name="i0"/>..<paramref name="i7"/>,
    /// descaled by <paramref name="shift"/> bits with <paramref name="bias"/> added, written
    /// <paramref name="step"/> apart.
    /// </summary>
    private static unsafe void Butterfly(int i0, int i1, int i2, int i3, int i4, int i5, int i6, int i7,
                                         int shift, int bias, int* o, int step)
    {
        // Even part.
        int z1 = (i2 + i6) * Fix0_541196100;
        int tmp2 = z1 - i6 * Fix1_847759065;
        int tmp3 = z1 + i2 * Fix0_765366865;
        int tmp0 = (i0 + i4) << ConstBits;
        int tmp1 = (i0 - i4) << ConstBits;
        int tmp10 = tmp0 + tmp3;
        int tmp13 = tmp0 - tmp3;
        int tmp11 = tmp1 + tmp2;
        int tmp12 = tmp1 - tmp2;

        // Odd part.
        tmp0 = i7;
        tmp1 = i5;
        tmp2 = i3;
        tmp3 = i1;
        z1 = tmp0 + tmp3;
        int z2 = tmp1 + tmp2;
        int z3 = tmp0 + tmp2;
        int z4 = tmp1 + tmp3;
        int z5 = (z3 + z4) * Fix1_175875602;
        tmp0 *= Fix0_298631336;
        tmp1 *= Fix2_053119869;
        tmp2 *= Fix3_072711026;
        tmp3 *= Fix1_501321110;
        z1 *= -Fix0_899976223;
        z2 *= -Fix2_562915447;
        z3 = z3 * -Fix1_961570560 + z5;
        z4 = z4 * -Fix0_390180644 + z5;
        tmp0 += z1 + z3;
        tmp1 += z2 + z4;
        tmp2 += z2 + z3;
        tmp3 += z1 + z4;

        // Rounds to nearest before the shift.
        int round = 1 << (shift - 1);
        o[0] = ((tmp10 + tmp3 + round) >> shift) + bias;
        o[7 * step] = ((tmp10 - tmp3 + round) >> shift) + bias;
        o[1 * step] = ((tmp11 + tmp2 + round) >> shift) + bias;
        o[6 * step] = ((tmp11 - tmp2 + round) >> shift) + bias;
        o[2 * step] = ((tmp12 + tmp1 + round) >> shift) + bias;
        o[5 * step] = ((tmp12 - tmp1 + round) >> shift) + bias;
        o[3 * step] = ((tmp13 + tmp0 + round) >> shift) + bias;
        o[4 * step] = ((tmp13 - tmp0 + round) >> shift) + bias;
    }
}
