/*
 * Transition behavior, user-select and vertical-align kinds; Length marks a vertical-align given
 * as a length.
 */
namespace JalleDor.Css.Values
{
    public enum CssTransitionBehavior : byte { Normal, AllowDiscrete }
    public enum CssUserSelect : byte { Auto, Text, None, Contain, All }
    public enum CssVerticalAlignKind : byte { Baseline, Sub, Super, TextTop, TextBottom, Middle, Top, Bottom, Length }
}
