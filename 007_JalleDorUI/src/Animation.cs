/*
 * Scroll and settle motion curves that are queried by elapsed seconds for position, velocity and
 * whether motion has finished. The spring and friction curves are solved in closed form in their
 * constructors, so each query is a direct formula over readonly fields, with no stepping and no
 * state that changes between calls. BouncingScrollSimulation runs a FrictionSimulation until it
 * reaches an extent, then hands over to a SpringSimulation; it finds that moment with
 * FinalPosition and TimeAt. ClampedSimulation wraps any other Simulation and pins it into a range,
 * while the clamping and smooth scroll curves are self-contained polynomials over a fixed
 * duration.
 */
using System;

namespace JalleDor.UI;

/// <summary>A damped spring simulation — the classic closed-form solution for underdamped/critically damped/overdamped motion. Used to settle bounce-over.</summary>
public sealed class SpringSimulation : Simulation
{
    /// <summary>
    /// Equilibrium point; the solution works in displacement from it, and Position adds it back.
    /// </summary>
    private readonly double _end;
    private readonly SpringSolution _solution;

    public SpringSimulation(SpringDescription spring, double start, double end, double velocity)
    {
        _end = end;
        double m = spring.Mass, k = spring.Stiffness, c = spring.Damping;
        double x0 = start - end;            // displacement from equilibrium
        // A NaN or infinite velocity becomes 0, so every coefficient computed below stays finite.
        double v0 = Sanitize(velocity);
        // Discriminant of m·r² + c·r + k = 0; its sign picks the regime. For example, m=1, k=100
        // and c=20 give 400−400=0, which is critical with r=−10.
        double discriminant = c * c - 4.0 * m * k;
        // A near-zero discriminant is treated as critical, because the other branches divide by
        // r2−r1 or by wd, and both approach zero there.
        if (Math.Abs(discriminant) < 1e-9)                                 // critically damped
        {
            double r = -c / (2 * m);
            // C1=x0 makes X(0)=x0, and C2=v0−r·x0 makes Dx(0)=r·C1+C2 equal v0.
            _solution = new Critical(r, x0, v0 - r * x0);
        }
        else if (discriminant > 0)                                          // overdamped
        {
            double sq = Math.Sqrt(discriminant);
            double r1 = (-c - sq) / (2 * m), r2 = (-c + sq) / (2 * m);
            // This solves C1+C2=x0 and r1·C1+r2·C2=v0, so the curve starts at x0 with speed v0.
            double c2 = (v0 - r1 * x0) / (r2 - r1);
            _solution = new Overdamped(r1, r2, x0 - c2, c2);
        }
        else                                                                // underdamped
        {
            // Damped angular frequency; the else branch guarantees 4mk−c² is positive.
            double wd = Math.Sqrt(4.0 * m * k - c * c) / (2 * m);
            double rr = -(c / 2.0 / m);
            // From Dx(0)=r·C1+w·C2=v0 with C1=x0.
            _solution = new Underdamped(rr, wd, x0, (v0 - rr * x0) / wd);
        }
    }

