using System;

namespace JalleDor.Css.Values
{
    public enum SizeKind : byte
    {
        /// <summary>
        /// LengthPercentage is zero, so a default-initialized size is a length or percentage, not
        /// Auto.
        /// </summary>
        LengthPercentage,
        Auto,
        None,
        Normal,
        MinContent,
        MaxContent,
        FitContent,
        Content,
        CalcSize,
    }

    internal enum PercentMode : byte { None, Length, Number }

    [Flags]
    internal enum ValueFlags
    {
        /// <summary>
        /// None allows no extra keyword. Bits combine, e.g. AllowAuto | NonNegative = 33.
        /// </summary>
        None = 0,
        AllowAuto = 1 << 0,
        AllowNone = 1 << 1,
        AllowNormal = 1 << 2,
        AllowIntrinsic = 1 << 3,
        AllowContent = 1 << 4,
        NonNegative = 1 << 5,
    }
}
