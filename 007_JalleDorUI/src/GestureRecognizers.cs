using System;
using System.Runtime.CompilerServices;
using JalleDor.Css.Values;
using JalleDor.Platform;

namespace JalleDor.UI;

// ── PanGestureRecognizer ────────────────────────────────────────────────────
//
// A pan recognizer has an Axis (which component of motion it acts on) AND the element's
// TouchAction (which axes the element permits). Both must agree before the recognizer
// acts on an axis:
//
//     allowed(axis) = author wants the axis   AND   TouchAction permits the axis
//
// with `auto` / `manipulation` deferring entirely to the author's request. When that
// intersection is EMPTY the recognizer rejects before ever accepting.
//
// With LockAxis on and both axes allowed, a motion whose dominant axis beats the minor
// axis by the lock ratio reports only the dominant axis.

/// <summary>
/// Recognizes a single-pointer drag on the <c>pointerdown</c>/<c>pointermove</c>/<c>pointerup</c>
/// events, reporting position, delta, total offset and velocity.
/// </summary>
public sealed class PanGestureRecognizer : GestureRecognizer
{
    private readonly VelocityTracker _tracker = new();
    private PhaseState _phase;

    /// <summary>
    /// The movement tolerance past which a press becomes a drag. <c>null</c> (the default)
    /// leaves the decision to the configured settings.
    /// </summary>
    public float? MaxDistance { get; set; }

    /// <summary>Which axis (or axes) the recognizer acts on before touch-action filtering.</summary>
    public PanAxis Axis { get; set; }

    /// <summary>
    /// When two axes are allowed and <see cref="LockAxis"/> is on, a displacement whose
    /// dominant axis beats this multiple of the minor axis locks to one direction. <c>null</c>
    /// (the default) reads Settings.AxisLockRatio at the moment the decision is made.
    /// </summary>
    public float? AxisLockRatio { get; set; }

    /// <summary>
    /// Whether a diagonal drag is locked to its dominant axis. Has no effect when only
    /// one axis is permitted.
    /// </summary>
    public bool LockAxis { get; set; } = true;

    /// <summary>Raised when the recognizer claims the gesture.</summary>
    public event Action<PanEvent>? Started;
    /// <summary>Raised for each move while the claimed drag is in flight.</summary>
    public event Action<PanEvent>? Changed;
    /// <summary>Raised once when the claimed gesture ends through pointer-up.</summary>
    public event Action<PanEvent>? Ended;
    /// <summary>Raised once when the claimed gesture is cancelled.</summary>
    public event Action<PanEvent>? Cancelled;

    // The recognizer's phase: a press awaiting enough motion, or claimed until the drag ends.
    private readonly record struct Pending(Point Start);
    /// <summary>
    /// LockX and LockY mark axes that are zeroed in every reported delta and total. They are fixed
    /// at the claiming move and kept for the rest of the drag.
    /// </summary>
    private readonly record struct Active(Point Start, Point Last, bool LockX, bool LockY)
    {
        // The offset from Start with the locked axes zeroed.
        public Point LockedTotal(Point position)
        {
            Point offset = position - Start;
            return new Point(LockX ? 0f : offset.X, LockY ? 0f : offset.Y);
        }

        public Point LockedDelta(Point delta) => new(LockX ? 0f : delta.X, LockY ? 0f : delta.Y);
    }

