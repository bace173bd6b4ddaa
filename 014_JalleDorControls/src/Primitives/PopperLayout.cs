namespace JalleDor.Controls.Primitives;

/// <summary>
/// The render-tied result of a disposable <see cref="PopperLayout.Compute(Rect, Size, PopperEnvironment, PopperOptions?)"/>
/// computation.
/// </summary>
/// <remarks>
/// The floating X position, Y position, data side/align, measured available sizes, the
/// anchor dimensions, arrow coordinates, the hide flag, and the transform origin (the
/// custom properties below). The positioning component applies these to the element overrides.
/// </remarks>
public sealed class PopperLayoutResult
{
    /// <summary>The available-width size variable name.</summary>
    public const string AvailableWidthVariable = "--aw-popper-available-width";

    /// <summary>The available-height size variable name.</summary>
    public const string AvailableHeightVariable = "--aw-popper-available-height";

    /// <summary>The anchor-width size variable name.</summary>
    public const string AnchorWidthVariable = "--aw-popper-anchor-width";

    /// <summary>The anchor-height size variable name.</summary>
    public const string AnchorHeightVariable = "--aw-popper-anchor-height";

    /// <summary>The transform-origin variable name.</summary>
    public const string TransformOriginVariable = "--aw-popper-transform-origin";

    /// <summary>
    /// Absent middleware data yields defaults: available size 0, arrow coordinates null,
    /// CannotCenterArrow true and an empty transform origin, which PopperContent turns into a
    /// removed override.
    /// </summary>
    internal PopperLayoutResult(PopperComputation computation, float x, float y, SizeData? size)
    {
        Computation = computation;
        X = x;
        Y = y;
        var rects = computation.Rects;
        AnchorWidth = rects.Reference.Width;
        AnchorHeight = rects.Reference.Height;
        AvailableWidth = size?.AvailableWidth ?? 0f;
        AvailableHeight = size?.AvailableHeight ?? 0f;
        var arrow = computation.Data.Arrow;
        ArrowX = arrow?.X;
        ArrowY = arrow?.Y;
        CannotCenterArrow = arrow is null || arrow.CenterOffset != 0f;
        ReferenceHidden = computation.Data.Hide?.ReferenceHidden ?? false;
        TransformOrigin = computation.Data.TransformOrigin?.ToString() ?? "";
    }

    /// <summary>The raw computation, in case the derived values below do not suffice.</summary>
    public PopperComputation Computation { get; }

    /// <summary>The floating element's final X position, in px.</summary>
    public float X { get; }

    /// <summary>The floating element's final Y position, in px.</summary>
    public float Y { get; }

    /// <summary>The final placement — which may differ from the requested one after a flip.</summary>
    public Placement Placement => Computation.Placement;

    /// <summary>The final placement's side.</summary>
    public Side PlacedSide => Computation.Placement.Side;

    /// <summary>The final placement's align value.</summary>
    public PopperAlign PlacedAlign => Computation.Placement.Align;

    /// <summary>Lower-case data-side name: <c>"top"</c>/<c>"right"</c>/<c>"bottom"</c>/<c>"left"</c>.</summary>
    public string DataSide => Placement.SideName(PlacedSide);

    /// <summary>
    /// Lower-case align data name: <c>"start"</c>/<c>"end"</c>, or <c>"center"</c> for
    /// <see cref="PopperAlign.Center"/> — the element's <c>data-align</c> value.
    /// </summary>
    public string DataAlign => Placement.AlignName(PlacedAlign);

    /// <summary>The width available from the positioned side of the floating element, in px.</summary>
    public float AvailableWidth { get; }

    /// <summary>The height available from the positioned side of the floating element, in px.</summary>
    public float AvailableHeight { get; }

    /// <summary>Anchor reference width used for layout, in px.</summary>
    public float AnchorWidth { get; }

    /// <summary>Anchor reference height used for layout, in px.</summary>
    public float AnchorHeight { get; }

    /// <summary>X position of the arrow along the popper, in px; null when there is no usable arrow.</summary>
    public float? ArrowX { get; }

    /// <summary>Y position of the arrow along the popper, in px; null when there is no usable arrow.</summary>
    public float? ArrowY { get; }

    /// <summary>Whether there is no arrow data or the arrow could not be centered under the reference.</summary>
    public bool CannotCenterArrow { get; }

    /// <summary>The floating element's side reversed (top↔bottom, left↔right) — where the arrow sits.</summary>
    public Side ArrowBaseSide => Placement.OppositeSide(PlacedSide);

    /// <summary>Whether the hide middleware reported the reference as hidden.</summary>
    public bool ReferenceHidden { get; }

    /// <summary>Transform origin per axis, as the position engine's render string (keyword axis, else length).</summary>
    public string TransformOrigin { get; }

    /// <summary>The five custom properties, as a read-only pair sequence for downstream style application.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> CssVariables => new[]
    {
        new KeyValuePair<string, string>(AvailableWidthVariable, TransformOriginMiddleware.Px(AvailableWidth)),
        new KeyValuePair<string, string>(AvailableHeightVariable, TransformOriginMiddleware.Px(AvailableHeight)),
        new KeyValuePair<string, string>(AnchorWidthVariable, TransformOriginMiddleware.Px(AnchorWidth)),
        new KeyValuePair<string, string>(AnchorHeightVariable, TransformOriginMiddleware.Px(AnchorHeight)),
        new KeyValuePair<string, string>(TransformOriginVariable, TransformOrigin)
    };
}

