using System;
using JalleDor.Graphics.Text;

namespace JalleDor.Text;

/// <summary>
/// Key identifying a shaped word: its text plus every shaping parameter.
/// </summary>
internal readonly struct ShapeKey : IEquatable<ShapeKey>
{
    /// <summary>Initializes a key over a shaping request's parameters.</summary>
    /// <remarks><paramref name="text"/> may alias caller memory; the engine detaches via
    /// <see cref="Detach"/> before storing a run.</remarks>
    public ShapeKey(ReadOnlyMemory<char> text, FontFace face, float size, bool rtl,
        Unicode.Script script, string? language, FontVariation variation,
        FontFeature[]? features = null, int context = 0)
    {
        // An empty feature array is stored as null, so an empty array and null compare and hash
        // the same.
        Features = features is null || features.Length == 0 ? null : features;
        Context = context;
        Text = text;

        Face = face;
        Size = size;
        Rtl = rtl;
        Script = script;
        Language = language;
        Variation = variation;
        // The face is hashed by identity to match the ReferenceEquals check in Equals.
        Hash = HashCodeCompat.Combine(HashCodeCompat.Combine(
            HashText(text.Span),
            System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(face), // face by identity
            size.GetHashCode()),
            HashCodeCompat.Combine(
            (rtl ? 1 : 0) | ((int)script << 1),
            language == null ? 0 : StringComparer.Ordinal.GetHashCode(language),
            variation.GetHashCode()));
        FontFeature[]? feats = Features;
        if (feats is not null)
        {
            foreach (FontFeature feature in feats)
            {
                // Start and End are left out of the hash. Equals still compares them, so keys that
                // match on everything else share a bucket but stay distinct.
                Hash = HashCodeCompat.Combine(Hash, (int)feature.Tag, (int)feature.Value);
            }
        }

        if (context != 0)
        {
            // Context is mixed in only when non-zero, so a context-free key hashes the same as one
            // built without the argument.
            Hash = HashCodeCompat.Combine(Hash, context);
        }
    }

    /// <summary>Gets the joining context key: 0 for a word shaped without surrounding
    /// context.</summary>
    public int Context { get; }

    public FontFeature[]? Features { get; }

    private static bool FeaturesEqual(FontFeature[]? a, FontFeature[]? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a is null || b is null || a.Length != b.Length)
        {
            return false;
        }

        for (int i = 0; i < a.Length; i++)
        {
            if (a[i].Tag != b[i].Tag || a[i].Value != b[i].Value || a[i].Start != b[i].Start || a[i].End != b[i].End)
            {
                return false;
            }
        }

        return true;
    }

    private static int HashText(ReadOnlySpan<char> text)
    {
        return string.GetHashCode(text);
    }

    private ShapeKey(in ShapeKey k, ReadOnlyMemory<char> text)
    {
        // Copies every field, including Hash. That stays valid because the replacement text has
        // the same content.
        this = k;
        Text = text;
    }

    /// <summary>Gets the text.</summary>
    public ReadOnlyMemory<char> Text { get; }

    /// <summary>Gets the face.</summary>
    public FontFace Face { get; }

    /// <summary>Gets the size.</summary>
    public float Size { get; }

    /// <summary>Gets the rtl.</summary>
    public bool Rtl { get; }

    /// <summary>Gets the script.</summary>
    public Unicode.Script Script { get; }

    /// <summary>Gets the language tag.</summary>
    public string? Language { get; }

    /// <summary>Gets the variation.</summary>
    public FontVariation Variation { get; }

    /// <summary>Gets the hash.</summary>
    public int Hash { get; }

    /// <summary>Returns a key whose text is an owned copy, for storing in the cache.</summary>
    public ShapeKey Detach()
    {
        // A memory that spans a whole string is already immutable and owned, so no copy is needed.
        if (System.Runtime.InteropServices.MemoryMarshal.TryGetString(Text, out string? owner, out int start, out int length) && start == 0 && length == owner!.Length)
        {
            // The key already spans an immutable string in full.
            return this;
        }

        // Any other memory, such as a slice of a reused char buffer, is copied into a new string.
        return new ShapeKey(in this, new string(Text.Span).AsMemory());
    }

    /// <inheritdoc/>
    public bool Equals(ShapeKey o)
        => Hash == o.Hash
           && ReferenceEquals(Face, o.Face)
           && Size.Equals(o.Size)
           && Rtl == o.Rtl
           && Script == o.Script
           && string.Equals(Language, o.Language, StringComparison.Ordinal)
           && Variation == o.Variation
           && Context == o.Context
           && FeaturesEqual(Features, o.Features)
           && Text.Span.SequenceEqual(o.Text.Span);

    public override bool Equals(object? obj)
        => obj is ShapeKey o && Equals(o);

    public override int GetHashCode()
        => Hash;
}

