/*
 * Handles three layout jobs: finding the grid area that an absolutely-positioned grid child is
 * placed against, passing inline-content containers to their InlineContentMeasure through pooled
 * InlineLayoutContext objects, and laying out tables together with their wrapper box and captions.
 * Inline contexts and table grids are taken from stacks and pushed back in finally blocks, so a
 * throwing measure or an early return still gives them back. ComputeTable runs in a fixed order:
 * it builds the grid, marks collapsed tracks, resolves borders, computes column ranges, picks a
 * width, distributes columns, measures rows, stretches them to the height and places everything,
 * with each step reading the arrays the earlier steps filled in the rented TableGrid.
 * ComputeTableWrapper first measures the table width-only, then lays captions above and below it.
 */
#pragma warning disable CS1591

namespace JalleDor.Layout
{
    using System;
    using System.Runtime.CompilerServices;

    public sealed partial class LayoutEngine
    {
        /// <summary>
        /// Records the grid area that the absolutely-positioned child <paramref name="c"/> of
        /// <paramref name="grid"/> resolves against, or clears that record when all four of its
        /// placement lines are auto.
        /// </summary>
        private void SetGridContainingBlock(LayoutNode c, LayoutNode grid, GridAxis colAx, GridAxis rowAx,
            GTrack[] cols, int nCols, GTrack[] rows, int nRows, float w, float h, in BoxEdges pad,
            in BoxEdges bor, bool rtl)
        {
            // When all four lines are auto, only the owner is cleared; the stored area fields keep
            // whatever values they already had.
            var cs = c.Style;
            if (cs.GridColumnStart.IsAuto && cs.GridColumnEnd.IsAuto &&
                cs.GridRowStart.IsAuto && cs.GridRowEnd.IsAuto)
            {
                c._gridCbOwner = null;
                return;
            }

            // The inner size never goes below zero: with w = 100, padding 10 + 10 and border 5 + 5
            // it is 70, and with w = 20 it is 0.
            float inW = MathF.Max(0f, w - pad.Horizontal - bor.Horizontal);
            float inH = MathF.Max(0f, h - pad.Vertical - bor.Vertical);
            AbsArea(cs.GridColumnStart, cs.GridColumnEnd, colAx, cols, nCols,
                inW, rtl ? pad.Right : pad.Left, rtl ? pad.Left : pad.Right, out float x0, out float x1);
            AbsArea(cs.GridRowStart, cs.GridRowEnd, rowAx, rows, nRows,
                inH, pad.Top, pad.Bottom, out float y0, out float y1);
            float bx = bor.Left + pad.Left;
            float by = bor.Top + pad.Top;
            c._gridCbOwner = grid;
            // RTL mirrors the start-relative span: with inW = 200, x0 = 20 and x1 = 80 the area's
            // left edge is bx + 120 and its width is 60.
            c._gridCbX = rtl ? bx + inW - x1 : bx + x0;
            c._gridCbW = MathF.Max(0f, x1 - x0);
            c._gridCbY = by + y0;
            c._gridCbH = MathF.Max(0f, y1 - y0);
        }

        /// <summary>
        /// The absolutely-positioned child's grid area on one axis, in content-box coordinates.
        /// An unset line, or one outside the grid, falls back to the padding edge:
        /// -<paramref name="padStart"/> for the start, <paramref name="inner"/> + <paramref name="padEnd"/>
        /// for the end. A reversed pair swaps, and the area never has a negative size.
        /// </summary>
        private void AbsArea(GridLine start, GridLine end, GridAxis ax, GTrack[] t, int n,
            float inner, float padStart, float padEnd, out float p0, out float p1)
        {
            // int.MinValue marks a line that has not been resolved; both sides start unresolved.
            int p = int.MinValue, q = int.MinValue;
            bool ls = start.Kind == GridLineKind.Line, le = end.Kind == GridLineKind.Line;
            if (ls) p = ResolveLine(start, true, ax) - ax.Min;
            if (le) q = ResolveLine(end, false, ax) - ax.Min;
            if (ls && !le && end.IsSpan) q = SpanForward(p + ax.Min, end, ax) - ax.Min;
            if (le && !ls && start.IsSpan) p = SpanBackward(q + ax.Min, start, ax) - ax.Min;
            // A reversed pair swaps before the range check, so start 5 and end 2 give the area
            // 2..5.
            if (p != int.MinValue && q != int.MinValue && p > q)
            {
                int s = p; p = q; q = s;
            }

            // An index outside 0..n goes back to the sentinel, which makes that side fall back to
            // the padding edge below.
            if (p < 0 || p > n) p = int.MinValue;
            if (q < 0 || q > n) q = int.MinValue;
            // With tracks at Pos 0 to End 50 and Pos 60 to End 110 (n = 2), p = 1 gives 60, p = 2
            // gives 110, and an unresolved start gives -padStart.
            p0 = p == int.MinValue ? -padStart : (p == n ? t[n - 1].End : t[p].Pos);
            p1 = q == int.MinValue ? inner + padEnd : (q == 0 ? t[0].Pos : t[q - 1].End);
            // Clamping p1 up to p0 keeps the area from having a negative size.
            if (p1 < p0) p1 = p0;
        }

        /// <summary>
        /// The helpers below cast node.Measure to InlineContentMeasure without checking, so they
        /// need a node for which this returns true.
        /// </summary>
        private static bool IsInlineContent(LayoutNode node) =>
            node.Style.Display == Display.InlineContent && node.Measure is InlineContentMeasure;

        private InlineLayoutContext RentInlineContext(LayoutNode node, bool widthOnly)
        {
            // A context from the pool is reused, so every per-call field is set again here;
            // _placed and the extents are left alone because ArrangeInlineContent sets them before
            // it arranges.
            var ctx = _inlineContexts.Count > 0 ? _inlineContexts.Pop() : new InlineLayoutContext();
            ctx._engine = this;
            ctx._node = node;
            ctx._widthOnly = widthOnly;
            ctx._arranging = false;
            return ctx;
        }