    // A union discriminated by an explicit tag byte, constructed through each variant's
    // implicit conversion.
    [Union]
    private readonly struct PhaseState
    {
        /// <summary>
        /// Tags start at 1, so a default PhaseState (tag 0) means no phase at all. Reset and the
        /// end paths rely on that by assigning default.
        /// </summary>
        private const byte TagPending = 1;
        private const byte TagActive = 2;

        private readonly Point _start;
        private readonly Point _last;
        private readonly byte _tag;
        private readonly bool _lockX;
        private readonly bool _lockY;

        public PhaseState(Pending p)
        {
            _tag = TagPending;
            _start = p.Start;
            _last = default;
            _lockX = false;
            _lockY = false;
        }

        public PhaseState(Active a)
        {
            _tag = TagActive;
            _start = a.Start;
            _last = a.Last;
            _lockX = a.LockX;
            _lockY = a.LockY;
        }

        public static implicit operator PhaseState(Pending p) => new(p);

        public static implicit operator PhaseState(Active a) => new(a);

        public bool HasValue => _tag != 0;

        /// <summary>
        /// Each read builds a fresh variant from the stored fields and boxes it. A default state
        /// yields null.
        /// </summary>
        public object? Value => _tag switch
        {
            TagPending => new Pending(_start),
            TagActive => new Active(_start, _last, _lockX, _lockY),
            _ => null,
        };

        public bool TryGetValue(out Pending value)
        {
            if (_tag == TagPending)
            {
                value = new Pending(_start);
                return true;
            }
            value = default;
            return false;
        }

        public bool TryGetValue(out Active value)
        {
            if (_tag == TagActive)
            {
                value = new Active(_start, _last, _lockX, _lockY);
                return true;
            }
            value = default;
            return false;
        }
    }

    protected internal override bool AcceptsPointer(in PointerEvent down) => IsPrimaryPointer(in down);

    // Every touch-action except `none` lets the pan recognizer observe the pointer.
    internal override bool AllowsTouchAction(CssTouchAction action)
        => (action & CssTouchAction.None) == 0;

    protected internal override void OnAccepted(long pointerId)
    {
    }

    internal override void Reset()
    {
        base.Reset();
        _phase = default;
    }

    protected internal override void HandleEvent(in PointerEvent e, ArenaEntry entry)
    {
        switch (e.Type)
        {
            case "pointerdown":
            {
                // A pointerdown's coordinates are its press position; it carries no motion to
                // evaluate.
                _phase = new Pending(e.Position);
                // Clearing the tracker on every press keeps samples from an earlier drag out of
                // this drag's velocity.
                _tracker.Reset();
                _tracker.AddSample(e.Timestamp, e.Position);
                break;
            }
            case "pointermove":
            {
                // Every move is velocity data first — folded in BEFORE any decision, so an
                // evaluation sees the sample it is about to act on.
                _tracker.AddSample(e.Timestamp, e.Position);
                // The sample is recorded even after the gesture has reached a terminal state, but
                // no phase decision is made then.
                if (IsTerminal) break;

                switch (_phase)
                {
                    case Pending(var start):
                    {
                        // Has the displacement since the press crossed the slop on an allowed axis?
                        if (!ExceedsSlop(start, e.Position, MaxDistance, e.PointerType)) break;
                        // The axis check runs only after the slop is crossed, so a small jitter
                        // never rejects the entry. ResolveAxis sets Failed and rejects on its own
                        // when it returns false.
                        if (!ResolveAxis(e.Position - start, entry, out bool lockX, out bool lockY)) break;

                        // Accept, anchoring the phase at the claiming sample.
                        entry.Accept();
                        Active a;
                        // The local copy holds the lock flags just chosen, so Started reports a
                        // locked total. Its delta is zero because nothing has been reported yet.
                        _phase = a = new Active(start, e.Position, lockX, lockY);
                        State = GestureState.Began;
                        // Capture keeps later moves and the up routed here after the pointer
                        // leaves the element.
                        Target?.SetPointerCapture(e.PointerId);
                        Dispatch(GesturePhase.Started, in e, Point.Zero, a.LockedTotal(e.Position), (Point)_tracker.GetVelocity());
                        break;
                    }

                    case Active a:
                    {
                        // The delta is taken against the previous Last before the phase is
                        // replaced. The lock flags carried over unchanged.
                        Point delta = e.Position - a.Last;
                        _phase = a with { Last = e.Position };
                        State = GestureState.Changed;
                        Dispatch(GesturePhase.Changed, in e, a.LockedDelta(delta), a.LockedTotal(e.Position), (Point)_tracker.GetVelocity());
                        break;
                    }
                }
                break;
            }
            case "pointerup":
            {
                // A press that never claimed is silently released.
                if (_phase is not Active a || IsTerminal) break;

                // The up position is added as a final sample so the Ended velocity includes it.
                _tracker.AddSample(e.Timestamp, e.Position);
                State = GestureState.Ended;
                // The phase is cleared before dispatching, so a handler that sees this recognizer
                // finds no active drag. Capture is released only after the event.
                _phase = default;
                Dispatch(GesturePhase.Ended, in e, Point.Zero, a.LockedTotal(e.Position), (Point)_tracker.GetVelocity());
                Target?.ReleasePointerCapture(e.PointerId);
                break;
            }
            case "pointercancel":
            {
                // A claimed gesture reports Cancelled with its total offset and no velocity.
                if (_phase is Active { } a && !IsTerminal)
                {
                    State = GestureState.Cancelled;
                    // Velocity is default here, never a tracker reading.
                    Dispatch(GesturePhase.Cancelled, in e, Point.Zero, a.LockedTotal(e.Position), default);
                }
                else
                {
                    // A press that never claimed is cancelled without an event.
                    State = GestureState.Cancelled;
                }
                _phase = default;
                // Capture is released whether or not the drag was claimed.
                Target?.ReleasePointerCapture(e.PointerId);
                break;
            }
        }
    }

