/*
 * Three middlewares for the floating-element engine. Each `Compute` reads `PopperState`, stores
 * its output in `state.Data`, and returns a result that may request a placement reset.
 * `HideMiddleware` turns overflow of the reference or floating rectangle into flags that say
 * whether the element is fully clipped. `AutoPlacementMiddleware` spreads its work over several
 * passes: it resets the placement to each candidate in turn, collects the overflows in
 * `data.AutoPlacement`, and finally resets to the best candidate. `TransformOriginMiddleware`
 * reads `state.Data.Arrow`, so it can aim at the arrow only if arrow data has been written earlier
 * in the same pass.
 */
using System.Globalization;

namespace JalleDor.Controls.Primitives;

// 对应 Floating UI 的 hide / autoPlacement 中间件，以及计算浮层变换原点的 transformOrigin。

/// <summary>
/// 隐藏判定（Floating UI 的 <c>hide()</c> 中间件）。
/// <br/>
/// <see cref="HideStrategy.ReferenceHidden"/>：参照元素被边界裁掉时置位；
/// <see cref="HideStrategy.Escaped"/>：浮层越出参照元素所在的边界时置位。
/// 结果写进 <see cref="HideData"/>，另一种策略的字段沿用上一轮的值。
/// </summary>
/// <param name="strategy">用哪种规则判定隐藏。</param>
public sealed class HideMiddleware(HideStrategy strategy = HideStrategy.ReferenceHidden) : PopperMiddleware("hide")
{
    public HideStrategy Strategy { get; } = strategy;

    /// <summary>隐藏判定时给浮层留的余量。</summary>
    public SideValues Padding { get; init; }

    /// <summary>限制可以「躲去」的区域（在边界中间再圈一层）；<see langword="null"/> 表示没有额外限制。</summary>
    public Rect? Boundary { get; init; }

    public override PopperMiddlewareResult Compute(PopperState state)
    {
        var existing = state.Data.Hide;
        if (Strategy == HideStrategy.ReferenceHidden)
        {
            // Overflow is measured for the reference rectangle rather than the floating one.
            var overflow = state.DetectOverflow(new DetectOverflowOptions
            {
                Padding = Padding,
                Boundary = Boundary,
                ElementContext = PopperElementContext.Reference
            });
            // Subtracts each rect's size from its overflow. For example, top overflow 5 with
            // height 20 gives -15, which is still partly visible, while top overflow 30 gives 10
            // and is fully past that edge.
            var rectOffsets = SideOffsets(in overflow, state.Rects.Reference);
            state.Data.Hide = new HideData(
                referenceHidden: AnyFullyClipped(in rectOffsets),
                referenceHiddenOffsets: rectOffsets,
                escaped: existing?.Escaped,
                escapedOffsets: existing?.EscapedOffsets);
        }
        else // Strategy == HideStrategy.Escaped
        {
            // Measures the floating rectangle against the alternate boundary, so it sets no
            // ElementContext.
            var overflow = state.DetectOverflow(new DetectOverflowOptions { Padding = Padding, Boundary = Boundary, AltBoundary = true });
            var floatingOffsets = SideOffsets(in overflow, state.Rects.Floating);
            state.Data.Hide = new HideData(
                referenceHidden: existing?.ReferenceHidden,
                referenceHiddenOffsets: existing?.ReferenceHiddenOffsets,
                escaped: AnyFullyClipped(in floatingOffsets),
                escapedOffsets: floatingOffsets);
        }
        // Hide only records data and never asks for a placement change.
        return PopperMiddlewareResult.None;
    }

    /// <summary>
    /// Vertical sides subtract the height and horizontal sides the width.
    /// </summary>
    private static SideValues SideOffsets(in SideValues o, Rect r) =>
        new(o.Top - r.Height, o.Right - r.Width, o.Bottom - r.Height, o.Left - r.Width);

    // 任一侧的偏移不小于 0，就视为已被完全裁掉。
    private static bool AnyFullyClipped(in SideValues o) =>
        o.Top >= 0 || o.Right >= 0 || o.Bottom >= 0 || o.Left >= 0;
}

