using System.Diagnostics;
using JalleDor;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Css.Cascade;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Platform;
using JalleDor.Text;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>
/// Creates a retained-mode root, continuous redraw pump and native input/resize bridge between a
/// <see cref="WindowImpl"/> and a render backend.
/// </summary>
public sealed class UIHost : IWindowEvents, IWindowStateEvents, IWindowLifecycleEvents,
    IWindowMemoryPressureEvents, IWindowDragDropEvents, IWindowUserResizeEvents, IDisposable
{
    /// <summary>
    /// For example, a Stopwatch frequency of 10,000,000 gives 500,000 ticks.
    /// </summary>
    private static readonly long ScrollRehoverIntervalTicks =
        (long)(Stopwatch.Frequency * 0.05);   // 50 ms expressed in Stopwatch ticks

    private readonly WindowImpl _window;
    private readonly RenderTarget _target;
    private readonly IReducedMotionPreference? _reducedMotion;
    private readonly IAppearancePreference? _appearance;
    private readonly PlatformSettings? _settings;
    private readonly SizeToContent _sizeToContent;

    /// <summary>
    /// Colour the surface is cleared to before each frame and before snapshot captures.
    /// Defaults to white.
    /// </summary>
    public Color ClearColor { get; set; } = Color.White;

    /// <summary>Last composited scene actually presented by this host.</summary>
    public DisplayList PresentedFrame { get; private set; } = DisplayList.Empty;

    // ------------------------------------------------------------------ construction

    public UIHost(WindowImpl window, RenderBackend backend, TextEngine textEngine,
        IDispatcher? dispatcher = null, PlatformSettings? settings = null,
        WindowOptions? windowOptions = null)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        if (backend is null) throw new ArgumentNullException(nameof(backend));
        _dispatcher = dispatcher;
        _backend = backend;
        _settings = settings;
        _sizeToContent = windowOptions?.SizeToContent ?? SizeToContent.Manual;

        Root = new UIRoot(dispatcher);
        Root.Host = this;
        Pipeline = new RenderPipeline(textEngine, null, true);
        if (windowOptions is not null)
            Pipeline.ConfigureContentSizing(_sizeToContent,
                windowOptions.MinWidth, windowOptions.MinHeight,
                windowOptions.MaxWidth, windowOptions.MaxHeight);
        Pipeline.BuildLayerTree = false;   // flat display list
        Root.Pipeline = Pipeline;
        Root.FrameRequested += _ => RequestFrame();

        _target = backend.CreateRenderTarget(window.Surface);
        // GPU-viewport capability: a GPU backend returns its interop feature here;
        // DisplayList-only backends return null.
        Root.GpuInterop = backend.GetFeature<Graphics.Interop.GpuInteropFeature>();
        Pipeline.SetViewport(window.ClientSize, (float)window.RenderScale);
        Pipeline.SetSafeArea(window.SafeAreaInsets);
        Pipeline.ScrollbarStyle = window.PreferredScrollbarStyle;
        window.Events = this;

        Root.Input.TextInputMethod = window.TextInput;
        Root.Input.Clipboard = window.Clipboard;
        _accessibilityConnection = window.Accessibility is { } a
            ? Root.Accessibility.ConnectBridge(a)
            : null;

        _reducedMotion = window.GetFeature<IReducedMotionPreference>();
        if (_reducedMotion is not null)
        {
            _reducedMotion.PrefersReducedMotionChanged += OnReducedMotionChanged;
            Pipeline.SetPrefersReducedMotion(_reducedMotion.PrefersReducedMotion);
        }

        _appearance = window.GetFeature<IAppearancePreference>();
        if (_appearance is not null)
        {
            _appearance.PrefersDarkChanged += OnAppearanceChanged;
            Pipeline.SetPrefersDark(_appearance.PrefersDark);
        }

        Root.PlatformSettings = settings;
        if (settings is not null)
        {
            settings.Changed += OnPlatformSettingsChanged;
            ApplyPlatformSettings(settings);
        }
    }

    // ------------------------------------------------------------------ surface / features

    public UIRoot Root { get; }
    public RenderPipeline Pipeline { get; }
    public WindowImpl Window => _window;

    /// <summary>UI thread marshaller, when this host was created by a UI context/application.</summary>
    public IDispatcher? Dispatcher => _dispatcher;

    /// <summary>Native platform settings, when this host was created by an application shell.</summary>
    public PlatformSettings? PlatformSettings => _settings;

    /// <summary>Native window-menu feature, when exposed by the platform backend.</summary>
    public NativeMenuBar? MenuBar => _window.GetFeature<NativeMenuBar>();

    /// <summary>Native-view manager, when exposed by the platform backend.</summary>
    public NativeViewHostManager? NativeViewHostManager => _window.GetFeature<NativeViewHostManager>();

    /// <summary>
    /// The <see cref="Window"/> wrapping this host's root element (null when the root element is
    /// not a Window).
    /// </summary>
    public Window? TopLevel { get; internal set; }

    /// <summary>Raised when the window state (normal, minimized, maximized, ...) changes.</summary>
    public event Action<WindowState>? WindowStateChanged;
    /// <summary>Raised when the window moves; position in desktop coordinates.</summary>
    public event Action<Point>? WindowPositionChanged;
    /// <summary>Window in/out of focus (desktop) or application foreground/background (mobile).</summary>
    public event Action<bool>? WindowActivated;
    public event Action<AppLifecycle>? LifecycleChanged;
    /// <summary>Platform-safe area (cutouts/home-bar insets).</summary>
    public event Action<Thickness>? SafeAreaChanged;

    /// <summary>Close decision source; null approves close.</summary>
    internal Func<bool>? CloseRequested { get; set; }
    /// <summary>True once a close has been approved; later close requests are approved at once.</summary>
    internal bool CloseApproved { get; set; }

    /// <summary>
    /// True while an active window-modal dialog is shown on this host's window: the host ignores
    /// user pointer and keyboard input (text, shortcuts) until the dialog closes.
    /// Set by <see cref="DialogManager"/>.
    /// </summary>
    internal bool IsModalBlocked { get; set; }

    /// <summary>Invoked on a user activation attempt while <see cref="IsModalBlocked"/> is set; the
    /// dialog manager uses it to bring the dialog window to front.</summary>
    internal Action? ModalInteractionAttempted { get; set; }

    /// <summary>
    /// Partial rasterization (damage regions). Unless set explicitly, enabled when the backend
    /// does not report the damage-tracking capability. When enabled, raster work is clipped to
    /// the frame's changed region.
    /// </summary>
    public bool PartialRaster
    {
        // Until set explicitly, this follows the backend: on when the backend lacks
        // DamageTracking, off when it has it.
        get => _partialRaster ?? (_backend.Capabilities & RenderBackendCapabilities.DamageTracking) == 0;
        set => _partialRaster = value;
    }
    private bool? _partialRaster;

    /// <summary>Measured statistics for the most recently completed frame.</summary>
    public HostFrameStatistics LastFrame { get; private set; }

    /// <summary>Name of the render backend that owns this host's surface.</summary>
    public string BackendName => _backend.Name;

    /// <summary>Render backend owning this host's render target.</summary>
    internal RenderBackend Backend => _backend;

    /// <summary>
    /// Captures the last composited frame as an unpremultiplied bitmap. It renders the frame's
    /// display list into an offscreen same-backend target at <paramref name="scale"/>
    /// (default: the pipeline scale). Returns null only when disposed or nothing has been presented.
    /// </summary>
    public Bitmap? CaptureSnapshot(float? scale = null) => CaptureRegion(null, scale);

    /// <summary>
    /// Captures one element's bounds from the last composited frame (clipped to the frame) in
    /// the snapshot format of <see cref="CaptureSnapshot"/>; null when disposed, nothing has
    /// been presented, the element has no laid-out bounds, or it lies wholly off the surface.
    /// </summary>
    public Bitmap? CaptureElementSnapshot(Element element, float? scale = null)
    {
        if (_disposed || element is null) return null;
        var bounds = element.GetBoundingClientRect();
        if (!bounds.IsFinite || bounds.IsEmpty) return null;
        return CaptureRegion(bounds, scale);
    }

    /// <summary>
    /// Renders one element's painted subtree alone, in isolation from every other element, into
    /// an offscreen target sized to the subtree's painted bounds. <paramref name="clear"/>
    /// (default transparent) is painted first and the subtree draws over it. Returns null when
    /// disposed, when the element is not mounted, or when it paints nothing.
    /// <para>
    /// Unlike the <see cref="CaptureSnapshot"/> / <see cref="CaptureElementSnapshot"/> crops of the
    /// last whole frame, this records the subtree anew; it does not touch the window target.
    /// </para>
    /// </summary>
    /// <param name="exclude">
    /// Elements whose whole subtrees are omitted from the capture.
    /// </param>
    public Bitmap? CaptureSubtreeSnapshot(Element element, float? scale = null, Color? clear = null,
        IReadOnlySet<Element>? exclude = null)
    {
        if (_disposed || element is null) return null;
        DisplayList scene = Pipeline.TryRecordSubtreeDisplayList(element, exclude, out Rect paintedTransformed);
        if (scene is null || scene.IsEmpty || paintedTransformed.IsEmpty) return null;

        // A missing, non-positive or NaN scale falls back to the pipeline scale, then to 1. It is
        // capped at 8 to bound the offscreen size.
        double s = scale is > 0 ? scale.Value : Pipeline.Scale;
        if (!(s > 0)) s = 1;
        if (s > 8) s = 8;
        PixelSize size = PixelSize.FromSize(new Size(paintedTransformed.Width, paintedTransformed.Height), s);
        if (size.IsEmpty) return null;

        using RenderTarget offscreen = _backend.CreateOffscreenTarget(size, s);
        offscreen.Render(scene, new RenderOptions(clear ?? Color.Transparent));
        // The target's pixels are premultiplied, as a Bitmap stores them: read them row by row.
        var bitmap = new Bitmap(size, PixelFormat.Rgba8888);
        for (int y = 0; y < size.Height; y++)
            offscreen.ReadPixels(new PixelRect(0, y, size.Width, 1), bitmap.GetRow(y), PixelFormat.Rgba8888);
        return bitmap;
    }

    private Bitmap? CaptureRegion(Rect? crop, float? scale)
    {
        if (_disposed) return null;
        var frame = Pipeline.Frame;
        // Before the pipeline has a frame, the last presented scene is captured instead.
        if (frame.IsEmpty) frame = PresentedFrame;
        if (frame.IsEmpty) return null;
        var vp = Pipeline.Viewport;
        // Written as !(x > 0) so that NaN sizes are rejected too.
        if (!(vp.Width > 0) || !(vp.Height > 0)) return null;
        double s = scale is > 0 ? scale.Value : Pipeline.Scale;
        if (!(s > 0)) s = 1;
        if (s > 8) s = 8;                        // bound offscreen surface size

        var dest = new Rect(0f, 0f, vp.Width, vp.Height);
        var scene = frame;
        if (crop is { } crop2)
        {
            if (!crop2.IsFinite) return null;
            dest = crop2.Intersect(dest);        // clip to the frame (avoids unbounded allocations)
            if (dest.IsEmpty) return null;
            using var cropped = new DrawingContext(64);
            // Shifts the crop's top-left to the offscreen origin. A crop at (100, 40) draws its
            // content starting at (0, 0).
            cropped.Translate(-dest.X, -dest.Y);
            cropped.DrawDisplayList(frame);
            scene = cropped.Finish();
        }
        var size = PixelSize.FromSize(new Size(dest.Width, dest.Height), s);
        if (size.IsEmpty) return null;

        using RenderTarget offscreen = _backend.CreateOffscreenTarget(size, s);
        // Whole-frame and element captures use ClearColor, while subtree captures default to
        // transparent.
        offscreen.Render(scene, new RenderOptions(ClearColor));
        // The target's pixels are premultiplied, as a Bitmap stores them: read them row by row.
        var bitmap = new Bitmap(size, PixelFormat.Rgba8888);
        for (int y = 0; y < size.Height; y++)
            offscreen.ReadPixels(new PixelRect(0, y, size.Width, 1), bitmap.GetRow(y), PixelFormat.Rgba8888);
        return bitmap;
    }

    /// <summary>Debug tools attached to this host, or null when not enabled.</summary>
    public UIDevTools? DevTools => _devTools;

    /// <summary>Enables the debug overlay/inspection tools (build-gated by the '<c>JalleDor.Diagnostics.Enabled</c>' feature switch). Idempotent.</summary>
    public UIDevTools EnableDevTools(UIDevToolsOptions? options = null)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(UIHost));
        if (_devTools is not null) return _devTools;
        if (!Diagnostics.DiagnosticsFeature.IsEnabled)
            throw new InvalidOperationException("DevTools are disabled by the 'JalleDor.Diagnostics.Enabled' feature switch.");
        _devTools = new UIDevTools(this, options ?? new UIDevToolsOptions(), _dispatcher);
        RequestFrame();
        return _devTools;
    }

    internal void OnOverlayChanged() => RequestFrame();

    // ------------------------------------------------------------------ root font scale (accessibility)

    /// <summary>
    /// Effective app font scale multiplier for resolving rem-based CSS lengths: the explicit app
    /// setting when one was made, otherwise the platform user-text-scaling preference, otherwise 1.
    /// </summary>
    public double RootFontScale => Pipeline.RootFontScale;

    /// <summary>
    /// Explicitly sets the app font scale (overriding the platform preference for this host) and,
    /// when it changed, requests a frame so the new scale takes effect.
    /// </summary>
    public void SetRootFontScale(double scale)
    {
        _hasExplicitRootFontScale = true;
        if (_disposed) return;
        if (Pipeline.SetRootFontScale(scale)) RequestFrame();
    }

    /// <summary>Fires after each composited frame, whether or not the surface was repainted.</summary>
    public event Action<UIHost>? FrameCompleted;
    public event Action<UIHost>? Closed;

    /// <summary>
    /// Adds an application stylesheet to this host's CSS pipeline (cascade origin: Author).
    /// The next frame is requested.
    /// </summary>
    public void AddStyleSheet(StyleSheet sheet)
    {
        if (sheet is null) throw new ArgumentNullException(nameof(sheet));
        var layer = Pipeline.AddStyleSheet(sheet, CascadeOrigin.Author);
        (_hostStyleSheets ??= new Dictionary<StyleSheet, CascadeStyleSheet>())[sheet] = layer;
        RequestFrame();
    }

    /// <summary>
    /// Removes a stylesheet previously added with <see cref="AddStyleSheet(StyleSheet)"/>. Returns
    /// false for an unknown sheet.
    /// </summary>
    public bool RemoveStyleSheet(StyleSheet sheet)
    {
        if (sheet is null) throw new ArgumentNullException(nameof(sheet));
        if (_hostStyleSheets is null || !_hostStyleSheets.TryGetValue(sheet, out var layer)) return false;
        // The mapping is dropped before the pipeline call, so the sheet is forgotten even when the
        // pipeline reports false.
        _hostStyleSheets.Remove(sheet);
        bool removed = Pipeline.RemoveStyleSheet(layer);
        if (removed) RequestFrame();
        return removed;
    }

    /// <summary>
    /// Parses <paramref name="css"/> and adds it to the pipeline as a stylesheet.
    /// </summary>
    public void AddStyleSheet(string css, string? sourceName = null)
        => Pipeline.AddStyleSheet(css, sourceName);

    private readonly IDispatcher? _dispatcher;
    private readonly RenderBackend _backend;
    private UIDevTools? _devTools;
    private bool _overlayShown;
    private IDisposable? _accessibilityConnection;
    private Dictionary<StyleSheet, CascadeStyleSheet>? _hostStyleSheets;

    // ------------------------------------------------------------------ content & frames

    public void Mount(Node root)
    {
        long mountStarted = Stopwatch.GetTimestamp();
        Root.Mount(root);
        double wallMs = FrameClock.ElapsedMs(mountStarted);
        var phases = Pipeline.LastTimings;
        // Time outside the style, layout and paint phases, floored at 0. Compose time is 0 and the
        // mount is recorded as not presented.
        LastFrame = new HostFrameStatistics(Root.FrameNumber,
            Math.Max(0, wallMs - phases.StyleMs - phases.LayoutMs - phases.PaintMs),
            phases, 0, wallMs, false);
        MountStatistics = LastFrame;
        SyncNativeViews();
        ApplySizeToContent();       // initial sizing for a fresh mount does not count as a user resize
        RequestFrame();
    }

    /// <summary>Measured cost of the initial content mount and first layout/paint.</summary>
    public HostFrameStatistics? MountStatistics { get; private set; }

    public void RequestFrame()
    {
        // Requests are ignored after dispose and while GPU viewports are ticking.
        if (!_disposed && !_suppressFrameRequest) _window.RequestFrame();
    }

    /// <summary>Runs a frame immediately (headless/tests). Normal apps are driven by window events.</summary>
    public void RunFrame()
    {
        RunFrameCore(CurrentTimestamp());
    }

    private TimeSpan CurrentTimestamp()
    {
        double seconds = (Stopwatch.GetTimestamp() - _startTimestamp) / (double)Stopwatch.Frequency;
        // Clamps to zero so a timestamp is never negative.
        return seconds > 0 ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
    }

    private void RunFrameCore(TimeSpan timestamp)
    {
        if (_disposed) return;
        long frameStart = Stopwatch.GetTimestamp();
        _suppressFrameRequest = true;
        try
        {
            TickGpuViewports(timestamp);
        }
        finally
        {
            _suppressFrameRequest = false;
        }
        // Without partial raster every frame repaints the whole target, so the pipeline is told
        // not to compute scroll shifts or damage it would never use.
        var presentCarry = !PartialRaster;
        Pipeline.SuppressScrollShift = presentCarry;
        Pipeline.SuppressDamageTracking = presentCarry;
        Root.RunFrame();
        // A GPU surface that presented new content needs a compose even when the pipeline
        // frame itself did not change.
        bool gpuContentChanged = Root.ConsumeGpuSurfacePresentDirty(Pipeline, out Rect gpuContentDamage);
        // Native views are re-derived in the same frame, so managed content and native views
        // never diverge by a frame.
        SyncNativeViews();
        double wall = FrameClock.ElapsedMs(frameStart);
        var phases = Pipeline.LastTimings;
        double style = phases.StyleMs;
        double layout = phases.LayoutMs;
        double paint = phases.PaintMs;

        double compose = 0;
        bool presented = false;
        var devTools = _devTools;
        bool overlay = devTools is not null && devTools.HasOverlay;
        int overlayVersion = devTools?.OverlayVersion ?? -1;
        // A frame is composed when any of five things changed since the last compose: the pipeline
        // frame version, the GPU surface content, a forced present, whether the overlay is shown,
        // or the overlay's own version while shown. Otherwise only the hover, cursor and
        // statistics work below runs.
        if (Pipeline.FrameVersion != _renderedVersion || gpuContentChanged || _needsPresent
            || overlay != _overlayShown || overlay && overlayVersion != _renderedOverlayVersion)
        {
            long composeStart = Stopwatch.GetTimestamp();
            var scene = overlay ? devTools!.Compose(Pipeline.Frame) : Pipeline.Frame;
            // Surface-only means the pipeline frame is the same one already rendered and only GPU
            // surface content moved. Its damage then comes from the GPU content area, because the
            // pipeline's damage describes an older frame.
            bool surfaceOnly = Pipeline.FrameVersion == _renderedVersion && gpuContentChanged;
            var damage = surfaceOnly ? ComputeSurfaceOnlyDamage(overlay, gpuContentDamage) : ComputeDamage(overlay);
            LastDamage = damage;
            // A null damage (full repaint) and a non-empty rect both count as paint damage. Only
            // an empty rect such as (0,0,0,0) skips Render, yet the frame is still recorded as
            // presented.
            bool hadPaintDamage = damage is not { IsEmpty: true };
            // The scroll shift is passed only with partial damage on a real pipeline change. A
            // full repaint (null damage) redraws everything and needs no shift.
            FramebufferShift? shift = damage.HasValue && !surfaceOnly ? Pipeline.LastScrollShift : null;
            IReadOnlyList<PixelRect>? shiftDamage = shift is null
                ? null : ExpandDamageRects(Pipeline.LastScrollDamage, _target.PixelSize);
            // The pipeline records its damage rectangles in layout coordinates; expand them to
            // physical pixels when there is more than one and no scroll shift supplied its own.
            if (!surfaceOnly && shiftDamage is null && damage.HasValue &&
                damage.Value is { IsEmpty: false } &&
                Pipeline.LastDamageRects is { Count: > 1 } rects)
                shiftDamage = ExpandDamageRects(rects, Pipeline.Scale, _target.PixelSize);
            if (hadPaintDamage)
            {
                var options = new RenderOptions(ClearColor, damage, shift, shiftDamage);
                // A layer tree built for this frame goes to a compositing target as a scene; the
                // overlay and every other case present the flat display list.
                if (!overlay && Pipeline.BuildLayerTree && Pipeline.SceneFrame is { } sceneFrame
                    && sceneFrame.FrameId == Pipeline.FrameVersion
                    && _target.GetFeature<JalleDor.Scene.SceneRenderTarget>() is { } sceneTarget)
                    sceneTarget.RenderScene(sceneFrame, options);
                else
                    _target.Render(scene, options);
            }
            PresentedFrame = scene;
            compose = FrameClock.ElapsedMs(composeStart);
            _renderedVersion = Pipeline.FrameVersion;
            _renderedOverlayVersion = overlayVersion;
            _overlayShown = overlay;
            _needsPresent = false;
            presented = true;
            // LastFramePresented is consulted only when Render actually ran this frame.
            if (hadPaintDamage && !_target.LastFramePresented)
            {
                // The backend could not present this frame: force a full repaint on the next
                // frame instead of leaving missed pixels behind.
                _needsPresent = true;
                presented = false;
                DroppedFrames++;
                RequestFrame();
            }
        }

        // Only render work is timed; interactive state must be current even if
        // the pipeline version was unchanged.
        try
        {
            // Hover is frozen while a button is held or the pointer has left the window.
            if (_pointerInside && !_pointerPressed)
            {
                if (phases.LayoutRan)
                {
                    // Fresh layout: hit test against up-to-date element positions.
                    _pendingScrollRehover = false;
                    _lastScrollRehoverTicks = 0;
                    RehoverAfterLayout();
                }
                else if (Pipeline.LastFrameScrolled)
                {
                    // Mid-scroll frame: rehover at most once per 50 ms during continuous
                    // scrolling. A deferred rehover fires from the clock so the final position
                    // is correct after scrolling stops.
                    long now = Stopwatch.GetTimestamp();
                    // A zero tick count means no rehover has run in the current scroll run, so the
                    // first scrolled frame rehovers at once and later ones are throttled.
                    if (_lastScrollRehoverTicks == 0 ||
                        now - _lastScrollRehoverTicks >= ScrollRehoverIntervalTicks)
                    {
                        _lastScrollRehoverTicks = now;
                        _pendingScrollRehover = false;
                        RehoverAfterLayout();
                    }
                    else
                    {
                        _pendingScrollRehover = true;
                        ScheduleScrollRehover();
                    }
                }
                else if (_pendingScrollRehover)
                {
                    // Scrolling just stopped (frame with no scroll, no layout): the
                    // deferred rehover has not fired yet, so fire it now to ensure
                    // hover is correct at the final position.
                    _pendingScrollRehover = false;
                    _lastScrollRehoverTicks = 0;
                    RehoverAfterLayout();
                }
            }
        }
        finally
        {
            UpdateCursor();
            LastFrame = new HostFrameStatistics(
                Root.FrameNumber,
                Math.Max(0, wall - style - layout - paint),
                phases,
                compose,
                FrameClock.ElapsedMs(frameStart),
                presented);
            // These run in finally, so statistics, cursor and dev tools update even if a rehover
            // throws.
            devTools?.AfterFrame();
        }
        // Keeps the frame loop alive while animations or GPU viewport frames are outstanding.
        if (Pipeline.NeedsAnimationFrame || Root.HasPendingGpuViewportFrames) RequestFrame();
        Root.Input.AfterFrame();
        // Runs after the frame, so sizing uses this frame's layout.
        ApplySizeToContent();
        FrameCompleted?.Invoke(this);
    }

    private List<GpuViewportElement>? _gpuViewportOrder;

    /// <summary>
    /// Per-frame GPU-viewport pass, run at the top of <see cref="RunFrameCore"/>: every viewport
    /// that needs a tick gets one render tick. Frame requests are suppressed while ticking.
    /// </summary>
    private void TickGpuViewports(TimeSpan timestamp)
    {
        var viewports = Root.GpuViewportsOrNull;
        if (viewports is null || viewports.Count == 0) return;
        // The list is reused across frames to avoid a per-frame allocation, and it is cleared
        // after use.
        var ordered = _gpuViewportOrder ??= new List<GpuViewportElement>(viewports.Count);
        ordered.Clear();
        for (int i = 0; i < viewports.Count; i++)
        {
            var vp = viewports[i];
            if (vp.NeedsTick) ordered.Add(vp);
        }
        if (ordered.Count == 0) return;
        for (int i = 0; i < ordered.Count; i++)
        {
            // A tick can dispose the host; the remaining viewports are then not ticked.
            if (_disposed) break;
            ordered[i].TickRender(timestamp);
        }
        ordered.Clear();
    }

    private List<NativeViewHostElement>? _nativeViewOrder;
    private List<NativeViewHostElement>? _nativeViewDirty;
    private List<(NativeViewHostElement El, bool Occluded)>? _nativeViewOcclusionChanges;

    /// <summary>
    /// Native-view manager pass: skipped while no native view is mounted or the window has no
    /// view manager feature. Derives each view's presentation geometry in document order and
    /// commits changed layouts to the platform manager inside one transaction, then updates
    /// overlay occlusion.
    /// </summary>
    private void SyncNativeViews()
    {
        var views = Root.NativeViewHostsOrNull;
        if (views is null || views.Count == 0) return;
        var manager = _window.GetFeature<NativeViewHostManager>();
        if (manager is null) return;     // no platform view-manager feature: passive placeholders
        var order = _nativeViewOrder ??= new List<NativeViewHostElement>(views.Count);
        order.Clear();
        for (int i = 0; i < views.Count; i++) order.Add(views[i]);
        // Document order: a sorts before b when b follows a. Distinct elements never compare
        // equal.
        if (order.Count > 1) order.Sort(static (a, b) =>
            ReferenceEquals(a, b) ? 0 : ((a.CompareDocumentPosition(b) & DocumentPosition.Following) != 0 ? -1 : 1));
        var viewport = new Rect(0, 0, _window.ClientSize.Width, _window.ClientSize.Height);
        double scale = _window.RenderScale;
        float scaleF = (float)Math.Max(0.01, scale);
        bool overlayAttached = Root.Overlay is { IsAttached: true };
        var dirty = _nativeViewDirty ??= new List<NativeViewHostElement>(order.Count);
        dirty.Clear();
        _nativeViewOcclusionChanges?.Clear();
        int attachedOrdinal = 0;
        for (int i = 0; i < order.Count; i++)
        {
            var el = order[i];
            // Attached-slot ordinal, not raw list index: only attached views advance the
            // stacking order.
            int zOrder = el.AttachedSlot is null ? attachedOrdinal : attachedOrdinal++;
            var layout = ComputeNativeViewLayout(el, viewport, scale, scaleF, zOrder, out var geoClip);
            // Only attached views can commit a layout. Unattached views are still measured so that
            // their occlusion state stays current.
            if (el.AttachedSlot is not null && el.TryPrepareLayoutUpdate(in layout)) dirty.Add(el);
            bool occluded = overlayAttached && !geoClip.IsEmpty && IsOccludedByHigherOverlay(el, geoClip);
            if (el.IsOccludedByOverlay != occluded)
                (_nativeViewOcclusionChanges ??= new()).Add((el, occluded));
        }
        // Only changed views commit, inside one ordered transaction.
        if (dirty.Count > 0)
        {
            // The transaction is closed in a finally block, so a throwing commit still ends it.
            manager.BeginLayoutTransaction();
            try { for (int i = 0; i < dirty.Count; i++) dirty[i].CommitPreparedLayout(); }
            finally { manager.EndLayoutTransaction(); }
        }
        var changes = _nativeViewOcclusionChanges;
        if (changes is not null && changes.Count > 0)
        {
            // Occlusion is applied after the layout commit, so each view is flagged against its
            // committed geometry.
            for (int i = 0; i < changes.Count; i++) changes[i].El.SetOverlayOccluded(changes[i].Occluded);
            changes.Clear();
        }
    }

    private bool IsOccludedByHigherOverlay(NativeViewHostElement el, Rect targetRect)
    {
        OverlayRoot overlay = Root.Overlay;
        var layers = overlay.Layers;
        if (layers.Count == 0) return false;
        // Only overlay layers stacked above the view's own layer are tested.
        int start = overlay.IndexOfLayer(overlay.LayerOf(el)) + 1;
        for (int i = start; i < layers.Count; i++)
        {
            if (SubtreeIntersectsOverlayTarget(layers[i], targetRect)) return true;
        }
        return false;
    }

    private static bool SubtreeIntersectsOverlayTarget(Element element, Rect targetRect)
    {
        var render = element.Render;
        ComputedStyle? style = render?.Style;
        if (style is not null)
        {
            // A subtree that is not displayed or has zero opacity is pruned, including all its
            // children.
            if (style.Display == CssDisplay.None || style.Opacity <= 0) return false;
        }
        // An element covers the view when it has a box, is visible, and either receives pointer
        // events, has a non-transparent background, is replaced content or is text. A hidden
        // element's children are still walked, because they may be visible.
        if (render is not null && render.HasBox && style is not null && style.Visibility == CssVisibility.Visible
            && (style.PointerEvents != CssPointerEvents.None
                || style.ResolveColor(style.BackgroundColor).A > 0 || element is ReplacedElement || element.IsTextNode)
            && !element.GetBoundingClientRect().Intersect(targetRect).IsEmpty)
            return true;
        var children = element.Children;
        for (int i = 0; i < children.Count; i++)
            if (SubtreeIntersectsOverlayTarget(children[i], targetRect)) return true;
        return false;
    }

    private NativeViewLayout ComputeNativeViewLayout(NativeViewHostElement el, Rect viewport, double scale,
        float scaleF, int zOrder, out Rect geometricClip)
    {
        var render = el.Render;
        if (render is null || !render.HasBox || render.Style is not { } style || style.Display == CssDisplay.None
            || style.Opacity <= 0)
        {
            geometricClip = Rect.Empty;
            return new NativeViewLayout(Rect.Empty, Rect.Empty,
                NativeViewCornerRadius.Zero, zOrder, false, scale);
        }
        // The content box of the paint geometry, offset from the border box.
        var paint = render.Geometry;
        // The border rect's origin offset by the content insets. Width and height are floored at 0
        // so inverted insets give an empty rect rather than a negative one.
        var transformedBorder = paint.Valid
            ? new Rect(render.Border.X + paint.ContentX, render.Border.Y + paint.ContentY,
                Math.Max(0, paint.ContentRight - paint.ContentX), Math.Max(0, paint.ContentBottom - paint.ContentY))
            : render.Border;
        var transform = Pipeline.GetElementTransform(el);
        var transformed = transformedBorder.TransformBounds(ref transform);   // presentation window bounds

        // A hidden view, or one with a display:none or fully transparent ancestor, is offscreen.
        bool ancestryVisible = style.Visibility == CssVisibility.Visible;
        // Ancestors without a box or a style are skipped, not treated as hidden, and the walk
        // continues upward.
        for (Element? p = el.Parent; p is not null && ancestryVisible; p = p.Parent)
        {
            if (p.Render is not { HasBox: true } pr) continue;
            var ps = pr.Style;
            if (ps is null) continue;
            if (ps.Display == CssDisplay.None || ps.Opacity <= 0) { ancestryVisible = false; break; }
        }

        // Visible target: transformed bounds ∩ viewport ∩ ancestor clips.  Empty ⇒ offscreen.
        var geometric = transformed.Intersect(viewport);
        var effectiveClip = geometric.Intersect(el.GetClippingRect());
        // The geometric clip feeds the occlusion test. It ignores native-view suppression and
        // snapshots, so occlusion stays tracked for suppressed views.
        geometricClip = ancestryVisible && !transformed.IsEmpty ? effectiveClip : Rect.Empty;

        var baked = NativeViewCornerRadius.Zero;
        // Each corner's elliptical radius is baked to its smaller axis. A 12×8 corner becomes 8.
        if (ReplacedContent.ContentShape(transformed, style, el) is { } shape)
        {
            baked = new NativeViewCornerRadius(
                Math.Min(shape.TopLeft.Width, shape.TopLeft.Height),
                Math.Min(shape.TopRight.Width, shape.TopRight.Height),
                Math.Min(shape.BottomRight.Width, shape.BottomRight.Height),
                Math.Min(shape.BottomLeft.Width, shape.BottomLeft.Height));
        }

        // A view with a snapshot or a suppression flag is reported not visible and gets an empty
        // clip, while keeping its bounds and z order.
        bool visible = ancestryVisible && !el.SuppressNativeView && !el.AutoSuppressed &&
            el.Snapshot is null && !transformed.IsEmpty && !effectiveClip.IsEmpty;
        return new NativeViewLayout(transformed,
            visible ? effectiveClip : Rect.Empty, baked, zOrder, visible, scale);
    }

    /// <summary>
    /// Resizes the window to the pipeline's content size target while size-to-content is active,
    /// the user has not resized the window and the window is in its normal state.
    /// </summary>
    private void ApplySizeToContent()
    {
        // Once the user resizes the window, this stays off for the life of the host; nothing in
        // this class turns it back on.
        if (_sizeToContent == SizeToContent.Manual || !_sizeToContentFollows || _disposed) return;
        if (_window.WindowState != WindowState.Normal) return;
        if (!Pipeline.TryGetContentSizeTarget(out Size target) || target.IsEmpty) return;
        Size current = _window.ClientSize;
        // 0.51 divided by the render scale, floored at 0.01. At scale 2 this is 0.255 DIPs, about
        // half a physical pixel, so rounding noise never triggers a resize.
        double tolerance = 0.51 / Math.Max(0.01, _window.RenderScale);   // about half a physical pixel
        if (Math.Abs(target.Width - current.Width) <= tolerance &&
            Math.Abs(target.Height - current.Height) <= tolerance) return;
        _window.SetClientSize(target);
    }

    /// <summary>Number of frames the backend could not present.</summary>
    public long DroppedFrames { get; private set; }

    /// <summary>Damage region used for the most recently composed frame; null for a full repaint.</summary>
    public PixelRect? LastDamage { get; private set; }

    /// <summary>Expands logical damage rectangles to physical framebuffer pixels with a
    /// 1-pixel outset on each edge, clamped to the surface.</summary>
    private static PixelRect[] ExpandDamageRects(IReadOnlyList<Rect> rects, double scale, PixelSize size)
    {
        var whole = new PixelRect(0, 0, size.Width, size.Height);
        var expanded = new PixelRect[rects.Count];
        for (int i = 0; i < expanded.Length; i++)
        {
            var r = rects[i];
            // Outset by one pixel and clamp to the surface. Left 10.3 at scale 1.5 gives
            // floor(15.45) - 1 = 14, and Right 20.2 gives ceil(30.3) + 1 = 32.
            int left = Math.Max(0, (int)Math.Floor(r.Left * scale) - 1);
            int top = Math.Max(0, (int)Math.Floor(r.Top * scale) - 1);
            int right = (int)Math.Ceiling(r.Right * scale) + 1;
            int bottom = (int)Math.Ceiling(r.Bottom * scale) + 1;
            expanded[i] = PixelRect.FromLTRB(left, top, right, bottom).Intersect(whole);
        }
        return expanded;
    }

    /// <summary>Expands physical-pixel rects through the same
    /// 1-px-outset/clamp policy as <see cref="ExpandDamageRects(IReadOnlyList{Rect},double,PixelSize)"/>.</summary>
    private static PixelRect[] ExpandDamageRects(IReadOnlyList<PixelRect>? rects, PixelSize size)
    {
        var whole = new PixelRect(0, 0, size.Width, size.Height);
        var expanded = new PixelRect[rects?.Count ?? 0];
        for (int i = 0; i < expanded.Length; i++)
        {
            // A null list yields a zero-length array, so this index is only reached with a list.
            var r = rects![i];
            expanded[i] = PixelRect.FromLTRB(Math.Max(0, r.X - 1), Math.Max(0, r.Y - 1),
                r.Right + 1, r.Bottom + 1).Intersect(whole);
        }
        return expanded;
    }

    /// <summary>
    /// Damage for a frame whose only change is new GPU surface content: the surface's changed
    /// area <paramref name="d"/>, expanded to physical pixels. An empty area yields an empty
    /// region (no repaint); null requests a full repaint.
    /// </summary>
    private PixelRect? ComputeSurfaceOnlyDamage(bool overlay, Rect d)
    {
        // Full repaint (null) when partial raster is off, when an overlay is shown now or was
        // shown last frame, when a present is forced, or before the first render (_renderedVersion
        // still -1).
        if (!PartialRaster || overlay || _overlayShown || _needsPresent || _renderedVersion < 0)
            return null;
        // An empty GPU change returns a zero-size rect, not null. The caller then skips Render
        // entirely instead of repainting everything.
        if (d.Width <= 0 || d.Height <= 0) return new PixelRect(0, 0, 0, 0);
        double scale = Pipeline.Scale;
        int x = (int)Math.Floor(d.Left * scale) - 1;
        int y = (int)Math.Floor(d.Top * scale) - 1;
        int right = (int)Math.Ceiling(d.Right * scale) + 1;
        int bottom = (int)Math.Ceiling(d.Bottom * scale) + 1;
        x = Math.Max(0, x);
        y = Math.Max(0, y);
        return new PixelRect(x, y, Math.Max(0, right - x), Math.Max(0, bottom - y));
    }

    /// <summary>
    /// Determines what part of the surface actually needs repainting for this frame.
    /// Partial presentation is only safe when the last cleared content is still present in the
    /// backend render target.  Overlay frames and the first frame always repaint the whole target.
    /// </summary>
    private PixelRect? ComputeDamage(bool overlay)
    {
        if (PartialRaster && !overlay && !_overlayShown && !_needsPresent &&
            _renderedVersion >= 0 && Pipeline.FrameVersion == _renderedVersion + 1 &&
            Pipeline.LastDamage is { } damage)
        {
            if (damage.Width <= 0 || damage.Height <= 0)
                return new PixelRect(0, 0, 0, 0);
            // Expand by 1 physical pixel on each edge: non-integer layout coordinates can cause
            // the element's scissor and the damage rect to round inconsistently.
            int left = (int)Math.Floor(damage.Left * Pipeline.Scale) - 1;
            int top = (int)Math.Floor(damage.Top * Pipeline.Scale) - 1;
            int right = (int)Math.Ceiling(damage.Right * Pipeline.Scale) + 1;
            int bottom = (int)Math.Ceiling(damage.Bottom * Pipeline.Scale) + 1;
            left = Math.Max(0, left);
            top = Math.Max(0, top);
            return new PixelRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

        return null;
    }

    /// <summary>Monotonic time zero for frame timestamps.</summary>
    private readonly long _startTimestamp = Stopwatch.GetTimestamp();

    void IWindowEvents.OnFrame(TimeSpan timestamp) => RunFrameCore(timestamp);

    void IWindowEvents.OnResized(Size clientSize, double scale)
    {
        Pipeline.SetViewport(clientSize, (float)scale);
        // Prefer the surface's own pixel size when it matches the new client size within rounding.
        PixelSize surfaceSize = _window.Surface.Size;
        // Within 1.5 pixels the surface size wins. A client width of 333.5 at scale 1.5 is 500.25,
        // so a 500 px surface is used as is instead of a recomputed size.
        PixelSize pixelSize = !surfaceSize.IsEmpty
            && Math.Abs(surfaceSize.Width - clientSize.Width * scale) <= 1.5
            && Math.Abs(surfaceSize.Height - clientSize.Height * scale) <= 1.5
                ? surfaceSize
                : PixelSize.FromSize(clientSize, scale);
        _target.Resize(pixelSize, scale);
        // The resized target holds no valid frame, so the next frame must present even if the
        // pipeline version is unchanged.
        _needsPresent = true;
        RequestFrame();
    }

    /// <summary>
    /// Routes a platform pointer event to the dev tools (when they handle it) or the input manager.
    /// </summary>
    void IWindowEvents.OnPointer(in RawPointerEvent e)
    {
        if (IsModalBlocked)
        {
            // A window-modal dialog is open: ignore the input entirely and give a user
            // activation attempt a chance to bring the dialog forward.
            if (e.Type == RawPointerEventType.Down) ModalInteractionAttempted?.Invoke();
            return;
        }
        _lastPointer = e.Position;
        // The pointer counts as inside for every event except Leave.
        _pointerInside = e.Type != RawPointerEventType.Leave;
        _pointerPressed = e.Buttons != PointerButtons.None;
        // Dev tools that consume the pointer get a redraw for their overlay, and the input manager
        // never sees the event.
        if (_devTools is { } tools && tools.HandlePointer(e)) { RequestFrame(); return; }

        Root.Input.DispatchPointer(e);
        UpdateCursor();
    }

    void IWindowEvents.OnKey(in RawKeyEvent e)
    {
        if (IsModalBlocked) return;     // no shortcut/Tab reaches the window under a modal dialog
        // Keys consumed by dev tools never reach the input manager.
        if (_devTools is { } tools && tools.HandleKey(e)) return;
        Root.Input.DispatchKey(e);
    }

    void IWindowEvents.OnTextInput(string text)
    {
        if (IsModalBlocked) return;     // typed text must not reach the window under a modal dialog
        Root.Input.DispatchTextInput(text);
    }

    void IWindowEvents.OnFocusChanged(bool focused)
    {
        if (!focused)
        {
            Root.Input.TextInputMethod?.ResetComposition();
            // In-process drag ends on window deactivation (alt-tab, click-away).
            Root.Input.CancelInProcessDrag();
        }
    }

    // OS drag entering the window.
    DragDropEffects IWindowDragDropEvents.OnDragEnter(RawDragEvent e) =>
        Root.DragDrop.Enter(e.Data, e.Position, e.AllowedEffects, e.Modifiers);

    // OS drag moving inside the window.
    DragDropEffects IWindowDragDropEvents.OnDragOver(RawDragEvent e) =>
        Root.DragDrop.Over(e.Data, e.Position, e.AllowedEffects, e.Modifiers);

    // OS drag left the window.
    void IWindowDragDropEvents.OnDragLeave() => Root.DragDrop.Leave();

    // OS drag dropped inside the window.
    DragDropEffects IWindowDragDropEvents.OnDrop(RawDragEvent e) =>
        Root.DragDrop.Drop(e.Data, e.Position, e.AllowedEffects, e.Modifiers);

    void IWindowStateEvents.OnWindowStateChanged(WindowState state)
    {
        WindowStateChanged?.Invoke(state);
        RequestFrame();
    }

    void IWindowStateEvents.OnPositionChanged(Point position) => WindowPositionChanged?.Invoke(position);

    /// <summary>
    /// The user resized the window: size-to-content stops following the content size.
    /// </summary>
    void IWindowUserResizeEvents.OnUserResize() => _sizeToContentFollows = false;
    void IWindowLifecycleEvents.OnSurfaceLost() => _backend.InvalidateDeviceResources();

    void IWindowLifecycleEvents.OnSurfaceRestored()
    {
        _backend.InvalidateDeviceResources();
        _needsPresent = true;   // backend lost presented pixels; next frame must present again
        RequestFrame();
    }

    void IWindowLifecycleEvents.OnLifecycle(AppLifecycle state)
    {
        // An open IME composition is dropped when the app leaves the foreground.
        if (state is AppLifecycle.Background)
            Root.Input.TextInputMethod?.ResetComposition();
        LifecycleChanged?.Invoke(state);
        RequestFrame();
    }

    void IWindowLifecycleEvents.OnActivated(bool activated)
    {
        // An activation attempt while a dialog is blocking lets the dialog manager bring the
        // dialog forward.
        if (activated && IsModalBlocked) ModalInteractionAttempted?.Invoke();
        WindowActivated?.Invoke(activated);
        RequestFrame();
    }

    void IWindowLifecycleEvents.OnSafeAreaChanged(Thickness insets)
    {
        Pipeline.SetSafeArea(insets);
        // A bottom inset (e.g. on-screen keyboard) may hide the focused text field: reveal it.
        if (insets.Bottom > 0
            && Root.Input.TextInputTarget is InputElement field && field.IsAttached)
        {
            Root.Input.Scrolling?.RevealFocused(field);
        }
        SafeAreaChanged?.Invoke(insets);
        RequestFrame();
    }

    /// <summary>
    /// No frame is requested here. The forced present takes effect on whatever frame runs next.
    /// </summary>
    void IWindowMemoryPressureEvents.OnMemoryPressure()
    {
        _backend.InvalidateDeviceResources();
        _needsPresent = true;
    }

    private void OnReducedMotionChanged(bool value)
    {
        // The pipeline setter reports whether the value changed, so a frame is requested only on a
        // real change.
        if (!_disposed && Pipeline.SetPrefersReducedMotion(value))
            RequestFrame();
    }

    private void OnAppearanceChanged(bool value)
    {
        if (!_disposed && Pipeline.SetPrefersDark(value))
            RequestFrame();
    }

    // ------------------------------------------------------------------ platform settings

    private bool _hasExplicitRootFontScale;

    /// <summary>
    /// Pushes every platform setting to the pipeline: forced colors, pointer capabilities, the
    /// accent color and, unless the app set one explicitly, the font scale. Called at
    /// construction and on <see cref="PlatformSettings.Changed"/>.
    /// </summary>
    private void ApplyPlatformSettings(PlatformSettings settings)
    {
        Pipeline.SetForcedColors(settings.HighContrast);
        Pipeline.SetPointerCapabilities(settings.PrimaryPointerCapability, settings.AnyPointerCapability);
        ApplyAccentColor(settings.AccentColor);
        if (!_hasExplicitRootFontScale) Pipeline.SetRootFontScale(settings.FontScale);
    }

    /// <summary>
    /// Sets the <c>--jalledor-accent-color</c> override on the root element and passes the accent
    /// color to the pipeline.
    /// </summary>
    private void ApplyAccentColor(Color? accent)
    {
        // A null accent sets a null override.
        Root.RootElement.SetStyleOverride("--jalledor-accent-color", accent?.ToString());
        Pipeline.SetAccentColor(accent);
    }

    private void OnPlatformSettingsChanged()
    {
        if (_disposed || _settings is not { } settings) return;
        ApplyPlatformSettings(settings);
        RequestFrame();
    }

    // ------------------------------------------------------------------ window events (IWindowEvents)

    bool IWindowEvents.OnCloseRequested()
    {
        // Once approved, later close requests skip the callback.
        if (CloseApproved) return true;
        bool approved = CloseRequested?.Invoke() ?? true;
        if (approved) CloseApproved = true;
        return approved;
    }

    void IWindowEvents.OnClosed()
    {
        // Dispose runs even when a Closed handler throws.
        try { Closed?.Invoke(this); }
        finally { Dispose(); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _scrollRehoverTimer?.Dispose();
        _scrollRehoverTimer = null;

        // Unmounting happens only on the dispatcher thread or when there is no dispatcher. From
        // any other thread the tree stays mounted.
        if (Root.RootNode is not null
            && (_dispatcher is null || _dispatcher.CheckAccess()))
        {
            // Unmount with the pipeline detached so no layout work runs against a host that is
            // tearing down.
            var pipeline = Root.Pipeline;
            Root.Pipeline = null;
            try { Root.Unmount(); }
            catch (InvalidOperationException) { /* another mutation in flight */ }
            finally { Root.Pipeline = pipeline; }
        }
        // The host link is cleared only if it still points at this host.
        if (Root.Host == (UIHost?)this) Root.Host = null;
        var hosted = Root.NativeViewHostsOrNull;
        if (hosted is { Count: > 0 })
        {
            // The views are copied so that the detach, immediate or posted, works on the set
            // present at dispose time. They are detached from last to first.
            var toDetach = new NativeViewHostElement[hosted.Count];
            for (int i = 0; i < toDetach.Length; i++) toDetach[i] = hosted[i];
            if (_dispatcher is null || _dispatcher.CheckAccess())
            {
                for (int i = toDetach.Length - 1; i >= 0; i--) toDetach[i].DetachSlot();
            }
            else _dispatcher.Post(() =>
            {
                for (int i = toDetach.Length - 1; i >= 0; i--) toDetach[i].DetachSlot();
            });
        }
        // GPU viewports release their content, on the dispatcher thread when there is one.
        var gpuVps = Root.GpuViewportsOrNull;
        if (gpuVps is { Count: > 0 })
        {
            var toRelease = new GpuViewportElement[gpuVps.Count];
            for (int i = 0; i < toRelease.Length; i++) toRelease[i] = gpuVps[i];
            if (_dispatcher is null || _dispatcher.CheckAccess())
            {
                for (int i = toRelease.Length - 1; i >= 0; i--) toRelease[i].ReleaseContent();
            }
            else _dispatcher.Post(() =>
            {
                for (int i = toRelease.Length - 1; i >= 0; i--) toRelease[i].ReleaseContent();
            });
        }
        if (_reducedMotion is not null)
            _reducedMotion.PrefersReducedMotionChanged -= OnReducedMotionChanged;
        if (_appearance is not null)
            _appearance.PrefersDarkChanged -= OnAppearanceChanged;
        if (_settings is not null)
            _settings.Changed -= OnPlatformSettingsChanged;
        // The window's event sink is cleared only if it is still this host, so another host that
        // took over the window keeps receiving events.
        if (_window.Events == (IWindowEvents?)this) _window.Events = null;
        _accessibilityConnection?.Dispose();
        _accessibilityConnection = null;
        Root.Input.TextInputMethod = null;
        _devTools?.Dispose();
        _devTools = null;
        // The render target is released last, after everything that might draw or present has been
        // disconnected.
        _target.Dispose();
    }

    private bool _disposed;
    private bool _suppressFrameRequest;

    private bool _pointerInside, _pointerPressed;
    private Point _lastPointer;
    private CursorShape _cursor = CursorShape.Arrow;

    private IDisposable? _scrollRehoverTimer;

    private void ScheduleScrollRehover()
    {
        if (_scrollRehoverTimer is not null || _disposed) return;
        // 55 ms is just past the 50 ms throttle window, so the deferred rehover lands after a
        // throttled frame would have been allowed. With no clock the timer stays null and the
        // pending flag is handled by the next frame without scroll or layout.
        _scrollRehoverTimer = Root.Clock?.Schedule(TimeSpan.FromMilliseconds(55), () =>
        {
            // The handle is cleared first so a later scrolled frame can schedule a fresh timer.
            _scrollRehoverTimer = null;
            // Any rehover that ran in the meantime cleared the pending flag, which turns this
            // callback into a no-op.
            if (_disposed || !_pendingScrollRehover) return;
            _pendingScrollRehover = false;
            _lastScrollRehoverTicks = 0;
            if (_pointerInside && !_pointerPressed)
            {
                RehoverAfterLayout();
                UpdateCursor();
            }
        });
    }

    // After layout establishes fresh element positions, re-run hit testing at the
    // last known pointer position and fire any hovered-element change.
    // The synthetic event carries Buttons=None: this path has no platform event behind it.
    private void RehoverAfterLayout()
    {
        var newHover = Pipeline.HitTest(_lastPointer);
        if (newHover == Root.Input.HoveredElement) return;
        var synthetic = new RawPointerEvent(RawPointerEventType.Move, PointerType.Mouse, 1, _lastPointer,
            PointerButtons.None, PointerButtons.None, KeyModifiers.None, TimeSpan.Zero, 0.5f, 0f, 0f, false);
        // The dispatch bracket is closed in finally, so a throwing hover handler cannot leave the
        // root mid-dispatch.
        Root.BeginDispatch();
        try { Root.Input.UpdateHover(newHover, in synthetic); } finally { Root.EndDispatch(); }
    }

    private bool _sizeToContentFollows = true;
    private long _renderedVersion = -1;
    private bool _needsPresent = true;  // next frame must present even with an unchanged pipeline version
    private int _renderedOverlayVersion = -1;
    private long _lastScrollRehoverTicks;
    private bool _pendingScrollRehover;

    private void UpdateCursor()
    {
        // Outside the window the default cursor is reported.
        var c = _pointerInside ? CursorFor(Root.Input.HoveredElement) : CursorShape.Arrow;
        // The native cursor is set only when the resolved shape changes.
        if (c == _cursor) return;
        _cursor = c;
        _window.SetCursor(c);
    }

    /// <summary>
    /// Resolved cursor shape for the given (hovered) element.
    /// With <c>cursor: auto</c>, text inputs use the text cursor and all other elements the default arrow.
    /// </summary>
    internal static CursorShape CursorFor(Element? e)
    {
        if (e is null) return CursorShape.Arrow;
        var s = e.ComputedStyle;
        if (s is null) return CursorShape.Arrow;
        return s.Cursor switch
        {
            CssCursor.Auto => e is InputElement ? CursorShape.IBeam : CursorShape.Arrow,
            CssCursor.Pointer => CursorShape.Hand,
            CssCursor.Text or CssCursor.VerticalText => CursorShape.IBeam,
            CssCursor.Cell or CssCursor.Crosshair => CursorShape.Crosshair,
            CssCursor.ColResize or CssCursor.EResize or CssCursor.WResize
                or CssCursor.EwResize => CursorShape.ResizeHorizontal,
            CssCursor.RowResize or CssCursor.NResize or CssCursor.SResize
                or CssCursor.NsResize => CursorShape.ResizeVertical,
            CssCursor.Progress or CssCursor.Wait => CursorShape.Wait,
            CssCursor.NoDrop or CssCursor.NotAllowed => CursorShape.NotAllowed,
            CssCursor.None => CursorShape.None,
            _ => CursorShape.Arrow,
        };
    }
}
