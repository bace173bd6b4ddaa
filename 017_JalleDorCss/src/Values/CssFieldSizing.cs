/*
 * Form field sizing: fixed, or sized to its content; Fixed is default.
 */
namespace JalleDor.Css.Values;

public enum CssFieldSizing : byte {
    Fixed,
    Content,
}
