/*
 * Bit flags recording which keywords a property allows and whether its value must be non-negative.
 */
using System;

namespace JalleDor.Css.Introspection;

[Flags]
public enum CssPropertyFlags : byte {
    None = 0,
    AllowAuto = 1 << 0,
    AllowNone = 1 << 1,
    AllowNormal = 1 << 2,
    AllowIntrinsic = 1 << 3,
    AllowContent = 1 << 4,
    NonNegative = 1 << 5,
}
