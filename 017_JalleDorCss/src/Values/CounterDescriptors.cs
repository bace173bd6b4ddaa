/*
 * Ten descriptor bits, one per @counter-style descriptor, so parsing can note which ones were
 * given; the highest is 1 << 9, which is why the set is a ushort.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using JalleDor.Css.Syntax;

namespace JalleDor.Css.Values;

/// <summary>Bitset of descriptors recorded while parsing an @counter-style rule.</summary>
[Flags]
internal enum CounterDescriptors : ushort {
    /// <summary>
    /// No descriptor recorded yet.
    /// </summary>
    None = 0,
    System = 1 << 0,
    Symbols = 1 << 1,
    AdditiveSymbols = 1 << 2,
    Negative = 1 << 3,
    Prefix = 1 << 4,
    Suffix = 1 << 5,
    Range = 1 << 6,
    Pad = 1 << 7,
    Fallback = 1 << 8,
    SpeakAs = 1 << 9,
}
