/*
 * Turns one built-in element into a context-menu trigger and shows Items in a positioned popup.
 * Right-click, Ctrl+left-click, the ContextMenu key, Shift+F10 and a touch long press all go
 * through OpenAt. OpenAt stores a zero-size anchor rect at the chosen point and sets the shared
 * open state, which Build reads back through Sync. Long-press timers are guarded by a version
 * counter that CancelLongPress bumps. Closing, an empty child list and unmounting all cancel any
 * pending timer.
 */
using JalleDor.Controls.Primitives;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>Ready-made operation menu opened by pointer secondary button, context key, Shift+F10 or long press.</summary>
public sealed class ContextMenu : Control
{
    /// <summary>
    /// This is the root level, built once from the same open state and content ref the popup uses.
    /// It is provided to the items and handles keys pressed on the content.
    /// </summary>
    private readonly MenuLevel _level;
    private readonly ControllableState<bool> _open = new();
    private readonly Ref<Element> _content = new();
    private readonly Ref<Element> _targetRef = new();
    private readonly string _contentId = PrimitiveIds.Next("context-menu");
    /// <summary>
    /// Holds the zero-size rect at the last open point. The anchor's VirtualRect lambda reads it
    /// each time it is called.
    /// </summary>
    private Rect _anchorRect;
    private IDisposable? _longPress;
    /// <summary>
    /// Bumped on every schedule and every cancel. A timer callback opens the menu only if the value
    /// it captured is still current.
    /// </summary>
    private int _longPressVersion;
    private Point _pressPosition;

    public NodeList? Children { get; set; }
    public NodeList? Items { get; set; }
    public bool? IsOpen { get; set; }
    public bool DefaultIsOpen { get; set; }
    public Action<bool>? IsOpenChanged { get; set; }
    /// <summary>Pointer movement tolerance before a long press is cancelled.</summary>
    public float LongPressTolerance { get; set; } = 8;
    /// <summary>Long-press delay in milliseconds.</summary>
    public int LongPressDelay { get; set; } = 500;
    public int ZOrder { get; set; }

    public ContextMenu()
    {
        _level = new MenuLevel(null, _open, _content, 0);
    }

    protected override string? GlobalStyleSheet => """
@layer aw-controls-defaults {
  :where(.aw-menu) {
    display: flex;
    flex-direction: row;
    align-items: center;
    gap: 2px;
    min-width: 0;
  }
  :where(.aw-menu-item) {
    display: flex;
    flex: 0 0 auto;
    align-items: center;
    gap: 8px;
    box-sizing: border-box;
    min-height: 28px;
    padding: 4px 8px;
    border: 0;
    border-radius: var(--aw-radius, 6px);
    background-color: transparent;
    color: inherit;
    white-space: nowrap;
  }
  :where(.aw-menu-item:enabled:hover,
         .aw-menu-item:enabled:focus,
         .aw-menu-item[data-state="open"]) {
    background-color: var(--aw-control-hover, #edf1f5);
  }
  :where(.aw-menu-item:disabled) { opacity: 0.55; }
  :where(.aw-menu-item > [part="indicator"][data-indicator="check"]) {
    display: block;
    width: 9px;
    height: 5px;
    flex: none;
    margin-bottom: 3px;
    border-left: 1.5px solid currentColor;
    border-bottom: 1.5px solid currentColor;
    transform: rotate(-45deg);
  }
  :where(.aw-menu-item > [part="indicator"][data-indicator="chevron"]) {
    display: block;
    width: 5px;
    height: 5px;
    flex: none;
    margin-left: auto;
    border-top: 1px solid currentColor;
    border-right: 1px solid currentColor;
    transform: rotate(45deg);
  }
  :where(.aw-menu-item > [part="gesture"]) {
    margin-left: auto;
    padding-left: 16px;
    color: var(--aw-text-muted, #6b7280);
    font-size: 12px;
  }
  :where(.aw-menu-content) {
    display: flex;
    flex-direction: column;
    box-sizing: border-box;
    width: max-content;
    min-width: min(160px, var(--aw-popper-available-width, calc(100vw - 16px)));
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
  :where(.aw-menu-content[data-state="closed"],
         [data-aw-popper-content-wrapper]:has(> .aw-menu-content[data-state="closed"])) {
    pointer-events: none;
  }
  :where(.aw-menu-content .aw-menu-item) {
    display: flex;
    flex: 0 0 auto;
    width: 100%;
    box-sizing: border-box;
    justify-content: flex-start;
  }
  :where(.aw-menu-content [part="indicator"][data-indicator="chevron"]) { margin-left: auto; }
}
""";

