namespace JalleDor.Css.Media {

/// <summary>CSS media color gamut value.</summary>
public enum MediaColorGamut {
    /// <summary>
    /// Srgb is 0 and the default. Members run from the narrowest gamut to the widest.
    /// </summary>
    Srgb,
    P3,
    Rec2020,
}

}
