namespace JalleDor.Controls.Primitives;

/// <summary>
/// Lays out a floating arrow indicating the anchor, and keeps it pointed at
/// the anchor while clamped along the arrow's alignment axis (CSS arrow()).
/// The arrow size and padding are given by the caller.
/// </summary>
public sealed class ArrowMiddleware : PopperMiddleware
{
    public ArrowMiddleware(Size arrowSize) : base("arrow")
    {
        ArrowSize = arrowSize;
    }

    public Size ArrowSize { get; }

    public SideValues Padding { get; init; }

    public override PopperMiddlewareResult Compute(PopperState state)
    {
        var placement = state.Placement;
        var axis = placement.AlignmentAxis;
        var vertical = axis == Axis.Y;
        var rects = state.Rects;
        var anchor = rects.Reference;
        var floating = rects.Floating;
        // The arrow's length along the alignment axis.
        var arrowSize = vertical ? ArrowSize.Height : ArrowSize.Width;
        var value = state.Get(axis);
        var anchorLength = PopperEngine.Length(anchor, axis);
        var anchorMain = PopperEngine.Coord(anchor, axis);
        var floatingLength = PopperEngine.Length(floating, axis);

        // Offset between the floating element's center and the anchor's
        // center, pushing the arrow to the floating element's edge.
        var diff = anchorMain + anchorLength - value - floatingLength;
        var padding = vertical ? Padding.Top : Padding.Left;
        var trailing = vertical ? Padding.Bottom : Padding.Right;
        // The cap keeps padding from pushing the arrow past the middle. Example: floating 40,
        // arrow 10 gives a cap of 14.
        var topPad = MathF.Min(padding, floatingLength / 2f - arrowSize / 2f - 1f);
        var bottomPad = MathF.Min(trailing, floatingLength / 2f - arrowSize / 2f - 1f);
        var travel = floatingLength - arrowSize - bottomPad;
        // The arrow start that points at the anchor's center. Example: anchor 100 to 120, floating
        // 80 to 140, arrow 10 gives 110 - 80 - 5 = 25.
        var center = floatingLength / 2f - arrowSize / 2f
            + (diff / 2f - (value - anchorMain) / 2f);
        var clamped = PopperEngine.Clamp(topPad, center, travel);

        // If the anchor is too small to keep the arrow within the padding,
        // shift the floating element and reset once.
        var reset = state.Data.Arrow is null
                    && !placement.IsBase
                    && center != clamped
                    && anchorLength / 2f
                    - (center < topPad ? topPad : bottomPad)
                    - arrowSize / 2f
                    < 0;
        // How far the center overshoots the violated bound; the floating element moves by this.
        var shift = reset ? center < topPad ? center - topPad : center - travel : 0f;
        // Kept from the first pass; Offset and Flip stand still while it is non-zero.
        var alignmentOffset = reset ? shift : state.Data.Arrow?.AlignmentOffset;
        state.Data.Arrow = new ArrowData(
            vertical ? null : clamped,
            vertical ? clamped : null,
            center - clamped - shift,
            alignmentOffset);
        var finalValue = value + shift;
        return new PopperMiddlewareResult
        {
            X = vertical ? null : finalValue,
            Y = vertical ? finalValue : null,
            Reset = reset,
        };
    }
}