        private void ReturnInlineContext(InlineLayoutContext ctx)
        {
            // The node reference is dropped and arranging is turned off when the context goes
            // back, while _engine stays set for the next rental.
            ctx._node = null;
            ctx._arranging = false;
            _inlineContexts.Push(ctx);
        }

        /// <summary>
        /// The box's intrinsic size from the container's <see cref="InlineContentMeasure.MeasureInline"/>;
        /// a negative, NaN or infinite extent counts as zero.
        /// </summary>
        private Size MeasureInlineContent(LayoutNode node, in MeasureConstraints c, bool widthOnly)
        {
            var ctx = RentInlineContext(node, widthOnly);
            Size intrinsic;
            try
            {
                // The finally block returns the context to the pool even when the measure throws.
                intrinsic = ((InlineContentMeasure)node.Measure).MeasureInline(node, in c, ctx);
            }
            finally
            {
                ReturnInlineContext(ctx);
            }

            float w = intrinsic.Width, h = intrinsic.Height;
            // !(w >= 0f) is true for both negatives and NaN because NaN fails every comparison, so
            // -3, NaN and +infinity all become 0.
            if (!(w >= 0f) || float.IsPositiveInfinity(w)) w = 0f;
            if (!(h >= 0f) || float.IsPositiveInfinity(h)) h = 0f;
            return new Size(LayoutMath.Lim(w), LayoutMath.Lim(h));
        }

        private float InlineContentBaseline(LayoutNode node, Size contentSize, bool last)
        {
            var ctx = RentInlineContext(node, false);
            try
            {
                // The last flag is passed through unchanged, so one call gives either the first or
                // the last baseline, never both.
                return ((InlineContentMeasure)node.Measure).GetInlineBaseline(node, contentSize, ctx, last);
            }
            finally
            {
                ReturnInlineContext(ctx);
            }
        }

        /// <summary>
        /// Runs the container's inline arrangement and hides every child it did not place.
        /// Returns the extent of the placed content.
        /// </summary>
        private void ArrangeInlineContent(LayoutNode node, Size contentSize, in BoxEdges pad, in BoxEdges bor,
            out float extentRight, out float extentBottom)
        {
            var ctx = RentInlineContext(node, false);
            var ch = node.ChildList;
            // The placed-flag buffer only grows, and it at least doubles: a length of 4 with 5
            // children becomes 8, and a length of 4 with 20 children becomes 20.
            if (ctx._placed.Length < ch.Count)
            {
                ctx._placed = new bool[System.Math.Max(ch.Count, ctx._placed.Length * 2)];
            }

            // Only the first ch.Count flags are cleared; any flags beyond that may be stale, but
            // the hiding loop never reads them.
            Array.Clear(ctx._placed, 0, ch.Count);
            ctx._arranging = true;
            ctx._contentWidth = contentSize.Width;
            // The content origin sits inside border and padding, and PlaceInlineChild adds it to
            // every position the measure passes in.
            ctx._contentLeft = bor.Left + pad.Left;
            ctx._contentTop = bor.Top + pad.Top;
            ctx._extentRight = ctx._extentBottom = 0f;
            try
            {
                ((InlineContentMeasure)node.Measure).ArrangeInline(node, contentSize, ctx);
                // Any child whose flag is still false after ArrangeInline is hidden, so a child
                // the arrangement skips does not keep an earlier position.
                for (int i = 0; i < ch.Count; i++)
                {
                    if (!ctx._placed[i]) HideSubtree(ch[i]);
                }

                // The extents are what the PlaceInlineChild calls made during ArrangeInline added
                // up through AccumulateExtent.
                extentRight = ctx._extentRight;
                extentBottom = ctx._extentBottom;
            }
            finally
            {
                ReturnInlineContext(ctx);
            }
        }

        private static LayoutInput InlineChildInput(AvailableSpace width, RunMode mode, bool widthOnly,
            bool lastBaseline)
        {
            // An inline child never has a known size, and its height is always max-content.
            // Baselines are asked for only in a size pass that also computes height, and the last
            // baseline only when the caller wants it.
            return new LayoutInput
            {
                KnownWidth = float.NaN,
                KnownHeight = float.NaN,
                ParentWidth = width.IsDefinite ? width.Value : float.NaN,
                ParentHeight = float.NaN,
                AvailableWidth = width,
                AvailableHeight = AvailableSpace.MaxContent,
                Mode = mode,
                Sizing = SizingMode.Inherent,
                RequestBaseline = mode == RunMode.ComputeSize && !widthOnly,
                RequestLastBaseline = mode == RunMode.ComputeSize && !widthOnly && lastBaseline,
                WidthOnly = widthOnly,
            };
        }

        /// <summary>Measures one child of an inline-content container: its size, margin and baselines.</summary>
        internal InlineChildMetrics MeasureInlineChild(LayoutNode child, AvailableSpace width, bool widthOnly,
            bool lastBaseline)
        {
            var cs = child.Style;
            // A display-none child measures as zero width with no margin and no baselines; its
            // height is NaN in width-only mode and 0 otherwise.
            if (cs.Display == Display.None)
            {
                return new InlineChildMetrics(0f, widthOnly ? float.NaN : 0f, default,
                    float.NaN, float.NaN);
            }

            // Percentage margins resolve against the available width when that width is definite,
            // and against NaN otherwise.
            float vm = width.IsDefinite ? width.Value : float.NaN;
            var margin = ResolveMargin(cs, vm, out _);
            var output = ComputeNode(child, InlineChildInput(width, RunMode.ComputeSize, widthOnly,
                lastBaseline));
            // A width-only result carries NaN for height and both baselines, so callers can tell
            // that those were never computed.
            return widthOnly
                ? new InlineChildMetrics(output.Width, float.NaN, margin, float.NaN, float.NaN)
                : new InlineChildMetrics(output.Width, output.Height, margin, output.Baseline,
                    lastBaseline ? output.Last : float.NaN);
        }

