using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Executes <see cref="FilterPlan"/> passes over premultiplied RGBA8 scratch
/// buffers that come from a pool reused across submissions.
/// </summary>
/// <remarks>
/// <para>
/// <b>Scratch is bounded.</b> Each pass reads its input image and writes its
/// output image once; intermediates go back to the pool after their last use.
/// The pool retains at most six buffers and 16 MiB, evicting on
/// <see cref="ReturnBuffer"/>.
/// </para>
/// <para>
/// <b>One definition of SrcOver.</b> <see cref="RunToRgbaBuffer"/> returns
/// the filtered surface raw and the caller blends exactly as for a picture
/// layer.
/// </para>
/// <para>
/// <b>Rounding.</b> Blur and drop-shadow taps are combined in float32 with one
/// final round-half-up per channel.
/// </para>
/// </remarks>
internal sealed class FilterExecutor
{
    private readonly List<FilterImage> _images = new();
    private readonly List<FilterPass> _passes = new();
    // Indexed by plan image. The buffers themselves come from a bounded pool
    // and are returned when the submission completes.
    private byte[][] _buffers = new byte[8][];
    private int[] _lastUse = new int[8];
    private readonly List<byte[]> _freeBuffers = new();
    private long _freeBufferBytes;
    private const long MaxPooledBytes = 16L * 1024 * 1024;

    private Vector4[] _rowA = Array.Empty<Vector4>(), _rowB = Array.Empty<Vector4>();
    private Vector4[][] _rows = null!;

    private const float K = 1f / 255f;

    /// <summary>
    /// Runs <paramref name="filter"/> over the capture and returns its output
    /// as a new <see cref="Bitmap"/> of <paramref name="source"/>'s format.
    /// </summary>
    /// <param name="filter">The element's effect, read from the bundle.</param>
    /// <param name="ctm">
    /// The live render context's matrix at the filter — what this rasterizer
    /// maps element coordinates with as it records.
    /// </param>
    /// <param name="source">
    /// Filter input. Must have exactly <c>LayerBounds(filter, ctm)
    /// ∩ limit</c> as its bounds — <paramref name="sourceRect"/> depends on it.
    /// </param>
    /// <param name="sourceRect">
    /// The capture's rectangle in device space. Pixels outside it read as
    /// transparent.
    /// </param>
    /// <param name="input">
    /// Desired output bounds as the caller computed them —
    /// <c>EffectBounds(filter, ctm, geometry, stroke ∩ clip, style)
    /// ∩ limit</c>. Need not lie inside <paramref name="sourceRect"/>.
    /// </param>
    /// <param name="limit">
    /// Required clip rectangle; the output never extends outside it.
    /// </param>
    /// <param name="degraded">
    /// Receives an Appendix C reason when a descriptor is degraded; see
    /// <see cref="FilterPlan.Build"/>.
    /// </param>
    /// <param name="work">
    /// Filter work accumulated by the caller this submission, matching
    /// <see cref="PlanCost"/>.
    /// </param>
    /// <param name="budget">
    /// Total work allowance for the submission. Pass <see langword="long.MaxValue"/>
    /// for unbudgeted callers.
    /// </param>
    /// <param name="resultRect">
    /// Receives the bounds computed while running the plan. Empty means the
    /// output is entirely transparent and <see langword="null"/> is returned.
    /// </param>
    /// <param name="outputDemand">
    /// The exact downstream pixels the caller can read, or <see langword="null"/>
    /// for the full clipped output. See <see cref="FilterPlan.Build"/>.
    /// </param>
    public Bitmap? Run(Filter filter, in Matrix3x2 ctm, Bitmap source, PixelRect sourceRect,
        PixelRect input, PixelRect limit, Action<string>? degraded, ref long work, long budget,
        out PixelRect resultRect, PixelRect? outputDemand = null)
    {
        byte[]? buf = RunToRgbaBuffer(filter, in ctm, source, sourceRect, input, limit, degraded,
            ref work, budget, out resultRect, outputDemand);
        if (buf == null) return null;
        // Store copies into the bitmap, so the pooled buffer can be returned even if Store throws.
        try { return Store(buf, resultRect, source.Format); }
        finally { ReturnBuffer(buf); }
    }

