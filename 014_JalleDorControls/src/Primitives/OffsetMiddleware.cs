/*
 * Moves the floating element by MainAxis on the side axis and by CrossAxis along it, and records
 * the delta with its placement in OffsetData.
 */
namespace JalleDor.Controls.Primitives;

/// <summary>
/// Displaces the floating element from its anchor along and across the
/// placement direction (CSS offset()).
/// </summary>
public sealed class OffsetMiddleware : PopperMiddleware
{
    public OffsetMiddleware(float mainAxis = 0) : base("offset")
    {
        MainAxis = mainAxis;
    }

    public float MainAxis { get; init; }

    public float CrossAxis { get; init; }

    public float? AlignmentAxis { get; init; }

    public override PopperMiddlewareResult Compute(PopperState state)
    {
        var placement = state.Placement;
        var previous = state.Data.Offset;
        // If an offset is already recorded for this placement and the arrow reports a nonzero
        // alignment offset, no change is made.
        if (previous is not null
            && previous.Placement == placement
            && state.Data.Arrow?.AlignmentOffset is { } a
            && a != 0)
        {
            return PopperMiddlewareResult.None;
        }

        var vertical = placement.IsVertical;
        // Top and Left move toward negative coordinates, so MainAxis 8 gives dy -8 on Top and 8 on
        // Bottom. In RTL, the horizontal cross offset of Top and Bottom is mirrored.
        var sign = placement.Side is Side.Top or Side.Left ? -1f : 1f;
        var crossSign = state.Rtl && vertical ? -1f : 1f;
        var main = MainAxis;
        var cross = CrossAxis;
        if (!placement.IsBase && AlignmentAxis is { } alignment)
        {
            // On Start and End placements, AlignmentAxis replaces CrossAxis and is negated for
            // End.
            cross = placement.Align == PopperAlign.End ? -alignment : alignment;
        }

        var dx = vertical ? cross * crossSign : main * sign;
        var dy = vertical ? main * sign : cross * crossSign;
        state.Data.Offset = new OffsetData(dx, dy, placement);
        return new PopperMiddlewareResult
        {
            X = state.X + dx,
            Y = state.Y + dy,
        };
    }
}