        /// <summary>Lays out one child of an inline-content container at the given content position,
        /// applies its relative offset and records its margin and extent.</summary>
        internal void PlaceInlineChild(InlineLayoutContext ctx, LayoutNode child, float x, float y)
        {
            var cs = child.Style;
            if (cs.Display == Display.None)
            {
                HideSubtree(child);
                return;
            }

            // Placement resolves the margin and lays the child out against the container's content
            // width, which may differ from the width used when it was measured.
            float w = ctx._contentWidth;
            var margin = ResolveMargin(cs, w, out _);
            ComputeNode(child, InlineChildInput(AvailableSpace.Definite(w), RunMode.PerformLayout, false, false));
            var container = ctx._node;
            // The relative offset follows the container's direction, not the child's own.
            RelativeOffset(cs, w, float.NaN, container.Style.Direction == Direction.Rtl,
                out float relX, out float relY);
            float cx = LayoutMath.Or(x, 0f), cy = LayoutMath.Or(y, 0f);
            // The final position is the content origin, plus the given position, plus the start
            // margin, plus the relative offset: content left 12, x 30, margin left 4 and relX 0
            // give 46.
            child._x = ctx._contentLeft + cx + margin.Left + relX;
            child._y = ctx._contentTop + cy + margin.Top + relY;
            child._margin = margin;
            AccumulateExtent(child, ref ctx._extentRight, ref ctx._extentBottom);
        }

        // ---- tables ------------------------------------------------------------------------

        private TableGrid RentTableGrid()
        {
            // Pooled grids were reset when they were returned, so a rented grid is either freshly
            // built or already reset.
            if (_tablePool.Count > 0)
            {
                return _tablePool.Pop();
            }

            return new TableGrid();
        }

        private void ReturnTableGrid(TableGrid g)
        {
            g.Reset();
            _tablePool.Push(g);
        }

        private static bool IsRowGroup(Display d) =>
            d == Display.TableRowGroup || d == Display.TableHeaderGroup || d == Display.TableFooterGroup;

        private static float Spacing(float v)
        {
            // Zero, negative, NaN and +infinity spacing all become 0, so -2 gives 0.
            if (!(v > 0f) || float.IsPositiveInfinity(v))
            {
                return 0f;
            }

            return LayoutMath.Lim(v);
        }

        private static int ClampSpan(int v, int max)
        {
            // The check for values below 1 runs first, so the result is 1 even when max is below
            // 1. Otherwise 0 gives 1, and 7 with max 5 gives 5.
            if (v < 1)
            {
                return 1;
            }

            if (v > max)
            {
                return max;
            }

            return v;
        }

        /// <summary>
        /// Lays a table wrapper box: it is as wide as its table or its widest caption's min-content
        /// width, top captions stack above the table and all other captions below it. A wrapper
        /// without a table child lays out as a block.
        /// </summary>
        private LayoutOutput ComputeTableWrapper(LayoutNode node, in LayoutInput input)
        {
            var s = node.Style;
            bool perform = input.IsPerform;
            var kids = RentList();
            // The first in-flow Display.Table child becomes the table, and every other in-flow
            // child, a later table included, is handled as a caption.
            CollectChildren(node, kids, perform);
            LayoutNode main = null;
            for (int i = 0; i < kids.Count; i++)
            {
                if (kids[i].Style.Display == Display.Table && !kids[i].Style.IsOutOfFlow)
                {
                    main = kids[i];
                    break;
                }
            }

            if (main == null)
            {
                // no table box: plain block layout
                ReturnList(kids);
                // The rented list is returned before falling back, because ComputeBlock does not
                // receive it.
                return ComputeBlock(node, in input);
            }

            // The wrapper's margin is used only to shrink the width offered to the table.
            var margin = ResolveMargin(s, input.ParentWidth, out _);

            // The band: at least the widest caption's min-content width.
            float aw = 0f;
            for (int i = 0; i < kids.Count; i++)
            {
                var cap = kids[i];
                if (cap == main || cap.Style.IsOutOfFlow)
                {
                    continue;
                }

                // Caption margins resolve against NaN here, because no band width is known yet.
                var m = ResolveMargin(cap.Style, float.NaN, out _);
                // Each caption is measured at min-content width; aw ends up as the widest caption
                // including its horizontal margins.
                var cm = MeasureNode(cap, float.NaN, float.NaN, float.NaN, float.NaN,
                    AvailableSpace.MinContent, AvailableSpace.MaxContent, SizingMode.Inherent, false,
                    true);
                aw = MathF.Max(aw, cm.Width + m.Horizontal);
            }

            // This is a width-only size pass, so the table returns straight after choosing its
            // width, without distributing columns or measuring rows.
            var mainInput = new LayoutInput
            {
                KnownWidth = input.KnownWidth,
                KnownHeight = float.NaN,
                ParentWidth = input.ParentWidth,
                ParentHeight = input.ParentHeight,
                AvailableWidth = input.AvailableWidth.Shrink(margin.Horizontal),
                AvailableHeight = AvailableSpace.MaxContent,
                Mode = RunMode.ComputeSize,
                Sizing = input.Sizing,
                WidthOnly = true,
            };
            // The band is the wider of the table and the widest caption: a table of 300 and a
            // caption needing 340 give 340.
            float tableW = MathF.Max(ComputeNode(main, in mainInput).Width, aw);
            if (input.WidthOnly)
            {
                ReturnList(kids);
                return new LayoutOutput(tableW, float.NaN, float.NaN);
            }

            // Top captions are laid out above the table on the first pass; the others are only
            // measured here and placed below the table afterwards.
            float top = 0f, bottom = 0f;
            // On pass 0 the top captions are placed at the running total top. On pass 1 every
            // other caption gets y = NaN, so LayoutCaption only measures it and returns its
            // height.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < kids.Count; i++)
                {
                    var cap = kids[i];
                    var cs = cap.Style;
                    if (cap == main || cs.IsOutOfFlow)
                    {
                        continue;
                    }

                    bool isTop = cs.CaptionSide == CaptionSide.Top;
                    // Pass 0 takes only captions on the Top side, and pass 1 takes every caption
                    // on any other side.
                    if (isTop != (pass == 0))
                    {
                        continue;
                    }

                    float h = LayoutCaption(cap, tableW, in input, perform, pass == 0 ? top : float.NaN);
                    if (isTop)
                    {
                        top += h;
                    }
                    else
                    {
                        bottom += h;
                    }
                }
            }

