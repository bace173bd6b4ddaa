/*
 * Turns an item sequence into rendered rows, either every row or, when virtualized, only the rows
 * the virtualizer host reports for the current scroll window. Build reads the source through
 * ReadItems, which keeps an ItemView that pairs each value with an ItemRow identity object; that
 * object becomes each virtualized cell's Key, so a row's element survives rebuilds while its value
 * still matches. Collection-change events are subscribed in an effect and applied to the view in
 * place, falling back to a full re-read when the event's ranges do not fit. The host is created
 * lazily and follows mount and unmount.
 */
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;

namespace JalleDor.Controls
{
  /// <summary>Renders a (possibly changing) collection. Items carrying a key keep their state;
  /// reordering moves rows. A virtualized host renders only the visible subset.</summary>
  public class ItemsControl : Control
  {
    /// <summary>
    /// The current view; a source of the same reference reuses it, and change handlers ignore
    /// events once it has been replaced.
    /// </summary>
    private ItemView? _items;
    private VirtualizerHost? _virtualizerHost;

    /// <summary>
    /// When null, Children is rendered instead.
    /// </summary>
    public IEnumerable? ItemsSource { get; set; }
    public Func<object?, Node>? ItemTemplate { get; set; }
    public Func<NodeList, Node>? ItemsPanel { get; set; }
    public NodeList Children { get; set; } = new();
    public bool IsVirtualized { get; set; }
    /// <summary>
    /// Null, zero, negative or infinite means rows are not fixed-size and the estimate below is
    /// used.
    /// </summary>
    public double? ItemHeight { get; set; } = 32;
    public double EstimatedItemHeight { get; set; } = 32;
    public double? ItemWidth { get; set; } = 32;
    public double EstimatedItemWidth { get; set; } = 32;
    public Orientation Orientation { get; set; } = Orientation.Vertical;
    public int Overscan { get; set; } = 2;

    /// <summary>
    /// Created on first use only, so a control that never virtualizes never allocates a host and
    /// OnMount/OnUnmount do nothing.
    /// </summary>
    private protected VirtualizerHost Host => _virtualizerHost ??= new VirtualizerHost(InvalidateFromLayout);

    protected override Node Build()
    {
      ItemView items = ReadItems();
      return Apply(IsVirtualized ? BuildVirtualized(items) : BuildAll(items), "aw-items-control");
    }

    private Div BuildAll(ItemView items)
    {
      // Switching from virtualized to full rendering stops the host that an earlier build left
      // running.
      _virtualizerHost?.Deactivate();
      NodeList rows = new();
      for (int index = 0; index < items.Count; index++)
        rows.Add(PresentItem(items[index]));
      return new Div { Children = PresentItems(rows) };
    }

