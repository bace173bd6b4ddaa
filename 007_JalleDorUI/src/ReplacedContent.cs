using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.Css;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Svg;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// Supplies a replaced element's natural size and ratio, and paints it into the content box.
/// </summary>
internal abstract class ReplacedContent
{
    public abstract Size NaturalSize { get; }

    public abstract void Paint(DrawingContext dc, Rect contentBox, ComputedStyle style, float scale);

    /// <summary>Aspect ratio used when the natural size does not define one.</summary>
    public virtual float? NaturalRatio => null;

    /// <summary>Whether the natural size defines the ratio (raster images).</summary>
    public virtual bool SizeDefinesRatio => true;

    /// <summary>Whether a paint-only pass must still run this content's
    /// Paint override.</summary>
    internal virtual bool HasPaintSideEffect => false;

    /// <summary>
    /// Called after the content was painted. Does nothing by default.
    /// </summary>
    public virtual void NotePainted()
    {
    }

    /// <summary>
    /// Saves and rounded-rect-clips to the content box under CSS border-radius
    /// (the square clip when no rounded shape applies and needRect is set).
    /// Pairs with dc.Restore on a true return.
    /// </summary>
    protected static bool BeginContentClip(DrawingContext dc, Rect contentBox, ComputedStyle style,
        Element owner, bool needRect)
    {
        // A rounded shape always clips; needRect matters only when there is none.
        if (ContentShape(contentBox, style, owner) is { } inner)
        {
            dc.Save();
            dc.ClipRoundRect(inner, antiAlias: true);
            return true;
        }
        // Callers skip Restore on a false return, so no Save may happen here.
        if (!needRect) return false;
        dc.Save();
        dc.ClipRect(contentBox, true);
        return true;
    }

    /// <summary>Whether the destination rectangle extends beyond the content box.</summary>
    protected static bool Overflows(Rect dst, Rect contentBox) =>
        dst.Left < contentBox.Left || dst.Top < contentBox.Top
        || dst.Right > contentBox.Right || dst.Bottom > contentBox.Bottom;

    /// <summary>Inner content box corners for border-radius, derived from the geometry.
    /// Null when the outer box has no rounded shape or the geometry is degenerate
    /// (square clip suffices).</summary>
    internal static RoundRect? ContentShape(Rect contentBox, ComputedStyle style, Element owner)
    {
        // Inner radius is the outer radius minus the inset on that axis, floored at 0.
        static Size Shrink(Size s, float w, float j) => new(Math.Max(0f, s.Width - w), Math.Max(0f, s.Height - j));
        var render = (owner is null ? null : owner.Render);
        if (render is null || !render.HasBox) return null; // no box model: square clip
        Rect bc = render.Border;
        if (bc.Width <= 0 || bc.Height <= 0) return null;   // no painted border geometry
        if (contentBox.Width <= 0 || contentBox.Height <= 0) return null;
        // The outer shape is built in border-box local coordinates; only its corner radii are
        // used.
        var outer = BoxPainter.OuterShape(style, new Rect(0, 0, bc.Width, bc.Height));
        if (outer.IsRect) return null;
        var geo = render.Geometry;
        // Insets from the border edge to the content edge, clamped so negative offsets never
        // enlarge radii. Example: radius 20 with a 5 px inset gives 15.
        float iL = Math.Max(0f, geo.ContentX);
        float iT = Math.Max(0f, geo.ContentY);
        float iR = Math.Max(0f, bc.Width - geo.ContentRight);
        float iB = Math.Max(0f, bc.Height - geo.ContentBottom);
        var inner = new RoundRect(contentBox,
            Shrink(outer.TopLeft, iL, iT), Shrink(outer.TopRight, iR, iT),
            Shrink(outer.BottomRight, iR, iB), Shrink(outer.BottomLeft, iL, iB));
        // When every inner radius shrinks to zero, a plain rectangle suffices.
        return inner.IsRect ? null : inner;
    }

    /// <summary>
    /// Releases retained content and background images across a subtree.
    /// A leaf is handled directly without allocating a stack.
    /// </summary>
    internal static void ReleaseSubtree(Element top)
    {
        // Leaf fast path that releases without allocating a stack.
        if (top.ChildCount == 0)
        {
            (top as ReplacedElement)?.ReleaseContent();
            top.BackgroundImages?.Release();
            return;
        }
        // An explicit stack instead of recursion, so deep trees do not grow the call stack.
        // Children are popped in reverse order.
        var work = new Stack<Element>();
        work.Push(top);
        while (work.Count > 0)
        {
            var element = work.Pop();
            (element as ReplacedElement)?.ReleaseContent();
            element.BackgroundImages?.Release();
            var children = element.Children;
            for (int i = 0; i < children.Count; i++) work.Push(children[i]);
        }
    }

    /// <summary>
    /// SVG document pictures: a recording cache keyed on document, size and,
    /// when the document reads it, currentColor. One instance per content owner.
    /// </summary>
    internal sealed class SvgPicture
    {
        private DisplayList _list;
        private SvgDocument _doc;
        private float _w, _h;
        private Color _color;
        public int Recordings { get; private set; }

        /// <summary>The cached picture, re-recorded on document, size, or (when
        /// the document reads currentColor) currentColor change.</summary>
        public DisplayList Get(SvgDocument doc, float width, float height, Color currentColor)
        {
            // currentColor is part of the key only when the document reads it, so other color
            // changes reuse the recording.
            bool usesCc = doc.UsesCurrentColor;
            if (_list is not null && ReferenceEquals(_doc, doc) && _w == width && _h == height
                && (!usesCc || _color.Equals(currentColor)))
                return _list;
            _list = doc.ToDisplayList(new Rect(0, 0, width, height), new SvgRenderOptions { CurrentColor = currentColor });
            // Only one recording is kept, so alternating sizes re-record every time.
            _doc = doc; _w = width; _h = height; _color = currentColor;
            Recordings++;
            return _list;
        }

        public void Draw(DrawingContext dc, SvgDocument doc, Rect destination, Color currentColor)
        {
            // A zero or negative destination skips recording entirely.
            if (destination.Width <= 0 || destination.Height <= 0) return;
            var list = Get(doc, destination.Width, destination.Height, currentColor);
            if (list.IsEmpty) return;
            dc.Save();
            // The picture is recorded at the origin at destination size, so the translation
            // positions it.
            dc.Translate(destination.X, destination.Y);
            dc.DrawDisplayList(list);
            dc.Restore();
        }
    }
}
