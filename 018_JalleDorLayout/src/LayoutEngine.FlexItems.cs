/*
 * Sizes, breaks into lines, aligns and positions the items of a flex container. It also measures
 * their content along the main axis and records a static position for out-of-flow children.
 * Container-wide values (inner sizes, gap, axis, wrap, reversal) live in a FlexCtx. Per-item state
 * lives in FlexItem records that are updated by ref. Main sizes move from BaseSize to Hypothetical
 * (line breaking, intrinsic size) to Target (flexing, alignment). Offsets are logical
 * OffsetMain/OffsetCross until ItemPosition and PhysicalMargins turn them into x, y and edges. The
 * auto minimum main size is measured at most once per item and cached through MinResolved.
 */
using System;

namespace JalleDor.Layout
{
    // ═════════════════════════════════════════════════════════════════════
    // CSS Flexible Box Layout (§9.2–9.11)
    // ═════════════════════════════════════════════════════════════════════

    public sealed partial class LayoutEngine
    {
        // ── Main-axis sizing through the node interface ──────────────────

        private void DetermineBaseSize(
            ref FlexCtx ctx, ref FlexItem it)
        {
            var s = it.Node.Style;
            var fb = s.FlexBasis;

            // NaN marks the basis as not yet resolved. definiteBasis decides whether the auto
            // minimum size may be measured further down.
            float fbPx = float.NaN;
            bool definiteBasis = false;
            // Cleared on every call because only the content-sizing fallback sets it.
            it.BaseFromMaxContent = false;

            switch (fb.Kind)
            {
                case DimensionKind.Length: case DimensionKind.Percent:
                case DimensionKind.Calc:
                    // When the resolved value is not definite or is infinite, fbPx stays NaN and
                    // the aspect-ratio or content fallback below runs instead.
                    float raw = fb.Resolve(ctx.InnerMain);
                    if (LayoutMath.IsDef(raw) && !float.IsInfinity(raw))
                    {
                        // The basis is kept as a border-box size: under content-box sizing
                        // padding+border is added. For example, a 100px basis with 20px
                        // padding+border gives 120.
                        fbPx = MathF.Max(0f, raw) +
                               (s.BoxSizing == BoxSizing.ContentBox ? it.PbMain : 0f);
                        definiteBasis = true;
                    }
                    break;
                case DimensionKind.CalcSize:
                    fbPx = ResolveFlexBasisCalcSize(
                        ref ctx, ref it, fb.CalcSize, out definiteBasis);
                    break;
                case DimensionKind.Auto:
                    // An auto basis takes the item's own main size when definite, but
                    // definiteBasis stays false on this path.
                    if (LayoutMath.IsDef(it.SizeMain))
                        fbPx = it.SizeMain;
                    break;
            }

            if (!LayoutMath.IsDef(fbPx))
            {
                // §9.2 C: definite cross size + aspect ratio.
                if (s.AspectRatio is float ar && ar > 0f && !float.IsInfinity(ar) &&
                    LayoutMath.IsDef(ItemMeasureCross(ref ctx, ref it)))
                {
                    // pad1 adds the main-axis padding+border back, and padX strips the cross-axis
                    // one, so under content-box sizing the ratio applies to content sizes.
                    float pad1 = s.BoxSizing == BoxSizing.ContentBox ? it.PbMain : 0f;
                    float padX = s.BoxSizing == BoxSizing.ContentBox ? it.PbCross : 0f;
                    float c = ItemMeasureCross(ref ctx, ref it) - padX;
                    // Row multiplies by the ratio and column divides. For example, row, cross
                    // content 50, ratio 2, pad1 10 gives 110.
                    fbPx = LayoutMath.Lim((ctx.IsRow ? c * ar : c / ar) + pad1);
                    definiteBasis = true;
                }
                else
                {
                    // Content is measured at min-content when the basis asks for it or the
                    // container itself is sized under a min-content constraint; otherwise at
                    // max-content.
                    bool minC = fb.Kind == DimensionKind.MinContent ||
                                 ctx.AvailMain.Kind == AvailableSpaceKind.MinContent;
                    fbPx = MeasureContentMain(ref ctx, ref it,
                        minC ? AvailableSpaceKind.MinContent : AvailableSpaceKind.MaxContent);
                    // Records whether the base size is the max-content size.
                    it.BaseFromMaxContent = !minC;
                }
            }

            // The base size never drops below padding+border, so fbPx 5 with PbMain 12 gives 12.
            it.BaseSize = MathF.Max(fbPx, it.PbMain);

            // Lazy auto min-size: resolved only when the base size is definite.
            float minMain = it.MinResolved
                ? it.MinMain
                : definiteBasis ? AutoMinMain(ref ctx, ref it) : it.PbMain;
            // The hypothetical size clamps the base size between the min and max main sizes. The
            // auto minimum is measured only for a definite basis; otherwise PbMain is the floor,
            // unless a minimum was already cached.
            it.Hypothetical = LayoutMath.Clamp(it.BaseSize, minMain, it.MaxMain);
        }

