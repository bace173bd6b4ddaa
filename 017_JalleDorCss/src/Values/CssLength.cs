using System;

namespace JalleDor.Css.Values
{
#if DUPLICATE_DECLARATION // Left out: CssLengthUnit is built from Length.cs.
    /// <summary>CSS length unit.</summary>
    public enum CssLengthUnit : byte
    {
        // Absolute
        Px, Cm, Mm, Q, In, Pt, Pc,
        // Font-relative
        Em, Rem, Ex, Ch,
        // Viewport-relative
        Vw, Vh, Vmin, Vmax, Vi, Vb,
        Svw, Svh, Svmin, Svmax,
        Lvw, Lvh, Lvmin, Lvmax,
        Dvw, Dvh, Dvmin, Dvmax,
        // Percentage
        Percent,
        // Container-relative
        Cqw, Cqh, Cqi, Cqb, Cqmin, Cqmax,
        // Character/line metrics
        Lh, Rlh, Cap, Ic, Rex, Rch, Rcap, Ric,
    }
#endif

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
