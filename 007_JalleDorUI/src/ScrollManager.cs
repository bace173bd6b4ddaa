using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// Drives scroll animation, programmatic scrolls, metric resolution, keyboard,
/// wheel and touch input for a <see cref="UIRoot"/> (various.md A4, A5, §2).
/// Controllers register here when they animate or run gestures; the manager is
/// ticked at the start of every frame (<see cref="BeginFrame"/>).
/// </summary>
internal sealed class ScrollManager
{
    private readonly RenderPipeline _p;
    /// <summary>Back-reference for precise timer scheduling and frame
    /// requests; may be null for managers constructed without one, e.g. unit
    /// tests.</summary>
    private UIRoot? _root;
    /// <summary>
    /// At most one wake timer is outstanding; _wakeTimerDue holds its due time.
    /// </summary>
    private System.IDisposable? _wakeTimer;

    /// <summary>Arrow-key scroll step and minimum page step, DIPs.</summary>
    public const float KeyLineStep = 40f;

    /// <summary>How long a transient scrollbar stays fully visible after the
    /// last activity before fading, seconds.</summary>
    public const double OverlayHoldSeconds = 1.0;

    /// <summary>The overlay fade-out duration, seconds.</summary>
    public const double OverlayFadeSeconds = 0.3;

    /// <summary>Grace period after a phased wheel's Ended before the
    /// scroller is considered done, absorbing late device events
    /// (implementations/02-css-layout-spec.md §15.2).</summary>
    public const double GestureEndDelaySeconds = 0.1;

    /// <summary>Staleness bound for a system-momentum wheel scroller: any
    /// system wheel event re-arms it, so a scroller that stops receiving
    /// them for this long is released
    /// (implementations/02-css-layout-spec.md §15.3).</summary>
    public const double GestureTimeoutSeconds = 0.3;
    /// <summary>Defensive ceiling on any single simulation's run time so a
    /// degenerate one can never keep the frame pump alive forever.</summary>
    public const double MaxSimulationSeconds = 30.0;
    /// <summary>Nominal frame duration (60 FPS) used to advance the logical
    /// clock on the clockless path; a UIClock, when attached, is the
    /// authoritative monotonic time source.</summary>
    private const double FrameSeconds = 1.0 / 60.0;
    private double _frameTime;

    /// <summary>The scroll-snap point eases' duration in ms
    /// (ei-smooth-scroll.md §4.1).</summary>
    public const double SnapAnimationMs = 220.0;

    /// <summary>The scroller a wheel stream is latched to
    /// (implementations/02-css-layout-spec.md §15.3); cleared when its
    /// gesture ends or on a new gesture start.</summary>
    private ScrollController? _latched;
    /// <summary>Within this window after a phased stream's Ended, a
    /// momentum stream that begins re-activates the same scroller
    /// (implementations/02-css-layout-spec.md §15.3).</summary>
    private const double MomentumHandoffSeconds = 0.15;
    /// <summary>The element under the last pointer press; the fallback scope
    /// for keys routed to the root element.</summary>
    private Element? _lastPointerScope;
    private TouchTrack? _touch;
    private ScrollController? _thumbDrag;
    private long _thumbPointer;
    /// <summary>
    /// Thumb axis 0 is horizontal and 1 is vertical. The start pointer and start offset are the
    /// baseline each drag move is measured from.
    /// </summary>
    private int _thumbAxis;
    private float _thumbStartPointer;
    private double _thumbStartOffset;
    private ScrollController? _hovered;
    /// <summary>When the latched stream's Ended arrived; infinity while
    /// live.</summary>
    private double _latchedEndedAt = double.PositiveInfinity;

    // ---- animation (per-axis simulations, ei-smooth-scroll.md §5.2.6) ----

    /// <summary>Controllers with a named simulation or live gesture state,
    /// pending one <see cref="BeginFrame"/> tick.</summary>
    private readonly List<ScrollController> _active = [];
    /// <summary>Controllers whose metric geometry changed since the last
    /// measure step; see <see cref="TakeGeometryDirty"/>.</summary>
    private readonly List<ScrollController> _geometryDirty = [];

    private readonly List<ScrollController> _changed = [];
    private readonly List<RevealRequest> _reveals = [];
    // Precise wakeups use UIClock.Schedule rather than estimated frame counts.
    private double _wakeTimerDue = double.PositiveInfinity;
    /// <summary>
    /// Controllers whose ScrollEnd was deferred because they were still moving.
    /// </summary>
    private readonly List<ScrollController> _pendingEnd = [];
    /// <summary>
    /// A null Controller means a nearest-scroller focus reveal with no Task. A non-null one is a
    /// ScrollToAsync request.
    /// </summary>
    private readonly struct RevealRequest(
        ScrollController? controller,
        Element element,
        ScrollAlignment alignment,
        System.Threading.Tasks.TaskCompletionSource<bool>? task)
    {
        public ScrollController? Controller { get; } = controller;
        public Element Element { get; } = element;
        public ScrollAlignment Alignment { get; } = alignment;
        public System.Threading.Tasks.TaskCompletionSource<bool>? Task { get; } = task;
    }

    /// <summary>Reused per-frame scratch for snap strategies — zero steady
    /// allocation (ei-smooth-scroll.md §8.1).</summary>
    private readonly List<SnapPoint> _snapPoints = [];

    public ScrollManager(RenderPipeline pipeline) => _p = pipeline;

    /// <summary>Binds the manager to its owning root once one is created.</summary>
    internal void Attach(UIRoot root) => _root = root;

    /// <summary>The animation/gesture clock's "now", seconds: the attached
    /// <c>UIClock</c>'s monotonic time; otherwise the manager's logical
    /// clock, advanced by a nominal frame per <see cref="BeginFrame"/>
    /// pump.</summary>
    public double Now
    {
        get
        {
            var clock = _root?.Clock;
            return clock != null ? clock.Now.TotalSeconds : _frameTime;
        }
    }

    /// <summary>Called by <see cref="ScrollController"/> whenever a controller's
    /// metric geometry changes, so the next measure step can re-expand it.</summary>
    public void OffsetChanged(ScrollController c)
    {
        // Membership checks keep each controller at most once per list.
        if (!_geometryDirty.Contains(c)) _geometryDirty.Add(c);
        if (!_changed.Contains(c)) _changed.Add(c);
        c._lastActivity = Now;
        Activate(c);
    }

    /// <summary>A metric recompute clamped this controller's offset — notify
    /// on the next <see cref="EndFrame"/>.</summary>
    internal void NoteClamped(ScrollController c)
    {
        if (!_changed.Contains(c)) _changed.Add(c);
    }

    /// <summary>Registers a controller for per-frame simulation driving.</summary>
    public void Activate(ScrollController c)
    {
        if (!_active.Contains(c)) _active.Add(c);
        RequestFrame();
    }

    /// <summary>Scroll climbs the ordinary dirty proxy path, so the frame loop
    /// stays armed while simulations keep advancing.</summary>
    private void RequestFrame() => _root?.OnElementDirty();

    /// <summary>True while some registered controller still has geometry or a
    /// requested reveal queued for a frame pass.</summary>
    internal bool HasGeometryWork => _geometryDirty.Count > 0 || _reveals.Count > 0;

    /// <summary>True while there is queued geometry, a reveal or a change to
    /// report, or some registered controller still runs a simulation, waits
    /// on a gesture-end deadline, or has a transient scrollbar to fade.</summary>
    public bool NeedsAnimationFrame
    {
        get
        {
            if (_geometryDirty.Count > 0 || _reveals.Count > 0 || _changed.Count > 0) return true;
            var now = Now;
            // Transient scrollbar work only exists under the overlay policy.
            bool overlay = _p.EffectiveScrollbarStyle == JalleDor.Platform.ScrollbarStyle.Overlay;
            bool clockAttached = _root?.Clock != null;
            foreach (var c in _active)
            {
                if (c._simX != null || c._simY != null) return true;
                // An armed end deadline needs frames. A stale-timed gesture (NaN deadline) relies
                // on its scheduled wake instead.
                if (c._gesture && !double.IsNaN(c._gestureEndDeadline)) return true;
                // With a clock attached, a frame is needed only once the hold has elapsed and the
                // fade is running; during the hold the wake timer covers the boundary. Without a
                // clock, logical time advances only by pumping frames, so any visible bar keeps
                // frames coming.
                if (overlay && c._scrollbarOpacity > 0f && !c.IsScrolling
                    && c._scrollbarHover == 0 && c._scrollbarPressed == 0
                    && (!clockAttached || now - c._lastActivity >= OverlayHoldSeconds))
                    return true;
            }
            return false;
        }
    }
    /// <summary>Snapshot-and-clear of controller geometry recomputes for
    /// <see cref="RenderPipeline"/>'s measure pass; the caller clears. This list
    /// is internal scheduler state until then — do not enumerate or mutate it.</summary>
    internal List<ScrollController> TakeGeometryDirty() => _geometryDirty;

