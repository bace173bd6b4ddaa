using System.Collections.Generic;
using JalleDor.Graphics;
using JalleDor.Platform;

namespace JalleDor.Headless;

/// <summary>
/// Records tray icon mutations instead of creating a real OS tray icon.
/// </summary>
public sealed class HeadlessTrayIconProvider : TrayIconProvider
{
    private readonly List<HeadlessTrayIcon> _icons = new();

    /// <summary>Gets every tray icon created by this provider.</summary>
    public IReadOnlyList<HeadlessTrayIcon> Icons => _icons;

    /// <summary>Gets how many icons were created.</summary>
    public int CreateCount { get; private set; }

    /// <inheritdoc />
    public override TrayIcon Create()
    {
        // Icons stay in the list after Dispose. CreateCount and Icons.Count change only here, so
        // they always match.
        HeadlessTrayIcon icon = new();
        _icons.Add(icon);
        CreateCount++;
        return icon;
    }
}

/// <summary>
/// In-memory tray icon. Tests drive it through <see cref="RaiseClick"/> and
/// <see cref="RaiseDoubleClick"/>.
/// </summary>
public sealed class HeadlessTrayIcon : TrayIcon
{
    /// <inheritdoc />
    public override Bitmap? Icon { get; set; }

    /// <inheritdoc />
    public override string ToolTip { get; set; }

    /// <inheritdoc />
    public override string Title { get; set; }

    /// <inheritdoc />
    public override bool IsVisible { get; set; } = true;

    /// <inheritdoc />
    public override bool IsTemplateIcon { get; set; }

    /// <inheritdoc />
    public override NativeMenu? Menu { get; set; }

    /// <inheritdoc />
    public override TrayIconClickBehavior ClickBehavior { get; set; }

    /// <summary>Gets whether <see cref="Dispose"/> was called.</summary>
    public bool IsDisposed { get; private set; }

    /// <summary>Gets how many times a click was simulated.</summary>
    public int ClickCount { get; private set; }

    /// <summary>Gets how many times a double-click was simulated.</summary>
    public int DoubleClickCount { get; private set; }

    /// <summary>Raises the click event, counting it.</summary>
    public void RaiseClick()
    {
        // After Dispose, simulated clicks do nothing and are not counted.
        if (IsDisposed)
        {
            return;
        }

        // Counted before the event is raised, so handlers already see the new count.
        ClickCount++;
        OnClicked();
    }

    /// <summary>Raises the double-click event, counting it.</summary>
    public void RaiseDoubleClick()
    {
        if (IsDisposed)
        {
            return;
        }

        DoubleClickCount++;
        OnDoubleClicked();
    }

    /// <inheritdoc />
    public override void Dispose() => IsDisposed = true;
}
