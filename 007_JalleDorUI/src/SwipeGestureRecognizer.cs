/*
 * Recognizes a quick single-pointer fling. Samples from the primary pointer feed a velocity
 * tracker, and a swipe counts once the travel exceeds the slop distance and the tracked speed
 * reaches the minimum. A private tagged struct records the start point and the pointer type, and
 * whether the arena entry has already been accepted. The arena can be claimed early during a move
 * or through OnAccepted, but the swipe event is sent only on pointerup, with direction, total
 * distance and final velocity. A slow or short release fails and rejects the entry.
 */
using JalleDor.Css.Values;
using JalleDor.Platform;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace JalleDor.UI;

public sealed class SwipeGestureRecognizer : GestureRecognizer
{
    /// <summary>
    /// Minimum length of the tracker's velocity vector that counts as a swipe; null uses the
    /// settings value.
    /// </summary>
    public float? MinVelocity { get; set; }

    /// <summary>
    /// Passed to ExceedsSlop as its distance argument, both during moves and at the up.
    /// </summary>
    public float? MaxDistance { get; set; }

    protected internal override bool AcceptsPointer(in PointerEvent down) =>
        IsPrimaryPointer(in down);

    /// <summary>
    /// Allowed only when the action does not include PanX.
    /// </summary>
    internal override bool AllowsTouchAction(CssTouchAction action) =>
        (action & CssTouchAction.PanX) == 0;

    protected internal override void OnAccepted(long pointerId)
    {
        // Switching to Accepted makes a later up take the already-accepted path, so the entry is
        // not accepted a second time.
        if (_phase.TryGetValue(out Tracking tracking))
            _phase = new Accepted(tracking.Start, tracking.PointerType);
        base.OnAccepted(pointerId);
    }

    internal override void Reset()
    {
        base.Reset();
        _tracker.Reset();
        _phase = default;
    }

    protected internal override void HandleEvent(in PointerEvent e, ArenaEntry entry)
    {
        switch (e.Type)
        {
            case "pointerdown":
                // Each down starts a new phase and discards old samples, so the velocity reflects
                // only this stroke.
                _phase = new Tracking(e.Position, e.PointerType);
                _tracker.Reset();
                _tracker.AddSample(e.Timestamp, e.Position);
                break;
            case "pointermove" when _phase.TryGetValue(out Tracking tracking):
                _tracker.AddSample(e.Timestamp, e.Position);
                // Accepting here claims the arena during the move; the state becomes Began, but no
                // event is sent until the up.
                if (!IsTerminal
                    && ExceedsSlop(tracking.Start, e.Position, MaxDistance, e.PointerType)
                    && Velocity().Length() >= MinVelocityValue())
                {
                    _phase = new Accepted(tracking.Start, tracking.PointerType);
                    State = GestureState.Began;
                    entry.Accept();
                }
                break;
            // After acceptance a move only adds a sample; both thresholds are checked again at the
            // up.
            case "pointermove" when _phase.TryGetValue(out Accepted _):
                _tracker.AddSample(e.Timestamp, e.Position);
                break;
            case "pointerup" when _phase.TryGetValue(out Tracking tracking):
                Complete(e, entry, tracking.Start, tracking.PointerType, false);
                break;
            case "pointerup" when _phase.TryGetValue(out Accepted accepted):
                Complete(e, entry, accepted.Start, accepted.PointerType, true);
                break;
            case "pointercancel":
                _phase = default;
                State = GestureState.Cancelled;
                break;
        }
    }

    private void Complete(PointerEvent e, ArenaEntry entry, Point start, PointerType pointerType, bool alreadyAccepted)
    {
        // The phase is cleared and the last sample added before the terminal check, so a
        // recognizer that has already failed or been cancelled still ends the stroke.
        _phase = default;
        _tracker.AddSample(e.Timestamp, e.Position);
        if (IsTerminal) return;
        // Distance is measured from the down position, not from the point where the entry was
        // accepted.
        var distance = e.Position - start;
        var velocity = Velocity();
        // Both tests run again even if the entry was accepted during a move, so a fling that slows
        // before release can still fail and reject.
        if (ExceedsSlop(start, e.Position, MaxDistance, e.PointerType) &&
            velocity.Length() >= MinVelocityValue())
        {
            State = GestureState.Ended;
            if (!alreadyAccepted)
                entry.Accept();
            // The event uses the pointer type recorded at down, not the one on the up event.
            Dispatch(in e, pointerType, distance, velocity);
        }
        else
        {
            State = GestureState.Failed;
            entry.Reject();
        }
    }

    private float MinVelocityValue() => MinVelocity ?? Settings.SwipeMinVelocity;

    private Vector2 Velocity() => _tracker.GetVelocity();

    private void Dispatch(in PointerEvent e, PointerType pointerType, Point distance, Vector2 velocity)
    {
        if (Target?.Root is not { } root) return;
        var args = new SwipeEvent
        {
            Direction = DirectionOf(distance),
            Velocity = new Point(velocity.X, velocity.Y),
            Distance = distance,
            Position = e.Position,
            PointerType = pointerType,
            Timestamp = e.Timestamp
        };
        root.Input.DispatchGesture(Target, args, EventKind.Swipe);
    }

    private static SwipeDirection DirectionOf(Point distance)
    {
        // Ties go horizontal, and a zero component picks Right or Down. For example, (30, -40) has
        // the larger Y, so it is Up.
        if (MathF.Abs(distance.X) >= MathF.Abs(distance.Y))
            return distance.X >= 0 ? SwipeDirection.Right : SwipeDirection.Left;
        return distance.Y >= 0 ? SwipeDirection.Down : SwipeDirection.Up;
    }

    private readonly record struct Tracking(Point Start, PointerType PointerType);

    private readonly record struct Accepted(Point Start, PointerType PointerType);

    [Union]
    private readonly struct PhaseState
    {
        private const byte TagTracking = 1;
        private const byte TagAccepted = 2;

        private readonly Point _start;
        private readonly byte _tag;
        private readonly PointerType _pointerType;

        public PhaseState(Tracking t)
        {
            _tag = TagTracking;
            _start = t.Start;
            _pointerType = t.PointerType;
        }

        public PhaseState(Accepted a)
        {
            _tag = TagAccepted;
            _start = a.Start;
            _pointerType = a.PointerType;
        }

        public static implicit operator PhaseState(Tracking t) => new(t);

        public static implicit operator PhaseState(Accepted a) => new(a);

        public bool HasValue => _tag != 0;

        public object? Value => _tag switch
        {
            TagTracking => new Tracking(_start, _pointerType),
            TagAccepted => new Accepted(_start, _pointerType),
            _ => null
        };

        public bool TryGetValue(out Tracking value)
        {
            if (_tag == TagTracking)
            {
                value = new Tracking(_start, _pointerType);
                return true;
            }
            value = default;
            return false;
        }

        public bool TryGetValue(out Accepted value)
        {
            if (_tag == TagAccepted)
            {
                value = new Accepted(_start, _pointerType);
                return true;
            }
            value = default;
            return false;
        }
    }

    private PhaseState _phase;

    /// <summary>
    /// Reset on each down and in Reset, so samples never span two strokes.
    /// </summary>
    private readonly VelocityTracker _tracker = new();
}
