using System;
using static JalleDor.Layout.LayoutMath;

namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{
    // Scratch pools. The flex item array is rented and returned once the container is done
    // (or on the WidthOnly early-outs), so the common path allocates nothing per call.
    // Only the items actually used are cleared on return.
    private FlexItem[] RentItems(int n)
    {
        // A too-small pooled array is dropped and replaced, growing to max(n, 2×old). Example:
        // pooled length 8, n = 10 gives 16; n = 20 gives 20.
        var a = _itemPool.Count > 0 ? _itemPool.Pop() : new FlexItem[Math.Max(n, 8)];
        return a.Length < n ? new FlexItem[Math.Max(n, a.Length * 2)] : a;
    }

    private void ReturnItems(FlexItem[] a, int count)
    {
        // Clearing drops the LayoutNode references held by used items. Entries past count were
        // already cleared when earlier users returned the array.
        Array.Clear(a, 0, count);
        _itemPool.Push(a);
    }

    // The line array is rented per call and pushed back to its pool at the end of ComputeFlex.
    private FlexLine[] RentLines(int n)
    {
        // Line arrays are pushed back without clearing. Only entries below the returned line count
        // are read afterwards.
        var a = _linePool.Count > 0 ? _linePool.Pop() : new FlexLine[Math.Max(n, 4)];
        return a.Length < n ? new FlexLine[Math.Max(n, a.Length * 2)] : a;
    }

    /// <summary>
    /// CSS Flexbox formatting context (CSS Flex-1 §9): measure flex base sizes, run flexible-length
    /// resolution, compute cross sizes and all alignment axes, then lay out each item once at its
    /// used size. Reads only <see cref="LayoutStyle"/>.
    /// </summary>
    private LayoutOutput ComputeFlex(LayoutNode node, in LayoutInput input)
    {
        var style = node.Style;
        BoxEdges padding = ResolvePadding(style, input.ParentWidth);
        BoxEdges border = ResolveBorder(style);
        float padBorderW = padding.Horizontal + border.Horizontal;
        float padBorderH = padding.Vertical + border.Vertical;

        // Resolved own sizes drive the flex base size for items that need content/percent.
        StyleSizes own;
        if (input.Sizing == SizingMode.Inherent)
            ResolveSizes(node, input.ParentWidth, input.ParentHeight, padBorderW, padBorderH, out own, float.NaN, float.NaN);
        else
            own = StyleSizes.Unconstrained(padBorderW, padBorderH);

        // A size supplied by the caller takes precedence over the style-resolved one.
        float width = Or(input.KnownWidth, own.ClampedWidth);
        float height = Or(input.KnownHeight, own.ClampedHeight);
        if (input.Sizing == SizingMode.Inherent)
        {
            // A max at or below the min fixes the size whatever the content, and the min wins.
            // Example: min 100, max 80 gives 100.
            if (!IsDef(width) && own.MaxWidth <= own.MinWidth) width = own.MinWidth;
            if (!IsDef(height) && own.MaxHeight <= own.MinHeight) height = own.MinHeight;
            RatioAsMinHeight(style, ref width, ref height, padBorderW, padBorderH, ref own, input.KnownHeight);
        }

        // A size-only query whose sizes are already known needs no further work.
        bool perform = input.IsPerform;
        bool wantBaseline = input.RequestBaseline || input.RequestLastBaseline;
        // Nothing has been rented yet, so this early-out has no pools to return.
        if (!perform
            && IsDef(width) && (IsDef(height) || input.WidthOnly)
            && !wantBaseline)
            return new LayoutOutput(width, height, float.NaN);

        bool rtl = style.Direction == Direction.Rtl;
        // Row: main = used width, cross = used height. Column: main = used height,
        // cross = used width.
        FlexCtx ctx = default;
        ctx.IsRow = style.FlexDirection is FlexDirection.Row or FlexDirection.RowReverse;
        ctx.Wrap = style.FlexWrap != FlexWrap.NoWrap;
        // Reverse flags (spec §5.1) with direction folded in for the inline axis.
        ctx.MainReversed = ctx.IsRow
            ? (style.FlexDirection == FlexDirection.RowReverse) != rtl
            : style.FlexDirection == FlexDirection.ColumnReverse;
        // For a row, MainReversed is row-reverse XOR rtl. A column's cross axis is the inline
        // axis, so rtl flips it and wrap-reverse flips it again. Example: column + rtl +
        // wrap-reverse is not cross-reversed.
        ctx.CrossReversed = (!ctx.IsRow && rtl) != (style.FlexWrap == FlexWrap.WrapReverse);

        // The container's own margins shrink the available space handed to its content.
        BoxEdges margin = ResolveMargin(style, input.ParentWidth, out int margAutoBits);

        // Gather the children and sort them by `order`; out-of-flow children only get their
        // static position recorded during a perform.
        var childList = RentList();
        CollectChildren(node, childList, perform);
        SortByOrder(childList);

        // A column container of unknown width takes its width from its children's intrinsic widths.
        if (!ctx.IsRow && !IsDef(width))
        {
            width = Clamp(BlockIntrinsicWidth(childList,
                    input.AvailableWidth.Shrink(margin.Horizontal + padBorderW)) + padBorderW,
                own.MinWidth, own.MaxWidth);
            // Items and lines are not rented yet, so only the child list goes back.
            if (input.WidthOnly) { ReturnList(childList); return new LayoutOutput(width, float.NaN, float.NaN); }
            if (input.Sizing == SizingMode.Inherent)
                RatioAsMinHeight(style, ref width, ref height, padBorderW, padBorderH, ref own, input.KnownHeight);
        }

        // Floored at 0 so padding plus border wider than the box cannot give a negative content
        // size. Example: width 10, padBorderW 16 gives 0.
        float availInnerW = IsDef(width) ? Math.Max(0, width - padBorderW) : float.NaN;
        float availInnerH = IsDef(height) ? Math.Max(0, height - padBorderH) : float.NaN;
        var innerW = IsDef(availInnerW) ? AvailableSpace.Definite(availInnerW) : input.AvailableWidth.Shrink(margin.Horizontal + padBorderW);
        var innerH = IsDef(availInnerH) ? AvailableSpace.Definite(availInnerH) : input.AvailableHeight.Shrink(margin.Vertical + padBorderH);
        ctx.PctW = availInnerW;
        ctx.PctH = availInnerH;
        ctx.InnerMain = ctx.IsRow ? availInnerW : availInnerH;
        ctx.InnerCross = ctx.IsRow ? availInnerH : availInnerW;
        ctx.AvailMain = ctx.IsRow ? innerW : innerH;
        ctx.AvailCross = ctx.IsRow ? innerH : innerW;

        var availMainSpace = ctx.AvailMain;
        float pbMain = ctx.IsRow ? padBorderW : padBorderH;
        float pbCross = ctx.IsRow ? padBorderH : padBorderW;
        // Container min/max are border-box values; subtracting padding+border gives content-box
        // limits, floored at 0.
        float minMain = Math.Max(0, (ctx.IsRow ? own.MinWidth : own.MinHeight) - pbMain);
        float maxMain = Math.Max(0, (ctx.IsRow ? own.MaxWidth : own.MaxHeight) - pbMain);
        float minCross = Math.Max(0, (ctx.IsRow ? own.MinHeight : own.MinWidth) - pbCross);
        float maxCross = Math.Max(0, (ctx.IsRow ? own.MaxHeight : own.MaxWidth) - pbCross);

        // The gap between items on a line is column-gap in a row but row-gap in a column.
        LengthPercentage columnGap = ctx.IsRow ? style.ColumnGap : style.RowGap;
        LengthPercentage rowGap = ctx.IsRow ? style.RowGap : style.ColumnGap;
        ctx.MainGap = Math.Max(0, columnGap.ResolveOrZero(ctx.InnerMain));
        ctx.CrossGap = Math.Max(0, rowGap.ResolveOrZero(ctx.InnerCross));

        var itemScratch = RentItems(childList.Count);
        int n = 0;
        for (int i = 0; i < childList.Count; i++)
        {
            var child = childList[i];
            if (child.Style.IsOutOfFlow) continue;
            InitItem(ref ctx, style, rtl, ref itemScratch[n++], child);
        }
        // Determine every item's flex base size before the lines are collected.
        for (int i = 0; i < n; i++) DetermineBaseSize(ref ctx, ref itemScratch[i]);

        // At least one slot, so lines[0] exists even with no in-flow items.
        var lines = RentLines(Math.Max(1, n));

        // Flex line length: a definite main size for the collector; otherwise the available
        // space (main-size definiteness). Nowrap uses ∞ so the grouping is a no-op.
        float lineLength;
        // Row at min-content uses length 0, so each item starts its own line. Row with definite
        // available space uses that space clamped to [minMain, maxMain]: available 500, min 100,
        // max 300 gives 300.
        if (!ctx.Wrap) lineLength = float.PositiveInfinity;
        else if (IsDef(ctx.InnerMain)) lineLength = ctx.InnerMain;
        else if (ctx.IsRow && ctx.AvailMain.Kind == AvailableSpaceKind.MinContent) lineLength = 0;
        else if (ctx.IsRow && ctx.AvailMain.IsDefinite)
            lineLength = Math.Max(minMain, Math.Min(ctx.AvailMain.Value, maxMain));
        else lineLength = Math.Max(minMain, maxMain);

        int lineCount = CollectLines(ref ctx, itemScratch, n, lines, lineLength);

        // ---- Main size: intrinsic when the main size is unknown (shrink-wrap) -----------------
        // A row uses its min-/max-/fit-content size; a column the largest line sum of the items'
        // outer hypothetical sizes plus gaps.
        bool mainWasIndefinite = !IsDef(ctx.InnerMain);
        if (mainWasIndefinite)
        {
            float flooredMainContent;
            if (ctx.IsRow)
            {
                switch (availMainSpace.Kind)
                {
                    case AvailableSpaceKind.MinContent:
                        flooredMainContent = IntrinsicMain(ref ctx, itemScratch, n, AvailableSpaceKind.MinContent);
                        break;
                    case AvailableSpaceKind.MaxContent:
                        flooredMainContent = IntrinsicMain(ref ctx, itemScratch, n, AvailableSpaceKind.MaxContent);
                        break;
                    default:
                        float maxMainContent = IntrinsicMain(ref ctx, itemScratch, n, AvailableSpaceKind.MaxContent);
                        float availMain = availMainSpace.Value;
                        // Fit-content is min(max-content, max(min-content, available)). Example:
                        // max 600, min 200, available 400 gives 400; available 100 gives 200.
                        // Min-content is only computed when max-content does not fit.
                        flooredMainContent = maxMainContent <= availMain
                            ? maxMainContent
                            : Math.Min(maxMainContent, Math.Max(IntrinsicMain(ref ctx, itemScratch, n, AvailableSpaceKind.MinContent), availMain));
                        break;
                }
            }
            else
            {
                float mc = 0;
                for (int line = 0; line < lineCount; line++)
                {
                    // Gaps sit between items only; an empty line has none.
                    float s = ctx.MainGap * Math.Max(0, lines[line].Count - 1);
                    int end = lines[line].Start + lines[line].Count;
                    for (int j = lines[line].Start; j < end; j++)
                    {
                        ref var it = ref itemScratch[j];
                        s += it.Hypothetical + it.MarginMainStart + it.MarginMainEnd;
                    }
                    mc = Math.Max(mc, s);
                }
                flooredMainContent = mc;
            }

            // A content-sized column passes its border-box content height through the style's
            // sizing rules. Other cases only clamp to min/max.
            if (!ctx.IsRow && input.Sizing == SizingMode.Inherent)
            {
                height = ResolveIntrinsicHeight(style, in own, flooredMainContent + padBorderH, input.ParentHeight, padBorderH);
                ctx.InnerMain = Math.Max(0, height - padBorderH);
            }
            else
            {
                ctx.InnerMain = Math.Max(0, Clamp(flooredMainContent, minMain, maxMain));
                if (ctx.IsRow) width = ctx.InnerMain + padBorderW; else height = ctx.InnerMain + padBorderH;
            }
            // The main size is now definite, so a percentage main gap first resolved against NaN
            // is resolved again.
            ctx.AvailMain = AvailableSpace.Definite(ctx.InnerMain);
            ctx.MainGap = Math.Max(0, columnGap.ResolveOrZero(ctx.InnerMain));
        }

        // Every exit after renting must return all three scratch buffers.
        if (input.WidthOnly)
        {
            ReturnItems(itemScratch, n);
            _linePool.Push(lines);
            ReturnList(childList);
            return new LayoutOutput(width, float.NaN, float.NaN);
        }

        // ---- Second pass for shrink-wrapped rows ------------------------------------------
        // The row's inner width is now known, so percentages resolve against it. Items whose flex
        // basis depends on that width are set up again, and lines are re-collected at the final width.
        if (mainWasIndefinite && ctx.IsRow)
        {
            ctx.PctW = ctx.InnerMain;
            bool rebase = false;
            for (int i = 0; i < n && !rebase; i++)
            {
                var itemNode = itemScratch[i].Node;
                // Bit 0 of _basisFlags, or a percent/calc/calc-size flex-basis, means the base
                // size was computed while PctW was still NaN and must be redone.
                rebase = (itemNode._basisFlags & 1) != 0
                    || itemNode.Style.FlexBasis.Kind is DimensionKind.Percent or DimensionKind.Calc or DimensionKind.CalcSize;
            }
            if (rebase)
            {
                // All items are rebuilt, not just the affected ones, because InitItem also
                // resolved margins and padding against the old PctW. n comes out the same, since
                // the same in-flow children are visited.
                Array.Clear(itemScratch, 0, n);
                n = 0;
                for (int i = 0; i < childList.Count; i++)
                {
                    var child = childList[i];
                    if (child.Style.IsOutOfFlow) continue;
                    InitItem(ref ctx, style, rtl, ref itemScratch[n++], child);
                }
                for (int i = 0; i < n; i++) DetermineBaseSize(ref ctx, ref itemScratch[i]);
            }
            // Wrapping lines must break at the final width, and new base sizes need fresh lines.
            // Nowrap keeps ∞, so it still yields one line.
            if (ctx.Wrap || rebase)
                lineCount = CollectLines(ref ctx, itemScratch, n, lines, ctx.Wrap ? ctx.InnerMain : float.PositiveInfinity);
        }

        // Flexible length resolution + definite cross sizing (§9.7–9.9).
        for (int line = 0; line < lineCount; line++) ResolveFlexibleLengths(ref ctx, itemScratch, lines[line]);

        // Per-item hypothetical cross size.
        for (int i = 0; i < n; i++)
        {
            ref var it = ref itemScratch[i];
            var crossDim = ctx.IsRow ? it.Node.Style.Height : it.Node.Style.Width;
            // A definite cross size is just clamped. The stretch branch needs a single line of
            // definite cross size and no auto cross margins, because the line size must be known
            // before any measuring.
            if (IsDef(it.SizeCross)) it.HypCross = Clamp(it.SizeCross, it.MinCross, it.MaxCross);
            else if (it.Align == 0 && BehavesAsAutoCross(crossDim)
                     && !ctx.Wrap && IsDef(ctx.InnerCross)
                     && !it.AutoCrossStart && !it.AutoCrossEnd)
                // Stretched item in a single line of definite cross size.
                it.HypCross = ItemMeasureCross(ref ctx, ref it);
            else
            {
                // Measure at the item's main size; leaf items with a measure function in a row
                // report their (last) baseline in the same call.
                bool wantsItemBaseline = ctx.IsRow && it.Align == 4
                                       && it.Node.Measure is not null && it.Node.ChildCount == 0;
                bool wantsItemLastBaseline = ctx.IsRow && it.Align == 5
                                             && it.Node.Measure is not null && it.Node.ChildCount == 0;
                var itemOut = MeasureItem(ref ctx, it.Node, it.Target, float.NaN, SizingMode.Inherent,
                    wantsItemBaseline, wantsItemLastBaseline);
                it.HypCross = ctx.IsRow ? itemOut.Height : itemOut.Width;
                // With no reported baseline, the item's bottom edge (its hypothetical cross size)
                // is used. Baseline is stored from the margin-box cross start.
                if (wantsItemBaseline)
                    it.Baseline = it.MarginCrossStart + (IsDef(itemOut.Baseline) ? itemOut.Baseline : it.HypCross);
                else if (wantsItemLastBaseline)
                    it.Baseline = it.MarginCrossStart + (IsDef(itemOut.Last) ? itemOut.Last : it.HypCross);
            }
        }

        // Baseline-aligned items not measured above get their baseline at their hypothetical
        // cross size.
        for (int i = 0; i < n; i++)
        {
            ref var it = ref itemScratch[i];
            // This mirrors the measure condition above. Items already given a baseline there are
            // not measured twice.
            bool measuredAbove = !IsDef(it.SizeCross) && it.Node.Measure is not null && it.Node.ChildCount == 0;
            if (measuredAbove) continue;
            if (it.Align == 4)
            {
                var baselineOut = MeasureItem(ref ctx, it.Node, it.Target, it.HypCross, SizingMode.Inherent, true, false);
                it.Baseline = it.MarginCrossStart + (IsDef(baselineOut.Baseline) ? baselineOut.Baseline : it.HypCross);
            }
            else if (it.Align == 5)
            {
                var lastOut = MeasureItem(ref ctx, it.Node, it.Target, it.HypCross, SizingMode.Inherent, false, true);
                it.Baseline = it.MarginCrossStart + (IsDef(lastOut.Last) ? lastOut.Last : it.HypCross);
            }
        }

        // Pack each line to its cross size. A single non-wrapping line with a definite cross
        // size packs to exactly that size; the content might overflow it.
        for (int line = 0; line < lineCount; line++)
        {
            ref var lineRef = ref lines[line];
            float maxContent = 0, ascent = 0, descent = 0, lastAscent = 0, lastDescent = 0;
            int end = lineRef.Start + lineRef.Count;
            for (int i = lineRef.Start; i < end; i++)
            {
                ref var it = ref itemScratch[i];
                // Example of the baseline group: item A has baseline 12 and outer size 20 (12/8);
                // item B has baseline 20 and outer size 24 (20/4). The group needs 20 + 8 = 28,
                // more than either item alone.
                float packed = it.HypCross + it.MarginCrossStart + it.MarginCrossEnd;
                // Baseline groups contribute ascent + descent; other items their outer cross size.
                if (it.Align == 4)
                {
                    ascent = Math.Max(ascent, it.Baseline);
                    descent = Math.Max(descent, packed - it.Baseline);
                }
                else if (it.Align == 5)
                {
                    lastAscent = Math.Max(lastAscent, it.Baseline);
                    lastDescent = Math.Max(lastDescent, packed - it.Baseline);
                }
                else maxContent = Math.Max(maxContent, packed);
            }
            lineRef.MaxBaseline = ascent;
            lineRef.MaxLastBelow = lastDescent;
            // The nowrap definite case ignores content, so items may overflow the line.
            if (!ctx.Wrap && IsDef(ctx.InnerCross)) lineRef.Cross = ctx.InnerCross;
            else
            {
                // The largest of the plain items and the two baseline groups; a single line is
                // clamped to the container's min/max cross size.
                lineRef.Cross = Math.Max(maxContent, Math.Max(ascent + descent, lastAscent + lastDescent));
                if (!ctx.Wrap) lineRef.Cross = Clamp(lineRef.Cross, minCross, maxCross);
            }
        }

        // ---- align-content ---------------------------------------------------------------
        // `normal`/`stretch` share positive free cross space equally among wrapped lines.
        if (ctx.Wrap)
        {
            // The high bits carry the safe/unsafe flags and are masked off.
            var ac = (AlignContent)((byte)style.AlignContent & 0x3F);
            if (ac == AlignContent.Normal || ac == AlignContent.Stretch)
            {
                // With an indefinite cross size, only the container's min cross size can leave
                // free space.
                float total = IsDef(ctx.InnerCross) ? ctx.InnerCross : minCross;
                float acTotal = ctx.CrossGap * (lineCount - 1);
                for (int line = 0; line < lineCount; line++) acTotal += lines[line].Cross;
                float free = total - acTotal;
                if (free > 0f)
                    for (int line = 0; line < lineCount; line++) lines[line].Cross += free / lineCount;
            }
        }

        // ---- move final cross sizes back (stretch) ---------------------------------------
        for (int line = 0; line < lineCount; line++)
        {
            int end = lines[line].Start + lines[line].Count;
            for (int i = lines[line].Start; i < end; i++)
            {
                ref var it = ref itemScratch[i];
                var crossDim = ctx.IsRow ? it.Node.Style.Height : it.Node.Style.Width;
                // Stretched items without a definite cross size or auto cross margins fill their line.
                if (it.Align == 0 && !IsDef(it.SizeCross)
                    && !it.AutoCrossStart && !it.AutoCrossEnd)
                {
                    // An auto cross size fills the line; calc-size(auto, ...) is evaluated against it.
                    float forCross = lines[line].Cross - it.MarginCrossStart - it.MarginCrossEnd;
                    // Unlike the hypothetical pass, this also stretches items in wrapped lines, to
                    // the line's cross size minus cross margins.
                    if (BehavesAsAutoCross(crossDim))
                    {
                        it.TargetCross = Clamp(forCross, it.MinCross, it.MaxCross);
                    }
                    else if (crossDim.Kind == DimensionKind.CalcSize
                             && crossDim.CalcSize.Basis == CalcSizeBasis.Auto)
                    {
                        float pctCross = ctx.IsRow ? ctx.PctH : ctx.PctW;
                        float calcHeight = EvaluateCalcSizeHeight(it.Node.Style, crossDim,
                            Math.Max(0, forCross), pctCross, it.PbCross, it.HypCross);
                        it.TargetCross = Clamp(calcHeight, it.MinCross, it.MaxCross);
                    }
                    else it.TargetCross = it.HypCross;
                }
                else it.TargetCross = it.HypCross;
            }
        }

        // ---- justify-content on the main axis, align-self on the cross axis ----------------
        bool mainFlipped = ctx.MainReversed != (ctx.IsRow && rtl);
        // mainFlipped undoes the rtl fold that MainReversed applied to rows, so it is true exactly
        // for row-reverse and column-reverse. Example: row-reverse in rtl gives MainReversed false
        // but mainFlipped true.
        var justify = MapJustify(style.JustifyContent, mainFlipped, out bool juStart);
        for (int line = 0; line < lineCount; line++)
        {
            AlignMain(ref ctx, itemScratch, lines[line], justify, juStart, mainFlipped);
        }
        // The same cancellation makes crossFlipped true exactly when flex-wrap is wrap-reverse,
        // whatever the direction.
        bool crossFlipped = ctx.CrossReversed != (!ctx.IsRow && rtl);
        for (int line = 0; line < lineCount; line++)
        {
            AlignCross(itemScratch, lines[line], crossFlipped);
        }

        // Container cross size from the packed lines when it was not definite.
        float totalCross = ctx.CrossGap * (lineCount - 1);
        // Total includes the gaps between lines.
        for (int line = 0; line < lineCount; line++) totalCross += lines[line].Cross;
        if (!IsDef(ctx.InnerCross))
        {
            if (ctx.IsRow && input.Sizing == SizingMode.Inherent)
            {
                height = ResolveIntrinsicHeight(style, in own, totalCross + padBorderH, input.ParentHeight, padBorderH);
                ctx.InnerCross = Math.Max(0, height - padBorderH);
            }
            else
            {
                ctx.InnerCross = Math.Max(0, Clamp(totalCross, minCross, maxCross));
                if (ctx.IsRow) height = ctx.InnerCross + padBorderH; else width = ctx.InnerCross + padBorderW;
            }
        }

        // Place the lines on the cross axis: align-content distributes the free space (which may
        // be negative) among wrapped lines; a single non-wrapping line sits at 0.
        if (ctx.Wrap)
        {
            var alignContent = MapAlignContent(style.AlignContent, crossFlipped, out bool acSpaces);
            // Negative free space is passed through, so lines can overflow on either side.
            Distribute(alignContent, ctx.InnerCross - totalCross, lineCount, acSpaces, crossFlipped,
                out float lineLead, out float lineGap);
            float cursor = lineLead;
            for (int line = 0; line < lineCount; line++)
            {
                lines[line].Offset = cursor;
                cursor += lines[line].Cross + ctx.CrossGap + lineGap;
            }
        }
        else lines[0].Offset = 0;

        // ---- final positioning ----------------------------------------------------------
        float containerBaseline = float.NaN;
        float containerLast = float.NaN;
        bool anyBaselineItem = false;
        {
            var firstLine = lines[0];
            int start = firstLine.Start;
            int end = start + firstLine.Count;
            for (int i = start; i < end; i++)
            {
                // If the first line has baseline-aligned items, the container baseline comes from
                // them. Otherwise it comes from the first item.
                if (itemScratch[i].Align == 4) { anyBaselineItem = true; break; }
            }
        }
        ref var lastLine = ref lines[lineCount - 1];
        bool anyLastBaselineItem = false;
        // The last line is scanned only on request. The first-line scan always runs because the
        // perform pass uses it too.
        if (input.RequestLastBaseline)
        {
            int start = lastLine.Start;
            int end = start + lastLine.Count;
            for (int i = start; i < end; i++)
            {
                if (itemScratch[i].Align == 5) { anyLastBaselineItem = true; break; }
            }
        }

        if (perform)
        {
            float maxRight = 0, maxBottom = 0;
            for (int line = 0; line < lineCount; line++)
            {
                int start = lines[line].Start;
                int end = start + lines[line].Count;
                for (int i = start; i < end; i++)
                {
                    ref var it = ref itemScratch[i];
                    // Final pass: every item is laid out exactly once at its used target.
                    ItemPosition(ref ctx, in it, in lines[line],
                        width, height, in padding, in border,
                        out float mainStart, out float crossStart);
                    // Percentages resolve against the container's content box as it was before the
                    // cross size was derived.
                    var childInput = new LayoutInput
                    {
                        KnownWidth = ctx.IsRow ? it.Target : it.TargetCross,
                        KnownHeight = ctx.IsRow ? it.TargetCross : it.Target,
                        ParentWidth = ctx.PctW, ParentHeight = ctx.PctH,
                        AvailableWidth = ctx.IsRow ? ctx.AvailMain : ctx.AvailCross,
                        AvailableHeight = ctx.IsRow ? ctx.AvailCross : ctx.AvailMain,
                        Mode = RunMode.PerformLayout,
                        Sizing = SizingMode.Inherent
                    };
                    var childOut = ComputeNode(it.Node, in childInput);

                    var child = it.Node;
                    RelativeOffset(child.Style, ctx.PctW, ctx.PctH, rtl,
                        out float relDx, out float relDy);
                    // The relative offset moves only this child; siblings and the container extent
                    // use the offset position too.
                    child._x = mainStart + relDx;
                    child._y = crossStart + relDy;
                    child._margin = PhysicalMargins(ref ctx, in it);
                    AccumulateExtent(child, ref maxRight, ref maxBottom);
                    // Only the first line supplies the container baseline, taken from the first
                    // item that gives a defined value.
                    if (line == 0 && !IsDef(containerBaseline))
                        containerBaseline = ContainerBaselineCandidate(anyBaselineItem, in it, crossStart, in childOut);
                }
            }

            // Record the used item sizes and positions when requested.
            if (RecordUsedTracks) RecordFlexTracks(node, itemScratch, n, ctx.IsRow, padding.Left + border.Left, padding.Top + border.Top);

            // Static positions need the final container width and height, so they are set after
            // the in-flow items.
            for (int i = 0; i < childList.Count; i++)
            {
                var child = childList[i];
                if (!child.Style.IsOutOfFlow) continue;
                SetFlexStaticPosition(ref ctx, style, rtl, child, width, height, in padding, in border);
            }

            FinishContainer(node, width, height, containerBaseline, in padding, in border, maxRight, maxBottom);
        }
        else if (input.RequestBaseline || input.RequestLastBaseline)
        {
            // Size-only pass that still needs the container's baselines: position the relevant
            // items and measure them where their baseline is not known yet.
            if (n > 0)
            {
                if (input.RequestBaseline)
                {
                    int start = lines[0].Start;
                    int end = start + lines[0].Count;
                    for (int i = start; i < end && !IsDef(containerBaseline); i++)
                    {
                        ref var it = ref itemScratch[i];
                        // Baseline items already carry it.Baseline and need only positioning.
                        // Otherwise the first item is measured for its baseline.
                        if (anyBaselineItem && it.Align != 4) continue;
                        ItemPosition(ref ctx, in it, in lines[0],
                            width, height, in padding, in border,
                            out _, out float crossStartIn);
                        var baselineOut = anyBaselineItem
                            ? default
                            : MeasureItem(ref ctx, it.Node, it.Target, it.TargetCross, SizingMode.Inherent, true, false);
                        containerBaseline = ContainerBaselineCandidate(anyBaselineItem, in it, crossStartIn, in baselineOut);
                    }
                }
                if (input.RequestLastBaseline)
                {
                    for (int i = lastLine.Start + lastLine.Count - 1; i >= lastLine.Start && !IsDef(containerLast); i--)
                    {
                        ref var it = ref itemScratch[i];
                        if (anyLastBaselineItem && it.Align != 5) continue;
                        ItemPosition(ref ctx, in it, in lastLine,
                            width, height, in padding, in border,
                            out _, out float crossStartIn);
                        // it.Baseline includes the cross-start margin, so that margin is removed
                        // before adding the item's position.
                        if (anyLastBaselineItem)
                            containerLast = crossStartIn + (it.Baseline - it.MarginCrossStart);
                        else
                        {
                            var lastOut = MeasureItem(ref ctx, it.Node, it.Target, it.TargetCross, SizingMode.Inherent, false, true);
                            // With no last baseline, the item's measured height stands in for it.
                            containerLast = crossStartIn + (IsDef(lastOut.Last) ? lastOut.Last : lastOut.Height);
                        }
                    }
                }
            }
        }

        ReturnItems(itemScratch, n);
        // Return the line array to its pool.
        _linePool.Push(lines);
        ReturnList(childList);

        var result = new LayoutOutput(width, height, containerBaseline);
        // HasLastBaseline only records that it was requested; LastBaseline can still be NaN.
        if (input.RequestLastBaseline) { result.LastBaseline = containerLast; result.HasLastBaseline = true; }
        return result;
    }

    /// <summary>Records each item's used main size and content-box-relative main position on
    /// the container, clearing the other axis' record.</summary>
    private static void RecordFlexTracks(LayoutNode node, FlexItem[] items, int count, bool isRow, float contentLeft, float contentTop)
    {
        // No items: drop this axis' recorded tracks.
        if (count == 0)
        {
            if (isRow) { node._usedTracksX = null; node._usedTrackPositionsX = null; }
            else { node._usedTracksY = null; node._usedTrackPositionsY = null; }
            return;
        }
        float[] sizeArr, posArr;
        // Only one axis keeps a record; the other axis' arrays are nulled.
        if (isRow)
        {
            var existing = node._usedTracksX;
            // An array is reused only when its length matches the item count exactly.
            sizeArr = existing is not null && existing.Length == count ? existing : new float[count];
            var existingPos = node._usedTrackPositionsX;
            posArr = existingPos is not null && existingPos.Length == count ? existingPos : new float[count];
            node._usedTracksY = null;
            node._usedTrackPositionsY = null;
            node._usedTracksX = sizeArr;
            node._usedTrackPositionsX = posArr;
        }
        else
        {
            var existing = node._usedTracksY;
            sizeArr = existing is not null && existing.Length == count ? existing : new float[count];
            var existingPos = node._usedTrackPositionsY;
            posArr = existingPos is not null && existingPos.Length == count ? existingPos : new float[count];
            node._usedTracksX = null;
            node._usedTrackPositionsX = null;
            node._usedTracksY = sizeArr;
            node._usedTrackPositionsY = posArr;
        }
        for (int i = 0; i < count; i++)
        {
            var child = items[i].Node;
            if (isRow)
            {
                sizeArr[i] = Math.Max(0, child._w);
                // Example: child at x 25, padding+border left 10, gives position 15. Index order
                // follows `order` sorting, and _w/_h are read after the perform pass laid each
                // child out.
                posArr[i] = child._x - contentLeft;
            }
            else
            {
                sizeArr[i] = Math.Max(0, child._h);
                posArr[i] = child._y - contentTop;
            }
        }
    }

    private void InitItem(
        ref FlexCtx ctx, LayoutStyle container, bool rtl, ref FlexItem it, LayoutNode c)
    {
        var style = c.Style;
        it.Node = c;
        // Resolve the item's margins and which edges are auto; the physical edges are mapped
        // onto the flex axes below.
        var margin = ResolveMargin(style, ctx.PctW, out int autoBits);
        // Percentage padding and margins resolve against the inline size (PctW) on both axes.
        BoxEdges pad = ResolvePadding(style, ctx.PctW);
        BoxEdges bor = ResolveBorder(style);
        float padBorderW = pad.Horizontal + bor.Horizontal;
        float padBorderH = pad.Vertical + bor.Vertical;
        ResolveSizes(c, ctx.PctW, ctx.PctH, padBorderW, padBorderH, out var sizes, float.NaN, float.NaN);

        bool row = ctx.IsRow;
        // Before mapping, mainStart/mainEnd hold left/right and crossStart/crossEnd hold
        // top/bottom. A column swaps their roles.
        float mainStart = margin.Left, mainEnd = margin.Right, crossStart = margin.Top, crossEnd = margin.Bottom;
        bool autoLeft = (autoBits & 1) != 0;
        bool autoRight = (autoBits & 4) != 0;
        bool autoTop = (autoBits & 2) != 0;
        bool autoBottom = (autoBits & 8) != 0;
        if (row)
        {
            it.MarginMainStart = ctx.MainReversed ? mainEnd : mainStart;
            it.AutoMainStart = ctx.MainReversed ? autoRight : autoLeft;
            it.MarginMainEnd = ctx.MainReversed ? mainStart : mainEnd;
            it.AutoMainEnd = ctx.MainReversed ? autoLeft : autoRight;
            it.MarginCrossStart = ctx.CrossReversed ? crossEnd : crossStart;
            it.AutoCrossStart = ctx.CrossReversed ? autoBottom : autoTop;
            it.MarginCrossEnd = ctx.CrossReversed ? crossStart : crossEnd;
            it.AutoCrossEnd = ctx.CrossReversed ? autoTop : autoBottom;
        }
        else
        {
            it.MarginMainStart = ctx.MainReversed ? crossEnd : crossStart;
            it.AutoMainStart = ctx.MainReversed ? autoBottom : autoTop;
            it.MarginMainEnd = ctx.MainReversed ? crossStart : crossEnd;
            it.AutoMainEnd = ctx.MainReversed ? autoTop : autoBottom;
            it.MarginCrossStart = ctx.CrossReversed ? mainEnd : mainStart;
            it.AutoCrossStart = ctx.CrossReversed ? autoRight : autoLeft;
            it.MarginCrossEnd = ctx.CrossReversed ? mainStart : mainEnd;
            it.AutoCrossEnd = ctx.CrossReversed ? autoLeft : autoRight;
        }
        it.PbMain = row ? padBorderW : padBorderH;
        it.PbCross = row ? padBorderH : padBorderW;
        it.SizeMain = row ? sizes.Width : sizes.Height;
        it.SizeCross = row ? sizes.Height : sizes.Width;
        it.MaxMain = row ? sizes.MaxWidth : sizes.MaxHeight;
        it.MinCross = row ? sizes.MinHeight : sizes.MinWidth;
        it.MaxCross = row ? sizes.MaxHeight : sizes.MaxWidth;
        it.MinMain = row ? sizes.MinWidth : sizes.MinHeight;
        // auto main-size minimum (not a scroll container) resolves at line time.
        var itemMinMain = row ? style.MinWidth : style.MinHeight;
        // Only an auto min main size on a non-scroll container is left unresolved here.
        it.MinResolved = !(itemMinMain.IsAuto && !style.IsScrollContainer);
        // Negative and NaN factors become 0. Huge ones are capped at 1e9 so sums of factors stay
        // finite.
        it.Grow = style.FlexGrow > 0 ? Math.Min(style.FlexGrow, 1e9f) : 0;
        it.Shrink = style.FlexShrink > 0 ? Math.Min(style.FlexShrink, 1e9f) : 0;

        // align-self: the low 6 bits hold the value, the high bits the overflow flags; a zero
        // value falls back to the container's align-items.
        var justify = style.AlignSelf;
        AlignItems itemAlign;
        // `justify` holds align-self here. A zero value inherits the container's align-items,
        // including its flag bits.
        if ((justify & (AlignSelf)0x3F) == 0) itemAlign = container.AlignItems;
        else
        {
            byte safeBit = (byte)((byte)justify & 0xC0);
            itemAlign = (AlignSelf)((byte)justify & 0x3F) switch
            {
                AlignSelf.Normal => AlignItems.Normal,
                AlignSelf.Stretch => AlignItems.Stretch,
                AlignSelf.FlexStart => AlignItems.FlexStart,
                AlignSelf.FlexEnd => AlignItems.FlexEnd,
                AlignSelf.Start => AlignItems.Start,
                AlignSelf.End => AlignItems.End,
                AlignSelf.Center => AlignItems.Center,
                AlignSelf.LastBaseline => AlignItems.LastBaseline,
                _ => AlignItems.Baseline
            } | (AlignItems)safeBit;
        }
        // SafeCross is true only when the flag bits equal Safe exactly.
        it.SafeCross = (itemAlign & (AlignItems)0xC0) == AlignItems.Safe;

        // start/end map onto flex-start/flex-end through the cross-axis reversal.
        bool crossNatural = ctx.CrossReversed == (!row && rtl);
        // crossNatural reduces to "not wrap-reverse", so start maps to flex-start (1) and end to
        // flex-end (2) unless the lines are wrap-reversed. When baseline alignment cannot apply,
        // first baseline falls back to 1, but last baseline falls back to the end side. The `_`
        // arm also catches Baseline and any value not listed.
        itemAlign = (AlignItems)((byte)itemAlign & 0x3F);
        // Byte codes: stretch 0, flex-start 1, flex-end 2, center 3, baseline 4, last baseline 5.
        // Baseline alignment applies only in unreversed rows without auto cross margins.
        it.Align = (byte)(itemAlign switch
        {
            AlignItems.Normal or AlignItems.Stretch => 0,
            AlignItems.FlexStart => 1,
            AlignItems.FlexEnd => 2,
            AlignItems.Start => crossNatural ? 1 : 2,
            AlignItems.End => crossNatural ? 2 : 1,
            AlignItems.Center => 3,
            AlignItems.LastBaseline => row && !ctx.CrossReversed && !it.AutoCrossStart && !it.AutoCrossEnd ? 5 : (crossNatural ? 2 : 1),
            _ => row && !ctx.CrossReversed && !it.AutoCrossStart && !it.AutoCrossEnd ? 4 : 1,
        });
    }
}
