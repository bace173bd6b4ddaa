using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Projective quad helpers for perspective layers: projection of a layer rect
/// through a 4x4 transform, clipping against the near plane in homogeneous clip
/// space, decomposition of the clipped polygon into GPU quad instances, and
/// software span rasterization with perspective-correct bilinear sampling and
/// source-over blending.
/// </summary>
internal static class PerspectiveQuadRasterizer {
    /// <summary>Near-clip plane in clip-space w. Parts of the quad with w below
    /// this are behind the camera and are clipped away.</summary>
    public const float NearPlaneW = 0.0001f;

    /// <summary>Whether every component of the matrix is finite.</summary>
    public static bool IsFinite(in Matrix4x4 m) =>
        float.IsFinite(m.M11) && float.IsFinite(m.M12) && float.IsFinite(m.M13) && float.IsFinite(m.M14) &&
        float.IsFinite(m.M21) && float.IsFinite(m.M22) && float.IsFinite(m.M23) && float.IsFinite(m.M24) &&
        float.IsFinite(m.M31) && float.IsFinite(m.M32) && float.IsFinite(m.M33) && float.IsFinite(m.M34) &&
        float.IsFinite(m.M41) && float.IsFinite(m.M42) && float.IsFinite(m.M43) && float.IsFinite(m.M44);

    /// <summary>The full transform applied to a local-rect corner (x, y, 0, 1):
    /// <paramref name="perspective"/>, followed by <paramref name="outerCtm"/>
    /// lifted to a 4x4 that acts in the z = 0 plane.</summary>
    public static Matrix4x4 CombineTransform(in Matrix4x4 perspective, in Matrix3x2 outerCtm) {
        // System.Numerics uses row vectors, so the translation sits in the fourth row and z passes
        // through unchanged.
        var outerZ2W = new Matrix4x4(
            outerCtm.M11, outerCtm.M12, 0, 0,
            outerCtm.M21, outerCtm.M22, 0, 0,
            0, 0, 1, 0,
            outerCtm.M31, outerCtm.M32, 0, 1);
        // With row vectors the left operand applies first: perspective, then the outer 2D
        // transform.
        return perspective * outerZ2W;
    }

    internal readonly struct ClipVertex {
        /// <summary>
        /// Px, Py, Pz and W are homogeneous clip-space coordinates. U and V are layer-target texel
        /// coordinates and are not divided by W.
        /// </summary>
        public readonly float Px, Py, Pz, W, U, V;

        public ClipVertex(float px, float py, float pz, float w, float u, float v) {
            Px = px;
            Py = py;
            Pz = pz;
            W = w;
            U = u;
            V = v;
        }
    }

    /// <summary>
    /// Projects the four corners of <paramref name="localRect"/> through
    /// <paramref name="transform"/> and <paramref name="outerCtm"/>, clips the
    /// clip-space quad against the w &gt;= <see cref="NearPlaneW"/> plane into
    /// <paramref name="output"/>, and computes the pixel bounds of the projected
    /// polygon and its facing. Returns the clipped vertex count, or 0 when the
    /// input is invalid, the polygon is degenerate, or it is a hidden back face.
    /// <paramref name="output"/> must hold at least five vertices.
    /// </summary>
    public static int ProjectAndClip(
        Rect localRect,
        int sourceOffsetX, int sourceOffsetY, float layerScale,
        in Matrix4x4 transform, in Matrix3x2 outerCtm,
        bool backfaceHidden,
        Span<ClipVertex> output,
        out PixelRect screenBounds,
        out bool frontFacing) {
        screenBounds = default;
        frontFacing = false;
        // The negated test !(layerScale > 0f) also rejects NaN.
        if (!localRect.IsFinite || localRect.IsEmpty || !IsFinite(in transform) || !(layerScale > 0f)) return 0;
        var m = CombineTransform(in transform, in outerCtm);
        if (!IsFinite(in m)) return 0;

        // Texture coordinates address the layer target: local coordinates
        // scaled by layerScale, less the source offset.
        float left = localRect.Left, top = localRect.Top, right = localRect.Right, bottom = localRect.Bottom;
        // Example: left 10, layerScale 2 and sourceOffsetX 4 give tu0 = 16.
        float tu0 = left * layerScale - sourceOffsetX, tv0 = top * layerScale - sourceOffsetY;
        float tu1 = right * layerScale - sourceOffsetX, tv1 = bottom * layerScale - sourceOffsetY;

        // Corners run top-left, top-right, bottom-right, bottom-left, and the facing test below
        // depends on this order.
        Span<ClipVertex> samples = stackalloc ClipVertex[4];
        samples[0] = ProjectCorner(left, top, tu0, tv0, in m);
        samples[1] = ProjectCorner(right, top, tu1, tv0, in m);
        samples[2] = ProjectCorner(right, bottom, tu1, tv1, in m);
        samples[3] = ProjectCorner(left, bottom, tu0, tv1, in m);

        // Clipping a quad against one plane adds at most one vertex, which is why output must hold
        // five.
        int clipCount = ClipNearPlane(((ReadOnlySpan<ClipVertex>)samples), output);
        // A polygon with fewer than three vertices covers no area.
        if (clipCount < 3) return 0;

        // Project the clipped polygon and take its bounds and signed area: a
        // zero area is degenerate, and the sign gives the facing.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        Span<double> sx = stackalloc double[6];
        Span<double> sy = stackalloc double[6];
        for (int i = 0; i < clipCount; i++) {
            // Every clipped W is at least NearPlaneW, so this never divides by zero. Overflow to
            // infinity is caught on the next line.
            double invW = 1.0 / output[i].W;
            double px = output[i].Px * invW, py = output[i].Py * invW;
            if (!double.IsFinite(px) || !double.IsFinite(py)) return 0;
            sx[i] = px;
            sy[i] = py;
            if (px < minX) minX = px;
            if (py < minY) minY = py;
            if (px > maxX) maxX = px;
            if (py > maxY) maxY = py;
        }
        double area = 0;
        // The fan from vertex 0 sums cross products to twice the signed area. An untransformed
        // rect such as (0,0),(1,0),(1,1),(0,1) sums to +2, so with y pointing down a positive sign
        // means front-facing.
        for (int i = 1; i + 1 < clipCount; i++) {
            double e1x = sx[i] - sx[0], e1y = sy[i] - sy[0];
            double e2x = sx[i + 1] - sx[0], e2y = sy[i + 1] - sy[0];
            area += e1x * e2y - e1y * e2x;
        }
        // The threshold applies to twice the area, in square pixels.
        if (Math.Abs(area) <= 1e-9) return 0;
        frontFacing = area > 0;
        if (backfaceHidden && !frontFacing) return 0;

        // Bounds are rounded outward and padded by one pixel per side: minX 10.3 and maxX 20.2
        // give 9 and 22.
        int bx0 = ClampToInt(Math.Floor(minX) - 1), by0 = ClampToInt(Math.Floor(minY) - 1);
        int bx1 = ClampToInt(Math.Ceiling(maxX) + 1), by1 = ClampToInt(Math.Ceiling(maxY) + 1);
        // This can only be true when both ends clamp to the same ±2^24 limit, meaning the polygon
        // lies wholly beyond it.
        if (bx1 <= bx0 || by1 <= by0) return 0;
        screenBounds = PixelRect.FromLTRB(bx0, by0, bx1, by1);
        return clipCount;
    }

