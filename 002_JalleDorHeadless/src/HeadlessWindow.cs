/*
 * Implements a window with no operating-system window behind it. Its state lives in plain fields
 * seeded from a private copy of the creation options. Most setters simply record the value or bump
 * a counter that tests can read back, without raising events. Every size change passes through
 * ApplySizeConstraints. Invalidate records the dirty rectangle and arms the frame flag that
 * DeliverFrame consumes. Close asks the Events sink first and can be vetoed; otherwise it
 * unregisters from the platform, notifies the sink and disposes the surface.
 */
namespace JalleDor.Headless;

using JalleDor.Graphics;
using JalleDor.Platform;

public sealed partial class HeadlessWindow : WindowImpl, IWindowChrome
{
    private readonly HeadlessPlatform _platform;
    private readonly HeadlessSurface _surface;
    private Size _size;
    private double _scale;
    private Point _position;
    private WindowState _state;
    private bool _topmost;
    /// <summary>
    /// The constructor always overwrites this default.
    /// </summary>
    private bool _active = true;
    private Thickness _safeArea;
    private int _invalidateCount;
    private Rect _lastInvalidatedRect;
    private readonly HeadlessTextInput _textInput;
    private readonly HeadlessMenuBar _menuBar = new();
    private readonly HeadlessDragSource _dragSource = new();
    private readonly HeadlessNativeViewHostManager _nativeViewHostManager = new();
    private readonly HeadlessAccessibilityBridge _accessibility = new();
    private readonly HeadlessGpuInteropFeature _gpuInterop = new();
    private bool _isVisible;

    /// <summary>
    /// BeginDragResize tests this value for the InteractiveResize flag, and Capabilities reports it
    /// unchanged.
    /// </summary>
    public WindowCapabilities SimulatedCapabilities { get; set; } = WindowCapabilities.StandardDesktop | WindowCapabilities.TransparentBackground | WindowCapabilities.NoActivate;
    public HeadlessKeyboardLayout KeyboardLayout { get; set; } = HeadlessKeyboardLayout.UnitedStates;
    public string Title { get; private set; } = "";

    /// <summary>
    /// The size is clamped before the position is resolved, because centering uses the clamped
    /// size. Owner, IsModal and TransparentBackground are read from the caller's options;
    /// everything else comes from the private copy.
    /// </summary>
    internal HeadlessWindow(HeadlessPlatform platform, WindowOptions options, double scale)
    {
        _platform = platform;
        Options = Clone(options);
        Owner = options.Owner;
        IsModal = options.IsModal;
        TransparentBackground = options.TransparentBackground;
        _scale = scale;
        _size = ApplySizeConstraints(Options.Size, Options);
        _position = ResolvePosition(Options, platform, _size);
        _state = Options.State;
        _topmost = Options.Topmost;
        Title = Options.Title;
        // The window starts active only when the options allow both showing activated and
        // activating at all.
        _active = Options.ShowActivated && Options.CanActivate;
        Decorations = Options.Decorations;
        // The surface and text input are created last because both take this window as their
        // owner.
        _surface = new(this);
        _textInput = new(this);
        ScrollbarStyle = platform.DefaultScrollbarStyle;
    }

    public WindowImpl? Owner { get; }
    public bool IsModal { get; }
    /// <summary>
    /// True only for a modal window that actually has an owner.
    /// </summary>
    public bool IsModalActive => IsModal && Owner is not null;
    public bool TransparentBackground { get; }
    public HeadlessMenuBar MenuBar => _menuBar;
    public HeadlessDragSource DragSource => _dragSource;
    public HeadlessNativeViewHostManager NativeViewHostManager => _nativeViewHostManager;
    public HeadlessGpuInteropFeature GpuInterop => _gpuInterop;
    public override WindowCapabilities Capabilities => SimulatedCapabilities;
    public int ModalBlockCount { get; private set; }
    public bool IsModalBlocked => ModalBlockCount > 0;
    public int DragResizeCount { get; private set; }
    public WindowResizeEdge LastDragResizeEdge { get; private set; }
    public int ActivateCount { get; private set; }
    public int AttentionRequestCount { get; private set; }
    public WindowAttentionKind LastAttentionKind { get; private set; }
    public bool Resizable => Options.Resizable;
    /// <summary>
    /// The first match wins, in this order: base features, then menu bar, drag source, GPU interop,
    /// the native view host manager only while Enabled, then the platform's appearance and
    /// reduced-motion preferences.
    /// </summary>
    public override T? GetFeature<T>() where T : class => base.GetFeature<T>()
        ?? _menuBar as T
        ?? _dragSource as T
        ?? _gpuInterop as T
        ?? (_nativeViewHostManager.Enabled ? _nativeViewHostManager as T : null)
        ?? _platform.AppearancePreference as T
        ?? _platform.ReducedMotionPreference as T;
    public WindowOptions Options { get; }
    public WindowDecorations Decorations { get; }
    public WindowStartupLocation StartupLocation => Options.StartupLocation;
    public double? MinWidth => Options.MinWidth;
    public double? MinHeight => Options.MinHeight;
    public double? MaxWidth => Options.MaxWidth;
    public double? MaxHeight => Options.MaxHeight;
    public Bitmap? Icon => Options.Icon;
    public bool ShowInTaskbar => Options.ShowInTaskbar;
    public bool ShowActivated => Options.ShowActivated;
    public bool CanActivate => Options.CanActivate;
    public int DragMoveCount { get; private set; }
    public bool IsMinimized => _state == WindowState.Minimized;
    /// <summary>
    /// FullScreen counts as maximized, so ToggleMaximize from FullScreen returns to Normal.
    /// </summary>
    public bool IsMaximized => _state is WindowState.Maximized or WindowState.FullScreen;

