/*
 * Defines the base that arenas drive, together with the gesture settings, the two-pointer event
 * and the pointer contact snapshot. An arena feeds `HandleEvent` with the recognizer's entry.
 * `OnAccepted` and `OnRejected` move `State`, and `Reset` returns it to `Possible` before the
 * recognizer joins a new arena. Failure and simultaneity relations are one-way sets that callers
 * query by recognizer.
 */
using JalleDor.Css.Values;
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>Base type for element-scoped pointer gesture recognizers.</summary>
public abstract class GestureRecognizer
{
    /// <summary>
    /// Both sets are created on first use; adding B to A's set does not put A in B's set.
    /// </summary>
    private HashSet<GestureRecognizer>? _requireFailureOf;
    private HashSet<GestureRecognizer>? _simultaneousWith;

    /// <summary>The element this recognizer is attached to.</summary>
    public Element? Target { get; internal set; }

    /// <summary>Current gesture lifecycle state.</summary>
    public GestureState State { get; protected set; } = GestureState.Possible;

    /// <summary>
    /// Receives the events of the arena's pointer; `entry` is this recognizer's handle for
    /// accepting or rejecting.
    /// </summary>
    protected internal abstract void HandleEvent(in PointerEvent e, ArenaEntry entry);

    /// <summary>
    /// Checked on pointer down before the recognizer joins an arena or a multi target.
    /// </summary>
    protected internal virtual bool AcceptsPointer(in PointerEvent down) => true;

    /// <summary>
    /// When true, the manager routes this recognizer to `HandleMultiPointer` instead of placing it
    /// in an arena.
    /// </summary>
    internal virtual bool UsesAllPointers => false;

    internal virtual void HandleMultiPointer(in MultiPointerEvent e)
    {
    }

    protected internal virtual void OnAccepted(long pointerId)
    {
        // Only a recognizer still `Possible` starts; any later state is left as it is.
        if (State == GestureState.Possible) {
            State = GestureState.Began;
        }
    }

    protected internal virtual void OnRejected(long pointerId)
    {
        // An in-progress recognizer fails, while `Ended`, `Cancelled` and `Failed` stay unchanged.
        if (State is GestureState.Possible or GestureState.Began or GestureState.Changed) {
            State = GestureState.Failed;
        }
    }

    /// <summary>
    /// Declares that this recognizer waits for <paramref name="other"/> to fail before accepting.
    /// </summary>
    public void RequireFailureOf(GestureRecognizer other)
    {
        if (other is null) {
            throw new ArgumentNullException(nameof(other));
        }

        if (ReferenceEquals(other, this)) {
            throw new ArgumentException("识别器不能要求自己失败。", nameof(other));
        }

        (_requireFailureOf ??= new HashSet<GestureRecognizer>()).Add(other);
    }

    /// <summary>
    /// Allows this recognizer and <paramref name="other"/> to accept simultaneously.
    /// </summary>
    public void AllowSimultaneousWith(GestureRecognizer other)
    {
        if (other is null) {
            throw new ArgumentNullException(nameof(other));
        }

        if (ReferenceEquals(other, this)) {
            throw new ArgumentException("识别器不能与自身同时生效。", nameof(other));
        }

        (_simultaneousWith ??= new HashSet<GestureRecognizer>()).Add(other);
    }

    internal bool RequiresFailureOf(GestureRecognizer other) =>
        _requireFailureOf is not null && _requireFailureOf.Contains(other);

    internal bool AllowsSimultaneousWith(GestureRecognizer other) =>
        _simultaneousWith is not null && _simultaneousWith.Contains(other);

    /// <summary>
    /// Set by the manager when the recognizer joins an arena, from the touch-action of the element
    /// that holds it.
    /// </summary>
    internal CssTouchAction TouchAction { get; set; }

    internal virtual bool AllowsTouchAction(CssTouchAction action) => true;

    /// <summary>
    /// Overwritten by the manager on each pointer down that reaches this recognizer.
    /// </summary>
    internal GestureSettings Settings { get; set; } = GestureSettings.Default;

