/*
 * Renders a button trigger and a portaled listbox popup that selects one item. Selection lives in
 * a SelectionModel bound to the item view of the latest Build, and open state lives in a
 * ControllableState that IsDropDownOpen can control or the component can manage. Keyboard, click,
 * drag and dismissal input all go through Open, Close and SetHighlight; these set fields and call
 * Invalidate, and the next Build turns those fields into attributes and a highlighted option.
 * Effects registered during Build add the dismissable layer, refocus the trigger and scroll the
 * highlighted option after layout. _closeRequested blocks a second commit between Close and the
 * next Build.
 */
using System.Runtime.CompilerServices;
using System.Text;

using JalleDor.Controls.Primitives;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>A form control that selects one item from a popup list.</summary>
public sealed class ComboBox : ItemsControl
{
    /// <summary>
    /// Generated once per instance; the trigger id is only used when the trigger has no id of its
    /// own.
    /// </summary>
    private readonly string _triggerId = PrimitiveIds.Next("combobox");
    private readonly string _popupId = PrimitiveIds.Next("combobox-popup");
    private readonly PopperScope _popper = new();
    private readonly Ref<Element> _popup = new();
    /// <summary>
    /// Keyed by row object, so each row keeps the same option id across rebuilds, and an entry does
    /// not keep its row alive.
    /// </summary>
    private readonly ConditionalWeakTable<ItemRow, string> _optionIds = new();
    private readonly SelectionModel<object> _selection = new();
    private readonly FormControlBehavior _form = new();
    private readonly ControllableState<bool> _open = new();
    private readonly TypeAhead _typeAhead = new();
    private readonly BottomSheetDragBehavior _sheetDrag = new();
    /// <summary>
    /// Created lazily and then reused, so the same instance is added to and removed from the root's
    /// layers.
    /// </summary>
    private DismissableLayer<Element>? _layer;
    /// <summary>
    /// The highlight is held as a row, not an index, so it follows its item when items move;
    /// HighlightedIndex turns it back into an index against a given view.
    /// </summary>
    private ItemRow? _highlight;
    /// <summary>
    /// Set by Open and read once by the next Build to pick the first highlighted option, then reset
    /// to None.
    /// </summary>
    private FocusIntent _openingIntent = FocusIntent.None;
    private bool _initialized;
    private bool _enabled;
    /// <summary>
    /// The open value rendered by the last Build; it lets type-ahead be reset exactly once, on the
    /// build where the popup closes.
    /// </summary>
    private bool _renderedOpen;
    /// <summary>
    /// Set by Close and cleared at the start of the next Build; in between, option clicks, hover,
    /// dismissal and SetHighlight do nothing.
    /// </summary>
    private bool _closeRequested;
    /// <summary>
    /// A request to scroll the highlighted option into view; UseHighlightReveal consumes and clears
    /// it.
    /// </summary>
    private bool _revealHighlight;
    /// <summary>
    /// Control is left out here and is added separately for arrow navigation, so Tab and Enter
    /// still act with Control held.
    /// </summary>
    private const KeyModifiers CommandModifiers = KeyModifiers.Shift | KeyModifiers.Alt | KeyModifiers.Meta;
    /// <summary>
    /// Passed to both GetFocusIntent and Navigate, so page keys move by the same step.
    /// </summary>
    private const int PageSize = 10;