    // Resolve which axes the recognizer may act on for this displacement, given the author's
    // Axis and the element's touch-action. `total` is the motion since the press. Rejects the
    // arena entry when nothing is permitted.
    private bool ResolveAxis(Point total, ArenaEntry entry, out bool lockX, out bool lockY)
    {
        lockX = lockY = false;

        // Any Axis other than Y wants X, and any other than X wants Y.
        bool wantX = Axis is not PanAxis.Y;
        bool wantY = Axis is not PanAxis.X;

        switch (TouchAction)
        {
            // `auto` and `manipulation` defer to the author.
            case CssTouchAction.Auto:
            case CssTouchAction.Manipulation:
                break;

            // Any other set: intersect the author's axes with the element's pan bits.
            default:
                // Either direction bit or PanX counts as owning the whole axis. Left and right,
                // like up and down, are not told apart.
                bool ownsX = (TouchAction & (CssTouchAction.PanLeft | CssTouchAction.PanRight | CssTouchAction.PanX)) != 0;
                bool ownsY = (TouchAction & (CssTouchAction.PanUp | CssTouchAction.PanDown | CssTouchAction.PanY)) != 0;
                wantX &= ownsX;
                wantY &= ownsY;
                break;
        }

        // Nothing permitted: never accept.
        if (!wantX && !wantY)
        {
            State = GestureState.Failed;
            entry.Reject();
            return false;
        }

        // Only one axis permitted: a motion mostly along the OTHER axis is not ours.
        if (wantX != wantY)
        {
            float totalX = MathF.Abs(total.X), totalY = MathF.Abs(total.Y);
            // Equal magnitudes are not rejected. With only X allowed, a total of (3, 5) rejects
            // and (5, 5) accepts.
            if ((!wantX && totalX > totalY) || (!wantY && totalY > totalX))
            {
                State = GestureState.Failed;
                entry.Reject();
                return false;
            }
        }

        // Commit the allowed set, locked to one axis when lock is on and the motion is
        // mostly along one.
        lockX = !wantX;
        lockY = !wantY;
        if (LockAxis && wantX && wantY)
        {
            // The ratio is read once, at the claiming move. Later changes to either source do not
            // affect a drag already in flight.
            float ratio = AxisLockRatio ?? Settings.AxisLockRatio;
            // With ratio 2, a total of (10, 3) sets only lockY and reports X alone. A total of
            // (10, 8) locks neither and reports both. A total of (10, 0) sets lockY. A ratio below
            // 1 can set both, e.g. 0.5 with (10, 8), zeroing every report.
            lockX = MathF.Abs(total.Y) > ratio * MathF.Abs(total.X);
            lockY = MathF.Abs(total.X) > ratio * MathF.Abs(total.Y);
        }
        return true;
    }

