/*
 * Holds the render pipeline's per-frame state and runs one frame in order: style, then layout
 * repeated through container-query and layout-callback rounds, then paint or a skipped paint.
 * Style sheets added, removed or replaced here set the restyle flags and mark the root element
 * style-dirty. Component sheets are parsed and tracked in a map from component sheet to cascade
 * sheet, so an update can swap the cascade sheet in place instead of appending a new one.
 * Viewport, safe-area and invalidation calls only record what changed, in flags, the cache epoch
 * and dirty bits, for the frame passes to act on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Css.Media;
using JalleDor.Css.Values;
using JalleDor.Css.Animation;
using JalleDor.Diagnostics;
using JalleDor.Graphics;
using JalleDor.Imaging;
using JalleDor.Text;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Scene;
using JalleDor.Foundation;


namespace JalleDor.UI;

/// <summary>
/// Computes a <see cref="UIRoot"/>'s frame: CSS cascade, layout with text shaped
/// in it, and paint into a display list.
/// </summary>
public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    /// <summary>
    /// Any value other than "0" or a case-insensitive "false" turns the new layout on: "FALSE"
    /// gives false, while "1", "yes" or null give true.
    /// </summary>
    internal static bool ParseNewLayoutDefault(string value) =>
        !string.Equals(value, "0", StringComparison.Ordinal) &&
        !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One animation entry per element with running CSS animations; the scratch lists below are
    /// reused from frame to frame rather than reallocated.
    /// </summary>
    private readonly Dictionary<Element, AnimationEntry> _cssAnimations = new();
    private readonly List<CssAnimationEvent> _animationEventScratch = new();
    private readonly List<KeyValuePair<Element, CssAnimationEvent>> _pendingAnimationEvents = new();
    private readonly List<Element> _animationScratch = [];
    /// <summary>
    /// Starts at positive infinity, meaning no animation wake-up time has been recorded yet.
    /// </summary>
    private double _animationWakeAt = double.PositiveInfinity;
    private readonly List<(Element El, RenderBox Box, ComputedStyle Merged, ComputedStyle DisplayStyle, AnimationEntry Entry)> _ticked = [];
    private readonly List<Rect> _inputRects = new();
    private readonly List<AppliedAppSheet> _appSheets = new();
    private long _appSheetsRevision = -1;

    /// <summary>
    /// When true (default), app-wide style sheets are applied to this pipeline's UI.
    /// </summary>
    public bool IncludeAppStyleSheets { get; set; } = true;

    private readonly HashSet<Element> _queryContainers = new();
    private readonly List<Element> _containerScratch = new();
    private readonly Stack<Element> _containerStack = new();
    private readonly HashSet<Element> _counterNodes = new();
    private readonly List<Element> _counterStale = new();
    private int _counterEpoch = 1;
    /// <summary>
    /// Counter names are compared ordinally, so names differing only in case are separate counters.
    /// </summary>
    private readonly Dictionary<string, List<CounterInstance>> _counterStacks = new(StringComparer.Ordinal);
    private readonly List<List<CounterInstance>> _counterFrames = new();
    private readonly Stack<List<CounterInstance>> _counterFramePool = new();
    private readonly Stack<(Element El, int ChildIndex)> _counterWalk = new();
    private string _scanName = "";
    /// <summary>
    /// Used-track recording starts off and is only turned on through EnableUsedTracks.
    /// </summary>
    private readonly LayoutEngine _layoutEngine = new() { RecordUsedTracks = false };
    private readonly StyleInvalidation _invalidation = new();
    private readonly TextStyleMapper _textStyles = new();
    private readonly Dictionary<string, CssInlineStyle> _inlineStyles = new(StringComparer.Ordinal);
    private readonly List<CssDiagnostic> _inlineDiagnostics = new();

    /// <summary>
    /// The viewport stays 800 by 600 at scale 1 until SetViewport supplies real values.
    /// </summary>
    private Size _viewport = new(800, 600);
    private float _scale = 1f;
    /// <summary>
    /// These flags start true so the first frame does a full restyle, handles the viewport and
    /// repaints everything before any incremental work is possible.
    /// </summary>
    private bool _invalidationDirty = true;
    private bool _fullRestyle = true;
    private bool _viewportChanged = true;
    private bool _forceRepaint = true;
    private DisplayList _frame = DisplayList.Empty;
    private readonly Dictionary<ComponentStyleSheet, CascadeStyleSheet> _componentSheetMap = new();
    private readonly Stack<Element> _clearStack = new();
    private readonly Stack<StyleWork> _styleStack = new();
    private readonly List<Rect> _backdrops = new();
    private readonly List<RenderBox> _compositeChanged = new();
    private readonly HashSet<Element> _compositeParents = new();
    private readonly List<HitSpace> _spaceChain = new();

    private readonly Stack<List<Plane3D>> _plane3DPool = new();
    private Plane3D[] _sortedPlanes3D = Array.Empty<Plane3D>();
    private readonly Dictionary<Element, InlinePseudo> _inlinePseudo = new();
    private readonly List<LineFragment> _firstLineFragments = new();
    private readonly HashSet<Element> _gutterBoxes = new();
    private readonly Stack<Element> _pruneStack = new();
    private readonly List<OpenInline> _open = new();
    private readonly List<InlineRange> _segRanges = new();
    private List<Element> _flowBoxes = new();
    private readonly List<RenderBox> _segAtomics = new();
    private readonly List<LayoutNode> _segAtomicNodes = new();
    private readonly List<RenderBox> _reflowed = new();
    private readonly List<RenderBox> _inlineBoundsPending = new();
    private readonly List<Rect> _rangeRects = new();
    private readonly Dictionary<Element, Rect> _splitBounds = new();
    private readonly List<InlineFlow> _splitPending = new();
    private readonly List<InlineDecoration> _segDecos = new();
    private readonly List<LineFragment> _lineFragments = new();
    private readonly List<int> _fragmentOrder = new();
    /// <summary>
    /// Parallel per-fragment arrays that start with room for eight fragments and are indexed
    /// together, so they must be kept the same length.
    /// </summary>
    private Rect[] _fragBorder = new Rect[8];
    private bool[] _fragLeftClosed = new bool[8];
    private bool[] _fragRightClosed = new bool[8];
    private float[] _fragStripL = new float[8];
    private float[] _fragStripR = new float[8];
    private readonly List<InlineEffectGroup> _segGroups = new();
    private readonly List<int> _effectCuts = new();
    private int _segGroup = -1;
    private readonly Dictionary<RenderBox, Filter[]> _inlineFilterAtomics = new();
    private readonly LayerTreeBuilder _layerTreeBuilder = new(budget: null);
    private readonly Stack<LayerFrame> _layerStack = new();
    private readonly Stack<LayerFrame> _layerFramePool = new();
    private readonly Stack<List<LayerDescription>> _layerChildrenPool = new();
    private readonly List<LayerItemSnapshot> _snapshotScratch = new();
    private bool _buildLayerTree = true;
    private readonly Stack<Element> _layoutStack = new();
    private readonly Stack<LayoutNode> _layoutCountStack = new();
    private readonly List<LayoutNode> _desiredChildren = new();
    private readonly Stack<(Element PageOwner, int PageIndex, bool Captured, int CapturedRangesStart, int RangeEffects)> _inlineStack = new();
    private int _lastLayoutNodeCount = -1;
    /// <summary>
    /// Fixed-size tables whose lengths (256 and 2048) bound how many entries can be held without
    /// reallocation.
    /// </summary>
    private readonly SharedLayoutStyle[] _sharedLayoutStyles = new SharedLayoutStyle[256];
    private readonly Dictionary<SharedParagraphKey, TextLayout> _sharedParagraphs = new();
    private readonly int[] _sharedParagraphSeen = new int[2048];
    private readonly Stack<DecorationInfo> _inlineDecorations = new();
    private readonly Stack<float> _inlineShifts = new();
    private readonly Stack<GeomWork> _geometryStack = new();
    private readonly Stack<Element> _hideStack = new();
    private readonly Stack<Element> _inlineBoundsStack = new();

    private readonly HashSet<GeneratedContentElement> _markers = new();
    private readonly List<Element> _markerFixups = new();
    private readonly List<Rect> _symbolRects = new();
    private readonly List<HitEntry> _hits = new();
    private readonly List<HitMonotonicRange> _hitMonotonicRanges = new();
    private readonly List<HitMonotonicRun> _hitRuns = new();
    private readonly Stack<List<HitMonotonicRun>> _hitRunScratchPool = new();

    private readonly List<Element> _clipChain = new();

    /// <summary>
    /// Internal switch for the monotonic-range culling used when hit-testing; it defaults to on.
    /// </summary>
    internal bool MonotonicCullingEnabled { get; set; } = true;

    private readonly List<Element> _escapePath = new();
    private readonly List<RenderBox> _positionedScratch = new();
    private readonly List<Element> _recordedElements = new();
    private readonly Stack<DrawingContext> _dcPool = new();

    private long _paintSerial = 1;
    /// <summary>
    /// Bumped by scale changes and by full or text invalidation.
    /// </summary>
    private int _cacheEpoch = 1;
    private bool _escapeDirty = true;
    /// <summary>
    /// Starts true so the first paint treats the whole viewport as damaged.
    /// </summary>
    private bool _damageAll = true;
    private readonly List<RenderBox> _damageBoxes = new();
    private readonly List<Rect> _damageRects = new(4);
    private readonly Stack<(Element El, bool Flag)> _inkStack = new();
    private readonly Stack<Element> _inlineDamageStack = new();
    private readonly Stack<Element> _layeredScan = new();
    private bool _incremental = true;
    private readonly Stack<List<Element>> _orderScratchPool = new();
    private readonly List<Rect> _selectionRects = new();
    private readonly List<TextRange> _selectionSpans = new();
    private readonly HashSet<GeneratedContentElement> _generated = new();
    private readonly List<GeneratedContentElement> _generatedScratch = new();
    private readonly List<ScrollController> _anchorCandidates = new();
    private readonly List<ScrollController> _scrollDirtyScratch = new();
    private readonly Stack<Element> _probeStack = new();

    public ScrollPhysics DefaultScrollPhysics { get; set; } = new DesktopPhysics();

    public bool SmoothScrolling { get; set; } = true;

    private int _shiftCandidateHitIndex = -1;

    /// <summary>
    /// Whether a frame whose only change is a scroll offset may shift the
    /// previous frame's pixels instead of repainting in full.
    /// </summary>
    public bool ScrollShiftOptimization { get; set; } = true;

    private readonly List<PixelRect> _paintedOverScratch = new();

    /// <summary>
    /// A conditional weak table does not keep its element keys alive, so table boxes vanish along
    /// with their elements.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Element, TableBoxes> _tableBoxes = new();
    private readonly List<LayoutNode> _tableOut = new();
    private readonly List<LayoutNode> _tableRun = new();

    private readonly List<RenderBox> _textMaskStack = new();
    private readonly List<(int ChildIndex, CssUserSelect Value)> _userSelectStack = new();

    /// <summary>
    /// Throws on a null text engine, fills in font metrics only when the environment has none, and
    /// adds the default sheet with user-agent origin so author sheets can override it.
    /// </summary>
    public RenderPipeline(TextEngine textEngine, CssEnvironment environment = null, bool includeDefaultStyleSheet = true)
    {
        TextEngine = textEngine ?? throw new ArgumentNullException(nameof(textEngine));
        _engine = new StyleEngine(environment);
        _engine.Environment.FontMetrics ??= new TextEngineFontMetrics(textEngine);
        if (includeDefaultStyleSheet)
            _engine.AddStyleSheet(DefaultStyleSheet.Sheet, CascadeOrigin.UserAgent);
        _includeDefaultStyleSheet = includeDefaultStyleSheet;
        _observer = new PipelineObserver(this);
        _hitTester = new GeneratedAwareHitTester(this);
        // When the environment asks for the new layout, table layout and inline formatting are
        // both switched on.
        if (NewLayoutFromEnvironment)
        {
            TableLayoutEnabled = true;
            InlineFormattingEnabled = true;
        }
    }

    public TextEngine TextEngine { get; }

    public StyleEngine StyleEngine => _engine;

    /// <summary>
    /// One-way switch: once recording is on, later calls return at once; turning it on forces a
    /// layout of the whole tree so used tracks get recorded.
    /// </summary>
    internal void EnableUsedTracks(UIRoot root)
    {
        // Recurses once per element, so stack depth grows with tree depth.
        void MarkLayoutSubtreeDirty(Element element)
        {
            element.Render?.Layout?.MarkDirty();
            List<Element> children = element._children;
            for (int i = 0; i < children.Count; i++)
                MarkLayoutSubtreeDirty(children[i]);
        }

        if (_layoutEngine.RecordUsedTracks)
            return;
        _layoutEngine.RecordUsedTracks = true;
        // With no layout yet on the root there is nothing to mark; the first layout will record
        // tracks anyway.
        if (root.RootElement.Render?.Layout != null)
        {
            MarkLayoutSubtreeDirty(root.RootElement);
            root.RootElement.MarkDirty(ElementDirtyFlags.Layout);
        }
    }

    public Size Viewport => _viewport;

    internal Thickness SafeAreaInsets
    {
        get
        {
            CssEnvironment env = _engine.Environment;
            // The environment's insets are read in left, top, right, bottom order to match the
            // Thickness constructor.
            return new Thickness(env.SafeAreaInsetLeft, env.SafeAreaInsetTop, env.SafeAreaInsetRight, env.SafeAreaInsetBottom);
        }
    }

    public float Scale => _scale;

    public DisplayList Frame => _frame;

    public long FrameVersion => _frameVersion;

    public FrameTimings LastTimings { get; private set; }

    public HitTester HitTester => _hitTester;

    public Element HitTest(Point position) => _hitTester.HitTest(position);

    /// <summary>
    /// Unlike the one-argument overload, this calls the core test directly with the chosen
    /// pointer-events handling and then maps generated-content hits.
    /// </summary>
    public Element HitTest(Point position, bool ignorePointerEvents) =>
        MapGeneratedHit(HitTestCore(position, ignorePointerEvents));

    /// <summary>
    /// The engine adds the sheet first, then restyle flags are set, and only then do listeners see
    /// the new cascade sheet.
    /// </summary>
    public CascadeStyleSheet AddStyleSheet(StyleSheet sheet, CascadeOrigin origin = CascadeOrigin.Author)
    {
        CascadeStyleSheet added = _engine.AddStyleSheet(sheet, origin);
        StyleSheetsChanged();
        StyleSheetAdded?.Invoke(added);
        return added;
    }

    /// <summary>
    /// Parses the text and always adds it with author origin.
    /// </summary>
    public CascadeStyleSheet AddStyleSheet(string css, string sourceName = null) =>
        AddStyleSheet(StyleSheet.Parse(css, sourceName), CascadeOrigin.Author);

    public bool RemoveStyleSheet(CascadeStyleSheet sheet)
    {
        // When the engine doesn't hold the sheet, neither flags nor the event are touched.
        if (!_engine.RemoveStyleSheet(sheet))
            return false;
        StyleSheetsChanged();
        StyleSheetRemoved?.Invoke(sheet);
        return true;
    }

    public CascadeStyleSheet ReplaceStyleSheet(CascadeStyleSheet sheet, StyleSheet replacement)
    {
        // A null result from the engine means nothing was replaced, and it is passed on without
        // flags or event.
        CascadeStyleSheet replaced = _engine.ReplaceStyleSheet(sheet, replacement);
        if (replaced == null)
            return null;
        StyleSheetsChanged();
        StyleSheetReplaced?.Invoke(sheet, replaced);
        return replaced;
    }

    internal event Action<CascadeStyleSheet, CascadeStyleSheet> StyleSheetReplaced;
    internal event Action<CascadeStyleSheet> StyleSheetAdded;
    internal event Action<CascadeStyleSheet> StyleSheetRemoved;

    /// <summary>
    /// The sheet argument itself is not used: every component sheet the root lists that is not yet
    /// mapped gets added, together with pending app sheets.
    /// </summary>
    public override void OnComponentStyleSheet(UIRoot root, ComponentStyleSheet sheet)
    {
        if (root == null)
            throw new ArgumentNullException(nameof(root));
        AddPendingComponentSheets(root);
    }

    /// <summary>
    /// Four cases: an untracked previous sheet adds the replacement if there is one; a null
    /// replacement removes the tracked sheet; otherwise the tracked sheet is replaced in place, and
    /// if that fails the replacement is added fresh.
    /// </summary>
    public override void OnComponentStyleSheetUpdated(UIRoot root, ComponentStyleSheet previous, ComponentStyleSheet replacement)
    {
        if (root == null)
            throw new ArgumentNullException(nameof(root));
        if (previous == null)
            throw new ArgumentNullException(nameof(previous));

        if (!_componentSheetMap.TryGetValue(previous, out CascadeStyleSheet existing))
        {
            if (replacement != null)
                AddComponentStyleSheet(root, replacement);
            return;
        }
        if (replacement == null)
        {
            _componentSheetMap.Remove(previous);
            RemoveStyleSheet(existing);
            return;
        }

        // The map key moves from the previous component sheet to the replacement, so later updates
        // must pass the replacement as their previous sheet.
        StyleSheet parsed = StyleSheet.Parse(replacement.Text, replacement.SourceName);
        CascadeStyleSheet replaced = ReplaceStyleSheet(existing, parsed);
        _componentSheetMap.Remove(previous);
        if (replaced != null)
        {
            _componentSheetMap[replacement] = replaced;
            // Parse diagnostics and diagnostics of the resulting cascade sheet are both reported
            // against the replacement.
            foreach (CssDiagnostic diagnostic in parsed.Diagnostics)
                ReportSheetDiagnostic(root, replacement, diagnostic);
            foreach (CssDiagnostic diagnostic in replaced.Diagnostics)
                ReportSheetDiagnostic(root, replacement, diagnostic);
        }
        else
        {
            AddComponentStyleSheet(root, replacement);
        }
    }

    private void AddPendingComponentSheets(UIRoot root)
    {
        // Switching to another root clears the map, so each sheet of the new root counts as
        // unmapped and is added.
        if (_componentSheetsRoot != root)
        {
            _componentSheetsRoot = root;
            _componentSheetMap.Clear();
        }
        AddPendingAppStyleSheets(root);
        foreach (ComponentStyleSheet sheet in root.ComponentStyleSheets)
        {
            if (!_componentSheetMap.ContainsKey(sheet))
                AddComponentStyleSheet(root, sheet);
        }
    }

    private void AddComponentStyleSheet(UIRoot root, ComponentStyleSheet cs)
    {
        // AddStyleSheet fires the restyle flags and the added event for each component sheet, and
        // the map then records the pairing.
        StyleSheet parsed = StyleSheet.Parse(cs.Text, cs.SourceName);
        CascadeStyleSheet added = AddStyleSheet(parsed, CascadeOrigin.Author);
        _componentSheetMap[cs] = added;
        foreach (CssDiagnostic diagnostic in parsed.Diagnostics)
            ReportSheetDiagnostic(root, cs, diagnostic);
        foreach (CssDiagnostic diagnostic in added.Diagnostics)
            ReportSheetDiagnostic(root, cs, diagnostic);
    }

    /// <summary>
    /// Only CSS errors become error diagnostics; every other severity is reported as a warning,
    /// with the sheet's source name in the message.
    /// </summary>
    private static void ReportSheetDiagnostic(UIRoot root, ComponentStyleSheet sheet, CssDiagnostic d)
    {
        DiagnosticSeverity severity = d.Severity == CssDiagnosticSeverity.Error
            ? DiagnosticSeverity.Error
            : DiagnosticSeverity.Warning;
        root.ReportDiagnostic(new UIDiagnostic(d.Code, severity, "组件样式（" + sheet.SourceName + "）：" + d.Message, null));
    }

    /// <summary>
    /// Any sheet change forces a full restyle and a rebuild of invalidation data.
    /// </summary>
    private void StyleSheetsChanged()
    {
        _invalidationDirty = true;
        _fullRestyle = true;
        _root?.RootElement.MarkDirty(ElementDirtyFlags.Style);
    }

    /// <summary>
    /// Scale must be positive and finite, otherwise it becomes 1; sizes are clamped, so (-5, NaN)
    /// becomes (0, 0) and 2e6 becomes 1e6.
    /// </summary>
    public void SetViewport(Size size, float scale)
    {
        if (!(scale > 0f) || float.IsInfinity(scale))
            scale = 1f;
        float width = Sanitize(size.Width);
        float height = Sanitize(size.Height);
        // Identical values return without setting any flag or dirty bit.
        if (width == _viewport.Width && height == _viewport.Height && scale == _scale)
            return;

        bool sizeChanged = width != _viewport.Width || height != _viewport.Height;
        // A scale change alone invalidates cached paint and shaped paragraphs even when the size
        // is unchanged.
        if (scale != _scale)
        {
            _forceParagraphRebuild = true;
            _cacheEpoch++;
        }
        _damageAll = true;
        _viewport = new Size(width, height);
        _scale = scale;
        _viewportChanged = true;

        MediaEnvironment media = _engine.Environment.Media;
        media.Width = width;
        media.Height = height;
        media.Resolution = scale;
        // A change the media environment reports forces a full restyle; otherwise a size change
        // only asks for a viewport restyle, and a scale-only change leaves both restyle flags as
        // they were.
        if (_engine.EnvironmentChanged())
            _fullRestyle = true;
        else if (sizeChanged)
            _viewportRestyle = true;
        _root?.RootElement.MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    /// <summary>
    /// Equal insets return early; any change always forces a full restyle, whatever
    /// EnvironmentChanged returns.
    /// </summary>
    public void SetSafeArea(Thickness insets)
    {
        CssEnvironment env = _engine.Environment;
        if (env.SafeAreaInsetTop == insets.Top && env.SafeAreaInsetRight == insets.Right &&
            env.SafeAreaInsetBottom == insets.Bottom && env.SafeAreaInsetLeft == insets.Left)
            return;
        env.SafeAreaInsetTop = insets.Top;
        env.SafeAreaInsetRight = insets.Right;
        env.SafeAreaInsetBottom = insets.Bottom;
        env.SafeAreaInsetLeft = insets.Left;
        _engine.EnvironmentChanged();
        _fullRestyle = true;
        _root?.RootElement.MarkDirty(ElementDirtyFlags.Style | ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    /// <summary>
    /// NaN and negatives become 0 and values above 1e6 are capped, so later layout math gets
    /// finite, non-negative sizes.
    /// </summary>
    private static float Sanitize(float v) =>
        float.IsNaN(v) || v < 0f ? 0f : Math.Min(v, 1e6f);

    public void InvalidateAll()
    {
        // A full restyle happens only if the engine's input generation moved since it was last
        // resolved; the repaint and full damage happen every time.
        if (_engine.InputGeneration != _resolvedInputGeneration)
            _fullRestyle = true;
        _forceRepaint = true;
        _cacheEpoch++;
        _damageAll = true;
        LayeringChanged();
        _root?.RootElement.MarkDirty(ElementDirtyFlags.Paint);
    }

    public void InvalidateTextLayout()
    {
        // Changed font metrics trigger a restyle, because computed styles can depend on them; the
        // text-style cache and paragraphs are rebuilt in any case.
        if (_engine.FontMetricsChanged())
        {
            _fontMetricsRestyle = true;
            _root?.RootElement.MarkDirty(ElementDirtyFlags.Style);
        }
        _textStyles.Clear();
        _forceParagraphRebuild = true;
        _forceRepaint = true;
        _cacheEpoch++;
        _damageAll = true;
        _root?.RootElement.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    internal bool SuppressScrollShift { get; set; }

    internal bool SuppressDamageTracking { get; set; }

    public override void Run(UIRoot root)
    {
        if (root == null)
            throw new ArgumentNullException(nameof(root));
        // Attaching and adding pending app sheets come before the style pass so that sheet changes
        // count in this frame.
        Attach(root);
        AddPendingAppStyleSheets(root);
        PruneGeneratedContent();
        ResetScrollShiftState();
        LastFrameScrolled = false;
        _scrollManager?.BeginFrame();

        long start = Stopwatch.GetTimestamp();
        BeginAnimationFrame(root);
        int styled = StylePass(root);
        double styleMs = FrameClock.ElapsedMs(start);

        start = Stopwatch.GetTimestamp();
        // Layout runs once, then container-query passes may restyle and lay out again, adding to
        // the counts.
        int laidOut = LayoutPass(root, out bool relaidOut, out bool geometryChanged);
        laidOut += ContainerQueryPasses(root, ref styled, ref relaidOut, ref geometryChanged);
        // Layout-completed callbacks get at most three rounds; the argument is true for the first
        // two and false for the last.
        const int maxCallbackPasses = 3;
        for (int pass = 0; pass < maxCallbackPasses && root.HasLayoutCompletedWork; pass++)
        {
            bool rebuilt = root.RunLayoutCallbacksAndRebuild(pass + 1 < maxCallbackPasses);
            bool restyle = ((root.RootElement.DirtyFlags | root.RootElement.DescendantDirtyFlags) & ElementDirtyFlags.Style) != 0;
            // The loop stops early when a round neither rebuilt nor restyled and no after-layout
            // work is pending.
            if (!rebuilt && !restyle && !root.HasPendingAfterLayout)
                break;
            if (rebuilt || restyle)
            {
                // Styling reruns only when style bits are dirty, while a rebuild also reruns
                // container-query passes since new elements may match them.
                if (restyle)
                    styled += StylePass(root);
                laidOut += LayoutPass(root, out bool passRelaidOut, out bool passGeometryChanged);
                relaidOut |= passRelaidOut;
                geometryChanged |= passGeometryChanged;
                if (rebuilt)
                    laidOut += ContainerQueryPasses(root, ref styled, ref relaidOut, ref geometryChanged);
            }
        }
        double layoutMs = FrameClock.ElapsedMs(start);

        start = Stopwatch.GetTimestamp();
        ElementDirtyFlags dirty = root.RootElement.DirtyFlags | root.RootElement.DescendantDirtyFlags;
        // Paint runs when geometry changed, a repaint or scroll repaint is pending, or any dirty
        // bit remains on the root or its descendants.
        bool paint = geometryChanged || _forceRepaint || _scrollRepaint || dirty != 0;
        // Shifting last frame's pixels is allowed only for a scroll-only frame: no geometry
        // change, forced repaint, full scroll ink, scrollbar visual change or dirty bits, and a
        // shift candidate must exist.
        _allowScrollShift = ScrollShiftOptimization && !SuppressScrollShift && !geometryChanged && !_forceRepaint
            && !_scrollInkFull && !_scrollbarVisualChanged && dirty == 0 && _shiftCandidate != null;
        if (paint)
        {
            // Geometry changes and full scroll ink both make the paint pass treat the whole frame
            // as needing it.
            PaintPass(root, geometryChanged || _scrollInkFull);
        }
        else
        {
            // A skipped paint reports zero recorded and reused units and no recorded elements.
            _recordedUnits = _reusedUnits = 0;
            _recordedElements.Clear();
        }
        // Scroll repaint flags are cleared every frame, whether or not paint ran.
        _scrollRepaint = _scrollInkFull = false;
        _scrollbarVisualChanged = false;
        // Dirty bits are cleared only after paint, because the paint decision above reads them.
        ClearAllFlags(root.RootElement);
        EndAnimationFrame(root);
        double paintMs = FrameClock.ElapsedMs(start);

        // Timings combine the three phase durations with the counts and the current frame's
        // command count, even when the frame was not repainted.
        LastTimings = new FrameTimings(styleMs, layoutMs, paintMs, styled, laidOut, relaidOut, paint,
            _frame.CommandCount, _recordedUnits, _reusedUnits);
        _scrollManager?.EndFrame();
    }
}
