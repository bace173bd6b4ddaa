/*
 * Checks and decodes UTF-8. IndexOfInvalid skips ASCII and asks ValidateSequence how long each
 * multibyte sequence is; GetString and GetChars decode through Strict, which throws on invalid
 * bytes instead of substituting replacement characters.
 */
using System;
using System.Text;

namespace JalleDor.Diagnostics.Json;

internal static class Utf8Util
{
    public static readonly UTF8Encoding Strict = new(false, throwOnInvalidBytes: true);

    /// <summary>Length (2-4) of the valid sequence starting at <paramref name="i"/>, or 0.</summary>
    public static int ValidateSequence(ReadOnlySpan<byte> s, int i)
    {
        byte b0 = s[i];
        int need; byte min; byte max = 0xBF;
        // E0 and F0 raise the second-byte minimum to reject overlong forms, ED caps it at 0x9F to
        // exclude surrogates, and F4 caps it at 0x8F to stay within U+10FFFF; any other lead byte,
        // ASCII included, returns 0.
        if (b0 >= 0xC2 && b0 <= 0xDF) { need = 1; min = 0x80; }
        else if (b0 == 0xE0) { need = 2; min = 0xA0; }
        else if (b0 >= 0xE1 && b0 <= 0xEC) { need = 2; min = 0x80; }
        else if (b0 == 0xED) { need = 2; min = 0x80; max = 0x9F; }
        else if (b0 >= 0xEE && b0 <= 0xEF) { need = 2; min = 0x80; }
        else if (b0 == 0xF0) { need = 3; min = 0x90; }
        else if (b0 >= 0xF1 && b0 <= 0xF3) { need = 3; min = 0x80; }
        else if (b0 == 0xF4) { need = 3; min = 0x80; max = 0x8F; }
        else return 0;

        // The last byte needed sits at i+need, so a sequence cut off by the end of the input
        // counts as invalid.
        if (i + need >= s.Length) return 0;
        byte b1 = s[i + 1];
        if (b1 < min || b1 > max) return 0;
        for (int k = 2; k <= need; k++)
        {
            byte b = s[i + k];
            if (b < 0x80 || b > 0xBF) return 0;
        }
        return need + 1;
    }

    public static int IndexOfInvalid(ReadOnlySpan<byte> s)
    {
        int i = 0;
        while (i < s.Length)
        {
            if (s[i] < 0x80) { i++; continue; }
            int n = ValidateSequence(s, i);
            // For the bytes 0x41 0xC3 the result is 1, the index of the truncated lead byte.
            if (n == 0) return i;
            i += n;
        }
        return -1;
    }

    public static unsafe string GetString(ReadOnlySpan<byte> utf8)
    {
        if (utf8.IsEmpty) return string.Empty;
        fixed (byte* p = &utf8.GetPinnableReference())
            return Strict.GetString(p, utf8.Length);
    }

    public static unsafe int GetChars(ReadOnlySpan<byte> utf8, Span<char> dest)
    {
        if (utf8.IsEmpty) return 0;
        fixed (byte* p = &utf8.GetPinnableReference())
        fixed (char* d = &dest.GetPinnableReference())
            return Strict.GetChars(p, utf8.Length, d, dest.Length);
    }
}