    /// <summary>
    /// Runs <paramref name="filter"/> over the capture and returns its output
    /// as a premultiplied RGBA8 buffer of the rectangle in
    /// <paramref name="resultRect"/>.
    /// </summary>
    /// <remarks>
    /// Same contract as <see cref="Run"/>, except that no
    /// <see cref="Bitmap"/> is allocated. The buffer holds
    /// <c>(resultRect.Width × resultRect.Height)</c> pixels row-major at
    /// <c>Width × 4</c> bytes/row in RGBA component order; the CPU path's
    /// <see cref="Store"/> swaps from it.
    /// </remarks>
    /// <param name="filter">The element's effect, read from the bundle.</param>
    /// <param name="ctm">Live render-context matrix at the filter.</param>
    /// <param name="source">
    /// Filter input. Must have exactly <c>LayerBounds(filter, ctm)
    /// ∩ limit</c> as its bounds — <paramref name="sourceRect"/> depends on it.
    /// </param>
    /// <param name="sourceRect">The capture's rectangle in device space; see
    /// <see cref="Run"/>.</param>
    /// <param name="input">Desired output bounds; see <see cref="Run"/>.</param>
    /// <param name="limit">
    /// Required clip rectangle; the buffer never extends outside it.
    /// </param>
    /// <param name="degraded">Receives an Appendix C reason when degraded.</param>
    /// <param name="work">Filter work accumulated by the caller this submission,
    /// matching <see cref="PlanCost"/>.</param>
    /// <param name="budget">Total work allowance for the submission. Pass
    /// <see langword="long.MaxValue"/> for unbudgeted callers.</param>
    /// <param name="resultRect">Receives the plan's computed bounds; the buffer
    /// holds <c>Width × Height</c> pixels of it. Empty means the result is fully
    /// transparent and <see langword="null"/> is returned.</param>
    /// <param name="outputDemand">See <see cref="Run"/>.</param>
    /// <returns>The rectangle's RGBA8 bytes, or <see langword="null"/> when the
    /// plan's computed rectangle is empty or <paramref name="work"/> would pass
    /// <paramref name="budget"/>.</returns>
    public byte[]? RunToRgbaBuffer(Filter filter, in Matrix3x2 ctm, Bitmap source, PixelRect sourceRect,
        PixelRect input, PixelRect limit, Action<string>? degraded, ref long work, long budget,
        out PixelRect resultRect, PixelRect? outputDemand = null)
    {
        resultRect = default;
        // This fills the reused _images and _passes lists and returns the index of the result
        // image. The output bounds are clipped to limit first.
        int final = FilterPlan.Build(filter, in ctm, input.Intersect(limit), limit, _images, _passes, degraded, outputDemand);
        // Pass cost is a function of image area and radius, knowable here.
        long cost = PlanCost();
        // The cost is added to work even when the plan is refused, so later calls this submission
        // see the overrun. The refusal returns null with resultRect left empty, the same as a
        // fully transparent result.
        if (work + cost > budget) { work += cost; return null; }
        work += cost;
        // Grow only for unusually long chains.
        if (_buffers.Length < _images.Count) Array.Resize(ref _buffers, _images.Count);
        if (_lastUse.Length < _images.Count) Array.Resize(ref _lastUse, _images.Count);
        // The lists and arrays are reused across calls, so stale last-use entries must be cleared
        // first.
        Array.Clear(_lastUse, 0, _images.Count);

        try
        {
            // Image 0 is always the loaded capture.
            PixelRect r = _images[0].Rect;
            _buffers[0] = Load(source, sourceRect, r);
            // The first sweep records, for each image, the index of the last pass that reads it. A
            // drop shadow reads two images.
            for (int i = 0; i < _passes.Count; i++)
            {
                FilterPass p = _passes[i];
                _lastUse[p.Input] = i;
                if (p.TryGetValue(out DropShadowPass sh)) _lastUse[sh.Input2] = i;
            }
            for (int i = 0; i < _passes.Count; i++)
            {
                FilterPass p = _passes[i];
                r = _images[p.Output].Rect;
                // No clear is needed because every pass kernel writes each output pixel. An empty
                // rectangle still gets a minimal buffer, so the slot and pool bookkeeping stay
                // uniform.
                byte[] output = RentRaw(r, false);
                if (!r.IsEmpty) Execute(in p, output, r);
                _buffers[p.Output] = output;
                // An input goes back to the pool right after the last pass that reads it. The
                // final image is kept because it becomes the result.
                if (_lastUse[p.Input] == i && p.Input != final) Return(p.Input);
                if (p.TryGetValue(out DropShadowPass shadow) && _lastUse[shadow.Input2] == i && shadow.Input2 != final)
                    Return(shadow.Input2);
            }
            r = _images[final].Rect;
            resultRect = r;
            if (r.IsEmpty) return null;
            byte[] result = _buffers[final];
            // The slot is cleared so the finally loop does not pool the buffer now owned by the
            // caller.
            _buffers[final] = null!;
            return result;
        }
        finally
        {
            // This runs on every exit, including exceptions and the empty-result path. It returns
            // each image buffer still held, but not the one handed to the caller.
            for (int i = 0; i < _images.Count; i++) Return(i);
        }
    }

