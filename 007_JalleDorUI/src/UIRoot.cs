/*
 * Holds the root element, the root fiber, the reconciler and the focus, input, selection,
 * drag-drop and overlay services, and runs each frame. Mount, Unmount, ScheduleRebuild,
 * ScheduleBinding and RequestAfterLayout queue work and raise FrameRequested; the host then calls
 * RunFrame. RunFrame reconciles a pending root, rebuilds dirty components shallowest first,
 * re-evaluates bindings, runs mount callbacks and effects, puts components dirtied twice in one
 * frame back in the queue, then runs the pipeline, layout-completed work and post-frame actions.
 * Errors go to error boundaries or UnhandledError; otherwise they are collected and rethrown after
 * the frame or outermost dispatch. Component stylesheets are shared by text through reference
 * counts.
 */
using System.Runtime.ExceptionServices;
using JalleDor.Threading;
using JalleDor.UI.Accessibility;
using JalleDor.UI.HotReload;

namespace JalleDor.UI;

/// <summary>
/// UI 子树的根：持有 Element 根元素、Fiber 树与帧执行管线。
/// 缺少 FramePipeline 时为无头模式，可用于单元测试。
/// </summary>
public sealed class UIRoot
{
    /// <summary>
    /// Consecutive frames that may end with deferred components before FinishDeferred gives up on
    /// them. The counter resets whenever a frame ends with nothing deferred, so the 50th frame in a
    /// row with deferred work stops those rebuilds.
    /// </summary>
    public const int MaxReentrantFrames = 50;

    /// <summary>
    /// When non-null, every public entry point that calls VerifyAccess must run on this
    /// dispatcher's thread.
    /// </summary>
    private readonly IDispatcher? _dispatcher;
    private readonly Fiber _rootFiber;
    private readonly Reconciler _reconciler;

    /// <summary>
    /// Mount and Unmount write the pending root and set _rootDirty; RunFrame consumes both at its
    /// start.
    /// </summary>
    private Node? _pendingRoot;
    private bool _rootDirty;
    /// <summary>
    /// _inFrame covers the build/commit part of RunFrame and _inPipeline covers the pipeline and
    /// the fallback LayoutCompleted raise; while either is set, RequestFrame does nothing and
    /// RunFrame throws.
    /// </summary>
    private bool _inFrame;
    private bool _inPipeline;
    /// <summary>
    /// Set once FrameRequested has been raised and cleared at the start of RunFrame, so each frame
    /// is requested at most once.
    /// </summary>
    private bool _frameRequested;
    private int _reentrantFrames;
    /// <summary>
    /// Nesting depth of BeginDispatch/EndDispatch; collected errors are not thrown while it is
    /// above zero.
    /// </summary>
    private int _dispatchDepth;

    /// <summary>
    /// Orders shallower components first and breaks ties by enqueue stamp, which keeps the order
    /// deterministic even though List.Sort is unstable. Example: a (depth 2, seq 7) and b (depth 2,
    /// seq 3) sort as b, a; any depth-1 component goes before both.
    /// </summary>
    private static readonly Comparison<Component> s_byDepth = (a, b) =>
    {
        if (a._depth != b._depth) return a._depth.CompareTo(b._depth);
        return a._queueSeq.CompareTo(b._queueSeq);
    };
    /// <summary>
    /// ProcessDirty copies this list into _dirtySpare and clears it before rebuilding, so rebuilds
    /// can schedule new components without changing the list being iterated. The binding pair works
    /// the same way.
    /// </summary>
    private readonly List<Component> _dirty = new();
    private readonly List<Component> _dirtySpare = new();
    private readonly List<ElementBindingObserver> _dirtyBindings = new();
    private readonly List<ElementBindingObserver> _dirtyBindingsSpare = new();
    /// <summary>
    /// Components dirtied again after they were already built this frame; FinishDeferred moves them
    /// back to _dirty for the next frame.
    /// </summary>
    private readonly List<Component> _deferred = new();
    /// <summary>
    /// Components waiting for their mount callback and pending effects, drained by Commit.
    /// </summary>
    private readonly List<Component> _commit = new();
    /// <summary>
    /// Increases on every new enqueue in ScheduleRebuild and feeds the tie-break in s_byDepth.
    /// </summary>
    private long _queueSeq;
    internal bool TrackInvalidation;
    internal int PositiveTabIndexCount;
    private UIClock? _clock;
    /// <summary>
    /// Separates "never read or set" from "explicitly set to null", so the lazy system clock is
    /// created at most once.
    /// </summary>
    private bool _clockSet;
    private ImageCache? _images;
    private AccessibilityTree? _accessibility;
    private List<NativeViewHostElement>? _nativeViewHosts;
    private List<GpuViewportElement>? _gpuViewports;
    /// <summary>
    /// Viewports whose surface changed without a props or layout change;
    /// ConsumeGpuSurfacePresentDirty turns them into one damage rectangle.
    /// </summary>
    private List<GpuViewportElement>? _dirtyGpuSurfacePresent;
    /// <summary>
    /// Each of these list pairs is swapped before running, so callbacks that enqueue more work add
    /// to the other list and not to the one being iterated.
    /// </summary>
    private List<Action>? _postFrame;
    private List<Action>? _postFrameSpare;
    private List<Action> _afterLayout = new();
    private List<Action> _afterLayoutSpare = new();
    /// <summary>
    /// Registration stacks; the newest entry decides in IsScrollLocked, and IsPointerBlocked uses
    /// the newest entry whose subtree is still attached here.
    /// </summary>
    private readonly List<RootRegistration> _scrollLocks = new();
    private readonly List<RootRegistration> _pointerBlocks = new();
    /// <summary>
    /// Upper bound on the mount/effect/extra-build cycles one Commit call may run.
    /// </summary>
    private const int MaxCommitRounds = 1000;

    /// <summary>
    /// Services are created after RootElement is linked back to this root, so they can reach it
    /// from their constructors.
    /// </summary>
    public UIRoot(IDispatcher? dispatcher = null)
    {
        _dispatcher = dispatcher;
        // Installed as the reactive thread dispatcher only when the root is built on the
        // dispatcher's own thread.
        if (dispatcher is not null && dispatcher.CheckAccess())
            Reactive.CurrentThreadDispatcher = dispatcher;
        RootElement = new Element("root");
        RootElement._root = this;
        _rootFiber = new Fiber { Kind = FiberKind.Root, Element = RootElement };
        _reconciler = new Reconciler(this);
        FocusManager = new FocusManager(this);
        Input = new InputManager(this);
        Selection = new TextSelection(this);
        DragDrop = new DragDropManager(this);
        Overlay = new OverlayRoot(this);
        // Hot reload later calls InvalidateForHotReload on roots attached here.
        if (HotReloadFeature.IsEnabled)
            HotReloadManager.Attach(this);
    }

