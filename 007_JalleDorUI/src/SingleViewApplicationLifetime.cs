/*
 * Runs the UI inside a native window supplied by the embedding code instead of creating windows.
 * Attach makes the application current, runs its initialization and startup event, builds one
 * UIHost on that window, adds the application styles, mounts MainView and shows the window.
 * Disposing the returned session shuts down if needed, calls OnExit and disposes the host. Start
 * only runs the platform loop, and Shutdown raises the exit event once and exits the platform.
 */
using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Platform;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// Embedded avalonia-style lifetime: mounts the root view into a host-provided native window/context
/// and waits for an explicit shutdown.
/// </summary>
public sealed class SingleViewApplicationLifetime : ApplicationLifetime
{
    private readonly WindowImpl _window;
    private readonly PlatformBackend _platform;
    private readonly RenderBackend _renderer;
    private readonly TextEngine _textEngine;
    /// <summary>
    /// Null before Attach, after a failed Attach and after the session is disposed.
    /// </summary>
    private UIHost? _host;
    private int _exitCode;
    /// <summary>
    /// Never cleared, so Attach works once even after the session is disposed or Attach fails.
    /// </summary>
    private bool _attached;
    private bool _exitRequested;

    public SingleViewApplicationLifetime(WindowImpl window, PlatformBackend platform, RenderBackend renderer, TextEngine textEngine)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _platform = platform ?? throw new ArgumentNullException(nameof(platform));
        _renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        _textEngine = textEngine ?? throw new ArgumentNullException(nameof(textEngine));
    }

    /// <summary>The root view; set it before <see cref="Attach"/>.</summary>
    public Node? MainView { get; set; }

    public WindowImpl Window => _window;

    public UIHost? Host => _host;

    /// <summary>Invoked after the <see cref="UIHost"/> exists but before the root view is mounted.</summary>
    public Action<UIHost>? HostConfiguring { get; set; }

    public Action<UIHost>? HostConfigured { get; set; }

    internal override IWindowHostProvider? WindowHostProvider => null;

    internal override WindowManager CreateDefaultWindowManager() => new SingleViewWindowManager();

    internal override void NotifyStyleSheetAdded(StyleSheet sheet) => _host?.AddStyleSheet(sheet);

    internal override void NotifyStyleSheetRemoved(StyleSheet sheet) => _host?.RemoveStyleSheet(sheet);

    /// <summary>
    /// Mounts the root view into the host window. The returned object must be disposed to dismount.
    /// </summary>
    public IDisposable Attach(Application application, params string[] args)
    {
        if (application == null)
        {
            throw new ArgumentNullException(nameof(application));
        }

        if (_attached)
        {
            throw new InvalidOperationException("The single-view application lifetime has already been attached.");
        }

        _attached = true;
        // Null arguments become an empty array.
        Args = args ?? Array.Empty<string>();

        // The application is made current and bound to this lifetime before Initialize runs.
        Application.SetCurrent(application);
        application.Lifetime = this;

        try
        {
            application.Initialize();
            application.OnFrameworkInitializationCompleted();
            RaiseStartup(new StartupEventArgs(Args));

            // No window options are passed, because the native window already exists.
            var host = new UIHost(_window, _renderer, _textEngine, _platform.Dispatcher, _platform.GetService<PlatformSettings>(), null);
            _host = host;
            foreach (var sheet in application.Styles)
            {
                if (sheet != null)
                {
                    host.AddStyleSheet(sheet);
                }
            }

            // HostConfiguring sees the host before the root is mounted and HostConfigured sees it
            // after. If MainView is null, nothing is mounted.
            HostConfiguring?.Invoke(host);
            var root = MainView;
            if (root != null)
            {
                host.Mount(root);
            }

            HostConfigured?.Invoke(host);
            // If a startup handler or hook already called Shutdown, the window is not shown.
            if (!_exitRequested)
            {
                _window.Show();
                host.RequestFrame();
            }

            return new Session(this, application);
        }
        catch
        {
            // On failure the host is disposed and the application is cleared, but the lifetime
            // stays marked as attached.
            _host?.Dispose();
            _host = null;
            Application.ClearCurrent(application);
            throw;
        }
    }

    public override void Shutdown(int exitCode = 0)
    {
        // Repeated calls do nothing, so the exit event is raised once. Unlike the desktop
        // lifetime, it is raised here rather than after the loop ends.
        if (_exitRequested)
        {
            return;
        }

        _exitRequested = true;
        var exitEventArgs = new ExitEventArgs(exitCode);
        RaiseExit(exitEventArgs);
        _exitCode = exitEventArgs.ExitCode;
        _platform.Exit();
    }

    /// <summary>Runs the platform loop until the host/platform requests exit.</summary>
    internal override int Start()
    {
        if (!_exitRequested)
        {
            _platform.Run();
        }

        return _exitCode;
    }

    private void Detach(Application application)
    {
        try
        {
            // Shuts down only if nothing has already done so. OnExit then gets the final exit
            // code, and finally disposes the host even if either step throws.
            if (!_exitRequested)
            {
                Shutdown(_exitCode);
            }

            application.OnExit(_exitCode);
        }
        finally
        {
            _host?.Dispose();
            _host = null;
            Application.ClearCurrent(application);
        }
    }

    private sealed class Session : IDisposable
    {
        private SingleViewApplicationLifetime? _lifetime;
        private Application? _application;

        public Session(SingleViewApplicationLifetime lifetime, Application application)
        {
            _lifetime = lifetime;
            _application = application;
        }

        public void Dispose()
        {
            var lifetime = _lifetime;
            var application = _application;
            if (lifetime == null || application == null)
            {
                return;
            }

            // Both fields are cleared before detaching, so a second Dispose returns at once.
            _lifetime = null;
            _application = null;
            lifetime.Detach(application);
        }
    }
}
