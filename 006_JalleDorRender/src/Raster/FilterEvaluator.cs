/*
 * Plans a filter chain as raster passes between numbered intermediate images. It also holds small
 * helpers for point lists and local-space culling. Build turns colour-matrix, blur and drop-shadow
 * operations into FilterPass values in execution order, and each pass writes a newly added
 * FilterImage whose index is its position in the images list. A blur becomes an optional
 * downsample, separable X and Y passes, and an upsample. DeviceOutset predicts how far those
 * passes can grow the source, PruneToDemand trims intermediates to what the requested output
 * reads, and Weights and WeightSum give Gaussian taps. Colour matrices come from a per-thread
 * pool, so one plan's matrix arrays are overwritten by the next Build on the same thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>One planned filter pass: the operation kind, its input and output image indices and
/// the kind's own parameters, stored without boxing.</summary>
[Union]
internal readonly struct FilterPass : IUnion
{
    /// <summary>
    /// Tag 0 is left for default(FilterPass), which HasValue reports as empty and Value maps to
    /// null.
    /// </summary>
    private const byte TagColorMatrix = 1;
    private const byte TagDownsample = 2;
    private const byte TagBlurX = 3;
    private const byte TagBlurY = 4;
    private const byte TagUpsample = 5;
    private const byte TagDropShadow = 6;

    /// <summary>
    /// Only the colour-matrix kind sets this. The reference is kept, so TryGetValue returns the
    /// same array, and writing into it, as fusion in Build does, changes the stored pass.
    /// </summary>
    private readonly float[]? _matrix;
    /// <summary>
    /// Holds the current kind's parameters in one overlapped block; only the fields written by the
    /// constructor matching _tag are meaningful.
    /// </summary>
    private readonly Payload _payload;
    private readonly int _input;
    private readonly int _output;
    private readonly byte _tag;

    public FilterPass(ColorMatrixPass pass)
    {
        _tag = TagColorMatrix;
        _input = pass.Input;
        _output = pass.Output;
        _matrix = pass.Matrix;
        _payload = default;
    }

    public FilterPass(DownsamplePass pass)
    {
        _tag = TagDownsample;
        _input = pass.Input;
        _output = pass.Output;
        _matrix = null;
        _payload = new Payload { Scale = pass.Scale };
    }

    public FilterPass(BlurXPass pass)
    {
        _tag = TagBlurX;
        _input = pass.Input;
        _output = pass.Output;
        _matrix = null;
        _payload = new Payload { Sigma = pass.Sigma, Radius = pass.Radius };
    }

    public FilterPass(BlurYPass pass)
    {
        _tag = TagBlurY;
        _input = pass.Input;
        _output = pass.Output;
        _matrix = null;
        _payload = new Payload { Sigma = pass.Sigma, Radius = pass.Radius };
    }

    public FilterPass(UpsamplePass pass)
    {
        _tag = TagUpsample;
        _input = pass.Input;
        _output = pass.Output;
        _matrix = null;
        _payload = new Payload { Scale = pass.Scale };
    }

    public FilterPass(DropShadowPass pass)
    {
        _tag = TagDropShadow;
        _input = pass.Input;
        _output = pass.Output;
        _matrix = null;
        _payload = new Payload { Color = pass.Color, Input2 = pass.Input2, Dx = pass.Dx, Dy = pass.Dy };
    }

    public int Input => _input;
    public int Output => _output;
    public bool HasValue => _tag != 0;

    /// <summary>
    /// Rebuilds the pass record from the stored fields and boxes it; the TryGetValue overloads give
    /// the same record without boxing.
    /// </summary>
    public object? Value => _tag switch
    {
        TagColorMatrix => new ColorMatrixPass(_input, _output, _matrix!),
        TagDownsample => new DownsamplePass(_input, _output, _payload.Scale),
        TagBlurX => new BlurXPass(_input, _output, _payload.Sigma, _payload.Radius),
        TagBlurY => new BlurYPass(_input, _output, _payload.Sigma, _payload.Radius),
        TagUpsample => new UpsamplePass(_input, _output, _payload.Scale),
        TagDropShadow => new DropShadowPass(_input, _payload.Input2, _output, _payload.Color, _payload.Dx, _payload.Dy),
        _ => null,
    };

    /// <summary>
    /// Each overload compares the tag with its own kind, rebuilds the record on a match, and
    /// otherwise returns false with a default value.
    /// </summary>
    public bool TryGetValue(out ColorMatrixPass value)
    {
        if (_tag == TagColorMatrix)
        {
            value = new ColorMatrixPass(_input, _output, _matrix!);
            return true;
        }
        value = default;
        return false;
    }

    public bool TryGetValue(out DownsamplePass value)
    {
        if (_tag == TagDownsample)
        {
            value = new DownsamplePass(_input, _output, _payload.Scale);
            return true;
        }
        value = default;
        return false;
    }

    public bool TryGetValue(out BlurXPass value)
    {
        if (_tag == TagBlurX)
        {
            value = new BlurXPass(_input, _output, _payload.Sigma, _payload.Radius);
            return true;
        }
        value = default;
        return false;
    }

    public bool TryGetValue(out BlurYPass value)
    {
        if (_tag == TagBlurY)
        {
            value = new BlurYPass(_input, _output, _payload.Sigma, _payload.Radius);
            return true;
        }
        value = default;
        return false;
    }

    public bool TryGetValue(out UpsamplePass value)
    {
        if (_tag == TagUpsample)
        {
            value = new UpsamplePass(_input, _output, _payload.Scale);
            return true;
        }
        value = default;
        return false;
    }

    public bool TryGetValue(out DropShadowPass value)
    {
        if (_tag == TagDropShadow)
        {
            value = new DropShadowPass(_input, _payload.Input2, _output, _payload.Color, _payload.Dx, _payload.Dy);
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// Scale and Sigma share bytes 0 to 3, Radius uses 4 to 7, and Color spans 0 to 15. Scale
    /// passes read Scale, blur passes read Sigma and Radius, and shadows read Color, Input2, Dx and
    /// Dy, so no kind reads two fields that overlap.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct Payload
    {
        [FieldOffset(0)] public int Scale;
        [FieldOffset(0)] public float Sigma;
        [FieldOffset(4)] public int Radius;
        [FieldOffset(0)] public Vector4 Color;
        [FieldOffset(16)] public int Input2;
        [FieldOffset(20)] public int Dx;
        [FieldOffset(24)] public int Dy;
    }
}

/// <summary>Turns a filter chain into device-space images and the passes between them.</summary>
internal static class FilterPlan
{
    /// <summary>
    /// MaxDirectSigma is the device sigma above which blurs downsample. MaxSigma is the clamp for
    /// device sigma. MaxOperations limits chain length and pool size. MaxOutsideReach serves here
    /// only as the stackalloc threshold in PruneToDemand.
    /// </summary>
    public const float MaxDirectSigma = 4f;
    public const float MaxSigma = 1024f;
    public const int MaxOperations = 32;
    public const int MaxOutsideReach = 256;

    /// <summary>
    /// One pool per thread, so concurrent Build calls on different threads never share matrix
    /// arrays.
    /// </summary>
    [ThreadStatic]
    private static float[]?[]? s_matrixPool;

    /// <summary>
    /// Sums, over the operations in order, how many device pixels the final image can extend past
    /// the source on each side, since each operation grows the previous one's output. Colour
    /// matrices add nothing, and every result is non-negative and saturates through Add.
    /// </summary>
    public static void DeviceOutset(Filter filter, in Matrix3x2 ctm,
                                    out int left, out int top, out int right, out int bottom)
    {
        left = top = right = bottom = 0;
        var ops = filter.Operations;
        int count = Math.Min(ops.Count, MaxOperations);
        for (int i = 0; i < count; i++)
        {
            switch (ops[i])
            {
                case ColorMatrixFilterOperation:
                    break;
                case BlurFilterOperation blur:
                {
                    DeviceSigma(blur.StdDeviationX, blur.StdDeviationY, in ctm, out float sx, out float sy, out _);
                    // Blur shares one downsample factor, taken from the larger sigma, across both axes.
                    int factor = DownsampleFactor(Math.Max(sx, sy));
                    // Example: sigma 10 gives factor 3 and Reach 36, while sigma 3 needs no
                    // downsampling and gives 9.
                    int rx = Reach(sx, factor), ry = Reach(sy, factor);
                    left = Add(left, rx);
                    right = Add(right, rx);
                    top = Add(top, ry);
                    bottom = Add(bottom, ry);
                    break;
                }
                case DropShadowFilterOperation shadow:
                {
                    DeviceSigma(shadow.StdDeviationX, shadow.StdDeviationY, in ctm, out float sx, out float sy, out _);
                    int factor = DownsampleFactor(Math.Max(sx, sy));
                    int rx = Reach(sx, factor), ry = Reach(sy, factor);
                    ShadowOffset(shadow.OffsetX, shadow.OffsetY, in ctm, out int dx, out int dy);
                    // A shadow moved right by dx reaches rx minus dx on the left and rx plus dx on
                    // the right. The floor of 0 holds because Build's output also keeps the
                    // unshifted input. Example: rx 36 and dx 50 give left 0 and right 86.
                    left = Add(left, Math.Max(0, rx - dx));
                    right = Add(right, Math.Max(0, rx + dx));
                    top = Add(top, Math.Max(0, ry - dy));
                    bottom = Add(bottom, Math.Max(0, ry + dy));
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Saturates the sum at 16777216; both operands are non-negative where this is called.
    /// </summary>
    private static int Add(int a, int b) => (int)Math.Min((long)a + b, 16777216L);

    /// <summary>
    /// Picks its own factor from sigma, then gives the same result as the two-argument overload.
    /// </summary>
    private static int Reach(float sigma)
    {
        if (!(sigma > 0f)) return 0;
        int factor = DownsampleFactor(sigma);
        int radius = (int)Math.Ceiling(3f * sigma / factor);
        return factor != 1 ? (radius + 2) * factor : radius;
    }

    /// <summary>
    /// The radius is ceil(3 sigma / factor) in downsampled pixels. When downsampled, two extra
    /// factors cover Blur's one-factor pad on upsample and the outward rounding of the downsampled
    /// rect. Example: sigma 10, factor 3 gives radius 10 and reach (10 + 2) * 3 = 36.
    /// </summary>
    private static int Reach(float sigma, int factor)
    {
        int radius = sigma > 0f ? (int)Math.Ceiling(3f * sigma / factor) : 0;
        return factor != 1 ? (radius + 2) * factor : radius;
    }

    /// <summary>
    /// Examples: sigma 4 gives 1, sigma 4.1 gives 2, sigma 10 gives 3, and the clamped maximum 1024
    /// gives 256.
    /// </summary>
    private static int DownsampleFactor(float sigma)
    {
        if (sigma <= MaxDirectSigma) return 1;
        return (int)Math.Min(256d, Math.Ceiling(sigma / MaxDirectSigma));
    }

    /// <summary>
    /// Scales each deviation by the length of the transformed X or Y axis vector, ignoring
    /// translation, so a pure rotation keeps sigma and a uniform scale of 2 doubles it. NaN becomes
    /// 0 and anything above MaxSigma, infinity included, becomes MaxSigma with clamped set.
    /// Negative values pass through and later count as no blur, because callers test for sigma &gt;
    /// 0.
    /// </summary>
    private static void DeviceSigma(float stdDevX, float stdDevY, in Matrix3x2 ctm,
                                    out float sx, out float sy, out bool clamped)
    {
        float scaleX = MathF.Sqrt(ctm.M11 * ctm.M11 + ctm.M12 * ctm.M12);
        float scaleY = MathF.Sqrt(ctm.M21 * ctm.M21 + ctm.M22 * ctm.M22);
        sx = stdDevX * scaleX;
        sy = stdDevY * scaleY;
        clamped = false;
        if (!(sx <= MaxSigma))
        {
            sx = float.IsNaN(sx) ? 0f : MaxSigma;
            clamped = true;
        }
        if (!(sy <= MaxSigma))
        {
            sy = float.IsNaN(sy) ? 0f : MaxSigma;
            clamped = true;
        }
    }

    /// <summary>
    /// Maps the offset as a direction through the linear part only, then rounds to whole device
    /// pixels.
    /// </summary>
    private static void ShadowOffset(float offsetX, float offsetY, in Matrix3x2 ctm, out int dx, out int dy)
    {
        float x = offsetX * ctm.M11 + offsetY * ctm.M21;
        float y = offsetX * ctm.M12 + offsetY * ctm.M22;
        dx = ClampInt(x);
        dy = ClampInt(y);
    }

    private static int ClampInt(float v)
    {
        if (float.IsNaN(v)) return 0;
        // Math.Round defaults to rounding halves to even, so 2.5 becomes 2 and 3.5 becomes 4;
        // results are clamped to plus or minus 16777216.
        return (int)Math.Max(-16777216d, Math.Min(16777216d, Math.Round((double)v)));
    }

    /// <summary>
    /// Returns true only if every colour matrix within the first MaxOperations keeps output alpha
    /// equal to input alpha. Blurs and shadows are skipped, any other operation type returns false,
    /// and an empty chain returns true.
    /// </summary>
    public static bool PreservesOpaqueAlpha(Filter filter)
    {
        var ops = filter.Operations;
        int count = Math.Min(ops.Count, MaxOperations);
        for (int i = 0; i < count; i++)
        {
            var op = ops[i];
            if (op is BlurFilterOperation || op is DropShadowFilterOperation) continue;
            if (op is not ColorMatrixFilterOperation cm) return false;
            var m = cm.Matrix;
            if (m.Count < 20) return false;
            // Elements 15 to 19 form the alpha row; only 0, 0, 0, 1, 0 passes input alpha through
            // unchanged.
            if (m[15] != 0f || m[16] != 0f || m[17] != 0f || m[18] != 1f || m[19] != 0f) return false;
        }
        return true;
    }

    /// <summary>
    /// poolIdx counts rentals within one Build, so rental i reuses slot i of this thread's pool.
    /// Past the pool's length a fresh array is returned and is not kept.
    /// </summary>
    private static float[] RentMatrix(ref int poolIdx)
    {
        var pool = s_matrixPool ??= new float[]?[MaxOperations];
        int index = poolIdx++;
        if (index < pool.Length) return pool[index] ??= new float[20];
        return new float[20];
    }

    /// <summary>
    /// The matrix is 4 by 5 and row-major: element 5 * row + col, with column 4 as the constant
    /// offset.
    /// </summary>
    private static bool IsIdentityMatrix(IReadOnlyList<float> m)
    {
        if (m.Count < 20) return false;
        return m[0] == 1f && m[1] == 0f && m[2] == 0f && m[3] == 0f && m[4] == 0f
            && m[5] == 0f && m[6] == 1f && m[7] == 0f && m[8] == 0f && m[9] == 0f
            && m[10] == 0f && m[11] == 0f && m[12] == 1f && m[13] == 0f && m[14] == 0f
            && m[15] == 0f && m[16] == 0f && m[17] == 0f && m[18] == 1f && m[19] == 0f;
    }

    /// <summary>Folds a pure per-channel scale (every diagonal at least 1, no offsets) into the
    /// previous colour matrix instead of adding a pass.</summary>
    private static bool TryFuseScaleColorMatrix(float[] prev, IReadOnlyList<float> next)
    {
        if (next.Count < 20) return false;
        // Diagonal entries for red, green, blue and alpha.
        float r = next[0], g = next[6], b = next[12], a = next[18];
        // The negated comparisons also reject NaN diagonals.
        if (!(r >= 1f) || !(g >= 1f) || !(b >= 1f) || !(a >= 1f)) return false;
        if (next[1] != 0f || next[2] != 0f || next[3] != 0f || next[4] != 0f || next[5] != 0f
         || next[7] != 0f || next[8] != 0f || next[9] != 0f || next[10] != 0f || next[11] != 0f
         || next[13] != 0f || next[14] != 0f || next[15] != 0f || next[16] != 0f || next[17] != 0f
         || next[19] != 0f)
            return false;
        // Scaling row c of prev, offset included, by next's diagonal c composes next after prev.
        // Example: red row 0.5, 0, 0, 0, 0.1 with red scale 2 becomes 1, 0, 0, 0, 0.2.
        for (int i = 0; i < 5; i++)
        {
            prev[i] *= r;
            prev[5 + i] *= g;
            prev[10 + i] *= b;
            prev[15 + i] *= a;
        }
        return true;
    }

    /// <summary>
    /// Returns the index of the final image; images[0] is always the source at scale 1. degraded
    /// receives a message for each truncation or sigma clamp, and passing outputDemand trims the
    /// images afterwards.
    /// </summary>
    public static int Build(Filter filter, in Matrix3x2 ctm, PixelRect source, PixelRect limit,
                            List<FilterImage> images, List<FilterPass> passes, Action<string>? degraded,
                            PixelRect? outputDemand = null)
    {
        images.Clear();
        passes.Clear();
        images.Add(new FilterImage(source, 1));
        int current = 0;
        int poolIdx = 0;
        var ops = filter.Operations;
        if (ops.Count > MaxOperations)
            degraded?.Invoke($"Filter chains longer than {MaxOperations} operations are truncated.");
        int count = Math.Min(ops.Count, MaxOperations);
        for (int i = 0; i < count; i++)
        {
            // Once the current image is empty, the remaining operations are dropped and that empty
            // image is returned.
            if (images[current].Rect.IsEmpty) break;
            switch (ops[i])
            {
                case ColorMatrixFilterOperation cm:
                {
                    // An identity matrix adds neither a pass nor an image.
                    if (IsIdentityMatrix(cm.Matrix)) break;
                    // Fusion applies only when the last pass is a colour matrix writing the
                    // current image. It edits that pass's array in place, so no new image is
                    // added.
                    if (passes.Count > 0 && passes[passes.Count - 1].TryGetValue(out ColorMatrixPass prev)
                        && prev.Output == current && TryFuseScaleColorMatrix(prev.Matrix, cm.Matrix))
                        break;
                    float[] matrix = RentMatrix(ref poolIdx);
                    // A pooled array can still hold an earlier plan's values, so it is cleared
                    // first; matrices shorter than 20 entries are zero-filled.
                    Array.Clear(matrix, 0, 20);
                    for (int j = 0; j < 20 && j < cm.Matrix.Count; j++) matrix[j] = cm.Matrix[j];
                    // Colour matrices work per pixel, so the output keeps the input rect.
                    int output = AddImage(images, images[current].Rect, 1);
                    passes.Add(new FilterPass(new ColorMatrixPass(current, output, matrix)));
                    current = output;
                    break;
                }
                case BlurFilterOperation blur:
                {
                    DeviceSigma(blur.StdDeviationX, blur.StdDeviationY, in ctm, out float sx, out float sy, out bool clamped);
                    if (clamped)
                        degraded?.Invoke($"Filter blur larger than {MaxSigma} device pixels was clamped.");
                    current = Blur(images, passes, current, sx, sy, limit);
                    break;
                }
                case DropShadowFilterOperation shadow:
                {
                    DeviceSigma(shadow.StdDeviationX, shadow.StdDeviationY, in ctm, out float sx, out float sy, out bool clamped);
                    if (clamped)
                        degraded?.Invoke($"Filter blur larger than {MaxSigma} device pixels was clamped.");
                    ShadowOffset(shadow.OffsetX, shadow.OffsetY, in ctm, out int dx, out int dy);
                    // If neither sigma is positive, Blur returns current and the shadow is built
                    // from the unblurred input.
                    int blurred = Blur(images, passes, current, sx, sy, limit);
                    var shifted = images[blurred].Rect;
                    shifted = new PixelRect(shifted.X + dx, shifted.Y + dy, shifted.Width, shifted.Height);
                    // The output covers both the input and the shifted shadow, clipped to limit.
                    var rect = images[current].Rect.Union(shifted).Intersect(limit);
                    var color = shadow.Color;
                    float alpha = Math.Max(0f, Math.Min(1f, color.A));
                    // The shadow colour is stored premultiplied: clamped RGB times alpha, with
                    // alpha itself as the fourth channel.
                    var premultiplied = new Vector4(Clamp01(color.R) * alpha, Clamp01(color.G) * alpha,
                                                    Clamp01(color.B) * alpha, alpha);
                    int output = AddImage(images, rect, 1);
                    passes.Add(new FilterPass(new DropShadowPass(current, blurred, output, premultiplied, dx, dy)));
                    current = output;
                    break;
                }
            }
        }
        if (outputDemand.HasValue && passes.Count > 0)
            PruneToDemand(images, passes, current, outputDemand.Value);
        return current;
    }

    /// <summary>Walks the passes backwards from the demanded output rect and shrinks every
    /// intermediate image to the part some later pass actually reads.</summary>
    private static void PruneToDemand(List<FilterImage> images, List<FilterPass> passes, int finalIndex, PixelRect demandRect)
    {
        int count = images.Count;
        // Stack storage for up to MaxOutsideReach images; larger plans use a heap array.
        Span<PixelRect> demand = count <= MaxOutsideReach ? stackalloc PixelRect[count] : new PixelRect[count];
        demand[finalIndex] = images[finalIndex].Rect.Intersect(demandRect);
        // Every pass output is a newly appended image that only later passes read. Walking the
        // passes backwards therefore collects all demand on an image before the pass that produces
        // it is visited.
        for (int i = passes.Count - 1; i >= 0; i--)
        {
            var pass = passes[i];
            // Demand is never allowed to exceed what the image holds.
            var need = demand[pass.Output].Intersect(images[pass.Output].Rect);
            demand[pass.Output] = need;
            if (need.IsEmpty) continue;

            // A downsample output pixel reads a scale-by-scale block; for example, need 2 to 5 at
            // scale 3 reads 6 to 15. Blur passes widen by their radius along one axis. Upsampling
            // maps back with outward division plus one low-resolution pixel on each side.
            if (pass.TryGetValue(out ColorMatrixPass _))
                AccumulateDemand(demand, pass.Input, need);
            else if (pass.TryGetValue(out DownsamplePass down))
                AccumulateDemand(demand, pass.Input, PixelRect.FromLTRB(need.X * down.Scale, need.Y * down.Scale,
                                                                        need.Right * down.Scale, need.Bottom * down.Scale));
            else if (pass.TryGetValue(out BlurXPass blurX))
                AccumulateDemand(demand, pass.Input, PixelRect.FromLTRB(need.X - blurX.Radius, need.Y,
                                                                        need.Right + blurX.Radius, need.Bottom));
            else if (pass.TryGetValue(out BlurYPass blurY))
                AccumulateDemand(demand, pass.Input, PixelRect.FromLTRB(need.X, need.Y - blurY.Radius,
                                                                        need.Right, need.Bottom + blurY.Radius));
            else if (pass.TryGetValue(out UpsamplePass up))
                AccumulateDemand(demand, pass.Input, PixelRect.FromLTRB(FloorDiv(need.X, up.Scale) - 1, FloorDiv(need.Y, up.Scale) - 1,
                                                                        CeilDiv(need.Right, up.Scale) + 1, CeilDiv(need.Bottom, up.Scale) + 1));
            else if (pass.TryGetValue(out DropShadowPass shadow))
            {
                // The shadow reads the input at the same pixels and the blurred image at the
                // pixels moved back by the offset.
                AccumulateDemand(demand, pass.Input, need);
                AccumulateDemand(demand, shadow.Input2, new PixelRect(need.X - shadow.Dx, need.Y - shadow.Dy, need.Width, need.Height));
            }
        }
        // Starting at 1 leaves the source rect unchanged. Intermediates with no demand keep their
        // rect, while the final image is set even when the result is empty.
        for (int i = 1; i < count; i++)
        {
            var rect = images[i].Rect.Intersect(demand[i]);
            if (!rect.IsEmpty || i == finalIndex)
                images[i] = new FilterImage(rect, images[i].Scale);
        }
    }

    /// <summary>
    /// Unions each new request into the image's demand and ignores empty requests.
    /// </summary>
    private static void AccumulateDemand(Span<PixelRect> demand, int index, PixelRect req)
    {
        if (req.IsEmpty) return;
        demand[index] = demand[index].IsEmpty ? req : demand[index].Union(req);
    }

    private static float Clamp01(float v)
    {
        if (float.IsNaN(v) || v < 0f) return 0f;
        return v > 1f ? 1f : v;
    }

    private static int AddImage(List<FilterImage> images, PixelRect rect, int scale)
    {
        images.Add(new FilterImage(rect, scale));
        return images.Count - 1;
    }

    /// <summary>
    /// Appends the passes for one separable blur and returns the index of the blurred image, which
    /// is the input itself when neither sigma is positive.
    /// </summary>
    private static int Blur(List<FilterImage> images, List<FilterPass> passes, int input, float sx, float sy, PixelRect limit)
    {
        // NaN, zero and negative sigmas all fail the > 0 test.
        if (!(sx > 0f) && !(sy > 0f)) return input;
        int factor = DownsampleFactor(Math.Max(sx, sy));
        var inputRect = images[input].Rect;
        int current = input;
        // The limit in downsampled pixels is rounded outward so that clipping never cuts pixels
        // that overlap it.
        var scaledLimit = factor == 1
            ? limit
            : PixelRect.FromLTRB(FloorDiv(limit.X, factor), FloorDiv(limit.Y, factor),
                                 CeilDiv(limit.Right, factor), CeilDiv(limit.Bottom, factor));
        if (factor > 1)
        {
            // Example: factor 3 and X 0 to 100 become 0 to 34, because 100 / 3 rounds up.
            var down = PixelRect.FromLTRB(FloorDiv(inputRect.X, factor), FloorDiv(inputRect.Y, factor),
                                          CeilDiv(inputRect.Right, factor), CeilDiv(inputRect.Bottom, factor));
            int output = AddImage(images, down, factor);
            passes.Add(new FilterPass(new DownsamplePass(current, output, factor)));
            current = output;
        }
        // Sigmas are converted into downsampled pixels; an axis whose sigma is not positive gets
        // no pass.
        float sigmaX = sx / factor;
        float sigmaY = sy / factor;
        if (sigmaX > 0f)
        {
            // Taps reach ceil(3 sigma) pixels; for example, sigma 3.34 gives radius 11, and the
            // widened rect is clipped to the scaled limit.
            int radius = (int)Math.Ceiling(3f * sigmaX);
            var rect = images[current].Rect;
            rect = PixelRect.FromLTRB(rect.X - radius, rect.Y, rect.Right + radius, rect.Bottom).Intersect(scaledLimit);
            int output = AddImage(images, rect, factor);
            passes.Add(new FilterPass(new BlurXPass(current, output, sigmaX, radius)));
            current = output;
        }
        if (sigmaY > 0f)
        {
            int radius = (int)Math.Ceiling(3f * sigmaY);
            var rect = images[current].Rect;
            rect = PixelRect.FromLTRB(rect.X, rect.Y - radius, rect.Right, rect.Bottom + radius).Intersect(scaledLimit);
            int output = AddImage(images, rect, factor);
            passes.Add(new FilterPass(new BlurYPass(current, output, sigmaY, radius)));
            current = output;
        }
        if (factor > 1)
        {
            var rect = images[current].Rect;
            // Scales back to device pixels with one factor of padding on each side, clipped to the
            // unscaled limit.
            var up = PixelRect.FromLTRB(rect.X * factor - factor, rect.Y * factor - factor,
                                        rect.Right * factor + factor, rect.Bottom * factor + factor).Intersect(limit);
            int output = AddImage(images, up, 1);
            passes.Add(new FilterPass(new UpsamplePass(current, output, factor)));
            current = output;
        }
        return current;
    }

    /// <summary>
    /// Both require b &gt; 0 and round toward negative or positive infinity. Examples: FloorDiv(-7,
    /// 3) is -3 and CeilDiv(-7, 3) is -2, while 7 gives 2 and 3.
    /// </summary>
    internal static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

    internal static int CeilDiv(int a, int b) => a < 0 ? -(-a / b) : (a + b - 1) / b;

    /// <summary>
    /// Returns the unnormalised Gaussian weight total over -radius to radius, where the centre
    /// weight is 1; sigma must be positive. Terms are added from the outermost tap inward, in the
    /// same order as Weights, so both return the same float sum.
    /// </summary>
    public static float WeightSum(float sigma, int radius)
    {
        float k = 1f / (2f * sigma * sigma);
        float sum = 0f;
        for (int i = radius; i >= 1; i--)
            sum += 2f * MathF.Exp(-i * i * k);
        return sum + 1f;
    }

    /// <summary>
    /// Returns the one-sided taps, index 0 being the centre, with sum covering both sides; divide
    /// each tap by sum to normalise.
    /// </summary>
    public static float[] Weights(float sigma, int radius, out float sum)
    {
        var weights = new float[radius + 1];
        float k = 1f / (2f * sigma * sigma);
        sum = 0f;
        for (int i = 0; i <= radius; i++)
            weights[i] = MathF.Exp(-i * i * k);
        for (int i = radius; i >= 1; i--)
            sum += 2f * weights[i];
        sum += weights[0];
        return weights;
    }
}

/// <summary>
/// A list of points plus a flag telling whether the line closes back to its first point.
/// </summary>
internal sealed class Polyline
{
    public bool Closed;
    public readonly List<Vector2> Points = new();
}

/// <summary>
/// Polylines handed out by Rent stay valid until Clear. After Clear the same objects are handed out
/// again in order, with their points emptied.
/// </summary>
internal sealed class PolylinePool : IReadOnlyList<Polyline>
{
    private readonly List<Polyline> _all = new();
    private int _count;

    public int Count => _count;
    /// <summary>
    /// Valid only for indexes below Count; higher slots hold polylines from before the last Clear.
    /// </summary>
    public Polyline this[int index] => _all[index];

    /// <summary>Forget the previous bake's polylines without dropping their arrays. Keeping
    /// the pool alive on the cached entry means the next bake's flattening writes into arrays
    /// already at size instead of growing a fresh List per subpath per re-bake.</summary>
    public void Clear() => _count = 0;

    /// <summary>
    /// Allocates only when every pooled polyline is in use. Otherwise it reuses the next one,
    /// emptying Points without shrinking its capacity.
    /// </summary>
    public Polyline Rent()
    {
        if (_count == _all.Count) _all.Add(new());
        var p = _all[_count++];
        p.Points.Clear();
        p.Closed = false;
        return p;
    }

    /// <summary>
    /// Yields only the rented polylines, in the order they were rented.
    /// </summary>
    public IEnumerator<Polyline> GetEnumerator()
    {
        for (int i = 0; i < _count; i++) yield return _all[i];
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// An axis-aligned bounds rect in float coordinates; its edges count as inside.
/// </summary>
internal readonly struct CullRect(float left, float top, float right, float bottom)
{
    public readonly float Left = left, Top = top, Right = right, Bottom = bottom;

    /// <summary>
    /// Grows the pixel rect by margin on each side.
    /// </summary>
    public static CullRect FromPixels(PixelRect r, float margin)
        => new(r.X - margin, r.Y - margin, r.Right + margin, r.Bottom + margin);

    /// <summary>The device rect mapped back through the inverse transform into local space,
    /// outset by the local margin plus one device pixel at the transform's largest scale.</summary>
    public static CullRect? FromDevice(PixelRect device, in Matrix3x2 ctm, float localMargin)
    {
        // A singular transform has no inverse, so no cull rect is given.
        if (!Matrix3x2.Invert(ctm, out var inv))
            return null;
        // All four corners are mapped because rotation or skew can make any of them the extreme
        // one.
        var q1 = Vector2.Transform(new Vector2(device.X, device.Y), inv);
        var q2 = Vector2.Transform(new Vector2(device.Right, device.Y), inv);
        var q3 = Vector2.Transform(new Vector2(device.X, device.Bottom), inv);
        var q4 = Vector2.Transform(new Vector2(device.Right, device.Bottom), inv);

        // One device pixel expressed in local units; the 1e-6 floor keeps a zero scale from
        // dividing by zero.
        float local = localMargin + 1f / MathF.Max(ctm.MaxScale(), 1e-6f);
        float ex1 = MathF.Min(MathF.Min(q1.X, q2.X), MathF.Min(q3.X, q4.X)) - local;
        float ey1 = MathF.Min(MathF.Min(q1.Y, q2.Y), MathF.Min(q3.Y, q4.Y)) - local;
        float ex2 = MathF.Max(MathF.Max(q1.X, q2.X), MathF.Max(q3.X, q4.X)) + local;
        float ey2 = MathF.Max(MathF.Max(q1.Y, q2.Y), MathF.Max(q3.Y, q4.Y)) + local;

        // Degenerate quads (extreme transforms can drive a coordinate NaN or infinite)
        // yield no cull rect.
        if (!(ex1 <= ex2) || !(ey1 <= ey2) || float.IsInfinity(ex1) || float.IsInfinity(ex2)
         || float.IsInfinity(ey1) || float.IsInfinity(ey2))
            return null;
        return new CullRect(ex1, ey1, ex2, ey2);
    }

    public bool Contains(Vector2 p)
        => p.X >= Left && p.X <= Right && p.Y >= Top && p.Y <= Bottom;

    /// <summary>
    /// True only when all four points lie beyond the same edge, so a shape crossing a corner region
    /// can return false while still lying outside.
    /// </summary>
    public bool Excludes(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        => a.X < Left && b.X < Left && c.X < Left && d.X < Left
        || a.X > Right && b.X > Right && c.X > Right && d.X > Right
        || a.Y < Top && b.Y < Top && c.Y < Top && d.Y < Top
        || a.Y > Bottom && b.Y > Bottom && c.Y > Bottom && d.Y > Bottom;
}
