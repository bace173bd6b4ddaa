using JalleDor.Text.OpenType.Layout;

namespace JalleDor.Text.Shaping
{
    /// <summary>A GSUB/GPOS lookup in a plan: its index, the glyph mask it applies under and its ZWJ/ZWNJ handling.</summary>
    internal readonly record struct PlannedLookup(int Index, uint Mask, bool AutoZwj, bool AutoZwnj, OtLookup Lookup);

    /// <summary>A feature's bits in the glyph mask: the value of glyph i is (mask &amp; Mask) &gt;&gt; Shift.</summary>
    internal readonly record struct FeatureMask(uint Tag, int Shift, uint Mask);
}
