/*
 * Forwards two-, three- and four-value hash combining straight to System.HashCode.Combine, with no
 * mixing of its own.
 */
namespace JalleDor;

internal static class HashCodeCompat
{
    public static int Combine(int a, int b) => System.HashCode.Combine(a, b);
    public static int Combine(int a, int b, int c) => System.HashCode.Combine(a, b, c);
    public static int Combine(int a, int b, int c, int d) => System.HashCode.Combine(a, b, c, d);
}
