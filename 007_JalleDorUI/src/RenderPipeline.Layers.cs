/*
 * Turns the flat drawing-command stream recorded into DrawingContexts into a tree of
 * LayerDescription objects. As elements open layers, frames are pushed on _layerStack, and each
 * frame collects items in paint order: raw byte slices of a context, nested frames or prebuilt
 * descriptions. A frame has at most one open segment, marked by SegmentStartByte; pushing a child
 * closes the parent's segment, and popping reopens it at the context's current length. Once a
 * context is finished into a DisplayList, MaterializeDrawingContextSlices turns its slices into
 * lists, and BuildLayerDescription then converts frames recursively. Frames and child lists are
 * pooled and reset for reuse.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Layout;
using ScrollAxes = JalleDor.Layout.ScrollAxes;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;
using JalleDor.Scene;
using JalleDor.Text;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Diagnostics;

namespace JalleDor.UI;

/// <summary>
/// Builds the semantic layer tree from recorded drawing commands and nested layer frames.
/// </summary>
public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    /// <summary>Last produced scene frame.</summary>
    public SceneFrame SceneFrame => _sceneFrame;
    /// <summary>Scene diff report for the last produced scene.</summary>
    public SceneDiffResult LastSceneDiff => _lastSceneDiff;
    /// <summary>Presentation-layer reconciliation report for the last produced scene.</summary>
    public LayerTreeResult LastLayerTreeResult => _lastLayerTreeResult;

    /// <summary>Number of scroll layers and layers with a positive id in the last layer tree.</summary>
    public int LayerDescriptionCount
    {
        get
        {
            // With no layer tree the count is zero; otherwise the whole tree is walked
            // recursively.
            int count = 0;
            if (_layerTree != null)
                CountLayers(_layerTree, ref count);
            return count;
        }
    }

    private static void CountLayers(LayerDescription layer, ref int count)
    {
        // Synthetic ids are negated and so never positive, which means generated run and wrapper
        // layers are not counted unless they are scroll layers.
        if (layer is ScrollLayerDescription || layer.Id.Value > 0)
            count++;
        IReadOnlyList<LayerDescription> children = layer.Children;
        for (int i = 0; i < children.Count; i++)
            CountLayers(children[i], ref count);
    }

    /// <summary>
    /// Null when no frame is open; PauseLayerSegment and ResumeLayerSegment accept this null.
    /// </summary>
    private LayerFrame CurrentLayer => _layerStack.Count > 0 ? _layerStack.Peek() : null;

    private LayerFrame RentLayerFrame()
    {
        return _layerFramePool.Count > 0 ? _layerFramePool.Pop() : new LayerFrame();
    }

    private void ReturnLayerFrame(LayerFrame frame)
    {
        // Only fields that PushLayerFrame might not overwrite from optional arguments are reset,
        // so a rented frame never carries items, clips, filter or prefix state from its earlier
        // use.
        frame.Items.Clear();
        frame.WrapperClips.Clear();
        frame.Filter = null;
        frame.PrefixDc = null;
        frame.PrefixList = null;
        frame.ActiveDc = null;
        frame.RunIndex = 0;
        frame.PrefixStartByte = -1;
        frame.PrefixEndByte = -1;
        frame.SegmentStartByte = -1;
        frame.IsClipWrapper = false;
        // Frames past MaxPooledLayerFrames are not pooled and are left to the garbage collector.
        if (_layerFramePool.Count < MaxPooledLayerFrames)
            _layerFramePool.Push(frame);
    }

    private List<LayerDescription> RentLayerChildren()
    {
        return _layerChildrenPool.Count > 0 ? _layerChildrenPool.Pop() : new List<LayerDescription>();
    }

    private void ReturnLayerChildren(List<LayerDescription> list)
    {
        // Cleared before pooling so the next renter always starts with an empty list.
        list.Clear();
        _layerChildrenPool.Push(list);
    }

    private LayerFrame PushLayerFrame(
        long elementId,
        LayerId id,
        LayerFrameKind kind,
        Rect bounds,
        CompositorProps props,
        RoundRect? clip,
        LayerReasons reasons,
        DrawingContext dc,
        int startByte,
        Filter filter = null,
        BlendMode blendMode = default,
        Size contentSize = default,
        bool attachToParent = true,
        bool isLocalUnit = false,
        Point unitOrigin = default,
        DrawingContext prefixDc = null,
        int prefixStartByte = -1,
        int prefixEndByte = -1,
        bool isClipWrapper = false)
    {
        // The rented frame is filled from the arguments, attached to the current top frame if
        // requested, and becomes the new top of the stack.
        LayerFrame frame = RentLayerFrame();
        frame.ElementId = elementId;
        frame.Id = id;
        frame.Kind = kind;
        frame.Bounds = bounds;
        frame.Props = props;
        frame.Clip = clip;
        frame.Reasons = reasons;
        frame.Filter = filter;
        frame.BlendMode = blendMode;
        frame.ContentSize = contentSize;
        frame.PrefixDc = prefixDc;
        frame.PrefixStartByte = prefixStartByte;
        frame.PrefixEndByte = prefixEndByte;
        frame.PrefixList = null;
        frame.IsClipWrapper = isClipWrapper;
        frame.RunIndex = 0;
        frame.ActiveDc = dc;
        // A segment opens only when a context is given; -1 marks that no segment is open.
        frame.SegmentStartByte = dc is not null ? startByte : -1;
        frame.IsLocalUnit = isLocalUnit;
        frame.UnitOrigin = unitOrigin;

        // Flushing the parent first closes its raw segment at the current byte length, so commands
        // drawn before the child stay ahead of it in parent.Items. A frame pushed with
        // attachToParent false is not linked to any parent.
        if (attachToParent && _layerStack.Count > 0)
        {
            LayerFrame parent = _layerStack.Peek();
            FlushLayerSegment(parent);
            parent.Items.Add(frame);
        }

        _layerStack.Push(frame);
        return frame;
    }

    private LayerFrame PopLayerFrame(bool resumeParent = true)
    {
        LayerFrame frame = _layerStack.Pop();
        // Closes the popped frame's own open segment so its last commands become an item before
        // the frame is handed back.
        FlushLayerSegment(frame);
        // The parent reopens at the current byte length, so bytes written while the child was on
        // top are not captured again in the parent's next slice.
        if (resumeParent && _layerStack.Count > 0)
        {
            LayerFrame parent = _layerStack.Peek();
            DrawingContext parentDc = parent.ActiveDc;
            if (parentDc is not null)
                parent.SegmentStartByte = parentDc.CommandByteLength;
        }
        return frame;
    }

    private static void FlushLayerSegment(LayerFrame frame)
    {
        DrawingContext dc = frame.ActiveDc;
        // A frame without a context or without an open segment has nothing to flush.
        if (dc is null || frame.SegmentStartByte < 0)
            return;

        int endByte = dc.CommandByteLength;
        // Segments with no new bytes are dropped; for example, start 120 and end 120 adds no item.
        if (endByte > frame.SegmentStartByte)
            frame.Items.Add(new RawSliceItem(dc, frame.SegmentStartByte, endByte, frame.IsLocalUnit, frame.UnitOrigin));
        // The segment stays closed until ResumeLayerSegment or a child's PopLayerFrame opens a new
        // one.
        frame.SegmentStartByte = -1;
    }

    private static void PauseLayerSegment(LayerFrame frame)
    {
        if (frame == null)
            return;
        FlushLayerSegment(frame);
    }

    private static void ResumeLayerSegment(LayerFrame frame, DrawingContext dc, bool isLocalUnit = false, Point unitOrigin = default)
    {
        if (frame == null)
            return;
        frame.ActiveDc = dc;
        frame.IsLocalUnit = isLocalUnit;
        frame.UnitOrigin = unitOrigin;
        // The new segment starts at the current length, so bytes already in the context are not
        // included.
        frame.SegmentStartByte = dc is not null ? dc.CommandByteLength : -1;
    }

    private void AppendRawSliceToCurrentLayer(DrawingContext dc, int startByte, int endByte)
    {
        // Empty or inverted ranges, and calls made while no frame is open, add nothing.
        if (endByte <= startByte || _layerStack.Count == 0)
            return;
        LayerFrame frame = _layerStack.Peek();
        frame.Items.Add(new RawSliceItem(dc, startByte, endByte, frame.IsLocalUnit, frame.UnitOrigin));
    }

    private void MaterializeDrawingContextSlices(LayerFrame frame, int itemStartIndex, DrawingContext dc, DisplayList list)
    {
        // The prefix is cut only if it was recorded into this same context and its range has
        // started and is non-empty.
        if (ReferenceEquals(frame.PrefixDc, dc) && frame.PrefixEndByte > frame.PrefixStartByte && frame.PrefixStartByte >= 0)
        {
            DisplayList prefix = DisplayListSlicing.Slice(list, frame.PrefixStartByte, frame.PrefixEndByte, null);
            // Clip wrapper frames turn their prefix into clip shapes instead of keeping it as
            // drawable content.
            if (frame.IsClipWrapper)
                ExtractClipsFromSlice(prefix, frame.WrapperClips);
            else
                frame.PrefixList = prefix;
            // Clearing PrefixDc stops the prefix from being sliced again if this method runs again
            // for the same context.
            frame.PrefixDc = null;
        }

        List<LayerItem> items = frame.Items;
        // itemStartIndex lets the caller skip items it has already handled; nested frames are
        // always scanned from their first item.
        for (int i = itemStartIndex; i < items.Count; i++)
        {
            LayerItem item = items[i];
            if (item.TryGetValue(out LayerFrame child))
            {
                MaterializeDrawingContextSlices(child, 0, dc, list);
                continue;
            }

            // Slices from other contexts are left raw for a later call made with their own
            // context.
            if (!item.TryGetValue(out RawSliceItem slice) || !ReferenceEquals(slice.Dc, dc))
                continue;

            // Neighbouring slices from the same context with the same unit mode and origin are
            // merged. For example, items [slice 0–40, slice 40–90, child, slice 100–120] become
            // [merged list, child, list].
            int end = i + 1;
            while (end < items.Count
                && items[end].TryGetValue(out RawSliceItem next)
                && ReferenceEquals(next.Dc, dc)
                && next.IsLocalUnit == slice.IsLocalUnit
                && next.UnitOrigin.Equals(slice.UnitOrigin))
            {
                end++;
            }

            DisplayList sliced = end == i + 1
                ? DisplayListSlicing.Slice(list, slice.StartByte, slice.EndByte, null)
                : SliceMergedIntervals(list, items, i, end);
            // The first slice of the run is replaced by the list and the rest are removed, so the
            // loop continues from the item after the run.
            items[i] = sliced;
            if (end > i + 1)
                items.RemoveRange(i + 1, end - i - 1);
        }
    }

    private static DisplayList SliceMergedIntervals(DisplayList list, List<LayerItem> items, int startIndex, int endIndex)
    {
        int count = endIndex - startIndex;
        // Up to 16 intervals use stack memory; larger runs use a heap array.
        Span<CommandInterval> intervals = count <= 16
            ? stackalloc CommandInterval[count]
            : new CommandInterval[count];
        for (int i = 0; i < count; i++)
        {
            // The caller passes a range that holds only RawSliceItems, so every lookup here
            // succeeds.
            items[startIndex + i].TryGetValue(out RawSliceItem slice);
            intervals[i] = new CommandInterval(slice.StartByte, slice.EndByte);
        }
        return DisplayListSlicing.Slice(list, intervals, null);
    }

    /// <summary>
    /// The outer finally always returns the frame to the pool, so the frame must not be used after
    /// this call; each nested frame is returned by its own recursive call.
    /// </summary>
    private LayerDescription BuildLayerDescription(LayerFrame frame)
    {
        try
        {
            // The first pass only classifies items; the counts decide below whether a single leaf
            // layer is enough.
            bool hasChildLayers = false;
            int contentCount = 0;
            DisplayList singleContent = null;
            for (int i = 0; i < frame.Items.Count; i++)
            {
                LayerItem item = frame.Items[i];
                if (item.TryGetValue(out LayerFrame _) || item.TryGetValue(out LayerDescription _))
                {
                    hasChildLayers = true;
                }
                else if (item.TryGetValue(out DisplayList content) && !content.IsEmpty)
                {
                    contentCount++;
                    singleContent = content;
                }
            }

            DisplayList prefix = frame.PrefixList;

            // A clip wrapper nests all of its content inside a chain of clip layers, with one
            // layer per extracted clip.
            if (frame.IsClipWrapper && frame.WrapperClips.Count > 0)
            {
                List<LayerDescription> children = RentLayerChildren();
                try
                {
                    for (int i = 0; i < frame.Items.Count; i++)
                    {
                        LayerItem item = frame.Items[i];
                        if (item.TryGetValue(out DisplayList content))
                        {
                            if (!content.IsEmpty)
                            {
                                // Each non-empty run becomes a child with identity props and no
                                // clip; its id uses kind 1 and the next RunIndex value.
                                children.Add(LayerDescription.CreateContent(
                                    SyntheticId(frame.ElementId, 1, ++frame.RunIndex),
                                    frame.Bounds, content, CompositorProps.Identity, null, LayerReasons.None, null));
                            }
                        }
                        else if (item.TryGetValue(out LayerFrame child))
                        {
                            children.Add(BuildLayerDescription(child));
                        }
                        else if (item.TryGetValue(out LayerDescription description))
                        {
                            children.Add(description);
                        }
                    }

                    LayerDescription wrapped = null;
                    // The chain is built from the innermost clip outward. For example, with clips
                    // [A, B, C], C wraps the items under id kind 5 index 2, then B wraps C, and A
                    // wraps B under frame.Id.
                    for (int i = frame.WrapperClips.Count - 1; i >= 0; i--)
                    {
                        RoundRect clip = frame.WrapperClips[i];
                        LayerId id = i == 0 ? frame.Id : SyntheticId(frame.ElementId, 5, i);
                        // Rectangular clips need no reason; rounded clips are flagged RoundedClip.
                        LayerReasons reasons = clip.IsRect ? LayerReasons.None : LayerReasons.RoundedClip;
                        wrapped = LayerDescription.CreateContent(id, frame.Bounds, null, CompositorProps.Identity, clip, reasons, children);
                        // The children list is reused, and after each level it holds only the
                        // wrapper just built.
                        if (i > 0)
                        {
                            children.Clear();
                            children.Add(wrapped);
                        }
                    }
                    return wrapped;
                }
                finally
                {
                    ReturnLayerChildren(children);
                }
            }

            // A content frame with no child layers and no non-empty run becomes a single leaf that
            // holds only its prefix, or the empty list.
            if (frame.Kind == LayerFrameKind.Content && !hasChildLayers && contentCount == 0)
            {
                return LayerDescription.CreateContent(frame.Id, frame.Bounds, prefix ?? DisplayList.Empty,
                    frame.Props, frame.Clip, frame.Reasons, null);
            }

            // With exactly one run and no prefix, that run becomes the layer's own content, so no
            // synthetic child is made. When there is a prefix, control falls through and the run
            // becomes a child.
            if (frame.Kind == LayerFrameKind.Content && !hasChildLayers && contentCount == 1 && prefix is null)
            {
                return LayerDescription.CreateContent(frame.Id, frame.Bounds, singleContent ?? DisplayList.Empty,
                    frame.Props, frame.Clip, frame.Reasons, null);
            }

            List<LayerDescription> layers = RentLayerChildren();
            try
            {
                for (int i = 0; i < frame.Items.Count; i++)
                {
                    LayerItem item = frame.Items[i];
                    if (item.TryGetValue(out DisplayList content))
                    {
                        if (!content.IsEmpty)
                        {
                            // Empty runs are skipped and use no RunIndex value, so the numbering
                            // of runs stays dense.
                            layers.Add(LayerDescription.CreateContent(
                                SyntheticId(frame.ElementId, 1, ++frame.RunIndex),
                                frame.Bounds, content, CompositorProps.Identity, null, LayerReasons.None, null));
                        }
                    }
                    else if (item.TryGetValue(out LayerFrame child))
                    {
                        layers.Add(BuildLayerDescription(child));
                    }
                    else if (item.TryGetValue(out LayerDescription description))
                    {
                        layers.Add(description);
                    }
                }

                // Scroll and Effect layers do not use the prefix; only the default content kind
                // keeps it as its own content.
                switch (frame.Kind)
                {
                    case LayerFrameKind.Scroll:
                        return LayerDescription.CreateScroll(frame.Id, frame.Bounds, frame.ContentSize,
                            frame.Props, frame.Clip, frame.Reasons, layers, null);
                    case LayerFrameKind.Effect:
                        return LayerDescription.CreateEffect(frame.Id, frame.Bounds, frame.Props, frame.Clip,
                            frame.Reasons, layers, frame.Filter, frame.BlendMode, null);
                    default:
                        return LayerDescription.CreateContent(frame.Id, frame.Bounds, prefix, frame.Props,
                            frame.Clip, frame.Reasons, layers);
                }
            }
            finally
            {
                ReturnLayerChildren(layers);
            }
        }
        finally
        {
            ReturnLayerFrame(frame);
        }
    }

    private static bool HasChildLayerItems(List<LayerItem> items, int startIndex)
    {
        // Returns true as soon as any item from startIndex on is a nested frame or a built
        // description; plain content and raw slices do not count.
        for (int i = startIndex; i < items.Count; i++)
        {
            LayerItem item = items[i];
            if (item.TryGetValue(out LayerFrame _) || item.TryGetValue(out LayerDescription _))
                return true;
        }
        return false;
    }

    private LayerItemSnapshot[] SnapshotUnitItems(LayerFrame frame, int startIndex)
    {
        // The shared scratch list is cleared before and after each use, so it holds no entries
        // between calls.
        List<LayerItemSnapshot> snapshots = _snapshotScratch;
        snapshots.Clear();
        try
        {
            for (int i = startIndex; i < frame.Items.Count; i++)
            {
                LayerItem item = frame.Items[i];
                if (item.TryGetValue(out DisplayList content))
                {
                    if (!content.IsEmpty)
                        snapshots.Add(new LayerItemSnapshot(content));
                }
                else if (item.TryGetValue(out LayerFrame child))
                {
                    // A child frame is built in place, and the item is replaced because
                    // BuildLayerDescription has already returned the frame to the pool.
                    LayerDescription built = BuildLayerDescription(child);
                    frame.Items[i] = built;
                    snapshots.Add(new LayerItemSnapshot(built));
                }
                else if (item.TryGetValue(out LayerDescription description))
                {
                    snapshots.Add(new LayerItemSnapshot(description));
                }
            }
            // An empty snapshot shares the single empty array rather than allocating a new one.
            return snapshots.Count == 0 ? Array.Empty<LayerItemSnapshot>() : snapshots.ToArray();
        }
        finally
        {
            snapshots.Clear();
        }
    }

    private void ReplayUnitLayerCache(LayerFrame target, UnitLayerCache cache, RenderBox b)
    {
        // A shift applies only when the box caches against a local origin; it is the move from the
        // cached origin to the current border origin. For example, a cached origin of (10,20) with
        // the border now at (15,20) gives dx 5 and dy 0.
        float dx = b.CacheLocalOrigin ? b.Border.X - cache.Origin.X : 0f;
        float dy = b.CacheLocalOrigin ? b.Border.Y - cache.Origin.Y : 0f;
        bool shifted = dx != 0f || dy != 0f;

        for (int i = 0; i < cache.Items.Length; i++)
        {
            object value = cache.Items[i].Value;
            if (value is DisplayList content)
            {
                if (shifted)
                {
                    // Shifted content is redrawn through a translate into a rented context, which
                    // is returned with the same argument it was rented with.
                    DrawingContext dc = RentDrawingContext(64);
                    dc.Translate(dx, dy);
                    dc.DrawDisplayList(content);
                    content = dc.Finish();
                    ReturnDrawingContext(dc, 64);
                }
                target.Items.Add(content);
            }
            else if (value is LayerDescription layer)
            {
                // Cached layer descriptions are rebuilt recursively at the new position rather
                // than changed in place.
                if (shifted)
                    layer = OffsetLayerDescription(layer, dx, dy);
                target.Items.Add(layer);
            }
        }
    }

    private LayerDescription OffsetLayerDescription(LayerDescription layer, float dx, float dy)
    {
        // Bounds, clip rectangles and backdrop shapes move by the offset, while corner radii stay
        // the same.
        Rect bounds = layer.Bounds.Offset(dx, dy);
        RoundRect? clip = layer.Clip is RoundRect shape
            ? new RoundRect(shape.Rect.Offset(dx, dy), shape.TopLeft, shape.TopRight, shape.BottomRight, shape.BottomLeft)
            : null;

        CompositorProps props = layer.Props;
        if (!props.Transform.IsIdentity)
        {
            // The transform is wrapped as translate(−d) · T · translate(d). With System.Numerics
            // row vectors, a point is moved back, transformed, then moved forward, so the
            // transform pivots about the shifted point.
            Matrix3x2 transform = Matrix3x2.CreateTranslation(-dx, -dy) * props.Transform * Matrix3x2.CreateTranslation(dx, dy);
            props = props.WithTransform(transform);
        }

        List<LayerDescription> children = null;
        if (layer.Children.Count > 0)
        {
            children = RentLayerChildren();
            for (int i = 0; i < layer.Children.Count; i++)
                children.Add(OffsetLayerDescription(layer.Children[i], dx, dy));
        }

        try
        {
            // The switch covers five layer kinds. Any other subtype raises the language's
            // switch-expression exception.
            return layer switch
            {
                ContentLayerDescription content => LayerDescription.CreateContent(
                    content.Id, bounds, OffsetDisplayList(content.Content, dx, dy), props, clip, content.Reasons, children),
                ScrollLayerDescription scroll => LayerDescription.CreateScroll(
                    scroll.Id, bounds, scroll.ContentSize, props, clip, scroll.Reasons, children, scroll.SnapPoints),
                EffectLayerDescription effect => LayerDescription.CreateEffect(
                    effect.Id, bounds, props, clip, effect.Reasons, children, effect.Filter, effect.BlendMode, effect.Mask),
                BackdropLayerDescription backdrop => LayerDescription.CreateBackdrop(
                    backdrop.Id, bounds,
                    new RoundRect(backdrop.Shape.Rect.Offset(dx, dy), backdrop.Shape.TopLeft, backdrop.Shape.TopRight,
                        backdrop.Shape.BottomRight, backdrop.Shape.BottomLeft),
                    backdrop.Filter, props, clip, backdrop.Reasons, children),
                SurfaceLayerDescription surface => LayerDescription.CreateSurface(
                    surface.Id, bounds, surface.Surface,
                    surface.Fallback is not null ? OffsetDisplayList(surface.Fallback, dx, dy) : null,
                    props, clip, surface.Reasons, children),
            };
        }
        finally
        {
            // The rented children list is returned only after the factory call has used it.
            if (children != null)
                ReturnLayerChildren(children);
        }
    }

    private DisplayList OffsetDisplayList(DisplayList list, float dx, float dy)
    {
        // Empty lists are returned as they are, without renting a context.
        if (list.IsEmpty)
            return list;

        DrawingContext dc = RentDrawingContext(64);
        dc.Translate(dx, dy);
        dc.DrawDisplayList(list);
        DisplayList result = dc.Finish();
        ReturnDrawingContext(dc, 64);
        return result;
    }

    private static LayerReasons ComputeContextReasons(RenderBox b, bool isRoot)
    {
        // The root is marked only as Root, whatever its style says.
        if (isRoot)
            return LayerReasons.Root;

        ComputedStyle style = b.Style;
        LayerReasons reasons = LayerReasons.None;
        if (style.Opacity < 1f)
            reasons |= LayerReasons.Opacity;
        if (b.Filter != null)
            reasons |= LayerReasons.Filter;
        if (b.BackdropFilter != null)
            reasons |= LayerReasons.BackdropFilter;
        if (!style.MaskImage.IsNone)
            reasons |= LayerReasons.Mask;
        if (WillChangeCreatesContext(style.WillChange))
            reasons |= LayerReasons.WillChange;

        // Fixed and sticky are exclusive because Position holds a single value.
        if (style.Position == CssPosition.Fixed)
            reasons |= LayerReasons.FixedPosition;
        else if (style.Position == CssPosition.Sticky)
            reasons |= LayerReasons.StickyPosition;

        return reasons;
    }

    private static bool CreatesClipLayer(Element e, RenderBox b)
    {
        ComputedStyle style = b.Style;
        // Boxes with no style, anonymous text, inline boxes and display: contents never get a clip
        // layer, nor do boxes whose overflow does not clip.
        if (style is null || b.Kind == BoxKind.AnonymousText || b.Kind == BoxKind.Inline)
            return false;
        if (style.Display == CssDisplay.Contents || !ClipsOverflow(style))
            return false;
        // A box that scrolls on any axis is excluded, so only overflow clipping without scrolling
        // creates a clip layer.
        return ScrollAxes(e) == 0;
    }

    private RoundRect PaddingBox(Element e, float shiftX, float shiftY)
    {
        RenderBox box = e.Render;
        ComputedStyle style = box.Style;
        // The border's outer shape comes from the style and the border rectangle, and the border
        // widths at _scale are taken off it to give the padding shape.
        RoundRect outer = BoxPainter.OuterShape(style, box.Border);
        BoxPainter.BorderWidths widths = BoxPainter.GetBorderWidths(style, _scale);
        RoundRect inner = BoxPainter.InnerShape(in outer, in widths);
        if (shiftX == 0f && shiftY == 0f)
            return inner;
        // Only the rectangle moves; the inner corner radii are kept.
        return new RoundRect(inner.Rect.Offset(shiftX, shiftY), inner.TopLeft, inner.TopRight, inner.BottomRight, inner.BottomLeft);
    }

    private static void ExtractClipsFromSlice(DisplayList slice, List<RoundRect> output)
    {
        // Translate offsets add up across the slice, so later clips come out in the slice's
        // starting coordinates. Every other operation is skipped and has no effect on the offset.
        float offsetX = 0f;
        float offsetY = 0f;
        DisplayListReader reader = slice.GetReader();
        while (reader.MoveNext())
        {
            switch (reader.Op)
            {
                case DrawOp.Translate:
                    TranslateCmd translate = reader.Read<TranslateCmd>();
                    offsetX += translate.Dx;
                    offsetY += translate.Dy;
                    break;
                case DrawOp.ClipRect:
                    ClipRectCmd clipRect = reader.Read<ClipRectCmd>();
                    // Plain clip rectangles are stored as rounded rectangles with zero radius.
                    output.Add(new RoundRect(clipRect.Rect.Offset(offsetX, offsetY), 0f));
                    break;
                case DrawOp.ClipRoundRect:
                    RoundRect shape = reader.Read<ClipRoundRectCmd>().Shape;
                    output.Add(new RoundRect(shape.Rect.Offset(offsetX, offsetY), shape.TopLeft, shape.TopRight, shape.BottomRight, shape.BottomLeft));
                    break;
            }
        }
    }

    private static LayerId SyntheticId(long elementId, int kind, int index)
    {
        // Layout of the value: the low 38 bits of elementId shifted up by 24, a 4-bit kind at bit
        // 20, and a 20-bit index, all negated. For example, element 3, kind 1, index 2 gives
        // −51380226.
        return new LayerId(-(((elementId & 0x3FFFFFFFFFL) << 24) | ((long)(kind & 0xF) << 20) | (long)(index & 0xFFFFF)));
    }

    private static float ClampOpacity(float value)
    {
        // NaN counts as fully opaque; every other value is clamped to the range 0 to 1.
        if (float.IsNaN(value))
            return 1f;
        if (value <= 0f)
            return 0f;
        if (value >= 1f)
            return 1f;
        return value;
    }
}