    private Div BuildVirtualized(ItemView items)
    {
      VirtualizerHost host = Host;
      host.Mount(Root);
      bool horizontal = Orientation == Orientation.Horizontal;
      double? itemSize = horizontal ? ItemWidth : ItemHeight;
      // For example, Horizontal with ItemWidth null leaves fixedSize false, so ItemSize passes as
      // null and cells get no width rule.
      bool fixedSize = itemSize is > 0 and not double.PositiveInfinity;
      double itemExtent = fixedSize ? itemSize!.Value : 0;
      double estimatedSize = horizontal ? EstimatedItemWidth : EstimatedItemHeight;
      // Non-positive or infinite estimates fall back to 32.
      if (estimatedSize <= 0 || double.IsInfinity(estimatedSize)) estimatedSize = 32;
      host.SetOptions(new VirtualizerOptions
      {
        ItemSize = fixedSize ? itemExtent : null,
        EstimatedItemSize = estimatedSize,
        Overscan = Math.Max(0, Overscan),
        Horizontal = horizontal,
      });
      // Begin takes the item count and returns only the items in the window plus overscan; the
      // canvas below is sized to the host's total size so the scrollbar reflects every item.
      IReadOnlyList<VirtualItem> visible = host.Begin(items.Count);

      Div viewport = new()
      {
        Style = (StyleValue)"overflow:auto;",
        ScrollController = host.Controller,
      };
      Div canvas = new()
      {
        Style = (StyleValue)(horizontal
          ? $"position:relative;width:{Pixels(host.Virtualizer.TotalSize)};height:100%"
          : $"position:relative;height:{Pixels(host.Virtualizer.TotalSize)}"),
      };
      canvas.Attributes["part"] = "extent";
      // Shared style of every cell; each cell adds its own top or inset-inline-start offset from
      // the item's start.
      string canvasStyle = horizontal
        ? "position:absolute;inset-block:0;box-sizing:border-box;overflow:clip;" +
            (fixedSize ? $"width:{Pixels(itemExtent)};" : "")
        : "position:absolute;inset-inline:0;box-sizing:border-box;overflow:clip;" +
            (fixedSize ? $"height:{Pixels(itemExtent)};" : "");
      string setSize = items.Count.ToString(CultureInfo.InvariantCulture);
      foreach (VirtualItem item in visible)
      {
        // The ItemRow, not the index, is the cell's Key and carries a Ref reused across builds, so
        // a row that moves keeps its element and the host can track it under its new index.
        ItemRow row = items.RowAt(item.Index);
        Ref<Element> rowRef = row.ElementRef ??= new Ref<Element>();
        host.Track(item.Index, rowRef);
        Div cell = new()
        {
          Key = row,
          Ref = rowRef,
          Style = (StyleValue)(canvasStyle + (horizontal ? "inset-inline-start:" : "top:") + $"{Pixels(item.Start)};"),
          Children = [PresentItem(items[item.Index])],
        };
        cell.Attributes["part"] = "item";
        cell.Attributes["data-index"] = item.Index.ToString(CultureInfo.InvariantCulture);
        // aria-posinset is 1-based: index 0 yields "1", against aria-setsize equal to the full
        // item count.
        cell.Attributes["aria-posinset"] = (item.Index + 1).ToString(CultureInfo.InvariantCulture);
        cell.Attributes["aria-setsize"] = setSize;
        canvas.Children.Add(cell);
      }
      viewport.Children.Add(canvas);
      return viewport;
    }

    protected override void OnMount() => _virtualizerHost?.Mount(Root);

    protected override void OnUnmount() => _virtualizerHost?.Unmount();

    /// <summary>
    /// Invariant culture with at most nine decimals, so 12.5 gives "12.5px" and 1/3 gives
    /// "0.333333333px", independent of locale.
    /// </summary>
    private protected static string Pixels(double value) =>
      value.ToString("0.#########", CultureInfo.InvariantCulture) + "px";

    /// <summary>
    /// Order of fallback: the template, else the item itself if it is already a Node, else a text
    /// node of its ToString.
    /// </summary>
    protected Node PresentItem(object? item) =>
      ItemTemplate?.Invoke(item) ?? (item as Node ?? new UI.Text(item?.ToString()));

    /// <summary>
    /// With a panel, all rows become the children of one panel node; without one, the rows are
    /// returned unchanged.
    /// </summary>
    protected NodeList PresentItems(NodeList items) =>
      ItemsPanel is { } panel ? [panel(items)] : items;

    private protected ItemView ReadItems()
    {
      IEnumerable? source = ItemsSource ?? Children;
      // A new source builds a fresh view seeded with the old rows, so values that still match
      // position by position keep their ItemRow.
      ItemView items = _items is { } current && ReferenceEquals(current.Original, source)
        ? current
        : _items = new ItemView(source, _items);
      // The effect depends on the view, so it re-subscribes only when a new view is created.
      UseEffect(() =>
      {
        if (source is not INotifyCollectionChanged observable)
          return null;
        NotifyCollectionChangedEventHandler changed = (_, args) =>
        {
          // Events from a collection whose view has since been replaced are dropped.
          if (ReferenceEquals(_items, items))
            OnItemsChanged(() => items.Apply(args));
        };
        observable.CollectionChanged += changed;
        try
        {
          // Catch a change made before the handler attached or after the seed read.
          if (items.ReadChangedRows() is { } rows)
            OnItemsChanged(() => items.Reset(rows));
        }
        catch
        {
          // Detach before rethrowing so a failed re-read leaves no handler behind.
          observable.CollectionChanged -= changed;
          throw;
        }
        return () => observable.CollectionChanged -= changed;
      }, items);
      return items;
    }

