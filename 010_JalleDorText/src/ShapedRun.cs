/*
 * Holds one shaped run's per-glyph arrays (glyph ids, clusters, advances, offsets, flags) and
 * turns them into a positioned GlyphRun or into path outlines. The public constructor copies
 * caller spans after checking that their lengths agree, while the internal one adopts arrays as
 * given. Offsets or flags that are all zero are kept as null and read from shared static zero
 * buffers of 256 entries, so runs up to that size store no arrays for them. ToGlyphRun and
 * AppendOutlines both walk the glyphs in order, moving a pen by every glyph's advance but emitting
 * only glyphs without the Hidden flag.
 */
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Text.Shaping;

namespace JalleDor.Text;

/// <summary>A shaped slice of text in one font, size, direction, and variation.</summary>
public sealed class ShapedRun
{
    /// <summary>
    /// Shared zero backing for Offsets when _offsets is null; the internal constructor allocates a
    /// real array for runs longer than this, so slicing to the glyph count never overruns.
    /// </summary>
    private static readonly Vector2[] s_zeroOffsets = new Vector2[256];
    private static readonly GlyphFlags[] s_zeroFlags = new GlyphFlags[256];

    /// <summary>
    /// The internal constructor keeps these arrays at the glyph count; _offsets and _flags may be
    /// null, meaning all zero.
    /// </summary>
    private readonly ushort[] _glyphs;
    private readonly int[] _clusters;
    private readonly Vector2[] _advances;
    private readonly Vector2[] _offsets;
    private readonly GlyphFlags[] _flags;

    /// <summary>
    /// Creates a shaped run from copied per-glyph data. <paramref name="size"/> is font-style size
    /// units, not CSS px; <paramref name="range"/> is a character interval, not a grapheme range.
    /// </summary>
    public ShapedRun(
        FontFace face,
        float size,
        TextRange range,
        bool rightToLeft,
        ReadOnlySpan<ushort> glyphs,
        ReadOnlySpan<int> clusters,
        ReadOnlySpan<Vector2> advances,
        ReadOnlySpan<Vector2> offsets,
        ReadOnlySpan<GlyphFlags> flags)
        : this(
            face,
            size,
            range,
            rightToLeft,
            Validate(glyphs, clusters, advances, offsets, flags),
            clusters.ToArray(),
            advances.ToArray(),
            CopyOffsets(offsets),
            CopyFlags(flags),
            owned: true)
    {
    }

    /// <summary>
    /// Returns null when every offset is zero and the count fits the shared buffer, so an empty
    /// span also yields null; e.g. 300 zero offsets are still copied because the shared buffer
    /// holds only 256.
    /// </summary>
    private static Vector2[] CopyOffsets(ReadOnlySpan<Vector2> offsets)
    {
        if (offsets.Length <= s_zeroOffsets.Length)
        {
            bool zero = true;
            for (int i = 0; i < offsets.Length; i++)
            {
                if (offsets[i] != Vector2.Zero)
                {
                    zero = false;
                    break;
                }
            }

            if (zero)
                return null;
        }

        return offsets.ToArray();
    }

    /// <summary>
    /// Same rule as CopyOffsets, with GlyphFlags.None as the zero value.
    /// </summary>
    private static GlyphFlags[] CopyFlags(ReadOnlySpan<GlyphFlags> flags)
    {
        if (flags.Length <= s_zeroFlags.Length)
        {
            bool zero = true;
            for (int i = 0; i < flags.Length; i++)
            {
                if (flags[i] != GlyphFlags.None)
                {
                    zero = false;
                    break;
                }
            }

            if (zero)
                return null;
        }

        return flags.ToArray();
    }

    /// <summary>
    /// Passed as the first constructor argument, and C# evaluates arguments left to right, so a
    /// length mismatch throws before any other span is copied.
    /// </summary>
    private static ushort[] Validate(
        ReadOnlySpan<ushort> glyphs,
        ReadOnlySpan<int> clusters,
        ReadOnlySpan<Vector2> advances,
        ReadOnlySpan<Vector2> offsets,
        ReadOnlySpan<GlyphFlags> flags)
    {
        int count = glyphs.Length;
        if (clusters.Length != count)
            throw new ArgumentException("Clusters must match glyphs.", nameof(clusters));
        if (advances.Length != count)
            throw new ArgumentException("Advances must match glyphs.", nameof(advances));
        if (offsets.Length != count)
            throw new ArgumentException("Offsets must match glyphs.", nameof(offsets));
        if (flags.Length != count)
            throw new ArgumentException("Flags must match glyphs.", nameof(flags));

        return glyphs.ToArray();
    }

    /// <summary>Internal owning constructor for shaper packs that already hold sized arrays.</summary>
    internal ShapedRun(
        FontFace face,
        float size,
        TextRange range,
        bool rightToLeft,
        ushort[] glyphs,
        int[] clusters,
        Vector2[] advances,
        Vector2[] offsets,
        GlyphFlags[] flags,
        bool owned)
    {
        Face = face ?? throw new ArgumentNullException(nameof(face));
        // Only offsets and flags may be null here; clusters and advances must exist and match the
        // glyph count.
        int count = glyphs.Length;
        if (clusters.Length != count || advances.Length != count ||
            offsets is not null && offsets.Length != count || flags is not null && flags.Length != count)
        {
            throw new ArgumentException("Glyph arrays must have equal length.");
        }

        // A null array for a run longer than the shared buffer is replaced with a zeroed one,
        // because the Offsets and Flags fallbacks cannot slice past 256.
        if (offsets is null && count > s_zeroOffsets.Length)
            offsets = new Vector2[count];
        if (flags is null && count > s_zeroFlags.Length)
            flags = new GlyphFlags[count];

        Size = size;
        Range = range;
        RightToLeft = rightToLeft;
        _glyphs = glyphs;
        _clusters = clusters;
        _advances = advances;
        _offsets = offsets;
        _flags = flags;

        // The total includes hidden glyphs; advances (10,0), (8,0), (6,0) give Advance (24,0)
        // whatever their flags.
        Vector2 total = Vector2.Zero;
        foreach (Vector2 advance in advances)
            total += advance;
        Advance = total;
    }

