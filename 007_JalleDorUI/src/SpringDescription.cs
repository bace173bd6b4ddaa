/*
 * Damped spring parameters: a non-positive mass or stiffness becomes 1, and a negative damping
 * becomes 0.
 */
using System;

namespace JalleDor.UI
{
    // A damped spring: `mass`, `stiffness`, `damping`.
    public readonly struct SpringDescription
    {
        public SpringDescription(float mass, float stiffness, float damping)
        {
            Mass = mass > 0f ? mass : 1f;
            Stiffness = stiffness > 0f ? stiffness : 1f;
            Damping = damping >= 0f ? damping : 0f;
        }

        /// <summary>
        /// Damping = ratio * 2 * sqrt(mass * stiffness); BouncingPhysics's 0.5, 100, 1.1 gives 2.2
        /// * sqrt(50), about 15.56.
        /// </summary>
        public static SpringDescription WithDampingRatio(float mass, float stiffness, float ratio)
            => new SpringDescription(mass, stiffness, (float)(ratio * 2.0 * Math.Sqrt(Math.Max(1e-6, mass) * Math.Max(1e-6, stiffness))));

        public float Mass { get; }
        public float Stiffness { get; }
        public float Damping { get; }
    }
}
