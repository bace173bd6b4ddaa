/*
 * Computes the width and height the floating element can use at its placement from the detected
 * overflow. It stores them in SizeData and passes them to an optional Apply callback. When Apply
 * returns a size that differs from the measured floating rect, it asks for the rects to be reset
 * with that size.
 */
namespace JalleDor.Controls.Primitives;

/// <summary>
/// The space available to the floating element, passed to
/// <see cref="SizeMiddleware.Apply"/>.
/// </summary>
public readonly struct SizeApplyArgs
{
    internal SizeApplyArgs(PopperState state, float availableWidth, float availableHeight)
    {
        State = state;
        AvailableWidth = availableWidth;
        AvailableHeight = availableHeight;
    }

    public PopperState State { get; }

    public float AvailableWidth { get; }

    public float AvailableHeight { get; }
}

/// <summary>
/// Reports the available space for the floating element. Apply runs on every
/// compute: return a size different from the measured one to reset the rects.
/// </summary>
public sealed class SizeMiddleware : PopperMiddleware
{
    public SizeMiddleware() : base("size") { }

    public Func<SizeApplyArgs, Size?>? Apply { get; init; }

    public DetectOverflowOptions? Overflow { get; init; }

    public override PopperMiddlewareResult Compute(PopperState state)
    {
        var overflow = state.DetectOverflow(Overflow);
        var placement = state.Placement;
        var side = placement.Side;
        var vertical = placement.IsVertical;
        var initialWidth = state.Rects.Floating.Width;
        var initialHeight = state.Rects.Floating.Height;
        Side widthSide;
        Side heightSide;
        // Top and Bottom limit height on that side. Width uses Left for End in LTR or Start in
        // RTL, and Right otherwise; Left and Right placements mirror this for height.
        if (side is Side.Top or Side.Bottom)
        {
            heightSide = side;
            widthSide = placement.Align == (state.Rtl ? PopperAlign.Start : PopperAlign.End)
                ? Side.Left
                : Side.Right;
        }
        else
        {
            widthSide = side;
            heightSide = placement.Align == PopperAlign.End ? Side.Top : Side.Bottom;
        }

        var maxHeight = initialHeight - overflow.Top - overflow.Bottom;
        var maxWidth = initialWidth - overflow.Left - overflow.Right;
        // For example, height 300 with top overflow -20, bottom overflow 50 and height side Bottom
        // gives maxHeight 270 and available height min(250, 270) = 250.
        var availableHeight = MathF.Min(initialHeight - overflow[heightSide], maxHeight);
        var availableWidth = MathF.Min(initialWidth - overflow[widthSide], maxWidth);
        var shift = state.Data.Shift;
        // An axis that shift may move gets the full space between both boundaries.
        if (shift is not null && shift.EnabledX)
        {
            availableWidth = maxWidth;
        }

        if (shift is not null && shift.EnabledY)
        {
            availableHeight = maxHeight;
        }

        if (shift is null && placement.IsBase)
        {
            // A centered placement without shift gets the space symmetric
            // around the anchor on its cross axis.
            var left = MathF.Max(overflow.Left, 0);
            var right = MathF.Max(overflow.Right, 0);
            var top = MathF.Max(overflow.Top, 0);
            var bottom = MathF.Max(overflow.Bottom, 0);
            if (vertical)
            {
                // Positive overflow on either side subtracts twice the sum of those overflows.
                // Otherwise it subtracts twice the larger value, so -30 and -10 add 20.
                availableWidth = initialWidth - 2 * (left != 0 || right != 0
                    ? left + right
                    : MathF.Max(overflow.Left, overflow.Right));
            }
            else
            {
                availableHeight = initialHeight - 2 * (top != 0 || bottom != 0
                    ? top + bottom
                    : MathF.Max(overflow.Top, overflow.Bottom));
            }
        }

        // Stored before Apply runs, so the callback can read it from state.Data.
        state.Data.Size = new SizeData(availableWidth, availableHeight);
        var override_ = Apply?.Invoke(new SizeApplyArgs(state, availableWidth, availableHeight));
        // A null result, or a size equal to the measured one, gives no reset.
        if (override_ is { } size
            && (size.Width != initialWidth || size.Height != initialHeight))
        {
            return new PopperMiddlewareResult
            {
                ResetRects = new ElementRects(state.Rects.Reference, size),
            };
        }

        return PopperMiddlewareResult.None;
    }
}
