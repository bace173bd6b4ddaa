using System;
using System.ComponentModel;

namespace JalleDor.UI;

/// <summary>
/// Adapters for typed event callbacks. A typed handler is returned as is; an
/// argument-free handler is adapted to the typed delegate shape.
/// </summary>
public static class EventHandlers
{
    /// <summary>
    /// Returns the same typed delegate it was given - no allocation and no behavior wrapper.
    /// </summary>
    public static Action<T> Wrap<T>(Action<T> handler) where T : Event =>
        handler;

    /// <summary>
    /// Adapts an argument-free handler to the typed event shape; null stays null.
    /// </summary>
    public static Action<T> Wrap<T>(Action handler) where T : Event =>
        handler is null ? null : _ => handler();

    // Call-site caching: the stored adapter is reused while its stored source delegate
    // still equals the new handler, so an unchanged handler keeps the same delegate
    // value across rebuilds.

    /// <summary>
    /// Call-site wrap with cache: returns the previously built adapter for this slot while
    /// <paramref name="handler"/> still equals the stored source delegate; otherwise
    /// stores that delegate and returns its adapter. Generated code only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static Action<T> Wrap<T>(ref Delegate lastSource, ref Action<T> lastResult, Action<T> handler)
        where T : Event
    {
        // A null handler returns null without touching the cache, so the stored adapter survives
        // until a handler comes back.
        if (handler is null) return null;
        // Delegate equality means same target and same method. A method group recreated on the
        // same instance hits the cache, while a lambda over a fresh closure misses.
        if (lastResult is not null && handler.Equals(lastSource)) return lastResult;
        lastSource = handler;
        return lastResult = handler;       // the typed delegate IS the adapter; storing
                                           // it per slot still buys the equality reuse
    }

    /// <summary>
    /// Argument-free variant of the cached call-site wrap. Generated code only.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static Action<T> Wrap<T>(ref Delegate lastSource, ref Action<T> lastResult, Action handler)
        where T : Event
    {
        if (handler is null) return null;
        if (lastResult is not null && handler.Equals(lastSource)) return lastResult;
        lastSource = handler;
        // A new lambda is allocated only on a miss. On a hit the same adapter is returned, so
        // props that compare delegates see no change.
        return lastResult = _ => handler();
    }
}
