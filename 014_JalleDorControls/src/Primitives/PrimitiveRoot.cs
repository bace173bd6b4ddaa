/*
 * Keeps one shared set of primitive services per UIRoot: a dismissable-layer stack, a focus-scope
 * stack with its owning components, and input hooks. The first AddLayer subscribes once to preview
 * key-down, preview pointer-down and focus changes, and removing the last layer unsubscribes.
 * Those handlers feed Escape, pointer targets and newly focused elements into the layer stack.
 * PrimitiveIds hands out process-wide unique id strings.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

internal static class PrimitiveIds
{
    private static long s_next;

    /// <summary>
    /// Interlocked increment keeps ids unique across threads; the first call with prefix "menu"
    /// yields "aw-menu-1".
    /// </summary>
    public static string Next(string prefix) => $"aw-{prefix}-{System.Threading.Interlocked.Increment(ref s_next).ToString(System.Globalization.CultureInfo.InvariantCulture)}";
}

internal sealed class PrimitiveRoot
{
    /// <summary>
    /// Weak table: the PrimitiveRoot lives only as long as its UIRoot, and For returns the same
    /// instance for the same root.
    /// </summary>
    private static readonly ConditionalWeakTable<UIRoot, PrimitiveRoot> s_roots = new();

    private readonly UIRoot _root;
    private bool _subscribed;

    public DismissableLayerStack<Element> Layers { get; } = new();
    public FocusScopeStack<Element> FocusScopes { get; } = new();
    public Dictionary<FocusScopeModel<Element>, Component> FocusScopeOwners { get; } = new();

    private PrimitiveRoot(UIRoot root) => _root = root;

    public static PrimitiveRoot For(UIRoot root) => s_roots.GetValue(root, r => new PrimitiveRoot(r));

    public UIRoot Root => _root;

    public void AddFocusScope(FocusScopeModel<Element> model, Component owner)
    {
        FocusScopeOwners[model] = owner;
        foreach (var parent in FocusScopes.Scopes)
        {
            if (!ReferenceEquals(parent, model) &&
                FocusScopeOwners.TryGetValue(parent, out var parentOwner))
            {
                // If the new scope's owner is an ancestor of an existing scope's owner, the new
                // scope is placed below it, so an outer scope registered after its inner one stays
                // underneath.
                for (var ancestor = parentOwner.ParentComponent; ancestor != null; ancestor = ancestor.ParentComponent)
                {
                    if (!ReferenceEquals(ancestor, owner)) continue;
                    FocusScopes.AddBelow(model, parent);
                    return;
                }
            }
        }
        FocusScopes.Add(model);
    }

    public void RemoveFocusScope(FocusScopeModel<Element> model)
    {
        FocusScopeOwners.Remove(model);
        FocusScopes.Remove(model);
    }

    public void AddLayer(DismissableLayer<Element> layer)
    {
        Layers.Push(layer);
        if (_subscribed) return;
        _subscribed = true;
        _root.Input.PreviewKeyDown += OnPreviewKeyDown;
        _root.Input.PreviewPointerDown += OnPreviewPointerDown;
        _root.FocusManager.FocusChanged += OnFocusChanged;
    }

    public void RemoveLayer(DismissableLayer<Element> layer)
    {
        Layers.Remove(layer);
        // Handlers detach only once the stack is empty.
        if (Layers.Layers.Count > 0 || !_subscribed) return;
        _subscribed = false;
        _root.Input.PreviewKeyDown -= OnPreviewKeyDown;
        _root.Input.PreviewPointerDown -= OnPreviewPointerDown;
        _root.FocusManager.FocusChanged -= OnFocusChanged;
    }

    private void OnPreviewKeyDown(KeyEvent e)
    {
        if (e.Key != "Escape" || e.DefaultPrevented) return;
        Layers.DispatchEscape(e, out var dismissed);
        // Only an actual dismissal consumes Escape; a prevented Escape stays available to other
        // handlers.
        if (dismissed) e.PreventDefault();
    }

    private void OnPreviewPointerDown(PointerEvent e)
    {
        // A target-less pointer-down counts as a press on the root element.
        var target = e.Target ?? _root.RootElement;
        Layers.DispatchPointerDown(target, e);
    }

    private void OnFocusChanged(FocusChangedEventArgs e)
    {
        var target = e.NewFocus;
        if (target != null) Layers.DispatchFocusIn(target, e);
    }
}
