/*
 * Paints an element's own visual effects, works out the damage they cause, and answers related
 * style queries for the render pipeline. EnterEffects applies a box's 2D or perspective transform,
 * clip-path and backdrop filter to the drawing context, rebases the hit-test space and cull rect,
 * and saves the prior state in an EffectsScope that LeaveEffects restores from. Backdrop regions
 * drawn along the way are collected in _backdrops, which ExpandBackdropDamage later folds into the
 * frame's damage. Composite-only style changes are admitted by OnCompositeOnlyChange and settled
 * by ApplyCompositeChanges. The 3D helpers project outlines, ink and planes through homographies
 * for preserve-3d contexts.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Diagnostics;
using JalleDor.Graphics;
using JalleDor.Text;
using JalleDor.Text.Shaping;
namespace JalleDor.UI;
public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
/// <summary>Pushes an element's own visual effects — a world transform rebases both the hit space and the paint tile.</summary>
bool EnterEffects(RenderBox ctx, ref EffectsScope scope, out int fxStart, out int fxEnd)
{
    // Snapshot the current hit space, cull and hit clip first, so every return path below leaves a
    // scope that LeaveEffects can restore from, even when no effect was applied.
    scope = new(_hitSpace, _cull, _hitClip, _hitClipShape, default, default, default);
    // The command stream offset before anything is emitted; when the box has no effects, fxStart
    // and fxEnd stay equal to it, marking an empty range.
    int p = _dc?.CommandByteLength ?? 0;
    fxEnd = fxStart = p;
    EnsureEffects(ctx);
    // Returns false only for a box whose effects make it invisible; a box without effects returns
    // true with nothing pushed.
    if (!ctx.HasEffects) { return true; }
    if (ctx.EffectsInvisible) { return false; }
    ComputedStyle style = ctx.Style!;
    if (ctx.HasTransform || ctx.HasPerspectiveTransform || ctx.ClipPath != null || ctx.BackdropFilter != null)
    {
        // Bumped for any transform, perspective, clip-path or backdrop; a box whose only effects
        // are, say, opacity or a filter leaves the serial unchanged.
        _absoluteContentSerial++;
    }
    bool layered = false;
    bool isolatedBackdrop = false;
    if (ctx.HasPerspectiveTransform)
    {
        // Project the rounded shape through the homography once and draw the backdrop beneath that silhouette.
        Filter? backdrop = ctx.BackdropFilter;
        // The backdrop is drawn only when the box is visible, not fully transparent and painting
        // is not suppressed; the 2D branch further down checks the same conditions.
        if (backdrop != null && style.Opacity > 0 && _suppress == 0 && style.Visibility == CssVisibility.Visible)
        {
            RoundRect shape = BoxPainter.OuterShape(style, ctx.Border);
            Matrix4x4 transform = ctx.Transform3D;
            // A projection that collapses to a line or a point fails here, and the backdrop then
            // falls through to the flat draw further down.
            if (TryProjectRoundRect3D(shape, transform, out var path, out var bounds) && path != null)
            {
                var dc = _dc;
                if (dc != null)
                {
                    dc.Save();
                    // Save and Restore limit the projected clip to this one backdrop draw; the
                    // rectangle drawn is the square bounds, and the clip cuts it to the projected
                    // rounded silhouette.
                    dc.ClipPath(path, true);
                    dc.DrawBackdrop(new RoundRect(bounds, 0f), backdrop, MathF.Min(1f, style.Opacity));
                    dc.Restore();
                    // Damage is the projected bounds grown by the filter's reach and mapped to
                    // root coordinates, ready for ExpandBackdropDamage.
                    var dirty = InflateForFilter(backdrop, bounds);
                    _backdrops.Add(MapDamageToRoot(ctx.Element, dirty));
                    // Keeps the 2D backdrop draw further down from painting this backdrop a second
                    // time.
                    isolatedBackdrop = true;
                }
            }
        }
        // Every perspective transform counts as a transformed level, and the scope built below is
        // flagged as transformed so LeaveEffects undoes this increment.
        _transformDepth++;
        if (_suppress == 0 && style.Opacity > 0)
        {
            var dc = _dc;
            if (dc != null)
            {
                var content = ctx.ContentInk;
                // Falls back to the border box only when the ink is empty in both directions; an
                // ink 0 wide and 20 tall is kept.
                if (content.Width <= 0 && content.Height <= 0) { content = ctx.Border; }
                if (ctx.Filter is { } filter) { content = InflateForFilter(filter, content); }
                // Opacity is clamped into 0..1; the layer's bounds are the content ink inflated by
                // any filter, and backface-visibility:hidden is passed on to the layer.
                dc.PushPerspectiveLayer(ctx.Transform3D, new LayerOptions(MathF.Min(1, Math.Max(0, style.Opacity)), ToBlendMode(style.MixBlendMode), content), style.BackfaceVisibility is CssBackfaceVisibility.Hidden);
                layered = true;
            }
        }
        // Records that a layer was pushed only if one really was, so LeaveEffects pops exactly
        // what was pushed here.
        scope = new(scope.Space, scope.Cull, scope.HitClip, scope.HitClipShape, default, true, layered);
        // The cull rect is not mapped through the homography, so culling is switched off for
        // everything drawn inside the perspective layer.
        _cull = s_noClip;
    }
    else if (ctx.HasTransform)
    {
        Matrix3x2 m = ctx.Transform;
        // An integral translation does not count as a transformed level.
        bool axis = m.M11 == 1 && m.M12 == 0 && m.M21 == 0 && m.M22 == 1 && MathF.Floor(m.M31) == m.M31 && MathF.Floor(m.M32) == m.M32;
        if (!axis) { _transformDepth++; }
        scope = new(scope.Space, scope.Cull, scope.HitClip, scope.HitClipShape, default, !axis, default);
        _dc?.Transform(m);
        // The cull rect is carried into the box's local space through the inverse transform; if
        // that yields non-finite values, a rect from s_noClip's corner to its mirror across zero
        // is used instead.
        _cull = _cull.TransformBounds(ctx.InverseTransform); _cull = _cull.IsFinite ? _cull : new(s_noClip.X, s_noClip.Y, 2f * -s_noClip.X, 2f * -s_noClip.Y);
    }
    // Command bounds are collected after the transform and before the clip path is emitted.
    fxStart = _dc?.CommandByteLength ?? 0;
    // The clip is pushed after fxStart is taken, so the recorded command range begins with the
    // clip command.
    if (ctx.ClipPath is { } clip) { _dc?.ClipPath(clip, true); }
    if (ctx.HasPerspectiveTransform)
    {
        var world = ctx.Transform3D;
        var inverse = ctx.InverseHomography;
        // The new 3D hit space takes the outer space, the world and inverse homography, the outer
        // context id (0 at the top), the current hit clip and this box's clip-path; the hit clip
        // is then reset because the new space now holds it.
        _hitSpace = ctx.Reuse3DHitSpace(_hitSpace, world, inverse, _hitSpace?.Context3DId ?? 0, _hitClip, _hitClipShape, ctx.ClipPath);
        _hitClip = s_noClip; _hitClipShape = default;
        // Setting the entered flag tells LeaveEffects to restore the saved hit space and hit clip.
        scope = new(scope.Space, scope.Cull, scope.HitClip, scope.HitClipShape, true, scope.Transformed, scope.PerspectiveLayerPushed);
    }
    else if (ctx.HasTransform || ctx.ClipPath != null)
    {
        var inverse = ctx.InverseTransform;
        // A plain clip-path without a transform also rebases hit testing, so points outside the
        // clip can be rejected inside the new space.
        _hitSpace = ctx.Reuse2DHitSpace(_hitSpace, inverse, true, _hitClip, _hitClipShape, ctx.ClipPath);
        _hitClip = s_noClip; _hitClipShape = default;
        scope = new(scope.Space, scope.Cull, scope.HitClip, scope.HitClipShape, true, scope.Transformed, scope.PerspectiveLayerPushed);
    }
    // Draws the flat backdrop unless the perspective branch already drew it through the projected
    // outline.
    if (!isolatedBackdrop && ctx.BackdropFilter is { } backdropFilter && style.Opacity > 0 && _suppress == 0 && style.Visibility == CssVisibility.Visible)
    {
        // The backdrop's damage is its shape, clipped to its clip-path and inflated by the filter, accumulated for ExpandBackdropDamage.
        RoundRect shape = BoxPainter.OuterShape(style, ctx.Border);
        _dc?.DrawBackdrop(shape, backdropFilter, MathF.Min(1, style.Opacity));
        var dirty = InflateForFilter(backdropFilter, shape.Rect);
        // With a clip-path, damage is cut to the clip's bounds, also inflated by the filter, since
        // the backdrop shows only inside the clip.
        if (ctx.ClipPath is { } clipPath) { dirty = dirty.Intersect(InflateForFilter(backdropFilter, clipPath.Bounds)); }
        _backdrops.Add(MapDamageToRoot(ctx.Element, dirty));
    }
    // fxEnd covers the transform-relative clip and backdrop commands; the range is empty when
    // neither was emitted.
    fxEnd = _dc?.CommandByteLength ?? 0;
    return true;
}


/// <summary>Projects the rounded shape through a homography into a sampled outline path and its bounds.</summary>
static bool TryProjectRoundRect3D(in RoundRect shape, in Matrix4x4 m, out VectorPath? path, out Rect bounds)
{
    var rect = shape.Rect;
    // Empty or non-finite rectangles can't be sampled into a usable outline.
    if (rect.IsEmpty || !rect.IsFinite) { path = null; bounds = Rect.Empty; return false; }
    Matrix4x4 mat = m;
    var pb = new PathBuilder();
    float minX = float.PositiveInfinity, minY = minX, maxX = float.NegativeInfinity, maxY = maxX;
    bool started = false;
    // Maps one local point through the 4x4 matrix with row-vector multiplication, divides by w,
    // appends it to the path and grows the bounds.
    void Emit(float x, float y)
    {
        float ox = x * mat.M11 + y * mat.M21 + mat.M41;
        float oy = x * mat.M12 + y * mat.M22 + mat.M42;
        float ow = x * mat.M14 + y * mat.M24 + mat.M44;
        // Points at or behind the camera get w clamped to a tiny positive value, so they land far
        // out rather than flipping sign; w of -1 becomes 0.0001, scaling x and y by 10000.
        if (ow <= 0.0001f) { ow = 0.0001f; }
        float projectedX = ox / ow, projectedY = oy / ow;
        // A point whose projection is not finite is dropped, and the path simply joins its
        // neighbours.
        if (!float.IsFinite(projectedX) || !float.IsFinite(projectedY)) { return; }
        if (!started) { pb.MoveTo(projectedX, projectedY); started = true; }
        else { pb.LineTo(projectedX, projectedY); }
        if (projectedX < minX) { minX = projectedX; }
        if (projectedY < minY) { minY = projectedY; }
        if (projectedX > maxX) { maxX = projectedX; }
        if (projectedY > maxY) { maxY = projectedY; }
    }
    void EmitArc(float cx, float cy, float rx, float ry, float a0, float a1)
    {
        // A corner without a radius is emitted once as the sharp corner point.
        if (rx <= 0.01f && ry <= 0.01f) { Emit(cx, cy); return; }
        // Each corner yields 7 points, angles from a0 to a1 inclusive, so a full outline has 28
        // samples.
        const int Samples = 6;
        for (int i = 0; i <= Samples; i++)
        {
            float t = a0 + (a1 - a0) * (i / (float)Samples);
            Emit(cx + MathF.Cos(t) * rx, cy + MathF.Sin(t) * ry);
        }
    }
    float halfW = rect.Width * 0.5f, halfH = rect.Height * 0.5f;
    // Radii are clamped to half the box size: a 100x40 box with a 30px radius uses 30 horizontally
    // and 20 vertically.
    float tlX = MathF.Min(shape.TopLeft.Width, halfW), tlY = MathF.Min(shape.TopLeft.Height, halfH);
    float trX = MathF.Min(shape.TopRight.Width, halfW), trY = MathF.Min(shape.TopRight.Height, halfH);
    float brX = MathF.Min(shape.BottomRight.Width, halfW), brY = MathF.Min(shape.BottomRight.Height, halfH);
    float blX = MathF.Min(shape.BottomLeft.Width, halfW), blY = MathF.Min(shape.BottomLeft.Height, halfH);
    // The corners run top-right, bottom-right, bottom-left, top-left, clockwise in y-down
    // coordinates, each arc starting where the straight edge from the previous corner ends.
    EmitArc(rect.Right - trX, rect.Top    + trY, trX, trY, -MathF.PI / 2f, 0);
    EmitArc(rect.Right - brX, rect.Bottom - brY, brX, brY,  0,              MathF.PI / 2f);
    EmitArc(rect.Left  + blX, rect.Bottom - blY, blX, blY,  MathF.PI / 2f,  MathF.PI);
    EmitArc(rect.Left  + tlX, rect.Top    + tlY, tlX, tlY,  MathF.PI,       3f * MathF.PI / 2f);
    // Rejects outlines where no point survived or whose projection has no width or height; the
    // negated comparisons also reject NaN bounds.
    if (!started || !(maxX > minX) || !(maxY > minY)) { path = null; bounds = Rect.Empty; return false; }
    pb.Close();
    path = pb.ToPath();
    bounds = Rect.FromLTRB(minX, minY, maxX, maxY);
    return true;
}


/// <summary>Closes an effect nesting level.</summary>
void LeaveEffects(in EffectsScope scope)
{
    // Undoes EnterEffects in reverse: the layer is popped first, then the cull and transform depth
    // restored.
    if (scope.PerspectiveLayerPushed) { _dc?.PopLayer(); }
    _cull = scope.Cull;
    if (scope.Transformed) { _transformDepth--; }
    // Scopes that never rebased hit testing leave the hit space and clip as they are.
    if (!scope.Entered) { return; }
    _hitSpace = scope.Space;
    _hitClip = scope.HitClip;
    _hitClipShape = scope.HitClipShape;
}




/// <summary>Expands the frame's damage with every backdrop region it touches, until the damage stops growing.</summary>
void ExpandBackdropDamage()
{
    // Nothing to do when no backdrop was recorded or the whole frame is already damaged.
    if (_backdrops.Count == 0 || _damageAll) { return; }
    // When the backdrop count exceeds MaxGeneratedText, the frame switches to full repaint instead
    // of iterating.
    if (_backdrops.Count > MaxGeneratedText) { _damageAll = true; return; }  // pathological fan-out forces the full-repaint valve
    // Count + 1 passes are enough because each growing pass must swallow at least one more
    // backdrop; for example, damage 0..10 meets a backdrop at 5..25 and becomes 0..25, which then
    // reaches a backdrop at 20..40 on the next pass.
    for (int pass = 0; pass < _backdrops.Count + 1; pass++)  // a grown area can cut further backdrop-filtered content into the damage
    {
        bool grew = false;
        foreach (var backdropDirty in _backdrops)
        {
            // An empty damage rect can't intersect anything, so expansion stops.
            if (_damage.Width <= 0 && _damage.Height <= 0) { return; }
            // Backdrops already inside the damage are skipped, so the grew flag only reports real
            // growth.
            if (backdropDirty.Intersects(_damage) && !ContainsRect(_damage, backdropDirty))
            { _damage = Union(_damage, backdropDirty); grew = true; }
        }
        if (!grew) { return; }
    }
}

/// <summary>Admits a style patch that only changes compositing: the box is damaged, the cache of its nearest non-inline ancestor is invalidated, and the box joins the next <see cref="ApplyCompositeChanges"/>.</summary>
bool OnCompositeOnlyChange(Element e, RenderBox box, ComputedStyle? old, ComputedStyle next)
{
    // Only incremental frames with a previous style, a parent and a real non-inline, non-text box
    // qualify; anything else goes through the normal restyle path.
    if (!_incremental || old is null || e.Parent == null || !box.HasBox || box.Kind is BoxKind.AnonymousText or BoxKind.Inline) { return false; }
    if (!CompositeOnlyChange(old, next)) { return false; }
    DamageBox(box);
    Element? synced = e.Parent;
    // Climbs past inline ancestors to the first ancestor whose box is not inline, or whose element
    // has no render box.
    while (synced?.Render is { Kind: BoxKind.Inline }) { synced = synced.Parent; }
    var syncedBox = synced?.Render;
    if (syncedBox != null) { InvalidateCache(syncedBox); }
    // The box is queued for ApplyCompositeChanges, and scroll repaint is requested as well.
    _compositeChanged.Add(box); _scrollRepaint = true;
    return true;
}

/// <summary>True when two styles differ only in their transform group or in paint-only effect values.</summary>
static bool CompositeOnlyChange(ComputedStyle a, ComputedStyle b)
{
    // Every layout and paint group must be unchanged, compared by SameOrEquals; custom properties
    // must be the very same object.
    if (!SameOrEquals(a.BoxGroup, b.BoxGroup) || !SameOrEquals(a.PositionGroup, b.PositionGroup) || !SameOrEquals(a.FlexGroup, b.FlexGroup) || !SameOrEquals(a.BorderGroup, b.BorderGroup) ||
        !SameOrEquals(a.BackgroundGroup, b.BackgroundGroup) || !SameOrEquals(a.AnimationGroup, b.AnimationGroup) || !SameOrEquals(a.BehaviorGroup, b.BehaviorGroup) ||
        !SameOrEquals(a.FontGroup, b.FontGroup) || !SameOrEquals(a.TextGroup, b.TextGroup) || !SameOrEquals(a.InteractionGroup, b.InteractionGroup) ||
        !ReferenceEquals(a.CustomProperties, b.CustomProperties)) { return false; }
    bool transformChanged = !SameOrEquals(a.TransformGroup, b.TransformGroup);
    // A transform change still qualifies only if perspective, perspective-origin and
    // transform-style are all unchanged.
    if (transformChanged && (a.Perspective != b.Perspective || !a.PerspectiveOrigin.Equals(b.PerspectiveOrigin) ||
        a.TransformStyle != b.TransformStyle)) { return false; }
    var ea = a.EffectsGroup; var eb = b.EffectsGroup;
    // With equal effects, the result is the transform change alone, so two identical styles do not
    // count as a composite change.
    if (SameOrEquals(ea, eb)) { return transformChanged; }
    // Every effects field listed here must match; any EffectsGroup member not in this list may
    // differ and the change still counts as composite-only.
    return ea.BoxShadow.Equals(eb.BoxShadow) && ea.TextOverflow == eb.TextOverflow && ea.OutlineWidth.Equals(eb.OutlineWidth) &&
        ea.OutlineStyle == eb.OutlineStyle && ea.OutlineColor.Equals(eb.OutlineColor) && ea.OutlineOffset.Equals(eb.OutlineOffset) &&
        ea.ObjectFit == eb.ObjectFit && ea.ObjectPosition.Equals(eb.ObjectPosition) &&
        ea.TextDecorationLine == eb.TextDecorationLine && ea.TextDecorationStyle == eb.TextDecorationStyle &&
        ea.TextDecorationColor.Equals(eb.TextDecorationColor) && ea.TextDecorationThickness.Equals(eb.TextDecorationThickness) &&
        ea.MaskImage.Equals(eb.MaskImage) && ea.MaskMode.Equals(eb.MaskMode) && ea.MaskRepeat == eb.MaskRepeat && ea.MaskPosition == eb.MaskPosition &&
        ea.MaskClip.Equals(eb.MaskClip) && ea.MaskOrigin.Equals(eb.MaskOrigin) && ea.MaskSize == eb.MaskSize &&
        ea.MaskComposite.Equals(eb.MaskComposite) && ea.MaskType == eb.MaskType;
}

/// <summary>Finishes the ink of every composite-only changed box and rolls the ink up from their parents — once for a single parent, once per distinct parent otherwise.</summary>
void ApplyCompositeChanges()
{
    int n = _compositeChanged.Count;
    if (n == 0) { return; }
    // A single box needs no parent bookkeeping.
    if (n == 1)
    {
        var box = _compositeChanged[0]; _compositeChanged.Clear();
        var e = box.Element;
        // A box that was detached, moved to another root or lost its box since it was queued is
        // dropped; the queue is already cleared.
        if (!e.IsAttached || e.Root != _root || !box.HasBox) { return; }
        FinishInk(box, box.ContentInk);
        var parent = e.Parent;
        if (parent != null) { RecomputeInkUpward(parent); }
        return;
    }
    Element? first = null;
    bool mixed = false;
    // Tracks the first parent seen; once a second distinct parent appears, it switches to
    // collecting parents in _compositeParents.
    for (int i = 0; i < n; i++)
    {
        var box = _compositeChanged[i];
        var el = box.Element;
        if (!el.IsAttached || el.Root != _root || !box.HasBox) { continue; }
        FinishInk(box, box.ContentInk);
        var parent = el.Parent;
        if (parent is null) { continue; }
        // Once mixed, every later parent is added, including repeats of parents already added.
        if (mixed) { _compositeParents.Add(parent); }
        else if (first is null) { first = parent; }
        else if (!ReferenceEquals(first, parent))
        {
            mixed = true;
            // Seeds the collection with the first parent and the new one, since the first was held
            // only in a local until now.
            _compositeParents.Clear();
            _compositeParents.Add(first);
            _compositeParents.Add(parent);
        }
    }
    // Cleared after the loop, including the boxes skipped as detached, so none of them is
    // processed again next frame.
    _compositeChanged.Clear();
    if (!mixed)
    {
        if (first != null) { RecomputeInkUpward(first); }
        return;
    }
    foreach (var parent in _compositeParents)
    {
        // Each collected parent rolls the ink up toward the root.
        RecomputeInkUpward(parent);
    }
    _compositeParents.Clear();
}

/// <summary>Ray-casting containment over the path's verbs — straight edges exactly, quads and cubics flattened into <see cref="MinMonotonicChildren"/> segments.</summary>
internal static bool PathContains(VectorPath path, Point p)
{
    // Points outside the path's bounds are rejected without walking any edge.
    if (!path.Bounds.Contains(p)) { return false; }
    int winding = 0;
    // Counts signed crossings of a ray from p: an edge rising through p's height with p on one
    // side adds 1, and one falling through it with p on the other side subtracts 1.
    void Edge(Point a, Point b)
    {
        if (a.Y <= p.Y) { if (b.Y > p.Y && Cross(a, b, p) > 0) { ++winding; } }
        else { if (b.Y <= p.Y && Cross(a, b, p) < 0) { --winding; } }
    }
    // idx walks the shared point array, advanced by the number of points each verb uses; open
    // tracks whether the current subpath still needs its closing edge.
    var verbs= path.Verbs;var points= path.Points;int idx = 0; Point start=default, cur=default; bool open = false;
    for (int i = 0; i < verbs.Length; i++) { switch (verbs[i]) {
        // A new Move closes the previous open subpath implicitly, as filling does.
        case PathVerb.Move: if (open) { Edge(cur, start); } start = cur = points[idx++]; open = true; break;
        case PathVerb.Line: { var to = points[idx++]; Edge(cur, to); cur = to; break; }
        // The quadratic is evaluated in Bernstein form at MinMonotonicChildren evenly spaced t
        // values, and each chord counts as a straight edge.
        case PathVerb.Quad: { var control = points[idx]; var to = points[idx + 1]; idx += 2; Point prev = cur; for (int seg = 1; seg <= MinMonotonicChildren; seg++) { float t = seg / (float)MinMonotonicChildren, u = 1 - t; Point q = new(u * u * cur.X + 2 * u * t * control.X + t * t * to.X, u * u * cur.Y + 2 * u * t * control.Y + t * t * to.Y); Edge(prev, q); prev = q; } cur = to; break; }
        // Cubics are flattened the same way with the four cubic Bernstein weights.
        case PathVerb.Cubic: { var c1 = points[idx]; var c2 = points[idx + 1]; var to = points[idx + 2]; idx += 3; Point prev = cur; for (int seg = 1; seg <= MinMonotonicChildren; seg++) { float t = seg / (float)MinMonotonicChildren, u = 1 - t; float a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, s = t * t * t; Point q = new(a * cur.X + b * c1.X + c * c2.X + s * to.X, a * cur.Y + b * c1.Y + c * c2.Y + s * to.Y); Edge(prev, q); prev = q; } cur = to; break; }
        case PathVerb.Close: if (open) { Edge(cur, start); } cur = start; open = false; break;
    } }
    // The final subpath is closed implicitly if no Close verb ended it.
    if (open) { Edge(cur, start); }
    // Even-odd uses the parity of the count, nonzero any count other than zero; for a plain
    // square, an inside point crosses one edge and gets winding 1 under both.
    return path.FillRule == FillRule.EvenOdd ? (winding & 1) != 0 : winding != 0;
}
/// <summary>
/// The 2D cross product of a→b and a→p; its sign tells which side of the edge p lies on, and zero
/// means p is on the line.
/// </summary>
static float Cross(Point a, Point b, Point p)
{
    return (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);
}

/// <summary>The <c>user-select</c> a node is subject to: the first element at or above it whose own value isn't <c>auto</c>; an input element contains its selection; an <c>auto</c> element under a <c>text</c> or <c>contain</c> parent (or with no styled parent) is <c>text</c>, otherwise the walk goes on up; the default is <c>text</c>.</summary>
public CssUserSelect GetUsedUserSelect(Element element)
{
    if (element == null) { throw new ArgumentNullException(nameof(element)); }
    int steps = 0;
    // A text node starts at its parent; the walk stops after MaxMapSteps elements and then falls
    // back to text.
    for (var node = element.IsTextNode ? element.Parent : element; node != null && ++steps <= MaxMapSteps; node = node.Parent)
    {
        var style = node.Render?.Style;
        // Elements without a computed style are passed over and the walk continues upward.
        if (style != null)
        {
            if (style.UserSelect != CssUserSelect.Auto) { return style.UserSelect; }
            if (node is InputElement) { return CssUserSelect.Contain; }
            // For an auto element, the parent's value decides: auto, none or all defer to further
            // up the tree, where that ancestor's own value is returned; for example an auto span
            // inside a user-select:none div yields none.
            switch (node.Parent?.Render?.Style?.UserSelect)
            {
                case CssUserSelect.Auto:
                case CssUserSelect.None:
                case CssUserSelect.All:
                    continue;
            }
            // A text or contain parent, or a parent without style, makes the auto element text.
            return CssUserSelect.Text;
        }
    }
    return CssUserSelect.Text;
}

/// <summary>The <c>touch-action</c> a node is subject to: the gestures each element allows are intersected from the node up to and including its nearest scroll container. Nothing allowed yields <see cref="CssTouchAction.None"/>, everything allowed yields <see cref="CssTouchAction.Auto"/>.</summary>
public CssTouchAction GetEffectiveTouchAction(Element element)
{
    if (element == null) { throw new ArgumentNullException(nameof(element)); }
    // The result starts with all gestures allowed and can only lose them as the walk intersects
    // each element's set.
    const CssTouchAction AllGestures = CssTouchAction.PanX | CssTouchAction.PanY | CssTouchAction.PinchZoom;
    var result = AllGestures;
    int steps = 0;
    for (var node = element.IsTextNode ? element.Parent : element; node != null && ++steps <= MaxMapSteps; node = node.Parent)
    {
        var style = node.Render?.Style;
        // Elements without style leave the set unchanged.
        if (style != null) { result &= Normalize(style.TouchAction); }
        // Stops as soon as nothing is left; for example pan-x on a child and pan-y on its parent
        // intersect to nothing and give none.
        if (result == 0) { return CssTouchAction.None; }
        // The scroll container's own value is included before the walk stops.
        if (ScrollAxes(node) != 0) { break; }
    }
    // An unrestricted result is reported as auto rather than as the explicit flag set.
    return result != AllGestures ? result : CssTouchAction.Auto;
    // Maps a declared value to the gestures it allows: auto and manipulation allow all, none allows nothing, directional pans allow their axis.
    static CssTouchAction Normalize(CssTouchAction v)
    {
        if (v == CssTouchAction.Auto) { return AllGestures; }
        // The checks run in order: auto first, then the None bit, then manipulation, each before
        // the directional pans.
        if ((v & CssTouchAction.None) != 0) { return 0; }
        if ((v & CssTouchAction.Manipulation) != 0) { return AllGestures; }
        CssTouchAction allowed = 0;
        // Directional pans collapse to their axis: pan-left or pan-right allows horizontal
        // panning.
        if ((v & (CssTouchAction.PanX | CssTouchAction.PanLeft | CssTouchAction.PanRight)) != 0) { allowed |= CssTouchAction.PanX; }
        if ((v & (CssTouchAction.PanY | CssTouchAction.PanUp | CssTouchAction.PanDown)) != 0) { allowed |= CssTouchAction.PanY; }
        if ((v & CssTouchAction.PinchZoom) != 0) { allowed |= CssTouchAction.PinchZoom; }
        return allowed;
    }
}




private System.Collections.Generic.List<RenderPipeline.Plane3D> RentPlane3DList() {
    // Reuses a pooled list when one is available, otherwise allocates a new one.
    return _plane3DPool.Count > 0 ? _plane3DPool.Pop() : new();
}

private void ReturnPlane3DList(System.Collections.Generic.List<RenderPipeline.Plane3D> list) {
    // Cleared before pooling, so every rented list starts empty.
    list.Clear();
    _plane3DPool.Push(list);
}

/// <summary>The box's local 3D transform, or identity when it has none.</summary>
Matrix4x4 CachedBoxTransform(RenderBox b, ComputedStyle s) {
    // Makes sure the box's effect data is current before its 3D transform is read.
    EnsureEffects(b);
    return b.HasLocalTransform3D ? b.LocalTransform3D : Matrix4x4.Identity;
}

/// <summary>Additive 3D context ink: the projected union of <see cref="OwnPlaneBounds"/> and the 3D children's ink.</summary>
Rect Compute3DContextInk(RenderBox root) {
    var style = root.Style;
    // The root's own transform is used only when HasTransformStyle holds for its style; otherwise
    // it starts from identity.
    var world = HasTransformStyle(style) ? CachedBoxTransform(root, style) : Matrix4x4.Identity;
    if (TryGetParentPerspectiveStyle(root, out var parentStyle, out var parentBox)) {
        var perspective = CssTransforms.GetChildPerspective(parentStyle, parentBox);
        // With System.Numerics row vectors, world * p applies the box transform first and the
        // parent's perspective after it.
        if (perspective is { } p) { world *= p; }
    }
    // A non-finite world matrix yields an empty default rect rather than bogus ink.
    if (!IsFinite(world)) { return default; }
    var ink = Rect.Empty;
    Accumulate3DContextInk(root, world, ref ink);
    return ink;
}

void Accumulate3DContextInk(RenderBox node, in Matrix4x4 world, ref Rect acc) {
    var style = node.Style;
    // The homography determinant is passed to IsBackface together with the world matrix and the
    // border box.
    double det = HomographyDeterminant(in world);
    // A back-facing box with backface-visibility:hidden adds no ink of its own, but its children
    // are still visited below.
    if (style.BackfaceVisibility is not CssBackfaceVisibility.Hidden || !IsBackface(in world, node.Border, det)) {
        var plane = OwnPlaneBounds(node);
        if (plane.Width > 0 || plane.Height > 0) { acc = Union(acc, ProjectBounds4x4(plane, in world)); }
    }
    var childWorld = world;
    if (style.Perspective >= 0) {
        var persp = CssTransforms.GetChildPerspective(style, node.Border);
        // The child perspective is applied before this box's world, so children are projected
        // through it first.
        if (persp is { } p) { childWorld = p * world; }
    }
    var children = BoxChildrenOf(node.Element);
    // Box children first, then ::before and ::after, then the marker, which is looked up only when
    // any marker exists.
    for (int i = 0; i < children.Count; i++) { Accumulate3DChildInk(children[i], childWorld, ref acc); }
    var (before, after) = GetGenerated(node.Element);
    if (before != null) { Accumulate3DChildInk(before, childWorld, ref acc); }
    if (after != null) { Accumulate3DChildInk(after, childWorld, ref acc); }
    if (_markers.Count > 0) {
        var marker = GetMarker(node.Element);
        if (marker != null) { Accumulate3DChildInk(marker, childWorld, ref acc); }
    }
}

void Accumulate3DChildInk(Element e, in Matrix4x4 parentWorld, ref Rect acc) {
    // Only real block-level boxes with a style contribute; text runs and inline boxes are skipped.
    if (e.Render is not { HasBox: true } box || box.Style is null || box.Kind is BoxKind.AnonymousText or BoxKind.Inline) { return; }
    EnsureEffects(box);
    // The child's local transform is applied before the parent's world matrix.
    var world = (box.HasLocalTransform3D ? box.LocalTransform3D : Matrix4x4.Identity) * parentWorld;
    if (!IsFinite(world)) { return; }
    // A preserve-3d child stays in the same 3D context, so its subtree is walked plane by plane
    // instead of taking its flattened ink.
    if (UsedPreserve3D(box)) { Accumulate3DContextInk(box, world, ref acc); return; }
    var content = box.ContentInk;
    // As in EnterEffects, empty ink in both directions falls back to the border box, then grows by
    // the filter's reach.
    if (content.Width <= 0 && content.Height <= 0) { content = box.Border; }
    var filter = box.Filter;
    if (filter is not null) { content = InflateForFilter(filter, content); }
    // Per-child backface mask: a backface-visibility:hidden child back-facing in ITS own context contributes nothing.
    var childStyle = box.Style;
    double det = HomographyDeterminant(in world);
    // Back-facing is tested on the inflated content ink with the child's own world matrix.
    if (childStyle.BackfaceVisibility is not CssBackfaceVisibility.Hidden || !IsBackface(in world, content, det)) {
        if (content.Width > 0 || content.Height > 0) { acc = Union(acc, ProjectBounds4x4(content, in world)); }
    }
}

/// <summary>Walks a 3D context's boxes into <see cref="Plane3D"/>s in paint order. A box whose world transform is not finite, lies wholly behind the camera, is singular or back-facing with <c>backface-visibility:hidden</c> contributes no plane of its own; its children are still collected.</summary>
void Collect3DPlanes(RenderBox node, in Matrix4x4 worldTransform, bool isRoot, List<Plane3D> planes, ref int order) {
    EnsureEffects(node);
    var style = node.Style;
    // A plane needs a finite world, some part in front of the camera and an invertible homography,
    // whose inverse is passed to TryBuildPlane.
    if (IsFinite(worldTransform) && !IsCompletelyBehindCamera(in worldTransform, node.Border) && TryInvertHomography(in worldTransform, out var inv, out double detNode)) {
        if (style.BackfaceVisibility is not CssBackfaceVisibility.Hidden || !IsBackface(in worldTransform, node.Border, detNode)) {
            // Boxes with their own visuals qualify even when hidden; other boxes only when visible
            // and displayed.
            if (HasOwnVisuals(node) || (style.Visibility == CssVisibility.Visible && style.Display != CssDisplay.None)) {
                // The order counter advances for every plane attempted, even when TryBuildPlane
                // fails.
                if (TryBuildPlane(node, worldTransform, inv, true, isRoot, order++, out var plane)) { planes.Add(plane); }
            }
        }
    }
    var childWorld = worldTransform;
    // Child perspective is composed exactly as in Accumulate3DContextInk, so ink and planes agree.
    if (style.Perspective >= 0) {
        var persp = CssTransforms.GetChildPerspective(style, node.Border);
        if (persp is { } p) { childWorld = p * worldTransform; }
    }
    // The negative, zero and positive lists are read only after EnsureLayered.
    EnsureLayered(node);
    // Paint order: negative stacking children first, then in-flow children, then zero and positive
    // stacking children.
    var neg = node.Negative; if (neg != null) { for (int i = 0; i < neg.Count; i++) { Collect3DChild(neg[i].Item1, childWorld, planes, ref order); } }
    var order2 = RentOrderScratch();
    // The scratch list is rented and returned around the paint-order walk.
    var ordered = LayoutMapper.PaintOrder(node.Element, order2);
    for (int i = 0; i < ordered.Count; i++) {
        var child = ordered[i].Render;
        // Layered children are skipped here because they are visited through the negative, zero or
        // positive lists instead.
        if (child is not { HasBox: true, Style: not null } || child.Kind is BoxKind.AnonymousText or BoxKind.Inline || IsLayered(child)) { continue; }
        Collect3DChild(child, childWorld, planes, ref order);
    }
    ReturnOrderScratch(order2);
    var zero = node.Zero; if (zero != null) { for (int i = 0; i < zero.Count; i++) { Collect3DChild(zero[i], childWorld, planes, ref order); } }
    var pos = node.Positive; if (pos != null) { for (int i = 0; i < pos.Count; i++) { Collect3DChild(pos[i].Item1, childWorld, planes, ref order); } }
}

}
