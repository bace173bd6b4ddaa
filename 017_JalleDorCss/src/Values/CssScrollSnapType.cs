/*
 * Holds a parsed scroll-snap-type as an immutable axis plus mandatory flag with value equality.
 * ToString prints "none" for the None axis whatever the flag is. Otherwise it writes the axis and
 * appends " mandatory" only when set, so proximity is never written out.
 */
namespace JalleDor.Css.Values;

/// <summary>A specified <c>scroll-snap-type</c>: the snap axis and whether
/// snapping is mandatory.</summary>
public readonly struct CssScrollSnapType : IEquatable<CssScrollSnapType>
{
    public CssScrollSnapType(CssScrollSnapAxis axis, bool mandatory)
    {
        Axis = axis;
        Mandatory = mandatory;
    }

    public CssScrollSnapAxis Axis { get; }

    public bool Mandatory { get; }

    public bool Equals(CssScrollSnapType o) => Axis == o.Axis && Mandatory == o.Mandatory;

    public override bool Equals(object? obj) => obj is CssScrollSnapType other && Equals(other);

    /// <summary>
    /// Doubles the axis value and adds one when mandatory, so the two flags of one axis hash
    /// differently.
    /// </summary>
    public override int GetHashCode() => (byte)Axis * 2 + (Mandatory ? 1 : 0);

    public static bool operator ==(CssScrollSnapType a, CssScrollSnapType b) => a.Equals(b);

    public static bool operator !=(CssScrollSnapType a, CssScrollSnapType b) => !a.Equals(b);

    public override string ToString()
    {
        if (Axis == CssScrollSnapAxis.None) return "none";
        var axis = Axis switch
        {
            CssScrollSnapAxis.X => "x",
            CssScrollSnapAxis.Y => "y",
            CssScrollSnapAxis.Block => "block",
            CssScrollSnapAxis.Inline => "inline",
            _ => "both",
        };
        return Mandatory ? axis + " mandatory" : axis;
    }
}
