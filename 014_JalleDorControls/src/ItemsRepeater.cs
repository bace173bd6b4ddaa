using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// Low-level virtualizing surface: realizes only the items in the viewport into an
/// absolutely positioned extent. It knows nothing about selection or item UI.
/// Each realized item carries <c>part="item"</c> and inline ARIA (the list item role,
/// <c>aria-posinset</c> and <c>aria-setsize</c>), keeping the markup self-describing.
/// <para>
/// The size of the scrolling axis comes from <see cref="ItemHeight"/> (vertical) or
/// <see cref="ItemWidth"/> (horizontal). A fixed size keeps the item subtree stable across
/// scroll, so scroll-triggered builds reuse the previously built item nodes; a null size
/// leaves that axis to intrinsic content size (the geometry uses
/// <see cref="EstimatedItemHeight"/>/<see cref="EstimatedItemWidth"/> until measured).
/// </para>
/// <para>
/// <see cref="Lanes"/> &gt; 1 lays the items out as that many lanes across the cross axis.
/// <see cref="RowGap"/>/<see cref="ColumnGap"/> add a gutter between rows/lanes: the
/// geometry steps by item size + gap, and the per-item lane extent shrinks by the
/// gutter's share so neither is clipped or shifted.
/// </para>
/// </summary>
public sealed class ItemsRepeater : Control
{
    public IList? ItemsSource { get; set; }
    public Func<object?, Node>? ItemTemplate { get; set; }
    public Func<object?, object?>? ItemKey { get; set; }

    /// <summary>
    /// The fixed height of each item when scrolling vertically. <c>null</c> leaves the
    /// height to intrinsic content size, estimated by <see cref="EstimatedItemHeight"/>
    /// until the realized item is measured.
    /// </summary>
    public double? ItemHeight { get; set; } = 32;
    public double EstimatedItemHeight { get; set; } = 32;

    /// <summary>
    /// The fixed width of each item when scrolling horizontally - the height axis's twin.
    /// In horizontal mode the extent is <c>width:Npx;height:100%</c>, each item is placed
    /// by <c>inset-inline-start</c>, and the outer <c>aw-items-repeater</c> wrapper clamps
    /// its width to 240px so the strip scrolls inside a bounded panel.
    /// </summary>
    public double? ItemWidth { get; set; } = 32;
    public double EstimatedItemWidth { get; set; } = 32;

    /// <summary>
    /// Which axis the strip scrolls along - <see cref="Primitives.Orientation.Vertical"/>
    /// stacks rows of <see cref="ItemHeight"/>, <see cref="Primitives.Orientation.Horizontal"/>
    /// lays columns of <see cref="ItemWidth"/> along it.
    /// </summary>
    public Primitives.Orientation Orientation { get; set; } = Primitives.Orientation.Vertical;

    /// <summary>
    /// Extra items kept realized beyond each edge of the viewport, so that scrolling a
    /// little doesn't expose an empty band before the next pass realizes fresh items.
    /// </summary>
    public int Overscan { get; set; } = 2;

    /// <summary>
    /// The lane count: with this greater than one each row of the strip carries that
    /// many items side by side across the cross axis.
    /// </summary>
    public int Lanes { get; set; } = 1;

    /// <summary>Space between rows when scrolling vertically, and between lanes when scrolling horizontally.</summary>
    public double RowGap { get; set; }

    /// <summary>Space between columns when scrolling horizontally, and between lanes when scrolling vertically.</summary>
    public double ColumnGap { get; set; }
    public ScrollController? ScrollController { get; set; }

    // Created on first use; its scroll-range callback requests a rebuild.
    private VirtualizerHost? _host;
    /// <summary>
    /// Created lazily so a repeater that never builds allocates no host.
    /// </summary>
    private VirtualizerHost Host => _host ??= new VirtualizerHost(OnScrollRangeRebuild);

    // Options fingerprint: SetOptions is only called when one of these changed.
    private bool _optInitialized;
    private double? _optItemSize;
    private double _optEstimate;
    private int _optOverscan;
    private int _optLanes;
    private double _optGap;

    // Toggling Orientation must flip the fingerprint so the virtualizer is reconfigured.
    private bool _optHorizontal;
    /// <summary>
    /// NaN start marks no total size seen yet.
    /// </summary>
    private double _cachedTotalSize = double.NaN;
    private bool _cachedTotalHorizontal;
    private string? _cachedExtentStyle;
    private string? _cachedItemPrefix;
    private bool _cachedItemHorizontal;
    private bool _cachedItemFixedSize;
    private double _cachedItemSize;
    private string _cachedSetSize = "0";
    private int _cachedCount = -1;
    private readonly struct CachedRealizedRow(int index, int lane, double start, object? value, Div node)
    {
        public readonly int Index = index;
        public readonly int Lane = lane;
        public readonly double Start = start;
        public readonly object? Value = value;
        public readonly Div Node = node;
    }

