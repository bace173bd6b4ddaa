using System;
using System.Globalization;
using System.Threading.Tasks;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Foundation;

namespace JalleDor.UI;

/// <summary>
/// Scroll state and controller: the axes offset, the simulation in flight, and a few per-axis
/// retained overrides (nested connection, overscroll behavior, scrollbar width and colors). An
/// <see cref="Element"/> is the state holder: an element becomes scrollable when it receives a
/// controller.
///
/// Offsets are element-content pixels: non-negative, and with <c>direction: rtl</c> meaning
/// "pixels from the inline-start (right) edge". <see cref="TranslationX"/> is the one place that
/// converts them to the child translation.
///
/// The geometry fields mirror the render object's layout result. The pipeline's
/// <c>ScrollManager</c> is the broker that advances simulations, applies offsets and routes input.
/// </summary>
public sealed class ScrollController
{
    // ── runtime state ──
    internal Element? _element;                              // bound element, null while detached
    internal double _x, _y;                                  // axes offset in element-content px: non-negative, rtl = pixels from inline-start
    internal double _appliedX, _appliedY;                    // last applied child translation
    internal bool _rtl;                                      // inline direction mirror of the render object
    internal double _viewportW, _viewportH, _contentW, _contentH;   // mirrors of the render object's geometry; 0 until first layout
    internal bool _hasMetrics;                               // geometry has been applied at least once
    internal double _reportedX, _reportedY;                  // offsets covered by the last Scrolled event
    internal bool _movedSinceEnd;                            // offset moved since the last ScrollEnd
    internal bool _everAttached;                             // controller has been attached at least once
    internal bool _explicitOffset;                           // user intent: an offset was set explicitly
    internal bool _anchorSuspended;                          // set by JumpTo()/ScrollTo() to suppress scroll anchoring
    internal readonly ScrollAnchor _anchor = new();          // scroll anchoring state
    internal Simulation? _simX, _simY;                       // active programmatic / fling simulation per axis (null = at rest)
    internal double _simStartX, _simStartY;                  // simulation start times on the manager clock
    internal TaskCompletionSource<bool>? _animationTask;     // settle signal of an in-flight programmatic ScrollTo
    internal bool _animationIsFling;                         // the in-flight simulation is a fling, not a programmatic ScrollTo
    internal bool _dragging;                                 // pointer drag engaged
    internal bool _gesture;                                  // wheel/key scroll gesture in flight
    internal double _gestureEndDeadline = double.NaN;        // coast deadline of the wheel/key scroll gesture; NaN when none
    internal double _gestureStaleAt = double.PositiveInfinity; // force-stop deadline of the scroll gesture
    internal bool _snapEligible;                             // gesture is eligible for snapping
    internal double _lastActivity = double.NegativeInfinity; // manager clock of the last scroll activity
    internal long _scrollbarDeferSerial = -1;                // serial that defers the scrollbar fade for the current scroll run
    internal float _scrollbarOpacity;                        // painted scrollbar fade multiplier; 0 = invisible
    internal int _scrollbarHover, _scrollbarPressed;         // scrollbar part under the cursor / armed by a pressed pointer; 0 = none

    /// <summary>The current offset in element-content pixels.</summary>
    public Point Offset => new((float)_x, (float)_y);

    /// <summary>The current horizontal offset.</summary>
    public double OffsetX => _x;

    /// <summary>The current vertical offset.</summary>
    public double OffsetY => _y;

    /// <summary>The content size mirrored from the last layout.</summary>
    public Size ContentSize => new((float)_contentW, (float)_contentH);

    /// <summary>The viewport size mirrored from the last layout.</summary>
    public Size ViewportSize => new((float)_viewportW, (float)_viewportH);

    /// <summary>The largest reachable offset per axis.</summary>
    public Point MaxOffset => new((float)MaxOffsetX, (float)MaxOffsetY);

    /// <summary>
    /// Never negative: content narrower than the viewport gives 0. For example, content 1200 and
    /// viewport 500 give 700, while content 300 and viewport 500 give 0.
    /// </summary>
    internal double MaxOffsetX => Math.Max(0, _contentW - _viewportW);

    internal double MaxOffsetY => Math.Max(0, _contentH - _viewportH);

