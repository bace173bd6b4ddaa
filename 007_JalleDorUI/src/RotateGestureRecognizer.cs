/*
 * Recognizes a two-finger rotation from paired pointer events. On each move it measures the angle
 * of the line from the first pointer to the second and adds the signed change in degrees to a
 * running total. A private tagged struct holds the phase: empty, tracking below the threshold, or
 * active. HandleMultiPointer moves between these phases, sets State and sends rotate events to the
 * target's root input. No event goes out until the total reaches the threshold in either
 * direction; after that each move reports the total and its step, and an up or cancel reports the
 * total.
 */
using JalleDor.Css.Values;
using JalleDor.Platform;
using System.Runtime.CompilerServices;

namespace JalleDor.UI;

public sealed class RotateGestureRecognizer : GestureRecognizer
{
    /// <summary>
    /// Degrees of rotation, of either sign, needed before the gesture begins; null falls back to
    /// the settings value, and a negative value acts as zero.
    /// </summary>
    public float? AngleThreshold { get; set; }

    internal override bool UsesAllPointers => true;

    internal override bool AllowsTouchAction(CssTouchAction action) =>
        AllowsTwoPointerTouchAction(action);

    /// <summary>
    /// Empty because rotation is driven only through HandleMultiPointer.
    /// </summary>
    protected internal override void HandleEvent(in PointerEvent e, ArenaEntry entry) { }

    internal override void Reset()
    {
        base.Reset();
        // Resetting the phase to its default tag drops any tracked or active rotation, so the next
        // pointerdown starts a new baseline.
        _phase = default;
    }

    internal override void HandleMultiPointer(in MultiPointerEvent e)
    {
        switch (e.Type)
        {
            // Only the first pointerdown seeds the baseline angle; later downs while a phase
            // exists are ignored, so the running total is kept.
            case "pointerdown" when !_phase.HasValue:
                _phase = new Tracking(Angle(e.First.Position, e.Second.Position));
                State = GestureState.Possible;
                break;
            case "pointerdown": break;
            case "pointermove" when _phase.TryGetValue(out Tracking t):
                var angle = Angle(e.First.Position, e.Second.Position);
                // The radian difference is converted to degrees and wrapped, so crossing the atan2
                // seam does not read as a near-full turn.
                var incremental = NormalizeDegrees((angle - t.LastAngle) * (180 / MathF.PI));
                var accumulated = t.AccumulatedDegrees + incremental;
                // Compared by absolute value, so clockwise and counter-clockwise both qualify;
                // with a threshold of 15, a total of -16 begins the gesture.
                if (MathF.Abs(accumulated) < Threshold())
                    _phase = new Tracking(angle, accumulated);
                else
                {
                    _phase = new Active(angle, accumulated);
                    State = GestureState.Began;
                    // The Started event carries the whole total as both angle and delta, because
                    // no earlier event reported any of it.
                    Dispatch(GesturePhase.Started, accumulated, accumulated, e.Focus, e.Changed.PointerType, e.Timestamp);
                }
                break;
            case "pointermove" when _phase.TryGetValue(out Active a):
                var currentAngle = Angle(e.First.Position, e.Second.Position);
                var delta = NormalizeDegrees((currentAngle - a.LastAngle) * (180 / MathF.PI));
                var total = a.AccumulatedDegrees + delta;
                _phase = new Active(currentAngle, total);
                State = GestureState.Changed;
                Dispatch(GesturePhase.Changed, total, delta, e.Focus, e.Changed.PointerType, e.Timestamp);
                break;
            case "pointermove": break;
            case "pointerup" when _phase.TryGetValue(out Active active):
                _phase = default;
                State = GestureState.Ended;
                // Delta is 0 because the up adds no rotation; the angle is the total from the last
                // move.
                Dispatch(GesturePhase.Ended, active.AccumulatedDegrees, 0, e.Focus, e.Changed.PointerType, e.Timestamp);
                break;
            case "pointerup" when _phase.TryGetValue(out Tracking _):
                _phase = default;
                // Lifting before the threshold was reached means no rotation was recognized, so no
                // event is sent.
                State = GestureState.Failed;
                break;
            case "pointerup": break;
            case "pointercancel":
                // A Cancelled event is sent only if Started was sent; the state becomes Cancelled
                // in every phase, including the empty one.
                if (_phase.TryGetValue(out Active cancelled))
                    Dispatch(GesturePhase.Cancelled, cancelled.AccumulatedDegrees, 0, e.Focus,
                        e.Changed.PointerType, e.Timestamp);
                _phase = default;
                State = GestureState.Cancelled;
                break;
        }
    }

    private float Threshold()
    {
        var value = AngleThreshold ?? Settings.RotateAngleThreshold;
        return value < 0 ? 0 : value;
    }

    private static float Angle(Point a, Point b) => MathF.Atan2(b.Y - a.Y, b.X - a.X);

    /// <summary>
    /// Wraps into (-180, 180]. Going from 170° to -170° gives -340; % 360 leaves -340, then adding
    /// 360 gives 20.
    /// </summary>
    private static float NormalizeDegrees(float degrees)
    {
        degrees %= 360;
        if (degrees > 180) degrees -= 360;
        else if (degrees <= -180) degrees += 360;
        return degrees;
    }

    private void Dispatch(GesturePhase phase, float angleDegrees, float deltaDegrees,
        Point focus, PointerType pointerType, TimeSpan timestamp)
    {
        // With no target or no root the event is dropped, while the state changes made by the
        // caller still apply.
        if (Target?.Root is not { } root) return;
        var args = new RotateEvent
        {
            AngleDegrees = angleDegrees,
            DeltaDegrees = deltaDegrees,
            Focus = focus,
            Phase = phase,
            PointerType = pointerType,
            Timestamp = timestamp
        };
        root.Input.DispatchGesture(Target, args, EventKind.Rotate);
    }

    private readonly record struct Tracking(float LastAngle, float AccumulatedDegrees = 0);

    private readonly record struct Active(float LastAngle, float AccumulatedDegrees);

    [Union]
    private readonly struct PhaseState
    {
        private const byte TagTracking = 1;
        private const byte TagActive = 2;

        private readonly float _lastAngle;
        private readonly float _accumulatedDegrees;
        private readonly byte _tag;

        public PhaseState(Tracking t)
        {
            _tag = TagTracking;
            _lastAngle = t.LastAngle;
            _accumulatedDegrees = t.AccumulatedDegrees;
        }

        public PhaseState(Active a)
        {
            _tag = TagActive;
            _lastAngle = a.LastAngle;
            _accumulatedDegrees = a.AccumulatedDegrees;
        }

        public static implicit operator PhaseState(Tracking t) => new(t);

        public static implicit operator PhaseState(Active a) => new(a);

        public bool HasValue => _tag != 0;

        /// <summary>
        /// Boxes a new copy of the current case, or returns null when the phase is empty.
        /// </summary>
        public object? Value => _tag switch
        {
            TagTracking => new Tracking(_lastAngle, _accumulatedDegrees),
            TagActive => new Active(_lastAngle, _accumulatedDegrees),
            _ => null
        };

        public bool TryGetValue(out Tracking value)
        {
            if (_tag == TagTracking)
            {
                value = new Tracking(_lastAngle, _accumulatedDegrees);
                return true;
            }
            value = default;
            return false;
        }

        public bool TryGetValue(out Active value)
        {
            if (_tag == TagActive)
            {
                value = new Active(_lastAngle, _accumulatedDegrees);
                return true;
            }
            value = default;
            return false;
        }
    }

    private PhaseState _phase;
}