/// <summary>
/// Bounded least-recently-used cache of shaped word runs.
/// </summary>
/// <remarks>
/// Bounded by both entry count and total characters. Lock-protected.
/// </remarks>
internal sealed class ShapeCache
{
    /// <summary>
    /// Together with DefaultMaxChars, these are the two bounds enforced by eviction in Add.
    /// </summary>
    public const int DefaultMaxEntries = 16384;
    public const long DefaultMaxChars = 1048576L;
    /// <summary>
    /// Keeps words this long or shorter; longer words are never stored.
    /// </summary>
    public const int MaxWordLength = 96;

    private int _count;
    private readonly int _maxEntries;
    private readonly long _maxChars;

    // LRU list: most recently used at the front.
    private Node? _head;
    private Node? _tail;
    private long _chars;
    private long _hits;
    private long _misses;

    private readonly object _lock = new();
    /// <summary>
    /// Starts empty and is allocated on the first insert. Its length is always zero or a power of
    /// two, so that Hash &amp; (Length - 1) is a valid index; the mask also makes negative hashes
    /// non-negative.
    /// </summary>
    private Node?[] _buckets = Array.Empty<Node?>();

    public ShapeCache(int maxEntries, long maxChars)
    {
        _maxEntries = maxEntries;
        _maxChars = maxChars;
    }

    /// <summary>Gets the node.</summary>
    private Node? FindNode(in ShapeKey key)
    {
        Node?[] buckets = _buckets;
        if (buckets.Length == 0)
        {
            return null;
        }

        // Each bucket is a singly linked chain through HashNext.
        int index = key.Hash & (buckets.Length - 1);
        for (Node? node = buckets[index]; node is not null; node = node.HashNext)
        {
            if (node.Key.Equals(key))
            {
                return node;
            }
        }

        return null;
    }

    /// <summary>Adds a node to the buckets.</summary>
    private void InsertBucket(Node node)
    {
        // The first insert allocates 64 buckets. At that size the array doubles once the count
        // reaches 48 before an insert.
        if (_buckets.Length == 0)
        {
            _buckets = new Node?[64];
        }
        else if (_count >= _buckets.Length * 3 / 4)
        {
            // Grow at three-quarters load.
            ResizeBuckets(_buckets.Length * 2);
        }

        int bucket = node.Key.Hash & (_buckets.Length - 1);
        // Newest first.
        node.HashNext = _buckets[bucket];
        _buckets[bucket] = node;
        _count++;
    }

    /// <summary>Removes a node from the buckets.</summary>
    private void RemoveBucket(Node victim)
    {
        // Buckets never shrink between insert and removal, so the mask matches the one used when
        // the node was inserted.
        int bucket = victim.Key.Hash & (_buckets.Length - 1);
        Node? previous = null;
        for (Node? node = _buckets[bucket]; node is not null; node = node.HashNext)
        {
            if (ReferenceEquals(node, victim))
            {
                if (previous is null)
                {
                    _buckets[bucket] = node.HashNext;
                }
                else
                {
                    previous.HashNext = node.HashNext;
                }

                victim.HashNext = null;
                _count--;
                return;
            }

            previous = node;
        }
    }