    // Two ping-pong lists rather than one reused list + scratch copy: an item surviving
    // into the next build is added to the new collection before the swap makes it the
    // old one, so it is never cleared in place.
    private List<CachedRealizedRow>? _realizedPrev;
    private List<CachedRealizedRow>? _realizedCurr;
    private bool _scrollTriggeredBuild;

    // Inputs of the last cached build: a scroll-triggered build reuses the cached rows
    // only when all of them still match.
    private IList? _prevSource;
    private Func<object?, Node>? _prevItemTemplate;
    private Func<object?, object?>? _prevItemKey;
    private int _prevLanes;
    private bool _prevHorizontal;
    private double _prevRowGap;
    private double _prevColumnGap;
    private string? _prevItemPrefix;
    private string? _prevSetSize;

    // Range changes come from the controller; when those move the realized window we
    // rebuild so the geometry stays contiguous.
    private void OnScrollRangeRebuild()
    {
        // Set the flag before invalidating so the rebuild it schedules sees it.
        _scrollTriggeredBuild = true;
        InvalidateFromLayout();
    }

    protected override Node Build()
    {
        var source = ItemsSource;
        var horizontal = Orientation == Primitives.Orientation.Horizontal;
        // Non-positive, NaN or infinite sizes fall back to measured mode rather than producing a
        // broken extent.
        var itemSize = (horizontal ? ItemWidth : ItemHeight) is { } s && s > 0 && !double.IsInfinity(s)
            ? s
            : (double?)null;
        var estimateSource = horizontal ? EstimatedItemWidth : EstimatedItemHeight;
        // An invalid estimate falls back to 32.
        var estimate = estimateSource > 0 && !double.IsInfinity(estimateSource) ? estimateSource : 32;
        var gapSource = horizontal ? ColumnGap : RowGap;
        // Only the gap along the scrolling axis goes to the virtualizer. The other gap is applied
        // per item through the lane styles.
        var gap = gapSource > 0 && !double.IsInfinity(gapSource) ? gapSource : 0;
        // Zero or negative Lanes is treated as one lane, and negative Overscan as none.
        var lanes = Math.Max(1, Lanes);
        var host = Host;
        // Mount and controller are re-applied every build, so a changed root or ScrollController
        // takes effect on the next pass.
        host.Mount(Root);
        host.UseController(ScrollController);
        var overscan = Math.Max(0, Overscan);
        double? optSize = itemSize is { } fixedSize ? fixedSize : null;
        // SetOptions runs only when the sanitized options differ from the last ones sent, so an
        // unchanged re-render doesn't reconfigure the virtualizer.
        if (!_optInitialized || _optItemSize != optSize || _optEstimate != estimate || _optOverscan != overscan || _optLanes != lanes || _optGap != gap || _optHorizontal != horizontal)
        {
            _optInitialized = true;
            _optItemSize = optSize;
            _optEstimate = estimate;
            _optOverscan = overscan;
            _optLanes = lanes;
            _optGap = gap;
            _optHorizontal = horizontal;
            host.SetOptions(new VirtualizerOptions
            {
                ItemSize = optSize,
                EstimatedItemSize = estimate,
                Overscan = overscan,
                Lanes = lanes,
                Gap = gap,
                Horizontal = horizontal,
            });
        }
        // A null source is virtualized as zero items.
        var virtualItems = host.Begin(source?.Count ?? 0);

        // One subscription per source reference, torn down on the next effect tick when
        // the source changes or the repeater unmounts.
        UseEffect(() =>
        {
            if (source is not INotifyCollectionChanged observable)
            {
                return null;
            }

            // A collection change drops the cache and the scroll flag, so the next build creates
            // every node from the mutated source instead of reusing rows keyed by old indices.
            NotifyCollectionChangedEventHandler handler = (_, _) =>
            {
                _scrollTriggeredBuild = false;
                _realizedPrev?.Clear();
                Invalidate();
            };
            observable.CollectionChanged += handler;
            return () => observable.CollectionChanged -= handler;
        },
            source!);

        var totalSize = host.Virtualizer.TotalSize;
        // Identity-cache the extent-style string: a stable content size yields the same
        // reference every pass, so the diff's StyleValue ref check short-circuits.
        if (_cachedExtentStyle is null || _cachedTotalHorizontal != horizontal || !_cachedTotalSize.Equals(totalSize))
        {
            _cachedTotalHorizontal = horizontal;
            _cachedTotalSize = totalSize;
            _cachedExtentStyle = horizontal
                ? "position:relative;width:" + Pixels(totalSize) + ";height:100%"
                : "position:relative;height:" + Pixels(totalSize);
        }
        var extent = new Div
        {
            Style = _cachedExtentStyle,
            Attributes = { ["part"] = "extent" },
            Children = source is not null && virtualItems.Count > 0 ? new NodeList(virtualItems.Count) : new NodeList(),
        };
        if (source is not null)
        {
            // Count is never negative, so the initial -1 forces the first computation. The string
            // is rebuilt only when the count changes.
            if (_cachedCount != source.Count)
            {
                _cachedCount = source.Count;
                _cachedSetSize = source.Count.ToString(CultureInfo.InvariantCulture);
            }

            var setSize = _cachedSetSize;
            // The prefix is rebuilt only when orientation, fixed-or-measured mode, or the fixed
            // size changes.
            if (_cachedItemPrefix is null || _cachedItemHorizontal != horizontal || _cachedItemFixedSize != (itemSize is not null) || !_cachedItemSize.Equals(itemSize ?? 0))
            {
                _cachedItemHorizontal = horizontal;
                _cachedItemFixedSize = itemSize is not null;
                _cachedItemSize = itemSize ?? 0;
                // A fixed item's size rides the stable prefix (it depends only on the size);
                // the per-item offset follows it.
                _cachedItemPrefix = "position:absolute;box-sizing:border-box;overflow:clip;"
                    + (itemSize is not null
                        ? (horizontal ? "width:" : "height:") + Pixels(itemSize.Value) + ";"
                        : "")
                    + (horizontal ? "inset-inline-start:" : "top:");
            }

            var itemPrefix = _cachedItemPrefix;
            // Only the multi-lane branch varies per item; single-lane references one shared
            // inset string and lets the diff's identity-ref check short-circuit the compare.
            var singleLaneStyle = lanes == 1
                ? horizontal ? ";inset-block:0;" : ";inset-inline:0;"
                : null;
            var itemKey = ItemKey;
            var itemTemplate = ItemTemplate;
            var optimizedScroll = itemSize is { } && _scrollTriggeredBuild;
            // Reuse needs a fixed item size, a scroll-triggered pass, a non-empty cache, and every
            // input that shapes an item unchanged. Otherwise stale nodes would show old content,
            // styles or set size.
            var canReuseCache = optimizedScroll &&
                _realizedPrev is { Count: > 0 } &&
                ReferenceEquals(_prevSource, source) &&
                Equals(_prevItemTemplate, itemTemplate) &&
                Equals(_prevItemKey, itemKey) &&
                _prevLanes == lanes &&
                _prevHorizontal == horizontal &&
                _prevRowGap.Equals(RowGap) &&
                _prevColumnGap.Equals(ColumnGap) &&
                string.Equals(_prevItemPrefix, itemPrefix, StringComparison.Ordinal) &&
                string.Equals(_prevSetSize, setSize, StringComparison.Ordinal);
            // Clear the flag now, so a later build not caused by scrolling can't reuse rows.
            _scrollTriggeredBuild = false;
            var reuseCache = canReuseCache ? _realizedPrev! : null;
            var cacheCount = reuseCache?.Count ?? 0;
            var cacheIndex = 0;
            List<CachedRealizedRow>? curr = null;
            // Only fixed-size mode keeps a realized-row cache. In measured mode each item's size
            // can change, so any cache is dropped.
            if (itemSize is not null)
            {
                var c = _realizedCurr;
                if (c is null)
                {
                    _realizedCurr = c = new List<CachedRealizedRow>(Math.Max(16, virtualItems.Count));
                }
                curr = c;
                curr.Clear();
            }
            else
            {
                _realizedPrev?.Clear();
            }
            for (var i = 0; i < virtualItems.Count; i++)
            {
                var vItem = virtualItems[i];
                // Read from the source by flat index. For multi-lane layouts the lane is a
                // separate coordinate.
                var value = source[vItem.Index];

                if (reuseCache is not null)
                {
                    // Two-pointer walk: the cache is stored in the order items were emitted, so
                    // this relies on virtualItems arriving in ascending Index order. Cached rows
                    // below the current index are skipped for good, and a miss falls through to
                    // building a fresh node.
                    while (cacheIndex < cacheCount && reuseCache[cacheIndex].Index < vItem.Index)
                    {
                        cacheIndex++;
                    }

                    if (cacheIndex < cacheCount)
                    {
                        var cached = reuseCache[cacheIndex];
                        // A row is reused only if its index, lane, start offset and value all
                        // match. A value replaced at the same index, or a row shifted by a
                        // geometry change, gets a new node.
                        if (cached.Index == vItem.Index &&
                            cached.Lane == vItem.Lane &&
                            cached.Start.Equals(vItem.Start) &&
                            Equals(cached.Value, value))
                        {
                            extent.Children.Add(cached.Node);
                            // curr is non-null here because reuse requires a fixed item size.
                            curr!.Add(cached);
                            continue;
                        }
                    }
                }

                // Measured items hand their element ref to the host, which reads the real size to
                // replace the estimate.
                Ref<Element>? itemRef = null;
                if (itemSize is null)
                {
                    itemRef = new Ref<Element>();
                    host.Track(vItem.Index, itemRef);
                }
                // An explicit ItemKey wins over the index key. SetSize announces the whole
                // flat sequence, not the realized slice.
                var laneStyle = singleLaneStyle
                    ?? ";" + (horizontal ? LaneStyleHorizontal(vItem.Lane, lanes) : LaneStyle(vItem.Lane, lanes));

                var itemNode = new Div
                {
                    Ref = itemRef,
                    Key = itemKey is not null ? itemKey(value) : Node.BoxKey(vItem.Index),
                    Role = Role.ListItem,
                    Style = itemPrefix + Pixels(vItem.Start) + laneStyle,
                    Children = new NodeList { itemTemplate is not null ? itemTemplate(value) : Node.From(value) },
                };
                itemNode.Attributes["part"] = "item";
                // aria-posinset is 1-based: index 0 is announced as position 1.
                itemNode.Attributes["aria-posinset"] = (vItem.Index + 1).ToString(CultureInfo.InvariantCulture);
                itemNode.Attributes["aria-setsize"] = setSize;
                extent.Children.Add(itemNode);
                curr?.Add(new CachedRealizedRow(vItem.Index, vItem.Lane, vItem.Start, value, itemNode));
            }
            if (curr is not null)
            {
                // Swap the ping-pong lists. The old list is cleared first, so it is empty when it
                // becomes next build's scratch list.
                var old = _realizedPrev;
                old?.Clear();
                _realizedPrev = curr;
                _realizedCurr = old;

                // Record the inputs this cache was built with, for the reuse check on the next
                // scroll-triggered build.
                _prevSource = source;
                _prevItemTemplate = itemTemplate;
                _prevItemKey = itemKey;
                _prevLanes = lanes;
                _prevHorizontal = horizontal;
                _prevRowGap = RowGap;
                _prevColumnGap = ColumnGap;
                _prevItemPrefix = itemPrefix;
                _prevSetSize = setSize;
            }
        }
        else
        {
            // With no source there are no rows to keep, so the cache and the flag are reset.
            _scrollTriggeredBuild = false;
            _realizedPrev?.Clear();
        }

        // The outer surface is focusable (TabIndex 0) and carries the list role that the items'
        // list-item roles sit under.
        return this.Apply(new Div
        {
            Role = Role.List,
            TabIndex = 0,
            ScrollController = host.Controller,
            // Only the scrolling axis scrolls; the other axis is hidden. The vertical mode
            // caps its height at 240px so a long set scrolls inside its surface instead of
            // growing to full content; the horizontal mode clamps the inline axis instead
            // (see ItemWidth).
            Style = horizontal
                ? "overflow-y:hidden;overflow-x:auto;max-width:240px;isolation:isolate;"
                : "overflow-x:hidden;overflow-y:auto;max-height:240px;isolation:isolate;",
            Children = { extent },
        }, "aw-items-repeater");
    }

