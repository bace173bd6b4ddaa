using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using JalleDor.Controls.Primitives;
using JalleDor.Threading;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// An editable text input with a filtered suggestion list. Unlike a plain combo box, any
/// typed value is allowed. While the drop-down is open the highlighted row can be chosen
/// with the arrow keys and Enter; editing the text keeps the suggestions filtering.
/// Styled through the aw-autocomplete-box class.
/// </summary>
public sealed class AutoCompleteBox : ItemsControl
{
    /// <summary>
    /// Rows moved by PageUp and PageDown.
    /// </summary>
    private const int PageSize = 10;
    private readonly ControllableState<string> _text = new(StringComparer.Ordinal);
    private readonly ControllableState<int> _selected = new();
    private readonly ControllableState<bool> _open = new();
    private readonly PopperScope _popper = new();
    private readonly Ref<Element> _popup = new();
    private readonly Ref<Element> _input = new();
    private readonly string _popupId = PrimitiveIds.Next("autocomplete-popup");
    /// <summary>
    /// Captured on the constructing thread; Dispatch uses it to return async completions there.
    /// </summary>
    private readonly IDispatcher? _dispatcher = Reactive.CurrentThreadDispatcher;
    private readonly List<object?> _asyncItems = new();
    private DismissableLayer<Element>? _layer;
    private ItemView? _asyncView;
    private CancellationTokenSource? _asyncCts;

    private string? _asyncLoadedQuery;
    private string? _asyncRequestedQuery;
    private string? _asyncFailedQuery;
    private int _asyncGeneration;
    private IDisposable? _debounceTimer;
    private string? _debounceQuery;
    private int _debounceGeneration;
    private bool _debounceBusy;

    private ItemView? _itemsView;
    private List<object?> _filtered = new();
    private int _highlight = -1;
    private bool _closeRequested;

    /// <summary>Uncontrolled initial text.</summary>
    public string? DefaultText { get; set; }

    /// <summary>Uncontrolled initial selected index.</summary>
    public int DefaultSelectedIndex { get; set; } = -1;

    /// <summary>Uncontrolled initial open state.</summary>
    public bool DefaultDropDownOpen { get; set; }

    /// <summary>The edited text.</summary>
    public string? Text { get; set; }
    /// <summary>Called with the new text.</summary>
    public Action<string>? TextChanged { get; set; }

    /// <summary>The index of the selected item; -1 means none. The visible text may differ.</summary>
    public int? SelectedIndex { get; set; }
    /// <summary>Called when a suggestion is chosen.</summary>
    public Action<int>? SelectedIndexChanged { get; set; }

    /// <summary>The suggestion list's open state.</summary>
    public bool? IsDropDownOpen { get; set; }
    /// <summary>Called when the open state would change.</summary>
    public Action<bool>? IsDropDownOpenChanged { get; set; }

