/*
 * Forwards two, three or four integers to System.HashCode.Combine to combine their hash codes.
 */
namespace JalleDor;

internal static class HashCodeCompat
{
    public static int Combine(int a, int b) => HashCode.Combine(a, b);
    public static int Combine(int a, int b, int c) => HashCode.Combine(a, b, c);
    public static int Combine(int a, int b, int c, int d) => HashCode.Combine(a, b, c, d);
}
