/*
 * Lays out a tree of nodes. Compute records the root and the viewport size, resolves the root's
 * margins, padding, width and offset, and then calls ComputeNode. ComputeNode normalises each
 * input so that equivalent requests share memo entries. It returns the stored final layout for
 * perform runs or a cached size for size queries, and otherwise runs the leaf, flex, grid, table
 * or block algorithm and records the result. ComputeBlock stacks in-flow children vertically and
 * records a static position for each out-of-flow child. LayoutOutOfFlow and WalkOutOfFlow then
 * find the absolute and fixed descendants that escape to a container and place each one through
 * LayoutAbsolute. The _root and viewport fields are shared state that is valid only while Compute
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using JalleDor.Foundation;

namespace JalleDor.Layout;

/// <summary>
/// Computes layout for a tree of nodes. One instance is reusable across computations;
/// each node is dispatched to its block, flex, grid or table algorithm.
/// </summary>
public sealed partial class LayoutEngine
{
    /// <summary>
    /// Bit flags that tell WalkOutOfFlow which kinds of out-of-flow box the current walk may place.
    /// Only the walk that starts at the root carries ModeFixed.
    /// </summary>
    private const int ModeAbs = 1, ModeFixed = 2;
    /// <summary>
    /// Static-position alignments stored in _staticAlignX/_staticAlignY and read by StaticPosition.
    /// </summary>
    internal const byte AlignStart = 0, AlignCenter = 1, AlignEnd = 2;

    /// <summary>
    /// The tree being laid out. Compute sets it and clears it in a finally block, so it is null
    /// between calls. LayoutOutOfFlow and LayoutAbsolute compare against it to detect the viewport
    /// case.
    /// </summary>
    LayoutNode? _root;
    /// <summary>
    /// Root of the previous Compute call. A different root or a changed viewport clears that root's
    /// _hasFinal, so its final layout is redone.
    /// </summary>
    LayoutNode? _lastRoot;
    /// <summary>
    /// Counts every ComputeNode call that misses both the final-layout memo and the size cache and
    /// runs an algorithm.
    /// </summary>
    internal long AlgorithmRuns;
    /// <summary>
    /// Bits of the auto-margin mask that ResolveMargin returns through its out parameter: left,
    /// top, right, bottom.
    /// </summary>
    internal const int AutoLeft = 1, AutoTop = 2, AutoRight = 4, AutoBottom = 8;
    const byte ItemStretch = 0, ItemStart = 1, ItemEnd = 2, ItemCenter = 3,
        ItemBaseline = 4, ItemLastBaseline = 5;
    const byte DistStart = 0, DistEnd = 1, DistCenter = 2, DistBetween = 3,
        DistAround = 4, DistEvenly = 5;
    // Cap on recorded line-name entries.
    internal const int MaxRecordedLineNames = 131072;
    const byte TkFixed = 0, TkAuto = 1, TkMinC = 2, TkMaxC = 3, TkFlex = 4, TkFit = 5;
    const byte CDef = 0, CMin = 1, CMax = 2;
    float _gLastItemY;
    public const int MaxTableColumnSpan = 1000;
    public const int MaxTableRowSpan = 65534;
    const int MaxTableColumns = 65536;
    const long MaxCollapsedSlots = 4194304L;

    void LayoutOutOfFlow(LayoutNode p, ref float extentR, ref float extentB)
    {
        // The root also acts as the viewport, so only its walk places Fixed boxes. Every other
        // positioned container places only its Absolute descendants.
        int mode = ReferenceEquals(p, _root) ? (ModeAbs | ModeFixed) : ModeAbs;
        WalkOutOfFlow(p, p, 0, 0, mode, ref extentR, ref extentB);
    }

    /// <summary>
    /// Recursive walk below p. The values ox/oy accumulate the offsets of the intermediate nodes,
    /// so they give x's position inside p. The walk descends only into children whose escape flags
    /// show that a matching out-of-flow box lies below them. Placed boxes are measured for extent
    /// in p's coordinates.
    /// </summary>
    void WalkOutOfFlow(LayoutNode p, LayoutNode x, float ox, float oy, int mode, ref float extentR, ref float extentB)
    {
        // Deep trees raise InsufficientExecutionStackException here instead of overflowing the
        // stack. Both this method and EnsureEscapeFlags recurse once per tree level.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        // Rented list; ReturnList at the end must pair with this call.
        var stack = RentList();
        CollectChildren(x, stack);
        for (int i = 0; i < stack.Count; i++)
        {
            var c = stack[i];
            var s = c.Style;
            EnsureEscapeFlags(c);
            if (s.IsOutOfFlow)
            {
                bool fx = s.Position == Position.Fixed;
                // A box is placed only if this walk handles its kind. An absolute box reached by a
                // fixed-only walk is skipped, because a closer positioned ancestor owns it.
                if ((mode & (fx ? ModeFixed : ModeAbs)) != 0)
                {
                    LayoutAbsolute(p, c, ox, oy);
                    if (!fx)
                    {
                        // Fixed boxes are viewport-relative and are not content.
                        float boxR = 0, boxB = 0;
                        AccumulateExtent(c, ref boxR, ref boxB);
                        extentR = Math.Max(extentR, boxR + ox);
                        extentB = Math.Max(extentB, boxB + oy);
                    }
                }
                // An out-of-flow box is positioned, so it captures its absolute descendants. Only
                // fixed descendants can still pass through it, and only on a walk that already
                // handles fixed boxes.
                if ((mode & ModeFixed) != 0 && c._escFixed)
                    WalkOutOfFlow(p, c, ox + c._x, oy + c._y, ModeFixed, ref extentR, ref extentB);
            }
            else if ((s.Position == Position.Static ? mode : mode & ModeFixed) is var m
                     && ((m & ModeAbs) != 0 && c._escAbs || (m & ModeFixed) != 0 && c._escFixed))
                WalkOutOfFlow(p, c, ox + c._x, oy + c._y, m, ref extentR, ref extentB);
        }
        ReturnList(stack);
    }

    /// <summary>
    /// Memoised through _escValid. It works out whether any absolute or fixed descendant escapes
    /// this node. Children are visited first, so one call fills the flags for the whole subtree.
    /// </summary>
    void EnsureEscapeFlags(LayoutNode n)
    {
        if (n._escValid)
            return;
        RuntimeHelpers.EnsureSufficientExecutionStack();
        bool abs = false, fixedX = false;
        // Measured nodes are leaves, unless they hold inline content. Their flags stay false, so
        // out-of-flow walks never descend into them.
        if (n.Measure is null || IsInlineContent(n))
        {
            var st = RentList();
            CollectChildren(n, st);
            for (int i = 0; i < st.Count; i++)
            {
                var c = st[i];
                var p = c.Style.Position;
                if (p == Position.Fixed)
                    fixedX = true;
                else if (p == Position.Absolute)
                    abs = true;
                EnsureEscapeFlags(c);
                abs |= c._escAbs;
                fixedX |= c._escFixed;
            }
            ReturnList(st);
        }
        // A positioned node traps absolute descendants, so _escAbs is set only when the node
        // itself is static. Fixed descendants escape any node. For example, a relative node with
        // an absolute child gets _escAbs false.
        n._escAbs = abs && n.Style.Position == Position.Static;
        n._escFixed = fixedX;
        n._escValid = true;
    }

    /// <summary>
    /// CSS abspos: the containing block is the padding box of the nearest
    /// positioned ancestor; Fixed boxes resolve against the viewport (the
    /// initial containing block).
    /// </summary>
    void LayoutAbsolute(LayoutNode p, LayoutNode a, float ox, float oy)
    {
        var s = a.Style;
        float cbX, cbY, cbW, cbH;
        // The viewport is the containing block in two cases: a fixed box under the root, or an
        // absolute box whose root is static and so has no positioned ancestor.
        bool viewport = ReferenceEquals(p, _root)
            && (s.Position == Position.Fixed || p.Style.Position == Position.Static);
        // An absolute child placed in a grid area of its own parent uses the area rectangle stored
        // earlier. This applies only when p is that parent and the viewport case does not hold.
        if (s.Position == Position.Absolute && ReferenceEquals(a._gridCbOwner, p)
            && ReferenceEquals(a.Parent, p) && !viewport)
        {
            cbX = a._gridCbX; cbY = a._gridCbY; cbW = a._gridCbW; cbH = a._gridCbH;
        }
        else if (viewport)
        {
            // The viewport origin in p's coordinates is the negative of the root's own offset.
            // When the viewport is undefined, the root's margin box is used as the viewport size.
            cbX = -p._x; cbY = -p._y;
            cbW = LayoutMath.IsDef(_viewportW) ? _viewportW : p._w + p._margin.Horizontal;
            cbH = LayoutMath.IsDef(_viewportH) ? _viewportH : p._h + p._margin.Vertical;
        }
        else
        {
            // The padding box is the border box minus the borders. For example, a p that is 200
            // wide with 5px borders on each side gives cbX = 5 and cbW = 190. Math.Max keeps the
            // size from going negative.
            cbX = p._border.Left; cbY = p._border.Top;
            cbW = Math.Max(0, p._w - p._border.Horizontal);
            cbH = Math.Max(0, p._h - p._border.Vertical);
        }
        bool rtl = p.Style.Direction == Direction.Rtl;

        // Margin and padding percentages resolve against the containing-block width on both axes.
        // Vertical insets resolve against its height.
        var margin = ResolveMargin(s, cbW, out int autoM);
        var pad = ResolvePadding(s, cbW);
        var border = ResolveBorder(s);
        float bp = pad.Horizontal + border.Horizontal, bpv = pad.Vertical + border.Vertical;
        var insetSrc = s.Inset;
        float l = insetSrc.Left.Resolve(cbW), r = insetSrc.Right.Resolve(cbW);
        float t = insetSrc.Top.Resolve(cbH), b2 = insetSrc.Bottom.Resolve(cbH);

        // CSS 2.1 §10.3.7/§10.6.4: for a non-replaced box with both insets of an axis
        // specified, the constraint equation fixes the available size, so an auto size
        // fills the containing block between the insets. Replaced boxes keep inherent sizing.
        float avW = !s.IsReplaced && LayoutMath.IsDef(l) && LayoutMath.IsDef(r)
            ? cbW - l - r - margin.Horizontal : float.NaN;
        float avH = !s.IsReplaced && LayoutMath.IsDef(t) && LayoutMath.IsDef(b2)
            ? cbH - t - b2 - margin.Vertical : float.NaN;
        ResolveSizes(a, cbW, cbH, bp, bpv, out var sz, avW, avH);

        float w = sz.ClampedWidth, h = sz.ClampedHeight;
        // This fallback fills the space between the insets when ResolveSizes left the width
        // undefined. For example, cbW 400, l 10, r 30 and zero margins give w = 360 before the
        // min/max clamp.
        if (!LayoutMath.IsDef(w) && s.Width.IsAuto && LayoutMath.IsDef(l) && LayoutMath.IsDef(r) && !s.IsReplaced)
            w = LayoutMath.Clamp(cbW - l - r - margin.Horizontal, sz.MinWidth, sz.MaxWidth);
        if (!LayoutMath.IsDef(h) && s.Height.IsAuto && LayoutMath.IsDef(t) && LayoutMath.IsDef(b2) && !s.IsReplaced)
            h = LayoutMath.Clamp(cbH - t - b2 - margin.Vertical, sz.MinHeight, sz.MaxHeight);
        // When the height came from the aspect ratio and RatioAutoMin holds, the height is
        // cleared. The measurement below then decides it.
        if (RatioDerivedHeight(s, ref w, ref h, bp, bpv, in sz, float.NaN) && RatioAutoMin(s))
            h = float.NaN;
        if (!LayoutMath.IsDef(w) || !LayoutMath.IsDef(h))
        {
            // With neither horizontal inset the available width is measured from the
            // static position: a start-aligned box gets the room after it, an end-aligned
            // box the room up to its end.
            float availW = cbW - Z(l) - Z(r);
            if (!LayoutMath.IsDef(l) && !LayoutMath.IsDef(r))
            {
                // sLeft is the static x in containing-block coordinates. For example, with cbW 300
                // and sLeft 50, a start-aligned box gets availW 250. An end-aligned box with
                // _staticW 100 gets availW 150.
                float sLeft = ox + a._staticX - cbX;
                if (a._staticAlignX == AlignStart)
                    availW = cbW - sLeft;
                else if (a._staticAlignX == AlignEnd)
                    availW = sLeft + a._staticW;
            }
            var m = MeasureNode(a, w, h, cbW, cbH, AvailableSpace.Definite(availW), AvailableSpace.Definite(cbH - Z(t) - Z(b2)),
                SizingMode.Inherent);
            w = m.Width; h = m.Height;
        }

        float mL = margin.Left, mR = margin.Right, mT = margin.Top, mB = margin.Bottom;
        // Auto margins absorb leftover space only when both insets of the axis are set. For
        // example, cbW 400, insets 0 and w 200 with both margins auto gives rem 200, so mL = mR =
        // 100. When rem is negative and both margins are auto, the overflow goes to the end side:
        // mR in LTR, mL in RTL.
        if ((autoM & (AutoLeft | AutoRight)) != 0 && LayoutMath.IsDef(l) && LayoutMath.IsDef(r))
        {
            float rem = cbW - l - r - w - mL - mR;
            if ((autoM & (AutoLeft | AutoRight)) == (AutoLeft | AutoRight))
            {
                if (rem >= 0) { mL += rem / 2; mR += rem / 2; }
                else if (rtl) mL += rem; else mR += rem;
            }
            else if ((autoM & AutoLeft) != 0) mL += rem;
            else mR += rem;
        }
        if ((autoM & (AutoTop | AutoBottom)) != 0 && LayoutMath.IsDef(t) && LayoutMath.IsDef(b2))
        {
            // The vertical axis works the same way, except that a negative remainder with both
            // margins auto always goes to mB.
            float rem = cbH - t - b2 - h - mT - mB;
            if ((autoM & (AutoTop | AutoBottom)) == (AutoTop | AutoBottom))
            {
                if (rem >= 0) { mT += rem / 2; mB += rem / 2; }
                else mB += rem;
            }
            else if ((autoM & AutoTop) != 0) mT += rem;
            else mB += rem;
        }

        // LTR resolves left-wins; RTL resolves right-wins. The underconstrained
        // fallback uses the static position.
        float x;
        // If no inset is set on an axis, the box sits at its static position, converted from p's
        // coordinates into the containing block's.
        if (!rtl && LayoutMath.IsDef(l))
            x = l + mL;
        else if (LayoutMath.IsDef(r))
            x = cbW - r - mR - w;
        else if (LayoutMath.IsDef(l))
            x = l + mL;
        else
            x = StaticPosition(ox + a._staticX - cbX, a._staticW,
                a._staticAlignX, w, mL, mR);
        float y;
        if (LayoutMath.IsDef(t))
            y = t + mT;
        else if (LayoutMath.IsDef(b2))
            y = cbH - b2 - mB - h;
        else
            y = StaticPosition(oy + a._staticY - cbY, a._staticH,
                a._staticAlignY, h, mT, mB);

        // Final pass with the resolved size fixed. The box's own descendants are laid out against
        // this containing block.
        var outputLayout = new LayoutInput
        {
            KnownWidth = w, KnownHeight = h, ParentWidth = cbW, ParentHeight = cbH,
            AvailableWidth = AvailableSpace.Definite(cbW),
            AvailableHeight = AvailableSpace.Definite(cbH),
            Mode = RunMode.PerformLayout, Sizing = SizingMode.Inherent
        };
        ComputeNode(a, in outputLayout);
        // cbX + x is the box's position inside p. Subtracting ox makes it relative to the box's
        // actual parent. For example, cbX 5, x 20 and ox 30 give a._x = -5.
        a._x = cbX + x - ox;
        a._y = cbY + y - oy;
        a._margin = new BoxEdges(mL, mT, mR, mB);
        // Round this sub-engine tree when the outer engine's rounding walk stops at the
        // containing-block boundary.
        for (var m = a; m is not null && !ReferenceEquals(m, p); m = m.Parent)
            m._subtreeNeedsRound = true;
    }

    /// <summary>An undefined (auto) inset counts as zero.</summary>
    static float Z(float v) => LayoutMath.IsDef(v) ? v : 0;

    /// <summary>
    /// Aligns a box of the given size and margins within a static run that starts at start and
    /// spans extent. For example, center alignment with start 0, extent 100, size 40 and margins
    /// 5/5 gives 0 + (100 − 50)/2 + 5 = 30. End alignment gives 100 − 5 − 40 = 55.
    /// </summary>
    static float StaticPosition(float start, float extent,
        byte align, float size, float marginStart, float marginEnd) =>
        align switch
        {
            AlignCenter => start + (extent - (size + marginStart + marginEnd)) / 2 + marginStart,
            AlignEnd => start + extent - marginEnd - size,
            _ => start + marginStart,
        };

    /// <summary>
    /// Block flow. Each in-flow child is placed below the previous one, and placeY advances by the
    /// child's top margin, its height and its bottom margin. Adjacent margins add up and are not
    /// merged. Size queries return early once both dimensions are known. Perform runs also store
    /// child positions, static positions and the scroll extent.
    /// </summary>
    private LayoutOutput ComputeBlock(LayoutNode node, in LayoutInput input)
    {
        var style = node.Style;
        var padding = ResolvePadding(style, input.ParentWidth);
        var border = ResolveBorder(node);
        float bp = padding.Horizontal + border.Horizontal;
        float bpv = padding.Vertical + border.Vertical;

        StyleSizes sizes;
        // Only Inherent sizing reads the style's width, height and min/max. Other modes use
        // unconstrained sizes built from border and padding.
        if (input.Sizing == SizingMode.Inherent)
            // Stretch-fit against the parent is left unresolved here.
            ResolveSizes(node, input.ParentWidth, input.ParentHeight, bp, bpv, out sizes);
        else
            sizes = StyleSizes.Unconstrained(bp, bpv);

        float width = LayoutMath.Or(input.KnownWidth, sizes.ClampedWidth);
        float height = LayoutMath.Or(input.KnownHeight, sizes.ClampedHeight);
        bool ratioDerived = input.Sizing == SizingMode.Inherent
            && RatioDerivedHeight(style, ref width, ref height, bp, bpv, in sizes, input.KnownHeight)
            && RatioAutoMin(style);
        bool perform = input.IsPerform;

        // A pure size query that already knows its width, and its height unless only the width was
        // asked for, needs no child walk. It also must not need a baseline. A ratio-derived height
        // does not count as known here, because content may still grow it.
        if (!perform
            && LayoutMath.IsDef(width)
            && ((LayoutMath.IsDef(height) && !ratioDerived) || input.WidthOnly)
            && !input.RequestBaseline
            && !input.RequestLastBaseline)
            return new LayoutOutput(width, height);

        var children = RentList();
        CollectChildren(node, children, perform);

        var sideM = ResolveMargin(style, input.ParentWidth, out int autoM);
        // A width missing from both the input and the style comes from the children's
        // contributions. It is measured in the available width minus this node's margins, border
        // and padding, then border and padding are added back and the min/max clamp is applied.
        // Width-only queries stop here with an undefined height.
        if (!LayoutMath.IsDef(width))
        {
            float cw = BlockIntrinsicWidth(children,
                input.AvailableWidth.Shrink(sideM.Horizontal + bp));
            width = LayoutMath.Clamp(cw + bp, sizes.MinWidth, sizes.MaxWidth);
            if (input.WidthOnly)
            {
                ReturnList(children);
                return new LayoutOutput(width, float.NaN);
            }
        }

        float contentWidth = Math.Max(0, width - bp);
        float contentHeight = LayoutMath.IsDef(height) ? Math.Max(0, height - bpv) : float.NaN;
        var availW = AvailableSpace.Definite(contentWidth);
        // With no definite height, children see the parent's available height, reduced by this
        // node's vertical margins, border and padding.
        var availH = LayoutMath.IsDef(contentHeight)
            ? AvailableSpace.Definite(contentHeight)
            : input.AvailableHeight.Shrink(sideM.Vertical + bpv);
        bool rtl = style.Direction == Direction.Rtl;
        float contentLeft = border.Left + padding.Left;
        float contentTop = border.Top + padding.Top;
        float placeY = contentTop;
        float baseline = float.NaN;
        float lastBaseline = float.NaN;
        float extentR = 0, extentB = 0;

        for (int i = 0; i < children.Count; i++)
        {
            var child = children[i];
            var cs = child.Style;
            if (cs.IsOutOfFlow)
            {
                if (perform)
                {
                    // An out-of-flow child takes no space. Its static position records the current
                    // placeY, the full content width and a zero height. LayoutAbsolute reads these
                    // values later.
                    child._staticX = contentLeft;
                    child._staticY = placeY;
                    child._staticW = contentWidth;
                    // The inline alignment follows the direction (rtl → end); the block
                    // axis is start-aligned.
                    child._staticH = 0f;
                    child._staticAlignX = rtl ? AlignEnd : AlignStart;
                    child._staticAlignY = AlignStart;
                }
                continue;
            }
            var margin = ResolveMargin(cs, contentWidth, out int childAutoM);
            var childPad = ResolvePadding(cs, contentWidth);
            var childBorder = ResolveBorder(cs);
            // An in-flow block child with an auto width that does not shrink-to-fit
            // fills the containing block, clamped to the child's own min/max, not the
            // block's.
            float childAvailW = !cs.IsShrinkToFit && LayoutMath.IsDef(contentWidth)
                ? contentWidth - margin.Horizontal
                : float.NaN;
            ResolveSizes(child, contentWidth, contentHeight,
                childPad.Horizontal + childBorder.Horizontal,
                childPad.Vertical + childBorder.Vertical, out var cz,
                childAvailW, float.NaN);
            float childKnownW = cz.ClampedWidth;
            // For example, with contentWidth 300 and child margins 10 + 10, the child's known
            // width becomes 280 before its own min/max clamp.
            if (!LayoutMath.IsDef(childKnownW) && cs.Width.IsAuto && !cs.IsShrinkToFit)
                childKnownW = LayoutMath.Clamp(contentWidth - margin.Horizontal, cz.MinWidth, cz.MaxWidth);
            var innerOutput = new LayoutInput
            {
                KnownWidth = childKnownW,
                KnownHeight = float.NaN,
                ParentWidth = contentWidth,
                ParentHeight = contentHeight,
                AvailableWidth = availW,
                AvailableHeight = availH,
                Mode = input.Mode,
                // The child's stretch-fit width was applied above via ResolveSizes.
                Sizing = SizingMode.Inherent,
                RequestBaseline =
                    !perform && input.RequestBaseline && !LayoutMath.IsDef(baseline),
                RequestLastBaseline = !perform && input.RequestLastBaseline,
            };
            var childOutput = ComputeNode(child, in innerOutput);

            var marginL = margin.Left;
            var marginR = margin.Right;
            bool outerAutoSideM = (childAutoM & (AutoLeft | AutoRight)) != 0;
            if (outerAutoSideM)
            {
                // The leftover space for auto side margins is floored at 0, so a child wider than
                // the content gets no negative auto margin. For example, contentWidth 300 and a
                // 200-wide child with both margins auto gives 50 on each side.
                float dSide = Math.Max(0, contentWidth - childOutput.Width - marginL - marginR);
                if ((childAutoM & (AutoLeft | AutoRight)) == (AutoLeft | AutoRight))
                {
                    marginL += dSide / 2;
                    marginR += dSide / 2;
                }
                else if ((childAutoM & AutoLeft) != 0)
                    marginL += dSide;
                else
                    marginR += dSide;
            }
            // In RTL, unless auto margins placed the child, the child's right margin edge is
            // aligned with the content's right edge.
            float childX = outerAutoSideM || !rtl
                ? contentLeft + marginL
                : contentLeft + contentWidth - marginR - childOutput.Width;
            placeY += margin.Top;
            if (perform)
            {
                // The relative offset moves only the stored position. placeY and the following
                // siblings are unaffected.
                RelativeOffset(cs, contentWidth, contentHeight, rtl, out var rx, out var ry);
                child._x = childX + rx;
                child._y = placeY + ry;
                child._margin = new BoxEdges(marginL, margin.Top, marginR, margin.Bottom);
                AccumulateExtent(child, ref extentR, ref extentB);
            }

            // The first child that reports a baseline sets the block's baseline, offset by that
            // child's top position.
            if (!LayoutMath.IsDef(baseline) && LayoutMath.IsDef(childOutput.Baseline))
                baseline = placeY + childOutput.Baseline;
            // The last baseline is overwritten by each child that reports one, so it ends with the
            // lowest.
            if (input.RequestLastBaseline && LayoutMath.IsDef(childOutput.Last))
                lastBaseline = placeY + childOutput.Last;

            placeY += childOutput.Height + margin.Bottom;
        }

        // The content height is the sum of the children's margin-box heights. For example, two
        // 50-tall children with 10px top and bottom margins and bpv 4 give 140 + 4 = 144, which is
        // then resolved or clamped.
        if (!LayoutMath.IsDef(height))
            height = input.Sizing == SizingMode.Inherent
                ? ResolveIntrinsicHeight(style, in sizes, placeY - contentTop + bpv,
                    input.ParentHeight, bpv)
                : LayoutMath.Clamp(placeY - contentTop + bpv, sizes.MinHeight, sizes.MaxHeight);
        else if (ratioDerived)
            // A ratio-derived height grows to fit the content, capped at the max height.
            height = Math.Max(height, Math.Min(placeY - contentTop + bpv, sizes.MaxHeight));

        // Only a perform run finalises the container, passing the baseline and the extent
        // accumulated from positioned children.
        if (perform)
            FinishContainer(node, width, height, baseline, in padding, in border, extentR, extentB);

        ReturnList(children);
        var result = new LayoutOutput(width, height, baseline);
        // The last baseline is reported only by a size query that asked for it.
        if (input.RequestLastBaseline && !perform)
        {
            result.LastBaseline = lastBaseline;
            result.HasLastBaseline = true;
        }
        return result;
    }

    /// <summary>Block-level intrinsic content width: the widest child margin-box
    /// contribution.</summary>
    private float BlockIntrinsicWidth(List<LayoutNode> children, AvailableSpace avail)
    {
        switch (avail.Kind)
        {
            case AvailableSpaceKind.MinContent:
                return MaxBlockContribution(children, AvailableSpace.MinContent);
            case AvailableSpaceKind.MaxContent:
                return MaxBlockContribution(children, AvailableSpace.MaxContent);
            default:
                // A definite width between the min- and max-content contributions is used as is.
                float maxRun = MaxBlockContribution(children, AvailableSpace.MaxContent);
                if (maxRun <= avail.Value)
                    return maxRun;
                float minRun = MaxBlockContribution(children, AvailableSpace.MinContent);
                return Math.Min(maxRun, Math.Max(minRun, avail.Value));
        }
    }

    /// <summary>
    /// Returns the widest margin-box width among in-flow children, or 0 for an empty or fully
    /// out-of-flow list. Percentage margins resolve against an undefined basis, and each child is
    /// measured width-only.
    /// </summary>
    private float MaxBlockContribution(List<LayoutNode> children, AvailableSpace kind)
    {
        float max = 0;
        for (int i = 0; i < children.Count; i++)
        {
            var child = children[i];
            var cs = child.Style;
            if (cs.IsOutOfFlow)
                continue;
            // The child margin participates in its own hypothetical outer size
            // (the widest child determines the block's max-content width).
            var m = ResolveMargin(cs, float.NaN, out int _);
            var o = MeasureNode(child, float.NaN, float.NaN, float.NaN, float.NaN, kind, AvailableSpace.MaxContent,
                SizingMode.Inherent, widthOnly: true);
            max = Math.Max(max, o.Width + m.Horizontal);
        }
        return max;
    }

    /// <summary>
    /// Public entry point. Lays out the tree against the given definite available space.
    /// </summary>
    public void Compute(LayoutNode root, Size availableSpace)
    {
        // A Size is treated as definite on both axes.
        Compute(root, AvailableSpace.Definite(availableSpace.Width),
            AvailableSpace.Definite(availableSpace.Height));
    }

    public void Compute(LayoutNode root, AvailableSpace width, AvailableSpace height)
    {
        if (root is null) throw new ArgumentNullException(nameof(root));
        // An indefinite axis leaves the viewport size undefined (NaN). Later code then falls back
        // on the root's own margin box.
        float availableW = width.IsDefinite ? width.Value : float.NaN;
        float availableH = height.IsDefinite ? height.Value : float.NaN;
        // A reused root whose available space changed must be recomputed even if no
        // mutation occurred and its environment-invariant subtree is clean.
        if (!ReferenceEquals(root, _lastRoot) || !SameFloat(availableW, _viewportW) || !SameFloat(availableH, _viewportH))
        {
            root._hasFinal = false;
            _lastRoot = root;
        }
        _root = root;
        _viewportW = availableW;
        _viewportH = availableH;
        try
        {
            var style = root.Style;
            // A hidden root lays out nothing. The finally block still clears _root.
            if (style.Display == Display.None)
            {
                HideSubtree(root);
                return;
            }
            // The viewport size is the basis for the root's percentage sizes, margins
            // and padding.
            float basisW = _viewportW;
            float basisH = _viewportH;
            var margin = ResolveMargin(style, basisW, out int autoM);
            var padding = ResolvePadding(style, basisW);
            var border = ResolveBorder(style);
            float bp = padding.Horizontal + border.Horizontal;
            float bpv = padding.Vertical + border.Vertical;
            // A root that does not shrink to fit fills the available width minus its margins. For
            // example, 800 wide with 20px margins on each side gives 760 before the min/max clamp.
            float fitW = !style.IsShrinkToFit && width.IsDefinite
                ? width.Value - margin.Horizontal
                : float.NaN;
            ResolveSizes(root, basisW, basisH, bp, bpv, out var rootSizes, fitW, float.NaN);
            float knownW = rootSizes.ClampedWidth;
            if (float.IsNaN(knownW) && style.Width.IsAuto && !style.IsShrinkToFit && width.IsDefinite)
            {
                knownW = LayoutMath.Clamp(width.Value - margin.Horizontal,
                    rootSizes.MinWidth, rootSizes.MaxWidth);
            }
            RelativeOffset(style, basisW, basisH,
                style.Direction == Direction.Rtl, out float roX, out float roY);
            // The root's position is its margin plus its relative offset, measured from the origin
            // of the available space.
            root._x = margin.Left + roX;
            root._y = margin.Top + roY;
            root._margin = margin;
            var layout = new LayoutInput
            {
                KnownWidth = knownW,
                KnownHeight = float.NaN,
                ParentWidth = basisW,
                ParentHeight = basisH,
                AvailableWidth = width,
                AvailableHeight = height,
                Mode = RunMode.PerformLayout,
                Sizing = SizingMode.Inherent
            };
            ComputeNode(root, in layout);
        }
        finally
        {
            // Clearing _root in finally means an exception cannot leave a stale root for the next
            // viewport comparison.
            _root = null;
        }
    }

    /// <summary>
    /// Unlike ==, NaN equals NaN here, so undefined sizes compare as equal.
    /// </summary>
    private static bool SameFloat(float a, float b) =>
        a == b || (float.IsNaN(a) && float.IsNaN(b));

    /// <summary>
    /// The last baseline is compared only when a last baseline is present.
    /// </summary>
    private static bool SameOutput(in LayoutOutput a, in LayoutOutput b) =>
        SameFloat(a.Width, b.Width) && SameFloat(a.Height, b.Height) &&
        SameFloat(a.Baseline, b.Baseline) &&
        a.HasLastBaseline == b.HasLastBaseline &&
        (!a.HasLastBaseline || SameFloat(a.LastBaseline, b.LastBaseline));

    /// <summary>
    /// Proof-backed shortcut for an unchanged clean parent: a clean leaf's output and scroll
    /// extent are pure functions of its style, measure behaviour and the supplied input.
    /// Recomputing cached inputs and the final input with the current measurement delegate
    /// therefore proves the whole subtree descriptor unchanged; do not blanket-trust finals.
    /// </summary>
    public bool TryKeepCleanLeaf(LayoutNode node)
    {
        // Only a clean, childless, measured node with a committed final layout can be proved
        // unchanged.
        if (node is null || node._isDirty || !node._hasFinal || node.Measure is null ||
            node.ChildCount != 0)
            return false;
        // Inline-content containers are not a content-proof target.
        if (IsInlineContent(node))
            return false;
        int count = node._cacheCount;
        // Nodes with six or more cache entries, or with a nonzero _cacheNext, are refused without
        // a proof attempt.
        if (count >= 6 || node._cacheNext != 0)
            return false;

        // Proof queries the measure over every cached input; node._hasFinal is not a
        // content proof and is never itself trusted as "unchanged".
        node._mCount = 0;
        var cache = node._cache;
        // ComputeLeaf overwrites the scroll extent. The committed pair is saved so it can be
        // restored and compared afterwards.
        var previousX = node._scrollW;
        var previousY = node._scrollH;
        for (int i = 0; i < count; i++)
        {
            ref var entry = ref cache[i];
            var fresh = ComputeLeaf(node, in entry.Input);
            var cached = entry.Output;
            if (!SameOutput(in cached, in fresh))
            {
                node._scrollW = previousX;
                node._scrollH = previousY;
                return false;
            }
        }
        // The final input must reproduce both the stored output and the saved scroll extent.
        var final = ComputeLeaf(node, in node._finalInput);
        if (!SameOutput(in node._finalOutput, in final) ||
            !SameFloat(previousX, node._scrollW) || !SameFloat(previousY, node._scrollH))
        {
            // ComputeLeaf rewrites node._scrollW/_scrollH as a side effect. Restore the
            // committed pair on disproof so the scroll extent is not left corrupted.
            node._scrollW = previousX;
            node._scrollH = previousY;
            return false;
        }
        return true;
    }

    internal LayoutOutput ComputeNode(LayoutNode node, in LayoutInput rawInput)
    {
        // ComputeNode is re-entered once per tree level through the algorithms, so deep trees
        // throw here before the stack runs out.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        var input = rawInput;
        // A known width makes the available width irrelevant, and a known height the available
        // height, so equivalent inputs share cache entries.
        if (!float.IsNaN(input.KnownWidth))
            input.AvailableWidth = AvailableSpace.MaxContent;
        if (!float.IsNaN(input.KnownHeight))
            input.AvailableHeight = AvailableSpace.MaxContent;

        // Drop the parent basis on axes this node does not consume, so equivalent
        // inputs share cache keys.
        if ((node._basisFlags & 1) == 0)
            input.ParentWidth = float.NaN;
        if ((node._basisFlags & 2) == 0)
            input.ParentHeight = float.NaN;

        // Used tracks are cleared for a perform run that will not hit the final memo, except on
        // flex and table displays.
        if (input.IsPerform
            && !(node._hasFinal && node._finalInput.SameAs(in input))
            && node.Style.Display is not (Display.Flex or Display.InlineFlex or Display.Table or Display.TableWrapper))
            node.ClearUsedTracks();

        var style = node.Style;
        if (style.Display == Display.None)
        {
            // A hidden node returns the default output, and a perform run also hides its whole
            // subtree.
            if (input.IsPerform)
                HideSubtree(node);
            return default;
        }

        if (input.WidthOnly)
        {
            // A width-only query with a known width returns at once, with an undefined height.
            if (!float.IsNaN(input.KnownWidth))
                return new LayoutOutput(input.KnownWidth, float.NaN);
            // Without an aspect ratio a container's width does not depend on its height.
            if (node.Measure is null && !style.AspectRatio.HasValue)
                input.KnownHeight = float.NaN;
        }

        // Exact-input memos: the final layout for perform runs, the size cache otherwise.
        if (input.IsPerform)
        {
            // Perform runs reuse only the final layout, matched by SameAs. Size queries use the
            // node's size cache.
            if (node._hasFinal && node._finalInput.SameAs(in input))
                return node._finalOutput;
        }
        else if (node.TryGetCached(in input, out var hit))
            return hit;

        AlgorithmRuns++;
        if (input.IsPerform)
        {
            // The final layout is invalidated before the algorithm runs. If the algorithm throws,
            // the node is left without a final layout.
            node._hasFinal = false;
            node._subtreeNeedsRound = true;
        }

        // A measured node is a leaf; otherwise dispatch on display.
        LayoutOutput o;
        // A measure function takes precedence over display. Any display not listed falls through
        // to block layout.
        if (node.Measure is not null)
            o = ComputeLeaf(node, in input);
        else if (style.Display is Display.Flex or Display.InlineFlex)
            o = ComputeFlex(node, in input);
        else if (style.Display is Display.Grid or Display.InlineGrid)
            o = ComputeGrid(node, in input);
        else if (style.Display == Display.Table)
            o = ComputeTable(node, in input);
        else if (style.Display == Display.TableWrapper)
            o = ComputeTableWrapper(node, in input);
        else if (style.Display == Display.TableCell)
            o = ComputeTableCell(node, in input);
        else
            o = ComputeBlock(node, in input);

        // A perform run commits the final input, the output and the used size, and it clears the
        // dirty and hidden flags. A size query only adds a cache entry.
        if (input.IsPerform)
        {
            node._hasFinal = true;
            node._finalInput = input;
            node._finalOutput = o;
            node._isDirty = false;
            node._hidden = false;
            node._w = o.Width;
            node._h = o.Height;
            node._baseline = o.Baseline;
        }
        else
            node.StoreCache(in input, in o);
        return o;
    }

    /// <summary>
    /// Wraps a size-only (ComputeSize) request into a LayoutInput and routes it through
    /// ComputeNode, so the result is cached per input.
    /// </summary>
    private LayoutOutput MeasureNode(LayoutNode node, float knownW, float knownH,
        float parentW, float parentH, AvailableSpace availW, AvailableSpace availH,
        SizingMode sizing, bool requestBaseline = false, bool widthOnly = false)
    {
        var input = new LayoutInput
        {
            KnownWidth = knownW,
            KnownHeight = knownH,
            ParentWidth = parentW,
            ParentHeight = parentH,
            AvailableWidth = availW,
            AvailableHeight = availH,
            Mode = RunMode.ComputeSize,
            Sizing = sizing,
            RequestBaseline = requestBaseline,
            WidthOnly = widthOnly,
        };
        return ComputeNode(node, in input);
    }
}
