using System;
using System.Collections.Generic;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Css.Selectors;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Text;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    /// <summary>
    /// Additive background ownership proof for the narrow same-paint blit. Only
    /// ancestor background layers that can contain every promoted destination
    /// pixel matter; text, borders, and UI sitting on sibling layers do not block
    /// copying an opaque ancestor pixel.
    /// </summary>
    private bool HasUniformSolidBackdrop(Element container, Rect region, PixelRect regionPx)
    {
        // Without a recorded shift candidate there is no paint-order position to scan back from,
        // so no backdrop can be proven.
        if (_shiftCandidateHitIndex < 0) return false;
        Element? exact = null;
        for (Element? c = container.Parent; c != null; c = c.Parent)
        {
            RenderBox? bb = c.Render;
            if (bb == null || !bb.HasBox || bb.Kind != BoxKind.Container ||
                bb.Style is not ComputedStyle bs) return false;
            // A host/panel effect cannot be reconstructed by painting ancestor paint entries.
            if (bb.HasEffects || bb.Paragraph != null ||
                bs.Opacity < 1.0f || bs.MixBlendMode != CssBlendMode.Normal) return false;
            // Ancestor decoration after the child paint list cannot be prerecorded. Allow only
            // the non-visual root/view wrapper whose box does not cover the promoted region.
            if (!bs.BackgroundImage.IsNone || !bs.BoxShadow.IsNone || BoxPainter.HasBorderImage(bs) || BoxPainter.HasTextClip(bs)) return false;
            // The root wrapper skips the cover test. Every other ancestor's rectangular inner box
            // must contain the whole region.
            if (c.Parent != null)
            {
                RoundRect outer = BoxPainter.OuterShape(bs, bb.Border);
                BoxPainter.BorderWidths widths = BoxPainter.GetBorderWidths(bs, _scale);
                RoundRect inner = BoxPainter.InnerShape(outer, widths);
                if (!inner.IsRect || !CoversRect(inner.Rect, region)) return false;
            }
            Color background = bs.ResolveColor(bs.BackgroundColor);
            // The nearest opaque background ends the walk. Any ancestor between it and the
            // container must be fully transparent, and any partial alpha fails on the next line.
            if (background.IsOpaque) { exact = c; break; }
            if (!background.IsTransparent) return false;
        }
        float scale = _scale;
        // Walks entries painted before the candidate, newest first, looking for anything that
        // could put ink inside regionPx.
        for (int i = _shiftCandidateHitIndex - 1; i >= 0; i--)
        {
            HitEntry h = _hits[i];
            // Entries before the opaque ancestor's own box entry paint beneath its background, so
            // the scan stops there. Scrollbar entries of that ancestor do not stop it. With no
            // opaque ancestor, every earlier entry is checked.
            if (exact != null && ReferenceEquals(h.Element, exact) &&
                h.ScrollbarAxis == 0) break;
            // Despite the argument order, this asks whether h.Element is the container itself or
            // one of its ancestors. The ancestor walk above has already vetted those entries, so
            // they cannot occlude.
            if (IsInSubtree(container, h.Element)) continue;
            // A root/adapter space has no ancestor-element order. Treat it as an unknown occluder.
            HitSpace? space = h.Space;
            if (space != null) return false;
            if (IsVisuallyEmptyContainer(in h)) continue;
            RoundRect shape = h.Shape;
            Rect paint = shape.Rect.Intersect(h.Clip);
            PixelRect occupied = DevRect(paint, scale).Intersect(regionPx);
            if (!occupied.IsEmpty) return false;
            // Scrollbar entries are judged by their track shape only. Box entries also check Ink,
            // which can extend past the shape, for example with a shadow.
            if (h.ScrollbarAxis == 0)
            {
                RenderBox? hb = h.Element.Render;
                if (hb != null && hb.HasBox)
                {
                    occupied = DevRect(hb.Ink.Intersect(h.Clip), scale);
                    occupied = occupied.Intersect(regionPx);
                    if (!occupied.IsEmpty) return false;
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Outer rectangular clipping establishes a complete replacement background.
    /// Rounded ancestors paint a transparent outer gutter outside their rounded
    /// inner shape, so only the inner background box is a valid cover proof.
    /// </summary>
    private static bool CoversRect(Rect outer, Rect inner) =>
        outer.Left <= inner.Left + 0.001f && outer.Top <= inner.Top + 0.001f &&
        outer.Right >= inner.Right - 0.001f && outer.Bottom >= inner.Bottom - 0.001f;

    /// <summary>
    /// Only exact transparent shared-clip containers are transparent within their
    /// declared clip. Scrollbar-producing panels and every not-yet-proven shared
    /// clip (viewport, sticky scroller, nested UI host, visibility group) remain
    /// conservative sibling occluders.
    /// </summary>
    private bool IsVisuallyEmptyContainer(in HitEntry h)
    {
        // Scrollbar-producing entries always count as occluders.
        if (h.ScrollbarAxis != 0) return false;
        // The budget is shared across the whole subtree. Up to 8 elements are examined, and a 9th
        // makes the subtree count as non-empty.
        int budget = 8;
        return IsVisuallyEmptySubtree(h.Element, ref budget);
    }
    private bool IsVisuallyEmptySubtree(Element e, ref int budget)
    {
        // The budget is decremented before it is tested, so the element that drives it to -1
        // fails.
        if (e.IsTextNode || --budget < 0) return false;
        RenderBox? b = e.Render;
        if (b == null || !b.HasBox || b.Kind != BoxKind.Container || b.Paragraph != null ||
            b.HasEffects || b.Style is not ComputedStyle s) return false;
        // Text anchors only their own inline/paragraph-host ink, not this container.
        InlineFlow? flow = b.Flow;
        if (flow != null && flow.HasInlineContent) return false;
        if (s.Opacity < 1.0f || s.MixBlendMode != CssBlendMode.Normal) return false;
        // Table parts are never treated as empty, because collapsed borders and cell backgrounds
        // are painted on a separate path.
        if (IsTablePartDisplay(s.Display)) return false;
        if (!s.ResolveColor(s.BackgroundColor).IsTransparent) return false;
        if (!s.BackgroundImage.IsNone || !s.BoxShadow.IsNone ||
            BoxPainter.HasBorderImage(s) || !BoxPainter.GetBorderWidths(s, _scale).IsZero) return false;
        // Keyword outline widths are zero on device without resolving the adapter environment.
        // Non-none styles and positive explicit widths remain conservative until that style is read.
        if (s.OutlineStyle != CssLineStyle.None && s.OutlineStyle != CssLineStyle.Hidden &&
            s.OutlineWidth > 0.0f) return false;
        (GeneratedContentElement? before, GeneratedContentElement? after) = GetGenerated(e);
        // Generated content or a list marker would paint ink even when the element's own box
        // paints nothing.
        if (before != null || after != null || GetMarker(e) != null) return false;
        IReadOnlyList<Element> children = e.Children;
        for (int i = 0; i < children.Count; i++)
            if (!IsVisuallyEmptySubtree(children[i], ref budget)) return false;
        return true;
    }
    private static PixelRect DevRect(Rect r, float scale)
    {
        // Zero or negative extents map to an empty PixelRect, which can never overlap a region.
        if (r.Width <= 0f || r.Height <= 0f) return default;
        // The rect is scaled before rounding. For example, (10, 5, 3, 2) at scale 1.5 becomes (15,
        // 7.5, 4.5, 3) before being rounded out to whole pixels.
        return PixelRect.RoundOut(new Rect(r.X * scale, r.Y * scale,
            r.Width * scale, r.Height * scale));
    }
    /// <summary>
    /// Tracks exact per-UI painted regions, union-bounded to eight rectangles.
    /// Additive raster data: no existing pipeline is replaced or forced.
    /// </summary>
    private static bool AddPaintedOver(List<PixelRect> over, PixelRect px)
    {
        // The new rect merges into the first entry it overlaps. The enlarged union is not
        // re-merged with the other entries, so entries may overlap afterwards.
        for (int i = 0; i < over.Count; i++)
        {
            PixelRect overlap = over[i].Intersect(px);
            if (!overlap.IsEmpty) { over[i] = over[i].Union(px); return true; }
        }
        // Returns false only when a ninth disjoint rect would be needed. Merges and additions
        // under the cap return true.
        if (over.Count >= 8) return false;
        over.Add(px);
        return true;
    }
    private static bool IsInSubtree(Element e, Element root)
    {
        // True when root is e itself or any ancestor of e.
        for (Element? c = e; c != null; c = c.Parent)
            if (ReferenceEquals(c, root)) return true;
        return false;
    }
    // The single applied→device rounding rule for shift and scrollbar damage.
    private int RoundDev(float v) => (int)MathF.Round(v * _scale);
    /// <summary>
    /// The double product is narrowed to float before rounding, so it follows the same rule as
    /// RoundDev.
    /// </summary>
    private int DevOf(double applied) => (int)MathF.Round((float)(applied * _scale));
    private static Point ShiftOf(Element e)
    {
        float dx = 0.0f, dy = 0.0f;
        Element? c = e;
        // fixed escapes every scroller; absolute also skips static ancestors.
        for (int guard = 0; guard < MaxScrollbarDeferSteps; guard++)
        {
            // Anonymous text and unstyled boxes count as static.
            JalleDor.Css.Values.CssPosition pos = c.Render is RenderBox b && b.Kind != BoxKind.AnonymousText && b.Style != null
                ? b.Style.Position : JalleDor.Css.Values.CssPosition.Static;
            if (pos == JalleDor.Css.Values.CssPosition.Fixed) break;
            Element? anc = c.Parent;
            // The root is never skipped, so an absolute box with no positioned ancestor still
            // accumulates the root's offset.
            if (pos == JalleDor.Css.Values.CssPosition.Absolute)
                while (anc != null && anc.Parent != null && (anc.Render?.Style?.Position ?? JalleDor.Css.Values.CssPosition.Static) == JalleDor.Css.Values.CssPosition.Static)
                    anc = anc.Parent;
            if (anc == null) break;
            // This adds the reached ancestor's own scroll offset before its position is examined.
            // A fixed ancestor therefore still contributes its offset, and then the walk stops.
            Point off = AppliedOf(anc);
            dx += off.X; dy += off.Y;
            c = anc;
        }
        return new Point(dx, dy);
    }
    /// <summary>The Element's clamped content offset as layout px (NEVER the RAW
    /// wheel accumulator — overscroll stops publishing damage at the limit).</summary>
    private static Point AppliedOf(Element e)
    {
        // Non-scrollers contribute a zero offset.
        ScrollController? c = e._scroll;
        return c == null ? default : new Point((float)c._appliedX, (float)c._appliedY);
    }
    /// <summary>Re-unions a layout-neutral subtree shift's visual extent into each
    /// ANCESTOR RenderBox's Ink, so a later grow-only non-neutral ancestor FinishInk
    /// (UnionChildInk) keeps the cached moved extent (PERF.md §5.5) instead of falling
    /// back to border box + shadow. Walks Parent chains while inline owners are skipped.</summary>
    private void RecomputeInkUpward(Element e)
    {
        // The walk starts at e itself.
        for (Element? anc = e; anc != null; anc = anc.Parent)
        {
            RenderBox? b = anc.Render;
            // Inline boxes are passed over without ending the walk.
            if (b != null && b.Kind == BoxKind.Inline) continue;
            // The first non-container or boxless ancestor ends the walk.
            if (b == null || !b.HasBox || b.Kind != BoxKind.Container) break;
            FinishInk(b, UnionChildInk(anc, b, OwnInk(b)));
        }
    }
    internal ScrollbarGeometry ScrollbarGeometryFor(Element e)
    {
        ScrollController? c = e._scroll;
        if (c == null || !c._hasMetrics) return default;
        // Axis bits: 1 is horizontal and 2 is vertical.
        int axes = ScrollAxes(e);
        ScrollbarWidth width = ScrollCss.Width(c);
        if ((axes & 3) == 0 || width == ScrollbarWidth.None) return default;
        ComputedStyle? s = e.Render?.Style;
        if (s == null) return default;
        Rect vp = ScrollViewportRect(e);
        if (vp.IsEmpty) return default;
        bool classic = EffectiveScrollbarStyle == ScrollbarStyle.Classic;
        bool thin = width == ScrollbarWidth.Thin;
        // Classic bars are 8 px thin or 12 px regular. Overlay bars are 6 px thin and 8 px
        // regular, widening to 11 px while hovered or pressed.
        float t = classic ? (thin ? 8f : 12f) : (thin ? 6f : c._scrollbarHover != 0 || c._scrollbarPressed != 0 ? 11f : 8f);
        // The 0.5 px slack ignores sub-pixel overflow. Classic overflow-y: scroll shows the bar
        // even without overflow, while overlay bars need real overflow.
        bool vy = (axes & 2) != 0 && (c._contentH > c._viewportH + 0.5 || (classic && s.OverflowY == CssOverflow.Scroll));
        bool hx = (axes & 1) != 0 && (c._contentW > c._viewportW + 0.5 || (classic && s.OverflowX == CssOverflow.Scroll));
        // A bar needs a viewport of at least two thicknesses across it. With t = 12, a 23 px-wide
        // viewport gets no vertical bar.
        if (vp.Width < 2f * t) vy = false;
        if (vp.Height < 2f * t) hx = false;
        if (!hx && !vy) return default;
        // When both bars show, each track stops t short so the corner square stays free.
        Rect trackY = vy ? new Rect(vp.Right - t, vp.Top, t, vp.Height - (hx ? t : 0f)) : default;
        Rect thumbY = !vy || !Thumb(trackY.Top, trackY.Height, (float)c._viewportH, (float)c._contentH,
            (float)c._appliedY, c.MaxOffset.Y, out var ty, out var lenY) ? default : new Rect(trackY.X, ty, t, lenY);
        Rect trackX = hx ? new Rect(vp.Left, vp.Bottom - t, vp.Width - (vy ? t : 0f), t) : default;
        // In RTL the thumb position is measured as MaxOffsetX − _x.
        double applied = c._rtl ? c.MaxOffsetX - c._x : c._appliedX;
        Rect thumbX = !hx || !Thumb(trackX.Left, trackX.Width, (float)c._viewportW, (float)c._contentW,
            (float)applied, c.MaxOffset.X, out var tx, out var lenX) ? default : new Rect(tx, trackX.Y, lenX, t);
        Rect corner = hx && vy ? new Rect(vp.Right - t, vp.Bottom - t, t, t) : default;
        return new ScrollbarGeometry(trackX, thumbX, trackY, thumbY, corner, t);
    }
    private static bool Thumb(float start, float trackLen, float viewport, float content,
        float offset, float max, out float pos, out float len)
    {
        pos = len = 0f;
        // No scroll range, no content or no track means no thumb.
        if (max <= 0f || content <= 0f || trackLen <= 0f) return false;
        // The length is proportional to the visible fraction, clamped to [20, trackLen]. Track
        // 200, viewport 400, content 2000 gives 40. With content 10000 it would be 8, raised to
        // 20.
        len = MathF.Min(trackLen, MathF.Max(20f, trackLen * viewport / content));
        // The ratio is clamped so overscroll cannot push the thumb past either end.
        float ratio = MathF.Max(0f, MathF.Min(1f, offset / max));
        // Track start 0, length 40, offset 800 of max 1600 gives a position of 160 × 0.5 = 80.
        pos = start + (trackLen - len) * ratio;
        return len > 0f;
    }
    /// <summary>Paint defers a scroll container's bars until a nearby stacking
    /// descendant paints, so the bars don't flush under that descendant's
    /// fill+children. An Element with live metrics but ZERO paint entries (its box
    /// only ever spans a NESTED paint) is never reached in HitMap — its scrollbar
    /// hover/press HIT therefore never tracks while its thumb PAINTS correctly
    /// (SPEC.md §9.B18). Mark every deferred ancestor with its container box under
    /// the root; HitMap then re-paints them clipped (their own clips) after the
    /// zero-entry box, exactly as Paint does.</summary>
    private void MarkDeferredScrollbars(RenderBox ctx, System.Collections.Generic.List<RenderBox> zero)
    {
        // The step count is shared across all zero-entry boxes. Once it is exhausted, the
        // remaining ancestors stay unmarked.
        long steps = 0;
        foreach (RenderBox z in zero)
        {
            // Only ancestors strictly between the zero-entry box and ctx are marked.
            for (Element? a = z.Element.Parent; a != null && !ReferenceEquals(a, ctx.Element); a = a.Parent)
            {
                if (++steps > MaxScrollbarDeferSteps) return;
                ScrollController? c = a._scroll;
                // The mark holds only for the current _layeringSerial, so marks from earlier
                // passes expire on their own.
                if (c != null && (ScrollAxes(a) & 3) != 0) c._scrollbarDeferSerial = _layeringSerial;
            }
        }
    }
    /// <summary>Re-paints the deferred scroll-container bars (HitMap co-pass)
    /// exactly as Paint(ctx) would: strictly-between ancestors innermost-first,
    /// the zero-increment scroller itself last, each inside its own clip chain.
    /// An ancestor whose OWN (painted) subtree contains a later zero-entry box
    /// (e.g. an overflow:auto host that was not itself deferred) is skipped — the
    /// later zero-entry box paints the whole container, ancestors included.</summary>
    private void PaintDeferredScrollbars(RenderBox ctx, System.Collections.Generic.List<RenderBox> zero, int index)
    {
        // The next zero-entry box, if any, repaints its own ancestors later.
        Element? nested = index + 1 < zero.Count ? zero[index + 1].Element : null;
        int steps = 0;
        for (Element? a = zero[index].Element.Parent; a != null && !ReferenceEquals(a, ctx.Element); a = a.Parent)
        {
            if (++steps > MaxMapSteps) return;
            ScrollController? c = a._scroll;
            if (c == null || c._scrollbarDeferSerial != _layeringSerial) continue;
            // Skipped because the later zero-entry box repaints this ancestor's bars.
            if (nested != null && a.IsInclusiveAncestorOf(nested)) continue;
            RenderBox? rb = a.Render;
            if (rb == null || !rb.HasBox || rb.Style == null || Culled(rb)) continue;
            // The caller's hit clip is restored afterwards, so later entries do not inherit this
            // container's clip chain.
            Rect prevClip = _hitClip; RoundRect prevClipShape = _hitClipShape;
            _dc?.Save(); ApplyClipChain(rb); PaintScrollbarsNow(rb, c); _dc?.Restore();
            _hitClip = prevClip; _hitClipShape = prevClipShape;
        }
    }
    private void PaintScrollbars(RenderBox b)
    {
        ScrollController? c = b.Element._scroll;
        if (c == null || !c._hasMetrics) return;
        // Paint defers scroll containers while their next stacking peer paints
        // (SPEC.md §4.1.3); HitMap must then not paint this box's own bars before
        // that peer. Those bars still got their hit entries/damage — this drops
        // only the draw, which is re-painted once per container after the last
        // deferring peer (exact bar ordering and clipping are owned by Paint).
        if (c._scrollbarDeferSerial == _layeringSerial) return;
        PaintScrollbarsNow(b, c);
    }
    private void PaintScrollbarsNow(RenderBox b, ScrollController c)
    {
        Element el = b.Element; ComputedStyle s = b.Style;
        // Invisible, display: contents or suppressed boxes get neither a draw nor hit entries.
        if (s.Visibility != CssVisibility.Visible || s.Display == CssDisplay.Contents || _suppress != 0) return;
        bool classic = EffectiveScrollbarStyle == ScrollbarStyle.Classic;
        float opacity = classic ? 1.0f : c._scrollbarOpacity;
        // A fully faded overlay bar also returns before adding hit entries, so it cannot be
        // grabbed.
        if (opacity <= 0f) return;
        ScrollbarGeometry sg = ScrollbarGeometryFor(el);
        if (sg.IsEmpty) return;
        if (_dc is DrawingContext dc)
        {
            // The root's bars are never clipped to a shape.
            RoundRect shape = el.Parent != null ? BoxPainter.InnerShape(BoxPainter.OuterShape(s, b.Border), BoxPainter.GetBorderWidths(s, _scale)) : default;
            // Only a rounded inner shape needs the clip. Rectangular boxes skip the Save/Restore
            // pair.
            bool clip = el.Parent != null && !shape.IsRect;
            if (clip) { dc.Save(); dc.ClipRoundRect(ref shape, true); }
            if (classic)
            {
                Color track = ScrollCss.TrackColor(c) ?? Color.FromRgb(241, 241, 241);
                if (!sg.TrackY.IsEmpty) dc.FillRect(sg.TrackY, track);
                if (!sg.TrackX.IsEmpty) dc.FillRect(sg.TrackX, track);
                if (!sg.Corner.IsEmpty) dc.FillRect(sg.Corner, track);
                // Part 2 is vertical and part 1 is horizontal, matching the ScrollbarAxis values
                // in the hit entries.
                PaintClassicThumb(dc, c, sg.ThumbY, 2, sg.Thickness);
                PaintClassicThumb(dc, c, sg.ThumbX, 1, sg.Thickness);
            }
            else
            {
                PaintOverlayThumb(dc, c, sg.ThumbY, 2, opacity);
                PaintOverlayThumb(dc, c, sg.ThumbX, 1, opacity);
            }
            if (clip) dc.Restore();
        }
        // Hit entries are added even without a DrawingContext, which keeps hit-only passes
        // consistent. Only tracks are registered, because thumbs lie inside them. The corner gets
        // no entry.
        if (!sg.TrackY.IsEmpty) _hits.Add(new HitEntry(el, new RoundRect(sg.TrackY, 0f), _hitClip, _hitClipShape, false, _hitSpace, 2));
        if (!sg.TrackX.IsEmpty) _hits.Add(new HitEntry(el, new RoundRect(sg.TrackX, 0f), _hitClip, _hitClipShape, false, _hitSpace, 1));
    }
    private static void PaintClassicThumb(DrawingContext dc, ScrollController c, Rect thumb, int part, float thickness)
    {
        if (thumb.IsEmpty) return;
        // An author thumb color replaces all three state colors.
        Color color = ScrollCss.ThumbColor(c) ?? (c._scrollbarPressed == part ? Color.FromRgb(120, 120, 120)
            : c._scrollbarHover == part ? Color.FromRgb(168, 168, 168) : Color.FromRgb(193, 193, 193));
        // Regular 12 px bars inset 2 px and thin 8 px bars inset 1 px.
        float inset = thickness >= 10f ? 2f : 1f;
        Rect r = part == 2 ? new Rect(thumb.X + inset, thumb.Y + inset, thumb.Width - 2f * inset, thumb.Height - 2f * inset)
            : new Rect(thumb.X + inset, thumb.Y + inset, thumb.Width - 2f * inset, thumb.Height - 2f * inset);
        if (r.Width > 0f && r.Height > 0f)
        {
            // A radius of half the shorter side makes a pill. A 12 px bar with a 2 px inset gives
            // an 8 px-wide thumb with radius 4.
            RoundRect rr = new RoundRect(r, Math.Min(r.Width, r.Height) / 2f);
            dc.FillRoundRect(ref rr, color);
        }
    }
    private static void PaintOverlayThumb(DrawingContext dc, ScrollController c, Rect thumb, int part, float opacity)
    {
        if (thumb.IsEmpty) return;
        // A 2 px inset on every side leaves a thin 6 px overlay thumb only 2 px wide.
        Rect r = new Rect(thumb.X + 2f, thumb.Y + 2f, thumb.Width - 4f, thumb.Height - 4f);
        if (r.Width <= 0f || r.Height <= 0f) return;
        Color color = ScrollCss.ThumbColor(c) ?? new Color(0f, 0f, 0f,
            c._scrollbarHover == part || c._scrollbarPressed == part ? 0.55f : 0.42f);
        RoundRect rr = new RoundRect(r, Math.Min(r.Width, r.Height) / 2f);
        // The fade multiplies whatever alpha the color already has. For example, 0.42 × 0.5
        // opacity gives 0.21.
        dc.FillRoundRect(ref rr, color.WithAlpha(color.A * opacity));
    }
    /// <summary>Mutation path for the scroll chrome: invalidate the scrollbar strips,
    /// flag the scrollbar change and request the next validation.</summary>
    internal void InvalidateScrollbars(ScrollController c)
    {
        Element? e = c._element;
        // Controllers whose element is detached, under another root, or boxless are ignored.
        if (e == null || !e.IsAttached || !ReferenceEquals(e.Root, _root) || e.Render is not RenderBox b || !b.HasBox) return;
        DamageScrollbarStrips(e);
        _scrollbarVisualChanged = true; _scrollRepaint = true; _root?.OnElementDirty();
    }
    private void DamageScrollbarStrips(Element e)
    {
        RenderBox? b = e.Render;
        if (b == null || !b.HasBox) return;
        Rect vp = ScrollViewportRect(e);
        if (vp.IsEmpty) return;
        // 12 px is the largest thickness of either style, so the damage covers any current bar.
        const float thickness = 12f;
        // Each strip is widened by 1 px and then inflated by 1 px, covering anti-aliased thumb
        // edges.
        AddDamageIn(e, Rect.FromLTRB(vp.Right - thickness - 1f, vp.Top, vp.Right, vp.Bottom).Inflate(1f));
        AddDamageIn(e, Rect.FromLTRB(vp.Left, vp.Bottom - thickness - 1f, vp.Right, vp.Bottom).Inflate(1f));
        InvalidateCache(b);
    }
    internal ScrollbarHit HitTestScrollbar(Point p)
    {
        _hitQuery++;
        // The scan runs newest-first, so the topmost entry under the point wins.
        for (int i = _hits.Count - 1; i >= 0; i--)
        {
            HitEntry h = _hits[i];
            if (h.PointerEventsNone || !HitsEntry(in h, p)) continue;
            if (!h.Element.IsAttached || !ReferenceEquals(h.Element.Root, _root)) continue;
            // The first non-scrollbar entry hit occludes any bar beneath it.
            if (h.ScrollbarAxis == 0 || h.Element._scroll is not { } c) return default;
            // The axis is rebased to 0 for horizontal and 1 for vertical.
            return new ScrollbarHit(c, h.ScrollbarAxis - 1, ScrollbarGeometryFor(h.Element));
        }
        return default;
    }
    internal void ComputeStickyOffset(Element e, JalleDor.Layout.LayoutNode node, in Rect staticBox,
        out float dx, out float dy)
    {
        dx = dy = 0f;
        if (node.Style.Position != JalleDor.Layout.Position.Sticky) return;
        ComputedStyle? s = e.Render?.Style;
        if (s == null) return;
        // An axis is constrained only when at least one of its insets is not auto.
        bool haveX = !s.Left.IsAuto || !s.Right.IsAuto, haveY = !s.Top.IsAuto || !s.Bottom.IsAuto;
        if (!haveX && !haveY) return;
        Rect cb = StickyContainingBlock(e);
        Rect view = StickyScrollport(e);
        BoxEdges m = node.Margin;
        if (haveX)
        {
            // Percentage insets resolve against the containing block's size on the same axis.
            float left = InsetPx(s.Left, cb.Width), right = InsetPx(s.Right, cb.Width);
            dx = StickyAxis(staticBox.X, staticBox.Width, m.Left, m.Right,
                view.Left, view.Right, left, right, cb.Left, cb.Right);
        }
        if (haveY)
        {
            float top = InsetPx(s.Top, cb.Height), bottom = InsetPx(s.Bottom, cb.Height);
            dy = StickyAxis(staticBox.Y, staticBox.Height, m.Top, m.Bottom,
                view.Top, view.Bottom, top, bottom, cb.Top, cb.Bottom);
        }
    }
    // Percentage insets live on their own (already-laid-out) containing block —
    // the controller's documented resolution. Clamping restores the offset when
    // the containing block stops the box's margin-to-margin extent from moving.
    private static float InsetPx(JalleDor.Css.Values.SizeValue v, float basis)
    {
        // Anything other than a length-percentage becomes NaN, which StickyAxis reads as "no inset
        // on that side".
        return v.IsLengthPercentage ? v.Value.Resolve(basis) : float.NaN;
    }
    private static float StickyAxis(float borderStart, float borderSize, float marginStart, float marginEnd,
        float viewStart, float viewEnd, float start, float end, float cbStart, float cbEnd)
    {
        bool hs = !float.IsNaN(start), he = !float.IsNaN(end);
        if (!hs && !he) return 0f;
        // The sticky box is positioned by its margin box.
        float baseStart = borderStart - marginStart;
        float pairSize = borderSize + marginStart + marginEnd;
        float pos;
        if (hs && he)
        {
            // When the scrollport is too small for both insets (lo > hi), the start inset wins.
            float lo = viewStart + start, hi = viewEnd - end - pairSize;
            pos = lo > hi ? lo : MathF.Max(lo, MathF.Min(baseStart, hi));
        }
        else if (hs) pos = MathF.Max(baseStart, viewStart + start);
        else pos = MathF.Min(baseStart, viewEnd - end - pairSize);
        // An empty or inverted containing block skips clamping. StickyContainingBlock returns one
        // when no container ancestor exists.
        if (cbEnd > cbStart)
        {
            // If the box is larger than the containing block, hi collapses to cbStart.
            float hi = MathF.Max(cbStart, cbEnd - pairSize);
            if (pos < cbStart) pos = cbStart;
            else if (pos > hi) pos = hi;
        }
        // Returns a delta, not a position. In the example above, 160 + 0 − 100 gives 60.
        return pos + marginStart - borderStart;
    }
    private Rect StickyContainingBlock(Element e)
    {
        for (Element? a = e.Parent; a != null; a = a.Parent)
        {
            RenderBox? rb = a.Render;
            LayoutNode? an = rb?.Layout;
            // Boxless and non-container ancestors do not establish the containing block.
            if (rb == null || an == null || !rb.HasBox || rb.Kind != BoxKind.Container) continue;
            if (rb.Style is ComputedStyle sty && sty.Display == CssDisplay.Contents) continue;
            // Using the larger of viewport and scroll size keeps sticky boxes on a long root from
            // being clamped to the first screen.
            if (a.Parent == null) // root element: content box, or the scrollable extent if larger
            {
                Size ss = an.ScrollSize;
                return new Rect(0f, 0f, System.MathF.Max(_viewport.Width, ss.Width), System.MathF.Max(_viewport.Height, ss.Height));
            }
            Rect cbx = an.ContentBox;
            // ContentBox is relative to the border box, so it is shifted into the same space as
            // Border.
            return new Rect(rb.Border.X + cbx.X, rb.Border.Y + cbx.Y, cbx.Width, cbx.Height);
        }
        return default;
    }
    private Rect StickyScrollport(Element e)
    {
        for (Element? a = e.Parent; a != null; a = a.Parent)
        {
            // The root is never taken as a scroller. The viewport is used instead.
            if (a.Parent == null) break;
            if (ScrollAxes(a) == 0) continue;
            RenderBox? rb = a.Render;
            if (rb != null && rb.HasBox) return ScrollViewportRect(a);
        }
        return new Rect(0f, 0f, _viewport.Width, _viewport.Height);
    }
    /// <summary>The internal UA-CSS table track parts (rows, columns and their groups).</summary>
    private static bool IsTableTrackDisplay(JalleDor.Css.Values.CssDisplay d) =>
        d == JalleDor.Css.Values.CssDisplay.TableColumnGroup || d == JalleDor.Css.Values.CssDisplay.TableRowGroup ||
        d == JalleDor.Css.Values.CssDisplay.TableRow || d == JalleDor.Css.Values.CssDisplay.TableHeaderGroup ||
        d == JalleDor.Css.Values.CssDisplay.TableFooterGroup ||
        d == JalleDor.Css.Values.CssDisplay.TableColumn;
    private static bool IsTableInternalDisplay(JalleDor.Css.Values.CssDisplay d) =>
        d == JalleDor.Css.Values.CssDisplay.TableCell || IsTableTrackDisplay(d);
    private static bool IsTablePartDisplay(JalleDor.Css.Values.CssDisplay d) =>
        d == JalleDor.Css.Values.CssDisplay.Table || d == JalleDor.Css.Values.CssDisplay.InlineTable || IsTableInternalDisplay(d);
    private void OnTablePartStyleChanged(Element e, RenderBox box, JalleDor.Css.ComputedStyle old, JalleDor.Css.ComputedStyle next)
    {
        JalleDor.Css.Values.CssDisplay display = next.Display;
        bool now = IsTablePartDisplay(display);
        bool was = IsTablePartDisplay(old.Display);
        if (!now && !was) return;
        // Toggling visibility: collapse on rows, columns or their groups changes the table's
        // layout, not just its paint.
        if ((old.Visibility == JalleDor.Css.Values.CssVisibility.Collapse) != (next.Visibility == JalleDor.Css.Values.CssVisibility.Collapse))
        {
            // Both the old and the new display are checked, so a part that stops being a track is
            // still relaid out.
            if (IsTableTrackDisplay(display) || IsTableTrackDisplay(old.Display))
            {
                box.LayoutStyleDirty = true;
                e.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
            }
        }
        // Paint reads `next` by ReferenceEquals, but cascade may leave an equal
        // BorderGroup behind. This cause-specific repaint avoids generic style churn.
        if ((!ReferenceEquals(old.BorderGroup, next.BorderGroup) && !Equals(old.BorderGroup, next.BorderGroup)) ||
            old.Visibility != next.Visibility || old.BorderCollapse != next.BorderCollapse) MarkCollapsedTableForRepaint(e);
    }
    private static void MarkCollapsedTableForRepaint(Element e)
    {
        // The walk starts at e, but e itself is never marked here.
        for (Element? a = e; a != null; a = a.Parent)
        {
            JalleDor.Css.ComputedStyle? s = a.Render?.Style;
            if (s == null) return;
            JalleDor.Css.Values.CssDisplay d = s.Display;
            if (d == JalleDor.Css.Values.CssDisplay.Table || d == JalleDor.Css.Values.CssDisplay.InlineTable)
            {
                if (!ReferenceEquals(a, e) && s.BorderCollapse == JalleDor.Css.Values.CssBorderCollapse.Collapse)
                    a.MarkDirty(ElementDirtyFlags.Paint);
                return;
            }
            // The walk ends at the first ancestor that is not a table-internal part.
            if (!IsTableInternalDisplay(s.Display))
            {
                if (!ReferenceEquals(a, e) && s.BorderCollapse == JalleDor.Css.Values.CssBorderCollapse.Collapse)
                    a.MarkDirty(ElementDirtyFlags.Paint);
                return;
            }
        }
    }
    internal void OnTableSizeAttributeChanged(Element element)
    {
        if (_tableLayout && ElementStyleView.IsTableHintTag(element.Tag))
            element.MarkDirty(ElementDirtyFlags.Style);
    }
    private bool PaintTablePartBox(JalleDor.Graphics.DrawingContext dc, RenderBox b, JalleDor.Css.ComputedStyle s, in BackgroundContext bg)
    {
        JalleDor.Css.Values.CssDisplay display = s.Display;
        bool table = display == JalleDor.Css.Values.CssDisplay.Table || display == JalleDor.Css.Values.CssDisplay.InlineTable;
        bool cell = display == JalleDor.Css.Values.CssDisplay.TableCell;
        bool track = IsTableTrackDisplay(display);
        if (!table && !cell && !track) return false;
        LayoutNode? node = b.Layout;
        if (node == null) return false;
        // A table reads its own collapsed-border data. Other parts look it up from their table.
        bool collapsed = table ? node.CollapsedBorders != null : InCollapsedTable(node);
        // empty-cells: hide applies only in the separated-borders model. Returning true means the
        // cell is deliberately left blank.
        if (cell && !collapsed && s.EmptyCells == JalleDor.Css.Values.CssEmptyCells.Hide && IsEmptyCell(b.Element)) return true;
        // Separated tables and cells return false and are left to the generic box painting. Tracks
        // are always painted here.
        if (!collapsed && !track) return false;
        JalleDor.Layout.BoxEdges bb = node.Border;
        // In the collapsed model the layout border widths are used. In the separated model the
        // widths are zero.
        BoxPainter.BorderWidths widths = collapsed
            ? new BoxPainter.BorderWidths(bb.Top, bb.Right, bb.Bottom, bb.Left)
            : default;
        BoxPainter.PaintTablePartBackground(dc, s, b.Border, widths, collapsed, _scale, bg);
        return true;
    }
    private static bool InCollapsedTable(LayoutNode node)
    {
        LayoutNode? p = node.Parent;
        // At most four layout ancestors are searched (cell, row, group, table). The first table
        // ancestor found decides the answer.
        for (int guard = 0; guard < 4 && p != null; guard++, p = p.Parent)
            if (p.Style.Display == JalleDor.Layout.Display.Table) return p.CollapsedBorders != null;
        return false;
    }
    private bool IsEmptyCell(Element cell)
    {
        (GeneratedContentElement? before, GeneratedContentElement? after) = GetGenerated(cell);
        if (before != null || after != null) return false;
        if (cell is TextElement text && !string.IsNullOrEmpty(text.Content)) return false;
        // Under pre, pre-wrap and break-spaces, any non-empty text makes the cell non-empty.
        bool preserves = cell.Render?.Style?.WhiteSpace is CssWhiteSpace.Pre or CssWhiteSpace.PreWrap
            or CssWhiteSpace.BreakSpaces;
        // Under pre-line, whitespace text still counts when it contains a newline.
        bool preNewline = cell.Render?.Style?.WhiteSpace == CssWhiteSpace.PreLine;
        IReadOnlyList<Element> children = cell.Children;
        for (int i = 0; i < children.Count; i++)
        {
            Element item = children[i];
            if (item is TextNodeElement node)
            {
                if (node.Text.Length != 0 && (preserves || !IsCssWhitespace(node.Text) || preNewline && node.Text.IndexOf('\n') >= 0)) return false;
                continue;
            }
            ComputedStyle? style = item.Render?.Style;
            // A child without a style is treated as content.
            if (style == null) return false;
            CssPosition position = style.Position;
            // Hidden (display: none) and out-of-flow children do not make a cell non-empty.
            if (style.Display != CssDisplay.None && position != CssPosition.Absolute && position != CssPosition.Fixed) return false;
        }
        return true;
    }
}
