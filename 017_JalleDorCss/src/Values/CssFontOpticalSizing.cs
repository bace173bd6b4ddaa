/*
 * Optical sizing is either automatic or off; Auto is the zero default.
 */
namespace JalleDor.Css.Values;

public enum CssFontOpticalSizing : byte {
    Auto,
    None,
}