/// <summary>
/// 自动选择方位（Floating UI 的 <c>autoPlacement()</c> 中间件）。
/// 逐个试备选方位并记下各自的溢出；全部试完后按溢出从小到大排序，
/// 取第一个各侧都不溢出的方位，没有的话取溢出最小的那个。
/// </summary>
public sealed class AutoPlacementMiddleware : PopperMiddleware
{
    public AutoPlacementMiddleware() : base("autoPlacement") { }

    /// <summary>允许自动对齐落到不居中对齐的方位上。</summary>
    public bool AutoAlignment { get; init; } = true;

    /// <summary>排序时对带对齐的方位把交叉轴的溢出也算进去。</summary>
    public bool CrossAxis { get; init; }

    public PopperAlign? Alignment { get; init; }
    public IReadOnlyList<Placement>? AllowedPlacements { get; init; }
    public DetectOverflowOptions Overflow { get; init; }

    /// <summary>
    /// Builds the candidate list. An explicit AllowedPlacements with no Alignment is copied as
    /// given. With no effective alignment (null or Center), only base placements are kept, so the
    /// default is Top, Right, Bottom, Left. With Start and `All`, the four Start placements come
    /// first, followed by the four End placements when AutoAlignment is on, and base placements are
    /// dropped.
    /// </summary>
    internal List<Placement> GetPlacementList()
    {
        var allowed = AllowedPlacements ?? Placement.All;
        PopperAlign? alignStore = Alignment is null or PopperAlign.Center ? null : Alignment;
        if (AllowedPlacements is not null && Alignment is null)
        {
            return new List<Placement>(allowed);
        }
        var allowedPlacementsSortedByAlignment = alignStore is { } align
            ? allowed.Where(p => p.Align == align).Concat(allowed.Where(p => p.Align != align)).ToList()
            : allowed.Where(p => p.IsBase).ToList();
        return allowedPlacementsSortedByAlignment
            .Where(p => alignStore is null || p.Align == alignStore || AutoAlignment && !p.IsBase)
            .ToList();
    }

    public override PopperMiddlewareResult Compute(PopperState state)
    {
        // The list is rebuilt on every pass from the same settings, so the stored index keeps
        // pointing into an identical list.
        var placements = GetPlacementList();
        var data = state.Data;
        var overflow = state.DetectOverflow(Overflow);
        int currentIndex = data.AutoPlacement?.Index ?? 0;
        // An empty list, or an index already past the end after the final choice, means there is
        // nothing left to do.
        if (currentIndex >= placements.Count)
        {
            return PopperMiddlewareResult.None;
        }

        var placement = placements[currentIndex];
        // If the engine is not at the expected candidate, for example on the first pass, it is
        // restarted at the first candidate.
        if (state.Placement != placement)
        {
            return new PopperMiddlewareResult { ResetPlacement = placements[0] };
        }

        var (alignmentSide, alignmentSide2) = PopperEngine.GetAlignmentSides(placement, state.Rects, state.Rtl);
        var overflows = data.AutoPlacement?.Overflows ?? [];
        // Each candidate records three overflow values: its main side, then the two alignment
        // sides. Every pass builds a new array.
        overflows = [.. overflows, new PlacementOverflow(placement, [overflow[placement.Side], overflow[alignmentSide], overflow[alignmentSide2]])];

        // If candidates remain, the next index is stored and a reset to that candidate is
        // requested, so the next pass finds it at that index.
        if (currentIndex + 1 < placements.Count)
        {
            data.AutoPlacement = new AutoPlacementData(currentIndex + 1, overflows);
            return new PopperMiddlewareResult { ResetPlacement = placements[currentIndex + 1] };
        }

        // A base placement is keyed by its main-side overflow. An aligned placement with CrossAxis
        // adds its first alignment side, for example [-10, 5, -20] gives a key of -5 instead of
        // -10. Order breaks ties by the candidate's position in the list.
        var sorted = overflows.Select((d, order) => (
                d.Placement,
                Key: !d.Placement.IsBase && CrossAxis ? d.Overflows[0] + d.Overflows[1] : d.Overflows[0],
                d.Overflows,
                Order: order))
            .OrderBy(t => t.Key)
            .ThenBy(t => t.Order)
            .ToList();

        // A candidate fits when none of its checked values is positive: base placements check all
        // three values, aligned placements check the first two.
        var zeroOverflow = sorted.Where(t => t.Overflows.Take(t.Placement.IsBase ? 3 : 2).All(v => v <= 0f)).ToList();
        var selected = zeroOverflow.Count > 0 ? zeroOverflow[0].Placement : sorted[0].Placement;
        // The stored index becomes equal to Count, so the pass after this reset returns early and
        // the choice holds.
        if (selected != state.Placement)
        {
            data.AutoPlacement = new AutoPlacementData(currentIndex + 1, overflows);
            return new PopperMiddlewareResult { ResetPlacement = selected };
        }
        return PopperMiddlewareResult.None;
    }
}

