/*
 * Holds a translate property value as x and y length-percentages and a z length, or none when
 * built with default. The private flag keeps a zero translation distinct from none.
 */
namespace JalleDor.Css.Values;

/// <summary>The individual <c>translate</c> property value.</summary>
public readonly struct CssTranslate : System.IEquatable<CssTranslate>
{
    private readonly bool IsSpecified;

    public CssTranslate(LengthPercentage x, LengthPercentage y, float z)
    {
        IsSpecified = true;
        X = x;
        Y = y;
        Z = z;
    }

    public static CssTranslate None => default;

    public bool IsNone => !IsSpecified;

    public LengthPercentage X { get; }

    public LengthPercentage Y { get; }

    public float Z { get; }

    public bool Equals(CssTranslate o)
        => IsSpecified == o.IsSpecified && X.Equals(o.X) && Y.Equals(o.Y) && Z == o.Z;

    public override bool Equals(object obj)
        => obj is CssTranslate o && Equals(o);

    public override int GetHashCode()
        => HashCodeCompat.Combine(X.GetHashCode(), Y.GetHashCode(), Z.GetHashCode(), IsSpecified ? 1 : 0);

    public override string ToString()
    {
        if (IsNone)
            return "none";
        if (Z != 0)
            return X + " " + Y + " " + ValueText.Px(Z);
        // A nonzero Z writes all three parts. Otherwise Y is dropped when it is a fixed length of
        // zero, and only X is printed.
        return Y.IsFixed && Y.Length == 0 ? X.ToString() : X + " " + Y;
    }
}
