/*
 * Whether a property animates: not at all, discretely, or by computed value.
 */
namespace JalleDor.Css.Values;

public enum CssAnimatable : byte { No, Discrete, ByComputedValue }
