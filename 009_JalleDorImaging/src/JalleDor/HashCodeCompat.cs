using System;

namespace JalleDor;

/// <summary>Combines integer fields into a hash code.</summary>
internal static class HashCodeCompat
{
    public static int Combine(int a, int b) => HashCode.Combine(a, b);

    public static int Combine(int a, int b, int c) => HashCode.Combine(a, b, c);

    public static int Combine(int a, int b, int c, int d) => HashCode.Combine(a, b, c, d);
}
