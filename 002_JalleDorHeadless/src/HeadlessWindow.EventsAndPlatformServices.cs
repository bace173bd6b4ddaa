/*
 * Lets calling code drive a window that has no real display, and supplies the mutable platform
 * services it reads. The public Send, Type, Wheel and Trackpad methods inject resize, state,
 * input, drag-drop and lifecycle events. They first update the window's stored field where one
 * exists, then forward to the Events sink. Optional handler interfaces are tested by type, so a
 * sink that lacks one just misses those events. DeliverFrame hands out a frame only after
 * RequestFrame has set the flag. The appearance, motion and settings objects raise change
 * notifications only when a value actually differs; the screens object raises one on every
 * mutation unless NotifyOnChange is off.
 */
namespace JalleDor.Headless;

using JalleDor.Graphics;
using JalleDor.Platform;

public sealed partial class HeadlessWindow
{
    /// <summary>
    /// Unlike SetClientSize, this also replaces the scale and always raises OnResized, even when
    /// the clamped size is unchanged. The size stored and reported is the argument clamped by the
    /// window's min/max options, so it can differ from what was passed.
    /// </summary>
    public void Resize(Size size, double scale)
    {
        _size = ApplySizeConstraints(size, Options);
        _scale = scale;
        Events?.OnResized(_size, scale);
    }

    /// <summary>
    /// This is a resize request from the window's user. It is ignored once closed, keeps the
    /// current scale, and stays silent when clamping yields the current size. For example, with
    /// MaxWidth 800 a request for 1000x600 becomes 800x600; if the window is already 800x600, no
    /// event is raised.
    /// </summary>
    public override void SetClientSize(Size size)
    {
        if (IsClosed) return;
        var constrained = ApplySizeConstraints(size, Options);
        if (constrained == _size) return;
        _size = constrained;
        Events?.OnResized(_size, _scale);
    }

    public void SendUserResize()
    {
        // Only a sink implementing IWindowUserResizeEvents hears this, and no window field
        // changes.
        if (Events is IWindowUserResizeEvents handler) handler.OnUserResize();
    }

    public void SendStateChanged(WindowState state)
    {
        // The field is written before notifying, so a handler reading WindowState already sees the
        // new value. It is also written when no handler exists.
        _state = state;
        if (Events is IWindowStateEvents handler) handler.OnWindowStateChanged(state);
    }

    public void SendPositionChanged(Point position)
    {
        // Position is updated first for the same reason, so handlers read the new value through
        // the Position property.
        _position = position;
        if (Events is IWindowStateEvents handler) handler.OnPositionChanged(position);
    }

    public void SendActivated(bool activated)
    {
        // Stores IsActive before the notification. No CanActivate check applies here, unlike
        // Activate.
        _active = activated;
        if (Events is IWindowLifecycleEvents handler) handler.OnActivated(activated);
    }

    public void SendLifecycle(AppLifecycle state)
    {
        // Pure notification; the window keeps no lifecycle field.
        if (Events is IWindowLifecycleEvents handler) handler.OnLifecycle(state);
    }

    public void SendSafeArea(Thickness insets)
    {
        // SafeAreaInsets returns this value from now on, whether or not a lifecycle handler is
        // attached.
        _safeArea = insets;
        if (Events is IWindowLifecycleEvents handler) handler.OnSafeAreaChanged(insets);
    }

    public void SendSurfaceLost()
    {
        // Surface loss and restore are notifications only; the surface's bitmap is neither freed
        // nor reallocated.
        if (Events is IWindowLifecycleEvents handler) handler.OnSurfaceLost();
    }

    public void SendSurfaceRestored()
    {
        if (Events is IWindowLifecycleEvents handler) handler.OnSurfaceRestored();
    }

    /// <summary>
    /// Raw pointer and key events are forwarded untouched. With no Events sink these calls do
    /// nothing.
    /// </summary>
    public void SendPointer(in RawPointerEvent e) => Events?.OnPointer(in e);
    public void SendKey(in RawKeyEvent e) => Events?.OnKey(in e);

    /// <summary>
    /// Returns the effect the handler chooses. It returns None when the sink does not implement
    /// IWindowDragDropEvents. By default Copy, Move and Link are all offered.
    /// </summary>
    public DragDropEffects SendDragEnter(
        DataTransfer data,
        Point position,
        DragDropEffects allowedEffects = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link,
        KeyModifiers modifiers = KeyModifiers.None) =>
        Events is IWindowDragDropEvents handler
            ? handler.OnDragEnter(new RawDragEvent(data, position, allowedEffects, modifiers))
            : DragDropEffects.None;

