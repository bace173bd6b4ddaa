using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;

using JalleDor.Graphics;
using JalleDor.Graphics.Commands;

namespace JalleDor.Render.Raster;

/// <summary>
/// Rasterizes a <see cref="BoxShadowCmd"/> to a coverage mask: the Gaussian blur of the shadow
/// geometry's coverage under the CTM, with the shape's own interior removed (outset) or masked to
/// the shape (inset), clipped to the caller's clip bounds.
/// </summary>
/// <remarks>One instance per engine; the result cache may be shared between instances.</remarks>
internal sealed partial class ShadowRasterizer
{
    /// <summary>Hard cap on the blur standard deviation, in device px.</summary>
    public const float MaxShadowSigma = 4096f;

    /// <summary>Work-size budget in pixels: larger extents take the low-resolution blur, and the
    /// nine-slice and canonical paths fall back above it.</summary>
    public const long MaxShadowWorkPixels = 4_000_000;

    /// <summary>Test-only override of <see cref="MaxShadowWorkPixels"/> for the current thread; null
    /// (the default) when unused.</summary>
    [ThreadStatic] internal static long? WorkPixelsOverride;

    private readonly Rasterizer _rasterizer;
    internal const int MaxCachedFloats = 4_194_304;
    private const int MaxCacheEntries = 64;
    private readonly MaskCache _cache;
    private const int MaxRetainedScratch = 1 << 18;
    private readonly PolyList _scratch = new();
    private readonly PathBuilder _boxScratch = new();
    private readonly PathBuilder _blurredScratch = new();
    private readonly ComplementSink _complement = new();

    /// <summary>Scratch coverage mask of the inset shape multiply, grown as needed and reused.</summary>
    private float[] _shape = [];

    public ShadowRasterizer(Rasterizer rasterizer, MaskCache? cache = null)
    {
        _rasterizer = rasterizer;
        _cache = cache ?? new MaskCache(MaxCachedFloats);
    }

    public void ClearCache() => _cache.Clear();

    /// <summary>Cache probes that found a retained mask since construction.</summary>
    internal long CacheHits { get; private set; }

    /// <summary>Floats the retained masks currently hold (globally bounded).</summary>
    internal int CachedFloats => _cache.CachedFloats;

    /// <summary>The result mask cache.</summary>
    internal MaskCache Cache => _cache;

    /// <summary>
    /// Probes the result cache for <paramref name="key"/>; on a hit counts it and returns the
    /// retained mask, on a miss the key is reserved until <see cref="Store"/> or
    /// <see cref="MaskCache.EndCompute"/>.
    /// </summary>
    private bool TryGetOrBeginCached(in CacheKey key, PixelRect outRect, out float[] mask, out PixelRect maskRect)
    {
        if (!_cache.TryGetOrBegin(key, outRect, out mask, out maskRect))
        {
            return false;
        }

        CacheHits++;
        return true;
    }

    private void Store(in CacheKey key, float[] mask, PixelRect maskRect, PixelRect outRect) =>
        _cache.Store(key, mask, maskRect, outRect);

    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>Whether the command's offsets, blur and spread are all finite. NaN fails every
    /// comparison, so non-finite parameters are refused here rather than propagated into the
    /// pixel bounds.</summary>
    public static bool HasFiniteParameters(in BoxShadowCmd c) =>
        IsFinite(c.OffsetX) && IsFinite(c.OffsetY) && IsFinite(c.Blur) && IsFinite(c.Spread);

    /// <summary>The blur σ in device px: <c>blur/2 * avgScale(ctm)</c>, floored at 0, capped at
    /// <see cref="MaxShadowSigma"/>. Every caller derives σ and the margin <c>ceil(3·σ)+1</c>
    /// through this one definition.</summary>
    public static float Sigma(in BoxShadowCmd c, in Matrix3x2 ctm) => Sigma(c, ctm, out _);

    /// <inheritdoc cref="Sigma(in BoxShadowCmd, in Matrix3x2)"/>
    /// <param name="clamped">Out: whether the requested σ exceeded <see cref="MaxShadowSigma"/>.</param>
    public static float Sigma(in BoxShadowCmd c, in Matrix3x2 ctm, out bool clamped)
    {
        float requested = (c.Blur * 0.5f) * ctm.AverageScale();
        if (!(requested >= 0f))
        {
            requested = 0f; // NaN from a corrupt ctm fails every comparison — refuse, don't propagate
        }

        clamped = requested > MaxShadowSigma;
        return MathF.Min(requested, MaxShadowSigma);
    }

    /// <summary>The note reported when the σ cap applied.</summary>
    public static string SigmaClampedMessage =>
        $"Box shadow blur limited to sigma {MaxShadowSigma} device px.";

