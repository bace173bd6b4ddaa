/*
 * Text overflow, transform, underline position and wrap keywords. Underline position is a flag
 * set: Auto is zero, and Under | Left combines to 2 + 4 = 6.
 */
using System;

namespace JalleDor.Css.Values
{
    public enum CssTextOverflow : byte { Clip, Ellipsis }
    public enum CssTextTransform : byte { None, Capitalize, Uppercase, Lowercase, FullWidth, FullSizeKana }

    [Flags]
    public enum CssTextUnderlinePosition : byte
    {
        Auto = 0,
        FromFont = 1 << 0,
        Under = 1 << 1,
        Left = 1 << 2,
        Right = 1 << 3,
    }

    public enum CssTextWrapMode : byte { Wrap, Nowrap }
    public enum CssTextWrapStyle : byte { Auto, Balance, Stable, Pretty }
}
