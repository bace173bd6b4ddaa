using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// The scalar forms of the shared kernel set: blending, packing, coverage and the
/// gradient helpers, one pixel at a time. Blends run in premultiplied space.
/// </summary>
internal static class ScalarKernels
{
    /// <summary>One byte's worth of coverage or colour as a float in [0,1].</summary>
    public const float ToFloat = 1f / 255f;

    /// <summary>
    /// Converts a value in [0,1] to a byte, rounding half up and clamping to the byte range.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte ToByte(float v)
    {
        // Adding 0.5 before truncation rounds half up. Example: 0.5 becomes 128. The range is
        // checked before the cast so that no out-of-range float is converted.
        v = (v * 255f) + 0.5f;
        return v <= 0f ? (byte)0 : v >= 255f ? (byte)255 : (byte)v;
    }

    /// <summary>Four lanes packed into one surface word regardless of channel order.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Pack(byte c0, byte c1, byte c2, byte c3)
    {
        // c0 lands in the lowest byte, so on a little-endian machine the bytes sit in memory as
        // c0, c1, c2, c3.
        return c0 | ((uint)c1 << 8) | ((uint)c2 << 16) | ((uint)c3 << 24);
    }

    /// <summary>
    /// Blends one premultiplied colour at coverage <paramref name="c"/> over a destination pixel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static unsafe void SrcOverPixel(byte* d, float r, float g, float b, float a, float c)
    {
        if (c <= 0f)
        {
            return;
        }

        // A full-coverage opaque source replaces the pixel without reading it.
        if (c >= 1f && a >= 1f)
        {
            *d = ToByte(r);
            d[1] = ToByte(g);
            d[2] = ToByte(b);
            d[3] = 255;
            return;
        }

        // Coverage scales the premultiplied source, then the destination keeps 1 - a of itself.
        // Example: a = 1, c = 0.5 and destination 200 give about half of the source plus 100.
        r *= c;
        g *= c;
        b *= c;
        a *= c;

        var keep = 1f - a;
        *d = ToByte(r + (*d * ToFloat * keep));
        d[1] = ToByte(g + (d[1] * ToFloat * keep));
        d[2] = ToByte(b + (d[2] * ToFloat * keep));
        d[3] = ToByte(a + (d[3] * ToFloat * keep));
    }

    /// <summary>SrcOver of decoded source bytes, used by the bitmap path.</summary>
    public static unsafe void SrcOverBitmapRow(
        Span<byte> destination,
        ReadOnlySpan<byte> source,
        float opacity)
    {
        fixed (byte* dp = &destination.GetPinnableReference())
        fixed (byte* sp = &source.GetPinnableReference())
        {
            // The source length sets the pixel count, four bytes each, so the destination must be
            // at least as long. Opacity is used as the coverage.
            for (var k = 0; k < source.Length; k += 4)
            {
                SrcOverPixel(dp + k, sp[k] * ToFloat, sp[k + 1] * ToFloat, sp[k + 2] * ToFloat, sp[k + 3] * ToFloat, opacity);
            }
        }
    }

    /// <summary>SrcOver of a uniform colour across coverage values.</summary>
    public static unsafe void SrcOverSolid(
        Span<byte> dst,
        bool bgra,
        Vector4 color,
        ReadOnlySpan<float> coverage)
    {
        // For BGRA the red and blue inputs swap, so byte 0 receives blue.
        var r = bgra ? color.Z : color.X;
        var g = color.Y;
        var b = bgra ? color.X : color.Z;
        var a = color.W;

        fixed (byte* dp = &dst.GetPinnableReference())
        fixed (float* cp = &coverage.GetPinnableReference())
        {
            for (var k = 0; k < coverage.Length; k++)
            {
                SrcOverPixel(dp + (k * 4), r, g, b, a, cp[k]);
            }
        }
    }