    public void BeginDragMove() => DragMoveCount++;

    /// <summary>
    /// Minimize and ToggleMaximize change the state silently, unlike SendStateChanged, which also
    /// notifies handlers.
    /// </summary>
    public void Minimize() => _state = WindowState.Minimized;

    public void ToggleMaximize() => _state = IsMaximized ? WindowState.Normal : WindowState.Maximized;

    public override TextInputMethod TextInput => _textInput;
    public HeadlessTextInput HeadlessTextInput => _textInput;
    public override AccessibilityBridge Accessibility => _accessibility;
    public HeadlessAccessibilityBridge HeadlessAccessibility => _accessibility;
    public override Clipboard Clipboard => _platform.Clipboard;
    public override Screens Screens => _platform.Screens;

    public override StorageProvider StorageProvider => _platform.StorageProvider;

    public override Launcher Launcher => _platform.Launcher;

    public override NotificationService Notifications => _platform.Notifications;
    public bool IsClosed { get; private set; }
    public override NativeSurface Surface => _surface;

    public override Size ClientSize => _size;

    public ScrollbarStyle ScrollbarStyle { get; set; }

    public override ScrollbarStyle PreferredScrollbarStyle => ScrollbarStyle;

    public override double RenderScale => _scale;
    public override bool IsVisible => _isVisible;

    internal bool FrameRequested { get; private set; }
    /// <summary>
    /// Null until the surface has been locked at least once.
    /// </summary>
    public Bitmap Framebuffer => _surface.Bitmap!;
    public CursorShape Cursor { get; private set; }
    public override Point Position => _position;

    /// <summary>
    /// Stores the position without raising an event; SendPositionChanged is the notifying path.
    /// </summary>
    public override void SetPosition(Point position)
    {
        _position = position;
    }

    public override WindowState WindowState => _state;

    public override void SetWindowState(WindowState state)
    {
        _state = state;
    }

    public override bool Topmost
    {
        get => _topmost;
        set => _topmost = value;
    }

    public override bool IsActive => _active;

    public override void Activate()
    {
        // When CanActivate is false the call is ignored entirely and ActivateCount does not move.
        if (!Options.CanActivate) return;
        ActivateCount++;
        _active = true;
    }

    /// <summary>
    /// The bounds are written into the private options copy and the current size is re-clamped. For
    /// example, a 1000-wide window given MaxWidth 800 shrinks to 800 and raises OnResized; if
    /// nothing changes, no event is raised.
    /// </summary>
    public override void SetSizeConstraints(double? minWidth, double? minHeight, double? maxWidth, double? maxHeight)
    {
        if (IsClosed) return;
        Options.MinWidth = minWidth;
        Options.MinHeight = minHeight;
        Options.MaxWidth = maxWidth;
        Options.MaxHeight = maxHeight;
        var constrained = ApplySizeConstraints(_size, Options);
        if (constrained != _size)
        {
            _size = constrained;
            Events?.OnResized(_size, _scale);
        }
    }

    public override void SetResizable(bool resizable)
    {
        if (IsClosed) return;
        Options.Resizable = resizable;
    }

    public override bool BeginDragResize(WindowResizeEdge edge)
    {
        // Returns false without counting when the window is closed or the simulated capabilities
        // lack InteractiveResize. Only accepted requests increment the counter and record the
        // edge.
        if (IsClosed || (SimulatedCapabilities & WindowCapabilities.InteractiveResize) == 0) return false;
        DragResizeCount++;
        LastDragResizeEdge = edge;
        return true;
    }

    /// <summary>
    /// Block requests nest as a count. Unblocking decrements the count but never takes it below
    /// zero, and the window stays blocked until every block is released.
    /// </summary>
    public override void SetModalBlocked(bool blocked)
    {
        if (IsClosed) return;
        if (blocked) { ModalBlockCount++; return; }
        if (ModalBlockCount > 0) ModalBlockCount--;
    }

    public override void RequestAttention(WindowAttentionKind kind)
    {
        if (IsClosed) return;
        AttentionRequestCount++;
        LastAttentionKind = kind;
    }

    public override Thickness SafeAreaInsets => _safeArea;

    public int InvalidateCount => _invalidateCount;
    public Rect LastInvalidatedRect => _lastInvalidatedRect;
    /// <summary>
    /// An empty rectangle stands for a whole-window invalidation.
    /// </summary>
    public bool LastInvalidationWasWholeWindow => _lastInvalidatedRect.IsEmpty;

    /// <summary>
    /// Only the latest rectangle is kept, not a union. Each call also arms the next frame.
    /// </summary>
    public override void Invalidate(in Rect rect)
    {
        _invalidateCount++;
        _lastInvalidatedRect = rect;
        RequestFrame();
    }

    public override void Show()
    {
        if (IsClosed) return;
        _isVisible = true;
    }

    public override void Hide()
    {
        if (IsClosed) return;
        _isVisible = false;
    }

    public override void SetTitle(string title)
    {
        Title = title;
    }

    public override void SetCursor(CursorShape cursor)
    {
        Cursor = cursor;
    }

    public override void RequestFrame()
    {
        FrameRequested = true;
    }

    /// <summary>
    /// A sink returning false from OnCloseRequested vetoes the close; a null sink or a true result
    /// proceeds. IsClosed is set before unregistering and notifying, so a re-entrant Close from a
    /// handler returns early. The surface is disposed last, after OnClosed.
    /// </summary>
    public override void Close()
    {
        if (IsClosed) return;
        if (Events?.OnCloseRequested() == false) return;
        IsClosed = true;
        _isVisible = false;
        _platform.Remove(this);
        Events?.OnClosed();
        _surface.Dispose();
    }
}