    public DragDropEffects SendDragOver(
        DataTransfer data,
        Point position,
        DragDropEffects allowedEffects = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link,
        KeyModifiers modifiers = KeyModifiers.None) =>
        Events is IWindowDragDropEvents handler
            ? handler.OnDragOver(new RawDragEvent(data, position, allowedEffects, modifiers))
            : DragDropEffects.None;

    /// <summary>
    /// No payload is sent; the handler is expected to drop whatever it kept from enter or over.
    /// </summary>
    public void SendDragLeave()
    {
        if (Events is IWindowDragDropEvents handler) handler.OnDragLeave();
    }

    /// <summary>
    /// Same shape as SendDragEnter. Tests read the returned effect to see whether the drop was
    /// accepted.
    /// </summary>
    public DragDropEffects SendDrop(
        DataTransfer data,
        Point position,
        DragDropEffects allowedEffects = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link,
        KeyModifiers modifiers = KeyModifiers.None) =>
        Events is IWindowDragDropEvents handler
            ? handler.OnDrop(new RawDragEvent(data, position, allowedEffects, modifiers))
            : DragDropEffects.None;

    /// <summary>
    /// Simulates a mouse wheel. Notch counts for each axis go through WheelDeltas.NotchesToPixels
    /// with linesPerNotch, and the result is negated. The event is flagged as line mode, not
    /// precise, and has no scroll phases.
    /// </summary>
    public void WheelNotches(
        Point position,
        float down,
        float right = 0,
        KeyModifiers modifiers = KeyModifiers.None,
        int linesPerNotch = 3,
        TimeSpan timestamp = default)
    {
        if (Events is null) return;
        // Horizontal delta comes before vertical in the argument list, which is why right is
        // converted first.
        var raw = RawPointerEvent.CreateWheel(
            position,
            -WheelDeltas.NotchesToPixels(right, linesPerNotch),
            -WheelDeltas.NotchesToPixels(down, linesPerNotch),
            WheelDeltaMode.Line, false, ScrollPhase.None, ScrollPhase.None, PointerButtons.None,
            timestamp: timestamp,
            modifiers: modifiers);
        Events.OnPointer(in raw);
    }

    /// <summary>
    /// Simulates a trackpad gesture. Raw pixel amounts are only negated, not scaled, so down 10
    /// becomes a vertical delta of -10. The event is marked precise and carries both the gesture
    /// phase and the momentum phase for handlers that follow a gesture through its stages.
    /// </summary>
    public void TrackpadScroll(
        Point position,
        float down,
        float right,
        ScrollPhase phase,
        ScrollPhase momentumPhase = ScrollPhase.None,
        KeyModifiers modifiers = KeyModifiers.None,
        TimeSpan timestamp = default)
    {
        if (Events is null) return;
        var raw = RawPointerEvent.CreateWheel(
            position, -right, -down, WheelDeltaMode.Pixel,
            precise: true,
            buttons: PointerButtons.None,
            phase: phase,
            momentumPhase: momentumPhase,
            modifiers: modifiers,
            timestamp: timestamp);
        Events.OnPointer(in raw);
    }

    /// <summary>
    /// Goes straight to OnTextInput, bypassing both the keyboard layout and the HeadlessTextInput
    /// object that TypeKey and TypeText use.
    /// </summary>
    public void SendText(string text) => Events?.OnTextInput(text);

    /// <summary>
    /// Presses and releases one physical key, translated through
    /// <see cref="KeyboardLayout"/>; any produced text is delivered between
    /// the down and up events.
    /// </summary>
    public void TypeKey(PhysicalKey key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // The order is key down, then text, then key up. The IsClosed checks matter when a handler
        // closes the window while handling key down: the text and the up event are then
        // suppressed. The translated value from the layout is attached to both key events.
        KeyboardLayout.Translate(key, modifiers, out var down, out var text);
        Events?.OnKey(new RawKeyEvent(RawKeyEventType.Down, key, modifiers, false, 0, TimeSpan.Zero, down));
        if (text is not null && !IsClosed) _textInput.DeliverText(text);
        if (!IsClosed) Events?.OnKey(new RawKeyEvent(RawKeyEventType.Up, key, modifiers, false, 0, TimeSpan.Zero, down));
    }

