/*
 * A menu entry that renders a button trigger and, when it has children, a submenu surface in a
 * portal, placed below the trigger or beside it. Open state lives in `_open`, which is synced with
 * the `IsSubMenuOpen` props; clicks, keys and a delayed mouse hover call `OpenSubMenu` and
 * `CloseSubMenu`, which also tell a menu bar context when the item sits at the root level. Each
 * opening gets a `SubMenuSession` that records whether focus should land on the last item and
 * whether focus restore should be skipped. The focus callbacks compare the current session to
 * ignore stale closings. Hover timers are cancelled through a version counter, and leaving the
 * trigger toward a side submenu starts a pointer grace region on the parent level.
 */
using System;
using JalleDor.Controls.Primitives;
using JalleDor.Css.Values;
using JalleDor.Platform;
using JalleDor.UI;
using System.Windows.Input;

namespace JalleDor.Controls;

/// <summary>One node in the menu hierarchy.  Without children this is a command or selectable
/// item; with children it owns a nested popper-layer submenu.</summary>
public sealed class MenuItem : Control
{
    /// <summary>
    /// Reconciled with `IsSubMenuOpen`, `DefaultIsSubMenuOpen` and `IsSubMenuOpenChanged` in
    /// `Build`. It is also handed to the child `MenuLevel` and used as the grace owner.
    /// </summary>
    private readonly ControllableState<bool> _open = new();
    /// <summary>
    /// Used only when the caller supplies no `Ref`; `TriggerElement` reads `Ref` first.
    /// </summary>
    private readonly Ref<Element> _trigger = new();
    private readonly Ref<Element> _content = new();
    private readonly string _triggerId = PrimitiveIds.Next("menu-item-trigger");
    private readonly string _contentId = PrimitiveIds.Next("menu-item-content");
    /// <summary>
    /// The mouse must rest on the focused trigger this long before the submenu opens.
    /// </summary>
    private static readonly TimeSpan s_hoverDelay = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Set only for items on a level without a parent inside a menu bar context. It switches the
    /// tab index and arrow key handling.
    /// </summary>
    private MenuBarContext? _bar;
    private MenuLevel? _level;
    private SubMenuSession? _session;
    private IDisposable? _hoverTimer;
    /// <summary>
    /// Bumped by `CancelHover`, so a scheduled callback holding an older value returns without
    /// acting.
    /// </summary>
    private int _hoverVersion;
    private bool _hoverStarted;
    /// <summary>
    /// Effective open state of the previous render, used to detect a closed-to-open transition.
    /// </summary>
    private bool _wasOpen;
    /// <summary>
    /// Read by the next `Build`, which copies it into a new session and then resets it.
    /// </summary>
    private bool _openAtEnd;
    /// <summary>
    /// True for click and keyboard opens, false for hover opens, so a hover-opened submenu leaves
    /// focus on the trigger.
    /// </summary>
    private bool _focusOnOpen;
    private FocusOrigin _revealOrigin;
    /// <summary>
    /// Last side reported by placement; grace tracking starts only when it is `Left` or `Right`.
    /// </summary>
    private Side? _lastSide;

