using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDor.Layout;

public sealed partial class LayoutEngine
{
    // ----- Leaf ------------------------------------------------------------

    LayoutOutput ComputeLeaf(LayoutNode node, in LayoutInput input)
    {
        var style = node.Style;
        BoxEdges pad = ResolvePadding(style, input.ParentWidth);
        BoxEdges bor = ResolveBorder(node);
        float pbW = pad.Horizontal + bor.Horizontal;
        float pbH = pad.Vertical + bor.Vertical;
        StyleSizes sz;
        // Only Inherent sizing mode resolves the style's width, height and limits.
        if (input.Sizing == SizingMode.Inherent)
        {
            ResolveSizes(node, input.ParentWidth, input.ParentHeight, pbW, pbH, out sz);
        }
        else
        {
            sz = StyleSizes.Unconstrained(pbW, pbH);
        }

        float w = LayoutMath.Or(input.KnownWidth, sz.ClampedWidth);
        float h = LayoutMath.Or(input.KnownHeight, sz.ClampedHeight);
        bool intrinsicSizing = input.Sizing == SizingMode.Inherent;
        // ratioAuto holds only in Inherent sizing when the height came from the ratio on a box
        // with an automatic minimum. Its content may then make the box taller than the ratio
        // height.
        bool ratioAuto = intrinsicSizing
                            && RatioDerivedHeight(style, ref w, ref h, pbW, pbH, in sz, input.KnownHeight)
                            && RatioAutoMin(style);
        bool perform = input.IsPerform;
        bool inlineIfc = IsInlineContent(node);
        // A leaf lays out none of its child nodes, so on a perform pass they are hidden and keep no stale geometry.
        if (perform && !inlineIfc)
        {
            var kids = node.ChildList;
            for (int i = 0; i < kids.Count; i++) HideSubtree(kids[i]);
        }
        // A fully definite leaf outside a perform pass with no baseline requested has nothing left to measure.
        bool wantsBaseline = perform || input.RequestBaseline;
        // A ratio height that content may still raise, or a requested last baseline, forces the
        // full measuring path.
        if (!wantsBaseline && LayoutMath.IsDef(w) && LayoutMath.IsDef(h) && !ratioAuto && !input.RequestLastBaseline)
            return new LayoutOutput(w, h, float.NaN);
        BoxEdges margin = ResolveMargin(style, input.ParentWidth, out int unusedAutoMask);
        // A definite width fixes the content width. Otherwise the available width is reduced by
        // the margins and padding+border.
        AvailableSpace cw = LayoutMath.IsDef(w) ? AvailableSpace.Definite(w - pbW) : input.AvailableWidth.Shrink(margin.Horizontal + pbW);
        AvailableSpace ch = LayoutMath.IsDef(h) && !LayoutMath.IsDef(w) ? AvailableSpace.Definite(h - pbH) : input.AvailableHeight.Shrink(margin.Vertical + pbH);
        Size measured = inlineIfc
            ? MeasureInlineContent(node, new MeasureConstraints(cw, ch), input.WidthOnly)
            : MeasureLeaf(node, new MeasureConstraints(cw, ch));
        if (!LayoutMath.IsDef(w))
        {
            if (intrinsicSizing && !LayoutMath.IsDef(h) && UsableRatio(style) is float a)
            {
                // With the height still open, the width is limited by the ratio-transferred height limits and the
                // height then follows from the width through the ratio.
                if (LooksNatural(style, measured))
                {
                    // A replaced box with a natural size uses its own natural ratio.
                    float ratio = measured.Width / measured.Height;
                    // The natural ratio is taken from the measured content, so padding and border
                    // are added back on both axes whatever the box-sizing. With measured 200x100
                    // (ratio 2), pbW = pbH = 10 and a min height of 60, the minimum width becomes
                    // (60-10)*2+10 = 110.
                    TransferredWidthLimits(ratio, pbW, pbH, pbW, pbH, in sz, out float rMinW, out float rMaxW);
                    w = LayoutMath.Clamp(measured.Width + pbW, rMinW, rMaxW);
                    // With w = 210 and pbW = pbH = 10 at ratio 2, h = 200/2+10 = 110, then clamped
                    // to the height limits.
                    h = LayoutMath.Clamp(LayoutMath.Lim((w - pbW) / ratio + pbH), sz.MinHeight, sz.MaxHeight);
                }
                else
                {
                    bool cb = style.BoxSizing == BoxSizing.ContentBox;
                    // Under border-box sizing the ratio covers the whole box, so padding and
                    // border are not adjusted out.
                    float rw = cb ? pbW : 0, rh = cb ? pbH : 0;
                    TransferredWidthLimits(a, rw, rh, pbW, pbH, in sz, out float necMinW, out float necMaxW);
                    // When the clamp moves the width measurably, the content is re-measured at the final inline size.
                    float tgW = measured.Width + pbW;
                    w = LayoutMath.Clamp(tgW, necMinW, necMaxW);
                    h = RatioHeight(style, a, w, pbW, pbH, in sz);
                    // Only content with some extent can raise the ratio height.
                    ratioAuto = RatioAutoMin(style) && measured.Width + measured.Height > 0;
                    // The 0.001 tolerance keeps float noise from causing a second measure
                    // callback. Width-only passes skip it because they never use the height.
                    if (ratioAuto && !input.WidthOnly && MathF.Abs(w - tgW) > 0.001f)
                    {
                        measured = inlineIfc
                            ? MeasureInlineContent(node, new MeasureConstraints(AvailableSpace.Definite(w - pbW), ch), false)
                            : MeasureLeaf(node, new MeasureConstraints(AvailableSpace.Definite(w - pbW), ch));
                    }
                }
            }
            else
            {
                w = LayoutMath.Clamp(measured.Width + pbW, sz.MinWidth, sz.MaxWidth);
                // A clamped width can change how content wraps, so the content is measured again
                // when the height still depends on it.
                if (!LayoutMath.IsDef(h) && !input.WidthOnly && MathF.Abs(w - (measured.Width + pbW)) > 0.001f)
                {
                    measured = inlineIfc
                        ? MeasureInlineContent(node, new MeasureConstraints(AvailableSpace.Definite(w - pbW), ch), false)
                        : MeasureLeaf(node, new MeasureConstraints(AvailableSpace.Definite(w - pbW), ch));
                }
            }
        }
        // A height that is still unset falls back to the measured one.
        if (!LayoutMath.IsDef(h))
        {
            h = intrinsicSizing
                ? ResolveIntrinsicHeight(style, in sz, measured.Height + pbH, input.ParentHeight, pbH)
                : LayoutMath.Clamp(measured.Height + pbH, sz.MinHeight, sz.MaxHeight);
        }
        else if (ratioAuto && !LooksNatural(style, measured))
        {
            // The ratio height acts as a minimum that content can raise, up to the maximum. With a
            // ratio height of 100 and a maximum of 120, content of 150 gives 120 and content of 80
            // leaves 100.
            h = MathF.Max(h, MathF.Min(measured.Height + pbH, sz.MaxHeight));
        }

        // A known width smaller than padding+border yields an empty content box rather than a
        // negative one.
        float contentBoxWidth = MathF.Max(0f, w - pbW);
        float contentBoxHeight = MathF.Max(0f, h - pbH);
        float baseline = float.NaN;
        float lastBaseline = float.NaN;
        if (!input.WidthOnly && wantsBaseline)
        {
            // Baseline measured on the actual laid-out content box.
            baseline = inlineIfc
                ? InlineContentBaseline(node, new Size(contentBoxWidth, contentBoxHeight), false)
                : node.Measure.GetBaseline(node, new Size(contentBoxWidth, contentBoxHeight));
        }
        // When no baseline was measured, NaN passes through unchanged.
        baseline = LeafBaseline(baseline, in pad, in bor);
        if (input.RequestLastBaseline && !input.WidthOnly)
            lastBaseline = LeafBaseline(inlineIfc
                ? InlineContentBaseline(node, new Size(contentBoxWidth, contentBoxHeight), true)
                : node.Measure.GetLastBaseline(node, new Size(contentBoxWidth, contentBoxHeight)), in pad, in bor);

        if (perform)
        {
            node._padding = pad; node._border = bor;
            // A replaced leaf's overflow region is its own box alone; a normal leaf keeps its measured size in it.
            node._scrollW = node.Style.IsReplaced
                ? MathF.Max(0f, w - node._border.Horizontal)
                : MathF.Max(w - node._border.Horizontal, measured.Width + pad.Horizontal);
            node._scrollH = node.Style.IsReplaced
                ? MathF.Max(0f, h - node._border.Vertical)
                : MathF.Max(h - node._border.Vertical, measured.Height + pad.Vertical);
            // Inline content is arranged here and its extent widens the overflow region.
            if (inlineIfc)
            {
                ArrangeInlineContent(node, new Size(contentBoxWidth, contentBoxHeight), in pad, in bor, out float cright, out float cbottom);
                // The arranged content's far edges plus end padding, counted from inside the start
                // border, match how the scroll extents above are measured.
                node._scrollW = MathF.Max(node._scrollW, cright + pad.Right - node._border.Left);
                node._scrollH = MathF.Max(node._scrollH, cbottom + pad.Bottom - node._border.Top);
            }
        }

        var result = new LayoutOutput(w, h, baseline);
        if (input.RequestLastBaseline)
        {
            result.LastBaseline = lastBaseline;
            result.HasLastBaseline = true;
        }
        return result;
    }