    private string LaneStyleHorizontal(int lane, int lanes)
    {
        if (lanes == 1)
        {
            return "inset-block:0;";
        }

        // Lanes share the cross axis evenly, minus their share of the gutters. With 3 lanes and a
        // 12px gap, each lane is 33.333333333% - 8px, and lane 1 starts at 33.333333333% + 4px.
        // That leaves exactly 12px between neighbouring lanes.
        var fraction = 100.0 / lanes;
        var gap = RowGap > 0 && !double.IsInfinity(RowGap) ? RowGap : 0;
        if (gap == 0)
        {
            return "top:" + Percent(lane * fraction) + ";height:" + Percent(fraction) + ";";
        }
        var totalGap = (lanes - 1) * gap;
        var extraPerRow = lane * gap / lanes;
        var extraSizePerRow = totalGap / lanes;
        return "top:calc(" + Percent(lane * fraction) + " + " + Pixels(extraPerRow) + ");height:calc(" + Percent(fraction) + " - " + Pixels(extraSizePerRow) + ");";
    }

    private string LaneStyle(int lane, int lanes)
    {
        if (lanes == 1)
        {
            return "inset-inline:0;";
        }

        // Same arithmetic as the horizontal twin, on the inline axis with ColumnGap.
        var fraction = 100.0 / lanes;
        var gap = ColumnGap > 0 && !double.IsInfinity(ColumnGap) ? ColumnGap : 0;
        if (gap == 0)
        {
            return "inset-inline-start:" + Percent(lane * fraction) + ";width:" + Percent(fraction) + ";";
        }
        var totalGap = (lanes - 1) * gap;
        var extraPerLane = lane * gap / lanes;
        var extraSizePerLane = totalGap / lanes;
        return "inset-inline-start:calc(" + Percent(lane * fraction) + " + " + Pixels(extraPerLane) + ");width:calc(" + Percent(fraction) + " - " + Pixels(extraSizePerLane) + ");";
    }

