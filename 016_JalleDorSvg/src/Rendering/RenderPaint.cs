/*
 * Turns a PaintSource into a Paint for each draw: a fixed paint comes back as is, while a factory
 * is called with currentColor and its result is kept in a one-entry cache keyed on that color.
 * Repeated renders with the same color reuse the cached paint; a new color replaces it.
 */
using System;
using JalleDor.Graphics;

namespace JalleDor.Svg.Rendering;

internal sealed class RenderPaint
{
    /// <summary>
    /// Color and Paint live in one immutable object so _cache swaps them together with a single
    /// reference write, and a reader never pairs one call's color with another's paint.
    /// </summary>
    private sealed class Cache(Color color, Paint paint)
    {
        public readonly Color Color = color;
        public readonly Paint Paint = paint;
    }

    private readonly PaintSource _source;
    private Cache? _cache;

    public RenderPaint(Paint paint)
    {
        _source = new PaintSource(paint);
    }

    public RenderPaint(Func<Color, Paint> factory)
    {
        _source = new PaintSource(factory);
    }

    public bool DependsOnCurrentColor => _source.TryGetValue(out Func<Color, Paint>? _);

    public Paint Resolve(Color currentColor)
    {
        // A default PaintSource fails both TryGetValue checks and reaches the throwing arm.
        return _source switch
        {
            var src when src.TryGetValue(out Paint staticPaint) => staticPaint,
            var src when src.TryGetValue(out Func<Color, Paint>? factory) => ResolveDynamic(factory, currentColor),
            var src when !src.HasValue => throw new InvalidOperationException("RenderPaint source is uninitialized."),
        };
    }

    private Paint ResolveDynamic(Func<Color, Paint> factory, Color currentColor)
    {
        // The field is read once so the color check and the returned paint come from the same
        // cache entry.
        var cache = _cache;
        if (cache is not null && cache.Color == currentColor)
        {
            return cache.Paint;
        }

        var paint = factory(currentColor);
        // Only the latest color is kept: drawing with red, blue, red calls the factory three
        // times.
        _cache = new Cache(currentColor, paint);
        return paint;
    }
}
