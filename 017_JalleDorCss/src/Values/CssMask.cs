/*
 * Mask keyword enums. CssMaskClip and CssMaskOrigin number their boxes as CssGeometryBox does, and
 * CssMaskClip adds NoClip as 7.
 */
namespace JalleDor.Css.Values
{
    public enum CssMaskClip : byte { BorderBox, PaddingBox, ContentBox, MarginBox, FillBox, StrokeBox, ViewBox, NoClip }
    public enum CssMaskComposite : byte { Add, Subtract, Intersect, Exclude }
    public enum CssMaskMode : byte { MatchSource, Alpha, Luminance }
    public enum CssMaskOrigin : byte { BorderBox, PaddingBox, ContentBox, MarginBox, FillBox, StrokeBox, ViewBox }
    public enum CssMaskType : byte { Luminance, Alpha }
}
