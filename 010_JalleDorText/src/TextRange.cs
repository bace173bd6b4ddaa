/*
 * A start and end pair over UTF-16 code units that may be reversed. Min, Max, Length and Contains
 * read it without regard to order, while equality, hashing and IsEmpty use the raw ends, so (5, 2)
 * and (2, 5) are unequal yet both have Length 3.
 */
namespace JalleDor.Text;

/// <summary>A JavaScript UTF-16 code-unit interval, not a grapheme or Unicode scalar range.</summary>
public readonly struct TextRange : IEquatable<TextRange>
{
    public TextRange(int start, int end)
    {
        Start = start;
        End = end;
    }

    public int Start { get; }
    public int End { get; }

    public int Min => Math.Min(Start, End);
    public int Max => Math.Max(Start, End);
    public int Length => Max - Min;
    public bool IsEmpty => Start == End;
    public bool IsReversed => End < Start;

    public TextRange Normalize() => new TextRange(Min, Max);

    /// <summary>
    /// Half-open: for (2, 5) only offsets 2, 3 and 4 match, and an empty range contains nothing.
    /// </summary>
    public bool Contains(int offset) => offset >= Min && offset < Max;

    /// <summary>
    /// A negative length gives a reversed range, e.g. FromLength(5, -3) is (5, 2).
    /// </summary>
    public static TextRange FromLength(int start, int length) => new TextRange(start, start + length);

    public bool Equals(TextRange other) => Start == other.Start && End == other.End;

    public override bool Equals(object obj) => obj is TextRange range && Equals(range);

    public override int GetHashCode() => HashCodeCompat.Combine(Start, End);

    public static bool operator ==(TextRange a, TextRange b) => a.Equals(b);

    public static bool operator !=(TextRange a, TextRange b) => !a.Equals(b);

    public override string ToString() => $"[{Start}, {End})";
}
