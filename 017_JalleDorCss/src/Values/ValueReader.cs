using System.Collections.Generic;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>
/// Forward cursor over a component-value list for the value parsers. Position is the raw index
/// (whitespace included) so callers can save and restore it; Peek, Next, AtEnd and the Try*
/// helpers look past whitespace.
/// </summary>
public ref struct ValueReader
{
    private readonly IReadOnlyList<CssComponentValue> _values;

    public ValueReader(IReadOnlyList<CssComponentValue> values)
    {
        _values = values ?? System.Array.Empty<CssComponentValue>();
        Position = 0;
    }

    public ValueReader(CssComponentValue value) : this(new[] { value })
    {
    }

    /// <summary>Raw index of the next value to read, whitespace included.</summary>
    public int Position { get; set; }

    /// <summary>True when only whitespace (or nothing) is left.</summary>
    public readonly bool AtEnd => NextIndex() >= _values.Count;

    /// <summary>The next non-whitespace value, or null at the end; does not move.</summary>
    public readonly CssComponentValue? Peek()
    {
        int i = NextIndex();
        return i < _values.Count ? _values[i] : null;
    }

    /// <summary>The value at raw index <paramref name="index"/>, whitespace included; null past the end.</summary>
    public readonly CssComponentValue? PeekAt(int index)
        => index >= 0 && index < _values.Count ? _values[index] : null;

    /// <summary>The next value's identifier text in lower case, or null when it is no identifier.</summary>
    public readonly string? PeekIdentLower()
        => Peek() is CssToken { Type: CssTokenType.Ident } t ? t.Value.ToLowerInvariant() : null;

    /// <summary>Reads the next non-whitespace value; null at the end.</summary>
    public CssComponentValue? Next()
    {
        int i = NextIndex();
        if (i >= _values.Count)
        {
            Position = _values.Count;
            return null;
        }

        Position = i + 1;
        return _values[i];
    }

    /// <summary>Steps past the next non-whitespace value.</summary>
    public void Advance() => Next();

    public void SkipWhitespace() => Position = NextIndex();

    /// <summary>Consumes the next value when it is the identifier <paramref name="lower"/> (ASCII case-insensitive).</summary>
    public bool TryIdent(string lower)
    {
        if (Peek() is CssToken t && t.IsIdent(lower))
        {
            Next();
            return true;
        }

        return false;
    }

    public bool TryComma()
    {
        if (Peek() is CssToken { Type: CssTokenType.Comma })
        {
            Next();
            return true;
        }

        return false;
    }

    public bool TryDelim(char c)
    {
        if (Peek() is CssToken t && t.IsDelim(c))
        {
            Next();
            return true;
        }

        return false;
    }

    private readonly int NextIndex()
    {
        int i = Position < 0 ? 0 : Position;
        while (i < _values.Count && _values[i] is CssToken { Type: CssTokenType.Whitespace })
        {
            i++;
        }

        return i;
    }
}
