using System;

namespace JalleDor.Text
{
    // A minimal grow-only list with span access, for hot paths that only append and scan.
    // The backing array grows by doubling; Reset keeps it while its capacity stays within twice
    // the expectation.
    internal struct ValueList<T>
    {
        /// <summary>
        /// Copies of this struct share the array but not _count, so mutate through a single
        /// variable.
        /// </summary>
        private T[] _items;
        private int _count;

        public readonly int Count => _count;
        public readonly int Capacity => _items?.Length ?? 0;

        /// <summary>
        /// The returned ref points into the current array. An Add that grows the list leaves
        /// earlier refs pointing at the old array.
        /// </summary>
        public readonly ref T this[int index] => ref _items[index];

        public void Add(in T item)
        {
            var items = _items;
            if (items == null)
                items = _items = new T[1];
            else if (_count == items.Length)
            {
                // Capacities run 1, 2, 4, 8 and so on.
                Array.Resize(ref items, Math.Max(1, items.Length * 2));
                _items = items;
            }
            items[_count++] = item;
        }

        public void Reset(int expected)
        {
            _count = 0;
            // Example with expected 10: a capacity of 16 is kept, while 8 or 25 is reallocated to
            // exactly 10.
            var capacity = _items?.Length ?? 0;
            // Reallocate only when the backing array is wrong for the work ahead: a small buffer
            // would regrow through Add's doubling, a much larger one would pin an unusual peak.
            if (capacity < expected || capacity > 2 * Math.Max(1, expected))
                _items = expected == 0 ? Array.Empty<T>() : new T[expected];
        }

        /// <summary>Shrinks the backing array to the current count when less than half of it is in use.</summary>
        public void TrimExcess()
        {
            var items = _items;
            // Example: 3 used out of 8 shrinks the array to 3, and an empty list shrinks it to
            // length 0.
            if (items != null && items.Length > 1 && _count * 2 < _items.Length)
                Array.Resize(ref _items, _count);
        }

        public void Clear() => _count = 0;

        /// <summary>
        /// A null array reads as empty, so any nonzero range throws.
        /// </summary>
        public readonly Span<T> AsSpan(int start, int length) => (_items ?? Array.Empty<T>()).AsSpan(start, length);
    }
}