        /// <summary>
        /// §9.2 C + §10.3: flex-basis: calc-size(basis, B) resolved against
        /// the flex-container main size.
        /// </summary>
        private float ResolveFlexBasisCalcSize(
            ref FlexCtx ctx, ref FlexItem it, LayoutCalcSize cs,
            out bool definiteBasis)
        {
            // Indefinite unless a branch below succeeds; each successful branch sets it true.
            definiteBasis = false;

            // calc-size() participates in percentage resolution: a percentage
            // in the tree against an indefinite flex-container main size makes
            // the basis indefinite.
            if (float.IsNaN(ctx.InnerMain) && cs.HasPercentage)
                return float.NaN;

            var s = it.Node.Style;
            float pad = s.BoxSizing == BoxSizing.ContentBox ? it.PbMain : 0f;

            float raw;
            switch (cs.Basis)
            {
                // Any basis leaves the basis value NaN. The final check then returns NaN if the
                // expression cannot resolve without it.
                case CalcSizeBasis.Any:
                    raw = float.NaN;
                    definiteBasis = true;
                    break;
                case CalcSizeBasis.Length:
                    // Negative lengths are clamped to zero.
                    raw = MathF.Max(0f, LayoutMath.Lim(cs.BasisValue));
                    definiteBasis = true;
                    break;
                case CalcSizeBasis.Percent:
                    // A percentage basis needs a definite container main size; otherwise the whole
                    // basis is indefinite.
                    if (float.IsNaN(ctx.InnerMain)) return float.NaN;
                    raw = MathF.Max(0f, LayoutMath.Lim(cs.BasisValue * 0.01f * ctx.InnerMain));
                    definiteBasis = true;
                    break;
                case CalcSizeBasis.Calc:
                    var c = cs.BasisCalc;
                    // A calc basis is indefinite when it has percentages against an indefinite
                    // container, or when it resolves to NaN or infinity.
                    if (float.IsNaN(ctx.InnerMain) && c.HasPercentage) return float.NaN;
                    float cv = c.Resolve(ctx.InnerMain);
                    if (float.IsNaN(cv) || float.IsInfinity(cv)) return float.NaN;
                    raw = MathF.Max(0f, LayoutMath.Lim(cv));
                    definiteBasis = true;
                    break;
                default:
                    // If the expression never refers to size, no measurement is done.
                    if (!cs.UsesSize) { raw = float.NaN; definiteBasis = true; break; }

                    // Basis content sizes: size → aspect-ratio from a definite
                    // cross size → content sizing.
                    float rsMain;
                    // Fallback order for the basis: definite main size, then aspect ratio from a
                    // definite cross size, then content sizing.
                    if (cs.Basis == CalcSizeBasis.Auto && LayoutMath.IsDef(it.SizeMain))
                        rsMain = it.SizeMain;
                    else if (cs.Basis == CalcSizeBasis.Auto &&
                             s.AspectRatio is float ar && ar > 0f &&
                             !float.IsInfinity(ar) && LayoutMath.IsDef(ItemMeasureCross(ref ctx, ref it)))
                    {
                        float padX = s.BoxSizing == BoxSizing.ContentBox ? it.PbCross : 0f;
                        float c2 = ItemMeasureCross(ref ctx, ref it) - padX;
                        rsMain = LayoutMath.Lim((ctx.IsRow ? c2 * ar : c2 / ar) + pad);
                    }
                    else if (cs.Basis == CalcSizeBasis.FitContent && ctx.IsRow)
                    {
                        // fit-content is measured through IntrinsicWidth only in row direction; in
                        // column it falls to content measurement.
                        rsMain = IntrinsicWidth(it.Node, DimensionKind.FitContent,
                                                ctx.PctW, ctx.PctH);
                    }
                    else
                    {
                        // min-content for a MinContent basis, or for auto under a min-content
                        // container constraint.
                        bool minC = cs.Basis == CalcSizeBasis.MinContent ||
                                    (cs.Basis == CalcSizeBasis.Auto &&
                                     ctx.AvailMain.Kind == AvailableSpaceKind.MinContent);
                        rsMain = MeasureContentMain(ref ctx, ref it,
                            minC ? AvailableSpaceKind.MinContent : AvailableSpaceKind.MaxContent);
                    }
                    // The basis is taken without the padding+border amount,
                    // which is added back after the calc-size() expression.
                    raw = MathF.Max(0f, rsMain - pad);
                    break;
            }

            // The expression is resolved with the container size and the padding-free basis,
            // floored at zero, then padding+border is re-added. For example, rsMain 100 with pad
            // 20 gives raw 80; if the expression yields 120 the result is 140.
            float b = cs.Resolve(ctx.InnerMain, raw);
            if (!LayoutMath.IsDef(b) || float.IsInfinity(b)) return float.NaN;
            return MathF.Max(0f, LayoutMath.Lim(b)) + pad;
        }