    /// <summary>Called once at the start of every frame, before the measure
    /// pass: advances every registered controller's simulations, gesture
    /// state and scrollbar opacity.</summary>
    public void BeginFrame()
    {
        // Only the clockless path advances time per pump; otherwise
        // UIClock.Now is authoritative.
        if (_root?.Clock == null) _frameTime += FrameSeconds;
        // This runs after the logical clock step, so clockless time still advances with nothing
        // active.
        if (_active.Count == 0) return;
        double now = Now;
        // The loop runs in reverse so RemoveAt does not skip entries.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var c = _active[i];
            var e = c._element;
            // A detached controller is reset and dropped so it cannot keep frames running.
            if (e == null || !e.IsAttached)
            {
                c._simX = c._simY = null;
                c.CompleteAnimation();   // resolve a pending awaiter instead of leaking it
                c._gesture = c._dragging = false;
                c._scrollbarPressed = 0;
                _active.RemoveAt(i);
                continue;
            }
            Advance(c, now);
            UpdateScrollbarOpacity(c, now);
            // A controller stays registered while its bar is still visible or hovered, so the fade
            // keeps advancing.
            if (c._simX == null && c._simY == null &&
                !c._gesture && !c._dragging && c._scrollbarPressed == 0
                && c._scrollbarOpacity <= 0f && c._scrollbarHover == 0)
                _active.RemoveAt(i);
        }
    }

    /// <summary>
    /// Advances one controller's simulations and gesture timers for this frame, applies the
    /// resulting offset, and may start a snap settle.
    /// </summary>
    private void Advance(ScrollController c, double now)
    {
        // -- named per-axis simulations ----------------------------------
        double x = c._x;
        double y = c._y;
        // Non-fling animations are clamped to the live bounds while metrics
        // exist; during a drag the user is authoritative.
        bool hadSim = c._simX != null || c._simY != null;
        var sx = c._simX;
        if (sx != null)
        {
            double elapsed = now - c._simStartX;
            x = sx.Position(elapsed);
            // A simulation is dropped once it reports done or outlives MaxSimulationSeconds; its
            // last position is still applied this frame.
            if (sx.IsDone(elapsed) || elapsed > MaxSimulationSeconds) c._simX = null;
        }
        var sy = c._simY;
        if (sy != null)
        {
            double elapsed = now - c._simStartY;
            y = sy.Position(elapsed);
            if (sy.IsDone(elapsed) || elapsed > MaxSimulationSeconds) c._simY = null;
        }
        // Fling simulations may run past the bounds to bounce, so only other animations are
        // clamped mid-flight. A live drag is never clamped here.
        if (hadSim && !c._animationIsFling && c._hasMetrics && !c._dragging)
        {
            x = Math.Max(0, Math.Min(c.MaxOffsetX, x));
            y = Math.Max(0, Math.Min(c.MaxOffsetY, y));
        }
        // Both axes have settled: resolve the animation now so an awaiter of
        // ScrollTo/ScrollBy sees completion even while a separate gesture is
        // still going.
        if (hadSim && c._simX == null && c._simY == null)
        {
            // Once both axes settle, the final offset is clamped even after a fling, so the
            // resting position is always in range.
            if (c._hasMetrics && !c._dragging)
            {
                x = Math.Max(0, Math.Min(c.MaxOffsetX, x));
                y = Math.Max(0, Math.Min(c.MaxOffsetY, y));
            }
            c.CompleteAnimation();
        }

        // -- gesture ------------------------------------------------------
        bool gEnded = false;
        // Phased wheels end via the deadline armed on a platform Ended/Cancel;
        // system-momentum streams have no such signal and age out instead
        // (implementations/02-css-layout-spec.md §15.3).
        if (c._gesture && !double.IsNaN(c._gestureEndDeadline) && now >= c._gestureEndDeadline)
        {
            c._gesture = false;
            c._gestureEndDeadline = double.NaN;
            gEnded = true;
        }
        else if (c._gesture && double.IsNaN(c._gestureEndDeadline))
        {
            if (now >= c._gestureStaleAt)
            {
                c._gesture = false;
                c._gestureStaleAt = double.PositiveInfinity;
                gEnded = true;
            }
            else
                // A quiet scroller has no guaranteed future BeginFrame to age
                // it out — arm a wake for the staleness deadline.
                ScheduleWakeup(c._gestureStaleAt);
        }

        c.SetOffset(x, y);
        // Snap (ei-smooth-scroll.md §4.1): a gesture or animation that just
        // settled may resettle on a snap point.
        if (c._snapEligible && !c._dragging && !c._gesture && c._simX == null && c._simY == null
            && (gEnded || hadSim))
        {
            c._snapEligible = false;
            MaybeStartSnap(c);
        }
    }

    /// <summary>Derives the controller's transient scrollbar opacity from
    /// recent activity per the resolved policy.</summary>
    private void UpdateScrollbarOpacity(ScrollController c, double now)
    {
        var style = _p.EffectiveScrollbarStyle;
        float target;
        if (style != JalleDor.Platform.ScrollbarStyle.Overlay)
            target = 0f;
        else if (c.IsScrolling || c._scrollbarHover != 0 || c._scrollbarPressed != 0)
            target = 1f;
        else
        {
            double idle = now - c._lastActivity;
            // Opacity is 1 during the hold, then falls linearly to 0 over the fade. Example: idle
            // 1.15 s gives 1 − 0.15 / 0.3 = 0.5, and idle 1.3 s or more gives 0.
            target = idle < OverlayHoldSeconds
                ? 1f
                : (float)Math.Max(0, 1 - (idle - OverlayHoldSeconds) / OverlayFadeSeconds);
            // Mid-hold: wake at the exact hold boundary.
            if (target > 0f && idle < OverlayHoldSeconds)
                ScheduleWakeup(c._lastActivity + OverlayHoldSeconds);
        }
        // The exact comparison lets steady frames skip scrollbar invalidation once the target
        // value is reached.
        if (target == c._scrollbarOpacity) return;
        c._scrollbarOpacity = target;
        _p.InvalidateScrollbars(c);
    }

    /// <summary>
    /// Arms a one-shot request-frame at <paramref name="due"/> (UIClock
    /// seconds) unless an earlier one is already pending. Inert without an
    /// attached clock.
    /// </summary>
    private void ScheduleWakeup(double due)
    {
        var clock = _root?.Clock;
        // Only an earlier due time replaces the pending timer, so at most one wake is outstanding.
        // Without a clock nothing is armed, and BeginFrame pumps drive time instead.
        if (clock == null || due >= _wakeTimerDue) return;
        _wakeTimer?.Dispose();
        _wakeTimerDue = due;
        _wakeTimer = clock.Schedule(
            TimeSpan.FromSeconds(Math.Max(0d, due - Now)),
            () =>
            {
                // The callback clears the due time, so the next ScheduleWakeup can arm again.
                _wakeTimer = null;
                _wakeTimerDue = double.PositiveInfinity;
                RequestFrame();
            });
    }

    /// <summary>Called once at the end of the frame by
    /// <see cref="RenderPipeline"/>'s frame pass: raises the (coalesced)
    /// Scrolled/ScrollEnd events a frame's offset changes call for — event
    /// handlers never run inside <see cref="BeginFrame"/>, the measure pass,
    /// or applied metrics.</summary>
    public void EndFrame()
    {
        if (_changed.Count == 0 && _pendingEnd.Count == 0) return;
        // The snapshot is taken before clearing, because handlers raised below may call
        // OffsetChanged. Those new changes then collect for the next frame rather than mutating
        // this loop. Controllers deferred below go back into the freshly cleared _pendingEnd.
        var list = new List<ScrollController>(_changed);
        foreach (var p in _pendingEnd) if (!list.Contains(p)) list.Add(p);
        _changed.Clear();
        _pendingEnd.Clear();
        foreach (var c in list)
        {
            // A frame's changes coalesce to ONE event.
            if (c._x != c._reportedX || c._y != c._reportedY)
            {
                var evt = new ScrollEvent
                {
                    Offset = new Point((float)c._x, (float)c._y),
                    Delta = new Point((float)(c._x - c._reportedX), (float)(c._y - c._reportedY)),
                    Controller = c,
                };
                c._reportedX = c._x;
                c._reportedY = c._y;
                Raise(c, evt);
            }
            // ScrollEnd: once, after movement. A scroller that is still
            // animating is deferred to a later frame, so the event never
            // fires while it is moving.
            if (c.IsScrolling)
            {
                var el = c._element;
                if (el != null && el.IsAttached)
                {
                    // A still-scrolling attached controller skips its ScrollEnd and is rechecked
                    // next frame. A detached one falls through, so its pending end is not held
                    // forever.
                    _pendingEnd.Add(c);
                    continue;
                }
            }
            if (c._movedSinceEnd)
            {
                c._movedSinceEnd = false;
                try { c.RaiseScrollEnd(); }
                catch (System.Exception ex) { _root?.ReportError(ex, c._element?.Owner, ErrorPhase.EventHandler); }
            }
        }
    }

    private void Raise(ScrollController c, ScrollEvent e)
    {
        try { c.RaiseScrolled(e); }
        catch (System.Exception ex) { _root?.ReportError(ex, c._element?.Owner, ErrorPhase.EventHandler); }
        // Also expose scrolls through the event system for tree-level handlers.
        var el = c._element;
        if (el != null && el.IsAttached && _root != null)
        {
            var ev = new ScrollEvent { Offset = e.Offset, Delta = e.Delta, Controller = c };
            _root.Input.Dispatch(el, ev, EventKind.Scroll);
        }
    }

    // ---- programmatic scrolls (various.md A4) -----------------------------

    /// <summary>
    /// Starts a programmatic scroll by a (clamped) delta, optionally
    /// animated. Animation is driven by the per-axis simulation path;
    /// non-animated scrolls apply directly.
    /// </summary>
    private void ScrollBy(ScrollController c, double dx, double dy, bool smooth, double durationMs,
                          ScrollSource source = ScrollSource.Programmatic)
    {
        // Nested pre-scroll first (implementations/03-popup-semantics-spec.md §16).
        bool nested = source != ScrollSource.Programmatic && c.NestedConnection != null;
        // The original request is captured before pre-scroll, so post-scroll reports against the
        // full amount the gesture offered.
        var request = new Vector2((float)dx, (float)dy);
        if (nested)
        {
            var pre = PreScroll(c, request, source);
            dx -= pre.X; dy -= pre.Y;
        }
        if (dx == 0 && dy == 0)
        {
            // The parent took everything, so it still receives a post-scroll with nothing consumed
            // and the full request as available.
            if (nested) PostScroll(c, default, request, source);
            return;
        }
        // A new named animation is authoritative: drop a running fling or
        // animation before starting.
        if (c._animationIsFling || c._animationTask != null)
        {
            c._simX = c._simY = null;
            c._animationIsFling = false;
        }
        // Any in-flight gesture/animation is superseded by this explicit scroll.
        c.CompleteAnimation();
        double movedX = 0, movedY = 0;
        if (!smooth || !_p.SmoothScrolling)
        {
            c._simX = c._simY = null;
            double oldX = c._x, oldY = c._y;
            // The second argument to Clamp picks the axis: 0 is horizontal, 1 is vertical.
            c.SetOffset(c.Clamp(c._x + dx, 0), c.Clamp(c._y + dy, 1));
            movedX = c._x - oldX;
            movedY = c._y - oldY;
        }
        else
        {
            // Consecutive steps compound onto the RUNNING simulation's
            // target rather than a live-offset snapshot, so back-to-back
            // smooth animations never clip each other (Bug 005). The eases
            // restart with the full duration.
            double now = Now;
            var duration = TimeSpan.FromMilliseconds(durationMs);
            if (dx != 0)
            {
                var from = c._x;
                var running = c._simX as SmoothScrollSimulation;
                // The new target builds on the running simulation's target, not the live offset.
                // Example: current 220, running target 300, dx 40 gives an ease from 220 to 340.
                var to = c.Clamp((running?.Target ?? c._x) + dx, 0);
                // A zero-length ease is not created, so CanScroll and NeedsAnimationFrame see that
                // axis as idle.
                c._simX = to == from ? null : new SmoothScrollSimulation(from, to, duration, ScrollEasing.EaseOut);
                c._simStartX = now;
                movedX = to - from;
            }
            if (dy != 0)
            {
                var from = c._y;
                var running = c._simY as SmoothScrollSimulation;
                var to = c.Clamp((running?.Target ?? c._y) + dy, 1);
                c._simY = to == from ? null : new SmoothScrollSimulation(from, to, duration, ScrollEasing.EaseOut);
                c._simStartY = now;
                movedY = to - from;
            }
            c._lastActivity = now;
            Activate(c);
        }
        if (nested)
            PostScroll(c, new Vector2((float)movedX, (float)movedY), request, source);
        // User-driven scrolls settle on snap points (ei-smooth-scroll.md
        // §1.2); programmatic ones keep their target.
        if (source == ScrollSource.Programmatic) return;
        // User-driven scrolls that did not animate are resettled on a snap point now. Animated
        // ones are marked so that Advance snaps them when they finish.
        if (c._simX == null && c._simY == null)
        {
            // Nothing animating — resettle immediately.
            c._snapEligible = false;
            MaybeStartSnap(c);
        }
        else
            c._snapEligible = true;
    }

    /// <summary>
    /// True when the scroller has metrics, allows the axis, and has room left beyond its pending
    /// target in the delta's direction.
    /// </summary>
    private bool CanScroll(Element e, ScrollController c, int axis, double delta)
    {
        if (delta == 0 || !c._hasMetrics) return false;
        int bit = axis == 0 ? 0b01 : 0b10;
        if ((RenderPipeline.ScrollAxes(e) & bit) == 0) return false;
        double max = axis == 0 ? c.MaxOffsetX : c.MaxOffsetY;
        if (max <= 0) return false;
        double pending = PendingTarget(c, axis);
        // An in-flight target counts as already scrolled. The 0.01 tolerance treats an offset
        // within a hundredth of an edge as at the edge. Example: max 500 and pending 499.995 means
        // no room downward.
        return delta < 0 ? pending > 0.01 : pending < max - 0.01;
    }

    /// <summary>The offset an in-flight smooth animation is heading to,
    /// or the live offset when idle (implementations/02-css-layout-spec.md
    /// §16.3 — a running animation's target counts as pending content).</summary>
    private static double PendingTarget(ScrollController c, int axis)
    {
        var sim = axis == 0 ? c._simX : c._simY;
        if (sim is SmoothScrollSimulation smooth)
            return smooth.Target;
        return axis == 0 ? c._x : c._y;
    }

    private static OverscrollBehavior BehaviorFor(ScrollController c, int axis)
        => ScrollCss.Overscroll(c, axis);

    // ---- scroll snap (ei-smooth-scroll.md §3, §8.1) -----------------------

    /// <summary>Starts a settle ease to the container's nearest snap point
    /// (<see cref="SnapAnimationMs"/> EaseOut, ei-smooth-scroll.md §4.1),
    /// or jumps there directly without a clock. No-op without snapping,
    /// metrics or an attached element, while dragging, or when no point is
    /// found.</summary>
    private void MaybeStartSnap(ScrollController c)
    {
        if (!c._hasMetrics || c._dragging || c._element is not { IsAttached: true }) return;
        bool sx = ScrollSnap.Enabled(c, 0, out bool mx);
        bool sy = ScrollSnap.Enabled(c, 1, out bool my);
        if (!sx && !sy) return;
        double? tx = null, ty = null;
        if (sx)
        {
            ScrollSnap.Collect(c, 0, _p, _snapPoints);
            tx = ScrollSnap.Nearest(_snapPoints, c._x, mx, c._viewportW);
        }
        if (sy)
        {
            ScrollSnap.Collect(c, 1, _p, _snapPoints);
            ty = ScrollSnap.Nearest(_snapPoints, c._y, my, c._viewportH);
        }
        if (tx == null && ty == null) return;
        if (_root?.Clock == null)
        {
            c.SetOffset(tx ?? c._x, ty ?? c._y);
            return;
        }
        double now = Now;
        var duration = TimeSpan.FromMilliseconds(SnapAnimationMs);
        if (tx is { } rx)
        {
            c._simX = new SmoothScrollSimulation(c._x, rx, duration, ScrollEasing.EaseOut);
            c._simStartX = now;
        }
        if (ty is { } ry)
        {
            c._simY = new SmoothScrollSimulation(c._y, ry, duration, ScrollEasing.EaseOut);
            c._simStartY = now;
        }
        c._animationIsFling = false;
        c._lastActivity = now;
        Activate(c);
    }

    // ---- nested-scroll connection invocation (§16.5) ----------------------

    private Vector2 PreScroll(ScrollController c, Vector2 available, ScrollSource source)
    {
        var connection = c.NestedConnection;
        if (connection == null) return default;
        try { return SanitizeConsumed(connection.OnPreScroll(available, source), available); }
        catch (System.Exception ex) { ReportHookError(c, ex); return default; }
    }

    private Vector2 PostScroll(ScrollController c, Vector2 consumed, Vector2 available, ScrollSource source)
    {
        var connection = c.NestedConnection;
        if (connection == null) return default;
        // A post-scroll may consume only what the child left over (available minus consumed).
        try { return SanitizeConsumed(connection.OnPostScroll(consumed, available, source), available - consumed); }
        catch (System.Exception ex) { ReportHookError(c, ex); return default; }
    }

    private Vector2 PreFling(ScrollController c, Vector2 velocity)
    {
        var connection = c.NestedConnection;
        if (connection == null) return default;
        try { return SanitizeConsumed(connection.OnPreFling(velocity), velocity); }
        catch (System.Exception ex) { ReportHookError(c, ex); return default; }
    }

    private Vector2 PostFling(ScrollController c, Vector2 consumed, Vector2 available)
    {
        var connection = c.NestedConnection;
        if (connection == null) return default;
        try { return SanitizeConsumed(connection.OnPostFling(consumed, available), available - consumed); }
        catch (System.Exception ex) { ReportHookError(c, ex); return default; }
    }

    private void ReportHookError(ScrollController c, System.Exception ex)
        => _root?.ReportError(ex, c._element?.Owner, ErrorPhase.EventHandler);

    /// <summary>implementations/03-popup-semantics-spec.md §16.5: parent-returned consumed
    /// amounts are clamped to the available amount, NaN/Infinity to 0 —
    /// preventing parent overstep.</summary>
    private static Vector2 SanitizeConsumed(Vector2 result, Vector2 available)
        => new(ClampComponent(result.X, available.X), ClampComponent(result.Y, available.Y));

    private static float ClampComponent(float v, float available)
    {
        if (float.IsNaN(v) || float.IsInfinity(v)) return 0f;
        // The consumed amount keeps the sign of the available amount and never exceeds it.
        // Example: available −30 with result −50 gives −30, and with result 10 gives 0.
        if (available >= 0) return Math.Clamp(v, 0f, available);
        return Math.Clamp(v, available, 0f);
    }

    /// <summary>
    /// Walks from <paramref name="start"/> toward the root to the nearest scroll
    /// container that will consume the given delta. Containers with no
    /// remaining room on the relevant axis are skipped. A container whose
    /// overscroll-behavior stops chaining on the dominant axis and that has
    /// overflow there stops the walk and sets <paramref name="blocked"/>
    /// (<c>03-popup-semantics-spec.md</c> §16.5). <paramref name="physicalX"/>
    /// names <paramref name="dx"/> as felt-physical, mirrored under RTL
    /// before the overflow test (implementations/02-css-layout-spec.md §16.8).
    /// </summary>
    private ScrollController? FindScroller(Element? start, double dx, double dy, out bool blocked, bool physicalX = false)
    {
        blocked = false;
        // A tie between the axes counts as vertical for the chaining block.
        int blockAxis = Math.Abs(dx) > Math.Abs(dy) ? 0 : 1;
        for (Element? e = start; e != null; e = e.Parent)
        {
            if (RenderPipeline.ScrollAxes(e) == 0) continue;
            if (e.Render is not { HasBox: true }) continue;
            var c = e.ScrollController;
            // A physical horizontal delta is mirrored before the room test on right-to-left
            // containers.
            double dxX = physicalX && c._rtl ? -dx : dx;
            if (CanScroll(e, c, 0, dxX) || CanScroll(e, c, 1, dy))
                return c;
            // A container with no room that stops chaining on the dominant axis ends the search.
            // The caller then treats the input as consumed rather than letting an outer container
            // scroll.
            if (BehaviorFor(c, blockAxis) != OverscrollBehavior.Auto && HasOverflow(c, blockAxis))
            {
                blocked = true;
                return null;
            }
        }
        return null;
    }

    /// <summary>True while the controller has overflow content on the axis
    /// (implementations/02-css-layout-spec.md §16.9) — a container with no
    /// overflow is transparent to the gesture.</summary>
    private static bool HasOverflow(ScrollController c, int axis)
        => (axis == 0 ? c.MaxOffsetX : c.MaxOffsetY) > 0;

    // ---- input hooks -----------------------------------------------------

    /// <summary>Clears the wheel latch (and the handoff window with it).</summary>
    private void ClearLatch()
    {
        _latched = null;
        _latchedEndedAt = double.PositiveInfinity;
    }

    /// <summary>Wheel routed by <see cref="UIRoot"/> — line-mode notches,
    /// precise phased wheels and system-momentum streams
    /// (implementations/02-css-layout-spec.md §15.2, §15.3: a stream
    /// latches to one scroller, a new scroller on each gesture start).</summary>
    public void OnWheel(in RawPointerEvent raw, Element? target)
    {
        // Wheel deltas are negated into content offset direction.
        double dx = -raw.WheelDeltaX;
        double dy = -raw.WheelDeltaY;
        bool precise = raw.PreciseWheel;
        // Shift+wheel → horizontal scroll for non-precise devices without a
        // horizontal component (platform convention; Appendix A Bug 016).
        if ((raw.Modifiers & KeyModifiers.Shift) != 0 && !precise && dx == 0)
        {
            dx = dy;
            dy = 0;
        }
        if (target != null && _root != null)
        {
            var wheel = new WheelEvent
            {
                Position = raw.Position,
                DeltaX = (float)dx,
                DeltaY = (float)dy,
                DeltaMode = raw.WheelDeltaMode,
                IsPrecise = precise,
                ScrollPhase = raw.ScrollPhase,
                MomentumPhase = raw.MomentumPhase,
                Modifiers = raw.Modifiers,
                Timestamp = raw.Timestamp,
            };
            // A handler that took the wheel event ends scroll processing here.
            if (!_root.Input.Dispatch(target, wheel, EventKind.Wheel)) return;
        }

        var phase = raw.ScrollPhase;
        var momentum = raw.MomentumPhase;
        // A resting contact scrolls nothing; it only halts animations up the chain and releases
        // the latch.
        if (phase == ScrollPhase.MayBegin)
        {
            // A resting contact stops every animating scroller under the
            // pointer and releases the latch
            // (implementations/02-css-layout-spec.md §15.2).
            ClearLatch();
            for (Element? holder = target; holder != null; holder = holder.Parent)
            {
                if (holder._scroll is { } held && (held._simX != null || held._simY != null))
                    held.Stop();
            }
            return;
        }
        // Any phase information, scroll or momentum, makes this part of a latched stream; plain
        // notches never latch.
        bool momentumStream = phase != ScrollPhase.None || momentum != ScrollPhase.None;
        double now = Now;
        // A new gesture starts a new latch.
        if (phase == ScrollPhase.Began)
            ClearLatch();
        else if (!double.IsPositiveInfinity(_latchedEndedAt))
        {
            // The phased stream ended: only a momentum Began within
            // MomentumHandoffSeconds keeps the latch
            // (implementations/02-css-layout-spec.md §15.3).
            if (phase != ScrollPhase.None || momentum != ScrollPhase.Began
                || now - _latchedEndedAt > MomentumHandoffSeconds)
                ClearLatch();
            else
                _latchedEndedAt = double.PositiveInfinity;
        }
        // A momentum Began with no latch resets the ended timestamp, so the next event is not
        // judged against a stale handoff window.
        if (momentum == ScrollPhase.Began && _latched == null) ClearLatch();

        // Mid-momentum events without a live latched scroller are discarded, so momentum never
        // jumps to whatever lies under the pointer.
        if (phase == ScrollPhase.None && momentum != ScrollPhase.None
            && momentum != ScrollPhase.Began)
        {
            // Continuing momentum only drives a live latch; without one the
            // event is dropped rather than hit-tested fresh.
            var la = _latched?._element;
            if (la == null || !la.IsAttached)
            {
                ClearLatch();
                return;
            }
        }

        // Page deltas are first divided by the window size and later multiplied by the chosen
        // scroller's page size. Example: raw 800 on an 800-high window gives 1, and a 400-high
        // scroller then gives 350.
        if (raw.WheelDeltaMode == WheelDeltaMode.Page)
        {
            // Page deltas become a fraction of the viewport here and a
            // page step once the scroller is known.
            var vp = _p.Viewport;
            dx = vp.Width > 0 ? dx / vp.Width : 0;
            dy = vp.Height > 0 ? dy / vp.Height : 0;
        }

        // Latched stream: reuse its scroller; nested content under the
        // pointer never claims while latched.
        ScrollController? target2 = null;
        // A latched stream keeps its scroller even if the pointer now sits over nested scrollable
        // content.
        if (momentumStream && _latched is { } latchedC
            && latchedC._element is { } latchedE && latchedE.IsAttached)
            target2 = latchedC;
        if (target2 == null)
        {
            // With no hit element, the search starts at the root element.
            target2 = FindScroller(target ?? _root?.RootElement, dx, dy, out _, physicalX: true);
            if (momentumStream)
            {
                _latched = target2;
                _latchedEndedAt = double.PositiveInfinity;
            }
        }
        if (target2 != null)
        {
            // Right-to-left wheel mirror (implementations/02-css-layout-spec.md
            // §16.8).
            if (target2._rtl) dx = -dx;
            if (raw.WheelDeltaMode == WheelDeltaMode.Page)
            {
                // The viewport fraction turns back into a page-relative step
                // (implementations/02-css-layout-spec.md §15.5).
                dx *= PageSize(target2._viewportW);
                dy *= PageSize(target2._viewportH);
            }
            var el = target2._element!;
            // Zero an axis the scroller cannot move on.
            if (!CanScroll(el, target2, 0, dx)) dx = 0;
            if (!CanScroll(el, target2, 1, dy)) dy = 0;
            if (precise || momentumStream)
            {
                // Precise wheel or phased stream: applied directly, with the
                // gesture's end recorded so snapping is evaluated once it
                // settles.
                var stream = new Vector2((float)dx, (float)dy);
                if (target2.NestedConnection != null)
                {
                    var pre = PreScroll(target2, stream, ScrollSource.Wheel);
                    dx -= pre.X; dy -= pre.Y;
                }
                target2._simX = target2._simY = null;
                target2.CompleteAnimation(); // a running smooth animation never outranks a live gesture
                target2._gesture = true;     // keep the frame loop alive until the gesture ends
                // A stream is terminal on a phased Ended or Cancelled without momentum, on
                // momentum Ended or Cancelled, or when the event is a non-phased precise wheel.
                bool terminal = (phase is ScrollPhase.Ended or ScrollPhase.Cancelled && momentum == ScrollPhase.None)
                    || momentum is ScrollPhase.Ended or ScrollPhase.Cancelled
                    || !momentumStream;
                // Terminal streams get a short grace deadline. Live ones get a staleness bound
                // that each new event pushes forward.
                target2._gestureEndDeadline = terminal ? now + GestureEndDelaySeconds : double.NaN;
                target2._gestureStaleAt = terminal ? double.PositiveInfinity : now + GestureTimeoutSeconds;
                // A live stream is stale-timed with no deadline — arm the
                // wake explicitly, or a scroller whose stream died without an
                // Ended would idle forever.
                if (!terminal) ScheduleWakeup(target2._gestureStaleAt);
                double ox = target2._x, oy = target2._y;
                target2.SetOffset(target2.Clamp(target2._x + dx, 0), target2.Clamp(target2._y + dy, 1));
                target2._lastActivity = now;
                Activate(target2);
                if (target2.NestedConnection != null)
                    PostScroll(target2, new Vector2((float)(target2._x - ox), (float)(target2._y - oy)),
                               stream, ScrollSource.Wheel);
                target2._snapEligible = true; // evaluated when the gesture settles
            }
            else
            {
                // Line-mode wheel notch: a discrete smooth step
                // (ei-smooth-scroll.md §1.2); a mid-flight animation
                // continues from its TARGET (Bug 005).
                ScrollBy(target2, dx, dy, smooth: true, durationMs: 140, source: ScrollSource.Wheel);
            }
        }
        // Momentum end or a cancelled phased stream releases the latch; a
        // phased Ended without momentum opens the handoff window.
        if (momentum == ScrollPhase.Ended || momentum == ScrollPhase.Cancelled
            || (phase == ScrollPhase.Cancelled && momentum == ScrollPhase.None))
            ClearLatch();
        else if (phase == ScrollPhase.Ended && momentum == ScrollPhase.None && _latched != null)
            _latchedEndedAt = now;
    }

    /// <summary>Page distance (implementations/02-css-layout-spec.md §15.2):
    /// viewport×0.875 clamped to ≥ 40, keeping 12.5% context.</summary>
    private static double PageSize(double viewport) => Math.Max(KeyLineStep, viewport * 0.875);

    /// <summary>
    /// Keyboard navigation routed by <see cref="UIRoot"/> when no focused handler
    /// took the key: arrows scroll by a line, Space / Page Up/Down by a page
    /// (Shift+Space pages up), Home / End go to the start/end of the
    /// content. Text inputs, a focused button's Space, and chords with
    /// modifiers other than Shift/Control are not handled; Control only
    /// combines with Home/End.
    /// </summary>
    public bool OnKey(Element target, in RawKeyEvent raw)
    {
        if (raw.Type != RawKeyEventType.Down || target is InputElement) return false;

        // Space is activation on a button, not container paging
        // (implementations/03-popup-semantics-spec.md §K6).
        if (raw.Key == PhysicalKey.Space && target is ButtonElement) return false;

        var modifiers = raw.Modifiers;
        if ((modifiers & (KeyModifiers.Alt | KeyModifiers.Meta)) != 0) return false;

        bool ctrl = (modifiers & KeyModifiers.Control) != 0;
        bool shift = (modifiers & KeyModifiers.Shift) != 0;
        bool page = false;
        bool home = false;
        bool end = false;
        double dx = 0, dy = 0;

        switch (raw.Key)
        {
            case PhysicalKey.ArrowUp when !ctrl: dy = -KeyLineStep; break;
            case PhysicalKey.ArrowDown when !ctrl: dy = KeyLineStep; break;
            case PhysicalKey.ArrowLeft when !ctrl: dx = -KeyLineStep; break;
            case PhysicalKey.ArrowRight when !ctrl: dx = KeyLineStep; break;
            case PhysicalKey.PageUp when !ctrl: dy = -1; page = true; break;
            case PhysicalKey.PageDown when !ctrl: dy = 1; page = true; break;
            case PhysicalKey.Space when !ctrl: dy = shift ? -1 : 1; page = true; break;
            case PhysicalKey.Home: dy = -1; home = true; break;
            case PhysicalKey.End: dy = 1; end = true; break;
            default:
                return false;
        }

        // Keys routed to the root fall back to the element under the last
        // pointer press.
        Element? start = target;
        // A key aimed at the root element scrolls the region last pressed, if that element is
        // still attached.
        if (_root != null && ReferenceEquals(target, _root.RootElement)
            && _lastPointerScope is { IsAttached: true } scope)
            start = scope;
        var scroller = FindScroller(start, dx, dy, out bool blocked, physicalX: true);
        // With no scroller, the key counts as handled only when a container blocked chaining.
        if (scroller == null) return blocked;
        if (scroller._rtl) dx = -dx;
        if (page) dy *= PageSize(scroller._viewportH);
        // Home and End turn into deltas from the pending target. Example: pending 300 gives dy
        // −300, which lands at 0 even while an ease is still running.
        if (home) dy = -PendingTarget(scroller, 1);
        if (end) dy = scroller.MaxOffsetY - PendingTarget(scroller, 1);
        ScrollBy(scroller, dx, dy, true, page || home || end ? 200 : 140, ScrollSource.Keyboard);
        return true;
    }

    /// <summary>
    /// §14.3 <c>Element.ScrollToAsync</c> resolution — one request whose
    /// task completes with the controller's scroll (false when the element
    /// or the scroller is no longer laid out); the deferred pass drains it
    /// like any other reveal.
    /// </summary>
    public System.Threading.Tasks.Task RequestScrollIntoView(ScrollController c, Element element, ScrollAlignment alignment)
    {
        // RunContinuationsAsynchronously keeps awaiters' continuations from running inline inside
        // the frame pass when TrySetResult is called.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        _reveals.Add(new RevealRequest(c, element, alignment, tcs));
        RequestFrame();
        return tcs.Task;
    }

    /// <summary>Queues a nearest-scroller reveal of <paramref name="element"/>,
    /// replacing any earlier one still pending.</summary>
    public void RevealFocused(Element element)
    {
        // Only controller-less focus reveals are replaced. Pending ScrollToAsync requests keep
        // their place and their tasks.
        for (int i = _reveals.Count - 1; i >= 0; i--)
            if (_reveals[i].Controller == null) _reveals.RemoveAt(i);
        _reveals.Add(new RevealRequest(null, element, ScrollAlignment.Nearest, null));
        RequestFrame();
    }

    internal void ProcessReveals()
    {
        if (_reveals.Count == 0) return;
        // Draining a copy lets reveals queued while this loop runs, for example from
        // StartScrollTo, land in the list for a later pass instead of disturbing this enumeration.
        var reveals = _reveals.ToArray();
        _reveals.Clear();
        foreach (var req in reveals)
        {
            var target = req.Element;
            if (!target.IsAttached
                || target.Render is not { HasBox: true })
            {
                req.Task?.TrySetResult(false);
                continue;
            }
            if (req.Controller is { } rc)
            {
                // Direct request: the controller scrolls to the aligned target.
                var c = rc;
                var topEl = c._element;
                if (topEl == null || !topEl.IsAttached
                    || topEl.Render is not { HasBox: true })
                {
                    req.Task?.TrySetResult(false);
                    continue;
                }
                var topTarget = ScrollCss.WithScrollMargin(target, target.BoundingRect);
                var (destX, destY) = TargetFor(c, topEl, topTarget, req.Alignment);
                c.StartScrollTo(destX, destY, ScrollCss.DefaultAnimation(c),
                                req.Task ?? new());
                continue;
            }
            // Nearest-scroller reveal (ei-scroll-policy.md §15.11): every
            // enclosing scrollable element is evaluated. The target is
            // margin-extended, and each applied scroll shifts the rect for
            // the enclosing chain, so every scroller reveals its portion.
            var rect = ScrollCss.WithScrollMargin(target, target.BoundingRect);
            for (Element? holder = target.Parent; holder != null; holder = holder.Parent)
            {
                if (RenderPipeline.ScrollAxes(holder) == 0) continue;
                if (holder.Render is not { HasBox: true }) continue;
                var c = holder.ScrollController;
                if (!c._hasMetrics) continue;
                var (destX, destY) = TargetFor(c, holder, rect, ScrollAlignment.Nearest, true);
                // The applied offsets are read before SetOffset, because the rect shift below is
                // measured against them.
                double appliedX = c._appliedX, appliedY = c._appliedY;
                if (destX != c._x || destY != c._y)
                {
                    c.Stop();
                    c.SetOffset(destX, destY);
                    // An ancestor's scroll moves the target's rendered position
                    // by this container's snapped offset change.
                    double snappedX = _p.SnapOffset(c.TranslationX(c._x));
                    double snappedY = _p.SnapOffset(c._y);
                    // The rect is shifted by this container's snapped offset change, so the next
                    // ancestor measures the target where it will now render. The X side goes
                    // through TranslationX so that right-to-left mirroring is included.
                    rect = rect.Offset((float)-(snappedX - appliedX), (float)-(snappedY - appliedY));
                }
            }
        }
    }

    /// <summary>
    /// Computes a clamped offset that brings the rect into the scroller's padded viewport with the
    /// given alignment.
    /// </summary>
    private System.ValueTuple<double, double> TargetFor(ScrollController c, Element scroller, Rect rect,
                                                        ScrollAlignment alignment,
                                                        bool respectSafeArea = false)
    {
        var bounds = ScrollCss.WithScrollPadding(scroller, _p.ScrollViewportRect(scroller));
        if (respectSafeArea)
        {
            // Nearest-ancestor reveal keeps the target clear of the bottom
            // safe-area inset (implementations/02-css-layout-spec.md §16.3).
            double inset = _p.SafeAreaInsets.Bottom;
            if (inset > 0)
            {
                // The usable bottom is lowered to the window height minus the inset, but never
                // above the viewport's top. Example: window 800, inset 34 caps the bottom at 766.
                // This takes effect only when it actually shortens the viewport.
                float capped = Math.Max(bounds.Top, (float)(_p.Viewport.Height - inset));
                if (capped < bounds.Bottom)
                    bounds = new Rect(bounds.X, bounds.Y, bounds.Width, capped - bounds.Y);
            }
        }
        // The rect is in rendered coordinates, so the destination is the offset currently applied
        // plus how far the rect sits from the padded viewport.
        double dx = c._appliedX + Delta(rect.Left, rect.Right, bounds.Left, bounds.Right, alignment);
        double dy = c._appliedY + Delta(rect.Top, rect.Bottom, bounds.Top, bounds.Bottom, alignment);
        // Horizontal target negated under RTL mirroring
        // (implementations/02-css-layout-spec.md §16.8).
        int axes = RenderPipeline.ScrollAxes(scroller);
        // An axis whose bit (0b100 horizontal, 0b1000 vertical) is clear keeps its live offset.
        // The horizontal result is negated under right-to-left, and both results are clamped into
        // range.
        if ((axes & 0b100) == 0) dx = c._x;
        else if (c._rtl) dx = -dx;
        if ((axes & 0b1000) == 0) dy = c._y;
        return (c.Clamp(dx, 0), c.Clamp(dy, 1));
    }

    /// <summary>
    /// Nearest alignment gives 0 when the target already fits inside the viewport. If it starts
    /// before the viewport or is larger than it, the start edges are aligned; otherwise the end
    /// edges are. Example: target 90..130 in a 0..100 viewport gives 130 − 100 = 30.
    /// </summary>
    private static float Delta(float lo, float hi, float vlo, float vhi, ScrollAlignment alignment) => alignment switch
    {
        ScrollAlignment.Start => lo - vlo,
        ScrollAlignment.End => hi - vhi,
        ScrollAlignment.Center => (lo + hi) / 2 - (vlo + vhi) / 2,
        _ => lo >= vlo && hi <= vhi ? 0f
            : (lo < vlo || hi - lo > vhi - vlo ? lo - vlo : hi - vhi),
    };

    // ---- scrollbars: drag / track paging / hover -------------------------

    /// <summary>True while pointer <paramref name="pointerId"/> is owned by
    /// the scroll manager — an active scrollbar thumb drag, or a touch
    /// tracking sequence (even before it claims a scroller).</summary>
    internal bool IsPointerActive(long pointerId)
        => (_thumbDrag != null && _thumbPointer == pointerId)
           || (_touch is { } t && t.PointerId == pointerId);

    /// <summary>True while pointer <paramref name="pointerId"/> can change
    /// scroll offsets. A tentative touch hit is owned by the manager but must
    /// not suppress widget gesture handling until its slop commits it.</summary>
    internal bool IsPointerCapturingScroll(long pointerId)
        => (_thumbDrag != null && _thumbPointer == pointerId)
           || (_touch is { Controller: not null } t && t.PointerId == pointerId);

    /// <summary>Runs on every <see cref="UIRoot.OnRawPointerEvent"/> mutation
    /// BEFORE hit-testing; returns true when the manager consumes the event.</summary>
    public bool PreviewPointer(in RawPointerEvent raw, Element? hit)
    {
        // Captured active scrollbar thumb drag.
        var dragging = _thumbDrag;
        // While a thumb drag holds this pointer, every event from it is consumed, so nothing under
        // the pointer reacts mid-drag.
        if (dragging != null && raw.PointerId == _thumbPointer)
        {
            switch (raw.Type)
            {
                case RawPointerEventType.Move:
                    DragThumb(dragging, raw.Position);
                    return true;
                case RawPointerEventType.Up:
                case RawPointerEventType.Cancel:
                    EndThumbDrag();
                    return true;
                default:
                    return true; // swallow other events mid-thumb-drag
            }
        }

        switch (raw.Type)
        {
            case RawPointerEventType.Down:
                // A new contact ends any wheel latch
                // (implementations/02-css-layout-spec.md §15.3).
                ClearLatch();
                _lastPointerScope = hit; // fallback scope for root-target keys
                if (raw.Device == PointerType.Touch) _p.LastPointerWasTouch = true;
                else if (raw.Device == PointerType.Mouse) _p.LastPointerWasTouch = false;
                // Mice reach the scrollbars with the primary button only.
                if ((raw.Device != PointerType.Mouse
                     || raw.ChangedButton == PointerButtons.Left)
                    && TryScrollbarDown(in raw, hit)) return true;
                // Only one touch is tracked at a time; further contacts are ignored while one is
                // active.
                if (raw.Device != PointerType.Mouse && _touch == null)
                {
                    // Touch/pen: start a tentative tracking sequence (a
                    // scroller is picked only once the movement slop is
                    // exceeded). Contact also stops any fling under the point.
                    var t = new TouchTrack { PointerId = raw.PointerId, Start = raw.Position, Last = raw.Position,
                        Hit = hit };
                    t.Tracker.AddSample(raw.Timestamp, raw.Position);
                    for (Element? inv = hit; inv != null; inv = inv.Parent)
                    {
                        var ctl = inv._scroll;
                        // Only flings are halted by touch contact; other animations keep running.
                        if (ctl != null && ctl._animationIsFling)
                        {
                            if (ctl._simX != null || ctl._simY != null) ctl.Stop();
                        }
                    }
                    _touch = t;
                }
                // Down is never consumed, so widgets still receive the press while the touch is
                // tentative.
                return false;

            case RawPointerEventType.Move:
                if (_touch is { } tt && raw.PointerId == tt.PointerId) return TouchMove(tt, in raw);
                // Scrollbar hover tracking for a mouse with no buttons down.
                if (raw.Device == PointerType.Mouse && raw.Buttons == PointerButtons.None)
                    UpdateHover(raw.Position, hit);
                return false;

            case RawPointerEventType.Up:
            case RawPointerEventType.Cancel:
                if (_touch is { } tu && raw.PointerId == tu.PointerId)
                {
                    _touch = null;
                    // Only a touch that claimed a scroller consumes its Up or Cancel. A tentative
                    // tap passes through to widgets.
                    if (tu.Controller is { } c)
                    {
                        tu.Tracker.AddSample(raw.Timestamp, raw.Position);
                        EndDrag(tu, c, cancelled: raw.Type == RawPointerEventType.Cancel);
                        return true;
                    }
                }
                return false;

            case RawPointerEventType.Leave:
                UpdateHover(new Point(float.NaN, float.NaN), null);
                return false;
        }
        return false;
    }

    /// <summary>
    /// Tracks one touch or pen contact from Down through Up, tentative until Controller is set.
    /// </summary>
    private sealed class TouchTrack
    {
        public long PointerId;
        public Point Start, Last;
        /// <summary>Content at the Down point; the scroller is selected from
        /// this chain once the gesture leaves the tentative phase.</summary>
        public Element? Hit;
        /// <summary>Set once the movement slop is exceeded and a scroller
        /// under the down point takes the gesture over; null while still
        /// tentative.</summary>
        public ScrollController? Controller;
        public bool LockX, LockY;
        public ScrollPhysics? Physics;
        public readonly VelocityTracker Tracker = new();
    }

    /// <summary>
    /// Movement past the touch slop: the first such move establishes the
    /// gesture's scroller, later moves drag it through the decided physics.
    /// </summary>
    private bool TouchMove(TouchTrack t, in RawPointerEvent raw)
    {
        t.Tracker.AddSample(raw.Timestamp, raw.Position);
        if (t.Controller == null)
        {
            float dx0 = raw.Position.X - t.Start.X, dy0 = raw.Position.Y - t.Start.Y;
            float slop = GestureSettings.Default.SlopFor(raw.Device);
            // Distances are compared squared. Example: slop 8 and a move of (5, 6) gives 61 ≤ 64,
            // so the touch stays tentative.
            if (dx0 * dx0 + dy0 * dy0 <= slop * slop) return false;
            var gs = GestureSettings.Default;
            // An axis is locked out when the other axis dominates by more than AxisLockRatio. A
            // diagonal move locks neither axis.
            bool lockX = Math.Abs(dy0) > gs.AxisLockRatio * Math.Abs(dx0);
            bool lockY = Math.Abs(dx0) > gs.AxisLockRatio * Math.Abs(dy0);
            // Pass the chain-selection deltas already axis-locked so a locked
            // axis cannot win the scroller pick.
            float pickX = lockX ? 0 : -dx0, pickY = lockY ? 0 : -dy0;
            // A scroller with room claims the gesture; otherwise, unless a
            // container blocks chaining, a bouncing scroller may take it.
            var scroller = FindScroller(t.Hit, pickX, pickY, out bool blocked, physicalX: true);
            if (scroller == null && !blocked) scroller = FindBouncingScroller(t.Hit, pickX, pickY);
            // No scroller takes the touch, so tracking stops and the touch stays with widgets.
            if (scroller == null) { _touch = null; return false; }
            t.Controller = scroller;
            t.LockX = lockX;
            t.LockY = lockY;
            t.Physics = scroller.Physics ?? _p.TouchScrollPhysics ?? _p.DefaultScrollPhysics;
            // Last is reset to the commit point, so the slop distance is not applied as scroll.
            t.Last = raw.Position;
            // Any running animation is stopped before the drag takes over.
            scroller.Stop();
            scroller._dragging = true;
            Activate(scroller);
            // Cancel other pointer handling of this touch now that it scrolls.
            _root?.Input.CancelPointerForScroll(in raw);
            return true;
        }
        var c = t.Controller;
        if (c._element is not { IsAttached: true }) { _touch = null; return true; }
        // Content follows the finger; a locked axis takes no distance.
        float dx = t.LockX ? 0f : t.Last.X - raw.Position.X;
        float dy = t.LockY ? 0f : t.Last.Y - raw.Position.Y;
        // Right-to-left drag mirror (implementations/02-css-layout-spec.md
        // §16.8): flip the horizontal delta once here.
        if (c._rtl) dx = -dx;
        t.Last = raw.Position;
        var physics = t.Physics!;
        // Nested pre-scroll consumption (implementations/03-popup-semantics-spec.md
        // §16.5): the connection claims distance before the child applies it.
        var dragDelta = new Vector2(dx, dy);
        if (c.NestedConnection != null)
        {
            var previewConsumed = PreScroll(c, dragDelta, ScrollSource.Touch);
            dx -= previewConsumed.X; dy -= previewConsumed.Y;
        }
        double appliedX = AxisDrag(c, 0, dx, physics);
        double appliedY = AxisDrag(c, 1, dy, physics);
        c.SetOffset(c._x + appliedX, c._y + appliedY);
        if (c.NestedConnection != null)
            PostScroll(c, new Vector2((float)appliedX, (float)appliedY), dragDelta, ScrollSource.Touch);
        return true;
    }

    private ScrollController? FindBouncingScroller(Element? start, float dx, float dy)
    {
        // The first ancestor with overflow on the dominant axis decides. It wins only with bounce
        // physics and chaining allowed; otherwise the search stops with no scroller.
        int axis = Math.Abs(dx) > Math.Abs(dy) ? 0 : 1;
        for (Element? e = start; e != null; e = e.Parent)
        {
            if ((RenderPipeline.ScrollAxes(e) & (axis == 0 ? 1 : 2)) == 0) continue;
            if (e.Render is not { HasBox: true }) continue;
            var c = e.ScrollController;
            if (!HasOverflow(c, axis)) continue;
            var physics = c.Physics ?? _p.TouchScrollPhysics ?? _p.DefaultScrollPhysics;
            if (physics.Overscroll == OverscrollMode.Bounce && BehaviorFor(c, axis) != OverscrollBehavior.None)
                return c;
            return null;
        }
        return null;
    }

    /// <summary>
    /// One axis of a drag: under bounce overscroll the physics' drag
    /// applies as is; otherwise (clamp mode, or overscroll-behavior none)
    /// the result is clamped so it never moves past the bounds.
    /// </summary>
    private double AxisDrag(ScrollController c, int axis, double delta, ScrollPhysics physics)
    {
        if (delta == 0) return 0;
        // An excluded axis takes no distance and draws no overscroll.
        if ((RenderPipeline.ScrollAxes(c._element) & (axis == 0 ? 0b01 : 0b10)) == 0) return 0;
        var m = c.MetricsFor(axis);
        // Anything other than bounce overscroll with chaining allowed takes this clamped branch.
        // Only the bounce branch below may carry the offset past the bounds.
        if (BehaviorFor(c, axis) == OverscrollBehavior.None
            || physics.Overscroll == OverscrollMode.None
            || physics.Overscroll != OverscrollMode.Bounce)
        {
            double native = physics.ApplyDrag(in m, delta);
            // The clamp window is widened to include the current offset, so a drag that is already
            // overscrolled is never snapped back in one step. It is only kept from going further
            // out. Example: Pixels 10, max 100, native −30 gives max(0, min(100, −20)) = 0, so the
            // return is −10. With Pixels −5 and native −10, the lower bound is −5, so the return
            // is 0.
            double clampedLimit = Math.Max(Math.Min(m.Pixels, 0),
                Math.Min(Math.Max(m.Pixels, m.MaxScrollExtent), m.Pixels + native));
            return clampedLimit - m.Pixels;
        }
        return physics.ApplyDrag(in m, delta);
    }

    /// <summary>Fling, or edge settle when the gesture ends otherwise.</summary>
    private void EndDrag(TouchTrack t, ScrollController c, bool cancelled)
    {
        c._dragging = false;
        if (c._element is not { IsAttached: true }) return;
        // A cancelled touch releases without velocity, so only the edge settle and snap run.
        var v = cancelled ? Vector2.Zero : t.Tracker.GetVelocity();
        var physics = t.Physics ?? _p.DefaultScrollPhysics;
        double now = Now;
        // Content moves against the finger; RTL mirrors the horizontal axis.
        double flingX = c._rtl ? v.X : -v.X;
        double flingY = -v.Y;
        var feltFling = new Vector2((float)flingX, (float)flingY);
        if (c.NestedConnection != null)
        {
            var pre = PreFling(c, feltFling);
            flingX -= pre.X;
            flingY -= pre.Y;
        }
        Simulation? sx = null;
        if (!t.LockX)
        {
            var mx = c.MetricsFor(0);
            sx = physics.CreateFling(in mx, flingX);
        }
        Simulation? sy = null;
        if (!t.LockY)
        {
            var my = c.MetricsFor(1);
            sy = physics.CreateFling(in my, flingY);
        }

        // A fling stops at the first mandatory snap point in its direction.
        if (sx != null && ScrollSnap.Enabled(c, 0, out _))
        {
            ScrollSnap.Collect(c, 0, _p, _snapPoints);
            if (ScrollSnap.FirstAlwaysStop(_snapPoints, c._x, flingX) is { } tx)
                sx = new SnapStopSimulation(sx, tx, flingX > 0);
        }
        if (sy != null && ScrollSnap.Enabled(c, 1, out _))
        {
            ScrollSnap.Collect(c, 1, _p, _snapPoints);
            if (ScrollSnap.FirstAlwaysStop(_snapPoints, c._y, flingY) is { } ty)
                sy = new SnapStopSimulation(sy, ty, flingY > 0);
        }

        // overscroll-behavior none: the fling is pinned to the metric range.
        if (BehaviorFor(c, 0) == OverscrollBehavior.None && sx != null)
            sx = new ClampedSimulation(sx, 0, c.MaxOffsetX);
        if (BehaviorFor(c, 1) == OverscrollBehavior.None && sy != null)
            sy = new ClampedSimulation(sy, 0, c.MaxOffsetY);

        c._simX = sx;
        c._simY = sy;
        c._simStartX = c._simStartY = now;
        c._animationIsFling = sx != null || sy != null;
        if (c.NestedConnection != null)
        {
            // Post-fling reports zero on any axis that got no simulation.
            var stream = new Vector2(sx == null ? 0f : (float)flingX,
                                     sy == null ? 0f : (float)flingY);
            PostFling(c, stream, feltFling);
        }
        // This catches an overscroll held at release with no fling to bring it back.
        if (!c._animationIsFling
            && (c._x < 0 || c._y < 0 || c._x > c.MaxOffsetX || c._y > c.MaxOffsetY))
        {
            // No fling, but the held offset is still beyond scrollable range
            // (a held overscroll released without velocity). Settle it now, or
            // nothing animates it back.
            c.SetOffset(c.Clamp(c._x, 0), c.Clamp(c._y, 1));
        }
        Activate(c);
        if (!c._animationIsFling)
        {
            // Nothing animates, so resettle now instead of waiting for a
            // frame that never comes.
            c._snapEligible = false;
            MaybeStartSnap(c);
        }
        else
            c._snapEligible = true;
    }

    /// <summary>
    /// Handles a press on a scrollbar, either a thumb drag or track paging. It returns true when
    /// the press is consumed.
    /// </summary>
    private bool TryScrollbarDown(in RawPointerEvent raw, Element? hit)
    {
        var sb = _p.HitTestScrollbar(raw.Position);
        if (sb.Controller == null
            && _p.EffectiveScrollbarStyle == JalleDor.Platform.ScrollbarStyle.Overlay)
        {
            // No thumb under the pointer, but an overlay container under the
            // pointer may own the edge track (innermost wins, then climbing).
            for (Element? e = hit; e != null; e = e.Parent)
            {
                var ctl = e._scroll;
                if (ctl == null || !ctl._hasMetrics || RenderPipeline.ScrollAxes(e) == 0) continue;
                var trackGeo = _p.ScrollbarGeometryFor(e);
                if (!trackGeo.TrackY.IsEmpty && trackGeo.TrackY.Contains(raw.Position))
                { sb = new ScrollbarHit(ctl, 1, in trackGeo); break; }
                if (!trackGeo.TrackX.IsEmpty && trackGeo.TrackX.Contains(raw.Position))
                { sb = new ScrollbarHit(ctl, 0, in trackGeo); break; }
            }
        }
        ScrollController? c = sb.Controller;
        if (c == null) return false;

        var geo = sb.Geometry;
        int axis = sb.Axis;
        var thumb = axis == 0 ? geo.ThumbX : geo.ThumbY;
        float p = axis == 0 ? raw.Position.X : raw.Position.Y;
        float tlo = axis == 0 ? thumb.Left : thumb.Top;
        float thi = axis == 0 ? thumb.Right : thumb.Bottom;

        // A thumb press must land on a visible thumb in the half-open range [start, end); anything
        // else on the track pages.
        if (thumb.Width > 0 && thumb.Height > 0 && p >= tlo && p < thi)
        {
            // Drag the thumb.
            c.Stop();
            _thumbDrag = c;
            _thumbPointer = raw.PointerId;
            _thumbAxis = axis;
            _thumbStartPointer = p;
            _thumbStartOffset = axis == 0 ? c._x : c._y;
            // The pressed value is the axis plus one, so 0 means not pressed.
            c._scrollbarPressed = axis + 1;
            c._lastActivity = Now;
            _p.InvalidateScrollbars(c);
            Activate(c);
        }
        else
        {
            // Track click: page toward the pointer.
            double page = PageSize(axis == 0 ? c._viewportW : c._viewportH);
            // Paging goes toward the pointer: before the thumb pages back, at or after it pages
            // forward.
            float dir = p < tlo ? -1 : 1;
            // Horizontal track directions are felt-physical; mirrored paging
            // negates onto logical travel (implementations/02-css-layout-spec.md
            // §16.8).
            if (axis == 0 && c._rtl) dir = -dir;
            if (axis == 0) ScrollBy(c, dir * page, 0, smooth: true, durationMs: 200, source: ScrollSource.Scrollbar);
            else ScrollBy(c, 0, dir * page, smooth: true, durationMs: 200, source: ScrollSource.Scrollbar);
        }
        return true;
    }

    private void DragThumb(ScrollController c, Point position)
    {
        var el = c._element;
        if (el == null || !el.IsAttached) { EndThumbDrag(); return; }
        var g = _p.ScrollbarGeometryFor(el);
        var track = _thumbAxis == 0 ? g.TrackX : g.TrackY;
        var thumb = _thumbAxis == 0 ? g.ThumbX : g.ThumbY;
        float trackLen = _thumbAxis == 0 ? track.Width : track.Height;
        float thumbLen = _thumbAxis == 0 ? thumb.Width : thumb.Height;
        double max = _thumbAxis == 0 ? c.MaxOffsetX : c.MaxOffsetY;
        double range = trackLen - thumbLen;
        // With no free track or no scroll range the move is ignored, which also avoids a division
        // by zero.
        if (range <= 0 || max <= 0) return;

        float p = _thumbAxis == 0 ? position.X : position.Y;
        // A non-finite coordinate is ignored, so it never reaches the offset.
        if (float.IsNaN(p) || float.IsInfinity(p)) return; // ADV-39: not a drag during all-NaN probes
        // Pointer travel maps linearly onto offset: the free track length (track minus thumb)
        // spans the whole scroll range. Example: track 200, thumb 50, max 600, so a 15 DIP move is
        // 15 × 600 / 150 = 60. The delta is measured from the press point rather than accumulated,
        // so rounding never drifts.
        double delta = (p - _thumbStartPointer) * max / range;
        // Horizontal thumb deltas are felt-physical; mirrored content moves
        // with the opposite logical delta
        // (implementations/02-css-layout-spec.md §16.8).
        double target = _thumbAxis == 0 && c._rtl
            ? _thumbStartOffset - delta
            : _thumbStartOffset + delta;
        if (_thumbAxis == 0) c.SetOffset(c.Clamp(target, 0), c._y);
        else c.SetOffset(c._x, c.Clamp(target, 1));
        c._lastActivity = Now;
    }

    private void EndThumbDrag()
    {
        var c = _thumbDrag;
        _thumbDrag = null;
        if (c == null) return;
        c._scrollbarPressed = 0;
        c._lastActivity = Now;
        _p.InvalidateScrollbars(c);
        Activate(c);
    }

    /// <summary>
    /// Moves scrollbar hover to the bar or overlay track under the pointer. The hover value is the
    /// axis plus one, and a NaN position clears it.
    /// </summary>
    private void UpdateHover(Point position, Element? hit)
    {
        ScrollController? h = null;
        int hover = 0;
        bool transient = _p.EffectiveScrollbarStyle == JalleDor.Platform.ScrollbarStyle.Overlay;
        if (!float.IsNaN(position.X))
        {
            var sb = _p.HitTestScrollbar(position);
            if (sb.Controller != null)
            {
                h = sb.Controller;
                hover = sb.Axis + 1;
            }
            else if (transient)
            {
                // Hover the whole edge track of an overlay container under
                // the pointer (innermost axis wins, then climbing).
                for (Element? e = hit; e != null; e = e.Parent)
                {
                    var c = e._scroll;
                    if (c == null || RenderPipeline.ScrollAxes(e) == 0) continue;
                    var geo = _p.ScrollbarGeometryFor(e);
                    // The vertical track is tested before the horizontal one where the two
                    // overlap.
                    if (geo.TrackY.Contains(position)) { h = c; hover = 2; break; }
                    if (geo.TrackX.Contains(position)) { h = c; hover = 1; break; }
                }
            }
        }
        // Clear stale hover before latching the successor.
        var old = _hovered;
        // The previous hovered controller is cleared when the target or axis changes. Its activity
        // time is refreshed, so its bar holds before fading.
        if (old != null && (!ReferenceEquals(old, h) || old._scrollbarHover != hover))
        {
            old._scrollbarHover = 0;
            old._lastActivity = Now;
            _p.InvalidateScrollbars(old);
            Activate(old);
        }
        _hovered = h;
        if (h != null && h._scrollbarHover != hover)
        {
            h._scrollbarHover = hover;
            h._lastActivity = Now;
            _p.InvalidateScrollbars(h);
            Activate(h);
        }
    }

    /// <summary>Drops per-pointer scroll tracking, the wheel latch, hover
    /// and the pointer scope that refer into a subtree about to be removed
    /// from the tree, so no stale drag or latch outlives it.</summary>
    internal void OnSubtreeRemoved(Element removed)
    {
        var t = _touch;
        // A touch is dropped if its press point falls in the removed subtree.
        if (t?.Hit is { } h && removed.IsInclusiveAncestorOf(h))
            _touch = null;
        var tt = _thumbDrag;
        if (tt?._element is { } e && removed.IsInclusiveAncestorOf(e))
            _thumbDrag = null;
        // Latch cleanup on container removal (§15.3).
        var la = _latched;
        if (la?._element is { } le && removed.IsInclusiveAncestorOf(le))
            ClearLatch();
        var ho = _hovered;
        if (ho?._element is { } he && removed.IsInclusiveAncestorOf(he))
            _hovered = null;
        var sc = _lastPointerScope;
        if (sc != null && removed.IsInclusiveAncestorOf(sc))
            _lastPointerScope = null;
    }
}