            // A known wrapper height goes to the table minus the captions, never below zero: 500
            // with 40 on top and 60 below leaves 400.
            float knownH = LayoutMath.IsDef(input.KnownHeight)
                ? MathF.Max(0, input.KnownHeight - top - bottom)
                : float.NaN;
            // The table is laid out at exactly the band width, so it widens to match a wider
            // caption. A baseline is asked for only outside the perform pass.
            var mainOut = new LayoutInput
            {
                KnownWidth = tableW,
                KnownHeight = knownH,
                ParentWidth = input.ParentWidth,
                ParentHeight = input.ParentHeight,
                AvailableWidth = AvailableSpace.Definite(tableW),
                AvailableHeight = AvailableSpace.MaxContent,
                Mode = input.Mode,
                Sizing = input.Sizing,
                RequestBaseline = !perform && input.RequestBaseline,
            };
            var output = ComputeNode(main, in mainOut);
            float height = top + output.Height + bottom;
            // The table's baseline moves down by the height of the top captions.
            float baseline = LayoutMath.IsDef(output.Baseline) ? top + output.Baseline : float.NaN;
            if (perform)
            {
                // The table sits at the wrapper's origin under the top captions with no margin,
                // because the wrapper's own margin is handled by its parent.
                main._x = 0;
                main._y = top;
                main._margin = default;
                float ext = 0f, extb = 0f;
                AccumulateExtent(main, ref ext, ref extb);
                // tail starts at the table's bottom edge, and each bottom caption is placed there
                // and pushes tail down by its outer height.
                float tail = top + output.Height;
                for (int i = 0; i < kids.Count; i++)
                {
                    var cap = kids[i];
                    var cs = cap.Style;
                    if (cap == main)
                    {
                        continue;
                    }

                    // An out-of-flow child gets a zero-height static box across the band's top,
                    // with its horizontal alignment chosen by the wrapper's direction.
                    if (cs.IsOutOfFlow)
                    {
                        // static position at the wrapper's start edge
                        cap._staticX = 0;
                        cap._staticY = 0;
                        cap._staticW = tableW;
                        cap._staticH = 0;
                        cap._staticAlignX = s.Direction == Direction.Rtl ? (byte)2 : (byte)0;
                        cap._staticAlignY = 0;
                        continue;
                    }

                    // Only Bottom captions are placed here, because top captions were already
                    // placed on pass 0.
                    if (cs.CaptionSide == CaptionSide.Bottom)
                    {
                        tail += LayoutCaption(cap, tableW, in input, true, tail);
                    }

                    // Extents are gathered for every in-flow caption, including the top captions
                    // placed earlier.
                    AccumulateExtent(cap, ref ext, ref extb);
                }

                // The wrapper has no padding or border of its own here, so default edges are
                // passed.
                FinishContainer(node, tableW, height, baseline, default, default, ext, extb);
            }

            ReturnList(kids);
            return new LayoutOutput(tableW, height, baseline);
        }

        /// <summary>
        /// Lays one caption as a block box in a band of width <paramref name="w"/>; when performing
        /// with a defined <paramref name="y"/>, places it there. Returns its vertical outer size.
        /// </summary>
        private float LayoutCaption(LayoutNode c, float w, in LayoutInput input, bool perform, float y)
        {
            var cs = c.Style;
            // am receives the auto-margin flags that are tested in the perform branch below.
            var margin = ResolveMargin(cs, w, out var am);
            var pad = ResolvePadding(cs, w);
            var bor = ResolveBorder(cs);
            // The band width is the percentage base for the caption's size, padding and margins.
            ResolveSizes(c, w, float.NaN, pad.Horizontal + bor.Horizontal, pad.Vertical + bor.Vertical,
                out var cst, float.NaN, float.NaN);
            float fw = cst.ClampedWidth;
            // Without a definite width, the caption fills the band minus its margins, clamped by
            // its min and max: a band of 300 with margins 10 + 10 and a max of 200 gives 200.
            if (!LayoutMath.IsDef(fw))
            {
                fw = LayoutMath.Clamp(w - margin.Horizontal, cst.MinWidth, cst.MaxWidth);
            }

            // only a performed caption with a known position is laid out for real
            bool two = perform && LayoutMath.IsDef(y);
            var captionInput = new LayoutInput
            {
                KnownWidth = fw,
                KnownHeight = float.NaN,
                ParentWidth = w,
                ParentHeight = float.NaN,
                AvailableWidth = AvailableSpace.Definite(w),
                AvailableHeight = AvailableSpace.MaxContent,
                Mode = two ? RunMode.PerformLayout : RunMode.ComputeSize,
                Sizing = SizingMode.Inherent,
            };
            var output = ComputeNode(c, in captionInput);
            if (two)
            {
                // auto margins share the band's remaining space (bit 1: start, bit 4: end)
                float ml = margin.Left, mr = margin.Right;
                // The slack is the band left over after the laid-out width and both margins. With
                // a band of 300, a width of 200, zero margins and both margins auto, each side
                // gains 50; with one auto side, that side takes all 100.
                if ((am & 5) != 0)
                {
                    float slack = MathF.Max(0, w - output.Width - ml - mr);
                    if ((am & 1) != 0 && (am & 4) != 0)
                    {
                        ml += slack / 2;
                        mr += slack / 2;
                    }
                    else if ((am & 1) != 0)
                    {
                        ml += slack;
                    }
                    else
                    {
                        mr += slack;
                    }
                }

                RelativeOffset(cs, w, float.NaN, cs.Direction == Direction.Rtl, out float relX, out float relY);
                // x is measured from the wrapper's left edge, since the wrapper has no padding or
                // border.
                c._x = ml + relX;
                c._y = y + margin.Top + relY;
                c._margin = new BoxEdges(ml, margin.Top, mr, margin.Bottom);
            }

            // The outer height returned here is what advances top or tail in the wrapper.
            return output.Height + margin.Vertical;
        }

