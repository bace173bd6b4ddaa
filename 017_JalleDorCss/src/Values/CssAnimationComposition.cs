/*
 * Replace, add or accumulate, equal in value to CssCompositeOperation member for member.
 */
namespace JalleDor.Css.Values;

public enum CssAnimationComposition : byte {
    Replace,
    Add,
    Accumulate,
}
