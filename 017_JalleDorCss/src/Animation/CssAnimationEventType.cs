/*
 * Enumerates four animation event kinds and four transition event kinds, each set ending with end
 * and cancel.
 */
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;

namespace JalleDor.Css.Animation {
public enum CssAnimationEventType : byte {
    AnimationStart,
    AnimationIteration,
    AnimationEnd,
    AnimationCancel,
    TransitionRun,
    TransitionStart,
    TransitionEnd,
    TransitionCancel,
}

}
