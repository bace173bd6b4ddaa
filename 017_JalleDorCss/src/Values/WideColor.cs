using System;

namespace JalleDor.Css.Values;

/// <summary>
/// A color in one of the CSS color spaces; components keep their space's own units.
/// <see cref="Missing"/> flags the none keyword per component (bit i for component i).
/// </summary>
internal readonly struct WideColor : IEquatable<WideColor>
{
    public WideColor(CssColorSpace space, double c0, double c1, double c2, double alpha, byte missing = 0)
    { Space = space; C0 = c0; C1 = c1; C2 = c2; Alpha = alpha; Missing = missing; }

    public CssColorSpace Space { get; }
    public double C0 { get; }
    public double C1 { get; }
    public double C2 { get; }
    public double Alpha { get; }
    public byte Missing { get; }

    /// <summary>
    /// Bit i marks component i as none. For example, Missing = 0b101 flags C0 and C2.
    /// </summary>
    public bool IsMissing(int i) => (Missing & (1 << i)) != 0;
    /// <summary>
    /// Any index other than 0–2 returns Alpha.
    /// </summary>
    public double this[int i] => i switch { 0 => C0, 1 => C1, 2 => C2, _ => Alpha };

    /// <summary>
    /// Nothing is marked missing.
    /// </summary>
    public static WideColor FromSrgb(Color c) => new(CssColorSpace.Srgb, c.R, c.G, c.B, c.A);

    /// <summary>
    /// double.Equals treats NaN as equal to NaN, so a color with NaN components still equals
    /// itself.
    /// </summary>
    public bool Equals(WideColor o) => Space == o.Space && C0.Equals(o.C0) && C1.Equals(o.C1)
        && C2.Equals(o.C2) && Alpha.Equals(o.Alpha) && Missing == o.Missing;
    public override bool Equals(object? obj) => obj is WideColor o && Equals(o);
    /// <summary>
    /// Every field used by Equals feeds the hash, so equal colors always hash the same.
    /// </summary>
    public override int GetHashCode() => HashCodeCompat.Combine((int)Space, C0.GetHashCode(), C1.GetHashCode(), C2.GetHashCode()) ^ Alpha.GetHashCode() ^ Missing;
}