    /// <summary>
    /// Hook that lets subclasses wrap how a change is applied; here the view is updated first and
    /// then the control is invalidated.
    /// </summary>
    private protected virtual void OnItemsChanged(Action apply)
    {
      apply();
      Invalidate();
    }

    protected override bool PropsEqual(Component other)
    {
      if (other is not ItemsControl typed) return false;
      // ItemsSource compares by the collection's default equality, so the same mutated collection
      // counts as equal and its updates rely on the change events.
      return base.PropsEqual(other)
        && EqualityComparer<IEnumerable?>.Default.Equals(ItemsSource, typed.ItemsSource)
        && EqualityComparer<Func<object?, Node>?>.Default.Equals(ItemTemplate, typed.ItemTemplate)
        && EqualityComparer<Func<NodeList, Node>?>.Default.Equals(ItemsPanel, typed.ItemsPanel)
        && EqualityComparer<NodeList>.Default.Equals(Children, typed.Children)
        && EqualityComparer<bool>.Default.Equals(IsVirtualized, typed.IsVirtualized)
        && EqualityComparer<double?>.Default.Equals(ItemHeight, typed.ItemHeight)
        && EqualityComparer<double>.Default.Equals(EstimatedItemHeight, typed.EstimatedItemHeight)
        && EqualityComparer<double?>.Default.Equals(ItemWidth, typed.ItemWidth)
        && EqualityComparer<double>.Default.Equals(EstimatedItemWidth, typed.EstimatedItemWidth)
        && EqualityComparer<Orientation>.Default.Equals(Orientation, typed.Orientation)
        && EqualityComparer<int>.Default.Equals(Overscan, typed.Overscan);
    }

    protected override void AdoptProps(Component other)
    {
      base.AdoptProps(other);
      ItemsControl typed = (ItemsControl)other;
      ItemsSource = typed.ItemsSource;
      ItemTemplate = typed.ItemTemplate;
      ItemsPanel = typed.ItemsPanel;
      Children = typed.Children;
      IsVirtualized = typed.IsVirtualized;
      ItemHeight = typed.ItemHeight;
      EstimatedItemHeight = typed.EstimatedItemHeight;
      ItemWidth = typed.ItemWidth;
      EstimatedItemWidth = typed.EstimatedItemWidth;
      Orientation = typed.Orientation;
      Overscan = typed.Overscan;
    }

    /// <summary>
    /// Identity object only; its reference is the row's Key.
    /// </summary>
    internal sealed class ItemRow
    {
      public Ref<Element>? ElementRef { get; set; }
    }

    /// <summary>
    /// Snapshot of the source as value/row pairs; it raises its own CollectionChanged after each
    /// applied change.
    /// </summary>
    internal sealed class ItemView : IReadOnlyList<object?>, INotifyCollectionChanged
    {
      private List<Entry> _rows;

      public ItemView(IEnumerable? source, ItemView? previous)
      {
        Original = source;
        _rows = ReadRows(source, previous?._rows);
      }

      public IEnumerable? Original { get; }
      public int Count => _rows.Count;
      public object? this[int index] => _rows[index].Value;
      public ItemRow RowAt(int index) => _rows[index].Row;
      public int IndexOf(ItemRow row)
      {
        for (int index = 0; index < Count; index++)
          if (ReferenceEquals(_rows[index].Row, row))
            return index;
        return -1;
      }

      public event NotifyCollectionChangedEventHandler? CollectionChanged;

      public IEnumerator<object?> GetEnumerator()
      {
        foreach (Entry row in _rows)
          yield return row.Value;
      }

      System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