    public FontFace Face { get; }

    /// <summary>Font-style size units. Multiply by GlyphMetrics.GetScale(size) to reach CSS px.</summary>
    public float Size { get; }

    /// <summary>JavaScript UTF-16 half-open character interval shaped. Not a grapheme range.</summary>
    public TextRange Range { get; }
    public bool RightToLeft { get; }
    public int Count => _glyphs.Length;
    public ReadOnlySpan<ushort> Glyphs => _glyphs;
    public ReadOnlySpan<int> Clusters => _clusters;
    public ReadOnlySpan<Vector2> Advances => _advances;
    /// <summary>
    /// Falls back to a slice exactly as long as the glyph array, so callers can index it alongside
    /// Glyphs.
    /// </summary>
    public ReadOnlySpan<Vector2> Offsets => _offsets ?? s_zeroOffsets.AsSpan(0, _glyphs.Length);
    public ReadOnlySpan<GlyphFlags> Flags => _flags ?? s_zeroFlags.AsSpan(0, _glyphs.Length);

    /// <summary>Sum of glyph pen advances before ToGlyphRun drops hidden glyphs from rendering.</summary>
    public Vector2 Advance { get; }

    /// <summary>Raw horizontal logical advance for all glyphs before renderability filtering.</summary>
    public float Width => Advance.X;

    /// <summary>
    /// Makes two passes: the first counts glyphs to render so the arrays are sized exactly, and the
    /// second fills them.
    /// </summary>
    public GlyphRun ToGlyphRun(
        GlyphRunFlags flags = GlyphRunFlags.None,
        FontVariation variation = default)
    {
        ReadOnlySpan<GlyphFlags> inputFlags = Flags;
        ReadOnlySpan<Vector2> inputOffsets = Offsets;
        int renderable = 0;
        // A null flag array means every flag is None, so all glyphs render and the counting loop
        // is skipped.
        if (_flags is null)
        {
            renderable = _glyphs.Length;
        }
        else
        {
            foreach (GlyphFlags glyphFlags in _flags)
            {
                if ((glyphFlags & GlyphFlags.Hidden) == 0)
                    renderable++;
            }
        }

        var renderableGlyphs = new ushort[renderable];
        var positions = new Point[renderable];
        float penX = 0;
        float penY = 0;
        int write = 0;
        // The pen also advances past hidden glyphs, keeping the spacing of those that follow; with
        // advances 10, 8 (hidden), 6, the visible glyphs land at x 0 and 18, plus their offsets.
        for (int i = 0; i < _glyphs.Length; i++)
        {
            if ((inputFlags[i] & GlyphFlags.Hidden) == 0)
            {
                renderableGlyphs[write] = _glyphs[i];
                positions[write] = new Point(penX + inputOffsets[i].X, penY + inputOffsets[i].Y);
                write++;
            }

            penX += _advances[i].X;
            penY += _advances[i].Y;
        }

        // Negative and infinite sizes fall back to zero.
        float pixels = Size >= 0 && !float.IsInfinity(Size) ? Size : 0;
        // NaN also fails the >= test, so it becomes zero as well.
        return new GlyphRun(
            Face,
            pixels,
            renderableGlyphs,
            positions,
            flags,
            variation);
    }

    /// <summary>Appends font-unit outlines in run-local coordinates, scaled by Size and Face metrics.</summary>
    public int AppendOutlines(PathBuilder sink, Point origin)
    {
        // Returns the number of visible glyphs whose outline the face failed to produce, so 0
        // means every visible glyph was appended.
        if (sink is null)
            throw new ArgumentNullException(nameof(sink));

        // Each transform applies the scale before the translation, so the pen position, offsets
        // and advances are added unscaled, in the same units as origin.
        float scale = Face.Metrics.GetScale(Size);
        float penX = origin.X;
        float penY = origin.Y;
        var invalid = 0;
        ReadOnlySpan<GlyphFlags> inputFlags = Flags;
        ReadOnlySpan<Vector2> inputOffsets = Offsets;

        for (int index = 0; index < _glyphs.Length; index++)
        {
            if ((inputFlags[index] & GlyphFlags.Hidden) == 0)
            {
                Matrix3x2 transform = Matrix3x2.CreateScale(scale) *
                    Matrix3x2.CreateTranslation(penX + inputOffsets[index].X, penY + inputOffsets[index].Y);
                // Always asks for the default variation, whatever variation the run was shaped
                // with.
                if (!Face.GetOutline(_glyphs[index], default(FontVariation), sink, transform))
                    invalid++;
            }

            penX += _advances[index].X;
            penY += _advances[index].Y;
        }

        return invalid;
    }
}