    protected override Node Build()
    {
        // With no children, any pending long press is cancelled and nothing renders, not even the
        // menu.
        if (Children is null || Children.Count <= 0) { Reset(); return new Fragment(); }
        var child = Slot.SingleChild(Children);
        // Because && binds tighter than ||, this throws when the count is not one. It also throws
        // when the child is neither one of the listed types (subclasses allowed) nor exactly
        // Input, so a null child throws too.
        if (Children.Count != 1 || child is not (UI.Button or Div or Span or UI.Text or Image) && child?.GetType() != typeof(Input))
            throw new InvalidOperationException("ContextMenu requires a single built-in button, input, div, span, text or img as its child.");
        // Reads the open flag through the same state that OpenAt and Close set.
        var open = _open.Sync(IsOpen, DefaultIsOpen, IsOpenChanged);
        // The handlers, class and ref are merged with the child. The ref lets the dismiss and
        // focus code test against the trigger element.
        var trigger = (ElementNode)Slot.Merge(new Div
        {
            Class = "aw-context-menu-target",
            Ref = _targetRef,
            OnPointerDown = OnTargetPointerDown,
            OnPointerUp = OnTargetPointerUp,
            OnPointerMove = OnTargetPointerMove,
            OnPointerCancel = _ => CancelLongPress(),
            OnKeyDown = OnTargetKeyDown,
        }, child);
        trigger.Attributes["aria-haspopup"] = "menu";
        trigger.Attributes["aria-expanded"] = PartProps.Bool(open);
        // aria-controls is set only while open, the same condition the PresenceGate below receives
        // as Present.
        if (open) trigger.Attributes["aria-controls"] = _contentId;
        // Because VirtualRect is a lambda, each read sees the latest point stored by OpenAt rather
        // than the trigger's box.
        var anchor = new PopperAnchor
        {
            AsChild = true,
            VirtualRect = () => _anchorRect,
            Children = [trigger],
        };
        return new Popper { Children = [anchor, BuildSurface(open)] };
    }

    private Node BuildSurface(bool open)
    {
        var level = _level;
        return new PresenceGate
        {
            Present = open,
            Children = [new Portal { ZOrder = ZOrder, Children = [BuildScope(BuildLayer(level, open), open, level)] }],
        };

        DismissableLayer BuildLayer(MenuLevel level, bool active) => new()
        {
            Active = active,
            OnInteractOutside = e =>
            {
                // A press whose target lies inside the trigger gets PreventDefault, so it is not
                // handled as an outside interaction.
                if (_targetRef.Current?.IsInclusiveAncestorOf(e.Target) == true) e.PreventDefault();
            },
            OnDismiss = _ => { if (active) Close(); },
            Children = [new PopperContent
            {
                // Uses the shared id, so it matches the trigger's aria-controls.
                Id = _contentId,
                Role = Role.Menu,
                TabIndex = -1,
                Ref = _content,
                Class = "aw-menu-content",
                Side = Side.Bottom,
                Align = PopperAlign.Start,
                SideOffset = 0,
                CollisionPadding = 8,
                Attributes = new AttributeDictionary
                {
                    ["part"] = "content",
                    ["data-state"] = PartProps.OpenState(active),
                    ["aria-hidden"] = active ? null : "true",
                    ["aria-label"] = AriaLabel ?? Attributes?["aria-label"],
                    ["onkeydown"] = new Action<KeyEvent>(e => level.HandleKeyDown(e, null)),
                },
                Children =
                [
                    Component.Provide(level, new Fragment(Items ?? [])),
                ],
            }],
        };
    }

    /// <summary>
    /// Both default autofocus steps are replaced. Mounting focuses the first item, and unmounting
    /// returns focus to the trigger.
    /// </summary>
    private Node BuildScope(DismissableLayer layer, bool open, MenuLevel level) => new FocusScope
    {
        Active = open,
        OnMountAutoFocus = e =>
        {
            e.PreventDefault();
            if (!open) return;
            // The origin is Keyboard only if the last interaction came from the keyboard;
            // otherwise it is Pointer.
            level.FocusFirst(Root?.FocusManager.LastInteractionWasKeyboard == true ? FocusOrigin.Keyboard : FocusOrigin.Pointer);
        },
        OnUnmountAutoFocus = e =>
        {
            e.PreventDefault();
            var focus = Root?.FocusManager;
            if (focus is null) return;
            var focused = focus.FocusedElement;
            // Focus that has already moved outside the popup is left alone. Focus inside the
            // popup, or no focus at all, is returned to the trigger.
            if (focused is not null && !e.Container.IsInclusiveAncestorOf(focused)) return;
            var target = _targetRef.Current;
            // Focus returns to the trigger only if it is visible and focusable, and it does so
            // without scrolling.
            if (target is not null && target.IsVisible && target.IsFocusable)
                target.Focus(new FocusOptions { Origin = FocusOrigin.Pointer, PreventScroll = true });
        },
        Children = [layer],
    };

