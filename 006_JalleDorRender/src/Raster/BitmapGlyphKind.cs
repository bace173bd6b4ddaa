/*
 * Names the two bitmap glyph table formats, stored as one byte each.
 */
namespace JalleDor.Render.Raster;
internal enum BitmapGlyphKind : byte { Sbix, Cbdt }
