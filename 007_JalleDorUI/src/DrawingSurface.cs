using System;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// Measurement input supplied to a drawing surface's custom sizing callback.
/// </summary>
public readonly struct DrawingSurfaceMeasureContext
{
    /// <summary>Creates a drawing-surface measurement context.</summary>
    public DrawingSurfaceMeasureContext(in MeasureConstraints constraints, TextEngine textEngine, float scale, ComputedStyle? style)
    {
        // AvailableWidth and AvailableHeight derive from these constraints. Definite gives its
        // value, MinContent gives 0, and any other kind gives positive infinity.
        Constraints = constraints;
        TextEngine = textEngine;
        Scale = scale;
        Style = style;
    }

    /// <summary>The complete layout constraints for the surface.</summary>
    public MeasureConstraints Constraints { get; }

    /// <summary>The text engine for the surface's owning renderer.</summary>
    public TextEngine TextEngine { get; }

    /// <summary>The active content scale.</summary>
    public float Scale { get; }

    /// <summary>The surface element's computed style.</summary>
    public ComputedStyle? Style { get; }

    /// <summary>
    /// The maximum inline size, where positive infinity represents an unconstrained definite dimension.
    /// </summary>
    public float AvailableWidth => Constraints.Width.Kind switch
    {
        AvailableSpaceKind.Definite => Constraints.Width.Value,
        AvailableSpaceKind.MinContent => 0f,
        _ => float.PositiveInfinity
    };

    /// <summary>
    /// The maximum block size, where positive infinity represents an unconstrained definite dimension.
    /// </summary>
    public float AvailableHeight => Constraints.Height.Kind switch
    {
        AvailableSpaceKind.Definite => Constraints.Height.Value,
        AvailableSpaceKind.MinContent => 0f,
        _ => float.PositiveInfinity
    };
}

/// <summary>
/// Paint input supplied to a drawing surface callback in content-box coordinates.
/// </summary>
public readonly struct DrawingSurfacePaintContext
{
    /// <summary>Creates a drawing-surface paint context.</summary>
    public DrawingSurfacePaintContext(DrawingContext drawingContext, Rect contentBox, TextEngine textEngine, ComputedStyle style, float scale)
    {
        DrawingContext = drawingContext;
        ContentBox = contentBox;
        TextEngine = textEngine;
        Style = style;
        Scale = scale;
    }

    /// <summary>The reusable scene command sink.</summary>
    public DrawingContext DrawingContext { get; }

    /// <summary>The element's final content box before opaque transforms restore its original origin.</summary>
    public Rect ContentBox { get; }

    /// <summary>The text engine for the surface's owning renderer.</summary>
    public TextEngine TextEngine { get; }

    /// <summary>The surface element's computed style.</summary>
    public ComputedStyle Style { get; }

    /// <summary>The active content scale.</summary>
    public float Scale { get; }
}

/// <summary>
/// A replaced authoring node that lets its caller measure and paint through an opaque content box.
/// </summary>
public sealed class DrawingSurface : ElementNode
{
    /// <summary>Creates an empty drawing surface.</summary>
    public DrawingSurface()
    {
    }

    /// <summary>Creates a drawing surface that paints from the supplied callback.</summary>
    public DrawingSurface(Action<DrawingSurfacePaintContext> draw)
    {
        Draw = draw;
    }

    /// <summary>Optional measurement callback. Null uses explicit Width/Height or zero.</summary>
    public Func<DrawingSurfaceMeasureContext, Size>? Measure { get; set; }

    /// <summary>Optional synthetic baseline callback for rows containing this surface.</summary>
    public Func<Size, float>? Baseline { get; set; }

    /// <summary>Callback invoked for each valid content-box paint.</summary>
    public Action<DrawingSurfacePaintContext>? Draw { get; set; }

    /// <summary>Fixed width hint when no measurement callback is supplied.</summary>
    public float? Width { get; set; }

    /// <summary>Fixed height hint when no measurement callback is supplied.</summary>
    public float? Height { get; set; }