    private static double Sanitize(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0.0 : v;

    // Displacement x(t) and its derivative dx/dt for each damping regime.
    private double X(double t) => _solution switch
    {
        Critical { R: var r, C1: var c1, C2: var c2 } => (c1 + c2 * t) * Math.Exp(r * t),
        Overdamped { R1: var r1, R2: var r2, C1: var c1, C2: var c2 } => c1 * Math.Exp(r1 * t) + c2 * Math.Exp(r2 * t),
        Underdamped { R: var r, W: var w, C1: var c1, C2: var c2 } => Math.Exp(r * t) * (c1 * Math.Cos(w * t) + c2 * Math.Sin(w * t)),
    };

    /// <summary>
    /// This is the analytic derivative of X for each regime, so any change to X must be mirrored
    /// here.
    /// </summary>
    private double Dx(double t) => _solution switch
    {
        Critical { R: var r, C1: var c1, C2: var c2 } => r * (c1 + c2 * t) * Math.Exp(r * t) + c2 * Math.Exp(r * t),
        Overdamped { R1: var r1, R2: var r2, C1: var c1, C2: var c2 } => c1 * r1 * Math.Exp(r1 * t) + c2 * r2 * Math.Exp(r2 * t),
        Underdamped { R: var r, W: var w, C1: var c1, C2: var c2 } => Math.Exp(r * t) * (c2 * w * Math.Cos(w * t) - c1 * w * Math.Sin(w * t) + r * (c2 * Math.Sin(w * t) + c1 * Math.Cos(w * t))),
    };

    /// <summary>
    /// Negative times clamp to 0, so queries before the start return the start position and
    /// velocity.
    /// </summary>
    public override double Position(double seconds) => _end + X(Math.Max(0, seconds));
    public override double Velocity(double seconds) => Dx(Math.Max(0, seconds));

    // Settled when displacement and speed are both below thresholds.
    public override bool IsDone(double seconds)
    {
        double t = Math.Max(0, seconds);
        // Both conditions must hold, so a spring passing through equilibrium at high speed is not
        // yet done. The thresholds are 0.5 position units and 10 units per second.
        return Math.Abs(X(t)) < 0.5 && Math.Abs(Dx(t)) < 10.0;
    }

    private readonly record struct Critical(double R, double C1, double C2);
    private readonly record struct Overdamped(double R1, double R2, double C1, double C2);
    private readonly record struct Underdamped(double R, double W, double C1, double C2);

    /// <summary>The closed-form solution wrapped in an exhaustively switchable union.</summary>
    [System.Runtime.CompilerServices.Union]
    private readonly struct SpringSolution
    {
        private const byte TagCritical = 0;
        private const byte TagOverdamped = 1;
        private const byte TagUnderdamped = 2;
        private readonly byte _tag;
        /// <summary>
        /// The meaning of these fields depends on _tag: Critical fills only _a through _c and
        /// leaves _d at zero.
        /// </summary>
        private readonly double _a, _b, _c, _d;

        public SpringSolution(Critical s)
        {
            _tag = TagCritical;
            _a = s.R;
            _b = s.C1;
            _c = s.C2;
            _d = 0.0;
        }

        public SpringSolution(Overdamped s)
        {
            _tag = TagOverdamped;
            _a = s.R1;
            _b = s.R2;
            _c = s.C1;
            _d = s.C2;
        }

        public SpringSolution(Underdamped s)
        {
            _tag = TagUnderdamped;
            _a = s.R;
            _b = s.W;
            _c = s.C1;
            _d = s.C2;
        }

        public bool HasValue => true;

        /// <summary>
        /// Any tag other than critical or overdamped reads back as Underdamped.
        /// </summary>
        public object Value => _tag switch
        {
            TagCritical => new Critical(_a, _b, _c),
            TagOverdamped => new Overdamped(_a, _b, _c, _d),
            _ => new Underdamped(_a, _b, _c, _d),
        };

        /// <summary>
        /// Each TryGetValue overload succeeds only for its own tag and otherwise returns default
        /// with false.
        /// </summary>
        public bool TryGetValue(out Critical value)
        {
            if (_tag == TagCritical)
            {
                value = new Critical(_a, _b, _c);
                return true;
            }

            value = default;
            return false;
        }

        public bool TryGetValue(out Overdamped value)
        {
            if (_tag == TagOverdamped)
            {
                value = new Overdamped(_a, _b, _c, _d);
                return true;
            }

            value = default;
            return false;
        }

        public bool TryGetValue(out Underdamped value)
        {
            if (_tag == TagUnderdamped)
            {
                value = new Underdamped(_a, _b, _c, _d);
                return true;
            }

            value = default;
            return false;
        }
    }
}

/// <summary>Friction (drag-terminated) simulation: exponentially decelerates a starting velocity to rest. The "fling" curve.</summary>
public sealed class FrictionSimulation : Simulation
{
    private readonly double _drag;
    private readonly double _dragLog;
    private readonly double _x, _v;

