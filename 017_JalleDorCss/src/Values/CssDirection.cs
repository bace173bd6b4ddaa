/*
 * Text direction, Ltr or Rtl, with the same numeric values as StyleDirection.
 */
namespace JalleDor.Css.Values;

public enum CssDirection : byte {
    Ltr,
    Rtl,
}
