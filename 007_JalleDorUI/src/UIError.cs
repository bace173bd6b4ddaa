using System;

namespace JalleDor.UI;

/// <summary>
/// A captured component exception, with the faulting component and the lifecycle phase
/// that raised it.
/// </summary>
public sealed class UIError
{
    /// <summary>
    /// No argument is checked here.
    /// </summary>
    public UIError(Exception exception, Component component, ErrorPhase phase)
    {
        Exception = exception;
        Component = component;
        Phase = phase;
    }

    /// <summary>The captured exception itself.</summary>
    public Exception Exception { get; }

    /// <summary>The faulting component, when one is known; otherwise null.</summary>
    public Component Component { get; }

    /// <summary>Which lifecycle phase raised the error.</summary>
    public ErrorPhase Phase { get; }

    public override string ToString() =>
        Phase + " @ " + (Component?.GetType().Name ?? "(root)") + ": " + Exception.Message;
}