    /// <summary>
    /// SrcOver across coverage bytes, skipping uncovered lanes. Each byte is mapped to a
    /// coverage value through <paramref name="lut"/>.
    /// </summary>
    public static unsafe void SrcOverSolidA8(
        Span<byte> dst,
        bool bgra,
        Vector4 color,
        ReadOnlySpan<byte> coverage,
        float[] lut)
    {
        var r = bgra ? color.Z : color.X;
        var g = color.Y;
        var b = bgra ? color.X : color.Z;
        var a = color.W;

        fixed (byte* dp = &dst.GetPinnableReference())
        fixed (byte* cp = &coverage.GetPinnableReference())
        fixed (float* lp = lut)
        {
            for (var k = 0; k < coverage.Length; k++)
            {
                var cov = cp[k];
                // Zero bytes are skipped without a lookup. The lut is indexed by byte, so it needs
                // 256 entries.
                if (cov == 0)
                {
                    continue;
                }

                SrcOverPixel(dp + (k * 4), r, g, b, a, lp[cov]);
            }
        }
    }

    /// <summary>SrcOver of a uniform colour at one constant coverage across the whole span.</summary>
    public static unsafe void SrcOverSolidConst(
        Span<byte> dst,
        bool bgra,
        Vector4 color,
        float coverage)
    {
        if (coverage <= 0f)
        {
            return;
        }

        var r = bgra ? color.Z : color.X;
        var g = color.Y;
        var b = bgra ? color.X : color.Z;
        var a = color.W;

        // A fully covered opaque colour replaces the destination outright.
        var pixels = dst.Length >> 2;
        if (coverage >= 1f && a >= 1f)
        {
            FillPixels(dst, ToByte(r), ToByte(g), ToByte(b), 255);
            return;
        }

        r *= coverage;
        g *= coverage;
        b *= coverage;
        a *= coverage;
        var keep = 1f - a;

        fixed (byte* dp = &dst.GetPinnableReference())
        {
            for (var k = 0; k < pixels; k++)
            {
                var d = dp + (k * 4);
                *d = ToByte(r + (*d * ToFloat * keep));
                d[1] = ToByte(g + (d[1] * ToFloat * keep));
                d[2] = ToByte(b + (d[2] * ToFloat * keep));
                d[3] = ToByte(a + (d[3] * ToFloat * keep));
            }
        }
    }

    /// <summary>
    /// Writes a constant pixel word across a row.
    /// </summary>
    public static void FillPixels(Span<byte> row, byte c0, byte c1, byte c2, byte c3)
    {
        // The k + 3 bound writes only complete pixels.
        for (var k = 0; k + 3 < row.Length; k += 4)
        {
            row[k] = c0;
            row[k + 1] = c1;
            row[k + 2] = c2;
            row[k + 3] = c3;
        }
    }

    /// <summary>
    /// Packs a run of premultiplied colours into the surface format when every source
    /// pixel is opaque.
    /// </summary>
    /// <returns>False if a pixel turned out not to be opaque; the pixels before it have been written.</returns>
    public static bool TryPackOpaque(
        Span<byte> dst,
        bool bgra,
        ReadOnlySpan<Vector4> src)
    {
        for (var k = 0; k < src.Length; k++)
        {
            var c = src[k];
            // The negated test also stops on a NaN alpha.
            if (!(c.W >= 1f))
            {
                return false;
            }

            dst[k * 4] = ToByte(bgra ? c.Z : c.X);
            dst[k * 4 + 1] = ToByte(c.Y);
            dst[k * 4 + 2] = ToByte(bgra ? c.X : c.Z);
            dst[k * 4 + 3] = 255;
        }

        return true;
    }

