using System;
using System.Collections.Generic;
using System.Numerics;

namespace JalleDor.Graphics.Text;

/// <summary>Wraps an <see cref="JalleDor.Text.OpenType.OpenTypeFace"/> with a baked
/// <see cref="FontVariation"/> so it can be returned, stored and shared as a
/// plain <see cref="FontFace"/> that honours the specific instance.</summary>
internal sealed class VariedFontFace : FontFace
{
    private readonly JalleDor.Text.OpenType.OpenTypeFace _inner;
    private readonly FontVariation _variation;
    private readonly FontDescriptor _descriptor;

    public VariedFontFace(JalleDor.Text.OpenType.OpenTypeFace inner, in FontVariation variation)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _variation = variation;
        _descriptor = BuildDescriptor(inner.Descriptor, in variation);
    }

    public JalleDor.Text.OpenType.OpenTypeFace Inner => _inner;
    public FontVariation Variation => _variation;

    public override FontDescriptor Descriptor => _descriptor;
    public override FontMetrics Metrics => _inner.Metrics;
    public override int GlyphCount => _inner.GlyphCount;
    public override OutlineFormat OutlineFormat => _inner.OutlineFormat;
    public override IReadOnlyList<VariationAxis> Axes => _inner.Axes;

    public override ReadOnlyMemory<byte> GetTable(uint tag) => _inner.GetTable(tag);

    public override bool TryGetGlyph(int codePoint, out ushort glyph) =>
        _inner.TryGetGlyph(codePoint, out glyph);

    public override int GetAdvance(ushort glyph) => _inner.GetAdvance(glyph, in _variation);

    public override int GetKerning(ushort left, ushort right) => _inner.GetKerning(left, right);

    public override bool TryGetGlyphBounds(ushort glyph, out Rect bounds) =>
        _inner.TryGetGlyphBounds(glyph, in _variation, out bounds);

    public override bool GetOutline(
        ushort glyph, in FontVariation variation, Graphics.PathBuilder sink, in Matrix3x2 transform)
    {
        // Prefer the per-call variation; fall back to the baked one.
        var effective = variation.IsDefault ? _variation : variation;
        // The ref argument writes into this local copy, so nothing the callee assigns reaches
        // _variation or the caller's value.
        return _inner.GetOutline(glyph, ref effective, sink, in transform);
    }

    public override GlyphImage? GetColorGlyph(ushort glyph, float size) =>
        _inner.GetColorGlyph(glyph, size);

    private static FontDescriptor BuildDescriptor(FontDescriptor d, in FontVariation variation)
    {
        var weight = d.Weight;
        var stretch = d.Stretch;

        foreach (var s in variation.Settings)
        {
            // Settings are applied in order, so a repeated tag keeps its last value. For example,
            // 1200 clamps to 1000 and 349.6 rounds to 350.
            if (s.Tag == 0x77676874u) // 'wght'
                weight = new FontWeight((int)Math.Round(Math.Max(1f, Math.Min(1000f, s.Value))));
            else if (s.Tag == 0x77647468u) // 'wdth'
                stretch = s.Value switch
                {
                    <= 56.25f => FontStretch.UltraCondensed,
                    <= 68.75f => FontStretch.ExtraCondensed,
                    <= 81.25f => FontStretch.Condensed,
                    <= 93.75f => FontStretch.SemiCondensed,
                    <= 106.25f => FontStretch.Normal,
                    <= 118.75f => FontStretch.SemiExpanded,
                    <= 137.5f => FontStretch.Expanded,
                    <= 175f => FontStretch.ExtraExpanded,
                    _ => FontStretch.UltraExpanded,
                };
        }

        return new FontDescriptor(d.FamilyName, weight, d.Style, stretch);
    }
}

/// <summary>Per-instance and introspection helpers for an opened font face.</summary>
public static class FontFaceExtensions
{
    /// <summary>
    /// Returns a face whose advances, bounds and outlines are specialised to
    /// <paramref name="variation"/>. Nominal character → glyph lookup and
    /// colour layers are delegated to the underlying face.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="face"/> is null.</exception>
    public static FontFace WithVariations(this FontFace face, in FontVariation variation)
    {
        if (face is null) throw new ArgumentNullException(nameof(face));
        // For a VariedFontFace the new variation is applied to Inner, so it replaces the baked one
        // instead of stacking. Any other face comes back unchanged and the variation is ignored.
        if (face is JalleDor.Text.OpenType.OpenTypeFace open) return open.WithVariations(in variation);
        if (face is VariedFontFace varied) return varied.Inner.WithVariations(in variation);
        return face;
    }

    /// <summary>
    /// Gets the ordered colour layers of a glyph when the face offers a
    /// <c>COLR</c>/<c>CPAL</c> vector palette.
    /// </summary>
    public static bool TryGetColorGlyphLayers(
        this FontFace face,
        ushort glyph,
        out IReadOnlyList<JalleDor.Text.OpenType.ColorGlyphLayer> layers,
        int paletteIndex = 0)
    {
        if (face is null) throw new ArgumentNullException(nameof(face));
        // Colour layers and bitmaps are read from the inner face, so the baked variation never
        // affects them.
        if (face is VariedFontFace varied) face = varied.Inner;
        if (face is JalleDor.Text.OpenType.OpenTypeFace open)
            return open.TryGetColorGlyphLayers(glyph, out layers, paletteIndex);

        layers = Array.Empty<JalleDor.Text.OpenType.ColorGlyphLayer>();
        return false;
    }

