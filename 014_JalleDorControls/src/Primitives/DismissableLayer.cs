using System.Collections.Generic;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>Why a dismissable layer is being asked to close.</summary>
public enum DismissReason : byte
{
    EscapeKey,
    PointerDownOutside,
    FocusOutside
}

/// <summary>Mutable view of a cancellable dismissable interaction.</summary>
public sealed class DismissableLayerEvent<TNode>
{
    /// <summary>
    /// Escape events carry no target, so Target is the default value.
    /// </summary>
    internal DismissableLayerEvent(DismissReason reason, TNode? target, object? originalEvent = null)
    {
        Reason = reason;
        Target = target;
        OriginalEvent = originalEvent;
    }

    /// <summary>Which class of interaction is being handled.</summary>
    public DismissReason Reason { get; }
    /// <summary>Original target of the interaction.</summary>
    public TNode? Target { get; }
    /// <summary>Underlying UI event, when one exists.</summary>
    public object? OriginalEvent { get; }
    /// <summary>True once a handler called <see cref="PreventDefault"/>.</summary>
    public bool DefaultPrevented { get; private set; }
    /// <summary>Prevents the layer's Dismiss callback from firing.</summary>
    public void PreventDefault() => DefaultPrevented = true;
}

/// <summary>Pure dismissable-layer model with parent links for nested layers.</summary>
public sealed class DismissableLayer<TNode>
{
    public DismissableLayer(Func<TNode, bool> contains)
    {
        Contains = contains ?? throw new ArgumentNullException(nameof(contains));
    }

    /// <summary>Predicate telling whether a target lies inside the layer.</summary>
    public Func<TNode, bool> Contains { get; }
    /// <summary>Parent link used for nested-layer logic.</summary>
    public DismissableLayer<TNode>? Parent { get; set; }
    /// <summary>When true, layers below this one receive no outside pointer-down dismissals.</summary>
    public bool DisableOutsidePointerEvents { get; set; }
    /// <summary>Escape callback. Prevent default to handle Escape without dismissing.</summary>
    public Action<DismissableLayerEvent<TNode>>? OnEscapeKeyDown { get; set; }
    /// <summary>Pointer callback. Prevent default to keep the layer open.</summary>
    public Action<DismissableLayerEvent<TNode>>? OnPointerDownOutside { get; set; }
    /// <summary>Focus callback. Prevent default to keep the layer open.</summary>
    public Action<DismissableLayerEvent<TNode>>? OnFocusOutside { get; set; }
    /// <summary>Observer fired after either outside callback and before dismiss decision.</summary>
    public Action<DismissableLayerEvent<TNode>>? OnInteractOutside { get; set; }
    /// <summary>Parent state transition to run when the layer dismisses.</summary>
    public Action<DismissReason>? OnDismiss { get; set; }
    /// <summary>Diagnostic layer name.</summary>
    public string? Name { get; set; }

    /// <summary>
    /// True if the target is inside this layer or inside any layer whose parent chain reaches this
    /// one. Clicking into a nested child layer therefore does not dismiss its parent.
    /// </summary>
    internal bool ContainsLogically(TNode target, IReadOnlyList<DismissableLayer<TNode>> all)
    {
        if (Contains(target)) return true;
        foreach (var layer in all)
        {
            if (ReferenceEquals(layer, this)) continue;
            int guard = 0;
            // The guard caps the walk at all.Count + 1 steps, so a cyclic parent chain still ends.
            for (var p = layer.Parent; p != null && guard < all.Count + 1; p = p.Parent, guard++)
            {
                if (!ReferenceEquals(p, this)) continue;
                if (layer.Contains(target)) return true;
                break;
            }
        }
        return false;
    }

    public override string ToString() => Name ?? nameof(DismissableLayer<TNode>);
}

/// <summary>
/// Coordinates dismissable layers: parent-aware dispatch of Escape, outside pointer-down and outside
/// focus, and suppression of pointer dismissals below layers that disable outside pointer events.
/// </summary>
public sealed class DismissableLayerStack<TNode>
{
    private readonly List<DismissableLayer<TNode>> _layers = new();
    private readonly List<Func<TNode, bool>> _branches = new();

    public IReadOnlyList<DismissableLayer<TNode>> Layers => _layers;
    public DismissableLayer<TNode>? TopLayer => _layers.Count == 0 ? null : _layers[^1];