    /// <summary>
    /// This is a row-vector product with z = 0 and w = 1, so the third row (M31..M34) drops out.
    /// </summary>
    private static ClipVertex ProjectCorner(float x, float y, float u, float v, in Matrix4x4 m) =>
        new(
            (float)x * m.M11 + (float)y * m.M21 + m.M41,
            (float)x * m.M12 + (float)y * m.M22 + m.M42,
            (float)x * m.M13 + (float)y * m.M23 + m.M43,
            (float)x * m.M14 + (float)y * m.M24 + m.M44,
            u, v);

    // Sutherland-Hodgman clip of a convex polygon against the w >= NearPlaneW
    // half-space in homogeneous clip space.
    private static int ClipNearPlane(ReadOnlySpan<ClipVertex> input, Span<ClipVertex> output) {
        int count = 0, n = input.Length;
        if (n == 0) return 0;
        var prev = input[n - 1];
        // Starting with the last vertex as prev makes the closing edge (last, first) the first one
        // tested.
        bool prevInside = prev.W >= NearPlaneW;
        for (int i = 0; i < n; i++) {
            var cur = input[i];
            bool curInside = cur.W >= NearPlaneW;
            // For each edge: inside to inside emits cur; outside to inside emits the crossing,
            // then cur; inside to outside emits only the crossing; outside to outside emits
            // nothing.
            if (curInside) {
                if (!prevInside) output[count++] = IntersectNear(prev, cur);
                output[count++] = cur;
            }
            else if (prevInside) {
                output[count++] = IntersectNear(prev, cur);
            }
            prev = cur;
            prevInside = curInside;
        }
        return count;
    }

    private static ClipVertex IntersectNear(in ClipVertex a, in ClipVertex b) {
        double dw = (double)b.W - a.W;
        // An edge whose two W values are almost equal takes a's values. The clamp keeps rounding
        // from extrapolating past either end.
        double t = Math.Abs(dw) > 1e-12 ? ((double)NearPlaneW - a.W) / dw : 0;
        t = Math.Clamp(t, 0d, 1d);
        // W is set exactly to NearPlaneW so the new vertex lies on the plane. U and V are
        // interpolated linearly in clip space, before the divide, which keeps them
        // perspective-correct.
        return new ClipVertex(
            (float)(a.Px + t * ((double)b.Px - a.Px)),
            (float)(a.Py + t * ((double)b.Py - a.Py)),
            (float)(a.Pz + t * ((double)b.Pz - a.Pz)),
            NearPlaneW,
            (float)(a.U + t * ((double)b.U - a.U)),
            (float)(a.V + t * ((double)b.V - a.V)));
    }