        /// <summary>
        /// Content-based size along the main axis. For a content node the
        /// inline-size query goes through the node interface so outside-in
        /// sizing (text wrapping, replaced ratios) uses the real algorithm.
        /// </summary>
        private float MeasureContentMain(
            ref FlexCtx ctx, ref FlexItem it, AvailableSpaceKind kind)
        {
            // A definite cross size is passed as a known size so content such as wrapping text is
            // measured at that cross extent.
            float cross = ItemMeasureCross(ref ctx, ref it);
            // In a column with an indefinite cross size, a width is first obtained from
            // MeasureNode with no known sizes, so the height is measured at a fixed width.
            if (!ctx.IsRow && !LayoutMath.IsDef(cross))
            {
                cross = MeasureNode(it.Node,
                    float.NaN, float.NaN, ctx.PctW, ctx.PctH,
                    ctx.AvailCross, AvailableSpace.MaxContent,
                    SizingMode.Inherent, false, true).Width;
            }
            AvailableSpace ms = kind == AvailableSpaceKind.MinContent
                ? AvailableSpace.MinContent : AvailableSpace.MaxContent;
            // Only the main axis gets the min/max-content constraint; the cross axis gets the
            // known cross size or the container's cross available space.
            var input = new LayoutInput
            {
                KnownWidth = ctx.IsRow ? float.NaN : cross,
                KnownHeight = ctx.IsRow ? cross : float.NaN,
                ParentWidth = ctx.PctW, ParentHeight = ctx.PctH,
                AvailableWidth = ctx.IsRow ? ms : ctx.AvailCross,
                AvailableHeight = ctx.IsRow ? ctx.AvailCross : ms,
                Mode = RunMode.ComputeSize, Sizing = SizingMode.Content,
                WidthOnly = ctx.IsRow,
            };
            LayoutOutput o = ComputeNode(it.Node, in input);
            // Only the main-axis component of the result is used.
            return ctx.IsRow ? o.Width : o.Height;
        }

        /// <summary>The item's clamped cross size if it is definite.</summary>
        private static float ItemMeasureCross(ref FlexCtx ctx, ref FlexItem it)
        {
            // A definite cross size is clamped to the item's min/max cross sizes.
            if (LayoutMath.IsDef(it.SizeCross))
                return LayoutMath.Clamp(it.SizeCross, it.MinCross, it.MaxCross);
            // stretch at definite line cross size
            if (it.Align == FlexAlign.Stretch && !it.AutoCrossStart &&
                !it.AutoCrossEnd && !ctx.Wrap && LayoutMath.IsDef(ctx.InnerCross))
            {
                // Stretch counts as definite only in a non-wrapping container with a definite
                // inner cross size and no auto cross margins. For example, InnerCross 100 with
                // margins 10 and 5 gives 85 before clamping.
                return LayoutMath.Clamp(
                    ctx.InnerCross - it.MarginCrossStart - it.MarginCrossEnd,
                    it.MinCross, it.MaxCross);
            }
            // NaN tells callers the cross size is indefinite.
            return float.NaN;
        }

        /// <summary>§4.5 auto minimum size (resolved lazily).</summary>
        private float AutoMinMain(ref FlexCtx ctx, ref FlexItem it)
        {
            // Cached after the first measurement, so DetermineBaseSize, ResolveFlexibleLengths and
            // IntrinsicMain can all call or read it cheaply.
            if (it.MinResolved) return it.MinMain;
            // The min-content main size is capped by a definite main size and by the max size,
            // then floored at padding+border. Content 200, SizeMain 150, max 300, PbMain 10 gives
            // 150.
            float cm = MeasureContentMain(ref ctx, ref it, AvailableSpaceKind.MinContent);
            if (LayoutMath.IsDef(it.SizeMain))
                cm = MathF.Min(cm, it.SizeMain);
            cm = MathF.Min(cm, it.MaxMain);
            it.MinMain = MathF.Max(cm, it.PbMain);
            // IntrinsicMain reads MinMain only when this flag is set.
            it.MinResolved = true;
            return it.MinMain;
        }

