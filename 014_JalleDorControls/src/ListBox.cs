/*
 * Renders a list of options whose selection is held in a SelectionModel. The model is either owned
 * by the ListBox (uncontrolled) or reset to SelectedIndex on every render (controlled). Each Build
 * points the model at the current items, reconciles the selected index, picks the row that
 * receives the roving tab stop, and emits rows. In virtualized mode it emits only a window of
 * absolutely positioned rows inside a full-height extent; otherwise it emits every row. Pointer
 * and key handlers go through ChangeSelection: uncontrolled changes are applied and reported by
 * ApplySelection, while controlled changes are tried in a batch, rolled back, and only reported. A
 * keyboard move to an unmounted virtualized row sets _pendingFocusIndex, which the next Build
 * hands to QueuePendingFocus.
 */
namespace JalleDor.Controls;

using Platform;
using Primitives;
using UI;
using ItemRow = ItemsControl.ItemRow;
using ItemView = ItemsControl.ItemView;

// ---- ListBox ---------------------------------------------------------------
//
// A scrollable list of options with single or multi selection. Items render
// via PresentItem. When SelectedIndex is null ListBox owns its selection; when
// SelectedIndex is set the selection is controlled externally and changes are
// only reported through SelectedIndexChanged.
//
// Keyboard handling is delegated to SelectionGestures; Enter acts like Space.
public sealed class ListBox : ItemsControl
{
    /// <summary>
    /// Its Source is reassigned on every Build, and handlers compare their captured items with it
    /// so events from rows of an older render are ignored.
    /// </summary>
    private readonly SelectionModel<object> _selection = new();

    // The selected index; -1 when nothing is selected. For single selection this
    // is the selection; for multiple it is the most recent ("lead") selection.
    public int CurrentSelectedIndex => _selection.SelectedIndex;

    public object? SelectedItem => _selection.SelectedItem;

    public IReadOnlyList<int> SelectedIndexes => _selection.SelectedIndexes;

    /// <summary>
    /// ToArray gives callers a snapshot array instead of the model's live sequence.
    /// </summary>
    public IReadOnlyList<object> SelectedItems => _selection.SelectedItems.ToArray();

    // Optional controlled index. Initial unset state is uncontrolled; set this to -1 to
    // mean controlled-but-unselected.
    public int? SelectedIndex { get; set; }

    // Only used when SelectedIndex is null. -1 means uncontrolled unselected.
    public int DefaultSelectedIndex { get; set; } = -1;

    /// <summary>
    /// Called with the new index in both modes; in controlled mode this call is the only visible
    /// effect of a gesture.
    /// </summary>
    public Action<int>? SelectedIndexChanged { get; set; }
    /// <summary>
    /// Raised only in uncontrolled mode, after the change completes, once for each event the model
    /// raised during it.
    /// </summary>
    public Action<SelectionModelSelectionChangedEventArgs<object>>? SelectionChanged { get; set; }
    public SelectionMode SelectionMode { get; set; }
    public bool IsEnabled { get; set; } = true;

    // Effective mode: a controlled SelectedIndex allows single selection only.
    // Uncontrolled mode uses SelectionMode directly.
    private SelectionMode Mode =>
        SelectedIndex.HasValue ? SelectionMode & ~SelectionMode.Multiple : SelectionMode;
    /// <summary>
    /// Shared by every instance: arrow navigation runs vertically.
    /// </summary>
    private static readonly RovingFocusOptions s_navigation = new()
    {
        Orientation = Orientation.Vertical
    };
    /// <summary>
    /// Stored as the row object rather than an index so it follows the item when items are
    /// reordered; Build clears it once the row is no longer in the list.
    /// </summary>
    private ItemRow? _focusedRow;
    /// <summary>
    /// Lets DefaultSelectedIndex apply only on the first uncontrolled Build, so later renders keep
    /// the user's selection.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// -1 means no deferred focus; FocusIndex sets it and QueuePendingFocus reads and resets it.
    /// </summary>
    private int _pendingFocusIndex = -1;