    /// <summary>Gets a <c>sbix</c>/<c>CBDT</c> raster glyph at or nearest <paramref name="size"/>.</summary>
    public static bool TryGetBitmapGlyph(
        this FontFace face, ushort glyph, float size, out JalleDor.Text.OpenType.BitmapGlyphData bitmap)
    {
        if (face is null) throw new ArgumentNullException(nameof(face));
        if (face is VariedFontFace varied) face = varied.Inner;
        if (face is JalleDor.Text.OpenType.OpenTypeFace open)
            return open.TryGetBitmapGlyph(glyph, size, out bitmap);

        bitmap = default;
        return false;
    }

    /// <summary>
    /// Ink bounds of the run, built from each glyph's bounds scaled to the run
    /// size and offset by the glyph position.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The run's variation is used for glyph bounds; when it is the default and
    /// the face carries a baked variation, that one is used instead.
    /// Synthetic oblique shear widens each glyph horizontally by the sheared
    /// top and bottom extents, and synthetic bold inflates each glyph on all
    /// sides by <see cref="GlyphRun.GetSyntheticBoldExtent"/>.
    /// </para>
    /// <para>
    /// Glyphs without bounds, or whose bounds are empty on both axes, contribute
    /// nothing. A NaN or infinite glyph position returns
    /// <c>new(NaN, NaN, 0, 0)</c> for the whole run.
    /// </para>
    /// </remarks>
    /// <returns>
    /// Ink bounds, or <see cref="Rect.Empty"/> when no ink (finite positions).
    /// </returns>
    public static Rect GetInkBounds(this GlyphRun run)
    {
        if (run is null) throw new ArgumentNullException(nameof(run));
        if (run.IsEmpty) return Rect.Empty;

        var face = run.Face;
        float size = run.Size;
        float scale = face.Metrics.GetScale(size);
        // A zero or negative scale would give degenerate bounds, so the run is treated as having
        // no ink.
        if (scale <= 0f) return Rect.Empty;

        var glyphs = run.Glyphs;
        var positions = run.Positions;
        bool oblique = run.IsSyntheticOblique;
        bool bold = run.IsSyntheticBold;
        float extent = bold ? GlyphRun.GetSyntheticBoldExtent(size) : 0f;
        const float ObliqueTangent = 0.25f; // 14 degrees.

        var variation = run.Variation;
        if (variation.IsDefault && face is VariedFontFace varied)
            variation = varied.Variation;

        // This is only consulted when a non-default variation must be passed explicitly.
        var open = face as JalleDor.Text.OpenType.OpenTypeFace
            ?? (face as VariedFontFace)?.Inner;

        // These sentinels are never returned, because hasInk gates the result.
        float minX = float.MaxValue, minY = float.MaxValue;
        float maxX = float.MinValue, maxY = float.MinValue;
        bool hasInk = false;

        for (int i = 0; i < glyphs.Length; i++)
        {
            // Positions must hold at least as many entries as Glyphs.
            var origin = positions[i];
            // A non-finite position poisons the whole run.
            if (float.IsNaN(origin.X) || float.IsNaN(origin.Y) ||
                float.IsInfinity(origin.X) || float.IsInfinity(origin.Y))
            {
                // This returns at the first non-finite position and discards any ink gathered from
                // earlier glyphs.
                return new Rect(float.NaN, float.NaN, 0f, 0f);
            }
            // With a default variation the face's own lookup is used, and a VariedFontFace already
            // applies its baked variation there.
            if (!((open is not null && !variation.IsDefault)
                    ? open.TryGetGlyphBounds(glyphs[i], in variation, out var gb)
                    : face.TryGetGlyphBounds(glyphs[i], out gb)))
            {
                continue;
            }
            // Skip only bounds that are empty on both axes.
            if (gb.Width <= 0f && gb.Height <= 0f) continue;

            float gl = gb.Left * scale;
            float gt = gb.Top * scale;
            float gr = gb.Right * scale;
            float gbo = gb.Bottom * scale;

            if (oblique)
            {
                // Shear shifts x by -y * 0.25 at each vertical extreme. For example, gt = -8 and
                // gbo = 2 give -0.5 and 2, so the left edge moves by -0.5 and the right edge by 2.
                float tOb1 = -gbo * ObliqueTangent;
                float tOb2 = -gt * ObliqueTangent;
                // Min and Max are used because the signs of top and bottom vary, for instance for
                // a glyph lying wholly on one side of the baseline.
                gl += Math.Min(tOb1, tOb2);
                gr += Math.Max(tOb1, tOb2);
            }
            if (bold)
            {
                // The extent is already in run units, so it is added after scaling and shear and
                // is not scaled again.
                gl -= extent;
                gt -= extent;
                gr += extent;
                gbo += extent;
            }

            minX = Math.Min(minX, origin.X + gl);
            minY = Math.Min(minY, origin.Y + gt);
            maxX = Math.Max(maxX, origin.X + gr);
            maxY = Math.Max(maxY, origin.Y + gbo);
            hasInk = true;
        }

        if (!hasInk) return Rect.Empty;
        return Rect.FromLTRB(minX, minY, maxX, maxY);
    }
}