    private static string Percent(double value)
    {
        // Invariant culture keeps '.' as the decimal separator in CSS. Up to nine decimals,
        // trailing zeros dropped: 100.0 / 3 gives "33.333333333%".
        return value.ToString("0.#########", CultureInfo.InvariantCulture) + "%";
    }

    // Re-mount the host on the current root.
    protected override void OnMount() => _host?.Mount(Root);

    // Full teardown of the cached rows and the host.
    protected override void OnUnmount()
    {
        _scrollTriggeredBuild = false;
        // Both lists are emptied and the compared references released, so a remount starts with no
        // reusable rows.
        _realizedPrev?.Clear();
        _realizedCurr?.Clear();
        _prevSource = null;
        _prevItemTemplate = null;
        _prevItemKey = null;
        _host?.Unmount();
    }

    /// <summary>
    /// Invariant culture and dropped trailing zeros: 12.0 gives "12px", 12.5 gives "12.5px".
    /// </summary>
    private static string Pixels(double value) => value.ToString("0.#########", CultureInfo.InvariantCulture) + "px";

    /// <summary>
    /// Every prop read by Build must be compared here. Delegates compare by method and target, so a
    /// fresh closure each render counts as a change.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        if (other is not ItemsRepeater p) return false;
        if (!base.PropsEqual(other)) return false;
        return EqualityComparer<IList?>.Default.Equals(ItemsSource, p.ItemsSource)
            && EqualityComparer<Func<object?, Node>?>.Default.Equals(ItemTemplate, p.ItemTemplate)
            && EqualityComparer<Func<object?, object?>?>.Default.Equals(ItemKey, p.ItemKey)
            && EqualityComparer<double?>.Default.Equals(ItemHeight, p.ItemHeight)
            && EqualityComparer<double>.Default.Equals(EstimatedItemHeight, p.EstimatedItemHeight)
            && EqualityComparer<double?>.Default.Equals(ItemWidth, p.ItemWidth)
            && EqualityComparer<double>.Default.Equals(EstimatedItemWidth, p.EstimatedItemWidth)
            && EqualityComparer<Primitives.Orientation>.Default.Equals(Orientation, p.Orientation)
            && EqualityComparer<int>.Default.Equals(Overscan, p.Overscan)
            && EqualityComparer<int>.Default.Equals(Lanes, p.Lanes)
            && EqualityComparer<double>.Default.Equals(RowGap, p.RowGap)
            && EqualityComparer<double>.Default.Equals(ColumnGap, p.ColumnGap)
            && EqualityComparer<ScrollController?>.Default.Equals(ScrollController, p.ScrollController);
    }

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var p = (ItemsRepeater)other;
        // Must copy the same set of props that PropsEqual compares, or an adopted instance would
        // keep stale values.
        ItemsSource = p.ItemsSource; ItemTemplate = p.ItemTemplate; ItemKey = p.ItemKey;
        ItemHeight = p.ItemHeight; EstimatedItemHeight = p.EstimatedItemHeight;
        ItemWidth = p.ItemWidth; EstimatedItemWidth = p.EstimatedItemWidth;
        Orientation = p.Orientation;
        Overscan = p.Overscan; Lanes = p.Lanes; RowGap = p.RowGap; ColumnGap = p.ColumnGap; ScrollController = p.ScrollController;
    }
}
