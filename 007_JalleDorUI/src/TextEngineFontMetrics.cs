/*
 * Looks up a font face through the text engine and scales its metrics to the requested size, so
 * CSS can resolve font-relative units. GetMetrics builds a query from the family names (or the
 * engine's defaults when the list is empty), the weight and the style, then reads the matched
 * face's metrics. Values the face cannot supply become NaN, and a missing face or unusable scale
 * gives Unknown.
 */
using System;
using System.Collections.Generic;
using JalleDor.Css.Values;
using JalleDor.Graphics.Text;
using JalleDor.Text;

namespace JalleDor.UI;

// Bridges the text engine's font matching into the CSS metrics provider: font-relative
// units need face metrics that the Css layer cannot look up itself.
internal sealed class TextEngineFontMetrics : CssFontMetricsProvider
{
    private readonly TextEngine _text;

    public TextEngineFontMetrics(TextEngine text)
    {
        _text = text;
    }

    public override CssFontMetrics GetMetrics(FontFamilyList families, float weight, CssFontStyle style, float fontSize)
    {
        IReadOnlyList<string> names = families.Families.Count == 0
            ? _text.DefaultFontFamilies
            : Names(families);
        // Weight is clamped to 1..1000, then rounded: 1200 becomes 1000, 0 becomes 1, and 450.6
        // becomes 451.
        var q = new FontQuery(
            names, // Names allocates as needed
            new FontWeight((int)Math.Round(Math.Max(1f, Math.Min(1000f, weight)))),
            style switch
            {
                CssFontStyle.Italic => FontStyle.Italic,
                CssFontStyle.Oblique => FontStyle.Oblique,
                _ => FontStyle.Normal,
            },
            FontStretch.Normal);
        // Any failure other than out-of-memory yields unknown metrics.
        FontFace face;
        try { face = _text.Fonts.Match(in q); } catch (Exception e) when (e is not OutOfMemoryException) { face = null; }
        if (face is null) return CssFontMetrics.Unknown;
        FontMetrics m = face.Metrics;
        float scale = m.GetScale(fontSize);
        // Written as a negated comparison so that a NaN scale is also rejected.
        if (!(scale > 0f)) return CssFontMetrics.Unknown;
        // A zero or negative face metric becomes NaN instead of a zero length.
        return new CssFontMetrics(
            m.XHeight > 0 ? m.XHeight * scale : double.NaN,
            Advance(face, '0', scale),
            m.CapHeight > 0 ? m.CapHeight * scale : double.NaN,
            Advance(face, 0x6C34, scale),
            m.Ascender > 0 ? m.Ascender * scale : double.NaN);
    }

    private static double Advance(FontFace face, int codePoint, float scale)
    {
        // Glyph index 0 counts as a missing glyph.
        if (!face.TryGetGlyph(codePoint, out ushort g) || g == 0) return double.NaN;
        return (double)face.GetAdvance(g) * scale;
    }

    private static IReadOnlyList<string> Names(FontFamilyList list)
    {
        IReadOnlyList<FontFamilyName> src = list.Families;
        string[] names = new string[src.Count];
        for (int i = 0; i < names.Length; i++) names[i] = src[i].Name;
        return names;
    }
}
