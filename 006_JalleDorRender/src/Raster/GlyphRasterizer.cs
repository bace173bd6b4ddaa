using System;
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;

namespace JalleDor.Render.Raster;

/// <summary>
/// Rasterises glyph outlines via the existing flatten/fill pipeline into
/// small coverage masks. One instance per
/// <see cref="GraphicsDevice"/>: the outline buffers and coverage scratch are reused
/// across glyphs.
/// </summary>
/// <remarks>
/// The mask is rasterised without the active clip, so it is clip-independent; the clip
/// applies when the mask is blended.
/// </remarks>
internal sealed class GlyphRasterizer
{
    /// <summary>
    /// Largest device glyph size at which the atlas path is used. Larger glyphs
    /// take the direct path.
    /// </summary>
    public const float MaxCachedGlyphSize = 128f;

    /// <summary>Upper bound on a rendered mask (64 KB), bounding the worst-case work per glyph.</summary>
    public const int MaxGlyphMaskPixels = 256 * 256;

    // Bold smear offsets, in multiples of the synthetic bold extent.
    private static readonly Vector2[] BoldOffsets =
    {
        new(1f, 0f), new(0.5f, -0.5f), new(0.5f, 0.5f),
    };

    private readonly Rasterizer _rasterizer;
    private readonly PolyList _poly = new();
    private readonly PolyList _scratch = new();
    private float[] _coverage = new float[256];

    public GlyphRasterizer(Rasterizer rasterizer) => _rasterizer = rasterizer;

    /// <summary>The CTM-derived, run-wide part of the planning: cacheable scale and
    /// present mask bits, the synthesis margins, and the conservative device-space
    /// cull extent in placement space. Returns false for transforms the atlas path
    /// refuses (non-uniform, rotated, mirrored, or over-sized glyphs).</summary>
    public static bool TryPlan(
        GlyphRun run,
        in Matrix3x2 ctm,
        bool antiAlias,
        out GlyphRunPlan plan,
        out bool visible)
    {
        plan = default;
        visible = true;
        var face = run.Face;
        float scale = ctm.M11;
        float deviceSize = run.Size * scale;
        // Only a positive uniform scale with no shear or rotation passes. The negated comparisons
        // also send a NaN scale or size to the direct path.
        if (ctm.M12 != 0f || ctm.M21 != 0f ||
            ctm.M22 != scale || !(scale > 0f) ||
            !(deviceSize <= MaxCachedGlyphSize))
            return false;
        // Device size in 1/64-pixel steps, rounded: 12.3 px gives 787.2 + 0.5, which truncates to
        // 787.
        int sizeBucket = (int)(deviceSize * 64f + 0.5f);
        // Sizes below 1/128 px round to bucket zero. The plan still succeeds, but it marks the run
        // invisible so nothing is drawn on either path.
        if (sizeBucket <= 0)
        {
            visible = false;
            return true;
        }

        var style = GlyphStyle.None;
        int boldBucket = 0;
        if (run.IsSyntheticBold)
        {
            style |= GlyphStyle.SyntheticBold;
            // Bold extent in 1/256-pixel steps, rounded. A bucket of zero makes Rasterize skip the
            // smear even though the style flag is set.
            boldBucket = (int)(GlyphRun.GetSyntheticBoldExtent(run.Size) * scale * 256f + 0.5f);
        }

        if (run.IsSyntheticOblique)
            style |= GlyphStyle.SyntheticOblique;
        if (!antiAlias)
            style |= GlyphStyle.Aliased;
        // Extents are in device pixels around the placement point because they are built from
        // deviceSize. The 2 px margin leaves room for the subpixel shift and the rounding of ix
        // and iy.
        GetCullExtents(face, run.IsSyntheticOblique, deviceSize, margin: 2f,
            out float cullLeft, out float cullTop, out float cullRight, out float cullBottom);
        plan = new GlyphRunPlan(run, scale, ctm.M31, ctm.M32, sizeBucket,
            style, boldBucket,
            cullLeft, cullTop, cullRight, cullBottom);
        return true;
    }

    /// <summary>Position [<paramref name="index"/>] in device space → atlas key and
    /// device placement, or false for coordinates outside the safe numeric range
    /// (left to the direct path).</summary>
    public static bool TryPlace(
        in GlyphRunPlan plan,
        Point origin,
        int index,
        out GlyphKey key,
        out int ix,
        out int iy)
    {
        var run = plan.Run;
        var posArr = run.Positions;
        var pos = posArr[index];
        float x = (origin.X + pos.X) * plan.Scale + plan.TranslateX;
        float y = (origin.Y + pos.Y) * plan.Scale + plan.TranslateY;
        // The negated form also rejects NaN. The 1e7 bound keeps the later int casts in range.
        if (!(MathF.Abs(x) < 1e7f && MathF.Abs(y) < 1e7f))
        {
            key = default;
            ix = iy = 0;
            return false;
        }

        float floorX = MathF.Floor(x);
        ix = (int)floorX;
        // Quarter-pixel buckets, rounded. With x = 10.9: floor is 10 and 0.9·4 + 0.5 = 4.1, so sub
        // is 4, which wraps to ix = 11 and sub = 0.
        int sub = (int)((x - floorX) * 4f + 0.5f);
        if (sub >= 4) { ix++; sub = 0; }
        // Y has no subpixel bucket and is rounded to the nearest row.
        iy = (int)MathF.Floor(y + 0.5f);
        key = new GlyphKey(run.Face, run.Variation, run.Glyphs[index],
            plan.SizeBucket, (byte)sub, plan.Style, plan.BoldBucket);
        return true;
    }

