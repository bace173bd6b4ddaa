namespace JalleDor.Svg.Xml;

/// <summary>Attribute name and value with source offset.</summary>
internal readonly struct XmlAttr
{
    public XmlAttr(string? prefix, string name, string value, int offset)
    {
        Prefix = prefix; Name = name; Value = value; Offset = offset;
    }
    public string? Prefix { get; }
    public string Name { get; }
    public string Value { get; }
    public int Offset { get; }
}

/// <summary>
/// Value always holds either a string or an XmlElement, since the two constructors are the only way
/// to set it.
/// </summary>
[System.Runtime.CompilerServices.Union]
internal readonly struct XmlContentItem : System.Runtime.CompilerServices.IUnion
{
    public XmlContentItem(string value) => Value = value;
    public XmlContentItem(XmlElement value) => Value = value;

    public object Value { get; }
}

/// <summary>XML element node.</summary>
internal sealed class XmlElement
{
    public XmlElement(string? prefix, string name, XmlAttr[] attributes, int offset)
    {
        Prefix = prefix; Name = name; Attributes = attributes; Offset = offset;
    }

    public string? Prefix { get; }
    public string Name { get; }
    public XmlAttr[] Attributes { get; }
    public int Offset { get; }
    public XmlElement? Parent { get; internal set; }
    public List<XmlElement>? Children { get; internal set; }
    public string? Text { get; internal set; }
    public List<XmlContentItem>? Content { get; internal set; }

    public string? GetAttribute(string name)
    {
        // The reference check is a fast path for names interned by NameTable; ordinal equality
        // covers names returned uninterned. Prefixed attributes never match.
        foreach (var a in Attributes) if (a.Prefix == null && (ReferenceEquals(a.Name, name) || a.Name == name)) return a.Value;
        return null;
    }
}

/// <summary>String interner that deduplicates element and attribute names within the same document.</summary>
internal sealed class NameTable
{
    // Per-process random seed, so colliding names cannot be precomputed.
    private static readonly uint Seed = (uint)(Environment.TickCount * unchecked((int)0x9E3779B1)
        ^ Guid.NewGuid().GetHashCode());
    /// <summary>
    /// Bucket chain node; the hash is stored so Grow can redistribute without rehashing text.
    /// </summary>
    private sealed class Entry
    {
        public readonly string Value;
        public readonly int Hash;
        public Entry? Next;
        public Entry(string value, int hash, Entry? next) { Value = value; Hash = hash; Next = next; }
    }

    // Longest bucket chain searched before a new name is returned without being interned,
    // which keeps lookups bounded under hash collisions.
    private const int MaxChain = 16;

    private Entry?[] _buckets = new Entry?[64];
    private int _count;

    public string Get(string source, int start, int length)
    {
        // Seeded multiply-xor hash over the chars; the final shift folds high bits into the low
        // bits used for the bucket index.
        uint h = Seed ^ 2166136261u;
        for (int i = 0; i < length; i++) h = (h ^ source[start + i]) * 16777619u;
        h ^= h >> 15;
        int hash = unchecked((int)h);
        // The bucket count is always a power of two, so masking selects the bucket.
        int index = hash & (_buckets.Length - 1);
        int chain = 0;
        for (var e = _buckets[index]; e != null; e = e.Next)
        {
            if (e.Hash == hash && e.Value.Length == length
                && string.CompareOrdinal(e.Value, 0, source, start, length) == 0)
            {
                return e.Value;
            }
            chain++;
        }

        var value = source.Substring(start, length);
        // Past the chain limit a fresh, uninterned string is returned, so equal names may be
        // distinct instances.
        if (chain >= MaxChain)
        {
            return value;
        }
        _buckets[index] = new Entry(value, hash, _buckets[index]);
        // Grows when entries exceed twice the bucket count, e.g. on the 129th entry with 64
        // buckets.
        if (++_count > _buckets.Length * 2)
        {
            Grow();
        }
        return value;
    }

    private void Grow()
    {
        var buckets = new Entry?[_buckets.Length * 2];
        foreach (var head in _buckets)
        {
            for (var e = head; e != null;)
            {
                var next = e.Next;
                // Each entry keeps its stored hash; relinking reverses chain order, which lookups
                // do not depend on.
                int index = e.Hash & (buckets.Length - 1);
                e.Next = buckets[index];
                buckets[index] = e;
                e = next;
            }
        }
        _buckets = buckets;
    }
}