    protected override Node Build()
    {
        var items = ReadItems();

        // ---- reconcile the selection source with the freshly declared items ----
        _selection.SingleSelect = (Mode & SelectionMode.Multiple) == 0;
        // Assigned before SetControlledIndex so its range check uses the new ItemCount.
        _selection.Source = items;
        if (SelectedIndex is { } controlledIndex)
        {
            SetControlledIndex(controlledIndex);
        }
        else if (!_initialized)
        {
            _selection.SelectedIndex = DefaultSelectedIndex;
        }
        _initialized = true;
        // Runs after either path, so an uncontrolled AlwaysSelected list with no selection selects
        // item 0.
        EnsureSelection();

        // ---- which item is the browsing target (container focus) ----
        var focusedRow = _focusedRow;
        // Yields -1 when the last focused row has been removed from the items.
        var focused = focusedRow is null ? -1 : items.IndexOf(focusedRow);
        if (focused < 0)
        {
            _focusedRow = null;
        }
        // The tab stop stays on the focused row only while its element really has focus. Otherwise
        // it moves to the selection, or to the remembered row. Example: remembered row 5, focus
        // gone, selection 2 gives 2; selection -1 gives Math.Max(0, 5) = 5; nothing remembered and
        // nothing selected gives 0.
        if (focused < 0 || _focusedRow?.ElementRef?.Current is not { IsFocused: true })
        {
            focused = CurrentSelectedIndex >= 0 ? CurrentSelectedIndex : Math.Max(0, focused);
        }

        var idx = focused;
        var lb = new Div
        {
            Role = Role.Generic,
            Style = "overflow:auto;",
        };

        if (IsVirtualized)
        {
            var host = Host;
            host.Mount(Root);
            // Only a finite positive ItemHeight counts as fixed; null, zero, negative or infinite
            // values mean variable rows with an estimated size, defaulting to 32.
            var fixedRows = ItemHeight is > 0 and < double.PositiveInfinity;
            var itemSize = fixedRows ? ItemHeight!.Value : 0d;
            var estimated = EstimatedItemHeight is > 0 and < double.PositiveInfinity
                ? EstimatedItemHeight
                : 32d;
            host.SetOptions(new VirtualizerOptions
            {
                ItemSize = fixedRows ? itemSize : null,
                EstimatedItemSize = estimated,
                Overscan = Math.Max(0, Overscan),
            });
            // Begin receives the item count and the tab-stop index and returns the items to render
            // for the current viewport.
            var window = host.Begin(items.Count, idx);
            lb.ScrollController = host.Controller;

            // Position-absolute layout inside an extent sized to the full
            // logical list so the scrollbar spans every item. Fixed-height rows
            // inline their height.
            var extent = new Div { Style = $"position:relative;height:{Pixels(host.Virtualizer.TotalSize)}" };
            extent.Attributes["part"] = "extent";
            var fixedStyle = $"position:absolute;inset-inline:0;box-sizing:border-box;overflow:clip;" +
                             (fixedRows ? $"height:{Pixels(itemSize)};" : "");
            // Each windowed row is placed at its Start offset. Track pairs the index with that
            // row's element reference.
            foreach (var item in window)
            {
                extent.Children.Add(BuildOption(
                    items,
                    item.Index,
                    item.Index == idx,
                    fixedStyle + $"top:{Pixels(item.Start)};"));
                host.Track(item.Index, items.RowAt(item.Index).ElementRef);
            }
            lb.Children.Add(extent);
            // Runs after the window is built, so a deferred focus target scrolled in by FocusIndex
            // can be focused once laid out.
            QueuePendingFocus(items);
        }
        else
        {
            // Without virtualization every row is rendered, so the host is switched off and all
            // rows go through PresentItems.
            Host.Deactivate();
            var rows = new NodeList();
            for (var i = 0; i < items.Count; i++)
            {
                rows.Add(BuildOption(items, i, i == idx, null));
            }
            lb.Children = PresentItems(rows);
        }

        // Marked multiselectable only when the effective mode allows multiple selection.
        lb.Attributes["aria-multiselectable"] = _selection.SingleSelect ? null : "true";
        lb.Attributes["aria-disabled"] = IsEnabled ? null : "true";
        return Apply(lb, "aw-listbox");
    }

