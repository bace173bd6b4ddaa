namespace JalleDor.Css.Values {
/// <summary>
/// Recognised color space keyword.
/// </summary>
public enum CssColorSpace : byte {
    // RGB spaces
    Srgb,
    /// <summary>
    /// Srgb above is 0. The RGB spaces span 0 to 5 and the other spaces 6 to 13.
    /// </summary>
    SrgbLinear,
    DisplayP3,
    A98Rgb,
    ProphotoRgb,
    Rec2020,
    // Other spaces
    XyzD50,
    XyzD65,
    Lab,
    Lch,
    Oklab,
    Oklch,
    Hsl,
    Hwb,
}
}
