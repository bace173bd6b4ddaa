namespace JalleDor.Render.Raster;

/// <summary>
/// LRU of built images with a byte budget and an entry cap. <see cref="BeginFrame"/> evicts entries
/// whose bitmap was disposed or changed, or that sat idle too long, before shrinking to the budget.
/// </summary>
internal sealed class ImageLruCache<T> where T : class
{
    /// <summary>
    /// An entry last used at frame 100 survives BeginFrame(400) and is evicted at 401.
    /// </summary>
    public const long MaxIdleFrames = 300;
    public const int MaxEntries = 4096;

    private sealed class Entry
    {
        public ImageKey Key;
        public T Value = null!;
        public long Bytes;
        public long Frame;
        /// <summary>
        /// Prev points toward the head, the most recently used entry; eviction walks from the tail.
        /// </summary>
        public Entry? Prev, Next;
    }

    private readonly Dictionary<ImageKey, Entry> _map = new();
    private readonly Action<T>? _dispose;
    private Entry? _head, _tail;
    private long _frame;

    public ImageLruCache(long budgetBytes, Action<T>? dispose = null)
    {
        BudgetBytes = budgetBytes;
        _dispose = dispose;
    }

    public long BudgetBytes { get; }
    public long Bytes { get; private set; }
    public int Count => _map.Count;

    /// <summary>Number of entries added so far.</summary>
    public long Builds { get; private set; }

    /// <summary>Starts a frame: evicts stale entries, then shrinks to the budget.</summary>
    public void BeginFrame(long frame)
    {
        _frame = frame;
        Entry? prev;
        for (var e = _tail; e is not null; e = prev)
        {
            // Taken before Remove, which clears the entry's links.
            prev = e.Prev;
            if (e.Key.Bitmap.IsDisposed || e.Key.Bitmap.Version != e.Key.Version
                || frame - e.Frame > MaxIdleFrames)
                Remove(e);
        }
        Shrink(BudgetBytes);
    }

    public bool TryGet(in ImageKey key, out T value)
    {
        if (_map.TryGetValue(key, out var e))
        {
            // Stamping with the current frame also shields the entry from Shrink until the next
            // frame.
            e.Frame = _frame;
            MoveToFront(e);
            value = e.Value;
            return true;
        }
        value = null!;
        return false;
    }

    public void Add(in ImageKey key, T value, long bytes)
    {
        // Replacing a key disposes the old value.
        if (_map.TryGetValue(key, out var old))
            Remove(old);
        // make room for the newcomer before it is inserted.
        Shrink(Math.Max(0, BudgetBytes - bytes));
        var e = new Entry { Key = key, Value = value, Bytes = bytes, Frame = _frame };
        _map[key] = e;
        Bytes += bytes;
        Builds++;
        MoveToFront(e);
    }

    private void Shrink(long target)
    {
        // never evict entries stamped this frame.
        Entry? prev;
        // Also trims to below MaxEntries so the insert keeps Count within it; current-frame
        // entries stay, so Bytes can end above target.
        for (var e = _tail; e != null && (Bytes > target || _map.Count >= MaxEntries); e = prev)
        {
            prev = e.Prev;
            if (e.Frame != _frame)
                Remove(e);
        }
    }

    public void Clear()
    {
        for (var e = _head; e != null; e = e.Next)
            _dispose?.Invoke(e.Value);
        _map.Clear();
        _head = _tail = null;
        Bytes = 0;
    }

    private void Remove(Entry e)
    {
        Unlink(e);
        _map.Remove(e.Key);
        Bytes -= e.Bytes;
        _dispose?.Invoke(e.Value);
    }

    private void MoveToFront(Entry e)
    {
        if (_head == e) return;
        Unlink(e);
        e.Next = _head;
        if (_head != null) _head.Prev = e;
        _head = e;
        // Only the first insert into an empty list sets the tail here.
        _tail ??= e;
    }

    private void Unlink(Entry e)
    {
        // The head check keeps an entry that is not linked, such as a new one, from resetting
        // _head.
        if (e.Prev != null) e.Prev.Next = e.Next;
        else if (_head == e) _head = e.Next;

        if (e.Next != null) e.Next.Prev = e.Prev;
        else if (_tail == e) _tail = e.Prev;

        e.Prev = e.Next = null;
    }
}
