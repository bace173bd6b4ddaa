/*
 * Drives a desktop application from startup to exit. Start raises the startup event, shows
 * MainWindow or decides to exit at once, runs the platform loop on the calling thread, and then
 * raises the exit event, whose handlers may change the exit code. Windows on that thread register
 * and unregister through the override hooks, which keep ActiveWindow current and start shutdown
 * according to ShutdownMode. OpenOnNewThreadAsync instead builds a window on a new thread with its
 * own platform backend and loop, and returns an IndependentWindowHandle whose calls are posted
 * through that thread's dispatcher. Style sheet changes reach both kinds of window, and DoShutdown
 * closes main-thread windows newest first before asking independent ones to close.
 */
using System.Diagnostics.CodeAnalysis;
using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Platform;
using JalleDor.Text;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>
/// Desktop avalonia-style lifetime. The OS event loop runs on the <b>main UI thread</b>; independent
/// windows run on their own threads with their own dispatcher (see
/// <see cref="OpenOnNewThreadAsync"/>).
/// </summary>
public sealed class DesktopApplicationLifetime : ApplicationLifetime, IWindowHostProvider
{
    private readonly PlatformBackend _platform;
    private readonly RenderBackend _renderer;
    private readonly TextEngine _textEngine;
    /// <summary>
    /// Written by DoShutdown and passed into the ExitEventArgs that Start raises after the loop
    /// ends.
    /// </summary>
    private int _exitCode;
    /// <summary>
    /// Makes Start a one-shot call; a second call throws.
    /// </summary>
    private bool _started;
    /// <summary>
    /// True only while DoShutdown runs, so a nested shutdown call returns false, and window closes
    /// made by DoShutdown do not start another shutdown from Unregister.
    /// </summary>
    private bool _shuttingDown;
    /// <summary>
    /// Once set it is never cleared: later shutdown calls return true at once, Start skips the
    /// platform loop, and Unregister stops evaluating ShutdownMode.
    /// </summary>
    private bool _exitRequested;
    private ShutdownMode _shutdownMode;

    /// <summary>
    /// Main-thread windows in registration order, each held once. DoShutdown closes them from the
    /// end, and Unregister searches from the end for the next active window.
    /// </summary>
    private readonly List<Window> _windows = new();
    /// <summary>
    /// Guards _independentWindows, which independent threads change from their own finally blocks
    /// while the main thread reads it.
    /// </summary>
    private readonly object _independentGate = new();
    private readonly List<IndependentWindowHandle> _independentWindows = new();

    public DesktopApplicationLifetime(PlatformBackend platform, RenderBackend renderer, TextEngine textEngine)
    {
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _textEngine = textEngine ?? throw new ArgumentNullException(nameof(textEngine));
    }

    public ShutdownMode ShutdownMode
    {
        get => _shutdownMode;
        set
        {
            _shutdownMode = value;
            // Keep backend behavior in sync for implementations that auto-exit on last close.
            _platform.ExitOnLastWindowClose = value != ShutdownMode.OnExplicitShutdown;
        }
    }

    /// <summary>
    /// Shown by Start, and compared by reference in Unregister when ShutdownMode is
    /// OnMainWindowClose.
    /// </summary>
    public Window? MainWindow { get; set; }

    public IReadOnlyList<Window> Windows => _windows;

    public Window? ActiveWindow { get; private set; }

    public event Action<Window>? WindowOpened;

    public event Action<Window>? WindowClosed;

    public event Action<Window?>? ActiveWindowChanged;

    public event Action<ShutdownRequestedEventArgs>? ShutdownRequested;

    /// <summary>
    /// Requests application shutdown with close validation (a <see cref="Window.Closing"/> handler can
    /// cancel; <see cref="ShutdownMode.OnLastWindowClose"/> then re-evaluates when the window is
    /// eventually destroyed).
    /// </summary>
    public bool TryShutdown(int exitCode = 0)
        => DoShutdown(exitCode, force: false);