    /// <summary>Returns a result buffer from <see cref="RunToRgbaBuffer"/> to the
    /// scratch pool.</summary>
    /// <param name="buffer">A buffer <see cref="RunToRgbaBuffer"/> returned.</param>
    public void ReturnBuffer(byte[] buffer)
    {
        if (buffer == null) return;
        if (buffer.Length > MaxPooledBytes) return;
        // Eviction starts with the most recently added buffer and stops once fewer than six remain
        // and the new one fits the byte cap. A buffer larger than the cap is never pooled.
        while (_freeBuffers.Count > 0 && (_freeBuffers.Count >= 6 || _freeBufferBytes + buffer.Length > MaxPooledBytes))
        {
            int last = _freeBuffers.Count - 1;
            _freeBufferBytes -= _freeBuffers[last].Length;
            _freeBuffers.RemoveAt(last);
        }
        _freeBuffers.Add(buffer);
        _freeBufferBytes += buffer.Length;
    }

    private long Area(int image) => (long)_images[image].Rect.Width * _images[image].Rect.Height;

    /// <summary>Processor-independent work for the executable filter passes.</summary>
    public long PlanCost()
    {
        long total = 0;
        foreach (FilterPass p in _passes)
        {
            long source = Area(p.Output);
            long taps;
            if (p.TryGetValue(out BlurXPass bx)) taps = 2 * bx.Radius + 1;
            else if (p.TryGetValue(out BlurYPass by)) taps = 2 * by.Radius + 1;
            else if (p.TryGetValue(out DownsamplePass d)) taps = (long)d.Scale * d.Scale;
            else if (p.TryGetValue(out UpsamplePass _)) taps = 4;
            else if (p.TryGetValue(out DropShadowPass _)) taps = 2;  // The shadow input is also read.
            else if (p.TryGetValue(out ColorMatrixPass _)) taps = 1;
            else throw new SwitchExpressionException(p);
            // The cost is output area × taps × 4 channels. For example, a radius-3 blur on a
            // 100×50 output costs 5000 × 7 × 4 = 140000.
            total += source * taps * 4;
        }
        return total;
    }

    // Freed buffers are rarely exactly the same size, so the smallest pooled
    // buffer that is at least as large is taken. Callers must use the returned
    // array's length as capacity and never as this rectangle's exact size.
    // Empty rectangles are permitted here and still get a minimal buffer.
    private byte[] RentRaw(PixelRect r, bool clear)
    {
        // Negative sizes count as zero, and the minimum is one pixel.
        int needed = Math.Max(4, Math.Max(0, r.Width) * Math.Max(0, r.Height) * 4);
        int free = -1;
        for (int i = 0; i < _freeBuffers.Count; i++)
        {
            int length = _freeBuffers[i].Length;
            // This picks the best fit, the smallest free buffer that is large enough.
            if (length >= needed && (free < 0 || length < _freeBuffers[free].Length)) free = i;
        }
        byte[] buf;
        if (free >= 0)
        {
            buf = _freeBuffers[free];
            _freeBuffers.RemoveAt(free);
            _freeBufferBytes -= buf.Length;
        }
        else
        {
            // New buffers are rounded up to whole 4 KiB. For example, a 10×10 rectangle needs 400
            // bytes and gets 4096, so other small sizes can reuse it.
            buf = new byte[(needed + 4095) & ~4095];
        }
        // Only the needed prefix is cleared, and bytes past it keep stale data.
        if (clear) Array.Clear(buf, 0, needed);
        return buf;
    }

    private void Return(int index)
    {
        if (index >= _buffers.Length) return;
        byte[]? buf = _buffers[index];
        if (buf == null) return;
        _buffers[index] = null!;
        ReturnBuffer(buf);
    }

