/*
 * Keeps the floating element inside the clipping boundary by clamping its coordinates against the
 * detected overflow, along the alignment axis and optionally the side axis. An optional
 * ShiftLimiter, such as LimitShift, then bounds the result relative to the reference rect. The
 * deltas and enabled axes are stored in ShiftData, and SizeMiddleware reads these to give shifted
 * axes their full space.
 */
namespace JalleDor.Controls.Primitives;

/// <summary>
/// Bounds a shifted floating-element position; returns the limited
/// coordinates.
/// </summary>
public abstract class ShiftLimiter
{
    public abstract Point Limit(PopperState state, float x, float y);
}

/// <summary>
/// Limits how far the shift may move the floating element away from the
/// reference element. <see cref="Offset"/> narrows the main-axis range;
/// <see cref="CrossAxisOffset"/> and any applied offset adjust the
/// cross-axis range.
/// </summary>
public sealed class LimitShift : ShiftLimiter
{
    public float Offset { get; init; }

    public float CrossAxisOffset { get; init; }

    public bool MainAxis { get; init; } = true;

    public bool CrossAxis { get; init; } = true;

    public override Point Limit(PopperState state, float x, float y)
    {
        var placement = state.Placement;
        var mainAxis = placement.SideAxis;
        var crossAxis = mainAxis == Axis.X ? Axis.Y : Axis.X;
        // main is the coordinate on the alignment axis and cross the one on the side axis, despite
        // the axis variable names.
        float main = crossAxis == Axis.X ? x : y;
        float cross = mainAxis == Axis.X ? x : y;
        var anchor = state.Rects.Reference;
        var floating = state.Rects.Floating;
        if (MainAxis)
        {
            var floatingLength = PopperEngine.Length(floating, crossAxis);
            var anchorLength = PopperEngine.Length(anchor, crossAxis);
            var anchorMain = PopperEngine.Coord(anchor, crossAxis);
            // Keeps at least Offset of overlap with the anchor: an anchor at 100 with length 50, a
            // floating length of 80 and Offset 0 allow [20, 150].
            var min = anchorMain - floatingLength + Offset;
            var max = anchorMain + anchorLength - Offset;
            if (main < min)
            {
                main = min;
            }
            else if (main > max)
            {
                main = max;
            }
        }

        if (CrossAxis)
        {
            var floatingLength = PopperEngine.Length(floating, mainAxis);
            var anchorLength = PopperEngine.Length(anchor, mainAxis);
            var anchorCross = PopperEngine.Coord(anchor, mainAxis);
            var topOrLeft = placement.Side is Side.Top or Side.Left;
            // For Top or Left, the recorded side-axis offset is added to the minimum and
            // CrossAxisOffset is subtracted from the maximum. Bottom and Right apply them at the
            // opposite ends.
            var gap = state.Data.Offset is { } offset
                ? (mainAxis == Axis.X ? offset.X : offset.Y)
                : 0f;
            var min = anchorCross - floatingLength
                      + (topOrLeft ? gap : 0)
                      + (topOrLeft ? 0 : CrossAxisOffset);
            var max = anchorCross + anchorLength
                      + (topOrLeft ? 0 : gap)
                      - (topOrLeft ? CrossAxisOffset : 0);
            if (cross < min)
            {
                cross = min;
            }
            else if (cross > max)
            {
                cross = max;
            }
        }

        return crossAxis == Axis.X
            ? new Point(main, cross)
            : new Point(cross, main);
    }
}

/// <summary>
/// Slides the floating element along its alignment axis, and optionally its
/// side axis, to keep it within the clipping boundary, then applies the
/// optional limiter.
/// </summary>
public sealed class ShiftMiddleware : PopperMiddleware
{
    public ShiftMiddleware() : base("shift") { }

    public bool MainAxis { get; init; } = true;

    public bool CrossAxis { get; init; }

    public ShiftLimiter? Limiter { get; init; }

    public DetectOverflowOptions? Overflow { get; init; }

    public override PopperMiddlewareResult Compute(PopperState state)
    {
        var x = state.X;
        var y = state.Y;
        var overflow = state.DetectOverflow(Overflow);
        var mainAxis = state.Placement.SideAxis;
        var crossAxis = mainAxis == Axis.X ? Axis.Y : Axis.X;
        // main runs along the alignment axis and cross along the side axis.
        var main = crossAxis == Axis.X ? x : y;
        var cross = mainAxis == Axis.X ? x : y;
        if (MainAxis)
        {
            main = ClampAxis(crossAxis, main, in overflow);
        }

        if (CrossAxis)
        {
            cross = ClampAxis(mainAxis, cross, in overflow);
        }

        // Converted back to x and y before the limiter, which takes plain coordinates.
        var shiftX = crossAxis == Axis.X ? main : cross;
        var shiftY = crossAxis == Axis.X ? cross : main;
        if (Limiter is not null)
        {
            var limited = Limiter.Limit(state, shiftX, shiftY);
            shiftX = limited.X;
            shiftY = limited.Y;
        }

        var enabledX = crossAxis == Axis.X ? MainAxis : CrossAxis;
        var enabledY = crossAxis == Axis.Y ? MainAxis : CrossAxis;
        // The deltas are relative to the incoming position. The flags say which of x and y this
        // middleware may move.
        state.Data.Shift = new ShiftData(shiftX - x, shiftY - y, enabledX, enabledY);
        return new PopperMiddlewareResult { X = shiftX, Y = shiftY };
    }

    private static float ClampAxis(Axis axis, float coord, in SideValues overflow)
    {
        // Positive overflow on the start side raises the minimum, and on the end side it lowers
        // the maximum. For example, x 10 with left overflow 5 and right overflow -100 gives [15,
        // 110], so x becomes 15.
        var min = coord + overflow[axis == Axis.Y ? Side.Top : Side.Left];
        var max = coord - overflow[axis == Axis.Y ? Side.Bottom : Side.Right];
        return PopperEngine.Clamp(min, coord, max);
    }
}
