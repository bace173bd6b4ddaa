using System;
using System.Numerics;
using JalleDor.Layout;
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>
/// A swipe that *begins at a screen edge* and travels *inward*, direction
/// derived from the starting edge: on the left edge travel right, on the
/// right edge travel left, on the top edge travel down, on the bottom edge
/// travel up. Any edge is accepted by default; <see cref="Edge"/> restricts
/// the recognizer to one.
/// <para>
/// Edge: the pointer-down must land within
/// <see cref="EdgeWidth"/> of a viewport edge. The start edge
/// is fixed at pointer-down as <see cref="Edge"/> if set; otherwise it is
/// the first of left, right, top and bottom whose strip holds the contact
/// point. A pointer-down in the interior - outside every edge strip - never
/// begins a swipe; the recognizer fails and stays out of the arena's way.
/// </para>
/// <para>
/// Inward, not "parallel": a swipe that travels past the slop along the
/// edge or back toward it fails and never fires. Once the inward travel
/// clears the slop the recognizer accepts in the arena.
/// </para>
/// <para>
/// Velocity: the <see cref="VelocityTracker"/> samples taken during the
/// contact give the velocity reported on release.
/// </para>
/// </summary>
/// <remarks>
/// Phases: `Tracking` → [inward travel clears slop] → `Active` →
/// [release] → `EdgeSwipeEvent`, phase cleared.
/// </remarks>
public sealed class EdgeSwipeGestureRecognizer : GestureRecognizer
{
    /// <summary>
    /// Width of the edge strip for this recognizer.
    /// Default: 20.
    /// </summary>
    public float EdgeWidth { get; set; } = 20f;

    /// <summary>
    /// Null accepts any edge. When set, only a down inside that edge's strip can begin a swipe, and
    /// that edge is always the one reported.
    /// </summary>
    public EdgeSwipeEdge? Edge { get; set; } = null;

    private readonly VelocityTracker _tracker = new();
    private PhaseState _phase;

    /// <summary>
    /// Interior downs are turned away here. The pointerdown handler runs the same edge test again
    /// against the viewport at that moment.
    /// </summary>
    protected internal override bool AcceptsPointer(in PointerEvent down)
        => IsPrimaryPointer(in down) && TryEdgeOf(down.Position, out _);

    // An edge swipe is allowed under every touch-action value.
    internal override bool AllowsTouchAction(JalleDor.Css.Values.CssTouchAction action) => true;

    /// <summary>
    /// The arena verdict changes nothing here: phase and State advance only from pointer events,
    /// and Began is set when the slop clears.
    /// </summary>
    protected internal override void OnAccepted(long pointerId)
    {
    }

    internal override void Reset()
    {
        base.Reset();
        // The tracker and phase are cleared along with the base state, so no sample or start point
        // carries into the next contact.
        _tracker.Reset();
        _phase = default;
    }

