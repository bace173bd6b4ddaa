
/*
 * Easing function kinds: linear, cubic Bézier, steps, or linear with points.
 */
namespace JalleDor.Css.Values;

public enum CssEasingKind : byte {
    Linear,
    CubicBezier,
    Steps,
    LinearPoints,
}