    /// <summary>
    /// Adding a layer that is already present does nothing.
    /// </summary>
    public void Push(DismissableLayer<TNode> layer)
    {
        if (layer == null) throw new ArgumentNullException(nameof(layer));
        if (_layers.Contains(layer)) return;
        // Maintain DOM order for cascade chains registered inner-first:
        // if an existing layer already sees this layer in its ancestor chain,
        // this layer must stay below them.
        for (int i = 0; i < _layers.Count; i++)
        {
            int guard = 0;
            for (var p = _layers[i].Parent; p != null && guard <= _layers.Count; p = p.Parent, guard++)
            {
                if (!ReferenceEquals(p, layer)) continue;
                // Placed below the first layer that has it as an ancestor. Pushing child C and
                // then parent P gives [P, C], so C stays on top.
                _layers.Insert(i, layer);
                return;
            }
        }
        _layers.Add(layer);
    }

    public bool Remove(DismissableLayer<TNode> layer) => _layers.Remove(layer);

    /// <summary>
    /// Registers a non-descendant pointer branch, e.g. a tooltip trigger that
    /// also owns a layer. Dispose the token when the branch unmounts.
    /// </summary>
    public IDisposable AddBranch(Func<TNode, bool> contains)
    {
        if (contains == null) throw new ArgumentNullException(nameof(contains));
        _branches.Add(contains);
        return new BranchToken(this, contains);
    }

    /// <summary>
    /// True if any registered layer disables outside pointer events, not only the top one.
    /// </summary>
    public bool IsOutsidePointerEventsDisabled
    {
        get
        {
            foreach (var layer in _layers)
                if (layer.DisableOutsidePointerEvents) return true;
            return false;
        }
    }

    /// <summary>
    /// True when the layer is registered and not below the highest layer that disables
    /// outside pointer events.
    /// </summary>
    public bool IsPointerEventsEnabled(DismissableLayer<TNode> layer)
    {
        // Unregistered layers report false. With no disabling layer the index is -1, so every
        // registered layer is enabled.
        int index = _layers.IndexOf(layer);
        if (index < 0) return false;
        return index >= HighestDisabledIndex(_layers);
    }

    /// <summary>Dispatches Escape to the top layer and dismisses unless prevented.</summary>
    public DismissableLayer<TNode>? DispatchEscape(out bool dismissed)
        => DispatchEscape(null, out dismissed);

    /// <summary>
    /// Only the top layer sees Escape. dismissed becomes true only when that layer has OnDismiss
    /// and nothing prevented the event.
    /// </summary>
    public DismissableLayer<TNode>? DispatchEscape(object? originalEvent, out bool dismissed)
    {
        dismissed = false;
        var layer = TopLayer;
        if (layer == null) return null;
        var e = new DismissableLayerEvent<TNode>(DismissReason.EscapeKey, default, originalEvent);
        layer.OnEscapeKeyDown?.Invoke(e);
        if (!e.DefaultPrevented && layer.OnDismiss != null)
        {
            dismissed = true;
            layer.OnDismiss(DismissReason.EscapeKey);
        }
        return layer;
    }

    /// <summary>Dispatches an outside pointer-down target across the layer chain.</summary>
    public IReadOnlyList<DismissableLayer<TNode>> DispatchPointerDown(TNode target) =>
        DispatchOutside(target, DismissReason.PointerDownOutside, null);

    public IReadOnlyList<DismissableLayer<TNode>> DispatchPointerDown(TNode target, object? originalEvent) =>
        DispatchOutside(target, DismissReason.PointerDownOutside, originalEvent);

    /// <summary>Dispatches an outside focus-in target across the layer chain.</summary>
    public IReadOnlyList<DismissableLayer<TNode>> DispatchFocusIn(TNode target) =>
        DispatchOutside(target, DismissReason.FocusOutside, null);

    public IReadOnlyList<DismissableLayer<TNode>> DispatchFocusIn(TNode target, object? originalEvent) =>
        DispatchOutside(target, DismissReason.FocusOutside, originalEvent);

