/*
 * Recognizes a tap by the primary pointer that stays within the slop distance from down to up, and
 * sends a tap event with the configured TapCount. An up that arrives before the arena accepts this
 * recognizer is held and sent from OnAccepted.
 */
using JalleDor.Platform;
namespace JalleDor.UI;

public sealed class TapGestureRecognizer : GestureRecognizer
{
    /// <summary>
    /// Copied into each tap event as set; ups are not counted here.
    /// </summary>
    public int TapCount { get; set; } = 1;

    public float? MaxDistance { get; set; }

    protected internal override bool AcceptsPointer(in PointerEvent down) =>
        IsPrimaryPointer(in down);

    protected internal override void HandleEvent(in PointerEvent e, ArenaEntry entry)
    {
        switch (e.Type)
        {
            case "pointerdown":
                // A new down discards any up held from an earlier press.
                _pendingUp = null;
                _start = e.Position;
                _pointerType = e.PointerType;
                break;
            case "pointermove":
                // Moving past the slop fails the tap at once and rejects the entry, unless the
                // state is already terminal.
                if (!IsTerminal && ExceedsSlop(_start, e.Position, MaxDistance, e.PointerType))
                {
                    State = GestureState.Failed;
                    entry.Reject();
                }
                break;
            case "pointerup":
                // A pointerup completes only from Began or Changed. Ups after a failure or cancel
                // are ignored; an up before the arena decided (a double tap still waiting) is kept
                // and completes the tap if this recognizer wins later.
                if (State is not (GestureState.Began or GestureState.Changed))
                {
                    if (State == GestureState.Possible && !ExceedsSlop(_start, e.Position, MaxDistance, e.PointerType)) _pendingUp = e;
                    break;
                }
                if (ExceedsSlop(_start, e.Position, MaxDistance, e.PointerType))
                {
                    State = GestureState.Failed;
                    entry.Reject();
                }
                else
                {
                    State = GestureState.Ended;
                    Dispatch(in e);
                }
                break;
            case "pointercancel":
                State = GestureState.Cancelled;
                break;
        }
    }

    protected internal override void OnAccepted(long pointerId)
    {
        base.OnAccepted(pointerId);
        // The held up is sent only if the state is Began after the base handling; otherwise it
        // stays held until the next down clears it.
        if (_pendingUp is not { } up || State != GestureState.Began) return;
        _pendingUp = null;
        State = GestureState.Ended;
        Dispatch(in up);
    }

    private PointerEvent? _pendingUp;

    private void Dispatch(in PointerEvent e)
    {
        if (Target?.Root is not { } root) return;
        var args = new TapEvent
        {
            Position = e.Position,
            PointerType = _pointerType,
            TapCount = TapCount,
            Timestamp = e.Timestamp
        };
        root.Input.DispatchGesture(Target, args, EventKind.Tap);
    }

    private Point _start;
    /// <summary>
    /// Mouse until the first down records the real type.
    /// </summary>
    private PointerType _pointerType = PointerType.Mouse;
}