    /// <summary>
    /// Shadow patch for one tile: the nine-slice form where it applies, otherwise the plain mask of
    /// <see cref="Compute"/>.
    /// </summary>
    public bool ComputePatch(in BoxShadowCmd c, in Matrix3x2 ctm, PixelRect clipBounds, PixelRect window,
        out ShadowPatch patch, Action<string>? degraded = null)
    {
        if (TryNineSlice(c, ctm, clipBounds, window, out patch, degraded, out bool handled))
        {
            return true;
        }

        if (handled) // decided by the nine-slice path; a retry would repeat the same outcome
        {
            return false;
        }

        if (!Compute(c, ctm, clipBounds, window, out float[] mask, out PixelRect maskRect, out PixelRect outRect,
                degraded))
        {
            patch = default;
            return false;
        }

        patch = new ShadowPatch(mask, maskRect, outRect);
        return true;
    }

    /// <summary>
    /// The shadow mask in device pixels plus its placement and in-clip shadow rect. Under a
    /// positive axis-aligned scale it takes the canonical, translation-relative path
    /// (<see cref="TryCanonical"/>); otherwise the mask is computed directly under the
    /// <see cref="MaxShadowWorkPixels"/> work budget.
    /// </summary>
    public bool Compute(in BoxShadowCmd c, in Matrix3x2 ctm, PixelRect clipBounds,
        PixelRect window, out float[] mask, out PixelRect maskRect, out PixelRect outRect,
        Action<string>? degraded = null)
    {
        if (TryCanonical(c, ctm, clipBounds, window, out mask, out maskRect, out outRect, degraded, out bool handled))
        {
            return true;
        }

        if (handled)
        {
            return false;
        }

        return ComputeCore(c, ctm, clipBounds, window, out mask, out maskRect, out outRect, degraded, false);
    }