    // An infinite baseline becomes NaN, NaN passes through, and a finite one is offset by the top padding and border.
    static float LeafBaseline(float baseline, in BoxEdges pad, in BoxEdges bor)
    {
        if (float.IsInfinity(baseline)) return float.NaN;
        if (!LayoutMath.IsDef(baseline)) return baseline;
        return LayoutMath.Lim(baseline) + pad.Top + bor.Top;
    }

    // A replaced box with a non-empty measured size has a natural size.
    static bool LooksNatural(LayoutStyle s, Size measured) =>
        s.IsReplaced && measured.Width > 0 && measured.Height > 0;

    static Size MeasureLeaf(LayoutNode node, in MeasureConstraints c)
    {
        // A stored result for the same constraints bypasses the measure callback.
        if (node.TryGetMeasured(c, out Size measuredHit)) return measuredHit;
        var measured = node.Measure.Measure(node, c);
        var w = measured.Width;
        var h = measured.Height;
        // !(w >= 0) also catches NaN. Negative, NaN and infinite results from the callback become
        // 0 before caching, so a cache hit returns the same sanitized value.
        if (!(w >= 0) || float.IsInfinity(w)) w = 0;
        if (!(h >= 0) || float.IsInfinity(h)) h = 0;
        w = LayoutMath.Lim(w);
        h = LayoutMath.Lim(h);
        measured = new Size(w, h);
        node.StoreMeasured(c, measured);
        return measured;
    }