    public FrictionSimulation(double drag, double position, double velocity)
    {
        // The drag factor must lie strictly between 0 and 1 so that its log is negative and
        // nonzero. A value of 1 would make _dragLog zero and divide by it; other values fall back
        // to 0.135.
        _drag = drag > 0 && drag < 1 ? drag : 0.135;
        _dragLog = Math.Log(_drag);
        _x = position;
        _v = double.IsNaN(velocity) || double.IsInfinity(velocity) ? 0.0 : velocity;
    }

    /// <summary>
    /// Limit of Position as drag^t goes to 0. For example, x=0, v=1000 and drag 0.135 (log ≈
    /// −2.0025) give a final position of about 499.4.
    /// </summary>
    public double FinalPosition => _x - _v / _dragLog;

    public override double Position(double seconds)
    {
        double t = Math.Max(0, seconds);
        // Velocity is v·drag^t, and integrating it from 0 gives v·(drag^t − 1)/ln(drag), which is
        // 0 at t=0.
        return _x + _v * Math.Pow(_drag, t) / _dragLog - _v / _dragLog;
    }

    public override double Velocity(double seconds) => _v * Math.Pow(_drag, Math.Max(0, seconds));

    public double TimeAt(double x)
    {
        if (x == _x)
        {
            return 0;
        }

        double finalX = FinalPosition;
        // Targets outside the segment from _x to FinalPosition, or any target when the velocity is
        // zero, are never reached.
        if (_v == 0 || (_v > 0 ? x < _x || x > finalX : x > _x || x < finalX))
        {
            return double.PositiveInfinity;
        }

        // This inverts Position by solving drag^t = ln(drag)·(x−_x)/v + 1 for t.
        return Math.Log(_dragLog * (x - _x) / _v + 1) / _dragLog;
    }

    /// <summary>
    /// Only speed is checked; by then the position is close to FinalPosition.
    /// </summary>
    public override bool IsDone(double seconds) => Math.Abs(Velocity(seconds)) < 10.0;
}

/// <summary>Bouncing scroll simulation: friction until you hit the extents, then a spring pulls you back over. The overscroll-with-momentum curve.</summary>
public sealed class BouncingScrollSimulation : Simulation
{
    private readonly FrictionSimulation? _friction;
    private readonly SpringSimulation? _spring;
    private readonly double _springTime;

    public BouncingScrollSimulation(double position, double velocity, double leadingExtent, double trailingExtent, SpringDescription spring, double drag = 0.135f, double maxSpringTransferVelocity = 5000.0)
    {
        // If the extents are reversed, they collapse to leadingExtent.
        trailingExtent = Math.Max(leadingExtent, trailingExtent);
        if (position < leadingExtent)                                          // already overshot the leading edge: spring to it
        {
            _spring = new SpringSimulation(spring, position, leadingExtent, velocity);
            // Negative infinity routes every query to the spring, and Math.Max(0, _springTime)
            // then makes the spring's clock start at 0.
            _springTime = double.NegativeInfinity;
        }
        else if (position > trailingExtent)                                    // already overshot the trailing edge
        {
            _spring = new SpringSimulation(spring, position, trailingExtent, velocity);
            _springTime = double.NegativeInfinity;
        }
        else
        {
            _friction = new FrictionSimulation(drag, position, velocity);
            double finalX = _friction.FinalPosition;
            // FinalPosition tells in advance whether the slide would pass the extent, so the
            // switch time can be computed once here.
            if (velocity > 0 && finalX > trailingExtent)                      // will hit the trailing edge → bounce back over it
            {
                _springTime = _friction.TimeAt(trailingExtent);
                // The spring starts at equilibrium, so only the carried velocity, capped at
                // maxSpringTransferVelocity, produces the overshoot and return.
                _spring = new SpringSimulation(spring, trailingExtent, trailingExtent, Math.Min(_friction.Velocity(_springTime), maxSpringTransferVelocity));
            }
            else if (velocity < 0 && finalX < leadingExtent)                  // will hit the leading edge
            {
                _springTime = _friction.TimeAt(leadingExtent);
                // This mirrors the trailing case, with the negative velocity capped from below.
                _spring = new SpringSimulation(spring, leadingExtent, leadingExtent, Math.Max(_friction.Velocity(_springTime), -maxSpringTransferVelocity));
            }
            else
            {
                // Positive infinity keeps every query on friction, and _spring stays null.
                _springTime = double.PositiveInfinity;
            }
        }
    }

