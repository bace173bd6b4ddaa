using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace JalleDor.UI;

/// <summary>
/// A lightweight description of UI (<c>ele.md</c> §3) — one node of the description tree a
/// render function (<c>Div(…)</c>, <c>Text(…)</c>, …) returns. A node owns no rendering
/// state: the reconciler matches nodes against the previous tree and drives the persistent
/// <see cref="Element"/> layer, so creating nodes every render is cheap (<c>ele.md</c> §4,
/// §9.6).
/// </summary>
public closed class Node {
    /// <summary>
    /// Optional stable key (<c>ele.md</c> §9.6) overriding positional child matching. The
    /// key is always held <b>boxed</b>; <see cref="IntKey"/> caches small boxes the way list
    /// indices do, so the <c>Key = index</c> idiom stays allocation-free.
    /// </summary>
    public object? Key { get; set; }

    /// <summary>Sets a cached boxed <see cref="int"/> key (allocation-free for small keys).</summary>
    public int IntKey {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => Key = BoxKey(value);
    }

    /// <summary>
    /// Boxes an <see cref="int"/> key, caching the small values index-style adoption uses.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static object BoxKey(int value) {
        object?[] cache = s_smallIntKeys;
        // Only 0 through 2047 are cached. A negative value casts to a huge uint and is boxed
        // fresh. Keys compare with Equals, so caching saves allocation but never changes matching.
        return (uint)value < (uint)cache.Length ? (cache[value] ??= value) : value;
    }

    // Populated lazily. If two threads race, each may store its own box, which is harmless because
    // boxed ints compare by value.
    private static readonly object?[] s_smallIntKeys = new object?[2048];

    /// <summary>Boxes a typed key the way <see cref="Key"/> expects (small ints cached).</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static object? KeyOf<T>(T value) =>
        typeof(T) == typeof(int) ? BoxKey((int)(object?)value!) : value;

    /// <summary>Converts a literal string into a <see cref="TextNode"/> child.</summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(text))]
    public static implicit operator Node?(string? text) =>
        text is null ? null : new TextNode(text);

    /// <summary>
    /// Converts one untyped child-builder value into one description node. This is the
    /// adaptation boundary for user/helper collections: collection types remain the caller's
    /// choice, while each accepted element becomes a <see cref="TextNode"/>, its typed node,
    /// or a <see cref="Fragment"/>.
    /// </summary>
    public static Node? From(object? value) => value switch {
        null => null,
        Node node => node,
        string text => new TextNode(text),
        NodeList children => new Fragment { Children = children },
        IFormattable formattable => new TextNode(
            formattable.ToString(null, CultureInfo.CurrentCulture)),
        _ => new TextNode(value.ToString() ?? ""),
    };

    /// <summary>
    /// Runtime type used by the conservative reconciler barrier (<c>ele.md</c> §4.6). Two nodes
    /// may be retained only when their match types are exactly equal.
    /// </summary>
    internal virtual Type MatchType => GetType();
}

/// <summary>Leaf text node (<c>text</c> → TextElement in <c>ele.md</c> §3.1).</summary>
public sealed class TextNode : Node {
    /// <summary>Initializes a leaf text node.</summary>
    public TextNode(string text) => Text = text ?? "";

    /// <summary>Gets the rendered text.</summary>
    public string Text { get; }

    /// <inheritdoc />
    public override string ToString() => Text;
}

/// <summary>Transparent child group for helper/map result spreads.</summary>
public sealed class Fragment : Node {
    private NodeList? _children;

    /// <summary>Initializes an empty fragment.</summary>
    public Fragment() { }

    /// <summary>Initializes a fragment from an existing child collection.</summary>
    public Fragment(NodeList children) => _children = children;

    /// <summary>Gets or initializes the retained child nodes.</summary>
    public NodeList Children { get => _children ??= new NodeList(); set => _children = value; }