/// <summary>
/// The disposable floating-element position computation over a pluggable
/// <see cref="PopperEnvironment"/>. One call to
/// <see cref="Compute(Rect, Size, PopperEnvironment, PopperOptions?)"/> runs the pipeline
/// <c>offset → conditional shift and flip → size → conditional arrow → transform
/// origin → conditional hide</c>.
/// </summary>
public static class PopperLayout
{
    /// <summary>
    /// The ordered middleware pipeline:
    /// shift/flip are optional behind <see cref="PopperOptions.AvoidCollisions"/>,
    /// the hide middleware only runs when <see cref="PopperOptions.HideWhenDetached"/>
    /// is set, and the arrow middleware runs only when an arrow size is present.
    /// </summary>
    public static List<PopperMiddleware> CreateMiddleware(PopperOptions options)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        float arrowWidth = options.ArrowSize?.Width ?? 0f;
        float arrowHeight = options.ArrowSize?.Height ?? 0f;
        bool hasBoundary = options.CollisionBoundary is not null;
        var detect = new DetectOverflowOptions
        {
            Padding = options.CollisionPadding,
            Boundary = options.CollisionBoundary,
            AltBoundary = hasBoundary
        };

        // Offset runs first, so every later middleware sees the gap. The main-axis distance
        // includes the arrow height to leave room for the arrow: SideOffset 4 with a 5px arrow
        // gives 9px. Fin turns NaN or infinity into 0.
        var list = new List<PopperMiddleware>(7)
        {
            new OffsetMiddleware(Fin(options.SideOffset) + Fin(arrowHeight))
            {
                AlignmentAxis = Fin(options.AlignOffset)
            }
        };

        if (options.AvoidCollisions)
        {
            // Shift runs before flip and only on the main axis; the limiter is attached only for
            // Partial sticky.
            list.Add(new ShiftMiddleware
            {
                MainAxis = true,
                CrossAxis = false,
                Limiter = options.Sticky == PopperSticky.Partial ? new LimitShift() : null,
                Overflow = detect
            });
            list.Add(new FlipMiddleware
            {
                Overflow = detect
            });
        }

        // Size runs after shift and flip so available space is measured at the final placement.
        list.Add(new SizeMiddleware { Overflow = detect });

        if (options.ArrowSize is { } arrowSize)
        {
            // Arrow comes after the middleware above, so it sees the position they settled.
            list.Add(new ArrowMiddleware(arrowSize) { Padding = options.ArrowPadding });
        }

        // Transform origin always runs; without an arrow both dimensions are 0.
        list.Add(new TransformOriginMiddleware(arrowWidth, arrowHeight));

        if (options.HideWhenDetached)
        {
            // Hide runs last and takes the padding and boundary directly rather than the shared
            // overflow options.
            list.Add(new HideMiddleware(HideStrategy.ReferenceHidden)
            {
                Padding = options.CollisionPadding,
                Boundary = options.CollisionBoundary
            });
        }

        return list;
    }

    /// <summary>
    /// Computes the floating element's position from the anchor, content size, environment
    /// and options in one pass. <paramref name="options"/> defaults to
    /// <see cref="PopperOptions.Default"/>.
    /// </summary>
    public static PopperLayoutResult Compute(Rect anchor, Size content, PopperEnvironment environment, PopperOptions? options = null)
    {
        // NaN and infinite inputs become 0 and negative sizes are clamped to 0 before the engine
        // sees them.
        options ??= PopperOptions.Default;
        anchor = Sanitize(anchor);
        content = new Size(Math.Max(0f, Fin(content.Width)), Math.Max(0f, Fin(content.Height)));

        var placement = new Placement(options.Side, options.Align);
        var middleware = CreateMiddleware(options);
        var computation = PopperEngine.ComputePosition(anchor, content, environment, placement, middleware);

        float x = computation.X;
        float y = computation.Y;
        // Only the emitted X/Y are snapped; Computation keeps the unsnapped values. Example: ratio
        // 2, x 10.3 gives floor(20.6 + 0.5) / 2 = 10.5. A ratio of 0, NaN or infinity skips
        // snapping.
        float ratio = options.DevicePixelRatio;
        if (ratio > 0f && !float.IsInfinity(ratio))
        {
            // Deterministic floor(n + 0.5) (round half up, both signs) — `Math.Round`'s default
            // banker's rounding would snap a .5 to the even pixel.
            x = (float)(Math.Floor((double)x * ratio + 0.5) / ratio);
            y = (float)(Math.Floor((double)y * ratio + 0.5) / ratio);
        }

        return new PopperLayoutResult(computation, x, y, computation.Data.Size);
    }

    private static float Fin(float v) => (float.IsNaN(v) || float.IsInfinity(v)) ? 0f : v;

    private static Rect Sanitize(Rect r) => new(Fin(r.X), Fin(r.Y), Math.Max(0f, Fin(r.Width)), Math.Max(0f, Fin(r.Height)));
}
