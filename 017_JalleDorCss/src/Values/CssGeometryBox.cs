/*
 * Lists the reference boxes a geometry-box value can name, with BorderBox as zero.
 */
namespace JalleDor.Css.Values
{
    public enum CssGeometryBox : byte { BorderBox, PaddingBox, ContentBox, MarginBox, FillBox, StrokeBox, ViewBox }
}
