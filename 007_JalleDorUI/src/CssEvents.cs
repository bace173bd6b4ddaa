using JalleDor.Foundation;

namespace JalleDor.UI;

/// <summary>
/// Browser animation event surface: AnimationEvent's
/// animationName/elapsedTime/pseudoElement shape. Null names and
/// pseudo-elements are stored as empty strings, and the event is
/// created as cancelable.
/// </summary>
public sealed class AnimationEvent : Event
{
    public AnimationEvent(string type, string animationName, double elapsedTime,
        string pseudoElement = "") : base(type, cancelable: true)
    {
        AnimationName = animationName ?? string.Empty;
        // Elapsed time is stored unchecked, so negative, NaN or infinite values reach listeners
        // unchanged.
        ElapsedTime = elapsedTime;
        PseudoElement = pseudoElement ?? string.Empty;
    }

    public string AnimationName { get; }
    public double ElapsedTime { get; }
    public string PseudoElement { get; }
}

/// <summary>The CSS transition event shape (propertyName/elapsedTime/pseudoElement).</summary>
public sealed class TransitionEvent : Event
{
    /// <summary>
    /// Always created cancelable, matching AnimationEvent.
    /// </summary>
    public TransitionEvent(string type, string propertyName, double elapsedTime,
        string pseudoElement = "") : base(type, cancelable: true)
    {
        // A null property name or pseudo-element becomes an empty string, so neither property is
        // ever null.
        PropertyName = propertyName ?? string.Empty;
        ElapsedTime = elapsedTime;
        PseudoElement = pseudoElement ?? string.Empty;
    }

    public string PropertyName { get; }
    public double ElapsedTime { get; }
    public string PseudoElement { get; }
}
