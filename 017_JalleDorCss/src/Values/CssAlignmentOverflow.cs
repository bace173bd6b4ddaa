/*
 * Only the overflow bits, 64 and 128, matching the alignment keyword enums.
 */
using System.Collections.Immutable;

namespace JalleDor.Css.Values;

public enum CssAlignmentOverflow : byte {
    Default = 0,
    Safe = 1 << 6,
    Unsafe = 1 << 7,
}
