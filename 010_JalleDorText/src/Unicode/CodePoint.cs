using System.Text;

namespace JalleDor.Unicode;

/// <summary>UTF-16 code point helpers. Unpaired surrogates decode to U+FFFD, one unit long.</summary>
public static class CodePoint
{
    public const int ReplacementCharacter = 0xFFFD;

    public static bool IsValid(int cp) => Rune.IsValid(cp);

    public static int Utf16Length(int cp) => cp >= 0x10000 ? 2 : 1;

    /// <summary>Code point starting at <paramref name="index"/>.</summary>
    public static int Decode(ReadOnlySpan<char> text, int index) => Decode(text, index, out _);

    /// <summary>As the <c>out</c> form, writing the length into a reused variable.</summary>
    public static int Decode(char[] text, int index, ref int length)
    {
        int cp = Decode(text, index, out int n);
        length = n;
        return cp;
    }

    public static int Decode(ReadOnlySpan<char> text, int index, out int length)
    {
        char c = text[index];
        if (char.IsHighSurrogate(c) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
        {
            length = 2;
            return char.ConvertToUtf32(c, text[index + 1]);
        }
        length = 1;
        return char.IsSurrogate(c) ? ReplacementCharacter : c;
    }

    /// <summary>Code point ending just before <paramref name="index"/>.</summary>
    public static int DecodeBefore(ReadOnlySpan<char> text, int index, out int length)
    {
        char c = text[index - 1];
        if (char.IsLowSurrogate(c) && index >= 2 && char.IsHighSurrogate(text[index - 2]))
        {
            length = 2;
            return char.ConvertToUtf32(text[index - 2], c);
        }
        length = 1;
        return char.IsSurrogate(c) ? ReplacementCharacter : c;
    }

    /// <summary>Writes the UTF-16 form of <paramref name="cp"/>; returns the units written.</summary>
    public static int Encode(int cp, Span<char> destination)
    {
        if (cp >= 0x10000)
        {
            cp -= 0x10000;
            destination[0] = (char) (0xD800 + (cp >> 10));
            destination[1] = (char) (0xDC00 + (cp & 0x3FF));
            return 2;
        }
        destination[0] = (char) cp;
        return 1;
    }
}