    static BoxEdges ResolvePadding(LayoutStyle s, float cbW)
    {
        Edges<LengthPercentage> p = s.Padding;
        // Every side, vertical ones included, resolves percentages against the containing block
        // width; negative values become 0.
        return new BoxEdges(MathF.Max(0, p.Left.ResolveOrZero(cbW)), MathF.Max(0, p.Top.ResolveOrZero(cbW)), MathF.Max(0, p.Right.ResolveOrZero(cbW)), MathF.Max(0, p.Bottom.ResolveOrZero(cbW)));
    }

    static BoxEdges ResolveBorder(LayoutStyle s)
    {
        Edges<float> b = s.Border;
        return new BoxEdges(Pos(b.Left), Pos(b.Top), Pos(b.Right), Pos(b.Bottom));
    }

    /// <summary>
    /// NaN, zero, negative and infinite widths all become 0.
    /// </summary>
    static float Pos(float v) => !(v > 0) || float.IsInfinity(v) ? 0 : LayoutMath.Lim(v);

    static BoxEdges ResolveMargin(LayoutStyle s, float cbW, out int autoMask)
    {
        Edges<LengthPercentageAuto> m = s.Margin;
        // Bit flags: left 1, top 2, right 4, bottom 8. For example, left and right auto gives 5.
        autoMask = (m.Left.IsAuto ? 1 : 0) | (m.Top.IsAuto ? 2 : 0) | (m.Right.IsAuto ? 4 : 0) | (m.Bottom.IsAuto ? 8 : 0);
        // All margins resolve against the containing block's width; unresolvable ones become 0.
        return new BoxEdges(MarginOrZero(m.Left.Resolve(cbW)), MarginOrZero(m.Top.Resolve(cbW)), MarginOrZero(m.Right.Resolve(cbW)), MarginOrZero(m.Bottom.Resolve(cbW)));
    }

    /// <summary>
    /// Negative margins stay; NaN and infinities become 0.
    /// </summary>
    static float MarginOrZero(float v) => !float.IsNaN(v) && !float.IsInfinity(v) ? v : 0;

