/*
 * Box orientation: horizontal, vertical, or along the inline or block axis.
 */
namespace JalleDor.Css.Values;

public enum CssBoxOrient : byte {
    Horizontal,
    Vertical,
    InlineAxis,
    BlockAxis,
}