    /// <summary>The current index for this component.</summary>
    public int? SelectedIndex { get; set; }
    /// <summary>The selected index when selection is uncontrolled.</summary>
    public int DefaultSelectedIndex { get; set; } = -1;
    /// <summary>The callback that receives this component's value.</summary>
    public Action<int>? SelectedIndexChanged { get; set; }
    /// <summary>The current open for this component.</summary>
    public bool? IsDropDownOpen { get; set; }
    /// <summary>The open state when the component manages it.</summary>
    public bool DefaultDropDownOpen { get; set; }
    /// <summary>The callback invoked when open changes.</summary>
    public Action<bool>? DropDownOpenChanged { get; set; }
    /// <summary>Whether this component can be operated.</summary>
    public bool IsEnabled { get; set; } = true;
    /// <summary>The name submitted by the enclosing form.</summary>
    public string? Name { get; set; }
    /// <summary>Whether form validation rejects the missing value.</summary>
    public bool Required { get; set; }
    /// <summary>The required validation message.</summary>
    public string? RequiredMessage { get; set; }
    /// <summary>The validation logic.</summary>
    public IReadOnlyList<FormValidator>? Validators { get; set; }
    /// <summary>The async validation logic.</summary>
    public IReadOnlyList<AsyncFormValidator>? AsyncValidators { get; set; }
    /// <summary>The externally supplied form state.</summary>
    public bool Invalid { get; set; }
    /// <summary>The explicit validation message.</summary>
    public string? ValidationMessage { get; set; }
    /// <summary>Whether this control ignores interaction and is skipped by form children.</summary>
    public bool Disabled { get; set; }
    /// <summary>Whether the value is focusable and included in form submission but not editable.</summary>
    public bool ReadOnly { get; set; }
    /// <summary>The hint shown when no value is selected.</summary>
    public string? Placeholder { get; set; }
    /// <summary>The getter used to extract display text from an arbitrary item.</summary>
    public Func<object, string?>? ItemText { get; set; }
    /// <summary>The predicate used to disable individual items.</summary>
    public Func<object, bool>? IsItemEnabled { get; set; }
    /// <summary>The CSS stylesheet applied to every element for this component's subtree.</summary>
    protected override string? GlobalStyleSheet =>
        "[data-aw-popper-content-wrapper]:has(> .aw-combobox-popup[data-state=closed]) { pointer-events: none; }";
    /// <summary>The current selected index for the combobox.</summary>
    public int CurrentSelectedIndex => _selection.SelectedIndex;
    /// <summary>The currently selected item.</summary>
    public object? SelectedItem => _selection.SelectedItem;
    /// <summary>Whether the dropdown is visible.</summary>
    public bool IsOpen => _enabled && _open.Value;

