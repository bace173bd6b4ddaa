
namespace JalleDor.Css;

/// <summary>
/// Zero-based offset and one-based line/column within CSS text for diagnostics.
/// </summary>
public readonly struct SourcePosition : IEquatable<SourcePosition>, IComparable<SourcePosition>
{
    #region Declaration

    /// <summary>
    /// Initializes a new instance of the <see cref="SourcePosition"/> struct.
    /// </summary>
    /// <param name="offset">Zero-based offset.</param>
    /// <param name="line">One-based line number.</param>
    /// <param name="column">One-based column number.</param>
    public SourcePosition(int offset, int line, int column)
    {
        Offset = offset;
        Line = line;
        Column = column;
    }

    /// <summary>
    /// Gets the zero-based offset.
    /// </summary>
    public int Offset { get; }

    /// <summary>
    /// Gets the one-based line number.
    /// </summary>
    public int Line { get; }

    /// <summary>
    /// Gets the one-based column number.
    /// </summary>
    public int Column { get; }

    #endregion


    #region IEquatable

    /// <summary>
    /// Determines whether this position equals another.
    /// </summary>
    public bool Equals(SourcePosition other)
    {
        // Equality needs offset, line and column to all match, while CompareTo looks at Offset
        // only. Two positions with the same offset but a different line or column compare as 0 yet
        // are not equal.
        return Offset == other.Offset && Line == other.Line && Column == other.Column;
    }


    /// <summary>
    /// Determines whether this position equals <paramref name="obj"/>.
    /// </summary>
    public override bool Equals(object? obj)
    {
        return obj is SourcePosition other && Equals(other);
    }


    /// <summary>
    /// Returns the hash code for this position.
    /// </summary>
    public override int GetHashCode()
    {
        // Hashes all three fields, matching Equals.
        return HashCodeCompat.Combine(Offset, Line, Column);
    }
    #endregion


    #region IComparable

    /// <summary>
    /// Compares this position with another by offset.
    /// </summary>
    public int CompareTo(SourcePosition other)
    {
        return Offset.CompareTo(other.Offset);
    }
    #endregion


    #region Operators

    /// <summary>
    /// Determines whether two positions are equal.
    /// </summary>
    public static bool operator ==(SourcePosition a, SourcePosition b)
    {
        return a.Equals(b);
    }


    /// <summary>
    /// Determines whether two positions are not equal.
    /// </summary>
    public static bool operator !=(SourcePosition a, SourcePosition b)
    {
        return !a.Equals(b);
    }
    #endregion


    public override string ToString()
    {
        return FormattableString.Invariant($"{Line}:{Column}");
    }
}
