using JalleDor.Unicode;

namespace JalleDor.Text.Shaping;

/// <summary>
/// Glyph property bits: the GDEF class and what substitution made the glyph.
/// </summary>
internal static class GlyphProps
{
    /// <summary>
    /// The class bits share their values with the GDEF glyph property constants. Preserve is 112.
    /// </summary>
    public const ushort
        BaseGlyph = 2,
        Ligature = 4,
        Mark = 8,
        ClassMask = BaseGlyph | Ligature | Mark,
        Substituted = 16,
        Ligated = 32,
        Multiplied = 64,
        Preserve = Substituted | Ligated | Multiplied;
}