    protected internal override void HandleEvent(in PointerEvent e, ArenaEntry entry)
    {
        switch (e.Type)
        {
            case "pointerdown":
                // The down is the first velocity sample, and the reset drops samples from any
                // earlier contact.
                _tracker.Reset();
                _tracker.AddSample(e.Timestamp, e.Position);

                if (!TryEdgeOf(e.Position, out EdgeSwipeEdge edge))
                {
                    _phase = default;
                    // Failing at the down keeps an interior contact out of the arena. Later moves
                    // find no phase and are ignored.
                    State = GestureState.Failed;
                    entry.Reject();
                    return;
                }

                _phase = new Tracking(e.Position, e.PointerType, edge);
                return;

            case "pointermove":
                // There is no phase before a down, or after failure, release or cancel. Such moves
                // are dropped without sampling.
                if (!_phase.HasValue)
                {
                    return;
                }

                if (_phase is Active)
                {
                    // Once active, every move is sampled and reported as Changed, and direction is
                    // no longer checked.
                    _tracker.AddSample(e.Timestamp, e.Position);
                    if (IsTerminal)
                    {
                        break;
                    }

                    State = GestureState.Changed;
                    break;
                }

                if (_phase is not Tracking entry_)
                {
                    break;
                }

                _tracker.AddSample(e.Timestamp, e.Position);

                if (IsTerminal)
                {
                    break;
                }

                // This is total travel from the down, not the last step. On the left edge, start
                // (5, 200) and now (30, 204) give inward 25.
                Point total = e.Position - entry_.Start;
                float inward = InwardDistance(entry_.Edge, total);
                // Slop depends on the pointer type, so the travel needed before acceptance can
                // differ between pointer types.
                float slop = Settings.SlopFor(e.PointerType);

                // The test is strictly greater, so travel exactly equal to the slop keeps
                // tracking.
                if (inward > slop)
                {
                    // The start point and edge carry over, so the reported distance is measured
                    // from the down, not from where the slop cleared.
                    _phase = new Active(entry_.Start, entry_.PointerType, entry_.Edge);
                    State = GestureState.Began;
                    entry.Accept();
                }
                else if (inward <= 0 && total.Length > slop)
                {
                    // The swipe is moving parallel to the edge or back toward
                    // it — ruled out, never re-admitted.
                    _phase = default;
                    State = GestureState.Failed;
                    entry.Reject();
                }

                // Small inward travel with large sideways drift matches neither branch. On the
                // left edge, total (3, 50) with slop 10 keeps tracking.
                break;

            case "pointerup":
                if (_phase is Active active)
                {
                    // The phase is cleared before the terminal check, so a terminal recognizer
                    // still leaves no active swipe behind.
                    _phase = default;

                    _tracker.AddSample(e.Timestamp, e.Position);
                    if (IsTerminal)
                    {
                        break;
                    }

                    State = GestureState.Ended;
                    // Distance is the whole vector from the down, sideways travel included.
                    // Velocity includes the release sample.
                    Dispatch(in e, active.Edge, active.PointerType, e.Position - active.Start, _tracker.GetVelocity());
                }
                else if (_phase is Tracking)
                {
                    // A flick that never crossed the slop.
                    _phase = default;

                    // A release inside the slop fails without dispatching any event.
                    _tracker.AddSample(e.Timestamp, e.Position);
                    if (IsTerminal)
                    {
                        break;
                    }

                    State = GestureState.Failed;
                }
                break;

            case "pointercancel":
                // Cancel adds no sample and dispatches nothing, whatever the phase.
                _phase = default;

                State = GestureState.Cancelled;
                break;
        }
    }

    /// <summary>
    /// The start edge of <paramref name="position"/>, if it lies within
    /// <see cref="EdgeWidth"/> of a viewport edge. With <see cref="Edge"/>
    /// set, only that edge's strip counts; otherwise left, right, top and
    /// bottom are checked in that order.
    /// </summary>
    private bool TryEdgeOf(Point position, out EdgeSwipeEdge edge)
    {
        // This is a placeholder value. Callers read edge only when this returns true.
        edge = EdgeSwipeEdge.Left;

        // Without a root, or with a zero or negative viewport size, no point counts as an edge.
        if (Target?.Root?.ViewportSize is not Size viewport
            || viewport.Width <= 0 || viewport.Height <= 0)
        {
            return false;
        }

        // A negative width is treated as zero, which leaves only points at or beyond the boundary.
        // For example, X of 0 still counts as left.
        float strip = EdgeWidth > 0 ? EdgeWidth : 0f;

        if (Edge is EdgeSwipeEdge specified)
        {
            // Boundaries are inclusive: width 400 with strip 20 puts X = 380 in the right strip.
            bool inStrip = specified switch
            {
                EdgeSwipeEdge.Left => position.X <= strip,
                EdgeSwipeEdge.Right => position.X >= viewport.Width - strip,
                EdgeSwipeEdge.Top => position.Y <= strip,
                _ => position.Y >= viewport.Height - strip,
            };

            if (!inStrip)
            {
                return false;
            }

            edge = specified;
            return true;
        }

        // The order breaks ties at corners. With strip 20, (5, 5) lies in both the left and top
        // strips and resolves to Left. On a viewport narrower than two strips, left also wins over
        // right.
        EdgeSwipeEdge? nearest =
            position.X <= strip ? EdgeSwipeEdge.Left
            : position.X >= viewport.Width - strip ? EdgeSwipeEdge.Right
            : position.Y <= strip ? EdgeSwipeEdge.Top
            : position.Y >= viewport.Height - strip ? EdgeSwipeEdge.Bottom
            : null;

        if (nearest is null)
        {
            return false;
        }

        edge = nearest.Value;
        return true;
    }

