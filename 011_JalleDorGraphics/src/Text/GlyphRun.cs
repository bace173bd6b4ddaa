/*
 * Holds an immutable run of glyph ids and their positions for one font face and size, with
 * optional synthetic bold and oblique. The constructors check the size and that each glyph has a
 * position. The public constructor copies its spans, while CreateOwned keeps the caller's arrays.
 * Each constructor computes the ink bounds once, and Bounds returns that stored box.
 */
using System.ComponentModel;

namespace JalleDor.Graphics.Text;

[Flags]
public enum GlyphRunFlags : byte
{
    None = 0,
    SyntheticBold = 1 << 0,
    SyntheticOblique = 1 << 1,
}

public sealed class GlyphRun
{
    public const float SyntheticObliqueSkew = 0.25f;

    private readonly ushort[] _glyphs;
    private readonly Point[] _positions;
    private readonly Rect _bounds;

    /// <summary>
    /// Copies both spans, so the caller may reuse its buffers afterwards.
    /// </summary>
    public GlyphRun(
        FontFace face, float size,
        ReadOnlySpan<ushort> glyphs,
        ReadOnlySpan<Point> positions,
        GlyphRunFlags flags = GlyphRunFlags.None,
        FontVariation variation = default)
    {
        Face = face ?? throw new ArgumentNullException(nameof(face));
        // Written as !(size >= 0f) so that NaN, for which every comparison is false, is rejected
        // along with negative values.
        if (!(size >= 0f) || float.IsInfinity(size))
            throw new ArgumentOutOfRangeException(nameof(size), "Size must be a finite, non-negative number.");
        if (positions.Length != glyphs.Length)
            throw new ArgumentException("Positions must match glyphs.", nameof(positions));

        Size = size;
        Flags = flags;
        Variation = variation;
        _glyphs = glyphs.ToArray();
        _positions = positions.ToArray();
        _bounds = ComputeBounds();
    }

    private GlyphRun(FontFace face, float size, ushort[] ownedGlyphs, Point[] ownedPositions,
                     GlyphRunFlags flags, FontVariation variation)
    {
        Face = face ?? throw new ArgumentNullException(nameof(face));
        if (!(size >= 0f) || float.IsInfinity(size))
            throw new ArgumentOutOfRangeException(nameof(size), "Size must be a finite, non-negative number.");
        if (ownedPositions.Length != ownedGlyphs.Length)
            throw new ArgumentException("Positions must match glyphs.", nameof(ownedPositions));

        Size = size;
        Flags = flags;
        Variation = variation;
        _glyphs = ownedGlyphs;               // ownership transfers: caller must not mutate afterwards
        _positions = ownedPositions;
        _bounds = ComputeBounds();
    }