    /// <summary>Builds the combobox tree.</summary>
    protected override Node Build()
    {
        var formContext = UseFormContext();
        var items = ReadItems();
        // Handlers capture the view from their own build and compare it by reference with Source,
        // which ignores events from a stale build.
        _selection.Source = items;
        // A controlled SelectedIndex is reconciled on every build. DefaultSelectedIndex is applied
        // only on the first build, so later changes to it have no effect; out-of-range values
        // become -1.
        if (SelectedIndex is { } selected) SyncSelection(items, selected);
        else if (!_initialized) SyncSelection(items, DefaultSelectedIndex);
        _initialized = true;
        // Registers with the enclosing form; SetFormValue is the path the form uses to write a
        // value back.
        UseFormControl(_form, formContext, Name, Required, RequiredMessage, Validators, AsyncValidators,
            () => SelectedItem, SelectedItem, SetFormValue, !IsEnabled || Disabled, ReadOnly);

        var trigger = Apply(new UI.Button
        {
            Role = Role.ComboBox,
            Disabled = !IsEnabled || Disabled,
            OnClick = e =>
            {
                // ReadOnly stops opening, but the trigger stays focusable.
                if (e.DefaultPrevented || !_enabled || ReadOnly) return;
                if (IsOpen) Close();
                else Open();
            },
            OnKeyDown = e => HandleKey(items, e),
            OnBlur = e =>
            {
                // Only a blur to no element closes here; presses outside the trigger and popup are
                // handled by the dismissable layer.
                if (e.RelatedTarget is null) Close();
            }
        }, "aw-combobox");
        trigger.Id ??= _triggerId;
        // Read back from the trigger after Apply instead of from IsEnabled and Disabled, so
        // whatever the trigger ends up with decides.
        _enabled = !trigger.Disabled;
        // The default open value counts only when enabled, and the result is ANDed with _enabled,
        // so a disabled combobox never renders open, even when IsDropDownOpen is true.
        var open = _open.Sync(IsDropDownOpen, _enabled && DefaultDropDownOpen, DropDownOpenChanged) && _enabled;
        // Ends the window opened by Close; from here the new build's handlers act again.
        _closeRequested = false;
        var selectedIndex = CurrentSelectedIndex;
        var highlightedIndex = HighlightedIndex(items);
        // When the popup is open but nothing selectable is highlighted, for example just after
        // opening, a start is picked from the opening intent: First and Last search from -1,
        // Previous and Next step from the selected index, and otherwise the selected item is used
        // if selectable, else the first selectable one.
        if (open && !CanSelect(items, highlightedIndex))
        {
            highlightedIndex = _openingIntent switch
            {
                FocusIntent.First or FocusIntent.Last => Navigate(items, _openingIntent, -1),
                FocusIntent.Previous or FocusIntent.Next => Navigate(items, _openingIntent, selectedIndex),
                _ => CanSelect(items, selectedIndex) ? selectedIndex : Navigate(items,
                    _openingIntent == FocusIntent.Previous ? FocusIntent.Last : FocusIntent.First, -1)
            };
            // Navigate returns -1 when no item is selectable, and then the highlight is cleared.
            _highlight = highlightedIndex >= 0 ? items.RowAt(highlightedIndex) : null;
            _revealHighlight = true;
        }
        else if (!open)
        {
            // Runs only on the build that goes from open to closed.
            if (_renderedOpen) _typeAhead.Reset();
            _highlight = null;
        }
        _openingIntent = FocusIntent.None;
        _renderedOpen = open;

        // A negative index means no selection and shows Placeholder instead of item text.
        var value = new UI.Text(selectedIndex < 0 ? Placeholder : TextOf(items[selectedIndex]))
        {
            Class = "aw-combobox-value"
        };
        value.Attributes["part"] = "value";
        var indicator = new Div { Class = "aw-combobox-indicator" };
        indicator.Attributes["part"] = "indicator";
        indicator.Attributes["aria-hidden"] = "true";
        trigger.Children = new NodeList { value, indicator };
        trigger.Attributes["part"] = "trigger";
        trigger.Attributes["type"] = "button";
        trigger.Attributes["data-state"] = PartProps.OpenState(open);
        // An empty string marks a boolean data attribute, and null leaves the attribute out.
        trigger.Attributes["data-disabled"] = _enabled ? null : "";
        trigger.Attributes["data-placeholder"] = selectedIndex < 0 ? "" : null;
        trigger.Attributes["aria-haspopup"] = "listbox";
        trigger.Attributes["aria-expanded"] = PartProps.Bool(open);
        trigger.Attributes["aria-disabled"] = _enabled ? null : "true";
        trigger.Attributes["aria-controls"] = open ? _popupId : null;
        // Focus stays on the trigger; the active option is exposed through this id, which comes
        // from the same table BuildOption uses, so the two always match.
        trigger.Attributes["aria-activedescendant"] = open && _highlight is not null ? OptionId(_highlight) : null;
        var invalid = _form.IsInvalid(Invalid);
        var validationMessage = _form.ValidationMessage(Invalid, ValidationMessage);
        _form.ApplyContract(trigger, Name, Required, invalid, validationMessage);
        trigger.Attributes["data-invalid"] = invalid ? "" : null;
        trigger.Attributes["aria-readonly"] = ReadOnly ? "true" : null;

        // FocusTrigger focuses the popper's anchor element, which is this component.
        _popper.DefaultAnchor = this;
        // Both hooks run on every build whether open or closed, and their effects depend on open.
        UseDismissal(open);
        UseHighlightReveal(open);
        var root = new NodeList { trigger };
        var message = _form.BuildMessage(invalid, validationMessage);
        if (message is not null) root.Add(message);
        // The popup is still built when closed, with data-state closed, so PresenceGate can keep
        // it through its exit.
        root.Add(new PresenceGate
        {
            Present = open,
            Children = new NodeList
            {
                new Portal
                {
                    Children = new NodeList
                    {
                        BuildSheetOverlay(open),
                        BuildPopup(items, trigger, open)
                    }
                }
            }
        });
        // Makes the popper scope available to the PopperContent built below.
        return Component.Provide(_popper, new Fragment(root));
    }