    private IReadOnlyList<DismissableLayer<TNode>> DispatchOutside(TNode target, DismissReason reason, object? originalEvent)
    {
        // Dismiss callbacks may change the stack, so this dispatch works on the layers present
        // when it started.
        var snapshot = _layers.ToArray();
        var dismissed = new List<DismissableLayer<TNode>>();
        if (snapshot.Length == 0) return dismissed;
        // A branch match stops the dispatch before any layer is asked.
        foreach (var branch in _branches)
            if (branch(target)) return dismissed;

        // Pointer-downs skip layers below the highest layer that disables outside pointer events.
        var highestDisabled = HighestDisabledIndex(snapshot);
        var outside = new List<DismissableLayer<TNode>>();
        // Walks top-down, so callbacks run and the returned list is ordered topmost first.
        for (int i = snapshot.Length - 1; i >= 0; i--)
        {
            var layer = snapshot[i];
            // With [A, B(disables), C], the highest disabled index is 1, so a pointer-down skips
            // A. Focus dispatch ignores this rule.
            if (reason == DismissReason.PointerDownOutside && i < highestDisabled)
                continue;
            if (!layer.ContainsLogically(target, snapshot)) outside.Add(layer);
        }

        foreach (var layer in outside)
        {
            // Each layer gets a fresh event, so one layer preventing the default keeps only itself
            // open.
            var e = new DismissableLayerEvent<TNode>(reason, target, originalEvent);
            if (reason == DismissReason.PointerDownOutside) layer.OnPointerDownOutside?.Invoke(e);
            else layer.OnFocusOutside?.Invoke(e);
            // Runs after the reason-specific callback and can still prevent the dismissal.
            layer.OnInteractOutside?.Invoke(e);
            if (!e.DefaultPrevented && layer.OnDismiss != null)
            {
                dismissed.Add(layer);
                layer.OnDismiss(reason);
            }
        }
        return dismissed;
    }

    private static int HighestDisabledIndex(IReadOnlyList<DismissableLayer<TNode>> layers)
    {
        for (int i = layers.Count - 1; i >= 0; i--)
            if (layers[i].DisableOutsidePointerEvents) return i;
        return -1;
    }

    private sealed class BranchToken : IDisposable
    {
        private DismissableLayerStack<TNode>? _owner;
        private readonly Func<TNode, bool> _branch;

        public BranchToken(DismissableLayerStack<TNode> owner, Func<TNode, bool> branch)
        {
            _owner = owner;
            _branch = branch;
        }

        /// <summary>
        /// A second Dispose does nothing. Remove drops one matching delegate, so each token removes
        /// one registration.
        /// </summary>
        public void Dispose()
        {
            _owner?._branches.Remove(_branch);
            _owner = null;
        }
    }
}

/// <summary>
/// Layer-authoring component. Children are ordinary retained nodes, so a layer can
/// host menus, dialogs, tooltip content, or a non-node listbox implementation.
/// </summary>
public sealed class DismissableLayer : Component
{
    private DismissableLayer<Element>? _layer;
    private PrimitiveRoot? _services;
    private IDisposable? _pointerBlock;
    private Element? _blockedFor;
    private bool _registered;

    public NodeList? Children { get; set; } = new();
    /// <summary>`Active=false` keeps the subtree mounted while removing it from layer dispatch.</summary>
    public bool Active { get; set; } = true;
    public bool DisableOutsidePointerEvents { get; set; }
    public Action<DismissableLayerEvent<Element>>? OnEscapeKeyDown { get; set; }
    public Action<DismissableLayerEvent<Element>>? OnPointerDownOutside { get; set; }
    public Action<DismissableLayerEvent<Element>>? OnFocusOutside { get; set; }
    public Action<DismissableLayerEvent<Element>>? OnInteractOutside { get; set; }
    public Action<DismissReason>? OnDismiss { get; set; }

    public DismissableLayer<Element> Layer => _layer!;

    protected override Node Build()
    {
        // The model is created once and reused across rebuilds. This keeps its identity in the
        // stack and as the parent of nested layers.
        if (_layer == null)
        {
            // These wrappers read the current properties on every call, so props adopted later
            // take effect without re-registering.
            _layer = new DismissableLayer<Element>(Contains)
            {
                OnEscapeKeyDown = e => OnEscapeKeyDown?.Invoke(e),
                OnPointerDownOutside = e => OnPointerDownOutside?.Invoke(e),
                OnFocusOutside = e => OnFocusOutside?.Invoke(e),
                OnInteractOutside = e => OnInteractOutside?.Invoke(e),
                OnDismiss = r => OnDismiss?.Invoke(r),
                Name = "DismissableLayer"
            };
        }

        // The parent is re-read on every build from the nearest enclosing layer's scope. A
        // top-level layer gets null.
        _layer.Parent = TryUse<DismissableLayerScope>(out var parentScope) ? parentScope.Layer : null;
        _layer.DisableOutsidePointerEvents = DisableOutsidePointerEvents;
        // Re-syncs only when Active or DisableOutsidePointerEvents changes.
        UseEffect(() =>
        {
            SyncRegistration();
            return null;
        }, new object[] { Active, DisableOutsidePointerEvents });
        // Provides this layer as the scope, so layers nested in Children link to it as their
        // parent.
        return Provide(new DismissableLayerScope(_layer), new Fragment(Children ?? new NodeList()));
    }