    /// <summary>Version token for the painted surface content.</summary>
    public int PaintVersion { get; set; }

    /// <summary>Version token for size and baseline behavior.</summary>
    public int LayoutVersion { get; set; }

    /// <summary>
    /// Keeps continuous frames moving for animated content whose paint version cannot be invalidated
    /// as a discrete event.
    /// </summary>
    public bool AlwaysRepaint { get; set; }

    /// <summary>
    /// Optional custom text-input contract forwarded to the surface element. This lightweight authoring node
    /// does not automatically map its arbitrary paint callback to text input geometry.
    /// </summary>
    public ITextInputClient? TextInputClient { get; set; }

    /// <summary>Whether the painted content box is clipped to the element box.</summary>
    public bool ClipToBounds { get; set; } = true;

    /// <summary>Callback invoked after layout when the opaque content box changes.</summary>
    public Action<Rect, float>? OnContentBoxChanged { get; set; }

    /// <summary>Creates the matching retained element.</summary>
    protected internal override Element CreateElement()
    {
        return new DrawingSurfaceElement();
    }

    /// <summary>Updates callbacks, commands, and measurement hints.</summary>
    protected internal override void Diff(ElementNode? oldNode, Element element)
    {
        base.Diff(oldNode, element);
        DrawingSurface? old = (DrawingSurface?)oldNode;
        DrawingSurfaceElement surface = (DrawingSurfaceElement)element;
        bool initial = old is null;
        // Callbacks are compared by reference, so passing a fresh lambda on every render relayouts
        // every time. Bump LayoutVersion to force a measure when the callbacks are unchanged.
        bool layoutChanged =
            old is null ||
            !ReferenceEquals(old.Measure, Measure) ||
            !ReferenceEquals(old.Baseline, Baseline) ||
            old.LayoutVersion != LayoutVersion ||
            old.Width != Width ||
            old.Height != Height;
        // AlwaysRepaint makes every diff count as a paint change. `old!` is only reached when
        // initial is false, so old is non-null there.
        bool drawChanged =
            initial ||
            AlwaysRepaint ||
            !ReferenceEquals(old!.Draw, Draw) ||
            old.PaintVersion != PaintVersion ||
            old.ClipToBounds != ClipToBounds;
        // Both flags go to the element, where a layout change takes precedence and already
        // includes a repaint.
        surface.Configure(
            Measure,
            Baseline,
            Draw,
            Width,
            Height,
            ClipToBounds,
            OnContentBoxChanged,
            layoutChanged,
            drawChanged);
        // When initial is false, old is non-null, so the reference check is reached only for a
        // real previous node.
        if (initial || !ReferenceEquals(old.TextInputClient, TextInputClient))
        {
            surface.CustomTextInputClient = TextInputClient;
        }
    }
}

/// <summary>
/// Retained replaced element backing <see cref="DrawingSurface"/>.
/// </summary>
public sealed class DrawingSurfaceElement : ReplacedElement
{
    private readonly SurfaceContent _content;
    private readonly SurfaceMeasure _customMeasure;
    private Func<DrawingSurfaceMeasureContext, Size>? _measureCallback;
    private Func<Size, float>? _baselineCallback;
    private Action<Rect, float>? _onContentBoxChanged;
    private Rect _notifiedContentBox;
    private float _notifiedScale;
    private bool _hasNotifiedContentBox;
    private float? _fixedWidth;
    private float? _fixedHeight;
    private int _measureVersion;
    /// <summary>
    /// This starts at -1 while _measureVersion starts at 0, so the first UpdateMeasure with a
    /// custom callback reports a change.
    /// </summary>
    private int _appliedMeasureVersion = -1;

    /// <summary>Creates an empty drawing surface element.</summary>
    public DrawingSurfaceElement()
        : base("canvas")
    {
        _content = new SurfaceContent(this);
        _customMeasure = new SurfaceMeasure(this);
    }

    /// <summary>The opaque content box from the most recent paint.</summary>
    public Rect LastContentBox => _content.LastContentBox;

