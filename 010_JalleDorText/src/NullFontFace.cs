/*
 * Stands in as a font face that maps no characters: one shared instance with fixed metrics on a
 * 1000-unit em, one glyph, a 500-unit advance for any glyph, and no tables, colour glyphs or
 * variation axes. TryGetGlyph always misses with glyph 0, and GetOutline reports success for glyph
 * 0 without adding anything to the sink.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;

namespace JalleDor.Text
{
    internal sealed class NullFontFace : FontFace
    {
        public static readonly NullFontFace Instance = new();

        /// <summary>
        /// Private, so Instance is the only face of this type.
        /// </summary>
        private NullFontFace()
        {
            Descriptor = new FontDescriptor("", default, FontStyle.Normal, FontStretch.Normal);
            // Ascender and descender together span the full 1000 units: 800 above the baseline and
            // 200 below.
            Metrics = new FontMetrics
            {
                UnitsPerEm = 1000, Ascender = 800, Descender = -200, XHeight = 500, CapHeight = 700,
                UnderlinePosition = -100, UnderlineThickness = 50, StrikeoutPosition = 300, StrikeoutThickness = 50,
                XMax = 500, YMin = -200, YMax = 800, AdvanceWidthMax = 500,
            };
        }

        public override FontDescriptor Descriptor { get; }
        public override FontMetrics Metrics { get; }
        public override int GlyphCount => 1;
        public override OutlineFormat OutlineFormat => OutlineFormat.None;

        public override ReadOnlyMemory<byte> GetTable(uint tag) => ReadOnlyMemory<byte>.Empty;
        public override bool TryGetGlyph(int codePoint, out ushort glyph) { glyph = 0; return false; }
        public override int GetAdvance(ushort glyph) => 500;
        public override bool GetOutline(ushort glyph, in FontVariation variation, PathBuilder sink, in Matrix3x2 transform) => glyph == 0;
        public override GlyphImage GetColorGlyph(ushort glyph, float size) => null;
        public override IReadOnlyList<VariationAxis> Axes => Array.Empty<VariationAxis>();
    }
}