    protected override void OnMount()
    {
        // Services exist only after mount. Before that, SyncRegistration does nothing.
        _services = PrimitiveRoot.For(Root!);
        SyncRegistration();
    }

    protected override void OnUnmount()
    {
        _pointerBlock?.Dispose();
        _pointerBlock = null;
        _blockedFor = null;
        // Removed only if currently registered, so an inactive layer is not removed twice.
        if (_registered) _services!.RemoveLayer(_layer!);
        _registered = false;
        _services = null;
    }

    private void SyncRegistration()
    {
        if (_services == null) return;
        // Registration changes only when Active differs from the current state, so repeated syncs
        // are no-ops.
        if (Active != _registered)
        {
            if (Active) _services.AddLayer(_layer!);
            else _services.RemoveLayer(_layer!);
            _registered = Active;
        }
        UpdatePointerBlock();
    }

    private void UpdatePointerBlock()
    {
        var target = FirstElement(this);
        bool shouldBlock = Active && DisableOutsidePointerEvents && target != null && Root != null;
        // Keeps the existing block while it still targets the same first element. Otherwise the
        // old block is released before a new one is made.
        if (shouldBlock && _pointerBlock != null && ReferenceEquals(_blockedFor, target)) return;
        _pointerBlock?.Dispose();
        _pointerBlock = null;
        _blockedFor = null;
        if (!shouldBlock) return;
        _pointerBlock = Root!.DisableOutsidePointerEvents(target!);
        _blockedFor = target;
    }

    /// <summary>
    /// A target counts as inside when one of this component's root elements is it or an ancestor of
    /// it.
    /// </summary>
    private bool Contains(Element target)
    {
        foreach (var root in GetRootElements())
            if (root.IsInclusiveAncestorOf(target)) return true;
        return false;
    }

    internal static Element? FirstElement(Component component)
    {
        // Text nodes are skipped. Returns null when there are only text roots.
        foreach (var root in component.GetRootElements())
            if (!root.IsTextNode) return root;
        return null;
    }

    protected override bool PropsEqual(Component other)
    {
        if (other is not DismissableLayer d) return false;
        return EqualityComparer<NodeList?>.Default.Equals(Children, d.Children)
            && EqualityComparer<bool>.Default.Equals(Active, d.Active)
            && EqualityComparer<bool>.Default.Equals(DisableOutsidePointerEvents, d.DisableOutsidePointerEvents)
            && EqualityComparer<Action<DismissableLayerEvent<Element>>?>.Default.Equals(OnEscapeKeyDown, d.OnEscapeKeyDown)
            && EqualityComparer<Action<DismissableLayerEvent<Element>>?>.Default.Equals(OnPointerDownOutside, d.OnPointerDownOutside)
            && EqualityComparer<Action<DismissableLayerEvent<Element>>?>.Default.Equals(OnFocusOutside, d.OnFocusOutside)
            && EqualityComparer<Action<DismissableLayerEvent<Element>>?>.Default.Equals(OnInteractOutside, d.OnInteractOutside)
            && EqualityComparer<Action<DismissReason>?>.Default.Equals(OnDismiss, d.OnDismiss);
    }

    protected override void AdoptProps(Component other)
    {
        var d = (DismissableLayer)other;
        Children = d.Children;
        Active = d.Active;
        DisableOutsidePointerEvents = d.DisableOutsidePointerEvents;
        OnEscapeKeyDown = d.OnEscapeKeyDown;
        OnPointerDownOutside = d.OnPointerDownOutside;
        OnFocusOutside = d.OnFocusOutside;
        OnInteractOutside = d.OnInteractOutside;
        OnDismiss = d.OnDismiss;
    }
}

/// <summary>
/// Equality is by layer reference, so rebuilding with the same layer provides an equal scope value.
/// </summary>
internal sealed class DismissableLayerScope
{
    public DismissableLayerScope(DismissableLayer<Element> layer) => Layer = layer;
    public DismissableLayer<Element> Layer { get; }
    public override bool Equals(object? obj) => obj is DismissableLayerScope s && ReferenceEquals(s.Layer, Layer);
    public override int GetHashCode() => Layer.GetHashCode();
}
