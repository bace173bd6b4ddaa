using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;

namespace JalleDor.Svg.Rendering;

/// <summary>
/// The converted form of an SVG paint attribute, chosen once at conversion and reused on
/// every render: <see cref="Paint"/> payload for a self-contained paint, or a
/// <c>Func&lt;Color, Paint&gt;</c> payload for a currentColor-dependent paint that
/// <see cref="RenderPaint"/> specializes on demand.
/// </summary>
/// <remarks>
/// Discriminated union (ADR-008): <c>HasValue</c> is the tag.
/// <c>_tag</c> is the discriminant — <c>0</c> for the parameterless ctor
/// (<c>TryGetValue</c> on a <c>default</c> instance returns <c>false</c> for both
/// arms), <c>TagPaint</c> / <c>TagFactory</c> for the matching payload.
/// </remarks>
[Union]
internal readonly struct PaintSource : IUnion
{
    private const byte TagPaint = 1;
    private const byte TagFactory = 2;

    /// <summary>
    /// Tag 0 is the default(PaintSource) state. Neither TryGetValue succeeds on it and Value is
    /// null.
    /// </summary>
    private readonly byte _tag;
    private readonly Paint _paint;
    private readonly Func<Color, Paint> _factory;

    public PaintSource(Paint paint)
    {
        _tag = TagPaint;
        _paint = paint;
        // The factory stays null in the paint arm. It is read only when the tag is TagFactory.
        _factory = null!;
    }

    public PaintSource(Func<Color, Paint> factory)
    {
        _tag = TagFactory;
        _paint = default;
        _factory = factory;
    }

    public bool HasValue => _tag != 0;

    /// <summary>
    /// The Paint arm is returned boxed as object.
    /// </summary>
    public object? Value => _tag switch
    {
        TagPaint => _paint,
        TagFactory => _factory,
        _ => null,
    };

    public bool TryGetValue(out Paint paint)
    {
        if (_tag == TagPaint)
        {
            paint = _paint;
            return true;
        }

        // Paint is set to default whenever the paint arm isn't held.
        paint = default;
        return false;
    }

    public bool TryGetValue([NotNullWhen(true)] out Func<Color, Paint>? factory)
    {
        if (_tag == TagFactory)
        {
            factory = _factory;
            return true;
        }

        factory = null;
        return false;
    }
}
