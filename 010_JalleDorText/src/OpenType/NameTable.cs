/*
 * Looks up naming strings by id, scanning every record with that id and keeping the one whose
 * platform, encoding and language score highest. It then decodes that record's bytes from the
 * string storage. FontNames runs this lookup once for each id it exposes. MacRoman converts
 * between Mac Roman bytes and characters for platform 1 records.
 */
using System.Text;

namespace JalleDor.Text.OpenType;

/// <summary>'name' — reads name records, preferring Windows/Unicode English strings.</summary>
internal static class NameTable
{
    public const ushort FamilyId = 1;
    public const ushort SubfamilyId = 2;
    public const ushort FullFontNameId = 4;
    public const ushort PostScriptNameId = 6;
    public const ushort TypographicFamilyId = 16;
    public const ushort TypographicSubfamilyId = 17;

    /// <summary>The string for <paramref name="nameId"/>, or null when absent or unreadable.</summary>
    public static string? Get(ReadOnlySpan<byte> table, int nameId)
    {
        if (table.Length < 6) return null;
        // Header: format, record count at 2 and storage offset at 4. The 12-byte records follow
        // from 6, each holding platform, encoding, language, name id, length and offset.
        int count = Be.U16(table, 2);
        int storage = Be.U16(table, 4);
        int best = -1, bestScore = -1;
        for (int i = 0; i < count; i++)
        {
            int rec = 6 + i * 12;
            if (rec + 12 > table.Length) break;
            if (Be.U16(table, rec + 6) != nameId) continue;
            int platform = Be.U16(table, rec), encoding = Be.U16(table, rec + 2), language = Be.U16(table, rec + 4);
            // Windows US English first, then other Windows and Unicode records, then Mac Roman.
            int score = platform switch
            {
                3 when encoding is 1 or 10 => language == 0x409 ? 4 : 3,
                0 => 2,
                1 when encoding == 0 => language == 0 ? 1 : 0,
                _ => -1,
            };
            // The strict comparison keeps the first record among equal scores; a record scoring -1
            // is never chosen.
            if (score > bestScore) { bestScore = score; best = rec; }
        }
        if (best < 0) return null;
        int length = Be.U16(table, best + 8), offset = storage + Be.U16(table, best + 10);
        if (offset + length > table.Length) return null;
        ReadOnlySpan<byte> bytes = table.Slice(offset, length);
        // Platform 1 records are decoded as Mac Roman whatever their language, and all others as
        // UTF-16 big-endian. An empty result is reported as null.
        string s = Be.U16(table, best) == 1 ? MacRoman.Decode(bytes) : Encoding.BigEndianUnicode.GetString(bytes);
        return s.Length == 0 ? null : s;
    }
}

/// <summary>The naming strings of a face.</summary>
public sealed class FontNames
{
    public FontNames() { }

    /// <summary>
    /// Each property is looked up on its own, so any of them may be null; the parameterless
    /// constructor leaves them all null.
    /// </summary>
    public FontNames(ReadOnlySpan<byte> table)
    {
        Family = NameTable.Get(table, NameTable.FamilyId);
        Subfamily = NameTable.Get(table, NameTable.SubfamilyId);
        FullName = NameTable.Get(table, NameTable.FullFontNameId);
        PostScriptName = NameTable.Get(table, NameTable.PostScriptNameId);
        TypographicFamily = NameTable.Get(table, NameTable.TypographicFamilyId);
        TypographicSubfamily = NameTable.Get(table, NameTable.TypographicSubfamilyId);
    }

    public string? Family { get; }
    public string? Subfamily { get; }
    public string? FullName { get; }
    public string? PostScriptName { get; }
    public string? TypographicFamily { get; }
    public string? TypographicSubfamily { get; }
}

/// <summary>The Mac OS Roman encoding of old 'name' records and (1, 0) cmap subtables.</summary>
internal static class MacRoman
{
    private const string High =
        "ÄÅÇÉÑÖÜáàâäãåçéèêëíìîïñóòôöõúùûü†°¢£§•¶ß®©™´¨≠ÆØ∞±≤≥¥µ∂∑∏π∫ªºΩæø¿¡¬√ƒ≈∆«»…\u00A0ÀÃÕŒœ–—“”‘’÷◊ÿŸ⁄€‹›ﬁﬂ‡·‚„‰ÂÊÁËÈÍÎÏÌÓÔ\uF8FFÒÚÛÙıˆ˜¯˘˙˚¸˝˛ˇ";

    /// <summary>
    /// Code points below 0x80 map to themselves; others map to 0x80 plus their first position in
    /// High. Anything outside the BMP or not in High fails, with value 0.
    /// </summary>
    public static bool TryEncode(int codePoint, out byte value)
    {
        if ((uint) codePoint < 0x80) { value = (byte) codePoint; return true; }
        int i = codePoint <= 0xFFFF ? High.IndexOf((char) codePoint) : -1;
        value = i >= 0 ? (byte) (0x80 + i) : (byte) 0;
        return i >= 0;
    }

    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        var chars = new char[bytes.Length];
        for (int i = 0; i < bytes.Length; i++)
            chars[i] = bytes[i] < 0x80 ? (char) bytes[i] : High[bytes[i] - 0x80];
        return new string(chars);
    }
}
