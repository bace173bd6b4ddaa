/*
 * Provides named table-tag constants and converts between up to four printable ASCII characters
 * and the big-endian packed uint form those constants use.
 */
namespace JalleDor.Text.OpenType;

/// <summary>Four-byte OpenType tag packing helpers.</summary>
public static class OpenTypeTag
{
    public const uint Head = 0x68656164;
    public const uint Hhea = 0x68686561;
    public const uint Maxp = 0x6D617870;
    public const uint Hmtx = 0x686D7478;
    public const uint Cmap = 0x636D6170;
    public const uint Loca = 0x6C6F6361;
    public const uint Glyf = 0x676C7966;
    public const uint Name = 0x6E616D65;
    public const uint OS2 = 0x4F532F32;
    public const uint Post = 0x706F7374;
    public const uint Kern = 0x6B65726E;
    public const uint Cff = 0x43464620;
    public const uint Cff2 = 0x43464632;
    public const uint Gsub = 0x47535542;
    public const uint Gpos = 0x47504F53;
    public const uint Gdef = 0x47444546;
    public const uint Fvar = 0x66766172;
    public const uint Avar = 0x61766172;
    public const uint Gvar = 0x67766172;
    public const uint Sbix = 0x73626978;
    public const uint Cbdt = 0x43424454;
    public const uint Cblc = 0x43424C43;
    public const uint Colr = 0x434F4C52;
    public const uint Cpal = 0x4350414C;
    public const uint Morx = 0x6D6F7278;
    public const uint Kerx = 0x6B657278;

    /// <summary>Packs a four-ASCII-character tag.</summary>
    public static uint Make(string tag)
    {
        if (tag == null) throw new System.ArgumentNullException(nameof(tag));
        if (tag.Length > 4) throw new System.ArgumentException("A tag has at most four characters.", nameof(tag));
        uint value = 0;
        // Shorter tags are padded with spaces. Make("ab") packs 'a', 'b', ' ', ' ' into
        // 0x61622020, and an empty string gives four spaces. Each character must lie between space
        // and tilde inclusive.
        for (int i = 0; i < 4; i++)
        {
            char ch = i < tag.Length ? tag[i] : ' ';
            if (ch is < ' ' or > '~')
                throw new System.ArgumentException("A tag consists of printable ASCII characters.", nameof(tag));
            value = (value << 8) | ch;
        }
        return value;
    }

    /// <summary>Formats a tag back to printable ASCII, replacing odd bytes with <c>?</c>.</summary>
    public static string ToString(uint tag)
    {
        Span<char> chars = stackalloc char[4];
        for (int i = 0; i < 4; i++)
        {
            // The first character comes from the highest byte, and bytes outside 32–126 become
            // '?'. ToString(Make("ab")) returns "ab" followed by two spaces.
            byte b = (byte)(tag >> (24 - i * 8));
            chars[i] = b is >= 32 and <= 126 ? (char)b : '?';
        }
        return new string(chars);
    }
}
