/*
 * Keyword values 0 to 11 stay below bit 6, so Safe (64) or Unsafe (128) can be combined with any
 * keyword.
 */
using System.Collections.Immutable;

namespace JalleDor.Css.Values;

public enum CssAlignContent : byte {
    Normal,
    FlexStart,
    FlexEnd,
    Start,
    End,
    Center,
    SpaceBetween,
    SpaceAround,
    SpaceEvenly,
    Stretch,
    Baseline,
    LastBaseline,
    Safe = 1 << 6,
    Unsafe = 1 << 7,
}
