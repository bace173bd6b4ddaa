/*
 * Forwards two, three or four ints to System.HashCode.Combine, whose results differ between
 * process runs.
 */
namespace JalleDor.Foundation;

public static class HashCodeCompat
{
    public static int Combine(int a, int b) => HashCode.Combine(a, b);
    public static int Combine(int a, int b, int c) => HashCode.Combine(a, b, c);
    public static int Combine(int a, int b, int c, int d) => HashCode.Combine(a, b, c, d);
}
