/*
 * Names four animation phases: idle, before, active and after.
 */
namespace JalleDor.Css.Animation {

internal enum AnimationPhase : byte {
    Idle,
    Before,
    Active,
    After,
}

}
