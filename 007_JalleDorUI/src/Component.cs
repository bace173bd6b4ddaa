/*
 * Each component lazily attaches a ComponentObserver that holds its lifecycle and scheduling
 * state, and turns its Build output into a subtree that the reconciler manages. Every internal
 * state property reads a default while no observer exists, and it allocates one only when a
 * non-default value is written. Effects follow a fixed cycle. InvokeBuild opens a build window in
 * which UseEffect records slots by call order, EndBuild settles the slots, RunPendingEffects runs
 * cleanups and then the new effects, and RunAllCleanups tears every slot down. Context lookups
 * walk the _parent chain up to the nearest ContextProvider<T>.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace JalleDor.UI;

public abstract class Component : Node
{
    /// <summary>
    /// Stays null until EnsureLive runs, so a component that never gains state carries no observer;
    /// the getters below return null, 0, false or -1 in that case.
    /// </summary>
    internal ComponentObserver? _live;

    protected abstract Node Build();

    /// <summary>
    /// When an observer exists, the setter writes through, including null. Otherwise it allocates
    /// one only for a non-null value, so clearing an unset component costs nothing. The other
    /// setters follow the same pattern.
    /// </summary>
    internal UIRoot? _root
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _live?.Root;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.Root = value; return; }
            if (value != null) EnsureLive().Root = value;
        }
    }

    internal Fiber? _fiber
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _live?.Fiber;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.Fiber = value; return; }
            if (value != null) EnsureLive().Fiber = value;
        }
    }

    internal Component? _parent
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _live?.Parent;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.Parent = value; return; }
            if (value != null) EnsureLive().Parent = value;
        }
    }

    /// <summary>
    /// Unlike the nullable and boolean setters, this setter always allocates an observer, even when
    /// it writes 0; _queueSeq behaves the same way.
    /// </summary>
    internal int _depth
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _live?.Depth ?? 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => EnsureLive().Depth = value;
    }

    internal ComponentObserver? _observer
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _live;
    }

    internal bool _mounted
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { var live = _live; return live != null && live.Mounted; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.Mounted = value; return; }
            if (value) EnsureLive().Mounted = true;
        }
    }

    internal bool _unmounting
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { var live = _live; return live != null && live.Unmounting; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.Unmounting = value; return; }
            if (value) EnsureLive().Unmounting = true;
        }
    }

    internal bool _mountCalled
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { var live = _live; return live != null && live.MountCalled; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.MountCalled = value; return; }
            if (value) EnsureLive().MountCalled = true;
        }
    }

    internal bool _queued
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { var live = _live; return live != null && live.Queued; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.Queued = value; return; }
            if (value) EnsureLive().Queued = true;
        }
    }

    internal long _queueSeq
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _live?.QueueSeq ?? 0L;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => EnsureLive().QueueSeq = value;
    }

    internal bool _forceRebuild
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { var live = _live; return live != null && live.ForceRebuild; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.ForceRebuild = value; return; }
            if (value) EnsureLive().ForceRebuild = true;
        }
    }

    internal bool _extraBuildAllowed
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { var live = _live; return live != null && live.ExtraBuildAllowed; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.ExtraBuildAllowed = value; return; }
            if (value) EnsureLive().ExtraBuildAllowed = true;
        }
    }

    /// <summary>
    /// -1 is the "no frame" default. Writing -1 to a component without an observer skips
    /// allocation, and any other value creates one.
    /// </summary>
    internal long _builtFrame
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _live?.BuiltFrame ?? -1L;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set
        {
            var live = _live;
            if (live != null) { live.BuiltFrame = value; return; }
            if (value != -1L) EnsureLive().BuiltFrame = value;
        }
    }

    /// <summary>
    /// Returns the existing observer, or creates it bound to this component on first use.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal ComponentObserver EnsureLive() => _live ??= new ComponentObserver(this);

    protected virtual void OnMount() { }
    protected virtual void OnUnmount() { }
    protected virtual void OnNavigatedTo(NavigationEventArgs args) { }
    protected virtual void OnNavigatedFrom(NavigationEventArgs args) { }
    protected virtual void OnNavigatedBackTo(NavigationEventArgs args) { }
    protected virtual Task<bool> CanNavigateAway(NavigatingEventArgs args) => Task.FromResult(true);
    /// <summary>
    /// The defaults report props as equal and adoptable, and adopting does nothing, so a subclass
    /// that never overrides these is never treated as having changed props.
    /// </summary>
    protected virtual bool PropsEqual(Component other) => true;
    protected virtual void AdoptProps(Component other) { }
    protected virtual bool CanAdoptProps(Component other) => true;

    protected internal virtual string? ScopedStyleSheet => null;
    protected internal virtual string? GlobalStyleSheet => null;

    public bool IsMounted => _mounted;
    public UIRoot? Root => _root;
    protected Window? HostWindow => _root?.Host?.TopLevel;

    /// <summary>
    /// Prefers a WindowManager supplied by an ancestor context and falls back to the current
    /// Application's. The result is null when neither exists.
    /// </summary>
    protected WindowManager? WindowManager
    {
        get
        {
            if (!TryUse(out WindowManager manager))
                return Application.Current?.WindowManager;
            return manager;
        }
    }

    public Component? ParentComponent => _parent;

    /// <summary>
    /// Returns a fresh list each call, which is empty when no fiber is attached yet.
    /// </summary>
    public IReadOnlyList<Element> GetRootElements()
    {
        var result = new List<Element>();
        if (_fiber != null) Reconciler.CollectHosts(_fiber, result);
        return result;
    }

    /// <summary>
    /// Only records the request: the effect runs later in RunPendingEffects. Slots are matched by
    /// call order through EffectCursor, so each build must call UseEffect the same number of times
    /// in the same order.
    /// </summary>
    protected void UseEffect(Func<Action> effect, params object[] deps)
    {
        ArgumentNullException.ThrowIfNull(effect);
        var live = _live;
        if (live == null || !live.InBuild)
            throw new InvalidOperationException("UseEffect 只能在 Build() 中调用。需要一次性的初始化请重写 OnMount。");
        // With null or empty deps, DepsEqual compares two empty arrays as equal, so the effect
        // runs once and is not re-queued by later builds.
        deps ??= Array.Empty<object>();

        var effects = live.Effects ??= new List<EffectSlot>();
        EffectSlot slot;
        if (live.EffectCursor < effects.Count)
        {
            slot = effects[live.EffectCursor];
        }
        else
        {
            slot = new EffectSlot();
            effects.Add(slot);
        }
        live.EffectCursor++;
        // Clears a removal flag left by an earlier build that made fewer calls, because this slot
        // is in use again.
        slot.Remove = false;
        // Example: on the first build HasRun is false, so the effect becomes pending. On a later
        // build with deps (3) after (3), nothing is pending. After (4), the effect is queued again
        // with the new deps.
        bool changed = !slot.HasRun || !DepsEqual(slot.Deps, deps);
        slot.Pending = changed ? effect : null;
        slot.PendingDeps = changed ? deps : null;
    }

    protected T Use<T>()
    {
        if (TryUse(out T value)) return value;
        throw new InvalidOperationException("没有祖先组件提供类型为 " + typeof(T).Name + " 的上下文（用 Provide<T>(value, child) 提供）。");
    }

    protected Navigator UseNavigator() => Use<Navigator>();

    /// <summary>
    /// Starts at _parent, so a component that is itself a provider of T does not see its own value;
    /// TryGetContext below starts at this instead.
    /// </summary>
    protected bool TryUse<T>(out T value)
    {
        for (var c = _parent; c != null; c = c._parent)
        {
            if (c is ContextProvider<T> provider)
            {
                value = provider.Read();
                return true;
            }
        }
        value = default!;
        return false;
    }

    internal bool TryGetContext<T>(out T value)
    {
        for (Component? c = this; c != null; c = c._parent)
        {
            if (c is ContextProvider<T> provider)
            {
                value = provider.Read();
                return true;
            }
        }
        value = default!;
        return false;
    }

    protected static Node Provide<T>(T value, Node child) => Context.Provide(value, child);

    protected static ClassValue Cx(string baseClasses, params (string, bool)[] conditional)
        => ClassValue.Cx(baseClasses, conditional);

    protected static ClassValue Cx(params (string, bool)[] conditional)
        => ClassValue.Cx((string?)null, conditional);

    /// <summary>
    /// Does nothing before mount. ForceRebuild is set before scheduling so that the scheduled pass
    /// rebuilds even if props compare equal.
    /// </summary>
    protected void Invalidate()
    {
        if (!_mounted) return;
        _forceRebuild = true;
        _root?.ScheduleRebuild(this);
    }

    /// <summary>
    /// Falls back to a normal Invalidate when there is no root or the root declines the
    /// layout-driven rebuild.
    /// </summary>
    protected void InvalidateFromLayout()
    {
        if (_root?.TryScheduleLayoutRebuild(this) != true)
            Invalidate();
    }

    internal bool InvokePropsEqual(Component other) => PropsEqual(other);
    internal void InvokeAdoptProps(Component other) => AdoptProps(other);
    internal bool InvokeCanAdoptProps(Component other) => CanAdoptProps(other);
    internal void InvokeOnMount() => OnMount();
    internal void InvokeOnUnmount() => OnUnmount();
    internal void InvokeOnNavigatedTo(NavigationEventArgs args) => OnNavigatedTo(args);
    internal void InvokeOnNavigatedFrom(NavigationEventArgs args) => OnNavigatedFrom(args);
    internal void InvokeOnNavigatedBackTo(NavigationEventArgs args) => OnNavigatedBackTo(args);
    internal Task<bool> InvokeCanNavigateAway(NavigatingEventArgs args) => CanNavigateAway(args);

    /// <summary>
    /// InBuild gates UseEffect, and resetting the cursor lets slots be matched from index 0 again.
    /// The finally block closes the window even when Build throws.
    /// </summary>
    internal Node InvokeBuild()
    {
        var live = EnsureLive();
        live.InBuild = true;
        live.EffectCursor = 0;
        try
        {
            // A hot-reload patch for this component type replaces its Build.
            return HotReload.HotReloadRegistry.TryGetBuildOverride(this, out var patched) ? patched!(this) : Build();
        }
        finally
        {
            live.InBuild = false;
        }
    }

    /// <summary>
    /// After a failed build, every pending effect and its deps are discarded, so nothing from the
    /// failed pass runs. After a successful build, slots past the cursor were not reached and are
    /// flagged for removal. For example, 3 earlier calls and 2 now flag slot 2.
    /// </summary>
    internal void EndBuild(bool succeeded)
    {
        var live = _live;
        var effects = live?.Effects;
        if (effects == null) return;
        if (!succeeded)
        {
            foreach (var slot in effects)
            {
                slot.Pending = null;
                slot.PendingDeps = null;
            }
            return;
        }
        for (int i = live!.EffectCursor; i < effects.Count; i++)
            effects[i].Remove = true;
    }

    /// <summary>
    /// A removed slot is cleaned up and deleted, and i-- keeps the next slot from being skipped. A
    /// pending slot first runs its previous cleanup and then adopts the new deps. HasRun is set
    /// before the call, so a throwing effect still counts as run with those deps and is left
    /// without a cleanup.
    /// </summary>
    internal void RunPendingEffects(UIRoot root)
    {
        var effects = _live?.Effects;
        if (effects == null) return;
        for (int i = 0; i < effects.Count; i++)
        {
            var slot = effects[i];
            if (slot.Remove)
            {
                RunCleanup(slot, root);
                effects.RemoveAt(i--);
                continue;
            }
            var pending = slot.Pending;
            if (pending == null) continue;
            slot.Pending = null;
            RunCleanup(slot, root);
            slot.Deps = slot.PendingDeps ?? Array.Empty<object>();
            slot.PendingDeps = null;
            slot.HasRun = true;
            try
            {
                slot.Cleanup = pending();
            }
            catch (Exception ex)
            {
                root.ReportError(ex, this, ErrorPhase.Effect);
            }
        }
    }

    /// <summary>
    /// Runs every remaining cleanup and then empties the list, so a later build starts again with
    /// new slots.
    /// </summary>
    internal void RunAllCleanups(UIRoot root)
    {
        var effects = _live?.Effects;
        if (effects == null) return;
        foreach (var slot in effects)
            RunCleanup(slot, root);
        effects.Clear();
    }

    /// <summary>
    /// Cleanup is cleared before it is invoked, so it runs at most once, even when it throws.
    /// </summary>
    private void RunCleanup(EffectSlot s, UIRoot root)
    {
        var cleanup = s.Cleanup;
        if (cleanup == null) return;
        s.Cleanup = null;
        try
        {
            cleanup();
        }
        catch (Exception ex)
        {
            root.ReportError(ex, this, ErrorPhase.Effect);
        }
    }

    /// <summary>
    /// Reports at most once per observer, because the flag is never reset here. The flag is set
    /// even when no root is attached and nothing is reported.
    /// </summary>
    internal void ReportStateWriteDuringBuild()
    {
        var live = EnsureLive();
        if (live.BuildWriteReported) return;
        live.BuildWriteReported = true;
        live.Root?.ReportDiagnostic(new UIDiagnostic("AW1005", DiagnosticSeverity.Warning,
            "组件 " + GetType().Name + " 在 Build() 中写入了 State，这会导致循环重建。把写入移到事件处理器、OnMount 或副作用中。", this));
    }

    /// <summary>
    /// A null a means the slot has never recorded deps and always counts as changed. Elements are
    /// compared with object.Equals, so boxed values compare by value and other objects by their own
    /// Equals.
    /// </summary>
    private static bool DepsEqual(object[]? a, object[] b)
    {
        if (a == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++)
        {
            if (!Equals(a[i], b[i])) return false;
        }
        return true;
    }

    public override string ToString() => GetType().Name;

    /// <summary>
    /// One slot per UseEffect call position: Deps holds the deps of the last run, the Pending
    /// fields hold a queued run, Cleanup holds what that run returned, and Remove marks the slot
    /// for deletion on the next effect pass.
    /// </summary>
    internal sealed class EffectSlot
    {
        public object[]? Deps;
        public object[]? PendingDeps;
        public Func<Action>? Pending;
        public Action? Cleanup;
        public bool HasRun;
        public bool Remove;
    }
}