    public object? Header { get; set; }
    public Func<object, Node>? HeaderTemplate { get; set; }
    public NodeList? Children { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool? IsChecked { get; set; }
    public Action<bool>? IsCheckedChanged { get; set; }
    public bool IsRadio { get; set; }
    public Action<PointerEvent>? OnClick { get; set; }
    public ICommand? Command { get; set; }
    public object? CommandParameter { get; set; }
    public string? InputGesture { get; set; }
    public bool? IsSubMenuOpen { get; set; }
    public bool DefaultIsSubMenuOpen { get; set; }
    public Action<bool>? IsSubMenuOpenChanged { get; set; }
    public string? TextValue { get; set; }

    internal int Index { get; set; }
    internal bool HasSubMenu => Children is { Count: > 0 };
    /// <summary>
    /// False for a disabled item or a command whose `CanExecute` is false, which blocks opening,
    /// clicking and hover.
    /// </summary>
    internal bool CanActivate => IsEnabled && (Command?.CanExecute(CommandParameter) ?? true);
    internal Element? TriggerElement => Ref?.Current ?? _trigger.Current;
    internal bool OwnsTrigger(Element element) => TriggerElement is { } trigger && trigger.IsInclusiveAncestorOf(element);

    /// <summary>
    /// Returns false without focusing when the trigger is missing, hidden or not focusable.
    /// </summary>
    internal bool FocusTrigger(FocusOrigin origin) =>
        TriggerElement is { } trigger && trigger.IsVisible && trigger.IsFocusable &&
        trigger.Focus(new FocusOptions { Origin = origin, PreventScroll = true });

    /// <summary>
    /// Records intent and origin for the focus scope's mount callback, tells the bar, then flips
    /// the state.
    /// </summary>
    internal void OpenSubMenu(FocusIntent intent, FocusOrigin origin)
    {
        // Items without children or that cannot activate ignore the request.
        if (!HasSubMenu || !CanActivate) return;
        _openAtEnd = intent == FocusIntent.Last;
        _focusOnOpen = true;
        _revealOrigin = origin;
        _bar?.Open(this);
        _open.Set(true);
    }

    internal void CloseSubMenu()
    {
        // Guard so the bar is not told of a close that never happened.
        if (!_open.Value) return;
        _open.Set(false);
        _bar?.Closed(this);
    }

    protected override Node Build()
    {
        var level = Use<MenuLevel>();
        _level = level;
        // A bar context is used only at the root level; items inside a submenu get null even when
        // one exists higher up.
        _bar = level.Parent is null && TryUse<MenuBarContext>(out var bar) ? bar : null;

        var command = Command;
        // Re-renders when the command's executability changes. Changing the `Command` instance
        // reruns the effect, which unsubscribes from the old command.
        UseEffect(() =>
        {
            if (command is null) return null;
            void Refresh(object? sender, EventArgs args) => Invalidate();
            command.CanExecuteChanged += Refresh;
            return () => command.CanExecuteChanged -= Refresh;
        }, command);

        var open = _open.Sync(IsSubMenuOpen, DefaultIsSubMenuOpen, IsSubMenuOpenChanged);
        var hasSubMenu = HasSubMenu;
        // Clears the stored state when children are removed or the item is disabled. Re-enabling
        // then does not reopen the submenu.
        UseEffect(() =>
        {
            if (!hasSubMenu || !CanActivate)
            {
                if (_open.Value) _open.Set(false);
            }

            return null;
        }, hasSubMenu, CanActivate);

        // For example, `IsSubMenuOpen` true with `IsEnabled` false gives false here, and the
        // effect above then clears `_open` as well.
        var actuallyOpen = hasSubMenu && open && CanActivate;
        // A new session starts only on a false-to-true transition. Consecutive open renders keep
        // the same session, so its `SkipRestore` flag survives.
        if (actuallyOpen && !_wasOpen) _session = new SubMenuSession(_openAtEnd);
        _openAtEnd = false;
        _wasOpen = actuallyOpen;
        // `_session` is otherwise kept after closing, so the surface is still built with open
        // false for its presence gate.
        if (!hasSubMenu) _session = null;

        // Roving tab index in a bar: only the item at `ActiveIndex` gets 0, and a negative index
        // is clamped so Index 0 is tabbable. Outside a bar the trigger is always -1.
        var trigger = PartProps.Apply(new UI.Button
        {
            Role = Role.MenuItem,
            TabIndex = _bar is null ? -1 : Index == Math.Max(0, _bar.ActiveIndex.Value) ? 0 : -1,
            Disabled = !CanActivate,
            OnClick = OnTriggerClick,
            OnKeyDown = OnTriggerKeyDown,
            OnPointerMove = OnTriggerPointerMove,
            OnPointerLeave = OnTriggerPointerLeave,
            OnFocus = OnTriggerFocus,
            OnBlur = _ => CancelHover(),
            Children = BuildTriggerContent(hasSubMenu),
        }, Class, Style, Attributes);
        trigger.Id ??= _triggerId;
        trigger.Attributes["type"] = "button";
        // Appends the menu class to any caller class instead of replacing it.
        trigger.Class = trigger.Class.IsEmpty ? "aw-menu-item" : new ClassValue(trigger.Class.Text + " aw-menu-item");
        trigger.Ref = Ref ?? _trigger;
        trigger.Attributes["part"] = "item";
        trigger.Attributes["data-menu-text-value"] = TextValue;
        // A checkable item reports checked or unchecked even if it has children; only
        // non-checkable items report open or closed.
        trigger.Attributes["data-state"] = IsChecked is { } checkedValue
            ? checkedValue ? "checked" : "unchecked"
            : actuallyOpen ? "open" : "closed";
        if (IsChecked is not null)
        {
            // A checkable item overrides the menu item role with a radio or checkbox role.
            trigger.Attributes["role"] = IsRadio ? "menuitemradio" : "menuitemcheckbox";
            trigger.Attributes["aria-checked"] = PartProps.Bool(IsChecked.Value);
        }

        if (hasSubMenu)
        {
            trigger.Attributes["aria-haspopup"] = "menu";
            trigger.Attributes["aria-expanded"] = PartProps.Bool(actuallyOpen);
            trigger.Attributes["aria-controls"] = _contentId;
        }
        trigger.Attributes["aria-disabled"] = CanActivate ? null : "true";

        var anchor = new PopperAnchor
        {
            AsChild = true,
            Children = new NodeList { trigger },
        };
        // When there is no stored session, a fresh one is built only if open. A closed item with
        // no session renders just the anchor.
        var session = _session ?? (actuallyOpen ? new SubMenuSession(_openAtEnd) : null);
        // The surface is added only while the parent level itself is open.
        return new Popper
        {
            Children = session is null || !level.IsOpen ? new NodeList { anchor } :
                new NodeList { anchor, BuildSurface(actuallyOpen, level, session) },
        };
    }

    private NodeList BuildTriggerContent(bool hasSubMenu)
    {
        var children = new NodeList();
        // Check and radio items share the same check indicator.
        if (IsChecked.HasValue)
        {
            var indicator = new Span();
            indicator.Attributes["part"] = "indicator";
            indicator.Attributes["data-indicator"] = "check";
            indicator.Attributes["aria-hidden"] = "true";
            children.Add(indicator);
        }

        if (Header is not null || HeaderTemplate is not null)
        {
            // A template without a header is given an empty string to present.
            var label = new Span { Children = new NodeList { ContentControl.Present(Header ?? "", HeaderTemplate) } };
            label.Attributes["part"] = "label";
            children.Add(label);
        }

        if (InputGesture is { } gesture)
        {
            var gestureSpan = new Span(gesture);
            gestureSpan.Attributes["part"] = "gesture";
            gestureSpan.Attributes["aria-hidden"] = "true";
            children.Add(gestureSpan);
        }

        if (hasSubMenu)
        {
            var chevron = new Span();
            chevron.Attributes["part"] = "indicator";
            chevron.Attributes["data-indicator"] = "chevron";
            chevron.Attributes["aria-hidden"] = "true";
            children.Add(chevron);
        }

        return children;
    }

    private Node BuildSurface(bool open, MenuLevel level, SubMenuSession session)
    {
        // The child level sits one z-order above its parent and shares this item's open state and
        // content ref.
        var childLevel = new MenuLevel(level, _open, _content, level.ZOrder + 1);
        // Only nested levels, which have a `Surface`, pass a close-to-trigger callback to the key
        // handler; a root submenu passes null.
        var attrs = new AttributeDictionary
        {
            ["part"] = "content",
            ["data-state"] = PartProps.OpenState(open),
            ["aria-hidden"] = open ? null : "true",
            ["aria-labelledby"] = _triggerId,
            ["onkeydown"] = new Action<KeyEvent>(e => childLevel.HandleKeyDown(e,
                level.Surface is not null ? () => CloseToTrigger(session) : null)),
        };

        // A root-level submenu drops below the trigger with offset 4; a nested one opens toward
        // the inline end with offset 2.
        var content = new PopperContent
        {
            Id = _contentId,
            Role = Role.Menu,
            TabIndex = -1,
            Ref = _content,
            Class = "aw-menu-content",
            Side = level.Parent is null ? Side.Bottom : Side.InlineEnd,
            Align = PopperAlign.Start,
            SideOffset = level.Parent is null ? 4 : 2,
            CollisionPadding = 8,
            OnPlaced = result => _lastSide = result.PlacedSide,
            Attributes = attrs,
            Children = new NodeList
            {
                Component.Provide(childLevel, new Fragment(Children ?? new NodeList())),
            },
        };

        var layer = new DismissableLayer
        {
            Active = open,
            OnInteractOutside = e =>
            {
                // The trigger is part of the menu subtree; leave its state decision
                // to the trigger's toggle behaviour.
                if (childLevel.IsOpen && (TriggerElement?.IsInclusiveAncestorOf(e.Target) ?? false))
                    e.PreventDefault();
            },
            OnDismiss = reason =>
            {
                // Dismissals arriving after the level has closed are ignored.
                if (!childLevel.IsOpen) return;
                // Escape in a nested submenu closes only this level and returns focus to its
                // trigger.
                if (level.Parent is not null && reason == DismissReason.EscapeKey)
                {
                    CloseToTrigger(session);
                    return;
                }

                // Only an outside pointer-down leaves focus restoration on; other reasons set
                // `SkipRestore` on the child level.
                if (reason != DismissReason.PointerDownOutside) childLevel.SkipRestore = true;
                _open.Set(false);
                _bar?.Closed(this);
            },
            Children = new NodeList { content },
        };
        return new PresenceGate
        {
            Present = open,
            Children = new NodeList
            {
                new Portal
                {
                    // Portal stacking follows the child level's z-order, so deeper submenus sit
                    // above their parents.
                    ZOrder = childLevel.ZOrder,
                    Children = new NodeList { WrapLayer(layer, open, childLevel, session) },
                },
            },
        };
    }

    private Node WrapLayer(DismissableLayer layer, bool open, MenuLevel childLevel, SubMenuSession session)
    {
        // Items already inside a submenu return the bare layer. Only submenus of root-level items
        // get a focus scope.
        if (_level is { Parent: not null }) return layer;
        return new FocusScope
        {
            Active = open,
            OnMountAutoFocus = e =>
            {
                // Default autofocus is suppressed. Focus moves in only for click or keyboard
                // opens, while the item can still activate and this session is current.
                e.PreventDefault();
                if (!_focusOnOpen || !CanActivate || _session != session) return;
                // A pointer origin becomes keyboard when the focus manager says the last
                // interaction was from the keyboard.
                var origin = _revealOrigin == FocusOrigin.Pointer &&
                             (Root?.FocusManager.LastInteractionWasKeyboard ?? false)
                    ? FocusOrigin.Keyboard
                    : _revealOrigin;
                // `OpenAtEnd` set by `ArrowUp` on a bar item puts focus on the last entry.
                if (session.OpenAtEnd) childLevel.FocusLast(origin);
                else childLevel.FocusFirst(origin);
            },
            OnUnmountAutoFocus = e =>
            {
                e.PreventDefault();
                // Restores only if mounted, truly closed, not marked to skip, and still the
                // current session. It does so only when focus is gone or still inside the
                // container, so focus moved elsewhere is left alone.
                if (!IsMounted || _open.Value || session.SkipRestore || _session != session
                    || Root is not { } root) return;
                var focused = root.FocusManager.FocusedElement;
                if (focused is null || e.Container.IsInclusiveAncestorOf(focused))
                    FocusTrigger(FocusOrigin.Programmatic);
            },
            Children = new NodeList { layer },
        };
    }

    private void CloseToTrigger(SubMenuSession session)
    {
        // Setting the flag first stops the scope's unmount handler from focusing the trigger a
        // second time.
        session.SkipRestore = true;
        FocusTrigger(FocusOrigin.Keyboard);
        _open.Set(false);
        _bar?.Closed(this);
    }

    private void OnTriggerClick(PointerEvent e)
    {
        // Events already handled, disabled targets and inactive items do nothing.
        if (e.DefaultPrevented || !CanActivate || e.CurrentTarget is not { IsDisabled: false }) return;
        if (HasSubMenu)
        {
            e.PreventDefault();
            CancelHover();
            if (_open.Value) CloseSubMenu();
            else OpenSubMenu(FocusIntent.First, e.IsSynthetic ? FocusOrigin.Keyboard : FocusOrigin.Pointer);
            return;
        }

        // `OnClick` can call `PreventDefault` to cancel the check change, the command and the menu
        // closing.
        OnClick?.Invoke(e);
        var level = _level;
        if (e.DefaultPrevented || !CanActivate || level is null) return;
        // A checkable item reports its next state: a radio item turns on, a check item flips.
        if (IsChecked is { } isChecked) IsCheckedChanged?.Invoke(IsRadio || !isChecked);
        Command?.Execute(CommandParameter);
        // After a command runs, the whole menu chain closes and focus is restored.
        level.CloseChain(restoreFocus: true);
    }

    private void OnTriggerKeyDown(KeyEvent e)
    {
        // Acts only on unmodified keys aimed at the trigger itself, not on ones bubbling up from
        // inside it.
        if (e.DefaultPrevented || !HasSubMenu || !CanActivate || e.Modifiers != KeyModifiers.None ||
            e.Target != e.CurrentTarget)
            return;
        // In right-to-left layouts the arrows swap: `ArrowLeft` opens and `ArrowRight` closes.
        var rtl = TriggerElement?.ComputedStyle?.Direction == CssDirection.Rtl;
        // In a menu bar the inline arrows are left to the bar, which moves between its items.
        if (_bar is null && e.Key == (rtl ? "ArrowLeft" : "ArrowRight"))
        {
            e.PreventDefault();
            OpenSubMenu(FocusIntent.First, FocusOrigin.Keyboard);
        }
        else if (_bar is null && e.Key == (rtl ? "ArrowRight" : "ArrowLeft"))
        {
            // When already closed the key is left unhandled for the parent level.
            if (!_open.Value) return;
            e.PreventDefault();
            CloseSubMenu();
        }
        // Down and Up open only a menu-bar item; in a vertical menu they are left to move between
        // the items.
        else if (_bar is not null && e.Key == "ArrowDown")
        {
            e.PreventDefault();
            OpenSubMenu(FocusIntent.First, FocusOrigin.Keyboard);
        }
        else if (_bar is not null && e.Key == "ArrowUp")
        {
            e.PreventDefault();
            OpenSubMenu(FocusIntent.Last, FocusOrigin.Keyboard);
        }
    }

    private void OnTriggerFocus(FocusEvent e)
    {
        // Keeps the bar's roving index on whichever item gains focus.
        if (_bar is not null && _bar.ActiveIndex.Value != Index)
            _bar.ActiveIndex.Value = Index;
    }

    private void OnTriggerPointerMove(PointerEvent e)
    {
        // Only mouse pointers act, and only while this item's level is open.
        if (e.DefaultPrevented || e.PointerType != PointerType.Mouse || _level is not { } level ||
            !level.IsOpen || !CanActivate || e.CurrentTarget is not { IsFocusable: true } trigger)
            return;
        level.ClearGrace(_open);
        // While the pointer is inside the grace region or a button is held, neither focus nor
        // hover changes.
        if (level.InPointerGrace(e) || e.Buttons != PointerButtons.None) return;
        if (!trigger.IsFocused) trigger.Focus(new FocusOptions { Origin = FocusOrigin.Pointer, PreventScroll = true });
        // `_hoverStarted` stops every further move from scheduling another timer.
        if (!_open.Value && trigger.IsFocused && !_hoverStarted) StartHover(level);
    }

    private void StartHover(MenuLevel level)
    {
        _hoverStarted = true;
        var version = _hoverVersion;
        var clock = Root?.Clock;
        if (clock is not null)
        {
            _hoverTimer = clock.Schedule(s_hoverDelay, () =>
            {
                // The conditions are rechecked when the timer fires, since focus or state may have
                // changed during the delay.
                if (version != _hoverVersion) return;
                _hoverTimer = null;
                if (TriggerElement is not { IsFocused: true, IsVisible: true } ||
                    !level.IsOpen || !HasSubMenu || !CanActivate) return;
                _openAtEnd = false;
                _focusOnOpen = false;
                _revealOrigin = FocusOrigin.Pointer;
                _bar?.Open(this);
                _open.Set(true);
            });
        }
        else
        {
            // Without a clock the submenu opens at once under the same checks.
            if (TriggerElement is not { IsFocused: true, IsVisible: true } ||
                !level.IsOpen || !HasSubMenu || !CanActivate) return;
            _openAtEnd = false;
            _focusOnOpen = false;
            _revealOrigin = FocusOrigin.Pointer;
            _bar?.Open(this);
            _open.Set(true);
        }
    }

    private void OnTriggerPointerLeave(PointerEvent e)
    {
        if (e.PointerType != PointerType.Mouse) return;
        CancelHover();
        var side = _lastSide;
        var content = _open.Value && _level is not null ? _content.Current : null;
        // Grace applies only to side-placed submenus, so bottom-placed bar submenus get none.
        if (content is not { IsVisible: true } || side is not (Side.Right or Side.Left))
            return;

        // `content` is non-null here, which above required `_level` to be non-null.
        _level!.Grace.TrackPointerMove(e.Position);
        _level.Grace.Begin(e.Position, content.GetBoundingClientRect(), side!.Value, e.Timestamp);
        _level.GraceOwner = _open;
    }

    private void CancelHover()
    {
        // The version bump invalidates a callback even if disposing the timer does not stop it.
        _hoverVersion++;
        _hoverTimer?.Dispose();
        _hoverTimer = null;
        _hoverStarted = false;
    }

    protected override void OnUnmount()
    {
        // Drops hover, tells the bar the item closed and releases the context references.
        CancelHover();
        _bar?.Closed(this);
        _bar = null;
        _level = null;
        _lastSide = null;
    }

    /// <summary>
    /// Callback props compare with delegate equality, so a fresh lambda each render counts as a
    /// change.
    /// </summary>
    protected override bool PropsEqual(UI.Component other)
    {
        return other is MenuItem x && base.PropsEqual(other) &&
               Equals(Header, x.Header) && Equals(HeaderTemplate, x.HeaderTemplate) &&
               Equals(Children, x.Children) && Equals(IsEnabled, x.IsEnabled) &&
               Equals(IsChecked, x.IsChecked) && Equals(IsCheckedChanged, x.IsCheckedChanged) &&
               Equals(IsRadio, x.IsRadio) && Equals(OnClick, x.OnClick) && Equals(Command, x.Command) &&
               Equals(CommandParameter, x.CommandParameter) && Equals(InputGesture, x.InputGesture) &&
               Equals(IsSubMenuOpen, x.IsSubMenuOpen) && Equals(DefaultIsSubMenuOpen, x.DefaultIsSubMenuOpen) &&
               Equals(IsSubMenuOpenChanged, x.IsSubMenuOpenChanged) && Equals(TextValue, x.TextValue);
    }

    /// <summary>
    /// Copies the same property set that `PropsEqual` compares; a new property needs adding to
    /// both.
    /// </summary>
    protected override void AdoptProps(UI.Component other)
    {
        base.AdoptProps(other);
        var n = (MenuItem)other;
        Header = n.Header; HeaderTemplate = n.HeaderTemplate; Children = n.Children;
        IsEnabled = n.IsEnabled; IsChecked = n.IsChecked; IsCheckedChanged = n.IsCheckedChanged;
        IsRadio = n.IsRadio; OnClick = n.OnClick; Command = n.Command; CommandParameter = n.CommandParameter;
        InputGesture = n.InputGesture; IsSubMenuOpen = n.IsSubMenuOpen; DefaultIsSubMenuOpen = n.DefaultIsSubMenuOpen;
        IsSubMenuOpenChanged = n.IsSubMenuOpenChanged; TextValue = n.TextValue;
    }

    /// <summary>
    /// One record per opening, checked by identity against `_session` to ignore work from earlier
    /// openings.
    /// </summary>
    private sealed class SubMenuSession
    {
        internal readonly bool OpenAtEnd;
        internal bool SkipRestore;
        public SubMenuSession(bool openAtEnd) { OpenAtEnd = openAtEnd; }
    }
}
