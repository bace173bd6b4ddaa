/*
 * Computes where painted content lands once clips, filters and transforms apply, for damage
 * tracking, hit mapping and clip shapes. FinishInk sizes each box's ink by inflating content ink
 * for filters and then projecting it through the box's 2D or perspective transform.
 * MapDamageToRoot and InkInRoot walk from an element to the root, gathering transforms across
 * preserve-3d chains and projecting once per 3D context. BuildClipPath resolves CSS clip-path
 * shapes against a reference box. The public mapping methods compose per-box transforms from the
 * element outward, using the 4x4 path only when the result is non-affine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Diagnostics;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Layout;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    /// <summary>
    /// Bounds of a rect under a homogeneous 4x4 transform. Corners with W below 0.0001 lie behind
    /// the near plane and are not divided. Where an edge crosses that plane, the crossing point at
    /// W = 0.0001 is added instead. Returns default when both dimensions are non-positive or no
    /// point is visible, and clamps every edge to ±1e6 so huge projections stay finite.
    /// </summary>
    internal static Rect ProjectBounds4x4(Rect r, in Matrix4x4 m)
    {
        // A rect that is thin in only one dimension still passes this check and is projected.
        if (r.Width <= 0f && r.Height <= 0f)
            return default;

        Span<Vector4> corners = stackalloc Vector4[4];
        corners[0] = ProjectPoint(r.Left, r.Top, in m);
        corners[1] = ProjectPoint(r.Right, r.Top, in m);
        corners[2] = ProjectPoint(r.Right, r.Bottom, in m);
        corners[3] = ProjectPoint(r.Left, r.Bottom, in m);

        float minX = float.PositiveInfinity;
        float minY = float.PositiveInfinity;
        float maxX = float.NegativeInfinity;
        float maxY = float.NegativeInfinity;
        bool any = false;

        for (int i = 0; i < 4; i++)
        {
            Vector4 from = corners[i];
            // Masking with 3 wraps the last corner back to the first, so all four edges are
            // visited.
            Vector4 to = corners[(i + 1) & 3];
            bool fromVisible = from.W >= 0.0001f;
            bool toVisible = to.W >= 0.0001f;
            if (fromVisible)
                ExpandBounds(from.X / from.W, from.Y / from.W, ref minX, ref minY, ref maxX, ref maxY, ref any);

            // Clip the edge against the near plane where it crosses it.
            if (fromVisible != toVisible)
            {
                float dw = to.W - from.W;
                if (MathF.Abs(dw) > 1e-12f)
                {
                    // Parametric position along the edge where W equals the threshold. The dw
                    // guard skips edges whose W barely changes.
                    float t = (0.0001f - from.W) / dw;
                    // The point was interpolated to W = 0.0001, so dividing by that constant
                    // completes the perspective divide.
                    float x = (from.X + (to.X - from.X) * t) / 0.0001f;
                    float y = (from.Y + (to.Y - from.Y) * t) / 0.0001f;
                    ExpandBounds(x, y, ref minX, ref minY, ref maxX, ref maxY, ref any);
                }
            }
        }

        if (!any)
            return default;

        minX = Math.Clamp(minX, -1e6f, 1e6f);
        minY = Math.Clamp(minY, -1e6f, 1e6f);
        maxX = Math.Clamp(maxX, -1e6f, 1e6f);
        maxY = Math.Clamp(maxY, -1e6f, 1e6f);
        return Rect.FromLTRB(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Converts the parsed CSS filter list into graphics operations in list order. Function kinds
    /// the switch does not name are skipped. Returns null rather than an empty Filter when nothing
    /// was produced, so callers can test for null.
    /// </summary>
    private static Filter? ToFilter(ComputedStyle s, CssFilterList list)
    {
        var operations = new List<FilterOperation>(list.Functions.Count);
        foreach (CssFilterFunction function in list.Functions)
        {
            switch (function.Kind)
            {
                case CssFilterKind.Blur:
                    operations.Add(FilterOperation.Blur(function.Amount));
                    break;
                case CssFilterKind.Brightness:
                    operations.Add(FilterOperation.Brightness(function.Amount));
                    break;
                case CssFilterKind.Contrast:
                    operations.Add(FilterOperation.Contrast(function.Amount));
                    break;
                case CssFilterKind.Grayscale:
                    operations.Add(FilterOperation.Grayscale(function.Amount));
                    break;
                case CssFilterKind.HueRotate:
                    operations.Add(FilterOperation.HueRotate(function.Amount));
                    break;
                case CssFilterKind.Invert:
                    operations.Add(FilterOperation.Invert(function.Amount));
                    break;
                case CssFilterKind.Opacity:
                    operations.Add(FilterOperation.Opacity(function.Amount));
                    break;
                case CssFilterKind.Saturate:
                    operations.Add(FilterOperation.Saturate(function.Amount));
                    break;
                case CssFilterKind.Sepia:
                    operations.Add(FilterOperation.Sepia(function.Amount));
                    break;
                case CssFilterKind.DropShadow:
                    // Drop shadow receives half of Amount, while blur receives Amount unchanged.
                    // Its color is resolved against the style so currentColor-like values settle
                    // here.
                    operations.Add(FilterOperation.DropShadow(function.OffsetX, function.OffsetY, function.Amount / 2f, s.ResolveColor(function.Color)));
                    break;
            }
        }

        return operations.Count != 0 ? new Filter(operations) : null;
    }

    /// <summary>
    /// Grows a rect to cover pixels a filter can paint outside it. Example: _scale 2 gives pad
    /// 4/2+1 = 3, so a blur with deviation 5 adds 4*5+3 = 23 on every side. Colour-matrix
    /// operations add nothing, and each side's total is capped at 1e6.
    /// </summary>
    private Rect InflateForFilter(Filter f, Rect r)
    {
        if (r.Width <= 0f && r.Height <= 0f)
            return r;

        // The pad grows as scale drops, and the 0.25 floor caps it at 17.
        float pad = 4f / Math.Max(0.25f, _scale) + 1f;
        float left = 0f;
        float top = 0f;
        float right = 0f;
        float bottom = 0f;

        IReadOnlyList<FilterOperation> operations = f.Operations;
        for (int i = 0; i < operations.Count; i++)
        {
            switch (operations[i])
            {
                case ColorMatrixFilterOperation:
                    break;
                case BlurFilterOperation blur:
                {
                    float x = blur.StdDeviationX > 0f ? 4f * blur.StdDeviationX + pad : 0f;
                    float y = blur.StdDeviationY > 0f ? 4f * blur.StdDeviationY + pad : 0f;
                    left += x;
                    right += x;
                    top += y;
                    bottom += y;
                    break;
                }
                case DropShadowFilterOperation shadow:
                {
                    float x = shadow.StdDeviationX > 0f ? 4f * shadow.StdDeviationX + pad : 0f;
                    float y = shadow.StdDeviationY > 0f ? 4f * shadow.StdDeviationY + pad : 0f;
                    // The shadow moves by its offset, so each side takes blur reach minus or plus
                    // the offset, plus 1. Example: reach 23 and OffsetX 10 give left 14 and right
                    // 34.
                    left += Math.Max(0f, x - shadow.OffsetX) + 1f;
                    right += Math.Max(0f, x + shadow.OffsetX) + 1f;
                    top += Math.Max(0f, y - shadow.OffsetY) + 1f;
                    bottom += Math.Max(0f, y + shadow.OffsetY) + 1f;
                    break;
                }
            }
        }

        return Rect.FromLTRB(
            r.Left - Math.Min(left, 1e6f),
            r.Top - Math.Min(top, 1e6f),
            r.Right + Math.Min(right, 1e6f),
            r.Bottom + Math.Min(bottom, 1e6f));
    }

    /// <summary>
    /// Sets ContentInkLocal and Ink for a box. The order matters: filter inflation runs before the
    /// transform, because filters act in the box's own space. The transform then maps the inflated
    /// rect outward.
    /// </summary>
    private void FinishInk(RenderBox b, Rect contentInk)
    {
        // Stored relative to the border box origin. A rect with both dimensions non-positive is
        // stored as default.
        b.ContentInkLocal = contentInk.Width <= 0f && contentInk.Height <= 0f
            ? default
            : contentInk.Offset(-b.Border.X, -b.Border.Y);
        // Runs before the effect flags and the filter below are read.
        EnsureEffects(b);

        // A preserve-3d context root takes its ink from its whole 3D subtree instead of its own
        // content.
        if (Is3DContextRoot(b))
        {
            Rect contextInk = Compute3DContextInk(b);
            if (_inlineFilterAtomics.Count > 0)
                contextInk = InflateForInlineGroups(b, contextInk);
            if (!contextInk.IsFinite)
                contextInk = Rect.FromLTRB(-1e7f, -1e7f, 1e7f, 1e7f);
            b.Ink = contextInk;
            return;
        }

        if (!b.HasEffects)
        {
            b.Ink = _inlineFilterAtomics.Count > 0 ? InflateForInlineGroups(b, contentInk) : contentInk;
            return;
        }

        // Effects that make the box invisible leave it no ink at all.
        if (b.EffectsInvisible)
        {
            b.Ink = default;
            return;
        }

        Rect ink = contentInk;
        Filter? filter = b.Filter;
        if (filter != null)
            ink = InflateForFilter(filter, ink);

        // Perspective transforms need the near-plane clipping of ProjectBounds4x4. Plain 2D
        // transforms use the cheaper TransformBounds.
        if (b.HasPerspectiveTransform && (ink.Width > 0f || ink.Height > 0f))
        {
            Matrix4x4 transform3D = b.Transform3D;
            ink = ProjectBounds4x4(ink, in transform3D);
        }
        else if (b.HasTransform && (ink.Width > 0f || ink.Height > 0f))
        {
            Matrix3x2 transform = b.Transform;
            ink = ink.TransformBounds(ref transform);
        }

        if (_inlineFilterAtomics.Count > 0)
            ink = InflateForInlineGroups(b, ink);
        if (!ink.IsFinite)
            ink = Rect.FromLTRB(-1e7f, -1e7f, 1e7f, 1e7f);
        b.Ink = ink;
    }

    /// <summary>
    /// Resolves the CSS geometry box as a rounded shape derived from the border-box outer shape.
    /// Kinds without their own case, including border-box, return the outer shape.
    /// </summary>
    private RoundRect ReferenceBox(RenderBox b, ComputedStyle s, CssGeometryBox box)
    {
        RoundRect outer = BoxPainter.OuterShape(s, b.Border);
        switch (box)
        {
            case CssGeometryBox.PaddingBox:
            {
                BoxPainter.BorderWidths widths = BoxPainter.GetBorderWidths(s, _scale);
                return BoxPainter.InnerShape(in outer, in widths);
            }
            case CssGeometryBox.ContentBox:
            case CssGeometryBox.FillBox:
            {
                // Content and fill boxes inset each side by the larger of the border width and the
                // distance to the content edge. That way the inset never falls inside the border.
                BoxPainter.BorderWidths border = BoxPainter.GetBorderWidths(s, _scale);
                Rect rect = b.Border;
                float left = b.ContentX - rect.Left;
                float top = b.ContentY - rect.Top;
                float right = rect.Right - (b.ContentX + b.ContentWidth);
                float bottom = rect.Bottom - (b.ContentY + b.ContentHeight);
                var widths = new BoxPainter.BorderWidths(
                    Math.Max(border.Top, top),
                    Math.Max(border.Right, right),
                    Math.Max(border.Bottom, bottom),
                    Math.Max(border.Left, left));
                return BoxPainter.InnerShape(in outer, in widths);
            }
            case CssGeometryBox.MarginBox:
            {
                // Without layout margin data the border box is used. Negative margins are ignored,
                // and the outer corner radii are kept unchanged.
                BoxEdges? margin = b.Layout?.Margin;
                if (margin is not BoxEdges edges)
                    return outer;
                Rect rect = b.Border;
                return new RoundRect(
                    Rect.FromLTRB(
                        rect.Left - Math.Max(0f, edges.Left),
                        rect.Top - Math.Max(0f, edges.Top),
                        rect.Right + Math.Max(0f, edges.Right),
                        rect.Bottom + Math.Max(0f, edges.Bottom)),
                    outer.TopLeft, outer.TopRight, outer.BottomRight, outer.BottomLeft);
            }
            default:
                return outer;
        }
    }

    /// <summary>
    /// Builds the clip path for a clip-path value, with every coordinate resolved against the
    /// reference box. Invalid radii or points give a zero-size path at the box origin, which clips
    /// everything. A non-finite inset rect or an unhandled shape kind gives null instead.
    /// </summary>
    private VectorPath? BuildClipPath(RenderBox b, ComputedStyle s, CssClipPath cp)
    {
        RoundRect reference = ReferenceBox(b, s, cp.GeometryBox);
        Rect bounds = reference.Rect;

        if (cp.Kind == CssClipPathKind.Box)
            return reference.IsRect ? VectorPath.FromRect(bounds) : VectorPath.FromRoundRect(ref reference);

        float width = bounds.Width;
        float height = bounds.Height;

        switch (cp.ShapeKind)
        {
            case CssBasicShapeKind.Inset:
            {
                float top = cp.InsetTop.Resolve(height);
                float right = cp.InsetRight.Resolve(width);
                float bottom = cp.InsetBottom.Resolve(height);
                float left = cp.InsetLeft.Resolve(width);

                // Opposing insets larger than the box are scaled down together. Example: width
                // 100, left 80 and right 40 give k = 100/120, so left becomes 66.7 and right 33.3.
                if (left + right > width && left + right > 0f)
                {
                    float k = width / (left + right);
                    left *= k;
                    right *= k;
                }
                if (top + bottom > height && top + bottom > 0f)
                {
                    float k = height / (top + bottom);
                    top *= k;
                    bottom *= k;
                }

                // Right and bottom are held at or beyond left and top, so the rect cannot invert.
                Rect inner = Rect.FromLTRB(
                    bounds.Left + left,
                    bounds.Top + top,
                    Math.Max(bounds.Left + left, bounds.Right - right),
                    Math.Max(bounds.Top + top, bounds.Bottom - bottom));
                if (!inner.IsFinite)
                    return null;

                // Corner radii resolve against the inset rect's size. A NaN, non-finite or
                // non-positive component makes that corner square.
                Size Corner(CornerRadius radius)
                {
                    float h = radius.Horizontal.Resolve(inner.Width);
                    float v = radius.Vertical.Resolve(inner.Height);
                    if (!(h > 0f) || !(v > 0f) || !IsFinite(h) || !IsFinite(v))
                        return default;
                    return new Size(h, v);
                }

                IReadOnlyList<CornerRadius> radii = cp.InsetRadii;
                // Radii are used only when exactly four are given. When all four resolve square,
                // the plain rect path is returned.
                if (radii.Count == 4)
                {
                    var rounded = new RoundRect(inner, Corner(radii[0]), Corner(radii[1]), Corner(radii[2]), Corner(radii[3]));
                    if (!rounded.IsRect)
                        return VectorPath.FromRoundRect(ref rounded);
                }
                return VectorPath.FromRect(inner);
            }
            case CssBasicShapeKind.Circle:
            {
                float cx = bounds.Left + cp.Center.X.Resolve(width);
                float cy = bounds.Top + cp.Center.Y.Resolve(height);
                float toLeft = cx - bounds.Left;
                float toRight = bounds.Right - cx;
                float toTop = cy - bounds.Top;
                float toBottom = bounds.Bottom - cy;

                // Closest- and farthest-side compare all four distances, using absolute values
                // because the center may lie outside the box. An explicit radius resolves against
                // sqrt((w²+h²)/2). Example: 300×400 gives about 353.6.
                float radius = cp.RadiusXKind switch
                {
                    CssShapeRadiusKind.ClosestSide => Math.Min(Math.Min(Math.Abs(toLeft), Math.Abs(toRight)), Math.Min(Math.Abs(toTop), Math.Abs(toBottom))),
                    CssShapeRadiusKind.FarthestSide => Math.Max(Math.Max(Math.Abs(toLeft), Math.Abs(toRight)), Math.Max(Math.Abs(toTop), Math.Abs(toBottom))),
                    _ => cp.RadiusX.Resolve((float)Math.Sqrt((width * width + height * height) / 2f)),
                };

                if (!(radius > 0f) || !IsFinite(radius) || !IsFinite(cx) || !IsFinite(cy))
                    return EmptyClip(bounds);
                return VectorPath.FromEllipse(new Rect(cx - radius, cy - radius, 2f * radius, 2f * radius));
            }
            case CssBasicShapeKind.Ellipse:
            {
                float cx = bounds.Left + cp.Center.X.Resolve(width);
                float cy = bounds.Top + cp.Center.Y.Resolve(height);
                float toLeft = Math.Abs(cx - bounds.Left);
                float toRight = Math.Abs(bounds.Right - cx);
                float toTop = Math.Abs(cy - bounds.Top);
                float toBottom = Math.Abs(bounds.Bottom - cy);

                // An ellipse picks each axis separately: rx from the left and right distances, ry
                // from top and bottom. Explicit radii resolve against width and height.
                float rx = cp.RadiusXKind switch
                {
                    CssShapeRadiusKind.ClosestSide => Math.Min(toLeft, toRight),
                    CssShapeRadiusKind.FarthestSide => Math.Max(toLeft, toRight),
                    _ => cp.RadiusX.Resolve(width),
                };
                float ry = cp.RadiusYKind switch
                {
                    CssShapeRadiusKind.ClosestSide => Math.Min(toTop, toBottom),
                    CssShapeRadiusKind.FarthestSide => Math.Max(toTop, toBottom),
                    _ => cp.RadiusY.Resolve(height),
                };

                if (!(rx > 0f) || !(ry > 0f) || !IsFinite(rx) || !IsFinite(ry) || !IsFinite(cx) || !IsFinite(cy))
                    return EmptyClip(bounds);
                return VectorPath.FromEllipse(new Rect(cx - rx, cy - ry, 2f * rx, 2f * ry));
            }
            case CssBasicShapeKind.Polygon:
            {
                IReadOnlyList<(JalleDor.Css.Values.LengthPercentage X, JalleDor.Css.Values.LengthPercentage Y)> points = cp.Points;
                // A polygon needs at least three points to cover any area, and one non-finite
                // point voids the whole clip.
                if (points.Count < 3)
                    return EmptyClip(bounds);

                var builder = new PathBuilder();
                for (int i = 0; i < points.Count; i++)
                {
                    var (x, y) = points[i];
                    var point = new Point(bounds.Left + x.Resolve(width), bounds.Top + y.Resolve(height));
                    if (!IsFinite(point.X) || !IsFinite(point.Y))
                        return EmptyClip(bounds);
                    if (i == 0)
                        builder.MoveTo(point);
                    else
                        builder.LineTo(point);
                }
                builder.Close();

                VectorPath path = builder.ToPath();
                // The path keeps its own fill rule unless even-odd is requested.
                return cp.FillRule == CssFillRule.EvenOdd ? path.WithFillRule(FillRule.EvenOdd) : path;
            }
            default:
                return null;
        }
    }

    private static VectorPath EmptyClip(Rect box)
    {
        return VectorPath.FromRect(new Rect(box.Left, box.Top, 0f, 0f));
    }

    /// <summary>
    /// Maps a rect from an element's space up to the root. Boxes in a preserve-3d chain combine
    /// their perspective and transform into one matrix. That matrix is projected only when the
    /// chain ends, so intermediate flattening does not lose depth. With System.Numerics row
    /// vectors, accumulated * next applies the inner box first. A walk longer than MaxMapSteps
    /// returns a ±1e7 rect.
    /// </summary>
    private Rect MapDamageToRoot(Element? from, Rect r)
    {
        int steps = 0;
        bool pending = false;
        Matrix4x4 accumulated = Matrix4x4.Identity;

        for (Element? node = from; node != null; node = node.Parent)
        {
            if (++steps > MaxMapSteps)
                return Rect.FromLTRB(-1e7f, -1e7f, 1e7f, 1e7f);

            // Elements without a render box add no transform and are passed over.
            RenderBox? box = node.Render;
            if (box is null)
                continue;

            if (UsedPreserve3D(box))
            {
                ComputedStyle style = box.Style;
                if (style.Perspective >= 0f && CssTransforms.GetChildPerspective(style, box.Border) is Matrix4x4 perspective)
                {
                    accumulated = pending ? accumulated * perspective : perspective;
                    pending = true;
                }
                if (HasTransformStyle(style))
                {
                    Matrix4x4 transform = BoxTransform(box, style);
                    accumulated = pending ? accumulated * transform : transform;
                    pending = true;
                }
                // Leaving the 3D context: the parent's perspective is added, the rect is projected
                // once, and accumulation restarts.
                if (!IsParentPreserve3D(box))
                {
                    if (TryGetParentPerspectiveStyle(box, out var parentStyle, out var parentBorder)
                        && CssTransforms.GetChildPerspective(parentStyle, parentBorder) is Matrix4x4 parentPerspective)
                    {
                        accumulated = pending ? accumulated * parentPerspective : parentPerspective;
                        pending = true;
                    }
                    if (pending && (r.Width > 0f || r.Height > 0f))
                        r = ProjectBounds4x4(r, in accumulated);
                    pending = false;
                    accumulated = Matrix4x4.Identity;
                }
            }
            else
            {
                // A flat box ends any pending 3D chain before its own effects apply, so the
                // earlier matrix is projected first.
                if (pending)
                {
                    if (r.Width > 0f || r.Height > 0f)
                        r = ProjectBounds4x4(r, in accumulated);
                    pending = false;
                    accumulated = Matrix4x4.Identity;
                }
                // As in FinishInk, filter inflation comes before the box transform.
                if (box.HasEffects)
                {
                    Filter? filter = box.Filter;
                    if (filter != null)
                        r = InflateForFilter(filter, r);

                    if (box.HasPerspectiveTransform && (r.Width > 0f || r.Height > 0f))
                    {
                        Matrix4x4 transform3D = box.Transform3D;
                        r = ProjectBounds4x4(r, in transform3D);
                    }
                    else if (box.HasTransform && (r.Width > 0f || r.Height > 0f))
                    {
                        Matrix3x2 transform2D = box.Transform;
                        r = r.TransformBounds(ref transform2D);
                    }
                }
            }
        }

        // A chain still pending at the top of the tree is projected here.
        if (pending && (r.Width > 0f || r.Height > 0f))
            r = ProjectBounds4x4(r, in accumulated);
        return r;
    }

    /// <summary>
    /// Records damage given in the space of an element. A rect with zero width or zero height is
    /// dropped. Mapping runs only once _effectsSeen is set and a space is given; otherwise the rect
    /// is taken as root coordinates.
    /// </summary>
    private void AddDamageIn(Element? space, Rect r)
    {
        if (r.Width <= 0f || r.Height <= 0f)
            return;
        if (_effectsSeen && space != null)
            r = MapDamageToRoot(space, r);
        AddDamage(r);
    }

    /// <summary>
    /// Root-space ink of a box. Before any effects were seen, Ink is already in root space. In the
    /// general case Ink already holds the box's own transform, so mapping starts at the parent.
    /// </summary>
    private Rect InkInRoot(RenderBox b)
    {
        if (!_effectsSeen)
            return b.Ink;

        // Inside a preserve-3d parent, ink is rebuilt from content ink. The filter is applied, and
        // then the box's transform and each ancestor's in the same context are combined and
        // projected once.
        if (IsParentPreserve3D(b) && b.Style is ComputedStyle style)
        {
            Rect ink = b.ContentInk;
            Filter? filter = b.Filter;
            if (filter != null)
                ink = InflateForFilter(filter, ink);

            Matrix4x4 transform = HasTransformStyle(style) ? BoxTransform(b, style) : Matrix4x4.Identity;
            Element? node = b.Element.Parent;
            int steps = 0;
            for (; node != null && ++steps <= MaxMapSteps; node = node.Parent)
            {
                RenderBox? ancestor = node.Render;
                if (ancestor is null || !UsedPreserve3D(ancestor))
                    break;

                ComputedStyle ancestorStyle = ancestor.Style;
                if (ancestorStyle.Perspective >= 0f && CssTransforms.GetChildPerspective(ancestorStyle, ancestor.Border) is Matrix4x4 perspective)
                    transform *= perspective;
                if (HasTransformStyle(ancestorStyle))
                    transform *= BoxTransform(ancestor, ancestorStyle);

                if (!IsParentPreserve3D(ancestor))
                {
                    if (TryGetParentPerspectiveStyle(ancestor, out var parentStyle, out var parentBorder)
                        && CssTransforms.GetChildPerspective(parentStyle, parentBorder) is Matrix4x4 parentPerspective)
                        transform *= parentPerspective;
                    // Stepping past the context root lets MapDamageToRoot continue above it.
                    // Breaking on a non-3D ancestor leaves node there, so that ancestor's effects
                    // are still applied.
                    node = node.Parent;
                    break;
                }
            }

            ink = ProjectBounds4x4(ink, in transform);
            return MapDamageToRoot(node, ink);
        }

        return MapDamageToRoot(b.Element.Parent, b.Ink);
    }

    /// <summary>
    /// Uses the 4x4 projection only when the composed transform has perspective. Otherwise, or if
    /// composing it fails, the flattened 2D transform is used.
    /// </summary>
    public Rect GetTransformedBounds(Element element)
    {
        if (element == null)
            throw new ArgumentNullException(nameof(element));

        if (TryGetElementTransform4x4(element, out Matrix4x4 transform, out bool hasPerspective) && hasPerspective)
            return ProjectBounds4x4(element.BoundingRect, in transform);

        Rect bounds = element.BoundingRect;
        Matrix3x2 transform2D = GetElementTransform(element);
        return bounds.TransformBounds(ref transform2D);
    }

    /// <summary>
    /// Composes each box's transform, flattened to 2D, from the element outward, so element-local
    /// points map to window space. Anonymous text, inline boxes, display: contents and non-finite
    /// matrices are left out, and the walk stops after MaxMapSteps.
    /// </summary>
    public Matrix3x2 GetElementTransform(Element element)
    {
        if (element == null)
            throw new ArgumentNullException(nameof(element));

        Matrix3x2 result = Matrix3x2.Identity;
        int steps = 0;
        for (Element? node = element; node != null && ++steps <= MaxMapSteps; node = node.Parent)
        {
            RenderBox? box = node.Render;
            if (box is null || !box.HasBox)
                continue;
            ComputedStyle? style = box.Style;
            if (style is null)
                continue;

            BoxKind kind = box.Kind;
            if (kind != BoxKind.AnonymousText && kind != BoxKind.Inline && style.Display != CssDisplay.Contents && HasTransformStyle(style))
            {
                Matrix4x4 transform = BoxTransform(box, style);
                Matrix3x2 flat = CssTransforms.To2D(ref transform);
                if (IsFinite(in flat))
                    result *= flat;
            }
        }
        return result;
    }

    /// <summary>
    /// Composes full 4x4 transforms from the element outward, including each parent's child
    /// perspective. hasPerspective becomes true once the composed matrix is non-affine at any step
    /// and stays true. Returns false on a non-finite box transform or a non-finite final result.
    /// </summary>
    private bool TryGetElementTransform4x4(Element element, out Matrix4x4 result, out bool hasPerspective)
    {
        result = Matrix4x4.Identity;
        hasPerspective = false;
        int steps = 0;
        for (Element? node = element; node != null && ++steps <= MaxMapSteps; node = node.Parent)
        {
            RenderBox? box = node.Render;
            if (box is null || !box.HasBox)
                continue;
            ComputedStyle? style = box.Style;
            if (style is null)
                continue;

            BoxKind kind = box.Kind;
            if (kind == BoxKind.AnonymousText || kind == BoxKind.Inline || style.Display == CssDisplay.Contents)
                continue;

            if (HasTransformStyle(style))
            {
                Matrix4x4 transform = BoxTransform(box, style);
                if (!IsFinite(in transform))
                    return false;
                result *= transform;
            }
            if (TryGetParentPerspectiveStyle(box, out var parentStyle, out var parentBorder)
                && CssTransforms.GetChildPerspective(parentStyle, parentBorder) is Matrix4x4 perspective)
                result *= perspective;

            if (!IsAffine2D(in result))
                hasPerspective = true;

            // Outside a preserve-3d context the accumulated transform is flattened into the plane.
            if (!IsParentPreserve3D(box))
            {
                // Zeroing the depth terms while keeping M33 at 1 projects the result onto the z =
                // 0 plane, as a flat parent would render it.
                result.M13 = 0f;
                result.M23 = 0f;
                result.M31 = 0f;
                result.M32 = 0f;
                result.M33 = 1f;
                result.M34 = 0f;
                result.M43 = 0f;
            }
        }
        return IsFinite(in result);
    }

    /// <summary>
    /// Inverse of the element transform: maps a window point into the element's local space. The
    /// perspective path inverts the homography and unprojects the point, and a singular 2D
    /// transform returns false with a default point.
    /// </summary>
    public bool TryMapToElement(Element element, Point windowPoint, out Point local)
    {
        if (element == null)
            throw new ArgumentNullException(nameof(element));

        if (TryGetElementTransform4x4(element, out Matrix4x4 transform, out bool hasPerspective) && hasPerspective)
        {
            if (TryInvertHomography(in transform, out Matrix4x4 inverse, out double _)
                && TryUnproject3D(in transform, in inverse, windowPoint, out local, out float _))
                return true;
            local = default;
            return false;
        }

        if (!Matrix3x2.Invert(GetElementTransform(element), out Matrix3x2 inverse2D))
        {
            local = default;
            return false;
        }
        local = Transform(windowPoint, in inverse2D);
        return true;
    }

    private static Point Transform(Point p, in Matrix3x2 m)
    {
        // Row-vector multiply matching System.Numerics: x' = x·M11 + y·M21 + M31. Example: a pure
        // translation by (5, 7) maps (1, 1) to (6, 8).
        return new Point(p.X * m.M11 + p.Y * m.M21 + m.M31, p.X * m.M12 + p.Y * m.M22 + m.M32);
    }

    private bool EnterEffects(RenderBox ctx, ref EffectsScope scope)
    {
        // Convenience overload that discards the two integer outputs of the full overload.
        return EnterEffects(ctx, ref scope, out int _, out int _);
    }
}
