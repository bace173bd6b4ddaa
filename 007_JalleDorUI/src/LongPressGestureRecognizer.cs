/*
 * Tracks one primary pointer from down in a Pressing phase. The press completes when the clock
 * timer fires or when a move or up arrives at or after the duration, whichever comes first.
 * Activation asks the arena entry for acceptance; once `State` is `Began`, the phase becomes
 * Active and `Started` is dispatched, followed by `Moved` per move and `Ended` on up, or
 * `Cancelled` on cancel. Leaving the slop while pressing rejects the entry. `ClearPhase` disposes
 * any pending timer so a cleared press cannot activate later.
 */
using JalleDor.Css.Values;
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>Recognizes a press that stays within slop for a configured duration.</summary>
public sealed class LongPressGestureRecognizer : GestureRecognizer
{
    /// <summary>
    /// A default value holds a null `Value`, meaning no press is in progress.
    /// </summary>
    private PhaseState _phase;

    /// <summary>Optional duration override. Null uses <see cref="GestureSettings.LongPressDuration"/>.</summary>
    public TimeSpan? Duration {
        get;
        set;
    }

    /// <summary>Optional distance override. Null uses <see cref="GestureSettings.SlopFor"/> by pointer type.</summary>
    public float? MaxDistance { get; set; }

    protected internal override bool AcceptsPointer(in PointerEvent down) => IsPrimaryPointer(down);

    internal override bool AllowsTouchAction(CssTouchAction action) => true;

    protected internal override void OnAccepted(long pointerId)
    {
        if (State == GestureState.Possible) {
            State = GestureState.Began;
        }

        // When acceptance arrives after the press has already lasted long enough, it activates at
        // once. For example, with a duration of 500 ms, a down at 0 and a last move at 600 ms, it
        // activates at 600 ms.
        if (State != GestureState.Began || _phase.Value is not Pressing pressing) {
            return;
        }

        var duration = Duration ?? Settings.LongPressDuration;
        if (pressing.LastTimestamp - pressing.DownTimestamp >= duration) {
            Activate(pressing, pressing.LastTimestamp);
        }
    }

    protected internal override void OnRejected(long pointerId)
    {
        // Clears before the state change so a pending timer cannot activate a rejected press.
        ClearPhase();
        base.OnRejected(pointerId);
    }

    internal override void Reset()
    {
        base.Reset();
        ClearPhase();
    }

    protected internal override void HandleEvent(in PointerEvent e, ArenaEntry entry)
    {
        switch (e.Type) {
            case "pointerdown": {
                // A new down drops any earlier press and its timer before starting over.
                ClearPhase();
                var pressing = new Pressing(e.Position, e.Timestamp, e.PointerType, entry);
                _phase = new PhaseState(pressing);
                ScheduleTimer(pressing);
                return;
            }

            case "pointermove": {
                if (IsTerminal) {
                    return;
                }

                var phase = _phase.Value;
                if (phase is Pressing pressing) {
                    pressing.Last = e.Position;
                    pressing.LastTimestamp = e.Timestamp;
                    // Moving beyond the slop fails the press; otherwise the move's timestamp can
                    // itself complete the press if the timer has not fired yet.
                    if (ExceedsSlop(pressing.Start, e.Position, MaxDistance, e.PointerType)) {
                        Fail(entry);
                        return;
                    }

                    MaybeExpire(pressing, e.Timestamp);
                    return;
                }

                if (phase is Active active) {
                    active.Last = e.Position;
                    // Each move after activation reports `Changed` and a `Moved` phase.
                    State = GestureState.Changed;
                    Dispatch(LongPressPhase.Moved, e.Position, active.PointerType, e.Timestamp);
                }
                return;
            }

            case "pointerup": {
                var phase = _phase.Value;
                if (phase is Pressing pressing) {
                    pressing.Last = e.Position;
                    pressing.LastTimestamp = e.Timestamp;
                    // An up within the slop may still activate. For example, with a down at 0 and
                    // an up at 520 ms before the timer fires, `Started` and then `Ended` are
                    // dispatched in this one call.
                    if (!ExceedsSlop(pressing.Start, e.Position, MaxDistance, e.PointerType)) {
                        MaybeExpire(pressing, e.Timestamp);
                    }

                    var afterExpire = _phase.Value;
                    if (afterExpire is Active) {
                        State = GestureState.Ended;
                        Dispatch(LongPressPhase.Ended, e.Position, ((Active)afterExpire).PointerType, e.Timestamp);
                    }
                    else {
                        // Covers an up before the duration, outside the slop, or while acceptance
                        // is still pending.
                        State = GestureState.Failed;
                    }

                    ClearPhase();
                    return;
                }

                if (phase is Active active) {
                    State = GestureState.Ended;
                    Dispatch(LongPressPhase.Ended, e.Position, active.PointerType, e.Timestamp);
                    _phase = default;
                }
                return;
            }

            case "pointercancel": {
                // `Cancelled` is dispatched only if `Started` was dispatched earlier.
                if (_phase.Value is Active cancelActive) {
                    Dispatch(LongPressPhase.Cancelled, cancelActive.Last, cancelActive.PointerType, e.Timestamp);
                }

                ClearPhase();
                State = GestureState.Cancelled;
                return;
            }
        }
    }