    /// <summary>
    /// Enters UTF-16 text through the text input path; empty text is ignored.
    /// </summary>
    public void TypeText(string text)
    {
        // A null argument throws. An empty string returns without touching the text input.
        if (text is null) throw new ArgumentNullException(nameof(text));
        if (text.Length > 0) _textInput.DeliverText(text);
    }

    /// <summary>
    /// The flag is cleared before OnFrame runs. A handler that calls RequestFrame during the frame
    /// therefore re-arms it for the next delivery instead of having its request wiped.
    /// </summary>
    internal void DeliverFrame(TimeSpan time)
    {
        if (!FrameRequested)
        {
            return;
        }
        FrameRequested = false;
        Events?.OnFrame(time);
    }

    /// <summary>
    /// Copies the options field by field into a new object. Later SetSizeConstraints and
    /// SetResizable calls then change the window's copy and not the caller's options object.
    /// </summary>
    private static WindowOptions Clone(WindowOptions options) =>
        new()
        {
            Title = options.Title,
            Size = options.Size,
            Resizable = options.Resizable,
            Position = options.Position,
            StartupLocation = options.StartupLocation,
            State = options.State,
            Topmost = options.Topmost,
            MinWidth = options.MinWidth,
            MinHeight = options.MinHeight,
            MaxWidth = options.MaxWidth,
            MaxHeight = options.MaxHeight,
            Icon = options.Icon,
            ShowInTaskbar = options.ShowInTaskbar,
            ShowActivated = options.ShowActivated,
            CanActivate = options.CanActivate,
            SizeToContent = options.SizeToContent,
            Decorations = options.Decorations,
            Owner = options.Owner,
            IsModal = options.IsModal,
            TransparentBackground = options.TransparentBackground,
        };

    /// <summary>
    /// Minimums are applied before maximums, so when a minimum exceeds a maximum the maximum wins.
    /// For example, width 300 with MinWidth 500 and MaxWidth 400 becomes 500 and then 400. Bounds
    /// that are null, NaN, infinite or negative are skipped.
    /// </summary>
    private static Size ApplySizeConstraints(Size size, WindowOptions options)
    {
        var width = size.Width;
        var height = size.Height;
        if (IsFinite(options.MinWidth)) width = Math.Max(width, (float)options.MinWidth!.Value);
        if (IsFinite(options.MinHeight)) height = Math.Max(height, (float)options.MinHeight!.Value);
        if (IsFinite(options.MaxWidth)) width = Math.Min(width, (float)options.MaxWidth!.Value);
        if (IsFinite(options.MaxHeight)) height = Math.Min(height, (float)options.MaxHeight!.Value);
        return new Size(width, height);
    }

    /// <summary>
    /// Negative bounds are rejected along with null, NaN and infinity, so they never clamp.
    /// </summary>
    private static bool IsFinite(double? value) =>
        value is not null && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) && value.Value >= 0;

    /// <summary>
    /// An explicit Position wins even when StartupLocation asks for centering. CenterOwner centers
    /// on the owner's position and client size. Every other case centers in the primary screen's
    /// working area, including CenterOwner without an owner. For example, a 1920x1080 area at 0,0
    /// and an 800x600 window give (560, 240). A window larger than the area gets a negative offset.
    /// </summary>
    private static Point ResolvePosition(WindowOptions options, HeadlessPlatform platform, Size size)
    {
        if (options.Position is not null || options.StartupLocation == WindowStartupLocation.Manual)
        {
            // An explicit Position is the top-left corner; Manual placement without one starts at
            // the origin.
            return options.Position ?? default;
        }

        if (options.StartupLocation == WindowStartupLocation.CenterOwner && options.Owner is { } owner)
        {
            var origin = owner.Position;
            var ownerSize = owner.ClientSize;
            return new(
                origin.X + (ownerSize.Width - size.Width) / 2,
                origin.Y + (ownerSize.Height - size.Height) / 2);
        }

        var area = platform.Screens.Primary.WorkingArea;
        return new(
            area.X + (area.Width - size.Width) / 2,
            area.Y + (area.Height - size.Height) / 2);
    }

    /// <summary>
    /// Size and Scale are read live from the owning window's fields, so a resize shows up at the
    /// next Lock without any notification.
    /// </summary>
    private sealed class HeadlessSurface(HeadlessWindow owner) : NativeSurface, IFramebufferSurface
    {
        /// <summary>
        /// Stays null until the first Lock. The window's Framebuffer property returns it with a
        /// null-forgiving read.
        /// </summary>
        public Bitmap? Bitmap;

        public override PixelSize Size => PixelSize.FromSize(owner._size, owner._scale);
        public override double Scale => owner._scale;

        /// <summary>
        /// Reuses the bitmap while the pixel size is unchanged. On a size change the old bitmap is
        /// disposed and a new one is allocated, so earlier pixels do not survive a resize.
        /// </summary>
        public ILockedFramebuffer Lock()
        {
            var size = Size;
            if (Bitmap?.Size != size)
            {
                Bitmap?.Dispose();
                Bitmap = new(size);
            }

            return new Locked(Bitmap);
        }

        public void Dispose() => Bitmap?.Dispose();

        /// <summary>
        /// Disposing this view does nothing. The bitmap stays owned by the surface and is freed
        /// only on reallocation or when the surface itself is disposed.
        /// </summary>
        private sealed class Locked(Bitmap bitmap) : ILockedFramebuffer
        {
            public IntPtr Address => bitmap.Address;
            public PixelSize Size => bitmap.Size;
            public int RowBytes => bitmap.RowBytes;
            public PixelFormat Format => bitmap.Format;
            public void Dispose() { }
        }
    }
}

