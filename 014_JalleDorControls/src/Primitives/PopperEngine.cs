using System.Runtime.InteropServices;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// The floating element's position is computed by running an ordered list of
/// <see cref="PopperMiddleware"/> over the initial coordinates derived from the
/// reference, floating element and placement. Each middleware may shift the coordinates,
/// request a <em>reset</em> (which restarts the pipeline from middleware zero, optionally
/// with a new placement or rects), or both.
/// </summary>
public sealed class PopperComputation
{
    internal PopperComputation(
        float x,
        float y,
        Placement placement,
        PopperMiddlewareData data,
        ElementRects rects,
        int resets)
    {
        X = x;
        Y = y;
        Placement = placement;
        Data = data;
        Rects = rects;
        ResetCount = resets;
    }

    /// <summary>The floating element's final left offset.</summary>
    public float X { get; }

    /// <summary>The floating element's final top offset.</summary>
    public float Y { get; }

    /// <summary>The final placement, which may differ from the requested one (e.g. after a flip).</summary>
    public Placement Placement { get; }

    /// <summary>Data produced by middleware, keyed by owner.</summary>
    public PopperMiddlewareData Data { get; }

    /// <summary>The final element rects (a middleware may replace them on reset).</summary>
    public ElementRects Rects { get; }

    /// <summary>How many times the pipeline reset itself (capped at <see cref="PopperEngine.MaxResets"/>).</summary>
    public int ResetCount { get; }
}

/// <summary>
/// The pure positioning pipeline: <c>computePosition(reference, floating,
/// { ...options, platform })</c>. No toolkit, theme, or element types appear here —
/// everything is plain rects, sides, and the platform service behind
/// <see cref="PopperEnvironment"/>, so the algorithm is exercised headless.
/// </summary>
public static class PopperEngine
{
    /// <summary>Maximum number of resets per computation.</summary>
    public const int MaxResets = 50;

    /// <summary>Computes the position of the floating element given the reference element.</summary>
    public static PopperComputation ComputePosition(
        Rect reference,
        Size floating,
        PopperEnvironment environment,
        Placement placement,
        IReadOnlyList<PopperMiddleware>? middleware = null)
    {
        if (environment is null) throw new ArgumentNullException(nameof(environment));
        // The requested side is resolved against the RTL flag once here, so the state, the initial
        // coordinates and any reset all start from the resolved placement.
        placement = new Placement(Placement.ResolveSide(placement.Side, environment.Rtl), placement.Align);
        var rects = new ElementRects(reference, floating);
        var state = new PopperState(placement, rects, environment);
        var coords = ComputeCoordsFromPlacement(rects, placement, environment.Rtl);
        state.X = coords.X;
        state.Y = coords.Y;

        int resets = 0;
        if (middleware is not null)
        {
            for (int i = 0; i < middleware.Count; i++)
            {
                var mw = middleware[i];
                // Null entries are skipped and never request a reset.
                if (mw is null) continue;
                var result = mw.Compute(state);
                // Coordinates are applied before reset handling, so a plain reset with no new
                // placement or rects keeps this middleware's X/Y.
                if (result.X.HasValue) state.X = result.X.Value;
                if (result.Y.HasValue) state.Y = result.Y.Value;

                // Once MaxResets is reached, further reset requests are ignored and the loop runs
                // to its end, so the pipeline always terminates. Data is never cleared, so results
                // from earlier runs persist across resets.
                if (result.WantsReset && resets < MaxResets)
                {
                    resets++;
                    if (result.ResetPlacement.HasValue || result.ResetRects.HasValue)
                    {
                        if (result.ResetPlacement.HasValue) state.Placement = result.ResetPlacement.Value;
                        if (result.ResetRects.HasValue) state.Rects = result.ResetRects.Value;
                        // Re-derive the base position from the new placement and rects.
                        var reset = ComputeCoordsFromPlacement(state.Rects, state.Placement, environment.Rtl);
                        state.X = reset.X;
                        state.Y = reset.Y;
                    }
                    // Restart the middleware loop from the first middleware.
                    i = -1;
                }
            }
        }

        return new PopperComputation(state.X, state.Y, state.Placement, state.Data, state.Rects, resets);
    }