    /// <summary>The source slice loader, striped over the parallel pool when it
    /// is big enough to pay for it. Source rows are only read.</summary>
    private byte[] Load(Bitmap source, PixelRect sourceRect, PixelRect rect)
    {
        PixelRect copy = rect.Intersect(sourceRect);
        // Fully-covered rects are overwritten by the copy below, so only the
        // uncovered border needs an explicit clear.
        byte[] buf = RentRaw(rect, !copy.Equals(rect));
        if (copy.IsEmpty) return buf;
        bool bgra = source.Format == PixelFormat.Bgra8888;
        // ox is the copy's column in the source, and dx is its column in the destination.
        // Destination rows are rect.Width pixels wide.
        int ox = copy.X - sourceRect.X, dx = copy.X - rect.X, width = copy.Width, rectW = rect.Width;
        int y0 = copy.Y, rows = copy.Height;

        void copyRows(int rStart, int rEnd)
        {
            for (int r = rStart; r < rEnd; r++)
            {
                int y = y0 + r;
                Span<byte> srcRow = source.GetRow(y - sourceRect.Y);
                Span<byte> dstRow = buf.AsSpan(((y - rect.Y) * rectW + dx) * 4, width * 4);
                Span<byte> srcSpan = srcRow.Slice(ox * 4, width * 4);
                if (!bgra) { srcSpan.CopyTo(dstRow); continue; }
                // BGRA→RGBA swaps bytes 0 and 2 of each pixel.
                ReadOnlySpan<uint> s = MemoryMarshal.Cast<byte, uint>(srcSpan);
                Span<uint> d = MemoryMarshal.Cast<byte, uint>(dstRow);
                for (int i = 0; i < width; i++)
                {
                    uint p = s[i];
                    d[i] = (p & 0xff00ff00u) | ((p & 0x00ff0000u) >> 16) | ((p & 0x000000ffu) << 16);
                }
            }
        }

        // Below ~64 Ki pixels the pool's fan-out costs more than it saves.
        if ((long)width * rows >= 64 * 1024 && rows >= 8)
        {
            // Each stripe gets at least four rows, and rows ≥ 8 guarantees at least two stripes.
            // The bounds s*rows/stripes cover every row exactly once; for example, 10 rows in 2
            // stripes gives [0,5) and [5,10).
            int stripes = Math.Min(Environment.ProcessorCount, rows / 4);
            Parallel.For(0, stripes, s => copyRows(s * rows / stripes, (s + 1) * rows / stripes));
        }
        else copyRows(0, rows);
        return buf;
    }

    private static Bitmap Store(byte[] buf, PixelRect rect, PixelFormat format)
    {
        Bitmap bmp = new(rect.Size, format);
        bool bgra = format == PixelFormat.Bgra8888;
        for (int y = 0; y < rect.Height; y++)
        {
            Span<byte> row = bmp.GetRow(y);
            // The buffer is read at a stride of rect.Width*4 even when the pooled array is longer.
            int src = y * rect.Width * 4;
            for (int x = 0; x < rect.Width; x++, src += 4)
            {
                int d = x * 4;
                if (bgra) { row[d] = buf[src + 2]; row[d + 1] = buf[src + 1]; row[d + 2] = buf[src]; row[d + 3] = buf[src + 3]; }
                else { row[d] = buf[src]; row[d + 1] = buf[src + 1]; row[d + 2] = buf[src + 2]; row[d + 3] = buf[src + 3]; }
            }
        }
        return bmp;
    }

    private void Execute(in FilterPass p, byte[] dst, PixelRect outRect)
    {
        PixelRect inRect = _images[p.Input].Rect;
        byte[] src = _buffers[p.Input];
        if (p.TryGetValue(out ColorMatrixPass m))
            ColorMatrix(src, inRect, dst, outRect, m.Matrix);
        else if (p.TryGetValue(out DownsamplePass d))
            Downsample(src, inRect, dst, outRect, d.Scale);
        else if (p.TryGetValue(out BlurXPass bx))
            BlurX(src, inRect, dst, outRect, bx.Sigma, bx.Radius);
        else if (p.TryGetValue(out BlurYPass by))
            BlurY(src, inRect, dst, outRect, by.Sigma, by.Radius);
        else if (p.TryGetValue(out UpsamplePass u))
            Upsample(src, inRect, dst, outRect, u.Scale);
        else if (p.TryGetValue(out DropShadowPass s))
            DropShadow(src, inRect, _buffers[s.Input2], _images[s.Input2].Rect,
                dst, outRect, s.Color, s.Dx, s.Dy);
    }

