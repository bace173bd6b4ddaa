/*
 * Overloads for two, three or four integers that pass straight through to System.HashCode.Combine,
 * which mixes them into one hash.
 */
namespace JalleDor;

/// <summary>
/// Forwards hash combination to <see cref="global::System.HashCode"/>.
/// </summary>
internal static class HashCodeCompat
{
    public static int Combine(int a, int b) => global::System.HashCode.Combine(a, b);

    public static int Combine(int a, int b, int c) => global::System.HashCode.Combine(a, b, c);

    public static int Combine(int a, int b, int c, int d) => global::System.HashCode.Combine(a, b, c, d);
}