    /// <summary>True while a drag, gesture, simulation or scrollbar press is in progress.</summary>
    public bool IsScrolling => _dragging || _gesture || _simX is not null || _simY is not null || _scrollbarPressed != 0;

    /// <summary>
    /// Scroll-anchoring opt-out: set <c>false</c> to keep the offset fixed across content reflow.
    /// </summary>
    public bool ScrollAnchoring { get; set; } = true;

    /// <summary>
    /// Physics override for this controller; <c>null</c> defers to the manager's default.
    /// </summary>
    public ScrollPhysics? Physics { get; set; }

    /// <summary>
    /// Optional nested parent connection (<see cref="NestedScrollConnection"/>); <c>null</c> =
    /// standalone.
    /// </summary>
    public NestedScrollConnection? NestedConnection { get; set; }

    /// <summary>
    /// Overscroll behavior override for the X axis; <see cref="OverscrollBehavior.Auto"/>
    /// (the default) defers to the element's <c>overscroll-behavior-x</c>.
    /// </summary>
    public OverscrollBehavior OverscrollBehaviorX { get; set; } = OverscrollBehavior.Auto;

    /// <summary>Overscroll behavior override for the Y axis; see <see cref="OverscrollBehaviorX"/>.</summary>
    public OverscrollBehavior OverscrollBehaviorY { get; set; } = OverscrollBehavior.Auto;

    /// <summary>
    /// Scrollbar width override; <see cref="ScrollbarWidth.Auto"/> (the default) defers to
    /// the element's <c>scrollbar-width</c>.
    /// </summary>
    public ScrollbarWidth ScrollbarWidth { get; set; }

    /// <summary>
    /// Scrollbar thumb color override; <c>null</c> defers to the element's <c>scrollbar-color</c>.
    /// </summary>
    public Color? ScrollbarThumbColor { get; set; }

    /// <summary>Scrollbar track color override; see <see cref="ScrollbarThumbColor"/>.</summary>
    public Color? ScrollbarTrackColor { get; set; }

    /// <summary>
    /// Event: the offset changed.
    /// </summary>
    public event Action<ScrollEvent>? Scrolled;

    /// <summary>Event: scrolling settled after observable movement.</summary>
    public event Action? ScrollEnd;

    /// <summary>The element this controller is bound to, or <c>null</c> while detached.</summary>
    public Element? Element => _element;

    /// <summary>The pipeline's <c>ScrollManager</c> (null when the element is not mounted).</summary>
    internal ScrollManager? Manager => (_element?.Root?.Pipeline as RenderPipeline)?.Scroll;

    // ── API ──

    /// <summary>Set the offset immediately, cancelling any programmatic or fling simulation; clamped to range.</summary>
    public void JumpTo(Point offset) => JumpTo(offset.X, offset.Y);

    /// <inheritdoc cref="JumpTo(Point)"/>
    public void JumpTo(double x, double y)
    {
        // Stop settles any pending ScrollTo task with true and drops both simulations, so only the
        // jump decides the offset.
        Stop();
        _explicitOffset = true;
        _anchorSuspended = true;
        SetOffset(Clamp(x, axis: 0), Clamp(y, axis: 1));
    }

    /// <summary>Animated glide to <paramref name="offset"/> (null animation = the element's <c>scroll-behavior</c>); clamped to range; resolves when the glide settles or is cancelled.</summary>
    public Task ScrollTo(Point offset, ScrollAnimation? animation = null) => ScrollTo(offset.X, offset.Y, animation);

    /// <inheritdoc cref="ScrollTo(Point, ScrollAnimation?)"/>
    public Task ScrollTo(double x, double y, ScrollAnimation? animation = null)
    {
        // With RunContinuationsAsynchronously, awaiting code does not run inline inside
        // TrySetResult, which is called in the middle of controller state changes (Stop,
        // CompleteAnimation).
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        StartScrollTo(x, y, animation, tcs);
        return tcs.Task;
    }

