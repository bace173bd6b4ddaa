/*
 * Font style: normal, italic, or oblique; Normal is zero.
 */
namespace JalleDor.Css.Values;

public enum CssFontStyle : byte {
    Normal,
    Italic,
    Oblique,
}