    /// <summary>
    /// Applies only to typed edits; the button, Alt+Down and ArrowDown open regardless of length.
    /// </summary>
    public int MinimumPrefixLength { get; set; }
    /// <summary>Whether the trailing drop-down button is rendered. It is left out of the tab order.</summary>
    public bool ShowButton { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
    /// <summary>Locks the text against editing; suggestions can still be opened and chosen.</summary>
    public bool IsReadOnly { get; set; }
    /// <summary>Shown while the text is empty.</summary>
    public string? Watermark { get; set; }
    /// <summary>The suggestion list's maximum height in CSS px. Longer lists scroll.</summary>
    public double MaxDropDownHeight { get; set; } = 320d;

    /// <summary>True while an async query is debounced or waiting for completion.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>The latest async failure, recorded before ItemsSourceError is invoked and cleared when a new query starts.</summary>
    public Exception? Error { get; private set; }

    /// <summary>
    /// Clears completed and failed query records, then requests the current async query
    /// immediately, ignoring debounce. Has no effect when unmounted.
    /// </summary>
    public void Refresh()
    {
        // Clearing both records makes IsSatisfied pass, unless the same query is still in flight.
        _asyncLoadedQuery = null;
        _asyncFailedQuery = null;
        if (IsMounted) RequestAsync(_text.Value, immediate: true);
    }

    public Func<object?, string?>? ItemText { get; set; }
    /// <summary>The match predicate; null means case-insensitive StartsWith on the item text.</summary>
    public Func<object?, string, bool>? ItemFilter { get; set; }
    /// <summary>An asynchronous suggestion provider. It receives the typed text and a
    /// cancellation token; suggestions are cleared when a new query starts, and canceled or
    /// stale results are ignored. Returned suggestions still pass through IsItemEnabled.</summary>
    public Func<string, CancellationToken, Task<IEnumerable<object?>?>>? ItemsSourceProvider { get; set; }
    /// <summary>Delay applied to ItemsSourceProvider requests from edits and opening.
    /// Zero or a negative value queries immediately.</summary>
    public TimeSpan ItemsSourceProviderDebounce { get; set; }
    /// <summary>Receives every provider failure after IsBusy falls and Error is recorded,
    /// including a synchronous exception from the provider call itself.</summary>
    public Action<Exception>? ItemsSourceError { get; set; }

    /// <summary>
    /// Items rejected here are left out of the suggestions entirely, in both sync and async mode.
    /// </summary>
    public Func<object?, bool>? IsItemEnabled { get; set; }

    /// <summary>The chosen item's natural object, or null.</summary>
    public object? SelectedItem => _selected.Value >= 0 && _selected.Value < ItemsSourceCount
        ? ItemAt(_selected.Value) : null;

    /// <summary>The item count of the current source.</summary>
    private int ItemsSourceCount { get; set; }

    protected override Node Build()
    {
        // In async mode the source starts empty and only CompleteAsync fills it; ReadItems is not
        // consulted.
        var items = ItemsSourceProvider is not null
            ? _asyncView ??= new ItemView(Array.Empty<object?>(), null)
            : ReadItems();
        _itemsView = items;
        ItemsSourceCount = items.Count;
        var text = _text.Sync(Text, DefaultText ?? "", TextChanged);
        _selected.Sync(SelectedIndex, DefaultSelectedIndex, SelectedIndexChanged);
        // A disabled box never shows its drop-down.
        var enabled = IsEnabled;
        // A disabled box renders closed without calling IsDropDownOpenChanged, and the stored open
        // state is kept.
        var open = _open.Sync(IsDropDownOpen, DefaultDropDownOpen, IsDropDownOpenChanged) && enabled;
        _filtered = ItemsSourceProvider is null ? Filter(items, text) : FilterSuggestions(items);
        // Example: with 5 suggestions and a highlight of 7, the highlight becomes 4; with none it
        // becomes -1.
        if (!open)
            _highlight = -1;
        else
            // Keep the highlight within the current suggestions.
            _highlight = _filtered.Count == 0 ? -1 : Math.Max(0, Math.Min(_highlight, _filtered.Count - 1));
        // Reset on every render. Close therefore runs at most once per render, and row clicks or
        // pointer moves on a closing popup are ignored until the next build.
        _closeRequested = false;

        var input = new Input
        {
            Ref = _input,
            Role = Role.ComboBox,
            Value = text,
            Placeholder = Watermark,
            ReadOnly = IsReadOnly,
            Disabled = !enabled,
            InputType = "text",
            OnInput = e => OnInput(e),
            OnKeyDown = e => OnKeyDown(e, text),
            Attributes =
            {
                ["part"] = "input",
                ["role"] = "combobox",
                ["aria-autocomplete"] = "list",
                ["aria-expanded"] = PartProps.Bool(open),
                ["aria-busy"] = IsBusy ? "true" : null,
                // Rendered links are exact only while open; otherwise avoid a transient missing
                // id while the portaled popup is still exiting.
                ["aria-controls"] = open ? _popupId : null,
                ["aria-activedescendant"] = open && _highlight >= 0 ? OptionId(_highlight) : null,
            },
        };
        var container = new Div
        {
            Children = { input },
            Attributes = { ["part"] = "container" },
        };
        if (ShowButton)
        {
            var indicator = new Span
            {
                Attributes = { ["part"] = "indicator", ["aria-hidden"] = "true" },
            };
            container.Children.Add(new global::JalleDor.UI.Button
            {
                Disabled = !enabled,
                Class = "aw-autocomplete-box-button",
                Attributes = { ["type"] = "button", ["part"] = "toggle", ["tabindex"] = "-1" },
                AriaLabel = "Show suggestions",
                Children = { indicator },
                OnClick = e =>
                {
                    // PreventDefault marks the click as handled for outer handlers.
                    if (e.DefaultPrevented || !enabled) return;
                    e.PreventDefault();
                    if (open) Close(commit: false);
                    else Open();
                },
            });
        }
        var root = this.Apply(new Div { Children = { container } }, "aw-autocomplete-box");
        _popper.DefaultAnchor = this;
        UseDismissal(open);
        UseEffect(() =>
        {
            // Runs whenever open or text changes. Opening or editing in async mode triggers a
            // debounced request, which RequestAsync skips if the text is already satisfied.
            if (ItemsSourceProvider is not null & open) RequestAsync(text, immediate: false);
            return null;
        }, open, text);
        return Component.Provide(_popper, new Fragment([
            new PopperAnchor { AsChild = true, Children = { root } },
            new PresenceGate
            {
                Present = open,
                Children =
                {
                    new Portal { Children = { BuildPopup(items, open) } },
                },
            }]));
    }

    private PopperContent BuildPopup(ItemView items, bool open)
    {
        NodeList children = new();
        for (var i = 0; i < _filtered.Count; i++)
        {
            // Each row owns its immutable filtered index. Pointer movement adopts a row as the
            // highlight for ArrowUp/ArrowDown and Enter independently of CSS hover state.
            var index = i;
            var item = _filtered[i];
            var highlighted = i == _highlight;
            children.Add(new global::JalleDor.UI.Div
            {
                Id = OptionId(i),
                Role = Role.Option,
                Class = "aw-autocomplete-box-item",
                Children = { PresentItem(item) },
                Attributes =
                {
                    ["part"] = "item",
                    ["aria-selected"] = PartProps.Bool(SelectedMatches(item)),
                    ["data-highlighted"] = highlighted ? "" : null,
                },
                OnClick = e =>
                {
                    // A click on a row of a closing popup is ignored.
                    if (e.DefaultPrevented || !open || _closeRequested) return;
                    Select(index);
                },
                OnPointerMove = e =>
                {
                    // Pen movement does not move the highlight.
                    if (e.DefaultPrevented || e.PointerType == Platform.PointerType.Pen || !open || _closeRequested) return;
                    if (_highlight != index)
                    {
                        _highlight = index;
                        Invalidate();
                    }
                },
            });
        }
        var attrs = new AttributeDictionary
        {
            ["part"] = "popup",
            ["data-state"] = PartProps.OpenState(open),
            ["aria-hidden"] = open ? null : "true",
            ["aria-busy"] = IsBusy ? "true" : null,
            ["onpointerdown"] = new Action<PointerEvent>(e => e.PreventDefault()),
        };
        // The label link is added only once the input element exists and has an id.
        if (_input.Current?.Id is { } inputId) attrs["aria-labelledby"] = inputId;
        var popup = new PopperContent
        {
            Id = _popupId,
            Ref = _popup,
            Role = Role.ListBox,
            Align = PopperAlign.Start,
            Side = Side.Bottom,
            SideOffset = 4,
            CollisionPadding = 8,
            Class = "aw-autocomplete-box-popup",
            // max-height follows MaxDropDownHeight; a closing popup ignores the pointer.
            Style = "overflow: auto; scroll-behavior: auto; overscroll-behavior: contain; "
                + "min-width: var(--aw-popper-anchor-width, 0px); "
                + "max-width: var(--aw-popper-available-width, 100vw); max-height: "
                + MaxDropDownHeight.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "px"
                + (open ? "" : "; pointer-events: none"),
            Attributes = attrs,
            Children = children,
        };
        return popup;
    }

    private void UseDismissal(bool open)
    {
        // Created once. Targets inside the anchor or the popup do not count as outside, so clicks
        // on the input, button or rows do not dismiss.
        _layer ??= new DismissableLayer<Element>(target =>
            (_popper.AnchorElement is { } anchor && anchor.IsInclusiveAncestorOf(target))
            || (_popup.Current?.IsInclusiveAncestorOf(target) ?? false))
        {
            // Ignored when already closed or when a close is already under way in this render.
            OnDismiss = _ => { if (_open.Value && !_closeRequested) Close(commit: false); },
        };
        // The parent follows the enclosing dismissable scope on every render.
        _layer.Parent = TryUse<DismissableLayerScope>(out var scope) ? scope.Layer : null;
        var layer = _layer;
        UseEffect(() =>
        {
            // The layer is registered only while open and mounted under a root. The cleanup
            // removes it when open changes or the component unmounts.
            if (!open || Root is not { } r) return null;
            var services = PrimitiveRoot.For(r);
            services.AddLayer(layer);
            return () => services.RemoveLayer(layer);
        }, open);
    }

    // ---- Edit handling -----------------------------------------------------

    private void OnInput(InputEvent e)
    {
        // Read-only and disabled boxes ignore input events.
        if (IsReadOnly || !IsEnabled) return;
        _text.Set(e.Value);
        // Any edit clears the selection, even when the new text equals an item's text.
        _selected.Set(-1);
        if (ItemsSourceProvider is not null)
        {
            // Below MinimumPrefixLength an open popup closes, and its failed query is forgotten so
            // a later open retries it. A closed popup just drops its suggestions.
            if ((e.Value?.Length ?? 0) >= MinimumPrefixLength)
            {
                if (!_open.Value) _open.Set(true);
                RequestAsync(e.Value!, immediate: false);
            }
            else if (_open.Value)
            {
                _open.Set(false);
                _asyncFailedQuery = null;
            }
            else
            {
                ClearSuggestions();
                Invalidate();
            }
            return;
        }
        var items = _itemsView;
        if (items is null) return;
        _filtered = Filter(items, e.Value);
        _highlight = _filtered.Count > 0 ? 0 : -1;
        // Without matches or before the prefix length is reached, the popup closes rather than
        // showing an empty list.
        var shouldOpen = _filtered.Count > 0 && (e.Value?.Length ?? 0) >= MinimumPrefixLength;
        if (shouldOpen && !_open.Value) _open.Set(true);
        else if (!shouldOpen && _open.Value) _open.Set(false);
        else Invalidate();
    }

    private void OnKeyDown(KeyEvent e, string text)
    {
        if (e.DefaultPrevented || !IsEnabled) return;
        // Alt+Down / Alt+Up toggles the popup and deliberately does not steer the
        // highlight. A repeated key is consumed without toggling.
        if (e.Modifiers == Platform.KeyModifiers.Alt && e.Key is "ArrowDown" or "ArrowUp")
        {
            e.PreventDefault();
            if (e.IsRepeat) return;
            if (_open.Value)
            {
                // The gesture closes the popup without committing the highlighted item,
                // the same as Escape.
                Close(commit: false);
            }
            else Open();
            return;
        }
        if (e.Key == "Escape")
        {
            if (!_open.Value) return;
            e.PreventDefault();
            Close(commit: false);
            return;
        }
        if (e.Key == "Enter")
        {
            // Without an open popup or a highlight, Enter keeps its default action.
            if (!_open.Value || _highlight < 0) return;
            e.PreventDefault();
            Select(_highlight);
            return;
        }
        // Tab keeps its default focus move and closes the popup without committing.
        if (e.Key == "Tab")
        {
            if (_open.Value) Close(commit: false);
            return;
        }
        // Only a plain, unmodified steering gesture moves the highlight; with a modifier
        // the key falls through to the app, exactly like a native single-line input.
        if (e.Modifiers != Platform.KeyModifiers.None) return;
        var step = e.Key switch { "ArrowDown" => 1, "ArrowUp" => -1, "PageDown" => PageSize, "PageUp" => -PageSize, _ => 0 };
        if (step == 0) return;
        e.PreventDefault();
        // While closed, only downward steps open the popup. ArrowUp and PageUp are still consumed.
        if (!_open.Value)
        {
            if (step > 0) Open();
            return;
        }
        if (_filtered.Count == 0) return;
        // The highlight wraps. With 3 rows, ArrowUp from 0 gives ((0 - 1) % 3 + 3) % 3 = 2, and
        // ArrowDown from -1 gives 0. With 4 rows, PageUp from 1 gives ((1 - 10) % 4 + 4) % 4 = 3.
        _highlight = ((_highlight + step) % _filtered.Count + _filtered.Count) % _filtered.Count;
        Invalidate();
    }

    private void Open()
    {
        if (ItemsSourceProvider is not null)
        {
            // An explicit open retries a text that failed before.
            _asyncFailedQuery = null;
            _open.Set(true);
            RequestAsync(_text.Value, immediate: false);
            Invalidate();
            return;
        }
        var items = _itemsView;
        if (items is null) return;
        // Refresh against the current text on every open so choices and enabled state
        // always come from the committed list.
        var text = _text.Value;
        _filtered = Filter(items, text);
        _highlight = _filtered.Count > 0 ? 0 : -1;
        _open.Set(true);
        Invalidate();
    }

    private void Select(int filteredIndex)
    {
        // An index outside the current suggestions is ignored.
        if (filteredIndex < 0 || filteredIndex >= _filtered.Count) return;
        var item = _filtered[filteredIndex];
        // Positions come from the full source by Equals. A duplicate maps to its first occurrence,
        // and an item not found gives -1.
        var index = IndexOf(item);
        var itemText = TextOf(item);
        _selected.Set(index);
        // The chosen item's text, when it has one, replaces the typed text.
        if (itemText is not null) _text.Set(itemText);
        Close(commit: true);
    }

    /// <summary>The one close path: clears the highlight and closes the suggestion list.</summary>
    private void Close(bool commit)
    {
        // A second close in the same render, such as dismissal racing Escape, is ignored.
        if (_closeRequested) return;
        _closeRequested = true;
        // A selection, if any, is committed before Close; silent close paths (Escape, Tab) keep the current selection.
        _highlight = -1;
        // Closing forgets the failed query, so the next open requests it again.
        _asyncFailedQuery = null;
        _open.Set(false);
        Invalidate();
    }

    private int IndexOf(object? item)
    {
        var items = _itemsView;
        if (items is null) return -1;
        for (var i = 0; i < items.Count; i++)
            if (Equals(items[i], item)) return i;
        return -1;
    }

    private bool SelectedMatches(object? item) =>
        _selected.Value >= 0 && Equals(ItemAt(_selected.Value), item);

    private object? ItemAt(int index)
    {
        var items = _itemsView;
        // The unsigned cast also rejects negative indices such as -1.
        return items is not null && (uint)index < (uint)items.Count ? items[index] : null;
    }

    private string OptionId(int index) =>
        _popupId + "-option-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

    // ---- Filtering, enablement, and presentation ----------------------------

    private string? TextOf(object? item)
    {
        // ItemText takes precedence even for node items. A null result leaves the typed text
        // unchanged on selection.
        if (ItemText is { } itemText) return itemText(item);
        if (item is Node node)
        {
            var builder = new StringBuilder();
            AppendText(node, builder);
            return builder.ToString();
        }
        return item?.ToString();
    }

    /// <summary>
    /// A TextNode ends the walk. Text and TextBlock append their own text and then continue into
    /// any children.
    /// </summary>
    private static void AppendText(Node node, StringBuilder result)
    {
        switch (node)
        {
            case TextNode textNode:
                result.Append(textNode.Text);
                return;
            case global::JalleDor.UI.Text text:
                result.Append(text.Content);
                break;
            case TextBlock block:
                result.Append(block.Text);
                break;
        }
        NodeList? children = node switch
        {
            ElementNode element => element.Children,
            Fragment fragment => fragment.Children,
            TextBlock block => block.Children,
            _ => null,
        };
        if (children is null) return;
        foreach (var child in children)
            AppendText(child, result);
    }

    private List<object?> Filter(ItemView items, string? text)
    {
        var matches = new List<object?>();
        // Null text matches like empty text, so every enabled item is listed.
        var filter = text ?? "";
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if ((IsItemEnabled?.Invoke(item) ?? true) && IsMatch(item, filter))
                matches.Add(item);
        }
        return matches;
    }