    /// <summary>
    /// Splits the triangle fan from <c>poly[0]</c> into quad instances for the
    /// hardware engine: each instance covers (v0, v(i), v(i+2), v(i+1)), and a
    /// single remaining triangle repeats its last vertex. Returns the number of
    /// instances written to <paramref name="dest"/>.
    /// </summary>
    public static int DecomposeToQuadInstances(
        ReadOnlySpan<ClipVertex> poly,
        Vector4 texClamp, Vector4 clip, Vector4 drawParams,
        Span<Rhi.GpuPerspectiveQuadInstance> dest) {
        int n = poly.Length;
        if (n < 3) return 0;
        int used = 0;
        // Each step consumes two fan triangles. Five vertices give (v0,v1,v3,v2) and
        // (v0,v3,v4,v4), four give one quad, and three give one triangle, so dest needs ceil((n -
        // 2) / 2) slots.
        for (int i = 1; i + 1 < n; i += 2) {
            var v0 = poly[0];
            var v1 = poly[i];
            if (i + 2 < n) {
                dest[used++] = MakeInstance(v0, v1, poly[i + 2], poly[i + 1],
                    texClamp, clip, drawParams);
            }
            else {
                dest[used++] = MakeInstance(v0, v1, poly[i + 1], poly[i + 1],
                    texClamp, clip, drawParams);
            }
        }
        return used;
    }

    /// <summary>
    /// Each vertex packs (Px, Py, U, W), and the four V values go together in VCoord.
    /// </summary>
    private static Rhi.GpuPerspectiveQuadInstance MakeInstance(
        in ClipVertex v0, in ClipVertex v1, in ClipVertex v2, in ClipVertex v3,
        Vector4 itemTexClamp, Vector4 clipDevice, Vector4 drawParams) =>
        new Rhi.GpuPerspectiveQuadInstance {
            V0 = new Vector4(v0.Px, v0.Py, v0.U, v0.W),
            V1 = new Vector4(v1.Px, v1.Py, v1.U, v1.W),
            V2 = new Vector4(v2.Px, v2.Py, v2.U, v2.W),
            V3 = new Vector4(v3.Px, v3.Py, v3.U, v3.W),
            VCoord = new Vector4(v0.V, v1.V, v2.V, v3.V),
            TexClamp = itemTexClamp, Clip = clipDevice, Params = drawParams,
        };

