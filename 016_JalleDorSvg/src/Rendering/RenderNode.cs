/*
 * Replays a retained tree onto a DrawingContext: each node's Emit opens at most one scope (a layer
 * when it is translucent, otherwise Save/Restore when it has a transform or clip), applies
 * Transform, then ClipRect, then Clip, and calls the subclass's EmitContent. Groups recurse into
 * their children, shapes fill and stroke one path, images draw a bitmap, and text rebuilds its
 * spans for a text renderer. currentColor is passed unchanged down every Emit call and is only
 * read where a RenderPaint resolves, while DependsOnCurrentColor reports whether any paint in a
 * subtree reads it.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;

namespace JalleDor.Svg.Rendering;

/// <summary>
/// Retained node model for raw SVG: converted once at construction, rendered many times
/// with only a currentColor binding. Each node draws in its own user space: Transform
/// carries the element's effective transform, ClipRect/Clip carry the clip rectangle and
/// clip path, Opacity composites &lt;g opacity&gt; via a layer.
/// </summary>
/// <remarks>
/// Closed hierarchy: abstract base with <c>RenderGroup</c>, <c>RenderShape</c>,
/// <c>RenderImage</c> and <c>RenderText</c>.
/// </remarks>
internal closed class RenderNode
{
    public Rect? ClipRect;
    public VectorPath? Clip;

    protected abstract void EmitContent(DrawingContext dc, Color currentColor, SvgTextRenderer? textRenderer);

    public abstract bool DependsOnCurrentColor { get; }

    public void Emit(DrawingContext dc, Color currentColor, SvgTextRenderer? textRenderer = null)
    {
        // Opacity below 1 takes the layer branch even when the node also has a transform or clip,
        // because the layer is popped afterwards and so also scopes those changes; Opacity 0.5
        // gives group true and Save is never called.
        bool group = Opacity < 1f;
        // A node at full opacity with an identity Transform and no clips pushes nothing at all, so
        // it costs no Save/Restore pair.
        bool scoped = !Transform.IsIdentity || ClipRect is not null || Clip is not null;
        if (group)
        {
            // <g opacity>: a layer composites EmitContent as a unit.
            var options = new LayerOptions(Opacity, blendMode: default, bounds: Bounds is { IsEmpty: false } b ? b : null);
            dc.PushLayer(ref options);
        }
        else if (scoped)
        {
            dc.Save();
        }

        // Transform goes first so that ClipRect and Clip below are read in this node's own user
        // space.
        if (!Transform.IsIdentity) dc.Transform(ref Transform);
        if (ClipRect is { } clip) dc.ClipRect(clip);
        if (Clip is not null) dc.ClipPath(Clip);

        EmitContent(dc, currentColor, textRenderer);

        // Closes whichever single scope was opened above, in the same order of tests, so pushes
        // and pops stay balanced.
        if (group) dc.PopLayer();
        else if (scoped) dc.Restore();
    }

    public Matrix3x2 Transform = Matrix3x2.Identity;
    public float Opacity = 1f;
    /// <summary>Unclipped-subtree bounds in local (post-Transform) space, for layer allocation.</summary>
    public Rect LocalBBox = Rect.Empty;
    /// <summary>Subtree bounds under <see cref="Transform"/> alone (before ClipRect/Clip), for layer bounds.</summary>
    public Rect Bounds = Rect.Empty;
}

internal sealed class RenderGroup(RenderNode[] children) : RenderNode
{
    public RenderNode[] Children { get; } = children;

    protected override void EmitContent(DrawingContext dc, Color currentColor, SvgTextRenderer? textRenderer)
    {
        // Children draw in array order, so later ones paint over earlier ones; each child does its
        // own scoping.
        foreach (var child in Children)
        {
            child.Emit(dc, currentColor, textRenderer);
        }
    }

    public override bool DependsOnCurrentColor
    {
        get
        {
            // Stops at the first child that needs currentColor; an empty group gives false.
            foreach (var child in Children)
            {
                if (child.DependsOnCurrentColor) return true;
            }

            return false;
        }
    }
}

internal sealed class RenderShape(VectorPath path, RenderPaint? fill, RenderPaint? stroke, Stroke? strokeStyle, bool strokeFirst) : RenderNode
{
    public VectorPath Path { get; } = path;
    public RenderPaint? Fill { get; } = fill;
    public RenderPaint? StrokePaint { get; } = stroke;
    public Stroke? StrokeStyle { get; } = strokeStyle;
    public bool StrokeFirst { get; } = strokeFirst;

    protected override void EmitContent(DrawingContext dc, Color currentColor, SvgTextRenderer? textRenderer)
    {
        // With StrokeFirst the stroke is drawn under the fill; otherwise fill, then stroke on top.
        // EmitStroke runs in exactly one of the two places.
        if (StrokeFirst) EmitStroke(dc, currentColor);
        // A null Fill draws no fill at all.
        if (Fill is not null) dc.FillPath(Path, Fill.Resolve(currentColor));
        if (!StrokeFirst) EmitStroke(dc, currentColor);
    }

    private void EmitStroke(DrawingContext dc, Color currentColor)
    {
        // Both the paint and the stroke style are needed; if either is null nothing is stroked.
        if (StrokePaint is not null && StrokeStyle is not null)
        {
            dc.StrokePath(Path, StrokePaint.Resolve(currentColor), StrokeStyle);
        }
    }

    public override bool DependsOnCurrentColor =>
        (Fill is not null && Fill.DependsOnCurrentColor) ||
        (StrokePaint is not null && StrokePaint.DependsOnCurrentColor);
}

internal sealed class RenderImage(Bitmap image, Rect source, Rect destination, ImageSampling sampling, float opacity) : RenderNode
{
    public Bitmap Image { get; } = image;
    public Rect Source { get; } = source;
    public Rect Destination { get; } = destination;
    public ImageSampling Sampling { get; } = sampling;
    public float ImageOpacity { get; } = opacity;

    protected override void EmitContent(DrawingContext dc, Color currentColor, SvgTextRenderer? textRenderer)
    {
        // ImageOpacity is applied by the draw call itself, apart from the node's Opacity, which
        // Emit applies through a layer.
        dc.DrawImage(Image, Source, Destination, Sampling, ImageOpacity);
    }

    /// <summary>
    /// A bitmap has no paint, so it never needs currentColor.
    /// </summary>
    public override bool DependsOnCurrentColor => false;
}

internal sealed class RenderText(
    float x,
    float y,
    RenderTextSpan[] spans,
    SvgTextRenderer? defaultRenderer) : RenderNode
{
    private readonly SvgTextRenderer? _defaultRenderer = defaultRenderer;

    public float X { get; } = x;
    public float Y { get; } = y;
    public RenderTextSpan[] Spans { get; } = spans;

    protected override void EmitContent(DrawingContext dc, Color currentColor, SvgTextRenderer? textRenderer)
    {
        // A renderer passed to Emit wins over the one given at construction; with neither, or with
        // no spans, the text is skipped without error.
        var renderer = textRenderer ?? _defaultRenderer;
        if (renderer is null || Spans.Length == 0) return;

        // A new array is built on every draw because each span's fill and stroke are resolved
        // against this call's currentColor.
        var spans = new SvgTextSpan[Spans.Length];
        for (int i = 0; i < Spans.Length; i++)
        {
            var span = Spans[i];
            spans[i] = new SvgTextSpan(
                span.Text,
                span.X,
                span.Y,
                span.Dx,
                span.Dy,
                span.FontFamily,
                span.FontSize,
                span.FontWeight,
                span.FontStyle,
                span.TextAnchor,
                span.DominantBaseline,
                span.LetterSpacing,
                span.Decoration,
                span.Fill?.Resolve(currentColor),
                span.Stroke?.Resolve(currentColor),
                span.StrokeStyle,
                span.Opacity);
        }

        // All spans go to the renderer together as one block anchored at this node's X and Y.
        renderer.DrawText(dc, new SvgTextBlock(X, Y, spans));
    }

    public override bool DependsOnCurrentColor
    {
        get
        {
            // True as soon as any span's fill or stroke needs currentColor; no spans gives false.
            foreach (var span in Spans)
            {
                if (span.DependsOnCurrentColor) return true;
            }

            return false;
        }
    }
}

/// <summary>
/// One converted text span: its text, position, offsets, font and decoration, with fill
/// and stroke as <see cref="RenderPaint"/>s resolved against currentColor when drawn.
/// </summary>
internal sealed class RenderTextSpan(
    string text,
    float? x,
    float? y,
    float dx,
    float dy,
    string? fontFamily,
    float fontSize,
    int fontWeight,
    SvgFontStyle fontStyle,
    SvgTextAnchor textAnchor,
    SvgDominantBaseline dominantBaseline,
    float letterSpacing,
    SvgTextDecoration decoration,
    RenderPaint? fill,
    RenderPaint? stroke,
    Stroke? strokeStyle,
    float opacity)
{
    public string Text { get; } = text;
    public float? X { get; } = x;
    public float? Y { get; } = y;
    public float Dx { get; } = dx;
    public float Dy { get; } = dy;
    public string? FontFamily { get; } = fontFamily;
    public float FontSize { get; } = fontSize;
    public int FontWeight { get; } = fontWeight;
    public SvgFontStyle FontStyle { get; } = fontStyle;
    public SvgTextAnchor TextAnchor { get; } = textAnchor;
    public SvgDominantBaseline DominantBaseline { get; } = dominantBaseline;
    public float LetterSpacing { get; } = letterSpacing;
    public SvgTextDecoration Decoration { get; } = decoration;
    public RenderPaint? Fill { get; } = fill;
    public RenderPaint? Stroke { get; } = stroke;
    public Stroke? StrokeStyle { get; } = strokeStyle;
    public float Opacity { get; } = opacity;

    public bool DependsOnCurrentColor =>
        (Fill is not null && Fill.DependsOnCurrentColor) ||
        (Stroke is not null && Stroke.DependsOnCurrentColor);
}