    /// <summary>True when the glyph's conservative device extent misses the clip
    /// (equality overlaps, matching the mask blend's inclusive placement bound).</summary>
    public static bool IsCulled(in GlyphRunPlan plan, int ix, int iy, PixelRect bounds) =>
        ix + plan.CullRight < bounds.X || ix + plan.CullLeft > bounds.Right ||
        iy + plan.CullBottom < bounds.Y || iy + plan.CullTop > bounds.Bottom;

    /// <summary>
    /// Conservative placement-space extent of a glyph's inked area: the font's
    /// design bounding box at <paramref name="size"/>, widened by the synthesis margins and
    /// <paramref name="margin"/> — or, for fonts without a usable design box,
    /// a coarse size-based bound.
    /// </summary>
    private static void GetCullExtents(
        FontFace face,
        bool oblique,
        float size,
        float margin,
        out float left,
        out float top,
        out float right,
        out float bottom)
    {
        var fm = face.Metrics;
        // Converts font units to pixels. For example, 2048 units/em at 16 px gives q = 1/128.
        float q = size / fm.UnitsPerEm;
        if (fm.XMax > fm.XMin && fm.YMax > fm.YMin)
        {
            // Design coordinates are Y-up, so YMax becomes the negative top. Each side is also
            // widened by a full size.
            left = (float)fm.XMin * q - size;
            right = (float)fm.XMax * q + size;
            top = -(float)fm.YMax * q - size;
            bottom = -(float)fm.YMin * q + size;
        }
        else
        {
            left = -2f * size;
            right = 3f * size;
            top = -2.5f * size;
            bottom = 1.5f * size;
        }

        if (oblique)
        {
            // x' = x − 0.25·y: the synthesised shear widens the box asymmetrically.
            const float SlantTan = 0.25f;
            left -= MathF.Abs(bottom) * SlantTan;
            right += MathF.Abs(top) * SlantTan;
        }

        // The margin is added after the slant widening so the shear does not scale it.
        left -= margin;
        top -= margin;
        right += margin;
        bottom += margin;
    }

    private static Matrix3x2 GlyphMatrix(float scale, bool oblique)
    {
        var m = Matrix3x2.CreateScale(scale, scale);
        // The −0.25 must stay equal to SlantTan in GetCullExtents, or the cull box no longer
        // encloses the slanted outline.
        if (oblique) m *= new Matrix3x2(1f, 0f, -0.25f, 1f, 0f, 0f);
        return m;
    }

    /// <summary>Rasterises one key. Returns an empty mask (OriginX = OriginY = W = H = 0,
    /// pixels absent) for a blank glyph; an empty mask flagged too large when the rendering
    /// exceeds the budget — still a valid mask for the caller to place and skip.</summary>
    public GlyphMask Rasterize(in GlyphKey key)
    {
        var face = key.Face;
        float deviceSize = key.DeviceSize;
        var fm = face.Metrics;
        // The outline lands in device pixels relative to the placement pixel, shifted right by
        // SubpixelX quarters.
        var m = GlyphMatrix(deviceSize / fm.UnitsPerEm, (key.Style & GlyphStyle.SyntheticOblique) != 0)
              * Matrix3x2.CreateTranslation(key.SubpixelX / 4f, 0f);

        var pb = new PathBuilder();
        var variation = key.Variation;
        // Outline and variation are passed by ref, so local copies keep the key untouched.
        if (!face.GetOutline(key.Glyph, ref variation, pb, ref m))
            return new GlyphMask(key, null, 0, 0, 0, 0, false);

        var path = pb.ToPath();
        if (path.IsEmpty) return new GlyphMask(key, null, 0, 0, 0, 0, false);

        // No viewport cull: the origin is subpixel-shifted, so device-space culling
        // against the unshifted viewport could differ by a pixel from the direct
        // path's shifted-viewport cull. The inflated bound check below rejects
        // off-surface glyphs safely instead.
        _poly.Clear();
        // The outline is already in device space, hence the identity transform; the tolerance is
        // in pixels.
        Flattener.FlattenToPolygons(path, Matrix3x2.Identity, 0.05f, _poly);

        // Synthetic bold: smear the outline by appending offset copies; the fill is
        // nonzero, so counters stay interior.
        if (key.BoldBucket > 0)
        {
            float extent = key.BoldExtent;
            // The copies are taken from the unsmeared outline in _scratch. Appending from _poly
            // itself would smear the earlier copies as well.
            _scratch.Clear();
            _scratch.AppendFrom(_poly);
            foreach (var d in BoldOffsets)
                _poly.AppendFrom(_scratch, d * extent);
        }

        if (!_poly.TryGetBounds(out float bx0, out float by0, out float bx1, out float by1))
            return new GlyphMask(key, null, 0, 0, 0, 0, false);

        // 2 px of slack covers RoundOut. Bounds 0.2..10.7 give a width of 12.5. The budget is
        // checked before anything is allocated, and the negated tests reject NaN.
        float rw = bx1 - bx0 + 2f, rh = by1 - by0 + 2f;
        if (!(rw * rh <= MaxGlyphMaskPixels) || !(MathF.Abs(bx0) < 1e5f) || !(MathF.Abs(by0) < 1e5f))
            return new GlyphMask(key, null, 0, 0, 0, 0, true);

        var rect = PixelRect.RoundOut(Rect.FromLTRB(bx0, by0, bx1, by1));
        if (rect.IsEmpty) return new GlyphMask(key, null, 0, 0, 0, 0, false);

        int area = rect.Width * rect.Height;
        // The buffer at least doubles so that growth is amortised. It can be longer than area, so
        // only the used prefix is cleared.
        if (_coverage.Length < area)
            _coverage = new float[Math.Max(area, _coverage.Length * 2)];
        Array.Clear(_coverage, 0, area);
        // Always nonzero: the smeared copies' extra winding is what fills the counters.
        _rasterizer.Fill(_poly, FillRule.NonZero, (key.Style & GlyphStyle.Aliased) == 0, rect,
            new MaskSink(_coverage, rect, null));

        // A fresh array per mask, because the mask keeps it while _coverage is reused for the next
        // glyph.
        var data = new byte[area];
        bool any = false;
        for (int i = 0; i < area; i++)
        {
            byte v = ScalarKernels.ToByte(_coverage[i]);
            data[i] = v;
            any |= v != 0;
        }

        // Coverage that rounds to all zeros is reported as a blank glyph.
        return any
            ? new GlyphMask(key, data, rect.X, rect.Y, rect.Width, rect.Height, false)
            : new GlyphMask(key, null, 0, 0, 0, 0, false);
    }