        /// <summary>Cross-axis measurement in one dimension.</summary>
        private LayoutOutput MeasureItem(
            ref FlexCtx ctx, LayoutNode n, float knownMain, float knownCross,
            SizingMode sizing, bool baseline, bool lastBaseline = false)
        {
            // Maps the main/cross known sizes onto width/height. Unlike MeasureContentMain, both
            // axes take their available space from the context, and baseline requests are
            // forwarded.
            var input = new LayoutInput
            {
                KnownWidth = ctx.IsRow ? knownMain : knownCross,
                KnownHeight = ctx.IsRow ? knownCross : knownMain,
                ParentWidth = ctx.PctW, ParentHeight = ctx.PctH,
                AvailableWidth = ctx.IsRow ? ctx.AvailMain : ctx.AvailCross,
                AvailableHeight = ctx.IsRow ? ctx.AvailCross : ctx.AvailMain,
                Mode = RunMode.ComputeSize,
                Sizing = sizing,
                RequestBaseline = baseline,
                RequestLastBaseline = lastBaseline,
            };
            return ComputeNode(n, in input);
        }

        // ── Line breaking (§9.3) ─────────────────────────────────────────

        /// <summary>
        /// Items are added to a line until one does not fit. Treating the
        /// first item as fitting implements the overflow rule: a line never
        /// ends up empty, so an oversized item forms its own overflowing line.
        /// </summary>
        private static int CollectLines(ref FlexCtx ctx, FlexItem[] items,
                                        int count, FlexLine[] lines, float limit)
        {
            // lines needs room for one line per item and at least one line, because an empty item
            // list still produces one empty line.
            int lc = 0, start = 0;
            float sum = 0f;
            for (int i = 0; i < count; i++)
            {
                // Lines break on outer sizes: hypothetical size plus main margins.
                float outer = items[i].Hypothetical +
                              items[i].MarginMainStart + items[i].MarginMainEnd;
                // The 0.001 tolerance absorbs float rounding. The i > start test lets the first
                // item of a line always fit. With limit 100, gap 10 and items 40, 40, 30: 40+10+40
                // = 90 fits, then 90+10+30 = 130 breaks, and 30 starts a new line.
                if (i > start && sum + ctx.MainGap + outer > limit + 0.001f)
                {
                    lines[lc++] = new FlexLine { Start = start, Count = i - start };
                    start = i;
                    // The new line's sum starts with the item's outer size and no gap.
                    sum = outer;
                }
                else
                    sum += (i > start ? ctx.MainGap : 0f) + outer;
            }
            // The last open line is always emitted.
            lines[lc++] = new FlexLine { Start = start, Count = count - start };
            return lc;
        }

        // ── Intrinsic main size ──────────────────────────────────────────

        /// <summary>
        /// Max: sum of item outer sizes + gaps. Min with wrap: the largest
        /// item (each item is its own unbreakable line).
        /// </summary>
        private float IntrinsicMain(ref FlexCtx ctx, FlexItem[] items, int count,
                                    AvailableSpaceKind kind)
        {
            float sum = 0f, mx = 0f;
            for (int i = 0; i < count; i++)
            {
                ref var it = ref items[i];
                float cs;
                // A definite main size is used as is.
                if (LayoutMath.IsDef(it.SizeMain))
                    cs = it.SizeMain;
                else if (kind == AvailableSpaceKind.MaxContent && it.BaseFromMaxContent)
                    cs = it.BaseSize; // hypothetical size = content suggestion
                else
                    cs = MeasureContentMain(ref ctx, ref it, kind);
                // Only an already cached auto minimum is applied; otherwise the floor is PbMain
                // and no new measurement is made.
                float min = it.MinResolved ? it.MinMain : it.PbMain;
                float h = LayoutMath.Clamp(cs, min, it.MaxMain) +
                          it.MarginMainStart + it.MarginMainEnd;
                sum += h;
                mx = MathF.Max(mx, h);
            }
            // count - 1 gaps, and none for zero or one item.
            float gaps = ctx.MainGap * MathF.Max(0, count - 1);
            // Min-content with wrap returns the largest outer item; otherwise the sum plus gaps.
            // Items 50 and 70 with gap 10 give 70 and 130.
            return kind == AvailableSpaceKind.MinContent && ctx.Wrap
                ? mx : sum + gaps;
        }

        // ── Resolve flexible lengths (§9.7) ──────────────────────────────

