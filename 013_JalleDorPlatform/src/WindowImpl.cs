using System;
using JalleDor.Graphics;

namespace JalleDor.Platform
{
    /// Backend implementation of a native window. Optional members default to
    /// a desktop floating window with stable bounds; backends override only
    /// the members they need.
    public abstract class WindowImpl : IDisposable
    {
        public abstract NativeSurface Surface { get; }
        public abstract Size ClientSize { get; }
        public abstract double RenderScale { get; }
        /// <summary>
        /// Settable by the owner. The backend raises window events through whatever is set here at
        /// the time.
        /// </summary>
        public IWindowEvents? Events { get; set; }

        public abstract void Show();
        /// <summary>
        /// Defaults to false even after Show, so backends that track visibility must override it.
        /// </summary>
        public virtual bool IsVisible => false;
        public virtual void Hide() { }
        public abstract void Close();
        /// <summary>
        /// Dispose simply calls Close. Close overrides must therefore tolerate being reached from
        /// Dispose, and a Dispose after Close calls Close again.
        /// </summary>
        public virtual void Dispose() => Close();
        public abstract void SetTitle(string title);

        /// Requests a native window frame from the backend.
        public abstract void RequestFrame();

        /// Requests a cursor shape. Backends that don't support custom cursors
        /// can ignore the request and keep the current cursor.
        public virtual void SetCursor(CursorShape cursor) { }

        /// <summary>
        /// These per-window services all default to null and, unlike PlatformBackend's properties,
        /// do not route through any service lookup. Each must be overridden on its own.
        /// </summary>
        public virtual TextInputMethod? TextInput => null;

        public virtual Clipboard? Clipboard => null;

        public virtual Screens? Screens => null;

        public virtual StorageProvider? StorageProvider => null;

        public virtual Launcher? Launcher => null;

        public virtual NotificationService? Notifications => null;

        /// Accessibility bridge for this window, or null when the backend hasn't
        /// wired native accessibility support.
        public virtual AccessibilityBridge? Accessibility => null;

        /// The window's top-left corner in screen coordinates. Backends that
        /// cannot move their window (desktop shells without absolute window
        /// placement, web tabs) leave this at zero.
        public virtual Point Position => default;

        /// Moves the window's top-left corner to <paramref name="position"/> in
        /// screen coordinates. Backends without window positioning ignore it.
        public virtual void SetPosition(Point position) { }

        /// Resizes the drawable client area to <paramref name="size"/> in logical
        /// pixels, excluding native decorations such as titlebars and borders.
        /// Mobile backends preserve their screen/safe-area geometry.
        public virtual void SetClientSize(Size size) { }

        /// Current window state (normal / minimized / maximized).
        public virtual WindowState WindowState => WindowState.Normal;

        /// Sets the window state. Backends without maximize/minimize
        /// chrome leave this as a no-op.
        public virtual void SetWindowState(WindowState state) { }

        /// True when the window is pinned above every other window.
        public virtual bool Topmost { get => false; set { } }

        /// True when the window owns input activation (the window the user is
        /// currently typing into). Backends that cannot switch activation
        /// report the default of a single always-active window.
        public virtual bool IsActive => true;

        /// Returns input activation to this window, when the backend allows one
        /// window to focus another. Backends without focus switching ignore it.
        public virtual void Activate() { }

        /// The part of the window not obscured by system chrome (status bar,
        /// navigation bar, notch), in logical pixels.
        public virtual Thickness SafeAreaInsets => Thickness.Zero;

        /// Schedules a redraw of the given logical-pixel region.
        public virtual void Invalidate(in Rect rect) { }

        /// Scrollbar presentation the platform prefers. The Widgets layer
        /// reads this to choose between overlay thumbs, persistent bars, or
        /// touch-only indicators, so Windows / Android / macOS each get their
        /// expected look without a backend-specific widget branch.
        public virtual ScrollbarStyle PreferredScrollbarStyle => ScrollbarStyle.Overlay;

        /// Constraint values are logical points; <c>null</c> clears that side of the range.
        /// Backends that cannot constrain native windows keep all sides unconstrained.
        public virtual void SetSizeConstraints(double? minWidth, double? minHeight, double? maxWidth, double? maxHeight) { }

        /// <summary>
        /// Default no-op. Backends that cannot toggle resizing keep whatever
        /// WindowOptions.Resizable set at creation.
        /// </summary>
        public virtual void SetResizable(bool resizable) { }

        /// Only backends with true frameless windows implement this. The platform command
        /// handles its native edge semantics; callers must suppress duplicate logical drag
        /// processing after a true return so the native drag owns the pointer.
        public virtual bool BeginDragResize(WindowResizeEdge edge) => false;

        /// Only backends with native modal chrome need to override this. Other
        /// backends keep the overlay/focus safety already applied by the widget
        /// manager.
        public virtual void SetModalBlocked(bool blocked) { }

        /// Requests platform attention without changing the application's
        /// activation state. Backends without native request-attention support
        /// leave this as a no-op.
        public virtual void RequestAttention(WindowAttentionKind kind) { }

        /// Returns the concrete implementation for an optional feature interface,
        /// or null when this backend does not provide that feature.
        public virtual T? GetFeature<T>() where T : class => this as T;

        /// Display-capabilities report used by the Widgets layer. Defaults to
        /// reporting no capabilities.
        public virtual WindowCapabilities Capabilities => WindowCapabilities.None;
    }
}
