/*
 * Holds a scale property value as three per-axis factors, or none when built with default, and
 * writes it back as CSS text. A private flag keeps a scale of (0, 0, 0) distinct from none in
 * equality and hashing.
 */
namespace JalleDor.Css.Values;

/// <summary>The individual <c>scale</c> property value.</summary>
public readonly struct CssScale : System.IEquatable<CssScale>
{
    private readonly bool IsSpecified;

    public CssScale(float x, float y, float z)
    {
        IsSpecified = true;
        X = x;
        Y = y;
        Z = z;
    }

    public static CssScale None => default;

    public bool IsNone => !IsSpecified;

    public float X { get; }

    public float Y { get; }

    public float Z { get; }

    public bool Equals(CssScale o)
        => IsSpecified == o.IsSpecified && X == o.X && Y == o.Y && Z == o.Z;

    public override bool Equals(object obj)
        => obj is CssScale o && Equals(o);

    public override int GetHashCode()
        => HashCodeCompat.Combine(X.GetHashCode(), Y.GetHashCode(), Z.GetHashCode(), IsSpecified ? 1 : 0);

    public override string ToString()
    {
        if (IsNone)
            return "none";
        // Writes the fewest factors: (2, 2, 1) gives "2" and (2, 3, 1) gives "2 3". Any Z other
        // than 1, such as (2, 2, 2), writes all three.
        if (Z != 1)
            return ValueText.Number(X) + " " + ValueText.Number(Y) + " " + ValueText.Number(Z);
        return X == Y ? ValueText.Number(X) : ValueText.Number(X) + " " + ValueText.Number(Y);
    }
}
