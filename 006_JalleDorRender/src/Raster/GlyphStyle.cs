/*
 * Bit flags for glyph rendering styles, combinable, zero meaning plain rendering.
 */
namespace JalleDor.Render.Raster;

[System.Flags]
internal enum GlyphStyle : byte
{
    None = 0,
    SyntheticBold = 1 << 0,
    SyntheticOblique = 1 << 1,
    Aliased = 1 << 2,
}
