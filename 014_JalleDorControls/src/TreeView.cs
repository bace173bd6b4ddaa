/*
 * Renders a hierarchy of items either as nested divs or as a virtualized flat list of absolutely
 * positioned rows, with selection, expansion, roving keyboard focus and lazily loaded children.
 * Each Build flattens Items into a key-to-Entry index and a depth-first list of visible entries,
 * and stores both in _entries and _visible. Event handlers and key navigation between renders read
 * those two fields. Selection and expansion each go through a ControllableState, driven either by
 * caller props or internally. Expanding an item without given children calls LoadChildren, caches
 * the result in _lazyChildren and invalidates, so the next Build indexes the loaded children.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Controls.Primitives;
using JalleDor.Platform;
using JalleDor.Threading;
using JalleDor.UI;

namespace JalleDor.Controls;

public sealed class TreeView : Control {
	/// <summary>
	/// Per-level inline padding, used only for virtualized rows: level 1 gets 0px and level 3 gets
	/// 36px.
	/// </summary>
	private const float IndentPerLevel = 18f;

	public IReadOnlyList<TreeViewItem> Items { get; set; }
	public bool IsEnabled { get; set; } = true;
	public Func<TreeViewItem, Node> ItemTemplate { get; set; }
	public Func<TreeViewItem, Task<IReadOnlyList<TreeViewItem>>> LoadChildren { get; set; }
	public Action<TreeViewItem, Exception> ChildLoadFailed { get; set; }
	public object SelectedKey { get; set; }
	public bool IsSelectionControlled { get; set; }
	public object DefaultSelectedKey { get; set; }
	public Action<object> SelectedKeyChanged { get; set; }
	public object CurrentSelectedKey => _selection.Value;
	/// <summary>
	/// Looks the key up in the index from the latest Build, so it is null when the current tree has
	/// no item with that key.
	/// </summary>
	public TreeViewItem SelectedItem => Find(_entries, CurrentSelectedKey)?.Item;
	public IReadOnlyCollection<object> ExpandedKeys { get; set; }
	public IReadOnlyCollection<object> DefaultExpandedKeys { get; set; }
	public Action<IReadOnlyCollection<object>> ExpandedKeysChanged { get; set; }
	public Action<TreeViewItem> ItemActivated { get; set; }
	public bool IsVirtualized { get; set; }
	public double? ItemHeight { get; set; } = 32;
	public double EstimatedItemHeight { get; set; } = 32;
	public int Overscan { get; set; } = 2;

	private readonly ControllableState<object> _selection = new();
	private readonly ControllableState<IReadOnlyCollection<object>> _expansion = new();
	/// <summary>
	/// Children returned by LoadChildren, keyed by item key. Any entry here, even an empty list,
	/// stops further loads, and an empty one makes CanExpand false, so the item renders as a leaf.
	/// </summary>
	private readonly Dictionary<object, IReadOnlyList<TreeViewItem>> _lazyChildren = new();
	/// <summary>
	/// Keys whose load is in flight; the Add in BeginLoad also guards against starting a second
	/// load for the same key.
	/// </summary>
	private readonly HashSet<object> _loading = new();
	/// <summary>
	/// Captured when the control is created, so load continuations can post CompleteLoad back to
	/// that thread.
	/// </summary>
	private readonly IDispatcher _dispatcher = Reactive.CurrentThreadDispatcher;
	private static readonly RovingFocusOptions s_navigation = new() { Orientation = Orientation.Vertical };
	/// <summary>
	/// Index and visible list from the previous Build. IndexItems reads the index to carry element
	/// refs over, and handlers use both between renders.
	/// </summary>
	private Dictionary<object, Entry> _entries = new();
	private List<Entry> _visible = new();
	private object _focusedKey;
	private VirtualizerHost _virtualizerHost;
	/// <summary>
	/// Key of a virtualized row that keyboard navigation targeted before it was rendered;
	/// QueuePendingFocus consumes it on the next Build.
	/// </summary>
	private object _pendingFocusKey;
	private VirtualizerHost Host =>
		_virtualizerHost ??= new VirtualizerHost(InvalidateFromLayout);

	protected override Node Build() {
		// Selection counts as controlled when IsSelectionControlled is set or when SelectedKey is
		// non-null; the returned key is the one this render uses.
		var selection = _selection.Sync(
			IsSelectionControlled || SelectedKey != null, SelectedKey,
			DefaultSelectedKey, SelectedKeyChanged);
		var expanded = _expansion.Sync(
			ExpandedKeys != null, ExpandedKeys ?? Array.Empty<object>(),
			DefaultExpandedKeys ?? Array.Empty<object>(), ExpandedKeysChanged);
		// Builds into fresh collections, because _entries must keep the previous render's index
		// until the assignment below. IndexItems and the focus lookups depend on it.
		var index = new Dictionary<object, Entry>();
		var visible = new List<Entry>();
		var top = IndexItems(
			Items ?? Array.Empty<TreeViewItem>(), null, true,
			new HashSet<object>(expanded), index, visible);
		// Finds the element that held focus in the last render, so focus can be moved if that row
		// disappears or stops being the tab stop.
		var focused = Find(_entries, _focusedKey);
		var oldFocus = focused?.ElementRef?.Current is { IsFocused: true } focusedElement
			? focusedElement : null;
		// A disabled tree has no tab stop, so no item gets a TabIndex and RestoreFocus blurs the
		// old element.
		var tabStop = IsEnabled
			? FindTabStop(index, visible, selection, focused) : null;

		var group = new Div { Role = Role.Tree };
		if (IsVirtualized) {
			group.Style = "overflow:auto;";
			var host = Host;
			host.Mount(Root);
			// ItemHeight 32 gives fixed 32px rows. Null, zero, negative, NaN or infinity instead
			// leave rows unsized, with EstimatedItemHeight (or 32 if that is invalid) as the
			// initial guess.
			bool fixedRows = ItemHeight is { } rows and > 0 &&
				!double.IsInfinity(rows);
			double rowHeight = fixedRows ? ItemHeight.Value : 0;
			double estimatedRow =
				EstimatedItemHeight > 0 && !double.IsInfinity(EstimatedItemHeight) ?
				EstimatedItemHeight : 32;
			host.SetOptions(new VirtualizerOptions {
				ItemSize = fixedRows ? rowHeight : null,
				EstimatedItemSize = estimatedRow,
				Overscan = Math.Max(0, Overscan),
			});
			var rendered = host.Begin(visible.Count,
				tabStop?.VisibleIndex ?? -1);
			group.ScrollController = host.Controller;
			// The extent takes the virtualizer's total size, so the scroll range covers every
			// visible row while only the returned rows exist as children.
			var extent = new Div {
				Style = "position:relative;height:" +
					Pixels(host.Virtualizer.TotalSize),
			};
			extent.Attributes["part"] = "extent";
			var rowStyle = "position:absolute;inset-inline:0;box-sizing:border-box;" +
				"overflow:clip;" + (fixedRows ? "height:" + Pixels(rowHeight) + ";" : "");
			// Rows are flat siblings, each placed at its start offset; nesting shows only through
			// the padding from Level.
			foreach (var row in rendered) {
				var entry = visible[row.Index];
				extent.Children.Add(CreateItem(entry, tabStop, selection,
					rowStyle + "top:" + Pixels(row.Start) + ";"));
				host.Track(row.Index, entry.ElementRef);
			}
			group.Children.Add(extent);
		} else {
			Host.Deactivate();
			// The non-virtualized path nests each expanded item's children in a group div.
			group.Children = RenderItems(top, tabStop, selection);
		}
		group.Attributes["aria-disabled"] = IsEnabled ? null : "true";
		var focusRoot = oldFocus?.Root;
		// Records whether focus was drawn as focus-visible, so restored focus keeps the same
		// appearance.
		bool focusVisible = (oldFocus?.States & Css.Selectors.PseudoStates.FocusVisible) is not (null or 0);
		// Runs only when a row held focus, using the new index as the dependency so the effect
		// reruns after each such render.
		UseEffect(() => {
			if (focusRoot != null && oldFocus != null)
				RestoreFocus(focusRoot, oldFocus, tabStop, focusVisible);
			return null;
		}, oldFocus == null ? null : index);
		_entries = index;
		_visible = visible;
		// Requests children for every expanded entry. BeginLoad returns early for items already
		// loaded, loading or given children, so repeated builds start no duplicate loads.
		if (LoadChildren != null) {
			foreach (var entry in index.Values)
				if (entry.Expanded) BeginLoad(entry.Item);
		}
		QueuePendingFocus(index);
		return Apply(group, "aw-tree-view");
	}
	protected override void OnMount() => _virtualizerHost?.Mount(Root);
	protected override void OnUnmount() => _virtualizerHost?.Unmount();

	private static string Pixels(double value) => value.ToString(
		"0.#########", CultureInfo.InvariantCulture) + "px";

	/// <summary>
	/// Depth-first walk that gives each item an Entry with its Level, 1-based Position and sibling
	/// SetSize. It appends the entry to visible only when every ancestor is expanded. Example: root
	/// A (expanded, children B and C) and root D give visible A0, B1, C2, D3. With A collapsed, B
	/// and C are still indexed but keep VisibleIndex -1. A null key, or a key repeated anywhere in
	/// the tree, throws.
	/// </summary>
	private IReadOnlyList<Entry> IndexItems(IReadOnlyList<TreeViewItem> items,
		Entry parent, bool isVisible, HashSet<object> expandedKeys,
		Dictionary<object, Entry> entries, List<Entry> visible) {
		var result = new Entry[items.Count];
		for (int i = 0; i < items.Count; i++) {
			var item = items[i];
			var key = item?.Key;
			if (key == null || entries.ContainsKey(key))
				throw new ArgumentException(
					"TreeView items must have non-null keys that are unique within the tree.",
					nameof(Items));
			var children = ChildrenOf(item);
			bool canExpand = CanExpand(item, children);
			bool expandedEntry = canExpand && expandedKeys.Contains(key);
			var entry = new Entry(item, parent, expandedEntry, canExpand,
				i + 1, items.Count);
			entries.Add(key, entry);
			result[i] = entry;
			if (isVisible) {
				entry.VisibleIndex = visible.Count;
				// Reuses the previous render's ref for the same key, so focus checks and the
				// virtualizer keep pointing at the live element. Hidden entries get no ref.
				entry.ElementRef = Find(_entries, key)?.ElementRef ??
					new Ref<Element>();
				visible.Add(entry);
			}
			// Collapsed items' children are still indexed, with isVisible false, so lookups by key
			// such as SelectedItem find them.
			if (children is { Count: > 0 })
				entry.Children = IndexItems(children, entry,
					isVisible && expandedEntry, expandedKeys, entries, visible);
		}
		return result;
	}

	/// <summary>
	/// An item can expand when it has children, or when it is a lazy candidate. A lazy candidate
	/// has a null Children list, a LoadChildren callback, HasChildren not false, and no cached
	/// result yet. An empty non-null Children list therefore makes a leaf.
	/// </summary>
	private bool CanExpand(TreeViewItem item, IReadOnlyList<TreeViewItem> children) =>
		children is { Count: > 0 } ||
		(item.Children == null && LoadChildren != null && item.HasChildren != false &&
			!_lazyChildren.ContainsKey(item.Key));

	/// <summary>
	/// An explicit Children list takes precedence over cached lazy children.
	/// </summary>
	private IReadOnlyList<TreeViewItem> ChildrenOf(TreeViewItem item) =>
		item.Children ?? (_lazyChildren.TryGetValue(item.Key, out var children) ?
			children : null);

	private static Entry Find(Dictionary<object, Entry> entries, object key) =>
		key != null && entries.TryGetValue(key, out var entry) ? entry : null;

	/// <summary>
	/// Tries, in order: the previously focused item or its nearest focusable ancestor in the new
	/// index; the former ancestors looked up by key, for when the focused key itself is gone; the
	/// selected item or its nearest focusable ancestor; then the first focusable visible row.
	/// Collapsing a focused row's parent thus makes the parent the tab stop. Returns null when
	/// nothing is focusable.
	/// </summary>
	private static Entry FindTabStop(Dictionary<object, Entry> entries,
		List<Entry> visible, object selectedKey, Entry former) {
		for (var current = Find(entries, former?.Item.Key); current != null;
			current = current.Parent)
			if (current.CanFocus) return current;
		for (var ancestor = former?.Parent; ancestor != null;
			ancestor = ancestor.Parent) {
			var entry = Find(entries, ancestor.Item.Key);
			if (entry is { CanFocus: true }) return entry;
		}
		for (var selected = Find(entries, selectedKey); selected != null;
			selected = selected.Parent)
			if (selected.CanFocus) return selected;
		int first = RovingFocus.Navigate(FocusIntent.First, -1, visible.Count,
			i => visible[i].CanFocus, false, 0);
		return first < 0 ? null : visible[first];
	}

	/// <summary>
	/// Acts only if focus stayed on the old element or was lost. With no tab stop it blurs at once.
	/// If the tab stop already owns the old element, nothing changes. Otherwise it waits for layout
	/// so the new row exists.
	/// </summary>
	private void RestoreFocus(UIRoot root, Element oldFocus, Entry tabStop,
		bool focusVisible) {
		Element focused = root.FocusManager.FocusedElement;
		if (focused != null && focused != oldFocus) return;
		if (tabStop == null) {
			oldFocus.Blur();
			return;
		}
		if (tabStop.ElementRef?.Current == oldFocus) return;
		root.RequestAfterLayout(() => {
			// The control may have been unmounted or moved to another root before layout ran.
			if (Root != root) return;
			focused = root.FocusManager.FocusedElement;
			if (focused != null && focused != oldFocus) return;
			if (IsEnabled) {
				// Re-resolves the tab stop by key in the latest index, because more renders may
				// have happened before this callback.
				var entry = Find(_entries, tabStop.Item.Key);
				if (entry is { CanFocus: true } &&
					entry.ElementRef?.Current is { IsVisible: true } element &&
					!root.IsPointerBlocked(element) &&
					element.Focus(new FocusOptions { FocusVisible = focusVisible }))
					return;
			}
			// If the tab stop can't take focus, the old element is blurred only when it is no
			// longer focusable.
			if (!oldFocus.IsFocusable) oldFocus.Blur();
		});
	}

	private NodeList RenderItems(IReadOnlyList<Entry> entries,
		Entry tabStop, object selectedKey) {
		var result = new NodeList();
		foreach (var entry in entries) {
			var row = CreateItem(entry, tabStop, selectedKey, null);
			// A lazily expandable entry that is still loading has an empty Children array, so no
			// group is rendered yet.
			if (entry.Expanded && entry.Children.Count > 0) {
				var group = new Div { Role = Role.Group, Children =
					RenderItems(entry.Children, tabStop, selectedKey) };
				group.Attributes["part"] = "group";
				group.Attributes["data-state"] = "open";
				row.Children.Add(group);
			}
			result.Add(row);
		}
		return result;
	}

	private Div CreateItem(Entry entry, Entry tabStop, object selectedKey,
		string rowStyle) {
		// An item is disabled when the tree is disabled, when it or an ancestor is disabled, or
		// when it is hidden.
		bool enabled = IsEnabled && entry.CanFocus;
		bool selected = object.Equals(selectedKey, entry.Item.Key);
		bool focused = enabled && entry.ElementRef?.Current is { IsFocused: true };
		bool loading = _loading.Contains(entry.Item.Key);
		var state = entry.HasChildren ? PartProps.OpenState(entry.Expanded) : null;
		// PreventDefault marks the click as handled, so the row and item Click handlers, which
		// check DefaultPrevented, do not also select.
		var indicator = new Div { OnClick = entry.HasChildren
				? e => {
					if (e.DefaultPrevented) return;
					e.PreventDefault();
					if (IsEnabled && entry.CanFocus) SetExpanded(entry, null);
				} : null,
			};
		indicator.Attributes["part"] = "indicator";
		indicator.Attributes["aria-hidden"] = "true";
		indicator.Attributes["data-state"] = state;
		indicator.Attributes["data-loading"] = loading ? "true" : null;
		var label = new Div { Children = new NodeList {
			ItemTemplate?.Invoke(entry.Item) ?? new UI.Text(entry.Item.Header) } };
		label.Attributes["part"] = "label";
		// Clicks anywhere in the row select through this handler. The item handler accepts only
		// clicks that target the item div itself, so a row click bubbling up is not handled twice.
		var row = new Div {
			Children = new NodeList { indicator, label },
			OnClick = e => Click(entry, e, false),
		};
		SetPart(row, "row", state, selected, enabled, focused);

		var item = new Div {
			Key = entry.Item.Key,
			Ref = entry.ElementRef,
			Role = Role.TreeItem,
			AriaLabel = entry.Item.Header,
			TabIndex = enabled ? (entry == tabStop ? 0 : -1) : null,
			Children = new NodeList { row },
			OnFocus = _ => { _focusedKey = entry.Item.Key; Invalidate(); },
			OnBlur = _ => Invalidate(),
			OnKeyDown = e => HandleKey(entry, e),
			OnPointerDown = enabled ? null : e => e.PreventDefault(),
			OnClick = e => Click(entry, e, true),
		};
		if (rowStyle != null) item.Style = rowStyle + "padding-inline-start:" +
			Pixels((entry.Level - 1) * IndentPerLevel) + ";";
		SetPart(item, "item", state, selected, enabled, focused);
		item.Attributes["aria-level"] = entry.Level
			.ToString(CultureInfo.InvariantCulture);
		item.Attributes["aria-posinset"] = entry.Position
			.ToString(CultureInfo.InvariantCulture);
		item.Attributes["aria-setsize"] = entry.SetSize
			.ToString(CultureInfo.InvariantCulture);
		item.Attributes["aria-selected"] = PartProps.Bool(selected);
		item.Attributes["aria-busy"] = loading ? "true" : null;
		item.Attributes["data-loading"] = loading ? "true" : null;
		item.Attributes["aria-disabled"] = enabled ? null : "true";
		item.Attributes["aria-expanded"] = entry.HasChildren
			? PartProps.Bool(entry.Expanded) : null;
		return item;
	}

	private static void SetPart(Div element, string part, string state,
		bool selected, bool enabled, bool focused) {
		element.Attributes["part"] = part;
		element.Attributes["data-state"] = state;
		element.Attributes["data-selected"] = PartProps.Bool(selected);
		element.Attributes["data-disabled"] = PartProps.Bool(!enabled);
		element.Attributes["data-focused"] = PartProps.Bool(focused);
	}

	/// <summary>
	/// Ignores clicks that pass through a nested focusable, disableable or button element below the
	/// handler's element, so interactive template content does not select the item. Activation
	/// fires only for synthetic events.
	/// </summary>
	private void Click(Entry entry, PointerEvent e, bool onItem) {
		if (!IsEnabled || !entry.CanFocus || e.DefaultPrevented ||
			(onItem && e.Target != e.CurrentTarget))
			return;
		for (var current = e.Target; current != null && current != e.CurrentTarget;
			current = current.Parent)
			if (current.IsFocusable || current.CanBeDisabled ||
				current.Role == Role.Button) return;
		Select(entry, e.IsSynthetic);
	}

	private void Select(Entry entry, bool activate) {
		_selection.Set(entry.Item.Key);
		if (activate) ItemActivated?.Invoke(entry.Item);
	}

	/// <summary>
	/// A null argument toggles. Returns without writing when the key is already in the wanted
	/// state. It writes a fresh read-only array in the HashSet's enumeration order, and expanding
	/// also starts a load.
	/// </summary>
	private void SetExpanded(Entry entry, bool? expanded) {
		var keys = new HashSet<object>(_expansion.Value);
		var key = entry.Item.Key;
		bool expand = expanded ?? !keys.Contains(key);
		if (expand ? !keys.Add(key) : !keys.Remove(key)) return;
		var next = new object[keys.Count];
		keys.CopyTo(next);
		_expansion.Set(Array.AsReadOnly(next));
		if (expand) BeginLoad(entry.Item);
	}

	/// <summary>
	/// Skips items with given children, a cached result, HasChildren false, or a load already
	/// running. A synchronous throw or an already completed task is finished inline. Otherwise the
	/// continuation runs on the default scheduler and posts to the dispatcher when it is off that
	/// thread.
	/// </summary>
	private void BeginLoad(TreeViewItem item) {
		var loadChildren = LoadChildren;
		if (loadChildren == null || item.Children != null ||
			_lazyChildren.ContainsKey(item.Key) ||
			item.HasChildren == false || !_loading.Add(item.Key))
			return;
		Task<IReadOnlyList<TreeViewItem>> task;
		try {
			// A null task is treated as an empty child list.
			task = loadChildren(item) ?? Task.FromResult(
				(IReadOnlyList<TreeViewItem>)Array.Empty<TreeViewItem>());
		} catch (Exception exception) {
			CompleteLoad(item, null, exception);
			return;
		}
		if (task.IsCompleted) {
			var children = task.Status == TaskStatus.RanToCompletion
				? task.Result : null;
			// Cancellation becomes a TaskCanceledException, so it takes the same error path as a
			// fault.
			var error = task.IsFaulted ? Unwrap(task.Exception)
				: task.IsCanceled ? new TaskCanceledException(task) : null;
			CompleteLoad(item, children, error);
			return;
		}
		task.ContinueWith(t => {
			var children = t.Status == TaskStatus.RanToCompletion
				? t.Result : null;
			var error = t.IsFaulted ? Unwrap(t.Exception)
				: t.IsCanceled ? new TaskCanceledException(t) : null;
			var dispatcher = _dispatcher;
			if (dispatcher is { } && !dispatcher.CheckAccess()) {
				dispatcher.Post(() => CompleteLoad(item, children, error));
				return;
			}
			CompleteLoad(item, children, error);
		}, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
			TaskScheduler.Default);
	}

	/// <summary>
	/// Clears the loading flag first, even when unmounted, so a later expansion can retry. On error
	/// the item collapses, gets no cache entry and is reported. On success the result is cached,
	/// with null treated as empty, and an empty result collapses the item, which then renders as a
	/// leaf.
	/// </summary>
	private void CompleteLoad(TreeViewItem item,
		IReadOnlyList<TreeViewItem> children, Exception error) {
		_loading.Remove(item.Key);
		if (!IsMounted) return;
		if (error != null) {
			RemoveExpanded(item.Key);
			ChildLoadFailed?.Invoke(item, error);
			Invalidate();
			return;
		}
		_lazyChildren[item.Key] = children ?? Array.Empty<TreeViewItem>();
		if (children is not { Count: > 0 }) RemoveExpanded(item.Key);
		Invalidate();
	}

	/// <summary>
	/// Returns the flattened aggregate's first inner exception, or the aggregate itself if it has
	/// none. A null input gives a generic InvalidOperationException.
	/// </summary>
	private static Exception Unwrap(AggregateException exception) {
		var flattened = exception?.Flatten();
		return flattened?.InnerException ?? (Exception)flattened ??
			new InvalidOperationException("Child loading failed.");
	}

	private void RemoveExpanded(object key) {
		var keys = new HashSet<object>(_expansion.Value);
		if (!keys.Remove(key)) return;
		var next = new object[keys.Count];
		keys.CopyTo(next);
		_expansion.Set(Array.AsReadOnly(next));
	}

	/// <summary>
	/// Drops cached children for one key, or for all when the key is null. It then reloads only
	/// entries that were expanded in the last Build; collapsed ones load on their next expansion.
	/// </summary>
	public void RefreshChildren(object key = null) {
		if (key == null) _lazyChildren.Clear();
		else _lazyChildren.Remove(key);
		if (!IsMounted) return;
		if (key == null) {
			foreach (var entry in _entries.Values)
				if (entry.Expanded) BeginLoad(entry.Item);
		} else {
			var entry = Find(_entries, key);
			if (entry is { Expanded: true }) BeginLoad(entry.Item);
		}
		Invalidate();
	}

	/// <summary>
	/// Handles only unmodified keys aimed at the item itself. Up, Down, Home and End move among
	/// visible rows. Right expands, or moves to the first reachable child. Left collapses, or moves
	/// to the nearest reachable ancestor. Enter selects and activates, Space only selects, and key
	/// repeats are ignored.
	/// </summary>
	private void HandleKey(Entry entry, KeyEvent e) {
		if (!IsEnabled || !entry.CanFocus || e.DefaultPrevented ||
			e.Target != e.CurrentTarget || e.Modifiers != KeyModifiers.None)
			return;
		switch (e.Key) {
			case "ArrowUp": case "ArrowDown": case "Home": case "End":
				e.PreventDefault();
				// The returned index is negative when no row qualifies.
				int index = RovingFocus.HandleKeyDown(e.Key, e.Modifiers,
					entry.VisibleIndex, _visible.Count,
					i => CanMoveTo(_visible[i]), s_navigation);
				if (index >= 0 && index != entry.VisibleIndex)
					FocusEntry(_visible[index]);
				break;
			case "ArrowRight":
				e.PreventDefault();
				// On a leaf, Right does nothing, but the default action is still prevented.
				if (!entry.HasChildren)
					break;
				if (!entry.Expanded)
					SetExpanded(entry, true);
				else
					foreach (var child in entry.Children)
						if (CanMoveTo(child)) {
							FocusEntry(child);
							break;
						}
				break;
			case "ArrowLeft":
				e.PreventDefault();
				if (entry.Expanded)
					SetExpanded(entry, false);
				else
					for (var parent = entry.Parent; parent != null; parent = parent.Parent)
						if (CanMoveTo(parent)) {
							FocusEntry(parent);
							break;
						}
				break;
			case "Enter":
			case " ":
				e.PreventDefault();
				if (!e.IsRepeat) Select(entry, e.Key == "Enter");
				break;
		}
	}

	/// <summary>
	/// In virtualized mode the target row may not be rendered yet, so any focusable entry qualifies
	/// and FocusEntry scrolls it into view.
	/// </summary>
	private bool CanMoveTo(Entry entry) => entry.CanFocus &&
		(IsVirtualized || entry.ElementRef?.Current is { IsFocusable: true,
			IsVisible: true } element);

	/// <summary>
	/// A rendered row is focused directly. In virtualized mode an unrendered row is remembered,
	/// scrolled to and rerendered, so QueuePendingFocus can focus it after layout. Otherwise
	/// nothing happens.
	/// </summary>
	private void FocusEntry(Entry entry) {
		if (!entry.CanFocus) return;
		var element = entry.ElementRef?.Current;
		if (element is { IsAttached: true, IsFocusable: true })
			element.Focus(new FocusOptions { Origin = FocusOrigin.Keyboard });
		else if (IsVirtualized) {
			_pendingFocusKey = entry.Item.Key;
			ScrollEntryIntoView(entry);
			Invalidate();
		}
	}

	/// <summary>
	/// Syncs the viewport first so the offset uses the current size, then jumps only when the
	/// nearest-alignment target differs by half a pixel or more. The horizontal offset is kept.
	/// </summary>
	private void ScrollEntryIntoView(Entry entry) {
		if (entry.VisibleIndex < 0) return;
		var host = Host;
		host.SyncViewport();
		double target = host.Virtualizer.GetOffsetForIndex(
			entry.VisibleIndex, ScrollAlignment.Nearest);
		var offset = host.Controller.Offset;
		if (Math.Abs(target - offset.Y) >= 0.5)
			host.Controller.JumpTo(new Point(offset.X, (float)target));
	}

	/// <summary>
	/// The key is consumed once; if it is no longer in the tree, the pending focus is dropped.
	/// </summary>
	private void QueuePendingFocus(Dictionary<object, Entry> entries) {
		var key = _pendingFocusKey;
		if (key == null) return;
		_pendingFocusKey = null;
		var root = Root;
		if (root == null || !entries.TryGetValue(key, out var entry)) return;
		root.RequestAfterLayout(() => {
			if (Root != root) return;
			var element = entry.ElementRef?.Current;
			if (element is { IsFocusable: true, IsAttached: true })
				element.Focus(new FocusOptions { Origin = FocusOrigin.Keyboard });
		});
	}

	/// <summary>
	/// Every public prop is compared with its default comparer. For list props, Equals on arrays
	/// and List&lt;T&gt; is reference identity, so a new list built on each parent render counts as
	/// a change.
	/// </summary>
	protected override bool PropsEqual(Component other) {
		if (other is not TreeView typed || !base.PropsEqual(other)) return false;
		return EqualityComparer<IReadOnlyList<TreeViewItem>>.Default.Equals(
				Items, typed.Items) &&
			EqualityComparer<Func<TreeViewItem, Node>>.Default.Equals(
				ItemTemplate, typed.ItemTemplate) &&
			EqualityComparer<Func<TreeViewItem,
				Task<IReadOnlyList<TreeViewItem>>>>.Default.Equals(
				LoadChildren, typed.LoadChildren) &&
			EqualityComparer<Action<TreeViewItem, Exception>>.Default.Equals(
				ChildLoadFailed, typed.ChildLoadFailed) &&
			EqualityComparer<bool>.Default.Equals(IsEnabled, typed.IsEnabled) &&
			EqualityComparer<object>.Default.Equals(SelectedKey, typed.SelectedKey) &&
			EqualityComparer<bool>.Default.Equals(
				IsSelectionControlled, typed.IsSelectionControlled) &&
			EqualityComparer<object>.Default.Equals(
				DefaultSelectedKey, typed.DefaultSelectedKey) &&
			EqualityComparer<Action<object>>.Default.Equals(
				SelectedKeyChanged, typed.SelectedKeyChanged) &&
			EqualityComparer<IReadOnlyCollection<object>>.Default.Equals(
				ExpandedKeys, typed.ExpandedKeys) &&
			EqualityComparer<IReadOnlyCollection<object>>.Default.Equals(
				DefaultExpandedKeys, typed.DefaultExpandedKeys) &&
			EqualityComparer<Action<IReadOnlyCollection<object>>>.Default.Equals(
				ExpandedKeysChanged, typed.ExpandedKeysChanged) &&
			EqualityComparer<Action<TreeViewItem>>.Default.Equals(
				ItemActivated, typed.ItemActivated) &&
			EqualityComparer<bool>.Default.Equals(
				IsVirtualized, typed.IsVirtualized) &&
			EqualityComparer<double?>.Default.Equals(ItemHeight, typed.ItemHeight) &&
			EqualityComparer<double>.Default.Equals(
				EstimatedItemHeight, typed.EstimatedItemHeight) &&
			EqualityComparer<int>.Default.Equals(Overscan, typed.Overscan);
	}

	/// <summary>
	/// Copies the same props that PropsEqual compares; a new prop needs adding in both places. The
	/// cast throws if other is not a TreeView.
	/// </summary>
	protected override void AdoptProps(Component other) {
		base.AdoptProps(other);
		var next = (TreeView)other;
		Items = next.Items;
		ItemTemplate = next.ItemTemplate;
		LoadChildren = next.LoadChildren;
		ChildLoadFailed = next.ChildLoadFailed;
		IsEnabled = next.IsEnabled;
		SelectedKey = next.SelectedKey;
		IsSelectionControlled = next.IsSelectionControlled;
		DefaultSelectedKey = next.DefaultSelectedKey;
		SelectedKeyChanged = next.SelectedKeyChanged;
		ExpandedKeys = next.ExpandedKeys;
		DefaultExpandedKeys = next.DefaultExpandedKeys;
		ExpandedKeysChanged = next.ExpandedKeysChanged;
		ItemActivated = next.ItemActivated;
		IsVirtualized = next.IsVirtualized;
		ItemHeight = next.ItemHeight;
		EstimatedItemHeight = next.EstimatedItemHeight;
		Overscan = next.Overscan;
	}

	/// <summary>
	/// Per-render snapshot of one item. Enabled cascades, so a disabled parent disables every
	/// descendant. CanFocus also requires a visible index, which stays -1 for rows under a
	/// collapsed ancestor.
	/// </summary>
	private sealed class Entry {
		public Entry(TreeViewItem item, Entry parent, bool expanded,
			bool hasChildren, int position, int setSize) {
			Item = item;
			Parent = parent;
			Expanded = expanded;
			HasChildren = hasChildren;
			// Roots are level 1, their children level 2, and so on.
			Level = (parent?.Level ?? 0) + 1;
			Position = position;
			SetSize = setSize;
			Enabled = item.IsEnabled && (parent?.Enabled ?? true);
			VisibleIndex = -1;
			Children = Array.Empty<Entry>();
		}
		public TreeViewItem Item { get; }
		public Entry Parent { get; }
		public bool Expanded { get; }
		public bool HasChildren { get; }
		public int Level { get; }
		public int Position { get; }
		public int SetSize { get; }
		public bool Enabled { get; }
		public int VisibleIndex { get; set; }
		public bool CanFocus => VisibleIndex >= 0 && Enabled;
		public Ref<Element> ElementRef { get; set; }
		public IReadOnlyList<Entry> Children { get; set; }
	}
}