    private static Vector4[] Ensure(ref Vector4[] row, int n)
    {
        if (row.Length < n) row = new Vector4[Math.Max(n, Math.Max(256, row.Length * 2))];
        return row;
    }

    /// <summary>
    /// This fills n pixels starting at column x0, scaled to [0,1]. Rows and columns outside r read
    /// as transparent zeros.
    /// </summary>
    private static void LoadRow(byte[] buf, PixelRect r, int y, int x0, int n, Vector4[] dst)
    {
        Span<Vector4> d = dst.AsSpan(0, n);
        if ((uint)(y - r.Y) >= (uint)r.Height) { d.Clear(); return; }
        int lo = Math.Max(x0, r.X), hi = Math.Min(x0 + n, r.Right);
        if (hi <= lo) { d.Clear(); return; }
        d[..(lo - x0)].Clear();
        d[(hi - x0)..].Clear();
        int p = ((y - r.Y) * r.Width + (lo - r.X)) * 4;
        for (int i = lo - x0; i < hi - x0; i++, p += 4)
            dst[i] = new Vector4(buf[p] * K, buf[p + 1] * K, buf[p + 2] * K, buf[p + 3] * K);
    }

    private static void Write(byte[] buf, int o, in Vector4 v)
    {
        // The same round-half-up as every processor's 8-bit destination.
        buf[o] = ScalarKernels.ToByte(v.X);
        buf[o + 1] = ScalarKernels.ToByte(v.Y);
        buf[o + 2] = ScalarKernels.ToByte(v.Z);
        buf[o + 3] = ScalarKernels.ToByte(v.W);
    }

    // ---- Passes ------------------------------------------------------------

    // Taps outside the image read as transparent.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector4 Fetch(byte[] buf, int x, int y, int rx, int ry, int rw, int rh)
    {
        int cx = x - rx, cy = y - ry;
        // The unsigned compare rejects negative and too-large offsets in one test.
        if ((uint)cx >= (uint)rw || (uint)cy >= (uint)rh) return default;
        int p = (cy * rw + cx) * 4;
        // Unlike LoadRow, this returns channels on the 0–255 scale.
        return new Vector4(buf[p], buf[p + 1], buf[p + 2], buf[p + 3]);
    }

    internal static Vector4 ApplyMatrix(Vector4 c, float[] m)
    {
        float inA = c.W, inR = 0f, inG = 0f, inB = 0f;
        // A fully transparent input keeps straight colour at zero rather than dividing by zero.
        if (inA > 0f)
        {
            inR = c.X / inA;
            inG = c.Y / inA;
            inB = c.Z / inA;
        }

        // The matrix is 4×5 row-major. Each row's fifth entry is a constant offset, and the
        // results are premultiplied by the new alpha.
        float a = Clamp01(m[0] * inR + m[1] * inG + m[2] * inB + m[3] * inA + m[4]);
        float g = Clamp01(m[5] * inR + m[6] * inG + m[7] * inB + m[8] * inA + m[9]);
        float b = Clamp01(m[10] * inR + m[11] * inG + m[12] * inB + m[13] * inA + m[14]);
        float af = Clamp01(m[15] * inR + m[16] * inG + m[17] * inB + m[18] * inA + m[19]);
        return new Vector4(a * af, g * af, b * af, af);
    }

    /// <summary>
    /// Written with negated compares so NaN maps to 0.
    /// </summary>
    private static float Clamp01(float v) => !(v > 0f) ? 0f : !(v < 1f) ? 1f : v;