    /// <summary>
    /// Its data-state follows open, like the popup's.
    /// </summary>
    private Div BuildSheetOverlay(bool open) => new()
    {
        Class = "aw-combobox-sheet-overlay",
        Attributes =
        {
            ["part"] = "overlay",
            ["aria-hidden"] = "true",
            ["data-state"] = PartProps.OpenState(open)
        }
    };

    /// <summary>
    /// Options are rendered while open, and also while closed if the popup element is still
    /// mounted, so the list stays filled during its exit. Once it is unmounted, a closed popup
    /// holds only the sheet handle.
    /// </summary>
    private PopperContent BuildPopup(ItemsControl.ItemView items, UI.Button trigger, bool open)
    {
        var children = new NodeList();
        var hasOptions = open || _popup.Current is not null;
        children.Add(BuildSheetHandle());
        if (hasOptions)
            for (var index = 0; index < items.Count; index++)
                children.Add(BuildOption(items, index, open));
        var attributes = new AttributeDictionary
        {
            ["part"] = "popup",
            ["data-state"] = PartProps.OpenState(open),
            ["aria-hidden"] = open ? null : "true",
            ["onpointerdown"] = new Action<PointerEvent>(e => e.PreventDefault())
        };
        // The listbox name comes from the trigger's aria-labelledby, then its aria-label, and
        // otherwise the trigger itself labels it.
        if (trigger.Attributes["aria-labelledby"] is { } labelledBy) attributes["aria-labelledby"] = labelledBy;
        else if (trigger.AriaLabel is { } label) attributes["aria-label"] = label;
        else attributes["aria-labelledby"] = trigger.Id;
        // While closed, pointer events are turned off here, and the global stylesheet turns them
        // off on the popper wrapper too.
        return new PopperContent
        {
            Id = _popupId,
            Ref = _popup,
            Role = Role.ListBox,
            Align = PopperAlign.Start,
            SideOffset = 4,
            CollisionPadding = 8,
            Class = "aw-combobox-popup",
            Style = "overflow: auto; scroll-behavior: auto; overscroll-behavior: contain; " +
                    "min-width: var(--aw-popper-anchor-width, 0px); " +
                    "max-width: var(--aw-popper-available-width, 100vw); " +
                    "max-height: var(--aw-combobox-max-height, min(20rem, var(--aw-popper-available-height, 20rem)))" +
                    (open ? "" : "; pointer-events: none"),
            Attributes = attributes,
            Children = hasOptions ? PresentItems(children) : children
        };
    }

    private Div BuildSheetHandle() => new()
    {
        Class = "aw-combobox-sheet-handle",
        OnPointerDown = e =>
        {
            // A drag starts only for a coarse primary pointer and only while the popup element
            // exists.
            if (Root?.HasCoarsePrimaryPointer == true && _popup.Current is { } content)
                _sheetDrag.Begin(content, e);
        },
        OnPointerMove = e => _sheetDrag.Move(e),
        OnPointerUp = e =>
        {
            // End reports whether a drag was in progress and whether it ended far enough to
            // dismiss; both must be true to close.
            if (_sheetDrag.End(e, out var dismiss) && dismiss) Close();
        },
        OnPointerCancel = e => _sheetDrag.Cancel(e),
        Attributes = { ["part"] = "sheet-handle", ["aria-hidden"] = "true" }
    };

