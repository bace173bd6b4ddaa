using System;

namespace JalleDor.UI;

/// <summary>
/// Drives the running message loop and dispatches app-level events. The lifetime is also the
/// canonical source of top-level <see cref="Window"/> instances, so opening <see cref="Window.Show"/>
/// goes through the registered lifetime rather than asking the caller for a host.
/// </summary>
public abstract class ApplicationLifetime
{
    /// <summary>Raised once the lifetime has been started (before the message loop enters).</summary>
    public event Action<StartupEventArgs>? Startup;

    /// <summary>Raised once the lifetime has finished the message loop and is about to exit.</summary>
    public event Action<ExitEventArgs>? Exit;

    /// <summary>Command line arguments handed to the lifetime by the framework.</summary>
    public string[] Args { get; internal set; } = Array.Empty<string>();

    /// <summary>
    /// Stops the running message loop and runs <see cref="Application.OnExit(int)"/>. Safe to call
    /// multiple times; subsequent calls are ignored.
    /// </summary>
    /// <param name="exitCode">Returned to the caller of the enclosing Start method.</param>
    public abstract void Shutdown(int exitCode = 0);

    /// <summary>Drives the message loop. Returns the lifetime's exit code.</summary>
    internal abstract int Start();

    /// <summary>
    /// Provider passed from <see cref="AppBuilder"/> to the host when the lifetime
    /// acquires one.
    /// </summary>
    internal abstract IWindowHostProvider WindowHostProvider { get; }

    /// <summary>
    /// Builds the WindowManager that backs this lifetime. The default returns
    /// <see langword="null"/>; lifetimes override it for their own window kinds.
    /// </summary>
    internal virtual WindowManager? CreateDefaultWindowManager() => null;

    /// <summary>
    /// Called by the platform adapter once the host is available. The default lifetime uses this
    /// hook to attach its window-management plumbing to the live host.
    /// </summary>
    internal virtual void OnHostReady(UIHost host) { }

    /// <summary>
    /// Called by <see cref="Window.Show"/> when the window's host has been resolved.
    /// </summary>
    internal virtual void Register(Window window) { }

    /// <summary>
    /// Called by <see cref="Window.Show"/> immediately after a window has been registered, once
    /// its platform surface exists. Window managers use this to enforce modal open exclusion
    /// without making platform availability depend on the modal owner being opened first.
    /// </summary>
    internal virtual void NotifyOpened(Window window) { }

    /// <summary>
    /// Called when a window's platform surface reports focus/activation changes.
    /// </summary>
    internal virtual void OnWindowActivationChanged(Window window, bool activated) { }

    /// <summary>Called by <see cref="Window.Close"/> after the window has been torn down.</summary>
    internal virtual void Unregister(Window window) { }

    /// <summary>
    /// Called by <see cref="Application.AddStyleSheet"/> after the sheet has been appended to
    /// the application styles. Lifetimes that own a design-time client propagate the change
    /// to their live document so external tools observe the updated style sources.
    /// </summary>
    internal virtual void NotifyStyleSheetAdded(JalleDor.Css.StyleSheet sheet) { }

    /// <summary>
    /// Called by <see cref="Application.RemoveStyleSheet"/> only when a sheet was actually
    /// removed from the application styles. Lifetimes that own a design-time client propagate
    /// the change to their live document.
    /// </summary>
    internal virtual void NotifyStyleSheetRemoved(JalleDor.Css.StyleSheet sheet) { }

    /// <summary>Raises <see cref="Startup"/>. Called by lifetime implementations.</summary>
    protected void RaiseStartup(StartupEventArgs args) => Startup?.Invoke(args);

    /// <summary>Raises <see cref="Exit"/>. Called by lifetime implementations.</summary>
    protected void RaiseExit(ExitEventArgs args) => Exit?.Invoke(args);
}

/// <summary>Arguments for <see cref="ApplicationLifetime.Startup"/>.</summary>
public sealed class StartupEventArgs
{
    /// <summary>Creates startup event args carrying the provided arguments.</summary>
    public StartupEventArgs(string[] args) => Args = args ?? Array.Empty<string>();
    /// <summary>Application command line arguments.</summary>
    public string[] Args { get; }
}

/// <summary>Arguments for <see cref="ApplicationLifetime.Exit"/>.</summary>
public sealed class ExitEventArgs
{
    /// <summary>Creates exit event args carrying the provided exit code.</summary>
    public ExitEventArgs(int exitCode) => ExitCode = exitCode;
    /// <summary>Process exit code requested by the application lifetime.</summary>
    public int ExitCode { get; set; }
}