      /// <summary>Fresh rows when the source no longer matches, else null. Values compare so an
      /// unannounced in-place change is still picked up.</summary>
      public List<Entry>? ReadChangedRows()
      {
        // Re-reading against the current rows keeps ItemRow identities for unchanged positions in
        // the returned list.
        List<Entry> rows = ReadRows(Original, _rows);
        if (rows.Count != Count)
          return rows;
        for (int index = 0; index < rows.Count; index++)
        {
          object? value = rows[index].Value;
          // Reference types differ only when they are not the same instance; boxed value types
          // that are equal do not count as changed.
          if (!ReferenceEquals(value, this[index])
            && (value is not ValueType || !Equals(value, this[index])))
            return rows;
        }
        return null;
      }

      public void Apply(NotifyCollectionChangedEventArgs args)
      {
        int oldIndex = args.OldStartingIndex;
        int newIndex = args.NewStartingIndex;
        int oldCount = args.OldItems?.Count ?? 0;
        // True only when the event names a non-empty old range that lies inside the current rows,
        // e.g. OldStartingIndex -1 or OldItems null makes it false.
        bool known = oldCount > 0 && oldIndex >= 0 && oldIndex <= Count - oldCount;
        switch (args.Action)
        {
          case NotifyCollectionChangedAction.Add:
            if (newIndex >= 0 && newIndex <= Count && args.NewItems is { } added)
            {
              // Added values always get new ItemRows, since no previous rows are passed.
              _rows.InsertRange(newIndex, ReadRows(added));
              CollectionChanged?.Invoke(this, args);
              return;
            }
            break;
          case NotifyCollectionChangedAction.Remove:
            if (known)
            {
              _rows.RemoveRange(oldIndex, oldCount);
              CollectionChanged?.Invoke(this, args);
              return;
            }
            break;
          case NotifyCollectionChangedAction.Replace:
            // A replace whose old and new index differ is not applied in place and falls through
            // to a full re-read.
            if (known && oldIndex == newIndex && args.NewItems is { } replacing)
            {
              List<Entry> fresh = ReadRows(replacing);
              _rows.RemoveRange(oldIndex, oldCount);
              _rows.InsertRange(newIndex, fresh);
              CollectionChanged?.Invoke(this, args);
              return;
            }
            break;
          case NotifyCollectionChangedAction.Move:
            if (known && newIndex >= 0 && newIndex <= Count - oldCount)
            {
              // The moved rows keep their ItemRow objects, so their cells are moved, not rebuilt.
              List<Entry> moved = _rows.GetRange(oldIndex, oldCount);
              _rows.RemoveRange(oldIndex, oldCount);
              _rows.InsertRange(newIndex, moved);
              CollectionChanged?.Invoke(this, args);
              return;
            }
            break;
        }
        // Ranges the collection did not state (or ones that no longer match it) resync in full.
        Reset(ReadRows(Original, _rows));
      }

      /// <summary>
      /// Takes ownership of the given list and announces a Reset to listeners.
      /// </summary>
      public void Reset(List<Entry> rows)
      {
        _rows = rows;
        CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
      }

      private static List<Entry> ReadRows(IEnumerable? items, List<Entry>? previous = null)
      {
        List<Entry> rows = [];
        if (items is null) return rows;
        foreach (object? item in items)
        {
          int index = rows.Count;
          // Matching is by position only: for old [a, b] and new [x, a, b], every index compares
          // unequal, so all three rows get new ItemRows.
          ItemRow row = previous is not null && index < previous.Count
            && Matches(previous[index].Value, item)
            ? previous[index].Row : new ItemRow();
          rows.Add(new Entry(item, row));
        }
        return rows;
      }

      private static bool Matches(object? oldValue, object? value)
      {
        // Two Nodes match when type and Key agree, even if their content differs; any other pair
        // uses Equals.
        if (oldValue is not Node oldNode || value is not Node node)
          return Equals(oldValue, value);
        return oldNode.GetType() == node.GetType() && Equals(oldNode.Key, node.Key);
      }

      public readonly record struct Entry(object? Value, ItemRow Row);
    }
  }
}
