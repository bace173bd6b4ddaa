/*
 * Rasterizer kernels that handle eight 32-bit pixels or eight floats per iteration with Vector256,
 * then pass any leftover to Vector128Kernels (the blend and pack methods) or to an inline scalar
 * loop (the float helpers). The blends split each destination pixel's four bytes into float lanes
 * scaled to 0..1 with Channel, apply source-over, and write bytes back through ToByte and Pack.
 * AccumulateCoverage turns per-cell winding deltas into per-pixel coverage. Ramp and
 * RadialDistance produce gradient parameters, and the remaining methods do elementwise float
 * arithmetic. Spans are pinned and read through raw pointers with no bounds checks, so every span
 * a method touches must be at least as long as the span it takes its count from.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace JalleDor.Render.Raster;

/// <summary>
/// AVX2-256 fills and ramps.
/// </summary>
internal static partial class Vector256Kernels
{
    /// <summary>
    /// Scales a byte channel to 0..1, so 255 becomes 1 and 128 becomes about 0.502.
    /// </summary>
    private const float ToFloat = 1f / 255f;

    /// <summary>
    /// Returns the byte at bit offset shift (0, 8, 16 or 24) of each packed pixel as a float from 0
    /// to 255.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<float> Channel(Vector256<uint> u, int shift)
    {
        // There is no unsigned convert-to-float; the value fits in 8 bits,
        // so reinterpreting as int32 is safe.
        return Vector256.ConvertToSingle((u >>> shift & Vector256.Create(255u)).AsInt32());
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<uint> ToByte(Vector256<float> v)
    {
        // The half offset makes the truncating conversion below round to nearest: 0.5 gives 128,
        // 0.5 / 255 gives 1.
        v = v * Vector256.Create(255f) + Vector256.Create(.5f);
        // Clamping first keeps every result within 0..255, which Pack relies on so one channel
        // cannot spill into the next byte.
        v = Vector256.Min(Vector256.Max(v, Vector256<float>.Zero), Vector256.Create(255f));
        return Vector256.ConvertToInt32(v).AsUInt32();
    }

    /// <summary>
    /// Puts c0 in the low byte and c3 in the high byte, which on little-endian x86 puts c0 in the
    /// first byte of each pixel in memory.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<uint> Pack(
        Vector256<uint> c0, Vector256<uint> c1, Vector256<uint> c2, Vector256<uint> c3
    ) => c0 | (c1 << 8) | (c2 << 16) | (c3 << 24);

    /// <summary>
    /// Blends a row of premultiplied 4-byte pixels over destination with source-over, scaling the
    /// whole source by opacity: out = s * opacity + d * (1 - sa * opacity), with sa the source
    /// alpha.
    /// </summary>
    public static unsafe void SrcOverBitmapRow(
        Span<byte> destination, ReadOnlySpan<byte> source, float opacity
    )
    {
        // The pixel count comes from source, so destination must hold at least that many pixels.
        int pixels = source.Length / 4;
        int index = 0;
        var opacityVector = Vector256.Create(opacity);
        var toFloat = Vector256.Create(ToFloat);
        var alphaMask = Vector256.Create(0xFF000000u);
        fixed (byte* destinationPointer = &destination.GetPinnableReference())
        fixed (byte* sourcePointer = &source.GetPinnableReference())
        {
            uint* destinationWords = (uint*)destinationPointer;
            uint* sourceWords = (uint*)sourcePointer;
            for (; index <= pixels - 8; index += 8)
            {
                var s = Vector256.Load(sourceWords + index);
                // A block whose eight source pixels are all zero adds nothing, so destination is
                // left untouched rather than rewritten with rounding.
                if (s == Vector256<uint>.Zero)
                    continue;
                // Opaque premultiplied source with opacity 1:
                // the source is already the result.
                if (opacity == 1f && (s & alphaMask) == alphaMask)
                {
                    Vector256.Store(s, destinationWords + index);
                    continue;
                }
                var d = Vector256.Load(destinationWords + index);
                // Example: source alpha 128 at opacity 0.5 gives sa ≈ 0.251, so each destination
                // channel keeps about 75% of its value.
                var sa = Channel(s, 24) * toFloat * opacityVector;
                var invsa = Vector256<float>.One - sa;
                var r = Channel(s, 0) * toFloat * opacityVector + Channel(d, 0) * toFloat * invsa;
                var g = Channel(s, 8) * toFloat * opacityVector + Channel(d, 8) * toFloat * invsa;
                var b = Channel(s, 16) * toFloat * opacityVector + Channel(d, 16) * toFloat * invsa;
                var a = sa + Channel(d, 24) * toFloat * invsa;
                Vector256.Store(Pack(ToByte(r), ToByte(g), ToByte(b), ToByte(a)), destinationWords + index);
            }
        }
        // The remaining pixels, fewer than eight, go to the 128-bit kernel with both spans sliced
        // at the same pixel.
        if (index < pixels)
            Vector128Kernels.SrcOverBitmapRow(destination[(index * 4)..], source[(index * 4)..], opacity);
    }

    /// <summary>
    /// Blends one color over destination using per-pixel coverage. Color channels enter unscaled by
    /// alpha, so the blend treats them as premultiplied: out = color * cv + d * (1 - alpha * cv).
    /// The count comes from coverage.
    /// </summary>
    public static unsafe void SrcOverSolid(
        Span<byte> dst, bool bgra, Vector4 color, ReadOnlySpan<float> coverage
    )
    {
        int n = coverage.Length;
        // With bgra set, color.Z is written to byte 0 and color.X to byte 2; otherwise X goes to
        // byte 0.
        float red = bgra ? color.Z : color.X;
        float green = color.Y;
        float blue = bgra ? color.X : color.Z;
        float alpha = color.W;
        // The exact-color shortcuts below are allowed only when alpha is at least 1.
        bool opaque = alpha >= 1f;
        int i = 0;
        if (n >= 8)
        {
            fixed (byte* pDst = &dst.GetPinnableReference())
            fixed (float* pCov = &coverage.GetPinnableReference())
            {
                uint* x = (uint*)pDst;
                var red8 = Vector256.Create(red);
                var green8 = Vector256.Create(green);
                var blue8 = Vector256.Create(blue);
                var alpha8 = Vector256.Create(alpha);
                var one8 = Vector256<float>.One;
                var zero8 = Vector256<float>.Zero;
                var toFloat = Vector256.Create(ToFloat);
                // Packed opaque color for fully covered blocks; the 0u branch is never stored
                // because both uses check opaque.
                var full = Vector256.Create(opaque
                    ? ScalarKernels.Pack(
                        ScalarKernels.ToByte(red), ScalarKernels.ToByte(green),
                        ScalarKernels.ToByte(blue), 255)
                    : 0u);
                for (; i <= n - 8; i += 8)
                {
                    var cv = Vector256.Load(pCov + i);
                    if (Vector256.LessThanOrEqualAll(cv, zero8))
                        continue;
                    // All eight lanes fully covered by an opaque color: the pixels become the
                    // color, with no read of destination.
                    if (opaque && Vector256.GreaterThanOrEqualAll(cv, one8))
                    {
                        Vector256.Store(full, x + i);
                        continue;
                    }
                    var d = Vector256.Load(x + i);
                    // Coverage above 1 would make af negative and subtract destination, and
                    // coverage below 0 would push af above 1; the selects that follow override
                    // both cases.
                    var af = one8 - alpha8 * cv;
                    var r = red8 * cv + Channel(d, 0) * toFloat * af;
                    var g = green8 * cv + Channel(d, 8) * toFloat * af;
                    var b = blue8 * cv + Channel(d, 16) * toFloat * af;
                    var a = alpha8 * cv + Channel(d, 24) * toFloat * af;
                    // For an opaque color, lanes with coverage at least 1 take the exact color
                    // instead of the blend, so cv = 1.2 still yields the color and not an
                    // overshoot.
                    if (opaque)
                    {
                        var covered = Vector256.GreaterThanOrEqual(cv, one8);
                        r = Vector256.ConditionalSelect(covered, red8, r);
                        g = Vector256.ConditionalSelect(covered, green8, g);
                        b = Vector256.ConditionalSelect(covered, blue8, b);
                        a = Vector256.ConditionalSelect(covered, alpha8, a);
                    }
                    var packed = Pack(ToByte(r), ToByte(g), ToByte(b), ToByte(a));
                    // Lanes with coverage at or below zero keep their original pixel. For example
                    // cv = -0.5 with an opaque color would otherwise give r = -0.5 + d * 1.5.
                    Vector256.Store(Vector256.ConditionalSelect(
                        Vector256.AsUInt32(Vector256.LessThanOrEqual(cv, zero8)), d, packed), x + i);
                }
            }
        }
        // Also handles rows shorter than eight, since i is still 0 then.
        if (i < n)
            Vector128Kernels.SrcOverSolid(dst[(i * 4)..], bgra, color, coverage[i..]);
    }

    /// <summary>
    /// Same blend as SrcOverSolid, but coverage is given as bytes mapped to floats through lut.
    /// Because lut is read by pointer with each coverage byte as the index, it needs an entry for
    /// every byte value that occurs.
    /// </summary>
    public static unsafe void SrcOverSolidA8(
        Span<byte> dst, bool bgra, Vector4 color, ReadOnlySpan<byte> coverage, float[] lut
    )
    {
        int n = coverage.Length;
        int i = 0;
        if (n >= 8)
        {
            float red = bgra ? color.Z : color.X;
            float green = color.Y;
            float blue = bgra ? color.X : color.Z;
            float alpha = color.W;
            bool opaque = alpha >= 1f;
            fixed (byte* pDst = &dst.GetPinnableReference())
            fixed (byte* pCov = &coverage.GetPinnableReference())
            fixed (float* pLut = lut)
            {
                uint* x = (uint*)pDst;
                var red8 = Vector256.Create(red);
                var green8 = Vector256.Create(green);
                var blue8 = Vector256.Create(blue);
                var alpha8 = Vector256.Create(alpha);
                var one8 = Vector256<float>.One;
                var zero8 = Vector256<float>.Zero;
                var toFloat = Vector256.Create(ToFloat);
                var full = Vector256.Create(opaque
                    ? ScalarKernels.Pack(
                        ScalarKernels.ToByte(red), ScalarKernels.ToByte(green),
                        ScalarKernels.ToByte(blue), 255)
                    : 0u);
                for (; i <= n - 8; i += 8)
                {
                    // Eight alpha-mask bytes handled as one 64-bit block check.
                    ulong block = Unsafe.ReadUnaligned<ulong>(pCov + i);
                    // All eight coverage bytes are zero, so the block is skipped whatever lut[0]
                    // holds.
                    if (block == 0)
                        continue;
                    // All eight bytes are 255; the opaque color is written whatever lut[255]
                    // holds.
                    if (opaque && block == ulong.MaxValue)
                    {
                        Vector256.Store(full, x + i);
                        continue;
                    }
                    // Lane k takes the lut value for the coverage byte of pixel i + k.
                    var cv = Vector256.Create(
                        pLut[pCov[i]], pLut[pCov[i + 1]], pLut[pCov[i + 2]], pLut[pCov[i + 3]],
                        pLut[pCov[i + 4]], pLut[pCov[i + 5]], pLut[pCov[i + 6]], pLut[pCov[i + 7]]);
                    var d = Vector256.Load(x + i);
                    var af = one8 - alpha8 * cv;
                    var r = red8 * cv + Channel(d, 0) * toFloat * af;
                    var g = green8 * cv + Channel(d, 8) * toFloat * af;
                    var b = blue8 * cv + Channel(d, 16) * toFloat * af;
                    var a = alpha8 * cv + Channel(d, 24) * toFloat * af;
                    if (opaque)
                    {
                        var covered = Vector256.GreaterThanOrEqual(cv, one8);
                        r = Vector256.ConditionalSelect(covered, red8, r);
                        g = Vector256.ConditionalSelect(covered, green8, g);
                        b = Vector256.ConditionalSelect(covered, blue8, b);
                        a = Vector256.ConditionalSelect(covered, alpha8, a);
                    }
                    var packed = Pack(ToByte(r), ToByte(g), ToByte(b), ToByte(a));
                    Vector256.Store(Vector256.ConditionalSelect(
                        Vector256.AsUInt32(Vector256.LessThanOrEqual(cv, zero8)), d, packed), x + i);
                }
            }
        }
        if (i < n)
            Vector128Kernels.SrcOverSolidA8(dst[(i * 4)..], bgra, color, coverage[i..], lut);
    }

    /// <summary>
    /// Blends a span of per-pixel colors, treated as premultiplied, over destination with per-pixel
    /// coverage. The count comes from coverage, so src must have at least that many entries.
    /// </summary>
    public static unsafe void SrcOver(
        Span<byte> dst, bool bgra, ReadOnlySpan<Vector4> src, ReadOnlySpan<float> coverage
    )
    {
        int n = coverage.Length;
        int i = 0;
        if (n >= 8)
        {
            fixed (byte* pDst = &dst.GetPinnableReference())
            fixed (float* pCov = &coverage.GetPinnableReference())
            fixed (Vector4* pSrc = &src.GetPinnableReference())
            {
                uint* x = (uint*)pDst;
                var one8 = Vector256<float>.One;
                var zero8 = Vector256<float>.Zero;
                var toFloat = Vector256.Create(ToFloat);
                for (; i <= n - 8; i += 8)
                {
                    var cv = Vector256.Load(pCov + i);
                    if (Vector256.LessThanOrEqualAll(cv, zero8))
                        continue;
                    var s = pSrc + i;
                    // Splits the eight Vector4 colors into one vector per component so each
                    // channel is blended in parallel.
                    var rv = Vector256.Create(s->X, s[1].X, s[2].X, s[3].X, s[4].X, s[5].X, s[6].X, s[7].X);
                    var gv = Vector256.Create(s->Y, s[1].Y, s[2].Y, s[3].Y, s[4].Y, s[5].Y, s[6].Y, s[7].Y);
                    var bv = Vector256.Create(s->Z, s[1].Z, s[2].Z, s[3].Z, s[4].Z, s[5].Z, s[6].Z, s[7].Z);
                    var av = Vector256.Create(s->W, s[1].W, s[2].W, s[3].W, s[4].W, s[5].W, s[6].W, s[7].W);
                    var red = bgra ? bv : rv;
                    var blue = bgra ? rv : bv;
                    // Every lane fully covered and opaque: the colors are packed straight away
                    // with alpha 255, without loading destination.
                    if (Vector256.GreaterThanOrEqualAll(cv, one8)
                        && Vector256.GreaterThanOrEqualAll(av, one8))
                    {
                        Vector256.Store(
                            Pack(ToByte(red), ToByte(gv), ToByte(blue), Vector256.Create(255u)),
                            x + i);
                        continue;
                    }
                    var d = Vector256.Load(x + i);
                    var af = one8 - av * cv;
                    // Per-lane opaque mask for mixed blocks: such lanes take their source color
                    // exactly, as the solid kernels do.
                    var opaque = Vector256.GreaterThanOrEqual(cv, one8)
                        & Vector256.GreaterThanOrEqual(av, one8);
                    var r = Vector256.ConditionalSelect(opaque, red, red * cv + Channel(d, 0) * toFloat * af);
                    var g = Vector256.ConditionalSelect(opaque, gv, gv * cv + Channel(d, 8) * toFloat * af);
                    var b = Vector256.ConditionalSelect(opaque, blue,
                        blue * cv + Channel(d, 16) * toFloat * af);
                    var a = Vector256.ConditionalSelect(opaque, av, av * cv + Channel(d, 24) * toFloat * af);
                    var packed = Pack(ToByte(r), ToByte(g), ToByte(b), ToByte(a));
                    Vector256.Store(Vector256.ConditionalSelect(
                        Vector256.AsUInt32(Vector256.LessThanOrEqual(cv, zero8)), d, packed), x + i);
                }
            }
        }
        if (i < n)
            Vector128Kernels.SrcOver(dst[(i * 4)..], bgra, src[i..], coverage[i..]);
    }

    /// <summary>
    /// Packs colors into opaque pixels only while every alpha is at least 1. It returns false at
    /// the first block of eight (or in the 128-bit tail) that holds a lower alpha; blocks before it
    /// have already been written.
    /// </summary>
    public static unsafe bool TryPackOpaque(
        Span<byte> dst, bool bgra, ReadOnlySpan<Vector4> src
    )
    {
        int n = src.Length;
        int i = 0;
        if (n >= 8)
        {
            fixed (byte* pDst = &dst.GetPinnableReference())
            fixed (Vector4* pSrc = &src.GetPinnableReference())
            {
                uint* x = (uint*)pDst;
                var one8 = Vector256<float>.One;
                for (; i <= n - 8; i += 8)
                {
                    var s = pSrc + i;
                    // Alpha is checked before anything is stored, so the block that fails is not
                    // written.
                    if (!Vector256.GreaterThanOrEqualAll(
                            Vector256.Create(s->W, s[1].W, s[2].W, s[3].W, s[4].W, s[5].W, s[6].W, s[7].W),
                            one8))
                        return false;
                    var rv = Vector256.Create(s->X, s[1].X, s[2].X, s[3].X, s[4].X, s[5].X, s[6].X, s[7].X);
                    var gv = Vector256.Create(s->Y, s[1].Y, s[2].Y, s[3].Y, s[4].Y, s[5].Y, s[6].Y, s[7].Y);
                    var bv = Vector256.Create(s->Z, s[1].Z, s[2].Z, s[3].Z, s[4].Z, s[5].Z, s[6].Z, s[7].Z);
                    Vector256.Store(
                        Pack(ToByte(bgra ? bv : rv), ToByte(gv), ToByte(bgra ? rv : bv), Vector256.Create(255u)),
                        x + i);
                }
            }
        }
        // True when the vector loop covered every pixel; otherwise the outcome of the 128-bit
        // kernel on the rest.
        return i == n || Vector128Kernels.TryPackOpaque(dst[(i * 4)..], bgra, src[i..]);
    }

    /// <summary>
    /// Maps winding accumulators to coverage. Non-zero uses |v| capped at 1. Even-odd folds |v|
    /// into a triangle wave with period 2. With anti-aliasing, values under 1/512 become 0; without
    /// it, values of 0.5 or more become 1 and the rest 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<float> Coverage(Vector256<float> v, bool nonZero, bool antiAlias)
    {
        var one = Vector256<float>.One;
        var half = Vector256.Create(.5f);
        // Both rules depend only on magnitude, so windings of -1 and 1 give the same coverage.
        v = Vector256.Abs(v);
        if (nonZero)
            v = Vector256.Min(v, one);
        else
        {
            var two = Vector256.Create(2f);
            // Reduces to the range 0..2: v = 2.5 gives 2.5 - floor(1.25) * 2 = 0.5.
            v -= Vector256.Floor(v * half) * two;
            // Values above 1 reflect down: 1.7 becomes 0.3, and 2 would already be 0 from the
            // previous step.
            v = Vector256.ConditionalSelect(Vector256.GreaterThan(v, one), two - v, v);
        }
        return antiAlias
            ? Vector256.ConditionalSelect(Vector256.LessThan(v, Vector256.Create(1f / 512f)),
                Vector256<float>.Zero, v)
            : Vector256.ConditionalSelect(Vector256.GreaterThanOrEqual(v, half), one, Vector256<float>.Zero);
    }

    /// <summary>
    /// Prefix-sums cell deltas, starting from acc, into running windings and writes the coverage of
    /// each pixel into row. Returns whether any written value is positive. cells must be at least
    /// as long as row, and the updated acc is not returned to the caller.
    /// </summary>
    public static unsafe bool AccumulateCoverage(
        ReadOnlySpan<float> cells, float acc, Span<float> row, bool nonZero, bool antiAlias
    )
    {
        int width = row.Length;
        fixed (float* pCells = &cells.GetPinnableReference())
        fixed (float* pRow = &row.GetPinnableReference())
        {
            int x = 0;
            var any = Vector256<float>.Zero;
            // State-aware first fill for eight zero cells.
            var c = Coverage(Vector256.Create(acc), nonZero, antiAlias);
            // c always holds the coverage of the current acc, which carries across any block whose
            // cells are all zero.
            for (; x <= width - 8; x += 8)
            {
                // Blocks with no cell delta reuse the aggregated coverage.
                if (Vector256.Load(pCells + x) == Vector256<float>.Zero)
                {
                    Vector256.Store(c, pRow + x);
                    any |= c;
                    continue;
                }
                // One prefix sum for eight accumulators, then one vector
                // coverage evaluation.
                float a0 = acc + pCells[x];
                // Example with acc = 0 and cells 1, 0, 0, -1, 0, 0, 0, 0: windings 1, 1, 1, 0, 0,
                // 0, 0, 0, and non-zero coverage 1, 1, 1, 0 and so on.
                float a1 = a0 + pCells[x + 1];
                float a2 = a1 + pCells[x + 2];
                float a3 = a2 + pCells[x + 3];
                float a4 = a3 + pCells[x + 4];
                float a5 = a4 + pCells[x + 5];
                float a6 = a5 + pCells[x + 6];
                acc = a6 + pCells[x + 7];
                var v = Vector256.Create(a0, a1, a2, a3, a4, a5, a6, acc);
                c = Coverage(v, nonZero, antiAlias);
                any |= c;
                Vector256.Store(c, pRow + x);
                // Refreshes the carried coverage from the winding after the last lane, for use by
                // the next all-zero block.
                c = Coverage(Vector256.Create(acc), nonZero, antiAlias);
            }
            // Coverage values are never negative and +0 has no bits set, so any set bit in the OR
            // means some lane was positive.
            bool flushed = Vector256.AsUInt32(any) != Vector256<uint>.Zero;
            for (; x < width; x++)
            {
                acc += pCells[x];
                float value = ScalarKernels.Coverage(acc, nonZero, antiAlias);
                pRow[x] = value;
                flushed |= value > 0f;
            }
            return flushed;
        }
    }

    /// <summary>
    /// Limits each lane to 0..1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<float> Clamp01(Vector256<float> t) =>
        Vector256.Min(Vector256.Max(t, Vector256<float>.Zero), Vector256<float>.One);

    /// <summary>
    /// Fills destination with t0 + x * dt, where x = first + i is the absolute pixel index.
    /// Example: t0 = 0, dt = 0.1, first = 10 gives 1.0 at i = 0 and 2.1 at i = 11, which clamps to
    /// 1.
    /// </summary>
    public static unsafe void Ramp(
        Span<float> destination, float t0, float dt, bool clamp, int first
    )
    {
        int n = destination.Length;
        fixed (float* p = &destination.GetPinnableReference())
        {
            int i = 0;
            var t0v = Vector256.Create(t0);
            var dtv = Vector256.Create(dt);
            var lane = Vector256.Create(0f, 1f, 2f, 3f, 4f, 5f, 6f, 7f);
            for (; i <= n - 8; i += 8)
            {
                // Lane k of the block at i covers pixel first + i + k.
                var x = Vector256.Create((float)(first + i)) + lane;
                var t = t0v + x * dtv;
                Vector256.Store(clamp ? Clamp01(t) : t, p + i);
            }
            for (; i < n; i++)
            {
                float t = t0 + (first + i) * dt;
                p[i] = clamp ? ScalarKernels.Clamp01(t) : t;
            }
        }
    }

    /// <summary>
    /// Fills destination with the distance of (dx0 + x * sx, dy0 + x * sy) from the origin times
    /// invRadius, where x = first + i. Example: offsets (3, 4) at x = 0 with invRadius 0.1 give
    /// 0.5.
    /// </summary>
    public static unsafe void RadialDistance(
        Span<float> destination, float dx0, float dy0, float sx, float sy, float invRadius,
        bool clamp, int first
    )
    {
        int n = destination.Length;
        fixed (float* p = &destination.GetPinnableReference())
        {
            int i = 0;
            var dx0v = Vector256.Create(dx0);
            var dy0v = Vector256.Create(dy0);
            var sxv = Vector256.Create(sx);
            var syv = Vector256.Create(sy);
            var invv = Vector256.Create(invRadius);
            var lane = Vector256.Create(0f, 1f, 2f, 3f, 4f, 5f, 6f, 7f);
            for (; i <= n - 8; i += 8)
            {
                var x = Vector256.Create((float)(first + i)) + lane;
                var dx = dx0v + x * sxv;
                var dy = dy0v + x * syv;
                // Vector sqrt is correctly rounded, like Math.Sqrt.
                var t = Vector256.Sqrt(dx * dx + dy * dy) * invv;
                Vector256.Store(clamp ? Clamp01(t) : t, p + i);
            }
            for (; i < n; i++)
            {
                float x = first + i;
                float dx = dx0 + x * sx;
                float dy = dy0 + x * sy;
                float t = MathF.Sqrt(dx * dx + dy * dy) * invRadius;
                p[i] = clamp ? ScalarKernels.Clamp01(t) : t;
            }
        }
    }

    /// <summary>
    /// destination[i] = source[i] * factor, with the count taken from source.
    /// </summary>
    public static unsafe void Scale(
        ReadOnlySpan<float> source, float factor, Span<float> destination
    )
    {
        int n = source.Length;
        fixed (float* pSource = &source.GetPinnableReference())
        fixed (float* pDestination = &destination.GetPinnableReference())
        {
            var factorV = Vector256.Create(factor);
            int i = 0;
            for (; i <= n - 8; i += 8)
                Vector256.Store(Vector256.Load(pSource + i) * factorV, pDestination + i);
            for (; i < n; i++)
                pDestination[i] = pSource[i] * factor;
        }
    }

    /// <summary>
    /// Multiplies values in place by factors elementwise; factors must be at least as long as
    /// values.
    /// </summary>
    public static unsafe void Multiply(Span<float> values, ReadOnlySpan<float> factors)
    {
        int n = values.Length;
        fixed (float* pValues = &values.GetPinnableReference())
        fixed (float* pFactors = &factors.GetPinnableReference())
        {
            int i = 0;
            for (; i <= n - 8; i += 8)
                Vector256.Store(Vector256.Load(pValues + i) * Vector256.Load(pFactors + i), pValues + i);
            for (; i < n; i++)
                pValues[i] *= pFactors[i];
        }
    }

    /// <summary>
    /// Scales each value by one minus its factor, so a factor of 0.25 keeps 75% of the value. The
    /// count comes from values.
    /// </summary>
    public static unsafe void MultiplyByComplement(
        Span<float> values, ReadOnlySpan<float> factors
    )
    {
        int n = values.Length;
        fixed (float* pValues = &values.GetPinnableReference())
        fixed (float* pFactors = &factors.GetPinnableReference())
        {
            int i = 0;
            var one = Vector256<float>.One;
            for (; i <= n - 8; i += 8)
                Vector256.Store(
                    Vector256.Load(pValues + i) * (one - Vector256.Load(pFactors + i)),
                    pValues + i);
            for (; i < n; i++)
                pValues[i] *= 1f - pFactors[i];
        }
    }

    /// <summary>
    /// destination[i] = a[i] + (b[i] - a[i]) * t, with the count taken from destination, so a and b
    /// must be at least as long.
    /// </summary>
    public static unsafe void Lerp(
        ReadOnlySpan<float> a, ReadOnlySpan<float> b, float t, Span<float> destination
    )
    {
        int n = destination.Length;
        fixed (float* pA = &a.GetPinnableReference())
        fixed (float* pB = &b.GetPinnableReference())
        fixed (float* pDestination = &destination.GetPinnableReference())
        {
            var tv = Vector256.Create(t);
            int i = 0;
            for (; i <= n - 8; i += 8)
            {
                var start = Vector256.Load(pA + i);
                Vector256.Store(start + (Vector256.Load(pB + i) - start) * tv, pDestination + i);
            }
            for (; i < n; i++)
                pDestination[i] = pA[i] + (pB[i] - pA[i]) * t;
        }
    }
}
