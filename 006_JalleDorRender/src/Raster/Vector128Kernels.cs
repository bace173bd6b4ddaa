/*
 * Blends, packs and prepares pixel rows four lanes at a time with Vector128, finishing leftover
 * pixels with plain scalar code, mostly ScalarKernels helpers. Destination rows are pinned byte
 * spans viewed as 32-bit pixels. Channel unpacks each channel byte into a float in 0..255, which
 * is scaled by 1/255, blended, and turned back into bytes by ToByte and Pack. The blend kernels
 * use bgra to swap the red and blue inputs, so the same arithmetic serves either channel order.
 * The remaining methods fill float rows used before blending: coverage from accumulated rasterizer
 * cells, gradient parameters, and element-wise scales, products and interpolations.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Vector128 counterparts of the ScalarKernels row operations. All methods are straightforward loads, shifts,
/// and multiplies in the same operation order as ScalarKernels, so results stay bit-identical to the scalar path.
/// </summary>
internal static partial class Vector128Kernels
{
    /// <summary>
    /// Maps a 0..255 channel value to 0..1; every destination channel is multiplied by it before
    /// blending.
    /// </summary>
    private const float ToFloat = 1f / 255f;

    /// <summary>
    /// Extracts one 8-bit channel from each of four packed pixels as a float in 0..255: shift 0
    /// gives the first byte, 8 the second, 16 the third and 24 alpha. The masked value is below
    /// 256, so reinterpreting it as signed int before conversion loses nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> Channel(Vector128<uint> u, int shift) =>
        Vector128.ConvertToSingle(Vector128.AsInt32((u >> shift) & Vector128.Create(0xFFu)));

    /// <summary>
    /// Converts four 0..1 floats to byte values held in 32-bit lanes, for example 0.5 becomes 127.5
    /// + 0.5 = 128. Out-of-range inputs are clamped, so the result always fits in eight bits and
    /// Pack's shifts never spill into a neighbouring channel.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<uint> ToByte(Vector128<float> v)
    {
        v = v * Vector128.Create(255f) + Vector128.Create(.5f);
        // Clamping comes after the rounding bias, so a lane at exactly 1 gives 255.5 and clamps to
        // 255.
        v = Vector128.Min(Vector128.Max(v, Vector128<float>.Zero), Vector128.Create(255f));
        return Vector128.AsUInt32(Vector128.ConvertToInt32(v));
    }

    /// <summary>
    /// Recombines four byte lanes into pixels with the first argument in the lowest byte, which is
    /// where Channel read it from with shift 0 through the same uint view.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<uint> Pack(Vector128<uint> c0, Vector128<uint> c1, Vector128<uint> c2, Vector128<uint> c3) =>
        c0 | (c1 << 8) | (c2 << 16) | (c3 << 24);

    /// <summary>
    /// Constant-solid src-over with the same Coverage*Opacity combination ScalarKernels uses: uniform
    /// rects and clipped glyph coverage. Opaque colors at full coverage replace the destination;
    /// everything else attenuates the color and composites.
    /// </summary>
    public static unsafe void SrcOverSolidConst(Span<byte> dst, bool bgra, Vector4 color, float coverage)
    {
        // Zero or negative coverage leaves dst untouched.
        if (coverage <= 0f) return;
        // With bgra the red and blue inputs trade places so the same lane arithmetic writes the
        // destination's byte order.
        var r = bgra ? color.Z : color.X;
        var g = color.Y;
        var b = bgra ? color.X : color.Z;
        var opacity = color.W;
        // Full coverage of an opaque colour needs no destination read: every pixel becomes the
        // same packed value with alpha 255.
        if (coverage >= 1f && opacity >= 1f)
        {
            FillPixels(dst, ScalarKernels.Pack(
                ScalarKernels.ToByte(r), ScalarKernels.ToByte(g), ScalarKernels.ToByte(b), 255));
            return;
        }
        // Only whole pixels are processed; trailing bytes beyond a multiple of four are ignored.
        var pixels = dst.Length / 4;
        // The colour is scaled by coverage only, while alpha combines opacity and coverage, so the
        // colour channels are treated as already premultiplied. Example: opacity 0.8 at coverage
        // 0.5 gives alpha 0.4 and keeps 0.6 of each destination channel.
        var pr = r * coverage;
        var pg = g * coverage;
        var pb = b * coverage;
        var alpha = opacity * coverage;
        var inverse = 1f - alpha;
        // For an empty span the pinned pointer is null, but then no loop runs.
        fixed (byte* start = &dst.GetPinnableReference())
        {
            var data = (uint*)start;
            var index = 0;
            if (pixels >= 4)
            {
                var vr = Vector128.Create(pr);
                var vg = Vector128.Create(pg);
                var vb = Vector128.Create(pb);
                var va = Vector128.Create(alpha);
                var vi = Vector128.Create(inverse);
                var c1 = Vector128.Create(ToFloat);
                // Eight pixels per iteration as two independent four-pixel groups, then single
                // groups of four, then scalar pixels; for example 13 pixels go 8 + 4 + 1.
                for (; index <= pixels - 2 * 4; index += 2 * 4)
                {
                    var a = Vector128.Load(data + index);
                    var next = Vector128.Load(data + index + 4);
                    // Each channel becomes the prescaled source term plus destination/255 times
                    // the inverse alpha, then goes back through ToByte.
                    Vector128.Store(Pack(
                        ToByte(vr + Channel(a, 0) * c1 * vi),
                        ToByte(vg + Channel(a, 8) * c1 * vi),
                        ToByte(vb + Channel(a, 16) * c1 * vi),
                        ToByte(va + Channel(a, 24) * c1 * vi)), data + index);
                    Vector128.Store(Pack(
                        ToByte(vr + Channel(next, 0) * c1 * vi),
                        ToByte(vg + Channel(next, 8) * c1 * vi),
                        ToByte(vb + Channel(next, 16) * c1 * vi),
                        ToByte(va + Channel(next, 24) * c1 * vi)), data + index + 4);
                }
                for (; index <= pixels - 4; index += 4)
                {
                    var a = Vector128.Load(data + index);
                    Vector128.Store(Pack(
                        ToByte(vr + Channel(a, 0) * c1 * vi),
                        ToByte(vg + Channel(a, 8) * c1 * vi),
                        ToByte(vb + Channel(a, 16) * c1 * vi),
                        ToByte(va + Channel(a, 24) * c1 * vi)), data + index);
                }
            }
            // Leftover pixels are given the raw colour, opacity and coverage rather than the
            // prescaled values.
            for (; index < pixels; index++)
                ScalarKernels.SrcOverPixel(start + index * 4, r, g, b, opacity, coverage);
        }
    }

    /// <summary>
    /// Premultiplied bitmap blit by an opacity constant, mirroring ScalarKernels.SrcOverBitmapRow: groups of four
    /// fully transparent source pixels leave the destination untouched, opaque groups at full opacity are copied.
    /// </summary>
    public static unsafe void SrcOverBitmapRow(Span<byte> destination, ReadOnlySpan<byte> source, float opacity)
    {
        // The pixel count comes from source, so destination must hold at least as many bytes.
        var pixels = source.Length / 4;
        var index = 0;
        var vOpacity = Vector128.Create(opacity);
        var c1 = Vector128.Create(ToFloat);
        // Selects the top byte of each pixel, which holds alpha in the packed layout.
        var opaqueMask = Vector128.Create(0xFF00_0000u);
        fixed (byte* dstStart = &destination.GetPinnableReference())
        fixed (byte* srcStart = &source.GetPinnableReference())
        {
            var dst = (uint*)dstStart;
            var src = (uint*)srcStart;
            // Only full groups of four are handled here. Whatever remains, including every pixel
            // of a row shorter than four, goes to the scalar row routine below.
            for (; index <= pixels - 4; index += 4)
            {
                var s = Vector128.Load(src + index);
                // All sixteen bytes zero means four fully transparent premultiplied pixels, which
                // leave the destination as it is.
                if (s == Vector128<uint>.Zero) continue;
                // At opacity 1 with all four alphas at 255, the source bytes replace the
                // destination unchanged.
                if (opacity == 1f && (s & opaqueMask) == opaqueMask)
                {
                    Vector128.Store(s, dst + index);
                    continue;
                }
                var d = Vector128.Load(dst + index);
                var sr = Channel(s, 0);
                var sg = Channel(s, 8);
                var sb = Channel(s, 16);
                var sa = Channel(s, 24);
                // The source is scaled by opacity but not by its own alpha, because it is
                // premultiplied, and the destination keeps 1 - alpha*opacity. Example: source
                // alpha 128 at opacity 0.5 keeps about 0.75 of the destination.
                var inverse = Vector128<float>.One - sa * c1 * vOpacity;
                Vector128.Store(Pack(
                    ToByte(sr * c1 * vOpacity + Channel(d, 0) * c1 * inverse),
                    ToByte(sg * c1 * vOpacity + Channel(d, 8) * c1 * inverse),
                    ToByte(sb * c1 * vOpacity + Channel(d, 16) * c1 * inverse),
                    ToByte(sa * c1 * vOpacity + Channel(d, 24) * c1 * inverse)), dst + index);
            }
        }
        // index stops at the first pixel outside the full groups, so slicing at index * 4 bytes
        // hands on exactly the remaining pixels; with no leftovers both slices are empty.
        ScalarKernels.SrcOverBitmapRow(destination[(index * 4)..], source[(index * 4)..], opacity);
    }

    /// <summary>
    /// Solid-color src-over blend under a coverage row. Groups of four pixels with zero coverage are skipped
    /// before any memory traffic; pixels in a full-coverage group with an opaque color pack without reading the
    /// destination. Per-pixel arithmetic mirrors ScalarKernels.SrcOverPixel.
    /// </summary>
    public static unsafe void SrcOverSolid(Span<byte> dst, bool bgra, Vector4 color, ReadOnlySpan<float> coverage)
    {
        // The pixel count comes from coverage, one weight per pixel.
        var count = coverage.Length;
        var r = bgra ? color.Z : color.X;
        var g = color.Y;
        var b = bgra ? color.X : color.Z;
        var opacity = color.W;
        // opaque decides whether fully covered lanes may skip the blend and take the colour
        // outright.
        var opaque = opacity >= 1f;
        fixed (byte* start = &dst.GetPinnableReference())
        fixed (float* weights = &coverage.GetPinnableReference())
        {
            var data = (uint*)start;
            var index = 0;
            // Rows shorter than four pixels skip the vector setup entirely.
            if (count >= 4)
            {
                var vr = Vector128.Create(r);
                var vg = Vector128.Create(g);
                var vb = Vector128.Create(b);
                var vo = Vector128.Create(opacity);
                var one = Vector128<float>.One;
                var zero = Vector128<float>.Zero;
                var c1 = Vector128.Create(ToFloat);
                // Pre-packed opaque colour, built once per call; it stays zero and is never stored
                // when the colour is translucent.
                var solid = Vector128.Create(opaque ? ScalarKernels.Pack(
                    ScalarKernels.ToByte(r), ScalarKernels.ToByte(g), ScalarKernels.ToByte(b), 255) : 0u);
                for (; index <= count - 4; index += 4)
                {
                    var cov = Vector128.Load(weights + index);
                    // All four weights at or below zero: the group is skipped without touching
                    // memory.
                    if (Vector128.LessThanOrEqualAll(cov, zero)) continue;
                    // All four lanes fully covered by an opaque colour: the packed colour is
                    // stored without loading the destination.
                    if (opaque && Vector128.GreaterThanOrEqualAll(cov, one))
                    {
                        Vector128.Store(solid, data + index);
                        continue;
                    }
                    var d = Vector128.Load(data + index);
                    // In a mixed group each lane blends with its own coverage: the colour is
                    // scaled by coverage and the destination by 1 - opacity*coverage.
                    var inverse = one - vo * cov;
                    var outR = vr * cov + Channel(d, 0) * c1 * inverse;
                    var outG = vg * cov + Channel(d, 8) * c1 * inverse;
                    var outB = vb * cov + Channel(d, 16) * c1 * inverse;
                    var outA = vo * cov + Channel(d, 24) * c1 * inverse;
                    // Opaque lanes with coverage of at least 1 take the colour directly, giving
                    // the same bytes the full-group store above writes, so a lane's result does
                    // not depend on its neighbours.
                    if (opaque)
                    {
                        var mask = Vector128.GreaterThanOrEqual(cov, one);
                        outR = Vector128.ConditionalSelect(mask, vr, outR);
                        outG = Vector128.ConditionalSelect(mask, vg, outG);
                        outB = Vector128.ConditionalSelect(mask, vb, outB);
                        outA = Vector128.ConditionalSelect(mask, vo, outA);
                    }
                    var blended = Pack(ToByte(outR), ToByte(outG), ToByte(outB), ToByte(outA));
                    // Lanes at or below zero coverage keep the loaded destination bits exactly, as
                    // a skipped pixel would, instead of a value re-rounded through float.
                    Vector128.Store(
                        Vector128.ConditionalSelect(Vector128.AsUInt32(Vector128.LessThanOrEqual(cov, zero)), d, blended),
                        data + index);
                }
            }
            // Remaining pixels, or the whole row when it is shorter than four, go through the
            // scalar per-pixel blend.
            for (; index < count; index++)
                ScalarKernels.SrcOverPixel(start + index * 4, r, g, b, opacity, weights[index]);
        }
    }

    /// <summary>
    /// Like SrcOverSolid but resolving A8 atlas coverage through a coverage lookup table:
    /// transparent 4-pixel groups are skipped without memory traffic, opaque lanes
    /// in an opaque color pack without reading the destination.
    /// </summary>
    public static unsafe void SrcOverSolidA8(Span<byte> dst, bool bgra, Vector4 color, ReadOnlySpan<byte> coverage,
        float[] lut)
    {
        // The pixel count comes from the coverage bytes. lut is indexed directly by each byte
        // through a pinned pointer, so it needs an entry for every byte value present, 256 for
        // arbitrary input.
        var count = coverage.Length;
        var r = bgra ? color.Z : color.X;
        var g = color.Y;
        var b = bgra ? color.X : color.Z;
        var opacity = color.W;
        var opaque = opacity >= 1f;
        fixed (byte* start = &dst.GetPinnableReference())
        fixed (byte* source = &coverage.GetPinnableReference())
        fixed (float* look = lut)
        {
            var data = (uint*)start;
            var index = 0;
            if (count >= 4)
            {
                var vr = Vector128.Create(r);
                var vg = Vector128.Create(g);
                var vb = Vector128.Create(b);
                var vo = Vector128.Create(opacity);
                var one = Vector128<float>.One;
                var zero = Vector128<float>.Zero;
                var c1 = Vector128.Create(ToFloat);
                var solid = Vector128.Create(opaque ? ScalarKernels.Pack(
                    ScalarKernels.ToByte(r), ScalarKernels.ToByte(g), ScalarKernels.ToByte(b), 255) : 0u);
                for (; index <= count - 4; index += 4)
                {
                    // The four coverage bytes are read as one unaligned uint, so the skip test and
                    // the full test each cost one comparison.
                    var mask = Unsafe.ReadUnaligned<uint>(source + index);
                    // All four bytes zero: transparent group, nothing is read or written.
                    if (mask == 0u) continue;
                    // All four bytes 255 with an opaque colour: the packed colour is stored
                    // without consulting lut.
                    if (opaque && mask == uint.MaxValue)
                    {
                        Vector128.Store(solid, data + index);
                        continue;
                    }
                    // Only mixed groups translate their bytes through lut into float coverage;
                    // from here on the blend matches SrcOverSolid.
                    var cov = Vector128.Create(look[source[index]], look[source[index + 1]],
                        look[source[index + 2]], look[source[index + 3]]);
                    var d = Vector128.Load(data + index);
                    var inverse = one - vo * cov;
                    var outR = vr * cov + Channel(d, 0) * c1 * inverse;
                    var outG = vg * cov + Channel(d, 8) * c1 * inverse;
                    var outB = vb * cov + Channel(d, 16) * c1 * inverse;
                    var outA = vo * cov + Channel(d, 24) * c1 * inverse;
                    if (opaque)
                    {
                        // Here "full" is judged on the looked-up coverage, not on the raw byte.
                        var full = Vector128.GreaterThanOrEqual(cov, one);
                        outR = Vector128.ConditionalSelect(full, vr, outR);
                        outG = Vector128.ConditionalSelect(full, vg, outG);
                        outB = Vector128.ConditionalSelect(full, vb, outB);
                        outA = Vector128.ConditionalSelect(full, vo, outA);
                    }
                    var blended = Pack(ToByte(outR), ToByte(outG), ToByte(outB), ToByte(outA));
                    Vector128.Store(
                        Vector128.ConditionalSelect(Vector128.AsUInt32(Vector128.LessThanOrEqual(cov, zero)), d, blended),
                        data + index);
                }
            }
            // Tail pixels with a zero coverage byte are skipped before any lookup; the others
            // blend with the looked-up weight.
            for (; index < count; index++)
            {
                var cov = source[index];
                if (cov != 0)
                    ScalarKernels.SrcOverPixel(start + index * 4, r, g, b, opacity, look[cov]);
            }
        }
    }

    /// <summary>
    /// General src-over (per-pixel colors) over a coverage row, mirroring
    /// ScalarKernels.SrcOverPixel: premultiplied source with coverage factored into both terms. Transparent
    /// four-pixel groups are skipped, fully covered opaque lanes packed without reading the destination.
    /// </summary>
    public static unsafe void SrcOver(Span<byte> dst, bool bgra, ReadOnlySpan<Vector4> src, ReadOnlySpan<float> coverage)
    {
        // The pixel count comes from coverage, so src must supply a colour for every pixel in that
        // range.
        var count = coverage.Length;
        fixed (byte* start = &dst.GetPinnableReference())
        fixed (float* weights = &coverage.GetPinnableReference())
        fixed (Vector4* sources = &src.GetPinnableReference())
        {
            var data = (uint*)start;
            var index = 0;
            var one = Vector128<float>.One;
            var zero = Vector128<float>.Zero;
            var c1 = Vector128.Create(ToFloat);
            // No length guard is needed: with fewer than four pixels the condition fails at once
            // and the scalar tail does all the work.
            for (; index <= count - 4; index += 4)
            {
                var cov = Vector128.Load(weights + index);
                if (Vector128.LessThanOrEqualAll(cov, zero)) continue;
                var p = sources + index;
                // The shortcut needs full coverage in every lane and every source alpha at least
                // 1, each checked individually since the colours differ per pixel.
                if (Vector128.GreaterThanOrEqualAll(cov, one) && p[0].W >= 1f && p[1].W >= 1f && p[2].W >= 1f &&
                    p[3].W >= 1f)
                {
                    // Each Vector4 is reinterpreted as a four-lane vector holding X, Y, Z, W in
                    // that order.
                    var p0 = Vector128.AsVector128(p[0]);
                    var p1 = Vector128.AsVector128(p[1]);
                    var p2 = Vector128.AsVector128(p[2]);
                    var p3 = Vector128.AsVector128(p[3]);
                    if (bgra)
                    {
                        // Lane order 2,1,0,3 swaps X and Z, putting blue first for a BGRA
                        // destination.
                        var swap = Vector128.Create(2, 1, 0, 3);
                        p0 = Vector128.Shuffle(p0, swap);
                        p1 = Vector128.Shuffle(p1, swap);
                        p2 = Vector128.Shuffle(p2, swap);
                        p3 = Vector128.Shuffle(p3, swap);
                    }
                    // ToByte leaves one channel per 32-bit lane. Two rounds of Narrow keep the low
                    // 16 and then the low 8 bits and concatenate, giving sixteen bytes in the
                    // order p0 channels, p1, p2, p3. Alpha lanes become 255 because W is at least
                    // 1 and ToByte clamps.
                    Vector128.Store(
                        Vector128.Narrow(
                            Vector128.Narrow(ToByte(p0), ToByte(p1)),
                            Vector128.Narrow(ToByte(p2), ToByte(p3))), start + index * 4);
                    continue;
                }
                var d = Vector128.Load(data + index);
                // Otherwise the four Vector4 values are transposed into one vector per component.
                var vr = Vector128.Create(p[0].X, p[1].X, p[2].X, p[3].X);
                var vg = Vector128.Create(p[0].Y, p[1].Y, p[2].Y, p[3].Y);
                var vb = Vector128.Create(p[0].Z, p[1].Z, p[2].Z, p[3].Z);
                var va = Vector128.Create(p[0].W, p[1].W, p[2].W, p[3].W);
                // For bgra the X and Z vectors are exchanged whole, instead of shuffling each
                // pixel.
                var sr = bgra ? vb : vr;
                var sb = bgra ? vr : vb;
                var inverse = one - va * cov;
                // Lanes that are both fully covered and opaque take the source colour unblended,
                // the same bytes the group shortcut above would write.
                var trivial = Vector128.GreaterThanOrEqual(cov, one) & Vector128.GreaterThanOrEqual(va, one);
                var outR = Vector128.ConditionalSelect(trivial, sr, sr * cov + Channel(d, 0) * c1 * inverse);
                var outG = Vector128.ConditionalSelect(trivial, vg, vg * cov + Channel(d, 8) * c1 * inverse);
                var outB = Vector128.ConditionalSelect(trivial, sb, sb * cov + Channel(d, 16) * c1 * inverse);
                var outA = Vector128.ConditionalSelect(trivial, va, va * cov + Channel(d, 24) * c1 * inverse);
                var blended = Pack(ToByte(outR), ToByte(outG), ToByte(outB), ToByte(outA));
                // Lanes with non-positive coverage keep their destination bits.
                Vector128.Store(
                    Vector128.ConditionalSelect(Vector128.AsUInt32(Vector128.LessThanOrEqual(cov, zero)), d, blended),
                    data + index);
            }
            // Leftover pixels pass the colour with X and Z exchanged for bgra, matching the vector
            // path's channel order.
            for (; index < count; index++)
            {
                var p = sources[index];
                ScalarKernels.SrcOverPixel(start + index * 4, bgra ? p.Z : p.X, p.Y, bgra ? p.X : p.Z, p.W, weights[index]);
            }
        }
    }

    /// <summary>
    /// Pack four premultiplied source pixels at a time when all four are opaque, producing the same bytes
    /// ScalarKernels.ToByte would produce per pixel. Returns false as soon as a pixel is not opaque.
    /// </summary>
    public static unsafe bool TryPackOpaque(Span<byte> dst, bool bgra, ReadOnlySpan<Vector4> src)
    {
        // Only the src length drives the loops; dst needs four bytes per source pixel.
        var count = src.Length;
        fixed (byte* start = &dst.GetPinnableReference())
        fixed (Vector4* source = &src.GetPinnableReference())
        {
            var index = 0;
            for (; index <= count - 4; index += 4)
            {
                var p = source + index;
                // Alpha is tested as !(W >= 1), so a NaN alpha also counts as not opaque.
                // Returning false leaves the earlier groups already written to dst.
                if (!(p[0].W >= 1f) || !(p[1].W >= 1f) || !(p[2].W >= 1f) || !(p[3].W >= 1f)) return false;
                // Same reinterpret, optional X/Z swap and double Narrow packing as the opaque
                // shortcut in SrcOver.
                var zero = Vector128.AsVector128(p[0]);
                var one = Vector128.AsVector128(p[1]);
                var two = Vector128.AsVector128(p[2]);
                var three = Vector128.AsVector128(p[3]);
                if (bgra)
                {
                    var swap = Vector128.Create(2, 1, 0, 3);
                    zero = Vector128.Shuffle(zero, swap);
                    one = Vector128.Shuffle(one, swap);
                    two = Vector128.Shuffle(two, swap);
                    three = Vector128.Shuffle(three, swap);
                }
                Vector128.Store(
                    Vector128.Narrow(
                        Vector128.Narrow(ToByte(zero), ToByte(one)),
                        Vector128.Narrow(ToByte(two), ToByte(three))), start + index * 4);
            }
            // Leftover pixels are packed one channel at a time through ScalarKernels.ToByte, with
            // alpha written as 255 directly.
            for (; index < count; index++)
            {
                var p = source[index];
                if (!(p.W >= 1f)) return false;
                start[index * 4] = ScalarKernels.ToByte(bgra ? p.Z : p.X);
                start[index * 4 + 1] = ScalarKernels.ToByte(p.Y);
                start[index * 4 + 2] = ScalarKernels.ToByte(bgra ? p.X : p.Z);
                start[index * 4 + 3] = 255;
            }
        }
        return true;
    }

    /// <summary>
    /// Turns accumulated signed winding values into coverage. Non-zero rule: |v| capped at 1.
    /// Even-odd rule: |v| is folded modulo 2 and reflected above 1, so 2.5 becomes 0.5 and 1.5
    /// becomes 2 - 1.5 = 0.5. Without anti-aliasing the result is thresholded at 0.5 to 0 or 1;
    /// with it, values below 1/512 become 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> Coverage(Vector128<float> v, bool nonZero, bool antiAlias)
    {
        var one = Vector128<float>.One;
        var half = Vector128.Create(0.5f);
        v = Vector128.Abs(v);
        if (nonZero) v = Vector128.Min(v, one);
        else
        {
            var two = Vector128.Create(2f);
            v -= Vector128.Floor(v * half) * two;
            v = Vector128.ConditionalSelect(Vector128.GreaterThan(v, one), two - v, v);
        }
        if (!antiAlias) return Vector128.ConditionalSelect(Vector128.GreaterThanOrEqual(v, half), one, Vector128<float>.Zero);
        return Vector128.ConditionalSelect(
            Vector128.LessThan(v, Vector128.Create(1f / 512f)), Vector128<float>.Zero, v);
    }

    /// <summary>
    /// Running-sum coverage conversion for one rasterizer mask row: per-cell values are added sequentially
    /// into a scalar accumulator exactly as the scalar loop does; only the coverage conversion runs
    /// in lanes, in the same operation order, so results stay bit-identical to ScalarKernels.Coverage.
    /// Returns true when any resulting coverage is positive.
    /// </summary>
    public static unsafe bool AccumulateCoverage(ReadOnlySpan<float> cells, float acc, Span<float> row, bool nonZero,
        bool antiAlias)
    {
        // count comes from row; cells must hold at least as many values.
        var count = row.Length;
        fixed (float* cellsPtr = &cells.GetPinnableReference())
        fixed (float* rowPtr = &row.GetPinnableReference())
        {
            var index = 0;
            // any collects the bit patterns of every vector-path coverage. Coverage returns only
            // zero or positive values, so any set bit marks a positive lane.
            var any = Vector128<float>.Zero;
            // Coverage of the unchanged accumulator, cached for groups whose four cells are all
            // zero, since then every lane's running sum equals acc.
            var ready = Coverage(Vector128.Create(acc), nonZero, antiAlias);
            for (; index <= count - 4; index += 4)
            {
                // Example: acc 1 with cells 0,0,0,0 stores four copies of the cached coverage
                // without any additions.
                if (Vector128.Load(cellsPtr + index) == Vector128<float>.Zero)
                {
                    Vector128.Store(ready, rowPtr + index);
                    any |= ready;
                    continue;
                }
                // Running prefix sum: lane k holds acc plus cells 0..k of the group, for example
                // acc 0 with cells 1,0,-1,0 gives 1,1,0,0.
                var a0 = acc + cellsPtr[index];
                var a1 = a0 + cellsPtr[index + 1];
                var a2 = a1 + cellsPtr[index + 2];
                acc = a2 + cellsPtr[index + 3];
                var cov = Coverage(Vector128.Create(a0, a1, a2, acc), nonZero, antiAlias);
                any |= cov;
                Vector128.Store(cov, rowPtr + index);
                // acc has changed, so the cached coverage is recomputed for the next all-zero
                // group.
                ready = Coverage(Vector128.Create(acc), nonZero, antiAlias);
            }
            // The vector result is folded into a bool before the scalar tail adds its own checks.
            var positive = Vector128.AsUInt32(any) != Vector128<uint>.Zero;
            for (; index < count; index++)
            {
                acc += cellsPtr[index];
                var c = ScalarKernels.Coverage(acc, nonZero, antiAlias);
                rowPtr[index] = c;
                positive |= c > 0f;
            }
            return positive;
        }
    }

    /// <summary>
    /// Clamps each lane into [0, 1]; used when a caller asks for clamped gradient parameters.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> Clamp01(Vector128<float> t) =>
        Vector128.Min(Vector128.Max(t, Vector128<float>.Zero), Vector128<float>.One);

    /// <summary>
    /// Gradient ramp: writes t0 + (first + i) * dt for each element, optionally clamped to [0, 1].
    /// </summary>
    public static unsafe void Ramp(Span<float> destination, float t0, float dt, bool clamp, int first)
    {
        var count = destination.Length;
        fixed (float* pointer = &destination.GetPinnableReference())
        {
            var index = 0;
            var vecT0 = Vector128.Create(t0);
            var vecDt = Vector128.Create(dt);
            // Lane offsets start at first, so lane k of the first group is sample first + k.
            // Adding 4 per group keeps these integer positions exact in float up to 2^24. Example:
            // first 10, t0 0, dt 0.1 gives 1.0, 1.1, 1.2, 1.3, which clamp to 1.
            var lanes = Vector128.Create(0f, 1f, 2f, 3f) + Vector128.Create((float)first);
            var four = Vector128.Create(4f);
            while (index <= count - 4)
            {
                var t = vecT0 + lanes * vecDt;
                Vector128.Store(clamp ? Clamp01(t) : t, pointer + index);
                index += 4;
                lanes += four;
            }
            for (; index < count; index++)
            {
                // The tail forms first + index as an int before converting, reaching the same
                // position as the lane counter.
                var t = t0 + (first + index) * dt;
                pointer[index] = clamp ? ScalarKernels.Clamp01(t) : t;
            }
        }
    }

    /// <summary>
    /// Fills a row with scaled lengths of an offset vector that moves linearly. Sample i sits at
    /// (dx0 + (first + i) * sx, dy0 + (first + i) * sy), and its length times invRadius is written,
    /// optionally clamped to [0, 1]. Example: dx0 3, dy0 4, sx = sy = 0 and invRadius 0.1 give 5 *
    /// 0.1 = 0.5 everywhere.
    /// </summary>
    public static unsafe void RadialDistance(Span<float> destination, float dx0, float dy0, float sx, float sy,
        float invRadius, bool clamp, int first)
    {
        var count = destination.Length;
        fixed (float* pointer = &destination.GetPinnableReference())
        {
            var index = 0;
            var vecDx0 = Vector128.Create(dx0);
            var vecDy0 = Vector128.Create(dy0);
            var vecSx = Vector128.Create(sx);
            var vecSy = Vector128.Create(sy);
            var vecInvRadius = Vector128.Create(invRadius);
            // Same lane counter as Ramp, advanced by four per group.
            var lanes = Vector128.Create(0f, 1f, 2f, 3f) + Vector128.Create((float)first);
            var four = Vector128.Create(4f);
            while (index <= count - 4)
            {
                var dx = vecDx0 + lanes * vecSx;
                var dy = vecDy0 + lanes * vecSy;
                var t = Vector128.Sqrt(dx * dx + dy * dy) * vecInvRadius;
                Vector128.Store(clamp ? Clamp01(t) : t, pointer + index);
                index += 4;
                lanes += four;
            }
            for (; index < count; index++)
            {
                var f = (float)(first + index);
                var dx = dx0 + f * sx;
                var dy = dy0 + f * sy;
                var t = MathF.Sqrt(dx * dx + dy * dy) * invRadius;
                pointer[index] = clamp ? ScalarKernels.Clamp01(t) : t;
            }
        }
    }

    /// <summary>Multiplies every element of <paramref name="source"/> by a scalar (opacity/antialias factors).</summary>
    public static unsafe void Scale(ReadOnlySpan<float> source, float factor, Span<float> destination)
    {
        // Length comes from source, so destination must be at least as long. Passing the same span
        // for both works, because each group is loaded before it is stored.
        var count = source.Length;
        fixed (float* sourcePointer = &source.GetPinnableReference())
        fixed (float* destinationPointer = &destination.GetPinnableReference())
        {
            var vector = Vector128.Create(factor);
            var index = 0;
            for (; index <= count - 4; index += 4)
                Vector128.Store(Vector128.Load(sourcePointer + index) * vector, destinationPointer + index);
            for (; index < count; index++) destinationPointer[index] = sourcePointer[index] * factor;
        }
    }

    /// <summary>Multiplies element-wise in place (color by mask, coverage by opacity/coverage).</summary>
    public static unsafe void Multiply(Span<float> values, ReadOnlySpan<float> factors)
    {
        // Length comes from values; factors must be at least as long.
        var count = values.Length;
        fixed (float* valuePointer = &values.GetPinnableReference())
        fixed (float* factorPointer = &factors.GetPinnableReference())
        {
            var index = 0;
            for (; index <= count - 4; index += 4)
                Vector128.Store(Vector128.Load(valuePointer + index) * Vector128.Load(factorPointer + index), valuePointer + index);
            for (; index < count; index++) valuePointer[index] *= factorPointer[index];
        }
    }

    /// <summary>Multiplies each value by (1 - factor) in place (mask complement in opacity-mask brushes).</summary>
    public static unsafe void MultiplyByComplement(Span<float> values, ReadOnlySpan<float> factors)
    {
        // Each value is scaled by one minus its factor, for example value 0.8 with factor 0.25
        // becomes 0.6.
        var count = values.Length;
        fixed (float* valuePointer = &values.GetPinnableReference())
        fixed (float* factorPointer = &factors.GetPinnableReference())
        {
            var index = 0;
            var one = Vector128<float>.One;
            for (; index <= count - 4; index += 4)
            {
                var factor = Vector128.Load(valuePointer + index);
                Vector128.Store(factor * (one - Vector128.Load(factorPointer + index)), valuePointer + index);
            }
            for (; index < count; index++) valuePointer[index] *= 1f - factorPointer[index];
        }
    }

    /// <summary>Component-wise a + (b - a) * t, matching the scalar Lerp rounding.</summary>
    public static unsafe void Lerp(ReadOnlySpan<float> a, ReadOnlySpan<float> b, float t, Span<float> destination)
    {
        // Length comes from destination; a and b must each be at least as long. t is not clamped,
        // so a t outside [0, 1] extrapolates. Example: a 2, b 6, t 0.25 gives 3.
        var count = destination.Length;
        fixed (float* aPointer = &a.GetPinnableReference())
        fixed (float* bPointer = &b.GetPinnableReference())
        fixed (float* outPointer = &destination.GetPinnableReference())
        {
            var vecT = Vector128.Create(t);
            var index = 0;
            for (; index <= count - 4; index += 4)
            {
                var av = Vector128.Load(aPointer + index);
                Vector128.Store(av + (Vector128.Load(bPointer + index) - av) * vecT, outPointer + index);
            }
            for (; index < count; index++) outPointer[index] = aPointer[index] + (bPointer[index] - aPointer[index]) * t;
        }
    }
}
