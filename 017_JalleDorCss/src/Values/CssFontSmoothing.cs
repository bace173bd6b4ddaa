/*
 * Font smoothing: auto, none, antialiased, or subpixel antialiased.
 */
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

public enum CssFontSmoothing : byte {
    Auto,
    None,
    Antialiased,
    SubpixelAntialiased,
}
