/*
 * Tracks which indexes of a data source are selected, with single or multiple selection, an
 * anchor, and an item chosen before any source exists. Every public mutator runs between
 * BeginBatchUpdate and EndBatchUpdate. The outermost Begin snapshots the ranges, selected index,
 * anchor and selected item, and the outermost End diffs the current state against that snapshot to
 * raise SelectionChanged and PropertyChanged once. Assigning Source either settles a pending item
 * or rebuilds the selection, and an INotifyCollectionChanged source is followed through
 * OnCollectionChanged, which shifts, drops or resets selected indexes. Inside a batch, source
 * changes first flush the accumulated diff and re-snapshot, so each event's old values describe
 * the state right before that change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace JalleDor.Controls.Primitives;

public class SelectionModel<T> : INotifyPropertyChanged
{
    // ── 状态 ────────────────────────────────────────────────────────────────

    private readonly IndexRangeList _ranges = new();
    /// <summary>
    /// -1 means nothing selected; otherwise it is one of the indexes in _ranges, and after a
    /// removal or Deselect it falls back to _ranges.First.
    /// </summary>
    private int _selectedIndex = -1;
    /// <summary>
    /// -1 when unset; only SelectCore with setAnchor, the AnchorIndex setter, resets and the
    /// collection handlers change it.
    /// </summary>
    private int _anchorIndex = -1;
    // get_SelectedIndexes 的快照，按版本失效：
    // 它保证取回的列表在之后的选择变更下保持不变。
    private RangeIndexList? _indexesView;
    /// <summary>
    /// Compared with _ranges.Version so the snapshot is rebuilt only after the ranges changed.
    /// </summary>
    private int _indexesViewVersion;
    /// <summary>
    /// Defaults to true, so SelectRange and SelectAll throw until multiple selection is turned on.
    /// </summary>
    private bool _singleSelect = true;
    // 数据源已加载时的缓存：选中项在这里有一份副本。
    // 只有"源已加载、且选中了一项"时才有效。
    private bool _hasCachedItem;
    private T? _cachedItem;
    // 数据源还没加载时设置的 SelectedItem：SelectedIndex 没意义，
    // 所以存在这里，等数据源来了再落地。
    // 和 _hasCachedItem 互斥——它们表达的是两段不同的生命周期。
    private bool _hasPendingItem;
    private T? _pendingItem;

    // ── 批量更新 ───────────────────────────────────────────────────────────
    // 嵌套深度。
    private int _batchDepth;
    // 批量最外层 Begin 时冻结的状态：调用方算 old 参数要的是手术之前的世界。
    private IndexRangeList? _snapshot;
    private int _snapSelectedIndex;
    private int _snapAnchor;
    /// <summary>
    /// _snapHasItem and _snapItem use the same test RaiseDiff runs afterwards: the pending item
    /// when no source is loaded, the cached item otherwise.
    /// </summary>
    private bool _snapHasItem;
    private T? _snapItem;

    /// <summary>
    /// Used for every item lookup and for deciding whether SelectedItem changed; defaults to
    /// EqualityComparer&lt;T&gt;.Default.
    /// </summary>
    private readonly IEqualityComparer<T> _comparer;

    // ── 构造 / Source ───────────────────────────────────────────────────────

    public SelectionModel() : this(null, null) { }

    public SelectionModel(IEnumerable<T>? source) : this(source, null) { }

    public SelectionModel(IEnumerable<T>? source, IEqualityComparer<T>? comparer)
    {
        _comparer = comparer ?? EqualityComparer<T>.Default;
        // A null source leaves the model unloaded, so SelectedItem can still be set as a pending
        // item.
        if (source != null)
            Source = source;
    }

    public IEnumerable<T>? Source
    {
        get => _source;
        // Setting goes through SetSource, which ignores reassigning the same reference.
        set => SetSource(value);
    }

    // ── 范围事件 ────────────────────────────────────────────────────────────

    /// <summary>
    /// 选择或取消选择了一个或更多项目时引发。
    /// </summary>
    public event EventHandler<SelectionModelSelectionChangedEventArgs<T>>? SelectionChanged;

    /// <summary>
    /// 插入或移除项目导致某些选中项目的索引发生变化时引发。
    /// </summary>
    public event EventHandler<SelectionModelIndexesChangedEventArgs>? IndexesChanged;

    /// <summary>
    /// 当由于数据源中的更改而导致选择变为空时引发。
    /// </summary>
    public event EventHandler? LostSelection;

    /// <summary>
    /// 当 SelectionModel 检测到源集合已重置时引发。
    /// </summary>
    public event EventHandler? SourceReset;

    /// <summary>
    /// 当属性值更改时引发。
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    // ── 属性 ────────────────────────────────────────────────────────────────

    /// <summary>
    /// 获取或设置是否支持每个项目的单个选择。
    /// 如果为真，<see cref="SelectedIndex"/>和<see cref="SelectedItem"/>
    /// 可分别用于设置单个选定的索引/项目。
    /// </summary>
    public bool SingleSelect
    {
        get => _singleSelect;
        set
        {
            if (_singleSelect == value)
                return;
            _singleSelect = value;
            // Raised at once, not deferred to the batch below.
            Raise(nameof(SingleSelect));
            // 切回单选时只保留一个选中：保留 SelectedIndex
            if (value && _ranges.Count > 1)
            {
                // Narrowing to one selection runs as a batch so the dropped indexes come out as
                // one SelectionChanged; SelectedIndex is kept, e.g. ranges 2..4 and 7 with
                // SelectedIndex 2 keep only 2, and the anchor is left as it was.
                BeginBatchUpdate();
                try
                {
                    var first = _selectedIndex;
                    _ranges.Clear();
                    if (first >= 0)
                        _ranges.Add(first, first);
                }
                finally { EndBatchUpdate(); }
            }
        }
    }

    /// <summary>
    /// 获取或设置第一个或唯一选定项的索引。
    /// </summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            BeginBatchUpdate();
            try
            {
                // Clearing first means a value below 0 or past the loaded items ends with nothing
                // selected, since SelectCore ignores such indexes.
                ClearCore();
                if (value >= 0)
                    SelectCore(value, true);
            }
            finally { EndBatchUpdate(); }
        }
    }

    /// <summary>
    /// 获取选定项的索引。
    /// </summary>
    public IReadOnlyList<int> SelectedIndexes
    {
        get
        {
            if (_ranges.IsEmpty)
                return RangeIndexList.Empty;
            // Rebuilt only when the range version moved, so repeated reads between changes return
            // the same instance.
            if (_indexesView == null || _indexesViewVersion != _ranges.Version)
            {
                _indexesView = new RangeIndexList(_ranges.ToArray()); // 独立快照，不随后续变更变形
                _indexesViewVersion = _ranges.Version;
            }
            return _indexesView;
        }
    }

    /// <summary>
    /// 获取或设置数据源中仅选定的项目。
    /// </summary>
    public T? SelectedItem
    {
        get
        {
            // Without a source the only item known is the pending one.
            if (_view == null)
                return _hasPendingItem ? _pendingItem : default;
            if (_selectedIndex < 0)
                return default;
            // ItemAt reads the live source and gives default for an index outside it.
            return ItemAt(_selectedIndex);
        }
        set
        {
            if (_view == null)
            {
                // 源未加载：只记下这一项，不选中任何索引——真正落地在源加载时。
                BeginBatchUpdate();
                try
                {
                    ClearCore();
                    _hasPendingItem = true;
                    _pendingItem = value;
                }
                finally { EndBatchUpdate(); }
                return;
            }
            // An item that is not found gives -1, which the SelectedIndex setter turns into a
            // cleared selection.
            var index = _view.IndexOf(value, _comparer);
            SelectedIndex = index;
        }
    }

    /// <summary>
    /// 获取数据源中选定的项目列表。
    /// </summary>
    public IReadOnlyList<T?> SelectedItems =>
        _view == null && _hasPendingItem ? new[] { _pendingItem }
            : (IReadOnlyList<T?>)new RangeItemList<T?>((RangeIndexList)SelectedIndexes, ItemAt);

    /// <summary>
    /// Values below 0, or at or past the loaded item count, are stored as -1; without a source any
    /// non-negative value is kept. E.g. 9 with 5 items becomes -1.
    /// </summary>
    public int AnchorIndex
    {
        get => _anchorIndex;
        set
        {
            var value2 = value < 0 || (_view != null && value >= _view.Count) ? -1 : value;
            if (value2 == _anchorIndex)
                return;
            _anchorIndex = value2;
            Raise(nameof(AnchorIndex));
        }
    }

    /// <summary>
    /// 当前选择中的项目数量
    /// </summary>
    public int Count => _ranges.Count;

    /// <summary>
    /// 获取描述当前选择的区间列表
    /// </summary>
    public IReadOnlyList<IndexRange> SelectedRanges => _ranges.Ranges;

    /// <summary>
    /// 来源中的项目数
    /// </summary>
    public int ItemCount => _view?.Count ?? 0;

    public bool IsSelected(int index) => index >= 0 && _ranges.Contains(index);

    /// <summary>
    /// 选择指定的索引。
    /// </summary>
    public void Select(int index)
    {
        BeginBatchUpdate();
        try
        {
            // An explicit Select also moves the anchor to the index.
            SelectCore(index, true);
        }
        finally { EndBatchUpdate(); }
    }

    /// <summary>
    /// 取消选择指定项的选择。
    /// </summary>
    public void Deselect(int index)
    {
        BeginBatchUpdate();
        try
        {
            // Returning here still runs the finally, so EndBatchUpdate stays paired with Begin.
            if (index < 0)
                return;
            _ranges.Remove(index, index);
            // Removing the primary selected index promotes _ranges.First.
            if (index == _selectedIndex)
                _selectedIndex = _ranges.First;
        }
        finally { EndBatchUpdate(); }
    }

    /// <summary>
    /// 选择指定范围内的项目。
    /// </summary>
    /// <exception cref="InvalidOperationException"><see cref="SingleSelect"/>为真。</exception>
    public void SelectRange(int start, int end)
    {
        if (_singleSelect)
            throw new InvalidOperationException("单选模式下不能选择范围。");
        // Arguments may come in either order; e.g. (7, 2) with five items becomes 2..4 after the
        // swap and clamp.
        if (start > end)
            (start, end) = (end, start);
        start = Math.Max(0, start);
        // Clamping to the item count happens only with a loaded source; otherwise the range is
        // stored as given and trimmed when a source is loaded.
        if (_view != null)
            end = Math.Min(end, _view.Count - 1);
        // A range left empty by clamping, e.g. a start past the last item, returns before the
        // batch and raises nothing.
        if (end < start)
            return;

        BeginBatchUpdate();
        try
        {
            _ranges.Add(start, end);
            // Unlike Select, the anchor is left where it is.
            if (_selectedIndex < 0)
                _selectedIndex = start;
            // An index selection replaces any pending item.
            _hasPendingItem = false;
        }
        finally { EndBatchUpdate(); }
    }

    /// <summary>
    /// 取消选择指定范围内的项目。
    /// </summary>
    public void DeselectRange(int start, int end)
    {
        if (start > end)
            (start, end) = (end, start);
        // No upper clamp here; indexes past the selected ranges are passed to _ranges.Remove as
        // they are.
        start = Math.Max(0, start);
        if (end < start)
            return;

        BeginBatchUpdate();
        try
        {
            _ranges.Remove(start, end);
            // If the primary index lay inside the removed span it moves to _ranges.First.
            if (_selectedIndex >= start && _selectedIndex <= end)
                _selectedIndex = _ranges.First;
        }
        finally { EndBatchUpdate(); }
    }

    /// <summary>
    /// 选择所有项目
    /// </summary>
    /// <exception cref="InvalidOperationException"><see cref="SingleSelect"/>为真。</exception>
    public void SelectAll()
    {
        if (_singleSelect)
            throw new InvalidOperationException("单选模式下不能全选。");
        // Without a loaded source there is no count to select up to, so nothing happens.
        if (_view == null || _view.Count == 0)
            return;
        SelectRange(0, _view.Count - 1);
    }

    /// <summary>
    /// 清除所有项目的选择。
    /// </summary>
    public void Clear()
    {
        BeginBatchUpdate();
        try
        {
            ClearCore();
        }
        finally { EndBatchUpdate(); }
    }

    // ── 批量更新 API ────────────────────────────────────────────────────────

    public void BeginBatchUpdate()
    {
        // Post-increment: only the outermost call, when depth was 0, freezes the snapshot.
        if (_batchDepth++ == 0)
            TakeSnapshot();
    }

    public void EndBatchUpdate()
    {
        if (_batchDepth == 0)
            throw new InvalidOperationException("EndBatchUpdate 没有配对的 BeginBatchUpdate。");
        // The cache is refreshed on every End, nested ones too, so the cached item matches
        // _selectedIndex before the outer diff reads it.
        UpdateCache();
        if (--_batchDepth == 0)
            RaiseDiff();
    }

    /// <summary>
    /// using 风格的批量更新 - 返回的 Disposable 在 Dispose 时自动调用 EndBatchUpdate
    /// </summary>
    public BatchUpdateOperation BatchUpdate()
    {
        BeginBatchUpdate();
        // Begin has already run; disposing the returned value ends it. A default-constructed
        // struct has no owner, and its Dispose does nothing.
        return new BatchUpdateOperation(this);
    }

    public readonly struct BatchUpdateOperation : IDisposable
    {
        private readonly SelectionModel<T>? _owner;
        internal BatchUpdateOperation(SelectionModel<T> owner) => _owner = owner;
        public void Dispose() => _owner?.EndBatchUpdate();
    }

    // ── 状态应用（不触发事件）───────────────────────────────────────────────

    private void SelectCore(int index, bool setAnchor)
    {
        // Out-of-range indexes are dropped silently; without a source any non-negative index is
        // accepted.
        if (index < 0 || (_view != null && index >= _view.Count))
            return;
        _hasPendingItem = false;

        // Single mode replaces the whole selection; multi mode adds the index and sets the primary
        // index only if none existed.
        if (_singleSelect)
        {
            _ranges.Clear();
            _ranges.Add(index, index);
            _selectedIndex = index;
        }
        else
        {
            _ranges.Add(index, index);
            if (_selectedIndex < 0)
                _selectedIndex = index;
        }

        if (setAnchor)
            _anchorIndex = index;
    }

    private void ClearCore()
    {
        // Leaves the anchor and the cache untouched; the cache is refreshed in EndBatchUpdate.
        _ranges.Clear();
        _selectedIndex = -1;
        _hasPendingItem = false;
    }

    private T? ItemAt(int index) => _view != null && index >= 0 && index < _view.Count ? _view[index] : default;

    // ── 批量差异：快照 / 发射 ───────────────────────────────────────────────

    private void TakeSnapshot()
    {
        // Cloned so later edits to _ranges cannot alter the baseline.
        _snapshot = _ranges.Clone();
        _snapSelectedIndex = _selectedIndex;
        _snapAnchor = _anchorIndex;
        _snapHasItem = _view != null ? _selectedIndex >= 0 : _hasPendingItem;
        // Takes the item cached at the last UpdateCache, so the baseline does not need another
        // read of the source.
        _snapItem = _view != null ? (_hasCachedItem ? _cachedItem : default) : (_hasPendingItem ? _pendingItem : default);
    }

    // addedItemAt/removedItemAt：索引到项的解析器，缺省时用 ItemAt；
    // itemsUnknown：项无法解析，只报已缓存的单选项。
    private void RaiseDiff(Func<int, T?>? addedItemAt = null, Func<int, T?>? removedItemAt = null, bool itemsUnknown = false)
    {
        // Clearing _snapshot ends the baseline; RaiseDiff dereferences it, so it must follow a
        // TakeSnapshot.
        var before = _snapshot!;
        _snapshot = null;
        var beforeIndex = _snapSelectedIndex;
        var beforeAnchor = _snapAnchor;
        var beforeHad = _snapHasItem;
        var beforeItem = _snapItem;
        _snapItem = default;

        // Differences in both directions, e.g. before 2..4 and now 3..6 give added 5..6 and
        // removed 2.
        var added = IndexRangeList.Except(_ranges, before);
        var removed = IndexRangeList.Except(before, _ranges);
        if (added.Count > 0 || removed.Count > 0)
        {
            var addedIndexes = new RangeIndexList(added);
            var removedIndexes = new RangeIndexList(removed);
            IReadOnlyList<T?> addedItems, removedItems;
            // When items cannot be resolved, at most the cached selected item is reported, and
            // only if its index is in the list.
            if (itemsUnknown)
            {
                addedItems = CachedItemIfIn(addedIndexes);
                removedItems = CachedItemIfIn(removedIndexes);
            }
            else
            {
                // Resolvers passed by SetSource or FlushBatch read pre-change items; without one,
                // ItemAt reads the current source.
                addedItems = new RangeItemList<T?>(addedIndexes, addedItemAt ?? ItemAt);
                removedItems = new RangeItemList<T?>(removedIndexes, removedItemAt ?? ItemAt);
            }
            SelectionChanged?.Invoke(this, new SelectionModelSelectionChangedEventArgs<T>(addedIndexes, removedIndexes, addedItems, removedItems));
        }

        // Property notifications follow SelectionChanged, each only when its value differs from
        // the snapshot.
        if (beforeIndex != _selectedIndex)
            Raise(nameof(SelectedIndex));
        var hadItem = _view != null ? _selectedIndex >= 0 : _hasPendingItem;
        var item = _view != null ? (_hasCachedItem ? _cachedItem : default) : (_hasPendingItem ? _pendingItem : default);
        // SelectedItem is raised when presence changed, or when both states have an item that the
        // comparer calls different.
        if (hadItem != beforeHad || (hadItem && !_comparer.Equals(beforeItem, item)))
            Raise(nameof(SelectedItem));
        if (beforeAnchor != _anchorIndex)
            Raise(nameof(AnchorIndex));
        // Only sizes are compared, so swapping one selected index for another raises
        // SelectionChanged but not Count.
        if (before.Count != _ranges.Count)
            Raise(nameof(Count));
    }

    // 项的位置无法解析时，已缓存的选中项是否在给定索引中仍可判定
    private IReadOnlyList<T?> CachedItemIfIn(RangeIndexList indexes) =>
        _hasCachedItem && _selectedIndex >= 0 && indexes.Count > 0 && IndexRangeContains(indexes, _selectedIndex)
            ? new[] { _cachedItem }
            : Array.Empty<T?>();

    /// <summary>
    /// Binary search over the flattened indexes; it relies on them being in ascending order.
    /// </summary>
    private static bool IndexRangeContains(RangeIndexList indexes, int index)
    {
        int lo = 0, hi = indexes.Count - 1;
        while (lo <= hi)
        {
            // Midpoint computed so that lo + hi cannot overflow.
            var mid = lo + ((hi - lo) >> 1);
            var v = indexes[mid];
            if (v == index) return true;
            if (v < index) lo = mid + 1;
            else hi = mid - 1;
        }
        return false;
    }

    // 选中项缓存：只有"源已加载 + 确实有选中"才需要维护。
    // EndBatchUpdate 会补刷。
    private void UpdateCache()
    {
        if (_view != null && _selectedIndex >= 0)
        {
            _hasCachedItem = true;
            _cachedItem = ItemAt(_selectedIndex);
        }
        else
        {
            _hasCachedItem = false;
            _cachedItem = default;
        }
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // ── 数据源加载 / 替换 / 变更 ────────────────────────────────────────────

    private ItemsView? _view;
    private IEnumerable<T>? _source;

    private void SetSource(IEnumerable<T>? value)
    {
        if (ReferenceEquals(value, _source))
            return;
        // 批量里：把迄今为止积累的变更发出去，并把 old 参数要的"手术前"状态留下来。
        if (_batchDepth > 0)
            FlushBatch();
        else
            TakeSnapshot();
        // Kept so its items can still be read for the removed side of the diff after it is
        // detached.
        var oldView = _view;
        // Unsubscribe before the swap so the old collection no longer drives this model.
        oldView?.Detach(OnCollectionChanged);
        _source = value;
        _view = value != null ? new ItemsView(value) : null;
        _view?.Attach(OnCollectionChanged);
        Raise(nameof(Source));

        try
        {
            if (_view == null)
                return; // 源被清空：不碰选择状态
            if (oldView == null)
            {
                // 源新加载：把此前延迟的选择一次性落下去。
                // 构造器里传入 Count==0 的 source 也会走到这里。
                _ranges.Trim(_view.Count);
                // After trimming, a primary index past the items falls back to _ranges.First and
                // an out-of-range anchor is cleared; e.g. index 7 with 5 items.
                if (_selectedIndex >= _view.Count)
                    _selectedIndex = _ranges.First;
                if (_anchorIndex >= _view.Count)
                    _anchorIndex = -1;
                if (_hasPendingItem)
                {
                    var item = _pendingItem;
                    _hasPendingItem = false; // 定位没命中时也必须清
                    // Looked up with the model's comparer; a miss leaves nothing selected.
                    var index = _view.IndexOf(item, _comparer);
                    ClearCore();
                    if (index >= 0)
                        SelectCore(index, true);
                }
            }
            else
            {
                // 源替换：整体静默重建。
                ApplyReset(out _);
            }
        }
        finally
        {
            UpdateCache();
            // The finally runs on every path, including the early return for a null source;
            // removed items are read from the old view by their old indexes, and indexes outside
            // it give default.
            RaiseDiff(removedItemAt: oldView == null ? null : (i) => i < 0 || i >= oldView.Count ? default : oldView[i]);
            if (_batchDepth > 0)
                TakeSnapshot(); // 积累的变更已经由上方 RaiseDiff 出去了，批量从现在重新开始
        }
    }

    /// <summary>
    /// 源替换/重置的选择重建（无事件）。成功定位到 cached 单选项时保留选择，其余全部丢弃。
    /// </summary>
    private void ApplyReset(out bool kept)
    {
        kept = false;
        var index = -1;
        // Only a single selection with a cached item survives, by finding that item in the new
        // view; a multiple selection is always dropped.
        if (_singleSelect && _hasCachedItem && _view != null)
            index = _view.IndexOf(_cachedItem, _comparer);
        _ranges.Clear();
        _selectedIndex = -1;
        // The anchor is cleared too; SelectCore sets it again to the found index.
        _anchorIndex = -1;
        if (index >= 0)
        {
            SelectCore(index, true);
            kept = true;
        }
    }

    // Flush：把积累的变更按当前状态发出，并重新冻结快照。itemAt 是索引到变更前项的解析器。
    private void FlushBatch(Func<int, T?>? itemAt = null, bool itemsUnknown = false)
    {
        RaiseDiff(addedItemAt: itemAt, removedItemAt: itemAt, itemsUnknown: itemsUnknown);
        TakeSnapshot();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_view == null)
            return;
        // 先把积累的变更发出去（old 参数是发出去那一刻的世界，必须赶在索引被挪动之前）
        if (_batchDepth > 0)
        {
            // A copied view still holds the pre-change items until Refresh below, so ItemAt gives
            // the old items without a resolver.
            if (_view.IsSnapshot)
            {
                FlushBatch();
            }
            else
            {
                // A live view already shows the change, so the resolver maps old indexes to new
                // positions; without a mapping, as for Reset, only the cached item can be
                // reported.
                var itemAt = PreChangeItemResolver(e);
                FlushBatch(itemAt, itemsUnknown: itemAt == null);
            }
        }

        // Must come after the flush: for a copied view it recopies the source, and until then the
        // copy is what the flush read.
        _view.Refresh();

        // Outside a batch this handler raises property changes itself from these captured values
        // rather than through RaiseDiff.
        var beforeCount = _ranges.Count;
        var beforeIndex = _selectedIndex;
        var beforeAnchor = _anchorIndex;
        var hadItem = _selectedIndex >= 0;
        var hadCachedItem = _hasCachedItem;
        var oldItem = _cachedItem;

        switch (e.Action)
        {
            // Actions that lack usable index or item data fall to the default branch and are
            // treated as a reset.
            case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0 && e.NewItems != null:
                OnInserted(e.NewStartingIndex, e.NewItems.Count);
                break;
            case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0 && e.OldItems != null:
                OnRemoved(e.OldStartingIndex, e.OldItems, 0);
                break;
            case NotifyCollectionChangedAction.Replace when e.OldStartingIndex >= 0 && e.OldItems != null && e.NewItems != null:
                // Replace is handled as removing the old items and inserting the new count at the
                // same position.
                OnRemoved(e.OldStartingIndex, e.OldItems, e.NewItems.Count);
                break;
            case NotifyCollectionChangedAction.Move when e.OldStartingIndex >= 0 && e.NewStartingIndex >= 0 && e.OldItems != null:
                OnMoved(e.OldStartingIndex, e.NewStartingIndex, e.OldItems.Count);
                break;
            default:
                OnReset(oldItem, hadCachedItem);
                break;
        }

        UpdateCache();

        if (beforeIndex != _selectedIndex)
            Raise(nameof(SelectedIndex));
        var hadItem2 = _selectedIndex >= 0;
        // SelectedItem reads the source after the change and is compared with the item cached
        // before it.
        if (hadItem != hadItem2 || (hadItem2 && !_comparer.Equals(oldItem, SelectedItem)))
            Raise(nameof(SelectedItem));
        if (beforeAnchor != _anchorIndex)
            Raise(nameof(AnchorIndex));
        if (beforeCount != _ranges.Count)
            Raise(nameof(Count));

        // 批量里把本次手术之后的状态冻结下来，下一个变更的 old 参数才是对的
        if (_batchDepth > 0)
            TakeSnapshot();
    }

    // 把变更前的索引映到变更后数据源上的位置，读出变更前那一项。
    // 被删/被替换的项只能从事件上下文里读到。返回 null = 本次变更没有逐项信息可用。
    private Func<int, T?>? PreChangeItemResolver(NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0 && e.NewItems != null:
            {
                var at = e.NewStartingIndex;
                var n = e.NewItems.Count;
                // E.g. at=3, n=2: old index 4 is now at 6, while indexes below 3 are unchanged.
                return j => ItemAt(j < at ? j : j + n);
            }
            case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0 && e.OldItems != null:
            {
                // 落在被删区段时，事件上下文里的旧项就是原来的项。
                var at = e.OldStartingIndex;
                var old = e.OldItems;
                return j =>
                {
                    // E.g. two items removed at 3: old indexes 3 and 4 come from OldItems, and old
                    // index 6 is now at 4.
                    if (j < at) return ItemAt(j);
                    if (j >= at + old.Count) return ItemAt(j - old.Count);
                    return old[j - at] is T t ? t : default;
                };
            }
            case NotifyCollectionChangedAction.Replace when e.OldStartingIndex >= 0 && e.OldItems != null && e.NewItems != null:
            {
                // 同 Remove：被替换的旧项只能从事件上下文里读到。
                var at = e.OldStartingIndex;
                var added = e.NewItems.Count;
                var old = e.OldItems;
                return j =>
                {
                    if (j < at) return ItemAt(j);
                    // E.g. two old items replaced by one at 3: old index 6 is now at 6 - 2 + 1 =
                    // 5.
                    if (j >= at + old.Count) return ItemAt(j - old.Count + added);
                    return old[j - at] is T t ? t : default;
                };
            }
            case NotifyCollectionChangedAction.Move when e.OldStartingIndex >= 0 && e.NewStartingIndex >= 0 && e.OldItems != null:
            {
                var from = e.OldStartingIndex;
                var to = e.NewStartingIndex;
                var n = e.OldItems.Count;
                return j => ItemAt(MapMove(j, from, to, n));
            }
            default:
                // Reset and incomplete events give null, so FlushBatch reports only the cached
                // item.
                return null;
        }
    }

    // ── 集合事件：语义重放 ──────────────────────────────────────────────────

    // 对端"在 index 处插入 count 项"：插入点之后的选中索引后移。
    // 最后一个区间延伸到插入点或更远时，发 IndexesChanged。
    private void OnInserted(int index, int count)
    {
        if (count <= 0)
            return;
        // Checked before the shift: true when the last range ends at or after the insertion point,
        // so some selected index moves; e.g. 2..5 with an insert at 4.
        var merged = !_ranges.IsEmpty
            && _ranges.Ranges[^1].End >= index;
        _ranges.Insert(index, count);

        // E.g. selected 5, three items inserted at 4, gives 8.
        if (_selectedIndex >= index)
            _selectedIndex += count;
        if (_anchorIndex >= index)
            _anchorIndex += count;

        if (merged)
            IndexesChanged?.Invoke(this, new SelectionModelIndexesChangedEventArgs(index, count));
    }

    // 对端"移除 oldItems.Count 项再在 index 处插入 insertCount 项"（Replace 是 insertCount>0 的
    // Remove）。被移除的选中项以 SelectionChanged 报告；长度改变且后面还有选中项时发 IndexesChanged。
    private void OnRemoved(int index, IList oldItems, int insertCount)
    {
        var count = oldItems.Count;
        var hadItems = !_ranges.IsEmpty;
        // IndexesChanged only when a selected index lies past the removed block and the length
        // changes; a same-size Replace moves nothing.
        var invalidate = !_ranges.IsEmpty
            && _ranges.Ranges[^1].End >= index + count
            && count != insertCount;
        // The returned ranges are read as the selected indexes that were inside the block; their
        // items are taken from oldItems below.
        var removed = _ranges.RemoveItems(index, count);
        if (insertCount > 0) _ranges.Insert(index, insertCount);
        var delta = insertCount - count;

        // Indexes past the block shift by delta, e.g. removing 2 at 3 moves 7 to 5; one inside the
        // block is gone, so the primary index falls back to _ranges.First and the anchor to -1.
        if (_selectedIndex >= index + count)
            _selectedIndex += delta;
        else if (_selectedIndex >= index)
            _selectedIndex = _ranges.First;
        if (_anchorIndex >= index + count)
            _anchorIndex += delta;
        else if (_anchorIndex >= index)
            _anchorIndex = -1;

        if (invalidate)
            IndexesChanged?.Invoke(this, new SelectionModelIndexesChangedEventArgs(index + count, delta));

        if (removed.Count > 0)
        {
            var rm = new RangeIndexList(removed);
            var items = new T[rm.Count];
            for (int i = 0; i < items.Length; i++)
                items[i] = oldItems[rm[i] - index] is T t ? t : default!;
            SelectionChanged?.Invoke(this, new SelectionModelSelectionChangedEventArgs<T>(
                RangeIndexList.Empty, rm, Array.Empty<T>(), items));
            // LostSelection only when there was a selection and this removal emptied it.
            if (hadItems && _ranges.IsEmpty)
                LostSelection?.Invoke(this, EventArgs.Empty);
        }
    }

    // 对端"把 count 项从 from 移到 to"
    private void OnMoved(int from, int to, int count)
    {
        if (count <= 0 || from == to) return;
        // 先剪出被移动段的相对形状
        var clip = new List<IndexRange>();
        // Records the selected part of the moved block relative to its start; e.g. ranges 1..3
        // with three items moved from 2 give clip 0..1.
        foreach (var r in _ranges.Ranges)
        {
            if (r.End < from) continue;
            if (r.Begin > from + count - 1) break;
            clip.Add(new IndexRange(Math.Max(r.Begin, from) - from, Math.Min(r.End, from + count - 1) - from));
        }
        // Remove the block, open a gap of the same size at to, then re-add the clipped selection
        // shifted by to.
        _ranges.RemoveItems(from, count);
        _ranges.Insert(to, count);
        foreach (var r in clip)
            _ranges.Add(r.Begin + to, r.End + to);

        _selectedIndex = MapMove(_selectedIndex, from, to, count);
        _anchorIndex = MapMove(_anchorIndex, from, to, count);
    }

    /// <summary>
    /// "把 count 项从 from 移到 to"之后 i（变更前位置）落在哪里。
    /// </summary>
    private static int MapMove(int i, int from, int to, int count)
    {
        // Negative means unset and is returned unchanged.
        if (i < 0)
            return i;
        if (i >= from && i < from + count)
            return to + (i - from);
        // to counts positions after the block is taken out; e.g. from 2, count 2, to 5: index 2
        // goes to 5, index 4 to 2, index 8 stays 8.
        var mid = i >= from + count ? i - count : i;
        return mid >= to ? mid + count : mid;
    }

    /// <summary>
    /// 集合被重置：原则上全部丢弃（源替换路径已在 SetSource 处理）。
    /// </summary>
    private void OnReset(T? oldItem, bool hadItem)
    {
        // Cloned so the removed side of the event lists the indexes selected before the reset.
        var before = _ranges.Clone();
        ApplyReset(out var kept);
        if (!before.IsEmpty && !kept)
        {
            // 以 Clear 语义发信号
            var removed = new RangeIndexList(before.Ranges);
            // Removed items are reported only as the single item cached before; multi-selected
            // items are not resolved.
            var removedItems = _singleSelect && hadItem ? new[] { oldItem } : Array.Empty<T?>();
            SelectionChanged?.Invoke(this, new SelectionModelSelectionChangedEventArgs<T>(
                RangeIndexList.Empty, removed, Array.Empty<T>(), removedItems));
            LostSelection?.Invoke(this, EventArgs.Empty);
        }
        // Raised on every reset, whether or not the selection was kept.
        SourceReset?.Invoke(this, EventArgs.Empty);
    }

    // ── 私有辅助：集合视图 ──────────────────────────────────────────────────

    /// <summary>
    /// 把任意 IEnumerable 包装成随机访问视图。
    /// </summary>
    private sealed class ItemsView
    {
        private readonly IEnumerable<T> _source;
        private readonly IReadOnlyList<T>? _readOnly;
        private readonly IList<T>? _list;
        private readonly IList? _untyped;
        private List<T>? _copy;

        public ItemsView(IEnumerable<T> source)
        {
            _source = source;
            // Checked in order, so a List<T> or an array is used through IReadOnlyList<T>; only
            // sources that are none of these list kinds are copied.
            if (source is IReadOnlyList<T> ro)
                _readOnly = ro;
            else if (source is IList<T> l)
                _list = l;
            else if (source is IList u)
                _untyped = u; // 非泛型 IList（object 存储）：每次下标读是一次装箱读，但总比全量复制强
            else
                _copy = new List<T>(source); // 其余情况：复制一份快照
        }

        /// <summary>
        /// The constructor sets exactly one of the four, so the chain stops at that one.
        /// </summary>
        public int Count => _readOnly?.Count ?? _list?.Count ?? _untyped?.Count ?? _copy!.Count;
        /// <summary>
        /// True only for copied sources, which OnCollectionChanged flushes without a resolver while
        /// batching.
        /// </summary>
        public bool IsSnapshot => _copy != null;

        /// <summary>
        /// In the untyped list an element that is not a T reads as default.
        /// </summary>
        public T this[int index] => _readOnly != null ? _readOnly[index]
            : _list != null ? _list[index]
            : _untyped != null ? (_untyped[index] is T t ? t : default!)
            : _copy![index];

        /// <summary>
        /// Linear scan that returns the first match, or -1.
        /// </summary>
        public int IndexOf(T item, IEqualityComparer<T> comparer)
        {
            for (int i = 0, n = Count; i < n; i++)
                if (comparer.Equals(this[i], item))
                    return i;
            return -1;
        }

        public void Refresh()
        {
            // A copy goes stale when the source changes, so it is rebuilt after each change
            // notification.
            if (_copy != null)
                _copy = new List<T>(_source); // 快照视图：集合变更后重新复制
        }

        public void Attach(NotifyCollectionChangedEventHandler handler)
        {
            // A source without change notifications is not followed; the model only sees its
            // changes when Source is reassigned.
            if (_source is INotifyCollectionChanged ncc)
                ncc.CollectionChanged += handler;
        }

        public void Detach(NotifyCollectionChangedEventHandler handler)
        {
            if (_source is INotifyCollectionChanged ncc)
                ncc.CollectionChanged -= handler;
        }
    }
}
