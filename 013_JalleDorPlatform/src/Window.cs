using JalleDor.Graphics;

namespace JalleDor.Platform
{
#if DUPLICATE_DECLARATION // Left out: WindowState is built from Window.Types.cs (it has FullScreen, which 002 uses).
    /// <summary>
    /// Normal is the first member, so WindowOptions.State and the WindowImpl default both start
    /// there. Minimized does not by itself imply IsVisible is false.
    /// </summary>
    public enum WindowState
    {
        /// Restored to its saved floating size.
        Normal,
        /// Collapsed to the taskbar; <see cref="WindowImpl.IsVisible"/> may
        /// still be true (the window exists but is not on screen).
        Minimized,
        /// Filling the work area of its current monitor.
        Maximized
    }
#endif

    /// How a window determines where it appears in the global desktop
    /// coordinate space when its <see cref="WindowOptions.Position"/> is
    /// not explicitly set.
    public enum WindowStartupLocation
    {
        /// Use the centre of the owning window when one is set, else centre
        /// on the primary screen. Matches Avalonia's CenterOwner.
        CenterOwner,
        /// Centre on the primary screen regardless of whether an owner is
        /// set. Matches Avalonia's CenterScreen.
        CenterScreen,
        /// Honour <see cref="WindowOptions.Position"/> verbatim, falling
        /// back to (0, 0) when no position is given.
        Manual
    }

#if DUPLICATE_DECLARATION // Left out: ScrollbarStyle is built from ScrollbarStyle.cs.
    /// Visual style a window prefers for its scrollbars. Backends advertise
    /// their preference via <see cref="WindowImpl.PreferredScrollbarStyle"/>;
    /// the Widgets layer consults the value when it builds a scroll viewer
    /// so each platform gets its native look while developers can also
    /// override the style explicitly.
    public enum ScrollbarStyle
    {
        /// Thin overlay thumb that fades in on hover (Windows 11, modern mobile).
        Overlay,
        /// Always-visible track+thumb bar occupying fixed real estate (Windows 10, Wayland).
        Persistent,
        /// Touch-only indicator with gesture-driven reveal (AOSP, iOS).
        Touch
    }
#endif
}
