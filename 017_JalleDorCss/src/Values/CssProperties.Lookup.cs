using System;
using System.Collections.Frozen;

namespace JalleDor.Css.Values;

public static partial class CssProperties
{
    /// <summary>
    /// Looks a name up after ASCII-lowercasing it into a stack buffer, so mixed-case input finds
    /// the lowercase key without allocating. Names longer than 128 characters never match.
    /// </summary>
    internal static bool TryGetLowerSpan<T>(FrozenDictionary<string, T>.AlternateLookup<ReadOnlySpan<char>> lookup, ReadOnlySpan<char> name, out T value)
    {
        if (name.Length > 128)
        {
            value = default!;
            return false;
        }

        Span<char> lower = stackalloc char[name.Length];
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            lower[i] = c is >= 'A' and <= 'Z' ? (char)(c + 32) : c;
        }

        return lookup.TryGetValue(lower, out value!);
    }
}