        private void ResolveFlexibleLengths(
            ref FlexCtx ctx, FlexItem[] items, FlexLine line)
        {
            int start = line.Start, end = start + line.Count;
            if (line.Count == 0) return;

            float inner = ctx.InnerMain;
            // The computed gap total is not used for an empty line, which returns just above.
            float gaps = ctx.MainGap * (line.Count - 1);

            float hypSum = gaps;
            for (int i = start; i < end; i++)
                hypSum += items[i].Hypothetical +
                          items[i].MarginMainStart + items[i].MarginMainEnd;
            // Equal sizes fall into shrink mode.
            bool grow = hypSum < inner;

            // Freeze, under the flex grow factor if the sum of hypothetical
            // sizes is less than the flex container size, and under the
            // flex shrink factor otherwise.
            for (int i = start; i < end; i++)
            {
                ref var it = ref items[i];
                it.Target = it.Hypothetical;
                float f = grow ? it.Grow : it.Shrink;
                // Items with a zero factor are frozen at their hypothetical size. So are items
                // whose min/max clamp already moved the hypothetical size against the flex
                // direction.
                it.Frozen = f == 0 || (grow && it.BaseSize > it.Hypothetical)
                          || (!grow && it.BaseSize < it.Hypothetical);
            }

            // Initial free space counts frozen items at their target and the rest at their base
            // size; the factor-sum-below-one rule scales this value.
            float freeSpace = inner - gaps;
            for (int i = start; i < end; i++)
            {
                ref var it = ref items[i];
                freeSpace -= (it.Frozen ? it.Target : it.BaseSize) +
                             it.MarginMainStart + it.MarginMainEnd;
            }

            // Each pass that does not break freezes at least one item, so Count + 1 passes are
            // enough.
            for (int k = 0; k <= line.Count; k++)
            {
                float sum = gaps;
                float factorSum = 0f;
                bool anyFree = false;
                for (int i = start; i < end; i++)
                {
                    ref var it = ref items[i];
                    sum += (it.Frozen ? it.Target : it.BaseSize) +
                           it.MarginMainStart + it.MarginMainEnd;
                    if (!it.Frozen)
                    {
                        anyFree = true;
                        factorSum += grow ? it.Grow : it.Shrink;
                    }
                }
                // Stops once every item is frozen.
                if (!anyFree) break;

                float remaining = inner - sum;
                // When the unfrozen factors sum below 1, only that fraction of the initial free
                // space is handed out, if it is smaller in magnitude. freeSpace 100 with factor
                // sum 0.5 limits remaining to 50.
                if (factorSum < 1f)
                {
                    float prop = freeSpace * factorSum;
                    if (MathF.Abs(prop) < MathF.Abs(remaining))
                        remaining = prop;
                }

                if (grow)
                {
                    for (int i = start; i < end; i++)
                    {
                        ref var it = ref items[i];
                        if (!it.Frozen)
                            it.Target = it.BaseSize +
                                (factorSum > 0f ? remaining * (it.Grow / factorSum) : 0f);
                    }
                }
                else
                {
                    // Shrinking is weighted by shrink factor times inner base size (base minus
                    // padding+border).
                    float scaled = 0f;
                    for (int i = start; i < end; i++)
                    {
                        ref var it = ref items[i];
                        if (!it.Frozen)
                            scaled += it.Shrink * (it.BaseSize - it.PbMain);
                    }
                    for (int i = start; i < end; i++)
                    {
                        ref var it = ref items[i];
                        if (!it.Frozen)
                            it.Target = scaled > 0f
                                ? it.BaseSize + remaining * (it.Shrink * (it.BaseSize - it.PbMain) / scaled)
                                : it.BaseSize;
                    }
                }

                float total = 0f;
                for (int i = start; i < end; i++)
                {
                    ref var it = ref items[i];
                    if (it.Frozen) continue;
                    // The auto minimum is measured only for items being shrunk below their base
                    // size; growing items use padding+border as the floor.
                    float min = it.MinResolved ? it.MinMain :
                                it.Target < it.BaseSize ? AutoMinMain(ref ctx, ref it) : it.PbMain;
                    float clamped = LayoutMath.Clamp(it.Target, min, it.MaxMain);
                    // A positive violation means the min clamp raised the target; a negative one
                    // means the max clamp lowered it.
                    it.Violation = clamped - it.Target;
                    it.Target = clamped;
                    total += it.Violation;
                }

                // A near-zero total freezes every item and ends the loop.
                bool none = MathF.Abs(total) < 1e-4f;
                for (int i = start; i < end; i++)
                {
                    ref var it = ref items[i];
                    if (it.Frozen) continue;
                    // Otherwise only items clamped in the direction of the total are frozen: min
                    // violations when positive, max violations when negative.
                    if (none || (total > 0f && it.Violation > 0f) ||
                                (total < 0f && it.Violation < 0f))
                        it.Frozen = true;
                }
                if (none) break;
            }
        }

        // ── Justify content / align content / align items ────────────────

