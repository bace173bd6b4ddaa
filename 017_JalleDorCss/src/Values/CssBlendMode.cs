/*
 * Eighteen blend modes as bytes: Normal is zero, Hue through Luminosity follow the separable
 * modes, then the two plus modes.
 */
using System.Collections.Immutable;

namespace JalleDor.Css.Values;

public enum CssBlendMode : byte {
    Normal,
    Multiply,
    Screen,
    Overlay,
    Darken,
    Lighten,
    ColorDodge,
    ColorBurn,
    HardLight,
    SoftLight,
    Difference,
    Exclusion,
    Hue,
    Saturation,
    Color,
    Luminosity,
    PlusDarker,
    PlusLighter,
}