    /// <summary>
    /// Draws the plane bitmap <paramref name="source"/>, whose texel (0, 0) is plane pixel
    /// (<paramref name="sourceOffsetX"/>, <paramref name="sourceOffsetY"/>), projected through
    /// <paramref name="transform"/> and <paramref name="outerCtm"/> into <paramref name="target"/>,
    /// whose pixel (0, 0) is device (<paramref name="targetOffsetX"/>, <paramref name="targetOffsetY"/>).
    /// Each device pixel maps back to the plane through the inverse homography, so sampling is
    /// perspective-correct. Edge coverage comes from the clipped polygon's edges; rows with a clip
    /// mask or a mode other than SrcOver go through the blender. <paramref name="written"/> is the
    /// device rect that was touched and <paramref name="pixels"/> the pixels visited.
    /// </summary>
    public static unsafe void Rasterize(
        Bitmap source, int sourceOffsetX, int sourceOffsetY, Rect localRect, float layerScale,
        in Matrix4x4 transform, in Matrix3x2 outerCtm, bool backfaceHidden, bool antiAlias,
        float opacity, BlendMode mode,
        Bitmap target, int targetOffsetX, int targetOffsetY, ClipState clip,
        out PixelRect written, out long pixels) {
        written = default;
        pixels = 0;
        Span<ClipVertex> poly = stackalloc ClipVertex[5];
        int n = ProjectAndClip(localRect, sourceOffsetX, sourceOffsetY, layerScale, in transform, in outerCtm,
            backfaceHidden, poly, out PixelRect screen, out bool frontFacing);
        if (n < 3 || clip.IsEmpty) return;
        PixelRect area = screen.Intersect(clip.Bounds)
            .Intersect(new PixelRect(targetOffsetX, targetOffsetY, target.Width, target.Height));
        if (area.IsEmpty) return;
        // [X, Y, 1] * inverse = [lx, ly, 1] / w, so the homogeneous texel coordinates are linear in X.
        var m = CombineTransform(in transform, in outerCtm);
        if (!TryInvert3x3(m.M11, m.M12, m.M14, m.M21, m.M22, m.M24, m.M41, m.M42, m.M44,
                out double i11, out double i12, out double i13, out double i21, out double i22, out double i23,
                out double i31, out double i32, out double i33)) return;
        double du = i11 * layerScale - sourceOffsetX * i13, dv = i12 * layerScale - sourceOffsetY * i13, dw = i13;

        // Edge distance functions in pixels, positive inside whatever the winding.
        double sign = frontFacing ? 1 : -1;
        Span<double> edgeNx = stackalloc double[5], edgeNy = stackalloc double[5], edgeC = stackalloc double[5];
        Span<double> dists = stackalloc double[5];
        int edges = 0;
        for (int i = 0; i < n; i++) {
            var a = poly[i];
            var b = poly[(i + 1) % n];
            double ax = a.Px / (double)a.W, ay = a.Py / (double)a.W;
            double ex = b.Px / (double)b.W - ax, ey = b.Py / (double)b.W - ay;
            double len = Math.Sqrt(ex * ex + ey * ey);
            if (!(len > 1e-12)) continue;
            edgeNx[edges] = -sign * ey / len;
            edgeNy[edges] = sign * ex / len;
            edgeC[edges] = sign * (ey * ax - ex * ay) / len;
            edges++;
        }
        var nx = edgeNx.Slice(0, edges);
        var edgeDists = dists.Slice(0, edges);

        byte* srcBase = (byte*)source.Address;
        byte* dstBase = (byte*)target.Address;
        int srcRowBytes = source.RowBytes, dstRowBytes = target.RowBytes;
        int srcMaxX = source.Width - 1, srcMaxY = source.Height - 1;
        bool swapRB = source.Format != target.Format;
        bool dstBgra = target.Format == PixelFormat.Bgra8888;
        uint opacity255 = (uint)(Math.Clamp(opacity, 0f, 1f) * 255f + 0.5f);
        Vector4[]? colors = null;
        float[]? coverage = null;
        int minX = int.MaxValue, maxX = int.MinValue, minY = int.MaxValue, maxY = int.MinValue;

        for (int y = area.Y; y < area.Bottom; y++) {
            double cy = y + 0.5;
            // The covered span: every edge within half a pixel; the interior span: every edge at
            // least half a pixel inside. Both are widened or narrowed by a pixel against rounding,
            // since the edge path tests each pixel again.
            int lo = area.X, hi = area.Right, inLo = area.X, inHi = area.Right;
            for (int e = 0; e < edges; e++) {
                double d0 = nx[e] * (area.X + 0.5) + edgeNy[e] * cy + edgeC[e];
                Limit(d0, nx[e], antiAlias ? -0.5 : 0, area.X, 1, ref lo, ref hi);
                Limit(d0, nx[e], 0.5, area.X, -1, ref inLo, ref inHi);
            }
            lo = Math.Max(lo, area.X);
            hi = Math.Min(hi, area.Right);
            if (lo >= hi) continue;
            inLo = Math.Clamp(inLo, lo, hi);
            inHi = Math.Clamp(inHi, inLo, hi);
            for (int e = 0; e < edges; e++) edgeDists[e] = nx[e] * (lo + 0.5) + edgeNy[e] * cy + edgeC[e];
            double cx = lo + 0.5;
            double curW = cx * i13 + cy * i23 + i33;
            double curU = (cx * i11 + cy * i21 + i31) * layerScale - sourceOffsetX * curW;
            double curV = (cx * i12 + cy * i22 + i32) * layerScale - sourceOffsetY * curW;
            uint* dstRow = (uint*)(dstBase + (long)(y - targetOffsetY) * dstRowBytes);
            pixels += hi - lo;
            minX = Math.Min(minX, lo); maxX = Math.Max(maxX, hi); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y + 1);

            if (mode == BlendMode.SrcOver && !clip.HasMaskAt(y)) {
                RasterizeEdgeFastSrcOver(lo, inLo, targetOffsetX, dstRow, ref curU, ref curV, ref curW, du, dv, dw,
                    nx, edgeDists, edges, antiAlias, opacity, srcBase, srcRowBytes, srcMaxX, srcMaxY, swapRB);
                if (inHi > inLo) {
                    RasterizeInteriorFastSrcOver(inLo - targetOffsetX, inHi - targetOffsetX, dstRow, ref curU, ref curV, ref curW,
                        du, dv, dw, opacity255, srcBase, srcRowBytes, srcMaxX, srcMaxY, swapRB);
                    for (int e = 0; e < edges; e++) edgeDists[e] += nx[e] * (inHi - inLo);
                }
                RasterizeEdgeFastSrcOver(inHi, hi, targetOffsetX, dstRow, ref curU, ref curV, ref curW, du, dv, dw,
                    nx, edgeDists, edges, antiAlias, opacity, srcBase, srcRowBytes, srcMaxX, srcMaxY, swapRB);
                continue;
            }

            // Other modes and masked rows: shade a row of premultiplied RGBA and blend it.
            int count = hi - lo;
            if (colors is null || colors.Length < count) { colors = new Vector4[area.Width]; coverage = new float[area.Width]; }
            for (int i = 0; i < count; i++) {
                float cov = 1f;
                for (int e = 0; e < edges; e++) {
                    double d = edgeDists[e];
                    if (antiAlias ? d + 0.5 <= 0 : d < 0) { cov = 0f; break; }
                    if (antiAlias && d + 0.5 < 1.0) cov *= (float)(d + 0.5);
                }
                colors[i] = cov > 0f && curW > 1e-12
                    ? SampleBilinear(srcBase, srcRowBytes, srcMaxX, srcMaxY, source.Format == PixelFormat.Bgra8888,
                        (float)(curU / curW), (float)(curV / curW), 1f / 255f)
                    : default;
                coverage![i] = cov * opacity;
                curU += du; curV += dv; curW += dw;
                for (int e = 0; e < edges; e++) edgeDists[e] += nx[e];
            }
            var covSpan = coverage.AsSpan(0, count);
            if (clip.HasMaskAt(y)) clip.Apply(y, lo, covSpan);
            var dstSpan = new Span<byte>(dstRow + (lo - targetOffsetX), count * 4);
            Blender.BlendRow(dstSpan, dstBgra, colors.AsSpan(0, count), covSpan, mode);
        }
        if (maxX > minX) written = PixelRect.FromLTRB(minX, minY, maxX, maxY);
        GC.KeepAlive(source);
        GC.KeepAlive(target);
    }

    /// <summary>
    /// Narrows [lo, hi) to the pixels x whose edge distance d0 + nx·(x - x0) is at least
    /// <paramref name="threshold"/>, widened by <paramref name="slack"/> pixels on each end.
    /// </summary>
    private static void Limit(double d0, double nx, double threshold, int x0, int slack, ref int lo, ref int hi) {
        if (Math.Abs(nx) < 1e-12) {
            if (d0 < threshold) { lo = int.MaxValue / 2; hi = int.MinValue / 2; }
            return;
        }
        double bound = (threshold - d0) / nx;
        if (!double.IsFinite(bound)) return;
        bound = Math.Clamp(bound, -(1 << 26), 1 << 26);
        if (nx > 0) lo = Math.Max(lo, x0 + (int)Math.Ceiling(bound) - slack);
        else hi = Math.Min(hi, x0 + (int)Math.Floor(bound) + 1 + slack);
    }

    /// <summary>Rasterizes span <c>[startX, endX)</c> of row <paramref name="dstRow"/>
    /// with source-over blending: per-edge coverage (anti-aliased or not), scaled by
    /// opacity, and perspective-correct bilinear sampling. The (curU, curV, curW)
    /// accumulators and the edge distances advance by one pixel per step.</summary>
    private static unsafe void RasterizeEdgeFastSrcOver(
        int startX, int endX, int rowBaseX, uint* dstRow,
        ref double curU, ref double curV, ref double curW,
        double du, double dv, double dw,
        ReadOnlySpan<double> edgeNx, Span<double> edgeDists, int edgeCount, bool antiAlias,
        float opacity,
        byte* srcBase, int srcRowBytes, int srcMaxX, int srcMaxY,
        bool swapRB) {
        for (int x = startX; x < endX; x++) {
            float cov = 1f;
            if (antiAlias) {
                for (int e = 0; e < edgeCount; e++) {
                    // Each edge's coverage is its distance plus half a pixel, capped at 1, and the
                    // edges multiply: distances -0.2 and 0.1 give 0.3 * 0.6 = 0.18.
                    double signedDist = edgeDists[e] + 0.5;
                    if (signedDist <= 0) {
                        cov = 0f;
                        break;
                    }
                    if (signedDist < 1.0) cov *= (float)signedDist;
                }
            }
            else {
                for (int e = 0; e < edgeCount; e++)
                    if (edgeDists[e] < 0) { cov = 0f; break; }
            }

            // Pixels where the interpolated W is not positive are skipped rather than divided by
            // it.
            if (cov > 0f && curW > 1e-12) {
                // Rounded to 0..255, so coverage 0.5 at opacity 1 gives 128.
                uint cov255 = (uint)(cov * opacity * 255f + 0.5f);
                if (cov255 > 0) {
                    double invW = 1.0 / curW;
                    var texel = SampleBilinearPacked(srcBase, srcRowBytes, srcMaxX, srcMaxY,
                        srcMaxX, srcMaxY, (float)(curU * invW), (float)(curV * invW));
                    if (texel != 0) {
                        if (swapRB) texel = SwapRB(texel);
                        BlendSrcOverPacked(dstRow + (x - rowBaseX), texel, cov255);
                    }
                }
            }

            // The accumulators also advance for skipped pixels, which keeps the next pixel's
            // values aligned.
            curU += du;
            curV += dv;
            curW += dw;
            for (int e = 0; e < edgeCount; e++)
                edgeDists[e] += edgeNx[e];
        }
    }

    /// <summary>Rasterizes span <c>[startIdx, endIdx)</c> of row <paramref name="dstRow"/>
    /// that needs no edge coverage, with source-over blending at a fixed opacity.
    /// Pixels are processed in runs of up to 16: where w changes by at most 2%
    /// across a run, texture coordinates are interpolated linearly between its ends;
    /// otherwise each pixel is divided by its own w. The accumulators are written
    /// back on return.</summary>
    private static unsafe void RasterizeInteriorFastSrcOver(
        int startIdx, int endIdx, uint* dstRow,
        ref double curURef, ref double curVRef, ref double curWRef,
        double du, double dv, double dw,
        uint opacity255,
        byte* srcBase, int srcRowBytes, int srcMaxX, int srcMaxY,
        bool swapRB) {
        // Work is done on locals and written back once, so on return the references hold the
        // values for endIdx.
        double curU = curURef, curV = curVRef, curW = curWRef;
        float maxXF = srcMaxX, maxYF = srcMaxY;
        int idx = startIdx;
        while (idx < endIdx) {
            int count = endIdx - idx;
            int run = count >= 16 ? 16 : count;
            double nextW = curW + dw * run;
            // The linear path needs at least four pixels, with W changing by at most 2% of the
            // smaller end. W going from 1.0 to 1.015 qualifies, while 1.0 to 1.03 does not.
            if (run >= 4 && curW > 1e-12 && nextW > 1e-12 && Math.Abs(nextW - curW) <= 0.02 * Math.Min(curW, nextW)) {
                double invW = 1.0 / curW, invNextW = 1.0 / nextW;
                float uStart = (float)(curU * invW), vStart = (float)(curV * invW);
                double nextU = curU + du * run, nextV = curV + dv * run;
                float uEnd = (float)(nextU * invNextW), vEnd = (float)(nextV * invNextW);
                // Each run's end is recomputed exactly from nextU and nextW, so stepping error
                // never carries into the next run.
                float inc = 1f / run;
                float uStep = (uEnd - uStart) * inc, vStep = (vEnd - vStart) * inc;
                var r = dstRow + idx;
                // At full opacity with no swap, an opaque texel is stored directly and any other
                // texel blends with its own alpha.
                if (opacity255 == 255 && !swapRB) {
                    for (int i = 0; i < run; i++) {
                        uint texel = SampleBilinearPacked(srcBase, srcRowBytes, srcMaxX, srcMaxY, maxXF, maxYF, uStart, vStart);
                        if (texel != 0) {
                            uint sa = texel >> 24;
                            if (sa == 255) r[i] = texel;
                            else r[i] = SrcOverOpaqueCov(r[i], texel, sa);
                        }
                        uStart += uStep;
                        vStart += vStep;
                    }
                } else {
                    for (int i = 0; i < run; i++) {
                        uint texel = SampleBilinearPacked(srcBase, srcRowBytes, srcMaxX, srcMaxY, maxXF, maxYF, uStart, vStart);
                        if (texel != 0) {
                            if (swapRB) texel = SwapRB(texel);
                            BlendSrcOverPacked(r + i, texel, opacity255);
                        }
                        uStart += uStep;
                        vStart += vStep;
                    }
                }
                curU = nextU; curV = nextV; curW = nextW; idx += run;
                continue;
            }
            // Pixels are divided one by one for runs shorter than four or where W changes too
            // fast.
            uint* ptr = dstRow + idx;
            for (int i = 0; i < run; i++) {
                if (curW > 1e-12) {
                    double w = 1.0 / curW;
                    uint texel = SampleBilinearPacked(srcBase, srcRowBytes, srcMaxX, srcMaxY, maxXF, maxYF, (float)(curU * w), (float)(curV * w));
                    if (texel != 0) {
                        if (swapRB) texel = SwapRB(texel);
                        BlendSrcOverPacked(ptr + i, texel, opacity255);
                    }
                }
                curU += du;
                curV += dv;
                curW += dw;
            }
            idx += run;
        }
        curURef = curU;
        curVRef = curV;
        curWRef = curW;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe uint SampleBilinearPacked(
        byte* basePtr, int rowBytes, int maxX, int maxY,
        float maxXF, float maxYF, float u, float v) {
        // Pixel-centre sampling with 8-bit weights; coordinates beyond the image
        // clamp to the edge texel.
        float su = u - 0.5f, sv = v - 0.5f;
        int x0, x1;
        uint fx;
        // The negated test !(su > 0f) also sends NaN to the first texel. Example: su 3.25 gives
        // texels 3 and 4 with fx 64, so their weights are 192 and 64 out of 256.
        if (!(su > 0f)) { x0 = x1 = 0; fx = 0; }
        else if (su >= maxXF) { x0 = x1 = maxX; fx = 0; }
        else { x0 = (int)su; x1 = x0 + 1; fx = (uint)((su - x0) * 256f + 0.5f); }
        int y0, y1;
        uint fy;
        if (!(sv > 0f)) { y0 = y1 = 0; fy = 0; }
        else if (sv >= maxYF) { y0 = y1 = maxY; fy = 0; }
        else { y0 = (int)sv; y1 = y0 + 1; fy = (uint)((sv - y0) * 256f + 0.5f); }
        uint* row0 = (uint*)((byte*)basePtr + (long)y0 * rowBytes);
        uint* row1 = y0 == y1 ? row0 : (uint*)((byte*)basePtr + (long)y1 * rowBytes);
        uint p00 = row0[x0], p10 = row0[x1], p01 = row1[x0], p11 = row1[x1];
        // Four transparent texels give 0, which callers treat as nothing to blend.
        if ((p00 | p10 | p01 | p11) == 0) return 0;
        if (p00 == p10 && p00 == p01 && p00 == p11) return p00;
        uint w00 = 256 - fx, w10 = fx, w01 = 256 - fy;
        // The 0xFF00FF mask keeps bytes 0 and 2 in separate 16-bit lanes, and >> 8 does the same
        // for bytes 1 and 3. Weights sum to 256, so a lane peaks at 255*256 + 128 = 65408 and
        // never carries.
        uint bx0 = (p00 & 0xFF00FFu) * w00 + (p10 & 0xFF00FFu) * w10;
        uint s0 = (bx0 + 0x800080u) >> 8 & 0xFF00FFu;
        uint rx0 = (p00 >> 8 & 0xFF00FFu) * w00 + (p10 >> 8 & 0xFF00FFu) * w10;
        uint t0 = (rx0 + 0x800080u) >> 8 & 0xFF00FFu;
        uint bx1 = (p01 & 0xFF00FFu) * w00 + (p11 & 0xFF00FFu) * w10;
        uint s1 = (bx1 + 0x800080u) >> 8 & 0xFF00FFu;
        uint rx1 = (p01 >> 8 & 0xFF00FFu) * w00 + (p11 >> 8 & 0xFF00FFu) * w10;
        uint t1 = (rx1 + 0x800080u) >> 8 & 0xFF00FFu;
        // The vertical pass uses weights that also sum to 256, so the same bound holds.
        uint ry0 = s0 * w01 + s1 * fy + 0x800080u;
        uint br0 = ry0 >> 8 & 0xFF00FFu;
        uint ry8 = t0 * w01 + t1 * fy + 0x800080u;
        uint br8 = ry8 >> 8 & 0xFF00FFu;
        return br0 | (br8 << 8);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint SwapRB(uint px) =>
        (px & 0xFF00FF00u) | ((px & 0x00FF0000u) >> 16) | ((px & 0x000000FFu) << 16);

    /// <summary>
    /// Packed BGRA SWAR multiply of every byte of one pixel by a 0..255 factor with
    /// rounding, two channels at a time in 16-bit lanes. Each lane stays
    /// &lt;= 255*255+128 = 65153 &lt; 65536, so the multiply never carries across lanes.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Scale255(uint px, uint factor255) {
        uint lo = (px & 0x00FF00FFu) * factor255 + 0x00800080u;
        // The form (x + (x >> 8)) >> 8 divides by 255 with rounding: 255*255 + 128 = 65153 becomes
        // 255, and 128*255 + 128 = 32768 becomes 128.
        uint ll = lo + ((lo >> 8) & 0x00FF00FFu) >> 8 & 0x00FF00FFu;
        uint hi = ((px >> 8) & 0x00FF00FFu) * factor255 + 0x00800080u;
        uint hh = hi + ((hi >> 8) & 0x00FF00FFu) >> 8 & 0x00FF00FFu;
        return ll | (hh << 8);
    }

    /// <summary>
    /// Source-over of a premultiplied source with alpha <paramref name="sa"/>:
    /// src + dst * (255 - sa) / 255.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint SrcOverOpaqueCov(uint dst, uint src, uint sa) {
        uint ia = 255 - sa;
        // The source must be premultiplied, with each channel at most sa. The scaled destination
        // channel is then at most 255 - sa, so each byte sum stays within 255.
        return src + Scale255(dst, ia);
    }

    /// <summary>Blends a premultiplied packed BGRA source over the destination in
    /// place, after scaling it by a 0..255 coverage.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void BlendSrcOverPacked(uint* dstPtr, uint src, uint cov255) {
        // Coverage scales alpha as well as colour, so the source stays premultiplied.
        if (cov255 < 255) src = Scale255(src, cov255);
        uint sa = src >> 24;
        // A zero-alpha source with nonzero colour is added onto the unchanged destination.
        if (sa == 0) {
            if (src == 0) return;
            *dstPtr = SrcOverOpaqueCov(*dstPtr, src, 0);
        }
        else if (sa == 255) *dstPtr = src;
        else *dstPtr = SrcOverOpaqueCov(*dstPtr, src, sa);
    }

    private static unsafe Vector4 SampleBilinear(
        byte* basePtr, int rowBytes,
        int maxX, int maxY, bool bgra,
        float u, float v, float inv255) {
        // This float variant keeps fractional weights and scales the result by inv255. It returns
        // bytes 0,1,2,3 in order, or bytes 2,1,0,3 when bgra is set.
        float su = u - 0.5f;
        float sv = v - 0.5f;
        float x0f = MathF.Floor(su), y0f = MathF.Floor(sv);
        float fx = su - x0f, fy = sv - y0f;
        // NaN/infinite coordinates fall back to zero weights.
        if (!(fx >= 0f && fx <= 1f)) fx = 0f;
        if (!(fy >= 0f && fy <= 1f)) fy = 0f;

        // ClampTexel maps NaN and negative values to 0, and anything at or past max to max.
        int x0 = ClampTexel(x0f, maxX), x1 = ClampTexel(x0f + 1f, maxX);
        int y0 = ClampTexel(y0f, maxY), y1 = ClampTexel(y0f + 1f, maxY);

        var c00 = ReadTexel(basePtr, rowBytes, x0, y0);
        var c10 = ReadTexel(basePtr, rowBytes, x1, y0);
        var c01 = ReadTexel(basePtr, rowBytes, x0, y1);
        var c11 = ReadTexel(basePtr, rowBytes, x1, y1);

        var lo = c00 + (c10 - c00) * fx;
        var hi = c01 + (c11 - c01) * fx;
        var bgraResult = (lo + (hi - lo) * fy) * inv255;
        if (!bgra) return bgraResult;
        return new Vector4(bgraResult.Z, bgraResult.Y, bgraResult.X, bgraResult.W);
    }

    private static int ClampTexel(float v, int max) =>
        v > 0 ? (v >= max ? max : (int)v) : 0;

    private static unsafe Vector4 ReadTexel(byte* basePtr, int rowBytes, int x, int y) {
        // The row offset is computed in long so that y * rowBytes cannot overflow int.
        byte* p = basePtr + (long)y * rowBytes + x * 4;
        return new Vector4(p[0], p[1], p[2], p[3]);
    }

    private static bool TryInvert3x3(
        double a11, double a12, double a13,
        double a21, double a22, double a23,
        double a31, double a32, double a33,
        out double i11, out double i12, out double i13,
        out double i21, out double i22, out double i23,
        out double i31, out double i32, out double i33) {
        double c11 = a22 * a33 - a23 * a32;
        double c12 = -(a21 * a33 - a23 * a31);
        double c13 = a21 * a32 - a22 * a31;
        // The determinant comes from cofactor expansion along the first row, and the inverse is
        // the adjugate divided by it. On failure all outputs are zero.
        double det = a11 * c11 + a12 * c12 + a13 * c13;
        if (!double.IsFinite(det) || Math.Abs(det) <= 1e-18) {
            i11 = i12 = i13 = i21 = i22 = i23 = i31 = i32 = i33 = 0;
            return false;
        }
        double inv = 1.0 / det;
        i11 = c11 * inv; i12 = -(a12 * a33 - a13 * a32) * inv; i13 = (a12 * a23 - a13 * a22) * inv;
        i21 = c12 * inv; i22 = (a11 * a33 - a13 * a31) * inv; i23 = -(a11 * a23 - a13 * a21) * inv;
        i31 = c13 * inv; i32 = -(a11 * a32 - a12 * a31) * inv; i33 = (a11 * a22 - a12 * a21) * inv;
        return true;
    }

    /// <summary>
    /// The limit is ±2^24 = 16777216, which keeps later int arithmetic on bounds from overflowing;
    /// for example, maxX 1e30 becomes 16777216.
    /// </summary>
    private static int ClampToInt(double v) =>
        v <= -(1 << 24) ? -(1 << 24) : (v >= (1 << 24) ? (1 << 24) : (int)v);
}

