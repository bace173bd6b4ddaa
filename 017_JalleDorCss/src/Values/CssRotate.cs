/*
 * Holds a rotate property value as an axis and an angle in degrees, or the none value when built
 * with default, and turns it back into CSS text. The private flag tells an explicit zero rotation
 * apart from none, so new CssRotate(0, 0, 0, 0) neither equals None nor reports IsNone.
 */
namespace JalleDor.Css.Values;

/// <summary>The individual <c>rotate</c> property value.</summary>
public readonly struct CssRotate : System.IEquatable<CssRotate>
{
    private readonly bool IsSpecified;

    public CssRotate(float x, float y, float z, float angle)
    {
        IsSpecified = true;
        AxisX = x;
        AxisY = y;
        AxisZ = z;
        Angle = angle;
    }

    public static CssRotate None => default;

    public bool IsNone => !IsSpecified;

    public float AxisX { get; }

    public float AxisY { get; }

    public float AxisZ { get; }

    public float Angle { get; }

    /// <summary>True for a rotation about the visual z-axis.</summary>
    public bool Is2D => AxisX == 0 && AxisY == 0;

    public bool Equals(CssRotate o)
        => IsSpecified == o.IsSpecified && AxisX == o.AxisX && AxisY == o.AxisY && AxisZ == o.AxisZ && Angle == o.Angle;

    public override bool Equals(object obj)
        => obj is CssRotate o && Equals(o);

    public override int GetHashCode()
        => HashCodeCompat.Combine(AxisX.GetHashCode(), AxisY.GetHashCode(), AxisZ.GetHashCode(), Angle.GetHashCode());

    public override string ToString()
    {
        if (IsNone)
            return "none";
        string a = ValueText.Number(Angle) + "deg";
        // Picks the shortest form: (0, 0, 1, 45) gives "45deg", and (2, 0, 0, 30) gives "x 30deg"
        // because only the axis sign matters. (0, 0, -1, 45) and (0, 0, 0, 45) both fall through
        // to "z 45deg", and (-1, 0, 0, 30) gives "-1 0 0 30deg".
        if (Is2D && AxisZ > 0)
            return a;
        if (AxisY == 0 && AxisZ == 0 && AxisX > 0)
            return "x " + a;
        if (AxisX == 0 && AxisZ == 0 && AxisY > 0)
            return "y " + a;
        if (AxisX == 0 && AxisY == 0)
            return "z " + a;
        return ValueText.Number(AxisX) + " " + ValueText.Number(AxisY) + " " + ValueText.Number(AxisZ) + " " + a;
    }
}
