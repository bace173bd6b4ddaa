using System.Runtime.CompilerServices;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Equality and hashing helpers for cache keys with float and color fields,
/// plus a random seed that is fixed for the lifetime of the process.
/// </summary>
internal static class KeyHash {
    /// <summary>
    /// Changes on every process start, so any hash that mixes it in can differ between runs and
    /// must never be persisted or compared across processes.
    /// </summary>
    public static readonly int Seed = Guid.NewGuid().GetHashCode();

    /// <summary>Equality of a float key field (NaN-stable, so equal keys hash and
    /// compare consistently).</summary>
    public static bool Same(float a, float b) => a.Equals(b);

    /// <summary>Channel-wise equality of a key <see cref="Color"/> (NaN-stable, so
    /// equal keys hash and compare consistently).</summary>
    public static bool Same(Color a, Color b) =>
        Same(a.R, b.R) && Same(a.G, b.G) && Same(a.B, b.B) && Same(a.A, b.A);

    /// <summary>Order-stable hash of a key <see cref="Color"/>, consistent with Same.</summary>
    public static int Hash(Color c) =>
        HashCodeCompat.Combine(c.R.GetHashCode(), c.G.GetHashCode(), c.B.GetHashCode(), c.A.GetHashCode());
}
