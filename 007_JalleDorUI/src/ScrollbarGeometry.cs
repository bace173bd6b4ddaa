using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// An armed <c>::-webkit-scrollbar</c> pointer capture: the controller being
/// dragged, the axis it owns (<b>0</b> = x, <b>1</b> = y), and the geometry
/// snapshot taken at press so a step scrolls what that press was aimed at.
/// Set by <c>RenderPipeline.ArmScrollbars</c> on a left-press that landed on a
/// scrollbar, and read by <c>RenderPipeline.ScrollbarPointerMove</c> while the capture is held.
/// </summary>
internal readonly struct ScrollbarHit {
    /// <summary>
    /// ScrollbarGeometry is a struct, so the hit keeps its own copy of the press-time rects. A
    /// later relayout of the container leaves the capture's geometry unchanged.
    /// </summary>
    public ScrollbarHit(ScrollController controller, int axis, in ScrollbarGeometry geometry) {
        Controller = controller;
        Axis = axis;
        Geometry = geometry;
    }

    public ScrollController Controller { get; }
    public int Axis { get; }
    public ScrollbarGeometry Geometry { get; }
}

/// <summary>
/// A container's scrollbar rects in pipeline-local coordinates, for a paint
/// loop that has no scissor coordinate system to draw in.<br/>
/// <see cref="IsEmpty"/> holds when both tracks are empty.<br/>
/// <see cref="Thickness"/> is the thickness of the painted lane.
/// </summary>
internal readonly struct ScrollbarGeometry {
    public ScrollbarGeometry(Rect trackX, Rect thumbX, Rect trackY, Rect thumbY, Rect corner, float thickness) {
        TrackX = trackX;
        ThumbX = thumbX;
        TrackY = trackY;
        ThumbY = thumbY;
        Corner = corner;
        Thickness = thickness;
    }

    public Rect TrackX { get; }
    public Rect ThumbX { get; }
    public Rect TrackY { get; }
    public Rect ThumbY { get; }
    public Rect Corner { get; }
    public float Thickness { get; }

    /// <summary>
    /// Corner and Thickness take no part here, so geometry with only a corner rect still counts as
    /// empty.
    /// </summary>
    public bool IsEmpty => TrackX.IsEmpty && TrackY.IsEmpty;
}
