using System.Buffers;
using JalleDor.Foundation;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Diagnostics;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>
/// Scrolling in the render pipeline: scroll extents, scroll translation of subtrees, scroll
/// anchoring, and the framebuffer-shift fast path for a single scrolled container.
/// </summary>
public sealed partial class RenderPipeline : FramePipeline
{
    /// <summary>Marks the text in <paramref name="e"/>'s subtree dirty so its decorations are
    /// rebuilt; absolutely and fixed positioned descendants are skipped.</summary>
    private static void MarkDecoratedText(Element e)
    {
        var stack = new Stack<Element>();
        stack.Push(e);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (current.Render?.Flow != null) current.MarkDirty(ElementDirtyFlags.Layout);
            var children = current.Children;
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                // Text nodes are marked but not descended into.
                if (child.IsTextNode) { child.MarkDirty(ElementDirtyFlags.Paint); continue; }
                // Absolutely and fixed positioned children are not pushed, so their whole subtrees
                // are left untouched.
                if (child.Render?.Style is { Position: CssPosition.Absolute or CssPosition.Fixed }) continue;
                var rb = child.Render;
                if (rb is { Kind: BoxKind.Paragraph or BoxKind.Inline })
                {
                    child.MarkDirty(ElementDirtyFlags.Paint);
                    // Clearing the last built style forces the paragraph to rebuild its styled
                    // runs instead of reusing them.
                    if (rb.Paragraph is { } paragraph) paragraph.LastBuiltStyle = null;
                }
                stack.Push(child);
            }
        }
    }

    /// <summary>
    /// These are properties that change line breaking or glyph positions, so they need layout.
    /// </summary>
    private static bool TextLayoutChanged(TextStyleGroup a, TextStyleGroup b) =>
        a.LetterSpacing != b.LetterSpacing || a.WordSpacing != b.WordSpacing || !a.TextIndent.Equals(b.TextIndent)
        || !a.TabSize.Equals(b.TabSize) || a.TextWrapMode != b.TextWrapMode || a.TextWrapStyle != b.TextWrapStyle
        || a.TextTransform != b.TextTransform || a.Hyphens != b.Hyphens;

    /// <summary>
    /// These are properties that only change how text is drawn, so they need paint only.
    /// </summary>
    private static bool TextPaintChanged(TextStyleGroup a, TextStyleGroup b) =>
        !a.TextShadow.Equals(b.TextShadow) || !a.TextUnderlineOffset.Equals(b.TextUnderlineOffset)
        || a.TextUnderlinePosition != b.TextUnderlinePosition || !a.WebkitTextFillColor.Equals(b.WebkitTextFillColor);

    // ─── scrolling ──────────────────────────────────────────────────────────────
    // One ScrollManager for the whole pipeline; created lazily on first use —
    // a document that never scrolls never allocates one.
    internal ScrollManager Scroll => _scrollManager ??= new ScrollManager(this);

    /// <summary>Physics for <b>Touch</b>-origin scrolling.</summary>
    public ScrollPhysics TouchScrollPhysics { get; set; } = new ClampingPhysics();

    public ScrollbarStyle ScrollbarStyle
    {
        get => _scrollbarStyle;
        set
        {
            if (_scrollbarStyle == value) return;
            // The touch overlay overrides the chosen style. A change made while it is in effect
            // alters nothing visible and triggers no repaint.
            var before = EffectiveScrollbarStyle;
            _scrollbarStyle = value;
            if (before != EffectiveScrollbarStyle) ScrollbarStyleChanged();
        }
    }

    /// <summary>Whether the most recent scroll-input notification came from a touch pointer.</summary>
    internal bool LastPointerWasTouch
    {
        get => _lastPointerWasTouch;
        set
        {
            if (_lastPointerWasTouch == value) return;
            var before = EffectiveScrollbarStyle;
            _lastPointerWasTouch = value;
            if (before != EffectiveScrollbarStyle) ScrollbarStyleChanged();
        }
    }

    public ScrollbarStyle EffectiveScrollbarStyle => _lastPointerWasTouch ? ScrollbarStyle.TouchOverlay : _scrollbarStyle;

    private void ScrollbarStyleChanged()
    {
        _scrollbarVisualChanged = true;
        GuttersForStyleChange();
        // Gutter changes alter layout and scrollbar paint, so the whole frame is damaged and
        // repainted.
        _cacheEpoch++; // gutter changes invalidate cached paint.
        _damageAll = true;
        _forceRepaint = true;
        _root?.OnElementDirty();
    }

    /// <summary>Whether another frame is needed: a CSS animation or transition is running, or
    /// scrolling is animating.</summary>
    public bool NeedsAnimationFrame => HasRunningAnimations || _scrollManager?.NeedsAnimationFrame == true;

    /// <summary>Did the most recent frame move any scroll offset?</summary>
    public bool LastFrameScrolled { get; private set; }

    /// <summary>Which axes <paramref name="e"/> scrolls: bits 1/2 user-scrollable x/y, bits 4/8
    /// scroll container x/y. Derived from the used overflow values; 0 for non-scrolling boxes.</summary>
    internal static int ScrollAxes(Element e)
    {
        var rb = e.Render;
        var s = rb?.Style;
        if (s is null || rb!.Kind != BoxKind.Container) return 0; // text boxes have no scrollports.
        // display:contents generates no box, so it has no scrollport; its used overflow is dead state.
        if (s.Display is CssDisplay.None or CssDisplay.Contents) return 0;
        var x = s.OverflowX; var y = s.OverflowY;
        // The document root is always a scrollport. Other elements with overflow visible/clip on
        // both axes are not scroll containers.
        if (e.Parent != null && x is CssOverflow.Visible or CssOverflow.Clip && y is CssOverflow.Visible or CssOverflow.Clip) return 0;
        // Bits combine per axis. For example, overflow-x hidden with overflow-y auto gives 4 | 2 |
        // 8 = 14. An axis left visible beside a scrolling axis still counts as user-scrollable.
        return AxisBits(x, 1, 4) | AxisBits(y, 2, 8);

        static int AxisBits(CssOverflow o, int user, int container) => o switch
        {
            CssOverflow.Visible or CssOverflow.Scroll or CssOverflow.Auto => user | container,
            CssOverflow.Hidden or CssOverflow.Clip => container,
            _ => 0,
        };
    }

    /// <summary>Round a scroll-coordinate value to a whole device pixel.</summary>
    internal double SnapOffset(double v) => Math.Round(v * _scale) / _scale;

    /// <summary>The scroll viewport of <paramref name="e"/>: the whole viewport for the document
    /// root, otherwise the border box inset by the border widths.</summary>
    internal Rect ScrollViewportRect(Element e)
    {
        if (e.Parent is null) return new Rect(0, 0, _viewport.Width, _viewport.Height);
        var rb = e.Render; var s = rb?.Style;
        if (s is null || !rb!.HasBox) return Rect.Empty; // text holds no scrollport.
        var outer = BoxPainter.OuterShape(s, rb.Border);
        var bw = BoxPainter.GetBorderWidths(s, _scale);
        return BoxPainter.InnerShape(outer, bw).Rect; // border edge inset by border widths.
    }

    /// <summary>Derive the scroll viewport and content extents of a scroll container from its
    /// layout node, register it for scroll anchoring, damage its scrollbars when the metrics
    /// change, and clamp a settled scroll offset to the new range.</summary>
    private void UpdateScrollMetrics(Element e, LayoutNode node, int axes, ScrollController c)
    {
        float vw, vh, cw, ch;
        if (e.Parent is null)
        {
            // Document root: the content extent is the node's margin box grown by its scroll size,
            // never smaller than the viewport.
            vw = _viewport.Width; vh = _viewport.Height;
            var m = node.Margin; var cs = node.ScrollSize;
            // For example, X 0, Width 800, Border.Left 0, scroll width 1200 and right margin 8
            // give a right edge of 1208. cw becomes max(viewport width, 1208).
            var right = node.X + Math.Max(node.Width, node.Border.Left + cs.Width) + m.Right;
            var bottom = node.Y + Math.Max(node.Height, node.Border.Top + cs.Height) + m.Bottom;
            cw = Math.Max(vw, right);
            ch = Math.Max(vh, bottom);
        }
        else
        {
            var pb = node.PaddingBox;
            vw = pb.Width; vh = pb.Height;
            var cs = node.ScrollSize;
            cw = Math.Max(vw, cs.Width); ch = Math.Max(vh, cs.Height);
            if (node.Style.Direction == Direction.Rtl)
            {
                var os = node.InlineStartOverflow();
                // For example, a scroll width of 500 with an inline-start overflow of -200 gives a
                // content width of 700.
                if (os < 0f) cw = Math.Max(vw, cs.Width - os); // RTL viewports cover negative-x content.
            }
        }
        // On an axis that is not a scroll container, the content extent equals the viewport, so
        // that axis has a zero range.
        if ((axes & 4) == 0) cw = vw;
        if ((axes & 8) == 0) ch = vh;
        // float clamp only — a blow-up yields an absurd but finite scroll range.
        if (!(cw < 1e7f)) cw = 1e7f;
        if (!(ch < 1e7f)) ch = 1e7f;
        // This is compared against the previous values before they are overwritten. Scrollbars are
        // damaged only on a real change.
        bool metricsChanged = !c._hasMetrics || vw != c._viewportW || vh != c._viewportH || cw != c._contentW || ch != c._contentH;
        c._viewportW = vw; c._viewportH = vh; c._contentW = cw; c._contentH = ch; c._hasMetrics = true;
        // Only vertical scroll containers take part in anchoring, matching the y-only
        // compensation.
        if ((axes & 8) != 0 && !_anchorCandidates.Contains(c)) _anchorCandidates.Add(c);
        if (metricsChanged && (EffectiveScrollbarStyle == ScrollbarStyle.Classic || c._scrollbarOpacity > 0f)) DamageScrollbarStrips(e); // thumb geometry only — never InvalidateCache.
        // A held or flung scroller keeps its overshoot; it settles back once the gesture or fling
        // ends. A settled scroller tracks the (possibly shrunken) range immediately, and its
        // content is queued to move to the clamped offset.
        bool mid = c._dragging || (c._animationIsFling && (c._simX is not null || c._simY is not null));
        if (mid) return;
        double nx = c.Clamp(c._x, 0), ny = c.Clamp(c._y, 1);
        if (nx == c._x && ny == c._y) return;
        c._x = nx; c._y = ny; c._movedSinceEnd = true;
        Scroll.OffsetChanged(c);
    }

    /// <summary>Apply the scroll translation of every controller queued as geometry-dirty, then
    /// run scroll anchoring.</summary>
    private void ApplyScrollGeometry(bool fullWalkDone)
    {
        var s = _scrollManager;
        if (s is null) return;
        var list = s.TakeGeometryDirty();
        s.ProcessReveals();
        if (list.Count > 0)
        {
            // The manager's list is copied and cleared before the walk, so the iteration does not
            // run over that list.
            _scrollDirtyScratch.Clear();
            for (int i = 0; i < list.Count; i++) _scrollDirtyScratch.Add(list[i]);
            list.Clear();
            for (int i = 0; i < _scrollDirtyScratch.Count; i++) ScrollSubtree(_scrollDirtyScratch[i]);
            _scrollDirtyScratch.Clear();
        }
        // Anchoring runs after every queued translation, so it measures anchors at their final
        // positions.
        ApplyScrollAnchoring();
    }

    /// <summary>Translate the subtree of <paramref name="c"/>'s element by its snapped scroll
    /// offset: re-walk the geometry of its children, generated content and inside marker,
    /// recompute ink, invalidate its paint cache and damage its scroll viewport.</summary>
    private void ScrollSubtree(ScrollController c)
    {
        // A queued controller can have been replaced or detached before this drain.
        var e = c._element;
        if (e == null || !e.IsAttached || e.Root != _root) return;
        var rb = e.Render; LayoutNode node;
        if (rb is null || !rb.HasBox || (node = rb.Layout!) is null || rb.Kind != BoxKind.Container) return;   // text can't scroll.
        var axes = ScrollAxes(e);
        if (axes == 0) return;
        double nx = (axes & 4) != 0 ? SnapOffset(c.TranslationX(c._x)) : 0.0, ny = (axes & 8) != 0 ? SnapOffset(c._y) : 0.0;
        // Applied offsets hold the last translation actually walked. An unchanged snapped offset
        // needs no rewalk, damage or shift.
        if (nx == c._appliedX && ny == c._appliedY) return;
        // The previous applied offsets must be captured before they are overwritten, because the
        // shift candidate needs both.
        double oldX = c._appliedX, oldY = c._appliedY;
        c._appliedX = nx; c._appliedY = ny;
        NoteScrollShiftCandidate(c, e, oldX, oldY, nx, ny);
        var s = rb.Style; var vp = ShiftOf(e);
        float nex = vp.X + (float)nx, ney = vp.Y + (float)ny;
        // Containing-block origin: this box when it is positioned (or the root), otherwise the
        // shifted origin of the nearest positioned ancestor.
        Point cb;
        if (e.Parent is null || s.Position != CssPosition.Static)
        {
            cb = new Point(nex, ney);
        }
        else
        {
            var ancestor = e.Parent;
            while (ancestor.Parent is not null && (ancestor.Render?.Style?.Position ?? CssPosition.Static) == CssPosition.Static) ancestor = ancestor.Parent;
            var cand = ShiftOf(ancestor);
            cb = new Point(cand.X + AppliedOf(ancestor).X, cand.Y + AppliedOf(ancestor).Y);
        }
        var st = _geometryStack;
        st.Clear();
        float pcrx = rb.ContentX - node.ContentBox.X, pcry = rb.ContentY - node.ContentBox.Y;
        var children = BoxChildrenOf(e);
        // Children are pushed in reverse so they pop in document order. The generated boxes and
        // marker pushed after them pop first.
        for (int i = children.Count - 1; i >= 0; i--) st.Push(new GeomWork(children[i], rb.Border.X, rb.Border.Y, pcrx, pcry, vp.X, vp.Y, nex, ney, cb.X, cb.Y));
        // ::before/::after content scrolls with the children.
        var (before, after) = GetGenerated(e);
        if (before?.Render?.Layout != null) st.Push(new GeomWork(before, rb.Border.X, rb.Border.Y, pcrx, pcry, vp.X, vp.Y, nex, ney, cb.X, cb.Y));
        if (after?.Render?.Layout != null) st.Push(new GeomWork(after, rb.Border.X, rb.Border.Y, pcrx, pcry, vp.X, vp.Y, nex, ney, cb.X, cb.Y));
        // Only an inside marker without a host is translated here.
        var marker = GetMarker(e);
        if (marker is not null && !marker.Outside && marker.Host == null && marker.Render?.Layout != null) st.Push(new GeomWork(marker, rb.Border.X, rb.Border.Y, pcrx, pcry, vp.X, vp.Y, nex, ney, cb.X, cb.Y));
        WalkGeometry(inSubtree: true);
        RecomputeInkUpward(e);
        InvalidateCache(rb);
        // The damage is inflated by one logical pixel on each side of the viewport.
        AddDamageIn(e, ScrollViewportRect(e).Inflate(1f));
        _scrollRepaint = true;
        LastFrameScrolled = true;
    }

    /// <summary>Run scroll anchoring for every candidate scroll container; candidates that are
    /// detached or no longer scroll vertically are dropped and their anchor cleared.</summary>
    private void ApplyScrollAnchoring()
    {
        var candidates = _anchorCandidates;
        // Iterating backwards lets RemoveAt drop an entry without skipping the next one.
        for (int i = candidates.Count - 1; i >= 0; i--)
        {
            var c = candidates[i];
            var e = c._element;
            if (e is null || !e.IsAttached || e.Root != _root)
            { c._anchor.Clear(); candidates.RemoveAt(i); continue; }
            var rb = e.Render;
            if (rb is null || !rb.HasBox || rb.Kind != BoxKind.Container || (ScrollAxes(e) & 8) == 0)
            { c._anchor.Clear(); candidates.RemoveAt(i); continue; }
            ApplyScrollAnchor(c, e);
        }
    }

    private void ApplyScrollAnchor(ScrollController c, Element e)
    {
        var anchor = c._anchor;
        // The suspension is consumed here, so it lasts for one anchoring pass only.
        bool suspended = c._anchorSuspended; c._anchorSuspended = false;
        if (!c.ScrollAnchoring) { anchor.Clear(); return; }
        var vp = ScrollViewportRect(e);
        if (vp.IsEmpty || vp.Height <= 0 || vp.Width <= 0) { anchor.Clear(); return; }
        // While a gesture is in progress (drag, fling or scrollbar press) the anchor only tracks
        // its position; no compensation is applied.
        bool inGesture = c._dragging || c._gesture || c._simX is not null || c._simY is not null || c._scrollbarPressed != 0;
        if (!anchor.Usable(e))
        {
            if (suspended || inGesture) anchor.Clear();
            else ReselectAnchor(c, e, vp);
            return;
        }
        var anchorElement = anchor.Element!; // non-null once Usable.
        double drift = anchorElement.BoundingRect.Top - vp.Top;
        if (suspended || inGesture)
        {
            anchor.ViewportPos = drift; anchor.AppliedOffset = c._appliedY; anchor.ViewportSize = c._viewportH;
            return;
        }
        // A changed viewport height or applied offset since the last record means the scroll moved
        // for another reason. The old position is no longer a layout shift, so a new anchor is
        // chosen instead of compensating.
        if (anchor.ViewportSize != c._viewportH || c._appliedY != anchor.AppliedOffset)
        { ReselectAnchor(c, e, vp); return; }
        // At a block offset of zero anchoring is suppressed, so content added above the top shows.
        if (c._y == 0) { ReselectAnchor(c, e, vp); return; }
        double delta = drift - anchor.ViewportPos;
        if (Math.Abs(delta) < 0.01)
        {
            if (!anchor.Intersects(e, vp)) { ReselectAnchor(c, e, vp); return; }
            anchor.ViewportPos = drift;
            return;
        }
        // Compensate the anchor's movement by scrolling by the same amount.
        double y = c.Clamp(c._y + delta, 1);
        if (y != c._y) { c._y = y; c._movedSinceEnd = true; Scroll.NoteClamped(c); ScrollSubtree(c); drift = anchorElement.BoundingRect.Top - vp.Top; }
        anchor.ViewportPos = drift; anchor.AppliedOffset = c._appliedY; anchor.ViewportSize = c._viewportH;
    }

    private void ReselectAnchor(ScrollController c, Element container, Rect vp)
    {
        var anchor = c._anchor;
        var fresh = ScrollAnchor.Select(container, vp);
        // With no candidate the anchor is invalid and its position is 0.
        anchor.Element = fresh; anchor.Valid = fresh is not null;
        anchor.ViewportPos = fresh is null ? 0f : fresh.BoundingRect.Top - vp.Top;
        anchor.AppliedOffset = c._appliedY; anchor.ViewportSize = c._viewportH;
    }

    public FramebufferShift? LastScrollShift { get; private set; }

    public IReadOnlyList<PixelRect>? LastScrollDamage { get; private set; }

    private void ResetScrollShiftState()
    {
        _shiftCandidate = null; _shiftMultiple = false; _allowScrollShift = false; _shiftCandidateHitIndex = -1;
        LastScrollShift = null; LastScrollDamage = null;
    }

    private void NoteScrollShiftCandidate(ScrollController c, Element e, double oldX, double oldY, double newX, double newY)
    {
        if (_shiftMultiple) return;
        if (_shiftCandidate is null)
        {
            _shiftCandidate = new ScrollShiftCandidate { Controller = c, Element = e, OldX = oldX, OldY = oldY, NewX = newX, NewY = newY };
            return;
        }
        // A second translation of the same element in one frame keeps the first recorded offsets.
        if (ReferenceEquals(_shiftCandidate.Element, e)) return;
        // Two different scrolled containers in one frame cannot be expressed as a single shift, so
        // shifting is off for the rest of the frame.
        _shiftMultiple = true;
        _shiftCandidate = null;
    }

    /// <summary>Attempt to publish a framebuffer shift for the single scrolled container of this
    /// frame, with the damage rects that must still be repainted.</summary>
    private void TryApplyScrollShift()
    {
        LastScrollShift = null;
        if (!_allowScrollShift || _shiftMultiple || _shiftCandidate is null) return;
        if (_damageAll || _backdrops.Count != 0) return;
        // Any sticky box anywhere in the document rules out the shift.
        if (HasAnyStickyElement()) return;
        if (!TryComputeScrollShift(_shiftCandidate, out var shift, out var damageRects)) return;
        PixelRect bg = default;
        for (int i = 0; i < damageRects.Length; i++) bg = bg.Union(damageRects[i]);
        var dirtyLogical = bg.ToRect(); var s = _scale;
        // Damage is in device pixels and is divided by the scale to get logical units. For
        // example, at scale 2 a 200×40 pixel rect becomes 100×20.
        var clippedLogical = Rect.FromLTRB(dirtyLogical.Left / s, dirtyLogical.Top / s, dirtyLogical.Right / s, dirtyLogical.Bottom / s).Intersect(_cull);
        if (clippedLogical.IsEmpty) return;
        _lastDamage = clippedLogical;
        LastScrollShift = shift;
        LastScrollDamage = damageRects;
    }

    private bool TryComputeScrollShift(ScrollShiftCandidate cand, out FramebufferShift shift, out PixelRect[] damageRects)
    {
        shift = default; damageRects = Array.Empty<PixelRect>();
        var e = cand.Element;
        if (e.Parent is null) return false;
        var rb = e.Render; var s = rb?.Style;
        if (rb == null || !rb.HasBox || rb.Kind != BoxKind.Container || s is null) return false;
        if (rb.ClipEscape || rb.HasEffects) return false;
        if (s.Opacity < 1f || s.MixBlendMode != CssBlendMode.Normal) return false;
        if (s.Position is CssPosition.Fixed or CssPosition.Sticky) return false;
        if (HasStickyDescendant(e)) return false; // sticky boxes move independently of the scroll.
        var fill = s.ResolveColor(s.BackgroundColor);
        bool transparentBackdrop = fill.IsTransparent;
        if (!fill.IsOpaque && !transparentBackdrop) return false;
        if (!s.BackgroundImage.IsNone || !s.BoxShadow.IsNone) return false;
        if (BoxPainter.HasBorderImage(s) || BoxPainter.HasTextClip(s)) return false;
        var outerShape = BoxPainter.OuterShape(s, rb.Border);
        var borderW = BoxPainter.GetBorderWidths(s, _scale);
        var innerShape = BoxPainter.InnerShape(outerShape, borderW);
        if (!innerShape.IsRect) return false; // rounded inner corners can't be copied as a rectangle.
        var vpRect = ScrollViewportRect(e);
        if (vpRect.IsEmpty) return false;
        // dx and dy are how far existing pixels move, which is the opposite of the scroll step.
        // For example, at scale 1, scrolling from y 0 to y 10 gives dy -10, so content moves up 10
        // pixels and a 10-pixel strip at the bottom is repainted.
        int dx = -(DevOf(cand.NewX) - DevOf(cand.OldX));
        int dy = -(DevOf(cand.NewY) - DevOf(cand.OldY));
        if (dx == 0 && dy == 0) return false;
        if (dx != 0 && dy != 0) return false; // one axis at a time.
        var cRect = vpRect.Intersect(_cull);
        if (cRect.IsEmpty) return false;
        // Every ancestor must be free of effects, opacity and blending; clipping ancestors narrow
        // the shifted region.
        for (var a = e.Parent; a is not null; a = a.Parent)
        {
            var ar = a.Render;
            if (ar != null)
            {
                if (ar.HasEffects) return false; // filter/backdrop/clip-path/mask effect stacks are excluded.
                var ast = ar.Style;
                if (ast != null)
                {
                    if (ast.Opacity < 1f || ast.MixBlendMode != CssBlendMode.Normal) return false;
                    // The document root's clip is not intersected. Other clipping ancestors narrow
                    // the copied region and must have rectangular inner edges.
                    if (a.Parent is not null && ClipsOverflow(ast))
                    {
                        var aOuter = BoxPainter.OuterShape(ast, ar.Border);
                        borderW = BoxPainter.GetBorderWidths(ast, _scale);
                        var aInner = BoxPainter.InnerShape(aOuter, borderW);
                        if (!aInner.IsRect) return false;
                        cRect = cRect.Intersect(aInner.Rect);
                        if (cRect.IsEmpty) return false;
                    }
                }
            }
        }
        if (!ScrollSubtreeIsShiftable(e)) return false;
        int left = RoundDev(cRect.Left), top = RoundDev(cRect.Top), right = RoundDev(cRect.Right), bottom = RoundDev(cRect.Bottom);
        if (right <= left || bottom <= top) return false;
        var regionPx = PixelRect.FromLTRB(left, top, right, bottom);
        // A transparent scroller shows whatever lies behind it. Copying is only consistent when
        // that backdrop is one solid colour.
        if (transparentBackdrop && !HasUniformSolidBackdrop(e, cRect, regionPx)) return false;
        var paintedOver = _paintedOverScratch;
        if (!CollectPaintedOver(e, regionPx, paintedOver)) return false;
        var sb = ScrollbarGeometryFor(e);
        var scrollbarOpacity = EffectiveScrollbarStyle == ScrollbarStyle.Classic
            ? 1f
            : cand.Controller._scrollbarOpacity;
        bool hasVisibleY = scrollbarOpacity > 0f && !sb.TrackY.IsEmpty;
        bool hasVisibleX = scrollbarOpacity > 0f && !sb.TrackX.IsEmpty;
        // Visible scrollbars stay put while content moves. They are left out of the copied area
        // and repainted whole.
        int contentRight = hasVisibleY ? Math.Max(left, RoundDev(vpRect.Right - sb.Thickness)) : right;
        int contentBottom = hasVisibleX ? Math.Max(top, RoundDev(vpRect.Bottom - sb.Thickness)) : bottom;
        int contentRightClip = hasVisibleY && contentRight < right ? contentRight : right;
        int contentBottomClip = hasVisibleX && contentBottom < bottom ? contentBottom : bottom;
        if (contentRightClip <= left || contentBottomClip <= top) return false;
        var contentPx = new PixelRect(left, top, contentRightClip - left, contentBottomClip - top);
        // contentPx moved by the step and clipped to the region is where the copied pixels land.
        // Stepping that rectangle back by dx/dy gives srcPx, the area copied from.
        var sourcePx = new PixelRect(contentPx.X + dx, contentPx.Y + dy, contentPx.Width, contentPx.Height).Intersect(regionPx);
        if (sourcePx.IsEmpty) return false;
        var srcPx = new PixelRect(sourcePx.X - dx, sourcePx.Y - dy, sourcePx.Width, sourcePx.Height);
        // A step as large as the content leaves nothing to copy.
        int ad = Math.Abs(dy != 0 ? dy : dx);
        if (dy != 0) { if (ad >= contentPx.Height) return false; }
        else if (ad >= contentPx.Width) return false;
        // The exposed strip lies on the side the content moved away from: the top edge when dy is
        // positive, the bottom when negative, and likewise left and right for dx.
        var strip = dy > 0
            ? new PixelRect(contentPx.X, contentPx.Y, contentPx.Width, ad)
            : dy < 0
                ? new PixelRect(contentPx.X, contentPx.Bottom - ad, contentPx.Width, ad)
                : dx > 0
                    ? new PixelRect(contentPx.X, contentPx.Y, ad, contentPx.Height)
                    : new PixelRect(contentPx.Right - ad, contentPx.Y, ad, contentPx.Height);
        // The array is sized for the worst case: the strip, two scrollbar strips, and two
        // rectangles per painted-over rect. It is trimmed to the count actually used.
        var members = new PixelRect[3 + 2 * paintedOver.Count];
        int n = 0;
        members[n++] = strip;
        if (hasVisibleY && contentRight < right) members[n++] = new PixelRect(contentRight, top, right - contentRight, bottom - top);
        if (hasVisibleX && contentBottom < bottom) members[n++] = new PixelRect(left, contentBottom, right - left, bottom - contentBottom);
        for (int i = 0; i < paintedOver.Count; i++)
        {
            // Painted-over ink is copied along with the content. It is damaged at its old place
            // and again at its shifted place so it gets repainted where it belongs.
            var po = paintedOver[i]; members[n++] = po;
            var dst = new PixelRect(po.X + dx, po.Y + dy, po.Width, po.Height).Intersect(regionPx);
            if (!dst.IsEmpty) members[n++] = dst;
        }
        damageRects = n == members.Length ? members : new PixelRect[n];
        if (n != members.Length) Array.Copy(members, damageRects, n);
        shift = new FramebufferShift(srcPx, dx, dy);
        return true;
    }

    private bool HasAnyStickyElement()
    {
        var root = _root?.RootElement;
        if (root is null) return false;
        var stack = _probeStack; stack.Clear(); stack.Push(root);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            if (e.Render?.Style is { Position: CssPosition.Sticky }) return true;
            var c = e.Children;
            for (int i = 0; i < c.Count; i++) stack.Push(c[i]);
        }
        return false;
    }

    private bool HasStickyDescendant(Element container)
    {
        var stack = _probeStack; stack.Clear();
        var ch = container.Children;
        for (int i = 0; i < ch.Count; i++) stack.Push(ch[i]);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            if (e.Render?.Style is { Position: CssPosition.Sticky }) return true;
            var c = e.Children;
            for (int i = 0; i < c.Count; i++) stack.Push(c[i]);
        }
        return false;
    }

    private bool ScrollSubtreeIsShiftable(Element root)
    {
        var stack = _probeStack; stack.Clear();
        var ch = root.Children;
        for (int i = 0; i < ch.Count; i++) stack.Push(ch[i]);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            var rb = e.Render;
            if (rb != null && rb.HasBox)
            {
                var s = rb.Style;
                if (s != null)
                {
                    // Fixed is stationary; sticky moves independently of the scroll.
                    if (s.Position is CssPosition.Fixed or CssPosition.Sticky) return false;
                    if (rb.ClipEscape || rb.CacheFixedBackground || BoxPainter.HasFixedAttachment(s)) return false;
                    var c = e.Children;
                    for (int i = 0; i < c.Count; i++) stack.Push(c[i]);
                    var (b, a) = GetGenerated(e);
                    if (b is not null) stack.Push(b);
                    if (a is not null) stack.Push(a);
                }
            }
        }
        return true;
    }

    /// <summary>Collect the device-pixel ink of hits painted after the scrolled container that
    /// lie inside <paramref name="regionPx"/>; a hit outside the container whose shape overlaps
    /// the region vetoes the shift.</summary>
    private bool CollectPaintedOver(Element container, PixelRect regionPx, List<PixelRect> over)
    {
        over.Clear();
        // Without a recorded hit index for the scrolled container, paint order cannot be checked,
        // so the shift is refused.
        if (_shiftCandidateHitIndex < 0) return false;
        var s = _scale;
        // Only hits painted after the container can cover it. Hits from its own subtree move with
        // the copy.
        for (int hi = _shiftCandidateHitIndex + 1; hi < _hits.Count; hi++)
        {
            var h = _hits[hi];
            if (IsInSubtree(h.Element, container)) continue;
            // A hit carrying a Space rules out the shift.
            if (h.Space is not null) return false;
            if (IsVisuallyEmptyContainer(in h)) continue;
            var shape = h.Shape;
            var shapeClip = shape.Rect.Intersect(h.Clip);
            var shapePx = DevRect(shapeClip, s);
            var shapeOver = shapePx.Intersect(regionPx);
            if (!shapeOver.IsEmpty) return false; // a single overlapping pixel disqualifies the shift.
            // Scrollbar hits have passed the shape test and add no ink.
            if (h.ScrollbarAxis == 0)
            {
                var rb = h.Element.Render;
                // An ancestor of the container encloses it. Its ink is already part of the region
                // and is not counted as painted over.
                if (rb is not { HasBox: true } || IsInSubtree(container, h.Element)) continue;
                var inkClip = rb.Ink.Intersect(h.Clip);
                var inkPx = DevRect(inkClip, s);
                var inkOver = inkPx.Intersect(regionPx);
                if (!inkOver.IsEmpty && !AddPaintedOver(over, inkOver)) return false;
            }
        }
        return true;
    }
}