    void ResolveSizes(LayoutNode node, float cbW, float cbH, float pbW, float pbH, out StyleSizes r, float autoWidth = float.NaN, float autoHeight = float.NaN)
    {
        LayoutStyle s = node.Style;
        bool cb = s.BoxSizing == BoxSizing.ContentBox;
        float adjW = cb ? pbW : 0, adjH = cb ? pbH : 0;
        r.HeightFromRatio = false;
        r.Width = SizeValue(node, s.Width, cbW, cbW, cbH, adjW, horizontal: true, autoSize: autoWidth);
        r.Height = SizeValue(node, s.Height, cbH, cbW, cbH, adjH, horizontal: false, autoSize: autoHeight);
        float minW = SizeValue(node, s.MinWidth, cbW, cbW, cbH, adjW, horizontal: true, isMin: true);
        float minH = SizeValue(node, s.MinHeight, cbH, cbW, cbH, adjH, horizontal: false, isMin: true);
        float maxW = SizeValue(node, s.MaxWidth, cbW, cbW, cbH, adjW, horizontal: true);
        float maxH = SizeValue(node, s.MaxHeight, cbH, cbW, cbH, adjH, horizontal: false);
        // Minimums never drop below padding+border: a min-width of 5 with pbW = 12 becomes 12. An
        // open maximum becomes +infinity, so clamping has no upper bound.
        r.MinWidth = LayoutMath.IsDef(minW) ? MathF.Max(minW, pbW) : pbW;
        r.MinHeight = LayoutMath.IsDef(minH) ? MathF.Max(minH, pbH) : pbH;
        r.MaxWidth = LayoutMath.IsDef(maxW) ? maxW : float.PositiveInfinity;
        r.MaxHeight = LayoutMath.IsDef(maxH) ? maxH : float.PositiveInfinity;
        // Height limits that refer to the content height resolve against the content block size measured at the
        // resolved width.
        if (LayoutMath.IsDef(r.Height))
        {
            if (NeedsIntrinsicHeight(s.MinHeight, isMin: true) || NeedsIntrinsicHeight(s.MaxHeight, isMin: false))
            {
                float knownW = LayoutMath.IsDef(r.Width)
                    ? LayoutMath.Clamp(r.Width, r.MinWidth, r.MaxWidth)
                    : LayoutMath.IsDef(autoWidth) ? LayoutMath.Clamp(autoWidth, r.MinWidth, r.MaxWidth) : float.NaN;
                float contentH = IntrinsicHeight(node, knownW, cbW, cbH);
                if (NeedsIntrinsicHeight(s.MinHeight, isMin: true))
                    r.MinHeight = MathF.Max(EvaluateCalcSizeHeight(s, s.MinHeight, contentH, cbH, pbH, pbH), pbH);
                if (NeedsIntrinsicHeight(s.MaxHeight, isMin: false))
                    r.MaxHeight = EvaluateCalcSizeHeight(s, s.MaxHeight, contentH, cbH, pbH, float.PositiveInfinity);
            }
        }
        // With an aspect ratio, a missing dimension is derived from the other one after clamping it.
        if (s.AspectRatio is float ratio && ratio > 0 && !float.IsInfinity(ratio))
        {
            if (!LayoutMath.IsDef(r.Width) && LayoutMath.IsDef(r.Height))
                r.Width = LayoutMath.Lim((MathF.Max(LayoutMath.Clamp(r.Height, r.MinHeight, r.MaxHeight), pbH) - adjH) * ratio + adjW);
            else if (LayoutMath.IsDef(r.Width) && !LayoutMath.IsDef(r.Height))
            {
                r.Height = LayoutMath.Lim((MathF.Max(LayoutMath.Clamp(r.Width, r.MinWidth, r.MaxWidth), pbW) - adjW) / ratio + adjH);
                // The leaf pass reads this flag to treat the derived height as a minimum that
                // content can grow past.
                r.HeightFromRatio = true;
            }
        }
        // A definite size is never smaller than padding+border, even when it comes from the ratio.
        if (LayoutMath.IsDef(r.Width)) r.Width = MathF.Max(r.Width, pbW);
        if (LayoutMath.IsDef(r.Height)) r.Height = MathF.Max(r.Height, pbH);
    }

    // A definite dimension including the box-sizing adjustment; NaN for auto or for a dimension that cannot be resolved.
    // Intrinsic-size keywords only apply on the inline axis.
    float SizeValue(LayoutNode node, Dimension d, float basis, float cbW, float cbH, float adj, bool horizontal, float autoSize = float.NaN, bool isMin = false)
    {
        switch (d.Kind)
        {
            case DimensionKind.Length:
            case DimensionKind.Percent:
            case DimensionKind.Calc:
                float v = d.Resolve(basis);
                if (!LayoutMath.IsDef(v) || float.IsInfinity(v)) return float.NaN; // unresolved or non-finite input
                return MathF.Max(0, v) + adj;
            case DimensionKind.CalcSize:
                return ResolveCalcSizeDimension(node, d.CalcSize, basis, cbW, cbH, adj, horizontal, autoSize, isMin);
            case DimensionKind.MinContent:
            case DimensionKind.MaxContent:
            case DimensionKind.FitContent:
                return horizontal ? IntrinsicWidth(node, d.Kind, cbW, cbH) : float.NaN;
            default:
                return float.NaN;
        }
    }

    float ResolveCalcSizeDimension(LayoutNode node, LayoutCalcSize cs, float basis, float cbW, float cbH, float adj, bool horizontal, float autoSize, bool isMin)
    {
        // A percentage against an indefinite basis makes the whole value NaN, which is treated as
        // auto.
        if (float.IsNaN(basis) && cs.HasPercentage) return float.NaN;

        float sizing;
        switch (cs.Basis)
        {
            case CalcSizeBasis.Any: sizing = float.NaN; break;
            case CalcSizeBasis.Length: sizing = MathF.Max(0, LayoutMath.Lim(cs.BasisValue)); break;
            case CalcSizeBasis.Percent:
                if (float.IsNaN(basis)) return float.NaN;
                sizing = MathF.Max(0, LayoutMath.Lim(cs.BasisValue * 0.01f * basis));
                break;
            case CalcSizeBasis.Calc:
                LayoutCalc calc = cs.BasisCalc;
                if (float.IsNaN(basis) && calc.HasPercentage) return float.NaN;
                float resolvedCalc = calc.Resolve(basis);
                if (float.IsNaN(resolvedCalc) || float.IsInfinity(resolvedCalc)) return float.NaN;
                sizing = MathF.Max(0, LayoutMath.Lim(resolvedCalc));
                break;
            default:
                // A calc-size() that never refers to the size needs no sizing value. An auto basis
                // in a minimum counts as zero.
                if (!cs.UsesSize) sizing = float.NaN;
                else if (isMin && cs.Basis == CalcSizeBasis.Auto) sizing = 0f;
                else if (horizontal)
                {
                    // Intrinsic widths are border-box sizes, so the box-sizing adjustment is
                    // removed before calc-size() sees them, and added back at the end.
                    float sizingWidth = cs.Basis switch
                    {
                        CalcSizeBasis.Auto => LayoutMath.IsDef(autoSize) ? MathF.Max(0, autoSize) : IntrinsicWidth(node, DimensionKind.FitContent, cbW, cbH),
                        CalcSizeBasis.MinContent => IntrinsicWidth(node, DimensionKind.MinContent, cbW, cbH),
                        CalcSizeBasis.MaxContent or CalcSizeBasis.Content => IntrinsicWidth(node, DimensionKind.MaxContent, cbW, cbH),
                        _ => IntrinsicWidth(node, DimensionKind.FitContent, cbW, cbH),
                    };
                    sizing = MathF.Max(0, sizingWidth - adj);
                }
                else if (cs.Basis == CalcSizeBasis.Auto && LayoutMath.IsDef(autoSize)) sizing = MathF.Max(0, autoSize - adj);
                else return float.NaN;
                break;
        }

        float resolved = cs.Resolve(basis, sizing);
        if (!LayoutMath.IsDef(resolved) || float.IsInfinity(resolved)) return float.NaN;
        return MathF.Max(0, LayoutMath.Lim(resolved)) + adj;
    }

