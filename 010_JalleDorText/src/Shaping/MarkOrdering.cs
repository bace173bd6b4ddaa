using JalleDor.Unicode;

namespace JalleDor.Text.Shaping;

/// <summary>
/// Combining classes as used to reorder marks before shaping: some Hebrew, Arabic, Thai and
/// Tibetan classes are renumbered so that marks sort in the order fonts expect.
/// </summary>
internal static class MarkOrdering
{
    public static byte ModifiedCombiningClass(int cp)
    {
        // Tai Tham sakot and Tibetan KU RU KHA sort last; TSA-PHRU sorts before other marks.
        if (cp is 0x1A60 or 0x0FC6) return 254;
        if (cp == 0x0F39) return 127;
        int ccc = UnicodeData.GetCombiningClass(cp);
        return ccc switch
        {
            // Hebrew points: sheva, hataf vowels, ... in logical font order.
            10 => 22, 11 => 15, 12 => 16, 13 => 17, 14 => 23, 15 => 18, 16 => 19, 17 => 20, 18 => 21,
            19 => 14, 20 => 24, 21 => 12, 22 => 25, 23 => 13, 24 => 10, 25 => 11,
            // Arabic: shadda before the vowel marks.
            27 => 28, 28 => 29, 29 => 30, 30 => 31, 31 => 32, 32 => 33, 33 => 27,
            // Thai sara u/uu.
            103 => 3,
            // Tibetan vowel signs.
            130 => 132, 132 => 131,
            _ => (byte) ccc,
        };
    }
}
