/*
 * Describes the space a layout pass offers a box in one axis, which is either a definite pixel
 * amount or a min-content or max-content request, and pairs a width and a height of these into the
 * constraints used for measuring. Definite builds every definite value, clamps it and sends
 * unusable input to MaxContent, and Shrink goes back through Definite so the same clamping
 * applies. The two content kinds carry NaN, so equality and hashing look only at their Kind.
 */
using System;
using System.Runtime.CompilerServices;

namespace JalleDor.Layout;

public enum AvailableSpaceKind : byte
{
    Definite, MinContent, MaxContent
}

public readonly struct AvailableSpace : IEquatable<AvailableSpace>
{
    private AvailableSpace(AvailableSpaceKind kind, float value)
    {
        Kind = kind;
        Value = value;
    }

    public AvailableSpaceKind Kind { get; }
    public float Value { get; }
    public bool IsDefinite => Kind == AvailableSpaceKind.Definite;

    public static AvailableSpace Definite(float value)
    {
        // Negative infinity is not caught here and becomes 0 below. For example, Definite(-5)
        // gives 0px and Definite(2e9) gives 1e9px.
        if (float.IsNaN(value) || float.IsPositiveInfinity(value)) { return MaxContent; }
        return new(AvailableSpaceKind.Definite, value < 0f ? 0f : Math.Min(value, 1e9f));
    }
    public static AvailableSpace MinContent => new(AvailableSpaceKind.MinContent, float.NaN);
    public static AvailableSpace MaxContent => new(AvailableSpaceKind.MaxContent, float.NaN);

    /// <summary>
    /// Definite(100).Shrink(30) gives 70px, and Shrink(130) clamps to 0px.
    /// </summary>
    internal AvailableSpace Shrink(float amount) =>
        Kind == AvailableSpaceKind.Definite ? Definite(Value - amount) : this;

    /// <summary>
    /// Comparing the NaN values of two MinContent spaces would make them unequal, so Value counts
    /// only for Definite.
    /// </summary>
    public bool Equals(AvailableSpace o) => Kind == o.Kind && (Kind != AvailableSpaceKind.Definite || Value == o.Value);
    public override bool Equals(object? obj) => obj is AvailableSpace a && Equals(a);
    /// <summary>
    /// The 0 here keeps content kinds hashing the same, to match Equals.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine((int)Kind, IsDefinite ? Value.GetHashCode() : 0);
    public static bool operator ==(AvailableSpace a, AvailableSpace b) => a.Equals(b);
    public static bool operator !=(AvailableSpace a, AvailableSpace b) => !a.Equals(b);
    public override string ToString() => Kind switch
    {
        AvailableSpaceKind.MinContent => "min-content",
        AvailableSpaceKind.MaxContent => "max-content",
        _ => FormattableString.Invariant($"{Value}px"),
    };
}

public readonly struct MeasureConstraints : IEquatable<MeasureConstraints>
{
    public MeasureConstraints(AvailableSpace width, AvailableSpace height)
    {
        Width = width;
        Height = height;
    }

    public AvailableSpace Width { get; }
    public AvailableSpace Height { get; }
    public bool Equals(MeasureConstraints o) => Width.Equals(o.Width) && Height.Equals(o.Height);
    public override bool Equals(object? obj) => obj is MeasureConstraints a && Equals(a);
    public override int GetHashCode() => HashCodeCompat.Combine(Width.GetHashCode(), Height.GetHashCode());
    public override string ToString() => $"({Width}, {Height})";
}