    // Whether a calc-size() height refers to the content height: an intrinsic basis always does, an auto basis
    // except in a minimum.
    static bool NeedsIntrinsicHeight(Dimension d, bool isMin)
    {
        if (d.Kind != DimensionKind.CalcSize) return false;
        LayoutCalcSize cs = d.CalcSize;
        if (!cs.UsesSize) return false;
        return cs.Basis switch
        {
            CalcSizeBasis.Auto => !isMin,
            CalcSizeBasis.MinContent or CalcSizeBasis.MaxContent or CalcSizeBasis.FitContent or CalcSizeBasis.Content => true,
            _ => false,
        };
    }

    static float EvaluateCalcSizeHeight(LayoutStyle s, Dimension d, float contentBorderBoxH, float parentH, float pbH, float fallback)
    {
        LayoutCalcSize cs = d.CalcSize;
        if (float.IsNaN(parentH) && cs.HasPercentage) return fallback;

        float adjust = s.BoxSizing == BoxSizing.ContentBox ? pbH : 0;
        // For example, a content border box of 120 with pbH = 20 under content-box sizing is
        // evaluated as 100, and the adjustment is added back afterwards.
        float contentBoxH = MathF.Max(0, contentBorderBoxH - adjust);
        float resolved = cs.Resolve(parentH, contentBoxH);
        if (!LayoutMath.IsDef(resolved) || float.IsInfinity(resolved)) return fallback;
        return MathF.Max(0, LayoutMath.Lim(resolved)) + adjust;
    }

    static float ResolveIntrinsicHeight(LayoutStyle s, in StyleSizes sz, float contentBorderBoxH, float parentH, float pbH)
    {
        // Height, min-height and max-height that refer to the content height are evaluated against it here; the minimum
        // never drops below the padding+border floor.
        float minH = sz.MinHeight;
        if (NeedsIntrinsicHeight(s.MinHeight, isMin: true))
            minH = MathF.Max(EvaluateCalcSizeHeight(s, s.MinHeight, contentBorderBoxH, parentH, pbH, pbH), pbH);

        float maxH = sz.MaxHeight;
        if (NeedsIntrinsicHeight(s.MaxHeight, isMin: false))
            maxH = EvaluateCalcSizeHeight(s, s.MaxHeight, contentBorderBoxH, parentH, pbH, float.PositiveInfinity);

        // Without a calc-size() height, the content height is the starting height.
        float height = contentBorderBoxH;
        if (NeedsIntrinsicHeight(s.Height, isMin: false))
            height = MathF.Max(EvaluateCalcSizeHeight(s, s.Height, contentBorderBoxH, parentH, pbH, contentBorderBoxH), pbH);
        return LayoutMath.Clamp(height, minH, maxH);
    }

    // Intrinsic block size: the node measured at the known width, else at the containing block's width, else at
    // max-content.
    float IntrinsicHeight(LayoutNode node, float knownW, float cbW, float cbH)
    {
        AvailableSpace cw = LayoutMath.IsDef(knownW)
            ? AvailableSpace.Definite(knownW)
            : LayoutMath.IsDef(cbW) ? AvailableSpace.Definite(cbW) : AvailableSpace.MaxContent;
        // Height is measured at max-content in Content sizing mode, with neither a width-only pass
        // nor a baseline.
        return MeasureNode(node, knownW, float.NaN, cbW, cbH, cw,
                           AvailableSpace.MaxContent, SizingMode.Content, false, false).Height;
    }

    // Intrinsic inline size (min-content/max-content/fit-content) of a node outside its own layout pass, measured
    // width-only at an unbounded block constraint.
    float IntrinsicWidth(LayoutNode node, DimensionKind kind, float cbW, float cbH)
    {
        AvailableSpace cw = kind switch
        {
            DimensionKind.MinContent => AvailableSpace.MinContent,
            DimensionKind.MaxContent => AvailableSpace.MaxContent,
            _ => LayoutMath.IsDef(cbW) ? AvailableSpace.Definite(cbW) : AvailableSpace.MaxContent, // fit-content
        };
        return MeasureNode(node, float.NaN, float.NaN, cbW, cbH, cw,
                           AvailableSpace.MaxContent, SizingMode.Content, false, true).Width;
    }

