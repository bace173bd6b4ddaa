/*
 * Routes pointer events into per-pointer gesture arenas and into two-pointer analyzer recognizers.
 * On pointer down it walks from the hit element up through its parents. Single-pointer recognizers
 * join a new arena for that pointer, and all-pointer recognizers are added to a shared target that
 * collects pointer ids. Moves, ups and cancels go to the pointer's arena, then to every multi
 * target that holds the pointer and whose first two pointers are both still tracked. `_pointers`
 * keeps the latest contact of each pointer that is down and is cleared on up or cancel, but an
 * arena can stay stored after its pointer is released, until `Remove` or a new down on that id.
 */
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>
/// Owns pointer-down hit-test gesture dispatch and multi-pointer analyzers.
/// </summary>
internal sealed class GestureArenaManager
{
    /// <summary>
    /// Supplies `Clock` and the root tree; hits under any other root are ignored.
    /// </summary>
    private readonly InputManager _input;
    /// <summary>
    /// Holds one arena per pointer id; an entry may outlive the pointer's up until `Remove` or the
    /// next down on the same id.
    /// </summary>
    private readonly Dictionary<long, GestureArena> _arenas = new();
    /// <summary>
    /// Holds the latest contact of each pointer that is currently down; `IsInLiveArena` and
    /// `ForwardMulti` both depend on it.
    /// </summary>
    private readonly Dictionary<long, PointerContact> _pointers = new();
    /// <summary>
    /// Holds one target per all-pointer recognizer, shared by every pointer it collects, and drops
    /// it once its pointer list is empty.
    /// </summary>
    private readonly Dictionary<GestureRecognizer, MultiTarget> _multi = new();

    internal GestureArenaManager(InputManager input)
    {
        _input = input;
    }

    internal UIClock Clock => _input.Clock;

    /// <summary>
    /// Compares by reference so that an older arena removing itself cannot drop a newer arena that
    /// `PointerDown` already stored under the same pointer id.
    /// </summary>
    internal void Remove(GestureArena arena)
    {
        if (_arenas.TryGetValue(arena.PointerId, out var arenaAtPointer)
            && ReferenceEquals(arenaAtPointer, arena)) {
            _arenas.Remove(arena.PointerId);
        }
    }

    internal void PointerDown(long pointerId, Element? hit, in PointerEvent down)
    {
        // A new down on an id discards any arena left from the previous press with that id, so its
        // recognizers stop receiving this pointer's events.
        _arenas.Remove(pointerId);
        // A hit outside this manager's root is ignored completely, and the pointer is not tracked
        // either.
        if (hit is null || !ReferenceEquals(hit.Root, _input.Root)) {
            return;
        }

        _pointers[pointerId] = new PointerContact(pointerId, down.Position, down.PointerType);
        // Settings are resolved once from the hit element's component chain and given to every
        // recognizer joining here.
        var settings = FindSettings(hit);
        GestureArena? arena = null;
        List<MultiTarget>? multiTargets = null;

        // Walks from the innermost hit outward, so recognizers enter the arena innermost first.
        for (Element? current = hit; current is not null; current = current.Parent) {
            var recognizers = current.GestureRecognizers;
            if (recognizers.Count == 0) {
                continue;
            }

            var elementTouchAction = current.ComputedStyle?.TouchAction ?? JalleDor.Css.Values.CssTouchAction.Auto;
            for (var i = 0; i < recognizers.Count; i++) {
                var recognizer = recognizers[i];
                if (!recognizer.AcceptsPointer(down) || !recognizer.AllowsTouchAction(elementTouchAction)) {
                    continue;
                }

                // All-pointer recognizers never join the arena; the pointer id is recorded once
                // per target.
                if (recognizer.UsesAllPointers) {
                    var target = GetOrCreateMulti(recognizer);
                    if (!target.PointerIds.Contains(pointerId)) {
                        target.PointerIds.Add(pointerId);
                    }

                    (multiTargets ??= new List<MultiTarget>()).Add(target);
                    continue;
                }

                // A recognizer already competing for another pointer that is still down is skipped,
                // so it serves at most one such arena; one only held open past its up does not count.
                if (IsInLiveArena(recognizer)) {
                    continue;
                }

                // Settings are assigned even when the recognizer is already in this arena.
                recognizer.Settings = settings;
                arena ??= new GestureArena(this, pointerId);
                // Guards against a recognizer reached twice on the path being reset again after it
                // has already joined.
                if (!arena.Contains(recognizer)) {
                    recognizer.Reset();
                    recognizer.TouchAction = elementTouchAction;
                    arena.Add(recognizer);
                }
            }
        }

        // The arena is stored before the down is dispatched to it and is closed only afterwards.
        if (arena is not null && !arena.IsEmpty) {
            _arenas[pointerId] = arena;
            arena.Dispatch(down);
            arena.Close();
        }

        if (multiTargets is null) {
            return;
        }

        for (var i = 0; i < multiTargets.Count; i++) {
            var target = multiTargets[i];
            // A target needs two pointers. The first finger (id 1) gives a count of 1 and is
            // skipped. The second finger (id 2) gives 2, so the recognizer is reset, gets the
            // settings and is sent "pointerdown". A third finger gives 3 and is forwarded without
            // a reset.
            if (target.PointerIds.Count < 2) {
                continue;
            }

            if (target.PointerIds.Count == 2) {
                target.Recognizer.Reset();
                target.Recognizer.Settings = settings;
            }

            ForwardMulti(target, "pointerdown", pointerId, down.Position, down.PointerType, down.Timestamp);
        }
    }

