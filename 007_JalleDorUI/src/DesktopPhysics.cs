/*
 * Keeps drags inside the scroll range using the shared drag clamp, and hands every fling to one
 * static ClampingPhysics instance, so flings decay by friction or spring back to the nearest edge.
 */
namespace JalleDor.UI
{
    // Desktop platforms: drags are clamped to the range, flings use the clamping simulation.
    public sealed class DesktopPhysics : ScrollPhysics
    {
        private static readonly ClampingPhysics s_clamping = new ClampingPhysics();

        public const double WheelAnimationMs = 140d;

        /// <summary>
        /// None, unlike the Stretch mode that ClampingPhysics reports.
        /// </summary>
        public override OverscrollMode Overscroll => OverscrollMode.None;

        public override double ApplyDrag(in ScrollMetrics m, double delta)
        {
            if (double.IsNaN(delta) || double.IsInfinity(delta)) return 0d;
            return ClampDrag(in m, delta);
        }

        public override Simulation? CreateFling(in ScrollMetrics m, double velocity)
            => s_clamping.CreateFling(in m, velocity);
    }
}