    /// <summary>
    /// Nine-slice patch of an outset shadow under a positive axis-aligned scale: the mask of a
    /// smaller box is computed, and its flat interior column and row are stretched across the
    /// straight middle of the real box. <paramref name="handled"/> is set once the command is
    /// decided here, including when nothing falls inside the clip.
    /// </summary>
    private bool TryNineSlice(in BoxShadowCmd c, in Matrix3x2 ctm, PixelRect clipBounds, PixelRect window,
        out ShadowPatch patch, Action<string>? degraded, out bool handled)
    {
        patch = default;
        handled = false;
        if (clipBounds.IsEmpty || c.Inset != 0 || WorkPixelsOverride is not null || !HasFiniteParameters(c) ||
            ctm.M12 != 0f || ctm.M21 != 0f || !(ctm.M11 > 0f) || !(ctm.M22 > 0f))
        {
            return false;
        }

        Rect box = c.Shape.Rect;
        // A box with no positive width or height has no straight middle to stretch, so the direct
        // path handles it.
        if (!(box.Width > 0f) || !(box.Height > 0f))
        {
            return false;
        }

        RoundRect body = new(box.Offset(c.OffsetX, c.OffsetY),
            c.Shape.TopLeft, c.Shape.TopRight, c.Shape.BottomRight, c.Shape.BottomLeft);
        RoundRect box1 = c.Spread != 0f ? body.Inflate(c.Spread) : body;
        if (!(box1.Rect.Width > 0f) || !(box1.Rect.Height > 0f))
        {
            return false;
        }

        // The margin d is ceil(3σ)+1. For example σ = 5 gives d = 16 device px.
        float sigma = Sigma(c, ctm, out bool clamped);
        int d = (int)MathF.Ceiling(sigma * 3f) + 1;
        Rect boxBounds = box.TransformBounds(in ctm);
        Rect box1Bounds = box1.Rect.TransformBounds(in ctm);
        // The extra pixel beyond d covers the partial pixels that RoundOut adds at both edges.
        PixelRect globalMask = Inflate(PixelRect.RoundOut(box1Bounds), d + 1);
        PixelRect globalOut = globalMask.Intersect(clipBounds);
        if (globalOut.IsEmpty)
        {
            handled = true;
            return false;
        }

        // The relative form runs only within the work budget and below 1,000,000 device px of
        // translation. Otherwise the direct path with its low-resolution fallback takes the
        // command.
        if (globalMask.Width <= 0 || globalMask.Height <= 0 ||
            (long)globalMask.Width * globalMask.Height > MaxShadowWorkPixels ||
            MathF.Abs(ctm.M31) >= 1_000_000f || MathF.Abs(ctm.M32) >= 1_000_000f)
        {
            return false;
        }

        int factor = Blur.DownsampleFactor(sigma);
        int margin = Math.Max(d, Blur.Support(sigma, factor)) + factor;
        // The horizontal corner extent is taken from both the original shape and the spread box,
        // so the stretched column lies clear of the curved corners of both.
        float r11 = MathF.Max(MathF.Max(c.Shape.TopLeft.Width, c.Shape.BottomLeft.Width),
            MathF.Max(box1.TopLeft.Width, box1.BottomLeft.Width)) * ctm.M11;
        float r21 = MathF.Max(MathF.Max(c.Shape.TopRight.Width, c.Shape.BottomRight.Width),
            MathF.Max(box1.TopRight.Width, box1.BottomRight.Width)) * ctm.M11;
        float r12 = MathF.Max(MathF.Max(c.Shape.TopLeft.Height, c.Shape.TopRight.Height),
            MathF.Max(box1.TopLeft.Height, box1.TopRight.Height)) * ctm.M22;
        float r22 = MathF.Max(MathF.Max(c.Shape.BottomLeft.Height, c.Shape.BottomRight.Height),
            MathF.Max(box1.BottomLeft.Height, box1.BottomRight.Height)) * ctm.M22;
        // The stretch span [x0, x1) is the straight middle of both boxes, shrunk by the blur
        // margin plus 2 px. Every column in it then has the same blurred profile.
        int x0 = (int)MathF.Ceiling(MathF.Max(boxBounds.Left + r11, box1Bounds.Left + r11) + margin + 2f);
        int x1 = (int)MathF.Floor(MathF.Min(boxBounds.Right - r21, box1Bounds.Right - r21) - margin - 2f);
        int y0 = (int)MathF.Ceiling(MathF.Max(boxBounds.Top + r12, box1Bounds.Top + r12) + margin + 2f);
        int y1 = (int)MathF.Floor(MathF.Min(boxBounds.Bottom - r22, box1Bounds.Bottom - r22) - margin - 2f);
        // Subtracting the factor keeps the span clear of one downsample block, where
        // low-resolution upsampling could still vary along the row.
        int innerW = x1 - x0 - factor;
        int innerH = y1 - y0 - factor;
        int width = innerW > 0 ? innerW : 0;
        int height = innerH > 0 ? innerH : 0;
        // A stretch under 16 px in both directions saves too little, so the whole mask is computed
        // instead.
        if (width < 16 && height < 16)
        {
            return false;
        }

        // The unit box is the real box minus the stretched pixels, converted back to user units.
        // For example, width 1000 at M11 = 2 with width = 1500 gives bodyW = 500 device px and
        // unitW = 250.
        double bodyW = (double)box.Width * ctm.M11 - width;
        double bodyH = (double)box.Height * ctm.M22 - height;
        float unitW = (float)(bodyW / ctm.M11);
        float unitH = (float)(bodyH / ctm.M22);
        // A unit box of 1 user unit or less leaves no flat column or row to stretch.
        if (!(unitW > 1f) || !(unitH > 1f))
        {
            return false;
        }

        int baseX = globalMask.X;
        int baseY = globalMask.Y;
        BoxShadowCmd unit = c;
        unit.Shape = new RoundRect(new Rect(0f, 0f, unitW, unitH),
            c.Shape.TopLeft, c.Shape.TopRight, c.Shape.BottomRight, c.Shape.BottomLeft);
        Matrix3x2 unitCtm = ctm;
        // The unit box is drawn at the real box's device position relative to the integer origin
        // of globalMask. The result then moves back by an integer offset without resampling.
        unitCtm.M31 = ctm.M31 + (box.X * ctm.M11) - baseX;
        unitCtm.M32 = ctm.M32 + (box.Y * ctm.M22) - baseY;
        // The unit mask is the global mask with the stretched pixels removed. It is at least 1 px
        // per side.
        int unitW_i = Math.Max(1, globalMask.Width - width);
        int unitH_i = Math.Max(1, globalMask.Height - height);
        // The window spans the unit extent plus 2 px of slack on each side, so the canonical
        // bounds check does not fail on rounding at the edges.
        PixelRect unitWindow = new(-2, -2, unitW_i + 4, unitH_i + 4);
        if (!ComputeCore(unit, unitCtm, default, default, out float[] maskUnit,
                out PixelRect maskUnitRect, out PixelRect outUnitRect, null, true, unitWindow))
        {
            return false;
        }

        PixelRect maskRect = new(maskUnitRect.X + baseX, maskUnitRect.Y + baseY, maskUnitRect.Width,
            maskUnitRect.Height);
        // The stretch column and row must fall inside the computed unit mask, or there is nothing
        // to replicate.
        if (width > 0 &&
            (x0 < maskRect.X || x0 >= maskRect.Right))
        {
            return false;
        }

        if (height > 0 &&
            (y0 < maskRect.Y || y0 >= maskRect.Bottom))
        {
            return false;
        }

        // Once the unit mask exists the command is decided here. An empty out rect below is then
        // final and is not retried by Compute.
        handled = true;
        if (clamped && degraded is not null)
        {
            degraded(SigmaClampedMessage);
        }

        // The shadow extent is the unit's out rect widened by the stretched pixels.
        PixelRect globalOutUnion = new(outUnitRect.X + baseX, outUnitRect.Y + baseY,
            outUnitRect.Width + width, outUnitRect.Height + height);
        PixelRect outRect = globalOutUnion.Intersect(clipBounds);
        if (outRect.IsEmpty)
        {
            return false;
        }

        patch = new ShadowPatch(maskUnit, maskRect, outRect, x0, width, y0, height);
        return true;
    }

