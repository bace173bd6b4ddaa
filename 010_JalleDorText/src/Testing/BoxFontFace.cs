/*
 * Serves a synthetic face for tests that maps every covered codepoint to one of three glyphs, all
 * sharing a single advance. Its 800 ascender and 200 descender exactly fill the 1000-unit em.
 * Outlines are plain rectangles in y-down units from -800 to 200. Table lookups return nothing for
 * any tag, and colour glyphs and variation axes are absent.
 */
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Text.Shaping;
using JalleDor.Unicode;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace JalleDor.Text.Testing;

/// <summary>
/// A one-em-square face whose every covered codepoint is a box. Every metric is checkable by hand.
/// </summary>
public sealed class BoxFontFace : FontFace
{
    public const int UnitsPerEm = 1000;
    public const ushort NotDefGlyph = 0;

    /// <summary>
    /// One advance wide and one em tall, from the ascender down to the descender.
    /// </summary>
    public const ushort BoxGlyph = 1;

    /// <summary>
    /// Covered and advances, with no outline.
    /// </summary>
    public const ushort EmptyGlyph = 2;

    private readonly Func<int, bool>? _coverage;
    private readonly int _advance;

    /// <summary>
    /// Weight and style only label the descriptor; the outlines are the same for every style.
    /// </summary>
    public BoxFontFace(string familyName = "Ahem", int advance = UnitsPerEm, Func<int, bool>? coverage = null,
        FontWeight weight = default, FontStyle style = default)
    {
        Descriptor = new FontDescriptor(familyName ?? throw new ArgumentNullException(nameof(familyName)),
            weight, style, FontStretch.Normal);
        // Negative advances clamp to zero, which leaves every glyph inkless: bounds report false
        // and outlines add no path.
        _advance = Math.Max(0, advance);
        _coverage = coverage;
        Metrics = new FontMetrics
        {
            UnitsPerEm = UnitsPerEm,
            Ascender = 800,
            Descender = -200,
            LineGap = 0,
            Hhea = new VerticalMetrics(800, -200, 0),
            Typo = new VerticalMetrics(800, -200, 0),
            Win = new VerticalMetrics(800, -200, 0),
            XHeight = 800,
            CapHeight = 800,
            UnderlinePosition = -100,
            UnderlineThickness = 50,
            StrikeoutPosition = 400,
            StrikeoutThickness = 50,
            IsFixedPitch = true,
            XMin = 0,
            YMin = -200,
            XMax = Math.Max(_advance, 1),
            YMax = 800,
            AdvanceWidthMax = _advance,
        };
    }

    public override FontDescriptor Descriptor { get; }

    public override FontMetrics Metrics { get; }

    public override int GlyphCount => 3;

    public override OutlineFormat OutlineFormat => OutlineFormat.TrueType;

    public override ReadOnlyMemory<byte> GetTable(uint tag) => ReadOnlyMemory<byte>.Empty;

    public override IReadOnlyList<VariationAxis> Axes => Array.Empty<VariationAxis>();

    public override GlyphImage? GetColorGlyph(ushort glyph, float size) => null;

    public override bool TryGetGlyph(int codePoint, out ushort glyph)
    {
        glyph = NotDefGlyph;
        // A null coverage predicate accepts every valid codepoint; a rejected one reports false
        // with the notdef glyph.
        if (!CodePoint.IsValid(codePoint) || _coverage != null && !_coverage(codePoint)) return false;
        // Separators, controls and format characters, such as U+0020 space, get the empty glyph,
        // which advances like any other glyph but draws nothing.
        bool zeroWidth = UnicodeData.GetGeneralCategory(codePoint) is
            GeneralCategory.SpaceSeparator or GeneralCategory.LineSeparator or GeneralCategory.ParagraphSeparator
            or GeneralCategory.Control or GeneralCategory.Format;
        glyph = zeroWidth ? EmptyGlyph : BoxGlyph;
        return true;
    }

    /// <summary>
    /// Every glyph id, including notdef and ids past the glyph count, gets the same advance.
    /// </summary>
    public override int GetAdvance(ushort glyph) => _advance;

    public override bool TryGetGlyphBounds(ushort glyph, out Rect bounds)
    {
        // The rectangle spans y from -800 to 200 in y-down units, ascender to descender; with
        // advance 0 it is still filled in, but the call returns false.
        bool inked = glyph == NotDefGlyph || glyph == BoxGlyph;
        bounds = inked
            ? new Rect(0, -800, _advance, 1000)
            : default;
        return inked && _advance > 0;
    }

    public override bool GetOutline(ushort glyph, in FontVariation variation, PathBuilder sink, in Matrix3x2 transform)
    {
        if (sink == null) throw new ArgumentNullException(nameof(sink));
        // Ids from 3 up yield no outline, while the empty glyph and a zero advance succeed with
        // nothing drawn.
        if (glyph >= GlyphCount) return false;
        if (glyph == EmptyGlyph || _advance == 0) return true;
        // Corners are (x0, y0) and (x1, y1), so this box runs from the origin to the advance and
        // from -800 to 200.
        AddBox(sink, transform, 0, -800, _advance, 200);
        if (glyph == NotDefGlyph)
        {
            // An inner counter wound the other way, inset by a tenth of the advance capped at a tenth of the em.
            float w = Math.Min(_advance, UnitsPerEm) * 0.1f;
            // With advance 1000, w is 100 and the counter runs from (900, -700) to (100, 100); it
            // starts at the right edge, so its winding opposes the outer box.
            if (_advance > 2f * w) AddBox(sink, transform, _advance - w, -800 + w, w, 200 - w);
        }

        return true;
    }

    /// <summary>
    /// The order of the two corners sets the winding; swapping x0 and x1 reverses it.
    /// </summary>
    private static void AddBox(PathBuilder sink, in Matrix3x2 m, float x0, float y0, float x1, float y1)
    {
        sink.MoveTo((Point)Vector2.Transform(new Vector2(x0, y0), m));
        sink.LineTo((Point)Vector2.Transform(new Vector2(x1, y0), m));
        sink.LineTo((Point)Vector2.Transform(new Vector2(x1, y1), m));
        sink.LineTo((Point)Vector2.Transform(new Vector2(x0, y1), m));
        sink.Close();
    }
}
