/*
 * Light and Dark bits may both be set, and Only adds a modifier bit; Normal means no bits set.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>Bit-set of color-scheme keywords.</summary>
[Flags]
public enum CssColorScheme : byte {
    Normal = 0,
    Light = 1 << 0,
    Dark = 1 << 1,
    Only = 1 << 2
}