    internal IDispatcher? Dispatcher => _dispatcher;

    /// <summary>挂载此视图的宿主；无头单测中为 <c>null</c>。</summary>
    public UIHost? Host { get; internal set; }

    /// <summary>
    /// 无头单测用：当前窗口内容的截图。挂载到 <see cref="UIHost"/> 时由宿主提供。
    /// </summary>
    public Func<float?, JalleDor.Graphics.Bitmap?>? SnapshotProvider { get; set; }

    /// <summary>单元件截图的无头钩子；仅在没有 <see cref="Host"/> 时使用。</summary>
    public Func<Element, float?, JalleDor.Graphics.Bitmap?>? ElementSnapshotProvider { get; set; }

    /// <summary>子树合成截图的无头钩子（NE6.1）；仅在没有 <see cref="Host"/> 时使用。</summary>
    public Func<Element, float?, Color?, IReadOnlySet<Element>?, JalleDor.Graphics.Bitmap?>? SubtreeSnapshotProvider { get; set; }

    /// <summary>截取当前完整内容；挂载到 <see cref="UIHost"/> 时委托给宿主。</summary>
    public JalleDor.Graphics.Bitmap? CaptureSnapshot(float? scale = null)
    {
        // A mounted host takes precedence; headless, the hook is used, and the result is null when
        // no hook is set.
        var host = Host;
        if (host is null) return SnapshotProvider?.Invoke(scale);
        return host.CaptureSnapshot(scale);
    }

    /// <summary>截取单个元素；挂载到宿主时委托给宿主。</summary>
    public JalleDor.Graphics.Bitmap? CaptureElementSnapshot(Element element, float? scale = null)
    {
        // A null element returns null rather than throwing, for both the host path and the
        // headless hook.
        if (element is null) return null;
        var host = Host;
        return host is not null ? host.CaptureElementSnapshot(element, scale)
            : ElementSnapshotProvider?.Invoke(element, scale);
    }

    /// <summary>截取子树合成图；挂载到宿主时委托给宿主（NE6.1）。</summary>
    public JalleDor.Graphics.Bitmap? CaptureSubtreeSnapshot(
        Element element, float? scale = null, Color? clear = null,
        IReadOnlySet<Element>? exclude = null)
    {
        if (element is null) return null;
        var host = Host;
        return host is not null ? host.CaptureSubtreeSnapshot(element, scale, clear, exclude)
            : SubtreeSnapshotProvider?.Invoke(element, scale, clear, exclude);
    }

    /// <summary>GPU 互操作能力契约（由渲染管线在连接 GPU 设备时赋值，浏览器模式为 null）。</summary>
    public JalleDor.Graphics.Interop.GpuInteropFeature? GpuInterop { get; internal set; }

    /// <summary>当前全部活动的原生视图宿主（在布局阶段登记）。</summary>
    internal IReadOnlyList<NativeViewHostElement>? NativeViewHostsOrNull => _nativeViewHosts;

    /// <summary>每个元素至多登记一次。</summary>
    internal void RegisterNativeViewHost(NativeViewHostElement host)
    {
        // The list is created on first registration, and Contains keeps duplicates out, so a host
        // registered twice is removed by a single Unregister.
        var list = _nativeViewHosts ??= new List<NativeViewHostElement>();
        if (!list.Contains(host)) list.Add(host);
    }

    /// <summary>元素被移除/失活时从活动列表中摘除它。</summary>
    internal void UnregisterNativeViewHost(NativeViewHostElement host)
        => _nativeViewHosts?.Remove(host);

    /// <summary>
    /// Null until the first viewport registers.
    /// </summary>
    internal IReadOnlyList<GpuViewportElement>? GpuViewportsOrNull => _gpuViewports;

    internal void RegisterGpuViewport(GpuViewportElement viewport)
    {
        // Same rules as the native view host list: created lazily, each viewport at most once.
        var list = _gpuViewports ??= new List<GpuViewportElement>();
        if (!list.Contains(viewport)) list.Add(viewport);
    }

    internal void UnregisterGpuViewport(GpuViewportElement viewport)
    {
        // Also drops a pending present, so the next damage union never includes a viewport that is
        // gone.
        _gpuViewports?.Remove(viewport);
        _dirtyGpuSurfacePresent?.Remove(viewport);
    }

    /// 表面内更新不必重演 props/layout；仅把它的视口矩形记为待呈现，避免把相邻叠加层也带进本帧。
    internal void MarkGpuSurfacePresentDirty(GpuViewportElement viewport)
    {
        // Usually only one or two viewports are dirty at once, so the list starts small; the loop
        // compares by reference to skip duplicates.
        var list = _dirtyGpuSurfacePresent ??= new List<GpuViewportElement>(2);
        for (var i = 0; i < list.Count; i++) if (ReferenceEquals(list[i], viewport)) return;
        list.Add(viewport);
    }

    /// <summary>
    /// Unions the transformed bounds of all queued viewports, skips zero-area ones and empties the
    /// queue. It returns true whenever the queue held entries, even if every rect was empty (damage
    /// is then a default Rect). Example in LTRB: [0,0,10,10] and [5,8,30,12] give [0,0,30,12].
    /// </summary>
    internal bool ConsumeGpuSurfacePresentDirty(RenderPipeline pipeline, out Rect damage)
    {
        var list = _dirtyGpuSurfacePresent;
        if (list is null || list.Count == 0) { damage = default; return false; }
        var any = false;
        var bounds = new Rect();
        for (var i = 0; i < list.Count; i++)
        {
            var rect = pipeline.GetTransformedBounds(list[i]);
            if (rect.Width <= 0 || rect.Height <= 0) continue;
            if (!any) { bounds = rect; any = true; continue; }
            var left = MathF.Min(bounds.Left, rect.Left);
            var top = MathF.Min(bounds.Top, rect.Top);
            var right = MathF.Max(bounds.Right, rect.Right);
            var bottom = MathF.Max(bounds.Bottom, rect.Bottom);
            bounds = Rect.FromLTRB(left, top, right, bottom);
        }
        list.Clear();
        damage = bounds;
        return true;
    }

    /// 任一已登记的 GPU 视口需要下一次 tick 时为 true。
    internal bool HasPendingGpuViewportFrames
    {
        get
        {
            // Any single viewport reporting NeedsTick is enough; an empty or missing list means no
            // tick is needed.
            var list = _gpuViewports;
            if (list is null || list.Count == 0) return false;
            for (var i = 0; i < list.Count; i++) if (list[i].NeedsTick) return true;
            return false;
        }
    }