    // When exactly one dimension is defined, the other is derived from it via the aspect ratio, clamped to that dimension’s
    // min/max. Returns true only when the height was derived from the width.
    static bool ApplyAspectRatio(LayoutStyle s, ref float w, ref float h, float pbW, float pbH, in StyleSizes sz)
    {
        if (UsableRatio(s) is not float ratio) return false;
        bool cb = s.BoxSizing == BoxSizing.ContentBox;
        float adjW = cb ? pbW : 0, adjH = cb ? pbH : 0;
        if (LayoutMath.IsDef(w) && !LayoutMath.IsDef(h)) { h = RatioHeight(s, ratio, w, pbW, pbH, in sz); return true; }
        // The derived width is clamped to the width limits and the call reports false, so callers
        // treat the height as given.
        if (LayoutMath.IsDef(h) && !LayoutMath.IsDef(w)) w = LayoutMath.Clamp(LayoutMath.Lim((h - adjH) * ratio + adjW), sz.MinWidth, sz.MaxWidth);
        return false;
    }

    // Whether the height comes from the aspect ratio, either derived here or already while resolving the style sizes.
    static bool RatioDerivedHeight(LayoutStyle s, ref float w, ref float h, float pbW, float pbH, in StyleSizes sz, float knownH) =>
        ApplyAspectRatio(s, ref w, ref h, pbW, pbH, in sz) || (sz.HeightFromRatio && float.IsNaN(knownH));

    static float? UsableRatio(LayoutStyle s) =>
        s.AspectRatio is float a && a > 0 && !float.IsInfinity(a) ? a : null;

    static float RatioHeight(LayoutStyle s, float ratio, float w, float pbW, float pbH, in StyleSizes sz)
    {
        bool cb = s.BoxSizing == BoxSizing.ContentBox;
        float adjW = cb ? pbW : 0, adjH = cb ? pbH : 0;
        // A width below the adjustment yields a zero content height, never a negative one.
        return LayoutMath.Clamp(LayoutMath.Lim(MathF.Max(0f, w - adjW) / ratio + adjH), sz.MinHeight, sz.MaxHeight);
    }

    // Width limits from the height min/max converted through the ratio: the minimum is capped by the width maximum and
    // the maximum raised to the width minimum.
    static void TransferredWidthLimits(float ratio, float adjW, float adjH, float pbW, float pbH, in StyleSizes sz, out float minW, out float maxW)
    {
        // Example: a min height of 60 with adjH = adjW = 10 at ratio 2 gives a width minimum of
        // (60-10)*2+10 = 110.
        float downMin = LayoutMath.Lim(MathF.Max(0f, sz.MinHeight - adjH) * ratio + adjW);
        float upMax = float.IsPositiveInfinity(sz.MaxHeight)
            ? float.PositiveInfinity
            : LayoutMath.Lim(MathF.Max(0f, sz.MaxHeight - adjH) * ratio + adjW);
        // Capping by the width maximum keeps a height minimum from forcing the width past its own
        // maximum.
        minW = MathF.Max(sz.MinWidth, MathF.Min(downMin, sz.MaxWidth));
        maxW = MathF.Min(sz.MaxWidth, MathF.Max(upMax, sz.MinWidth));
    }

    // A ratio-derived height on a box with an automatic minimum becomes that minimum, and the height is left open.
    static void RatioAsMinHeight(LayoutStyle s, ref float w, ref float h, float pbW, float pbH, ref StyleSizes sz, float knownH)
    {
        if (RatioDerivedHeight(s, ref w, ref h, pbW, pbH, in sz, knownH) && RatioAutoMin(s))
        {
            sz.MinHeight = MathF.Max(sz.MinHeight, MathF.Min(h, sz.MaxHeight));
            h = float.NaN;
        }
    }

    /// <summary>
    /// Replaced boxes, scroll containers and boxes with an explicit min-height keep the ratio
    /// height exactly.
    /// </summary>
    static bool RatioAutoMin(LayoutStyle s) => !s.IsReplaced && s.MinHeight.IsAuto && !s.IsScrollContainer;

    // The relative-positioning offset of a node: left/top win over right/bottom, except that in RTL the right side wins
    // horizontally. Positive moves right/down; the right/bottom forms come out negative.
    static void RelativeOffset(LayoutStyle s, float cbW, float cbH, bool rtl, out float dx, out float dy)
    {
        dx = dy = 0;
        if (s.Position != Position.Relative) return;
        Edges<LengthPercentageAuto> i = s.Inset;
        // Horizontal offsets resolve against the containing block's width, vertical ones against its height.
        float left = i.Left.Resolve(cbW), right = i.Right.Resolve(cbW);
        float top = i.Top.Resolve(cbH), bottom = i.Bottom.Resolve(cbH);
        // When both sides are set, RTL lets the right side win; LTR lets the left side win.
        if (LayoutMath.IsDef(left) && (!rtl || !LayoutMath.IsDef(right))) dx = left;
        else if (LayoutMath.IsDef(right)) dx = -right;
        if (LayoutMath.IsDef(top)) dy = top;
        else if (LayoutMath.IsDef(bottom)) dy = -bottom;
    }

