/*
 * Holds a transform-origin as horizontal and vertical length-percentages plus a z offset written
 * in pixels. CssTransforms resolves X and Y against the reference box and uses Z as it is.
 */
namespace JalleDor.Css.Values;

/// <summary>The <c>transform-origin</c> property value.</summary>
public readonly struct CssTransformOrigin : System.IEquatable<CssTransformOrigin>
{
    public CssTransformOrigin(LengthPercentage x, LengthPercentage y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public LengthPercentage X { get; }

    public LengthPercentage Y { get; }

    public float Z { get; }

    public bool Equals(CssTransformOrigin o) => X.Equals(o.X) && Y.Equals(o.Y) && Z == o.Z;

    public override bool Equals(object obj) => obj is CssTransformOrigin o && Equals(o);

    public override int GetHashCode() => HashCodeCompat.Combine(X.GetHashCode(), Y.GetHashCode(), Z.GetHashCode());

    public static bool operator ==(CssTransformOrigin a, CssTransformOrigin b) => a.Equals(b);

    public static bool operator !=(CssTransformOrigin a, CssTransformOrigin b) => !a.Equals(b);

    /// <summary>
    /// Z is written only when it is nonzero, so an origin on the z = 0 plane prints as two values.
    /// </summary>
    public override string ToString() => X + " " + Y + (Z != 0 ? " " + ValueText.Px(Z) : "");
}