    // An option row: a focusable <div role="option"> wrapping the presented
    // item.
    private Div BuildOption(ItemView items, int index, bool tabStop, string? rowStyle)
    {
        // The row's Ref is created once and reused across renders through ??=.
        var row = items.RowAt(index);
        var selected = _selection.IsSelected(index);
        var option = new Div
        {
            Key = row,
            Ref = row.ElementRef ??= new Ref<Element>(),
            Role = Role.Option,
            Class = "aw-listbox-item",
            Style = rowStyle,
            TabIndex = IsEnabled ? (tabStop ? 0 : -1) : null,
            Children = new NodeList { PresentItem(items[index]) },
            OnFocus = _ =>
            {
                // Focusing a row that was not the tab stop triggers a re-render, so the roving tab
                // stop moves to it.
                _focusedRow = row;
                if (!tabStop)
                {
                    Invalidate();
                }
            },
            OnClick = e => SelectFromPointer(items, row, e, rightButton: false),
            OnPointerDown = e =>
            {
                // A right-button press selects on pointer down; left presses select through
                // OnClick.
                if (e.Button == PointerButtons.Right)
                {
                    SelectFromPointer(items, row, e, rightButton: true);
                }
            },
            OnKeyDown = e => SelectFromKey(items, row, e),
        };
        option.Attributes["part"] = "item";
        option.Attributes["aria-selected"] = PartProps.Bool(selected);
        // Position is 1-based, so index 0 is written "1"; the invariant culture keeps the digits
        // independent of locale.
        option.Attributes["aria-posinset"] = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
        option.Attributes["aria-setsize"] = items.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        option.Attributes["data-state"] = selected ? "selected" : "unselected";
        option.Attributes["aria-disabled"] = IsEnabled ? null : "true";
        return option;
    }

    private void SelectFromPointer(
        ItemView items,
        ItemRow row,
        PointerEvent e,
        bool rightButton)
    {
        // The Source check drops presses from rows built against an item view the model no longer
        // uses.
        if (!IsEnabled || e.DefaultPrevented || !ReferenceEquals(_selection.Source, items))
        {
            return;
        }
        // Presses on interactive descendants belong to them, not to the row.
        for (Element? target = e.Target; target is not null && !ReferenceEquals(target, e.CurrentTarget); target = target.Parent)
        {
            // Walking up from the pressed element to the row, any focusable, disable-able or link
            // element claims the press.
            if (target.IsFocusable || target.CanBeDisabled || target.Role == Role.Link)
            {
                return;
            }
        }
        // The index is looked up again because items may have shifted since this row was built.
        var index = items.IndexOf(row);
        if (index < 0)
        {
            return;
        }
        ChangeSelection(() => SelectionGestures.PointerPressed(
            _selection, index, e.Modifiers, Mode, rightButton));
    }

    // Enter is handled as Space and repeated Space presses are swallowed. When
    // a key moves to another row, focus follows it.
    private void SelectFromKey(ItemView items, ItemRow row, KeyEvent e)
    {
        // Only keys aimed at the row element itself are handled, not keys from its descendants.
        if (!IsEnabled || e.DefaultPrevented ||
            !ReferenceEquals(e.Target, e.CurrentTarget) || !ReferenceEquals(_selection.Source, items))
        {
            return;
        }
        var index = items.IndexOf(row);
        if (index < 0)
        {
            return;
        }
        var key = e.Key == "Enter" ? " " : e.Key;
        if (key == " " && e.IsRepeat)
        {
            e.PreventDefault();
            return;
        }
        // In virtualized mode canFocus is null, since off-window rows have no element to test.
        // Otherwise rows whose element is not focusable and visible are skipped.
        Func<int, bool>? canFocus = IsVirtualized ? null : i =>
        {
            var element = items.RowAt(i).ElementRef?.Current;
            return element is { IsFocusable: true, IsVisible: true };
        };
        ChangeSelection(() =>
        {
            if (!SelectionGestures.HandleKeyDown(
                _selection,
                key,
                e.Modifiers,
                Mode,
                index,
                items.Count,
                canFocus,
                s_navigation,
                out var nextIndex))
            {
                return;
            }
            // The default action is prevented only when SelectionGestures handled the key.
            e.PreventDefault();
            // Focus moves inside the change, so in controlled mode focus still follows the key
            // even though the selection is rolled back.
            if (nextIndex != index)
            {
                FocusIndex(items, nextIndex);
            }
        });
    }

