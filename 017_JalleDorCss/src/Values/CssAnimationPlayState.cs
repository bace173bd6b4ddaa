/*
 * Running or paused; Running is zero, so default values read as running.
 */
namespace JalleDor.Css.Values;

public enum CssAnimationPlayState : byte {
    Running,
    Paused,
}