    internal virtual void Reset()
    {
        State = GestureState.Possible;
    }

    internal bool IsTerminal => State is GestureState.Ended or GestureState.Cancelled or GestureState.Failed;

    internal static bool IsPrimaryPointer(in PointerEvent down) =>
        (down.Button & PointerButtons.Left) != 0 || down.Button == PointerButtons.None;

    internal bool ExceedsSlop(Point from, Point to, float? maxDistance, PointerType type)
    {
        // `maxDistance` overrides the per-type slop. With touch slop 8 the limit is 64 squared: a
        // move of (5,6) gives 61 and does not exceed it, while (6,6) gives 72 and does.
        var slop = maxDistance ?? Settings.SlopFor(type);
        var delta = to - from;
        var distanceSquared = (delta.X * delta.X) + (delta.Y * delta.Y);
        return distanceSquared > (slop * slop);
    }

    internal static bool WithinDistance(Point a, Point b, float distance)
    {
        var delta = a - b;
        // Inclusive: a distance exactly equal to the limit counts as within.
        return (delta.X * delta.X) + (delta.Y * delta.Y) <= (distance * distance);
    }

    /// <summary>
    /// True for `Auto`, or when either the pinch-zoom or the manipulation flag is set.
    /// </summary>
    internal static bool AllowsTwoPointerTouchAction(CssTouchAction action) =>
        action == CssTouchAction.Auto ||
        action.HasFlag(CssTouchAction.PinchZoom) ||
        action.HasFlag(CssTouchAction.Manipulation);
}

/// <summary>Per-application gesture thresholds and timings.</summary>
public sealed class GestureSettings
{
    /// <summary>
    /// Shared instance used wherever no component context supplies settings.
    /// </summary>
    public static GestureSettings Default { get; } = new();

    public float TouchSlop { get; init; } = 8f;

    public float MouseSlop { get; init; } = 2f;

    public float AxisLockRatio { get; init; } = 2f;

    public TimeSpan LongPressDuration { get; init; } = TimeSpan.FromMilliseconds(500);

    public TimeSpan DoubleTapInterval { get; init; } = TimeSpan.FromMilliseconds(300);

    public float DoubleTapDistance { get; init; } = 40f;

    public float SwipeMinVelocity { get; init; } = 500f;

    public float PinchScaleThreshold { get; init; } = 0.05f;

    public float RotateAngleThreshold { get; init; } = 5f;

    /// <summary>
    /// With defaults, mouse gets 2 and every other pointer type gets 8.
    /// </summary>
    public float SlopFor(PointerType type) => type == PointerType.Mouse ? MouseSlop : TouchSlop;
}

/// <summary>Synthetic multi-pointer event delivered to analyzer recognizers.</summary>
internal sealed class MultiPointerEvent : Event
{
    internal MultiPointerEvent(
        string type,
        PointerContact first,
        PointerContact second,
        PointerContact changed,
        TimeSpan timestamp)
        : base(type, cancelable: false)
    {
        First = first;
        Second = second;
        // `Changed` is the pointer that produced this event and need not be `First` or `Second`.
        Changed = changed;
        Timestamp = timestamp;
    }

    internal PointerContact First { get; }

    internal PointerContact Second { get; }

    internal PointerContact Changed { get; }

    /// <summary>
    /// Midpoint of the first two contacts; for example, (0,0) and (10,20) give (5,10).
    /// </summary>
    internal Point Focus => new(
        (First.Position.X + Second.Position.X) * 0.5f,
        (First.Position.Y + Second.Position.Y) * 0.5f);
}

/// <summary>Snapshot of an active pointer used by multi-pointer analyzers.</summary>
internal readonly struct PointerContact
{
    internal PointerContact(long pointerId, Point position, PointerType pointerType)
    {
        PointerId = pointerId;
        Position = position;
        PointerType = pointerType;
    }

    internal long PointerId { get; }

    internal Point Position { get; }

    internal PointerType PointerType { get; }
}
