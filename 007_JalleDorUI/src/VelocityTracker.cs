using System;
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.UI;

/// <summary>
/// Estimates the finger's release velocity from the recent pointer history by fitting
/// the weighted samples. Holding the finger down for a while before lifting naturally
/// yields zero velocity.
/// </summary>
public sealed partial class VelocityTracker
{
    /// <summary>Samples older than this, measured back from the newest one, are ignored.</summary>
    public const double HorizonMs = 100.0;

    /// <summary>
    /// A pause longer than this between consecutive samples truncates the history --
    /// the finger had effectively stopped before leaving the screen.
    /// </summary>
    public const double AssumePointerStoppedMs = 40.0;

    /// <summary>Maximum number of retained samples (touch / trackpad / mouse).</summary>
    public const int HistorySize = 20;

    // Fewer samples than this are not fitted.
    private const int MinSamples = 3;

    private readonly double[] _t = new double[HistorySize];
    private readonly float[] _x = new float[HistorySize];
    private readonly float[] _y = new float[HistorySize];
    private int _index = -1;   // Ring-buffer slot of the newest sample; -1 = empty.
    private int _count;        // Valid samples, ≤ HistorySize.

    /// <summary>
    /// Adds a sample. <paramref name="time"/> is the monotonic timestamp
    /// (<see cref="PointerState.Timestamp"/>) and <paramref name="position"/>
    /// is the pointer position at that instant. A timestamp that goes backwards
    /// (a pointer reused after a gesture ended at a later time) restarts tracking,
    /// since fitting across the discontinuity would produce garbage.
    /// </summary>
    public void AddSample(TimeSpan time, Point position)
    {
        // Non-finite positions are dropped without touching the history, so one bad sample cannot
        // poison the fit.
        if (float.IsNaN(position.X) || float.IsNaN(position.Y) ||
            float.IsInfinity(position.X) || float.IsInfinity(position.Y))
            return;

        double t = time.TotalMilliseconds;

        // A timestamp earlier than the newest one restarts the history, so the new sample becomes
        // the only one.
        if (_count > 0 && t < _t[_index])
            Reset();

        // Starting from the empty state, (-1 + 1) % 20 = 0 puts the first sample in slot 0. Once
        // full, this overwrites the oldest slot.
        _index = (_index + 1) % HistorySize;
        _t[_index] = t;
        _x[_index] = position.X;
        _y[_index] = position.Y;
        if (_count < HistorySize) _count++;
    }

    /// <summary>Discards all recorded history.</summary>
    public void Reset()
    {
        _index = -1;
        _count = 0;
    }

    /// <summary>
    /// Computes the current velocity in points per second. Returns
    /// <see cref="Vector2.Zero"/> when there are fewer than three usable samples or
    /// when fitting either axis fails.
    /// </summary>
    public Vector2 GetVelocity()
    {
        if (_count == 0)
            return Vector2.Zero;

        Span<double> tBuf = stackalloc double[HistorySize];
        Span<double> xBuf = stackalloc double[HistorySize];
        Span<double> yBuf = stackalloc double[HistorySize];
        Span<double> wBuf = stackalloc double[HistorySize];

        double newestT = _t[_index];
        double earlierT = newestT;
        int n = 0;

        // Walk newest → oldest, truncating the history at the first stale sample and at
        // the first inter-sample pause longer than AssumePointerStoppedMs.
        int slot = _index;
        // Bounded by _count, so slots that have never been written are never read.
        for (int k = 0; k < _count; k++)
        {
            double t = _t[slot];
            double age = newestT - t;
            // Stops at the first stale sample or long pause. Older samples are excluded even if a
            // later one would fall back inside the horizon.
            if (age > HorizonMs || earlierT - t > AssumePointerStoppedMs)
                break;

            earlierT = t;
            tBuf[n] = -age;                 // Relative time: non-positive, newest = 0.
            xBuf[n] = _x[slot];
            yBuf[n] = _y[slot];
            // Full weight inside the assume-stopped window, half weight at the horizon.
            wBuf[n] = age <= AssumePointerStoppedMs
                ? 1.0
                : 1.0 - 0.5 * (age - AssumePointerStoppedMs) / (HorizonMs - AssumePointerStoppedMs);
            n++;

            // Adding HistorySize before the modulo keeps the slot non-negative, because C# % keeps
            // the sign of a negative left operand.
            slot = (slot - 1 + HistorySize) % HistorySize;
        }

        // The newest sample always passes (age 0), so n is at least 1 here.
        if (n < MinSamples)
            return Vector2.Zero;

        if (!Fit(tBuf[..n], xBuf[..n], wBuf[..n], out double vx) ||
            !Fit(tBuf[..n], yBuf[..n], wBuf[..n], out double vy))
            return Vector2.Zero;

        // Sample times are in milliseconds, so the fitted rate is scaled by 1000.
        return new Vector2((float)(vx * 1000.0), (float)(vy * 1000.0));   // per second
    }
}