    /// <summary>Rehashes every node into a bucket array of the given size.</summary>
    private void ResizeBuckets(int newSize)
    {
        Node?[] newBuckets = new Node?[newSize];
        int mask = newSize - 1;
        foreach (Node? bucket in _buckets)
        {
            for (Node? node = bucket; node is not null;)
            {
                Node? next = node.HashNext;
                int index = node.Key.Hash & mask;
                node.HashNext = newBuckets[index];
                newBuckets[index] = node;
                node = next;
            }
        }

        _buckets = newBuckets;
    }

    /// <summary>
    /// Gets the cached run for the key, if present.
    /// </summary>
    public bool TryGet(in ShapeKey key, out ShapedRun? run)
    {
        lock (_lock)
        {
            Node? node = FindNode(key);
            if (node is not null)
            {
                _hits++;
                MoveToFront(node);
                run = node.Value;
                return true;
            }

            _misses++;
            run = null;
            return false;
        }
    }

    /// <summary>Stores a run, evicting least recently used entries beyond the bounds.</summary>
    public void Add(in ShapeKey key, ShapedRun run)
    {
        // With zero capacity nothing is stored, but TryGet still counts misses.
        if (_maxEntries == 0)
        {
            return;
        }

        lock (_lock)
        {
            Node? node = FindNode(key);
            if (node is not null)
            {
                // Re-adding an existing key replaces its run without changing the character total,
                // since the key text is equal.
                node.Value = run;
                MoveToFront(node);
                return;
            }

            node = new Node { Key = key, Value = run};

            InsertBucket(node);
            _chars += key.Text.Length;

            // Insert at the front of the LRU list.
            node.Next = _head;
            if (_head is not null)
            {
                _head.Prev = node;
            }

            _head = node;
            _tail ??= node;

            // Evict from the back until within bounds, never evicting the new entry.
            while ((_count > _maxEntries || _chars > _maxChars) && _tail is not null && !ReferenceEquals(_tail, node))
            {
                Node victim = _tail;
                Unlink(victim);
                RemoveBucket(victim);
                // The character total follows key text lengths, mirroring the addition on insert.
                _chars -= victim.Key.Text.Length;
            }
        }
    }

    /// <summary>Clears all cache state.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            // The bucket array keeps its size, and the hit and miss counters are kept.
            Array.Clear(_buckets, 0, _buckets.Length);
            _count = 0;
            _head = _tail = null;
            _chars = 0;
        }
    }

    public ShapeCacheStatistics GetStatistics()
    {
        lock (_lock)
        {
            return new ShapeCacheStatistics(_hits, _misses, _count, _chars);
        }
    }

    private void MoveToFront(Node node)
    {
        // A node already at the head needs no change. This also covers a list with a single node.
        if (ReferenceEquals(node, _head))
        {
            return;
        }

        Unlink(node);
        node.Next = _head;
        if (_head is not null)
        {
            _head.Prev = node;
        }

        _head = node;
        _tail ??= node;
    }

    /// <summary>Removes a node from the list.</summary>
    private void Unlink(Node node)
    {
        if (node.Prev is not null)
        {
            node.Prev.Next = node.Next;
        }
        else
        {
            _head = node.Next;
        }

        if (node.Next is not null)
        {
            node.Next.Prev = node.Prev;
        }
        else
        {
            _tail = node.Prev;
        }

        // A detached node carries no stale links, so it cannot be mistaken for a linked one.
        node.Next = node.Prev = null;
    }

    /// <summary>A cache entry, linked into its hash bucket and the LRU list.</summary>
    private sealed class Node
    {
        public ShapeKey Key;
        public ShapedRun? Value;
        public Node? Prev;
        public Node? Next;
        public Node? HashNext;
    }
}
