/*
 * Whether sizes measure the content box or border box; ContentBox is default.
 */
namespace JalleDor.Css.Values;

public enum CssBoxSizing : byte {
    ContentBox,
    BorderBox,
}
