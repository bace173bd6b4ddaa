using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;

namespace JalleDor.Render.Raster;

/// <summary>
/// The colour-glyph data of one face, as the renderers consult it per glyph: COLR/CPAL layers and
/// sbix/CBDT bitmap strikes (read through <see cref="OpenTypeFace"/>, their PNG payloads decoded
/// here), or bitmaps the face renders itself through <see cref="FontFace.GetColorGlyph"/>. One
/// instance per face, kept while the face lives.
/// </summary>
internal sealed class ColorGlyphTables
{
    private const uint ColrTag = 0x434F4C52, CbdtTag = 0x43424454, SbixTag = 0x73626978;

    private static readonly ConditionalWeakTable<FontFace, ColorGlyphTables> s_tables = new();

    private readonly OpenTypeFace? _openType;

    private ColorGlyphTables(FontFace face)
    {
        _openType = face as OpenTypeFace;
        HasOpenTypeColorTables = !face.GetTable(ColrTag).IsEmpty || !face.GetTable(CbdtTag).IsEmpty || !face.GetTable(SbixTag).IsEmpty;
    }

    /// <summary>Whether the face carries COLR, CBDT or sbix data, so glyphs must be checked one by one.</summary>
    public bool HasOpenTypeColorTables { get; }

    public static ColorGlyphTables Get(FontFace face) => s_tables.GetValue(face, f => new ColorGlyphTables(f));

    /// <summary>The COLR layers of <paramref name="glyph"/>, bottom first, in palette <paramref name="paletteIndex"/>.</summary>
    public bool TryGetColrLayers(ushort glyph, out ColorGlyphLayer[] layers, int paletteIndex)
    {
        if (HasOpenTypeColorTables && _openType is not null
            && _openType.TryGetColorGlyphLayers(glyph, out IReadOnlyList<ColorGlyphLayer> found, paletteIndex) && found.Count > 0)
        {
            layers = found as ColorGlyphLayer[] ?? new List<ColorGlyphLayer>(found).ToArray();
            return true;
        }
        layers = Array.Empty<ColorGlyphLayer>();
        return false;
    }

    /// <summary>
    /// The colour bitmap of <paramref name="glyph"/> for <paramref name="deviceSize"/> device
    /// pixels, and where it goes relative to the glyph's pen position in run units.
    /// </summary>
    public bool TryGetBitmapGlyph(FontFace face, ushort glyph, float size, float deviceSize, out Bitmap? image, out Rect placement)
    {
        image = null;
        placement = default;
        if (!HasOpenTypeColorTables || !(deviceSize > 0f) || !(size > 0f)) { return false; }
        GlyphImage? glyphImage = face.GetColorGlyph(glyph, deviceSize);
        if (glyphImage is null) { return TryGetStrikeGlyph(glyph, size, deviceSize, out image, out placement); }
        // The bitmap is in device pixels of Scale logical pixels each; run units are deviceSize/size
        // device pixels.
        float toRun = size / deviceSize;
        image = glyphImage.Bitmap;
        placement = new Rect(glyphImage.Origin.X * toRun, glyphImage.Origin.Y * toRun,
            image.Width * glyphImage.Scale * toRun, image.Height * glyphImage.Scale * toRun);
        return true;
    }

    private const int MaxCachedBitmaps = 256;
    private readonly Dictionary<(ushort Glyph, int Ppem), Bitmap?> _bitmaps = new();

    /// <summary>
    /// A glyph from the face's sbix or CBDT strike nearest <paramref name="deviceSize"/>, its PNG
    /// decoded once per glyph and strike. The strike's pixel offsets scale by size / ppem.
    /// </summary>
    private bool TryGetStrikeGlyph(ushort glyph, float size, float deviceSize, out Bitmap? image, out Rect placement)
    {
        image = null;
        placement = default;
        if (_openType is null || !_openType.TryGetBitmapGlyph(glyph, deviceSize, out BitmapGlyphData data) || data.Ppem <= 0) { return false; }
        lock (_bitmaps)
        {
            if (!_bitmaps.TryGetValue((glyph, data.Ppem), out image))
            {
                // A PNG that does not decode leaves the glyph to its outline.
                try { image = JalleDor.Imaging.PngCodec.Decode(data.ImageBytes.ToArray()); }
                catch (Exception e) when (e is InvalidDataException or NotSupportedException) { image = null; }
                if (_bitmaps.Count >= MaxCachedBitmaps) { _bitmaps.Clear(); }
                _bitmaps[(glyph, data.Ppem)] = image;
            }
        }
        if (image is null) { return false; }
        float scale = size / data.Ppem;
        placement = new Rect(data.OriginX * scale, data.OriginY * scale, image.Width * scale, image.Height * scale);
        return true;
    }

    /// <summary>
    /// The paint of one layer: the run's own paint and brush for a foreground layer, otherwise
    /// the palette colour with the run's solid alpha applied.
    /// </summary>
    public static void ResolveLayerPaint(in ColorGlyphLayer layer, in PaintData paint, object? brush, out PaintData layerPaint, out object? layerBrush)
    {
        if (layer.UseForegroundColor || layer.Color is not Color color)
        {
            layerPaint = paint;
            layerBrush = brush;
            return;
        }
        float alpha = paint.IsSolid ? paint.Color.A : 1f;
        layerPaint = new PaintData(color.WithAlpha(color.A * alpha), -1, paint.BlendMode);
        layerBrush = null;
    }
}