/// <summary>
/// The setter fires PrefersDarkChanged with the new value only when it differs from the current
/// one. Setting the same value twice raises a single event.
/// </summary>
public sealed class HeadlessAppearancePreference : IAppearancePreference
{
    private bool _prefersDark;

    public bool PrefersDark
    {
        get => _prefersDark;
        set
        {
            if (_prefersDark == value) return;
            _prefersDark = value;
            PrefersDarkChanged?.Invoke(value);
        }
    }

    public event Action<bool>? PrefersDarkChanged;
}

/// <summary>
/// Same change-only rule as the appearance preference, applied to the reduced-motion flag.
/// </summary>
public sealed class HeadlessReducedMotionPreference : IReducedMotionPreference
{
    private bool _prefersReducedMotion;

    public bool PrefersReducedMotion
    {
        get => _prefersReducedMotion;
        set
        {
            if (_prefersReducedMotion == value) return;
            _prefersReducedMotion = value;
            PrefersReducedMotionChanged?.Invoke(value);
        }
    }

    public event Action<bool>? PrefersReducedMotionChanged;
}

/// <summary>
/// Starts with a 500 ms double-click time, a double-click distance of 4, a touch double-click
/// distance of 16 and fine pointer capability. Each setter calls OnChanged only when the stored
/// value changes; RaiseChanged forces a notification.
/// </summary>
public sealed class HeadlessPlatformSettings : PlatformSettings
{
    private Color? _accentColor;
    private bool _highContrast;
    private TimeSpan _doubleClickTime = TimeSpan.FromMilliseconds(500);
    private double _doubleClickDistance = 4;
    private double _touchDoubleClickDistance = 16;
    private PointerCapability _primaryPointerCapability = PointerCapability.Fine;
    private PointerCapability _anyPointerCapability = PointerCapability.Fine;

    public override Color? AccentColor => _accentColor;
    public override bool HighContrast => _highContrast;
    public override TimeSpan DoubleClickTime => _doubleClickTime;
    public override double DoubleClickDistance => _doubleClickDistance;
    public override double TouchDoubleClickDistance => _touchDoubleClickDistance;
    public override PointerCapability PrimaryPointerCapability => _primaryPointerCapability;
    public override PointerCapability AnyPointerCapability => _anyPointerCapability;

    public void SetAccentColor(Color? color)
    {
        // Nullable.Equals treats two nulls as equal, so clearing an already-null accent color
        // raises nothing.
        if (Nullable.Equals(_accentColor, color)) return;
        _accentColor = color;
        OnChanged();
    }

    public void SetHighContrast(bool highContrast)
    {
        if (_highContrast == highContrast) return;
        _highContrast = highContrast;
        OnChanged();
    }

    public void SetDoubleClickTime(TimeSpan value)
    {
        if (_doubleClickTime == value) return;
        _doubleClickTime = value;
        OnChanged();
    }

    public void SetDoubleClickDistance(double value)
    {
        // This is an exact double comparison. Because NaN never equals itself, setting NaN raises
        // a change on every call.
        if (_doubleClickDistance == value) return;
        _doubleClickDistance = value;
        OnChanged();
    }