    private void Dispatch(GesturePhase phase, in PointerEvent e, Point delta, Point total, Point velocity)
    {
        var args = new PanEvent
        {
            Position = e.Position,
            Delta = delta,
            Total = total,
            Velocity = velocity,
            Phase = phase,
            Timestamp = e.Timestamp,
        };
        switch (phase)
        {
            // The recognizer's own events fire first, then the gesture is routed through the
            // root's input.
            case GesturePhase.Started: Started?.Invoke(args); break;
            case GesturePhase.Changed: Changed?.Invoke(args); break;
            case GesturePhase.Ended: Ended?.Invoke(args); break;
            case GesturePhase.Cancelled: Cancelled?.Invoke(args); break;
        }
        // With no target or root, only the recognizer's own events fire.
        UIRoot? root = Target?.Root;
        root?.Input.DispatchGesture(Target, args, EventKind.Pan);
    }
}

// ── PinchGestureRecognizer ──────────────────────────────────────────────────

// Pinch tracks the Euclidean distance between the TWO pointers of a two-finger contact and
// reports the changed distance as a `Scale` factor (current distance ÷ distance at touch).
// It observes every pointer (UsesAllPointers), so it receives the pair through
// HandleMultiPointer rather than HandleEvent.

/// <summary>
/// Recognizes a two-pointer pinch gesture via the all-pointer event path.
/// </summary>
public sealed class PinchGestureRecognizer : GestureRecognizer
{
    // Tracking — both fingers are down, the distance has not yet changed by the threshold —
    // or Active once it has.
    private readonly record struct Tracking(float StartDistance);
    /// <summary>
    /// LastScale is the cumulative scale last reported, kept so each Changed can report its step.
    /// </summary>
    private readonly record struct Active(float StartDistance, float LastScale);

    // A union discriminated by an explicit tag byte, constructed through each variant's
    // implicit conversion.
    [Union]
    private readonly struct PhaseState
    {
        private const byte TagTracking = 1;
        private const byte TagActive = 2;

        private readonly float _startDistance;
        private readonly float _lastScale;
        private readonly byte _tag;

        public PhaseState(Tracking t)
        {
            _tag = TagTracking;
            _startDistance = t.StartDistance;
            // Tracking never reads this field.
            _lastScale = 0;
        }

        public PhaseState(Active a)
        {
            _tag = TagActive;
            _startDistance = a.StartDistance;
            _lastScale = a.LastScale;
        }

        public static implicit operator PhaseState(Tracking t) => new(t);

        public static implicit operator PhaseState(Active a) => new(a);

        public bool HasValue => _tag != 0;

        public object? Value => _tag switch
        {
            TagTracking => new Tracking(_startDistance),
            TagActive => new Active(_startDistance, _lastScale),
            _ => null,
        };

        public bool TryGetValue(out Tracking value)
        {
            if (_tag == TagTracking)
            {
                value = new Tracking(_startDistance);
                return true;
            }
            value = default;
            return false;
        }

        public bool TryGetValue(out Active value)
        {
            if (_tag == TagActive)
            {
                value = new Active(_startDistance, _lastScale);
                return true;
            }
            value = default;
            return false;
        }
    }

    private PhaseState _phase;

    /// <summary>
    /// The scale change past which the pinch starts. <c>null</c> (the default) reads
    /// Settings.PinchScaleThreshold at the moment the decision is made.
    /// </summary>
    public float? ScaleThreshold { get; set; }

    internal override bool UsesAllPointers => true;

    internal override bool AllowsTouchAction(CssTouchAction action) => AllowsTwoPointerTouchAction(action);

    protected internal override void HandleEvent(in PointerEvent e, ArenaEntry entry)
    {
        // Pinch works on the pointer pair only; see HandleMultiPointer.
    }

    internal override void Reset()
    {
        base.Reset();
        _phase = default;
    }

