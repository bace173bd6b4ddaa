/*
 * Wraps a subtree in a focus scope that can auto-focus its first tabbable element, keep focus and
 * Tab inside while trapped, cycle Tab at the ends when looping, and hand focus back when it goes
 * away. The component finds its container element, creates a FocusScopeModel for it and registers
 * that model through PrimitiveRoot. It then turns the root's focus-change and preview-key events
 * into model calls and focuses whatever element the model returns. Active drives activation
 * through an effect and the mount hooks. Auto-focus and restore run after layout: restore is
 * guarded by _activationVersion, and auto-focus checks that the model is still current.
 */
using System;
using System.Collections.Generic;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>Mount/unmount 焦点回调事件；PreventDefault 只改变默认聚焦，不重定义官方 API。</summary>
public sealed class FocusScopeAutoFocusEvent
{
    internal FocusScopeAutoFocusEvent(Element? container) => Container = container;
    public Element? Container { get; }
    public bool DefaultPrevented { get; private set; }
    /// <summary>
    /// Callbacks call this to stop the default move. On mount the model then skips auto-focus, and
    /// on unmount it returns no restore target.
    /// </summary>
    public void PreventDefault() => DefaultPrevented = true;
}

/// <summary>
/// Trap/Loop 焦点作用域组件。`Children` 仅用于保持子树身份；`Active` 控制 Trap 激活；
/// 回调字段逐卸载恢复/挂载自动聚焦一一对应 Radix 的事件名。运行时用运行根聚焦
/// 相邻的容器/条目（任何自定义或 Span 元素）并在挂载指令之外听取 DOM focusin，
/// 因此必须恰好包裹一个渲染时元素。
/// </summary>
public sealed class FocusScope : Component
{
    private FocusScopeModel<Element>? _model;
    private PrimitiveRoot? _services;
    private UIRoot? _attachedRoot;
    /// <summary>
    /// Set when Active turns false while the component stays mounted. The restore for that model
    /// waits until actual unmount, and it is dropped if the scope reactivates first.
    /// </summary>
    private FocusScopeModel<Element>? _pendingUnmountModel;
    private UIRoot? _pendingUnmountRoot;
    /// <summary>
    /// Bumped on every activation and deactivation. Restore callbacks capture it and do nothing if
    /// it changed, so an older restore cannot move focus after a newer activation.
    /// </summary>
    private int _activationVersion;

    public NodeList? Children { get; set; } = new();
    public bool Active { get; set; } = true;
    public bool Loop { get; set; }
    public bool Trapped { get; set; }
    public Action<FocusScopeAutoFocusEvent>? OnMountAutoFocus { get; set; }
    public Action<FocusScopeAutoFocusEvent>? OnUnmountAutoFocus { get; set; }
    public FocusScopeModel<Element>? Model => _model;

    protected override Node Build()
    {
        // Loop and Trapped can change between renders without reactivation, so they are copied
        // onto the live model here.
        if (_model is not null)
        {
            _model.Loop = Loop;
            _model.Trapped = Trapped;
        }
        // Keyed on Active, so toggling it activates or deactivates without unmounting. Activate
        // returns early when a model exists, so this effect and OnMount can both call it without
        // registering twice.
        UseEffect(() =>
        {
            if (Active) Activate();
            else Deactivate(unmount: false);
            return null;
        }, Active);
        return new Fragment(Children ?? []);
    }

    protected override void OnMount()
    {
        if (Active) Activate();
    }

    private void Activate()
    {
        if (_model is not null) return;
        // Reactivating drops any restore held from a non-unmount deactivation, so that earlier
        // focus is never restored later.
        _pendingUnmountModel = null;
        _pendingUnmountRoot = null;
        UIRoot? root = Root;
        Element? container = ContainerOf(this);
        // Without a rendered element there is nothing to scope, and the component stays inactive.
        if (container is null) return;

        _model = new FocusScopeModel<Element>(container) { Loop = Loop, Trapped = Trapped };
        _services = Primitives.PrimitiveRoot.For(root);
        _services.AddFocusScope(_model, this);
        // Captured before auto-focus moves anything. It becomes the model's PreviouslyFocused and
        // the restore target on unmount.
        Element? focusBefore = root.FocusManager.FocusedElement;
        _attachedRoot = root;
        root.FocusManager.FocusChanged += OnFocusChanged;
        root.Input.PreviewKeyDown += OnPreviewKeyDown;

        FocusScopeModel<Element> model = _model;
        _activationVersion++;
        // Deferred until after layout so the children are present when GetTabOrder collects
        // candidates.
        root.RequestAfterLayout(() => AutoFocusOnMount(root, model, focusBefore));
    }