    private void OnTargetPointerDown(PointerEvent e)
    {
        // Ignores events that were already prevented and presses on a disabled or non-element
        // target.
        if (e.DefaultPrevented || e.CurrentTarget is not (Element { IsDisabled: false })) return;
        // A right button, or a left button with Control held, opens the menu at once at the
        // pointer.
        if (e.Button == PointerButtons.Right || (e.Button == PointerButtons.Left && (e.Modifiers & KeyModifiers.Control) != 0))
        {
            e.PreventDefault();
            OpenAt(e.Position);
        }
        else if (e.PointerType == PointerType.Touch && e.Button == PointerButtons.Left)
        {
            // The press point is kept for the movement check and as the place the menu opens after
            // the delay.
            _pressPosition = e.Position;
            // Without a root or clock, no timer is scheduled and a touch press never opens the
            // menu.
            if (Root?.Clock is { } clock)
            {
                var version = ++_longPressVersion;
                // The delay is clamped to at least 1 ms, so a LongPressDelay of 0 or less becomes
                // 1.
                _longPress = clock.Schedule(TimeSpan.FromMilliseconds(Math.Max(1, LongPressDelay)), () =>
                {
                    // A later press or a cancel has bumped the version, so a stale callback
                    // returns without opening.
                    if (version != _longPressVersion) return;
                    _longPress = null;
                    OpenAt(_pressPosition);
                });
            }
        }
    }

    private void OnTargetPointerUp(PointerEvent e)
    {
        // Lifting a touch before the delay ends cancels the pending open.
        if (e.PointerType == PointerType.Touch) CancelLongPress();
    }

    private void OnTargetPointerMove(PointerEvent e)
    {
        if (e.PointerType != PointerType.Touch) return;
        var dx = e.Position.X - _pressPosition.X;
        var dy = e.Position.Y - _pressPosition.Y;
        // Compares squared distances. With tolerance 8 the limit is 64, so a move of (6, 6) gives
        // 72 and cancels, while a move of (5, 5) gives 50 and keeps the press.
        if (dx * dx + dy * dy > LongPressTolerance * LongPressTolerance) CancelLongPress();
    }

    private void OnTargetKeyDown(KeyEvent e)
    {
        if (e.DefaultPrevented || e.CurrentTarget is not Element { IsDisabled: false } target) return;
        // Passes only for the ContextMenu key or for F10 with the Shift bit set; other modifiers
        // added to Shift+F10 do not block it.
        if (e.Key != "ContextMenu" && (e.Key != "F10" || (e.Modifiers & KeyModifiers.Shift) == 0)) return;
        e.PreventDefault();
        var rect = target.GetBoundingClientRect();
        // Opens at the trigger's bottom-left corner; for example, X 10, Y 20, height 30 gives the
        // point (10, 50).
        OpenAt(new Point(rect.X, rect.Y + rect.Height));
    }

    private void OpenAt(Point position)
    {
        // The anchor is stored before the open state changes, so anything reacting to that change
        // reads the new point.
        _anchorRect = new Rect(position.X, position.Y, 0, 0);
        _open.Set(true);
    }

    private void Close()
    {
        // The pending long press is cancelled first so it cannot reopen the menu after it closes.
        CancelLongPress();
        _open.Set(false);
    }

    private void CancelLongPress()
    {
        // The version bump invalidates a queued callback whatever Dispose does.
        _longPressVersion++;
        _longPress?.Dispose();
        _longPress = null;
    }

    private void Reset()
    {
        CancelLongPress();
    }

    /// <summary>
    /// Keeps a pending timer from opening the menu after the component is unmounted.
    /// </summary>
    protected override void OnUnmount() => Reset();

    /// <summary>
    /// Only the public props are compared. The open state, anchor and timer stay on the instance.
    /// </summary>
    protected override bool PropsEqual(Component other) => other is ContextMenu typed
        && base.PropsEqual(other)
        && EqualityComparer<NodeList?>.Default.Equals(Children, typed.Children)
        && EqualityComparer<NodeList?>.Default.Equals(Items, typed.Items)
        && EqualityComparer<bool?>.Default.Equals(IsOpen, typed.IsOpen)
        && EqualityComparer<bool>.Default.Equals(DefaultIsOpen, typed.DefaultIsOpen)
        && EqualityComparer<Action<bool>?>.Default.Equals(IsOpenChanged, typed.IsOpenChanged)
        && EqualityComparer<float>.Default.Equals(LongPressTolerance, typed.LongPressTolerance)
        && EqualityComparer<int>.Default.Equals(LongPressDelay, typed.LongPressDelay)
        && EqualityComparer<int>.Default.Equals(ZOrder, typed.ZOrder);

    /// <summary>
    /// Copies the incoming props, while this instance keeps its private open state, anchor and
    /// timer.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var next = (ContextMenu)other;
        Children = next.Children;
        Items = next.Items;
        IsOpen = next.IsOpen;
        DefaultIsOpen = next.DefaultIsOpen;
        IsOpenChanged = next.IsOpenChanged;
        LongPressTolerance = next.LongPressTolerance;
        LongPressDelay = next.LongPressDelay;
        ZOrder = next.ZOrder;
    }
}