        /// <summary>
        /// Lays a table cell as a block. On the perform pass, the cell's children then move down by
        /// the offset the table recorded in <c>_cellShift</c>.
        /// </summary>
        private LayoutOutput ComputeTableCell(LayoutNode node, in LayoutInput input)
        {
            // The cell is first laid out as an ordinary block, and the shift is applied afterwards
            // to what that layout produced.
            var output = ComputeBlock(node, in input);
            if (!input.IsPerform)
            {
                return output;
            }

            // The shift applies only to a cell whose parent is a table-internal box.
            float shift = node._cellShift;
            // The parent test relies on the Display enum order, since it accepts any value from
            // TableRow through TableCell. A shift of zero needs no work.
            if (shift == 0f || node.Parent is not { Style.Display: >= Display.TableRow and <= Display.TableCell })
            {
                return output;
            }

            var kids = RentList();
            CollectChildren(node, kids, false);
            float ext = 0f, extb = 0f;
            for (int i = 0; i < kids.Count; i++)
            {
                var c = kids[i];
                if (c.Style.IsOutOfFlow)
                {
                    // Out-of-flow children keep their own position; only their static position
                    // moves.
                    c._staticY += shift;
                    continue;
                }

                c._y += shift;
                AccumulateExtent(c, ref ext, ref extb);
            }

            ReturnList(kids);
            // The scroll height grows to cover the shifted content: a bottom extent of 120, bottom
            // padding of 5 and top border of 2 give at least 123.
            node._scrollH = MathF.Max(node._scrollH,
                extb + node._padding.Bottom - node._border.Top);
            if (LayoutMath.IsDef(output.Baseline))
            {
                // The baseline moves down with the content, and the node's stored baseline is
                // updated to match.
                output.Baseline += shift;
                node._baseline = output.Baseline;
            }

            return output;
        }