    internal bool IsTracking(long pointerId) =>
        _arenas.ContainsKey(pointerId) || _pointers.ContainsKey(pointerId);

    /// <summary>
    /// The arena gets the move even if the contact is gone; the contact is updated before
    /// forwarding so analyzers see the new position.
    /// </summary>
    internal void PointerMove(in PointerEvent move)
    {
        if (_arenas.TryGetValue(move.PointerId, out var arena)) {
            arena.Dispatch(move);
        }

        if (!_pointers.ContainsKey(move.PointerId)) {
            return;
        }

        _pointers[move.PointerId] = new PointerContact(move.PointerId, move.Position, move.PointerType);
        ForwardMultiAll("pointermove", move.PointerId, move.Position, move.PointerType, move.Timestamp);
    }

    internal void PointerUp(in PointerEvent up)
    {
        if (_arenas.TryGetValue(up.PointerId, out var arena)) {
            arena.PointerUp(up);
        }

        // Forwarding happens before `RemovePointer`, because `ForwardMulti` needs both contacts
        // still in `_pointers`.
        ForwardMultiAll("pointerup", up.PointerId, up.Position, up.PointerType, up.Timestamp);
        RemovePointer(up.PointerId);
    }

    internal void PointerCancel(in PointerEvent cancel)
    {
        if (_arenas.TryGetValue(cancel.PointerId, out var arena)) {
            arena.PointerCancel(cancel);
        }

        ForwardMultiAll("pointercancel", cancel.PointerId, cancel.Position, cancel.PointerType, cancel.Timestamp);
        RemovePointer(cancel.PointerId);
    }

    private MultiTarget GetOrCreateMulti(GestureRecognizer recognizer)
    {
        if (_multi.TryGetValue(recognizer, out var existing)) {
            return existing;
        }

        var target = new MultiTarget(recognizer);
        _multi.Add(recognizer, target);
        return target;
    }

    /// <summary>
    /// A recognizer counts as busy only if its arena's pointer is still down.
    /// </summary>
    private bool IsInLiveArena(GestureRecognizer recognizer)
    {
        foreach (var arena in _arenas.Values) {
            if (arena.Contains(recognizer) && _pointers.ContainsKey(arena.PointerId)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the nearest component up the owner chain that provides a `GestureSettings` context, or
    /// `Default` if none does.
    /// </summary>
    private static GestureSettings FindSettings(Element hit)
    {
        for (Component? component = hit.Owner; component is not null; component = component.ParentComponent) {
            if (component.TryGetContext<GestureSettings>(out var settings)) {
                return settings;
            }
        }

        return GestureSettings.Default;
    }

    private void ForwardMultiAll(string type, long pointerId, Point position, PointerType pointerType, TimeSpan timestamp)
    {
        if (_multi.Count == 0) {
            return;
        }

        foreach (var target in _multi.Values) {
            ForwardMulti(target, type, pointerId, position, pointerType, timestamp);
        }
    }

    private void ForwardMulti(MultiTarget target, string type, long pointerId, Point position, PointerType pointerType, TimeSpan timestamp)
    {
        // The event always carries the first two pointers in list order as `First` and `Second`;
        // the changed pointer may be a third one.
        if (target.PointerIds.Count < 2 || !target.PointerIds.Contains(pointerId)) {
            return;
        }

        var first = target.PointerIds[0];
        var second = target.PointerIds[1];
        // If either of the first two contacts is no longer tracked, nothing is delivered.
        if (!_pointers.TryGetValue(first, out var firstContact) ||
            !_pointers.TryGetValue(second, out var secondContact)) {
            return;
        }

        var changed = new PointerContact(pointerId, position, pointerType);
        var recognizer = target.Recognizer;
        var e = new MultiPointerEvent(type, firstContact, secondContact, changed, timestamp);
        recognizer.HandleMultiPointer(e);
    }

    private void RemovePointer(long pointerId)
    {
        _pointers.Remove(pointerId);
        if (_multi.Count == 0) {
            return;
        }

        List<GestureRecognizer>? toRemove = null;
        foreach (var pair in _multi) {
            // A target left with one pointer stays registered but receives nothing until a second
            // pointer joins and resets it.
            if (pair.Value.PointerIds.Remove(pointerId) && pair.Value.PointerIds.Count == 0) {
                (toRemove ??= new List<GestureRecognizer>()).Add(pair.Key);
            }
        }

        if (toRemove is null) {
            return;
        }

        for (var i = 0; i < toRemove.Count; i++) {
            _multi.Remove(toRemove[i]);
        }
    }

    /// <summary>
    /// Pairs an all-pointer recognizer with the ids of the pointers that landed on it, in down
    /// order.
    /// </summary>
    private sealed class MultiTarget
    {
        internal MultiTarget(GestureRecognizer recognizer)
        {
            Recognizer = recognizer;
        }

        internal GestureRecognizer Recognizer { get; }
        internal List<long> PointerIds { get; } = new();
    }
}