    /// <summary>
    /// Hidden from the editor; it skips the copy, so the arrays passed in become the run's storage
    /// and must stay unchanged.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static GlyphRun CreateOwned(FontFace face, float size, ushort[] ownedGlyphs,
                                       Point[] ownedPositions, GlyphRunFlags flags = GlyphRunFlags.None,
                                       FontVariation variation = default)
        => new GlyphRun(face, size, ownedGlyphs, ownedPositions, flags, variation);

    public FontFace Face { get; }
    public float Size { get; }
    public GlyphRunFlags Flags { get; }
    public FontVariation Variation { get; }
    public int Count => _glyphs.Length;
    /// <summary>
    /// True for zero glyphs or a zero size; such runs get Rect.Empty as bounds.
    /// </summary>
    public bool IsEmpty => _glyphs.Length == 0 || Size == 0f;

    public ReadOnlySpan<ushort> Glyphs => _glyphs;
    public ReadOnlySpan<Point> Positions => _positions;

    public bool IsSyntheticBold => (Flags & GlyphRunFlags.SyntheticBold) != 0;
    public bool IsSyntheticOblique => (Flags & GlyphRunFlags.SyntheticOblique) != 0;

    /// <summary>
    /// The stroke fraction is 1/24 at size 9 or less and 1/32 at size 36 or more, with linear
    /// interpolation between. At size 18, t = 1/24 − (1/96)(9/27) ≈ 0.038194, which gives an extent
    /// of 0.6875; size 9 gives 0.375 and size 36 gives 1.125.
    /// </summary>
    public static float GetSyntheticBoldExtent(float size)
    {
        float t;
        if (size <= 9f)
        {
            t = 1f / 24f;
        }
        else if (size >= 36f)
        {
            t = 1f / 32f;
        }
        else
        {
            t = 1f / 24f
                + (1f / 32f - 1f / 24f)
                  * (size - 9f)
                  / (36f - 9f);
        }
        return size * t;
    }

    /// <summary>Conservative ink bounds in the run's local frame (origin at 0,0, y down). Uses the face's
    /// bounding box when it is sane on both axes, and an em-square estimate otherwise. Synthetic bold and
    /// oblique widen the box. Overestimates, never underestimates: fit/hit-style decisions stay on the
    /// safe side.</summary>
    public Rect Bounds => _bounds;

    /// <summary>
    /// Reads Size, Flags, Face, _glyphs and _positions, so both constructors assign all of them
    /// before calling it.
    /// </summary>
    private Rect ComputeBounds()
    {
        if (IsEmpty) return Rect.Empty;

        var metrics = Face.Metrics;
        float scale = metrics.GetScale(Size);
        float left, top, right, bottom;
        // Font units grow upward, so YMax becomes the negative top; the face box is used only when
        // both axes have positive extent and the scale is positive.
        if (metrics.XMax > metrics.XMin && metrics.YMax > metrics.YMin && scale > 0f)
        {
            left = metrics.XMin * scale;
            right = metrics.XMax * scale;
            top = -metrics.YMax * scale;
            bottom = -metrics.YMin * scale;
        }
        else
        {
            // Em-based fallback: at size 10 the box is left -10, top -15, right 20, bottom 5.
            left = -Size;
            right = 2f * Size;
            top = -1.5f * Size;
            bottom = 0.5f * Size;
        }

        // Synthesized shapes widen the ink past the outlines. The top-right/bottom-left corners carry the
        // worst shear / strength offsets; widening the whole box by them keeps it conservative.
        if (IsSyntheticOblique)
        {
            // Shear moves the top and bottom edges sideways by a quarter of their height. With top
            // -15 and bottom 5, topShift is 3.75 and bottomShift is -1.25, so left becomes -11.25
            // and right becomes 23.75.
            float bottomShift = -bottom * SyntheticObliqueSkew;
            float topShift = -top * SyntheticObliqueSkew;
            left += System.Math.Min(bottomShift, topShift);
            right += System.Math.Max(bottomShift, topShift);
        }
        if (IsSyntheticBold)
        {
            float extra = GetSyntheticBoldExtent(Size);
            left -= extra;
            top -= extra;
            right += extra;
            bottom += extra;
        }

        // lo and hi track the x range of the glyph origins, and lo2 and hi2 the y range; any NaN
        // or infinite position makes the whole bounds a NaN rect of zero size.
        float lo = float.MaxValue, lo2 = float.MaxValue;
        float hi = float.MinValue, hi2 = float.MinValue;
        foreach (var p in _positions)
        {
            if (float.IsNaN(p.X) || float.IsNaN(p.Y) || float.IsInfinity(p.X) || float.IsInfinity(p.Y))
                return new Rect(float.NaN, float.NaN, 0, 0);
            if (p.X < lo) lo = p.X;
            if (p.X > hi) hi = p.X;
            if (p.Y < lo2) lo2 = p.Y;
            if (p.Y > hi2) hi2 = p.Y;
        }
        // The per-glyph box is laid over the extreme origins, so the result covers every glyph in
        // the run.
        return Rect.FromLTRB(lo + left, lo2 + top, hi + right, hi2 + bottom);
    }

    public override string ToString() => $"GlyphRun({Face}, {Size}px, {Count} glyphs)";
}