    /// <summary>
    /// Signed distance travelled inward: along the travel axis, positive
    /// away from the start edge.
    /// </summary>
    private static float InwardDistance(EdgeSwipeEdge edge, Point total) => edge switch
    {
        EdgeSwipeEdge.Left => total.X,
        EdgeSwipeEdge.Right => -total.X,
        EdgeSwipeEdge.Top => total.Y,
        _ => -total.Y,
    };

    private void Dispatch(
        in PointerEvent e,
        EdgeSwipeEdge edge,
        PointerType pointerType,
        Point distance,
        Vector2 velocity)
    {
        // Without a root the swipe ends silently, although State has already been set to Ended.
        UIRoot? root = Target?.Root;
        if (root is null)
        {
            return;
        }

        EdgeSwipeEvent payload = new()
        {
            Edge = edge,
            Position = e.Position,
            Distance = distance,
            Velocity = new Point(velocity.X, velocity.Y),
            PointerType = pointerType,
            Timestamp = e.Timestamp,
        };

        // Target is non-null here because root was read through it.
        root.Input.DispatchGesture(Target!, payload, EventKind.EdgeSwipe);
    }

    /// <summary>
    /// Tracking and Active hold the same fields, so only the phase tag tells them apart.
    /// </summary>
    private readonly record struct Tracking(Point Start, PointerType PointerType, EdgeSwipeEdge Edge);

    private readonly record struct Active(Point Start, PointerType PointerType, EdgeSwipeEdge Edge);

    /// <summary>
    /// A tagged phase value: none (no touch in flight), `Tracking`
    /// mid-contact, or `Active` once the inward slop has cleared.
    /// </summary>
    [System.Runtime.CompilerServices.Union]
    private readonly struct PhaseState
    {
        /// <summary>
        /// Tag 0 is the default value, so assigning default to the phase means no phase.
        /// </summary>
        private const byte TagTracking = 1;
        private const byte TagActive = 2;

        private readonly byte _tag;

        // Tracking / Active both capture exactly these three (position +
        // pointer type + the resolved start edge). When a tag is set, the fields
        // hold the corresponding value.
        private readonly Point _start;
        private readonly PointerType _pointerType;
        private readonly EdgeSwipeEdge _edge;

        public PhaseState(Tracking t)
        {
            _tag = TagTracking;
            _start = t.Start;
            _pointerType = t.PointerType;
            _edge = t.Edge;
        }

        public PhaseState(Active a)
        {
            _tag = TagActive;
            _start = a.Start;
            _pointerType = a.PointerType;
            _edge = a.Edge;
        }

        public static implicit operator PhaseState(Tracking t) => new(t);
        public static implicit operator PhaseState(Active a) => new(a);

        /// <summary>
        /// Whether the phase holds a state — false before a Down and after
        /// the phase is cleared.
        /// </summary>
        public bool HasValue => _tag != 0;

        /// <summary>
        /// Each read builds and boxes a new value.
        /// </summary>
        public object? Value => _tag switch
        {
            TagTracking => new Tracking(_start, _pointerType, _edge),
            TagActive => new Active(_start, _pointerType, _edge),
            _ => null,
        };

        public bool TryGetValue(out Tracking value)
        {
            if (_tag == TagTracking)
            {
                value = new Tracking(_start, _pointerType, _edge);
                return true;
            }

            value = default;
            return false;
        }

        public bool TryGetValue(out Active value)
        {
            if (_tag == TagActive)
            {
                value = new Active(_start, _pointerType, _edge);
                return true;
            }

            value = default;
            return false;
        }
    }
}