    /// <summary>惰性：首次访问<b>且无显式赋值</b>才创建系统时钟（需要 Dispatcher）。</summary>
    public UIClock? Clock
    {
        get
        {
            // The first read without a prior set creates the system clock only when a dispatcher
            // exists; headless roots then keep returning null because _clockSet stays true.
            if (!_clockSet)
            {
                _clockSet = true;
                if (_dispatcher is not null) _clock = UIClock.CreateSystem(_dispatcher);
            }
            return _clock;
        }
        // Assigning null also counts as set, which turns off lazy creation for good.
        set { _clockSet = true; _clock = value; }
    }

    /// <summary>图像管线缓存（惰性创建）。</summary>
    public ImageCache Images => _images ??= new ImageCache(this);

    /// <summary>
    /// Lets internal callers check for the cache without creating it.
    /// </summary>
    internal ImageCache? ImagesOrNull => _images;

    public Element RootElement { get; }
    public FocusManager FocusManager { get; }
    public InputManager Input { get; }
    public TextSelection Selection { get; }
    internal DragDropManager DragDrop { get; }

    internal JalleDor.Platform.PlatformSettings? PlatformSettings { get; set; }

    /// <summary>宿主是否把主要指针报告为粗粒度设备（触屏等）。无头管线没有设备能力，取 false。</summary>
    public bool HasCoarsePrimaryPointer
        => Pipeline is RenderPipeline r && r.PrimaryPointerCapability == JalleDor.Platform.PointerCapability.Coarse;

    /// <summary>浮层根。</summary>
    public OverlayRoot Overlay { get; }

    /// <summary>树形无障碍视图，按需惰性创建。</summary>
    public AccessibilityTree Accessibility => _accessibility ??= new AccessibilityTree(this);

    /// <summary>无头模式返回 default。</summary>
    public Size ViewportSize => Pipeline is RenderPipeline r ? r.Viewport : default;
    /// <summary>
    /// Null means headless: RunFrame still builds and commits but skips measure, arrange and paint,
    /// and element dirt does not request frames.
    /// </summary>
    public FramePipeline? Pipeline { get; set; }
    /// <summary>
    /// Only a RenderPipeline has a text engine; other pipelines and headless roots return null.
    /// </summary>
    public JalleDor.Text.TextEngine? TextEngine => (Pipeline as RenderPipeline)?.TextEngine;

    /// <summary>无头单测取 null，组件里当普通指针值保存。</summary>
    public JalleDor.Platform.Launcher? Launcher => Host?.Window.Launcher;

    /// <summary>系统文件访问供应商；无头单测取 <c>null</c>，应用组件里调用前判空。</summary>
    public JalleDor.Platform.StorageProvider? StorageProvider => Host?.Window.StorageProvider;

    /// <summary>自启动以来执行过的帧数。测试用它区分"读取缓存"与"真正重算"。</summary>
    public long FrameNumber { get; private set; }

    /// <summary>
    /// Replaced from the pending root at the start of the next RunFrame, so it is null after
    /// Unmount.
    /// </summary>
    public Node? RootNode { get; private set; }

    /// <summary>是否还有待执行的工作需要下一帧。</summary>
    public bool NeedsFrame
        => _rootDirty || _dirty.Count > 0 || _dirtyBindings.Count > 0 || HasPendingAfterLayout
           || (Pipeline != null && ((byte)RootElement.DirtyFlags != 0 || (byte)RootElement.DescendantDirtyFlags != 0
                                    || (Pipeline is RenderPipeline r && r.NeedsAnimationFrame)));

    /// <summary>需要下一帧时触发（例如 setState 之后）。宿主泵据此调度。</summary>
    public event Action<UIRoot>? FrameRequested;

    /// <summary>所有分阶段诊断都会到达这里。</summary>
    public event Action<UIDiagnostic>? Diagnostic;

    /// <summary>调度一个布局后动作：在 LayoutCompleted 订阅者之前运行，并请求一帧。</summary>
    public void RequestAfterLayout(Action callback)
    {
        // Null is rejected here rather than failing later when the queue runs.
        if (callback is null) throw new ArgumentNullException(nameof(callback));
        // During a frame, RequestFrame is suppressed, but the action still runs in this frame's
        // layout-completed step if that step has not happened yet; otherwise NeedsFrame reports it
        // through HasPendingAfterLayout at frame end.
        _afterLayout.Add(callback);
        RequestFrame();
    }

    /// <summary>
    /// RunFrame raises LayoutCompleted itself when the pipeline did not and this is true.
    /// </summary>
    internal bool HasLayoutCompletedWork => _layoutCompleted is not null || _afterLayout.Count > 0;

    internal bool HasPendingAfterLayout => _afterLayout.Count > 0;

    /// <summary>
    /// Reset at the start of each RunFrame and set by RaiseLayoutCompleted, so RunFrame can tell
    /// whether the pipeline already raised it.
    /// </summary>
    private bool _layoutCompletedRaised;

    /// <summary>组件级严格模式：仅在收集期间登记布局后反馈重建工作。</summary>
    internal bool TryScheduleLayoutRebuild(Component component)
    {
        // Returns false outside the window opened by RunLayoutCallbacksAndRebuild(true), and for
        // unmounted or unmounting components; a component is listed once.
        if (!_collectLayoutRebuilds || !component._mounted || component._unmounting) return false;
        var list = _layoutRebuilds ??= new();
        if (!list.Contains(component)) list.Add(component);
        return true;
    }

    private List<Component>? _layoutRebuilds;
    private bool _collectLayoutRebuilds;

    /// <summary>组件级严格模式：执行 LayoutCompleted 事件和帧后反馈重建。</summary>
    internal bool RunLayoutCallbacksAndRebuild(bool allowRebuild)
    {
        // Rebuilds can be collected only while layout-completed handlers run; the finally closes
        // the window even if raising throws.
        _collectLayoutRebuilds = allowRebuild;
        try { RaiseLayoutCompleted(); }
        finally { _collectLayoutRebuilds = false; }
        // False means no handler asked for a rebuild, so the caller can skip any relayout.
        if (_layoutRebuilds is not { Count: > 0 } list) return false;
        // Uses the same order as ProcessDirty: shallower first, then by the last enqueue stamp.
        StableSortByDepth(list);
        try
        {
            // The state is checked again per item because rebuilding an earlier component may have
            // unmounted a later one.
            foreach (var component in list)
                if (component._mounted && !component._unmounting)
                    _reconciler.RebuildStandalone(component);
            // Same post-rebuild steps as RunFrame: mount callbacks and effects, requeue
            // double-built components, then flush focus from removed elements.
            Commit();
            if (_deferred.Count > 0) FinishDeferred();
            FocusManager.FlushRemovedFocus();
        }
        finally { list.Clear(); }
        return true;
    }