/// <summary>
/// All contours share one point array. Contour i starts at _starts[i] and ends at the next start or
/// at PointCount.
/// </summary>
internal sealed class PolyList {
    private Vector2[] _points = new Vector2[64];
    private int[] _starts = new int[8];

    public int PointCount { get; private set; }
    public int ContourCount { get; private set; }
    public ReadOnlySpan<Vector2> Points => new(_points, 0, PointCount);

    /// <summary>
    /// The arrays are kept, so refilling does not reallocate.
    /// </summary>
    public void Clear() {
        PointCount = 0;
        ContourCount = 0;
    }

    public void BeginContour() {
        // Opening a contour while the current one is still empty reuses it, so repeated calls
        // leave no empty contours between others.
        if (ContourCount > 0 && _starts[ContourCount - 1] == PointCount) return;
        if (ContourCount == _starts.Length) Array.Resize(ref _starts, _starts.Length * 2);
        _starts[ContourCount++] = PointCount;
    }

    public void Add(Vector2 p) {
        // Adding a point when no contour is open opens one.
        if (ContourCount == 0) BeginContour();
        if (PointCount == _points.Length) Array.Resize(ref _points, _points.Length * 2);
        _points[PointCount++] = p;
    }

    public ReadOnlySpan<Vector2> Contour(int index) {
        // index must be below ContourCount.
        int start = _starts[index];
        int end = index + 1 < ContourCount ? _starts[index + 1] : PointCount;
        return new ReadOnlySpan<Vector2>(_points, start, end - start);
    }