        private static byte MapJustify(JustifyContent j, bool startIsFlexEnd, out bool safe)
        {
            // Safe only when the non-position bits are exactly Safe. Return codes are 0 start, 1
            // end, 2 center, 3 space-between, 4 space-around, 5 space-evenly, as Distribute
            // expects. Start-like values flip to 1 when the start edge is at flex-end.
            safe = (j & ~JustifyContent.Pos) == JustifyContent.Safe;
            switch (j & JustifyContent.Pos)
            {
                case JustifyContent.FlexEnd: return 1;
                case JustifyContent.Start:
                case JustifyContent.Baseline: return startIsFlexEnd ? (byte)1 : (byte)0;
                case JustifyContent.End:
                case JustifyContent.LastBaseline: return startIsFlexEnd ? (byte)0 : (byte)1;
                case JustifyContent.Center: return 2;
                case JustifyContent.SpaceBetween: return 3;
                case JustifyContent.SpaceAround: return 4;
                case JustifyContent.SpaceEvenly: return 5;
                default: return 0;
            }
        }

        private static byte MapAlignContent(AlignContent align, bool startIsFlexEnd, out bool safe)
        {
            // Same mapping and codes as MapJustify, for align-content.
            safe = (align & ~AlignContent.Pos) == AlignContent.Safe;
            switch (align & AlignContent.Pos)
            {
                case AlignContent.FlexEnd: return 1;
                case AlignContent.Start:
                case AlignContent.Baseline: return startIsFlexEnd ? (byte)1 : (byte)0;
                case AlignContent.End:
                case AlignContent.LastBaseline: return startIsFlexEnd ? (byte)0 : (byte)1;
                case AlignContent.Center: return 2;
                case AlignContent.SpaceBetween: return 3;
                case AlignContent.SpaceAround: return 4;
                case AlignContent.SpaceEvenly: return 5;
                default: return 0;
            }
        }

        private static void Distribute(byte dist, float free, int n, bool safe,
                                       bool startIsFlexEnd,
                                       out float lead, out float between)
        {
            lead = between = 0f;
            // Safe alignment of overflowing content falls back to the start edge, expressed as
            // code 1 when that edge is flex-end.
            if (safe && free < 0f) dist = startIsFlexEnd ? (byte)1 : (byte)0;
            switch (dist)
            {
                case 1: lead = free; break;                                 // end
                case 2: lead = free / 2f; break;                            // center
                // Space-between with negative free space or a single item leaves everything at the
                // start.
                case 3: if (free > 0 && n > 1) between = free / (n - 1); break;
                // Space-around puts half a gap at each edge: free 90 over 3 items gives between 30
                // and lead 15. Negative free space centers.
                case 4: if (free > 0 && n > 0) { between = free / n; lead = between / 2f; }
                        else lead = free / 2f; break;
                // Space-evenly uses n + 1 equal gaps: free 80 over 3 items gives 20 each. Negative
                // free space centers.
                case 5: if (free > 0) { between = free / (n + 1); lead = between; }
                        else lead = free / 2f; break;
            }
        }

        /// <summary>
        /// §8.1 along the main axis. Note that reversal inverts the physical
        /// meaning of start/end — resolved by the caller via startIsFlexEnd
        /// and by the offset mirroring in ItemPosition.
        /// </summary>
        private static void AlignMain(ref FlexCtx ctx, FlexItem[] items,
                                      FlexLine line, byte justify,
                                      bool safe, bool startIsFlexEnd)
        {
            int start = line.Start, end = start + line.Count;
            // used is the outer size of every item on the line plus the gaps between them.
            float used = ctx.MainGap * MathF.Max(0, line.Count - 1);
            int autoCount = 0;
            for (int i = start; i < end; i++)
            {
                ref var it = ref items[i];
                used += it.Target + it.MarginMainStart + it.MarginMainEnd;
                if (it.AutoMainStart) autoCount++;
                if (it.AutoMainEnd) autoCount++;
            }

            float free = ctx.InnerMain - used;
            float autoShare = 0f;
            // Positive free space goes entirely to auto margins, split evenly per auto margin, so
            // justification then distributes nothing. Negative free space leaves auto margins at
            // zero.
            if (free > 0f && autoCount > 0) { autoShare = free / autoCount; free = 0f; }

            Distribute(justify, free, line.Count, safe, startIsFlexEnd,
                       out float lead, out float between);

            float cursor = lead;
            for (int i = start; i < end; i++)
            {
                ref var it = ref items[i];
                it.ResMainStart = it.MarginMainStart + (it.AutoMainStart ? autoShare : 0f);
                it.ResMainEnd = it.MarginMainEnd + (it.AutoMainEnd ? autoShare : 0f);
                // The item's offset is the running cursor plus its resolved start margin.
                it.OffsetMain = cursor + it.ResMainStart;
                // The cursor moves past the whole margin box, one gap and any distributed spacing.
                cursor += it.ResMainStart + it.Target + it.ResMainEnd + ctx.MainGap + between;
            }
        }