    internal override void HandleMultiPointer(in MultiPointerEvent e)
    {
        switch (e.Type)
        {
            case "pointerdown":
            {
                // A further pointerdown while a phase exists keeps the original StartDistance
                // rather than restarting.
                if (_phase.HasValue) break;

                Point first = e.First.Position, second = e.Second.Position;
                _phase = new Tracking(Distance(first, second));
                State = GestureState.Possible;
                break;
            }

            case "pointermove":
            {
                if (!_phase.HasValue) break;

                switch (_phase)
                {
                    case Tracking(var start):
                    {
                        float distance = Distance(e.First.Position, e.Second.Position);
                        // While the touch distance stays near zero the phase remains Tracking.
                        // Each move retries with the new distance as the base.
                        if (start <= 0.0001f)
                        {
                            // Degenerate at touch (two pointers in the same position) — adopt
                            // this distance as StartDistance rather than dividing by zero.
                            _phase = new Tracking(distance);
                            break;
                        }
                        // Scale is always relative to the touch distance. With start 100 and
                        // distance 112, cum is 1.12, and a threshold of 0.1 starts the pinch.
                        // Shrinking to 88 starts it too. A change exactly equal to the threshold
                        // also starts it.
                        float cum = distance / start;
                        if (MathF.Abs(cum - 1.0f) < Threshold()) break;
                        _phase = new Active(start, cum);
                        State = GestureState.Began;
                        // DeltaScale on Started is measured from 1.0, so here it is 0.12.
                        Dispatch(GesturePhase.Started, cum, cum - 1.0f, e.Focus, e.Changed.PointerType, e.Timestamp);
                        break;
                    }

                    case Active(var start, var last):
                    {
                        float cum = Distance(e.First.Position, e.Second.Position) / start;
                        // This step is relative to the previous report. With start 100, last 1.12
                        // and distance 118, cum is 1.18 and delta is 0.06.
                        float delta = cum - last;
                        _phase = new Active(start, cum);
                        State = GestureState.Changed;
                        Dispatch(GesturePhase.Changed, cum, delta, e.Focus, e.Changed.PointerType, e.Timestamp);
                        break;
                    }
                }
                break;
            }

            // The first lifted pointer ends an active pinch; a pinch that never started fails.
            case "pointerup":
            {
                // Ended repeats the last reported scale with a zero step; the up event's positions
                // are not measured.
                if (_phase is Active(_, var last))
                {
                    _phase = default;
                    State = GestureState.Ended;
                    Dispatch(GesturePhase.Ended, last, 0f, e.Focus, e.Changed.PointerType, e.Timestamp);
                }
                else if (_phase is Tracking)
                {
                    _phase = default;
                    // Lifting a finger before the threshold was crossed fails the pinch without
                    // any event.
                    State = GestureState.Failed;
                }
                break;
            }

            case "pointercancel":
            {
                // Only an active pinch reports Cancelled. The state is set to Cancelled in every
                // case, including when nothing was tracked.
                if (_phase is Active(_, var last))
                {
                    Dispatch(GesturePhase.Cancelled, last, 0f, e.Focus, e.Changed.PointerType, e.Timestamp);
                }
                _phase = default;
                State = GestureState.Cancelled;
                break;
            }
        }
    }

    private float Threshold()
    {
        // The threshold is read on every move, so changing either source affects a pinch still in
        // Tracking.
        float t = ScaleThreshold ?? Settings.PinchScaleThreshold;

        // A negative threshold is treated as zero.
        return t is < 0 ? 0 : t;
    }

    private static float Distance(Point a, Point b)
    {
        Point d = b - a;
        return MathF.Sqrt((d.X * d.X) + (d.Y * d.Y));
    }

    private void Dispatch(GesturePhase phase, float scale, float deltaScale, Point focus, PointerType pointerType, TimeSpan timestamp)
    {
        UIRoot? root = Target?.Root;
        // Without a root, no pinch event is raised at all, since this class has no events of its
        // own.
        if (root is null) return;

        var args = new PinchEvent
        {
            Scale = scale,
            DeltaScale = deltaScale,
            Focus = focus,
            Phase = phase,
            PointerType = pointerType,
            Timestamp = timestamp,
        };
        root.Input.DispatchGesture<PinchEvent>(Target, args, EventKind.Pinch);
    }
}