    public void Transform(in Matrix3x2 m) {
        if (m.IsIdentity) return;
        for (int i = 0; i < PointCount; i++)
            _points[i] = Vector2.Transform(_points[i], m);
    }

    public void AppendFrom(PolyList other) {
        for (int c = 0; c < other.ContourCount; c++) {
            BeginContour();
            var contour = other.Contour(c);
            for (int i = 0; i < contour.Length; i++) Add(contour[i]);
        }
    }

    public void AppendFrom(PolyList other, Vector2 offset) {
        for (int c = 0; c < other.ContourCount; c++) {
            BeginContour();
            var contour = other.Contour(c);
            for (int i = 0; i < contour.Length; i++) Add(contour[i] + offset);
        }
    }

    public bool TryGetBounds(out float left, out float top, out float right, out float bottom) {
        // The starting extents are inverted so that the first point sets all four.
        left = top = float.MaxValue;
        right = bottom = float.MinValue;
        for (int i = 0; i < PointCount; i++) {
            var p = _points[i];
            // The negated test also rejects NaN. Any NaN or infinite point zeroes the outputs and
            // returns false.
            if (!(Math.Abs(p.X) <= float.MaxValue) || !(Math.Abs(p.Y) <= float.MaxValue)) {
                left = top = right = bottom = 0f;
                return false;
            }
            if (p.X < left) left = p.X;
            if (p.X > right) right = p.X;
            if (p.Y < top) top = p.Y;
            if (p.Y > bottom) bottom = p.Y;
        }
        // With no points this returns false, and the outputs keep their starting extents.
        return PointCount > 0;
    }
}
