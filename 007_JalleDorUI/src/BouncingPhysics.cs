using System;

namespace JalleDor.UI
{
    // Rubber-band scrolling: while overscrolled, drags are damped by an offset-dependent friction
    // gamma = 0.52 * (1 - clamp(outside / viewport, 0, 1))^2.
    //
    // The spring used for flings and spring-back has mass 0.5, stiffness 100 and damping ratio 1.1.
    public sealed class BouncingPhysics : ScrollPhysics
    {
        public static readonly SpringDescription Spring = SpringDescription.WithDampingRatio(0.5f, 100f, 1.1f);

        public const float Drag = 0.135f;
        public const float MaxSpringTransferVelocity = 5000f;

        public override OverscrollMode Overscroll => OverscrollMode.Bounce;

        public override double ApplyDrag(in ScrollMetrics m, double delta)
        {
            if (delta == 0d || double.IsNaN(delta) || double.IsInfinity(delta)) return 0d;
            if (!m.OutOfRange) return delta; // in bounds: undamped

            // Extent already outside each bound.
            double outsideLo = Math.Max(m.MinScrollExtent - m.Pixels, 0d);
            double outsideHi = Math.Max(m.Pixels - m.MaxScrollExtent, 0d);
            double outside = Math.Max(outsideLo, outsideHi);

            // Moving back toward the range is judged at the offset after the move, so the damping
            // eases off as the edge nears.
            bool movingTowardRange = (outsideLo > 0d && delta > 0d) || (outsideHi > 0d && delta < 0d);
            // The floor of 1 keeps a zero viewport from dividing by zero.
            double dim = Math.Max(1d, m.ViewportDimension);
            // Example with outside 200 and viewport 400 while moving further out: t is 0.5, gamma
            // is 0.13, and a 10px drag moves 1.3px.
            double gamma = movingTowardRange
                ? FrictionFactor((outside - Math.Abs(delta)) / dim)
                : FrictionFactor(outside / dim);
            double absDelta = Math.Abs(delta);
            double ds = movingTowardRange ? ApplyFriction(outside, absDelta, gamma) : absDelta * gamma;
            return Math.Sign(delta) * ds;
        }

        // 0.52 * (1 - clamp(fraction, 0, 1))^2 computed in double.
        private static double FrictionFactor(double overscrollFraction)
        {
            double t = 1d - Math.Max(0d, Math.Min(1d, overscrollFraction));
            return 0.52d * t * t;
        }

        // Integrate the drag through the friction region: until the extent outside is released, each
        // pixel of drag moves by gamma; the remainder moves undamped.
        private static double ApplyFriction(double extentOutside, double absDelta, double gamma)
        {
            // Gamma reaches 0 when the post-move fraction is 1 or more. The drag then passes
            // undamped rather than dividing by zero.
            if (gamma <= 0d) return absDelta;
            double total = 0d;
            if (extentOutside > 0d)
            {
                // This is the drag needed to release the outside extent. With outside 100 and
                // gamma 0.4 it is 250px, so a 50px drag moves only 20px.
                double deltaToLimit = extentOutside / gamma;
                if (absDelta < deltaToLimit) return absDelta * gamma;
                total += extentOutside;
                absDelta -= deltaToLimit;
            }
            return total + absDelta;
        }

        public override Simulation? CreateFling(in ScrollMetrics m, double velocity)
        {
            velocity = ClampVelocity(velocity);
            // An out-of-range position still gets a simulation even with zero velocity, so it
            // springs back.
            if (velocity == 0d && !m.OutOfRange) return null;
            return new BouncingScrollSimulation(
                m.Pixels, velocity, m.MinScrollExtent, m.MaxScrollExtent,
                Spring, Drag, MaxSpringTransferVelocity);
        }
    }
}