    private Div BuildOption(ItemView items, int index, bool open)
    {
        var item = items[index];
        var row = items.RowAt(index);
        var enabled = CanSelect(items, index);
        var selected = index == CurrentSelectedIndex;
        // The row is both the key and the owner of the element ref, so the element keeps its
        // identity across rebuilds and UseHighlightReveal can find it.
        var option = new Div { Key = row, Id = OptionId(row), Ref = row.ElementRef ??= new Ref<Element>(), Role = Role.Option };
        option.Class = "aw-combobox-item";
        option.Children = new NodeList
        {
            ItemText is not null && ItemTemplate is null && item is not Node
                ? new UI.Text(TextOf(item))
                : PresentItem(item)
        };
        option.OnClick = e =>
        {
            if (e.DefaultPrevented || !IsOpen || _closeRequested || ReadOnly) return;
            // The index is looked up again at click time, because rows may have moved since this
            // option was built.
            var activated = items.IndexOf(row);
            if (!ReferenceEquals(items, _selection.Source) || !CanSelect(items, activated)) return;
            // Focus returns to the trigger before the selection is committed and the popup closes.
            FocusTrigger();
            Close(items, activated);
        };
        option.OnPointerMove = e =>
        {
            // Touch moves are ignored so scrolling the list does not move the highlight. Hover
            // highlights are not revealed, so the list does not scroll under the pointer.
            if (e.DefaultPrevented || e.PointerType == PointerType.Touch || !IsOpen || _closeRequested) return;
            if (ReferenceEquals(items, _selection.Source) && CanSelect(items, items.IndexOf(row)))
                SetHighlight(row, false);
        };
        option.Attributes["part"] = "item";
        option.Attributes["aria-selected"] = PartProps.Bool(selected);
        option.Attributes["aria-disabled"] = enabled ? null : "true";
        option.Attributes["data-state"] = selected ? "selected" : "unselected";
        // Only marked while open, so a closing list shows no highlight.
        option.Attributes["data-highlighted"] = open && ReferenceEquals(row, _highlight) ? "" : null;
        option.Attributes["data-disabled"] = enabled ? null : "";
        return option;
    }

    /// <summary>Releases resources held by this value.</summary>
    protected override void OnUnmount()
    {
        // Drops any drag in progress before the base teardown.
        _sheetDrag.Reset();
        base.OnUnmount();
    }

    private void UseDismissal(bool open)
    {
        // The predicate treats the anchor, the popup and their descendants as inside, so presses
        // there do not dismiss.
        _layer ??= new DismissableLayer<Element>(target =>
            _popper.AnchorElement?.IsInclusiveAncestorOf(target) == true ||
            _popup.Current?.IsInclusiveAncestorOf(target) == true)
            {
                OnDismiss = reason =>
                {
                    if (!IsOpen || _closeRequested) return;
                    // A press outside first gives focus back to the trigger with keyboard origin,
                    // then closes without changing the selection.
                    if (reason == DismissReason.PointerDownOutside) FocusTrigger(FocusOrigin.Keyboard);
                    Close();
                }
            };
        // Re-linked on every build to the nearest enclosing layer scope, if there is one.
        _layer.Parent = TryUse<DismissableLayerScope>(out var parent) ? parent.Layer : null;
        var layer = _layer;
        // Keyed on open. When open, it adds the layer and, after layout, refocuses the trigger if
        // this root is still current and no close is pending. The cleanup removes the layer when
        // open changes or on unmount.
        UseEffect(() =>
        {
            if (!open || Root is not { } root) return null;
            var services = PrimitiveRoot.For(root);
            services.AddLayer(layer);
            root.RequestAfterLayout(() =>
            {
                if (ReferenceEquals(Root, root) && IsOpen && !_closeRequested) FocusTrigger();
            });
            return () => services.RemoveLayer(layer);
        }, open);
        UseEffect(() =>
        {
            // When the control becomes disabled while open and uncontrolled, the stored state is
            // set to false. A controlled value is left to its owner, though it renders closed
            // anyway.
            if (!_enabled && !_open.IsControlled && _open.Value) _open.Set(false);
            return null;
        }, _enabled);
    }

    private void FocusTrigger(FocusOrigin origin = FocusOrigin.Programmatic) =>
        _popper.AnchorElement?.Focus(new FocusOptions { Origin = origin, PreventScroll = true });

