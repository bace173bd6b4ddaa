/*
 * Stores an immutable sequence of CSS values in one of three shapes, chosen by count: nothing
 * stored for zero items, the item in _first for one item, or the _items array for two or more.
 * Every member branches on _count to pick the shape, so _first means something only when _count is
 * 1, and _items only when it is 2 or more. Only Join reads the separator, and ToString goes
 * through Join. The separator plays no part in equality or hashing. CssListBuilder lets collection
 * expressions create lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace JalleDor.Css.Values;

/// <summary>
/// Immutable list of CSS values: a single item is stored inline, more in an array;
/// the separator is used when serializing.
/// </summary>
[CollectionBuilder(typeof(CssListBuilder), "Create")]
public sealed class CssList<T> : IReadOnlyList<T>, IEquatable<CssList<T>>
{
    /// <summary>
    /// Shared empty instance with the default separator. Equals treats every empty list as equal
    /// anyway, whatever its separator.
    /// </summary>
    public static readonly CssList<T> Empty = new CssList<T>(", ");

    private readonly T _first;
    private readonly T[]? _items;
    private readonly int _count;
    private readonly string _separator;

    private CssList(string separator)
    {
        _first = default!;
        _items = null;
        _count = 0;
        _separator = separator;
    }

    private CssList(T single, string separator)
    {
        _first = single;
        _items = null;
        _count = 1;
        _separator = separator;
    }

    /// <summary>
    /// A one-element array is unwrapped into _first and an empty one stores nothing. Only arrays of
    /// two or more are kept, and they are held by reference rather than copied, so the caller must
    /// not change them afterwards.
    /// </summary>
    internal CssList(T[] items, string separator = ", ")
    {
        _separator = separator;
        if (items.Length == 0)
        {
            _first = default!;
            _items = null;
            _count = 0;
            return;
        }
        if (items.Length == 1)
        {
            _first = items[0];
            _items = null;
            _count = 1;
            return;
        }
        _first = default!;
        _items = items;
        _count = items.Length;
    }

    public static CssList<T> Single(T item, string separator = ", ") => new CssList<T>(item, separator);

    public int Count => _count;

    public T this[int index]
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            // The unsigned cast also rejects negative indexes, because -1 becomes a value above
            // any count.
            if ((uint)index >= (uint)_count)
                throw new IndexOutOfRangeException();
            return _count == 1 ? _first : _items![index];
        }
    }

    /// <summary>Item at <paramref name="index"/> with the list repeated cyclically.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T GetRepeated(int index)
    {
        // Example: with three items, index 7 reads item 7 % 3 = 1. A single item answers every
        // index, and an empty list has nothing to repeat.
        if (_count == 1)
            return _first;
        if (_count == 0)
            throw new DivideByZeroException();
        return _items![index % _count];
    }

    public Enumerator GetEnumerator() => new Enumerator(this);

    IEnumerator<T> IEnumerable<T>.GetEnumerator() => new Enumerator(this);

    IEnumerator IEnumerable.GetEnumerator() => new Enumerator(this);

    public bool Equals(CssList<T>? other)
    {
        if (ReferenceEquals(this, other))
            return true;
        // The counts are compared first, so the loop below can index both arrays over the same
        // length.
        if (other is null || other._count != _count)
            return false;
        if (_count == 0)
            return true;
        var comparer = EqualityComparer<T>.Default;
        if (_count == 1)
            return comparer.Equals(_first, other._first);
        var items = _items!;
        var otherItems = other._items!;
        for (var i = 0; i < items.Length; ++i)
        {
            if (!comparer.Equals(items[i], otherItems[i]))
                return false;
        }
        return true;
    }

    public override bool Equals(object? obj) => obj is CssList<T> other && Equals(other);

    public override int GetHashCode()
    {
        // Starts from the count and folds in each item's hash in order, with null items adding 0,
        // so lists that are equal under Equals hash alike.
        var hash = _count;
        if (_count == 0)
            return hash;
        var comparer = EqualityComparer<T>.Default;
        if (_count == 1)
            return HashCodeCompat.Combine(hash, _first is null ? 0 : comparer.GetHashCode(_first));
        foreach (var item in _items!)
            hash = HashCodeCompat.Combine(hash, item is null ? 0 : comparer.GetHashCode(item));
        return hash;
    }

    /// <summary>
    /// The separator goes only between items, so a, b, c joined with ", " give "a, b, c". The empty
    /// text is returned as is for a list with no items.
    /// </summary>
    internal string Join(Func<T, string> format, string empty)
    {
        if (_count == 0)
            return empty;
        if (_count == 1)
            return format(_first);
        var builder = new StringBuilder();
        var items = _items!;
        for (var i = 0; i < items.Length; ++i)
        {
            if (i > 0)
                builder.Append(_separator);
            builder.Append(format(items[i]));
        }
        return builder.ToString();
    }

    /// <summary>
    /// An empty list serializes as none, and null items become empty text.
    /// </summary>
    public override string ToString() => Join(x => x?.ToString() ?? string.Empty, "none");

    public struct Enumerator : IEnumerator<T>
    {
        private readonly CssList<T> _list;
        private int _index;

        internal Enumerator(CssList<T> list)
        {
            _list = list;
            _index = -1;
        }

        public T Current => _list._count == 1 ? _list._first : _list._items![_index];

        object? IEnumerator.Current => Current;

        /// <summary>
        /// _index starts at -1, so the first call moves to 0, and for an empty list it returns
        /// false at once.
        /// </summary>
        public bool MoveNext() => ++_index < _list._count;

        public void Reset() => _index = -1;

        public void Dispose() { }
    }
}

/// <summary>Collection-expression builder for <see cref="CssList{T}"/>.</summary>
public static class CssListBuilder
{
    public static CssList<T> Create<T>(ReadOnlySpan<T> items) => items.Length switch
    {
        0 => CssList<T>.Empty,
        1 => CssList<T>.Single(items[0], ", "),
        _ => new CssList<T>(items.ToArray(), ", "),
    };

    /// <summary>
    /// Unlike the one-argument overload, an empty list with a custom separator gets its own
    /// instance so that the separator is kept.
    /// </summary>
    public static CssList<T> Create<T>(string separator, ReadOnlySpan<T> items) => items.Length switch
    {
        0 => separator == ", " ? CssList<T>.Empty : new CssList<T>(Array.Empty<T>(), separator),
        1 => CssList<T>.Single(items[0], separator),
        _ => new CssList<T>(items.ToArray(), separator),
    };
}
