namespace JalleDor.Css.Values;

/// <summary>
/// A computed keyword value. The keyword is identified by its raw ordinal in
/// a heterogeneous <see cref="int"/> domain (the parser owns the enums and
/// casts). Ordinals below 256 are served from a shared cache.
/// </summary>
internal sealed class KeywordValue : CssValue
{
    /// <summary>
    /// Built once when the type initializes, so every ordinal from 0 to 255 maps to a single shared
    /// instance.
    /// </summary>
    private static readonly KeywordValue[] s_cache = CreateCache();

    private KeywordValue(int value) => Value = value;

    public int Value { get; }

    private static KeywordValue[] CreateCache()
    {
        var cache = new KeywordValue[256];
        for (var i = 0; i < cache.Length; i++)
            cache[i] = new KeywordValue(i);
        return cache;
    }

    /// <summary>
    /// The unsigned compare also sends negative ordinals to a new instance: -1 becomes 4294967295,
    /// which is past the 256 cached entries.
    /// </summary>
    public static KeywordValue Of(int value) =>
        (uint)value < (uint)s_cache.Length ? s_cache[value] : new KeywordValue(value);
}