        /// <summary>§8.3 cross-axis position of one item within its line.</summary>
        private static void AlignCross(FlexItem[] items, FlexLine line, bool startIsFlexEnd)
        {
            for (int i = line.Start, end = line.Start + line.Count; i < end; i++)
            {
                ref var it = ref items[i];
                float mStart = it.MarginCrossStart, mEnd = it.MarginCrossEnd;
                // Free space is the line's cross size minus the item's margin box. It expects
                // TargetCross, line.Cross and baseline data to be filled in beforehand.
                float free = line.Cross - (it.TargetCross + mStart + mEnd);

                // Auto cross margins take precedence over alignment; with no positive free space
                // they stay as given and the item sits at the start.
                if (it.AutoCrossStart || it.AutoCrossEnd)
                {
                    if (free > 0f)
                    {
                        if (it.AutoCrossStart && it.AutoCrossEnd)
                        { mStart += free / 2f; mEnd += free / 2f; }
                        else if (it.AutoCrossStart) mStart += free;
                        else mEnd += free;
                    }
                    it.ResCrossStart = mStart;
                    it.ResCrossEnd = mEnd;
                    it.OffsetCross = mStart;
                    continue;
                }

                var a = it.Align;
                // Safe alignment of an overflowing item falls back to the start edge.
                if (it.SafeCross && free < 0f)
                    a = startIsFlexEnd ? FlexAlign.FlexEnd : FlexAlign.FlexStart;

                float off;
                switch (a)
                {
                    case FlexAlign.FlexEnd: off = free; break;
                    case FlexAlign.Center: off = free / 2f; break;
                    case FlexAlign.Baseline:
                        // Shifts the item so its baseline lines up with the line's largest
                        // baseline.
                        off = line.MaxBaseline - it.Baseline; break;
                    case FlexAlign.LastBaseline:
                        // Measured from the line's cross end, leaving line.MaxLastBelow below the
                        // item's baseline.
                        off = line.Cross - line.MaxLastBelow - it.Baseline; break;
                    default: off = 0f; break; // Stretch/FlexStart (reversal
                                              // for flex-start is handled in
                                              // ItemPosition)
                }
                it.ResCrossStart = mStart;
                it.ResCrossEnd = mEnd;
                it.OffsetCross = off + mStart;
            }
        }

        /// <summary>
        /// §5.1: offsets are measured from the padding edge and mirrored for
        /// reversed directions; the border is then added as the coordinate
        /// base, so reversal composes without separate origin logic.
        /// </summary>
        private static void ItemPosition(
            ref FlexCtx ctx, in FlexItem it, in FlexLine line,
            float w, float h, in BoxEdges pad, in BoxEdges bor,
            out float x, out float y)
        {
            float mainPadBorStart, mainPadBorEnd, mainOuter;
            float crossPadBorStart, crossPadBorEnd, crossOuter;
            if (ctx.IsRow)
            {
                mainPadBorStart = bor.Left + pad.Left;
                mainPadBorEnd = bor.Right + pad.Right;
                mainOuter = w;
                crossPadBorStart = bor.Top + pad.Top;
                crossPadBorEnd = bor.Bottom + pad.Bottom;
                crossOuter = h;
            }
            else
            {
                mainPadBorStart = bor.Top + pad.Top;
                mainPadBorEnd = bor.Bottom + pad.Bottom;
                mainOuter = h;
                crossPadBorStart = bor.Left + pad.Left;
                crossPadBorEnd = bor.Right + pad.Right;
                crossOuter = w;
            }

            // Reversed main axes measure back from the far padding edge. For example, w 300, end
            // padding+border 10, OffsetMain 20, Target 50 gives 220.
            float mainPos = ctx.MainReversed
                ? mainOuter - mainPadBorEnd - it.OffsetMain - it.Target
                : mainPadBorStart + it.OffsetMain;
            // Line offset and in-line offset combine before any cross reversal is applied.
            float crossPos = line.Offset + it.OffsetCross;
            float crossPosPh = ctx.CrossReversed
                ? crossOuter - crossPadBorEnd - crossPos - it.TargetCross
                : crossPadBorStart + crossPos;

            // Logical main/cross are mapped back to x/y by direction.
            if (ctx.IsRow) { x = mainPos; y = crossPosPh; }
            else { x = crossPosPh; y = mainPos; }
        }