    /// <summary>
    /// Computes the floating element's top-left coordinates for a given placement.
    /// The main axis flows outward from the reference; the cross axis centers, then
    /// applies the RTL-aware alignment inset.
    /// </summary>
    public static Point ComputeCoordsFromPlacement(ElementRects rects, Placement placement, bool rtl)
    {
        // Example on the X alignment axis: reference (100, 50, 40x20), floating 80x30, Bottom
        // gives x = 100 + 20 - 40 = 80, y = 70. pushAmount = 20 - 40 = -20, so Start adds 20 (x =
        // 100, left edges line up) and End subtracts 20 (x = 60, right edges meet at 140). In RTL
        // on a vertical placement the two signs swap.
        var reference = rects.Reference;
        var floating = rects.Floating;
        bool vertical = placement.IsVertical;
        var side = Placement.ResolveSide(placement.Side, rtl);

        float centerCross = reference.X + reference.Width / 2f - floating.Width / 2f;
        float centerMain = reference.Y + reference.Height / 2f - floating.Height / 2f;
        var alignAxis = placement.AlignmentAxis;
        float pushAmount = Length(reference, alignAxis) / 2f - Length(floating, alignAxis) / 2f;

        float x, y;
        switch (side)
        {
            case Side.Top:
                x = centerCross;
                y = reference.Y - floating.Height;
                break;
            case Side.Bottom:
                x = centerCross;
                y = reference.Y + reference.Height;
                break;
            case Side.Right:
                x = reference.X + reference.Width;
                y = centerMain;
                break;
            default: // Side.Left
                x = reference.X - floating.Width;
                y = centerMain;
                break;
        }

        float rtlMult = rtl && vertical ? -1f : 1f;
        float alignOffset = placement.Align switch
        {
            PopperAlign.Start => -pushAmount * rtlMult,
            PopperAlign.End => pushAmount * rtlMult,
            _ => 0f
        };

        // Apply the offset onto the aligned axis.
        if (alignAxis == Axis.X) x += alignOffset;
        else y += alignOffset;

        return new Point(x, y);
    }

    /// <summary>
    /// Calculates how far <paramref name="state"/>'s element overflows its clipping area on
    /// each side, relative to the configured boundary and padding.
    /// A positive side value means the element sits outside that boundary edge by that
    /// many pixels (after padding); zero or negative means it is inside.
    /// </summary>
    public static SideValues DetectOverflow(PopperState state, DetectOverflowOptions? options = null)
    {
        if (state is null) throw new ArgumentNullException(nameof(state));
        options ??= DetectOverflowOptions.Default;

        var env = state.Environment;
        // Resolve the "alt boundary" flag into the element context whose clipping rect is used.
        var context = options.AltBoundary
            ? options.ElementContext == PopperElementContext.Reference
                ? PopperElementContext.Floating
                : PopperElementContext.Reference
            : options.ElementContext;

        // The root boundary defaults to the viewport; a clipping rect, when present, narrows it by
        // intersection, so a null boundary means the root boundary alone.
        var rootBoundary = options.RootBoundary ?? env.Viewport;
        var boundary = options.Boundary
            ?? (context == PopperElementContext.Floating ? env.FloatingClippingRect : env.ReferenceClippingRect);

        float top = rootBoundary.Top;
        float left = rootBoundary.Left;
        float right = rootBoundary.Right;
        float bottom = rootBoundary.Bottom;

        if (boundary is { } clip)
        {
            top = Math.Max(top, clip.Top);
            left = Math.Max(left, clip.Left);
            right = Math.Min(right, clip.Right);
            bottom = Math.Min(bottom, clip.Bottom);
        }

        // The measured element follows ElementContext, not the alt-resolved context, so
        // AltBoundary changes only the clipping rect. The floating rect uses the current X/Y, so
        // overflow reflects the middleware applied so far.
        var rect = options.ElementContext == PopperElementContext.Floating
            ? new Rect(state.X, state.Y, state.Rects.Floating.Width, state.Rects.Floating.Height)
            : state.Rects.Reference;

        var padding = options.Padding;
        // Example: right edge 800, floating x 760 width 80 gives 840 - 800 = 40; right padding 8
        // raises it to 48, so padding counts as overflow.
        return new SideValues(
            top - rect.Top + padding.Top,
            rect.Right - right + padding.Right,
            rect.Bottom - bottom + padding.Bottom,
            left - rect.Left + padding.Left);
    }