    // Focus a row by index — immediately when its element is live, otherwise by
    // scrolling it into the window and deferring the focus until it's mounted.
    private void FocusIndex(ItemView items, int index)
    {
        if (index < 0 || index >= items.Count)
        {
            return;
        }
        var el = items.RowAt(index).ElementRef?.Current;
        if (el is { IsAttached: true, IsFocusable: true })
        {
            el.Focus(new FocusOptions { Origin = FocusOrigin.Programmatic });
            return;
        }
        // Non-virtualized rows are all rendered already, so an unmounted or unfocusable row cannot
        // be brought in by scrolling.
        if (!IsVirtualized)
        {
            return;
        }
        _pendingFocusIndex = index;
        ScrollIndexIntoView(index);
        Invalidate();
    }

    // Bring one item's row into the window (no-op when it already is).
    private void ScrollIndexIntoView(int index)
    {
        var host = Host;
        // The viewport is synced first so the offset is computed against the current scroll size.
        host.SyncViewport();
        var offset = host.Virtualizer.GetOffsetForIndex(index, ScrollAlignment.Nearest);
        var current = host.Controller.Offset;
        // A gap under half a pixel counts as already in place, which avoids needless jumps.
        if (Math.Abs(offset - current.Y) < 0.5)
        {
            return;
        }
        // Only the vertical offset changes; the horizontal scroll is kept.
        host.Controller.JumpTo(new Point(current.X, (float)offset));
    }

    // Focuses the pending row after the next layout, once it has been mounted.
    private void QueuePendingFocus(ItemView items)
    {
        var index = _pendingFocusIndex;
        if (index < 0)
        {
            return;
        }
        // Reset before the checks, so a target that cannot be focused is not retried on later
        // renders.
        _pendingFocusIndex = -1;
        if (index >= items.Count || Root is not { } root)
        {
            return;
        }
        var row = items.RowAt(index);
        root.RequestAfterLayout(() =>
        {
            // Skipped when the component has been remounted under a different root since the
            // request.
            if (!ReferenceEquals(Root, root))
            {
                return;
            }
            if (row.ElementRef?.Current is { IsFocusable: true, IsAttached: true } el)
            {
                el.Focus(new FocusOptions { Origin = FocusOrigin.Programmatic });
            }
        });
    }

    private protected override void OnItemsChanged(Action apply)
    {
        // Controlled: the index is clamped to the new item count and no change is reported.
        if (SelectedIndex is { } controlledIndex)
        {
            apply();
            SetControlledIndex(controlledIndex);
            Invalidate();
        }
        else
        {
            // Uncontrolled: itemsChanged: true makes ApplySelection always invalidate, even when
            // the selection is unchanged.
            ApplySelection(() =>
            {
                apply();
                EnsureSelection();
            }, itemsChanged: true);
        }
    }

    private void SetControlledIndex(int index)
    {
        // Out-of-range values become -1; for example, 7 with 5 items clears the selection.
        var normalized = index >= 0 && index < _selection.ItemCount ? index : -1;
        if (_selection.SelectedIndex != normalized)
        {
            _selection.SelectedIndex = normalized;
        }
    }

    private void EnsureSelection()
    {
        if (SelectedIndex is null &&
            (Mode & SelectionMode.AlwaysSelected) != 0 &&
            _selection.Count == 0 &&
            _selection.ItemCount > 0)
        {
            _selection.Select(0);
        }
    }

