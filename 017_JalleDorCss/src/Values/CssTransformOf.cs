/*
 * Transform keywords: the reference box, the flat or preserve-3d style, and the kind of each
 * transform function, including an Interpolated kind that names no single CSS function.
 */
namespace JalleDor.Css.Values
{
    public enum CssTransformBox : byte { ViewBox, ContentBox, BorderBox, FillBox, StrokeBox }
    public enum CssTransformFunctionKind : byte
    {
        Matrix, Matrix3D, Translate, TranslateX, TranslateY, TranslateZ, Translate3D,
        Scale, ScaleX, ScaleY, ScaleZ, Scale3D, Rotate, RotateX, RotateY, RotateZ, Rotate3D,
        Skew, SkewX, SkewY, Perspective, Interpolated,
    }
    public enum CssTransformStyle : byte { Flat, Preserve3d }
}
