/*
 * Shows a hover or focus tooltip for exactly one built-in child element and positions it with the
 * Popper primitives. Pointer and focus handlers merged onto the child set three flags: over
 * target, over content and focused. Refresh turns those flags into an open or closed state, either
 * at once or after a clock-scheduled delay. While a target is tracked, the component subscribes to
 * its UIRoot's key preview and layout events. Tracking ends and those handlers are removed when
 * the tip closes, is dismissed or unmounts.
 */
using JalleDor.Controls.Primitives;
using JalleDor.Css;
using JalleDor.UI;
using JalleDor.Platform;

namespace JalleDor.Controls;

/// <summary>A read-only, hover/focus supplementary label for a single visible hit-testable trigger,
/// implemented on the authored Popper.</summary>
public sealed class ToolTip : Control
{
    public NodeList? Children { get; set; }
    public object? Content { get; set; }
    public int ShowDelay { get; set; } = 500;
    public int CloseDelay { get; set; } = 150;
    public Side Side { get; set; }
    public PopperAlign Align { get; set; }
    public float SideOffset { get; set; } = 6;
    public float AlignOffset { get; set; }
    public bool AvoidCollisions { get; set; } = true;
    public float CollisionPadding { get; set; } = 8;
    public int ZOrder { get; set; } = 2000;
    /// <summary>
    /// When a tooltip is closed, its wrapper ignores pointer events, so a closed tip that is still
    /// rendered cannot block clicks beneath it.
    /// </summary>
    protected override string? GlobalStyleSheet =>
        ":where([data-aw-popper-content-wrapper]:has(> .aw-tooltip[data-state=\"closed\"])) { pointer-events: none; }";

    readonly string _contentId = PrimitiveIds.Next("tooltip");
    Element? _target;
    UIRoot? _inputRoot;
    IDisposable? _timer;
    int _timerVersion;
    /// <summary>
    /// _skipExit drops the tip node entirely on the next build instead of rendering it closed, so
    /// it has no exit animation; SetOpen(true) clears it.
    /// </summary>
    bool _overTarget, _overContent, _focused, _open, _skipExit;

    protected override Node? Build()
    {
        if (Children is not { Count: > 0 })
        {
            Reset();
            return new Fragment();
        }
        var child = Slot.SingleChild(Children);
        // Input is matched by exact type, so subclasses of Input are rejected even though the
        // other allowed types are matched by pattern.
        if (Children.Count != 1 || child is not (UI.Button or Div or Span or UI.Text or Image) && child?.GetType() != typeof(Input))
            throw new InvalidOperationException(
                "ToolTip requires a single built-in button, input, div, span, text or img as its child.");
        // With no content there is nothing to show, so any pending timer and any open state are
        // cleared.
        if (Content is null) Reset();
        var id = Id ?? _contentId;
        var trigger = (ElementNode)Slot.Merge(new Div
        {
            Class = "aw-tooltip-target",
            OnPointerEnter = EnterTarget,
            OnPointerLeave = LeaveTarget,
            OnPointerDown = _ => Dismiss(),
            OnFocus = FocusTarget,
            OnBlur = BlurTarget,
        }, child);
        if (_open)
        {
            var described = trigger.Attributes["aria-describedby"];
            // The tip id is appended to any existing space-separated list. For example, "hint"
            // becomes "hint tooltip-3", and an empty or blank value becomes just the id.
            trigger.Attributes["aria-describedby"] = string.IsNullOrWhiteSpace(described) ? id : $"{described} {id}";
        }
        var anchor = new PopperAnchor { AsChild = true, Children = [trigger] };
        return new Popper
        {
            Children = !_skipExit && Content is not null ? [anchor, BuildTip(id, Content)] : [anchor]
        };
    }