        private LayoutOutput ComputeTable(LayoutNode node, in LayoutInput input)
        {
            var s = node.Style;
            bool perform = input.IsPerform;
            bool rtl = s.Direction == Direction.Rtl;
            // The finally block returns the grid to the pool on every path, including the
            // width-only early return.
            var g = RentTableGrid();
            try
            {
                // Collapsed tracks are marked before borders are resolved and spacing is counted,
                // because both of those read the visible counts and flags.
                BuildTableGrid(node, g, perform);
                g.EnsureRowArrays();
                MarkCollapsedTracks(g);

                // The collapsing border model applies only when the style asks for it and
                // ResolveCollapsedBorders returns true; otherwise any collapsed borders on cells
                // are cleared.
                bool collapse = s.BorderCollapse && ResolveCollapsedBorders(node, g, rtl);
                if (!collapse)
                {
                    ClearCollapsedCellBorders(g);
                }

                if (perform && !collapse)
                {
                    node._collapsedBorders = null;
                }

                BoxEdges pad = collapse ? default : ResolvePadding(s, input.ParentWidth);
                var bor = collapse ? g.CollapsedTableBorder : ResolveBorder(s);
                float hChrome = pad.Horizontal + bor.Horizontal;
                float vChrome = pad.Vertical + bor.Vertical;

                // the table's own resolved sizes
                bool inherent = input.Sizing == SizingMode.Inherent;
                StyleSizes tsz;
                // A sizing mode other than inherent ignores the table's own size properties and
                // keeps only the chrome.
                if (inherent)
                {
                    ResolveSizes(node, input.ParentWidth, input.ParentHeight, hChrome, vChrome,
                        out tsz, float.NaN, float.NaN);
                }
                else
                {
                    tsz = StyleSizes.Unconstrained(hChrome, vChrome);
                }

                float hs = collapse ? 0f : Spacing(s.BorderSpacingX);
                float vs = collapse ? 0f : Spacing(s.BorderSpacingY);
                int nc = g.NCols;

                // ---- column ranges ------------------------------------------------------
                float spanningW = nc > 0 ? ((g.VisibleCols + 1) * hs) : 0f;
                // Fixed layout needs the Fixed style, inherent sizing, a non-auto width and a
                // definite resolved width; any other table uses auto layout.
                bool fixedLayout = s.TableLayout == TableLayout.Fixed && inherent
                                   && !s.Width.IsAuto && LayoutMath.IsDef(tsz.Width);
                float minColW, maxColW;
                if (fixedLayout)
                {
                    FixedColumnSpecs(g, hs);
                    float spec = 0f;
                    for (int c = 0; c < nc; c++)
                    {
                        if (LayoutMath.IsDef(g.ColSpec[c]))
                        {
                            spec += g.ColSpec[c];
                        }
                    }

                    // In fixed layout the minimum and maximum are equal: the sum of the defined
                    // column specs plus spacing and chrome.
                    minColW = maxColW = LayoutMath.Lim(spec + spanningW + hChrome);
                }
                else
                {
                    // mn and mx add up the column minimums and maximums. For each percentage
                    // column, sMax is the table width needed for its max to equal its share: max
                    // 50 at 25% needs 200.
                    AutoColumnConstraints(g, hs);
                    float mn = 0f, mx = 0f, pctSum = 0f, sMax = 0f, maxUnpct = 0f;
                    for (int c = 0; c < nc; c++)
                    {
                        mn += g.ColMin[c];
                        mx += g.ColMax[c];
                        float p = g.ColPct[c];
                        if (p > 0)
                        {
                            pctSum += p;
                            sMax = MathF.Max(sMax, g.ColMax[c] * 100f / p);
                        }
                        else
                        {
                            maxUnpct += g.ColMax[c];
                        }
                    }

                    float denom = MathF.Max(mx, sMax);
                    if (pctSum > 0 && pctSum < 100f)
                    {
                        // The columns without a percentage must fit in what the percentages leave:
                        // an unpercented max of 120 with 40% taken needs 200.
                        denom = MathF.Max(denom, maxUnpct * 100f / (100f - pctSum));
                    }

                    minColW = LayoutMath.Lim(mn + spanningW + hChrome);
                    // The maximum never falls below the summed minimums.
                    maxColW = LayoutMath.Lim(MathF.Max(denom, mn) + spanningW + hChrome);
                }

                // ---- table width --------------------------------------------------------
                float width = LayoutMath.Or(input.KnownWidth, tsz.ClampedWidth);
                // A definite width is still raised to minColW, so the columns always fit.
                if (LayoutMath.IsDef(width))
                {
                    width = MathF.Max(width, minColW);
                }
                else
                {
                    var mar = ResolveMargin(s, input.ParentWidth, out _);
                    var avail = input.AvailableWidth.Shrink(mar.Horizontal);
                    float auto;
                    // Auto width: min-content gives minColW, max-content gives maxColW, and a
                    // definite space is clamped between them, so min 100, max 400 and 250
                    // available give 250.
                    switch (avail.Kind)
                    {
                        case AvailableSpaceKind.MinContent:
                            auto = minColW;
                            break;
                        case AvailableSpaceKind.MaxContent:
                            auto = maxColW;
                            break;
                        default:
                            auto = MathF.Min(maxColW, MathF.Max(minColW, avail.Value));
                            break;
                    }

                    // After the table's own min and max clamp, the width is raised to minColW
                    // again, so min-width and max-width cannot squeeze the columns.
                    width = MathF.Max(LayoutMath.Clamp(auto, tsz.MinWidth, tsz.MaxWidth), minColW);
                }

                // A width-only pass returns before any distribution or row work.
                if (input.WidthOnly)
                {
                    return new LayoutOutput(width, float.NaN, float.NaN);
                }

                float contentW = MathF.Max(0f, width - hChrome);

                // ---- distribute ---------------------------------------------------------
                float gridW = MathF.Max(0f, contentW - spanningW);
                if (fixedLayout)
                {
                    DistributeFixed(g, gridW);
                }
                else
                {
                    DistributeAuto(g, gridW);
                }

                int nr = g.RowCount;
                // Each row starts at its own minimum height with its baseline accumulators
                // cleared.
                for (int r = 0; r < nr; r++)
                {
                    g.RowH[r] = g.Rows[r].MinH;
                    g.RowB[r] = g.RowD[r] = 0f;
                    g.RowHasB[r] = false;
                }

                // Each cell is measured at the width of the columns it spans, and MeasureCell
                // writes the cell's height and baseline through the reference.
                for (int i = 0; i < g.CellCount; i++)
                {
                    ref var cell = ref g.Cells[i];
                    float cw = SpanWidth(g, cell.Col, cell.ColSpan, hs);
                    MeasureCell(ref cell, cw, contentW);
                    // A baseline-aligned cell adds its ascent to its first row, and adds its
                    // descent only when it spans one row. Other single-row cells add their height
                    // directly, and multi-row cells are left to DistributeRowSpans.
                    if (cell.Align == CellVerticalAlign.Baseline)
                    {
                        g.RowHasB[cell.Row] = true;
                        g.RowB[cell.Row] = MathF.Max(g.RowB[cell.Row], cell.Baseline);
                        if (cell.RowSpan == 1)
                        {
                            g.RowD[cell.Row] = MathF.Max(g.RowD[cell.Row], cell.H - cell.Baseline);
                        }
                    }
                    else if (cell.RowSpan == 1)
                    {
                        g.RowH[cell.Row] = MathF.Max(g.RowH[cell.Row], cell.H);
                    }
                }

                for (int r = 0; r < nr; r++)
                {
                    if (g.RowHasB[r])
                    {
                        // A baseline row is at least ascent plus descent: RowB 12, RowD 6 and RowH
                        // 15 give 18.
                        g.RowH[r] = MathF.Max(g.RowH[r], g.RowB[r] + g.RowD[r]);
                    }
                }

                if (g.AnyRowCollapsed)
                {
                    // collapsed rows take no height
                    for (int r = 0; r < nr; r++)
                    {
                        if (g.RowCollapsed[r])
                        {
                            // Collapsed rows drop to zero after measuring and before row spans are
                            // distributed, so a spanning cell cannot put height into them there.
                            g.RowH[r] = 0;
                        }
                    }
                }

                DistributeRowSpans(g, vs);
                float gridH = 0;
                for (int r = 0; r < nr; r++)
                {
                    gridH += g.RowH[r];
                }

                // The intrinsic height is the rows plus one spacing per visible row plus one more,
                // plus chrome; a table with no rows is just its chrome.
                float intr = (nr > 0 ? gridH + (g.VisibleRows + 1) * vs : 0) + vChrome;

                // ---- table height: enlarge rows in proportion --------------------------
                float height = LayoutMath.Or(input.KnownHeight, tsz.ClampedHeight);
                if (!LayoutMath.IsDef(height))
                {
                    height = tsz.MinHeight;
                }

                // Extra height is shared in proportion to row height, so a slack of 30 over rows
                // of 10 and 20 adds 10 and 20. When every row is zero it is shared evenly among
                // visible rows, and collapsed rows are skipped.
                if (height > intr && g.VisibleRows > 0)
                {
                    float slack = height - intr;
                    for (int r = 0; r < nr; r++)
                    {
                        if (!g.AnyRowCollapsed || !g.RowCollapsed[r])
                        {
                            g.RowH[r] += gridH > 0
                                ? slack * g.RowH[r] / gridH
                                : slack / g.VisibleRows;
                        }
                    }
                }

                // The final height is never less than the intrinsic height.
                height = LayoutMath.Lim(MathF.Max(intr, height));

                // ---- placement ----------------------------------------------------------
                float innerX = bor.Left + pad.Left;
                float colTop = bor.Top + pad.Top;
                // The first row starts one vertical spacing below the content top.
                float grTop = colTop + vs;
                float ry = grTop;
                for (int r = 0; r < nr; r++)
                {
                    g.RowY[r] = ry;
                    // A collapsed row adds no spacing after itself: with vs = 4, rows of 20, a
                    // collapsed row and 30, the Y values are grTop, grTop + 24 and grTop + 24.
                    ry += g.RowH[r] + (g.AnyRowCollapsed && g.RowCollapsed[r] ? 0f : vs);
                }

                // first baseline of the table = first row's baseline
                float baseline = float.NaN;
                if (nr > 0)
                {
                    // A row with baseline cells uses its shared baseline; otherwise the lowest
                    // baseline of any cell in row 0 is used, with float.MinValue as the starting
                    // value for the first cell.
                    if (g.RowHasB[0])
                    {
                        baseline = g.RowY[0] + g.RowB[0];
                    }
                    else
                    {
                        for (int i = 0; i < g.CellCount; i++)
                        {
                            if (g.Cells[i].Row == 0)
                            {
                                baseline = MathF.Max(LayoutMath.IsDef(baseline) ? baseline : float.MinValue,
                                    g.RowY[0] + g.Cells[i].Baseline);
                            }
                        }
                    }
                }

                if (perform)
                {
                    // Positions are written only on the perform pass; a size pass returns the same
                    // width, height and baseline without touching children.
                    PlaceTable(node, g, width, height, contentW, innerX, colTop, hs, vs, rtl, baseline,
                        in pad, in bor, collapse);
                }

                return new LayoutOutput(width, height, baseline);
            }
            finally
            {
                ReturnTableGrid(g);
            }
        }

