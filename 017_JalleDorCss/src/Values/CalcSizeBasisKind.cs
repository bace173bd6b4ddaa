/*
 * Basis kinds for a size calculation: Any, intrinsic sizing keywords, or a length-percentage.
 */
namespace JalleDor.Css.Values;

public enum CalcSizeBasisKind : byte {
    Any,
    Auto,
    MinContent,
    MaxContent,
    FitContent,
    Content,
    LengthPercentage,
}
