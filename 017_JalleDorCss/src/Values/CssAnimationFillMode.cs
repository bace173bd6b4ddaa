/*
 * Fill modes none, forwards, backwards or both; None is the zero default.
 */
namespace JalleDor.Css.Values;

public enum CssAnimationFillMode : byte {
    None,
    Forwards,
    Backwards,
    Both,
}