    private void ChangeSelection(Action change)
    {
        if (SelectedIndex is null)
        {
            ApplySelection(change, itemsChanged: false);
            return;
        }

        // The index and anchor are saved so the gesture can be undone once its result is known.
        var current = CurrentSelectedIndex;
        var anchor = _selection.AnchorIndex;
        var hypothetical = current;
        using (_selection.BatchUpdate())
        {
            try
            {
                change();
                hypothetical = CurrentSelectedIndex;
            }
            finally
            {
                // Restored in finally, so an exception in change still leaves the model at the
                // controlled index.
                if (CurrentSelectedIndex != current)
                {
                    _selection.SelectedIndex = current;
                }
                _selection.AnchorIndex = anchor;
            }
        }

        // Example: current 2, the user presses Down, the model moves to 3 and is restored to 2,
        // then SelectedIndexChanged(3) is invoked.
        if (hypothetical != current)
        {
            SelectedIndexChanged?.Invoke(hypothetical);
        }
    }

    private void ApplySelection(Action change, bool itemsChanged)
    {
        // The listener is captured before the change, so the same callback decides recording and
        // delivery.
        var listener = SelectionChanged;
        List<SelectionModelSelectionChangedEventArgs<object>>? changes = null;
        var previous = CurrentSelectedIndex;
        // A local handler records model events only for the duration of change and is removed in
        // finally.
        _selection.SelectionChanged += RecordSelectionEvent;
        try
        {
            change();
        }
        finally
        {
            _selection.SelectionChanged -= RecordSelectionEvent;
        }

        var current = CurrentSelectedIndex;
        // Re-renders when items changed, the lead index moved, or the model reported any event.
        if (itemsChanged || previous != current || changes is not null)
        {
            Invalidate();
        }
        if (previous != current)
        {
            // SelectedIndexChanged fires before the recorded SelectionChanged events are replayed.
            SelectedIndexChanged?.Invoke(current);
        }
        if (listener is not null && changes is not null)
        {
            foreach (var args in changes)
            {
                listener(args);
            }
        }

        // When a listener exists, the item sequences are copied into arrays; without one, the
        // recorded args only signal that something changed.
        void RecordSelectionEvent(
            object? sender,
            SelectionModelSelectionChangedEventArgs<object> args)
        {
            (changes ??= []).Add(listener is null
                ? args
                : new SelectionModelSelectionChangedEventArgs<object>(
                    args.SelectedIndexes,
                    args.DeselectedIndexes,
                    args.SelectedItems.ToArray(),
                    args.DeselectedItems.ToArray()));
        }
    }

    /// <summary>
    /// Delegate props compare by delegate equality, so a callback with a different target or method
    /// counts as changed.
    /// </summary>
    protected override bool PropsEqual(Component other)
    {
        if (other is not ListBox lb) return false;
        if (!base.PropsEqual(other)) return false;
        return EqualityComparer<int?>.Default.Equals(SelectedIndex, lb.SelectedIndex)
            && EqualityComparer<int>.Default.Equals(DefaultSelectedIndex, lb.DefaultSelectedIndex)
            && EqualityComparer<Action<int>?>.Default.Equals(SelectedIndexChanged, lb.SelectedIndexChanged)
            && EqualityComparer<Action<SelectionModelSelectionChangedEventArgs<object>>?>.Default.Equals(SelectionChanged, lb.SelectionChanged)
            && EqualityComparer<SelectionMode>.Default.Equals(SelectionMode, lb.SelectionMode)
            && EqualityComparer<bool>.Default.Equals(IsEnabled, lb.IsEnabled);
    }

    /// <summary>
    /// Only props are copied; _selection, _focusedRow and the pending focus stay on this instance,
    /// so selection and focus state survive re-renders.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var lb = (ListBox)other;
        SelectedIndex = lb.SelectedIndex;
        DefaultSelectedIndex = lb.DefaultSelectedIndex;
        SelectedIndexChanged = lb.SelectedIndexChanged;
        SelectionChanged = lb.SelectionChanged;
        SelectionMode = lb.SelectionMode;
        IsEnabled = lb.IsEnabled;
    }
}