    /// <summary>
    /// Raised after layout, before presentation.
    /// </summary>
    public event Action<UIRoot>? LayoutCompleted
    {
        add => _layoutCompleted += value;
        // Removing drops the cached invocation list, so the next raise rebuilds it from the
        // current delegate.
        remove { _layoutCompleted -= value; _layoutCompletedFor = null; _layoutCompletedList = null; }
    }
    private Action<UIRoot>? _layoutCompleted;
    private Action<UIRoot>? _layoutCompletedFor;
    private Delegate[]? _layoutCompletedList;

    /// <summary>
    /// Runs queued after-layout actions first, then every LayoutCompleted subscriber. Each call has
    /// its own try, and a failure goes to ReportError with no source component, so one failing
    /// callback never skips the others.
    /// </summary>
    internal void RaiseLayoutCompleted()
    {
        _layoutCompletedRaised = true;
        // Queued after-layout actions run before LayoutCompleted subscribers on the same frame.
        if (_afterLayout.Count > 0)
        {
            // The lists are swapped before running, so actions queued by these callbacks land in
            // the other list and wait for a later layout pass.
            var run = _afterLayout;
            _afterLayout = _afterLayoutSpare;
            _afterLayoutSpare = run;
            foreach (var action in run)
            {
                try { action(); }
                catch (Exception ex)
                { ReportError(ex, null, ErrorPhase.EventHandler); }
            }
            run.Clear();
        }
        var handler = _layoutCompleted;
        if (handler is null) { _layoutCompletedFor = null; _layoutCompletedList = null; return; }
        // GetInvocationList allocates an array, so it is cached and reused for as long as the
        // combined delegate instance stays the same.
        if (!ReferenceEquals(handler, _layoutCompletedFor))
        {
            _layoutCompletedList = handler.GetInvocationList();
            _layoutCompletedFor = handler;
        }
        foreach (Action<UIRoot> h in _layoutCompletedList!)
        {
            try { h(this); }
            catch (Exception ex)
            {
                ReportError(ex, null, ErrorPhase.EventHandler);
            }
        }
    }

    /// <summary>
    /// Only the first active lock sets the root overflow override to hidden; each registration
    /// carries the callback that clears it again.
    /// </summary>
    public IDisposable LockScroll(Element? allowedSubtree = null)
    {
        VerifyAccess();
        var registration = new RootRegistration(_scrollLocks, allowedSubtree,
            () => RootElement.SetStyleOverride("overflow", null));
        if (_scrollLocks.Count == 0) RootElement.SetStyleOverride("overflow", "hidden");
        _scrollLocks.Add(registration);
        return registration;
    }

    public bool IsScrollLockActive => _scrollLocks.Count > 0;

    /// <summary>
    /// Only the newest lock counts. If it has no allowed subtree, or that subtree is no longer
    /// under this root, nothing is locked. A null target counts as locked; otherwise the target is
    /// locked unless it is within or above the allowed subtree.
    /// </summary>
    internal bool IsScrollLocked(Element? target)
    {
        if (_scrollLocks.Count == 0) return false;
        var allowed = _scrollLocks[^1].Subtree;
        if (allowed is null || allowed.Root != this) return false;
        return target is null || !Overlay.IsWithinOrAbove(target, allowed);
    }

    public IDisposable DisableOutsidePointerEvents(Element allowedSubtree)
    {
        // An allowed subtree is required here, unlike LockScroll, because blocking is always
        // defined relative to one.
        if (allowedSubtree is null) throw new ArgumentNullException(nameof(allowedSubtree));
        VerifyAccess();
        var registration = new RootRegistration(_pointerBlocks, allowedSubtree, null);
        _pointerBlocks.Add(registration);
        return registration;
    }

    public bool IsPointerBlockingActive => _pointerBlocks.Count > 0;

    /// <summary>
    /// Walks from newest to oldest and skips registrations whose subtree has left this root; the
    /// first live one decides. Example: with A (attached) then B (detached), B is skipped and A
    /// decides. A null hit is blocked.
    /// </summary>
    public bool IsPointerBlocked(Element? hit)
    {
        if (_pointerBlocks.Count == 0) return false;
        for (var i = _pointerBlocks.Count - 1; i >= 0; i--)
        {
            var allowed = _pointerBlocks[i].Subtree;
            if (allowed.Root != this) continue;
            return hit is null || !Overlay.IsWithinOrAbove(hit, allowed);
        }
        return false;
    }

    /// <summary>
    /// 把帧跑到稳定：
    /// 重复执行帧，直到没有脏组件、脏绑定或待挂载的根，或达到上限。返回执行的帧数。
    /// 确定性测试与同步 IPC 命令的"等 UI 稳定再继续"都用它。
    /// </summary>
    public int RunUntilIdle(int maxFrames = 100)
    {
        // Unlike NeedsFrame, the loop checks only the root, component and binding queues, so
        // pipeline dirt or a running animation does not keep it going. It returns 0 when already
        // idle and runs no frames when maxFrames is 0 or less.
        var n = 0;
        while ((_rootDirty || _dirty.Count > 0 || _dirtyBindings.Count > 0) && n < maxFrames)
        { RunFrame(); n++; }
        // 到上限后状态仍未稳定（例如出现了转动的动画）：不再继续，保留 NeedsFrame 供调用方发现。
        return n;
    }

