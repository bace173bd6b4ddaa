/*
 * Renders a button that opens and closes a popup menu. The menu is anchored to the button through
 * Popper, rendered in a Portal, and wrapped in a FocusScope and a DismissableLayer. The open flag
 * lives in a controllable state that is re-synced from IsOpen, DefaultIsOpen and IsOpenChanged on
 * every build. Each closed-to-open edge creates a new MenuSession, and handlers captured for that
 * session ignore events once a newer session replaces it. Clicking the trigger toggles the menu,
 * arrow keys open it at the first or last item, and inside the menu arrows rove focus, printable
 * keys run type-ahead, and Tab leaves past the trigger. Items read this instance back and call
 * CanInvokeItem and Close.
 */
using System;
using System.Collections.Generic;
using JalleDor.UI;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Controls.Primitives;

namespace JalleDor.Controls;

/// <summary>
/// A menu trigger and focus-scoped popup menu. MenuFlyout owns per-open session state internally.
/// </summary>
public sealed class MenuFlyout : ContentControl
{
    protected override string GlobalStyleSheet => @"@layer aw-controls-defaults {
  :where(.aw-menu-flyout) { display: inline-block; }
  :where(.aw-menu-flyout-content) {
    display: flex;
    flex-direction: column;
    box-sizing: border-box;
    width: max-content;
    min-width: min(128px, var(--aw-popper-available-width, calc(100vw - 16px)));
    max-width: var(--aw-popper-available-width, calc(100vw - 16px));
    max-height: var(--aw-popper-available-height, calc(100vh - 16px));
    overflow: auto;
    overscroll-behavior: contain;
    padding: 4px;
    border: 1px solid var(--aw-border, #c8ced6);
    border-radius: var(--aw-radius, 6px);
    background-color: var(--aw-surface, #ffffff);
    color: var(--aw-text, #1f2328);
    z-index: var(--aw-z-popup, 50);
  }
  :where(.aw-menu-flyout-content[data-state=""closed""],
         [data-aw-popper-content-wrapper]:has(> .aw-menu-flyout-content[data-state=""closed""])) {
    pointer-events: none;
  }
  :where(.aw-menu-flyout-item) {
    display: flex;
    flex: 0 0 auto;
    align-items: center;
    justify-content: flex-start;
    box-sizing: border-box;
    min-height: 28px;
    padding: 4px 8px;
    border: 0;
    border-radius: var(--aw-radius, 6px);
    background-color: transparent;
    color: inherit;
  }
  :where(.aw-menu-flyout-item:enabled:hover, .aw-menu-flyout-item:enabled:focus) {
    background-color: var(--aw-control-hover, #edf1f5);
  }
  :where(.aw-menu-flyout-item:disabled) { opacity: 0.55; }
  :where(.aw-drop-down-button-trigger) { display: inline-flex; align-items: center; gap: 8px; }
  :where(.aw-drop-down-button-trigger > [part=""indicator""]) {
    width: 6px;
    height: 6px;
    flex: none;
    margin-bottom: 3px;
    border-right: 1px solid currentColor;
    border-bottom: 1px solid currentColor;
    transform: rotate(45deg);
  }
}";

    /// <summary>
    /// Holds the open flag, either controlled through IsOpen or uncontrolled starting from
    /// DefaultIsOpen.
    /// </summary>
    private readonly ControllableState<bool> _open = new();
    private readonly Ref<Element> _trigger = new();
    private readonly Ref<Element> _panel = new();
    /// <summary>
    /// Generated once per instance, so aria-controls and aria-labelledby point at the same ids
    /// across rebuilds.
    /// </summary>
    private readonly string _triggerId = PrimitiveIds.Next("menu-trigger");
    private readonly string _menuId = PrimitiveIds.Next("menu-content");
    /// <summary>
    /// Effective open state from the previous build, used to detect the closed-to-open edge.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// Set by Open just before the state change and reset by the next build. The session created
    /// there uses it to focus the last item (ArrowUp) instead of the first.
    /// </summary>
    private bool _openAtEnd;
    /// <summary>
    /// Not cleared on close, so the surface can still be built while PresenceGate receives Present
    /// = false. Handlers compare their captured session with this field by reference.
    /// </summary>
    private MenuSession? _session;
    /// <summary>
    /// True only while MoveTabFromTrigger moves focus, so that focus move is not handled as an
    /// outside interaction.
    /// </summary>
    private bool _movingTab;

    public object? Trigger { get; set; }
    public ClassValue TriggerClass { get; set; }
    public string? TriggerAriaLabel { get; set; }
    public string? MenuAriaLabel { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool? IsOpen { get; set; }
    public bool DefaultIsOpen { get; set; }
    public Action<bool>? IsOpenChanged { get; set; }
    public Placement Placement { get; set; } = Placement.BottomStart;
    public float SideOffset { get; set; } = 4f;
    /// <summary>
    /// Items and Close act only when this holds: the control is mounted, enabled, and the stored
    /// state is open.
    /// </summary>
    internal bool CanInvokeItem => IsMounted && IsEnabled && _open.Value;

    protected override Node BuildTemplate()
    {
        var open = _open.Sync(IsOpen, DefaultIsOpen, IsOpenChanged);
        // ANDed with IsEnabled so a disabled control never renders open, even when the stored
        // state is true.
        var isOpen = open && IsEnabled;
        // A new session starts only on the transition. If the menu is open on two builds in a row,
        // it keeps one session and its type-ahead buffer.
        if (isOpen && !_wasOpen)
            _session = new MenuSession(_openAtEnd);
        _openAtEnd = false;
        _wasOpen = isOpen;
        UseEffect(() =>
        {
            // Writes false back when the control is disabled while the stored state is still open,
            // so the state matches what is rendered.
            if (!IsEnabled && _open.Value) _open.Set(false);
            return null;
        }, IsEnabled, open);

        var state = PartProps.OpenState(isOpen);
        var trigger = PartProps.Apply(new UI.Button
        {
            Class = "aw-button aw-menu-flyout-trigger",
            Id = _triggerId,
            Ref = _trigger,
            Disabled = !IsEnabled,
            AriaLabel = TriggerAriaLabel ?? AriaLabel,
            OnClick = OnTriggerClick,
            OnKeyDown = OnTriggerKeyDown,
            Children = [ContentControl.Present(Trigger ?? "Open menu")],
        }, TriggerClass, default, null)!;
        trigger.Attributes["part"] = "trigger";
        trigger.Attributes["type"] = "button";
        trigger.Attributes["aria-haspopup"] = "menu";
        trigger.Attributes["aria-expanded"] = PartProps.Bool(isOpen);
        trigger.Attributes["aria-disabled"] = IsEnabled ? null : "true";
        // References the menu id only while the menu is open.
        trigger.Attributes["aria-controls"] = isOpen ? _menuId : null;
        trigger.Attributes["data-state"] = state;

        var flyout = Apply(new Div(), "aw-menu-flyout")!;
        flyout.AriaLabel = null;
        flyout.Attributes["data-state"] = state;
        flyout.Children.Add(new Popper
        {
            Children =
            [
                new PopperAnchor { AsChild = true, Children = [trigger] },
                new PresenceGate { Present = isOpen, Children = _session is not { } session ? [] :
                [
                    new Portal { Children = [BuildSurface(isOpen, session)] },
                ] },
            ],
        });
        return flyout;
    }

    /// <summary>
    /// The session is passed in so the key and focus handlers built here stay bound to the open
    /// cycle that created them.
    /// </summary>
    private Node BuildSurface(bool open, MenuSession session)
    {
        var panel = new PopperContent
        {
            Id = _menuId,
            Role = Role.Menu,
            TabIndex = -1,
            Ref = _panel,
            Class = "aw-menu-flyout-content",
            Side = Placement.Side,
            Align = Placement.Align,
            SideOffset = SideOffset,
            CollisionPadding = 8f,
            Attributes = new()
            {
                ["part"] = "content",
                ["data-state"] = PartProps.OpenState(open),
                ["aria-hidden"] = open ? null : "true",
                ["aria-label"] = MenuAriaLabel,
                ["aria-labelledby"] = MenuAriaLabel is null ? _triggerId : null,
                ["onkeydown"] = new Action<KeyEvent>(e => OnMenuKeyDown(e, session)),
            },
            Children = [Component.Provide(this, new Fragment(BuildContent()))],
        };
        return new FocusScope
        {
            Active = open,
            OnMountAutoFocus = e =>
            {
                // Default mount autofocus is replaced by focusing an edge item, but only if this
                // session is still current and open. A pointer-opened menu gets Programmatic
                // origin.
                e.PreventDefault();
                if (CanInvokeItem && ReferenceEquals(_session, session))
                {
                    var origin = Root?.FocusManager.LastInteractionWasKeyboard == true
                        ? FocusOrigin.Keyboard : FocusOrigin.Programmatic;
                    FocusEdge(e.Container, session.OpenAtEnd, origin);
                }
            },
            OnUnmountAutoFocus = e =>
            {
                e.PreventDefault();
                // Focus returns to the trigger only on a real close of the current session while
                // enabled. It is skipped when Tab or focus-outside set SkipRestore.
                if (!IsMounted || CanInvokeItem || !IsEnabled || session.SkipRestore || !ReferenceEquals(_session, session)) return;
                if (Root is not { } root) return;
                var focused = root.FocusManager.FocusedElement;
                // Focus is pulled back only if it was lost or is still inside the closing
                // container. If the user already moved focus elsewhere, it stays there.
                if (focused is null || e.Container.IsInclusiveAncestorOf(focused))
                    TryFocus(_trigger.Current, FocusOrigin.Programmatic, preventScroll: true);
            },
            Children =
            [
                new DismissableLayer
                {
                    Active = open,
                    OnInteractOutside = e =>
                    {
                        // Dismissal is blocked in four cases: the menu cannot act, a Tab move is
                        // in progress, the target is inside the trigger (whose click handler
                        // toggles itself), or the focus change came from a pointer.
                        if (!CanInvokeItem || _movingTab
                            || _trigger.Current is { } trigger && trigger.IsInclusiveAncestorOf(e.Target)
                            || e.OriginalEvent is FocusChangedEventArgs { Origin: FocusOrigin.Pointer })
                            e.PreventDefault();
                    },
                    OnDismiss = reason => Close(reason == DismissReason.FocusOutside),
                    Children = [panel],
                },
            ],
        };
    }

    private void OnTriggerClick(PointerEvent e)
    {
        // Ignored when already handled or disabled, or when the clicked target is missing or
        // disabled.
        if (e.DefaultPrevented || !IsEnabled || e.CurrentTarget is not { IsDisabled: false }) return;
        if (_open.Value) Close();
        else Open(false);
    }

    private void OnTriggerKeyDown(KeyEvent e)
    {
        // Only unmodified ArrowDown and ArrowUp are handled. ArrowUp targets the last item.
        if (e.DefaultPrevented || e.Modifiers != default || !IsEnabled) return;
        if (e.Key is not ("ArrowDown" or "ArrowUp")) return;
        e.PreventDefault();
        var atEnd = e.Key == "ArrowUp";
        if (!_open.Value)
        {
            Open(atEnd);
            return;
        }
        // When already open, the key moves focus into the visible panel at the chosen edge instead
        // of reopening.
        if (_panel.Current is { IsVisible: true } panel)
            FocusEdge(panel, atEnd, FocusOrigin.Keyboard);
    }

    private void Open(bool atEnd)
    {
        // Must be set before the state change, because the build that follows reads it when
        // creating the session.
        _openAtEnd = atEnd;
        _open.Set(true);
    }

    internal void Close(bool skipRestore = false)
    {
        // Does nothing when already closed, unmounted or disabled. Otherwise the current session
        // records SkipRestore before the state flips, so unmount autofocus sees it.
        if (!CanInvokeItem) return;
        if (_session is { } session) session.SkipRestore = skipRestore;
        _open.Set(false);
    }

    private void OnMenuKeyDown(KeyEvent e, MenuSession session)
    {
        // Events from a stale session or after close are ignored.
        if (e.DefaultPrevented || !CanInvokeItem || !ReferenceEquals(_session, session) || _panel.Current is not { } panel) return;
        // Only Shift may accompany Tab, and it reverses the direction.
        if (e.Key == "Tab" && (e.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) == 0)
        {
            e.PreventDefault();
            // Focus moves out first, then the menu closes with skipRestore so unmount does not
            // pull focus back to the trigger.
            MoveTabFromTrigger(forward: (e.Modifiers & KeyModifiers.Shift) == 0);
            Close(skipRestore: true);
            return;
        }
        var intent = RovingFocus.GetFocusIntent(e.Key, Orientation.Vertical, Direction.Ltr);
        var move = intent != default && e.Modifiers == default;
        // Space counts as type-ahead only while a search is in progress. Otherwise it is left to
        // the focused item's button activation.
        var search = e.Key is { } key && TypeAhead.IsTypeAheadKey(key, e.Modifiers)
            && (key != " " || session.Search.IsTypingAhead(e.Timestamp));
        if (!move && !search) return;

        var items = VisibleItems(panel);
        var focused = Root?.FocusManager.FocusedElement;
        // Is -1 when focus is on the panel itself or on something that is not an item.
        var current = focused is null ? -1 : items.IndexOf(focused);
        int next;
        if (move)
        {
            e.PreventDefault();
            session.Search.Reset();
            // Arrow moves clear the type-ahead buffer and wrap around, skipping items that cannot
            // take focus.
            next = RovingFocus.Navigate(intent, current, items.Count, i => items[i].IsFocusable, loop: true);
        }
        else
        {
            next = session.Search.HandleKey(e.Key!, e.Timestamp, items.ConvertAll(item =>
                (item.GetAttribute("data-menu-text-value") ?? item.GetAttribute("aria-label") ?? item.TextContent).Trim()),
                currentIndex: current, isEnabled: i => items[i].IsFocusable);
            // Default is prevented on a match, and also for Space, which mid-search must not
            // activate the item.
            if (next >= 0 || e.Key == " ") e.PreventDefault();
        }
        if (next >= 0) TryFocus(items[next], FocusOrigin.Keyboard);
    }

    private void MoveTabFromTrigger(bool forward)
    {
        if (Root is not { } root || _trigger.Current is not { } trigger) return;
        var tabOrder = root.FocusManager.GetTabOrder();
        // The popup is removed before this synchronous Tab default action can observe
        // layout, so step around it in document order and move focus directly.
        var start = -1;
        // Finds the trigger's position in tab order. If the trigger is absent, start stays -1 and
        // focus falls through to the trigger.
        for (var i = 0; i < tabOrder.Count; i++) if (ReferenceEquals(tabOrder[i], trigger)) { start = i; break; }
        _movingTab = true;
        try
        {
            if (start >= 0)
                for (var i = 1; i < tabOrder.Count; i++)
                {
                    // The index wraps in both directions. For example, with Count 5, start 0 and
                    // backward at i = 1: (0 - 1 + 5) % 5 = 4.
                    var candidate = tabOrder[(start + (forward ? i : -i) + tabOrder.Count) % tabOrder.Count];
                    // Skips anything inside the panel and anything pointer-blocked.
                    if (_panel.Current?.IsInclusiveAncestorOf(candidate) == true || root.IsPointerBlocked(candidate)) continue;
                    if (TryFocus(candidate, FocusOrigin.Keyboard)) return;
                }
            // No element outside the inert popup was focusable; focus still leaves
            // the menu rather than behaving like a trap with nowhere to go.
            TryFocus(trigger, FocusOrigin.Keyboard, preventScroll: true);
        }
        finally { _movingTab = false; }
    }

    /// <summary>
    /// Tries items from the first or last edge, and the first one that accepts focus wins. If none
    /// does, the panel itself (TabIndex -1) is focused.
    /// </summary>
    private static void FocusEdge(Element panel, bool last, FocusOrigin origin)
    {
        var items = VisibleItems(panel);
        for (var i = 0; i < items.Count; i++)
            if (TryFocus(items[last ? items.Count - 1 - i : i], origin)) return;
        TryFocus(panel, origin, preventScroll: true);
    }

    /// <summary>
    /// Calls Focus only on visible, focusable elements and returns whether it succeeded.
    /// </summary>
    private static bool TryFocus(Element? element, FocusOrigin origin, bool preventScroll = false) =>
        element is { IsVisible: true, IsFocusable: true }
        && element.Focus(new FocusOptions { Origin = origin, PreventScroll = preventScroll });

    /// <summary>
    /// Collects visible menu items in document order. It does not descend into nested role=menu
    /// subtrees or into menu items themselves.
    /// </summary>
    private static List<Element> VisibleItems(Element panel)
    {
        var items = new List<Element>();
        void Walk(Element parent)
        {
            foreach (var child in parent.ElementChildren)
            {
                if (child.Role == Role.Menu)
                    continue;
                if (child.Role == Role.MenuItem)
                {
                    if (child.IsVisible)
                        items.Add(child);
                    continue;
                }
                Walk(child);
            }
        }
        Walk(panel);
        return items;
    }

    /// <summary>
    /// State scoped to one open cycle: the edge to focus first, the type-ahead buffer, and whether
    /// focus restore is skipped.
    /// </summary>
    private sealed class MenuSession(bool openAtEnd)
    {
        public readonly bool OpenAtEnd = openAtEnd;
        public readonly TypeAhead Search = new();
        public bool SkipRestore;
    }

    /// <summary>
    /// Equal only when the base props and every public property here match by default equality.
    /// </summary>
    protected override bool PropsEqual(Component other) =>
        other is MenuFlyout m &&
        base.PropsEqual(other) &&
        EqualityComparer<object?>.Default.Equals(Trigger, m.Trigger) &&
        EqualityComparer<ClassValue>.Default.Equals(TriggerClass, m.TriggerClass) &&
        EqualityComparer<string?>.Default.Equals(TriggerAriaLabel, m.TriggerAriaLabel) &&
        EqualityComparer<string?>.Default.Equals(MenuAriaLabel, m.MenuAriaLabel) &&
        EqualityComparer<bool>.Default.Equals(IsEnabled, m.IsEnabled) &&
        EqualityComparer<bool?>.Default.Equals(IsOpen, m.IsOpen) &&
        EqualityComparer<bool>.Default.Equals(DefaultIsOpen, m.DefaultIsOpen) &&
        EqualityComparer<Action<bool>?>.Default.Equals(IsOpenChanged, m.IsOpenChanged) &&
        EqualityComparer<Placement>.Default.Equals(Placement, m.Placement) &&
        EqualityComparer<float>.Default.Equals(SideOffset, m.SideOffset);

    /// <summary>
    /// Copies the same set of properties that PropsEqual compares.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var m = (MenuFlyout)other;
        Trigger = m.Trigger;
        TriggerClass = m.TriggerClass;
        TriggerAriaLabel = m.TriggerAriaLabel;
        MenuAriaLabel = m.MenuAriaLabel;
        IsEnabled = m.IsEnabled;
        IsOpen = m.IsOpen;
        DefaultIsOpen = m.DefaultIsOpen;
        IsOpenChanged = m.IsOpenChanged;
        Placement = m.Placement;
        SideOffset = m.SideOffset;
    }
}
