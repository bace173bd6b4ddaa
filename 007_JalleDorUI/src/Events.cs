/*
 * Event objects handed to element handlers. The Event base carries the type, bubbling and cancel
 * flags, the dispatch position (target, current target, phase, timestamp) and three flags that
 * handlers raise. Sealed subclasses add pointer, key, focus, text-input, submit, gesture and drag
 * data. Dispatch-side properties have internal setters, so only this assembly fills them. Handlers
 * steer dispatch through PreventDefault and the two stop methods, and on a DragEvent also through
 * the public Effect setter.
 */
using System;
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>Base class for all events. Properties are set by the pump/dispatcher; handlers only read them and call the methods below.</summary>
public class Event
{
    /// <summary>
    /// Both flags default to true, so subclasses that pass only a type get bubbling, cancelable
    /// events.
    /// </summary>
    public Event(string type, bool bubbles = true, bool cancelable = true)
    {
        Type = type;
        Bubbles = bubbles;
        Cancelable = cancelable;
    }

    public string Type { get; }
    public bool Bubbles { get; }
    /// <summary>Whether the event's default action is meant to be preventable (as the DOM's cancelable).</summary>
    public bool Cancelable { get; }
    public Element? Target { get; internal	set; }
    public Element? CurrentTarget { get; internal	set; }
    public EventPhase Phase { get; internal	set; }
    public TimeSpan Timestamp { get; internal	set; }

    public bool DefaultPrevented { get; private set; }
    public bool IsPropagationStopped { get; private set; }
    /// <summary>
    /// Set only by StopImmediatePropagation; StopPropagation alone leaves it false.
    /// </summary>
    public bool IsImmediatePropagationStopped { get; private set; }

    public void PreventDefault() => DefaultPrevented = true;

    public void StopPropagation() => IsPropagationStopped = true;

    /// <summary>
    /// Setting both means a dispatcher that checks only IsPropagationStopped still halts at the
    /// next element.
    /// </summary>
    public void StopImmediatePropagation()
    {
        IsPropagationStopped = true;
        IsImmediatePropagationStopped = true;
    }

    /// <summary>Clears dispatch state so the event can be dispatched again.</summary>
    internal void ResetForRedispatch()
    {
        // DefaultPrevented, Target and Timestamp are kept, so a prevented default stays prevented
        // on redispatch.
        IsPropagationStopped = false;
        IsImmediatePropagationStopped = false;
        Phase = EventPhase.None;
        CurrentTarget = null;
    }
}

public sealed class PointerEvent : Event
{
    /// <summary>
    /// Only type and bubbling are configurable; pointer events are always cancelable.
    /// </summary>
    public PointerEvent(string type, bool bubbles = true) : base(type, bubbles)
    {
    }

    public Point Position { get; internal	set; }
    public long PointerId { get; internal	set; }
    public PointerType PointerType { get; internal	set; }
    /// <summary>The button that changed.</summary>
    public PointerButtons Button { get; internal	set; }
    /// <summary>Buttons held after the change.</summary>
    public PointerButtons Buttons { get; internal	set; }
    public KeyModifiers Modifiers { get; internal	set; }
    public float Pressure { get; internal	set; }
    /// <summary>
    /// Stays true unless the dispatcher sets it otherwise.
    /// </summary>
    public bool IsPrimary { get; internal	set; } = true;

    public bool IsSynthetic { get; internal set; }
}

public sealed class KeyEvent : Event
{
    public KeyEvent(string type) : base(type)
    {
    }

    public PhysicalKey PhysicalKey { get; internal	set; }
    /// <summary>
    /// Defaults to the empty string rather than null; Text, by contrast, may be null.
    /// </summary>
    public string Key { get; internal	set; } = "";
    public KeyLocation Location { get; internal	set; }
    public KeyModifiers Modifiers { get; internal	set; }
    public string? Text { get; internal	set; }
    public bool IsRepeat { get; internal	set; }

    /// <summary>
    /// Delegates the check of Modifiers to Shortcuts.HasPrimaryModifier, so both follow the same
    /// rule.
    /// </summary>
    public bool HasPrimaryModifier => Shortcuts.HasPrimaryModifier(Modifiers);

    /// <summary>Whether this event matches the given gesture.</summary>
    public bool Matches(KeyGesture gesture) => gesture.Matches(this);
}

public sealed class FocusEvent : Event
{
    /// <summary>
    /// No default here: each focus event type must state whether it bubbles.
    /// </summary>
    public FocusEvent(string type, bool bubbles) : base(type, bubbles)
    {
    }

    public Element? RelatedTarget { get; internal	set; }
    public FocusOrigin Origin { get; internal	set; }
}

