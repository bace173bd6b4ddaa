using JalleDor.Foundation;

namespace JalleDor.Css.Values;

/// <summary>Specified <c>background</c> image layers.
/// <see cref="Layers"/> preserves the stacking order; <see cref="Computed"/> is
/// the shared resolved list when every layer is context-free.</summary>
internal sealed class ImageListValue(IReadOnlyList<SpecifiedImage> layers, ImageList? computed) : CssValue
{
    public IReadOnlyList<SpecifiedImage> Layers { get; } = layers;

    /// <summary>
    /// Null when any layer depends on context; each layer is then computed for each use.
    /// </summary>
    public ImageList? Computed { get; } = computed;
}

/// <summary>Specified CSS image layer.</summary>
internal closed class SpecifiedImage
{
    /// <summary>Whether source selection or nested gradient arguments depend on render context.</summary>
    public abstract bool IsContextDependent { get; }

    /// <summary>Compute the render-ready image layer.</summary>
    public abstract CssImage Compute(in LengthContext context);
}

/// <summary>A URL image source. The URL is not retrieved here.</summary>
internal sealed class SpecifiedUrlImage(string url) : SpecifiedImage
{
    /// <summary>
    /// Built once per specified image, so every Compute returns the same object whatever the
    /// context.
    /// </summary>
    private readonly UrlImage _image = new(url);

    /// <summary>URL images are always context-free.</summary>
    public override bool IsContextDependent => false;

    /// <summary>Return the URL image object.</summary>
    public override CssImage Compute(in LengthContext context) => _image;
}

/// <summary>One syntactic color stop or stop hint of a gradient.</summary>
internal readonly struct SpecifiedStop(CssColor color, CalcNode? position, bool hint)
{
    /// <summary>The stop color.</summary>
    public CssColor Color { get; } = color;

    /// <summary>The stop position, or null when omitted.</summary>
    public CalcNode? Position { get; } = position;

    /// <summary>Whether this entry is a stop hint rather than a color stop.</summary>
    public bool IsHint { get; } = hint;
}

/// <summary>Specified CSS gradient layer before percentage/length/color context resolution.
/// Color-interpolation modifiers are carried here for all three gradient kinds.</summary>
internal closed class SpecifiedGradient : SpecifiedImage
{
    /// <summary>
    /// Set from the stops only; geometry joins in through ExtraContextDependent when queried.
    /// </summary>
    private readonly bool _contextDependent;

    /// <summary>Create a gradient specification and snapshot its syntactic stops.</summary>
    protected SpecifiedGradient(bool repeating, SpecifiedStop[] stops)
    {
        Repeating = repeating;
        Stops = stops;
        foreach (var stop in stops)
        {
            // Either a position the context can change or a color that follows the color scheme
            // means per-context computation. One such stop is enough.
            if (stop.Position?.IsContextDependent == true || stop.Color.DependsOnColorScheme)
            {
                _contextDependent = true;
            }
        }
    }

    /// <summary>Whether this is a repeating gradient.</summary>
    public bool Repeating { get; }

    /// <summary>The syntactic color stops retained for late context resolution.</summary>
    public SpecifiedStop[] Stops { get; }

    /// <summary>Color stops or extra gradient geometry that depend on the resolution context.</summary>
    public override bool IsContextDependent => _contextDependent || ExtraContextDependent;

    /// <summary>Whether gradient-specific geometry depends on the resolution context.</summary>
    protected virtual bool ExtraContextDependent => false;

    /// <summary>Color-interpolation method, when written; null otherwise.</summary>
    public CssColorSpace? Interpolation { get; set; }

    /// <summary>Hue interpolation method.</summary>
    public CssHueInterpolation Hue { get; set; }

    /// <summary>Propagate the declared interpolation onto the computed gradient.</summary>
    protected T WithInterpolation<T>(T g) where T : Gradient
    {
        // Read at compute time, so Interpolation or Hue set after construction still reaches the
        // output.
        g.Interpolation = Interpolation;
        g.HueInterpolation = Hue;
        return g;
    }

    /// <summary>Resolve stop positions and colors into render color stops.</summary>
    protected ColorStop[] ComputeStops(in LengthContext context)
    {
        // Same length and order as Stops; a hint keeps its own slot.
        var result = new ColorStop[Stops.Length];
        for (int i = 0; i < Stops.Length; i++)
        {
            var stop = Stops[i];
            var position = stop.Position?.Compute(in context).ToLengthPercentage();
            // A hint has no color and needs its position; Nullable.Value throws
            // InvalidOperationException if a hint arrives without one.
            result[i] = stop.IsHint
                ? ColorStop.Hint(position!.Value)
                : new ColorStop(context.ResolveColor(stop.Color), position);
        }
        return result;
    }
}

