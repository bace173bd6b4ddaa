/*
 * Container type: normal, size, or inline-size; Normal is the zero default.
 */
using JalleDor.Css.Media;

namespace JalleDor.Css.Values;

public enum CssContainerType : byte {
    Normal,
    Size,
    InlineSize,
}