    /// <summary>
    /// 执行一帧：先重建脏组件，再走构建 → 布局 → 绘制栈。
    /// 重建只影响其 Fiber 子树，不会扩散到全树。
    /// </summary>
    public void RunFrame()
    {
        // Throws if called from a build, commit, pipeline or layout-completed callback of a frame
        // already running.
        VerifyAccess();
        if (_inFrame || _inPipeline)
            throw new InvalidOperationException("不能在帧执行过程中再次调用 RunFrame。");
        _inFrame = true;
        _frameRequested = false;
        _layoutCompletedRaised = false;
        // Incremented before building so that ProcessDirty can use _builtFrame == FrameNumber to
        // spot a second build in the same frame.
        FrameNumber++;
        try
        {
            if (_rootDirty)
            {
                _rootDirty = false;
                // RootNode is published before reconciliation, so code running inside the
                // reconcile already sees the new root.
                RootNode = _pendingRoot;
                _reconciler.ReconcileChildren(_rootFiber, null, _pendingRoot, null);
            }
            ProcessDirty();
            ProcessDirtyBindings();
            Commit();
            FinishDeferred();
            FocusManager.FlushRemovedFocus();
        }
        finally { _inFrame = false; }

        // 管线执行可能在 Measure/Arrange 阶段安排新的重建（自适应布局），
        // 此时需要再跑一帧。无管线的单元测试里脏态保留到下一次 RunFrame。
        var p = Pipeline;
        // With _inPipeline set, requests made during measure, arrange or paint are suppressed; the
        // NeedsFrame check at the end picks up any rebuilds they scheduled.
        if (p is not null)
        {
            _inPipeline = true;
            try { p.Run(this); }
            finally { _inPipeline = false; }
        }

        // If the pipeline did not raise LayoutCompleted but there is pending layout-completed work,
        // raise it here so that subscribers and after-layout actions still run this frame.
        if (!_layoutCompletedRaised && HasLayoutCompletedWork)
        {
            // Raised under _inPipeline for the same reason as the pipeline run: a nested RunFrame
            // throws and RequestFrame stays quiet.
            _inPipeline = true;
            try { RaiseLayoutCompleted(); }
            finally { _inPipeline = false; }
        }

        // EL5.4：post-frame 动作在本帧结果可见后运行、可重新请求帧。
        FlushPostFrame();

        // Raises directly instead of through RequestFrame, because work left over from this frame
        // must signal even though the frame flags were set while it was queued.
        if (NeedsFrame) RaiseFrameRequested();
        // Rethrows collected errors last, after all frame state is updated, unless a dispatch is
        // still in progress.
        ThrowUnhandled();
    }

    /// <summary>帧结束后（EL5.4）运行的动作。</summary>
    internal void EnqueuePostFrame(Action callback)
        => (_postFrame ??= new()).Add(callback);

    /// <summary>
    /// Actions enqueued while the flush runs go into the fresh list and run at the end of a later
    /// frame.
    /// </summary>
    private void FlushPostFrame()
    {
        var list = _postFrame;
        if (list is null || list.Count == 0) return;
        // 换手存储而非逐项搬运：回调里可 EnqueuePostFrame 排下一帧。
        // 两份列表轮换，稳定态零分配。
        var run = _postFrame;
        _postFrame = _postFrameSpare ?? new();
        _postFrame.Clear();
        _postFrameSpare = run;
        try { foreach (var a in run) a(); }
        finally { run.Clear(); }
    }

    /// <summary>
    /// Repeats because applying a binding can schedule more bindings, up to 10000 rounds. _queued
    /// is cleared before evaluation so a binding can requeue itself, and bindings whose element has
    /// detached or moved to another root are skipped.
    /// </summary>
    private void ProcessDirtyBindings()
    {
        var rounds = 0;
        while (_dirtyBindings.Count > 0)
        {
            if (++rounds > 10000) break;
            _dirtyBindingsSpare.Clear();
            _dirtyBindingsSpare.AddRange(_dirtyBindings);
            _dirtyBindings.Clear();
            for (var i = 0; i < _dirtyBindingsSpare.Count; i++)
            {
                var binding = _dirtyBindingsSpare[i];
                binding._queued = false;
                if (binding.Element.IsAttached && binding.Element.Root == this && ReactiveRuntime.ShouldRun(binding))
                    binding.EvaluateAndApply();
            }
        }
    }

    /// <summary>
    /// Drains _dirty in rounds, because rebuilds may schedule more components, with each round
    /// sorted shallowest first and at most 10000 rounds. Unmounted components are skipped. A
    /// component already built in this frame is deferred unless it may build again.
    /// </summary>
    private void ProcessDirty()
    {
        var rounds = 0;
        while (_dirty.Count > 0)
        {
            if (++rounds > 10000) break;
            _dirtySpare.Clear();
            _dirtySpare.AddRange(_dirty);
            _dirty.Clear();
            StableSortByDepth(_dirtySpare);
            for (var i = 0; i < _dirtySpare.Count; i++)
            {
                var c = _dirtySpare[i];
                c._queued = false;
                if (!c._mounted || c._unmounting) continue;
                // Example: with FrameNumber 12, a component whose _builtFrame is 12 and which is
                // still dirty goes to _deferred. It keeps _queued set, so ScheduleRebuild does not
                // add it to _dirty again this frame.
                if (c._builtFrame == FrameNumber && !c._extraBuildAllowed)
                {
                    // 本帧已构建过：推迟到下一帧，由 FinishDeferred 检测循环重建。
                    if (c._forceRebuild || c._observer._status != CellStatus.Clean)
                    {
                        c._queued = true;
                        _deferred.Add(c);
                    }
                }
                else if (c._forceRebuild || c._extraBuildAllowed || ReactiveRuntime.ShouldRun(c._observer))
                {
                    // Non-forced components rebuild only when the reactive runtime reports that
                    // their observer must run.
                    _reconciler.RebuildStandalone(c);
                }
            }
        }
    }

    private static void StableSortByDepth(List<Component> list)
    {
        // Sorting is skipped for zero or one entry.
        if (list.Count > 1) list.Sort(s_byDepth);
    }

    /// <summary>
    /// Each round runs OnMount once per component, guarded by _mountCalled, and then its pending
    /// effects; the loop bound reads Count, so components added to _commit during the pass run in
    /// the same pass. If effects dirtied any component that may build again, ProcessDirty runs and
    /// the new commits get another round; otherwise Commit returns and other dirty components wait.
    /// </summary>
    private void Commit()
    {
        for (var round = 0; round < MaxCommitRounds; round++)
        {
            for (var i = 0; i < _commit.Count; i++)
            {
                var c = _commit[i];
                if (!c._mounted || c._unmounting) continue;
                if (!c._mountCalled)
                {
                    c._mountCalled = true;
                    // A failing OnMount is reported with the Mount phase and does not stop the
                    // component's effects or the rest of the list.
                    try { c.InvokeOnMount(); }
                    catch (Exception ex) { ReportError(ex, c, ErrorPhase.Mount); }
                }
                c.RunPendingEffects(this);
            }
            _commit.Clear();
            if (_dirty.Count > 0 && HasExtraBuilds()) ProcessDirty();
            else if (_commit.Count == 0) return;
        }
    }

    private bool HasExtraBuilds()
    {
        foreach (var c in _dirty)
            if (c._extraBuildAllowed) return true;
        return false;
    }