    Node BuildTip(string id, object content)
    {
        var attributes = new AttributeDictionary(Attributes)
        {
            ["part"] = "content",
            ["data-state"] = PartProps.OpenState(_open),
            ["aria-hidden"] = _open ? null : "true",
            ["aria-label"] = AriaLabel ?? Attributes?["aria-label"],
        };
        // Handlers passed in through Attributes are chained before the component's own handlers
        // rather than replaced, so pointer tracking over the content still runs.
        attributes["onpointerenter"] = WithPointer(attributes["onpointerenter"], EnterContent);
        attributes["onpointerleave"] = WithPointer(attributes["onpointerleave"], LeaveContent);
        return new PresenceGate
        {
            Present = _open,
            Children =
            [
                new Portal
                {
                    ZOrder = ZOrder,
                    Children =
                    [
                        new DismissableLayer
                        {
                            // OnFocusOutside is cancelled so that focus moving elsewhere does not
                            // dismiss the tip; blur on the target already closes it.
                            Active = _open,
                            OnFocusOutside = e => e.PreventDefault(),
                            OnDismiss = _ => Dismiss(),
                            Children =
                            [
                                new PopperContent
                                {
                                    Id = id,
                                    Ref = Ref,
                                    Role = Role.Tooltip,
                                    Class = Cx("aw-tooltip", (Class.Text, !Class.IsEmpty)),
                                    Style = Popup.SurfaceStyle(Style, _open),
                                    Attributes = attributes,
                                    Side = Side,
                                    Align = Align,
                                    SideOffset = SideOffset,
                                    AlignOffset = AlignOffset,
                                    AvoidCollisions = AvoidCollisions,
                                    CollisionPadding = CollisionPadding,
                                    HideWhenDetached = true,
                                    Children = [ContentControl.Present(content)],
                                },
                            ],
                        },
                    ],
                },
            ],
        };
    }

    /// <summary>
    /// Combines a caller's handler with ours: a typed handler is called with the event, a
    /// parameterless Action is adapted, null yields ours alone, and any other type throws.
    /// </summary>
    static Action<PointerEvent> WithPointer(object? existing, Action<PointerEvent> handler) => existing switch
    {
        Action<PointerEvent> old => e => { old(e); handler(e); },
        Action old => e => { old(); handler(e); },
        null => handler,
        _ => throw new ArgumentException("Pointer handlers must be Action<PointerEvent> or Action."),
    };

    void EnterTarget(PointerEvent e)
    {
        // Touch, pointers with a button held, prevented events, missing content and disabled
        // targets never start a show.
        if (e.DefaultPrevented || e.PointerType == PointerType.Touch || e.Buttons != PointerButtons.None || Content is null
            || e.CurrentTarget is not { IsDisabled: false } target) return;
        Track(target);
        _overTarget = true;
        Refresh();
    }

    void LeaveTarget(PointerEvent e)
    {
        // Leave events from an element other than the tracked target are ignored, so a stale leave
        // cannot clear the flag for a new target.
        if (e.PointerType == PointerType.Touch || e.CurrentTarget != _target) return;
        _overTarget = false;
        Refresh();
    }

    void EnterContent(PointerEvent e)
    {
        if (!_open || e.PointerType == PointerType.Touch) return;
        _overContent = true;
        Refresh();
    }

    void LeaveContent(PointerEvent e)
    {
        if (!_open || e.PointerType == PointerType.Touch) return;
        _overContent = false;
        Refresh();
    }

    void FocusTarget(FocusEvent e)
    {
        // Focus that comes from a pointer is ignored, so clicking a trigger does not show its tip;
        // keyboard focus opens it without delay (see Refresh).
        if (e.DefaultPrevented || e.Origin == FocusOrigin.Pointer || Content is null
            || e.CurrentTarget is not { IsDisabled: false } target) return;
        Track(target);
        _focused = true;
        Refresh();
    }

    void BlurTarget(FocusEvent e)
    {
        if (e.CurrentTarget != _target) return;
        _focused = false;
        // Losing focus closes immediately rather than after CloseDelay.
        Refresh(closeImmediately: true);
    }

    void Track(Element target)
    {
        // Switching to a new target cancels any pending timer and clears all three flags, so state
        // from the old target does not carry over. Root events are subscribed only once per
        // tracking session.
        if (_target == target) return;
        CancelTimer();
        _overTarget = _overContent = _focused = false;
        _target = target;
        if (_inputRoot is null && target.Root is { } root)
        {
            _inputRoot = root;
            root.Input.PreviewKeyDown += CancelPendingOnEscape;
            root.LayoutCompleted += CheckTarget;
        }
    }