    /// <summary>The shared mask kernel. <paramref name="canonical"/> is set by the relative paths
    /// (<see cref="TryNineSlice"/>, <see cref="TryCanonical"/>): the whole shadow bounds then serve
    /// as window and clip, and they must lie inside <paramref name="canonicalBound"/>.</summary>
    private bool ComputeCore(in BoxShadowCmd c, in Matrix3x2 ctm, PixelRect clipBounds,
        PixelRect window, out float[] mask, out PixelRect maskRect, out PixelRect outRect,
        Action<string>? degraded, bool canonical, PixelRect canonicalBound = default)
    {
        // Every return path sets all three outs.
        mask = [];
        // Every return path must set all outs, so they are cleared before the early returns.
        outRect = maskRect = default;
        // The relative paths pass a default clip, because their clip is replaced by the shadow
        // bounds below.
        if ((!canonical && clipBounds.IsEmpty) || !HasFiniteParameters(c))
        {
            return false;
        }

        float sigma = Sigma(c, ctm, out bool clamped);
        if (clamped && degraded is not null)
        {
            degraded(SigmaClampedMessage);
        }

        int d = (int)MathF.Ceiling(sigma * 3f) + 1;
        RoundRect body = new(c.Shape.Rect.Offset(c.OffsetX, c.OffsetY),
            c.Shape.TopLeft, c.Shape.TopRight, c.Shape.BottomRight, c.Shape.BottomLeft);

        // Pooled path builds.
        VectorPath baseShape = _boxScratch.Clear().AddRoundRect(c.Shape).ToPathShared();
        bool inset = c.Inset != 0;
        VectorPath blurredShape;
        PixelRect bounds;
        if (!inset)
        {
            RoundRect geom = c.Spread != 0f ? body.Inflate(c.Spread) : body;
            blurredShape = _blurredScratch.Clear().AddRoundRect(geom).ToPathShared();
            bounds = Inflate(DeviceBounds(blurredShape, ctm), d);
        }
        else
        {
            RoundRect erode = body.Inflate(-c.Spread);
            blurredShape = _blurredScratch.Clear().AddRoundRect(erode).ToPathShared();
            // An inset shadow is multiplied by the shape's coverage, so nothing reaches past the
            // shape and no blur margin is needed.
            bounds = DeviceBounds(baseShape, ctm); // masked shape: device bounds, no blur margin
        }

        if (canonical)
        {
            // The whole shadow bounds replace the window and clip; they must fit the caller's bound.
            if (bounds.X < canonicalBound.X || bounds.Y < canonicalBound.Y ||
                bounds.Right > canonicalBound.Right || bounds.Bottom > canonicalBound.Bottom)
            {
                return false;
            }

            // In canonical mode the whole shadow is computed, so the mask does not depend on where
            // the caller's tiles fall and can be shared.
            window = bounds;
            clipBounds = bounds;
        }

        // The in-clip shadow rect, never the unclipped footprint.
        outRect = bounds.Intersect(clipBounds);
        if (outRect.IsEmpty)
        {
            return false;
        }

        // Work-size selection: over budget, the blur runs at reduced resolution.
        int factor = Blur.DownsampleFactor(sigma);
        int margin = Math.Max(d, Blur.Support(sigma, factor)) + factor;
        PixelRect workBounds = Inflate(bounds, margin);
        // The budget is tested against the extent that is actually rasterized: the work bounds
        // limited to the window plus margin.
        bool lowRes = LowResShadow(workBounds.Intersect(Inflate(window, margin + factor)), sigma,
            out int k);
        if (lowRes)
        {
            factor = k;
            // A larger factor widens the support, so the margin is recomputed with it.
            margin = Math.Max(d, Blur.Support(sigma, factor)) + factor;
        }

        // The key is exact over (shape, offset, blur, spread, inset, CTM, window, work budget), so
        // a hit returns the same mask a miss would compute.
        var key = new CacheKey(c, ctm, window, WorkPixelsOverride ?? MaxShadowWorkPixels);
        // On a miss the key stays reserved from here on, and every later exit either stores or
        // releases it.
        if (TryGetOrBeginCached(key, outRect, out mask, out maskRect))
        {
            return true;
        }

        bool stored = false;
        try
        {
            // The window is widened by the blur margin so coverage just outside it still blurs
            // into the visible pixels.
            PixelRect ext = Inflate(window, margin + factor);
            // The work rect is aligned to multiples of the factor, so it maps to a whole number of
            // low-resolution pixels. For example, X = -5 and Right = 13 with k = 4 become -8 and
            // 16.
            PixelRect work = AlignOut(Inflate(outRect, margin), factor);
            if (lowRes)
            {
                // Low-resolution path: coverage is rasterized, blurred at 1/k and upsampled
                // straight into the output rect.
                mask = BlurredLowRes(blurredShape, ctm, work, outRect, sigma, factor, inset, ext);
                // The low-resolution result is written only for the out rect. The full-resolution
                // path instead keeps the whole work rect as its mask.
                maskRect = outRect;
            }
            else
            {
                var field = Coverage(blurredShape, ctm, work, ext);
                if (inset)
                {
                    for (int i = 0; i < field.Length; i++)
                    {
                        field[i] = 1f - field[i]; // inset shadows blur the outside of the eroded shape
                    }
                }

                Blur.Gaussian(field, work.Width, work.Height, sigma, work.X, work.Y);
                mask = field;
                maskRect = work;
            }

            if (inset)
            {
                // The inset result keeps the blur only where the shape covers, using the reusable
                // scratch buffer.
                Kernels.Multiply(mask, Coverage(baseShape, ctm, maskRect, ext, scratch: true));
                // The scratch has already been consumed by the multiply, so dropping it here loses
                // nothing.
                if (_shape.Length > MaxRetainedScratch) // don't retain oversized scratch
                {
                    _shape = System.Array.Empty<float>();
                }
            }
            else
            {
                // The outset interior is erased by multiplying in place with 1 − coverage. Only
                // the shape's own coverage is removed, not the spread or offset geometry.
                _scratch.Clear();
                Flattener.FlattenToPolygons(baseShape, ctm, 0.05f, _scratch, CullRect.FromPixels(ext, 1f));
                // out = out * (1 - coverage) via the rasterizer's sink
                _rasterizer.Fill(_scratch, baseShape.FillRule, antiAlias: true, maskRect, ext, _complement.Reset(mask, maskRect));
            }

            Store(key, mask, maskRect, outRect);
            stored = true;
            return true;
        }
        finally
        {
            // Release the reservation on an abandoned compute so a waiting peer recomputes.
            if (!stored)
            {
                // This also runs when an exception escapes, so waiters for this key never block
                // forever.
                _cache.EndCompute(key);
            }
        }
    }

