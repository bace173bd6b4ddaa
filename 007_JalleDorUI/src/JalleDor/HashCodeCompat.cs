using System;

namespace JalleDor;

/// <summary>
/// Thin wrappers over System.HashCode.Combine for two to four int values.
/// </summary>
internal static class HashCodeCompat
{
    /// <summary>
    /// HashCode uses a per-process random seed, so results must not be stored across runs.
    /// </summary>
    public static int Combine(int a, int b) => HashCode.Combine(a, b);
    public static int Combine(int a, int b, int c) => HashCode.Combine(a, b, c);
    public static int Combine(int a, int b, int c, int d) => HashCode.Combine(a, b, c, d);
}