    void Refresh(bool closeImmediately = false)
    {
        var wantOpen = _focused || _overTarget || _overContent;
        // Already in the wanted state: any pending change in the other direction is cancelled. For
        // example, leaving the target before ShowDelay ends cancels the show, and re-entering
        // before CloseDelay ends cancels the close.
        if (_open == wantOpen)
        {
            CancelTimer();
            if (!wantOpen) StopTracking();
            return;
        }
        // Example: hover alone gives ShowDelay (500), focus gives 0, plain leave gives CloseDelay
        // (150), and blur gives 0.
        var delay = wantOpen ? (_focused ? 0 : ShowDelay) : (closeImmediately ? 0 : CloseDelay);
        if (delay > 0 && _inputRoot?.Clock is { } clock)
        {
            // A pending timer already points the same way, because a timer in the other direction
            // would have been cancelled above. It is kept, so the delay counts from the first
            // request rather than restarting.
            if (_timer is not null) return;
            var version = _timerVersion;
            _timer = clock.Schedule(TimeSpan.FromMilliseconds(delay), () =>
            {
                // CancelTimer bumps the version, so a callback that still runs after being
                // cancelled or replaced does nothing.
                if (version != _timerVersion) return;
                _timer = null;
                // If the target became hidden, disabled or moved to another root while waiting,
                // the tip is dropped without an exit animation.
                if (TargetAvailable) SetOpen(wantOpen);
                else Dismiss(skipExit: true);
            });
            return;
        }
        CancelTimer();
        SetOpen(wantOpen);
    }

    /// <summary>
    /// The target must still be visible, enabled and in the root that was subscribed, and there
    /// must be content to show.
    /// </summary>
    bool TargetAvailable => _target is { IsVisible: true, IsDisabled: false } && Content is not null && _target.Root == _inputRoot;
    void CheckTarget(UIRoot root)
    {
        // Runs after each layout, so the tip follows a target that disappears; invalidation uses
        // the layout-safe path.
        if (!TargetAvailable) Dismiss(skipExit: true, afterLayout: true);
    }

    void CancelPendingOnEscape(KeyEvent e)
    {
        // Only acts while closed, so Escape cancels a pending show; while closed Dismiss clears
        // state without rebuilding.
        if (!_open && e.Key == "Escape") Dismiss();
    }
    void SetOpen(bool open)
    {
        _open = open;
        // Closing also unsubscribes from the root, so a later hover starts a fresh tracking
        // session through Track.
        if (open) _skipExit = false;
        else StopTracking();
        Invalidate();
    }
    void Dismiss(bool skipExit = false, bool afterLayout = false)
    {
        var wasOpen = _open;
        Reset();
        // Nothing was rendered open, so no rebuild is needed after the reset.
        if (!wasOpen) return;
        _skipExit = skipExit;
        if (afterLayout) InvalidateFromLayout();
        else Invalidate();
    }
    void CancelTimer()
    {
        // The version is bumped before the timer is disposed, which also makes any callback
        // already queued a no-op.
        _timerVersion++;
        _timer?.Dispose();
        _timer = null;
    }
    void StopTracking()
    {
        if (_inputRoot is { } root)
        {
            root.Input.PreviewKeyDown -= CancelPendingOnEscape;
            root.LayoutCompleted -= CheckTarget;
        }
        _inputRoot = null;
        _target = null;
    }
    void Reset()
    {
        CancelTimer();
        StopTracking();
        _open = _overTarget = _overContent = _focused = false;
    }
    protected override void OnUnmount() => Reset();
    /// <summary>
    /// Children and Content use default equality, so a new list or object instance counts as
    /// changed even if it holds the same items.
    /// </summary>
    protected override bool PropsEqual(Component other) => other is ToolTip t && base.PropsEqual(other)
        && EqualityComparer<NodeList?>.Default.Equals(Children, t.Children)
        && EqualityComparer<object?>.Default.Equals(Content, t.Content)
        && EqualityComparer<int>.Default.Equals(ShowDelay, t.ShowDelay)
        && EqualityComparer<int>.Default.Equals(CloseDelay, t.CloseDelay)
        && EqualityComparer<Side>.Default.Equals(Side, t.Side)
        && EqualityComparer<PopperAlign>.Default.Equals(Align, t.Align)
        && EqualityComparer<float>.Default.Equals(SideOffset, t.SideOffset)
        && EqualityComparer<float>.Default.Equals(AlignOffset, t.AlignOffset)
        && EqualityComparer<bool>.Default.Equals(AvoidCollisions, t.AvoidCollisions)
        && EqualityComparer<float>.Default.Equals(CollisionPadding, t.CollisionPadding)
        && EqualityComparer<int>.Default.Equals(ZOrder, t.ZOrder);
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var new_ = (ToolTip)other;
        Children = new_.Children;
        Content = new_.Content;
        ShowDelay = new_.ShowDelay;
        CloseDelay = new_.CloseDelay;
        Side = new_.Side;
        Align = new_.Align;
        SideOffset = new_.SideOffset;
        AlignOffset = new_.AlignOffset;
        AvoidCollisions = new_.AvoidCollisions;
        CollisionPadding = new_.CollisionPadding;
        ZOrder = new_.ZOrder;
    }
}