    /// <summary>
    /// Captures the reveal flag and row for this build and clears the flag, so a later build
    /// without a new request does not scroll again.
    /// </summary>
    private void UseHighlightReveal(bool open)
    {
        var reveal = _revealHighlight;
        var row = _highlight;
        _revealHighlight = false;
        UseEffect(() =>
        {
            if (!open || !reveal || row is null || Root is not { } root) return null;
            root.RequestAfterLayout(() =>
            {
                // After layout, the scroll happens only if the same root is current, the popup is
                // still open with no close pending and the highlight has not changed since.
                if (!ReferenceEquals(Root, root) || !IsOpen || _closeRequested ||
                    !ReferenceEquals(_highlight, row)) return;
                if (_popup.Current is { } popup && row.ElementRef?.Current is { } target)
                    popup.ScrollController.ScrollIntoView(target);
            });
            return null;
        }, open, row, reveal);
    }

    private void HandleKey(ItemsControl.ItemView items, KeyEvent e)
    {
        // Keys delivered to a stale build's handler are ignored.
        if (e.DefaultPrevented || !_enabled || ReadOnly || !ReferenceEquals(items, _selection.Source)) return;
        var modifiers = e.Modifiers;
        var highlighted = HighlightedIndex(items);
        var open = IsOpen;
        // Only Tab with none of Shift, Alt or Meta commits the highlighted option. The default is
        // not prevented, so focus still moves on.
        if (e.Key == "Tab" && open && (modifiers & CommandModifiers) == 0)
        {
            Close(items, highlighted);
            return;
        }
        if (modifiers == KeyModifiers.Alt && e.Key is "ArrowDown" or "ArrowUp")
        {
            // Alt+ArrowDown opens a closed list and Alt+ArrowUp commits and closes an open one.
            // Example: closed and ArrowDown gives false == false, so Open runs; the other pairs
            // fall through without preventing the default.
            if (open == (e.Key == "ArrowUp"))
            {
                e.PreventDefault();
                if (!e.IsRepeat)
                {
                    if (open) Close(items, highlighted);
                    else Open();
                }
            }
            return;
        }
        // Space counts as Enter only outside an active type-ahead, so a space can still be part of
        // a typed search.
        if (e.Key == "Enter" || (e.Key == " " && !_typeAhead.IsTypingAhead(e.Timestamp)))
        {
            // Repeats and modified presses are swallowed; when closed, an unmodified press is left
            // to the default.
            if (e.IsRepeat || (modifiers & CommandModifiers) != 0)
                e.PreventDefault();
            else if (open)
            {
                e.PreventDefault();
                Close(items, highlighted);
            }
            return;
        }
        // Maps keys for a vertical, left-to-right list; any modifier, Control included, blocks
        // this.
        var intent = RovingFocus.GetFocusIntent(e.Key, Orientation.Vertical, Direction.Ltr, PageSize);
        if (intent != FocusIntent.None && (modifiers & (CommandModifiers | KeyModifiers.Control)) == 0)
        {
            e.PreventDefault();
            _typeAhead.Reset();
            if (open)
            {
                // Steps from the current highlight; -1 means no target and the highlight stays
                // where it is.
                var target = Navigate(items, intent, highlighted);
                if (target >= 0) SetHighlight(items.RowAt(target));
            }
            else if (!e.IsRepeat) Open(intent);
            return;
        }
        if (!TypeAhead.IsTypeAheadKey(e.Key, modifiers)) return;
        e.PreventDefault();
        // Disabled items keep a null label, so type-ahead cannot match them. The search starts
        // from the highlight when open and from -1 when closed.
        var labels = new string?[items.Count];
        for (var index = 0; index < items.Count; index++)
            if (CanSelect(items, index)) labels[index] = TextOf(items[index])?.Trim();
        var match = _typeAhead.HandleKey(e.Key, e.Timestamp, labels, open ? highlighted : -1);
        if (open)
        {
            if (match >= 0) SetHighlight(items.RowAt(match));
        }
        else
        {
            // keepSearch stops Open from resetting the prefix just typed.
            Open(keepSearch: true, highlight: match >= 0 ? items.RowAt(match) : null);
        }
    }

    private void Open(FocusIntent intent = FocusIntent.None, ItemRow? highlight = null, bool keepSearch = false)
    {
        // Does nothing when disabled, read-only or already open.
        if (!_enabled || ReadOnly || IsOpen) return;
        if (!keepSearch) _typeAhead.Reset();
        _openingIntent = intent;
        _highlight = highlight;
        _revealHighlight = true;
        _open.Set(true);
        Invalidate();
    }