    private bool IsMatch(object? item, string text)
    {
        if (text.Length == 0) return true;
        if (ItemFilter is { } filter) return filter(item, text);
        // The default match is a case-insensitive ordinal prefix. An item without text matches
        // only an empty filter.
        return (TextOf(item) ?? "").StartsWith(text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Async suggestions are not matched against the text; only IsItemEnabled removes rows.
    /// </summary>
    private List<object?> FilterSuggestions(ItemView items)
    {
        var matches = new List<object?>();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            if (IsItemEnabled?.Invoke(item) ?? true)
                matches.Add(item);
        }
        return matches;
    }

    private void ClearSuggestions()
    {
        _asyncItems.Clear();
        _asyncView = new ItemView(_asyncItems, _asyncView);
        _filtered = new();
        _highlight = -1;
    }

    // ---- Async suggestions --------------------------------------------------

    private void RequestAsync(string? text, bool immediate = false)
    {
        if (ItemsSourceProvider is null) return;
        var query = text ?? "";
        TimeSpan debounce = ItemsSourceProviderDebounce;
        // The debounce applies only to a positive delay with a clock available. Otherwise, and for
        // immediate requests, the query runs now.
        if (!immediate && debounce > TimeSpan.Zero && Root?.Clock is not null)
        {
            // Retyping the same text while its timer is pending keeps that timer, so the delay is
            // not restarted.
            if (_debounceTimer is not null && string.Equals(_debounceQuery, query, StringComparison.Ordinal))
                return; // Preserve the elapsed clock time for the same query.
            CancelDebounce();
            if (IsSatisfied(query)) return; // Already loaded, in flight, or failed.
            _debounceQuery = query;
            var version = ++_debounceGeneration;
            // Starting a debounce cancels any in-flight call and bumps the generation, so the
            // older query's late result cannot replace the suggestions being waited for.
            _asyncCts?.Cancel();
            _asyncCts?.Dispose();
            _asyncCts = null;
            _asyncRequestedQuery = null;
            _asyncGeneration++;
            IsBusy = true;
            _debounceBusy = true;
            Error = null;
            ClearSuggestions();
            Invalidate();
            _debounceTimer = Root.Clock.Schedule(debounce, () =>
            {
                _debounceTimer = null;
                _debounceBusy = false;
                // A timer callback that still runs after CancelDebounce or a newer schedule sees a
                // bumped _debounceGeneration and does nothing.
                if (version != _debounceGeneration) return;
                _debounceQuery = null;
                RequestNow(query);
            });
            return;
        }

        CancelDebounce();
        if (IsSatisfied(query)) return;
        RequestNow(query);
    }

    /// <summary>
    /// A query counts as satisfied when it is loaded, or in flight while busy, or has failed. A
    /// failed text is not asked for again until Open, Close, Refresh or a short-prefix close clears
    /// _asyncFailedQuery.
    /// </summary>
    private bool IsSatisfied(string query) =>
        string.Equals(_asyncLoadedQuery, query, StringComparison.Ordinal)
        || (IsBusy && string.Equals(_asyncRequestedQuery, query, StringComparison.Ordinal))
        || string.Equals(_asyncFailedQuery, query, StringComparison.Ordinal);

    private void CancelDebounce()
    {
        var wasBusy = _debounceBusy;
        _debounceBusy = false;
        _debounceTimer?.Dispose();
        _debounceTimer = null;
        _debounceQuery = null;
        _debounceGeneration++;
        // Only the busy state raised by the debounce itself is cleared here. While a provider call
        // is running (_asyncCts set), IsBusy stays up.
        if (wasBusy && _asyncCts is null && IsBusy)
        {
            // No provider call was started; clear the busy state the debounce raised.
            IsBusy = false;
            Error = null;
            Invalidate();
        }
    }

    private void RequestNow(string query)
    {
        _debounceBusy = false;
        var provider = ItemsSourceProvider;
        // The provider can be removed while its debounce is pending; the busy state is then
        // dropped.
        if (provider is null)
        {
            IsBusy = false;
            Invalidate();
            return;
        }
        if (IsSatisfied(query))
            return;
        _asyncCts?.Cancel();
        _asyncCts?.Dispose();
        var cts = new CancellationTokenSource();
        _asyncCts = cts;
        var generation = ++_asyncGeneration;

        // Busy is raised and the old suggestions cleared before calling the provider, so a
        // synchronous completion lands on an empty list.
        _asyncRequestedQuery = query;
        IsBusy = true;
        Error = null;
        ClearSuggestions();
        Invalidate();

        Task<IEnumerable<object?>?> task;
        try
        {
            // A provider that returns a null task is treated as an empty result.
            task = provider(query, cts.Token) ?? Task.FromResult<IEnumerable<object?>?>(null);
        }
        catch (Exception ex)
        {
            // A synchronous throw goes through the same failure path, so IsBusy falls and
            // ItemsSourceError is called.
            CompleteAsync(generation, null, ex);
            return;
        }
        // A task that is already complete is handled inline. Otherwise the continuation runs on
        // the pool and Dispatch marshals it back.
        if (task.IsCompleted) CompleteTask(generation, task);
        else task.ContinueWith(
            t => Dispatch(() => CompleteTask(generation, t)),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    private void CompleteTask(int generation, Task<IEnumerable<object?>?> task)
    {
        if (task.Status == TaskStatus.RanToCompletion)
        {
            // The sequence is copied inside the try, so an exception thrown while enumerating a
            // lazy result is reported as a failure.
            try { CompleteAsync(generation, task.Result is { } values ? new List<object?>(values) : null, null); }
            catch (Exception e) { CompleteAsync(generation, null, e); }
            return;
        }
        // A task that cancels itself under the current generation is reported to ItemsSourceError
        // like any other failure.
        if (task.IsCanceled) { CompleteAsync(generation, null, new TaskCanceledException(task)); return; }
        var ex = task.Exception;
        // A single inner exception is unwrapped; several keep the AggregateException.
        CompleteAsync(generation, null, ex?.InnerExceptions is { Count: 1 } inner
            ? inner[0] : ex);
    }

    private void CompleteAsync(int generation, List<object?>? items, Exception? error)
    {
        // Completions from a superseded or cancelled request carry an older generation and are
        // dropped here. Every new request, debounce start and unmount bumps _asyncGeneration.
        if (generation != _asyncGeneration) return;
        _debounceBusy = false;
        _asyncCts?.Dispose();
        _asyncCts = null;
        IsBusy = false;
        // After unmount, busy is cleared but nothing is rendered or reported.
        if (!IsMounted) return;
        if (error is not null)
        {
            Error = error;
            // Remembering the failed text stops edits and renders from re-requesting it in a loop.
            _asyncFailedQuery = _asyncRequestedQuery;
            ClearSuggestions();
            Invalidate();
            // Invoked last, after Error, the cleared suggestions and the invalidation, so the
            // callback sees the settled state.
            ItemsSourceError?.Invoke(error);
            return;
        }

        _asyncLoadedQuery = _asyncRequestedQuery;
        _asyncFailedQuery = null;
        _asyncItems.Clear();
        if (items is not null) _asyncItems.AddRange(items);
        _asyncView = new ItemView(_asyncItems, _asyncView);
        _itemsView = _asyncView;
        ItemsSourceCount = _asyncView.Count;
        _filtered = FilterSuggestions(_asyncView);
        _highlight = _filtered.Count > 0 ? 0 : -1;
        Invalidate();
    }

    private void Dispatch(Action action)
    {
        var dispatcher = _dispatcher;
        // Work is posted only when the dispatcher captured at construction belongs to another
        // thread. With no dispatcher it runs on the completing thread.
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.Post(action);
        else action();
    }

    protected override void OnUnmount()
    {
        // Unmount cancels the timer and the call and bumps the generation, so nothing completes
        // into an unmounted box.
        CancelDebounce();
        _asyncCts?.Cancel();
        _asyncCts?.Dispose();
        _asyncCts = null;
        _asyncGeneration++;
        base.OnUnmount();
    }

    // IsBusy and Error are runtime state and not compared.
    protected override bool PropsEqual(Component other)
        => other is AutoCompleteBox o && base.PropsEqual(other)
            && EqualityComparer<string?>.Default.Equals(Text, o.Text)
            && EqualityComparer<string?>.Default.Equals(DefaultText, o.DefaultText)
            && EqualityComparer<Action<string>?>.Default.Equals(TextChanged, o.TextChanged)
            && EqualityComparer<int?>.Default.Equals(SelectedIndex, o.SelectedIndex)
            && EqualityComparer<int>.Default.Equals(DefaultSelectedIndex, o.DefaultSelectedIndex)
            && EqualityComparer<Action<int>?>.Default.Equals(SelectedIndexChanged, o.SelectedIndexChanged)
            && EqualityComparer<bool?>.Default.Equals(IsDropDownOpen, o.IsDropDownOpen)
            && EqualityComparer<bool>.Default.Equals(DefaultDropDownOpen, o.DefaultDropDownOpen)
            && EqualityComparer<Action<bool>?>.Default.Equals(IsDropDownOpenChanged, o.IsDropDownOpenChanged)
            && EqualityComparer<int>.Default.Equals(MinimumPrefixLength, o.MinimumPrefixLength)
            && EqualityComparer<bool>.Default.Equals(ShowButton, o.ShowButton)
            && EqualityComparer<bool>.Default.Equals(IsEnabled, o.IsEnabled)
            && EqualityComparer<bool>.Default.Equals(IsReadOnly, o.IsReadOnly)
            && EqualityComparer<string?>.Default.Equals(Watermark, o.Watermark)
            && EqualityComparer<double>.Default.Equals(MaxDropDownHeight, o.MaxDropDownHeight)
            && EqualityComparer<Func<object?, string?>?>.Default.Equals(ItemText, o.ItemText)
            && EqualityComparer<Func<object?, string, bool>?>.Default.Equals(ItemFilter, o.ItemFilter)
            && EqualityComparer<Func<string, CancellationToken, Task<IEnumerable<object?>?>>?>.Default.Equals(ItemsSourceProvider, o.ItemsSourceProvider)
            && EqualityComparer<TimeSpan>.Default.Equals(ItemsSourceProviderDebounce, o.ItemsSourceProviderDebounce)
            && EqualityComparer<Action<Exception>?>.Default.Equals(ItemsSourceError, o.ItemsSourceError)
            && EqualityComparer<Func<object?, bool>?>.Default.Equals(IsItemEnabled, o.IsItemEnabled);

    /// <summary>
    /// Must copy the same properties that PropsEqual compares.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var o = (AutoCompleteBox)other;
        Text = o.Text;
        DefaultText = o.DefaultText;
        TextChanged = o.TextChanged;
        SelectedIndex = o.SelectedIndex;
        DefaultSelectedIndex = o.DefaultSelectedIndex;
        SelectedIndexChanged = o.SelectedIndexChanged;
        IsDropDownOpen = o.IsDropDownOpen;
        DefaultDropDownOpen = o.DefaultDropDownOpen;
        IsDropDownOpenChanged = o.IsDropDownOpenChanged;
        MinimumPrefixLength = o.MinimumPrefixLength;
        ShowButton = o.ShowButton;
        IsEnabled = o.IsEnabled;
        IsReadOnly = o.IsReadOnly;
        Watermark = o.Watermark;
        MaxDropDownHeight = o.MaxDropDownHeight;
        ItemText = o.ItemText;
        ItemFilter = o.ItemFilter;
        ItemsSourceProvider = o.ItemsSourceProvider;
        ItemsSourceProviderDebounce = o.ItemsSourceProviderDebounce;
        ItemsSourceError = o.ItemsSourceError;
        IsItemEnabled = o.IsItemEnabled;
    }
}
