/*
 * Base of the scroll physics: each subclass turns a raw drag delta into an applied delta and
 * builds a fling simulation, using the shared velocity and drag clamps here.
 */
using System;

namespace JalleDor.UI;

public abstract class ScrollPhysics
{
    public virtual float MinFlingVelocity => 50f;
    public virtual float MaxFlingVelocity => 8000f;

    public abstract double ApplyDrag(in ScrollMetrics m, double delta);

    public abstract Simulation? CreateFling(in ScrollMetrics m, double velocity);

    public abstract OverscrollMode Overscroll { get; }

    /// <summary>
    /// NaN, infinite and below-minimum speeds become 0, then the magnitude is capped; with the
    /// defaults, -9000 becomes -8000.
    /// </summary>
    protected double ClampVelocity(double velocity)
    {
        if (double.IsNaN(velocity) || double.IsInfinity(velocity)) return 0d;
        if (Math.Abs(velocity) < MinFlingVelocity) return 0d;
        return Math.Max(-MaxFlingVelocity, Math.Min(MaxFlingVelocity, velocity));
    }

    /// <summary>
    /// From inside the range a drag cannot cross a bound, and from outside it cannot go further
    /// out; e.g. pixels 90, max 100, delta 30 returns 10.
    /// </summary>
    protected static double ClampDrag(in ScrollMetrics m, double delta)
    {
        double target = m.Pixels + delta;
        double lo = Math.Min(m.MinScrollExtent, m.Pixels);
        double hi = Math.Max(m.MaxScrollExtent, m.Pixels);
        target = Math.Max(lo, Math.Min(hi, target));
        if (m.Pixels >= m.MinScrollExtent && target < m.MinScrollExtent) target = m.MinScrollExtent;
        if (m.Pixels <= m.MaxScrollExtent && target > m.MaxScrollExtent) target = m.MaxScrollExtent;
        return target - m.Pixels;
    }
}
