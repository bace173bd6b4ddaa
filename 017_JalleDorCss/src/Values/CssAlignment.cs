/*
 * Packs CSS box-alignment values into one integer: the low six bits hold a keyword position from a
 * KeywordTable, and two higher bits carry the `safe` or `unsafe` flag. AlignmentParsers reads
 * keyword text into that encoding, using per-property bit masks to decide which positions may
 * follow an overflow keyword. Format turns an encoded value back into text. CssAlignment's helpers
 * pull the flag and the position apart again for each of the six alignment enums.
 */
namespace JalleDor.Css.Values;

/// <summary>
/// Overflow behaviour bits of a CSS alignment value: the <c>safe</c> / <c>unsafe</c>
/// flags are kept in the high two bits of the stored integer, next to the value
/// enums below.
/// </summary>
public static class CssAlignment
{
    /// <summary>Mask of the value portion, without the overflow flags.</summary>
    public const int ValueMask = 0x3F;
    /// <summary>
    /// The flags sit just above ValueMask, so a position up to 63 and a flag share one byte; `safe
    /// center` with center at position 5 is stored as 0x45.
    /// </summary>
    public const int SafeFlag = 0x40;
    public const int UnsafeFlag = 0x80;
    /// <summary>
    /// Both flag bits together; GetOverflow keeps only these bits, while Position keeps only
    /// ValueMask.
    /// </summary>
    public const int OverflowMask = 0xC0;

    /// <summary>
    /// For 0x45 the result is the 0x40 bits, read as a CssAlignmentOverflow.
    /// </summary>
    public static CssAlignmentOverflow GetOverflow(CssJustifyContent v)
        => (CssAlignmentOverflow)((byte)v & OverflowMask);
    public static CssAlignmentOverflow GetOverflow(CssAlignContent v)
        => (CssAlignmentOverflow)((byte)v & OverflowMask);
    public static CssAlignmentOverflow GetOverflow(CssAlignItems v)
        => (CssAlignmentOverflow)((byte)v & OverflowMask);
    public static CssAlignmentOverflow GetOverflow(CssAlignSelf v)
        => (CssAlignmentOverflow)((byte)v & OverflowMask);
    public static CssAlignmentOverflow GetOverflow(CssJustifyItems v)
        => (CssAlignmentOverflow)((byte)v & OverflowMask);
    public static CssAlignmentOverflow GetOverflow(CssJustifySelf v)
        => (CssAlignmentOverflow)((byte)v & OverflowMask);

    /// <summary>
    /// Masks off the position and compares what remains with the enum's Safe member; a value
    /// without a flag is neither safe nor unsafe.
    /// </summary>
    public static bool IsSafe(CssJustifyContent v) => (v & (CssJustifyContent)OverflowMask) == CssJustifyContent.Safe;
    public static bool IsSafe(CssAlignContent v) => (v & (CssAlignContent)OverflowMask) == CssAlignContent.Safe;
    public static bool IsSafe(CssAlignItems v) => (v & (CssAlignItems)OverflowMask) == CssAlignItems.Safe;
    public static bool IsSafe(CssAlignSelf v) => (v & (CssAlignSelf)OverflowMask) == CssAlignSelf.Safe;
    public static bool IsSafe(CssJustifyItems v) => (v & (CssJustifyItems)OverflowMask) == CssJustifyItems.Safe;
    public static bool IsSafe(CssJustifySelf v) => (v & (CssJustifySelf)OverflowMask) == CssJustifySelf.Safe;

    public static bool IsUnsafe(CssJustifyContent v) => (v & (CssJustifyContent)OverflowMask) == CssJustifyContent.Unsafe;
    public static bool IsUnsafe(CssAlignContent v) => (v & (CssAlignContent)OverflowMask) == CssAlignContent.Unsafe;
    public static bool IsUnsafe(CssAlignItems v) => (v & (CssAlignItems)OverflowMask) == CssAlignItems.Unsafe;
    public static bool IsUnsafe(CssAlignSelf v) => (v & (CssAlignSelf)OverflowMask) == CssAlignSelf.Unsafe;
    public static bool IsUnsafe(CssJustifyItems v) => (v & (CssJustifyItems)OverflowMask) == CssJustifyItems.Unsafe;
    public static bool IsUnsafe(CssJustifySelf v) => (v & (CssJustifySelf)OverflowMask) == CssJustifySelf.Unsafe;

    /// <summary>
    /// Drops the flag bits, so 0x45 gives back position 5, the index Format looks up in the keyword
    /// table.
    /// </summary>
    public static CssJustifyContent Position(CssJustifyContent v) => (CssJustifyContent)((byte)v & ValueMask);
    public static CssAlignContent Position(CssAlignContent v) => (CssAlignContent)((byte)v & ValueMask);
    public static CssAlignItems Position(CssAlignItems v) => (CssAlignItems)((byte)v & ValueMask);
    public static CssAlignSelf Position(CssAlignSelf v) => (CssAlignSelf)((byte)v & ValueMask);
    public static CssJustifyItems Position(CssJustifyItems v) => (CssJustifyItems)((byte)v & ValueMask);
    public static CssJustifySelf Position(CssJustifySelf v) => (CssJustifySelf)((byte)v & ValueMask);
}

internal static class AlignmentParsers
{
    // Bit set of the value positions admitting a positional fallback after `safe` /
    // `unsafe`.
    private static ulong Mask(KeywordTable table, params string[] names)
    {
        ulong m = 0;
        // Names absent from the table are skipped; each found position sets bit `pos`, so
        // positions must stay below 64 to get a distinct bit.
        foreach (var n in names)
            if (table.TryGet(n, out int pos)) m |= 1UL << pos;
        return m;
    }

