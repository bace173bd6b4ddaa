/*
 * Kinds of SVG paint, with None as the zero default.
 */
namespace JalleDor.Css.Values
{
    public enum CssSvgPaintKind : byte { None, Color, Url, ContextFill, ContextStroke }
}
