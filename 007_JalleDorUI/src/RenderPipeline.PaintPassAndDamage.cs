using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Diagnostics;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Svg;
using JalleDor.Text;
using JalleDor.Scene;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    /// <summary>
    /// Picks the element an inside marker is drawn into, or null when it needs its own box. An
    /// in-flow, displayed ::before with text hosts it only when inline. An empty inline ::before
    /// falls through to the children. The first text node hosts it. Hidden and out-of-flow children
    /// are skipped. A child without a style ends the search. Otherwise the first remaining child
    /// hosts it only if it is a TextElement or span and not an InputElement.
    /// </summary>
    private static Element? InlineMarkerHost(Element e, GeneratedContentElement? before)
    {
        static bool OutOfFlow(ComputedStyle s) => s.Position is CssPosition.Absolute or CssPosition.Fixed;
        var bs = before?.Render?.Style;
        if (bs is not null && !OutOfFlow(bs) && bs.Display != CssDisplay.None)
        {
            if (before!.Text.Length > 0)
                return bs.Display == CssDisplay.Inline ? before : null;
            if (bs.Display != CssDisplay.Inline) return null;
        }
        var kids = e.Children;
        for (var k = 0; k < kids.Count; k++)
        {
            var ch = kids[k];
            if (ch.IsTextNode) return ch;
            var cs = ch.Render?.Style;
            if (cs is null) return null;
            if (cs.Display == CssDisplay.None || OutOfFlow(cs)) continue;
            return (ch is TextElement || string.Equals(ch.Tag, "span", StringComparison.Ordinal))
                && ch is not InputElement ? ch : null;
        }
        return null;
    }

    private void SyncMarkerChild(
        Element e, GeneratedContentElement? before, List<LayoutNode> desired)
    {
        var m = GetMarker(e);
        if (m is null) return;
        var host = m.Outside ? null : InlineMarkerHost(e, before);
        // On a host change, both the old and new host are marked dirty, so the old host drops the
        // marker and the new one picks it up.
        if (!ReferenceEquals(m.Host, host))
        {
            MarkHostDirty(m.Host);
            m.Host = host;
            MarkHostDirty(host);
        }
        // A hosted marker is painted inside its host, so its own box is hidden. Outside markers
        // are never added to desired because they are placed separately.
        if (host is not null) HideMarkerBox(m);
        else if (!m.Outside) AddGeneratedNode(m, desired);
    }
    private void HideMarkerBox(GeneratedContentElement m)
    {
        // Damage uses the box's current ink, so it must run before the geometry is cleared.
        if (m.Render is not RenderBox mg) return;
        if (mg.HasBox) { DamageBox(mg); InvalidateCache(mg); }
        mg.HasBox = false;
        mg.Geometry = default;
        mg.Paragraph = null;
    }
    private GeneratedContentElement? InlineMarkerFor(Element? owner, Element paragraph) =>
        owner is null ? null : GetMarker(owner) is { Outside: false } m
            && ReferenceEquals(m.Host, paragraph) ? m : null;

    /// <summary>Brings the marker of <paramref name="e"/> up to date. An inside marker
    /// without a host is synced like other generated content; an outside marker gets
    /// its own paragraph (re)built when it is missing, forced or dirty, and is queued
    /// for placement. Returns whether a text layout was actually built.</summary>
    private int SyncMarker(Element e, bool force)
    {
        var m = GetMarker(e);
        if (m is null) return 0;
        // An inside marker with a host is painted through the host paragraph, so nothing is built
        // for it here.
        if (!m.Outside) return m.Host is null ? SyncGenerated(m, force) : 0;
        var mg = m.Render;
        if (mg?.Style is null) return 0;
        mg.Kind = BoxKind.Paragraph;
        // Double-placement guard: no layout child of an outside marker.
        mg.Layout?.Parent?.RemoveChild(mg.Layout);
        var built = 0;
        if (mg.Paragraph is null || force || m.LayoutDirty || m.PaintDirty)
        {
            built = 1;
            bool empty;
            float emMax;
            // When forced, no previous layout is passed, so nothing is reused.
            var tl = BuildParagraph(mg, force ? null : mg.Paragraph?.Layout, out empty, out emMax);
            if (mg.Paragraph is null) mg.Paragraph = new TextParagraph(tl, empty);
            else { mg.Paragraph.Layout = tl; mg.Paragraph.IsEmpty = empty; }
            mg.Paragraph.MaxFontSize = emMax;
        }
        // The flags are cleared even when no rebuild was needed. Placement is deferred to
        // FixupMarkers.
        m.LayoutDirty = m.PaintDirty = false;
        QueueMarkerFixup(e);
        return built;
    }
    private void PlaceOutsideMarker(Element e, RenderBox box, bool scrollOnly)
    {
        // Cleared first so that every early return below leaves the flag false.
        box.MarkerStale = false;
        if (box.GetView(this).Marker is not { Outside: true } m) return;
        if (m.Render is not RenderBox mg || mg.Style is null) return;
        if (!box.HasBox || mg.Paragraph is not { } p)
        {
            // Not placeable (no line box): keep it off every later skip decision.
            if (mg.HasBox) HideMarkerBox(m);
            return;
        }
        // Widths are kept unrounded so offsets match the marker text's own
        // layout widths exactly; borders stay snapped.
        float advance = 0, height = 0, baseline = 0;
        if (!p.IsEmpty)
        {
            var tl = p.Layout;
            // An unbounded layout yields the intrinsic width. The second layout at that width plus
            // 0.01 keeps float rounding from wrapping the marker text.
            tl.Layout(float.PositiveInfinity);
            advance = tl.MaxIntrinsicWidth;
            tl.Layout(advance + 0.01f);
            height = tl.Height;
            baseline = tl.FirstBaseline;
            // The negated test also catches NaN. A negative, NaN or infinite baseline falls back
            // to 0.
            if (!(baseline >= 0) || float.IsInfinity(baseline)) baseline = 0;
        }
        bool rtl = box.Style?.Direction == CssDirection.Rtl;
        // The first line box defines the marker's baseline.
        float firstBaseline = box.Layout?.Baseline ?? float.NaN;
        // Without a usable first baseline, the marker is top-aligned with the content box.
        float y = float.IsNaN(firstBaseline) || float.IsInfinity(firstBaseline)
            ? box.ContentY : box.Border.Y + firstBaseline - baseline;
        // In LTR the marker ends at the border's left edge, e.g. Border.X 100 and advance 12 give
        // xl 88. In RTL it starts at the right edge.
        float xl = rtl ? box.Border.Right : box.Border.X - advance, yt = y;
        // Both edges are snapped separately, so the border width is the distance between snapped
        // edges rather than a snapped width.
        float sx0 = Snap(xl), sx1 = Snap(xl + advance);
        float sy0 = Snap(yt);
        var border = new Rect(sx0, sy0, sx1 - sx0, Snap(yt + height) - sy0);
        bool moved = scrollOnly && mg.HasBox;
        if (moved)
        {
            float dx = border.X - mg.Border.X, dy = border.Y - mg.Border.Y;
            // On a scroll-only move the existing ink is shifted by the same delta instead of being
            // recomputed. Empty ink is left alone.
            if ((dx != 0 || dy != 0) && (mg.Ink.Width > 0 || mg.Ink.Height > 0))
                mg.Ink = mg.Ink.Offset(dx, dy);
        }
        bool hadBox = mg.HasBox;
        mg.Border = border;
        mg.HasBox = true;
        mg.ContentX = border.X; mg.ContentY = border.Y;
        mg.ContentWidth = advance; mg.ContentHeight = height;
        m.BoundingRect = border;
        // Bookkeeping fingerprint built from the snapped border.
        var geom = new PaintGeometry(border.Width, border.Height,
            0, 0, advance, height, border.Width, border.Height, 0);
        if (!geom.Equals(mg.Geometry))
        {
            mg.Geometry = geom;
            if (scrollOnly) InvalidateCache(mg);
            else OnGeometryChanged(mg, true);
        }
        float offX = border.X - box.Border.X;
        float offY = border.Y - box.Border.Y;
        // A first placement always counts as an offset change.
        if (!hadBox || offX != mg.OffsetX || offY != mg.OffsetY)
        {
            // A marker always shares its owner's effective clip, so a noise
            // absorb has the same budget and bail-out as other unclipped
            // elements.
            bool noise = hadBox && ToleratesOffsetNoise(mg) && SameDeviceOffset(
                mg.OffsetX, mg.OffsetY, offX, offY, border.X, border.Y, box.Border.X, box.Border.Y);
            mg.OffsetX = offX; mg.OffsetY = offY;
            // An absorbed noise offset only notifies the owner. A non-scroll change re-lays out
            // the marker, and a scroll-only change just drops the owner's cache.
            if (noise) OnOffsetNoise(box);
            else if (!scrollOnly) OnGeometryChanged(mg, false);
            else InvalidateCache(box);
        }
    }

    private void PaintMarkerSymbol(TextLayout tl, Point origin, ComputedStyle style, byte symbol)
    {
        var dc = _dc;
        if (dc is null) return;
        float em = style.FontSize;
        // The symbol size is a third of the font size, but never below one device pixel. For
        // example, 16px text gives d = 5.28.
        float d = MathF.Max(1 / _scale, em * 0.33f);
        _symbolRects.Clear();
        tl.GetSelectionRects(new TextRange(0, 1), _symbolRects);
        // The symbol is centred on the first character's selection rect, or at d/2 when there is
        // none.
        float cx = _symbolRects.Count > 0 ? _symbolRects[0].X
            + _symbolRects[0].Width / 2 : d / 2;
        float cy = tl.FirstBaseline - em * GlyphOverhangEm;
        var r = new Rect(cx - d / 2, cy - d / 2, d, d);
        var color = style.ResolveColor(style.Color);
        dc.Save();
        dc.Translate(origin.X, origin.Y);
        switch (symbol)
        {
            case 1: dc.FillEllipse(r, color); break;
            case 2:
                float w = MathF.Max(1 / _scale, d / 5);
                // The ring is inset by half the stroke, so its outer edge stays inside r. The
                // stroke is d/5, at least one device pixel.
                var shape = new RoundRect(r.Inflate(-w / 2), (d - w) / 2);
                dc.StrokeRoundRect(ref shape, color, new Stroke(w));
                break;
            // Any symbol other than 1 or 2 is drawn as a filled square.
            default: dc.FillRect(r, color); break;
        }
        dc.Restore();
    }

    private void FixupMarkers()
    {
        if (_markerFixups.Count == 0) return;
        foreach (var e in _markerFixups)
            if (e.Render is RenderBox r && r.MarkerStale && e.IsAttached && ReferenceEquals(e.Root, _root)) PlaceOutsideMarker(e, r, scrollOnly: false);
            else if (e.Render is { } stale2) stale2.MarkerStale = false;
        _markerFixups.Clear();
    }

    /// <summary>How many recorded ops were rect-tested by the last hit test.</summary>
    internal int LastHitTestChecks { get; private set; }

    private List<HitMonotonicRun> RentHitRunScratch() =>
        _hitRunScratchPool.Count > 0 ? _hitRunScratchPool.Pop() : [];

    private void ReturnHitRunScratch(List<HitMonotonicRun> list)
    {
        list.Clear();
        _hitRunScratchPool.Push(list);
    }

    /// <summary>Store a box's hit cache for its display list, reusing the existing
    /// storage record when the box already has one.</summary>
    private static void SetHitCache(RenderBox b, DisplayList list,
        HitEntry[] entries, Rect startClip, RoundRect startClipShape, int nestedUnits,
        long layeringSerial)
    {
        if (b.HitCache is { } c) c.Set(list, entries, startClip, startClipShape, nestedUnits,
            layeringSerial);
        else b.HitCache = new UnitHitCache(list, entries, startClip, startClipShape,
            nestedUnits, layeringSerial);
    }

    /// <summary>
    /// A hit cache is only valid for the display list it was recorded against. After re-recording
    /// it is ignored.
    /// </summary>
    private static UnitHitCache? GetHitCache(RenderBox b) =>
        b.Cache is { } l && b.HitCache is { ForList: { } f } c
        && ReferenceEquals(f, l) ? c : null;

    /// <summary>Bounding rect of everything repainted since the previous completed paint, clipped
    /// to the viewport, or null when the pass repainted everything. Empty means a pass that
    /// damaged no pixels.</summary>
    public Rect? LastDamage => _lastDamage;
    /// <summary>Per-element damage rects of the last frame, each clipped to the viewport, or null
    /// when the frame damage is described by <see cref="LastDamage"/> alone: everything was
    /// repainted, a scroll shift was applied, or the rects don't exactly cover the damage.</summary>
    public IReadOnlyList<Rect>? LastDamageRects => _lastDamageRects;

    // ---- recording -------------------------------------------------------------
    /// <summary>The elements whose boxes were re-recorded during the last completed paint.</summary>
    public IReadOnlyList<Element> LastRecordedElements => _recordedElements;

    /// <summary>A cleared DrawingContext with room for <paramref name="initialCapacity"/>
    /// bytes of commands, reusing an idle one when available.</summary>
    private DrawingContext RentDrawingContext(int initialCapacity)
    {
        if (_dcPool.Count > 0)
        {
            var pooled = _dcPool.Pop();
            pooled.Reset(initialCapacity);
            return pooled;
        }
        return new DrawingContext(initialCapacity);
    }

    /// <summary>Return a DrawingContext to the idle pool, or dispose it when the pool is full.</summary>
    private void ReturnDrawingContext(DrawingContext dc, int initialCapacity = 0)
    {
        // Past MaxPooledDrawingContexts, returned contexts are disposed instead of kept.
        if (_dcPool.Count >= MaxPooledDrawingContexts)
        {
            dc.Dispose();
            return;
        }
        dc.Reset(0);
        _dcPool.Push(dc);
    }

    // ---- core paint ------------------------------------------------------------
    /// <summary>The paint proper. <paramref name="geometryChanged"/> means the last layout pass
    /// actually moved or resized something: only then is ink recomputed for every box rather than
    /// only for dirty subtrees.</summary>
    private void PaintPass(UIRoot root, bool geometryChanged)
    {
        var docRoot = root.RootElement;
        _layerTree = null; _layerStack.Clear();
        // A non-zero value suppresses layer frame pushes when no layer tree is built.
        _suppressLayerPush = _buildLayerTree ? 0 : 1;
        var dc = RentDrawingContext(MaxGeneratedText);
        _dc = dc;
        _hits.Clear();
        _next3DContextId = 0;
        _has3DHits = false;
        _hitMonotonicRanges.Clear();
        _hitRuns.Clear();
        _recordedElements.Clear();
        _hitClip = s_noClip; _hitClipShape = default; _hitSpace = null; _transformDepth = 0;
        _backdrops.Clear();
        _suppress = 0; _unitDepth = 0; _recordedUnits = _reusedUnits = 0;
        _clipScope = docRoot;
        _cull = new Rect(0, 0, MathF.Max(1, _viewport.Width), MathF.Max(1, _viewport.Height));
        if (_escapeDirty) ComputeClipEscapes(docRoot);
        // Without incremental painting every pass damages the whole frame.
        if (!_incremental || SuppressDamageTracking)
            _damageAll = true;
        // Order matters here: damage is collected from each dirty box's old ink before ComputeInk
        // replaces it, and after ComputeInk the same boxes add their new ink, so both the vacated
        // and the newly covered regions get repainted.
        InvalidatePaintDirtyCaches(docRoot);
        if (!_damageAll) CollectDamageBefore(docRoot);
        ApplyCompositeChanges();
        ComputeInk(docRoot, dirtyOnly: !geometryChanged);
        if (!_damageAll)
            foreach (var b in _damageBoxes)
                if (b.HasBox && b.Element.IsAttached) AddDamage(InkInRoot(b));
        // Draw root first, then non-root stacking contexts in DFS z-order.
        try
        {
            if (docRoot.Render is RenderBox rr && rr.Style is { } rootStyle && rr.HasBox)
            {
                if (_buildLayerTree)
                    PushLayerFrame(docRoot.UniqueId, LayerId.FromElementId(docRoot.UniqueId),
                        LayerFrameKind.Content, rr.Border, CompositorProps.Identity, null,
                        LayerReasons.PaintOrder, dc, dc.CommandByteLength, null,
                        BlendMode.Normal, default, false, false, default, null, -1, -1, false);
                // The root's background color fills the whole canvas, unless the root
                // is visible and paints its background with a blend mode itself.
                if (!(rootStyle.Visibility == CssVisibility.Visible
                    && rootStyle.Display != CssDisplay.Contents && rootStyle.Opacity > 0
                    && !rr.EffectsInvisible && BoxPainter.HasBackgroundBlendMode(rootStyle)))
                {
                    var rootBg = rootStyle.ResolveColor(rootStyle.BackgroundColor);
                    if (!rootBg.IsTransparent)
                        dc.FillRect(new Rect(0, 0, _viewport.Width, _viewport.Height), rootBg);
                }
                PaintStackingContext(rr, isRoot: true);
            }
        }
        finally
        {
            // An exception can leave frames open; drain them back to the root frame.
            while (_layerStack.Count > 1) PopLayerFrame(false);
            _dc = null;
            _clipScope = null;
            _hitSpace = null;
        }
        // Backdrops recapture the region they sample: expand repainted-box damage through them.
        if (!_damageAll) ExpandBackdropDamage();
        _frame = dc.Finish();
        // The root frame is still open after the drain in the finally block, and it becomes the
        // full layer.
        if (_layerStack.Count > 0)
        {
            var fullLayer = PopLayerFrame(false);
            MaterializeDrawingContextSlices(fullLayer, 0, dc, _frame);
            _layerTree = BuildLayerDescription(fullLayer);
        }
        ReturnDrawingContext(dc);
        _frameVersion++;
        if (_buildLayerTree) FinalizeSceneFrame(); else
        {
            _sceneFrame = null; _lastSceneDiff = null; _lastLayerTreeResult = null;
        }
        _forceRepaint = false;
        if (_damageAll)
        {
            _lastDamage = null;
            _lastDamageRects = null;
        }
        else
        {
            // Damage is clipped to the viewport; nothing outside it is ever blitted.
            var dr = _damage.Intersect(_cull);
            // Rect.Empty means nothing was damaged, whereas null means everything was repainted.
            _lastDamage = dr.Width > 0 && dr.Height > 0 ? dr : Rect.Empty;
            _lastDamageRects = DecomposeDamage(dr);
            TryApplyScrollShift();
            // A scroll shift moves pixels that no per-element rect describes, so only the bbox is
            // reported.
            if (LastScrollShift is not null) _lastDamageRects = null;
        }
        // Clear in any case so nothing leaks into the next pass.
        _damageAll = false; _damage = Rect.Empty; _damageBoxes.Clear();
        _damageRects.Clear(); _damageRectsCollapsed = false;
        // Advancing the serial lets every box be damaged again in the next frame.
        _paintSerial++;
        // Between paints: the image cache may release sources pinned during the frame.
        _root?.ImagesOrNull?.AfterPaint();
    }

    // ---- culling ---------------------------------------------------------------
    private bool Culled(RenderBox b) => !b.Ink.Intersects(_cull);

    // ---- ink (visual overflow) -------------------------------------------------
    // A box's ink is its own ink (border box, overhangs, glyph bounds) united with
    // the inks of its children, generated content and marker.
    private void ComputeInk(Element rootEl, bool dirtyOnly)
    {
        // Explicit post-order walk, not recursion, so deeply nested trees cannot
        // exhaust the stack.
        var stack = _inkStack;
        stack.Clear();
        stack.Push((rootEl, false));
        while (stack.Count > 0)
        {
            // Each box is visited twice. First it pushes its exit entry, then its children. The
            // children are popped first, so a box's exit step sees finished child inks.
            var (e, exiting) = stack.Pop();
            if (e.Render is not RenderBox box) continue;
            if (!exiting)
            {
                // Boxless and inline boxes get empty ink, and their subtrees are not walked.
                if (!box.HasBox || box.Kind == BoxKind.Inline)
                {
                    box.Ink = box.ContentInkLocal = default;
                    box.MonotonicChildAxis = 0;
                }
                else
                {
                    stack.Push((e, true));
                    if (box.Kind == BoxKind.Container)
                    {
                        var kids = BoxChildrenOf(e);
                        for (int k = 0; k < kids.Count; k++)
                        {
                            var c = kids[k];
                            // With dirtyOnly, clean children are not revisited and keep the ink
                            // from an earlier pass. Their parent still unites that stored ink on
                            // exit.
                            if (!dirtyOnly || ((c.DirtyFlags | c.DescendantDirtyFlags)
                                & (ElementDirtyFlags.Layout | ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay)) != 0)
                                stack.Push((c, false));
                        }
                        var (rbefore, raft) = GetGenerated(e);
                        if (rbefore is not null) stack.Push((rbefore, false));
                        if (raft is not null) stack.Push((raft, false));
                    }
                    if (_markers.Count > 0 && GetMarker(e) is { } mkr)
                        stack.Push((mkr, false)); // the marker's own ink
                }
            }
            else
            {
                Rect ink;
                if (box.Kind == BoxKind.Container)
                {
                    ink = UnionChildInk(e, box, OwnInk(box));
                }
                else
                {
                    box.MonotonicChildAxis = 0;
                    ink = OwnInk(box);
                }
                // A container already unites its marker's ink with its children's.
                if (_markers.Count > 0 && box.Kind != BoxKind.Container
                    && GetMarker(e)?.Render is { HasBox: true } mb)
                    ink = Union(ink, mb.Ink);
                FinishInk(box, ink);
            }
        }
    }

    private Rect UnionChildInk(Element e, RenderBox box, Rect ink)
    {
        // Besides uniting the inks, detect whether the children's inks advance
        // monotonically along one axis; the result is cached on the box.
        var kids = BoxChildrenOf(e);
        int n = kids.Count;
        var (before, after) = GetGenerated(e);
        var markerMg = _markers.Count > 0 ? GetMarker(e) : null;
        // Monotonic detection only runs with at least MinMonotonicChildren children, no inline
        // content, no ::before or ::after, and no marker except an inside one hosted in a
        // paragraph. Anything else could paint outside the child order being tracked.
        bool eligible = n >= MinMonotonicChildren
            && box.Flow is not { HasInlineContent: true } && before is null
            && after is null && (markerMg is null
            || (!markerMg.Outside && markerMg.Host is not null));
        bool rowX = eligible, rowY = eligible;
        // Bounds of the first child and of the latest child.
        float fxl = 0, fyt = 0, fxr = 0, fyb = 0;
        float lxl = 0, lyt = 0, lxr = 0, lyb = 0;
        for (int i = 0; i < n; i++)
        {
            var c = kids[i].Render;
            // A boxless child breaks the ordering on both axes.
            if (c is null || !c.HasBox) { rowX = rowY = false; continue; }
            var ci = c.Ink;
            ink = Union(ink, ci);
            if (!(rowX | rowY)) continue;
            var cs = c.Style;
            if (cs is null || c.Kind is not (BoxKind.Container or BoxKind.Paragraph or BoxKind.Replaced)
                || cs.Display is CssDisplay.Contents or CssDisplay.None
                || cs.Order != 0 || c.HasEffects || IsLayered(c) || !ci.IsFinite)
                rowX = rowY = false;
            else
            {
                float yt = ci.Top; float yb = ci.Bottom;
                float xl = ci.Left; float xr = ci.Right;
                if (i == 0) { fyt = lyt = yt; fyb = lyb = yb; fxl = lxl = xl; fxr = lxr = xr; }
                else
                {
                    if (rowY)
                    {
                        // Each child must neither start nor end before the previous one on that
                        // axis. Equal edges still count as monotonic.
                        if (yt >= lyt && yb >= lyb) { lyt = yt; lyb = yb; }
                        else rowY = false;
                    }
                    if (rowX)
                    {
                        if (xl >= lxl && xr >= lxr) { lxl = xl; lxr = xr; }
                        else rowX = false;
                    }
                }
            }
        }
        if (before is not null && before.Render?.HasBox is true) ink = Union(ink, before.Render.Ink);
        if (after is not null && after.Render?.HasBox is true) ink = Union(ink, after.Render.Ink);
        if (markerMg?.Render is { HasBox: true } markerRb) ink = Union(ink, markerRb.Ink);
        byte axis = 0;
        if (rowX | rowY)
        {
            // The span adds how far both edges moved from the first child to the last. For
            // example, a first child at y 0..20 and a last at 80..100 give spanV = 80 + 80 = 160.
            // Axis 1 is vertical, 2 horizontal, and 0 means none. Vertical wins ties.
            float spanV = rowY ? (lyt - fyt) + (lyb - fyb) : 0;
            float spanH = rowX ? (lxl - fxl) + (lxr - fxr) : 0;
            if (spanV > 0 && (!rowX || spanV >= spanH)) axis = 1;
            else if (spanH > 0) axis = 2;
        }
        box.MonotonicChildAxis = axis;
        return ink;
    }

    /// <summary>
    /// A rect only counts as empty, and is ignored, when both width and height are non-positive. A
    /// zero-width rect with height still extends the union.
    /// </summary>
    private static Rect Union(Rect a, Rect b)
    {
        if (a.Width <= 0 && a.Height <= 0) return b;
        if (b.Width <= 0 && b.Height <= 0) return a;
        return Rect.FromLTRB(MathF.Min(a.Left, b.Left), MathF.Min(a.Top, b.Top),
            MathF.Max(a.Right, b.Right), MathF.Max(a.Bottom, b.Bottom));
    }
    private static bool ContainsRect(Rect outer, Rect inner) =>
        inner.Left >= outer.Left && inner.Top >= outer.Top && inner.Right <= outer.Right && inner.Bottom <= outer.Bottom;

    /// <summary>The ink of a box <b>without</b> its children: its own border box,
    /// inflated by shadow, outline, border-image and collapsed-border overhang, plus
    /// its paragraph's glyph bounds and decoration / effect overhang.</summary>
    private Rect OwnInk(RenderBox b)
    {
        var ink = b.Border;
        var style = b.Kind == BoxKind.AnonymousText
            ? b.Element.Parent?.Render?.Style : b.Style;
        if (style is null) return ink;
        float overhang = 0;
        if (!style.BoxShadow.IsNone)
            foreach (var s in style.BoxShadow.Shadows)
                if (!s.Inset && !style.ResolveColor(s.Color).IsTransparent)
                    overhang = MathF.Max(overhang, MathF.Abs(s.OffsetX) + MathF.Abs(s.OffsetY) + s.Blur + MathF.Max(0, s.Spread));
        if (style.OutlineStyle is not (CssLineStyle.None or CssLineStyle.Hidden))
            overhang = MathF.Max(overhang, MathF.Abs(style.OutlineOffset.Resolve(0)) + style.OutlineWidth);
        // A border image may reach beyond the border box.
        if (BoxPainter.HasBorderImage(style))
            overhang = MathF.Max(overhang, BoxPainter.BorderImageReach(style, _scale));
        // A collapsing-border table cell's painting area reaches
        // half the strongest straddling border beyond the border box.
        if (_tableLayout && b.Kind == BoxKind.Container) overhang = MathF.Max(overhang, CollapsedBorderReach(b));
        // A NaN, negative or infinite reach saturates.
        if (!(overhang >= 0) || float.IsInfinity(overhang))
            overhang = 1e6f;
        if (overhang > 0) ink = ink.Inflate(overhang + 1); // conservative for anti-aliasing
        if (b.Paragraph is TextParagraph tp && !tp.IsEmpty)
        {
            var tl = tp.Layout;
            // Laid out at the content width plus 0.01, so rounding cannot cause a wrap. Text still
            // wider than the box widens the ink on both sides.
            tl.Layout(b.ContentWidth + 0.01f);
            float widthOver = MathF.Max(0, tl.Width - b.ContentWidth);
            float em = tp.MaxFontSize;
            var minLineH = float.PositiveInfinity;
            { int n = tl.LineCount; for (int i = 0; i < n; i++) minLineH = MathF.Min(minLineH, tl.GetLine(i).Height); }
            if (float.IsInfinity(minLineH)) minLineH = 0;
            // Atomic inline content may make a line shorter than the style's line height, so the
            // smaller value is used.
            if (tp.Atomics is not null) minLineH = MathF.Min(minLineH, LineHeightOf(style));
            float vOver = MathF.Max(0, (GlyphExtentEm * em - minLineH) / 2);
            float sideOver = GlyphOverhangEm * em;
            if (!(vOver < 1e6f)) vOver = 1e6f;
            if (!(sideOver < 1e6f)) sideOver = 1e6f;
            ink = Union(ink, new Rect(b.ContentX - widthOver - sideOver - 1f,
                b.ContentY - vOver - 1f,
                b.ContentWidth + 2 * (widthOver + sideOver) + 2,
                MathF.Max(tl.Height, b.ContentHeight) + 2 * vOver + 2));
            if (tp.Decorations is not null) ink = Union(ink, InlineDecorationInk(b, tp));
            if (tp.Effects is { HasFilter: true }) ink = Union(ink, InlineEffectsInk(b, tp));
        }
        return ink;
    }

    private static float LineHeightOf(ComputedStyle s) => s.LineHeight.Kind switch
    {
        LineHeightKind.Number => s.LineHeight.Value * s.FontSize,
        LineHeightKind.Length => s.LineHeight.Value,
        _ => 1.2f * s.FontSize,
    };

    private void AddDamage(Rect r)
    {
        if (r.Width <= 0 || r.Height <= 0) return;
        _damage = Union(_damage, r);
        AddDamageRect(r);
    }

    private void AddDamageRect(Rect r)
    {
        if (_damageRectsCollapsed) return;
        int n = _damageRects.Count;
        if (n == 0) { _damageRects.Add(r); return; }
        // Any overlap merges into one rect.
        for (int i = 0; i < n; i++)
            if (_damageRects[i].Intersects(r))
            {
                _damageRects[i] = _damageRects[i].Union(r);
                // The enlarged rect may now reach other members.
                MergeIntersectingDamageRects();
                return;
            }
        // Merge into the cheapest union when it wastes no more than half the
        // new rect's area; otherwise keep isolated damage alone.
        int best = 0; float waste = DamageMergeWaste(_damageRects[0], r);
        for (int i = 1; i < n; i++)
        {
            float w = DamageMergeWaste(_damageRects[i], r);
            if (w < waste) { waste = w; best = i; }
        }
        // Example: a new 10x10 rect (area 100) merges only when the cheapest union wastes 50 or
        // fewer pixels.
        if (waste <= r.Width * r.Height / 2f)
        {
            _damageRects[best] = _damageRects[best].Union(r);
            MergeIntersectingDamageRects();
            return;
        }
        // Four or more isolated rects give up per-rect tracking for the frame. Only the bounding
        // damage remains, and DecomposeDamage returns null.
        if (n >= 4)
        {
            _damageRectsCollapsed = true;
            _damageRects.Clear();
            return;
        }
        _damageRects.Add(r);
    }

    private static float DamageMergeWaste(Rect a, Rect b)
    {
        var u = a.Union(b);
        return u.Width * u.Height - a.Width * a.Height - b.Width * b.Height;
    }

    private void MergeIntersectingDamageRects()
    {
        for (int i = 0; i < _damageRects.Count; i++)
        for (int j = i + 1; j < _damageRects.Count; j++)
            if (_damageRects[i].Intersects(_damageRects[j]))
            {
                _damageRects[i] = _damageRects[i].Union(_damageRects[j]);
                _damageRects.RemoveAt(j);
                // Setting i to -1 and breaking makes the outer loop restart at 0 after every
                // merge, because a grown rect can reach earlier members.
                j = _damageRects.Count; i = -1; break; // restart the scan
            }
    }

    /// <summary>The final damage split into the individual rects it was accumulated
    /// from, each clipped to the viewport; null when those rects don't exactly cover
    /// the clipped damage bbox, or when there is at most a single rect.</summary>
    private Rect[]? DecomposeDamage(Rect bbox)
    {
        if (_damageRectsCollapsed || _damageRects.Count <= 1) return null;
        // Backdrops add damage no per-element rect describes.
        if (_backdrops.Count != 0) return null;
        if (bbox.Width <= 0 || bbox.Height <= 0) return null;
        var parts = new Rect[_damageRects.Count];
        int k = 0;
        var cover = Rect.Empty;
        for (int i = 0; i < _damageRects.Count; i++)
        {
            var p = _damageRects[i].Intersect(_cull);
            if (p.Width <= 0 || p.Height <= 0) continue;
            parts[k++] = p;
            cover = Union(cover, p);
        }
        // The parts are only reported when, clipped to the viewport, they exactly rebuild the
        // bbox. Otherwise a consumer could skip damaged pixels.
        if (k <= 1 || cover != bbox) return null;
        if (k != parts.Length) Array.Resize(ref parts, k);
        return parts;
    }

    private void DamageBox(RenderBox b)
    {
        if (_damageAll) return;
        // The serial advances once per paint, so a box is added to the damage at most once per
        // frame.
        if (b.DamageSerial == _paintSerial) return;        // already damaged this frame
        b.DamageSerial = _paintSerial;
        AddDamage(InkInRoot(b));
        _damageBoxes.Add(b);
    }

    /// <summary>Walk the old element tree before mutating paint caches to gather damage rects.</summary>
    private void CollectDamageBefore(Element rootEl)
    {
        // A Paint/Overlay-flagged root routes damage to whole-page paint via _damageAll.
        if ((rootEl.DirtyFlags & (ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay)) != 0) { _damageAll = true; return; }
        var stack = _layoutStack; stack.Clear(); // empty at entry; drained at exit
        stack.Push(rootEl);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            if (e.Render is not RenderBox b) continue;
            bool subtreeDirty = ((e.DirtyFlags | e.DescendantDirtyFlags)
                & (ElementDirtyFlags.Layout | ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay)) != 0;
            bool damaged = (e.DirtyFlags & (ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay)) != 0
                || ((b.Kind is BoxKind.Paragraph or BoxKind.Replaced) && subtreeDirty)
                || (_tableLayout && b.Style is { Display: CssDisplay.TableCell, EmptyCells: CssEmptyCells.Hide }
                    && subtreeDirty);
            // The root is never damaged as a whole here. A flagged root already switched to full
            // damage above.
            if (damaged && !ReferenceEquals(e, rootEl))
            {
                DamageBox(b);
                // Inline boxes and boxes with empty ink carry no ink of their own, so their
                // descendants must be damaged one by one.
                if (_inlineFormatting && (b.Kind == BoxKind.Inline || (b.Ink.Width <= 0 && b.Ink.Height <= 0)))
                    DamageInlineDescendants(e);
            }
            else
            {
                // Not damaged as a whole (or the root): descend into dirty children.
                var kidsSD = BoxChildrenOf(e);
                for (int i = 0; i < kidsSD.Count; i++)
                    if (((kidsSD[i].DirtyFlags | kidsSD[i].DescendantDirtyFlags)
                        & (ElementDirtyFlags.Layout | ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay)) != 0)
                        stack.Push(kidsSD[i]);
            }
        }
    }

}
