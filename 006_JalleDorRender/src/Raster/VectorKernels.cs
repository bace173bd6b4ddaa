/*
 * Vectorised raster loops: source-over compositing into 32-bit pixels, coverage accumulation for
 * scanline filling, gradient parameter ramps and element-wise float operations. Every kernel pins
 * its spans, runs a main loop over whole Vector<float> blocks and finishes the leftover elements
 * with the matching ScalarKernels code, so tail pixels and fallback lanes follow the scalar rules.
 * Pixels are read as uint lanes, split into float channels by masking without shifting, blended,
 * rounded back by ToByte and recombined by Pack. Each kernel takes its element count from one span
 * and reaches the others through raw pointers, so they must be at least that long.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace JalleDor.Render.Raster;

/// <summary>SIMD versions of the <see cref="ScalarKernels"/> hot loops, written
/// against <see cref="Vector{T}"/> so the same code runs at the width of the
/// machine vector (SSE / AVX2 / AVX-512 / AdvSimd). Each loop works on whole
/// vectors and leaves the remainder to the scalar path.</summary>
internal static partial class VectorKernels
{
    private const float ToFloat = 1.0f / 255.0f;
    private const float K0 = 0.003921569f, K1 = 1.5318628e-05f, K2 = 5.983839e-08f, K3 = 2.3374372e-10f;

    /// <summary>
    /// Unaligned reads and writes let the kernels start a block at any element offset; each call
    /// moves Vector&lt;T&gt;.Count elements.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector<float> Load(float* p) => Unsafe.ReadUnaligned<Vector<float>>(p);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector<uint> Load(uint* p) => Unsafe.ReadUnaligned<Vector<uint>>(p);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void Store(float* p, Vector<float> v) => Unsafe.WriteUnaligned(p, v);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void Store(uint* p, Vector<uint> v) => Unsafe.WriteUnaligned(p, v);

    /// <summary>
    /// The masks keep each byte in its place, so Channel1, Channel2 and Channel3 yield the byte
    /// times 256, 65536 and 16777216. The blends rescale each channel with its own constant instead
    /// of shifting it first. Channels 0 to 2 stay below 2^31 and convert correctly as signed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<float> Channel0(Vector<uint> u) => Vector.ConvertToSingle(Vector.AsVectorInt32(u & new Vector<uint>(0x000000FF)));
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<float> Channel1(Vector<uint> u) => Vector.ConvertToSingle(Vector.AsVectorInt32(u & new Vector<uint>(0x0000FF00)));
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<float> Channel2(Vector<uint> u) => Vector.ConvertToSingle(Vector.AsVectorInt32(u & new Vector<uint>(0x00FF0000)));
    // The alpha byte sets the top bit, so this one converts as unsigned.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<float> Channel3(Vector<uint> u) => Vector.ConvertToSingle(u & new Vector<uint>(0xFF000000u));

    /// <summary><c>(int)(v · 255 + 0.5)</c>, clamped to [0,255], as per-lane bits.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<uint> ToByte(Vector<float> v)
    {
        // Adding 0.5 and then truncating rounds to nearest, so 0.5 gives 128.0 and is stored as
        // 128. Clamping before the conversion keeps out-of-range values such as 1.2 (306.5) at 255
        // and negatives at 0.
        v = v * new Vector<float>(255.0f) + new Vector<float>(0.5f);
        v = Vector.Min(Vector.Max(v, Vector<float>.Zero), new Vector<float>(255.0f));
        return Vector.AsVectorUInt32(Vector.ConvertToInt32(v));
    }

    /// <summary>
    /// Each input holds 0–255 in its low bits, so multiplying by 0x100, 0x10000 and 0x1000000
    /// shifts without carries and OR joins the parts. c0 ends in the lowest byte, the same byte the
    /// scalar tail writes at offset 0 on a little-endian machine.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<uint> Pack(Vector<uint> c0, Vector<uint> c1, Vector<uint> c2, Vector<uint> c3) =>
        c0 | c1 * new Vector<uint>(0x100u) | c2 * new Vector<uint>(0x10000u) | c3 * new Vector<uint>(0x1000000u);

    // ---------------------------------------------------------------------
    // Compositing — source-over, one pixel per lane.
    // ---------------------------------------------------------------------

    public static unsafe void SrcOverSolidConst(Span<byte> dst, bool bgra, Vector4 color, float coverage)
    {
        if (coverage <= 0) return;
        // In BGRA mode red and blue swap, so r, g and b follow the target's byte order.
        var r = bgra ? color.Z : color.X;
        var g = color.Y;
        var b = bgra ? color.X : color.Z;
        var a = color.W;
        // An opaque colour at full coverage replaces pixels outright: the packed colour with alpha
        // 255 goes to FillPixels instead of being blended.
        if (coverage >= 1.0f && a >= 1.0f)
        {
            FillPixels(dst, ScalarKernels.Pack(ScalarKernels.ToByte(r), ScalarKernels.ToByte(g), ScalarKernels.ToByte(b), 255));
            return;
        }
        // Trailing bytes that do not make a whole pixel are not touched.
        int count = dst.Length / 4;
        int w = Vector<float>.Count;
        // Coverage scales the colour and its alpha, so each channel becomes colour·coverage +
        // destination·(1 − alpha·coverage). Example: r = 0.2, alpha 0.5, coverage 1 and
        // destination 200 give 0.2 + 200/255·0.5 ≈ 0.592; times 255 plus 0.5 is 151.5, stored as
        // 151.
        float cr = r * coverage, cg = g * coverage, cb = b * coverage, ca = a * coverage;
        float inv = 1.0f - ca;
        fixed (byte* d0 = &dst.GetPinnableReference())
        {
            var d = (uint*)d0;
            int i = 0;
            if (count >= w)
            {
                var vCr = new Vector<float>(cr);
                var vCg = new Vector<float>(cg);
                var vCb = new Vector<float>(cb);
                var vCa = new Vector<float>(ca);
                var vInv = new Vector<float>(inv);
                var kToFloat = new Vector<float>(ToFloat);
                var kK1 = new Vector<float>(K1);
                var kK2 = new Vector<float>(K2);
                var kK3 = new Vector<float>(K3);
                // The loop runs while a full vector of pixels remains. With 8 lanes and 21 pixels
                // it covers pixels 0–15, and the scalar loop finishes 16–20.
                for (; i <= count - w; i += w)
                {
                    var u = Load(d + i);
                    var nr = vCr + Channel0(u) * kToFloat * vInv;
                    var ng = vCg + Channel1(u) * kK1 * vInv;
                    var nb = vCb + Channel2(u) * kK2 * vInv;
                    var na = vCa + Channel3(u) * kK3 * vInv;
                    Store(d + i, Pack(ToByte(nr), ToByte(ng), ToByte(nb), ToByte(na)));
                }
            }
            for (; i < count; i++)
                ScalarKernels.SrcOverPixel(d0 + i * 4, r, g, b, a, coverage);
        }
    }

    /// <summary>
    /// A table lookup per coverage byte needs a gather, so the whole span goes to the scalar
    /// version.
    /// </summary>
    public static void SrcOverSolidA8(Span<byte> dst, bool bgra, Vector4 color, ReadOnlySpan<byte> coverage, float[] lut)
    {
        // Gather-bound: the LUT lookup stays scalar.
        ScalarKernels.SrcOverSolidA8(dst, bgra, color, coverage, lut);
    }

    /// <summary>
    /// Per-pixel coverage variant: the count comes from the coverage span, and dst must hold four
    /// bytes per entry.
    /// </summary>
    public static unsafe void SrcOverSolid(Span<byte> dst, bool bgra, Vector4 color, ReadOnlySpan<float> coverage)
    {
        int count = coverage.Length;
        int w = Vector<float>.Count;
        float r = bgra ? color.Z : color.X, g = color.Y, b = bgra ? color.X : color.Z, a = color.W;
        bool opaque = a >= 1.0f;
        fixed (byte* d0 = &dst.GetPinnableReference()) fixed (float* cov0 = &coverage.GetPinnableReference())
        {
            var d = (uint*)d0;
            int i = 0;
            if (count >= w)
            {
                var vR = new Vector<float>(r);
                var vG = new Vector<float>(g);
                var vB = new Vector<float>(b);
                var vA = new Vector<float>(a);
                var vOne = Vector<float>.One;
                var vZero = Vector<float>.Zero;
                // Fully covered opaque vectors pack to a constant: skip the whole blend.
                var vSolid = new Vector<uint>((uint)(opaque ? (int)ScalarKernels.Pack(ScalarKernels.ToByte(r), ScalarKernels.ToByte(g), ScalarKernels.ToByte(b), 255) : 0));
                for (; i <= count - w; i += w)
                {
                    var cov = Load(cov0 + i);
                    // A vector with no positive coverage in any lane is skipped without reading
                    // the destination.
                    if (Vector.LessThanOrEqualAll(cov, vZero)) continue;
                    // The shortcut needs every lane at full coverage; mixed vectors go through the
                    // blend.
                    if (opaque && Vector.GreaterThanOrEqualAll(cov, vOne))
                    {
                        Store(d + i, vSolid);
                        continue;
                    }
                    var u = Load(d + i);
                    var inv = vOne - vA * cov;
                    var nr = vR * cov + Channel0(u) * new Vector<float>(K0) * inv;
                    var ng = vG * cov + Channel1(u) * new Vector<float>(K1) * inv;
                    var nb = vB * cov + Channel2(u) * new Vector<float>(K2) * inv;
                    var na = vA * cov + Channel3(u) * new Vector<float>(K3) * inv;
                    if (opaque)
                    {
                        // At full coverage the blend above collapses to the solid colour; the product
                        // forms there are `a·1`/`k·(1−a)` and differ from `a` in the last bit only.
                        var full = Vector.GreaterThanOrEqual(cov, vOne);
                        nr = Vector.ConditionalSelect(full, vR, nr);
                        ng = Vector.ConditionalSelect(full, vG, ng);
                        nb = Vector.ConditionalSelect(full, vB, nb);
                        na = Vector.ConditionalSelect(full, vA, na);
                    }
                    var packed = Pack(ToByte(nr), ToByte(ng), ToByte(nb), ToByte(na));
                    // Lanes with zero or negative coverage get their original bits back, which
                    // keeps them bit-exact instead of relying on the float round trip.
                    var zeroCov = Vector.AsVectorUInt32(Vector.LessThanOrEqual(cov, vZero));
                    Store(d + i, Vector.ConditionalSelect(zeroCov, u, packed));
                }
            }
            for (; i < count; i++)
                ScalarKernels.SrcOverPixel(d0 + i * 4, r, g, b, a, cov0[i]);
        }
    }

    /// <summary>
    /// Blends a separate colour per pixel, src[i] at coverage[i]. The count comes from coverage,
    /// and src must be at least as long.
    /// </summary>
    public static unsafe void SrcOver(Span<byte> dst, bool bgra, ReadOnlySpan<Vector4> src, ReadOnlySpan<float> coverage)
    {
        int count = coverage.Length;
        int w = Vector<float>.Count;
        // Scratch for one block transposed into planes: w reds, then w greens, w blues and w
        // alphas.
        float* tmp = stackalloc float[4 * Vector<float>.Count];
        fixed (byte* d0 = &dst.GetPinnableReference()) fixed (float* cov0 = &coverage.GetPinnableReference()) fixed (Vector4* s0 = &src.GetPinnableReference())
        {
            var d = (uint*)d0;
            int i = 0;
            var vOne = Vector<float>.One;
            var vZero = Vector<float>.Zero;
            // There is no count >= w guard here; when fewer than w pixels remain, the loop
            // condition already fails and everything goes to the scalar tail.
            for (; i <= count - w; i += w)
            {
                var cov = Load(cov0 + i);
                if (Vector.LessThanOrEqualAll(cov, vZero)) continue;
                var s = s0 + i;
                // full is true only when every lane has coverage of at least 1.
                var full = Vector.GreaterThanOrEqualAll(cov, vOne);

                // The source entries are contiguous float4s, so in RGBA order they already sit
                // in framebuffer byte order and narrow straight down to bytes.
                if (!bgra && full && AllOpaque(s, w))
                {
                    var p = (float*)s;
                    // Each Load reads w consecutive floats, which is w/4 pixels. The Narrow calls
                    // turn uint lanes into ushort and then byte, giving 4w bytes, exactly the w
                    // pixels of this block.
                    var c01 = Vector.Narrow(ToByte(Load(p)), ToByte(Load(p + w)));
                    var c23 = Vector.Narrow(ToByte(Load(p + 2 * w)), ToByte(Load(p + 3 * w)));
                    Unsafe.WriteUnaligned(d0 + i * 4, Vector.Narrow(c01, c23));
                    continue;
                }

                // The transpose swaps X and Z in BGRA mode, so the planes follow the destination
                // byte order.
                if (bgra)
                    for (int k = 0; k < w; k++)
                    {
                        tmp[k] = s[k].Z;
                        tmp[w + k] = s[k].Y;
                        tmp[2 * w + k] = s[k].X;
                        tmp[3 * w + k] = s[k].W;
                    }
                else
                    for (int k = 0; k < w; k++)
                    {
                        tmp[k] = s[k].X;
                        tmp[w + k] = s[k].Y;
                        tmp[2 * w + k] = s[k].Z;
                        tmp[3 * w + k] = s[k].W;
                    }
                var r = Load(tmp);
                var g = Load(tmp + w);
                var b = Load(tmp + 2 * w);
                var a = Load(tmp + 3 * w);

                var u = Load(d + i);
                var inv = vOne - a * cov;
                // Fully covered opaque lanes take the source colour as is.
                var solid = Vector.GreaterThanOrEqual(cov, vOne) & Vector.GreaterThanOrEqual(a, vOne);
                var nr = Vector.ConditionalSelect(solid, r, r * cov + Channel0(u) * new Vector<float>(K0) * inv);
                var ng = Vector.ConditionalSelect(solid, g, g * cov + Channel1(u) * new Vector<float>(K1) * inv);
                var nb = Vector.ConditionalSelect(solid, b, b * cov + Channel2(u) * new Vector<float>(K2) * inv);
                var na = Vector.ConditionalSelect(solid, a, a * cov + Channel3(u) * new Vector<float>(K3) * inv);
                var packed = Pack(ToByte(nr), ToByte(ng), ToByte(nb), ToByte(na));
                var zeroCov = Vector.AsVectorUInt32(Vector.LessThanOrEqual(cov, vZero));
                // As in SrcOverSolid, zero-coverage lanes keep their original bits.
                Store(d + i, Vector.ConditionalSelect(zeroCov, u, packed));
            }
            for (; i < count; i++)
            {
                var s = src[i];
                ScalarKernels.SrcOverPixel(d0 + i * 4, bgra ? s.Z : s.X, s.Y, bgra ? s.X : s.Z, s.W, cov0[i]);
            }
        }
    }

    /// <summary>
    /// The negated test counts a NaN alpha as not opaque, which sends such pixels to the blend
    /// path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe bool AllOpaque(Vector4* s, int count)
    {
        for (int k = 0; k < count; k++) if (!(s[k].W >= 1.0f)) return false;
        return true;
    }

    /// <summary>Writes opaque sources straight to bytes; returns false as soon as a
    /// pixel is not opaque.</summary>
    public static unsafe bool TryPackOpaque(Span<byte> dst, bool bgra, ReadOnlySpan<Vector4> src)
    {
        int count = src.Length;
        int w = Vector<float>.Count;
        float* tmp = stackalloc float[4 * w];
        fixed (byte* d0 = &dst.GetPinnableReference()) fixed (Vector4* s0 = &src.GetPinnableReference())
        {
            var d = (uint*)d0;
            int i = 0;
            for (; i <= count - w; i += w)
            {
                var s = s0 + i;
                // A failing block returns before writing any of its pixels, but pixels from
                // earlier blocks stay written.
                if (!AllOpaque(s, w)) return false;
                if (!bgra)
                {
                    var p = (float*)s;
                    var c01 = Vector.Narrow(ToByte(Load(p)), ToByte(Load(p + w)));
                    var c23 = Vector.Narrow(ToByte(Load(p + 2 * w)), ToByte(Load(p + 3 * w)));
                    Unsafe.WriteUnaligned(d0 + i * 4, Vector.Narrow(c01, c23));
                }
                else
                {
                    for (int k = 0; k < w; k++)
                    {
                        tmp[k] = s[k].Z;
                        tmp[w + k] = s[k].Y;
                        tmp[2 * w + k] = s[k].X;
                        tmp[3 * w + k] = s[k].W;
                    }
                    Store(d + i, Pack(ToByte(Load(tmp)), ToByte(Load(tmp + w)), ToByte(Load(tmp + 2 * w)), ToByte(Load(tmp + 3 * w))));
                }
            }
            for (; i < count; i++)
            {
                var s = s0[i];
                if (!(s.W >= 1.0f)) return false;
                // Alpha is written as 255 because the check above passes only W of at least 1.
                d0[i * 4] = ScalarKernels.ToByte(bgra ? s.Z : s.X);
                d0[i * 4 + 1] = ScalarKernels.ToByte(s.Y);
                d0[i * 4 + 2] = ScalarKernels.ToByte(bgra ? s.X : s.Z);
                d0[i * 4 + 3] = 255;
            }
        }
        return true;
    }

    // ---------------------------------------------------------------------
    // Coverage — non-zero / even-odd accumulation.
    // ---------------------------------------------------------------------

    /// <summary>Vector form of the coverage rule: |v| clamped to 1 (non-zero) or folded
    /// mod 2 (even-odd), then the anti-aliasing threshold or the half-sample test.
    /// False when an even-odd value is too large for the integer fold.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool TryCoverage(ref Vector<float> v, bool nonZero, bool antiAlias)
    {
        var one = Vector<float>.One;
        var vHalf = new Vector<float>(0.5f);
        // The sign of a winding sum makes no difference to either rule.
        var c = Vector.Abs(v);
        if (nonZero)
        {
            c = Vector.Min(c, one);
        }
        else
        {
            // Below 2^24, c·0.5 fits in Int32. Larger values, and NaN, which fails the comparison,
            // make the call return false so the caller converts those lanes with the scalar rule.
            if (!Vector.LessThanAll(c, new Vector<float>(16777216f))) return false;
            var two = new Vector<float>(2f);
            // `fmod(c,2)`, then `if c>1: c = 2-c`.
            c = c - Vector.ConvertToSingle(Vector.ConvertToInt32(c * vHalf)) * two;
            c = Vector.ConditionalSelect(Vector.GreaterThan(c, one), two - c, c);
        }
        // With anti-aliasing, values under 1/512 drop to zero. Without it, coverage is all or
        // nothing, and 0.5 counts as covered.
        c = antiAlias
            ? Vector.ConditionalSelect(Vector.LessThan(c, new Vector<float>(0.001953125f)), Vector<float>.Zero, c)
            : Vector.ConditionalSelect(Vector.GreaterThanOrEqual(c, vHalf), one, Vector<float>.Zero);
        v = c;
        return true;
    }

    /// <summary>Prefix-sums <c>cells</c> into <c>row</c> starting from <c>acc</c> and maps
    /// each sum to coverage as <see cref="ScalarKernels.Coverage"/> does. Returns whether
    /// any coverage in the row is non-zero.</summary>
    public static unsafe bool AccumulateCoverage(ReadOnlySpan<float> cells, float acc, Span<float> row, bool nonZero, bool antiAlias)
    {
        // The width comes from row, and cells must be at least as long. row first receives the raw
        // running sums and is then overwritten with coverage.
        int w = row.Length;
        int lanes = Vector<float>.Count;
        bool any = false;
        fixed (float* c0 = &cells.GetPinnableReference()) fixed (float* r0 = &row.GetPinnableReference())
        {
            int x = 0;
            // hit ORs together the bit patterns of vector-converted coverage, so any set bit means
            // some lane was non-zero. Lanes handled by the scalar fallback report through any
            // instead.
            var hit = Vector<int>.Zero;
            // Over a vector of zero cells the accumulator stays put, so every lane has the
            // same coverage: compute it once and broadcast it.
            var flat = new Vector<float>(ScalarKernels.Coverage(acc, nonZero, antiAlias));
            for (; x <= w - lanes; x += lanes)
            {
                if (Vector.EqualsAll(Load(c0 + x), Vector<float>.Zero))
                {
                    Store(r0 + x, flat);
                    hit |= Vector.AsVectorInt32(flat);
                    continue;
                }
                // The running sum is sequential, so it is built lane by lane and stored into row
                // before the vector conversion reads it back.
                for (int k = 0; k < lanes; k++)
                {
                    acc += c0[x + k];
                    r0[x + k] = acc;
                }
                var v = Load(r0 + x);
                if (TryCoverage(ref v, nonZero, antiAlias))
                {
                    Store(r0 + x, v);
                    hit |= Vector.AsVectorInt32(v);
                }
                else
                {
                    for (int k = 0; k < lanes; k++)
                    {
                        float q = ScalarKernels.Coverage(r0[x + k], nonZero, antiAlias);
                        r0[x + k] = q;
                        any |= q > 0f;
                    }
                }
                // The accumulator moved: refresh the broadcast value.
                flat = new Vector<float>(ScalarKernels.Coverage(acc, nonZero, antiAlias));
            }
            for (; x < w; x++)
            {
                acc += c0[x];
                float q = ScalarKernels.Coverage(acc, nonZero, antiAlias);
                r0[x] = q;
                any |= q > 0f;
            }
            // The result combines both sources: vector blocks report through hit, and fallback and
            // tail pixels report through any.
            return any || !Vector.EqualsAll(hit, Vector<int>.Zero);
        }
    }

    // ---------------------------------------------------------------------
    // Gradients
    // ---------------------------------------------------------------------

    private static unsafe Vector<float> Iota()
    {
        // Returns 0, 1, …, lanes−1, the per-lane offset added to the block's first index.
        int lanes = Vector<float>.Count;
        float* t = stackalloc float[lanes];
        for (int k = 0; k < lanes; k++) t[k] = k;
        return Load(t);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector<float> Clamp01(Vector<float> t) => Vector.Min(Vector.Max(t, Vector<float>.Zero), Vector<float>.One);

    /// <summary><c>t₀ + (first + k)·dt</c> — the additive case. One pass, no scratch.</summary>
    public static unsafe void Ramp(Span<float> destination, float t0, float dt, bool clamp, int first)
    {
        int count = destination.Length;
        int lanes = Vector<float>.Count;
        fixed (float* d0 = &destination.GetPinnableReference())
        {
            int i = 0;
            var dtV = new Vector<float>(dt);
            var t0V = new Vector<float>(t0);
            // vStep holds the absolute sample index first + k for each lane and advances by lanes
            // per block. These indices stay exact floats below 2^24, and t is recomputed from them
            // each time instead of being summed. Example: with 8 lanes and first = 3, the first
            // block evaluates indices 3–10 and the next 11–18.
            var vStep = Iota() + new Vector<float>(first);
            var next = new Vector<float>(lanes);
            for (; i <= count - lanes; i += lanes)
            {
                var t = t0V + vStep * dtV;
                Store(d0 + i, clamp ? Clamp01(t) : t);
                vStep += next;
            }
            for (; i < count; i++)
            {
                // The tail uses the same index, first + i, as the vector lanes, so both paths
                // apply one formula.
                float t = t0 + (first + i) * dt;
                d0[i] = clamp ? ScalarKernels.Clamp01(t) : t;
            }
        }
    }

    /// <summary>Distance of each sample from the centre, starting at (dx0, dy0) and
    /// stepping by (sx, sy), scaled by <c>invRadius</c>.</summary>
    public static unsafe void RadialDistance(Span<float> destination, float dx0, float dy0, float sx, float sy, float invRadius, bool clamp, int first)
    {
        int count = destination.Length;
        int lanes = Vector<float>.Count;
        fixed (float* d0 = &destination.GetPinnableReference())
        {
            int i = 0;
            var dxV = new Vector<float>(dx0);
            var dyV = new Vector<float>(dy0);
            var vsxV = new Vector<float>(sx);
            var vsyV = new Vector<float>(sy);
            var invV = new Vector<float>(invRadius);
            // Indexing works as in Ramp: lane k of the block at i samples index first + i + k,
            // which is that many (sx, sy) steps from (dx0, dy0).
            var vStep = Iota() + new Vector<float>(first);
            var next = new Vector<float>(lanes);
            for (; i <= count - lanes; i += lanes, vStep += next)
            {
                var dx = dxV + vStep * vsxV;
                var dy = dyV + vStep * vsyV;
                // Example: an offset of (3, 4) with invRadius 0.1 gives 5 × 0.1 = 0.5.
                var t = Vector.SquareRoot(dx * dx + dy * dy) * invV;
                Store(d0 + i, clamp ? Clamp01(t) : t);
            }
            for (; i < count; i++)
            {
                float x = first + i;
                float dx = dx0 + x * sx, dy = dy0 + x * sy;
                float t = MathF.Sqrt(dx * dx + dy * dy) * invRadius;
                d0[i] = clamp ? ScalarKernels.Clamp01(t) : t;
            }
        }
    }

    /// <summary>
    /// Writes source[i]·factor to destination[i]; the element count comes from source.
    /// </summary>
    public static unsafe void Scale(ReadOnlySpan<float> source, float factor, Span<float> destination)
    {
        int count = source.Length;
        int w = Vector<float>.Count;
        fixed (float* a0 = &source.GetPinnableReference()) fixed (float* d0 = &destination.GetPinnableReference())
        {
            var v = new Vector<float>(factor);
            int i = 0;
            for (; i <= count - w; i += w)
                Store(d0 + i, Load(a0 + i) * v);
            for (; i < count; i++)
                d0[i] = a0[i] * factor;
        }
    }

    /// <summary>
    /// In place, values[i] *= factors[i], and factors must be at least as long as values.
    /// </summary>
    public static unsafe void Multiply(Span<float> values, ReadOnlySpan<float> factors)
    {
        int count = values.Length;
        int w = Vector<float>.Count;
        fixed (float* a0 = &values.GetPinnableReference()) fixed (float* b0 = &factors.GetPinnableReference())
        {
            int i = 0;
            for (; i <= count - w; i += w)
                Store(a0 + i, Load(a0 + i) * Load(b0 + i));
            for (; i < count; i++)
                a0[i] *= b0[i];
        }
    }

    /// <summary>
    /// In place, values[i] *= 1 − factors[i]. With a factor of 0.25, a value of 0.8 becomes 0.6.
    /// </summary>
    public static unsafe void MultiplyByComplement(Span<float> values, ReadOnlySpan<float> factors)
    {
        int count = values.Length;
        int w = Vector<float>.Count;
        fixed (float* a0 = &values.GetPinnableReference()) fixed (float* b0 = &factors.GetPinnableReference())
        {
            int i = 0;
            var one = Vector<float>.One;
            for (; i <= count - w; i += w)
                Store(a0 + i, Load(a0 + i) * (one - Load(b0 + i)));
            for (; i < count; i++)
                a0[i] *= 1.0f - b0[i];
        }
    }

    /// <summary>
    /// destination[i] = a[i] + (b[i] − a[i])·t, and the count comes from destination. t is not
    /// clamped, so a = 2, b = 6 gives 3 at t = 0.25 and 10 at t = 2.
    /// </summary>
    public static unsafe void Lerp(ReadOnlySpan<float> a, ReadOnlySpan<float> b, float t, Span<float> destination)
    {
        int count = destination.Length;
        int w = Vector<float>.Count;
        fixed (float* a0 = &a.GetPinnableReference()) fixed (float* b0 = &b.GetPinnableReference()) fixed (float* d0 = &destination.GetPinnableReference())
        {
            int i = 0;
            var vT = new Vector<float>(t);
            for (; i <= count - w; i += w)
            {
                var x = Load(a0 + i);
                Store(d0 + i, x + (Load(b0 + i) - x) * vT);
            }
            for (; i < count; i++)
                d0[i] = a0[i] + (b0[i] - a0[i]) * t;
        }
    }
}