    /// <summary>Returns retained children without allocating for an empty fragment.</summary>
    internal NodeList? ChildrenOrNull => _children;
}

/// <summary>
/// Owned, compaction-friendly child collection belonging to the consumer tree.
/// It intentionally implements neither <see cref="ICollection{Node}"/> nor <see cref="IList{Node}"/>;
/// the reconciler retains this storage, so mutation and identity semantics stay explicit.
/// </summary>
public sealed class NodeList : IReadOnlyList<Node>, IEquatable<NodeList> {
    /// <summary>
    /// Lists built empty share one zero-length array, so the first Add allocates capacity 4 (then
    /// 8, 16 and so on).
    /// </summary>
    private static readonly Node[] s_empty = Array.Empty<Node>();

    private int _count;
    private Node[] _items = s_empty;

    /// <summary>Initializes an empty child list.</summary>
    public NodeList() { }

    /// <summary>Initializes a child list with reserved child capacity.</summary>
    public NodeList(int capacity) {
        if (capacity < 0) throw new ArgumentOutOfRangeException(nameof(capacity));
        if (capacity > 0) _items = new Node[capacity];
    }

    /// <summary>Initializes a child list from a span, skipping null entries.</summary>
    public NodeList(ReadOnlySpan<Node?> nodes) {
        // Nulls are counted first so the array is exact-sized. An all-null or empty span keeps the
        // shared empty array.
        int count = 0;
        for (int i = 0; i < nodes.Length; i++)
            if (nodes[i] is not null) count++;
        if (count == 0) return;
        var items = new Node[count];
        int next = 0;
        for (int i = 0; i < nodes.Length; i++) {
            Node? node = nodes[i];
            if (node is not null) items[next++] = node;
        }
        _items = items;
        _count = count;
    }

    /// <summary>Initializes and copies values from a nullable sequence, skipping null entries.</summary>
    public NodeList(IEnumerable<Node?> nodes) => AddRange(nodes);

    /// <summary>Gets the number of retained child nodes.</summary>
    public int Count => _count;

    /// <summary>Views the populated child-node prefix without copying.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal ReadOnlySpan<Node> AsSpan() => _items.AsSpan(0, _count);

    /// <summary>Gets the child node at the specified index.</summary>
    public Node this[int index] {
        // The uint cast also rejects negative indices. Slots beyond Count are never exposed.
        get => (uint)index < (uint)_count
            ? _items[index]
            : throw new ArgumentOutOfRangeException(nameof(index));
    }

    /// <summary>Appends a node unless it is null.</summary>
    public void Add(Node? node) {
        if (node is null) return;
        if (_count == _items.Length) Array.Resize(ref _items, _items.Length == 0 ? 4 : _items.Length * 2);
        _items[_count++] = node;
    }

    /// <summary>Appends literal text unless it is null.</summary>
    public void Add(string? text) => Add(text is null ? null : new TextNode(text));

    /// <summary>
    /// Appends a nullable helper sequence; a collection that can report its count bounds
    /// capacity growth so large maps/conditional sets avoid repeated doubling.
    /// </summary>
    public void AddRange(IEnumerable<Node?>? nodes) {
        if (nodes is null) return;
        // Self-append snapshots the count first. Otherwise the growing Count would keep the loop
        // running forever. For example, three children become six.
        if (ReferenceEquals(nodes, this)) {
            int count = _count;
            for (int i = 0; i < count; i++) Add(_items[i]);
            return;
        }
        // Nullable annotations are erased, so a List<Node?> matches here too. Its Count includes
        // nulls, so capacity may overshoot.
        if (nodes is ICollection<Node> { Count: > 0 } collection)
            EnsureCapacity(_count + collection.Count);
        foreach (Node? node in nodes) Add(node);
    }

    private void EnsureCapacity(int capacity) {
        // A non-positive capacity, such as an overflowed sum, is ignored, and growth falls back to
        // doubling in Add.
        if (capacity <= _items.Length || capacity <= 0) return;
        var items = new Node[capacity];
        if (_count > 0) Array.Copy(_items, items, _count);
        _items = items;
    }