    /// <summary>
    /// The fill rule applied once per pixel. Anti-aliased coverage keeps fractions,
    /// which is what a softened edge needs; the aliased path snaps them to full or
    /// empty at 1/2.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Coverage(float acc, bool nonZero, bool antiAlias)
    {
        // Taking the absolute value makes contour direction irrelevant. Non-zero caps at 1.
        // Even-odd folds the value into a triangle wave: 1.5 becomes 0.5, and 2 becomes 0.
        var cov = MathF.Abs(acc);
        if (nonZero)
        {
            cov = MathF.Min(cov, 1f);
        }
        else
        {
            cov %= 2f;
            if (cov > 1f)
            {
                cov = 2f - cov;
            }
        }

        if (!antiAlias)
        {
            cov = cov >= 0.5f ? 1f : 0f;
        }
        else if (cov < 1f / 512f)
        {
            // Negligible coverage left over from rounding counts as empty.
            cov = 0f;
        }

        return cov;
    }

    /// <summary>
    /// Prefix-sums the cells onto <paramref name="acc"/> and applies the fill rule per
    /// pixel. Returns whether any output pixel is non-zero.
    /// </summary>
    /// <param name="cells">Cell deltas for exactly <paramref name="row"/>'s width.</param>
    public static bool AccumulateCoverage(
        ReadOnlySpan<float> cells,
        float acc,
        Span<float> row,
        bool nonZero,
        bool antiAlias)
    {
        var anyCoverage = false;
        // cells must be at least as long as row.
        for (var k = 0; k < row.Length; k++)
        {
            acc += cells[k];
            var cov = Coverage(acc, nonZero, antiAlias);
            row[k] = cov;
            anyCoverage |= cov > 0f;
        }

        return anyCoverage;
    }

    /// <summary>Clamps to [0,1]; NaN is passed through unchanged.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float Clamp01(float t)
    {
        return t < 0f ? 0f : t > 1f ? 1f : t;
    }

    /// <summary>ramp[k] = clamp01(t0 + (first + k) * dt): the axial shader's projected position.</summary>
    public static void Ramp(Span<float> destination, float t0, float dt, bool clamp, int first = 0)
    {
        for (var k = 0; k < destination.Length; k++)
        {
            // Each position is computed from the origin rather than by repeated addition, so error
            // does not grow along long spans.
            var t = t0 + ((first + k) * dt);
            destination[k] = clamp ? Clamp01(t) : t;
        }
    }

    /// <summary>Shifted radial distance: r = sqrt(shifted_x^2 + shifted_y^2) * invRadius, optionally clamped to [0,1].</summary>
    public static void RadialDistance(
        Span<float> destination,
        float dx0,
        float dy0,
        float sx,
        float sy,
        float invRadius,
        bool clamp,
        int first = 0)
    {
        for (var k = 0; k < destination.Length; k++)
        {
            var lane = first + k;
            // Offsets are computed per lane from the origin, as in Ramp.
            var dx = dx0 + (lane * sx);
            var dy = dy0 + (lane * sy);
            var r = MathF.Sqrt((dx * dx) + (dy * dy)) * invRadius;
            destination[k] = clamp ? Clamp01(r) : r;
        }
    }

    /// <summary>destination[k] = source[k] * factor.</summary>
    public static void Scale(ReadOnlySpan<float> source, float factor, Span<float> destination)
    {
        for (var k = 0; k < source.Length; k++)
        {
            destination[k] = source[k] * factor;
        }
    }

    /// <summary>values[k] *= factors[k].</summary>
    public static void Multiply(Span<float> values, ReadOnlySpan<float> factors)
    {
        for (var k = 0; k < values.Length; k++)
        {
            values[k] *= factors[k];
        }
    }

    /// <summary>values[k] *= 1 - factors[k].</summary>
    public static void MultiplyByComplement(Span<float> values, ReadOnlySpan<float> factors)
    {
        for (var k = 0; k < values.Length; k++)
        {
            values[k] *= 1f - factors[k];
        }
    }

    /// <summary>destination[k] = a[k] + (b[k] - a[k]) * t: the shared interpolation form.</summary>
    public static void Lerp(
        ReadOnlySpan<float> a,
        ReadOnlySpan<float> b,
        float t,
        Span<float> destination)
    {
        for (var k = 0; k < destination.Length; k++)
        {
            destination[k] = a[k] + ((b[k] - a[k]) * t);
        }
    }
}