    private void SetFormValue(object? value)
    {
        // The first selectable item equal to value wins; null or no match gives -1. Example: if
        // value equals only item 3 and item 3 is disabled, index stays -1 and the selection is
        // cleared.
        if (_selection.Source is not ItemView items) return;
        var index = -1;
        if (value is not null)
            for (var candidate = 0; candidate < items.Count; candidate++)
                if (Equals(items[candidate], value) && CanSelect(items, candidate)) { index = candidate; break; }
        if (index == CurrentSelectedIndex) return;
        // The model is written only when uncontrolled, but the callback runs either way.
        if (SelectedIndex is null) _selection.SelectedIndex = index;
        SelectedIndexChanged?.Invoke(index);
    }

    private void Close(ItemView? items = null, int index = -1)
    {
        // Repeated calls before the next Build are ignored.
        if (!IsOpen || _closeRequested) return;
        _closeRequested = true;
        _typeAhead.Reset();
        // The finally block clears open state and rebuilds even if SelectedIndexChanged throws.
        try
        {
            // With the default arguments, index -1 fails CanSelect, so the popup closes without a
            // commit.
            if (items is not null && CanSelect(items, index) && index != CurrentSelectedIndex)
            {
                if (SelectedIndex is null) _selection.SelectedIndex = index;
                SelectedIndexChanged?.Invoke(index);
            }
        }
        finally
        {
            _open.Set(false);
            Invalidate();
        }
    }

    private void SetHighlight(ItemRow row, bool reveal = true)
    {
        // Ignored while closing, and when the row is already highlighted, to avoid a needless
        // rebuild.
        if (_closeRequested || ReferenceEquals(_highlight, row)) return;
        _highlight = row;
        _revealHighlight = reveal;
        Invalidate();
    }

    /// <summary>
    /// Returns -1 when nothing is highlighted or the row is not in this view.
    /// </summary>
    private int HighlightedIndex(ItemView items) => _highlight is { } row ? items.IndexOf(row) : -1;
    private string OptionId(ItemRow row) =>
        _optionIds.GetValue(row, static _ => PrimitiveIds.Next("combobox-option"));
    /// <summary>
    /// Casting to uint checks 0 &lt;= index &lt; Count in one comparison: -1 becomes 4294967295,
    /// which is never below Count. Without a predicate, every in-range item is selectable.
    /// </summary>
    private bool CanSelect(ItemView items, int index) =>
        (uint)index < (uint)items.Count && (IsItemEnabled?.Invoke(items[index]) ?? true);
    private int Navigate(ItemView items, FocusIntent intent, int index) =>
        RovingFocus.Navigate(intent, index, items.Count, i => CanSelect(items, i), false, PageSize);

    private void SyncSelection(ItemView items, int index)
    {
        // Clamps out-of-range values to -1 and writes only when the value differs.
        var next = (uint)index < (uint)items.Count ? index : -1;
        if (CurrentSelectedIndex != next) _selection.SelectedIndex = next;
    }

    private protected override void OnItemsChanged(Action apply)
    {
        // Records the index before the items change, so the callback fires only when the change
        // moved an uncontrolled selection.
        var previous = CurrentSelectedIndex;
        apply();
        // A controlled index is re-applied against the new view.
        if (SelectedIndex is { } selected && _selection.Source is ItemView items) SyncSelection(items, selected);
        Invalidate();
        if (SelectedIndex is null && previous != CurrentSelectedIndex)
            SelectedIndexChanged?.Invoke(CurrentSelectedIndex);
    }

    private string? TextOf(object item)
    {
        // ItemText wins over everything, including node items.
        if (ItemText is not null) return ItemText(item);
        // Node items are flattened into their text content.
        if (item is not Node node) return item?.ToString();
        var result = new StringBuilder();
        AppendText(node, result);
        return result.ToString();
    }

