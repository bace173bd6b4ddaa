namespace JalleDor.Platform;

using System;
using JalleDor.Graphics;

/// <summary>The single system-tray (notification-area) icon shown by the platform. One per application — calling
/// Create twice without disposing the first is undefined.</summary>
public abstract class TrayIcon : IDisposable
{
    protected TrayIcon()
    {
    }

    public abstract Bitmap? Icon { get; set; }
    public abstract string ToolTip { get; set; }
    /// <summary>
    /// The default getter returns null and the setter discards the value, so platforms without a
    /// title ignore it.
    /// </summary>
    public virtual string? Title { get => null; set { } }

    /// <summary>macOS hint: when true the menu bar draws the icon as a template (alpha-only mask plus tint, so
    /// it adapts to dark/light menu bars). Ignored on other platforms.</summary>
    public virtual bool IsTemplateIcon { get => false; set { } }

    /// <summary>
    /// Same pattern: reads PlatformDefault and drops writes unless overridden.
    /// </summary>
    public virtual TrayIconClickBehavior ClickBehavior { get => TrayIconClickBehavior.PlatformDefault; set { } }

    /// <summary>Right-click menu. The tray treats it as a context menu.</summary>
    public abstract NativeMenu? Menu { get; set; }
    public abstract bool IsVisible { get; set; }
    public abstract void Dispose();

    /// <summary>Raised when the user clicks the tray icon (left/primary click). Right-click is
    /// reserved for the attached <see cref="Menu"/>.</summary>
    public event Action? Clicked;
    public event Action? DoubleClicked;

    /// <summary>
    /// Handlers run synchronously on whatever thread the subclass raises from.
    /// </summary>
    protected void OnClicked() => Clicked?.Invoke();
    protected void OnDoubleClicked() => DoubleClicked?.Invoke();
}

public abstract class TrayIconProvider
{
    /// <summary>Create the application's single native tray icon.</summary>
    public abstract TrayIcon Create();
}