    /// <summary>
    /// With nothing deferred, the loop counter resets. Otherwise the deferred components go back to
    /// _dirty, still marked queued, so NeedsFrame asks for another frame. Once the counter reaches
    /// MaxReentrantFrames, each one is cleared of queued and forced state, reported with warning
    /// AW1005 and a Build-phase error, and dropped.
    /// </summary>
    private void FinishDeferred()
    {
        if (_deferred.Count == 0)
        {
            _reentrantFrames = 0;
            return;
        }
        if (++_reentrantFrames >= MaxReentrantFrames)
        {
            _reentrantFrames = 0;
            foreach (var c in _deferred)
            {
                c._queued = false;
                c._forceRebuild = false;
                // Marking the observer clean keeps the reactive runtime from choosing this
                // component again until new state changes dirty it.
                if (c._observer is not null) c._observer._status = CellStatus.Clean;
                var name = c.GetType().Name;
                ReportDiagnostic(new UIDiagnostic("AW1005", DiagnosticSeverity.Warning,
                    $"组件 {name} 连续 {MaxReentrantFrames} 帧在 Build 阶段被再次弄脏（循环重建），已停止重建它。检查 Build() 是否写入了 State。",
                    c));
                ReportError(new InvalidOperationException($"AW1005: 组件 {name} 循环重建。"), c, ErrorPhase.Build);
            }
            _deferred.Clear();
            return;
        }
        foreach (var c in _deferred) _dirty.Add(c);
        _deferred.Clear();
    }

    /// <summary>
    /// No dedupe here; Commit checks _mountCalled, so a repeated entry gets its mount callback only
    /// once.
    /// </summary>
    internal void EnqueueCommit(Component c) => _commit.Add(c);

    /// <summary>
    /// Unmounted or unmounting components are ignored. The sequence stamp is taken only on the
    /// first enqueue, so repeated calls keep the earlier position among components at the same
    /// depth, but each call still requests a frame.
    /// </summary>
    internal void ScheduleRebuild(Component c)
    {
        if (!c._mounted || c._unmounting) return;
        if (!c._queued)
        {
            c._queued = true;
            c._queueSeq = ++_queueSeq;
            _dirty.Add(c);
        }
        RequestFrame();
    }

    internal void ScheduleBinding(ElementBindingObserver b)
    {
        // Bindings on detached elements or elements of another root are never queued.
        if (!b.Element.IsAttached || b.Element.Root != this) return;
        if (!b._queued)
        {
            b._queued = true;
            _dirtyBindings.Add(b);
        }
        RequestFrame();
    }

    internal void RequestFrame()
    {
        // Suppressed inside a frame, where the final NeedsFrame check covers it, and after one
        // request until RunFrame clears _frameRequested.
        if (_inFrame || _inPipeline || _frameRequested) return;
        RaiseFrameRequested();
    }

    private void RaiseFrameRequested()
    {
        _frameRequested = true;
        FrameRequested?.Invoke(this);
    }

    internal void OnElementDirty()
    {
        // Headless roots ignore element dirt; only component and binding work requests frames
        // there.
        if (Pipeline is not null) RequestFrame();
    }

    /// <summary>未被错误边界捕获的异常；未订阅时在帧或派发结束后重新抛出。</summary>
    public event Action<UIError>? UnhandledError;

    #region 调度

    /// <summary>挂载一个根元素；root 不能为 null，卸载用 <see cref="Unmount"/>。</summary>
    public void Mount(Node root)
    {
        VerifyAccess();
        // Mounting runs a frame right away, so the tree exists when Mount returns.
        _pendingRoot = root ?? throw new ArgumentNullException(nameof(root));
        _rootDirty = true;
        RunFrame();
    }

    /// <summary>卸载根元素，保留 Fiber 主干以便之后重新挂载。</summary>
    public void Unmount()
    {
        VerifyAccess();
        // A null pending root makes the next reconcile remove the root fiber's children while the
        // root fiber itself stays.
        _pendingRoot = null;
        _rootDirty = true;
        RunFrame();
    }

