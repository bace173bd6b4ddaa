using JalleDor.Graphics;
using JalleDor.Platform;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// Starts an application: creates <typeparamref name="TApp"/> and a
/// <see cref="DesktopApplicationLifetime"/> over the given platform, renderer and text engine, makes
/// the app current, runs Initialize and OnFrameworkInitializationCompleted, then the lifetime's
/// loop, and finally OnExit. Returns the exit code once the loop ends.
/// </summary>
/// <remarks>
/// The UI layer names no platform of its own: pass the backends, or set the factories once at
/// program start and call <see cref="Run{TApp}(string[])"/>.
/// </remarks>
public static class AwAppBuilder
{
    /// <summary>Creates the platform when <see cref="Run{TApp}(string[])"/> gets none.</summary>
    public static Func<PlatformBackend>? PlatformFactory { get; set; }

    /// <summary>Creates the render backend when <see cref="Run{TApp}(string[])"/> gets none.</summary>
    public static Func<RenderBackend>? RendererFactory { get; set; }

    /// <summary>Creates the text engine when <see cref="Run{TApp}(string[])"/> gets none.</summary>
    public static Func<TextEngine>? TextEngineFactory { get; set; }

    /// <summary>Runs the app over the backends the factories create.</summary>
    public static int Run<TApp>(params string[] args) where TApp : Application, new()
        => Run<TApp>(
            PlatformFactory?.Invoke() ?? throw new InvalidOperationException("AwAppBuilder.PlatformFactory is not set."),
            RendererFactory?.Invoke() ?? throw new InvalidOperationException("AwAppBuilder.RendererFactory is not set."),
            TextEngineFactory?.Invoke() ?? throw new InvalidOperationException("AwAppBuilder.TextEngineFactory is not set."),
            args);

    /// <summary>
    /// Runs the app with a desktop lifetime. <paramref name="configure"/> sees the lifetime before
    /// the app initializes (shutdown mode, independent-window factories).
    /// </summary>
    public static int Run<TApp>(PlatformBackend platform, RenderBackend renderer, TextEngine textEngine,
        string[]? args = null, Action<DesktopApplicationLifetime>? configure = null) where TApp : Application, new()
    {
        var lifetime = new DesktopApplicationLifetime(platform, renderer, textEngine) { Args = args ?? Array.Empty<string>() };
        configure?.Invoke(lifetime);
        return Start(new TApp(), lifetime);
    }

    /// <summary>The start sequence every lifetime shares (see SingleViewApplicationLifetime.Attach).</summary>
    internal static int Start(Application application, ApplicationLifetime lifetime)
    {
        Application.SetCurrent(application);
        try
        {
            application.Lifetime = lifetime;
            application.Initialize();
            application.OnFrameworkInitializationCompleted();
            var exitCode = lifetime.Start();
            application.OnExit(exitCode);
            return exitCode;
        }
        finally
        {
            Application.ClearCurrent(application);
        }
    }
}