    internal void StartScrollTo(double x, double y, ScrollAnimation? animation, TaskCompletionSource<bool> tcs)
    {
        animation ??= ScrollCss.DefaultAnimation(this);
        _explicitOffset = true;
        _anchorSuspended = true;
        double tx = Clamp(x, 0), ty = Clamp(y, 1);
        var manager = Manager;
        // Set the offset at once when the duration is zero or less, the element is unmounted (no
        // manager clock), or no layout has arrived yet (the target is only lower-bounded).
        if (animation.Duration <= TimeSpan.Zero || manager is null || !_hasMetrics)
        {
            Stop();
            SetOffset(tx, ty);
            tcs.TrySetResult(true);
            return;
        }
        // Settles the previous ScrollTo task with true before its simulations are replaced below.
        CompleteAnimation();
        double now = manager.Now;
        // An axis already at its target gets null, which also cancels any earlier simulation on
        // that axis. From (0,120) to (0,480), only _simY runs, from 120 to 480.
        _simX = tx != _x ? new SmoothScrollSimulation(_x, tx, animation.Duration, animation.Easing) : null;
        _simY = ty != _y ? new SmoothScrollSimulation(_y, ty, animation.Duration, animation.Easing) : null;
        _simStartX = _simStartY = now;
        _animationIsFling = false;
        // Both axes are already at the target, so the task resolves at once without activating the
        // manager, and _animationTask stays null.
        if (_simX is null && _simY is null)
        {
            tcs.TrySetResult(true);
            return;
        }
        // Stored only while a simulation runs. Stop, a new ScrollTo or Detach settles it through
        // CompleteAnimation.
        _animationTask = tcs;
        manager.Activate(this);
    }

    /// <summary>Bring <paramref name="element"/> (a descendant of this scroller's element) into view, aligned per <paramref name="alignment"/> (nearest by default); completes at once when detached or not a descendant.</summary>
    public Task ScrollIntoView(Element element, ScrollAlignment alignment = ScrollAlignment.Nearest)
    {
        if (element is null) throw new ArgumentNullException(nameof(element));
        var manager = Manager;
        // IsInclusiveAncestorOf is also true for the element itself, hence the separate self
        // check.
        if (manager is null || _element is null || !_element.IsInclusiveAncestorOf(element)
            || ReferenceEquals(_element, element))
            return Task.CompletedTask;   // detached, not a descendant, or self: no-op
        return manager.RequestScrollIntoView(this, element, alignment);
    }

    /// <summary>Cancel any in-flight programmatic or fling simulation at the current offset; a simulation that left the range is clamped back onto it.</summary>
    public void Stop()
    {
        // Capture this before clearing. The clamp-back runs only when a simulation was actually
        // cancelled, so Stop at rest never moves the offset.
        bool wasMoving = _simX is not null || _simY is not null;
        _simX = _simY = null;
        CompleteAnimation();
        // A glide whose endpoint lies past the content must settle onto the range.
        if (wasMoving && (_x < 0 || _y < 0 || (_hasMetrics && (_x > MaxOffsetX || _y > MaxOffsetY))))
            SetOffset(Clamp(_x, 0), Clamp(_y, 1));
    }

    /// <summary>Settle the in-flight programmatic <see cref="ScrollTo(Point, ScrollAnimation?)"/>'s task.</summary>
    internal void CompleteAnimation()
    {
        // Clear the field before settling, so each task is settled once and the field never holds
        // a finished task.
        var task = _animationTask;
        _animationTask = null;
        task?.TrySetResult(true);
    }

    // ── range algebra & translation ──

    /// <summary>Clamp a requested offset to the content range (non-finite values become 0); axis 0 = X, else Y.</summary>
    internal double Clamp(double v, int axis)
    {
        // Non-finite input becomes 0 here, whereas SetOffset keeps the current value for it.
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        v = Math.Max(0, v);
        // Before the first layout only the lower bound and the cap apply, so a requested offset is
        // kept rather than pinned to 0.
        if (_hasMetrics) v = Math.Min(v, axis == 0 ? MaxOffsetX : MaxOffsetY);
        // The 1e7 cap applies even before the first layout, when no range exists. Before metrics,
        // Clamp(5e8, 1) gives 1e7. After layout with content 1000 and viewport 400, Clamp(900, 1)
        // gives 600.
        return Math.Min(v, 1e7);
    }

    /// <summary>The child translation along X for an element-content x: identity in ltr, negated in rtl.</summary>
    internal double TranslationX(double x) => _rtl ? -x : x;