    private void ColorMatrix(byte[] src, PixelRect inRect, byte[] dst, PixelRect outRect, float[] m)
    {
        float m0 = m[0], m1 = m[1], m2 = m[2], m3 = m[3], m4 = m[4];
        float m5 = m[5], m6 = m[6], m7 = m[7], m8 = m[8], m9 = m[9];
        float m10 = m[10], m11 = m[11], m12 = m[12], m13 = m[13], m14 = m[14];
        float m15 = m[15], m16 = m[16], m17 = m[17], m18 = m[18], m19 = m[19];
        int outW = outRect.Width, outH = outRect.Height;
        int outX = outRect.X, outY = outRect.Y;
        int inX = inRect.X, inY = inRect.Y, inW = inRect.Width, inH = inRect.Height, inRight = inRect.Right;

        void rows(int rStart, int rEnd)
        {
            for (int r = rStart; r < rEnd; r++)
            {
                int y = outY + r;
                int o = r * outW * 4;
                // A row outside the input has all-zero inputs, so every pixel equals the clamped
                // offset column. That colour is computed once for the row.
                if ((uint)(y - inY) >= (uint)inH)
                {
                    float ba = Clamp01(m4);
                    float bg = Clamp01(m9);
                    float bb = Clamp01(m14);
                    float baf = Clamp01(m19);
                    byte ba8 = ScalarKernels.ToByte(ba * baf);
                    byte bg8 = ScalarKernels.ToByte(bg * baf);
                    byte bb8 = ScalarKernels.ToByte(bb * baf);
                    byte baf8 = ScalarKernels.ToByte(baf);
                    for (int x = 0; x < outW; x++)
                    {
                        dst[o] = ba8;
                        dst[o + 1] = bg8;
                        dst[o + 2] = bb8;
                        dst[o + 3] = baf8;
                        o += 4;
                    }
                    continue;
                }

                int rowBase = (y - inY) * inW * 4;
                for (int x = 0; x < outW; x++)
                {
                    int ix = outX + x;
                    float inR = 0f, inG = 0f, inB = 0f, inA = 0f;
                    if (ix >= inX && ix < inRight)
                    {
                        int p = rowBase + (ix - inX) * 4;
                        byte ia = src[p + 3];
                        if (ia != 0)
                        {
                            inA = ia * K;
                            // Dividing a premultiplied byte by its alpha byte gives straight
                            // colour in [0,1]. For example, 64 at alpha 128 gives 0.5.
                            float straight = 1f / ia;
                            inR = src[p] * straight;
                            inG = src[p + 1] * straight;
                            inB = src[p + 2] * straight;
                        }
                    }

                    float a = Clamp01(m0 * inR + m1 * inG + m2 * inB + m3 * inA + m4);
                    float g = Clamp01(m5 * inR + m6 * inG + m7 * inB + m8 * inA + m9);
                    float b = Clamp01(m10 * inR + m11 * inG + m12 * inB + m13 * inA + m14);
                    float af = Clamp01(m15 * inR + m16 * inG + m17 * inB + m18 * inA + m19);
                    dst[o] = ScalarKernels.ToByte(a * af);
                    dst[o + 1] = ScalarKernels.ToByte(g * af);
                    dst[o + 2] = ScalarKernels.ToByte(b * af);
                    dst[o + 3] = ScalarKernels.ToByte(af);
                    o += 4;
                }
            }
        }
        if ((long)outW * outH >= 32 * 1024 && outH >= 8)
        { int stripes = Math.Min(Environment.ProcessorCount, outH / 4); Parallel.For(0, stripes, s => rows(s * outH / stripes, (s + 1) * outH / stripes)); }
        else rows(0, outH);
    }

    private void Downsample(byte[] src, PixelRect inRect, byte[] dst, PixelRect outRect, int k)
    {
        int outW = outRect.Width, outH = outRect.Height;
        int outX = outRect.X, outY = outRect.Y;
        int inX = inRect.X, inY = inRect.Y, inW = inRect.Width, inH = inRect.Height, inRight = inRect.Right;
        // half gives round-half-up. For example, with k = 2 a sum of 5 becomes (5+2)/4 = 1.
        int kk = k * k, half = kk >> 1;

        void rows(int rStart, int rEnd)
        {
            for (int r = rStart; r < rEnd; r++)
            {
                // Output pixel Y averages source rows [Y*k, Y*k+k), which is the same block grid
                // for any rectangle.
                int srcTop = (outY + r) * k;
                int srcBottom = srcTop + k;
                int y0 = Math.Max(srcTop, inY), y1 = Math.Min(srcBottom, inY + inH);
                int o = r * outW * 4;
                if (y1 <= y0) { Array.Clear(dst, o, outW * 4); continue; }
                for (int x = 0; x < outW; x++)
                {
                    int srcLeft = (outX + x) * k;
                    int x0 = Math.Max(srcLeft, inX), x1 = Math.Min(srcLeft + k, inRight);
                    if (x1 <= x0) { dst[o] = 0; dst[o + 1] = 0; dst[o + 2] = 0; dst[o + 3] = 0; o += 4; continue; }

                    int r0 = 0, g0 = 0, b0 = 0, a0 = 0;
                    int p = (x0 - inX) * 4, span = x1 - x0;
                    for (int y = y0; y < y1; y++)
                    {
                        int s = (y - inY) * inW * 4 + p;
                        for (int t = 0; t < span; t++)
                        {
                            r0 += src[s];
                            g0 += src[s + 1];
                            b0 += src[s + 2];
                            a0 += src[s + 3];
                            s += 4;
                        }
                    }

                    // The sum is always divided by k², so block cells outside the input count as
                    // transparent.
                    dst[o] = (byte)((r0 + half) / kk);
                    dst[o + 1] = (byte)((g0 + half) / kk);
                    dst[o + 2] = (byte)((b0 + half) / kk);
                    dst[o + 3] = (byte)((a0 + half) / kk);
                    o += 4;
                }
            }
        }
        // The threshold counts source reads, not output pixels, since each output costs k² taps.
        if ((long)outW * outH * kk >= 64 * 1024 && outH >= 4)
        { int stripes = Math.Min(Environment.ProcessorCount, outH); Parallel.For(0, stripes, s => rows(s * outH / stripes, (s + 1) * outH / stripes)); }
        else rows(0, outH);
    }

