/*
 * Bit masks over a lookup's flag word; the three ignore bits match the GDEF glyph-class props 2, 4
 * and 8, and the high byte holds a mark attachment class.
 */
using JalleDor.Text.OpenType.Layout.Model;
using JalleDor.Text.OpenType.Model;

namespace JalleDor.Text.OpenType.Layout;

internal static class LookupFlags
{
    public const int RightToLeft = 1;
    public const int IgnoreBaseGlyphs = 2;
    public const int IgnoreLigatures = 4;
    public const int IgnoreMarks = 8;
    public const int IgnoreFlags = IgnoreBaseGlyphs | IgnoreLigatures | IgnoreMarks;
    public const int UseMarkFilteringSet = 16;
    public const int MarkAttachmentType = 0xFF00;
}