    private static void AppendText(Node node, StringBuilder result)
    {
        // Text nodes end the walk; UI.Text and TextBlock add their own text and then go on into
        // any children, depth first.
        if (node is TextNode text)
        {
            result.Append(text.Text);
            return;
        }
        else if (node is UI.Text visionText) result.Append(visionText.Content);
        else if (node is TextBlock block) result.Append(block.Text);
        var children = node switch
        {
            ElementNode element => element.Children,
            Fragment fragment => fragment.Children,
            TextBlock block => block.Children,
            _ => null
        };
        if (children is not null)
            foreach (var child in children)
                AppendText(child, result);
    }

    protected override bool PropsEqual(Component other)
    {
        // Returns false for another type or when the base props differ.
        if (other is not ComboBox o || !base.PropsEqual(other)) return false;
        // Delegates are compared with their default equality, so a new lambda on each render
        // counts as a change.
        return EqualityComparer<int?>.Default.Equals(SelectedIndex, o.SelectedIndex) &&
               EqualityComparer<int>.Default.Equals(DefaultSelectedIndex, o.DefaultSelectedIndex) &&
               EqualityComparer<Action<int>?>.Default.Equals(SelectedIndexChanged, o.SelectedIndexChanged) &&
               EqualityComparer<bool?>.Default.Equals(IsDropDownOpen, o.IsDropDownOpen) &&
               EqualityComparer<bool>.Default.Equals(DefaultDropDownOpen, o.DefaultDropDownOpen) &&
               EqualityComparer<Action<bool>?>.Default.Equals(DropDownOpenChanged, o.DropDownOpenChanged) &&
               EqualityComparer<bool>.Default.Equals(IsEnabled, o.IsEnabled) &&
               EqualityComparer<string?>.Default.Equals(Name, o.Name) &&
               EqualityComparer<bool>.Default.Equals(Required, o.Required) &&
               EqualityComparer<string?>.Default.Equals(RequiredMessage, o.RequiredMessage) &&
               EqualityComparer<IReadOnlyList<FormValidator>?>.Default.Equals(Validators, o.Validators) &&
               EqualityComparer<IReadOnlyList<AsyncFormValidator>?>.Default.Equals(AsyncValidators, o.AsyncValidators) &&
               EqualityComparer<bool>.Default.Equals(Invalid, o.Invalid) &&
               EqualityComparer<string?>.Default.Equals(ValidationMessage, o.ValidationMessage) &&
               EqualityComparer<bool>.Default.Equals(Disabled, o.Disabled) &&
               EqualityComparer<bool>.Default.Equals(ReadOnly, o.ReadOnly) &&
               EqualityComparer<string?>.Default.Equals(Placeholder, o.Placeholder) &&
               EqualityComparer<Func<object, string?>?>.Default.Equals(ItemText, o.ItemText) &&
               EqualityComparer<Func<object, bool>?>.Default.Equals(IsItemEnabled, o.IsItemEnabled);
    }

    protected override void AdoptProps(Component other)
    {
        // Copies every public prop compared in PropsEqual; private fields such as selection,
        // highlight and open state are kept.
        base.AdoptProps(other);
        var o = (ComboBox)other;
        SelectedIndex = o.SelectedIndex;
        DefaultSelectedIndex = o.DefaultSelectedIndex;
        SelectedIndexChanged = o.SelectedIndexChanged;
        IsDropDownOpen = o.IsDropDownOpen;
        DefaultDropDownOpen = o.DefaultDropDownOpen;
        DropDownOpenChanged = o.DropDownOpenChanged;
        IsEnabled = o.IsEnabled;
        Name = o.Name;
        Required = o.Required;
        RequiredMessage = o.RequiredMessage;
        Validators = o.Validators;
        AsyncValidators = o.AsyncValidators;
        Invalid = o.Invalid;
        ValidationMessage = o.ValidationMessage;
        Disabled = o.Disabled;
        ReadOnly = o.ReadOnly;
        Placeholder = o.Placeholder;
        ItemText = o.ItemText;
        IsItemEnabled = o.IsItemEnabled;
    }
}
