/*
 * Compares strings case-insensitively for ASCII letters only: A–Z fold to a–z and every other
 * character, including non-ASCII letters, must match exactly. EqualsIgnoreCase, StartsWith,
 * EndsWith and the case-insensitive path of Contains all route through RegionEquals, and Comparer
 * pairs that equality with a hash that folds case the same way.
 */
using System;
using System.Collections.Generic;

namespace JalleDor.Css.Syntax;

internal static class AsciiCase
{
    private static char Lower(char c)
    {
        // Adding 32 maps 'A' (65) to 'a' (97), so 'É' and 'é' stay distinct.
        return c >= 'A' && c <= 'Z' ? (char)(c + 32) : c;
    }


    public static bool EqualsIgnoreCase(string? a, string? b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null)
            return false;
        // Needed because RegionEquals reads a.Length characters from b without checking b's
        // length.
        if (a.Length != b.Length)
            return false;

        bool same = RegionEquals(a, 0, b, 0, a.Length, ignoreCase: true);
        return same;
    }


    /// <summary>
    /// Callers must keep both regions inside their strings; an out-of-range index throws from the
    /// indexer.
    /// </summary>
    public static bool RegionEquals(string a, int aStart, string b, int bStart, int length, bool ignoreCase)
    {
        if (!ignoreCase)
            return string.CompareOrdinal(a, aStart, b, bStart, length) == 0;

        for (int i = 0; i < length; i++)
        {
            char ca = a[aStart + i];
            char cb = b[bStart + i];
            if (ca != cb && Lower(ca) != Lower(cb))
                return false;
        }
        return true;
    }


    public static bool StartsWith(string s, string prefix, bool ignoreCase)
    {
        if (s.Length < prefix.Length)
            return false;
        return RegionEquals(s, 0, prefix, 0, prefix.Length, ignoreCase);
    }


    public static bool EndsWith(string s, string suffix, bool ignoreCase)
    {
        if (s.Length < suffix.Length)
            return false;
        return RegionEquals(s, s.Length - suffix.Length, suffix, 0, suffix.Length, ignoreCase);
    }


    public static bool Contains(string s, string value, bool ignoreCase)
    {
        if (!ignoreCase)
            return s.IndexOf(value, StringComparison.Ordinal) >= 0;

        // An empty value matches at i = 0, since a zero-length region compares equal.
        for (int i = 0; i + value.Length <= s.Length; i++)
        {
            if (RegionEquals(s, i, value, 0, value.Length, ignoreCase: true))
                return true;
        }
        return false;
    }


    public static readonly IEqualityComparer<string> Comparer = new AsciiComparer();

    private sealed class AsciiComparer : IEqualityComparer<string>
    {
        public bool Equals(string? x, string? y) => EqualsIgnoreCase(x, y);

        public int GetHashCode(string obj)
        {
            unchecked
            {
                // FNV-1a over lowered characters, so "Div" and "div" hash alike, as
                // EqualsIgnoreCase requires.
                uint hash = 2166136261;
                foreach (char raw in obj)
                    hash = (hash ^ Lower(raw)) * 16777619u;
                return (int)hash;
            }
        }
    }
}
