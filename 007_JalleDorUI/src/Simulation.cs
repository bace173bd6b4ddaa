namespace JalleDor.UI
{
    // Base of the analytic scroll simulations. Time is in seconds.
    public abstract class Simulation
    {
        // Tolerance for `isDone` (distance) and velocity-zero checks.
        public const float DistanceTolerance = 0.5f;
        /// <summary>
        /// Units are pixels for distance and pixels per second for velocity. Each subclass decides
        /// whether it applies these.
        /// </summary>
        public const float VelocityTolerance = 10f;

        // Position at time `seconds`.
        public abstract double Position(double seconds);

        // Velocity at time `seconds` (px / second).
        public abstract double Velocity(double seconds);

        // True when the simulation should stop.
        public abstract bool IsDone(double seconds);
    }
}
