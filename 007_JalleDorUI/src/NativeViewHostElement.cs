using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// Reconciled element host for one native embedded view.
/// </summary>
public sealed class NativeViewHostElement : ReplacedElement, INativeViewSlotEvents {
    /// <summary>
    /// Handed out by GetContent. Its Snapshot field also decides whether focus is forwarded to the
    /// native view: while a snapshot is present, the native view is never given platform focus.
    /// </summary>
    private readonly NativeViewContent _content = new();
    private NativeViewHandle _handle;
    private NativeViewSlot? _slot;
    private NativeViewLayout _lastLayout;
    private bool _hasSubmittedLayout;
    private bool _suppressNativeView;
    private bool _autoSuppressed;
    private bool _isOccludedByOverlay;
    private bool _inNativeFocus;
    /// <summary>
    /// The two guards are set only inside the native focus and blur callbacks, in try/finally, so a
    /// throwing FocusManager call cannot leave them stuck on.
    /// </summary>
    private bool _inNativeBlur;
    // Async-boundary callbacks the native element registry listens on. Callback listeners, not
    // events: the registry (which owns cached managed element instances) must be this host's
    // single observer, so a second subscriber would be a bug — and events can't tell a captured
    // delegate subscriber from user C# `+=/-=`, while callbacks make the contract compile-checked.
    private Action<NativeViewHostElement, UIHost?>? _onHostChanged;
    private Action<NativeViewHostElement, bool>? _onOverlayOcclusionChanged;

    public NativeViewHostElement() : base("native-view-host") => _content.Owner = this;

    /// <summary>
    /// Native controls are interactive surfaces, so hosts participate in the platform Tab ring by
    /// default. The DOM element still may override this with an explicit <c>tabindex</c>.
    /// </summary>
    public override bool IsFocusableByDefault => true;

    public NativeViewHandle Handle => _handle;

    public NativeViewSlot? AttachedSlot => _slot;

    public Bitmap? Snapshot => _content.Snapshot;

    public bool SuppressNativeView => _suppressNativeView;

    public bool AutoSuppressed => _autoSuppressed;

    public bool IsOccludedByOverlay => _isOccludedByOverlay;

    public NativeViewLayout? LastSubmittedLayout => _hasSubmittedLayout ? _lastLayout : null;

    public event Action<NativeViewHostElement, UIHost?>? HostChanged;

    public event Action<NativeViewHostElement, bool>? OverlayOcclusionChanged;

    /// <summary>
    /// Replays the current host only on the null-to-callback transition. Setting the same callback
    /// again is a no-op, and swapping one callback for another does not replay.
    /// </summary>
    internal void SetHostChangedCallback(Action<NativeViewHostElement, UIHost?>? callback) {
        if (ReferenceEquals(_onHostChanged, callback)) return;
        var coldStart = _onHostChanged is null;
        _onHostChanged = callback;
        // If the host was already attached when the registry arrives, replay the current
        // host so cached native element instances are topped up before the next diff.
        if (coldStart && callback is not null && Root?.Host is { } host)
            callback(this, host);
    }

    /// <summary>
    /// Replays only a true state: false is the starting value, so a cold listener already assumes
    /// it.
    /// </summary>
    internal void SetOverlayOcclusionCallback(Action<NativeViewHostElement, bool>? callback) {
        if (ReferenceEquals(_onOverlayOcclusionChanged, callback)) return;
        var coldStart = _onOverlayOcclusionChanged is null;
        _onOverlayOcclusionChanged = callback;
        if (coldStart && callback is not null && _isOccludedByOverlay)
            callback(this, true);
    }