    /// <summary>
    /// The translation-relative form under a positive axis-aligned scale: the mask is computed for
    /// the box moved to the origin of its needed rect and placed back by an integer offset, so
    /// equal shadows at different positions share one cached mask. Needed rects that leave the
    /// window must also stay within the work budget and translation bound.
    /// </summary>
    private bool TryCanonical(in BoxShadowCmd c, in Matrix3x2 ctm, PixelRect clipBounds,
        PixelRect window, out float[] mask, out PixelRect maskRect, out PixelRect outRect,
        Action<string>? degraded, out bool handled)
    {
        mask = [];
        outRect = maskRect = default;
        handled = false;
        if (clipBounds.IsEmpty || !HasFiniteParameters(c))
        {
            return false;
        }

        if (ctm.M12 != 0f || ctm.M21 != 0f || !(ctm.M11 > 0f) || !(ctm.M22 > 0f))
        {
            return false;
        }

        // Need: the shadow's device rect grown by the margin ceil(3σ)+1 (outset) or the box (inset).
        int d = (int)MathF.Ceiling(Sigma(c, ctm, out bool clamped) * 3f) + 1;
        Rect box = c.Shape.Rect;
        PixelRect need;
        if (c.Inset == 0)
        {
            // The need rect is the offset, spread box grown by d + 1. This matches the outset
            // bounds that ComputeCore will check against it.
            Rect dilated = box.Offset(c.OffsetX, c.OffsetY).Inflate(c.Spread);
            need = Inflate(PixelRect.RoundOut(dilated.TransformBounds(in ctm)), d + 1);
        }
        else
        {
            // An inset mask never leaves the shape's device bounds. The extra pixel absorbs
            // rounding.
            need = Inflate(PixelRect.RoundOut(box.TransformBounds(in ctm)), 1); // inner ⊂ box
        }

        PixelRect needOut = need.Intersect(clipBounds);
        if (needOut.IsEmpty)
        {
            // Nothing of the shadow reaches the clip, so the command is final and the direct path
            // is skipped.
            handled = true;
            return false;
        }

        bool insideWindow = need.X >= window.X && need.Y >= window.Y && need.Right <= window.Right &&
            need.Bottom <= window.Bottom;

        // Outside the window the relative form is bounded by the work budget and the translation size.
        if (!insideWindow && (WorkPixelsOverride is not null || need.Width <= 0 || need.Height <= 0 ||
                (long)need.Width * need.Height > MaxShadowWorkPixels ||
                MathF.Abs(ctm.M31) >= 1_000_000f || MathF.Abs(ctm.M32) >= 1_000_000f))
        {
            return false;
        }

        var rel = c;
        rel.Shape = new RoundRect(new Rect(0f, 0f, box.Width, box.Height),
            c.Shape.TopLeft, c.Shape.TopRight, c.Shape.BottomRight, c.Shape.BottomLeft);
        var relCtm = ctm;
        // The box is moved to the device origin of the need rect. The mask then depends only on
        // the sub-pixel phase, so equal shadows at other integer positions hit the same cache
        // entry.
        relCtm.M31 = ctm.M31 + box.X * ctm.M11 - need.X;
        relCtm.M32 = ctm.M32 + box.Y * ctm.M22 - need.Y;

        // The window spans the need rect plus 2 px of slack on each side, which keeps the bounds
        // check in ComputeCore from failing on rounding.
        PixelRect relWindow = new(-2, -2, need.Width + 4, need.Height + 4);
        if (!ComputeCore(rel, relCtm, default, default, out float[] mrel, out PixelRect maskRel,
                out PixelRect outRel, null, true, relWindow))
        {
            return false;
        }

        // From here on the outcome is final, including an empty out rect after placement.
        handled = true;
        if (clamped && degraded is not null)
        {
            degraded(SigmaClampedMessage);
        }

        // Place the relative result back at the need origin.
        PixelRect placed = new(outRel.X + need.X, outRel.Y + need.Y, outRel.Width, outRel.Height);
        outRect = placed.Intersect(clipBounds);
        if (outRect.IsEmpty)
        {
            return false;
        }

        mask = mrel;
        // Placement back is a pure integer shift, so the cached mask array is returned shared, not
        // copied.
        maskRect = new PixelRect(maskRel.X + need.X, maskRel.Y + need.Y, maskRel.Width, maskRel.Height);
        return true;
    }