        /// <summary>
        /// Total width of a cell's grid span: column widths + spacing. Spacing runs only
        /// <i>between</i> visible columns, so collapsed columns in the span add no spacing.
        /// </summary>
        private static float SpanWidth(TableGrid g, int col, int span, float hs)
        {
            if (!g.AnyColCollapsed)
            {
                // Without collapsed columns, a span of k columns has k - 1 gaps: columns of 50, 60
                // and 70 with hs = 4 give 188.
                float sum = (span - 1) * hs;
                for (int c = col; c < col + span; c++)
                {
                    sum += g.ColW[c];
                }

                return sum;
            }

            float w = 0f;
            int visible = 0;
            for (int c = col; c < col + span; c++)
            {
                w += g.ColW[c];
                if (!g.ColCollapsed[c])
                {
                    visible++;
                }
            }

            // With collapsed columns, collapsed widths still count but gaps follow only the
            // visible columns; if the middle one of those three is collapsed, the result is 50 +
            // its width + 70 + 4.
            return w + ((visible >= 1 ? visible - 1 : 0) * hs);
        }

        /// <summary>
        /// The same for the vertical axis: collapsed rows in the span add their height but no
        /// spacing.
        /// </summary>
        private static float SpanHeight(TableGrid g, int r0, int r1, float vs)
        {
            float h = 0f;
            int visible = 0;
            // r1 is exclusive, and with no collapsed rows a span of k rows has k - 1 gaps.
            for (int r = r0; r < r1; r++)
            {
                h += g.RowH[r];
                if (!g.AnyRowCollapsed || !g.RowCollapsed[r])
                {
                    visible++;
                }
            }

            return h + ((visible >= 1 ? visible - 1 : 0) * vs);
        }

        /// <summary>
        /// Flags the columns and rows hidden by a collapsed visibility - through their column
        /// nodes, their own row or their row group - and counts the visible ones.
        /// </summary>
        private static void MarkCollapsedTracks(TableGrid g)
        {
            int nc = g.NCols;
            int nr = g.RowCount;
            // Every flag is cleared first because the grid is reused from the pool.
            g.AnyColCollapsed = g.AnyRowCollapsed = false;
            for (int c = 0; c < nc; c++)
            {
                g.ColCollapsed[c] = false;
            }

            for (int n = 0; n < g.ColNodeCount; n++)
            {
                ref var cn = ref g.ColNodes[n];
                if (cn.Node.Style.VisibilityCollapse)
                {
                    // A column element's span is cut at the grid's column count.
                    for (int c = cn.Start; c < cn.Start + cn.Span && c < nc; c++)
                    {
                        g.ColCollapsed[c] = true;
                        g.AnyColCollapsed = true;
                    }
                }
            }

            for (int r = 0; r < nr; r++)
            {
                ref var row = ref g.Rows[r];
                // The null-conditional reads let anonymous rows and groups, which have no node,
                // count as not collapsed.
                bool collapsed = row.Node?.Style?.VisibilityCollapse == true
                                 || g.Groups[row.Group].Node?.Style?.VisibilityCollapse == true;
                g.RowCollapsed[r] = collapsed;
                if (collapsed)
                {
                    g.AnyRowCollapsed = true;
                }
            }

            int visibleCols = nc;
            if (g.AnyColCollapsed)
            {
                for (int c = 0; c < nc; c++)
                {
                    if (g.ColCollapsed[c])
                    {
                        visibleCols--;
                    }
                }
            }

            int visibleRows = nr;
            if (g.AnyRowCollapsed)
            {
                for (int r = 0; r < nr; r++)
                {
                    if (g.RowCollapsed[r])
                    {
                        visibleRows--;
                    }
                }
            }

            // These visible counts drive the spacing totals and the even height share in
            // ComputeTable.
            g.VisibleCols = visibleCols;
            g.VisibleRows = visibleRows;
        }

