using System;

namespace JalleDor;

/// <summary>
/// Hash combining helpers over <see cref="HashCode"/>, used for the
/// small-struct identity hashes here.
/// </summary>
internal static class HashCodeCompat
{
    /// <summary>
    /// HashCode seeds its results per process, so these hashes must never be persisted or compared
    /// across runs.
    /// </summary>
    public static int Combine(int a, int b) => HashCode.Combine(a, b);
    public static int Combine(int a, int b, int c) => HashCode.Combine(a, b, c);
    public static int Combine(int a, int b, int c, int d) => HashCode.Combine(a, b, c, d);
}
