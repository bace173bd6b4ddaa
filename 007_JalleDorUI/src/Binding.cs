namespace JalleDor.UI;

/// <summary>
/// Binding helpers that read and write a bindable value through one overload set.
/// </summary>
public static class Binding
{
    /// <summary>
    /// The current value of a <see cref="State{T}"/> (reactive).
    /// </summary>
    public static T Get<T>(State<T> state)
        => state.Value;

    /// <summary>Non-reactive counterpart to the state overload; returns the passed value itself.</summary>
    public static T Get<T>(T value)
        => value;

    /// <summary>
    /// Writes <paramref name="value"/> into <paramref name="state"/>.
    /// </summary>
    public static void Set<T>(State<T> state, T value)
        => state.Value = value;
}
