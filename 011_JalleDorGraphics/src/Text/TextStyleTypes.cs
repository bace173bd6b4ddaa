/*
 * Font style, stretch and outline format values; stretch starts at 1, so 0 matches no named
 * member, and Truetype and Unknown alias TrueType and None.
 */
namespace JalleDor.Graphics.Text;

public enum FontStyle : byte { Normal = 0, Italic = 1, Oblique = 2 }

public enum FontStretch : byte
{
    UltraCondensed = 1, ExtraCondensed = 2, Condensed = 3,
    SemiCondensed = 4, Normal = 5, SemiExpanded = 6,
    Expanded = 7, ExtraExpanded = 8, UltraExpanded = 9,
}

public enum OutlineFormat : byte { None, TrueType, Cff, Cff2, Truetype = TrueType, Unknown = None }