    protected override void OnUnmount() => Deactivate(unmount: true);

    private void Deactivate(bool unmount)
    {
        UIRoot? root = _attachedRoot;
        FocusScopeModel<Element>? model = _model;
        if (root is not null && model is not null)
        {
            root.FocusManager.FocusChanged -= OnFocusChanged;
            root.Input.PreviewKeyDown -= OnPreviewKeyDown;
            _services!.RemoveFocusScope(model);
            _attachedRoot = null;
            _model = null;
            _services = null;
            _activationVersion++;
            // Active turned false while still mounted, so focus is not restored now; the model and
            // root are held for unmount.
            if (!unmount)
            {
                _pendingUnmountModel = model;
                _pendingUnmountRoot = root;
                return;
            }
            ScheduleFocusRestore(root, model, OnUnmountAutoFocus);
            return;
        }

        // An unmount that follows an earlier Active=false deactivation performs that held restore
        // now.
        if (unmount && _pendingUnmountModel is { } pending && _pendingUnmountRoot is { } pendingRoot)
        {
            _pendingUnmountModel = null;
            _pendingUnmountRoot = null;
            _activationVersion++;
            ScheduleFocusRestore(pendingRoot, pending, OnUnmountAutoFocus);
        }
    }

    private void ScheduleFocusRestore(UIRoot root, FocusScopeModel<Element> model,
        Action<FocusScopeAutoFocusEvent>? callback)
    {
        int version = _activationVersion;
        root.RequestAfterLayout(() =>
        {
            // A later activation or deactivation invalidates this restore.
            if (version != _activationVersion) return;
            var ev = new FocusScopeAutoFocusEvent(model.Container);
            callback?.Invoke(ev);
            // Unmount returns null when the callback prevented default, so nothing is focused.
            Element? target = model.Unmount(ev.DefaultPrevented);
            // The earlier element is focused only if it is still attached under the same root.
            if (target is not null && target.IsAttached && ReferenceEquals(target.Root, root))
                target.Focus(new FocusOptions { SelectText = true });
        });
    }

    private void AutoFocusOnMount(UIRoot root, FocusScopeModel<Element> model, Element? focusBefore)
    {
        // Bail out if the scope was deactivated or replaced, or if its container was detached,
        // before layout ran.
        if (!ReferenceEquals(_model, model) || !model.Container.IsAttached) return;
        // A paused scope, meaning another scope is above it in the stack, only records the prior
        // focus and moves nothing.
        if (model.IsPaused)
        {
            model.Mount(focusBefore, false, Array.Empty<FocusCandidate<Element>>(), preventAutoFocus: true);
            return;
        }

        Element? current = root.FocusManager.FocusedElement;
        bool inside = current is not null && model.Container.IsInclusiveAncestorOf(current);
        var ev = new FocusScopeAutoFocusEvent(model.Container);
        // The mount callback fires only when auto-focus would actually move focus into the
        // container.
        if (!inside) OnMountAutoFocus?.Invoke(ev);

        var candidates = new List<FocusCandidate<Element>>();
        foreach (Element element in root.FocusManager.GetTabOrder(model.Container))
            candidates.Add(new FocusCandidate<Element>(element, element.IsVisible, IsLink(element)));
        Element? target = model.Mount(focusBefore, inside, candidates, ev.DefaultPrevented);
        // Focus already inside stays the trap's return point; Mount recorded the prior focus.
        if (inside) model.OnFocusIn(current, isInside: true);
        if (target is null) return;
        // If the model's pick refuses focus, the other visible non-link candidates are tried in
        // tab order, and finally the container.
        if (target.Focus(new FocusOptions { SelectText = true })) return;
        foreach (FocusCandidate<Element> candidate in candidates)
        {
            if (candidate.IsVisible && !candidate.IsLink
                && candidate.Target.Focus(new FocusOptions { SelectText = true }))
                return;
        }

        // 容器自身总是当前最终候选；没有后代选项时按 Focus 契约回退并静默跳过失败。
        model.Container.Focus(new FocusOptions { PreventScroll = true });
    }

