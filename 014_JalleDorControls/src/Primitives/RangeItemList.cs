/*
 * Presents a list of indexes as a read-only list of items, calling the supplied function at every
 * read or enumeration, so nothing is cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JalleDor.Controls.Primitives;

internal sealed class RangeItemList<T> : IReadOnlyList<T>
{
    private readonly RangeIndexList _indexes;
    private readonly Func<int, T> _get;

    public RangeItemList(RangeIndexList indexes, Func<int, T> get)
    {
        _indexes = indexes;
        _get = get;
    }

    public int Count => _indexes.Count;

    /// <summary>
    /// The position is first mapped to a stored index, then to an item.
    /// </summary>
    public T this[int index] => _get(_indexes[index]);

    public IEnumerator<T> GetEnumerator()
    {
        foreach (var i in _indexes)
            yield return _get(i);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