/// <summary>
/// 算出浮层的变换原点（<c>transformOrigin</c> 中间件），写进 <see cref="TransformOriginData"/>：
/// 有居中的箭头时对准箭头，否则按对齐落在 0% / 50% / 100%。
/// </summary>
public sealed class TransformOriginMiddleware : PopperMiddleware
{
    public TransformOriginMiddleware(float arrowWidth, float arrowHeight) : base("transformOrigin")
    {
        ArrowWidth = arrowWidth;
        ArrowHeight = arrowHeight;
    }

    public float ArrowWidth { get; }
    public float ArrowHeight { get; }

    // 数值转成 CSS 像素串（0 写成 "0"）。
    internal static string FormatNumber(float v) => v == 0f ? "0" : v.ToString("R", CultureInfo.InvariantCulture);
    internal static string Px(float v) => FormatNumber(v) + "px";

    public override PopperMiddlewareResult Compute(PopperState state)
    {
        var arrowData = state.Data.Arrow;
        // An arrow that exists but is pushed off-center (non-zero CenterOffset) is handled as no
        // arrow, and its size counts as zero.
        bool hasNoArrow = arrowData is null || arrowData.CenterOffset != 0;
        float arrowX = hasNoArrow ? 0f : ArrowWidth;
        float arrowY = hasNoArrow ? 0f : ArrowHeight;

        var placement = state.Placement;
        string noArrowAlign = placement.Align switch
        {
            PopperAlign.Start => "0%",
            PopperAlign.End => "100%",
            _ => "50%",
        };

        // The arrow's center is its offset plus half its size, for example X 40 with width 10
        // gives 45px.
        float arrowXCenter = (arrowData?.X ?? 0f) + arrowX / 2f;
        float arrowYCenter = (arrowData?.Y ?? 0f) + arrowY / 2f;

        string x;
        string y;
        switch (placement.Side)
        {
            case Side.Bottom:
                x = hasNoArrow ? noArrowAlign : Px(arrowXCenter);
                // The floating element sits below, so the origin lies above its top edge by the
                // arrow height.
                y = Px(-arrowY);
                break;
            case Side.Top:
                x = hasNoArrow ? noArrowAlign : Px(arrowXCenter);
                // For example, a floating height of 100 with an arrow height of 8 gives "108px",
                // just past the bottom edge.
                y = Px(state.Rects.Floating.Height + arrowY);
                break;
            case Side.Right:
                // The arrow's height, not its width, sets the distance along the main axis on
                // horizontal sides too.
                x = Px(-arrowY);
                y = hasNoArrow ? noArrowAlign : Px(arrowYCenter);
                break;
            // Every side other than Bottom, Top and Right takes this branch.
            default: // Side.Left
                x = Px(state.Rects.Floating.Width + arrowY);
                y = hasNoArrow ? noArrowAlign : Px(arrowYCenter);
                break;
        }

        state.Data.TransformOrigin = new TransformOriginData(x, y);
        return PopperMiddlewareResult.None;
    }
}