    /// <summary>Whether the work extent exceeds the budget so the blur runs at 1/k resolution
    /// (only when the σ-derived factor is at least 2). Over budget, k grows with the square root
    /// of the excess and is at least σ/8.</summary>
    private static bool LowResShadow(PixelRect extent, float sigma, out int k)
    {
        k = Blur.DownsampleFactor(sigma);
        long total = extent.IsEmpty ? 0L : (long)extent.Width * extent.Height;
        long cap = WorkPixelsOverride ?? MaxShadowWorkPixels;
        // Below a factor of 2 there is no reduced resolution to use, whatever the size.
        if (k < 2 || total <= cap)
        {
            return false;
        }

        // Keep the reduced extent inside the budget.
        if (cap > 0L)
        {
            // Growing k by the square root of the excess brings the reduced area under the cap.
            // For example, 16,000,000 px against a 4,000,000 cap gives k ≥ 2.
            k = Math.Max(k, (int)Math.Ceiling(Math.Sqrt((double)total / cap)));
        }

        // k also grows with σ. For example, σ = 40 gives k ≥ 5.
        k = Math.Max(k, (int)(sigma / 8f));
        return true;
    }

    /// <summary>The low-resolution blur: the path's coverage is rasterized at 1/k scale over the
    /// work rect, optionally inverted, box-blurred at σ/k and upsampled into
    /// <paramref name="outRect"/>.</summary>
    private float[] BlurredLowRes(VectorPath path, in Matrix3x2 ctm, PixelRect work,
        PixelRect outRect, float sigma, int k, bool invert, PixelRect window)
    {
        // The work rect is aligned to k, so these divisions are exact.
        PixelRect lowRect = new(FloorDiv(work.X, k), FloorDiv(work.Y, k), work.Width / k, work.Height / k);
        int lowW = lowRect.Width;
        int lowH = lowRect.Height;
        var low = new float[lowW * lowH];
        // The mask sink writes coverage from 0; the CTM is scaled by 1/k.
        Matrix3x2 scaled = ctm * Matrix3x2.CreateScale(1f / k);
        PixelRect lowWindow = PixelRect.FromLTRB(FloorDiv(window.X, k), FloorDiv(window.Y, k),
            CeilDiv(window.Right, k), CeilDiv(window.Bottom, k));
        _scratch.Clear();
        Flattener.FlattenToPolygons(path, scaled, 0.05f / k, _scratch, CullRect.FromPixels(lowWindow, 1f));
        _rasterizer.Fill(_scratch, path.FillRule, antiAlias: true, lowRect, lowWindow,
            new MaskSink(low, lowRect, null));
        if (invert)
        {
            for (int i = 0; i < low.Length; i++)
            {
                // An inset shadow blurs the outside of the eroded shape, as on the full-resolution
                // path.
                low[i] = 1f - low[i];
            }
        }

        Blur.BoxBlurLow(low, lowW, lowH, sigma / k);
        var outField = new float[outRect.Width * outRect.Height];
        Blur.UpsampleInto(low, lowW, lowH, k, lowRect.X, lowRect.Y,
            outRect.X, outRect.Y, outField, outRect.Width, outRect.Height);
        return outField;
    }

    /// <summary>Pixel bounds of the path's bounds transformed by the CTM, rounded out.</summary>
    private static PixelRect DeviceBounds(VectorPath path, in Matrix3x2 ctm)
        => PixelRect.RoundOut(path.Bounds.TransformBounds(in ctm));

