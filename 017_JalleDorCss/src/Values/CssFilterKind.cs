/*
 * Filter function kinds in three groups: parametrized, individually parametrized, and a URL
 * reference.
 */
namespace JalleDor.Css.Values;

public enum CssFilterKind : byte {
    // parametrized
    Blur,
    Brightness,
    Contrast,
    DropShadow,

    // Individually parametrized
    Grayscale,
    HueRotate,
    Invert,
    Opacity,
    Saturate,
    Sepia,

    // URL
    Url,
}