    /// <summary>用 FocusScope 内侧第一个相邻的元素替代渲染外层自定义/Span 宿主。</summary>
    internal static Element? ContainerOf(Component component)
    {
        Element? element = DismissableLayer.FirstElement(component);
        // A popper content wrapper is skipped in favour of its first child element, so the content
        // itself becomes the container.
        if (element is not null && element.GetAttribute("data-aw-popper-content-wrapper") is not null
            && element.ElementChildren.Count > 0)
            return element.ElementChildren[0];
        return element;
    }

    private static bool IsLink(Element element) =>
        element.Role == Role.Link
        || string.Equals(element.Tag, "a", StringComparison.OrdinalIgnoreCase);

    private void OnPreviewKeyDown(KeyEvent e)
    {
        FocusScopeModel<Element>? model = _model;
        UIRoot? root = _attachedRoot;
        // Ignored while paused or after another handler consumed the key. Tab with Ctrl, Alt or
        // Meta is left to default handling.
        if (model is null || root is null || model.IsPaused || e.DefaultPrevented) return;
        if (e.Key != "Tab" || (e.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt
            | KeyModifiers.Meta)) != 0) return;
        Element? focused = root.FocusManager.FocusedElement;
        // Only Tab pressed from inside the container is handled here; focus escaping by other
        // means goes through OnFocusChanged.
        if (focused is null || !model.Container.IsInclusiveAncestorOf(focused)) return;

        IReadOnlyList<Element> tabbables = root.FocusManager.GetTabOrder(model.Container);
        FocusTabResult<Element> result = model.HandleTab(focused,
            (e.Modifiers & KeyModifiers.Shift) != 0, tabbables);
        // Suppressing the key and moving focus are separate. A trapped, non-looping scope at
        // either end swallows Tab without moving focus.
        if (result.PreventDefault) e.PreventDefault();
        if (result.HasTarget)
            result.Target!.Focus(new FocusOptions { SelectText = true, Origin = FocusOrigin.Keyboard });
    }

    private void OnFocusChanged(FocusChangedEventArgs e)
    {
        FocusScopeModel<Element>? model = _model;
        if (model is null || model.IsPaused) return;
        if (e.NewFocus is { } target)
        {
            bool inside = model.Container.IsInclusiveAncestorOf(target);
            Element? returned = model.OnFocusIn(target, inside);
            // Focus landing outside a trapped scope is pulled back to the model's answer. The
            // reference check avoids refocusing the element that was just focused.
            if (returned is not null && !ReferenceEquals(returned, target) && returned.IsAttached)
                returned.Focus(new FocusOptions { SelectText = true });
        }
        else if (e.ElementRemoved && model.Container.IsAttached
            && ReferenceEquals(e.OldFocus, model.LastFocusedInside))
        {
            // Focus was lost because the focused inside element was removed, so a trapped,
            // unpaused scope sends focus to its container.
            model.OnFocusedElementRemoved()?.Focus(new FocusOptions { PreventScroll = true });
        }
    }

    protected override bool PropsEqual(Component other)
    {
        // Delegates are compared with default equality, so a new lambda instance counts as a
        // change.
        if (other is not FocusScope scope) return false;
        return EqualityComparer<NodeList?>.Default.Equals(Children, scope.Children)
            && EqualityComparer<bool>.Default.Equals(Active, scope.Active)
            && EqualityComparer<bool>.Default.Equals(Loop, scope.Loop)
            && EqualityComparer<bool>.Default.Equals(Trapped, scope.Trapped)
            && EqualityComparer<Action<FocusScopeAutoFocusEvent>?>.Default.Equals(OnMountAutoFocus, scope.OnMountAutoFocus)
            && EqualityComparer<Action<FocusScopeAutoFocusEvent>?>.Default.Equals(OnUnmountAutoFocus, scope.OnUnmountAutoFocus);
    }

    protected override void AdoptProps(Component other)
    {
        // Only props are copied; the live model and subscriptions stay. The next Build pushes Loop
        // and Trapped onto the model.
        FocusScope scope = (FocusScope)other;
        Children = scope.Children;
        Active = scope.Active;
        Loop = scope.Loop;
        Trapped = scope.Trapped;
        OnMountAutoFocus = scope.OnMountAutoFocus;
        OnUnmountAutoFocus = scope.OnUnmountAutoFocus;
    }
}
