/*
 * Fill rule: nonzero or even-odd winding; NonZero is the zero default.
 */
namespace JalleDor.Css.Values;

public enum CssFillRule : byte {
    NonZero,
    EvenOdd,
}
