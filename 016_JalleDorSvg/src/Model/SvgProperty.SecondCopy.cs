/*
 * Identifies each presentation property by a byte-sized value, grouped into fill, stroke, display,
 * clipping, gradient stop, text, rendering and marker properties.
 */
namespace JalleDor.Svg.Model;

/// <summary>Presentation properties of an SVG node.</summary>
internal enum SvgProperty : byte
{
    /// <summary>
    /// The 37 members take values 0 through 36 in declaration order, so reordering changes their
    /// numeric values.
    /// </summary>
    Fill, FillOpacity, FillRule,
    Stroke, StrokeWidth, StrokeOpacity, StrokeLinecap, StrokeLinejoin,
    StrokeMiterlimit, StrokeDasharray, StrokeDashoffset,
    Opacity, Color, Display, Visibility, Overflow,
    ClipPath, ClipRule,
    StopColor, StopOpacity,
    FontSize, FontFamily, FontWeight, FontStyle,
    TextAnchor, DominantBaseline, LetterSpacing, TextDecoration,
    PaintOrder, ShapeRendering, ImageRendering,
    MarkerStart, MarkerMid, MarkerEnd, Marker,
    Mask, Filter,
}
