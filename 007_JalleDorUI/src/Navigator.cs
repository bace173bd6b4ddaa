using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalleDor.UI;

/// <summary>Shared navigation surface for page stacks.</summary>
public abstract class Navigator
{
    /// <summary>A snapshot of live entries, bottom to top; safe to poll outside the dispatcher thread.</summary>
    public abstract IReadOnlyList<NavigationEntry> Stack { get; }

    /// <summary>The top entry; null when empty.</summary>
    public abstract NavigationEntry? CurrentEntry { get; }

    /// <summary>Whether a pop would reveal lower content.</summary>
    public abstract bool CanGoBack { get; }

    /// <summary>Pushes a route's component on top; the returned task completes with the result its Pop delivers, or is cancelled
    /// if the push was cancelled or the entry was removed without a result.</summary>
    public abstract Task<object?> Push(string route, object? args = null);

    /// <summary>Pops the topmost entry, completing its Push task with <paramref name="result"/>.</summary>
    public abstract void Pop(object? result = null);

    /// <summary>Pops with guards evaluated; returns false when nothing is poppable or a guard declined.</summary>
    public abstract Task<bool> GoBack();

    /// <summary>Replaces the top entry with a new one from <paramref name="route"/>; the replaced entry's Push task is cancelled.</summary>
    public abstract Task Replace(string route, object? args = null);

    /// <summary>Pops to the root (bottom) entry; no-op when the stack is empty or holds a single entry.</summary>
    public abstract Task PopToRoot();

    /// <summary>Route the platform back gesture here: fires <see cref="BackRequested"/> (an observer sets
    /// <see cref="BackRequestedEventArgs.Handled"/> to consume it). Unhandled, <see cref="GoBack"/> runs.</summary>
    public abstract Task<bool> OnBackRequested();

    /// <summary>Route-based push with a typed argument.</summary>
    public virtual Task<object?> Push<TArgs>(string route, TArgs args) => Push(route, (object?)args);

    /// <summary>
    /// Raised before any change. Setting Cancel aborts the navigation.
    /// </summary>
    public abstract event Action<NavigatingEventArgs>? Navigating;
    /// <summary>
    /// Raised for the page being left, once per navigation. Its arguments carry no result.
    /// </summary>
    public abstract event Action<NavigationEventArgs>? NavigatedFrom;
    /// <summary>
    /// Raised after the stack changes, including when a pop empties it. On pop it carries the
    /// result.
    /// </summary>
    public abstract event Action<NavigationEventArgs>? Navigated;
    /// <summary>
    /// Raised by OnBackRequested. Setting Handled suppresses GoBack.
    /// </summary>
    public abstract event Action<BackRequestedEventArgs>? BackRequested;
}