        /// <summary>Rebuild physical margins from main/cross resolved values.</summary>
        private static BoxEdges PhysicalMargins(ref FlexCtx ctx, in FlexItem it)
        {
            float mS = it.ResMainStart, mE = it.ResMainEnd;
            float cS = it.ResCrossStart, cE = it.ResCrossEnd;
            if (ctx.IsRow)
            {
                // Reversal swaps which resolved margin lands on each physical edge.
                float left = ctx.MainReversed ? mE : mS;
                float right = ctx.MainReversed ? mS : mE;
                float top = ctx.CrossReversed ? cE : cS;
                float bottom = ctx.CrossReversed ? cS : cE;
                return new BoxEdges(left, top, right, bottom);
            }
            else
            {
                float top = ctx.MainReversed ? mE : mS;
                float bottom = ctx.MainReversed ? mS : mE;
                float left = ctx.CrossReversed ? cE : cS;
                float right = ctx.CrossReversed ? cS : cE;
                return new BoxEdges(left, top, right, bottom);
            }
        }

        /// <summary>
        /// §8.6 baseline contribution to the container baseline: first line
        /// with a baseline item for first-baseline containers, and the last
        /// line with a last-baseline item for last-baseline containers.
        /// </summary>
        private static float ContainerBaselineCandidate(
            bool firstLineHasBaseline, in FlexItem it, float itemY,
            in LayoutOutput o)
        {
            // In the first-line case only baseline-aligned items contribute, and NaN marks the
            // others. The start cross margin is taken off the item's baseline.
            if (firstLineHasBaseline)
                return it.Align == FlexAlign.Baseline
                    ? itemY + (it.Baseline - it.MarginCrossStart) : float.NaN;
            // Otherwise the item's own baseline is used, or its bottom edge when it reports none.
            return itemY + (LayoutMath.IsDef(o.Baseline) ? o.Baseline : o.Height);
        }

        private void SetFlexStaticPosition(ref FlexCtx ctx, LayoutStyle container,
                                           bool rtl, LayoutNode c,
                                           float w, float h,
                                           in BoxEdges pad, in BoxEdges bor)
        {
            // The static area is the container's padding box, with sizes floored at zero.
            c._staticX = bor.Left + pad.Left;
            c._staticY = bor.Top + pad.Top;
            c._staticW = MathF.Max(0f, w - bor.Horizontal - pad.Horizontal);
            c._staticH = MathF.Max(0f, h - bor.Vertical - pad.Vertical);

            // The start edge lies at flex-end when exactly one of main reversal and row-in-RTL
            // holds.
            bool justStartFlexEnd = !((ctx.MainReversed) == (ctx.IsRow && rtl));
            byte jLog = MapJustify(container.JustifyContent, justStartFlexEnd, out _);
            // Collapses justify codes to 0 start, 1 center, 2 end. Space-around and space-evenly
            // count as center, and space-between as start.
            byte jMain = jLog == 1 ? (byte)2
                : (jLog == 2 || jLog == 4 || jLog == 5 ? (byte)1 : (byte)0);
            byte mainP = ToPhysical(jMain, ctx.MainReversed);

            // An auto align-self takes the container's align-items. Values not listed map to
            // FlexStart.
            AlignItems al = (c.Style.AlignSelf & AlignSelf.Pos) switch
            {
                AlignSelf.Auto => container.AlignItems & AlignItems.Pos,
                AlignSelf.FlexEnd => AlignItems.FlexEnd,
                AlignSelf.Center => AlignItems.Center,
                AlignSelf.Start => AlignItems.Start,
                AlignSelf.End => AlignItems.End,
                AlignSelf.LastBaseline => AlignItems.LastBaseline,
                _ => AlignItems.FlexStart,
            };
            // Same rule for the cross axis, where RTL matters in column direction.
            bool crossStartFlexEnd = !((ctx.CrossReversed) == (!ctx.IsRow && rtl));
            // Cross codes also use 0 start, 1 center, 2 end.
            byte alLog = al switch
            {
                AlignItems.FlexEnd => (byte)2,
                AlignItems.Center => (byte)1,
                AlignItems.Start => crossStartFlexEnd ? (byte)2 : (byte)0,
                AlignItems.End or AlignItems.LastBaseline => crossStartFlexEnd ? (byte)0 : (byte)2,
                _ => (byte)0,
            };
            byte crossP = ToPhysical(alLog, ctx.CrossReversed);
            c._staticAlignX = ctx.IsRow ? mainP : crossP;
            c._staticAlignY = ctx.IsRow ? crossP : mainP;
        }

        private static bool BehavesAsAutoCross(Dimension d) =>
            d.Kind is DimensionKind.Auto or DimensionKind.Percent or DimensionKind.Calc;

        /// <summary>
        /// Reversal swaps 0 and 2 and keeps 1 (center); any other value becomes 0.
        /// </summary>
        private static byte ToPhysical(byte logical, bool reversed) =>
            !reversed ? logical : logical == 1 ? (byte)1 : logical == 0 ? (byte)2 : (byte)0;
    }
}
