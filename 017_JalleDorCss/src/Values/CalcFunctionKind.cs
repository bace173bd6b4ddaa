/*
 * Functions a calc() expression can apply, grouped as scalar, rounding and other generic,
 * trigonometric, and power operations.
 */
namespace JalleDor.Css.Values;

public enum CalcFunctionKind : byte {
    // scalar
    Multiply,
    Invert,
    // generic
    RoundNearest,
    RoundUp,
    RoundDown,
    RoundToZero,
    Mod,
    Rem,
    Abs,
    Sign,
    // angle
    Sin,
    Cos,
    Tan,
    Asin,
    Acos,
    Atan,
    Atan2,
    // power
    Pow,
    Sqrt,
    Hypot,
    Log,
    Exp,
}