    private void BlurX(byte[] src, PixelRect inRect, byte[] dst, PixelRect outRect,
        float sigma, int radius)
    {
        float[] wts = FilterPlan.Weights(sigma, radius, out float total);
        float invT = 1f / total;
        // The row spans radius extra pixels on each side, so every tap of every output pixel is
        // loaded once.
        int n = outRect.Width + 2 * radius;
        Vector4[] row = Ensure(ref _rowA, n);
        for (int y = outRect.Y; y < outRect.Bottom; y++)
        {
            LoadRow(src, inRect, y, outRect.X - radius, n, row);
            int o = (y - outRect.Y) * outRect.Width * 4;
            for (int x = 0; x < outRect.Width; x++)
            {
                Vector4 sum = Vector4.Zero;
                int center = x + radius;
                for (int k = radius; k >= 1; k--)
                    sum += wts[k] * (row[center - k] + row[center + k]);
                sum += wts[0] * row[center];
                Write(dst, o, sum * invT);
                o += 4;
            }
        }
    }

    private void BlurY(byte[] src, PixelRect inRect, byte[] dst, PixelRect outRect,
        float sigma, int radius)
    {
        float[] wts = FilterPlan.Weights(sigma, radius, out float total);
        float invT = 1f / total;
        int n = outRect.Width;
        int taps = 2 * radius + 1;
        // The _rows arrays form a ring of 2·radius+1 rows. Source row Y lives in slot (Y -
        // (outRect.Y - radius)) % taps, which is never negative.
        if (_rows == null || _rows.Length < taps) _rows = new Vector4[taps][];
        for (int i = 0; i < taps; i++)
            if (_rows[i] == null || _rows[i].Length < n) _rows[i] = new Vector4[Math.Max(n, 16)];

        // This preloads every row but the last of the first output row's window. The loop below
        // loads one new row per output row.
        for (int ky = 0; ky < taps - 1; ky++)
            LoadRow(src, inRect, outRect.Y - radius + ky, outRect.X, n, _rows[(outRect.Y - radius + ky - (outRect.Y - radius)) % taps]);

        for (int y = outRect.Y; y < outRect.Bottom; y++)
        {
            int incoming = y + radius;
            LoadRow(src, inRect, incoming, outRect.X, n, _rows[(incoming - (outRect.Y - radius)) % taps]);
            // center is the output row's offset. Its window is slots (center + j) % taps for j =
            // 0..2·radius. For example, with radius 2 and output row outY+3, the slots are 3, 4,
            // 0, 1, 2.
            int center = y - radius - (outRect.Y - radius);
            int o = (y - outRect.Y) * n * 4;
            for (int x = 0; x < n; x++)
            {
                Vector4 sum = Vector4.Zero;
                for (int k = radius; k >= 1; k--)
                    sum += wts[k] * (_rows[(center + radius - k) % taps][x] +
                                _rows[(center + radius + k) % taps][x]);
                sum += wts[0] * _rows[(center + radius) % taps][x];
                Write(dst, o, sum * invT);
                o += 4;
            }
        }
    }