    /// <summary>The single offset setter: clamp-free assignment (callers clamp), mark movement and notify the manager.</summary>
    internal void SetOffset(double x, double y)
    {
        // A non-finite axis leaves that axis where it is, so the other axis can still move.
        if (double.IsNaN(x) || double.IsInfinity(x)) x = _x;
        if (double.IsNaN(y) || double.IsInfinity(y)) y = _y;
        // An unchanged offset returns early: _movedSinceEnd stays as it was and the manager is not
        // told.
        if (x == _x && y == _y) return;
        _x = x; _y = y;
        _movedSinceEnd = true;
        Manager?.OffsetChanged(this);
    }

    /// <summary>Offset and range snapshot for one axis (0 = X, 1 = Y).</summary>
    internal ScrollMetrics MetricsFor(int axis) => axis == 0
        ? new ScrollMetrics(_x, 0, MaxOffsetX, _viewportW)
        : new ScrollMetrics(_y, 0, MaxOffsetY, _viewportH);

    /// <summary>Raise <see cref="Scrolled"/>.</summary>
    internal void RaiseScrolled(ScrollEvent e) => Scrolled?.Invoke(e);

    /// <summary>Raise <see cref="ScrollEnd"/>.</summary>
    internal void RaiseScrollEnd() => ScrollEnd?.Invoke();

    // ── attach / detach ──

    /// <summary>Bind to <paramref name="element"/>, detaching from a previous element that still holds this controller.</summary>
    internal void Attach(Element element)
    {
        // Binding to the same element again changes nothing.
        if (ReferenceEquals(_element, element)) return;
        // The previous element is detached only if it still holds this controller. An element that
        // has since taken another controller is left alone.
        if (_element is not null && ReferenceEquals(_element._scroll, this)) _element.DetachScrollController(this);
        _element = element;
        _everAttached = true;
    }

    /// <summary>Unbind: settle any running simulation and release the element back-reference.</summary>
    internal void Detach()
    {
        // Stop runs while still bound, because SetOffset reports through Manager, which becomes
        // null once _element is cleared.
        Stop();
        _element = null;
    }

    public override string ToString() => string.Create(CultureInfo.InvariantCulture,
        $"ScrollController(offset {_x:0.##},{_y:0.##} / max {MaxOffsetX:0.##},{MaxOffsetY:0.##})");
}

// ── presentation readout ──

/// <summary>
/// Resolves the scroller's presentation from the controller overrides and, when unset, from the
/// element's <see cref="ComputedStyle"/>. Without a style the controller values (or defaults) apply.
/// </summary>
internal static class ScrollCss
{
    private static ComputedStyle? StyleOf(ScrollController c) => c._element?.Render?.Style;

    /// <summary>Overscroll behavior for one axis (0 = X, 1 = Y): the controller override when set, else that axis's longhand.</summary>
    public static OverscrollBehavior Overscroll(ScrollController c, int axis)
    {
        var ov = axis == 0 ? c.OverscrollBehaviorX : c.OverscrollBehaviorY;
        // Auto means "no override", so an explicit Auto on the controller never hides a style's
        // contain or none.
        if (ov != OverscrollBehavior.Auto) return ov;
        var s = StyleOf(c);
        // Without a computed style the result is Auto.
        if (s is null) return ov;
        return (axis == 0 ? s.OverscrollBehaviorX : s.OverscrollBehaviorY) switch
        {
            CssOverscrollBehavior.Contain => OverscrollBehavior.Contain,
            CssOverscrollBehavior.None => OverscrollBehavior.None,
            _ => OverscrollBehavior.Auto,
        };
    }

    /// <summary>Scrollbar width: the controller override when set, else the element's <c>scrollbar-width</c>.</summary>
    public static ScrollbarWidth Width(ScrollController c)
    {
        // As with overscroll, Auto on the controller defers to the style, and with no style the
        // result is Auto.
        if (c.ScrollbarWidth != ScrollbarWidth.Auto) return c.ScrollbarWidth;
        var s = StyleOf(c);
        if (s is null) return c.ScrollbarWidth;
        return s.ScrollbarWidth switch
        {
            CssScrollbarWidth.Thin => ScrollbarWidth.Thin,
            CssScrollbarWidth.None => ScrollbarWidth.None,
            _ => ScrollbarWidth.Auto,
        };
    }

