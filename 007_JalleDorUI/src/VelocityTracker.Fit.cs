namespace JalleDor.UI;

public sealed partial class VelocityTracker
{
    /// <summary>
    /// Weighted least-squares fit of a quadratic x(t) = a + b*t + c*t^2 to the samples; the slope
    /// at t = 0 (the newest sample) is b. Returns false when the system is singular, for example
    /// when the samples share too few distinct times.
    /// </summary>
    private static bool Fit(ReadOnlySpan<double> t, ReadOnlySpan<double> x, ReadOnlySpan<double> w, out double slope)
    {
        double s0 = 0, s1 = 0, s2 = 0, s3 = 0, s4 = 0, r0 = 0, r1 = 0, r2 = 0;
        for (int i = 0; i < t.Length; i++)
        {
            double ti = t[i], wi = w[i], t2 = ti * ti;
            s0 += wi; s1 += wi * ti; s2 += wi * t2; s3 += wi * t2 * ti; s4 += wi * t2 * t2;
            r0 += wi * x[i]; r1 += wi * x[i] * ti; r2 += wi * x[i] * t2;
        }

        // Cramer's rule on the normal equations.
        double det = s0 * (s2 * s4 - s3 * s3) - s1 * (s1 * s4 - s3 * s2) + s2 * (s1 * s3 - s2 * s2);
        if (!double.IsFinite(det) || Math.Abs(det) <= 1e-9 * s0 * s2 * s4)
        {
            slope = 0;
            return false;
        }

        slope = (s0 * (r1 * s4 - s3 * r2) - r0 * (s1 * s4 - s3 * s2) + s2 * (s1 * r2 - r1 * s2)) / det;
        return double.IsFinite(slope);
    }
}