    private static PixelRect Inflate(PixelRect r, int d) =>
        new(r.X - d, r.Y - d, r.Width + (2 * d), r.Height + (2 * d));

    private static PixelRect AlignOut(PixelRect r, int k) => k > 1
        ? PixelRect.FromLTRB(FloorDiv(r.X, k) * k, FloorDiv(r.Y, k) * k, CeilDiv(r.Right, k) * k, CeilDiv(r.Bottom, k) * k)
        : r;

    /// <summary>Division rounding toward negative infinity — the low-res map's alignment and window conversion.</summary>
    internal static int FloorDiv(int a, int b) => a < 0 ? -(int)(((long)-a + b - 1) / b) : a / b;
    /// <summary>
    /// CeilDiv rounds up, so CeilDiv(5, 4) = 2 and CeilDiv(-5, 4) = -1.
    /// </summary>
    private static int CeilDiv(int a, int b) => -FloorDiv(-a, b);

    private float[] Coverage(VectorPath path, in Matrix3x2 ctm, PixelRect rect, PixelRect window,
        bool scratch = false)
    {
        int pixels = rect.Width * rect.Height;
        float[] mask;
        if (!scratch)
        {
            mask = new float[pixels];
        }
        else
        {
            // The scratch buffer may be longer than this mask, and only the first `pixels` floats
            // are cleared and used.
            if (_shape.Length < pixels)
            {
                _shape = new float[pixels];
            }
            else
            {
                System.Array.Clear(_shape, 0, pixels);
            }

            mask = _shape;
        }

        _scratch.Clear();
        Flattener.FlattenToPolygons(path, ctm, 0.05f, _scratch, CullRect.FromPixels(window, 1f));
        _rasterizer.Fill(_scratch, path.FillRule, antiAlias: true, rect, window, new MaskSink(mask, rect, null));
        return mask;
    }

    /// <summary>Key of the shadow mask cache: the exact command floats (shape, offset, blur,
    /// spread, inset), the full CTM, the window and the work budget, compared without rounding.</summary>
    internal readonly partial struct CacheKey : IEquatable<CacheKey>
    {
        /// <summary>
        /// Fields are compared exactly, without rounding. A hit is then bit-identical to what a
        /// miss would compute.
        /// </summary>
        private readonly RoundRect _shape;
        private readonly float _offsetX;
        private readonly float _offsetY;
        private readonly float _blur;
        private readonly float _spread;
        private readonly int _inset;
        private readonly Matrix3x2 _ctm;
        private readonly PixelRect _window;
        private readonly long _workPixels;

        public CacheKey(in BoxShadowCmd c, in Matrix3x2 ctm, PixelRect window, long workPixels)
        {
            _shape = c.Shape;
            _offsetX = c.OffsetX;
            _offsetY = c.OffsetY;
            _blur = c.Blur;
            _spread = c.Spread;
            _inset = c.Inset;
            _ctm = ctm;
            _window = window;
            _workPixels = workPixels;
        }

        public override bool Equals(object? obj) => obj is CacheKey other && Equals(other);
    }

    /// <summary>
    /// Cache of completed shadow masks, shareable between rasterizers and threads. Bounded by a
    /// total float budget and an entry count with LRU eviction; a miss reserves its key so an
    /// identical concurrent request waits for the result instead of recomputing it.
    /// </summary>
    internal sealed class MaskCache
    {
        private readonly int _maxFloats;
        private readonly List<Entry> _entries = new();
        private readonly HashSet<CacheKey> _inFlight = new();
        private long _clock;
        private int _floats;

        /// <summary>
        /// A negative budget clamps to 0, after which no non-empty mask is ever retained.
        /// </summary>
        public MaskCache(int maxFloats = MaxCachedFloats) => _maxFloats = Math.Max(0, maxFloats);

        /// <summary>Floats the retained masks together hold (the global bound).</summary>
        public int CachedFloats
        {
            get
            {
                lock (_entries)
                {
                    return _floats;
                }
            }
        }

        /// <summary>
        /// Probes for a retained mask whose out rect covers <paramref name="outRect"/>; on a miss,
        /// reserves the key so a peer's identical concurrent request waits instead of recomputing.
        /// </summary>
        public bool TryGetOrBegin(in CacheKey key, PixelRect outRect, out float[] mask, out PixelRect maskRect)
        {
            lock (_entries)
            {
                while (true)
                {
                    // Store keeps at most one entry per key, so the first equal key is the only
                    // candidate.
                    foreach (var entry in _entries)
                    {
                        if (!entry.Key.Equals(key))
                        {
                            continue;
                        }

                        var er = entry.OutRect;
                        if (outRect.X < er.X || outRect.Y < er.Y || outRect.Right > er.Right ||
                            outRect.Bottom > er.Bottom)
                        {
                            // A retained mask for the same key that does not cover the requested
                            // rect counts as a miss, and the key is reserved for a fresh compute.
                            break; // interior containment only
                        }

                        entry.LastUsed = ++_clock;
                        mask = entry.Mask;
                        maskRect = entry.MaskRect;
                        return true;
                    }

                    // Only one thread reserves a key at a time. The others wait instead of
                    // computing the same mask.
                    if (_inFlight.Add(key))
                    {
                        break;
                    }

                    // Wait releases the lock while blocked. After Store or EndCompute pulses, the
                    // loop probes again before trying to reserve.
                    Monitor.Wait(_entries); // a peer computes this exact key; its release re-probes
                }
            }

            mask = [];
            maskRect = default;
            return false;
        }

