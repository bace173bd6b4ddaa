using JalleDor.Graphics.Text;

namespace JalleDor.Text.OpenType;

public sealed partial class OpenTypeFace
{
    /// <summary>
    /// Advance of <paramref name="glyph"/> at <paramref name="variation"/>; varied TrueType advances
    /// move by the gvar deltas of the glyph's phantom points.
    /// </summary>
    public int GetAdvance(ushort glyph, in FontVariation variation)
    {
        int advance = GetAdvance(glyph);
        if (variation.IsDefault || Glyf is not { } glyf || Fvar is not { } fvar || Gvar is not { } gvar || fvar.Axes.Length == 0 || glyph >= _numGlyphs)
            return advance;
        var outline = new GlyphOutline();
        var coords = new float[fvar.Axes.Length];
        try
        {
            fvar.Normalize(variation, Avar, coords);
            glyf.Decode(glyph, outline, gvar, coords);
        }
        catch (InvalidFontException)
        {
            return advance;
        }
        return Math.Max(0, (int)MathF.Round(advance + outline.AdvanceDelta));
    }

    /// <summary>
    /// Bounds of <paramref name="glyph"/> at <paramref name="variation"/>, in the y-down space of
    /// <see cref="TryGetGlyphBounds(ushort, out Rect)"/>; varied TrueType outlines are measured from
    /// their points.
    /// </summary>
    public bool TryGetGlyphBounds(ushort glyph, in FontVariation variation, out Rect bounds)
    {
        if (variation.IsDefault || Glyf is not { } glyf || Fvar is not { } fvar || Gvar is not { } gvar || fvar.Axes.Length == 0)
            return TryGetGlyphBounds(glyph, out bounds);
        bounds = default;
        if (glyph >= _numGlyphs) return false;
        var outline = new GlyphOutline();
        var coords = new float[fvar.Axes.Length];
        try
        {
            fvar.Normalize(variation, Avar, coords);
            glyf.Decode(glyph, outline, gvar, coords);
        }
        catch (InvalidFontException)
        {
            return false;
        }
        if (outline.PointCount == 0) return false;
        float xMin = float.MaxValue, yMin = float.MaxValue, xMax = float.MinValue, yMax = float.MinValue;
        foreach (var p in outline.Points)
        {
            xMin = Math.Min(xMin, p.X); xMax = Math.Max(xMax, p.X);
            yMin = Math.Min(yMin, p.Y); yMax = Math.Max(yMax, p.Y);
        }
        bounds = new Rect(xMin, -yMax, xMax - xMin, yMax - yMin);
        return true;
    }
}
