/*
 * Runs one drag session inside a root. The platform-facing Enter, Over, Drop and Leave calls
 * hit-test the pointer and move the current target through Transition, which sends dragleave to
 * the old target and dragenter to the new one. Over and Drop then dispatch dragover or drop
 * through the root's input dispatcher. Each entry point wraps its work in the root's
 * BeginDispatch/EndDispatch, with EndDispatch in a finally so it still runs if a handler throws.
 * Dispatch records the last event's arguments so that Leave, which takes none, can still build a
 * dragleave.
 */
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>The in-page drag session. Owned by the root.</summary>
internal sealed class DragDropManager
{
    /// <summary>
    /// LeaveChain falls back to this when nothing has been dispatched yet, because the DragEvent
    /// constructor throws on null data.
    /// </summary>
    private static readonly DataTransfer EmptyTransfer = new();
    private readonly UIRoot _root;
    private Element? _target;
    /// <summary>
    /// These four fields are a snapshot written by every Dispatch call and read only by LeaveChain.
    /// </summary>
    private DataTransfer? _lastData;
    private Point _lastPosition;
    private DragDropEffects _lastAllowed;
    private KeyModifiers _lastModifiers;

    internal DragDropManager(UIRoot root) => _root = root;

    /// <summary>The element currently under the payload.</summary>
    internal Element? Target => _target;

    internal bool IsActive { get; private set; }

    /// <summary>
    /// Returns the dragenter handlers' effect clamped to allowed: a handler setting Copy|Move with
    /// allowed = Copy yields Copy. If the hit equals the current target, Transition dispatches
    /// nothing and None comes back.
    /// </summary>
    internal DragDropEffects Enter(DataTransfer data, Point position, DragDropEffects allowed, KeyModifiers modifiers)
    {
        _root.BeginDispatch();
        try
        {
            IsActive = true;
            var hit = HitTest(position);
            return Clamp(Transition(hit, data, position, allowed, modifiers), allowed);
        }
        finally { _root.EndDispatch(); }
    }

    internal DragDropEffects Over(DataTransfer data, Point position, DragDropEffects allowed, KeyModifiers modifiers)
    {
        _root.BeginDispatch();
        try
        {
            IsActive = true;
            var hit = HitTest(position);
            // On a target change the dragenter effect is discarded here; only the dragover
            // handlers' effect decides the reply.
            if (!ReferenceEquals(hit, _target))
                Transition(hit, data, position, allowed, modifiers);
            // Nothing under the pointer (outside the root, or no render pipeline) answers None.
            if (_target is null)
                return DragDropEffects.None;
            var e = new DragEvent("dragover", data, position, allowed, modifiers);
            Dispatch(_target, e, EventKind.DragOver);
            return Clamp(e.Effect, allowed);
        }
        finally { _root.EndDispatch(); }
    }

    /// <summary>
    /// Unlike Enter and Over, this does not set IsActive to true, and it ends the session whether
    /// or not a target was hit.
    /// </summary>
    internal DragDropEffects Drop(DataTransfer data, Point position, DragDropEffects allowed, KeyModifiers modifiers)
    {
        _root.BeginDispatch();
        try
        {
            var hit = HitTest(position);
            if (!ReferenceEquals(hit, _target))
                Transition(hit, data, position, allowed, modifiers);
            var result = DragDropEffects.None;
            if (_target is not null)
            {
                var e = new DragEvent("drop", data, position, allowed, modifiers);
                Dispatch(_target, e, EventKind.Drop);
                result = Clamp(e.Effect, allowed);
            }
            // The drop target gets no dragleave; the session just forgets it.
            _target = null;
            IsActive = false;
            return result;
        }
        finally { _root.EndDispatch(); }
    }

    internal void Leave()
    {
        _root.BeginDispatch();
        try
        {
            // The snapshot from the last dispatch supplies the event's data, position, effects and
            // modifiers.
            LeaveChain(_target);
            _target = null;
            IsActive = false;
        }
        finally { _root.EndDispatch(); }
    }

    internal void Cancel() => Leave();

    /// <summary>Removing the payload's target (or an ancestor) quietly ends targeting; no dragleave dispatch.</summary>
    internal void OnSubtreeRemoved(Element removed)
    {
        // Inclusive: removing the target itself also ends targeting, and no later dragleave
        // reaches the detached element.
        if (_target is not null && removed.IsInclusiveAncestorOf(_target))
        {
            _target = null;
            IsActive = false;
        }
    }

    /// <summary>
    /// Returns null without a RenderPipeline, drops hits belonging to another root, maps text nodes
    /// to their parent, and redirects a pointer-blocked hit to the root element.
    /// </summary>
    private Element? HitTest(Point position)
    {
        if (_root.Pipeline is not RenderPipeline r)
            return null;
        var hit = r.HitTest(position);
        if (hit is not null && !ReferenceEquals(hit.Root, _root))
            hit = null;
        if (hit is not null && hit.IsTextNode)
            hit = hit.Parent;
        return hit is not null && _root.IsPointerBlocked(hit) ? _root.RootElement : hit;
    }

    private DragDropEffects Transition(Element? hit, DataTransfer data, Point position, DragDropEffects allowed, KeyModifiers modifiers)
    {
        if (ReferenceEquals(hit, _target))
            return DragDropEffects.None;
        var previous = _target;
        // A detached previous target gets no dragleave, but the target is still replaced.
        if (previous is not null && previous.IsAttached)
            Dispatch(previous, new DragEvent("dragleave", data, position, allowed, modifiers), EventKind.DragLeave);
        _target = hit;
        if (hit is null)
            return DragDropEffects.None;
        var enter = new DragEvent("dragenter", data, position, allowed, modifiers);
        Dispatch(hit, enter, EventKind.DragEnter);
        // Unclamped; Enter clamps it.
        return enter.Effect;
    }

    private void LeaveChain(Element? target)
    {
        if (target is null || !target.IsAttached)
            return;
        var data = _lastData ?? EmptyTransfer;
        Dispatch(target, new DragEvent("dragleave", data, _lastPosition, _lastAllowed, _lastModifiers), EventKind.DragLeave);
    }

    private void Dispatch(Element target, DragEvent e, EventKind kind)
    {
        // The snapshot is taken before handlers run, so it is updated even if dispatch throws.
        _lastData = e.Data;
        _lastPosition = e.Position;
        _lastAllowed = e.AllowedEffects;
        _lastModifiers = e.Modifiers;
        _root.Input.Dispatch(target, e, kind);
    }

    /// <summary>
    /// Bitwise AND: (Copy|Move) &amp; Copy = Copy; anything &amp; None = None.
    /// </summary>
    internal static DragDropEffects Clamp(DragDropEffects effect, DragDropEffects allowed) => effect & allowed;
}
