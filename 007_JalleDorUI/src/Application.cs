using System;
using System.Collections.Generic;

namespace JalleDor.UI;

/// <summary>
/// Root of an application framework. Holds <see cref="Current"/> and coordinates application
/// life cycle: lifetime selection, window management, and the global list of style sheets
/// applied to every document the platform adapter creates.
/// </summary>
/// <remarks>
/// <para>
/// An application author normally writes a single
/// <c>AppBuilder.Configure&lt;App&gt;().UsePlatformAdapter(...).StartWithClassicDesktopLifetime(args)</c>
/// and lets the <see cref="ApplicationLifetime"/> drive <see cref="Window"/> instances. No per-
/// window <c>Host</c> plumbing, no manual scene wiring: opening a window with <c>Window.Show</c>
/// transparently picks the right backend.
/// </para>
/// <para>
/// Multiple <see cref="Application"/> instances may exist in a process, but only one is
/// <see cref="Current"/> at a time. Making an instance current while another one is already
/// current raises an exception.
/// </para>
/// </remarks>
public class Application
{
    // Window manager is created on demand by the lifetime.
    private WindowManager? _windowManager;

    /// <summary>The application instance currently driving the message loop, or <see langword="null"/>.</summary>
    public static Application? Current { get; private set; }

    /// <summary>Lifetime object driving this application. Set by <see cref="AppBuilder"/>.</summary>
    public ApplicationLifetime? Lifetime { get; internal set; }

    /// <summary>
    /// Window manager for the running lifetime. Null when <see cref="Lifetime"/> is null or
    /// supplies none. Can be replaced, primarily for tests.
    /// </summary>
    public WindowManager WindowManager
    {
        // A null result is stored by ??=, so each read asks the lifetime again until it supplies a
        // manager. A manager assigned through the setter is kept instead.
        get => _windowManager ??= Lifetime?.CreateDefaultWindowManager() ?? null!;
        set => _windowManager = value;
    }

    /// <summary>
    /// Effective application style sheets, in source order (later sheets override earlier ones).
    /// Windows capture their ordered sheets when their document is built; changes take effect for
    /// windows created afterwards or rebuilt through an explicit style refresh.
    /// </summary>
    public IList<JalleDor.Css.StyleSheet> Styles { get; } = new List<JalleDor.Css.StyleSheet>();

    /// <summary>
    /// Registers <paramref name="sheet"/> as an application-wide style sheet, appended after
    /// the platform adapter's defaults and after any previously added sheets.
    /// The running lifetime, if any, is notified so an attached design-time client can refresh
    /// its live document to include the new sheet. Exceptions raised by the refresh listener
    /// propagate to the caller.
    /// </summary>
    public void AddStyleSheet(JalleDor.Css.StyleSheet sheet)
    {
        if (sheet is null) throw new ArgumentNullException(nameof(sheet));
        // A sheet already in Styles is not added twice, but the lifetime is still notified below.
        if (!Styles.Contains(sheet)) Styles.Add(sheet);
        Lifetime?.NotifyStyleSheetAdded(sheet);
    }

    /// <summary>
    /// Removes a previously added application style sheet and notifies the running lifetime.
    /// Returns whether the sheet was present.
    /// Exceptions raised by the refresh listener propagate to the caller.
    /// </summary>
    public bool RemoveStyleSheet(JalleDor.Css.StyleSheet sheet)
    {
        if (sheet is null) throw new ArgumentNullException(nameof(sheet));
        var removed = Styles.Remove(sheet);
        // The lifetime hears only about real removals. List.Remove drops only the first
        // occurrence, so a sheet added twice directly through Styles stays once.
        if (removed) Lifetime?.NotifyStyleSheetRemoved(sheet);
        return removed;
    }

    /// <summary>
    /// Called before the lifetime starts. Override to load resources, register styles, etc.
    /// </summary>
    public virtual void Initialize() { }

    /// <summary>
    /// Called after <see cref="Initialize"/>, once the platform session is up and before the
    /// message loop enters. Default does nothing.
    /// </summary>
    public virtual void OnFrameworkInitializationCompleted() { }

    /// <summary>Called after the message loop has exited.</summary>
    public virtual void OnExit(int exitCode) { }

    internal static void SetCurrent(Application application)
    {
        // Throws even when the same instance is current again; ClearCurrent must run first.
        if (Current is not null)
            throw new InvalidOperationException(
                "Another Application is already running; Application.Current must be cleared before starting a new one.");
        Current = application;
    }

    internal static void ClearCurrent(Application application)
    {
        // Reference comparison, so an instance that is no longer current cannot clear a newer one.
        if (ReferenceEquals(Current, application))
            Current = null;
    }
}