    /// <summary>
    /// Forced shutdown: skips ShutdownRequested, ignores refused window closes and exits even if
    /// windows stay open.
    /// </summary>
    public override void Shutdown(int exitCode = 0)
        => DoShutdown(exitCode, force: true);

    /// <summary>
    /// Invoked with each window's <see cref="UIHost"/> once it is ready.
    /// </summary>
    internal Action<UIHost>? HostConfigured { get; set; }

    /// <summary>
    /// When set, <see cref="OpenOnNewThreadAsync"/> uses this for the new
    /// thread’s <see cref="PlatformBackend"/>. Required when
    /// <see cref="PlatformBackend.SupportsMultipleUiThreads"/> is <c>true</c>.
    /// </summary>
    public Func<PlatformBackend>? IndependentPlatformFactory { get; set; }

    /// <summary>
    /// When set, <see cref="OpenOnNewThreadAsync"/> can pass an
    /// <see cref="IndependentWindowRendererMode"/> and receive a per-thread <see cref="RenderBackend"/>.
    /// When omitted, a window that does not request <see cref="IndependentWindowRendererMode.Gpu"/> reuses
    /// the shared renderer passed to the lifetime, if its capabilities allow it; that renderer is not
    /// disposed per thread.
    /// </summary>
    public Func<IndependentWindowRendererMode, RenderBackend>? IndependentRendererFactory { get; set; }

    /// <summary>
    /// <c>true</c> when a new native UI thread can be started for <see cref="OpenOnNewThreadAsync"/>,
    /// i.e. the backend supports it and <see cref="IndependentPlatformFactory"/> is configured.
    /// </summary>
    public bool SupportsIndependentWindowThreads
        => _platform.SupportsMultipleUiThreads && IndependentPlatformFactory != null;

    /// <summary>Creates a window on a dedicated UI thread with its own OS loop, dispatcher, and rendered frame.</summary>
    public Task<IndependentWindowHandle> OpenOnNewThreadAsync(
        Func<Node> contentFactory,
        IndependentWindowOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        if (contentFactory == null)
        {
            throw new ArgumentNullException(nameof(contentFactory));
        }

        // Cancellation is checked before any thread or window is created.
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<IndependentWindowHandle>(cancellationToken);
        }

        var opts = options ?? new IndependentWindowOptions();
        var w = opts.Window ?? new WindowOptions();
        if (w.Owner != null)
        {
            throw new InvalidOperationException(
                "An independent UI thread window cannot have a cross-thread Owner (Win32 attaches input queues across threads and can deadlock). Use Topmost and CanActivate = false instead.");
        }

        if (w.IsModal)
        {
            throw new InvalidOperationException("An independent UI thread window cannot be modal.");
        }

        // Without backend support or a platform factory, the call throws unless the options allow
        // opening a fallback window on the main thread.
        if (!SupportsIndependentWindowThreads)
        {
            if (!opts.FallbackToMainThreadIfUnsupported)
            {
                throw new PlatformNotSupportedException(
                    $"Independent UI thread windows are not supported on platform '{_platform.Name}' (or no {nameof(IndependentPlatformFactory)} is configured). Check WindowManager.SupportsIndependentWindowThreads or set {nameof(IndependentWindowOptions)}.{nameof(IndependentWindowOptions.FallbackToMainThreadIfUnsupported)} = true.");
            }

            return OpenFallbackOnMainThreadAsync(
                contentFactory,
                CloneWindowOptions(w),
                opts.CloseOnApplicationShutdown,
                cancellationToken);
        }