    public override double Position(double seconds)
    {
        if (seconds < _springTime)
        {
            return _friction!.Position(seconds);
        }

        // Spring time is measured from the moment of contact.
        return _spring!.Position(seconds - Math.Max(0.0, _springTime));
    }

    public override double Velocity(double seconds)
    {
        if (seconds < _springTime)
        {
            return _friction!.Velocity(seconds);
        }

        return _spring!.Velocity(seconds - Math.Max(0.0, _springTime));
    }

    public override bool IsDone(double seconds)
    {
        if (seconds < _springTime)
        {
            return _friction!.IsDone(seconds);
        }

        return _spring!.IsDone(seconds - Math.Max(0.0, _springTime));
    }
}

/// <summary>Clamped scroll simulation: a friction slide that lands EXACTLY on the extent and stops — never overshoots, no bounce.</summary>
public sealed class ClampingScrollSimulation : Simulation
{
    // Touch-slide curve constants (decelerating with an initial-velocity boost).
    private const double DecelerationRate = 2.358201815;
    private const double Inflexion = 0.35;
    private const double InitialVelocityPenetration = 3.065;

    private readonly double _position, _velocity, _duration, _distance;

    /// <summary>A clamped slide from <paramref name="position"/> with signed <paramref name="velocity"/> (px/sec), settling according to <paramref name="friction"/> (0.015 default) and never passing the stopping point.</summary>
    public ClampingScrollSimulation(double position, double velocity, double friction = 0.015f)
    {
        _position = position;
        _velocity = double.IsNaN(velocity) || double.IsInfinity(velocity) ? 0.0 : velocity;
        // A non-positive friction falls back to 0.015.
        double physicalCoeff = (friction > 0 ? friction : 0.015f) * 61774.04968;
        double speed = Math.Abs(_velocity);
        // Near-zero speed gives a zero duration, so Position stays put, Velocity is 0 and IsDone
        // is true at once.
        if (speed < 1e-6)
        {
            _duration = 0;
            _distance = 0;
        }
        else
        {
            double split = Math.Log(Inflexion * speed / physicalCoeff);
            _duration = Math.Exp(split / (DecelerationRate - 1.0));
            // Travel distance scales with speed times duration.
            _distance = Math.Abs(_velocity * _duration / InitialVelocityPenetration);
        }
    }

    public double Duration => _duration;
    public override double Position(double seconds)
    {
        if (_duration <= 0)
        {
            return _position;
        }

        double s = Math.Clamp(seconds / _duration, 0, 1);
        // Because s is clamped to 0 through 1, the position freezes after the duration. At s=1 the
        // polynomial is 1.2−3.27+3.065=0.995 of _distance.
        return _position + _distance * (1.2 * s * s * s - 3.27 * s * s + InitialVelocityPenetration * s) * Math.Sign(_velocity);
    }

    public override double Velocity(double seconds)
    {
        if (_duration <= 0)
        {
            return 0;
        }

        double s = Math.Clamp(seconds / _duration, 0, 1);
        // This is the s-derivative of the position polynomial times _distance/_duration, which
        // reduces to _velocity/3.065. At s=0 it returns _velocity exactly, and at s=1 it returns
        // 0.125/3.065 of it.
        return _velocity * (3.6 * s * s - 6.54 * s + InitialVelocityPenetration) / InitialVelocityPenetration;
    }

