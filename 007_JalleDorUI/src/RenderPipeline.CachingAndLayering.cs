/*
 * Tracks paint damage, per-box display-list caches and layering state for the render pipeline.
 * Geometry, offset and subtree changes feed damage through DamageBox and AddDamageIn, and they
 * stamp boxes and their ancestors with the current _paintSerial. PaintUnit then calls CanReuse. It
 * either composes a box's cached display list and replays or re-collects its hit-test entries, or
 * it records the box again into a rented drawing context and stores the list, origin, cull and
 * serials on the box. ComputeClipEscapes flags stacking contexts that positioned descendants
 * escape from, which stops hit caching for them. Several walks share scratch stacks that they
 * clear on entry, so those walks cannot run nested inside each other.
 */
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Foundation;
using JalleDor.Layout;
using JalleDor.Platform;

using System;
using System.Collections.Generic;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    /// <summary>
    /// Goes down through inline or boxless descendants of an inline element and damages each boxed
    /// descendant it reaches, using DamageBox. Children that have no render box are skipped and are
    /// not entered.
    /// </summary>
    private void DamageInlineDescendants(Element inline)
    {
        // The stack is a shared scratch field, so it is cleared first to drop anything left from
        // an earlier walk.
        var stack = _inlineDamageStack;
        stack.Clear();
        stack.Push(inline);
        while (stack.Count > 0)
        {
            var children = stack.Pop().Children;
            for (int i = 0; i < children.Count; i++)
            {
                var c = children[i];
                RenderBox child = c.Render;
                if (child is not null)
                {
                    if (child.Kind == BoxKind.Inline || !child.HasBox)
                        stack.Push(c);
                    else DamageBox(child);
                }
            }
        }
    }
    /// <summary>
    /// Stamps DirtySerial = _paintSerial on every box along the paths that have Paint, Overlay or
    /// Children flags. CanReuse then rejects those caches through DirtySerial &gt; CacheSerial. For
    /// example, with CacheSerial 7 and _paintSerial 8, a stamped box has to be recorded again.
    /// </summary>
    private void InvalidatePaintDirtyCaches(Element rootEl)
    {
        if (((rootEl.DirtyFlags | rootEl.DescendantDirtyFlags)
            & (ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay | ElementDirtyFlags.Children)) == 0)
            return;
        var stack = _layoutStack;
        stack.Clear(); stack.Push(rootEl);
        while (stack.Count > 0)
        {
            Element el = stack.Pop();
            var renderBox = el.Render; if (renderBox is not null) renderBox.DirtySerial = _paintSerial;

            // An element that is dirty but has no dirty descendants is stamped, but its children
            // are not visited.
            if ((el.DescendantDirtyFlags & (
                ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay | ElementDirtyFlags.Children)) == 0)
                continue;
            var children = BoxChildrenOf(el);
            for (int i = 0; i < children.Count; i++)
                if (((children[i].DirtyFlags | children[i].DescendantDirtyFlags)
                    & (ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay | ElementDirtyFlags.Children)) != 0)
                    stack.Push(children[i]);
        }
    }
    /// <summary>
    /// With self set, b's own geometry changed: b is damaged only if its size change repaints its
    /// own area, and b's cache is invalidated. Otherwise b is always damaged, and the cache of its
    /// parent's box is invalidated.
    /// </summary>
    private void OnGeometryChanged(RenderBox b, bool self)
    {
        if (!self || SizeChangeRepaintsSelf(b))
            DamageBox(b);
        var ancestor = self ? b : b.Element.Parent?.Render;
        if (ancestor is not null)
            InvalidateCache(ancestor);
    }
    /// <summary>
    /// True only when, at device scale _scale, the absolute position, the parent position and both
    /// offsets are near whole device pixels on each axis, and the old and new offsets round to the
    /// same pixel. For example, at scale 2 an old offset of 1.5 and a new one of 1.5 both give 3
    /// and match. An offset of 1.25 gives 2.5, which is not near an integer, so the result is
    /// false.
    /// </summary>
    private bool SameDeviceOffset(
        float oldX, float oldY, float newX, float newY,
        float absX, float absY, float parentX, float parentY)
    {
        bool SameDevice(float oldOff, float newOff, float abs, float parent, float s)
            => (abs * s).IsNearInteger(out _) && (parent * s).IsNearInteger(out _)
            && (oldOff * s).IsNearInteger(out var oldR)
            && (newOff * s).IsNearInteger(out var newR)
            && oldR == newR;
        float s = _scale;
        return
            SameDevice(oldX, newX, absX, parentX, s) &&
            SameDevice(oldY, newY, absY, parentY, s);
    }
    /// <summary>
    /// An offset change is tolerable only for a box without effects whose cache, if it has one, was
    /// recorded at a local origin and holds no absolute-coordinate content.
    /// </summary>
    private static bool ToleratesOffsetNoise(RenderBox b) =>
        !b.HasEffects && (b.Cache is null || (b.CacheLocalOrigin && !b.CacheAbsoluteContent));
    /// <summary>
    /// Walks from parent up through the ancestors. The walk stops at the first box already stamped
    /// this frame.
    /// </summary>
    private void OnOffsetNoise(RenderBox parent)
    {
        for (var current = parent; current is not null;
            current = current.Element.Parent?.Render)
        {
            if (current.DirtySerial == _paintSerial) return;
            if (current.Cache is not null)
            {
                // A cache with absolute coordinates cannot absorb the shift, so it is invalidated,
                // which also stamps the ancestors above it, and the walk ends.
                if (!current.CacheLocalOrigin || current.CacheAbsoluteContent)
                {
                    InvalidateCache(current);
                    break;
                }
                // The cached list is still valid here, but the hit entries are dropped so that
                // they are collected again on the next reuse.
                if (current.CacheOrigin.X == current.Border.X
                    && current.CacheOrigin.Y == current.Border.Y)
                    GetHitCache(current)?.DropEntries();
            }
        }
    }
    /// <summary>
    /// Returns false only for a non-root container with a style and none of the following:
    /// collapsed borders, a visible background colour, a background or mask image, a box shadow, a
    /// border image, a visible border side or outline, non-visible overflow, or an effect context.
    /// Such a box paints nothing of its own, so a size change gives it no own area to repaint.
    /// Other boxes, including those without a style, return true.
    /// </summary>
    private static bool SizeChangeRepaintsSelf(RenderBox b)
    {
        bool HasVisibleBorder(float width, CssLineStyle style) =>
            width > 0f && style is not (CssLineStyle.None or CssLineStyle.Hidden);
        if (b.Kind != BoxKind.Container ||
            b.Style is not { } s || b.Element.Parent is null)
            return true;
        if (b.Layout?.CollapsedBorders is not null)
            return true;
        if (!s.ResolveColor(s.BackgroundColor).IsTransparent
            || !s.BackgroundImage.IsNone || !s.MaskImage.IsNone)
            return true;
        if (!s.BoxShadow.IsNone || BoxPainter.HasBorderImage(s))
            return true;
        if (HasVisibleBorder(s.BorderTopWidth, s.BorderTopStyle) ||
            HasVisibleBorder(s.BorderRightWidth, s.BorderRightStyle) ||
            HasVisibleBorder(s.BorderBottomWidth, s.BorderBottomStyle) ||
            HasVisibleBorder(s.BorderLeftWidth, s.BorderLeftStyle))
            return true;
        if (HasVisibleBorder(s.OutlineWidth, s.OutlineStyle))
            return true;
        if (s.OverflowX != CssOverflow.Visible || s.OverflowY != CssOverflow.Visible)
            return true;
        return CreatesEffectContext(s);
    }
    /// <summary>
    /// Stamps b and each ancestor with _paintSerial. It stops at the first box already stamped this
    /// frame and treats the ancestors above it as already done.
    /// </summary>
    private void InvalidateCache(RenderBox b)
    {
        for (var current = b; current is not null; current = current.Element.Parent?.Render)
        {
            if (current.DirtySerial == _paintSerial) break;
            current.DirtySerial = _paintSerial;
        }
    }
    private void OnSubtreeRemoved(Element child) => OnSubtreeRemoved(child.Parent, child);
    /// <summary>
    /// If full damage is already pending, no further area is added. When effects have been seen and
    /// there is no parent, the removed ink cannot be placed, so everything is damaged. Otherwise
    /// the ink of the removed subtree is added in the parent's space.
    /// </summary>
    private void OnSubtreeRemoved(Element parent, Element child)
    {
        var rb = child.Render;
        if (rb is not null && !_damageAll)
        {
            if (_effectsSeen && parent is null)
                _damageAll = true;
            else AddDamageIn(parent,
                rb.Kind == BoxKind.Inline && _inlineFormatting
                ? InlineSubtreeInk(child) : rb.Ink);
        }
        // Removing a layered box changes the layer order, so layering is marked as changed.
        if (SubtreeHasLayered(child)) LayeringChanged();
    }
    /// <summary>
    /// A boxed child is damaged through its box. An inline child under inline formatting adds the
    /// ink of its whole subtree. Any other boxless child adds no damage.
    /// </summary>
    private void OnChildMovedDamage(Element child)
    {
        var rb = child.Render;
        if (rb is not null && rb.HasBox) { DamageBox(rb); return; }
        if (_inlineFormatting
            && child.Render is { Kind: BoxKind.Inline } && !_damageAll)
            AddDamageIn(child.Parent, InlineSubtreeInk(child));
    }
    /// <summary>
    /// Bumping _layeringSerial makes hit caches recorded under the old serial fail TryReplayHits
    /// and MaterializeHits. The escape flag requests a new ComputeClipEscapes pass, and that pass
    /// clears the flag.
    /// </summary>
    private void LayeringChanged()
    {
        _layeringSerial++;
        _escapeDirty = true;
    }
    private static bool IsPositioned(ComputedStyle s) =>
        s.Position != CssPosition.Static;
    private static bool ClipsOverflow(ComputedStyle s) =>
        s.OverflowX != CssOverflow.Visible ||
        s.OverflowY != CssOverflow.Visible;
    /// <summary>
    /// Returns null for z-index auto. For example, z-index 2 on a static child of a flex or grid
    /// container gives 2, but on a static child of a block it gives null.
    /// </summary>
    private static int? ZIndexOf(RenderBox b)
    {
        var s = b.Style;
        if (s.ZIndex.IsAuto) return null;
        if (IsPositioned(s)) return s.ZIndex.Value;
        // Grid and flex items honour z-index without being positioned.
        var grid = b.Element.Parent?.Render?.Style;
        bool gridItem = grid is { Display: CssDisplay.Grid or CssDisplay.InlineGrid
            or CssDisplay.Flex or CssDisplay.InlineFlex };
        return gridItem ? s.ZIndex.Value : null;
    }
    /// <summary>
    /// A box forms a stacking context if any of these hold: it is the root, it has an applied
    /// z-index, its opacity is below 1, it is fixed or sticky, or its style creates an effect
    /// context.
    /// </summary>
    private static bool IsStackingContext(RenderBox b)
    {
        // The root always forms a stacking context.
        if (b.Element.Parent is null) return true;
        if (ZIndexOf(b) is not null || b.Style.Opacity < 1f) return true;
        var position = b.Style.Position;
        if (position is CssPosition.Fixed or CssPosition.Sticky) return true;
        return CreatesEffectContext(b.Style);
    }
    /// <summary>
    /// Only container, paragraph and replaced boxes with a style can be layered, and then only if
    /// they are positioned or form a stacking context.
    /// </summary>
    private static bool IsLayered(RenderBox b)
    {
        if (b.Kind is not (BoxKind.Container or BoxKind.Paragraph or BoxKind.Replaced))
            return false;
        if (b.Style is not { } s) return false;
        return IsPositioned(s) || IsStackingContext(b);
    }
    /// <summary>
    /// Checks the style alone, with no box, and includes order and geometry effects.
    /// AffectsLayering uses it when there is no previous style.
    /// </summary>
    private static bool MayBeLayered(ComputedStyle s) =>
        s.Position != CssPosition.Static ||
        !s.ZIndex.IsAuto ||
        s.Opacity < 1f ||
        s.Order != 0 ||
        CreatesEffectContext(s) ||
        HasGeometryEffects(s);
    /// <summary>
    /// A depth-first search that includes generated before and after boxes (only when any exist)
    /// and skips text nodes. A render box without a style counts as layered.
    /// </summary>
    internal bool SubtreeHasLayered(Element top)
    {
        var stack = _layeredScan;
        stack.Clear(); stack.Push(top);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            if (e.Render is { } rb && (rb.Style is null || IsLayered(rb)))
            {
                // The stack is cleared on an early return so the shared scratch holds no leftover
                // entries.
                stack.Clear(); return true;
            }
            if (_generated.Count > 0)
            {
                var (before, after) = GetGenerated(e);
                if (before is not null) stack.Push(before);
                if (after is not null) stack.Push(after);
            }
            var children = e.Children;
            for (int i = 0; i < children.Count; i++)
                if (!children[i].IsTextNode) stack.Push(children[i]);
        }
        return false;
    }
    /// <summary>
    /// A null a means a new style, judged by MayBeLayered. Opacity matters only when it crosses 1,
    /// so a change from 0.5 to 0.7 does not count.
    /// </summary>
    private static bool AffectsLayering(ComputedStyle a, ComputedStyle b) =>
        a is null ? MayBeLayered(b) :
        (!a.ZIndex.Equals(b.ZIndex)
         || (a.Opacity < 1f) != (b.Opacity < 1f)
         || a.Position != b.Position
         || a.Display != b.Display
         || ClipsOverflow(a) != ClipsOverflow(b)
         || a.Order != b.Order
         || a.TransformStyle != b.TransformStyle
         || FlattensPreserve3D(a) != FlattensPreserve3D(b)
         || CreatesEffectContext(a) != CreatesEffectContext(b)
         || HasGeometryEffects(a) != HasGeometryEffects(b)
        );
    /// <summary>
    /// First pass: clears ClipEscape on every box it visits and collects absolute and fixed boxes.
    /// It goes down only into containers, including their generated content, and skips text and
    /// inline boxes.
    /// </summary>
    private void ComputeClipEscapes(Element rootEl)
    {
        _escapeDirty = false;
        _escapeEverywhere = false;
        var positioned = _positionedScratch; positioned.Clear();
        var stack = _layoutStack; stack.Clear();
        stack.Push(rootEl);
        while (stack.Count > 0)
        {
            var el = stack.Pop();
            if (el.Render is not { } b) continue;
            b.ClipEscape = false;
            if (!b.HasBox || b.Style is null) continue;
            if (b.Kind is BoxKind.AnonymousText or BoxKind.Inline)
                continue;
            var position = b.Style.Position;
            if (position is CssPosition.Absolute or CssPosition.Fixed) positioned.Add(b);
            if (b.Kind != BoxKind.Container) continue;
            var children = BoxChildrenOf(el);
            for (int i = 0; i < children.Count; i++)
                stack.Push(children[i]);
            var (before, after) = GetGenerated(el);
            if (before is not null)
                stack.Push(before);
            if (after is not null)
                stack.Push(after);
        }
        // Counts steps across all positioned boxes. Flags set before the limit remain, but
        // _escapeEverywhere overrides them in HitsAreReusable.
        long ancestorSteps = 0;
        var ancestors = _escapePath;
        foreach (var p in positioned)
        {
            // A fixed box escapes every ancestor; an absolute one stops at its positioned containing block.
            bool toViewport = p.Style!.Position == CssPosition.Fixed;
            ancestors.Clear();
            for (var a = p.Element.Parent; a is not null; a = a.Parent)
            {
                // For an absolute box, the first ancestor that is not static is its containing
                // block. It ends the walk and is not added to the list.
                if (!toViewport)
                    {
                        var stop = a.Render?.Style;
                        if (stop is not null &&
                            stop.Position != CssPosition.Static)
                            break;
                    }
                ancestors.Add(a);
                // Bound the total walk; past it every clip is treated as escaped.
                if (++ancestorSteps > 4_000_000)
                {
                    _escapeEverywhere = true;
                    positioned.Clear(); ancestors.Clear();
                    return;
                }
            }
            // Walks from the outermost ancestor inward. Once a clipping ancestor has been passed,
            // each deeper non-root stacking context without geometry effects is flagged. For
            // example, in root > div(overflow:hidden) > div(opacity:0.5) > span(absolute), only
            // the opacity div is flagged. The clipping div itself is not flagged, because under is
            // set after it is checked.
            bool under = false;
            for (int i = ancestors.Count - 1; i >= 0; i--)
            {
                var o = ancestors[i].Render;
                if (o is null || !o.HasBox || o.Style is not { } os)
                    continue;
                if (under && o.Element.Parent is not null && IsStackingContext(o)
                    && !HasGeometryEffects(os))
                    o.ClipEscape = true;
                if (ClipsOverflow(os) && os.Display != CssDisplay.Contents)
                    under = true;
            }
        }
        positioned.Clear();
        ancestors.Clear();
    }
    /// <summary>
    /// A cache is rejected if it is missing, if it was recorded for the other context kind, if it
    /// comes from an older epoch, or if it was stamped after recording.
    /// </summary>
    private bool CanReuse(RenderBox b, bool isContext)
    {
        if (b.Cache is null || b.CacheIsContext != isContext ||
            b.CacheEpoch != _cacheEpoch ||
            b.DirtySerial > b.CacheSerial)
            return false;
        // Under a transform the list holds absolute coordinates, so it can be reused only where it
        // was recorded.
        bool localOrigin = _transformDepth == 0;
        if (b.CacheLocalOrigin != localOrigin ||
            !localOrigin &&
             (b.CacheOrigin.X != b.Border.X ||
              b.CacheOrigin.Y != b.Border.Y))
            return false;
        // A fixed background depends on the viewport, so the position and the local cull must both
        // be unchanged.
        if (b.CacheFixedBackground &&
            (b.CacheOrigin.X != b.Border.X ||
             b.CacheOrigin.Y != b.Border.Y ||
             !b.CacheCullLocal.Equals(LocalCull(b))))
            return false;
        var element = b.Element;
        if (((element.DirtyFlags | element.DescendantDirtyFlags)
            & (ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay | ElementDirtyFlags.Children)) != 0)
            return false;
        // A complete cache covers all of the ink. A partial one is reusable only for the same
        // local cull. For example, a box recorded at (100,50) with cull (0,0,800,600) stored
        // (-100,-50,800,600). If it moves to (100,60), the local cull becomes (-100,-60,800,600),
        // and the box is recorded again.
        if (b.CacheComplete) return true;
        return b.CacheCullLocal.Equals(LocalCull(b));
    }
    /// <summary>
    /// Expresses the current cull relative to the box's border origin, so a cache recorded at a
    /// local origin can be compared after the box moves.
    /// </summary>
    private Rect LocalCull(RenderBox b)
    {
        return new Rect(
            _cull.X - b.Border.X, _cull.Y - b.Border.Y,
            _cull.Width, _cull.Height);
    }
    /// <summary>
    /// Setting _incremental to false or setting a snapshot exclude set both turn off unit
    /// recording. MaxUnitDepth bounds how deeply units can nest.
    /// </summary>
    private bool CanBeUnit()
        => _incremental
        && _snapshotExclude is null
        && _dc is not null && _suppress == 0
        && _unitDepth < MaxUnitDepth;
    /// <summary>
    /// Records the element into a new display list, with the origin at its border top-left corner,
    /// ignoring the cull and the incremental caches. Returns null with Rect.Empty bounds when there
    /// is no box, no style, or an empty or non-finite border. All of the pipeline state it replaces
    /// is restored in finally, even if painting throws.
    /// </summary>
    public JalleDor.Graphics.DisplayList TryRecordSubtreeDisplayList(
        Element element, System.Collections.Generic.IReadOnlySet<Element> exclude, out Rect bounds)
    {
        bounds = Rect.Empty;
        if (element?.Render is not { } b || !b.HasBox || b.Style is null ||
            b.Border.IsEmpty || !b.Border.IsFinite)
            return null;
        bounds = b.Border;
        var savedDc = _dc; var savedCull = _cull; var savedSuppress = _suppress;
        var savedExclude = _snapshotExclude;
        var savedIncremental = _incremental;
        var savedHitSpace = _hitSpace; var savedHitClip = _hitClip; var savedHitClipShape = _hitClipShape;
        try
        {
            using var snapshotDc = new JalleDor.Graphics.DrawingContext(MaxSharedParagraphLength);
            _dc = snapshotDc;
            _cull = s_noClip; _suppress = 0; _incremental = false;
            // An empty exclude set is stored as null, so nothing is excluded.
            _snapshotExclude = exclude is { Count: > 0 }
                ? exclude
                : null;
            _hitSpace = null; _hitClip = s_noClip; _hitClipShape = default;
            snapshotDc.Translate(-b.Border.X, -b.Border.Y);
            if (IsStackingContext(b)) PaintStackingContext(b, false);
            else PaintElementBody(b);
            return snapshotDc.Finish();
        }
        finally
        { _dc = savedDc; _cull = savedCull; _suppress = savedSuppress; _snapshotExclude = savedExclude; _incremental = savedIncremental; _hitSpace = savedHitSpace; _hitClip = savedHitClip; _hitClipShape = savedHitClipShape; }
    }
    /// <summary>
    /// Setting the value it already has does nothing. Toggling it bumps the epoch so that every
    /// cache fails CanReuse, forces full damage and a repaint, and marks the root as paint-dirty.
    /// </summary>
    public bool IncrementalPaint
    {
        get => _incremental;
        set
        {
            if (_incremental == value) return;
            _incremental = value;
            _cacheEpoch++;
            _damageAll = _forceRepaint = true;
            _root?.RootElement.MarkDirty(ElementDirtyFlags.Paint);
        }
    }
    private void PaintUnit(RenderBox b, bool isContext)
    {
        var parentDc = _dc;
        var layer = CurrentLayer;
        // Reuse path: composes the cached list. Inside a layer whose cached items belong to this
        // very list, it pauses the layer segment, replays those items, composes, and then resumes.
        if (CanReuse(b, isContext))
        {
            b.PaintChurn = 0;
            if (layer is not null && b.LayerCache is { } layerCache
                && ReferenceEquals(layerCache.ForList, b.Cache))
            {
                PauseLayerSegment(layer);
                ReplayUnitLayerCache(layer, b.LayerCache, b);
                Compose(parentDc, b);
                ResumeLayerSegment(layer, parentDc, layer.IsLocalUnit, layer.UnitOrigin);
            }
            else Compose(parentDc, b);
            _reusedUnits++;
            // Bumps these serials again so that an enclosing unit being recorded sees that its
            // content includes absolute coordinates or a fixed background.
            if (!b.CacheLocalOrigin || b.CacheAbsoluteContent)
                _absoluteContentSerial++;
            if (b.CacheFixedBackground)
                _fixedBackgroundSerial++;
            if (TryReplayHits(b)) return;
            // No replayable hits: walk the subtree without drawing to collect them.
            int hitStart = _hits.Count;
            int rangeStart = _hitMonotonicRanges.Count;
            int backdropStart = _backdrops.Count;
            long sideEffectStart = _paintSideEffectSerial;
            int unitsStart = _recordedUnits + _reusedUnits;
            var startClip = _hitClip;
            var startClipShape = _hitClipShape;
            bool startSpaceNull = _hitSpace is null;
            // With _dc set to null, painting draws nothing and only collects hits; _dc is restored
            // even if the walk throws.
            _dc = null;
            try { PaintBody(b, isContext); }
            finally { _dc = parentDc; }
            MaterializeHits(b, hitStart, rangeStart, backdropStart, sideEffectStart, unitsStart,
                startClip, startClipShape, startSpaceNull);
            return;
        }
        if (layer is not null) PauseLayerSegment(layer);
        // PaintChurn counts consecutive frames in which a dirty box is recorded again over a cache
        // from the previous frame, up to 15. It applies only to non-context units outside layers.
        if (!isContext && layer is null)
        {
            var el = b.Element;
            if ((b.DirtySerial == _paintSerial
                    || ((el.DirtyFlags | el.DescendantDirtyFlags)
                        & (ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay | ElementDirtyFlags.Children)) != 0)
                && b.Cache is not null && b.CacheSerial == _paintSerial - 1)
            {
                if (b.PaintChurn < 15) b.PaintChurn++;
            }
            else b.PaintChurn = 0;
        }
        bool parentLocal = layer is not null && layer.IsLocalUnit;
        Point parentOrigin = layer is null ? default : layer.UnitOrigin;
        int itemStart = layer is not null ? layer.Items.Count : 0;
        var unitDc = RentDrawingContext(MaxSharedParagraphLength);
        bool localOrigin = _transformDepth == 0;
        // When no transform is active, the list is recorded relative to the border, so it can be
        // composed at a new position.
        if (localOrigin) unitDc.Translate(-b.Border.X, -b.Border.Y);
        _dc = unitDc;
        _unitDepth++;
        if (layer is not null)
            ResumeLayerSegment(layer, unitDc, localOrigin, new Point(b.Border.X, b.Border.Y));
        // These snapshots show what the painting below added: hits, backdrops, side effects,
        // absolute content, fixed backgrounds and nested units.
        int hitsBefore = _hits.Count;
        int backdropsBefore = _backdrops.Count;
        long sideEffectsBefore = _paintSideEffectSerial;
        long absoluteBefore = _absoluteContentSerial;
        long fixedBefore = _fixedBackgroundSerial;
        int unitsBefore = _recordedUnits + _reusedUnits;
        var clipBefore = _hitClip;
        var clipShapeBefore = _hitClipShape;
        bool spaceNullBefore = _hitSpace is null;
        JalleDor.Graphics.DisplayList list;
        try
        {
            PaintBody(b, isContext);
        }
        finally
        {
            if (layer is not null) PauseLayerSegment(layer);
            _unitDepth--;
            _dc = parentDc;
            list = unitDc.Finish();
        }
        int hitEnd = _hits.Count;
        // Hits are cached only if the hit space was null at the start and painting added no side
        // effects or backdrops. The cache also stores how many units were recorded or reused
        // inside this one.
        if (spaceNullBefore && sideEffectsBefore == _paintSideEffectSerial
            && backdropsBefore == _backdrops.Count
            && HitsAreReusable(b, hitsBefore, hitEnd, clipBefore, clipShapeBefore))
            SetHitCache(b, list, null, clipBefore, clipShapeBefore,
                _recordedUnits + _reusedUnits - unitsBefore, _layeringSerial);
        else b.HitCache = null;
        b.Cache = list;
        b.CacheLocalOrigin = localOrigin;
        // If any nested unit bumped the serial, this cache holds absolute content. For example, an
        // inner unit under a transform bumps it, and the outer unit then records true here.
        b.CacheAbsoluteContent = absoluteBefore != _absoluteContentSerial;
        if (!localOrigin || b.CacheAbsoluteContent)
            _absoluteContentSerial++;
        b.CacheFixedBackground = fixedBefore != _fixedBackgroundSerial;
        if (b.CacheFixedBackground)
            _fixedBackgroundSerial++;
        b.CacheOrigin = new Point(b.Border.X, b.Border.Y);
        b.CacheIsContext = isContext;
        b.CacheSerial = _paintSerial;
        b.CacheEpoch = _cacheEpoch;
        b.CacheCullLocal = LocalCull(b);
        // The cache is complete when the cull contains all of the box's ink.
        b.CacheComplete = ContainsRect(_cull, b.Ink);
        _recordedUnits++;
        _recordedElements.Add(b.Element);
        if (layer is not null)
        {
            // If painting added child layer items, the drawing context is sliced at them, and the
            // list, origin and items are kept so a later reuse can replay them. Otherwise any
            // items appended after itemStart are removed.
            if (HasChildLayerItems(layer.Items, itemStart))
            {
                MaterializeDrawingContextSlices(layer, itemStart, unitDc, list);
                b.LayerCache = new UnitLayerCache(list, new Point(b.Border.X, b.Border.Y),
                    SnapshotUnitItems(layer, itemStart));
                Compose(parentDc, b);
                ResumeLayerSegment(layer, parentDc, parentLocal, parentOrigin);
            }
            else
            {
                if (layer.Items.Count > itemStart)
                    layer.Items.RemoveRange(itemStart, layer.Items.Count - itemStart);
                b.LayerCache = null;
                ResumeLayerSegment(layer, parentDc, parentLocal, parentOrigin);
                Compose(parentDc, b);
            }
        }
        else
        {
            b.LayerCache = null;
            Compose(parentDc, b);
        }
        ReturnDrawingContext(unitDc, 0);
    }
    /// <summary>
    /// Hits are not reusable for a box that positioned content escapes. They are also not reusable
    /// if any hit has its own space or a non-empty clip that extends past the starting clip.
    /// </summary>
    private bool HitsAreReusable(RenderBox b, int hitStart, int hitEnd, Rect startClip, RoundRect startClipShape)
    {
        if (b.ClipEscape || _escapeEverywhere) return false;
        for (int i = hitStart; i < hitEnd; i++)
        {
            var hit = _hits[i];
            if (hit.Space is not null) return false;
            if (!hit.Clip.IsEmpty && !ContainsRect(startClip, hit.Clip)) return false;
        }
        return true;
    }
    /// <summary>
    /// After a reuse walk without drawing, builds the hit cache from the hits that walk added.
    /// </summary>
    private void MaterializeHits(RenderBox b, int hitStart, int rangeStart, int backdropStart,
        long sideEffectStart, int unitsStart, Rect startClip, RoundRect startClipShape, bool startSpaceNull)
    {
        var cache = GetHitCache(b);
        if (cache is null) return;
        // During a scroll repaint, existing entries are kept if they are complete or if the box is
        // not fully inside the cull.
        if (_scrollRepaint && cache.Entries is not null
            && (cache.IsComplete || !ContainsRect(_cull, b.Ink)))
            return;
        if (cache.Entries is not null
            && cache.Origin.X == b.Border.X && cache.Origin.Y == b.Border.Y
            && cache.LayeringSerial == _layeringSerial
            && startClip.Equals(cache.StartClip) && startClipShape.Equals(cache.StartClipShape))
            return;
        int hitEnd = _hits.Count;
        if (!startSpaceNull || sideEffectStart != _paintSideEffectSerial
            || backdropStart != _backdrops.Count
            || !HitsAreReusable(b, hitStart, hitEnd, startClip, startClipShape))
            return;
        // A scrollbar hit or a clip that differs from the starting clip marks an inner clip, and
        // an inner clip rules out replaying these hits at a shifted position.
        bool hasInnerClip = false;
        for (int i = hitStart; i < hitEnd; i++)
        {
            var hit = _hits[i];
            if (hit.ScrollbarAxis != 0 || !hit.Clip.Equals(startClip) || !hit.ClipShape.Equals(startClipShape))
            {
                hasInnerClip = true;
                break;
            }
        }
        var entries = new HitEntry[hitEnd - hitStart];
        _hits.CopyTo(hitStart, entries, 0, entries.Length);
        HitMonotonicRange[] ranges = null;
        HitMonotonicRun[] runs = null;
        int rangeCount = _hitMonotonicRanges.Count - rangeStart;
        // Runs are copied into one compact array, and hit indices are rebased onto the entries.
        // For example, with hitStart 40, a run over hits 42–45 is stored as 2–5.
        if (rangeCount > 0)
        {
            int runCount = 0;
            for (int i = 0; i < rangeCount; i++)
            {
                var range = _hitMonotonicRanges[rangeStart + i];
                runCount += range.RunEnd - range.RunStart;
            }
            ranges = new HitMonotonicRange[rangeCount];
            runs = new HitMonotonicRun[runCount];
            int next = 0;
            for (int i = 0; i < rangeCount; i++)
            {
                var range = _hitMonotonicRanges[rangeStart + i];
                int first = next;
                for (int j = range.RunStart; j < range.RunEnd; j++)
                {
                    var run = _hitRuns[j];
                    runs[next++] = new HitMonotonicRun(run.HitStart - hitStart, run.HitEnd - hitStart, run.Min, run.Max);
                }
                ranges[i] = new HitMonotonicRange(range.HitStart - hitStart, range.HitEnd - hitStart, first, next, range.Axis);
            }
        }
        bool complete = ContainsRect(_cull, b.Ink);
        cache.Set(cache.ForList, entries, startClip, startClipShape,
            _recordedUnits + _reusedUnits - unitsStart, _layeringSerial,
            new Point(b.Border.X, b.Border.Y), hasInnerClip, complete, ranges, runs);
    }
    /// <summary>
    /// Replay needs cached entries with the current layering serial, a null hit space, and the
    /// current clip and clip shape that match the ones recorded.
    /// </summary>
    private bool TryReplayHits(RenderBox b)
    {
        var cache = GetHitCache(b);
        if (cache is null) return false;
        var entries = cache.Entries;
        if (entries is null) return false;
        if (cache.LayeringSerial != _layeringSerial) return false;
        if (_hitSpace is not null || !_hitClip.Equals(cache.StartClip)
            || !_hitClipShape.Equals(cache.StartClipShape))
            return false;
        // For example, a cache recorded at (10,20) for a border now at (10,35) gives dy 15.
        float dx = b.Border.X - cache.Origin.X;
        float dy = b.Border.Y - cache.Origin.Y;
        bool moved = dx != 0f || dy != 0f;
        // Shifted hits are only valid for a self-contained, fully recorded unit.
        if (moved && (!b.CacheLocalOrigin || b.CacheAbsoluteContent || cache.HasInnerClip || !cache.IsComplete))
            return false;
        // If the shift candidate has not been located yet, this records where its first
        // non-scrollbar hit will land in _hits after the append.
        if (_shiftCandidateHitIndex < 0 && _shiftCandidate is { } candidate)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                var hit = entries[i];
                if (hit.ScrollbarAxis == 0 && ReferenceEquals(hit.Element, candidate.Element))
                {
                    _shiftCandidateHitIndex = _hits.Count + i;
                    break;
                }
            }
        }
        int hitBase = _hits.Count;
        if (cache.MonotonicRanges is { } ranges && cache.MonotonicRuns is { } runs)
        {
            if (!moved)
            {
                // The hit and run indices are rebased onto the current list ends.
                int runBase = _hitRuns.Count;
                foreach (var run in runs)
                    _hitRuns.Add(new HitMonotonicRun(run.HitStart + hitBase, run.HitEnd + hitBase, run.Min, run.Max));
                foreach (var range in ranges)
                    _hitMonotonicRanges.Add(new HitMonotonicRange(range.HitStart + hitBase, range.HitEnd + hitBase,
                        range.RunStart + runBase, range.RunEnd + runBase, range.Axis));
            }
            else
            {
                foreach (var range in ranges)
                {
                    // Axis 1 shifts by dy and any other axis by dx. For example, a vertical run
                    // spanning 100–140 becomes 115–155 when dy is 15.
                    float delta = range.Axis == 1 ? dy : dx;
                    int runStart = _hitRuns.Count;
                    for (int i = range.RunStart; i < range.RunEnd; i++)
                    {
                        var run = runs[i];
                        _hitRuns.Add(new HitMonotonicRun(run.HitStart + hitBase, run.HitEnd + hitBase,
                            run.Min + delta, run.Max + delta));
                    }
                    _hitMonotonicRanges.Add(new HitMonotonicRange(range.HitStart + hitBase, range.HitEnd + hitBase,
                        runStart, _hitRuns.Count, range.Axis));
                }
            }
        }
        if (!moved)
        {
            foreach (var hit in entries)
                _hits.Add(hit);
        }
        else
        {
            // Because the cache has no inner clip, every hit had no scrollbar and used the
            // starting clip, which equals the current clip. So the hits are rebuilt with that clip
            // and only their shape offset.
            foreach (var hit in entries)
            {
                var shape = hit.Shape.Offset(dx, dy);
                _hits.Add(new HitEntry(hit.Element, in shape, _hitClip, in _hitClipShape,
                    hit.PointerEventsNone, null, 0));
            }
        }
        // The nested unit count is added so the unit counters match those of a real walk.
        _reusedUnits += cache.NestedUnits;
        return true;
    }
    /// <summary>
    /// An empty list is skipped. A list with absolute coordinates is drawn as it is. A local list
    /// is drawn translated to the border's position.
    /// </summary>
    private static void Compose(JalleDor.Graphics.DrawingContext dc, RenderBox b)
    {
        var list = b.Cache;
        if (list.IsEmpty) return;
        if (!b.CacheLocalOrigin)
        {
            dc.DrawDisplayList(list);
            return;
        }
        dc.Save();
        dc.Translate(b.Border.X, b.Border.Y);
        dc.DrawDisplayList(list);
        dc.Restore();
    }
    /// <summary>
    /// Context units paint the whole stacking context; other units paint only the element body.
    /// </summary>
    private void PaintBody(RenderBox b, bool isContext)
    {
        if (isContext) PaintContextBody(b, false, false, false);
        else PaintElementBody(b);
    }
}
