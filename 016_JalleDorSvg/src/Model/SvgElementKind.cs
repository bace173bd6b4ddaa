/*
 * Classifies SVG elements into byte-sized kinds covering structure, shapes, paint servers, text
 * and styling.
 */
namespace JalleDor.Svg.Model;

/// <summary>Kinds of SVG elements.</summary>
internal enum SvgElementKind : byte
{
    /// <summary>
    /// As the zero value, this is what an unassigned kind reads as.
    /// </summary>
    Unknown,
    Svg,
    G,
    Defs,
    Symbol,
    Use,
    A,
    Switch,
    Path,
    Rect,
    Circle,
    Ellipse,
    Line,
    Polyline,
    Polygon,
    LinearGradient,
    RadialGradient,
    Stop,
    ClipPath,
    Marker,
    Text,
    TSpan,
    Style,
    Image,
    Descriptive,
    Unsupported,
}
