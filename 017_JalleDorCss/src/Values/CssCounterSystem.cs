/*
 * Seven counter-style systems, from cyclic through extends; Cyclic is the zero default.
 */
namespace JalleDor.Css.Values;

public enum CssCounterSystem : byte {
    Cyclic,
    Numeric,
    Alphabetic,
    Symbolic,
    Additive,
    Fixed,
    Extends,
}