    /// <summary>
    /// Records the host's intrinsic size used by layout.
    /// </summary>
    internal void SetNaturalSize(float width, float height) {
        // Out-of-range dimensions are clamped first, so a repeated bad value (for example NaN
        // twice) compares equal and does not re-dirty layout.
        var next = new Size(Clean(width), Clean(height));
        if (_content.Size.Equals(next)) return;
        _content.Size = next;
        PropertyChanged("size",
            ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    /// <summary>
    /// Zero for NaN, infinity, zero or negative input, and capped at 10,000,000. For example, -5
    /// becomes 0 and 3e9 becomes 1e7.
    /// </summary>
    private static float Clean(float value) =>
        value > 0 && !float.IsNaN(value) && !float.IsInfinity(value)
            ? MathF.Min(value, 10_000_000f)
            : 0;

    /// <summary>Replaces the native child handle while retaining this composition node identity.</summary>
    public void SetHandle(NativeViewHandle handle) {
        if (_handle == handle) return;
        _handle = handle;
        // Always drops the old slot first. Setting an empty handle therefore leaves the host with
        // no slot at all.
        ReattachSlot();
    }

    /// <summary>
    /// Replaces the platform-captured paint snapshot. Snapshot presence decides compositing mode:
    /// present means GPU-paintable (possibly translucent); absent means the native view owns the
    /// visible pixels itself.
    /// </summary>
    public void SetSnapshot(Bitmap? snapshot) {
        if (ReferenceEquals(_content.Snapshot, snapshot)) return;
        _content.Snapshot = snapshot;
        // Paint only: the snapshot never changes measured size, which comes from SetNaturalSize.
        PropertyChanged("snapshot", ElementDirtyFlags.Paint);
        Root?.RequestFrame();
    }

    /// <summary>App-controlled suppression for widgets such as dropdown popups.</summary>
    public void SetSuppressNativeView(bool suppress) {
        if (_suppressNativeView == suppress) return;
        _suppressNativeView = suppress;
        // No dirty flag is raised. The flag is read during the next frame, so only a frame request
        // is needed.
        Root?.RequestFrame();
    }

    /// <summary>
    /// Window-driven presenter suppression. Controls may keep their own app-level suppression
    /// predicate; this separate axis prevents automatic popup presence from erasing it.
    /// </summary>
    public void SetAutoSuppressed(bool suppressed) {
        if (_autoSuppressed == suppressed) return;
        _autoSuppressed = suppressed;
        Root?.RequestFrame();
    }

    internal void SetOverlayOccluded(bool occluded) {
        if (_isOccludedByOverlay == occluded) return;
        _isOccludedByOverlay = occluded;
        // The registry callback runs before public subscribers, so cached element instances are
        // current when user handlers observe the change.
        _onOverlayOcclusionChanged?.Invoke(this, occluded);
        OverlayOcclusionChanged?.Invoke(this, occluded);
    }

    internal override void OnRootChanged(UIRoot? oldRoot, UIRoot? newRoot) {
        if (oldRoot is not null) {
            oldRoot.UnregisterNativeViewHost(this);
            // Occlusion is cleared while the old root is still known, so listeners see false
            // before the host leaves. It also stops a stale true being replayed to a later
            // registry.
            SetOverlayOccluded(false);
            DetachSlot();
            // A detach is announced only if a host had been announced, keeping attach and detach
            // notifications paired.
            if (oldRoot.Host is not null) NotifyHostChanged(null);
        }
        if (newRoot is not null) {
            newRoot.RegisterNativeViewHost(this);
            // A host may be constructed before it is parented. Resolve its native slot at the
            // mount edge, once the host root exists.
            ReattachSlot();
            if (newRoot.Host is { } host) NotifyHostChanged(host);
            newRoot.RequestFrame();
        }
    }

    internal override void ReleaseContent() => DetachSlot();

    internal void ReattachSlot() {
        // Detaching first keeps at most one live slot per host. The early returns below then leave
        // the host slotless until the next mount or SetHandle.
        DetachSlot();
        if (_handle.IsEmpty) return;
        // Without a window or a NativeViewHostManager feature, this quietly stays detached. No
        // error is raised.
        if (Root?.Host?.Window.GetFeature<NativeViewHostManager>() is not { } manager) return;

        NativeViewSlot slot = manager.Attach(_handle);
        // Set before any focus call so reverse focus notifications reach this host.
        slot.Events = this;
        _slot = slot;
        // The new slot has received no layout yet, so the next TryPrepareLayoutUpdate must send
        // even a layout equal to the old slot's last one.
        _hasSubmittedLayout = false;
        // A freshly attached slot can arrive while DOM focus is already here: give the native
        // view platform focus when allowed.
        if (Root?.FocusManager is { } focusManager
            && ReferenceEquals(focusManager.FocusedElement, this)
            && !_suppressNativeView
            && !_autoSuppressed
            && _content.Snapshot is null) {
            slot.Focus();
        }
        Root?.RequestFrame();
    }

    internal void DetachSlot() {
        NativeViewSlot? slot = _slot;
        if (slot is null) return;
        // Slot state is cleared before disposal, so anything re-entering during Dispose sees no
        // slot and no pending layout.
        _slot = null;
        _hasSubmittedLayout = false;
        // Unhooked before Dispose so teardown cannot raise focus or blur callbacks into this host.
        slot.Events = null;
        slot.Dispose();
    }

    /// <summary>
    /// Stages a layout update, skipping it when it equals the last submitted one. Returns
    /// whether <see cref="CommitPreparedLayout"/> has something new to send.
    /// </summary>
    internal bool TryPrepareLayoutUpdate(in NativeViewLayout next) {
        if (_slot is null) return false;
        // Equality skipping is valid only after a send to the current slot. The flag is reset on
        // every attach and detach.
        if (_hasSubmittedLayout && _lastLayout.Equals(next)) return false;
        _lastLayout = next;
        _hasSubmittedLayout = true;
        return true;
    }

    /// <summary>
    /// Sends the staged layout, so it only makes sense after TryPrepareLayoutUpdate returned true.
    /// With no slot it does nothing.
    /// </summary>
    internal void CommitPreparedLayout() => _slot?.UpdateLayout(in _lastLayout);

    internal void OnElementFocused() {
        // Re-entry guard: native focus already drives FocusManager.Focus, which lands here again.
        if (_inNativeFocus) return;
        // Same gate as the focus-on-attach path in ReattachSlot: suppressed or snapshot-painted
        // hosts keep focus in the DOM only.
        if (_suppressNativeView || _autoSuppressed || _content.Snapshot is not null) return;
        _slot?.Focus();
    }

    internal void OnElementBlurred() {
        // Guards the reverse loop: a native blur clears DOM focus, which would otherwise blur the
        // native view again.
        if (_inNativeBlur) return;
        _slot?.Blur();
    }

    void INativeViewSlotEvents.OnNativeFocused() {
        UIRoot? root = Root;
        if (root is null) return;
        _inNativeFocus = true;
        try {
            root.FocusManager.Focus(this, FocusOrigin.Programmatic);
        } finally {
            _inNativeFocus = false;
        }
    }

    void INativeViewSlotEvents.OnNativeBlurred() {
        UIRoot? root = Root;
        // Only clears focus this host still holds, so a late native blur cannot clear focus that
        // already moved elsewhere.
        if (root is null || !ReferenceEquals(root.FocusManager.FocusedElement, this)) return;
        _inNativeBlur = true;
        try {
            root.FocusManager.ClearFocus();
        } finally {
            _inNativeBlur = false;
        }
    }

    void INativeViewSlotEvents.OnNativeFocusExitRequested(bool forward)
        => Root?.FocusManager.MoveFocus(forward);

    private void NotifyHostChanged(UIHost? host) {
        _onHostChanged?.Invoke(this, host);
        HostChanged?.Invoke(this, host);
    }

    internal override ReplacedContent GetContent(RenderPipeline pipeline) => _content;

    private sealed class NativeViewContent : ReplacedContent {
        public NativeViewHostElement? Owner;
        public Bitmap? Snapshot;
        public Size Size;

        public override Size NaturalSize => Size;

        public override void Paint(DrawingContext dc, Rect contentBox, ComputedStyle style,
            float scale) {
            Bitmap? snapshot = Snapshot;
            // With no snapshot nothing is painted, and the native view supplies the visible pixels
            // itself.
            if (snapshot is null || contentBox.Width <= 0 || contentBox.Height <= 0) return;
            // Restore is paired only with a clip that was actually begun.
            bool clipped = BeginContentClip(dc, contentBox, style, Owner, needRect: true);
            try {
                dc.DrawImage(snapshot, contentBox, ImageSampling.ContinuousTone, 1f);
            } finally {
                if (clipped) dc.Restore();
            }
        }
    }
}
