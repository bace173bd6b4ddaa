/*
 * Background attachment: scroll, fixed or local; Scroll is the zero default.
 */
namespace JalleDor.Css.Values;

public enum CssBackgroundAttachment : byte {
    Scroll,
    Fixed,
    Local
}