    /// <summary>Scrollbar thumb paint: the controller override, then the element's <c>scrollbar-color</c> (<c>auto</c> → null).</summary>
    public static Color? ThumbColor(ScrollController c)
    {
        if (c.ScrollbarThumbColor is { } t) return t;
        var s = StyleOf(c);
        // Returns null for auto or when there is no style, leaving the choice of paint to the
        // caller.
        if (s is null || s.ScrollbarColor.IsAuto) return null;
        return s.ResolveColor(s.ScrollbarColor.Thumb);
    }

    /// <summary>Scrollbar track paint: the controller override, then the element's <c>scrollbar-color</c> (<c>auto</c> → null).</summary>
    public static Color? TrackColor(ScrollController c)
    {
        if (c.ScrollbarTrackColor is { } t) return t;
        var s = StyleOf(c);
        if (s is null || s.ScrollbarColor.IsAuto) return null;
        return s.ResolveColor(s.ScrollbarColor.Track);
    }

    /// <summary>The default animation for programmatic scrolls: <see cref="ScrollAnimation.Default"/> unless the element's <c>scroll-behavior</c> is <c>auto</c>, in which case it is <see cref="ScrollAnimation.Instant"/>.</summary>
    public static ScrollAnimation DefaultAnimation(ScrollController c)
    {
        var s = StyleOf(c);
        // Only an explicit scroll-behavior of auto gives Instant. With no style, programmatic
        // scrolls use ScrollAnimation.Default.
        return s is not null && s.ScrollBehavior == CssScrollBehavior.Auto
            ? ScrollAnimation.Instant
            : ScrollAnimation.Default;
    }

    /// <summary>Grow <paramref name="rect"/> outward by the element's <c>scroll-margin-*</c>.</summary>
    public static Rect WithScrollMargin(Element target, Rect rect)
    {
        var s = target.Render?.Style;
        if (s is null) return rect;
        float t = Finite(s.ScrollMarginTop), r = Finite(s.ScrollMarginRight),
              b = Finite(s.ScrollMarginBottom), l = Finite(s.ScrollMarginLeft);
        // Max keeps right at or past left when margins are negative. With Left 0, Right 10 and
        // both margins -8, left becomes 8 and right becomes max(8, 2) = 8, a zero-width rect.
        return t == 0 && r == 0 && b == 0 && l == 0 ? rect
            : Rect.FromLTRB(rect.Left - l, rect.Top - t, Math.Max(rect.Left - l, rect.Right + r),
                            Math.Max(rect.Top - t, rect.Bottom + b));
    }

    /// <summary>The scroller's viewport inset by its <c>scroll-padding-*</c> (percent resolved against the viewport's size).</summary>
    public static Rect WithScrollPadding(Element scroller, Rect viewport)
    {
        var s = scroller.Render?.Style;
        if (s is null) return viewport;
        float t = Pad(s.ScrollPaddingTop, viewport.Height), r = Pad(s.ScrollPaddingRight, viewport.Width),
              b = Pad(s.ScrollPaddingBottom, viewport.Height), l = Pad(s.ScrollPaddingLeft, viewport.Width);
        if (t == 0 && r == 0 && b == 0 && l == 0) return viewport;
        float w = viewport.Left + l, h = viewport.Top + t;
        // Padding larger than the viewport collapses it to zero size at the inset edge. With top
        // 0, bottom 100, padding-top 70 and padding-bottom 50, the result runs from 70 to max(70,
        // 50) = 70.
        return Rect.FromLTRB(w, h, Math.Max(w, viewport.Right - r), Math.Max(h, viewport.Bottom - b));
    }

    // Scroll padding resolves against the supplied basis; other kinds contribute nothing.
    private static float Pad(SizeValue v, float basis) =>
        v.Kind == SizeKind.LengthPercentage ? Math.Max(0, Finite(v.Value.Resolve(basis))) : 0;
    /// <summary>
    /// Non-finite lengths count as 0, and others are bounded to ±1e6 so rect sums stay finite.
    /// </summary>
    private static float Finite(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0 : Math.Clamp(v, -1e6f, 1e6f);
}