    // ----- local geometry helpers -----

    internal static float Length(Rect r, Axis axis) => axis == Axis.X ? r.Width : r.Height;
    internal static float Coord(Rect r, Axis axis) => axis == Axis.X ? r.X : r.Y;
    internal static float Clamp(float start, float value, float end) => Math.Max(start, Math.Min(value, end));

    // ----- shared middleware helpers -----

    internal static (Side Main, Side Cross) GetAlignmentSides(Placement placement, ElementRects rects, bool rtl)
    {
        var alignment = placement.Align;
        var axis = placement.AlignmentAxis;
        var mainAlignmentSide = axis switch
        {
            Axis.X => alignment == (rtl ? PopperAlign.End : PopperAlign.Start) ? Side.Right : Side.Left,
            _ => alignment == PopperAlign.Start ? Side.Bottom : Side.Top
        };
        // When the reference is longer than the floating element on the alignment axis, the two
        // sides swap.
        if (Length(rects.Reference, axis) > Length(rects.Floating, axis))
            mainAlignmentSide = Placement.OppositeSide(mainAlignmentSide);
        return (mainAlignmentSide, Placement.OppositeSide(mainAlignmentSide));
    }

    /// <summary>
    /// The order is the fallback order: same side with opposite alignment, then the opposite side,
    /// then the opposite side with opposite alignment.
    /// </summary>
    internal static List<Placement> GetExpandedPlacements(Placement placement)
    {
        var opposite = placement.Opposite;
        return new()
        {
            placement.OppositeAlignment,
            opposite,
            opposite.OppositeAlignment
        };
    }

    internal static List<Placement> GetOppositeAxisPlacements(
        Placement placement,
        bool flipAlignment,
        FallbackAxisSideDirection direction,
        bool rtl)
    {
        // Returns the sides of the other axis, ordered by direction; for vertical placements the
        // order also mirrors in RTL. The alignment is kept.
        bool isStart = direction == FallbackAxisSideDirection.Start;
        Side[] sides;
        if (placement.IsVertical)
        {
            sides = rtl
                ? (isStart ? new[] { Side.Right, Side.Left } : new[] { Side.Left, Side.Right })
                : (isStart ? new[] { Side.Left, Side.Right } : new[] { Side.Right, Side.Left });
        }
        else
        {
            sides = isStart
                ? new[] { Side.Top, Side.Bottom }
                : new[] { Side.Bottom, Side.Top };
        }

        var capacity = sides.Length * (flipAlignment && !placement.IsBase ? 2 : 1);
        var result = new List<Placement>(capacity);
        foreach (var side in sides)
            result.Add(new Placement(side, placement.Align));
        // Opposite-alignment copies are appended after all sides, so every side is tried with the
        // original alignment first; the capacity above is sized for this.
        if (flipAlignment && !placement.IsBase)
        {
            int n = result.Count;
            for (int i = 0; i < n; i++) result.Add(result[i].OppositeAlignment);
        }
        return result;
    }
}
