/*
 * Four playback directions; Normal is zero, the default value.
 */
namespace JalleDor.Css.Values;

public enum CssAnimationDirection : byte {
    Normal,
    Reverse,
    Alternate,
    AlternateReverse,
}