public sealed class InputEvent : Event
{
    /// <summary>
    /// Value is fixed at construction and read-only, unlike the dispatcher-set properties
    /// elsewhere.
    /// </summary>
    public InputEvent(string type, string value) : base(type)
    {
        Value = value;
    }

    public string Value { get; }
}

public sealed class SubmitEvent : Event
{
    /// <summary>
    /// The type is always "submit", with the base defaults of bubbling and cancelable.
    /// </summary>
    public SubmitEvent(string value) : base("submit")
    {
        Value = value;
    }

    public string Value { get; }
}

/// <summary>
/// Each gesture event fixes its own type string and uses the base defaults, so all of them bubble
/// and are cancelable.
/// </summary>
public sealed class TapEvent : Event
{
    public TapEvent() : base("tap")
    {
    }

    public Point Position { get; internal	set; }
    /// <summary>
    /// One tap unless the recognizer reports more.
    /// </summary>
    public int TapCount { get; internal	set; } = 1;
    public PointerType PointerType { get; internal	set; }
}

public sealed class PanEvent : Event
{
    public PanEvent() : base("pan")
    {
    }

    public Point Position { get; internal	set; }
    public Point Delta { get; internal	set; }
    public Point Total { get; internal	set; }
    public Point Velocity { get; internal	set; }
    /// <summary>
    /// This GesturePhase hides the inherited dispatch Phase; through an Event-typed reference,
    /// Phase still means the dispatch phase.
    /// </summary>
    public GesturePhase Phase { get; internal	set; }
}

public sealed class LongPressEvent : Event
{
    public LongPressEvent() : base("longpress")
    {
    }

    public Point Position { get; internal	set; }
    /// <summary>
    /// Like PanEvent, this hides the base dispatch Phase with a gesture-specific phase.
    /// </summary>
    public LongPressPhase Phase { get; internal	set; }
    public PointerType PointerType { get; internal	set; }
}

public sealed class DoubleTapEvent : Event
{
    public DoubleTapEvent() : base("doubletap")
    {
    }

    public Point Position { get; internal	set; }
    public PointerType PointerType { get; internal	set; }
}

public sealed class SwipeEvent : Event
{
    public SwipeEvent() : base("swipe")
    {
    }

    public SwipeDirection Direction { get; internal	set; }
    public Point Velocity { get; internal	set; }
    public Point Distance { get; internal	set; }
    public Point Position { get; internal	set; }
    public PointerType PointerType { get; internal	set; }
}

public sealed class EdgeSwipeEvent : Event
{
    public EdgeSwipeEvent() : base("edgeswipe")
    {
    }

    public EdgeSwipeEdge Edge { get; internal	set; }
    public Point Position { get; internal	set; }
    public Point Distance { get; internal	set; }
    public Point Velocity { get; internal	set; }
    public PointerType PointerType { get; internal	set; }
}

public sealed class PinchEvent : Event
{
    public PinchEvent() : base("pinch")
    {
    }

    public float Scale { get; internal	set; }
    public float DeltaScale { get; internal	set; }
    public Point Focus { get; internal	set; }
    public GesturePhase Phase { get; internal	set; }
    public PointerType PointerType { get; internal	set; }
}

public sealed class RotateEvent : Event
{
    public RotateEvent() : base("rotate")
    {
    }

    public float AngleDegrees { get; internal	set; }
    public float DeltaDegrees { get; internal	set; }
    public Point Focus { get; internal	set; }
    public GesturePhase Phase { get; internal	set; }
    public PointerType PointerType { get; internal	set; }
}

/// <summary>A drag/drop event. Bubbles. Handlers set <see cref="Effect"/> to negotiate the operation; the result is clamped to <see cref="AllowedEffects"/>.</summary>
public sealed class DragEvent : Event
{
    /// <summary>
    /// Null data throws ArgumentNullException. Effect starts at the enum's default value and is not
    /// clamped here; DragDropManager.Clamp clamps it afterwards.
    /// </summary>
    public DragEvent(string type, DataTransfer data, Point position, DragDropEffects allowedEffects, KeyModifiers modifiers) : base(type, bubbles: true)
    {
        Data = data ?? throw new ArgumentNullException(nameof(data));
        Position = position;
        AllowedEffects = allowedEffects;
        Modifiers = modifiers;
    }

    public DataTransfer Data { get; }
    public Point Position { get; }
    public DragDropEffects AllowedEffects { get; }
    public KeyModifiers Modifiers { get; }
    /// <summary>Set by handlers.</summary>
    public DragDropEffects Effect { get; set; }
}