    private void Upsample(byte[] src, PixelRect inRect, byte[] dst, PixelRect outRect, int k)
    {
        int outW = outRect.Width, outH = outRect.Height;
        int outX = outRect.X, outY = outRect.Y;
        int inX = inRect.X, inY = inRect.Y, inW = inRect.Width, inH = inRect.Height;
        float invK = 1f / k;

        void rows(int rStart, int rEnd)
        {
            for (int r = rStart; r < rEnd; r++)
            {
                // This maps pixel centres between grids. For example, with k = 2 and Y = 0, sy =
                // -0.25, so y0 = -1 and wy = 0.75, and row -1 reads as transparent.
                float sy = (outY + r + 0.5f) * invK - 0.5f;
                float fy = MathF.Floor(sy);
                int y0 = (int)fy;
                float wy = sy - fy;
                int o = r * outW * 4;
                bool interiorY = (uint)(y0 - inY) < (uint)inH && (uint)(y0 + 1 - inY) < (uint)inH;
                int row0 = (y0 - inY) * inW * 4, row1 = (y0 + 1 - inY) * inW * 4;

                for (int x = 0; x < outW; x++)
                {
                    float sx = (outX + x + 0.5f) * invK - 0.5f;
                    float fx = MathF.Floor(sx);
                    int x0 = (int)fx;
                    float wx = sx - fx;

                    // Taps outside the source read as transparent.
                    Vector4 t00, t10, t01, t11;
                    int cx = x0 - inX;
                    // cx < inW-1 keeps cx+1 inside the row, so the direct path needs no per-tap
                    // bounds checks. row0 and row1 are only used here.
                    if (interiorY && (uint)cx < (uint)(inW - 1))
                    {
                        int a = row0 + cx * 4, b = row1 + cx * 4;
                        t00 = new(src[a], src[a + 1], src[a + 2], src[a + 3]);
                        t10 = new(src[a + 4], src[a + 5], src[a + 6], src[a + 7]);
                        t01 = new(src[b], src[b + 1], src[b + 2], src[b + 3]);
                        t11 = new(src[b + 4], src[b + 5], src[b + 6], src[b + 7]);
                    }
                    else
                    {
                        t00 = Fetch(src, x0, y0, inX, inY, inW, inH);
                        t10 = Fetch(src, x0 + 1, y0, inX, inY, inW, inH);
                        t01 = Fetch(src, x0, y0 + 1, inX, inY, inW, inH);
                        t11 = Fetch(src, x0 + 1, y0 + 1, inX, inY, inW, inH);
                    }
                    Vector4 top = t00 + (t10 - t00) * wx;
                    Vector4 bottom = t01 + (t11 - t01) * wx;
                    Vector4 q = top + (bottom - top) * wy;
                    // Bilinear blends of non-negative values stay non-negative, so truncating
                    // after +0.5 rounds half up on the 0–255 scale.
                    dst[o] = (byte)(q.X + 0.5f);
                    dst[o + 1] = (byte)(q.Y + 0.5f);
                    dst[o + 2] = (byte)(q.Z + 0.5f);
                    dst[o + 3] = (byte)(q.W + 0.5f);
                    o += 4;
                }
            }
        }
        if ((long)outW * outH >= 32 * 1024 && outH >= 8)
        { int stripes = Math.Min(Environment.ProcessorCount, outH / 4); Parallel.For(0, stripes, s => rows(s * outH / stripes, (s + 1) * outH / stripes)); }
        else rows(0, outH);
    }

    private void DropShadow(byte[] src, PixelRect inRect, byte[] shadow, PixelRect shadowRect,
        byte[] dst, PixelRect outRect, Vector4 color, int dx, int dy)
    {
        int n = outRect.Width;
        // The scratch rows are instance fields, so the row-based passes BlurX, BlurY and
        // DropShadow run on one thread.
        Vector4[] a = Ensure(ref _rowA, n), b = Ensure(ref _rowB, n);
        for (int y = outRect.Y; y < outRect.Bottom; y++)
        {
            LoadRow(src, inRect, y, outRect.X, n, a);
            // The shadow input is read offset by (dx, dy), which moves the shadow by that amount.
            LoadRow(shadow, shadowRect, y - dy, outRect.X - dx, n, b);
            int o = (y - outRect.Y) * n * 4;
            for (int x = 0; x < n; x++)
            {
                Vector4 fg = a[x];
                // Only the shadow input's alpha is used. The shadow colour is scaled by the part
                // the foreground leaves uncovered and added under it.
                Vector4 sa = color * (b[x].W * (1f - fg.W));
                Write(dst, o, fg + sa);
                o += 4;
            }
        }
    }
}