    public override bool IsDone(double seconds) => seconds >= _duration;
}

/// <summary>A position <see cref="Simulation"/> clamped into <c>[min, max]</c>: where the inner simulation would leave the range it is pinned to the boundary with zero velocity; once pinned (if the velocity still pushes out) it stays.</summary>
public sealed class ClampedSimulation : Simulation
{
    private readonly Simulation _inner;
    private readonly double _min, _max;

    public ClampedSimulation(Simulation inner, double min, double max)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _min = min;
        // A max below min collapses the range to min.
        _max = Math.Max(min, max);
    }

    public override double Position(double seconds) => Math.Clamp(_inner.Position(seconds), _min, _max);

    public override double Velocity(double seconds) => AtBound(seconds, out double velocity) ? 0.0 : velocity;

    public override bool IsDone(double seconds) => _inner.IsDone(seconds) || AtBound(seconds, out _);

    // Pinned at `_min`/`_max` with the velocity not pulling back inside.
    private bool AtBound(double seconds, out double velocity)
    {
        double position = _inner.Position(seconds);
        velocity = _inner.Velocity(seconds);
        // The test uses !(v>0) rather than v<=0, so a NaN velocity also counts as pinned. A
        // position at _min with velocity +5 is not pinned, and its inner velocity is reported.
        return (position <= _min && !(velocity > 0.0)) || (position >= _max && !(velocity < 0.0));
    }
}

/// <summary>An eased position <see cref="Simulation"/> from a point to a point over a duration.</summary>
public sealed class SmoothScrollSimulation : Simulation
{
    private readonly double _from, _to, _duration;
    private readonly ScrollEasing _easing;

    public SmoothScrollSimulation(double from, double to, TimeSpan duration, ScrollEasing easing = ScrollEasing.EaseOut)
    {
        _from = from;
        _to = to;
        // A negative duration becomes zero, which makes the curve jump straight to the target.
        _duration = Math.Max(0, duration.TotalSeconds);
        _easing = easing;
    }

    public double Target => _to;

    public override double Position(double seconds)
    {
        if (_duration <= 0 || seconds >= _duration)
        {
            return _to;
        }

        // Negative times clamp to s=0, the start point.
        double s = Math.Max(0, seconds / _duration);
        return _from + (_to - _from) * Ease(s);
    }

    /// <summary>
    /// Each curve maps 0 to 0 and 1 to 1. The two ease-in-out halves both give 0.5 at s=0.5, so
    /// they join without a jump.
    /// </summary>
    private double Ease(double s) => _easing switch
    {
        ScrollEasing.EaseInOut => s < 0.5 ? 4 * s * s * s : 1 - Math.Pow(-2 * s + 2, 3) / 2,
        ScrollEasing.Linear => s,
        _ => 1 - Math.Pow(1 - s, 3),                       // cubic ease-out
    };

    public override double Velocity(double seconds)
    {
        if (_duration <= 0 || seconds >= _duration || seconds < 0)
        {
            return 0;
        }

        double s = seconds / _duration;
        // d(ease)/ds as a function of s only (no `_duration` in it) — the positional velocity is `(range) * d(ease)/ds / duration`.
        double easeDerivative = _easing switch
        {
            ScrollEasing.EaseInOut => s < 0.5 ? 12 * s * s : 3 * Math.Pow(-2 * s + 2, 2),
            ScrollEasing.Linear => 1.0,
            _ => 3 * (1 - s) * (1 - s),                    // derivative of 1 - (1 - s)^3
        };
        // By the chain rule, dividing by the duration converts d/ds into units per second. For
        // example, 0 to 100 over 0.5 s with ease-out gives 100·3/0.5=600 at the start.
        return (_to - _from) * easeDerivative / _duration;
    }

    /// <summary>
    /// A zero duration is done at any non-negative time.
    /// </summary>
    public override bool IsDone(double seconds) => seconds >= _duration;
}