    List<LayoutNode> RentList()
    {
        if (_listPool.Count > 0) return _listPool.Pop();
        return new List<LayoutNode>();
    }

    void ReturnList(List<LayoutNode> list)
    {
        list.Clear();
        _listPool.Push(list);
    }

    void CollectChildren(LayoutNode node, List<LayoutNode> list, bool perform = false)
    {
        var children = node.ChildList;
        for (int i = 0; i < children.Count; i++)
        {
            LayoutNode c = children[i];
            switch (c.Style.Display)
            {
                case Display.None:
                    if (perform) HideSubtree(c);
                    break;
                case Display.Contents:
                    if (perform)
                    {
                        // A display: contents node gets no box: it is zeroed but not hidden, and
                        // its children join the list in its place. The round flag makes the next
                        // snap revisit it.
                        c.ZeroLayout();
                        c._isDirty = false; c._hidden = false; c._hasFinal = false; c._subtreeNeedsRound = true;
                    }
                    // Nested contents recurse; this throws InsufficientExecutionStackException
                    // instead of overflowing the stack.
                    RuntimeHelpers.EnsureSufficientExecutionStack();
                    CollectChildren(c, list, perform);
                    break;
                default:
                    list.Add(c);
                    break;
            }
        }
    }

    static void SortByOrder(List<LayoutNode> list)
    {
        int count = list.Count;
        bool hasOrder = false;
        // When every order is zero, document order stands and the sort is skipped.
        for (int i = 0; i < count && !hasOrder; i++) hasOrder = list[i].Style.Order != 0;
        if (!hasOrder) return;
        // Insertion sort with a strict > moves only greater orders, so equal orders keep document
        // order.
        if (count <= 32)
        {
            for (int i = 1; i < count; i++)
            {
                var c = list[i];
                int score = c.Style.Order;
                int j = i - 1;
                while (j >= 0 && list[j].Style.Order > score) { list[j + 1] = list[j]; j--; }
                list[j + 1] = c;
            }
            return;
        }
        // Decorated sort with the insertion index in the low 32 bits: stable, so document order breaks order ties.
        var keys = new long[count];
        LayoutNode[] arr = list.ToArray();
        // The order goes in the high 32 bits and the index in the low 32 bits; (uint) stops the
        // index sign-extending, so a negative order gives a negative key and sorts first. For
        // example, order -1 at index 3 sorts before order 0 at index 0. Keys are unique, so the
        // unstable Array.Sort still gives a fixed result.
        for (int i = 0; i < count; i++) keys[i] = ((long)arr[i].Style.Order << 32) | (uint)i;
        Array.Sort(keys, arr);
        for (int i = 0; i < count; i++) list[i] = arr[i];
    }

    void HideSubtree(LayoutNode root)
    {
        // An explicit stack keeps deep trees from exhausting the call stack.
        var stack = _hideStack;
        stack.Push(root);
        while (stack.Count > 0)
        {
            LayoutNode n = stack.Pop();
            // A hidden node that is not dirty was already zeroed together with its subtree.
            if (n._hidden && !n._isDirty) continue;
            n.ZeroLayout();
            // The round flag makes the next pixel snap revisit the zeroed subtree.
            n._hidden = true; n._isDirty = false; n._hasFinal = false; n._subtreeNeedsRound = true;
            var children = n.ChildList;
            // Push in reverse so pops visit children in document order.
            for (int i = children.Count - 1; i >= 0; i--) stack.Push(children[i]);
        }
    }

    void FinishContainer(LayoutNode node, float w, float h, float baseline, in BoxEdges pad, in BoxEdges bor, float extentRight, float extentBottom)
    {
        node._w = w; node._h = h; node._baseline = baseline; node._padding = pad; node._border = bor;
        // A positioned node or the root lays out its out-of-flow descendants, whose edges extend the extent.
        if (node.Style.Position != Position.Static || node == _root)
            LayoutOutOfFlow(node, ref extentRight, ref extentBottom);
        // The scrolling region reaches from the border edge to the content extent plus the end padding.
        node._scrollW = MathF.Max(w - bor.Horizontal, extentRight + pad.Right - bor.Left);
        node._scrollH = MathF.Max(h - bor.Vertical, extentBottom + pad.Bottom - bor.Top);
    }