    /// <summary>
    /// Computed once per table; each mask lists the keywords allowed after `safe` or `unsafe` for
    /// one property, e.g. `left` and `right` for justify-content but not align-content.
    /// </summary>
    private static readonly ulong s_justifyContentPos = Mask(KeywordTables.CssJustifyContent,
        "flex-start", "flex-end", "start", "end", "center", "left", "right");
    private static readonly ulong s_alignContentPos = Mask(KeywordTables.CssAlignContent,
        "flex-start", "flex-end", "start", "end", "center");
    private static readonly ulong s_alignItemsPos = Mask(KeywordTables.CssAlignItems,
        "flex-start", "flex-end", "start", "end", "center", "self-start", "self-end");
    private static readonly ulong s_alignSelfPos = Mask(KeywordTables.CssAlignSelf,
        "flex-start", "flex-end", "start", "end", "center", "self-start", "self-end");
    private static readonly ulong s_justifyItemsPos = Mask(KeywordTables.CssJustifyItems,
        "start", "end", "center", "left", "right", "flex-start", "flex-end", "self-start", "self-end");
    private static readonly ulong s_justifySelfPos = Mask(KeywordTables.CssJustifySelf,
        "start", "end", "center", "left", "right", "flex-start", "flex-end", "self-start", "self-end");

    public static CssValue CssJustifyContent(ref ValueReader r) => Parse(ref r, KeywordTables.CssJustifyContent, s_justifyContentPos);
    public static CssValue CssAlignContent(ref ValueReader r) => Parse(ref r, KeywordTables.CssAlignContent, s_alignContentPos);
    public static CssValue CssAlignItems(ref ValueReader r) => Parse(ref r, KeywordTables.CssAlignItems, s_alignItemsPos);
    public static CssValue CssAlignSelf(ref ValueReader r) => Parse(ref r, KeywordTables.CssAlignSelf, s_alignSelfPos);
    public static CssValue CssJustifyItems(ref ValueReader r) => Parse(ref r, KeywordTables.CssJustifyItems, s_justifyItemsPos);
    public static CssValue CssJustifySelf(ref ValueReader r) => Parse(ref r, KeywordTables.CssJustifySelf, s_justifySelfPos);

    /// <summary>
    /// Dispatches the six alignment properties; any other id returns null without touching the
    /// reader.
    /// </summary>
    public static CssValue? ParseProperty(CssPropertyId id, ref ValueReader r) => id switch
    {
        CssPropertyId.JustifyContent => CssJustifyContent(ref r),
        CssPropertyId.AlignContent => CssAlignContent(ref r),
        CssPropertyId.AlignItems => CssAlignItems(ref r),
        CssPropertyId.AlignSelf => CssAlignSelf(ref r),
        CssPropertyId.JustifyItems => CssJustifyItems(ref r),
        CssPropertyId.JustifySelf => CssJustifySelf(ref r),
        _ => null,
    };

    private static CssValue? Parse(ref ValueReader r, KeywordTable table, ulong positionalMask)
    {
        // Saved so that any failure after consuming a keyword can rewind the reader.
        var start = r.Position;
        string? keyword = r.PeekIdentLower();
        if (keyword is null)
            return null;

        if (keyword is "safe" or "unsafe")
        {
            int flag = keyword == "safe" ? CssAlignment.SafeFlag : CssAlignment.UnsafeFlag;
            r.Advance();
            string? second = r.PeekIdentLower();
            // `safe center` stores center's position ORed with SafeFlag. `safe stretch`, or `safe`
            // alone, rewinds and fails because no masked position follows.
            if (second is not null && second != "last-baseline"
                && table.TryGet(second, out int pos) && ((1UL << pos) & positionalMask) != 0)
            {
                r.Advance();
                return KeywordValue.Of(pos | flag);
            }
            r.Position = start;
            return null;
        }

        // `first baseline` maps to the table's `baseline` entry and `last baseline` to
        // `last-baseline`; `first` without `baseline`, or a table lacking the entry, rewinds and
        // fails.
        if (keyword is "first" or "last")
        {
            r.Advance();
            if (r.TryIdent("baseline"))
            {
                string baseline = keyword == "last" ? "last-baseline" : "baseline";
                if (table.TryGet(baseline, out int position))
                    return KeywordValue.Of(position);
            }
            r.Position = start;
            return null;
        }

        // The literal `last-baseline` identifier is refused, so that position is reachable only
        // through `last baseline`; a plain keyword carries no flag bits.
        if (keyword == "last-baseline" || !table.TryGet(keyword, out int value))
            return null;
        r.Advance();
        return KeywordValue.Of(value);
    }

    /// <summary>
    /// The position's name comes from the table, and `last-baseline` prints as two words. One flag
    /// adds its prefix, e.g. 0x40 plus center gives `safe center`; no flag, or both flags, prints
    /// the position alone.
    /// </summary>
    public static string Format(int value, KeywordTable table)
    {
        int overflow = value & CssAlignment.OverflowMask;
        var pos = table.NameOf(value & CssAlignment.ValueMask);
        if (pos == "last-baseline")
            pos = "last baseline";
        return overflow switch
        {
            CssAlignment.SafeFlag => "safe " + pos,
            CssAlignment.UnsafeFlag => "unsafe " + pos,
            _ => pos,
        };
    }
}
