namespace JalleDor.UI
{
    // Scrolling that stops hard at the edges; flings decay by friction and never leave the range.
    public sealed class ClampingPhysics : ScrollPhysics
    {
        // Friction passed to the decaying fling simulation.
        public const float Friction = 0.015f;

        public override OverscrollMode Overscroll => OverscrollMode.Stretch;

        public override double ApplyDrag(in ScrollMetrics m, double delta)
        {
            if (double.IsNaN(delta) || double.IsInfinity(delta)) return 0d;
            return ClampDrag(in m, delta);
        }

        public override Simulation? CreateFling(in ScrollMetrics m, double velocity)
        {
            // This check runs before the velocity clamp, so an overscrolled position always
            // springs back and the release velocity is ignored.
            if (m.OutOfRange)
            {
                // Out of range: spring back to the nearest edge.
                double edge = m.Pixels < m.MinScrollExtent ? m.MinScrollExtent : m.MaxScrollExtent;
                var spring = new SpringSimulation(BouncingPhysics.Spring, m.Pixels, edge, 0d);
                // The spring starts outside the range, so it is left unbounded.
                return new ClampedSimulation(spring, double.NegativeInfinity, double.PositiveInfinity);
            }

            velocity = ClampVelocity(velocity);
            if (velocity == 0d) return null;

            // No fling when already at an edge and moving outwards.
            if ((velocity < 0d && m.Pixels <= m.MinScrollExtent) ||
                (velocity > 0d && m.Pixels >= m.MaxScrollExtent)) return null;

            var decay = new ClampingScrollSimulation(m.Pixels, velocity, Friction);
            return new ClampedSimulation(decay, m.MinScrollExtent, m.MaxScrollExtent);
        }
    }
}