    /// <inheritdoc />
    public Enumerator GetEnumerator() => new(this);

    IEnumerator<Node> IEnumerable<Node>.GetEnumerator() => GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Structural equality for the reconciler's stable parent diff (§9.6.3).</summary>
    public bool Equals(NodeList? other) {
        if (ReferenceEquals(this, other)) return true;
        if (other is null || _count != other._count) return false;
        for (int i = 0; i < _count; i++)
            if (!NodesEqual(_items[i], other._items[i])) return false;
        return true;
    }

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is NodeList o && Equals(o);

    /// <summary>
    /// Bounded structural hash over the count and the text or match type of up to four children.
    /// </summary>
    public override int GetHashCode() {
        // Only the count and the first four children are hashed, so cost stays constant. For two
        // children: (2 * 31 + h0) * 31 + h1. This is consistent with Equals because every equal
        // pair hashes the same per-child value.
        int hash = _count;
        int n = Math.Min(_count, 4);
        for (int i = 0; i < n; i++) {
            Node child = _items[i];
            int h = child switch {
                TextNode t => StringComparer.Ordinal.GetHashCode(t.Text),
                Text t => t.Content is null ? 1 : StringComparer.Ordinal.GetHashCode(t.Content),
                _ => child.MatchType.GetHashCode(),
            };
            hash = hash * 31 + h;
        }
        return hash;
    }

    /// <summary>
    /// Null and empty are treated as equal, so a Fragment that never touched Children equals one
    /// with an empty list.
    /// </summary>
    internal static bool NullableEquals(NodeList? a, NodeList? b) => ReferenceEquals(a, b)
        || ((a?.Count ?? 0) == 0 && (b?.Count ?? 0) == 0)
        || (a is not null && b is not null && a.Equals(b));

    /// <summary>
    /// Positional, and conservative: distinct nodes of any type other than TextNode, Text, Span,
    /// Div and Fragment never compare equal, so they are always diffed.
    /// </summary>
    private static bool NodesEqual(Node a, Node b) {
        if (!ReferenceEquals(a, b)) {
            // Keys compare by value through object.Equals, so separately boxed equal ints still
            // match.
            if (!Equals(a.Key, b.Key)) return false;
            if (a is TextNode ta && b is TextNode tb)
                return string.Equals(ta.Text, tb.Text, StringComparison.Ordinal);
            if (a is Text xa && b is Text xb)
                return string.Equals(xa.Content, xb.Content, StringComparison.Ordinal)
                    && xa.PlainElementFieldsEqual(xb);
            if (a is Span sa && b is Span sb) return sa.PlainElementFieldsEqual(sb);
            if (a is Div da && b is Div db) return da.PlainElementFieldsEqual(db);
            if (a is Fragment fa && b is Fragment fb)
                return NullableEquals(fa.ChildrenOrNull, fb.ChildrenOrNull);
            return false;
        }
        return true;
    }

    /// <summary>
    /// There is no version check: mutating the list during enumeration is not detected, and Count
    /// is re-read on every MoveNext.
    /// </summary>
    public struct Enumerator : IEnumerator<Node> {
        private readonly NodeList _list;
        private int _index;

        internal Enumerator(NodeList list) {
            _list = list;
            _index = -1;
        }

        public Node Current => _list._items[_index];
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++_index < _list._count;
        public void Reset() => _index = -1;
        public void Dispose() { }
    }
}

/// <summary>
/// A reference to a rendered element. <see cref="Current"/> is null before the first render
/// finishes and whenever the target unmounts.
/// </summary>
/// <typeparam name="T">The element type the reference points at.</typeparam>
public sealed class Ref<T> where T : class {
    /// <summary>
    /// The currently attached element, or null before the first render finishes or while the
    /// target is unmounted.
    /// </summary>
    public T? Current { get; internal set; }
}
