/*
 * Keywords run 0 to 10; Safe and Unsafe use bits 6 and 7, leaving room to combine.
 */
using System.Collections.Immutable;

namespace JalleDor.Css.Values;

public enum CssAlignItems : byte {
    Normal,
    Stretch,
    FlexStart,
    FlexEnd,
    Start,
    End,
    Center,
    Baseline,
    SelfStart,
    SelfEnd,
    LastBaseline,
    Safe = 1 << 6,
    Unsafe = 1 << 7,
}