        /// <summary>Releases a reservation whose compute was abandoned without storing.</summary>
        public void EndCompute(in CacheKey key)
        {
            lock (_entries)
            {
                if (_inFlight.Remove(key))
                {
                    Monitor.PulseAll(_entries);
                }
            }
        }

        /// <summary>
        /// Stores the mask under its key; replaces any superseded entry for the same key; drops
        /// entries (LRU) until the global budget admits it, never admitting one the budget could
        /// not hold alone; wakes every key-waiter.
        /// </summary>
        public void Store(in CacheKey key, float[] mask, PixelRect maskRect, PixelRect outRect)
        {
            lock (_entries)
            {
                // Any older entry for this key is superseded, which keeps the one-entry-per-key
                // rule that the probe relies on.
                for (int i = _entries.Count - 1; i >= 0; i--)
                {
                    if (_entries[i].Key.Equals(key))
                    {
                        Evict(i);
                    }
                }

                // A mask larger than the whole budget is not retained. Its reservation is still
                // released below, so waiters recompute.
                if (mask.Length <= _maxFloats)
                {
                    while (_entries.Count > 0 &&
                           (_floats + mask.Length > _maxFloats || _entries.Count >= MaxCacheEntries)) // small budget, simple LRU
                    {
                        int oldest = 0;
                        for (int i = 1; i < _entries.Count; i++)
                        {
                            if (_entries[i].LastUsed < _entries[oldest].LastUsed)
                            {
                                oldest = i;
                            }
                        }

                        Evict(oldest);
                    }

                    _entries.Add(new Entry
                    {
                        Key = key,
                        Mask = mask,
                        MaskRect = maskRect,
                        OutRect = outRect,
                        LastUsed = ++_clock
                    });
                    _floats += mask.Length;
                }

                if (_inFlight.Remove(key))
                {
                    Monitor.PulseAll(_entries);
                }
            }
        }

        /// <summary>
        /// Reservations in flight are kept, so their Store or EndCompute still wakes the waiters.
        /// </summary>
        public void Clear()
        {
            lock (_entries)
            {
                _entries.Clear();
                _floats = 0;
            }
        }

        /// <summary>
        /// The caller must hold the lock, because the float total and the list change together.
        /// </summary>
        private void Evict(int index)
        {
            _floats -= _entries[index].Mask.Length;
            _entries.RemoveAt(index);
        }

        private sealed class Entry
        {
            public CacheKey Key;
            public float[] Mask = [];
            public PixelRect MaskRect;
            public PixelRect OutRect;
            public long LastUsed;
        }
    }

    /// <summary>
    /// Multiplies the shadow mask in place by the complement of the shape coverage (erases the
    /// shape's interior).
    /// </summary>
    private sealed class ComplementSink : CoverageSink
    {
        private float[] _mask = [];
        private PixelRect _rect;

        public ComplementSink Reset(float[] mask, PixelRect rect)
        {
            _mask = mask;
            _rect = rect;
            return this;
        }

        /// <summary>
        /// Rows arrive in device coordinates, so they are offset into the mask by its rect origin.
        /// </summary>
        public override void Row(int y, int x, Span<float> coverage) =>
            Kernels.MultiplyByComplement(
                _mask.AsSpan((y - _rect.Y) * _rect.Width + (x - _rect.X), coverage.Length), coverage);
    }

    internal readonly struct ShadowPatch
    {
        public readonly float[] Mask;
        public readonly PixelRect MaskRect;
        public readonly PixelRect OutRect;
        public readonly int StretchX0;
        public readonly int ShrinkX;
        public readonly int StretchY0;
        public readonly int ShrinkY;

        public ShadowPatch(float[] mask, PixelRect maskRect, PixelRect outRect,
            int stretchX0 = 0, int shrinkX = 0, int stretchY0 = 0, int shrinkY = 0)
        {
            Mask = mask;
            MaskRect = maskRect;
            OutRect = outRect;
            StretchX0 = stretchX0;
            ShrinkX = shrinkX;
            StretchY0 = stretchY0;
            ShrinkY = shrinkY;
        }

        /// <summary>
        /// With no shrink on either axis the mask is plain and is used as stored.
        /// </summary>
        public bool IsNineSlice => ShrinkX > 0 || ShrinkY > 0;
    }
}
