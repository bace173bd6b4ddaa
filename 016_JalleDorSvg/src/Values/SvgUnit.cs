namespace JalleDor.Svg.Values;

/// <summary>Length units supported by interpreted CSS length values.</summary>
internal enum SvgUnit : byte
{
    /// <summary>Unitless number.</summary>
    None,

    /// <summary>Pixels in user units.</summary>
    Px,

    /// <summary>Points.</summary>
    Pt,

    /// <summary>Picas.</summary>
    Pc,

    /// <summary>Millimeters.</summary>
    Mm,

    /// <summary>Centimeters.</summary>
    Cm,

    /// <summary>Inches.</summary>
    In,

    /// <summary>Quarter-millimeters.</summary>
    Q,

    /// <summary>Font-relative em.</summary>
    Em,

    /// <summary>Font-relative x-height.</summary>
    Ex,

    /// <summary>Font-relative root em.</summary>
    Rem,

    /// <summary>Percentage on the given axis.</summary>
    Percent,
}
