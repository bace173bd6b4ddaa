/*
 * Maps keyword names to integer codes. Each name gets its position in the names array, and alias
 * names can map to chosen codes. NameOf turns a code back into its primary name, and TryGet tries
 * an exact match before a span-based fallback.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;

namespace JalleDor.Css.Values;

/// <summary>
/// Keyword table: each name maps to its index, aliases map extra names to values;
/// lookups fall back to a lower-case span match.
/// </summary>
internal sealed class KeywordTable
{
    private readonly FrozenDictionary<string, int> _lookup;
    private readonly FrozenDictionary<string, int>.AlternateLookup<ReadOnlySpan<char>> _spanLookup;

    public KeywordTable(string[] names)
    {
        Names = names;
        var builder = new Dictionary<string, int>(names.Length, System.StringComparer.Ordinal);
        // Dictionary.Add throws on a repeated key, so names and aliases must all be distinct.
        for (var i = 0; i < names.Length; ++i)
            builder.Add(names[i], i);
        _lookup = builder.ToFrozenDictionary(System.StringComparer.Ordinal);
        // The alternate lookup lets the fallback query with a ReadOnlySpan<char> without building
        // a new string.
        _spanLookup = _lookup.GetAlternateLookup<System.ReadOnlySpan<char>>();
    }

    public KeywordTable(string[] names, (string Name, int Value)[] aliases)
    {
        Names = names;
        var builder = new Dictionary<string, int>(names.Length + aliases.Length, System.StringComparer.Ordinal);
        for (var i = 0; i < names.Length; ++i)
            builder.Add(names[i], i);
        foreach (var (name, value) in aliases)
            builder.Add(name, value);
        _lookup = builder.ToFrozenDictionary(System.StringComparer.Ordinal);
        _spanLookup = _lookup.GetAlternateLookup<System.ReadOnlySpan<char>>();
    }

    public string[] Names { get; }

    /// <summary>
    /// The unsigned cast also puts negative codes out of range. Any code with no name, including an
    /// alias value past the array, gives the empty string.
    /// </summary>
    public string NameOf(int value) => (uint)value < (uint)Names.Length ? Names[value] : string.Empty;

    public bool TryGet(string ident, out int value)
    {
        // An exact ordinal hit returns at once, and only a miss goes to the span fallback.
        if (_lookup.TryGetValue(ident, out value))
            return true;
        return CssProperties.TryGetLowerSpan(_spanLookup, ident.AsSpan(), out value);
    }
}