        // The new thread gets its own copy of the options, with Owner cleared and IsModal false.
        var winClone = CloneWindowOptions(w);
        // Application styles are read on the calling thread before the new thread starts, and the
        // new host begins with them. Changes made later arrive through NotifyStyleSheetAdded and
        // NotifyStyleSheetRemoved once the handle is registered.
        var initialStyles = SnapshotApplicationStyles();
        // The new thread completes this task just before it enters its loop. Asynchronous
        // continuations keep awaiting code from running inline on that UI thread.
        var readyTcs = new TaskCompletionSource<IndependentWindowHandle>(TaskCreationOptions.RunContinuationsAsynchronously);
        var th = new Thread(() => RunIndependentWindowThread(
            contentFactory,
            winClone,
            opts,
            initialStyles,
            readyTcs,
            cancellationToken))
        {
            IsBackground = opts.IsBackgroundThread,
            Name = string.IsNullOrWhiteSpace(opts.ThreadName) ? "JalleDor.IndependentWindow" : opts.ThreadName
        };
        // The apartment state can only be set before Start. On Windows the UI thread is made
        // single-threaded.
        if (OperatingSystem.IsWindows())
        {
            th.SetApartmentState(ApartmentState.STA);
        }

        th.Start();
        // Completes with the handle once the window is shown. It faults or is canceled if setup
        // fails or the token is already canceled when the thread begins.
        return readyTcs.Task;
    }

    /// <summary>
    /// Fallback path: the window is a normal main-thread Window. It is built inline when the caller
    /// is already on the main dispatcher and posted there otherwise, and the handle's callbacks
    /// also post back to that dispatcher.
    /// </summary>
    private Task<IndependentWindowHandle> OpenFallbackOnMainThreadAsync(
        Func<Node> contentFactory,
        WindowOptions windowOptions,
        bool closeOnShutdown,
        CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<IndependentWindowHandle>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (_platform.Dispatcher.CheckAccess())
        {
            CreateFallbackWindow();
        }
        else
        {
            _platform.Dispatcher.Post(CreateFallbackWindow);
        }

        return tcs.Task;

        void CreateFallbackWindow()
        {
            // The token is checked again here because posted work may run after the caller has
            // canceled.
            if (cancellationToken.IsCancellationRequested)
            {
                tcs.TrySetCanceled(cancellationToken);
                return;
            }

            try
            {
                var window = new Window(windowOptions) { Content = contentFactory() };
                var tid = Environment.CurrentManagedThreadId;
                IndependentWindowHandle handle = null!;
                // The handle is flagged as not running on an independent thread, so the
                // independent-window style broadcasts and ShutdownIndependentWindows skip it.
                handle = new IndependentWindowHandle(
                    runsOnIndependentThread: false,
                    closeOnApplicationShutdown: closeOnShutdown,
                    dispatcher: _platform.Dispatcher,
                    managedThreadId: tid,
                    postHost: action => _platform.Dispatcher.Post(() =>
                    {
                        // The check runs when the posted work executes, because the window may
                        // close between Post and execution.
                        if (!window.IsClosed)
                        {
                            var host = window.Host;
                            if (host != null)
                            {
                                action(host);
                            }
                        }
                    }),
                    requestClose: force => _platform.Dispatcher.Post(() =>
                    {
                        if (!window.IsClosed)
                        {
                            // The force flag is passed through, so a non-forced request can still
                            // be refused by the window's own close handling.
                            window.CloseCore(anyWindowAlreadyPermitted: true, force, WindowCloseReason.Programmatic);
                        }
                    }));
                // Closing the window removes the handle from the list and completes handle.Closed.
                window.Closed += _ =>
                {
                    UnregisterIndependentWindow(handle);
                    handle.MarkClosed();
                };
                // Registered before Show, so the handle is listed by the time the returned task
                // completes.
                RegisterIndependentWindow(handle);
                window.Show();
                tcs.TrySetResult(handle);
            }
            catch (Exception ex)
            {
                // Exceptions from the content factory, the Window constructor or Show fault the
                // returned task.
                tcs.TrySetException(ex);
            }
        }
    }

    /// <summary>
    /// Runs the whole life of one independent window on the current thread. It builds the platform,
    /// renderer and host, mounts the content, completes readyTcs once the window is shown, blocks
    /// in the platform loop, and releases everything in finally when the loop ends or setup throws.
    /// </summary>
    private void RunIndependentWindowThread(
        Func<Node> contentFactory,
        WindowOptions windowOptions,
        IndependentWindowOptions options,
        StyleSheet[] initialStyles,
        TaskCompletionSource<IndependentWindowHandle> readyTcs,
        CancellationToken cancellationToken)
    {
        PlatformBackend? platform = null;
        RenderBackend? renderer = null;
        var ownBackendRenderer = false;
        UIHost? host = null;
        IndependentWindowHandle? handle = null;
        var tid = Environment.CurrentManagedThreadId;
        try
        {
            if (cancellationToken.IsCancellationRequested)
            {
                readyTcs.TrySetCanceled(cancellationToken);
                return;
            }

            // Reading the factory with ! relies on SupportsIndependentWindowThreads having
            // confirmed it was non-null before the thread was created.
            platform = IndependentPlatformFactory!() ?? throw new InvalidOperationException("IndependentPlatformFactory returned null.");
            platform.ExitOnLastWindowClose = true; // closing the last window ends this thread's loop
            // Renderer choice: a configured factory always wins, and its renderer is owned and
            // disposed here. Otherwise the shared renderer is reused only if it supports multiple
            // threads and Gpu was not requested. For example, with no factory and mode Gpu, setup
            // throws.
            if (IndependentRendererFactory is { } rf)
            {
                renderer = rf(options.Renderer) ?? throw new InvalidOperationException("IndependentRendererFactory returned null.");
                ownBackendRenderer = true;
            }
            else if ((_renderer.Capabilities & RenderBackendCapabilities.SupportsMultipleThreads) != 0 &&
                     options.Renderer != IndependentWindowRendererMode.Gpu)
            {
                // Shared renderer path.
                renderer = _renderer;
                ownBackendRenderer = false;
            }
            else
            {
                throw new InvalidOperationException(
                    "An independent UI thread window with GPU rendering requires DesktopApplicationLifetime.IndependentRendererFactory to create a per-thread GPU or software RenderBackend.");
            }

            // The native window, dispatcher and settings come from this thread's platform. The
            // text engine is the one shared with the main thread.
            var win = platform.CreateWindow(windowOptions);
            host = new UIHost(
                win, renderer, _textEngine, platform.Dispatcher, platform.GetService<PlatformSettings>(), windowOptions);
            foreach (var sh in initialStyles)
            {
                if (sh != null)
                {
                    host.AddStyleSheet(sh);
                }
            }

            var root = contentFactory() ?? throw new InvalidOperationException("Independent window content factory returned null.");
            host.Mount(root);
            // HostConfigured runs here on the independent thread, not on the main thread.
            HostConfigured?.Invoke(host);

            // The lambdas capture these copies, which are never reassigned, rather than the
            // nullable outer variables.
            var localHost = host;
            var localPlatform = platform;
            handle = new IndependentWindowHandle(
                runsOnIndependentThread: true,
                closeOnApplicationShutdown: options.CloseOnApplicationShutdown,
                dispatcher: localPlatform.Dispatcher,
                managedThreadId: tid,
                postHost: action => localPlatform.Dispatcher.Post(() =>
                {
                    // Posted actions are dropped if, when they run, the window is not visible and
                    // nothing is mounted.
                    if (localHost.Window.IsVisible || localHost.Root.RootNode is not null)
                    {
                        action(localHost);
                    }
                }),
                requestClose: force => localPlatform.Dispatcher.Post(() =>
                {
                    // For a forced request, CloseApproved is set on the host before Close is
                    // called.
                    if (force)
                    {
                        localHost.CloseApproved = true;
                    }

                    localHost.Window.Close();
                }));
            // Registered before Show, so style broadcasts and shutdown can already reach this
            // window.
            RegisterIndependentWindow(handle);
            win.Show();
            readyTcs.TrySetResult(handle);

            // Blocks until this thread's loop ends. Because ExitOnLastWindowClose is true, closing
            // the window ends it.
            localPlatform.Run();
        }
        catch (Exception ex)
        {
            // If the task already completed, for example because the loop itself threw after the
            // window was shown, the caller cannot see the exception, so it is written to standard
            // error. A failing write is ignored.
            if (!readyTcs.TrySetException(ex))
            {
                try
                {
                    Console.Error.WriteLine($"[JalleDor.IndependentWindow] Unhandled exception: {ex}");
                }
                catch
                {
                }
            }
        }
        finally
        {
            // Cleanup order is host, then the renderer only if this thread created it, then the
            // platform. Each step has its own try, so one failing disposal does not skip the rest.
            try
            {
                host?.Dispose();
            }
            catch
            {
            }

            if (ownBackendRenderer)
            {
                try
                {
                    renderer?.Dispose();
                }
                catch
                {
                }
            }

            if (platform is IDisposable pd)
            {
                try
                {
                    pd.Dispose();
                }
                catch
                {
                }
            }

            // Clears Reactive.CurrentThreadDispatcher as this thread finishes.
            Reactive.CurrentThreadDispatcher = null;
            // The handle is null when setup failed before it was created. Otherwise Closed
            // completes only after the host, renderer and platform have been disposed.
            if (handle != null)
            {
                UnregisterIndependentWindow(handle);
                handle.MarkClosed();
            }
        }
    }

    private void RegisterIndependentWindow(IndependentWindowHandle handle)
    {
        lock (_independentGate)
        {
            _independentWindows.Add(handle);
        }
    }

    private void UnregisterIndependentWindow(IndependentWindowHandle handle)
    {
        lock (_independentGate)
        {
            _independentWindows.Remove(handle);
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can iterate it while other threads register
    /// or unregister handles.
    /// </summary>
    public IReadOnlyList<IndependentWindowHandle> IndependentWindows
    {
        get
        {
            lock (_independentGate)
            {
                return _independentWindows.ToArray();
            }
        }
    }

    /// <summary>
    /// Returns an empty array when there is no current application or it has no styles. On the main
    /// thread the list is copied by index. From any other thread it is enumerated, and if
    /// enumeration throws the new window starts without application styles.
    /// </summary>
    private StyleSheet[] SnapshotApplicationStyles()
    {
        var app = Application.Current;
        if (app is null || app.Styles.Count == 0)
        {
            return Array.Empty<StyleSheet>();
        }

        if (_platform.Dispatcher.CheckAccess())
        {
            var a = new StyleSheet[app.Styles.Count];
            for (var i = 0; i < a.Length; i++)
            {
                a[i] = app.Styles[i];
            }

            return a;
        }

        try
        {
            var list = new List<StyleSheet>();
            foreach (var s in app.Styles)
            {
                list.Add(s);
            }

            return list.ToArray();
        }
        catch
        {
            return Array.Empty<StyleSheet>();
        }
    }

    /// <summary>
    /// Copies the listed properties into a fresh instance, so later changes to the caller's options
    /// object do not reach the window being opened.
    /// </summary>
    private static WindowOptions CloneWindowOptions(WindowOptions src) => new()
    {
        Title = src.Title,
        Size = src.Size,
        Resizable = src.Resizable,
        Position = src.Position,
        StartupLocation = src.StartupLocation,
        State = src.State,
        Topmost = src.Topmost,
        MinWidth = src.MinWidth,
        MinHeight = src.MinHeight,
        MaxWidth = src.MaxWidth,
        MaxHeight = src.MaxHeight,
        Icon = src.Icon,
        ShowInTaskbar = src.ShowInTaskbar,
        ShowActivated = src.ShowActivated,
        CanActivate = src.CanActivate,
        SizeToContent = src.SizeToContent,
        Owner = null, // cannot share another thread’s WindowImpl; rejected earlier when non-null
        IsModal = false, // main-thread only for now
        TransparentBackground = src.TransparentBackground,
        AppId = src.AppId,
        Decorations = src.Decorations,
    };

    internal override IWindowHostProvider? WindowHostProvider => this;

    internal override WindowManager CreateDefaultWindowManager() => new DesktopWindowManager(this);

    /// <summary>
    /// Main-thread windows share this lifetime's platform, renderer, text engine and dispatcher.
    /// TopLevel links the host back to its Window.
    /// </summary>
    UIHost IWindowHostProvider.CreateHost(Window window)
        => new(
            _platform.CreateWindow(window.Options),
            _renderer,
            _textEngine,
            _platform.Dispatcher,
            _platform.GetService<PlatformSettings>(),
            window.Options)
        {
            TopLevel = window,
        };

    internal override void OnHostReady(UIHost host) => HostConfigured?.Invoke(host);

    /// <summary>
    /// A repeated registration is ignored, which keeps each window once in the list.
    /// </summary>
    internal override void Register(Window window)
    {
        if (!_windows.Contains(window))
        {
            _windows.Add(window);
        }
    }

    /// <summary>
    /// The window becomes ActiveWindow only if it is already active when it opens; WindowOpened is
    /// raised either way.
    /// </summary>
    internal override void NotifyOpened(Window window)
    {
        if (window.IsActive)
        {
            SetActiveWindow(window);
        }

        WindowOpened?.Invoke(window);
    }

    /// <summary>
    /// Activation is ignored for closed or unregistered windows. A deactivation clears ActiveWindow
    /// only when it comes from the current active window, so a late deactivation from another
    /// window changes nothing.
    /// </summary>
    internal override void OnWindowActivationChanged(Window window, bool activated)
    {
        if (activated)
        {
            if (!window.IsClosed && _windows.Contains(window))
            {
                SetActiveWindow(window);
            }
        }
        else if (ReferenceEquals(ActiveWindow, window))
        {
            SetActiveWindow(null);
        }
    }

    internal override void Unregister(Window window)
    {
        // Unknown windows return early, so the ActiveWindow update, WindowClosed and the shutdown
        // check run at most once per registered window.
        if (!_windows.Remove(window))
        {
            return;
        }

        if (ReferenceEquals(ActiveWindow, window))
        {
            // Picks the most recently registered window that is still open, visible and active; if
            // there is none, ActiveWindow becomes null.
            Window? next = null;
            for (var i = _windows.Count - 1; i >= 0; i--)
            {
                var candidate = _windows[i];
                if (!candidate.IsClosed && candidate.IsVisible && candidate.IsActive)
                {
                    next = candidate;
                    break;
                }
            }

            SetActiveWindow(next);
        }

        WindowClosed?.Invoke(window);

        // Closes made by DoShutdown, or after exit has been decided, must not start another
        // shutdown.
        if (_shuttingDown || _exitRequested)
        {
            return;
        }

        // Both cases use TryShutdown, so ShutdownRequested and window close handlers can refuse.
        // For example, with OnMainWindowClose and two windows open, closing MainWindow makes
        // TryShutdown close the other one.
        if (ShutdownMode == ShutdownMode.OnLastWindowClose && _windows.Count == 0)
        {
            TryShutdown();
        }
        else if (ShutdownMode == ShutdownMode.OnMainWindowClose && ReferenceEquals(window, MainWindow))
        {
            TryShutdown();
        }
    }

    internal override void NotifyStyleSheetAdded(StyleSheet sheet)
    {
        // Main-thread hosts are updated directly from a copy of the list. Independent hosts get
        // the change posted onto their own dispatchers, and fallback handles are skipped.
        foreach (var window in _windows.ToArray())
        {
            window.Host?.AddStyleSheet(sheet);
        }

        foreach (var independent in IndependentWindows)
        {
            if (!independent.RunsOnIndependentThread)
            {
                continue;
            }

            independent.Post(host => host.AddStyleSheet(sheet));
        }
    }

    internal override void NotifyStyleSheetRemoved(StyleSheet sheet)
    {
        foreach (var window in _windows.ToArray())
        {
            window.Host?.RemoveStyleSheet(sheet);
        }

        foreach (var independent in IndependentWindows)
        {
            if (!independent.RunsOnIndependentThread)
            {
                continue;
            }

            independent.Post(host => host.RemoveStyleSheet(sheet));
        }
    }

    /// <summary>
    /// ActiveWindowChanged is raised only when the reference actually changes.
    /// </summary>
    private void SetActiveWindow(Window? window)
    {
        if (ReferenceEquals(ActiveWindow, window))
        {
            return;
        }

        ActiveWindow = window;
        ActiveWindowChanged?.Invoke(window);
    }

    internal override int Start()
    {
        if (_started)
        {
            throw new InvalidOperationException("The application lifetime has already started.");
        }

        _started = true;
        // Applies the backend exit setting here too, in case ShutdownMode was never assigned.
        _platform.ExitOnLastWindowClose = _shutdownMode != ShutdownMode.OnExplicitShutdown;
        // Startup handlers may call Shutdown. If they do, _exitRequested is set, no window is
        // shown and the loop is skipped.
        RaiseStartup(new StartupEventArgs(Args));

        if (!_exitRequested)
        {
            var main = MainWindow;
            if (main != null)
            {
                main.Show();
            }
            else if (_windows.Count == 0 && ShutdownMode != ShutdownMode.OnExplicitShutdown)
            {
                _exitRequested = true;
            }
        }

        if (!_exitRequested)
        {
            _platform.Run();
        }

        // Exit handlers may change ExitCode, and the changed value is what Start returns.
        var exitEventArgs = new ExitEventArgs(_exitCode);
        RaiseExit(exitEventArgs);
        _exitCode = exitEventArgs.ExitCode;
        return _exitCode;
    }

    /// <summary>
    /// Returns true if exit was already decided or is decided now. Returns false when called while
    /// a shutdown is in progress, or when a non-forced attempt is refused.
    /// </summary>
    private bool DoShutdown(int exitCode, bool force)
    {
        if (_exitRequested)
        {
            return true;
        }

        if (_shuttingDown)
        {
            return false;
        }

        _shuttingDown = true;
        try
        {
            if (!force)
            {
                // Only non-forced shutdowns ask listeners, and any listener setting Cancel stops
                // the attempt.
                var request = new ShutdownRequestedEventArgs();
                ShutdownRequested?.Invoke(request);
                if (request.Cancel)
                {
                    return false;
                }
            }

            // Closing a window unregisters it and changes _windows, so a copy is walked, newest
            // window first.
            var toClose = _windows.ToArray();
            for (var i = toClose.Length - 1; i >= 0; i--)
            {
                var window = toClose[i];
                if (window.IsClosed)
                {
                    continue;
                }

                // A refused close ends a non-forced shutdown at once. A forced shutdown ignores
                // the result and continues.
                if (!window.CloseCore(
                        anyWindowAlreadyPermitted: true,
                        force,
                        WindowCloseReason.ApplicationShutdown) &&
                    !force)
                {
                    return false;
                }
            }

            // A non-forced shutdown also fails if windows remain, for example ones opened while
            // the others were closing.
            if (!force && _windows.Count > 0)
            {
                return false;
            }

            // Independent windows are closed before the main loop is told to exit.
            ShutdownIndependentWindows();

            _exitCode = exitCode;
            _exitRequested = true;
            _platform.Exit();
            return true;
        }
        finally
        {
            // Reset even on early returns, so a refused attempt can be retried later.
            _shuttingDown = false;
        }
    }

    /// <summary>
    /// Force-closes each open handle that runs on its own thread and has CloseOnApplicationShutdown
    /// set, newest first. It then blocks the calling thread for at most two seconds in total
    /// waiting for them, ignoring any failures.
    /// </summary>
    private void ShutdownIndependentWindows()
    {
        var independent = IndependentWindows;
        if (independent.Count == 0)
        {
            return;
        }

        List<Task>? closes = null;
        for (var i = independent.Count - 1; i >= 0; i--)
        {
            var handle = independent[i];
            if (handle.IsClosed || !handle.CloseOnApplicationShutdown)
            {
                continue;
            }

            if (!handle.RunsOnIndependentThread)
            {
                continue;
            }

            (closes ??= new List<Task>()).Add(handle.CloseAsync(force: true));
        }

        if (closes is { Count: > 0 })
        {
            try
            {
                Task.WhenAll(closes).Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
            }
        }
    }
}

/// <summary>
/// A ShutdownRequested handler sets Cancel to make a non-forced shutdown return false before any
/// window is closed.
/// </summary>
public sealed class ShutdownRequestedEventArgs
{
    public bool Cancel { get; set; }
}

/// <summary>
/// Defaults: a background thread, closing on application shutdown, the zero renderer mode and no
/// main-thread fallback.
/// </summary>
public sealed class IndependentWindowOptions
{
    public string? ThreadName { get; set; }

    public bool IsBackgroundThread { get; set; } = true;

    public bool CloseOnApplicationShutdown { get; set; } = true;

    public IndependentWindowRendererMode Renderer { get; set; }

    public bool FallbackToMainThreadIfUnsupported { get; set; }

    public WindowOptions Window { get; set; } = new();
}

/// <summary>Host controller for a window owned by an independent UI thread.</summary>
public sealed partial class IndependentWindowHandle : IAsyncDisposable
{
    /// <summary>
    /// Supplied by the code that creates the handle; both post their work onto the window's
    /// dispatcher.
    /// </summary>
    private readonly Action<Action<UIHost>> _postHost;
    private readonly Action<bool> _requestClose;
    /// <summary>
    /// Volatile because the window's thread sets it while other threads read it.
    /// </summary>
    private volatile bool _closed;
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Closed does not run inline inside
    /// MarkClosed on the window's thread.
    /// </summary>
    private readonly TaskCompletionSource<bool> _closedTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal IndependentWindowHandle(
        bool runsOnIndependentThread,
        bool closeOnApplicationShutdown,
        IDispatcher dispatcher,
        int managedThreadId,
        Action<Action<UIHost>> postHost,
        Action<bool> requestClose)
    {
        RunsOnIndependentThread = runsOnIndependentThread;
        CloseOnApplicationShutdown = closeOnApplicationShutdown;
        Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        ManagedThreadId = managedThreadId;
        _postHost = postHost ?? throw new ArgumentNullException(nameof(postHost));
        _requestClose = requestClose ?? throw new ArgumentNullException(nameof(requestClose));
    }

    public bool RunsOnIndependentThread { get; }

    public bool CloseOnApplicationShutdown { get; }

    public IDispatcher Dispatcher { get; }

    public int ManagedThreadId { get; }

    public bool IsClosed => _closed;

    public Task Closed => _closedTcs.Task;

    /// <summary>
    /// Runs <paramref name="action"/> on the window’s UI thread with its <see cref="UIHost"/>.
    /// </summary>
    public void Post(Action<UIHost> action)
    {
        if (action == null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        // Calls made after the window closed are dropped without error.
        if (_closed)
        {
            return;
        }

        _postHost(action);
    }

    /// <summary>Requests a non-forced close; a <see cref="Window.Closing"/> handler may cancel it.</summary>
    public void RequestClose()
    {
        if (_closed)
        {
            return;
        }

        _requestClose(false);
    }

    /// <summary>
    /// Requests a close (forced: Closing handlers cannot cancel it) and completes once the window
    /// has closed, or at once when it already has.
    /// </summary>
    public Task CloseAsync(bool force = false)
    {
        // Closed completes through MarkClosed once the window is gone, not when the request is
        // posted.
        if (!_closed)
        {
            _requestClose(force);
        }

        return Closed;
    }

    /// <summary>
    /// Disposal is a forced close that waits until the window has closed.
    /// </summary>
    public async ValueTask DisposeAsync() => await CloseAsync(force: true).ConfigureAwait(false);

    internal void MarkClosed()
    {
        // Repeated calls are ignored, so Closed completes once.
        if (_closed)
        {
            return;
        }

        _closed = true;
        _closedTcs.TrySetResult(true);
    }
}
