using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Css.Values;
using JalleDor.Diagnostics;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Scene;
using JalleDor.Text;

namespace JalleDor.UI;
public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    private void EndGroup(RenderBox ctx, bool layer)
    {
        var s = ctx.Style;
        // A fully transparent group only releases one level of _suppress and pops no layer. The
        // counter has to stay balanced with the side that began the group.
        if (s.Opacity <= 0f) { _suppress--; return; }
        // The layer is popped only while nothing suppresses painting and a drawing context exists.
        if (layer && _suppress == 0 && _dc is { } dc)
        {
            // CSS mask-image is applied to the isolated group before it composites.
            if (!s.MaskImage.IsNone)
            {
                var images = BackgroundImagesFor(ctx, s);
                var ctxPaint = new BackgroundContext(LocalContentRect(ctx), images, _cull);
                float parentFontSize = _root?.RootElement.Render?.Style?.FontSize ?? s.FontSize;
                var lengths = new LengthContext(s.FontSize, parentFontSize, _engine.Environment);
                var outer = BoxPainter.OuterShape(s, ctx.Border);
                var borderWidths = BoxPainter.GetBorderWidths(s, _scale);
                BoxPainter.PaintCssMask(dc, s, in outer, in borderWidths, _scale, in ctxPaint, ctx.ContentInk, in lengths);
            }
            dc.PopLayer();
        }
    }
    // Paint one streamed piece of ctx's own box. Pieces (Decor, Content, Scroll)
    // are independent windows; the clip chain is rebuilt per piece from ctx's
    // ancestors, so a budget resume gets the same clipping as a whole paint.
    private void PaintOwnPiece(RenderBox ctx, int piece, bool isRoot)
    {
        // ApplyClipChain and the piece painters narrow the hit clip, so both hit-clip fields are
        // restored with the drawing state.
        var savedClip = _hitClip;
        var savedShape = _hitClipShape;
        _dc?.Save();
        ApplyClipChain(ctx);
        if (piece == 0) PaintDecorations(ctx, isRoot);
        else if (piece == 1) PaintContent(ctx);
        else { PaintScrollbars(ctx); PaintOutline(ctx); }
        _dc?.Restore();
        _hitClip = savedClip;
        _hitClipShape = savedShape;
    }
    // Classify layered descendants into z-order buckets lazily and once per
    // layering epoch.
    private void EnsureLayered(RenderBox ctx)
    {
        if (ctx.LayerSerial == _layeringSerial) return;
        ctx.LayerSerial = _layeringSerial;
        // The existing lists are reused after clearing. Lists that end up empty are stored as
        // null, so callers only test for null.
        ctx.Negative?.Clear();
        ctx.Zero?.Clear();
        ctx.Positive?.Clear();
        var neg = ctx.Negative;
        var zero = ctx.Zero;
        var pos = ctx.Positive;
        CollectLayered(ctx, ref neg, ref zero, ref pos);
        if (neg != null) SortByZ(neg);
        if (pos != null) SortByZ(pos);
        ctx.Negative = neg is { Count: > 0 } ? neg : null;
        ctx.Zero = zero is { Count: > 0 } ? zero : null;
        ctx.Positive = pos is { Count: > 0 } ? pos : null;
        var bucket0 = ctx.Zero;
        // Scrollbar deferral is marked only for the zero bucket.
        if (bucket0 != null) MarkDeferredScrollbars(ctx, bucket0);
    }
    /// <summary>
    /// Equal z-values fall back to the discovery index o, because List.Sort is not stable. For
    /// example, (z 2, o 5) and (z 2, o 1) sort as o 1 then o 5, which keeps paint order among equal
    /// z-indices.
    /// </summary>
    private static void SortByZ(List<(RenderBox c, int z, int o)> list) =>
        list.Sort((a, b) => a.z != b.z ? a.z.CompareTo(b.z) : a.o.CompareTo(b.o));
    // Walk the descendants in paint order and bucket layered boxes by z-index.
    // A stacking context contributes its own subtree, so it is not descended
    // into; every other element box is.
    private void CollectLayered(RenderBox ctx,
                                ref List<(RenderBox c, int z, int o)> neg,
                                ref List<RenderBox> zero,
                                ref List<(RenderBox c, int z, int o)> pos)
    {
        if (ctx.Kind != BoxKind.Container) return;
        // Children are pushed in reverse so the stack pops them in paint order.
        var stack = new Stack<Element>();
        // One scratch list serves every PaintOrder call below. Each result is pushed onto the
        // stack in full before the next call reuses the list.
        var scratch = RentOrderScratch();
        var kids = LayoutMapper.PaintOrder(ctx.Element, scratch);
        for (int i = kids.Count - 1; i >= 0; i--) stack.Push(kids[i]);
        int o = 0;
        while (stack.Count > 0)
        {
            var child = stack.Pop();
            var b = child.Render;
            // Skipped boxes are not descended into, so layered boxes under an inline or text box
            // are never collected.
            if (b == null || !b.HasBox || b.Style == null ||
                b.Kind == BoxKind.AnonymousText || b.Kind == BoxKind.Inline)
                continue;
            if (IsLayered(b))
            {
                if (IsStackingContext(b))
                {
                    // A missing z-index counts as 0, so such a stacking context lands in the zero
                    // bucket.
                    int z = ZIndexOf(b).GetValueOrDefault();
                    // Only the negative and positive entries take an o index. The zero bucket
                    // keeps its insertion order instead.
                    if (z < 0) (neg ??= (List<(RenderBox, int, int)>)[]).Add((b, z, o++));
                    else if (z > 0) (pos ??= (List<(RenderBox, int, int)>)[]).Add((b, z, o++));
                    else (zero ??= [])!.Add(b);
                    // A stacking context paints its own subtree, so its descendants are not
                    // bucketed here.
                    continue;
                }
                (zero ??= [])!.Add(b);
            }

            if (b.Kind == BoxKind.Container)
            {
                var grand = LayoutMapper.PaintOrder(child, scratch);
                for (int i = grand.Count - 1; i >= 0; i--) stack.Push(grand[i]);
            }
        }
        ReturnOrderScratch(scratch);
    }
    private List<Element> RentOrderScratch() =>
        _orderScratchPool.Count > 0 ? _orderScratchPool.Pop() : new List<Element>();
    private void ReturnOrderScratch(List<Element> list)
    {
        list.Clear();
        _orderScratchPool.Push(list);
    }
    // Paint one negative/positive stacking context under its ancestors' clip chain.
    private void PaintPositioned(RenderBox b)
    {
        // A culled box returns before any save, so nothing needs restoring.
        if (Culled(b)) return;
        var savedClip = _hitClip;
        var savedShape = _hitClipShape;
        _dc?.Save();
        ApplyClipChain(b);
        PaintElement(b);
        _dc?.Restore();
        _hitClip = savedClip;
        _hitClipShape = savedShape;
    }
    // Clip once for a run of siblings and visit only visible members; culled
    // members produce no draw ops or hit entries and no per-item save is needed.
    private void PaintPositionedBatch(List<RenderBox> zero, int start, int end)
    {
        int first = -1;
        for (int i = start; i <= end; i++)
            if (!Culled(zero[i])) { first = i; break; }
        if (first < 0) return;

        var savedClip = _hitClip;
        var savedShape = _hitClipShape;
        _dc?.Save();
        // The first visible member's clip chain is used for the whole run, so every member from
        // start to end must share the same ancestor clips.
        ApplyClipChain(zero[first]);
        for (int i = first; i <= end; i++)
        {
            var member = zero[i];
            if (!Culled(member)) PaintElement(member);
        }
        _dc?.Restore();
        _hitClip = savedClip;
        _hitClipShape = savedShape;
    }
    private void PaintElement(RenderBox b)
    {
        // Past the stack limit a subtree is skipped silently, with no draw ops and no hit entries.
        if (!StackGuard.HasSufficientStack() || Culled(b)) return;
        if (_snapshotExclude != null && _snapshotExclude.Contains(b.Element)) return;
        if (CanBeUnit())
        {
            // Only boxes repainted three or more times, and only outside any current layer, are
            // considered for dropping their cache.
            if (b.PaintChurn >= 3 && CurrentLayer == null)
            {
                // A frequently repainted box that is dirty in this frame
                // drops its cache and paints directly; otherwise its churn
                // count is reset and it paints as a unit again.
                bool selected = b.DirtySerial == _paintSerial
                    || (b.Element.DirtyFlags & (ElementDirtyFlags.Paint | ElementDirtyFlags.Layout | ElementDirtyFlags.Style)) != 0
                    || (b.Element.DescendantDirtyFlags & (ElementDirtyFlags.Paint | ElementDirtyFlags.Layout | ElementDirtyFlags.Style)) != 0;
                if (selected)
                {
                    // The hit cache is dropped with the paint cache so that stale hit entries are
                    // never replayed.
                    if (b.Cache != null) { b.Cache = null; b.HitCache = null; }
                    b.CacheSerial = _paintSerial;
                    PaintElementBody(b);
                    return;
                }
                // A clean frequent box loses its churn count and goes back to unit painting.
                b.PaintChurn = 0;
            }
            PaintUnit(b, false);
            return;
        }
        PaintElementBody(b);
    }
    private void PaintElementBody(RenderBox b)
    {
        PaintDecorations(b, false);
        PaintContent(b);
        PaintScrollbars(b);
        PaintOutline(b);
    }
    private void PaintDecorations(RenderBox b, bool isRoot)
    {
        var s = b.Style;
        if (s.Display == CssDisplay.None) return;
        bool render = s.Visibility == CssVisibility.Visible;
        RoundRect paintShape = default;
        bool paintShapeCached = false;
        if (render && _suppress == 0)
        {
            var images = BackgroundImagesFor(b, s);
            // A set that reports its first paint bumps the side-effect serial.
            if (images != null && images.NotePainted()) _paintSideEffectSerial++;
            if (_dc is { } paintDc)
            {
                // The cull ink is the whole viewport in local coordinates. The root background
                // covers all of it.
                var cullInk = new Rect(0, 0, _viewport.Width, _viewport.Height);
                var rootBackgroundArea = isRoot ? (Rect?)cullInk : null;
                var appliedIdx = ScrollAxes(b.Element);
                // A non-root box with scroll axes paints its background as a scrolled unit offset
                // by its applied scroll.
                var unitBox = !isRoot && appliedIdx != 0;
                var unitContentOrigin = appliedIdx == 0 ? default : AppliedOf(b.Element);
                var ctxPaint = new BackgroundContext(
                LocalContentRect(b), images, _cull, rootBackgroundArea, cullInk,
                unitContentOrigin, unitBox);
                // Fixed attachment depends on the viewport, so both the fixed-background serial
                // and the absolute-content serial are bumped.
                if (BoxPainter.HasFixedAttachment(s)) { _fixedBackgroundSerial++; _absoluteContentSerial++; }
                if (BoxPainter.HasTextClip(s))
                {
                    ctxPaint = ctxPaint.WithTextMask(this, b, 0f, 0f);
                }
                // The root paints opaque unless a background blend mode needs what lies below it.
                bool rootOpaque = isRoot && !BoxPainter.HasBackgroundBlendMode(s);
                if (!isRoot)
                {
                    // The root never caches a shape, so it takes the PaintBox overload that
                    // computes its own shape.
                    paintShape = BoxPainter.OuterShape(s, b.Border);
                    paintShapeCached = true;
                }
                // In table layout a table part may paint its own box.
                if (!_tableLayout || !PaintTablePartBox(paintDc, b, s, in ctxPaint))
                {
                    if (paintShapeCached) BoxPainter.PaintBox(paintDc, s, b.Border, in paintShape, _scale, rootOpaque, in ctxPaint);
                    else BoxPainter.PaintBox(paintDc, s, b.Border, _scale, rootOpaque, in ctxPaint);
                }
            }
        }
        // Hit entries are recorded for every visible box even when _suppress is non-zero or there
        // is no drawing context. Pointer input therefore still reaches boxes that paint nothing.
        if (render)
        {
            // Reuse the outer shape computed for painting when available.
            var hitShape = isRoot
                ? new RoundRect(new Rect(0, 0, _viewport.Width, _viewport.Height), 0)
                : paintShapeCached ? paintShape : BoxPainter.OuterShape(s, b.Border);
            // Boxes with pointer-events other than auto are still entered, flagged as not
            // receiving pointer input.
            _hits.Add(new HitEntry(b.Element, in hitShape, _hitClip, in _hitClipShape,
                s.PointerEvents == CssPointerEvents.None, _hitSpace));
            // Track the scroll-shift candidate's hit entry by reference equality
            // only until the first match is captured.
            if (_shiftCandidateHitIndex < 0)
            {
                var cand = _shiftCandidate;
                if (cand != null && ReferenceEquals(b.Element, cand.Element))
                {
                    // This is the index of the entry just added. Once it is set, later boxes are
                    // no longer compared.
                    _shiftCandidateHitIndex = _hits.Count - 1;
                    _paintSideEffectSerial++;
                }
            }
        }
    }
    // Draw CSS outline on top of the box.
    private void PaintOutline(RenderBox b)
    {
        var s = b.Style;
        if (_suppress != 0 || _dc is null || s.Display == CssDisplay.None
            || s.Visibility != CssVisibility.Visible) return;
        var style = s.OutlineStyle;
        if (style == CssLineStyle.None || style == CssLineStyle.Hidden) return;
        BoxPainter.PaintOutline(_dc, s, b.Border, _scale);
    }
    private void PaintContent(RenderBox b)
    {
        var s = b.Style;
        // A box with display none never clips.
        bool clip = ClipsOverflow(s) && s.Display != CssDisplay.None;
        // In table layout a cell that layout marks as clipped also clips its content.
        if (!clip && _tableLayout && b.Layout is { TableCellClipped: true }) clip = true;
        var savedHitClip = _hitClip;
        var savedHitClipShape = _hitClipShape;
        LayerFrame scrollLayer = null;
        LayerFrame clipLayer = null;
        bool pushedLayer = false;
        if (clip && _dc != null)
        {
            // The root (no parent) never gets a scroll layer, and neither does a box whose layer
            // push is suppressed or that has no scroll state.
            bool scrolls = _suppressLayerPush == 0 && b.Element.Parent != null &&
                ScrollAxes(b.Element) != 0 && b.Element._scroll != null;
            bool normalLayer = _suppressLayerPush == 0 && !scrolls && b.Element.Parent != null &&
                CreatesClipLayer(b.Element, b);
            // Layer frames are pushed only inside a current layer. Otherwise a plain save and clip
            // is used.
            if ((scrolls || normalLayer) && CurrentLayer is { } currentLayer)
            {
                // The current segment is paused before the nested frames are pushed and resumed
                // after they pop below.
                PauseLayerSegment(currentLayer);
                pushedLayer = true;
                _dc.Save();
                ClipToPaddingBox(b);
                var padRR = PaddingBox(b.Element, 0, 0);
                // A padding box with rounded corners promotes the layer for its non-rectangular
                // clip.
                var promotion = padRR.IsRect ? LayerReasons.None : LayerReasons.NonRectClip;
                if (scrolls)
                {
                    var sc = b.Element._scroll;
                    float offX = (float)sc._appliedX, offY = (float)sc._appliedY;
                    // Before scroll metrics exist, the scrollable area falls back to the border
                    // box size.
                    var content = sc._hasMetrics ? sc.ContentSize : b.Border.Size;
                    scrollLayer = PushLayerFrame(b.Element.UniqueId, SyntheticId(b.Element.UniqueId, 2, 0),
                        LayerFrameKind.Scroll, b.Border,
                        CompositorProps.Identity.WithScrollOffset(new(offX, offY)), padRR,
                        LayerReasons.DirectIntent | promotion,
                        _dc, _dc.CommandByteLength,
                        contentSize: content,
                        isLocalUnit: currentLayer.IsLocalUnit,
                        unitOrigin: currentLayer.UnitOrigin);
                    // A translation frame is pushed only for a non-zero offset.
                    if (offX != 0 || offY != 0)
                        clipLayer = PushLayerFrame(b.Element.UniqueId, SyntheticId(b.Element.UniqueId, 3, 0),
                            LayerFrameKind.Content, b.Border,
                            CompositorProps.Identity.WithTransform(Matrix3x2.CreateTranslation(offX, offY)), null,
                            LayerReasons.None, _dc, _dc.CommandByteLength,
                            isLocalUnit: currentLayer.IsLocalUnit,
                            unitOrigin: currentLayer.UnitOrigin);
                }
                else
                {
                    // A stacking context gets a synthetic id. Any other clipping box reuses its
                    // element id.
                    LayerId normalId = IsStackingContext(b)
                        ? SyntheticId(b.Element.UniqueId, 5, 0)
                        : LayerId.FromElementId(b.Element.UniqueId);
                    scrollLayer = PushLayerFrame(b.Element.UniqueId, normalId,
                        LayerFrameKind.Content, b.Border, CompositorProps.Identity, padRR,
                        LayerReasons.DirectIntent | promotion, _dc, _dc.CommandByteLength,
                        isLocalUnit: currentLayer.IsLocalUnit,
                        unitOrigin: currentLayer.UnitOrigin);
                }
            }
            else
            {
                _dc.Save();
                ClipToPaddingBox(b);
            }
        }
        else if (clip) ClipToPaddingBox(b);
        if (b.Kind == BoxKind.Paragraph)
        {
            if (_markers.Count > 0)
            {
                var mo = GetMarker(b.Element);
                // An outside marker is painted before its paragraph's text.
                if (mo != null && mo.Outside && mo.Render is { HasBox: true, Style: not null })
                {
                    PaintElement(mo.Render);
                }
            }
            PaintParagraph(b, s);
        }
        else if (b.Kind == BoxKind.Replaced) PaintReplaced(b, s);
        else
        {
            // Children sorted along one axis are painted by a bounded scan.
            byte liveAxis = MonotonicCullingEnabled
                ? b.MonotonicChildAxis : (byte)0;
            // Axis 0 means the children are not ordered and must all be visited.
            if (liveAxis != 0)
            {
                PaintMonotonicChildren(b.Element.Children, liveAxis);
            }
            else
            {
                // Paint the children in paint order, grouping text paragraphs
                // with the inline atomics that follow them.
                var childScratch = RentOrderScratch();
                var orderedChildren = LayoutMapper.PaintOrder(b.Element, childScratch);
                RenderBox inlineGroup = null;
                int searchStart = 0;
                for (int ci = 0; ci < orderedChildren.Count; ci++)
                {
                    var cb = orderedChildren[ci].Render;
                    // Close a shared inline paragraph once the sequence leaves
                    // its inline flow.
                    if (inlineGroup != null && cb?.FlowRole != 4)
                    {
                        FinishAtomicParagraph(inlineGroup);
                        inlineGroup = null;
                    }
                    if (cb == null || !cb.HasBox || cb.Style == null) continue;
                    if (cb.Kind == BoxKind.AnonymousText)
                    {
                        if (Culled(cb)) continue;
                        PaintParagraph(cb, s);
                        var p = cb.Paragraph;
                        // A paragraph with atomics and group effects or outlines
                        // stays open until its atomics have been painted.
                        if (p != null && p.Atomics != null &&
                            (p.Effects != null || HasInlineOutlines(p)))
                        {
                            inlineGroup = cb;
                            // searchStart restarts for each new group. AtomicLabelOf advances it,
                            // so the label scan runs forward only once.
                            searchStart = 0;
                        }
                        continue;
                    }
                    // Layered children are painted from their z-order buckets;
                    // atomics labelled by the open group are skipped here.
                    if (IsLayered(cb)) continue;
                    var tp = inlineGroup?.Paragraph;
                    if (tp != null && tp.Effects != null &&
                        AtomicLabelOf(tp, cb, ref searchStart) >= 0) continue;
                    PaintElement(cb);
                }
                if (inlineGroup != null)
                    FinishAtomicParagraph(inlineGroup);
                ReturnOrderScratch(childScratch);
            }
        }
        if (clip)
        {
            // Frames pop in reverse push order: the translation frame before the scroll container.
            if (clipLayer != null) PopLayerFrame(true);
            if (scrollLayer != null) PopLayerFrame(true);
            _dc?.Restore();
            // The segment that resumes is the one that is current after the pops.
            if (pushedLayer && _dc is { } resumeDc)
                ResumeLayerSegment(CurrentLayer, resumeDc,
                    CurrentLayer?.IsLocalUnit ?? false, CurrentLayer?.UnitOrigin ?? default);
        }
        // Collapsed table borders are painted by the table after its content
        // and outside the padding-box clip.
        if (_tableLayout && b.Kind == BoxKind.Container)
            PaintCollapsedTableBorders(b);
        // ClipToPaddingBox narrowed the hit clip, so it is restored for the following siblings.
        _hitClip = savedHitClip;
        _hitClipShape = savedHitClipShape;
    }
    // Children are ordered along the axis: binary-search the first one that
    // reaches the cull rect and stop at the first one past it.
    private void PaintMonotonicChildren(IReadOnlyList<Element> ch, byte axis)
    {
        int n = ch.Count;
        int start;
        if (axis == 1)
        {
            float top = _cull.Top;
            // Lower bound: start is the first child whose ink bottom is below the cull top. With
            // bottoms 10, 20, 30 and top 20, start is 2. This is valid only if the ink bottoms
            // never decrease along the child list.
            int lo = 0, hi = n;
            while (lo < hi)
            {
                // This form of the midpoint cannot overflow for large counts.
                int mid = lo + ((hi - lo) >> 1);
                if (ch[mid].Render.Ink.Bottom <= top) lo = mid + 1;
                else hi = mid;
            }
            start = lo;
        }
        else
        {
            float left = _cull.Left;
            int lo = 0, hi = n;
            while (lo < hi)
            {
                int mid = lo + ((hi - lo) >> 1);
                if (ch[mid].Render.Ink.Right <= left) lo = mid + 1;
                else hi = mid;
            }
            start = lo;
        }
        if (start >= n) return;
        // Hit runs are recorded only without a hit space, so hit testing can
        // search the monotone range instead of scanning every entry.
        bool recordExportedRanges = _hitSpace == null;
        int hitStart = _hits.Count;
        var runScratch = recordExportedRanges ? RentHitRunScratch() : null;
        try
        {
            if (axis == 1)
            {
                float bottom = _cull.Bottom;
                for (int i = start; i < n; i++)
                {
                    var cb = ch[i].Render;
                    var cr = cb.Ink;
                    // The scan stops at the first child that starts at or past the cull bottom, so
                    // the children's tops must also be ordered along the axis.
                    if (cr.Top >= bottom) break;
                    int first = _hits.Count;
                    PaintElement(cb);
                    // Only children that added hit entries form a run.
                    if (runScratch != null && _hits.Count > first)
                        runScratch.Add(new(first, _hits.Count, cr.Top, cr.Bottom));
                }
            }
            else
            {
                float right = _cull.Right;
                for (int i = start; i < n; i++)
                {
                    var cb = ch[i].Render;
                    var cr = cb.Ink;
                    if (cr.Left >= right) break;
                    int first = _hits.Count;
                    PaintElement(cb);
                    if (runScratch != null && _hits.Count > first)
                        runScratch.Add(new(first, _hits.Count, cr.Left, cr.Right));
                }
            }
            // Ranges are published only when enough runs were collected and the range holds at
            // least one hit entry.
            if (runScratch != null && runScratch.Count >= MinMonotonicChildren &&
                _hits.Count > hitStart)
            {
                int runStart = _hitRuns.Count;
                for (int i = 0; i < runScratch.Count; i++) _hitRuns.Add(runScratch[i]);
                _hitMonotonicRanges.Add(new(
                    hitStart, _hits.Count, runStart, _hitRuns.Count, axis));
            }
        }
        finally
        {
            // The scratch list is returned even if painting throws.
            if (runScratch != null) ReturnHitRunScratch(runScratch);
        }
    }
    // Close an inline group: its outlines and group effects are drawn after
    // the atomics that were painted between its fragments.
    private void FinishAtomicParagraph(RenderBox b)
    {
        var paragraph = b.Paragraph;
        var effects = paragraph.Effects;
        PaintInlineOutlines(b, effects != null ? effects.DecoLabels : null, -1);
        if (effects != null)
            PaintInlineGroups(b, paragraph, effects, -1);
    }
    private void PaintParagraph(RenderBox b, ComputedStyle style)
    {
        var paragraph = b.Paragraph;
        // The checks run before the input branch, so inputs also need a paragraph, no suppression
        // and a drawing context.
        if (paragraph == null || _suppress != 0 || _dc is null) return;
        if (style.Visibility != CssVisibility.Visible) return;
        // <input> text is drawn by PaintInput.
        if (b.Element is InputElement istate) { PaintInput(b, style, paragraph, istate); return; }
        var tl = paragraph.Layout;
        var origin = ContentOrigin(b);
        if (!paragraph.IsEmpty)
        {
            // The 0.01 slack keeps a line that measures exactly the content width from wrapping
            // through float rounding.
            tl.Layout(b.ContentWidth + 0.01f);
            var markerRep = ParagraphMarkerImage(b);
            // When the paragraph's element is itself the marker image, the image replaces the
            // text.
            if (markerRep != null && ReferenceEquals(markerRep, b.Element))
            {
                PaintMarkerImage(_dc, tl, origin, markerRep);
                return;
            }
            if (b.Element is GeneratedContentElement markerPg && markerPg.Symbol > 0)
            {
                PaintMarkerSymbol(tl, origin, style, markerPg.Symbol);
                return;
            }
            var effects = paragraph.Effects;
            // Layers paint from back to front: the first-line background, inline box backgrounds,
            // the selection, then the glyphs.
            if (paragraph.FirstLine != null) PaintFirstLineBackground(paragraph, tl, origin);
            // Inline box backgrounds paint BEFORE the text.
            if (paragraph.Decorations != null)
                PaintInlineBoxes(b, paragraph, origin,
                    effects != null ? effects.DecoLabels : null, -1);
            PaintTextSelection(b, tl, origin);
            if (effects == null)
            {
                // Outside units and transforms, at 1x or 2x scale, text takes
                // the direct path.
                if (_unitDepth == 0 && _transformDepth == 0 &&
                    (_scale == 1f || _scale == 2f))
                    tl.PaintDirect(_dc, origin);
                else tl.Paint(_dc, origin);
            }
            else tl.Paint(_dc, origin, effects.Breaks, effects.SegmentLabels, -1);
            // Otherwise the marker image is drawn after the text.
            if (markerRep != null) PaintMarkerImage(_dc, tl, origin, markerRep);
            // With atomics, outlines and groups are drawn by FinishAtomicParagraph.
            if (paragraph.Atomics == null)
            {
                if (paragraph.Decorations != null)
                    PaintInlineOutlines(b, effects != null ? effects.DecoLabels : null, -1);
                if (effects != null)
                    PaintInlineGroups(b, paragraph, effects, -1);
            }
        }
    }
    // Paint the selection highlight as flat rectangles behind the glyphs.
    private void PaintTextSelection(RenderBox b, TextLayout tl, Point origin)
    {
        var tsel = _root?.Selection;
        if (tsel == null || !tsel.TryGetRange(b.Element, out int a, out int z)) return;
        _selectionRects.Clear();
        // Paragraphs with mapped ranges highlight only their selectable spans.
        var tp = b.Paragraph;
        if (tp != null && tp.Ranges != null &&
            GetSelectableSpans(b.Element, tp, a, z, _selectionSpans))
        {
            foreach (var span in _selectionSpans)
                tl.GetSelectionRects(span, _selectionRects);
            // The span list is a shared field and is cleared after each use.
            _selectionSpans.Clear();
        }
        else tl.GetSelectionRects(new TextRange(a, z), _selectionRects);
        if (_selectionRects.Count == 0) return;
        var dc = _dc;
        // This dereferences _dc without a check, so callers must ensure that a drawing context
        // exists.
        dc.Save();
        dc.Translate(origin.X, origin.Y);
        foreach (var r in _selectionRects) dc.FillRect(r, SelectionColor);
        dc.Restore();
    }
    private void PaintReplaced(RenderBox b, ComputedStyle style)
    {
        var content = b.Replaced;
        if (content == null || style.Visibility != CssVisibility.Visible) return;
        if (_suppress != 0) return;
        var content_box = LocalContentRect(b);
        // An empty content box also skips the side-effect notification.
        if (content_box.Width <= 0 || content_box.Height <= 0) return;
        // Content with paint side effects bumps the side-effect serial so a
        // previously recorded frame is not reused.
        if (content.HasPaintSideEffect)
        {
            // Side effects are noted even when there is no drawing context.
            content.NotePainted();
            _paintSideEffectSerial++;
        }
        if (_dc is null) return;
        PaintReplacedLocal(_dc, content, b, style, 0, 0);
    }
    private void PaintReplacedLocal(DrawingContext dc, ReplacedContent content, RenderBox b,
                                    ComputedStyle style, float shiftX, float shiftY)
    {
        // Paint the content at its content box, shifted by shiftX/shiftY; any
        // backdrop commands it emits record a damage rect for the backdrop.
        var contentBox = LocalContentRect(b);
        if (contentBox.Width <= 0 || contentBox.Height <= 0) return;
        // The count is taken before painting so that only new backdrop commands add a damage rect.
        int before = dc.BackdropCommandCount;
        dc.Save();
        dc.Translate(b.Border.X + contentBox.X + shiftX,
                     b.Border.Y + contentBox.Y + shiftY);
        content.Paint(dc, new Rect(0, 0, contentBox.Width, contentBox.Height), style, _scale);
        dc.Restore();
        if (dc.BackdropCommandCount > before)
        {
            var carrier = contentBox.Offset(b.Border.X, b.Border.Y).Inflate(72f);
            _backdrops.Add(MapDamageToRoot(b.Element, carrier));
        }
    }
    /// <summary>
    /// Rounds to the nearest device pixel. At scale 2, 1.3 becomes floor(2.6 + 0.5) / 2 = 1.5.
    /// </summary>
    private float Snap(float v) => MathF.Floor(v * _scale + 0.5f) / _scale;
    // The content box relative to the border box.
    private static Rect LocalContentRect(RenderBox b) { var g = b.Geometry; return Rect.FromLTRB(g.ContentX, g.ContentY, g.ContentRight, g.ContentBottom); }
    // The content box's absolute origin: the border box plus the
    // layout-owned content inset.
    private static Point ContentOrigin(RenderBox b) =>
        new(b.Border.X + b.Geometry.ContentX, b.Border.Y + b.Geometry.ContentY);
    // The box's background image set, or null when it references no URL images.
    private BackgroundImageSet BackgroundImagesFor(RenderBox b, ComputedStyle s)
    {
        var el = b.Element;
        var bi = s.BorderImageSource;
        // An element that already has an image set keeps being updated even after its styles drop
        // every URL.
        if (el.BackgroundImages == null && !BackgroundImageSet.HasUrl(s.BackgroundImage) && !BackgroundImageSet.HasUrl(s.MaskImage) &&
            (bi == ImageList.None || !BackgroundImageSet.HasUrl(bi)))
            return null;
        return BackgroundImageSet.Update(el, s.BackgroundImage, bi, s.MaskImage, _root?.Images);
    }
    // Clip everything painted while ctx is on the stack to its PADDING box (the scrollport),
    // and narrow hit testing to match — inner boxes and backgrounds are clipped, the
    // scrollbar gutter is inside (reachable).
    private void ClipToPaddingBox(RenderBox b)
    {
        var s = b.Style;
        var outer = BoxPainter.OuterShape(s, b.Border);
        var bw = BoxPainter.GetBorderWidths(s, _scale);
        var inner = BoxPainter.InnerShape(in outer, in bw);
        if (_dc is { } dc)
        {
            if (inner.IsRect) dc.ClipRect(inner.Rect, antiAlias: true);
            else ClipRoundRectLocal(dc, s, b);
        }
        // Hit clip rides the same radius: corners outside are unreachable.
        _hitClip = _hitClip.Intersect(inner.Rect);
        // An empty intersection is stored as default.
        if (_hitClip.IsEmpty) _hitClip = default;
        // A rectangular inner box leaves any rounded hit shape from an ancestor in place.
        if (!inner.IsRect) _hitClipShape = inner;
    }
    // Clip to the padding-box rounded rect, built in border-box-local
    // coordinates and applied under a translation to the border box.
    private void ClipRoundRectLocal(DrawingContext dc, ComputedStyle s, RenderBox b)
    {
        var border = b.Border;
        // The shape is built at the origin and placed by translation.
        var localOuter = BoxPainter.OuterShape(s, new Rect(0, 0, border.Width, border.Height));
        var borderWidths = BoxPainter.GetBorderWidths(s, _scale);
        var localInner = BoxPainter.InnerShape(in localOuter, in borderWidths);
        dc.Translate(border.X, border.Y);
        dc.ClipRoundRect(ref localInner, antiAlias: true);
        // The translation is undone, but the clip stays in effect until the caller restores.
        dc.Translate(-border.X, -border.Y);
    }
}