    private void ScheduleTimer(Pressing pressing)
    {
        // Without a clock (no attached root), only move and up timestamps can complete the press.
        var clock = Target?.Root?.Clock;
        if (clock is null) {
            return;
        }

        var duration = Duration ?? Settings.LongPressDuration;
        // A negative duration is treated as zero.
        if (duration < TimeSpan.Zero) {
            duration = TimeSpan.Zero;
        }

        pressing.Timer = clock.Schedule(duration, () => {
            pressing.Timer = null;
            // A timer that belongs to a press already cleared or replaced does nothing.
            if (_phase.Value is not Pressing current || !ReferenceEquals(current, pressing)) {
                return;
            }

            // Reports the nominal time (down plus duration) rather than the moment the callback
            // ran.
            Activate(pressing, pressing.DownTimestamp + duration);
        });
    }

    private void ClearPhase()
    {
        if (_phase.Value is Pressing pressing) {
            pressing.Timer?.Dispose();
            pressing.Timer = null;
        }

        _phase = default;
    }

    private void MaybeExpire(Pressing p, TimeSpan timestamp)
    {
        var duration = Duration ?? Settings.LongPressDuration;
        if (timestamp - p.DownTimestamp < duration) {
            return;
        }

        Activate(p, timestamp);
    }

    private void Activate(Pressing p, TimeSpan timestamp)
    {
        // If `Accept` calls back into `OnAccepted` synchronously, the nested `Activate` returns
        // here instead of activating twice.
        if (p.Activating || IsTerminal) {
            return;
        }

        if (_phase.Value is not Pressing current || !ReferenceEquals(current, p)) {
            return;
        }

        // Rechecks the slop at the last known position, since the timer path receives no move of
        // its own.
        if (ExceedsSlop(p.Start, p.Last, MaxDistance, p.PointerType)) {
            State = GestureState.Failed;
            ClearPhase();
            p.Entry.Reject();
            return;
        }

        p.Activating = true;
        try {
            // If `Accept` does not bring the state to `Began`, the press stays pending and a later
            // `OnAccepted` can activate it.
            if (State != GestureState.Began) {
                p.Entry.Accept();
            }

            if (State != GestureState.Began) {
                return;
            }

            // The timer is no longer needed once the press is active.
            p.Timer?.Dispose();
            p.Timer = null;
            _phase = new PhaseState(new Active(p.Last, p.PointerType));
            State = GestureState.Began;
            Dispatch(LongPressPhase.Started, p.Last, p.PointerType, timestamp);
        }
        finally {
            p.Activating = false;
        }
    }

    private void Fail(ArenaEntry entry)
    {
        State = GestureState.Failed;
        ClearPhase();
        entry.Reject();
    }

    private void Dispatch(LongPressPhase phase, Point position, PointerType pointerType, TimeSpan timestamp)
    {
        // With no root, no event is dispatched, but the state changes still apply.
        var root = Target?.Root;
        if (root is null) {
            return;
        }

        var e = new LongPressEvent {
            Position = position,
            Phase = phase,
            PointerType = pointerType,
            Timestamp = timestamp
        };
        root.Input.DispatchGesture(Target!, e, EventKind.LongPress);
    }

    /// <summary>
    /// Mutable record of a press that has not activated yet: start point, latest sample, arena
    /// entry and pending timer.
    /// </summary>
    private sealed class Pressing
    {
        public Pressing(Point start, TimeSpan downTimestamp, PointerType pointerType, ArenaEntry entry)
        {
            Start = start;
            Last = start;
            DownTimestamp = downTimestamp;
            LastTimestamp = downTimestamp;
            PointerType = pointerType;
            Entry = entry;
        }

        public Point Start { get; }

        public Point Last { get; set; }

        public TimeSpan DownTimestamp { get; }

        public TimeSpan LastTimestamp { get; set; }

        public PointerType PointerType { get; }

        public ArenaEntry Entry { get; }

        public IDisposable? Timer { get; set; }

        public bool Activating { get; set; }
    }

    /// <summary>
    /// Holds the pointer type and latest position after activation; `Last` is also reused for the
    /// position of a `Cancelled` event.
    /// </summary>
    private sealed class Active
    {
        public Active(Point last, PointerType pointerType)
        {
            Last = last;
            PointerType = pointerType;
        }

        public Point Last { get; set; }

        public PointerType PointerType { get; }
    }

    /// <summary>
    /// The union's `Value` is a `Pressing`, an `Active`, or null for no press.
    /// </summary>
    [System.Runtime.CompilerServices.Union]
    private struct PhaseState : System.Runtime.CompilerServices.IUnion
    {
        public PhaseState(Pressing value) => Value = value;
        public PhaseState(Active value) => Value = value;
        public object? Value { get; }
    }
}
