namespace JalleDor;

/// <summary>
/// Forwards integer hash-code combinations to <see cref="System.HashCode" />.
/// </summary>
internal static class HashCodeCompat
{
    /// <summary>Combines two hash codes into a single hash code.</summary>
    /// <param name="a">First hash code.</param>
    /// <param name="b">Second hash code.</param>
    /// <returns>Combined hash code.</returns>
    public static int Combine(int a, int b)
        => System.HashCode.Combine(a, b);

    /// <summary>Combines three hash codes into a single hash code.</summary>
    /// <param name="a">First hash code.</param>
    /// <param name="b">Second hash code.</param>
    /// <param name="c">Third hash code.</param>
    /// <returns>Combined hash code.</returns>
    public static int Combine(int a, int b, int c)
        => System.HashCode.Combine(a, b, c);

    /// <summary>Combines four hash codes into a single hash code.</summary>
    /// <param name="a">First hash code.</param>
    /// <param name="b">Second hash code.</param>
    /// <param name="c">Third hash code.</param>
    /// <param name="d">Fourth hash code.</param>
    /// <returns>Combined hash code.</returns>
    public static int Combine(int a, int b, int c, int d)
        => System.HashCode.Combine(a, b, c, d);
}