    /// <summary>The measured size from the most recent custom measurement callback.</summary>
    public Size LastMeasuredSize => _customMeasure.LastMeasuredSize;

    /// <summary>The text engine of the root this element is attached to, if any.</summary>
    public TextEngine? TextEngine => Root?.TextEngine;

    /// <summary>
    /// Forces repaint without relayout for animated or content-version changes.
    /// </summary>
    public void InvalidatePaint()
    {
        MarkDirty(ElementDirtyFlags.Paint);
    }

    /// <summary>Forces a measurement pass for changed size or baseline inputs.</summary>
    public void InvalidateLayout()
    {
        // The bump makes the next UpdateMeasure report a change when a custom callback is in use.
        _measureVersion++;
        MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
    }

    /// <summary>
    /// Replaced layout is used only when there is no measure callback and at least one fixed hint.
    /// A callback always takes the custom measure path.
    /// </summary>
    internal override bool UseReplacedLayout => _measureCallback is null && (_fixedWidth is not null || _fixedHeight is not null);

    internal override LayoutMeasure? GetLayoutMeasure(RenderPipeline pipeline)
    {
        return _measureCallback is null ? Measure : _customMeasure;
    }

    internal override bool UpdateMeasure(RenderPipeline pipeline, ReplacedContent? content, ComputedStyle? style)
    {
        // The text engine is taken from the pipeline on every pass, so paint and measure use the
        // engine of the pipeline now running.
        _content.TextEngine = pipeline.TextEngine;
        if (_measureCallback is not null)
        {
            _customMeasure.TextEngine = pipeline.TextEngine;
            _customMeasure.Scale = pipeline.Scale;
            _customMeasure.Style = style;
            // A change is reported once per version bump. Later passes with the same version
            // return false.
            bool changed = _appliedMeasureVersion != _measureVersion;
            _appliedMeasureVersion = _measureVersion;
            return changed;
        }

        // Without a callback, the inherited replaced measure uses the natural size set in
        // Configure and the style's aspect ratio.
        return Measure.Update(content, null, null, style?.AspectRatio ?? default(AspectRatioValue));
    }

    internal void Configure(
        Func<DrawingSurfaceMeasureContext, Size>? measure,
        Func<Size, float>? baseline,
        Action<DrawingSurfacePaintContext>? draw,
        float? width,
        float? height,
        bool clipToBounds,
        Action<Rect, float>? onContentBoxChanged,
        bool measureChanged,
        bool drawChanged)
    {
        // Both values are captured before the fields are overwritten. This lets a switch into or
        // out of custom measure, or replaced layout, be detected below.
        bool hadCustomMeasure = _measureCallback is not null;
        bool replacedLayout = UseReplacedLayout;
        _measureCallback = measure;
        _baselineCallback = baseline;
        _onContentBoxChanged = onContentBoxChanged;
        _fixedWidth = width;
        _fixedHeight = height;
        _content.Draw = draw;
        _content.ClipToBounds = clipToBounds;
        // Natural size comes from the hints passed through Clean. A null width gives 0, and a
        // width of 2e7 is capped to 1e7.
        _content.Natural = new Size(Clean(width ?? 0f), Clean(height ?? 0f));

        // The layout path returns early because its dirty flags already include Paint.
        if (measureChanged || hadCustomMeasure != (measure is not null) || replacedLayout != UseReplacedLayout)
        {
            _measureVersion++;
            PropertyChanged("layout", ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
            return;
        }

        if (drawChanged)
        {
            PropertyChanged("paint", ElementDirtyFlags.Paint);
        }
    }

    private static float Clean(float value)
    {
        // Non-positive, NaN and infinite values become 0. Finite positive values are capped at
        // 1e7, so 3.5 stays 3.5 and 5e8 becomes 1e7.
        return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value) ? MathF.Min(value, 10000000f) : 0f;
    }

    internal override ReplacedContent GetContent(RenderPipeline pipeline)
    {
        _content.TextEngine = pipeline.TextEngine;
        return _content;
    }