    // A child’s contribution to its container’s extent, including visible overflow and its end margins.
    static void AccumulateExtent(LayoutNode c, ref float right, ref float bottom)
    {
        LayoutStyle s = c.Style;
        float childW = c._w, childH = c._h;
        // A child's scroll extent is measured from inside its start border, so that border is
        // added back here.
        if (s.OverflowX == Overflow.Visible) childW = MathF.Max(childW, c._border.Left + c._scrollW);
        if (s.OverflowY == Overflow.Visible) childH = MathF.Max(childH, c._border.Top + c._scrollH);
        right = MathF.Max(right, c._x + childW + c._margin.Right);
        bottom = MathF.Max(bottom, c._y + childH + c._margin.Bottom);
    }

    // ======================================================================
    // === Output / rounding ================================================
    // ======================================================================

    public static void RoundToPixels(LayoutNode root, float scale)
    {
        if (root == null) throw new System.ArgumentNullException(nameof(root));
        // !(scale > 0) also rejects NaN.
        if (!(scale > 0) || float.IsInfinity(scale)) throw new System.ArgumentOutOfRangeException(nameof(scale));
        RoundNode(root, 0, 0, 0, 0, scale);
    }

    // Returns true when this node’s or any descendant’s snapped geometry differs from the previous snap.
    static bool RoundNode(LayoutNode n, float parentAbsX, float parentAbsY, float parentDevX, float parentDevY, float scale)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        float absX = parentAbsX + n._x;
        float absY = parentAbsY + n._y;
        float absR = absX + n._w;
        float absB = absY + n._h;
        float snapX = DevicePixel(absX, scale);
        float snapY = DevicePixel(absY, scale);
        float snapR = DevicePixel(absR, scale);
        float snapB = DevicePixel(absB, scale);
        // Edges are snapped in absolute device space so adjacent boxes meet exactly; the local geometry is derived from them.
        float snappedX = (snapX - parentDevX) / scale;
        float snappedY = (snapY - parentDevY) / scale;
        float snappedW = (snapR - snapX) / scale;
        float snappedH = (snapB - snapY) / scale;
        var newInsets = new BoxEdges(n._border.Left + n._padding.Left, n._border.Top + n._padding.Top,
                                     n._border.Right + n._padding.Right, n._border.Bottom + n._padding.Bottom);
        // A padding/border change around an unchanged box also counts as a geometry change.
        bool geometryDirty = n._snapX != snappedX || n._snapY != snappedY || n._snapW != snappedW || n._snapH != snappedH
                             || !n._roundInsets.Equals(newInsets);
        n._snapX = snappedX; n._snapY = snappedY; n._snapW = snappedW; n._snapH = snappedH;
        n._roundInsets = newInsets;

        TableCollapsedBorders collapsedBorders = n._collapsedBorders;
        // A change in snapped collapsed table borders counts as a geometry change too.
        if (collapsedBorders != null && collapsedBorders.Snap(absX, absY, snapX, snapY, scale))
            geometryDirty = true;

        // An unchanged node at the same absolute origin and scale with no pending work keeps its subtree as it is.
        if (!geometryDirty && !n._subtreeNeedsRound && scale == n._roundScale && absX == n._roundAbsX && absY == n._roundAbsY)
        {
            // Dirty flags left from an earlier pass are cleared so a skipped subtree reports no
            // changes.
            if (n._subtreeHasGeometryDirty) ClearSubtreeGeometryDirty(n);
            n._geometryDirty = false;
            return false;
        }

        bool anySubtree = false;
        var children = n.ChildList;
        for (int i = 0; i < children.Count; i++)
        {
            if (RoundNode(children[i], absX, absY, snapX, snapY, scale)) anySubtree = true;
        }
        // The absolute origin and scale are recorded for the skip test on the next pass.
        n._roundAbsX = absX; n._roundAbsY = absY; n._roundScale = scale;
        n._subtreeNeedsRound = false;
        n._subtreeHasGeometryDirty = anySubtree;

        bool changed = geometryDirty | anySubtree;
        n._geometryDirty = changed;
        return changed;
    }

    // Clears the geometry-dirty flags left in a subtree, descending only along dirty paths.
    static void ClearSubtreeGeometryDirty(LayoutNode n)
    {
        RuntimeHelpers.EnsureSufficientExecutionStack();
        n._subtreeHasGeometryDirty = false;
        var children = n.ChildList;
        for (int i = 0; i < children.Count; i++)
        {
            LayoutNode child = children[i];
            if (child._geometryDirty || child._subtreeHasGeometryDirty)
            {
                child._geometryDirty = false;
                if (child._subtreeHasGeometryDirty) ClearSubtreeGeometryDirty(child);
            }
        }
    }

    // A layout coordinate snapped to the device-pixel grid, returned in layout units.
    public static float SnapEdge(float value, float scale) => DevicePixel(value, scale) / scale;

    // Rounds value * scale to a device pixel, halves rounding up; a result within float noise of an integer takes it.
    internal static float DevicePixel(float value, float scale)
    {
        // Example: 1.25 at scale 2 gives 2.5+0.5 = 3.0, which is device pixel 3; -2.5 at scale 1
        // gives floor(-2.0) = -2.
        float scaled = value * scale + 0.5f;
        return scaled.IsNearInteger(out float nearest) ? nearest : MathF.Floor(scaled);
    }
}
