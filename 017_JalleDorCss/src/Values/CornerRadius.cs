/*
 * Holds one corner's horizontal and vertical radius as two LengthPercentage values. Equality, the
 * operators and the hash are built from the two radii field by field. ToString collapses the pair
 * to a single value when both radii are equal.
 */
namespace JalleDor.Css.Values;

/// <summary>A corner radius with separate horizontal and vertical radii.</summary>
public readonly struct CornerRadius : IEquatable<CornerRadius>
{
    public CornerRadius(LengthPercentage horizontal, LengthPercentage vertical)
    {
        Horizontal = horizontal;
        Vertical = vertical;
    }

    public LengthPercentage Horizontal { get; }

    public LengthPercentage Vertical { get; }

    /// <summary>True when both radii are fixed zero lengths.</summary>
    public bool IsZero => Horizontal.IsFixed && Horizontal.Length == 0f && Vertical.IsFixed && Vertical.Length == 0f;

    public bool Equals(CornerRadius other) => Horizontal.Equals(other.Horizontal) && Vertical.Equals(other.Vertical);

    public override bool Equals(object? obj) => obj is CornerRadius other && Equals(other);

    public override int GetHashCode() => HashCodeCompat.Combine(Horizontal.GetHashCode(), Vertical.GetHashCode());

    public static bool operator ==(CornerRadius a, CornerRadius b) => a.Equals(b);

    public static bool operator !=(CornerRadius a, CornerRadius b) => !a.Equals(b);

    /// <summary>
    /// When the radii are equal, only one value is written; otherwise the horizontal radius comes
    /// first, then a space, then the vertical radius.
    /// </summary>
    public override string ToString()
        => Horizontal.Equals(Vertical) ? Horizontal.ToString() : Horizontal.ToString() + " " + Vertical.ToString();
}
