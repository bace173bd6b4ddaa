namespace JalleDor.Platform;

using System;
using System.Collections.Generic;

/// <summary>Platform-native menu model used for application/context menus and tray menus. The model itself is
/// GUI-framework agnostic — callers register concrete menus by implementing <see cref="NativeMenuBar"/> against
/// the platform's native API (AppKit NSMenu on macOS, Win32 HMENU on Windows, GTK GtkMenu on Linux). Items can
/// be separators, have optional submenus, and roles that hint at the OS's standard treatment (About, Quit,
/// Preferences, Edit-Cut/Copy/Paste...); role-specific routing is delegated to the implementation.</summary>
public sealed class NativeMenu
{
    /// <summary>
    /// Not raised by editing Items or item properties; only NotifyChanged raises it.
    /// </summary>
    public event Action? Changed;
    public IList<NativeMenuItem> Items { get; } = new List<NativeMenuItem>();

    /// <summary>Notify attached native menu bars that the menu model changed. Call this after adding, removing,
    /// reordering, or clearing children.</summary>
    public void NotifyChanged() => Changed?.Invoke();
}

public sealed class NativeMenuItem
{
    public NativeMenuItem()
    {
    }

    /// <summary>
    /// A null click subscribes nothing; Text is stored as given.
    /// </summary>
    public NativeMenuItem(string text, Action? click = null)
    {
        Text = text;
        if (click != null)
            Click += click;
    }

    /// <summary>
    /// Separators keep empty text and never raise Click.
    /// </summary>
    public static NativeMenuItem Separator() => new NativeMenuItem { IsSeparator = true };

    public string Text { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public bool IsSeparator { get; set; }

    /// <summary>OS-shortcut text shown right of the label (Cmd+Shift+C, Ctrl+V, ...) — purely visual; JalleDor's
    /// keyboard gesture pipeline still drives actual accelerator behavior.</summary>
    public string? Gesture { get; set; }
    public bool? IsChecked { get; set; }
    public NativeMenu? Submenu { get; set; }
    public NativeMenuItemRole Role { get; set; }

    public event Action? Click;
    /// <summary>
    /// Disabled items and separators swallow clicks. IsChecked is never toggled here, so a
    /// checkable item must update it in its own handler.
    /// </summary>
    public void RaiseClick()
    {
        if (IsEnabled && !IsSeparator)
            Click?.Invoke();
    }
}

/// <summary>The attachable per-window menu (macOS NSMenu as application/window menu bar, or context/submenu for
/// other roles). Adapter installs the menu on the host window and synchronizes whenever <see cref="Menu"/>
/// transitions a non-null value into a new menu (or null).</summary>
public abstract class NativeMenuBar
{
    protected NativeMenuBar()
    {
    }

    public abstract NativeMenu? Menu { get; set; }
}
