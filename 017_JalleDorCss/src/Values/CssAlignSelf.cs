/*
 * Auto is zero; keywords reach 11, below Safe and Unsafe at bits 6 and 7.
 */
using System.Collections.Immutable;

namespace JalleDor.Css.Values;

public enum CssAlignSelf : byte {
    Auto,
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
