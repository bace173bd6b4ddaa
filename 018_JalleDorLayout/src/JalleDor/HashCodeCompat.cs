/*
 * Forwards two, three or four ints to System.HashCode.Combine, and every hash the layout value
 * types build goes through it.
 */
using System;

namespace JalleDor;

internal static class HashCodeCompat
{
    public static int Combine(int value1, int value2) => HashCode.Combine(value1, value2);

    public static int Combine(int value1, int value2, int value3) => HashCode.Combine(value1, value2, value3);

    public static int Combine(int value1, int value2, int value3, int value4) =>
        HashCode.Combine(value1, value2, value3, value4);
}