    internal void ScheduleContentBoxNotificationIfChanged(Rect contentBox, float scale)
    {
        if (_onContentBoxChanged is null)
        {
            return;
        }

        // Only width, height and scale are compared, with 0.01 and 0.001 tolerances. A box that
        // moves without resizing does not notify.
        if (_hasNotifiedContentBox &&
            MathF.Abs(_notifiedContentBox.Width - contentBox.Width) < 0.01f &&
            MathF.Abs(_notifiedContentBox.Height - contentBox.Height) < 0.01f &&
            MathF.Abs(_notifiedScale - scale) < 0.001f)
        {
            return;
        }

        // The box is recorded before enqueueing, so repeated paints of the same size schedule only
        // one notification.
        _hasNotifiedContentBox = true;
        _notifiedContentBox = contentBox;
        _notifiedScale = scale;

        UIRoot? root = Root;
        if (root is not null)
        {
            // The callback field is read when the queue runs, not when it is scheduled. The
            // callback current at that time is used, and it is skipped if it has become null. The
            // box and scale are captured now.
            root.EnqueuePostFrame(() => _onContentBoxChanged?.Invoke(contentBox, scale));
        }
    }

    private sealed class SurfaceMeasure : LayoutMeasure
    {
        private readonly DrawingSurfaceElement _owner;

        public TextEngine? TextEngine;
        public ComputedStyle? Style;
        public Size LastMeasuredSize;
        public float Scale = 1f;

        public SurfaceMeasure(DrawingSurfaceElement owner)
        {
            _owner = owner;
        }

        public override Size Measure(LayoutNode node, in MeasureConstraints constraints)
        {
            Func<DrawingSurfaceMeasureContext, Size>? callback = _owner._measureCallback;
            TextEngine? textEngine = TextEngine;
            // With no callback or no text engine yet, the surface measures as zero size.
            if (callback is null || textEngine is null)
            {
                return default;
            }

            Size measured = callback(new DrawingSurfaceMeasureContext(in constraints, textEngine, Scale, Style));
            // Callback results pass through Clean, so negative, NaN or infinite sizes from the
            // caller become 0, and huge ones are capped.
            measured = new Size(Clean(measured.Width), Clean(measured.Height));
            LastMeasuredSize = measured;
            return measured;
        }

        public override float GetBaseline(LayoutNode node, Size contentSize)
        {
            Func<Size, float>? callback = _owner._baselineCallback;
            // NaN is returned when no baseline callback is set.
            return callback?.Invoke(contentSize) ?? float.NaN;
        }
    }

    private sealed class SurfaceContent : ReplacedContent
    {
        private readonly DrawingSurfaceElement _owner;

        public TextEngine? TextEngine;
        public Action<DrawingSurfacePaintContext>? Draw;
        public Size Natural;
        public Rect LastContentBox;
        public bool ClipToBounds = true;

        public SurfaceContent(DrawingSurfaceElement owner)
        {
            _owner = owner;
        }

        public override Size NaturalSize => Natural;

        public override void Paint(DrawingContext dc, Rect contentBox, ComputedStyle style, float scale)
        {
            // The content box is recorded and the notification scheduled before the size check. An
            // empty box is therefore still reported.
            LastContentBox = contentBox;
            _owner.ScheduleContentBoxNotificationIfChanged(contentBox, scale);

            Action<DrawingSurfacePaintContext>? callback = Draw;
            TextEngine? textEngine = TextEngine;
            if (callback is null || textEngine is null || contentBox.Width <= 0f || contentBox.Height <= 0f)
            {
                return;
            }

            // Restore is paired only with a clip that BeginContentClip reported as pushed. The
            // finally block keeps the clip stack balanced if the callback throws.
            bool clipped = ClipToBounds && BeginContentClip(dc, contentBox, style, _owner, needRect: true);
            try
            {
                callback(new DrawingSurfacePaintContext(dc, contentBox, textEngine, style, scale));
            }
            finally
            {
                if (clipped)
                {
                    dc.Restore();
                }
            }
        }
    }
}