        /// <summary>
        /// Forms the grid from the table's children.
        /// </summary>
        private void BuildTableGrid(LayoutNode table, TableGrid g, bool perform)
        {
            var kids = RentList();
            CollectChildren(table, kids, perform);
            var bodies = RentList();
            LayoutNode head = null, foot = null;
            int nImpCols = 0;
            for (int i = 0; i < kids.Count; i++)
            {
                var c = kids[i];
                var ds = c.Style;
                if (ds.IsOutOfFlow)
                {
                    // Out-of-flow children are kept in the grid's list rather than placed as table
                    // parts.
                    g.OutOfFlow.Add(c);
                    continue;
                }

                switch (ds.Display)
                {
                    case Display.TableColumnGroup:
                        // The running column count nImpCols passes through each column element and
                        // column group.
                        nImpCols = AddColumnGroup(g, c, nImpCols, perform);
                        continue;
                    case Display.TableColumn:
                        nImpCols = AddColumn(g, c, nImpCols, perform, -1);
                        continue;
                    case Display.TableCaption:
                        // captions are laid out by the table wrapper; a bare table hides them
                        if (perform)
                        {
                            HideSubtree(c);
                        }

                        continue;
                    case Display.TableHeaderGroup:
                        if (head == null)
                        {
                            // the first header group leads; later ones are body groups
                            head = c;
                            continue;
                        }

                        break;
                    case Display.TableFooterGroup:
                        // the first footer group trails; later ones are body groups
                        if (foot == null)
                        {
                            foot = c;
                            continue;
                        }

                        break;
                }

                // Everything else goes to bodies in source order, including rows, loose cells and
                // any header or footer group after the first.
                bodies.Add(c);
            }

            // At least one column slot is ensured even when there are no column elements, while
            // NCols keeps the true count, which may be 0.
            g.EnsureCols(nImpCols > 0 ? nImpCols : 1);
            g.NCols = nImpCols;
            if (head != null)
            {
                // The header group always comes first and the footer last, whatever their position
                // among the children.
                AddRowGroup(g, head, perform);
            }

            // group layer: consecutive runs of loose rows still form their own tbody
            int impGroup = -1;
            int impCursor = 0;
            int implicitRow = -1;
            for (int i = 0; i < bodies.Count; i++)
            {
                var c = bodies[i];
                if (IsRowGroup(c.Style.Display))
                {
                    // A real row group closes any open implicit group, and the next loose child
                    // opens a new one.
                    if (impGroup >= 0)
                    {
                        EndGroup(g, impGroup);
                    }

                    impGroup = implicitRow = -1;
                    AddRowGroup(g, c, perform);
                    continue;
                }

                if (impGroup < 0)
                {
                    // An implicit group has no node and starts with fresh occupancy through
                    // ResetOcc.
                    impGroup = g.AddGroup(null);
                    implicitRow = -1;
                    ResetOcc(g);
                }

                AddGroupChild(g, impGroup, c, perform, ref implicitRow, ref impCursor);
            }

            if (impGroup >= 0)
            {
                EndGroup(g, impGroup);
            }

            if (foot != null)
            {
                AddRowGroup(g, foot, perform);
            }

            ReturnList(bodies);
            ReturnList(kids);
        }

        private void AddRowGroup(TableGrid g, LayoutNode groupNode, bool perform)
        {
            // Each row group gets fresh occupancy through ResetOcc, so cells do not carry over
            // between groups.
            int gi = g.AddGroup(groupNode);
            ResetOcc(g);
            int row = -1; // anonymous-row collection: loose cells pool into one row created lazily
            int cursor = 0;
            var kids = RentList();
            CollectChildren(groupNode, kids, perform);
            for (int i = 0; i < kids.Count; i++)
            {
                var c = kids[i];
                if (c.Style.IsOutOfFlow)
                {
                    // An out-of-flow child inside a group gets a static position and is not
                    // entered in the grid.
                    SetPartStaticPosition(c);
                    continue;
                }

                AddGroupChild(g, gi, c, perform, ref row, ref cursor);
            }

            ReturnList(kids);
            // EndGroup runs only after every child of the group has been added.
            EndGroup(g, gi);
        }

        /// <summary>
        /// One child of a row group. A <see cref="Display.TableRow"/> child is a row of its own;
        /// column, column-group, caption and row-group children are hidden; any other child is a
        /// loose cell that pools into the group's single implicit row while
        /// <paramref name="implicitRow"/><c>&gt;=0</c>.
        /// </summary>
        private void AddGroupChild(TableGrid g, int gi, LayoutNode c, bool perform, ref int implicitRow,
            ref int implicitCursor)
        {
            var d = c.Style.Display;
            if (d == Display.TableRow)
            {
                // A real row ends pooling, so loose cells after it open a new implicit row.
                implicitRow = -1;
                int r = g.AddRow(c, gi, RowMinHeight(c));
                g.Groups[gi].Count++;
                var cells = RentList();
                CollectChildren(c, cells, perform);
                // Each real row has its own cursor, and PlaceCell returns the position where the
                // next cell starts.
                int cursor = 0;
                for (int i = 0; i < cells.Count; i++)
                {
                    var cell = cells[i];
                    if (cell.Style.IsOutOfFlow)
                    {
                        SetPartStaticPosition(cell);
                        continue;
                    }

                    cursor = PlaceCell(g, gi, r, cell, cursor);
                }

                ReturnList(cells);
                return;
            }

            if (d == Display.TableColumnGroup || d == Display.TableColumn || d == Display.TableCaption ||
                IsRowGroup(d))
            {
                // table-internal box out of place: hidden
                if (perform)
                {
                    // These boxes are hidden only on the perform pass; a size pass skips them.
                    HideSubtree(c);
                }

                return;
            }

            // loose cell: goes into the group's anonymous row
            if (implicitRow < 0)
            {
                // An implicit row has no node, a minimum height of 0, and its own cursor starting
                // at 0.
                implicitRow = g.AddRow(null, gi, 0f);
                g.Groups[gi].Count++;
                implicitCursor = 0;
            }

            implicitCursor = PlaceCell(g, gi, implicitRow, c, implicitCursor);
        }
    }
}
