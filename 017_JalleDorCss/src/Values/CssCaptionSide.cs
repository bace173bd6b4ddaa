/*
 * Caption placement above or below the table; Top is the zero default.
 */
namespace JalleDor.Css.Values;

public enum CssCaptionSide : byte {
    Top,
    Bottom,
}