    /// <summary>
    /// Emits the outlines of glyphs [<paramref name="start"/>, start + <paramref name="count"/>)
    /// of the run into <paramref name="pb"/> on the direct path.
    /// </summary>
    public static void AppendOutlines(GlyphRun run, Point origin, int start, int count, in Matrix3x2 ctm, PixelRect clip, PathBuilder pb)
    {
        ReadOnlySpan<ushort> glyphs = run.Glyphs;
        for (int i = start; i < start + count; i++) { AppendSingleOutline(run, origin, i, glyphs[i], in ctm, clip, pb); }
    }

    /// <summary>
    /// Emits one glyph's transformed outline into <paramref name="pb"/> on the direct
    /// path. Emits nothing for a blank or culled glyph.
    /// </summary>
    public static void AppendSingleOutline(
        GlyphRun run,
        Point origin,
        int index,
        ushort glyphId,
        in Matrix3x2 ctm,
        PixelRect clip,
        PathBuilder pb)
    {
        var face = run.Face;
        float size = run.Size;
        var m = GlyphMatrix(size / face.Metrics.UnitsPerEm, run.IsSyntheticOblique);
        float boldExtent = run.IsSyntheticBold ? GlyphRun.GetSyntheticBoldExtent(run.Size) : 0f;

        var positions = run.Positions;
        var pos = positions[index];
        float ox = origin.X + pos.X;
        float oy = origin.Y + pos.Y;
        // Out-of-range origins are dropped silently, using the same 1e7 bound as TryPlace.
        if (!(MathF.Abs(ox) < 1e7f && MathF.Abs(oy) < 1e7f)) return;
        // No margin here; the clip test below widens the clip by 1 px instead.
        GetCullExtents(face, run.IsSyntheticOblique, run.Size, 0f,
            out float oblLeft, out float oblTop, out float oblRight, out float oblBottom);
        var local = Rect.FromLTRB(ox + oblLeft, oy + oblTop, ox + oblRight, oy + oblBottom);
        var devAABB = local.TransformBounds(ctm);
        // The negated form also skips the glyph when a bound is NaN.
        if (!(devAABB.Right >= clip.X - 1 && devAABB.Left <= clip.Right + 1 &&
              devAABB.Bottom >= clip.Y - 1 && devAABB.Top <= clip.Bottom + 1)) return;

        // Font space → run-local (rising-Y, size-scaled) → run space (origin translate)
        // → device space (ctm). Ascender rows therefore come out above the baseline in a
        // Y-down device space.
        var variation = run.Variation;
        var placed = m * Matrix3x2.CreateTranslation(ox, oy);
        if (!face.GetOutline(glyphId, ref variation, pb, ref placed))
            return;

        if (boldExtent > 0f)
            foreach (var d in BoldOffsets)
            {
                // GetOutline takes the variation by ref, so it is reset before each smear copy.
                variation = run.Variation;
                placed = m * Matrix3x2.CreateTranslation(ox + d.X * boldExtent, oy + d.Y * boldExtent);
                // The result is ignored because the primary outline has already been emitted.
                face.GetOutline(glyphId, ref variation, pb, ref placed);
            }
    }
}
