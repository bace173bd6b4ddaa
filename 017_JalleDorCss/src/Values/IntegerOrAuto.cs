/*
 * Stores either an int or the auto keyword. Auto always carries Value 0, so Equals can compare
 * both fields directly. ToString prints the number in invariant culture or the word auto.
 */
using System.Globalization;

namespace JalleDor.Css.Values;

/// <summary>An integer value or the <c>auto</c> keyword.</summary>
public readonly struct IntegerOrAuto : IEquatable<IntegerOrAuto>
{
    public IntegerOrAuto(int value)
    {
        Value = value;
        IsAuto = false;
    }

    private IntegerOrAuto(bool auto)
    {
        Value = 0;
        IsAuto = auto;
    }

    public static IntegerOrAuto Auto => new IntegerOrAuto(true);

    public bool IsAuto { get; }

    public int Value { get; }

    public bool Equals(IntegerOrAuto other) => IsAuto == other.IsAuto && Value == other.Value;

    public override bool Equals(object? obj) => obj is IntegerOrAuto other && Equals(other);

    /// <summary>
    /// Auto hashes to -1, the same hash as the integer -1. Equals still tells them apart through
    /// IsAuto.
    /// </summary>
    public override int GetHashCode() => IsAuto ? -1 : Value;

    public static bool operator ==(IntegerOrAuto a, IntegerOrAuto b) => a.Equals(b);

    public static bool operator !=(IntegerOrAuto a, IntegerOrAuto b) => !a.Equals(b);

    public override string ToString() => IsAuto ? "auto" : Value.ToString(CultureInfo.InvariantCulture);
}
