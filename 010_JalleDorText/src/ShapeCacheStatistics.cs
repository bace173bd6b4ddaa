namespace JalleDor.Text;

/// <summary>Shape cache counters and size.</summary>
public readonly struct ShapeCacheStatistics
{
    /// <summary>
    /// Values are read together under the cache lock, so they form a consistent snapshot.
    /// Characters is the sum of the cached keys' text lengths.
    /// </summary>
    internal ShapeCacheStatistics(long hits, long misses, int count, long chars)
    {
        Hits = hits;
        Misses = misses;
        Count = count;
        Characters = chars;
    }

    /// <summary>Gets the number of cache hits.</summary>
    public long Hits { get; }

    /// <summary>Gets the number of cache misses.</summary>
    public long Misses { get; }

    /// <summary>Gets the number of cache entries.</summary>
    public int Count { get; }

    /// <summary>Gets the total text length of all entries.</summary>
    public long Characters { get; }

    /// <inheritdoc/>
    public override string ToString() => $"{Count} entries, {Characters} chars, {Hits} hits, {Misses} misses";
}
