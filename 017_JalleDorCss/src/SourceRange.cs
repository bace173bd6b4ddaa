
namespace JalleDor.Css;

/// <summary>
/// Half-open CSS source range from <see cref="Start"/> to <see cref="End"/>.
/// </summary>
public readonly struct SourceRange : IEquatable<SourceRange>
{
    #region Declaration

    /// <summary>
    /// Initializes a new instance of the <see cref="SourceRange"/> struct.
    /// </summary>
    /// <param name="start">Inclusive start.</param>
    /// <param name="end">Exclusive end.</param>
    public SourceRange(SourcePosition start, SourcePosition end)
    {
        Start = start;
        End = end;
    }

    /// <summary>
    /// Gets the inclusive start.
    /// </summary>
    public SourcePosition Start { get; }

    /// <summary>
    /// Gets the exclusive end.
    /// </summary>
    public SourcePosition End { get; }

    /// <summary>
    /// Gets the length in characters.
    /// </summary>
    public int Length => End.Offset - Start.Offset;

    /// <summary>
    /// Gets a value indicating whether the range is empty.
    /// </summary>
    public bool IsEmpty => End.Offset == Start.Offset;

    #endregion


    /// <summary>
    /// Returns the union of two ranges.
    /// </summary>
    public static SourceRange Union(SourceRange a, SourceRange b)
    {
        // Takes the earlier start and the later end, so any gap between the ranges is covered:
        // [2,5) and [10,12) give [2,12). On equal offsets a wins, which decides which line and
        // column are kept.
        SourcePosition start = a.Start.Offset <= b.Start.Offset ? a.Start : b.Start;
        SourcePosition end = a.End.Offset >= b.End.Offset ? a.End : b.End;
        return new SourceRange(start, end);
    }


    /// <summary>
    /// Determines whether the range covers <paramref name="offset"/>.
    /// </summary>
    public bool Contains(int offset)
    {
        // End is exclusive: [4,7) covers 4, 5 and 6 but not 7. An empty range covers nothing.
        return offset >= Start.Offset && offset < End.Offset;
    }


    #region IEquatable

    /// <summary>
    /// Determines whether this range equals another.
    /// </summary>
    public bool Equals(SourceRange other)
    {
        // Compares whole positions, so ranges with equal offsets but a different line or column
        // are unequal.
        return Start.Equals(other.Start) && End.Equals(other.End);
    }


    /// <summary>
    /// Determines whether this range equals <paramref name="obj"/>.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is SourceRange other && Equals(other);
    }


    /// <summary>
    /// Returns the hash code for this range.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCodeCompat.Combine(Start.GetHashCode(), End.GetHashCode());
    }
    #endregion


    #region Operators

    /// <summary>
    /// Determines whether two ranges are equal.
    /// </summary>
    public static bool operator ==(SourceRange a, SourceRange b)
    {
        return a.Equals(b);
    }


    /// <summary>
    /// Determines whether two ranges are not equal.
    /// </summary>
    public static bool operator !=(SourceRange a, SourceRange b)
    {
        return !a.Equals(b);
    }
    #endregion


    public override string ToString()
    {
        // Prints both ends as line:column, for example "1:5-1:9".
        return FormattableString.Invariant($"{Start}-{End}");
    }
}