/// <summary>Specified <c>linear-gradient()</c> family value.</summary>
internal sealed class SpecifiedLinearGradient(
    double angle,
    GradientCorner corner,
    bool repeating,
    SpecifiedStop[] stops) : SpecifiedGradient(repeating, stops)
{
    /// <summary>The gradient angle.</summary>
    public double Angle { get; } = angle;

    /// <summary>The explicit corner direction, if the specification used one.</summary>
    public GradientCorner Corner { get; } = corner;

    /// <summary>Compute the linear gradient.</summary>
    public override CssImage Compute(in LengthContext context)
        => WithInterpolation(new LinearGradient(Angle, Corner, Repeating, ComputeStops(in context)));
}

/// <summary>Specified <c>radial-gradient()</c> or <c>repeating-radial-gradient()</c> value.
/// Length and center parameters retain the existing calc grammar.</summary>
internal sealed class SpecifiedRadialGradient(
    RadialShape shape,
    RadialSizeKeyword size,
    CalcNode? rx,
    CalcNode? ry,
    CalcNode cx,
    CalcNode cy,
    bool repeating,
    SpecifiedStop[] stops) : SpecifiedGradient(repeating, stops)
{
    /// <summary>The explicit shape, if specified.</summary>
    public RadialShape Shape { get; } = shape;

    /// <summary>The explicit size keyword, if specified.</summary>
    public RadialSizeKeyword Size { get; } = size;

    /// <summary>The X radius expression, if absolute/percentage sizing was specified.</summary>
    public CalcNode? RadiusX { get; } = rx;

    /// <summary>The Y radius expression, if absolute/percentage sizing was specified.</summary>
    public CalcNode? RadiusY { get; } = ry;

    /// <summary>The center X expression from the <c>at</c> position.</summary>
    public CalcNode CenterX { get; } = cx;

    /// <summary>The center Y expression from the <c>at</c> position.</summary>
    public CalcNode CenterY { get; } = cy;

    /// <summary>True when center or radius expressions need a concrete frame.</summary>
    protected override bool ExtraContextDependent => CenterX.IsContextDependent || CenterY.IsContextDependent ||
        RadiusX?.IsContextDependent == true || RadiusY?.IsContextDependent == true;

    /// <summary>Compute the radial gradient.</summary>
    public override CssImage Compute(in LengthContext context)
    {
        // The centers always have an expression, unlike the optional radii.
        var cxValue = CenterX.Compute(in context).ToLengthPercentage();
        var cyValue = CenterY.Compute(in context).ToLengthPercentage();
        // An absent X radius is default. An absent Y radius copies X, so a single radius gives
        // equal axes.
        var rxValue = RadiusX?.Compute(in context).ToLengthPercentage() ?? default;
        var ryValue = RadiusY?.Compute(in context).ToLengthPercentage() ?? rxValue;
        return WithInterpolation(new RadialGradient(Shape, Size, rxValue, ryValue, cxValue, cyValue, Repeating, ComputeStops(in context)));
    }
}

/// <summary>Specified <c>conic-gradient()</c> or <c>repeating-conic-gradient()</c> value.</summary>
internal sealed class SpecifiedConicGradient(
    double from,
    CalcNode cx,
    CalcNode cy,
    bool repeating,
    SpecifiedStop[] stops) : SpecifiedGradient(repeating, stops)
{
    /// <summary>The starting angle.</summary>
    public double From { get; } = from;

    /// <summary>The center X expression from the <c>at</c> position.</summary>
    public CalcNode CenterX { get; } = cx;

    /// <summary>The center Y expression from the <c>at</c> position.</summary>
    public CalcNode CenterY { get; } = cy;

    /// <summary>True when the center expressions need a concrete frame.</summary>
    protected override bool ExtraContextDependent => CenterX.IsContextDependent || CenterY.IsContextDependent;

    /// <summary>Compute the conic gradient.</summary>
    public override CssImage Compute(in LengthContext context)
    {
        var cx = CenterX.Compute(in context).ToLengthPercentage();
        var cy = CenterY.Compute(in context).ToLengthPercentage();
        return WithInterpolation(new ConicGradient(From, cx, cy, Repeating, ComputeStops(in context)));
    }
}
