/*
 * Forced-color adjustment, declaration status and StyleDifference, a flag set where each bit names
 * one kind of impact, e.g. Paint | Layout = 4 + 8 = 12.
 */
using System;

namespace JalleDor.Css.Values
{
    public enum CssForcedColorAdjust : byte { Auto, None, PreserveParentColor }

    [Flags]
    public enum StyleDifference
    {
        None = 0,
        Behavior = 1 << 0,
        Composite = 1 << 1,
        Paint = 1 << 2,
        Layout = 1 << 3,
        Structure = 1 << 4,
        CustomProperties = 1 << 5,
    }

    public enum DeclarationStatus : byte { Active, Overridden, Invalid, Unsupported }
}
