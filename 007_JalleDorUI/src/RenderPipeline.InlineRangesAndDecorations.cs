/*
 * Finishes each inline paragraph segment. EndSegment closes still-open inline groups and ranges,
 * then turns the segment's ParagraphBuilder into an anonymous text box with its own LayoutNode and
 * TextParagraph. UpdateRanges and UpdateDecorations store range and decoration rows only when they
 * differ from the stored ones. Boxes whose inline bounds need a refresh are queued in
 * _inlineBoundsPending, guarded by InlineBoundsStale, and FlushInlineBounds later writes element
 * BoundingRects; for ranges split across segments, SetSplitBounds takes the union of the pieces.
 * Hit-test helpers map a point to the deepest hit-testable inline element, DecorationGeometry
 * memoizes per-line paint rects for inline box decorations, and scratch collections are shared
 * fields, so calls using the same one must not overlap.
 */
using System;
using System.Collections.Generic;
using JalleDor.Css;
using JalleDor.Css.Values;
using JalleDor.Layout;
using JalleDor.Scene;
using JalleDor.Text;

namespace JalleDor.UI
{
    public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
    {
        /// <summary>
        /// Closes the segment under construction and publishes it, and does nothing when no segment
        /// is open. _seg is cleared before any other work, so a second call returns at once.
        /// </summary>
        private void EndSegment()
        {
            ParagraphBuilder seg = _seg;
            if (seg is null) return;
            _seg = null;

            var open = _open;

            // End open inline groups innermost-first, then close every range
            // still open as split across the segment boundary.
            for (int i = open.Count - 1; i >= 1; i--)
            {
                // Index 0 is never visited by either loop; entries from 1 up are closed at
                // seg.Length, the segment's current end.
                OpenInline o = open[i];
                if (o.Group >= 0)
                {
                    // The updated entry is stored back with Group set to -1, so the same group is
                    // not ended again.
                    EndInlineGroup(o.Group, seg.Length);
                    o.Group = -1;
                    open[i] = o;
                }
            }
            for (int i = 1; i < open.Count; i++)
            {
                OpenInline o = open[i];
                if (o.Range >= 0)
                {
                    InlineRange range = _segRanges[o.Range];
                    // The range ends at the segment end with its split flag set, so
                    // SetInlineRangeBounds leaves its bounds to SetSplitBounds. An open decoration
                    // is marked as continuing past the end, and _flowHadSplit records that the
                    // flow now holds a split range.
                    _segRanges[o.Range] = range.WithEnd(seg.Length, true);
                    o.Range = -1;
                    if (o.Deco >= 0) OpenInlineBoxEnd(seg, o.Deco);
                    o.Deco = -1;
                    _flowHadSplit = true;
                    open[i] = o;
                }
            }

            AnonymousBlockElement anon = _segAnon;
            _segAnon = null;

            if (!_segContent)
            {
                // Nothing painted: release the node so no empty anonymous line
                // adds height.
                _flowBoxes.RemoveAt(_segSlot);
                // The anonymous-block counter steps back together with removing its slot from
                // _flowBoxes, keeping the two in step. Range elements get an empty BoundingRect
                // because no paragraph holds their ranges.
                _flowAnonIndex--;
                // The marker host is forgotten because the anonymous block meant to carry the
                // marker has left the flow.
                if (ReferenceEquals(_flowMarkerHost, anon)) _flowMarkerHost = null;
                for (int i = 0; i < _segRanges.Count; i++)
                    _segRanges[i].Element.BoundingRect = default;
                return;
            }

            // From here on the segment has content: the anonymous block takes the flow container's
            // root and the flow's style, and its layout node is created on first use.
            RenderBox pb = RenderBox.Get(anon);
            anon._root = _flowContainer._root;
            pb.Kind = BoxKind.AnonymousText;
            pb.Style = _flowStyle;

            bool nodeNew = pb.Layout is null;
            LayoutNode node = pb.Layout ?? (pb.Layout = new LayoutNode { Owner = pb });
            List<RenderBox> atomics = _segAtomics;
            List<LayoutNode> atomicNodes = _segAtomicNodes;
            atomicNodes.Clear();
            // Each atomic inline's layout node becomes a child of this node. If its nearest
            // ancestor owned by a RenderBox is some other node, it is being moved, so the geometry
            // is flagged stale.
            for (int i = 0; i < atomics.Count; i++)
            {
                LayoutNode n = atomics[i].Layout;
                LayoutNode p = n.Parent;
                while (p is not null && p.Owner is not RenderBox) p = p.Parent;
                if (p is not null && !ReferenceEquals(p, node)) _geometryStale = true;
                atomicNodes.Add(n);
            }
            if (_tableLayout && atomicNodes.Count > 0) FixupTableChildren(anon, atomicNodes);
            // ApplyDesiredChildren empties atomicNodes after use, so the list is ready again for
            // the next segment.
            ApplyDesiredChildren(node, atomicNodes);

            // With no atomics the plain anonymous text style is used; with atomics the
            // inline-content style is picked by the flow's direction.
            LayoutStyle desiredStyle = atomics.Count == 0 ? LayoutMapper.AnonymousText
                : _flowStyle.Direction == CssDirection.Rtl ? LayoutMapper.InlineContentRtl : LayoutMapper.InlineContent;
            if (node.Style != desiredStyle) node.Style = desiredStyle;

            // The paragraph is rebuilt only when styles changed, the node is new, or the stored
            // atomics or key elements differ. The keys are updated before the early return so the
            // next comparison sees the current ones.
            bool restyled = _segDirty || _flowDirty;
            bool storeChanged = pb.Paragraph is null || !SameAtomics(pb.Paragraph.Atomics, atomics)
                || !ReferenceEquals(anon.KeyBlock, _segKeyBlock) || !ReferenceEquals(anon.KeyFirst, _segKeyFirst);
            anon.KeyBlock = _segKeyBlock;
            anon.KeyFirst = _segKeyFirst;
            if (!(restyled || nodeNew || storeChanged)) return;

            _flowParagraphs++;
            // Unless _flowForce is set, the previous plain layout is handed to Build as a hint.
            // The reused flag reports whether Build kept it, and any new layout counts as a layout
            // change.
            TextLayout? hint = _flowForce ? null : pb.Paragraph?.PlainLayout;
            bool reused = false;
            TextLayout layout = seg.Build(hint, out reused);
            bool layoutChange = !reused;

            TextParagraph? para = pb.Paragraph;
            // A paragraph is created on the first build; an existing one is flagged non-empty
            // again.
            if (para is null) pb.Paragraph = para = new TextParagraph(layout, false);
            else para.IsEmpty = false;

            RenderBox[]? boxes = null;
            PlaceholderSize[]? sizes = null;
            // A marker image is taken only when this anonymous block is the flow's marker host. A
            // marker image slot that differs from the hint's also counts as a layout change.
            MarkerImageUse? mUse = ReferenceEquals(_flowMarkerHost, anon) ? _flowMarker?.ImageUse : null;
            if (mUse is not null && !layoutChange && !SameMarkerImageSlot(hint, mUse)) layoutChange = true;
            if (atomics.Count > 0)
            {
                boxes = atomics.ToArray();
                // Placeholder sizes put the marker image first, when present, followed by each
                // atomic box in order. For example, a marker and two atomics give three sizes,
                // with the atomics at indexes 1 and 2.
                int offset = mUse is not null ? 1 : 0;
                sizes = new PlaceholderSize[offset + boxes.Length];
                if (offset > 0) sizes[0] = MarkerImageSize(mUse!);
                for (int i = 0; i < boxes.Length; i++) sizes[offset + i] = boxes[i].AtomicSize;
                // A change in placeholder alignment or baseline shift between the hint and the new
                // layout also counts as a layout change.
                if (!layoutChange && !SamePlaceholders(hint, layout)) layoutChange = true;
            }
            para.SetLayout(layout, boxes, sizes);
            para.Box = pb;
            // _reflowed is given as the paragraph's ReflowSink, and OnParagraphsReflowed later
            // walks that list. The measure is reassigned only when it differs.
            para.ReflowSink = _reflowed;
            if (!ReferenceEquals(node.Measure, para)) node.Measure = para;
            para.MaxFontSize = _maxFontSize;
            // A true result from UpdateFirstLine forces a layout change. A first-line style is
            // then applied at the content width, or at 0 when the box has no geometry yet.
            if (UpdateFirstLine(para)) layoutChange = true;
            if (para.FirstLine is not null)
                para.ApplyFirstLine(pb.HasBox ? pb.ContentWidth : 0f);

            // Ranges and decorations are stored before the layout node is marked dirty. Paint is
            // invalidated whenever the paragraph was rebuilt.
            UpdateRanges(pb, layoutChange);
            if (layoutChange) node.MarkDirty();
            anon.MarkDirtyQuiet(ElementDirtyFlags.Paint);
        }

        /// <summary>
        /// A null array counts as empty, and atomics must match by reference and in the same order.
        /// </summary>
        private static bool SameAtomics(RenderBox?[]? arr, List<RenderBox> boxes)
        {
            int n = arr is null ? 0 : arr.Length;
            if (n != boxes.Count) return false;
            for (int i = 0; i < n; i++)
                if (!ReferenceEquals(arr![i], boxes[i])) return false;
            return true;
        }

        /// <summary>
        /// Compares placeholders index by index on alignment and baseline shift only, after the
        /// counts match.
        /// </summary>
        private static bool SamePlaceholders(TextLayout a, TextLayout b)
        {
            if (a.PlaceholderCount != b.PlaceholderCount) return false;
            for (int i = 0; i < a.PlaceholderCount; i++)
            {
                PlaceholderStyle x = a.GetPlaceholderStyle(i), y = b.GetPlaceholderStyle(i);
                if (x.Alignment != y.Alignment || !x.BaselineShift.Equals(y.BaselineShift)) return false;
            }
            return true;
        }

        /// <summary>Store the segment's ranges on the paragraph only when a row
        /// changed, and queue a bounds refresh when one is needed.</summary>
        private void UpdateRanges(RenderBox b, bool layoutChange)
        {
            TextParagraph p = b.Paragraph;
            InlineRange[]? stored = p.Ranges;
            bool same;
            // With no segment ranges, a stored array is dropped to null. Otherwise entries are
            // compared field by field, and on any difference the whole list is copied into a new
            // array.
            if (_segRanges.Count == 0)
            {
                same = stored is null || stored.Length == 0;
                if (!same) p.Ranges = null;
            }
            else
            {
                same = stored is not null && stored.Length == _segRanges.Count;
                for (int i = 0; same && i < stored!.Length; i++)
                {
                    InlineRange a = stored[i], c = _segRanges[i];
                    same = ReferenceEquals(a.Element, c.Element) && a.Start == c.Start
                        && a.End == c.End && a.Depth == c.Depth && a.Split == c.Split && a.Deco == c.Deco;
                }
                if (!same) p.Ranges = _segRanges.ToArray();
            }
            // A decoration change also counts as a difference, so it can trigger a bounds refresh
            // as well.
            if (UpdateDecorations(b)) same = false;
            UpdateEffects(b);

            // For example, unchanged rows with a new layout queue a refresh only if ranges exist,
            // while changed rows queue one even when the paragraph now has no ranges.
            bool boundsNeeded = (p.Ranges is { Length: > 0 }) || !same;
            if (boundsNeeded && (layoutChange || !same))
            {
                // InlineBoundsStale keeps a box from being added to the pending list twice.
                if (!b.InlineBoundsStale)
                {
                    b.InlineBoundsStale = true;
                    _inlineBoundsPending.Add(b);
                }
            }
        }

        /// <summary>
        /// Drains both queues. Boxes whose stale flag is still set get their range bounds
        /// recomputed if they have a box and are attached; otherwise only the flag is cleared.
        /// Split flows are refreshed only while they are still their container's current flow and
        /// attached, and their pending flag is cleared either way.
        /// </summary>
        private void FlushInlineBounds()
        {
            List<RenderBox> pending = _inlineBoundsPending;
            if (pending.Count == 0 && _splitPending.Count == 0) return;
            for (int i = 0; i < pending.Count; i++)
            {
                RenderBox b = pending[i];
                // A box whose flag was cleared after it was queued is skipped.
                if (!b.InlineBoundsStale) continue;
                if (b.HasBox && b.Element.IsAttached) SetInlineRangeBounds(b);
                else b.InlineBoundsStale = false;
            }
            pending.Clear();
            List<InlineFlow> flows = _splitPending;
            for (int i = 0; i < flows.Count; i++)
            {
                InlineFlow f = flows[i];
                if (f.SplitPending && ReferenceEquals(f.Container.Render?.Flow, f) && f.Container.IsAttached)
                    SetSplitBounds(f);
                f.SplitPending = false;
            }
            flows.Clear();
        }

        /// <summary>
        /// Generated content counts as segment content only when its text has content under the
        /// flow's white-space rule. A dirty element marks the segment dirty so EndSegment rebuilds
        /// the paragraph.
        /// </summary>
        private void NoteGeneratedContent(GeneratedContentElement g)
        {
            if (!_segContent && HasContent(g.Text)) _segContent = true;
            if (g.LayoutDirty || g.PaintDirty) _segDirty = true;
        }

        /// <summary>
        /// Under normal and nowrap, spaces, tabs and line breaks all collapse; under pre-line only
        /// spaces and tabs collapse; any other white-space value makes all non-empty text content.
        /// For example, a space followed by a newline is no content under normal but is content
        /// under pre-line.
        /// </summary>
        private bool HasContent(string text)
        {
            if (text.Length == 0) return false;
            CssWhiteSpace w = _flowStyle.WhiteSpace;
            bool collapsing = w is CssWhiteSpace.Normal or CssWhiteSpace.Nowrap;
            if (!collapsing && w != CssWhiteSpace.PreLine) return true;
            // Collapsible white space alone is no content; a preserved
            // segment break is.
            foreach (char ch in text)
                switch (ch)
                {
                    case '\t': case ' ': break;
                    case '\n' or '\f' or '\r': if (collapsing) break; return true;
                    default: return true; // U+00A0 included: non-collapsible
                }
            return false;
        }

        /// <summary>
        /// Damage and cache invalidation happen only for a box that still had geometry; geometry
        /// and ink are reset either way.
        /// </summary>
        private void DropBox(RenderBox b)
        {
            if (b.HasBox) { DamageBox(b); InvalidateCache(b); }
            b.HasBox = false;
            b.Geometry = default; b.ContentInkLocal = b.Ink = default;
        }

        /// <summary>
        /// Keys are cleared so EndSegment's key comparison does not match stale ones. The layout
        /// node leaves its parent, and the paragraph's inline effects are released before the
        /// paragraph is dropped.
        /// </summary>
        private void DropAnonymous(AnonymousBlockElement anon)
        {
            anon.KeyBlock = anon.KeyFirst = null;
            if (anon.Render is { } rb)
            {
                DropBox(rb);
                rb.Layout?.Parent?.RemoveChild(rb.Layout);
                // Detach the child nodes too.
                rb.Layout?.ClearChildren();
                ReleaseInlineEffects(rb.Paragraph);
                rb.Paragraph = null;
            }
            anon._root = null;
        }

        /// <summary>
        /// Drops every anonymous block of the box's flow, then forgets the flow. A box without a
        /// flow is left as it is.
        /// </summary>
        private void DropFlow(RenderBox box)
        {
            InlineFlow? flow = box.Flow;
            if (flow is null) return;
            foreach (AnonymousBlockElement a in flow.Anonymous) DropAnonymous(a);
            box.Flow = null;
        }

        /// <summary>Union of the ink boxes of the non-inline boxes under
        /// <paramref name="top"/>, descending through inline and box-less elements.</summary>
        private Rect InlineSubtreeInk(Element top)
        {
            // Uses _hideStack, shared with DetachAnonymousBlocks, so the two walks must not
            // overlap. Descent stops at each boxed non-inline element, whose ink stands for its
            // whole subtree, and text nodes are never pushed.
            Stack<Element> stack = _hideStack;
            stack.Clear();
            stack.Push(top);
            Rect u = default;
            while (stack.Count > 0)
            {
                Element e = stack.Pop();
                RenderBox? b = e.Render;
                if (b is not null && b.HasBox && b.Kind != BoxKind.Inline) u = Union(u, b.Ink);
                else foreach (Element c in e.Children) if (!c.IsTextNode) stack.Push(c);
            }
            return u;
        }

        /// <summary>Detach every anonymous block under <paramref name="top"/> from
        /// the shared root, release its inline effects and forget its inline
        /// filter atomics.</summary>
        private void DetachAnonymousBlocks(Element top)
        {
            // Unlike InlineSubtreeInk, this walks all non-text descendants, including those that
            // have boxes.
            Stack<Element> stack = _hideStack;
            stack.Clear();
            stack.Push(top);
            while (stack.Count > 0)
            {
                Element e = stack.Pop();
                if (e.Render?.Flow is { } flow)
                    foreach (AnonymousBlockElement a in flow.Anonymous) { a._root = null; ReleaseInlineEffects(a.Render?.Paragraph); }
                if (_inlineFilterAtomics.Count > 0 && e.Render is { } rb)
                    _inlineFilterAtomics.Remove(rb);
                foreach (Element c in e.Children) if (!c.IsTextNode) stack.Push(c);
            }
        }

        /// <summary>
        /// Children are replaced only when the count or the order by reference differs, and each
        /// new child is first removed from its previous parent. The desired list is always cleared,
        /// so callers pass a scratch list.
        /// </summary>
        private static void ApplyDesiredChildren(LayoutNode node, List<LayoutNode> desired)
        {
            bool same = node.ChildCount == desired.Count;
            for (int i = 0; same && i < desired.Count; i++)
                if (!ReferenceEquals(node.GetChild(i), desired[i])) same = false;
            if (!same)
            {
                node.ClearChildren();
                foreach (LayoutNode c in desired) { c.Parent?.RemoveChild(c); node.AddChild(c); }
            }
            desired.Clear();
        }

        private void SetInlineRangeBounds(RenderBox b)
        {
            // The stale flag is cleared first, so even an early return counts as refreshed.
            b.InlineBoundsStale = false;
            TextParagraph? para = b.Paragraph;
            InlineRange[]? ranges;
            if (para is null || para.IsEmpty || (ranges = para.Ranges) is null || ranges.Length == 0) return;
            // The layout is run at the content width plus a small slack before rects are read.
            // Non-split ranges get their rect here; split ones are left for SetSplitBounds.
            para.Layout.Layout(b.ContentWidth + 0.01f);
            Point o = ContentOrigin(b);
            float ox = o.X, oy = o.Y;
            bool hadSplit = false;
            for (int i = 0; i < ranges.Length; i++)
            {
                InlineRange r = ranges[i];
                if (r.Split) { hadSplit = true; continue; }
                r.Element.BoundingRect = InlineRangeRect(b, para, in r, ox, oy);
            }
            // A split range's bounds are the union over the flow's fragments.
            if (hadSplit && b.Element is AnonymousBlockElement && b.Element.Parent is { Render.Flow: { } flow })
                SetSplitBounds(flow);
        }

        private void SetSplitBounds(InlineFlow flow)
        {
            // Each split element's rect is the union of its rects in every fragment that has a
            // box, collected in _splitBounds as scratch.
            flow.SplitPending = false;
            Dictionary<Element, Rect> u = _splitBounds;
            u.Clear();
            foreach (AnonymousBlockElement a in flow.Anonymous)
            {
                RenderBox? pb = a.Render;
                if (pb is null || !pb.HasBox) continue;
                TextParagraph? p = pb.Paragraph;
                if (p is null || p.IsEmpty || p.Ranges is not { } rs) continue;
                bool laid = false;
                foreach (InlineRange r in rs)
                {
                    if (!r.Split) continue;
                    // Each paragraph is laid out at most once, and only if it holds a split range.
                    if (!laid) { p.Layout.Layout(pb.ContentWidth + 0.01f); laid = true; }
                    Rect rect = InlineRangeRect(pb, p, in r, pb.Border.X + pb.Geometry.ContentX, pb.Border.Y + pb.Geometry.ContentY);
                    u[r.Element] = u.TryGetValue(r.Element, out Rect prev) ? Union(prev, rect) : rect;
                }
            }
            // Clear stale split views the previous pass set but this one
            // no longer produced.
            List<Element>? previous = flow.SplitElements;
            if (previous is not null)
            {
                // An element from the last pass loses its rect only if it is still an inline under
                // this flow's container and no range of the flow holds it. Rects set by other
                // flows or by non-split ranges therefore stay.
                foreach (Element el in previous)
                    if (!u.ContainsKey(el) && el.Render is { Kind: BoxKind.Inline }
                        && ReferenceEquals(InlineRootOf(el), flow.Container) && !InAnyRange(flow, el))
                        el.BoundingRect = default;
                previous.Clear();
            }
            // Elements produced now are recorded in SplitElements for the next pass's cleanup.
            foreach (KeyValuePair<Element, Rect> kv in u)
            {
                kv.Key.BoundingRect = kv.Value;
                (flow.SplitElements ??= []).Add(kv.Key);
            }
            u.Clear();
        }

        private static Element? InlineRootOf(Element e)
        {
            // Returns the nearest ancestor not rendered as an inline box, or null past the top.
            Element? p = e.Parent;
            while (p is not null && p.Render is { Kind: BoxKind.Inline }) p = p.Parent;
            return p;
        }

        private static bool InAnyRange(InlineFlow flow, Element e)
        {
            // Checks every range of every anonymous block in the flow by reference, split or not.
            foreach (AnonymousBlockElement a in flow.Anonymous)
                if (a.Render?.Paragraph?.Ranges is { } rs)
                    foreach (InlineRange r in rs) if (ReferenceEquals(r.Element, e)) return true;
            return false;
        }

        /// <summary>Union bounds of a character range's selection rects, or the
        /// caret rect for an empty range, translated by the given origin.</summary>
        private Rect RangeBounds(TextLayout tl, int start, int end, float ox, float oy)
        {
            // Rects come from the layout in its own space and are shifted by (ox, oy) at the end.
            // For example, an empty range at offset 5 gives a zero-width rect at the caret for
            // position 5.
            List<Rect> rects = _rangeRects;
            rects.Clear();
            if (end > start)
                tl.GetSelectionRects(new TextRange(start, end), rects);
            if (rects.Count == 0)
            {
                Rect c = tl.GetCaretRect(new TextPosition(start));
                return new Rect(ox + c.X, oy + c.Y, 0f, c.Height);
            }
            Rect u = rects[0];
            for (int i = 1; i < rects.Count; i++)
                u = Rect.FromLTRB(Math.Min(u.Left, rects[i].Left), Math.Min(u.Top, rects[i].Top),
                                  Math.Max(u.Right, rects[i].Right), Math.Max(u.Bottom, rects[i].Bottom));
            rects.Clear();
            return new Rect(ox + u.X, oy + u.Y, u.Width, u.Height);
        }

        private static void AdjustForInlineContent(LayoutNode node, ref Rect snapped, ref float x, ref float y)
        {
            // Finds the nearest ancestor layout node owned by a RenderBox. When that box belongs
            // to an anonymous block, the snapped rect is shifted by the block's snapped border box
            // and x, y by its position; otherwise nothing changes.
            LayoutNode? a = node.Parent;
            while (a is not null && a.Owner is not RenderBox) a = a.Parent;
            if (a?.Owner is not RenderBox { Element: AnonymousBlockElement }) return;
            Rect p = a.SnappedBorderBox;
            snapped = new Rect(snapped.X + p.X, snapped.Y + p.Y, snapped.Width, snapped.Height);
            x += a.X;
            y += a.Y;
        }

        private void OnParagraphsReflowed()
        {
            // Walks _reflowed, the list each paragraph gets as ReflowSink in EndSegment. Each
            // still-attached owner that has a paragraph is repainted and queued once for a bounds
            // refresh, and the list is emptied at the end.
            foreach (RenderBox pb in _reflowed)
            {
                // Skip owners that were detached or lost their paragraph since.
                if (!pb.Element.IsAttached || pb.Paragraph is null) continue;
                pb.Element.MarkDirtyQuiet(ElementDirtyFlags.Paint);
                if (!pb.InlineBoundsStale)
                {
                    pb.InlineBoundsStale = true;
                    _inlineBoundsPending.Add(pb);
                }
            }
            _reflowed.Clear();
        }

        private Element? RefineInlineHit(in HitEntry h, Point p)
        {
            // The point is first mapped into the hit's space. A paragraph box is searched
            // directly, while a box with an inline flow tries the anonymous block whose border
            // holds the point, then any block with inline box geometry, for points outside every
            // fragment's border. The leaf is returned whenever nothing better is found.
            Element leaf = h.Element;
            RenderBox? b = leaf.Render;
            if (b is null) return leaf;
            Point local = p;
            // Gate on the hit's space before any text hit-test.
            if (h.Space is { } space && !PassesSpaces(space, p, out local)) return leaf;
            if (b.Kind == BoxKind.Paragraph)
                return InlineElementAt(b, leaf, local) ?? leaf;
            InlineFlow? flow = b.Flow;
            if (flow is null) return leaf;
            foreach (AnonymousBlockElement a in flow.Anonymous)
            {
                RenderBox? ab = a.Render;
                if (ab is not null && ab.HasBox && ab.Border.Contains(local))
                    return InlineElementAt(ab, leaf, local) ?? leaf;
            }
            foreach (AnonymousBlockElement a in flow.Anonymous)
            {
                RenderBox? ab = a.Render;
                if (ab is not null && ab.HasBox && HasInlineBoxGeometry(ab.Paragraph))
                {
                    Element? e = InlineElementAt(ab, leaf, local);
                    if (e is not null) return e;
                }
            }
            return leaf;
        }

        private Element? InlineElementAt(RenderBox pb, Element root, Point local)
        {
            TextParagraph? para = pb.Paragraph;
            InlineRange[]? ranges;
            if (para is null || para.IsEmpty || (ranges = para.Ranges) is null || ranges.Length == 0) return null;
            TextLayout tl = para.Layout;
            tl.Layout(pb.ContentWidth + 0.01f);
            // The point is moved into content space by subtracting the border origin and the
            // content offset.
            var p = new Point(local.X - (pb.Border.X + pb.Geometry.ContentX), local.Y - (pb.Border.Y + pb.Geometry.ContentY));
            int ch = CharacterAt(tl, p);
            Element? best = null;
            int bestDepth = 0;
            if (ch >= 0)
                for (int i = 0; i < ranges.Length; i++)
                {
                    InlineRange r = ranges[i];
                    // The deepest non-text element whose range holds the character wins.
                    if (r.Element.IsTextNode || r.Depth <= bestDepth || ch < r.Start || ch >= r.End) continue;
                    // Only a strictly greater depth replaces the current best, so among equal
                    // depths the first range in array order stays.
                    best = r.Element; bestDepth = r.Depth;
                }
            // Probe the inline box fragments as well.
            if (InlineBoxAt(pb, para, p, ref bestDepth) is { } boxed)
                best = boxed;
            if (best is null) return null;

            // Walk up to the nearest element below the root that takes part
            // in hit testing.
            for (Element? x = best; x is not null && !ReferenceEquals(x, root); x = x.Parent)
            {
                ComputedStyle? cs = x.Render?.Style;
                // An element with pointer-events none, or one that is not visible, passes the hit
                // to its parent. Reaching the root yields null, and the callers then fall back to
                // the leaf.
                if (cs is not null && cs.PointerEvents != CssPointerEvents.None && cs.Visibility == CssVisibility.Visible) return x;
            }
            return null;
        }

        private int CharacterAt(TextLayout tl, Point pt)
        {
            // Returns the start of the grapheme under the point, or -1 for empty text or a point
            // inside no grapheme.
            int n = tl.Text.Length;
            if (n == 0) return -1;
            TextPosition guess = tl.HitTest(pt);
            List<Rect> rects = _rangeRects;
            // The caret offset from HitTest can lie after the character under the point, so the
            // grapheme at that offset and the one before it are both tested against their
            // selection rects. Rect edges are inclusive on the left and top only.
            for (int k = 0; k < 2; k++)
            {
                int c = guess.Offset - k;
                if (c < 0 || c >= n) continue;
                TextRange g = tl.GetGraphemeAt(c);
                rects.Clear();
                tl.GetSelectionRects(g, rects);
                foreach (Rect r in rects)
                    if (pt.X >= r.Left && pt.X < r.Right && pt.Y >= r.Top && pt.Y < r.Bottom)
                    { rects.Clear(); return g.Start; }
            }
            rects.Clear();
            return -1;
        }

        internal Element? InlineParagraphHost(Element inline, Point position)
        {
            // Climbs past inline boxes to the block that holds the run. If the element itself is
            // not an inline box there is no run, and null is returned.
            Element? p = inline;
            while (p is { Render.Kind: BoxKind.Inline }) p = p.Parent;
            if (p is null || ReferenceEquals(p, inline)) return null; // atomic inline: no run
            InlineFlow? flow = p.Render?.Flow;
            if (flow is null) return p;
            // Anonymous-block wrappers fragment; pick the fragment nearest to
            // the position among those carrying this inline.
            AnonymousBlockElement? best = null;
            float bestDist = float.PositiveInfinity;
            // Uses the squared distance from the position to each carrying fragment's border box,
            // zero inside it. Ties keep the earlier fragment, and with no carrying fragment the
            // block itself is returned.
            foreach (AnonymousBlockElement a in flow.Anonymous)
            {
                RenderBox? ab = a.Render;
                if (ab is null || !ab.HasBox) continue;
                // Only a fragment carrying this inline's text can host it.
                if (ab.Paragraph?.Ranges is not { } rs) continue;
                bool member = false;
                foreach (InlineRange r in rs) if (ReferenceEquals(r.Element, inline)) { member = true; break; }
                if (!member) continue;
                Rect b = ab.Border;
                float dx = position.X < b.Left ? b.Left - position.X
                         : position.X > b.Right ? position.X - b.Right : 0f;
                float dy = position.Y < b.Top ? b.Top - position.Y
                         : position.Y > b.Bottom ? position.Y - b.Bottom : 0f;
                float dist = dx * dx + dy * dy;
                if (dist >= bestDist) continue;
                bestDist = dist; best = a;
            }
            return best ?? p;
        }

        /// <summary>Push one inline box into the builder, recording its
        /// <see cref="InlineDecoration"/>, and return its index for the matching
        /// <see cref="OpenInlineBoxEnd"/>.</summary>
        private int PushInlineBox(ParagraphBuilder builder, Element element, Element owner,
            ComputedStyle cs, TextStyle style, int depth, bool openStart)
        {
            // Any percentage in the style sets _decoPercent, which UpdateDecorations uses to keep
            // the percent basis. The decoration's box index is the builder's inline box count
            // taken before the push, and its edges go to the builder together with the style.
            if (InlineDecoration.HasPercentage(cs)) _decoPercent = true;
            InlineDecoration d = new(element, owner, builder.InlineBoxCount, depth, cs,
                BoxPainter.GetBorderWidths(cs, _scale), _decoBasis, openStart, false);
            builder.PushStyle(style, d.Edges);
            _segDecos.Add(d);
            return _segDecos.Count - 1;
        }

        /// <summary>Mark an inline box as continuing past the segment end and
        /// update its edges in the builder.</summary>
        private void OpenInlineBoxEnd(ParagraphBuilder builder, int deco)
        {
            // The updated row replaces the stored one, and the builder gets its new edges for that
            // box.
            InlineDecoration d = _segDecos[deco].WithOpenEnd();
            _segDecos[deco] = d;
            builder.SetInlineBoxEdges(d.Box, d.Edges);
        }

        /// <summary>Open a segment's decoration buffer against the containing
        /// block's percent basis; <see cref="UpdateDecorations"/> compares
        /// against the stored buffer at segment end.</summary>
        private void BeginDecorations(float basis)
        {
            // Clearing _segDecos invalidates any index returned earlier by PushInlineBox; the
            // inline group state is reset as well.
            _segDecos.Clear();
            _segGroups.Clear();
            _segGroup = -1;
            _decoBasis = basis;
            _decoPercent = false;
        }

        /// <summary>Store the segment's decoration rows on the paragraph,
        /// invalidating the geometry cache when they changed, and record the
        /// percent basis. True iff the rows changed.</summary>
        private bool UpdateDecorations(RenderBox b)
        {
            TextParagraph p = b.Paragraph!;
            InlineDecoration[]? stored = p.Decorations;
            List<InlineDecoration> seg = _segDecos;
            // Rows are compared pairwise with Same. On a difference the array is replaced, with
            // null when empty, and the cached geometry is invalidated. The percent basis is stored
            // as NaN when no row uses percentages.
            bool same = (stored?.Length ?? 0) == seg.Count;
            for (int i = 0; same && i < seg.Count; i++) { ref InlineDecoration a = ref stored![i]; InlineDecoration c = seg[i]; same = a.Same(in c); }
            if (!same)
            {
                p.Decorations = seg.Count == 0 ? null : seg.ToArray();
                p.DecorationGeometry?.Invalidate();
            }
            p.SetPercentEdges(_decoPercent ? _decoBasis : float.NaN);
            return !same;
        }

        /// <summary>
        /// Gives 0 for a missing box or for one without geometry.
        /// </summary>
        private static float PercentBasisOf(RenderBox? b) => b is null || !b.HasBox ? 0f : b.ContentWidth;

        /// <summary>Fold a changed basis into the stored edges, damaging the
        /// paint and queuing the bounds refresh on an actual change.</summary>
        private void ApplyInlinePercentBasis(RenderBox b)
        {
            TextParagraph? p = b.Paragraph;
            // Returns early unless the paragraph has percentage edges and ApplyPercentBasis
            // reports a change.
            if (p is null || !p.HasPercentEdges || !p.ApplyPercentBasis(b.ContentWidth)) return;
            b.Element.MarkDirtyQuiet(ElementDirtyFlags.Paint);
            if (!b.InlineBoundsStale) { b.InlineBoundsStale = true; _inlineBoundsPending.Add(b); }
        }

        /// <summary>Per-line-fragment paint rects for the paragraph's decoration
        /// rows at the given width, memoized on the paragraph and keyed by the
        /// layout, the width and the decoration array. Boxes outside the layout's
        /// inline box count are skipped.</summary>
        private InlineDecorationGeometry DecorationGeometry(TextParagraph para, float width)
        {
            TextLayout tl = para.Layout;
            InlineDecorationGeometry geo = para.DecorationGeometry ??= new InlineDecorationGeometry();
            InlineDecoration[]? decos = para.Decorations;
            // The cache holds while the layout and the decoration array are the same references
            // and the width is equal, so the new array stored by UpdateDecorations forces a
            // rebuild.
            if (ReferenceEquals(geo.Layout, tl) && geo.Width.Equals(width) && ReferenceEquals(geo.Decorations, decos)) return geo;
            geo.Layout = tl; geo.Width = width; geo.Decorations = decos;
            geo.Fragments.Clear();
            int n = decos?.Length ?? 0;
            // Starts holds n + 1 entries: decoration i owns Fragments from Starts[i] up to
            // Starts[i + 1], and a skipped decoration gets an empty span. For example, two
            // decorations with 2 and 1 fragments give Starts of 0, 2, 3.
            if (geo.Starts.Length != n + 1) geo.Starts = new int[n + 1];
            if (n == 0) return geo;

            tl.Layout(width + 0.01f);
            List<LineFragment> frags = _lineFragments;
            List<int> order = _fragmentOrder;
            for (int i = 0; i < n; i++)
            {
                geo.Starts[i] = geo.Fragments.Count;
                ref InlineDecoration d = ref decos![i];
                // The unsigned cast rejects negative indexes as well as those at or past the
                // layout's inline box count.
                if ((uint)d.Box >= (uint)tl.InlineBoxCount) continue;
                frags.Clear();
                tl.GetInlineBoxFragments(d.Box, frags);
                if (frags.Count == 0) continue;
                AddFragments(geo.Fragments, in d, frags, order);
            }
            geo.Starts[n] = geo.Fragments.Count;
            frags.Clear();
            return geo;
        }

        /// <summary>Resolve one box's line fragments into
        /// <see cref="InlineDecorationFragment"/>s: the border rect with margins
        /// applied on closed sides, the closed flags per side, and the aggregate
        /// strip that spreads the box's total width over its fragments in box
        /// order.</summary>
        private void AddFragments(List<InlineDecorationFragment> result, in InlineDecoration d,
            List<LineFragment> frags, List<int> order)
        {
            // Start and end margins are the left and right margins, swapped for a right-to-left
            // box. The scratch arrays grow to at least double their size when too small.
            InlineBoxMetrics m = d.Metrics;
            float mStart = d.RightToLeft ? m.MarginRight : m.MarginLeft;
            float mEnd = d.RightToLeft ? m.MarginLeft : m.MarginRight;
            int count = frags.Count;
            if (_fragBorder.Length < count)
            {
                int cap = Math.Max(count, _fragBorder.Length * 2);
                _fragBorder = new Rect[cap];
                _fragLeftClosed = new bool[cap];
                _fragRightClosed = new bool[cap];
                _fragStripL = new float[cap];
                _fragStripR = new float[cap];
            }
            Rect[] border = _fragBorder;
            bool[] lc = _fragLeftClosed, rc = _fragRightClosed;
            bool rtl = d.RightToLeft;     // paragraph level until a segment start overrides
            for (int i = 0; i < count; i++)
            {
                LineFragment f = frags[i];
                if (f.IsStart) rtl = f.IsRightToLeft;
                // Closed sides in logical order, mapped to visual sides.
                bool visLc = f.IsStart && !d.OpenStart, visRc = f.IsEnd && !d.OpenEnd;
                bool fRtl = f.IsRightToLeft;
                lc[i] = fRtl ? visRc : visLc;
                rc[i] = fRtl ? visLc : visRc;
                // Margins apply only on closed sides; on a right-to-left fragment the closed
                // visual left side is the logical end. Vertically the rect grows from the content
                // box by padding and border, and both axes are clamped so the size never goes
                // negative.
                float left = f.Left + (lc[i] ? (fRtl ? mEnd : mStart) : 0f);
                float right = f.Right - (rc[i] ? (fRtl ? mStart : mEnd) : 0f);
                if (right < left) right = left;
                float top = f.ContentTop - m.PaddingTop - m.BorderTop;
                float bottom = f.ContentBottom + m.PaddingBottom + m.BorderBottom;
                if (bottom < top) bottom = top;
                border[i] = Rect.FromLTRB(left, top, right, bottom);
            }
            // Engine fragment order → element (document) order of this box.
            order.Clear();
            // Insertion sort by FragmentBefore. An element that is not strictly before stops the
            // walk, so ties keep engine order.
            for (int i = 0; i < count; i++)
            {
                int p = order.Count;
                while (p > 0 && FragmentBefore(frags, border, i, order[p - 1], rtl)) p--;
                order.Insert(p, i);
            }
            // The strip lays all fragments end to end. For example, left to right, with widths 30
            // and 50, the first at left 100 and the second on the next line at left 10: the total
            // is 80, and the strips are [100, 180] and [-20, 60].
            float total = 0f;
            for (int i = 0; i < count; i++) total += border[i].Width;
            float[] sl = _fragStripL, sr = _fragStripR;
            float walk = 0f;
            foreach (int k in order)
            {
                Rect r = border[k];
                if (rtl) { sr[k] = r.Right + walk; sl[k] = sr[k] - total; }
                else { sl[k] = r.Left - walk; sr[k] = sl[k] + total; }
                walk += r.Width;
            }
            for (int i = 0; i < count; i++)
            {
                Rect r = border[i];
                float l = sl[i], rt = sr[i];
                bool flatL = false, flatR = false;
                // Closed sides snap the strip to the border. An open side whose strip edge does
                // not reach past the border, within 0.001, is flagged flat. In the example, the
                // first fragment's open right edge of 180 lies past its border right of 130, so it
                // is not flat.
                if (lc[i]) l = r.Left; else if (l >= r.Left - 0.001f) flatL = true;
                if (rc[i]) rt = r.Right; else if (rt <= r.Right + 0.001f) flatR = true;
                if (rt < l) rt = l;
                result.Add(new InlineDecorationFragment(r,
                    Rect.FromLTRB(l, r.Top, rt, r.Bottom), lc[i], rc[i], flatL, flatR));
            }
        }

        /// <summary>Fragment <paramref name="a"/> strictly before
        /// <paramref name="b"/> in the box's order: by line, then by the left
        /// edge of the border box, reversed for right-to-left.</summary>
        private static bool FragmentBefore(List<LineFragment> frags, Rect[] border, int a, int b, bool rtl)
        {
            // Returns false for equal positions, which keeps the insertion sort stable.
            int la = frags[a].Line, lb = frags[b].Line;
            if (la != lb) return la < lb;
            int c = border[a].Left.CompareTo(border[b].Left);
            return rtl ? c > 0 : c < 0;
        }
    }
}
