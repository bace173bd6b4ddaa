/*
 * Value types for positions in markup source: a span of character offsets, and a line and column
 * counted from 1.
 */
using System;

namespace JalleDor.Markup.Compiler;

/// <summary>A range of characters in a source text: start offset and length.</summary>
public readonly struct TextSpan : IEquatable<TextSpan>
{
    public TextSpan(int start, int length)
    {
        Start = start;
        Length = length;
    }

    public int Start { get; }
    public int Length { get; }
    public int End => Start + Length;

    /// <summary>
    /// FromBounds(3, 7) gives Start 3 and Length 4.
    /// </summary>
    public static TextSpan FromBounds(int start, int end) => new(start, end - start);

    /// <summary>
    /// The span is half-open and End is excluded: (3, 4) covers offsets 3 to 6 and prints as
    /// [3..7), and an empty span contains nothing.
    /// </summary>
    public bool Contains(int position) => position >= Start && position < End;

    public bool Equals(TextSpan other) => Start == other.Start && Length == other.Length;
    public override bool Equals(object? obj) => obj is TextSpan other && Equals(other);
    public override int GetHashCode() => (Start * 397) ^ Length;
    public static bool operator ==(TextSpan left, TextSpan right) => left.Equals(right);
    public static bool operator !=(TextSpan left, TextSpan right) => !left.Equals(right);

    public override string ToString() => "[" + Start + ".." + End + ")";
}

/// <summary>A 1-based line and column (unlike Roslyn's 0-based LinePosition).</summary>
public readonly struct LinePosition
{
    /// <summary>
    /// The generator subtracts one from each field, clamped at zero, to reach Roslyn's positions.
    /// </summary>
    public LinePosition(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }
    public int Column { get; }

    public override string ToString() => Line + ":" + Column;
}
