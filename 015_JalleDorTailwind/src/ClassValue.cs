namespace JalleDor.Tailwind;

/// <summary>
/// A single class fragment or a null-suppressing one:
/// <code>ClassValue.When(open, "hidden")</code>
/// A string can be passed directly wherever a <see cref="ClassValue"/> is expected.
/// </summary>
public readonly struct ClassValue
{
    public readonly string? Value;

    private ClassValue(string? value) => Value = value;

    /// <summary>
    /// A null string gives the same empty fragment as When with a false condition.
    /// </summary>
    public static implicit operator ClassValue(string? value) => new(value);

    /// <summary>Contributes <paramref name="value"/> only when <paramref name="condition"/> holds.</summary>
    public static ClassValue When(bool condition, string value) => new(condition ? value : null);
}