    public void SetTouchDoubleClickDistance(double value)
    {
        if (_touchDoubleClickDistance == value) return;
        _touchDoubleClickDistance = value;
        OnChanged();
    }

    /// <summary>
    /// Both capabilities are replaced together and produce one notification, even when only one of
    /// them differs.
    /// </summary>
    public void SetPointerCapabilities(PointerCapability primary, PointerCapability any)
    {
        if (_primaryPointerCapability == primary && _anyPointerCapability == any) return;
        _primaryPointerCapability = primary;
        _anyPointerCapability = any;
        OnChanged();
    }

    public void RaiseChanged() => OnChanged();
}

/// <summary>
/// Mutable headless screen topology. Mutations raise a notification while
/// <see cref="NotifyOnChange"/> is true; <see cref="RaiseChanged"/> raises one
/// explicitly.
/// </summary>
public sealed class HeadlessScreens : Screens
{
    /// <summary>
    /// Starts holding the default screen. None of the mutators below can leave the list empty.
    /// </summary>
    private readonly List<Screen> _screens = new();

    public HeadlessScreens()
    {
        _screens.Add(CreateDefaultScreen());
    }

    /// <summary>
    /// When true, every mutation (<see cref="SetScreens"/>,
    /// <see cref="Add"/>/<see cref="Remove"/>, <see cref="Reset"/>) raises
    /// <see cref="Screens.Changed"/> immediately. Defaults to true; set it to
    /// false to stage topology changes and raise explicitly.
    /// </summary>
    public bool NotifyOnChange { get; set; } = true;

    /// <summary>
    /// The standard single 1920x1080 primary screen.
    /// </summary>
    public static Screen CreateDefaultScreen() => new(
        "Headless Display",
        new Rect(0, 0, 1920, 1080),
        new Rect(0, 0, 1920, 1080),
        1,
        true);

    /// <summary>
    /// Returns the live list rather than a snapshot, so callers holding it see later mutations.
    /// </summary>
    public override IReadOnlyList<Screen> All => _screens;

    /// <summary>
    /// Picks the first screen flagged IsPrimary and falls back to the first screen. The
    /// empty-collection throw cannot be reached through this class's own mutators.
    /// </summary>
    public override Screen Primary
    {
        get
        {
            foreach (var screen in _screens) if (screen.IsPrimary) return screen;
            return _screens.Count > 0
                ? _screens[0]
                : throw new InvalidOperationException("The headless screen collection is empty.");
        }
    }

    /// <summary>
    /// Replaces the whole screen collection. At least one screen is required.
    /// </summary>
    public void SetScreens(params Screen[] screens)
    {
        // All validation runs before Clear, so a rejected call leaves the existing screens
        // untouched.
        if (screens is null) throw new ArgumentNullException(nameof(screens));
        if (screens.Length == 0) throw new ArgumentException("At least one screen is required.", nameof(screens));
        foreach (var screen in screens)
        {
            if (screen is null) throw new ArgumentException("Screens cannot contain null.", nameof(screens));
        }
        _screens.Clear();
        _screens.AddRange(screens);
        Notify();
    }

    public void Add(Screen screen)
    {
        if (screen is null) throw new ArgumentNullException(nameof(screen));
        _screens.Add(screen);
        Notify();
    }

    /// <summary>
    /// Removes a screen from the collection. Returns false when removing it
    /// would leave zero screens, or when the screen is not present.
    /// </summary>
    public bool Remove(Screen screen)
    {
        if (screen is null) throw new ArgumentNullException(nameof(screen));
        // The last-screen guard runs before the lookup. Removing the only screen returns false
        // even though it is present.
        if (_screens.Count <= 1) return false;
        if (!_screens.Remove(screen)) return false;
        Notify();
        return true;
    }

    /// <summary>
    /// Restores the single default 1920x1080 primary screen.
    /// </summary>
    public void Reset()
    {
        _screens.Clear();
        _screens.Add(CreateDefaultScreen());
        Notify();
    }

    /// <summary>
    /// Explicitly raises <see cref="Screens.Changed"/>.
    /// </summary>
    public void RaiseChanged() => OnChanged();

    /// <summary>
    /// Central gate for the automatic notification. RaiseChanged bypasses it.
    /// </summary>
    private void Notify()
    {
        if (NotifyOnChange) OnChanged();
    }
}