    /// <summary>
    /// 开发期热重载入口：重新读取受影响组件的样式表并强制重建这些组件。
    /// </summary>
    internal void InvalidateForHotReload(Type[]? updatedTypes)
    {
        // A change counts as a style change when any updated type is a Component subtype. A null
        // or empty list is a full reload: every registered sheet is released and re-read. After
        // style handling, a matching set of components is forced to rebuild; when no component
        // types changed, every mounted component is rebuilt. Example: updating only a
        // non-component helper type rebuilds the whole tree.
        VerifyAccess();
        var styleSheetsChanged = false;
        if (updatedTypes is not null)
            for (var i = 0; i < updatedTypes.Length; i++)
                if (typeof(Component).IsAssignableFrom(updatedTypes[i]))
                { styleSheetsChanged = true; break; }
        // No type list means a full reload. The registered sheets are forgotten so later mounts
        // re-read styles, and every mounted component type refreshes its styles.
        if (updatedTypes is null || updatedTypes.Length == 0)
        {
            _styledTypes.Clear();
            // The keys are copied first because SetComponentStyle removes entries from the
            // dictionary being enumerated.
            foreach (var registered in new List<ComponentStyleKey>(_componentStyleTexts.Keys))
                SetComponentStyle(registered.Type, null, registered.IsGlobal);
            RefreshComponentStylesRecursive(_rootFiber, null, new HashSet<Type>());
        }
        else if (styleSheetsChanged)
        {
            // Forgetting these types lets the next RegisterComponentStyles for them read their
            // styles again.
            foreach (var registered in new List<Type>(_styledTypes))
                if (IsUpdatedComponentType(registered, updatedTypes))
                    _styledTypes.Remove(registered);
            RefreshComponentStylesRecursive(_rootFiber, updatedTypes, new HashSet<Type>());
        }
        InvalidateComponentsRecursive(_rootFiber, styleSheetsChanged ? updatedTypes : null);
        // Style and layout are marked dirty from the root, and a render pipeline drops its cached
        // state, so the next frame restyles everything.
        RootElement.MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Layout);
        if (Pipeline is RenderPipeline render) render.InvalidateAll();
        RequestFrame();
    }

    /// <summary>
    /// Refreshes styles once per mounted component type, walking the fiber tree depth first; the
    /// refreshed set stops several instances of one type from re-reading.
    /// </summary>
    private void RefreshComponentStylesRecursive(
        Fiber fiber, Type[]? updatedTypes, HashSet<Type> refreshed)
    {
        if (fiber.Kind == FiberKind.Component && fiber.Component is { } component
            && component._mounted && !component._unmounting)
        {
            var type = component.GetType();
            if ((updatedTypes is null || IsUpdatedComponentType(type, updatedTypes))
                && refreshed.Add(type))
                RefreshComponentStyles(component);
        }
        var children = fiber.Children;
        if (children is not null)
            for (var i = 0; i < children.Count; i++)
                RefreshComponentStylesRecursive(children[i], updatedTypes, refreshed);
    }

    /// <summary>
    /// Subclasses match too: if Base was updated and a component is Derived : Base, this returns
    /// true.
    /// </summary>
    private static bool IsUpdatedComponentType(Type type, Type[] updatedTypes)
    {
        for (var i = 0; i < updatedTypes.Length; i++)
            if (updatedTypes[i].IsAssignableFrom(type)) return true;
        return false;
    }

    /// <summary>
    /// Only mounted, not-unmounting components that match are forced; the walk goes on into
    /// children either way.
    /// </summary>
    private void InvalidateComponentsRecursive(Fiber fiber, Type[]? updatedTypes)
    {
        if (fiber.Kind == FiberKind.Component && fiber.Component is { } component
            && component._mounted && !component._unmounting
            && (updatedTypes is null || IsUpdatedComponentType(component.GetType(), updatedTypes)))
        {
            component._forceRebuild = true;
            ScheduleRebuild(component);
        }
        var children = fiber.Children;
        if (children is not null)
            for (var i = 0; i < children.Count; i++)
                InvalidateComponentsRecursive(children[i], updatedTypes);
    }

    private void VerifyAccess() => _dispatcher?.VerifyAccess();

    public void ReportDiagnostic(UIDiagnostic diagnostic)
    {
        // A null diagnostic throws; with no subscribers the diagnostic is dropped.
        if (diagnostic is null) throw new ArgumentNullException(nameof(diagnostic));
        Diagnostic?.Invoke(diagnostic);
    }

    /// <summary>
    /// Always emits an AW0001 diagnostic first, then walks up the parents for a mounted error
    /// boundary whose Capture returns true. A boundary that raised the error starts the walk at its
    /// parent, so it never captures its own failure. Uncaptured errors go to UnhandledError
    /// subscribers, or are stored for ThrowUnhandled when there are none.
    /// </summary>
    internal void ReportError(Exception ex, Component? source, ErrorPhase phase)
    {
        Diagnostic?.Invoke(new UIDiagnostic("AW0001", DiagnosticSeverity.Error,
            $"{phase} 阶段的异常：{ex.GetType().Name}: {ex.Message}", source));
        for (var scope = source is ErrorBoundary ? source._parent : source; scope is not null; scope = scope._parent)
        {
            if (scope is ErrorBoundary b && b._mounted && !b._unmounting && b.Capture(ex, source)) return;
        }
        var error = new UIError(ex, source, phase);
        if (UnhandledError is not null) UnhandledError(error);
        else _unhandled.Add(error);
    }

    /// <summary>
    /// 在帧执行和事件派发之外重新抛出收集到的未处理异常。
    /// </summary>
    private void ThrowUnhandled()
    {
        // Waits until no frame or dispatch is active. A single error is rethrown with its original
        // stack through ExceptionDispatchInfo; several are wrapped together in one
        // AggregateException.
        if (_unhandled.Count == 0 || _inFrame || _dispatchDepth > 0) return;
        var all = _unhandled.ToArray();
        _unhandled.Clear();
        if (all.Length == 1) ExceptionDispatchInfo.Capture(all[0].Exception).Throw();
        var exs = new Exception[all.Length];
        for (var i = 0; i < all.Length; i++) exs[i] = all[i].Exception;
        throw new AggregateException("界面中发生了多个未处理的异常。", exs);
    }

    internal void BeginDispatch()
    {
        VerifyAccess();
        // Must be paired with EndDispatch; errors raised in between are only thrown when the
        // outermost dispatch ends.
        _dispatchDepth++;
    }

    internal void EndDispatch()
    {
        _dispatchDepth--;
        ThrowUnhandled();
    }

    public IReadOnlyList<ComponentStyleSheet> ComponentStyleSheets => _componentStyles;

    /// <summary>
    /// Types whose styles RegisterComponentStyles has already read; a type is added before reading,
    /// so a read that fails is not retried.
    /// </summary>
    private readonly HashSet<Type> _styledTypes = new();

    /// <summary>
    /// One scoped and one global stylesheet text can be registered per component type, so the key
    /// pairs the type with the flag.
    /// </summary>
    private readonly struct ComponentStyleKey : IEquatable<ComponentStyleKey>
    {
        public ComponentStyleKey(Type type, bool isGlobal)
        {
            Type = type;
            IsGlobal = isGlobal;
        }

        public Type Type { get; }
        public bool IsGlobal { get; }

        public bool Equals(ComponentStyleKey other)
            => Type == other.Type && IsGlobal == other.IsGlobal;

        public override bool Equals(object? obj)
            => obj is ComponentStyleKey key && Equals(key);

        /// <summary>
        /// Mixes the type hash with the flag so the scoped and global keys of one type hash
        /// differently.
        /// </summary>
        public override int GetHashCode() => Type.GetHashCode() * 397 ^ IsGlobal.GetHashCode();
    }

    /// <summary>
    /// Text per key, reference count per distinct text, and one sheet per distinct text;
    /// SetComponentStyle, AddComponentStyle and ReleaseStyleText keep these three in step.
    /// </summary>
    private readonly Dictionary<ComponentStyleKey, string> _componentStyleTexts = new();
    private readonly Dictionary<string, int> _styleTextCounts = new(StringComparer.Ordinal);
    private readonly List<ComponentStyleSheet> _componentStyles = new();

    internal void RegisterComponentStyles(Component c)
    {
        var type = c.GetType();
        // Only the first instance of each type reads its styles; later instances return here.
        if (!_styledTypes.Add(type)) return;
        if (!TryReadComponentStyles(c, out string? scoped, out string? global)) return;

        SetComponentStyle(type, global, isGlobal: true);
        SetComponentStyle(type, scoped, isGlobal: false);
    }

    /// Called only by process-local hot reload. The type is unchanged, but an override may have
    /// appeared, changed, or disappeared.
    private void RefreshComponentStyles(Component c)
    {
        // Unlike RegisterComponentStyles, this ignores _styledTypes and always re-reads.
        if (!TryReadComponentStyles(c, out string? scoped, out string? global)) return;
        var type = c.GetType();
        SetComponentStyle(type, global, isGlobal: true);
        SetComponentStyle(type, scoped, isGlobal: false);
    }

    /// <summary>
    /// Exceptions thrown by the style properties are reported in the Build phase and leave the
    /// registered sheets unchanged.
    /// </summary>
    private bool TryReadComponentStyles(Component c, out string? scoped, out string? global)
    {
        try
        {
            scoped = c.ScopedStyleSheet;
            global = c.GlobalStyleSheet;
            if (HotReloadFeature.IsEnabled)
                HotReloadRegistry.ApplyStyleOverrides(c.GetType(), ref scoped, ref global);
            return true;
        }
        catch (Exception ex) { scoped = null; global = null; ReportError(ex, c, ErrorPhase.Build); return false; }
    }

    /// <summary>
    /// An empty text counts as null, which means removal. Nothing happens when the text is
    /// unchanged or when there is nothing to remove. Example: key (T, scoped) owns "a{}" with count
    /// 1 and the new text "b{}" is unused, so its sheet is replaced in place at the same index. If
    /// "b{}" were already used elsewhere, "a{}" is released and "b{}" goes to count 2 instead.
    /// </summary>
    private void SetComponentStyle(Type type, string? text, bool isGlobal)
    {
        var normalized = string.IsNullOrEmpty(text) ? null : text;
        var key = new ComponentStyleKey(type, isGlobal);
        string? previousText;
        var hadPrevious = _componentStyleTexts.TryGetValue(key, out previousText);
        if (hadPrevious && string.Equals(previousText, normalized, StringComparison.Ordinal)) return;
        if (!hadPrevious && normalized is null) return;

        if (hadPrevious
            && previousText is not null
            && normalized is not null
            && _styleTextCounts.TryGetValue(previousText, out var previousCount)
            && previousCount == 1
            && !_styleTextCounts.ContainsKey(normalized)
            && FindComponentStyleIndexByText(previousText) is var previousIndex
            && previousIndex >= 0)
        {
            // The previous text is owned by this key alone: replace its stylesheet entry in place
            // so the pipeline can rebind it in one update.
            var previous = _componentStyles[previousIndex];
            var replacement = new ComponentStyleSheet(type, normalized, isGlobal);
            _componentStyles[previousIndex] = replacement;
            _styleTextCounts.Remove(previousText);
            _styleTextCounts[normalized] = 1;
            _componentStyleTexts[key] = normalized;
            Pipeline?.OnComponentStyleSheetUpdated(this, previous, replacement);
            return;
        }

        // The old text is released before the new one is added, so a sheet whose count drops to
        // zero is removed before any addition.
        if (hadPrevious && previousText is not null) ReleaseStyleText(previousText);
        if (normalized is not null) AddComponentStyle(type, normalized, isGlobal);

        if (normalized is null) _componentStyleTexts.Remove(key);
        else _componentStyleTexts[key] = normalized;
    }

    /// <summary>
    /// Ordinal linear search; with reference counting each text appears in the list at most once.
    /// </summary>
    private int FindComponentStyleIndexByText(string text)
    {
        for (var i = 0; i < _componentStyles.Count; i++)
            if (string.Equals(_componentStyles[i].Text, text, StringComparison.Ordinal))
                return i;
        return -1;
    }

    /// <summary>相同文本只登记一次样式表，之后按引用计数共享。</summary>
    private void AddComponentStyle(Type type, string text, bool isGlobal)
    {
        // A shared sheet keeps the type of its first registrant, even after other types start
        // using the same text.
        if (_styleTextCounts.TryGetValue(text, out var count) && count > 0)
        {
            _styleTextCounts[text] = count + 1;
            return;
        }

        var sheet = new ComponentStyleSheet(type, text, isGlobal);
        _componentStyles.Add(sheet);
        _styleTextCounts[text] = 1;
        Pipeline?.OnComponentStyleSheet(this, sheet);
    }

    /// <summary>
    /// Unknown texts are ignored. The last reference removes the sheet and tells the pipeline
    /// through an update with a null replacement.
    /// </summary>
    private void ReleaseStyleText(string text)
    {
        if (!_styleTextCounts.TryGetValue(text, out var count)) return;
        if (count > 1) { _styleTextCounts[text] = count - 1; return; }
        _styleTextCounts.Remove(text);
        var index = FindComponentStyleIndexByText(text);
        if (index < 0) return;
        var removed = _componentStyles[index];
        _componentStyles.RemoveAt(index);
        Pipeline?.OnComponentStyleSheetUpdated(this, removed, null);
    }

    #endregion

    #region 组件树观察者

    /// <summary>
    /// Observers are called in the order they were added; RemoveObserver removes one matching
    /// entry.
    /// </summary>
    private readonly List<ElementTreeObserver> _observers = new();

    public void AddObserver(ElementTreeObserver observer)
    {
        if (observer is null) throw new ArgumentNullException(nameof(observer));
        _observers.Add(observer);
    }

    public void RemoveObserver(ElementTreeObserver observer)
        => _observers.Remove(observer);

    /// <summary>
    /// Errors waiting for ThrowUnhandled; filled only when UnhandledError has no subscribers.
    /// </summary>
    private readonly List<UIError> _unhandled = new();

    internal bool HasTreeObservers => _observers.Count > 0;

    /// <summary>
    /// Focus and input are told about removals whether or not any tree observers exist.
    /// </summary>
    internal void OnSubtreeRemoved(Element parent, Element removed)
    {
        FocusManager.OnSubtreeRemoved(parent, removed);
        Input.OnSubtreeRemoved(parent, removed);
    }

    internal void NotifyChildInserted(Element parent, Element child)
    {
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnChildInserted(parent, child);
    }

    internal void NotifyChildRemoved(Element parent, Element child)
    {
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnChildRemoved(parent, child);
    }

    internal void NotifyChildMoved(Element parent, Element child, Element? before)
    {
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnChildMoved(parent, child, before);
    }

    internal void NotifyIdChanged(Element e, string? oldId)
    {
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnIdChanged(e, oldId);
    }

    internal void NotifyClassesChanged(Element e)
    {
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnClassesChanged(e);
    }

    internal void NotifyAttributeChanged(Element e, string name, string? oldValue)
    {
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnAttributeChanged(e, name, oldValue);
    }

    internal void NotifyInlineStyleChanged(Element e)
    {
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnInlineStyleChanged(e);
    }

    /// <summary>这一组伪类变化是否影响样式；没有渲染管线时保守地返回 true。</summary>
    internal bool PseudoStatesAffectStyle(Element e, PseudoStates changed)
    {
        // Without a render pipeline no style rules are known, so any change is treated as
        // relevant.
        var render = Pipeline as RenderPipeline;
        return render is null || render.PseudoStatesAffectStyle(this, e, changed);
    }

    internal void NotifyPseudoStatesChanged(Element e, PseudoStates old)
    {
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnPseudoStatesChanged(e, old);
    }

    internal void NotifyTextChanged(Element e)
    {
        // The selection is updated before the observer check, so it tracks text changes even with
        // no observers.
        Selection.OnTextChanged(e);
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnTextChanged(e);
    }

    internal void NotifyPropertyChanged(Element e, string name)
    {
        if (_observers.Count == 0) return;
        foreach (var o in _observers) o.OnPropertyChanged(e, name);
    }

    #endregion
}
