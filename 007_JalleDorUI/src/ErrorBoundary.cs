using System;

namespace JalleDor.UI;

/// <summary>
/// Catches exceptions raised by any <see cref="Component"/> below it and swaps its
/// <see cref="Children"/> for a <see cref="Fallback"/> rendered from the exception.
/// Renders an empty fragment when <see cref="Fallback"/> is null.
/// </summary>
public sealed class ErrorBoundary : Component
{
    private bool _showingFallback;

    public NodeList Children { get; set; }

    /// <summary>
    /// Builds the node to render when a descendant throws, from the exception that
    /// was captured. When unset, the boundary renders nothing rather than rethrowing.
    /// </summary>
    public Func<Exception, Node> Fallback { get; set; }

    /// <summary>
    /// Invoked once per transition into the error state, with the exception that
    /// triggered it. A throwing handler is swallowed.
    /// </summary>
    public Action<Exception> OnError { get; set; }

    /// <summary>
    /// The exception that put this boundary in the error state, or null when the
    /// boundary is rendering its children normally.
    /// </summary>
    public Exception Error => _error.Peek();

    /// <summary>
    /// Clears the error state so the children render again. Calling it on a boundary
    /// that isn't currently failed is a harmless no-op.
    /// </summary>
    public void Reset()
    {
        _error.Value = null;
    }

    /// <summary>
    /// Puts the boundary into the error state for <paramref name="ex"/>. Returns whether
    /// the failure is handled by this boundary.
    /// </summary>
    internal bool Capture(Exception ex, Component source)
    {
        // While already failed, a new fault is not recorded: Error keeps the first exception and
        // OnError does not run again.
        if (_error.Peek() != null)
        {
            // Already failed. Once the fallback is showing, anything further is
            // left to the host.
            return !_showingFallback || source?._unmounting == true;
        }

        _extraBuildAllowed = true;

        // This write to the reactive cell is what makes the boundary build again and pick the
        // fallback.
        _error.Value = ex;

        try
        {
            OnError?.Invoke(ex);
        }
        catch
        {
            // A throwing handler is deliberately swallowed.
        }

        return true;
    }

    protected override Node Build()
    {
        // The read goes through Value rather than Peek, so this build depends on the cell and
        // Reset brings the children back.
        var ex = _error.Value;
        // This is recorded at build time, so Capture can tell whether the fallback has actually
        // been rendered yet.
        _showingFallback = ex != null;

        if (ex != null)
        {
            return Fallback?.Invoke(ex) ?? new Fragment();
        }

        return new Fragment(Children ?? new NodeList());
    }

    protected override bool PropsEqual(Component other)
    {
        var o = (ErrorBoundary)other;

        // Delegates compare by target and method. A fresh lambda over a new closure counts as a
        // change.
        return ReferenceEquals(Children, o.Children)
            && System.Collections.Generic.EqualityComparer<Func<Exception, Node>>.Default.Equals(Fallback, o.Fallback)
            && System.Collections.Generic.EqualityComparer<Action<Exception>>.Default.Equals(OnError, o.OnError);
    }

    protected override void AdoptProps(Component other)
    {
        var o = (ErrorBoundary)other;
        Children = o.Children;
        Fallback = o.Fallback;
        OnError = o.OnError;
    }

    /// <summary>
    /// The error lives in a cell so that both Capture and Reset cause a rebuild.
    /// </summary>
    private readonly State<Exception> _error = new State<Exception>((Exception)null);

    public ErrorBoundary()
    {
    }
}
