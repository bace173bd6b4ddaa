/*
 * Paints CSS 3D rendering contexts, keeps ::first-line and ::first-letter state for inline
 * formatting, and reserves classic scrollbar gutters. For 3D, Paint3DRenderingContextBody builds
 * the root's world matrix, collects the subtree into planes (Collect3DChild handles each child),
 * sorts them, and paints each with Paint3DPlane under a perspective layer and its own 3D hit
 * space; EvaluatePlaneZ and ComparePlaneOcclusion give a pairwise depth order between planes.
 * UpdateInlinePseudo stores per-element pseudo styles in _inlinePseudo; BeginSegmentPseudo picks
 * them up for the first anonymous run, and AddSegmentText wraps the first letter in its own inline
 * box. ComputeGutter feeds ApplyGutter, which adds the gutter to padding and records it so
 * GutterStale can compare later.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Numerics;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Css.Media;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;
using JalleDor.Diagnostics;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Scene;
using JalleDor.Text;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    /// <summary>
    /// Puts one child of a 3D context into the plane list. A child with preserve-3d is expanded
    /// into further planes; any other child becomes one flattened plane. A child is dropped without
    /// a plane when its world matrix is not finite, it is entirely behind the camera, its
    /// homography is singular, or it has a hidden backface.
    /// </summary>
    private void Collect3DChild(RenderBox child, in Matrix4x4 parentWorld,
        List<Plane3D> planes, ref int order)
    {
        var style = child.Style;
        EnsureEffects(child);

        var localTransform = child.HasLocalTransform3D
            ? child.LocalTransform3D
            : Matrix4x4.Identity;

        // System.Numerics uses row vectors, so local * parent applies the child's own transform
        // first and the parent's world matrix after it.
        var world = localTransform * parentWorld;
        if (!IsFinite(world))
            return;

        // The child keeps the 3D space open, so its own descendants become separate planes (isRoot
        // false) instead of being flattened into it.
        if (UsedPreserve3D(child))
        {
            Collect3DPlanes(child, world, false, planes, ref order);
            return;
        }

        // The border box is used when it has area; otherwise the content ink is used, so a
        // zero-size box with visible overflow still gets geometry.
        var geometry = child.Border.Width > 0 && child.Border.Height > 0
            ? child.Border
            : child.ContentInk;

        if (IsCompletelyBehindCamera(world, geometry))
            return;

        // The determinant is reused by the backface test; a singular map means the child cannot be
        // hit-tested or painted as a plane.
        if (!TryInvertHomography(world, out var inv, out var determinant)) return;

        if (style.BackfaceVisibility == CssBackfaceVisibility.Hidden && IsBackface(world, geometry, determinant))
            return;

        // order++ runs while the arguments are evaluated, so the sequence number is used up even
        // when TryBuildPlane fails, and numbers can have gaps.
        if (TryBuildPlane(child, world, inv, false, false, order++, out var plane))
            planes.Add(plane);
    }

    /// <summary>
    /// The depth <c>z/w</c> of <paramref name="plane"/> at the screen point
    /// (<paramref name="screenX"/>, <paramref name="screenY"/>). False when the plane's
    /// inverse map is singular there, the projected depth is not positive, or the result
    /// is not finite.
    /// </summary>
    private static bool EvaluatePlaneZ(in Plane3D plane,
        float screenX, float screenY, out float z)
    {
        var inv = plane.InverseHomography;

        // The screen point is taken as the row vector (x, y, 0, 1), so only rows 1, 2 and 4 of the
        // inverse map contribute; divisor is the homogeneous w.
        var projectedX = screenX * inv.M11 + screenY * inv.M21 + inv.M41;
        var projectedY = screenX * inv.M12 + screenY * inv.M22 + inv.M42;
        var divisor = screenX * inv.M14 + screenY * inv.M24 + inv.M44;

        // A near-zero w sends the point to infinity in the plane's local space, so no depth exists
        // there.
        if (MathF.Abs(divisor) <= 1e-7f)
        {
            z = 0;

            return false;
        }

        var localX = projectedX / divisor;
        var localY = projectedY / divisor;

        var world = plane.WorldTransform;
        // This is w of the local point (localX, localY, 0, 1) under the world transform; a value
        // at or below 0.0001 means the point is at or behind the camera.
        var projectedDepth = localX * world.M14 + localY * world.M24 + world.M44;

        if (projectedDepth <= 0.0001f ||
            !IsFinite(localX) || !IsFinite(localY) || !IsFinite(projectedDepth))
        {
            z = 0;

            return false;
        }

        // Example: localX 10, localY 0, world M13 0.5, M43 2, M14 0, M44 1 gives worldZ 7,
        // projectedDepth 1 and z 7.
        var worldZ = localX * world.M13 + localY * world.M23 + world.M43;
        z = worldZ / projectedDepth;

        return IsFinite(z);
    }

    /// <summary>
    /// Pairwise depth comparison for the painter's-algorithm sort comparator: -1 if
    /// <paramref name="a"/> is behind <paramref name="b"/> (paints first), 1 if <paramref name="b"/>
    /// is behind, 0 if the screen bounds do not overlap or the relationship is inconclusive.
    /// </summary>
    private static int ComparePlaneOcclusion(in Plane3D a, in Plane3D b)
    {
        // Planes whose screen rectangles do not overlap cannot occlude each other, so their
        // relative order is left open.
        if (!a.ScreenBounds.Intersects(b.ScreenBounds)) return 0;

        // Cheap regime test on the range endpoints.
        if (a.MaxZ <= b.MinZ - 0.001f) return -1;
        // Larger z is nearer (z grows toward the viewer). When a's whole depth range ends 0.001
        // before b's begins, a is behind.
        if (b.MaxZ <= a.MinZ - 0.001f) return 1;

        // Per-vertex test: evaluate each plane's homography at the other's projected vertices.
        if (b.VertexCount > 0)
        {
            // For each vertex of b, allFront falls when the vertex lies behind a (smaller z) and
            // allBack falls when it lies in front (larger z); sawFront and sawBack record that a
            // strictly farther or nearer vertex occurred at all.
            var allFront = true;
            var allBack = true;
            var sawFront = false;
            var sawBack = false;

            // b wholly in front of a (no vertex of b behind a): -1, a paints first; the reverse: +1.
            for (var i = 0; i < b.VertexCount; i++)
            {
                // Each of b's projected vertices is compared with a's depth at the same screen
                // point; if a has no depth there, this direction of the test gives no verdict.
                var v = b.GetVertex(i);

                if (!EvaluatePlaneZ(a, v.X, v.Y, out var aZ))
                {
                    allFront = allBack = false;

                    break;
                }

                // Positive depth means b's vertex is nearer than a at that point; differences
                // within 0.001 count as touching and change no flag.
                var depth = v.Z - aZ;

                if (depth < -0.001f) { allFront = false; sawFront = true; }
                else if (depth > 0.001f) { allBack = false; sawBack = true; }
            }

            // Example: depths 0.5 and 0.0005 leave allFront true and set sawBack, so b is in front
            // and a paints first.
            if (allFront && sawBack) return -1;

            if (allBack && sawFront) return 1;
        }

        if (a.VertexCount > 0)
        {
            var allFront = true;
            var allBack = true;
            var sawFront = false;
            var sawBack = false;

            // Mirrored pass: a's vertices are measured against b, so the verdicts are reversed
            // compared with the first pass.
            for (var i = 0; i < a.VertexCount; i++)
            {
                var v = a.GetVertex(i);

                if (!EvaluatePlaneZ(b, v.X, v.Y, out var bZ))
                {
                    allFront = allBack = false;

                    break;
                }

                var depth = v.Z - bZ;

                if (depth < -0.001f) { allFront = false; sawFront = true; }
                else if (depth > 0.001f) { allBack = false; sawBack = true; }
            }

            // No vertex of a lies in front of b and at least one lies behind it, so a is the
            // farther plane.
            if (allBack && sawFront) return -1;

            if (allFront && sawBack) return 1;
        }

        // Fallback: both depths are sampled at the centre of the overlap; for Left 10, Top 20,
        // Width 40, Height 60 the sample is (30, 50). If either sample fails or they differ by
        // 0.001 or less, the result is 0.
        var region = a.ScreenBounds.Intersect(b.ScreenBounds);
        var sampleX = region.Left + region.Width * 0.5f;
        var sampleY = region.Top + region.Height * 0.5f;

        if (EvaluatePlaneZ(a, sampleX, sampleY, out var azOutline) &&
            EvaluatePlaneZ(b, sampleX, sampleY, out var bzOutline))
        {
            if (azOutline < bzOutline - 0.001f) return -1;
            if (azOutline > bzOutline + 0.001f) return 1;
        }

        return 0;
    }

    /// <summary>
    /// Decides whether a box that is its own plane paints anything itself. It does when it has a
    /// background colour or image, a box shadow, a border image, nonzero borders, a visible
    /// outline, or a direct anonymous-text child. A null style, display none or any visibility
    /// other than visible gives false.
    /// </summary>
    private bool HasOwnVisuals(RenderBox b)
    {
        var style = b.Style;
        if (style is null ||
            style.Display == CssDisplay.None ||
            style.Visibility != CssVisibility.Visible)
        {
            return false;
        }

        if (!style.ResolveColor(style.BackgroundColor).IsTransparent ||
            !style.BackgroundImage.IsNone ||
            !style.BoxShadow.IsNone ||
            BoxPainter.HasBorderImage(style))
        {
            return true;
        }

        var borders = BoxPainter.GetBorderWidths(style, _scale);

        if (!borders.IsZero)
            return true;

        var outlineStyle = style.OutlineStyle;
        if (outlineStyle != CssLineStyle.None &&
            outlineStyle != CssLineStyle.Hidden && style.OutlineWidth > 0)
        {
            return true;
        }

        // Anonymous text children are painted inside the parent's own plane, as Paint3DPlane does,
        // so they count as the parent's visuals.
        var box = BoxChildrenOf(b.Element);

        for (var i = 0; i < box.Count; i++)
        {
            var child = box[i].Render;
            
            if (child is not null && child.HasBox &&
                child.Kind == BoxKind.AnonymousText)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Union of the box's own ink and the ink of its anonymous-text children. This is the same
    /// content Paint3DPlane paints in the own-plane branch, so the layer bounds cover all of it.
    /// </summary>
    private Rect OwnPlaneBounds(RenderBox b)
    {
        var result = OwnInk(b);
        var box = BoxChildrenOf(b.Element);

        for (var i = 0; i < box.Count; i++)
        {
            var child = box[i].Render;

            if (child is not null && child.HasBox &&
                child.Kind == BoxKind.AnonymousText)
            {
                result = Union(result, OwnInk(child));
            }
        }

        return result;
    }

    private void Paint3DRenderingContextBody(RenderBox root, bool isRoot)
    {
        // Paint3DPlane overwrites the hit space, cull and hit clip for every plane, so the entry
        // values are saved here and restored in the outer finally on every exit, including the
        // early return.
        var savedHitSpace = _hitSpace;
        var savedCull = _cull;
        var savedHitClip = _hitClip;
        var savedHitClipShape = _hitClipShape;
        var savedClipScope = _clipScope;

        try
        {
            // The root's own transform comes first, and the parent's perspective is multiplied
            // after it, so perspective is applied last in row-vector order.
            var parentWorld = Matrix4x4.Identity;
            var rootStyle = root.Style;

            if (HasTransformStyle(rootStyle))
                parentWorld = CachedBoxTransform(root, rootStyle);

            if (TryGetParentPerspectiveStyle(
                root,
                out var perspectiveStyle,
                out var originArea))
            {
                var perspective = CssTransforms.GetChildPerspective(
                    perspectiveStyle!,
                    originArea);

                if (perspective is { } matrix)
                    parentWorld *= matrix;
            }

            // The rented list is returned in the inner finally, so it is handed back even when
            // there are no planes.
            var planes = RentPlane3DList();
            int totalPlanes;

            try
            {
                var order = 0;

                // A non-finite root matrix collects nothing, so totalPlanes is 0 and painting
                // stops.
                if (IsFinite(parentWorld))
                    Collect3DPlanes(root, parentWorld, isRoot, planes, ref order);

                totalPlanes = planes.Count;

                if (totalPlanes == 0)
                    return;

                Sort3DPlanes(planes);

                // Each context that has planes gets a new id, which is passed to every plane's hit
                // space.
                var contextId = ++_next3DContextId;
                // This context's planes are hit candidates: the cached-hit verdict must not
                // survive a frame that changed only their transforms.
                _has3DHits = true;
                // A context paints outside the element walk, so it bumps the serial itself;
                // otherwise a hit change confined to a preserve-3d subtree could be
                // retained/replayed under a stale hit space.
                _absoluteContentSerial++;
                // _transformDepth is raised only around the plane loop and lowered in its finally.
                // _clipScope points at the root element until the outer finally restores it.
                _transformDepth++;
                _clipScope = root.Element;

                try
                {
                    // Planes are painted in the order Sort3DPlanes leaves them. Each plane
                    // receives the hit space and clip saved at entry, not the values the previous
                    // plane set.
                    for (var i = 0; i < planes.Count; i++)
                        Paint3DPlane(
                            planes[i],
                            contextId,
                            savedHitSpace,
                            savedHitClip,
                            savedHitClipShape);
                }
                finally
                {
                    _transformDepth--;
                }
            }
            finally
            {
                ReturnPlane3DList(planes);
            }
        }
        finally
        {
            _hitSpace = savedHitSpace;
            _cull = savedCull;
            _hitClip = savedHitClip;
            _hitClipShape = savedHitClipShape;
            _clipScope = savedClipScope;
        }
    }

    /// <summary>
    /// Paints one plane in one of two ways. An own plane paints only the box's decorations and
    /// anonymous text, or registers a bare hit entry when there is nothing to paint. Any other
    /// plane flattens the whole box under a perspective layer with opacity, blend mode, clip-path,
    /// backdrop, filter and mask. In both cases the hit space is rebuilt from the root space and
    /// the plane's matrices, and the screen-space hit clip and cull are cleared because the root
    /// clip is given to the hit space instead.
    /// </summary>
    private void Paint3DPlane(
        in Plane3D plane,
        int context3DId,
        HitSpace rootSpace,
        Rect rootHitClip,
        in RoundRect rootHitClipShape)
    {
        var b = plane.Box;
        var style = b.Style;

        if (plane.IsOwnPlane)
        {
            _hitSpace = b.Reuse3DHitSpace(
                rootSpace,
                plane.WorldTransform,
                plane.InverseHomography,
                context3DId,
                rootHitClip,
                rootHitClipShape,
                b.ClipPath);

            _hitClip = s_noClip;
            _hitClipShape = default;
            _cull = s_noClip;

            if (HasOwnVisuals(b))
            {
                var hasLayer = false;

                // A layer is pushed only when painting is not suppressed and a drawing context
                // exists; hasLayer records this so the pop in the finally matches the push.
                if (_suppress == 0 && _dc is { } dc0)
                {
                    var layerBounds = OwnPlaneBounds(b);

                    // The fallback needs both sides to be zero, so bounds with zero width but
                    // positive height are kept.
                    if (layerBounds.Width <= 0 && layerBounds.Height <= 0)
                        layerBounds = b.Border;

                    dc0.PushPerspectiveLayer(
                        plane.WorldTransform,
                        new LayerOptions(
                            1,
                            BlendMode.Normal,
                            layerBounds),
                        style.BackfaceVisibility == CssBackfaceVisibility.Hidden);
                    hasLayer = true;
                }

                try
                {
                    PaintDecorations(b, plane.IsRoot);
                    var box = BoxChildrenOf(b.Element);

                    for (var i = 0; i < box.Count; i++)
                    {
                        var child = box[i].Render;

                        if (child is not null && child.HasBox &&
                            child.Kind == BoxKind.AnonymousText)
                        {
                            PaintParagraph(child, style);
                        }
                    }

                    PaintOutline(b);
                }
                finally
                {
                    if (hasLayer)
                        _dc?.PopLayer();
                }

                return;
            }

            // An own plane with nothing to paint still registers a hit entry so the element stays
            // hit-testable; the root plane uses the whole viewport as its shape.
            if (style.Visibility == CssVisibility.Visible &&
                style.Display != CssDisplay.None)
            {
                var hitShape = plane.IsRoot
                    ? new RoundRect(new Rect(0, 0, _viewport.Width, _viewport.Height))
                    : BoxPainter.OuterShape(style, b.Border);

                _hits.Add(new HitEntry(
                    b.Element,
                    hitShape,
                    _hitClip,
                    _hitClipShape,
                    style.PointerEvents == CssPointerEvents.None,
                    _hitSpace));
            }

            return;
        }

        EnsureEffects(b);
        // Opacity at or below zero raises _suppress so nothing inside paints; the finally lowers
        // it again.
        var hidden = style.Opacity <= 0;
        var pushed = false;
        var compositingLayer = false;
        _hitSpace = b.Reuse3DHitSpace(
            rootSpace,
            plane.WorldTransform,
            plane.InverseHomography,
            context3DId,
            rootHitClip,
            rootHitClipShape,
            b.ClipPath);

        _hitClip = s_noClip;
        _hitClipShape = default;
        _cull = s_noClip;

        if (hidden)
        {
            _suppress++;
        }
        else if (_suppress == 0 && _dc is { } dc)
        {
            // The layer covers the content ink, or the border box when the ink has no area, grown
            // by the filter's reach when a filter is present.
            var bounds = b.ContentInk;

            if (bounds.Width <= 0 && bounds.Height <= 0)
                bounds = b.Border;

            if (b.Filter is { } filter)
                bounds = InflateForFilter(filter, bounds);

            var blend = ToBlendMode(style.MixBlendMode);
            // Opacity is clamped to [0, 1], so 1.4 becomes 1 and -0.2 becomes 0. No filter is
            // passed to this layer; the filter is applied by the inner compositing layer.
            var opacity = MathF.Min(1, MathF.Max(0, style.Opacity));

            dc.PushPerspectiveLayer(
                plane.WorldTransform,
                new LayerOptions(
                    opacity,
                    blend,
                    bounds,
                    filter: null),
                style.BackfaceVisibility == CssBackfaceVisibility.Hidden);

            pushed = true;
        }

        try
        {
            // The clip-path is applied only when the perspective layer was pushed.
            if (pushed && b.ClipPath is { } clipPath)
                _dc?.ClipPath(clipPath);

            // After the backdrop is drawn, its region is grown by the backdrop filter, narrowed to
            // the grown clip-path bounds when there is one, mapped to root space, and recorded in
            // _backdrops.
            if (b.BackdropFilter is { } backdrop &&
                !hidden &&
                _suppress == 0 &&
                style.Visibility == CssVisibility.Visible)
            {
                var shape = BoxPainter.OuterShape(style, b.Border);

                _dc?.DrawBackdrop(
                    shape,
                    backdrop,
                    MathF.Min(1, style.Opacity));

                var backRegion = InflateForFilter(backdrop, shape.Rect);

                if (b.ClipPath is { } bClip)
                    backRegion = backRegion.Intersect(
                        InflateForFilter(backdrop, bClip.Bounds));

                _backdrops.Add(MapDamageToRoot(b.Element, backRegion));
            }

            // An inner SrcOver layer carries the box's filter and is also needed for a mask, which
            // is painted into it in the finally before it is popped.
            if (!hidden &&
                (b.Filter is not null || !style.MaskImage.IsNone) &&
                _suppress == 0 &&
                _dc is not null)
            {
                _dc.PushLayer(new LayerOptions(
                    opacity: 1f,
                    blendMode: BlendMode.SrcOver,
                    bounds: b.ContentInk,
                    filter: b.Filter));

                compositingLayer = true;
            }

            // The return still runs the finally, so the mask and the layers are finished for
            // stacking contexts too.
            if (IsStackingContext(b))
            {
                PaintContextBody(b, false, false, false);
                
                return;
            }

            PaintElementBody(b);
        }
        finally
        {
            // Teardown runs in reverse order of setup: the mask goes into the inner layer, the
            // inner layer is popped, suppression is lowered, and then the perspective layer is
            // popped.
            if (compositingLayer && _suppress == 0 && _dc is { } mask)
            {
                if (!style.MaskImage.IsNone)
                {
                    var set = BackgroundImagesFor(b, style);
                    var ctx = new BackgroundContext(
                        LocalContentRect(b),
                        set,
                        _cull);
                    var lengthContext = new LengthContext(
                        style.FontSize,
                        _root?.RootElement.Render?.Style?.FontSize ?? style.FontSize,
                        _engine.Environment);

                    BoxPainter.PaintCssMask(
                        mask,
                        style,
                        BoxPainter.OuterShape(style, b.Border),
                        BoxPainter.GetBorderWidths(style, _scale),
                        _scale,
                        ctx,
                        b.ContentInk,
                        lengthContext);
                }

                mask.PopLayer();
            }

            if (hidden)
                _suppress--;

            if (pushed)
                _dc?.PopLayer();
        }
    }

    /// <summary>
    /// Resolves ::first-line and ::first-letter styles for an element and keeps only those that
    /// change rendering. The state is stored in _inlinePseudo, and the element is marked for layout
    /// whenever the state is added, removed or gets a different style.
    /// </summary>
    private void UpdateInlinePseudo(Element e,
        RenderBox box, ComputedStyle style)
    {
        var inv = _invalidation;

        // Inline pseudo-element styles are resolved only where an inline formatting
        // context is established by the element itself.
        var inline = style.Display != CssDisplay.Contents &&
            EstablishesInlineContext(style) &&
            e is not (TextElement or InputElement or ReplacedElement);

        ComputedStyle? fl = null;
        ComputedStyle? fll = null;

        if (inline)
        {
            var view = box.GetView(this);

            // A pseudo style is resolved only when the invalidation state reports that this pseudo
            // kind is in use.
            if (inv.UsesFirstLine &&
                ResolvePseudo(view, style,
                    PseudoElementKind.FirstLine) is { } cfls &&
                FirstLineMatters(cfls, style))
            {
                fl = cfls;
            }

            if (inv.UsesFirstLetter &&
                ResolvePseudo(view, style,
                    PseudoElementKind.FirstLetter) is { } cfll &&
                FirstLetterMatters(cfll, style))
            {
                fll = cfll;
            }
        }

        _inlinePseudo.TryGetValue(e, out var state);

        // Neither pseudo applies: existing state is released and removed, and the element is
        // dirtied only if such state existed.
        if (fl is null && fll is null)
        {
            if (state is null)
                return;

            ReleaseInlinePseudo(state);

            _inlinePseudo.Remove(e);

            // Removing a pseudo box changes layout and paint.
            e.MarkDirty(ElementDirtyFlags.Layout);

            return;
        }

        if (state is null)
            _inlinePseudo[e] = state = new InlinePseudo();

        // The comparison with the stored first-line style is made before that style is
        // overwritten.
        var changed = !SamePseudoStyle(state.FirstLine, fl);

        state.FirstLine = fl;

        var fle = state.FirstLetter;

        if (fll is null)
        {
            if (fle is not null)
            {
                // Releasing also clears Styler, but FirstLine keeps the value just assigned.
                ReleaseInlinePseudo(state);

                changed = true;
            }
        }
        else
        {
            if (fle is null)
            {
                // The first letter gets its own generated element, created once and reused on
                // later updates.
                fle = state.FirstLetter = new GeneratedContentElement(
                    e, PseudoElementKind.FirstLetter);

                changed = true;
            }

            // The root is set again on every update so it follows the element's current root;
            // ReleaseInlinePseudo clears it.
            fle._root = e._root;

            var flbox = RenderBox.Get(fle);

            flbox.Kind = BoxKind.Inline;

            if (!SamePseudoStyle(flbox.Style, fll))
                changed = true;

            flbox.Style = fll;
        }

        if (changed)
            e.MarkDirty(ElementDirtyFlags.Layout);
    }

    /// <summary>
    /// Equal when both are the same reference (including both null) or when both are non-null and
    /// the diff finds no difference; exactly one null counts as different.
    /// </summary>
    private static bool SamePseudoStyle(ComputedStyle? a, ComputedStyle? b) =>
        ReferenceEquals(a, b) ||
        (a is not null && b is not null &&
         ComputedStyle.Diff(a, b) == StyleDifference.None);

    /// <summary>
    /// Releases the first-letter element's background images, detaches it from its root, and clears
    /// FirstLetter and Styler; FirstLine is left as it is.
    /// </summary>
    private void ReleaseInlinePseudo(InlinePseudo state)
    {
        var fle = state.FirstLetter;

        if (fle is not null)
        {
            fle.BackgroundImages?.Release();

            fle._root = null;
        }

        state.FirstLetter = null;
        state.Styler = null;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, the first clause is true only when the font groups
    /// are neither the same reference nor equal. Any text-group difference, a non-transparent
    /// background or any decoration line also makes the style matter.
    /// </summary>
    private static bool FirstLineMatters(ComputedStyle fl, ComputedStyle parent) =>
        !ReferenceEquals(fl.FontGroup, parent.FontGroup) &&
        !fl.FontGroup.Equals(parent.FontGroup) ||
        TextGroupDiffers(fl, parent) ||
        !fl.ResolveColor(fl.BackgroundColor).IsTransparent || fl.TextDecorationLine != 0;

    /// <summary>
    /// The same group reference short-circuits to false. Otherwise colour, text layout, text paint
    /// and line-height are compared, with line-height read from the styles rather than from the
    /// groups.
    /// </summary>
    private static bool TextGroupDiffers(ComputedStyle a, ComputedStyle b)
    {
        if (ReferenceEquals(a.TextGroup, b.TextGroup))
            return false;

        var ag = a.TextGroup;
        var bg = b.TextGroup;

        return !ag.Color.Equals(bg.Color) ||
            TextLayoutChanged(ag, bg) ||
            TextPaintChanged(ag, bg) ||
            !a.LineHeight.Equals(b.LineHeight);
    }

    /// <summary>
    /// A first letter also matters when it paints a box, has spacing from its padding or borders
    /// (measured at scale 1), uses a vertical-align other than baseline, or paints an outline.
    /// </summary>
    private static bool FirstLetterMatters(ComputedStyle s, ComputedStyle parent) =>
        FirstLineMatters(s, parent) ||
        PaintsInlineBox(s) ||
        InlineDecoration.HasSpacingOf(s, BoxPainter.GetBorderWidths(s, 1f)) ||
        s.VerticalAlign.Kind != CssVerticalAlignKind.Baseline ||
        PaintsInlineOutline(s);

    private void PruneInlinePseudo()
    {
        if (_inlinePseudo.Count == 0)
            return;

        // Stale keys are collected first and removed afterwards because a dictionary cannot be
        // changed while it is being enumerated.
        List<Element>? remove = null;

        foreach (var pair in _inlinePseudo)
        {
            // Detached, or belonging to a different root.
            if (!pair.Key.IsAttached || pair.Key.Root != _root)
                (remove ??= []).Add(pair.Key);
        }

        if (remove is null)
            return;

        foreach (var e in remove)
        {
            ReleaseInlinePseudo(_inlinePseudo[e]);
            _inlinePseudo.Remove(e);
        }
    }

    private void BeginSegmentPseudo()
    {
        // Per-segment state is reset first, so a segment that does not qualify carries no pseudo
        // state from the one before.
        _segPseudo = null;
        _letterPending = false;

        // Pseudo styles apply only to the first anonymous run of the flow container,
        // with no block-level element seen in the container.
        if (_inlinePseudo.Count == 0 || _flowBlockSeen || _flowAnonIndex != 1)
            return;

        if (!_inlinePseudo.TryGetValue(_flowContainer!, out var state))
            return;

        _segPseudo = state;
        // The letter is sought only when a first-letter element exists.
        _letterPending = state.FirstLetter is not null;
    }

    /// <summary>
    /// Non-text content before any letter means the first letter can no longer be found in later
    /// text.
    /// </summary>
    private void NoteNonTextContent() => _letterPending = false;

    private void AddSegmentText(string text, TextStyle innerStyle, ComputedStyle innerCs,
        Element owner, int depth)
    {
        var pb = _seg!;

        if (!_letterPending || text.Length == 0)
        {
            pb.AddText(text);

            return;
        }

        var start = 0;

        // Leading whitespace is skipped only under the collapsing modes normal, nowrap and
        // pre-line.
        while (start < text.Length && text[start] is ' ' or '\t' or '\n' or '\f' or '\r' &&
            _flowStyle!.WhiteSpace is (CssWhiteSpace.Normal or CssWhiteSpace.Nowrap or CssWhiteSpace.PreLine))
        {
            start++;
        }

        // Text that is all whitespace is added whole, and _letterPending stays true so later text
        // can still supply the letter.
        if (start >= text.Length)
        {
            pb.AddText(text);

            return;
        }

        // Example: with normal white-space, in two spaces followed by "Hello" in quotes, start is
        // 2. The quote is OtherPunctuation, so i reaches 3, and 'H' is one grapheme, so end is 4;
        // the quote and 'H' go into the letter box.
        var end = FirstLetterEnd(text, start);

        // Pending is cleared before the style check, so when no first-letter style is found the
        // letter is not sought again.
        _letterPending = false;

        if (end <= start || _segPseudo?.FirstLetter?.Render?.Style is not { } ls)
        {
            pb.AddText(text);

            return;
        }

        // Skipped leading whitespace stays outside the letter box.
        if (start > 0)
            pb.AddText(text.AsSpan(0, start));

        // The letter's text style merges the inner style, the container's first-line style with
        // its propagated decorations, and the pseudo style shifted relative to the inner computed
        // style.
        var flStyle = _textStyles.Get(_flowStyle!, 1, DecorationInfo.Propagated(_flowContainer!), 0);
        var pseudoStyle = _textStyles.Get(ls, 1, default,
            TextStyleMapper.BaselineShiftOf(ls, innerCs));

        PushInlineBox(pb, _segPseudo!.FirstLetter!, owner, ls,
            FirstLineStyler.Merge(innerStyle, flStyle, pseudoStyle, true), depth, false);

        // _maxFontSize is raised to the letter's font size when that is larger.
        if (ls.FontSize > _maxFontSize)
            _maxFontSize = ls.FontSize;

        _segContent = true;
        pb.AddText(text.AsSpan(start, end - start));
        // Pop closes the letter box, so the rest of the text is added after it, outside the box.
        pb.Pop();

        if (end < text.Length)
            pb.AddText(text.AsSpan(end));
    }

    /// <summary>
    /// End of the first letter: leading punctuation, one grapheme, trailing punctuation.
    /// Combining marks, variation selectors U+FE00–U+FE0F and zero-width-joiner sequences
    /// belong to the grapheme. Returns <paramref name="start"/> when no letter follows.
    /// </summary>
    private static int FirstLetterEnd(string text, int start)
    {
        var i = start;

        while (i < text.Length && IsLetterPunctuation(text, i))
            i += char.IsSurrogatePair(text, i) ? 2 : 1;

        // Punctuation followed by whitespace or by the end of the text gives no letter, so start
        // is returned.
        if (i >= text.Length || char.IsWhiteSpace(text[i]))
            return start;

        i = NextGrapheme(text, i);

        while (i < text.Length && IsLetterPunctuation(text, i))
            i += char.IsSurrogatePair(text, i) ? 2 : 1;

        return i;
    }

    private static bool IsLetterPunctuation(string text, int i)
    {
        // The accepted categories are open, close, initial-quote, final-quote and other
        // punctuation; dash and connector punctuation are not included.
        var cat = char.GetUnicodeCategory(text, i);

        return cat is UnicodeCategory.OpenPunctuation or UnicodeCategory.ClosePunctuation
            or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation or UnicodeCategory.OtherPunctuation;
    }

    private static int NextGrapheme(string text, int i)
    {
        // Steps over the base code point and then absorbs combining marks, variation selectors
        // U+FE00 to U+FE0F, and each ZWJ together with the code point after it. Example: "e" plus
        // U+0301 plus "x" from index 0 returns 2.
        i += char.IsSurrogatePair(text, i) ? 2 : 1;

        while (i < text.Length)
        {
            var cat = char.GetUnicodeCategory(text, i);

            if (cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark
                or UnicodeCategory.EnclosingMark)
            {
                i += char.IsSurrogatePair(text, i) ? 2 : 1;

                continue;
            }

            var c = text[i];

            if (c is >= '\uFE00' and <= '\uFE0F')
            {
                i += char.IsSurrogatePair(text, i) ? 2 : 1;

                continue;
            }

            // A ZWJ at the very end is not absorbed, so the grapheme stops before it.
            if (text[i] != '\u200D' || i + 1 >= text.Length)
                break;

            i++;
            i += char.IsSurrogatePair(text, i) ? 2 : 1;
        }

        return i;
    }

    private void ApplyInlineFirstLine(RenderBox b)
    {
        var paragraph = b.Paragraph;

        // Nothing changes unless the paragraph has a first line and ApplyFirstLine returns true
        // for the content width.
        if (paragraph?.FirstLine is null || !paragraph.ApplyFirstLine(b.ContentWidth))
            return;

        // Paint-only.
        b.Element.MarkDirtyQuiet(ElementDirtyFlags.Paint);

        // The stale flag makes sure a box enters _inlineBoundsPending only once.
        if (!b.InlineBoundsStale)
        {
            b.InlineBoundsStale = true;

            _inlineBoundsPending.Add(b);
        }
    }

    /// <summary>
    /// Removes a detached subtree's registrations from the gutter, container-query and
    /// counter sets, walking the removed element and its descendants. The walk stops as
    /// soon as every set that had entries is empty.
    /// </summary>
    private void PruneRemovedSubtreeRegistrations(Element removedRoot)
    {
        var gutters = _gutterBoxes.Count > 0;
        var containers = _queryContainers.Count > 0;
        var counters = _counterNodes.Count > 0;

        // Empty sets: the per-subtree child enumeration would be pure waste.
        if (!gutters && !containers && !counters)
            return;

        // The stack is reused and cleared first, and walking with an explicit stack avoids
        // recursion on deep subtrees.
        var stack = _pruneStack;

        stack.Clear();
        stack.Push(removedRoot);

        while (stack.Count > 0)
        {
            var e = stack.Pop();

            // A set that becomes empty turns its flag off, so it is not checked again for the rest
            // of the walk.
            if (gutters && _gutterBoxes.Remove(e) && _gutterBoxes.Count == 0)
                gutters = false;

            if (containers && _queryContainers.Remove(e) && _queryContainers.Count == 0)
                containers = false;

            if (counters && _counterNodes.Remove(e) && _counterNodes.Count == 0)
                counters = false;

            if (!gutters && !containers && !counters)
            {
                stack.Clear();
                
                return; // every live set drained — nothing further can match
            }

            var children = e.Children;
            // Children are pushed in reverse so they are popped in document order.
            for (var i = children.Count - 1; i >= 0; i--)
                stack.Push(children[i]);
        }
    }

    /// <summary>The classic (non-overlay) cross-axis thickness a node reserves for its bar.</summary>
    private static float ClassicThickness(Element e, ComputedStyle s) =>
        (e._scroll is { } sc ? ScrollCss.Width(sc) :
            s.ScrollbarWidth == CssScrollbarWidth.Thin ? ScrollbarWidth.Thin :
            s.ScrollbarWidth == CssScrollbarWidth.None ? ScrollbarWidth.None :
            ScrollbarWidth.Auto) switch
        {
            ScrollbarWidth.Thin => 8f,
            ScrollbarWidth.None => 0f,
            _ => 12f,
        };

    /// <summary>Gutter reservation for one classic-scrollbar block container: the right
    /// reservation (overflow-y scroll, auto with an overflowing view, or a requested
    /// scrollbar-gutter), the bottom reservation (overflow-x scroll, or auto with an
    /// overflowing view), and the left reservation for a both-edges gutter.</summary>
    private System.ValueTuple<float, float, float> ComputeGutter(Element e, RenderBox box, ComputedStyle s)
    {
        // Root elements, non-container boxes and any scrollbar style other than classic reserve
        // nothing.
        if (e.Parent is null || box.Kind != BoxKind.Container ||
            EffectiveScrollbarStyle != ScrollbarStyle.Classic)
        {
            return default;
        }

        if (ScrollAxes(e) == 0)
            return default;

        var thick = ClassicThickness(e, s);

        if (thick <= 0)
            return default;

        var view = box.GetView(this);
        var right = 0f;
        var bottom = 0f;
        var rightRes = 0f;

        var oy = s.OverflowY;
        // A requested gutter (any value other than auto) applies when overflow-y is scroll, auto
        // or hidden; visible and other values do not get one.
        var rightRequested = s.ScrollbarGutter != CssScrollbarGutter.Auto &&
            oy is CssOverflow.Scroll or CssOverflow.Auto or CssOverflow.Hidden;
        var rightReserved = rightRequested ||
            oy == CssOverflow.Scroll ||
            (oy == CssOverflow.Auto && view.AutoGutterY);

        if (rightReserved)
        {
            right = thick;

            // Only a requested both-edges gutter fills the third slot, which ApplyGutter uses as
            // the left reservation. Example: thin bars, overflow-y auto, stable both-edges give
            // right 8 and left 8, and bottom 8 only when x also reserves.
            if (rightRequested && s.ScrollbarGutter == CssScrollbarGutter.StableBothEdges)
                rightRes = thick;
        }

        var ox = s.OverflowX;

        // The bottom has no requested-gutter case: it is reserved only for overflow-x scroll, or
        // auto when the view reports horizontal overflow.
        if (ox == CssOverflow.Scroll || (ox == CssOverflow.Auto && view.AutoGutterX))
            bottom = thick;

        return new(right, bottom, rightRes);
    }

    private LayoutStyle ApplyGutter(Element e, RenderBox box, ComputedStyle s, LayoutStyle mapped)
    {
        var (right, bottom, left) = ComputeGutter(e, box, s);
        var view = box.GetView(this);

        // The values are stored on the view so that GutterStale can later compare them with a
        // fresh computation.
        view.GutterRight = right;
        view.GutterBottom = bottom;
        view.GutterLeft = left;

        // Eager registration: every scroll container is tracked for staleness checks and
        // detach pruning.
        if (ScrollAxes(e) != 0)
            _gutterBoxes.Add(e);

        if (right == 0f && bottom == 0f && left == 0f)
            return mapped;

        // Only the right, bottom and left padding grow; top padding is kept as it is.
        var pad = mapped.Padding;

        return mapped with
        {
            Padding = new Edges<JalleDor.Layout.LengthPercentage>(
                pad.Top, AddGutter(pad.Right, right), AddGutter(pad.Bottom, bottom), AddGutter(pad.Left, left)),
        };
    }

    /// <summary>True when a container's resolved gutter differs from the reservation the
    /// layout was computed with.</summary>
    private bool GutterStale(Element e, RenderBox box)
    {
        var s = box.Style;

        if (s is null)
            return false;

        // Elements without scroll axes are skipped unless they are registered. A registered
        // element that has lost its axes computes zero, which reads as stale when a reservation
        // was recorded.
        if (ScrollAxes(e) == 0 && !_gutterBoxes.Contains(e))
            return false;

        var (right, bottom, left) = ComputeGutter(e, box, s);
        var view = box.GetView(this);

        return right != view.GutterRight || bottom != view.GutterBottom || left != view.GutterLeft;
    }
}
