using System;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Receives the coverage of a filled path one span at a time. The span form lets a
/// sink promote a run of identical pixels (a solid interior) to a bulk fill instead of
/// blending them individually.
/// </summary>
internal abstract class CoverageSink
{
    /// <summary>Supplies one pixel row of coverage starting at <paramref name="x"/>.</summary>
    public abstract void Row(int y, int x, Span<float> coverage);

    /// <summary>
    /// Supplies <paramref name="length"/> pixels that all share one coverage value.
    /// The default expands into a row and defers to <see cref="Row"/>; sinks with a
    /// bulk fill override it to skip the intermediate buffer entirely.
    /// </summary>
    public virtual void Run(int y, int x, int length, float coverage)
    {
        // The scratch only grows, to at least 64 floats, so short runs stop allocating once it is
        // warm. The same array is reused on every call, so a Row override must not keep the span
        // after it returns.
        if (_runScratch.Length < length)
        {
            _runScratch = new float[Math.Max(length, 64)];
        }

        Span<float> span = new(_runScratch, 0, length);
        span.Fill(coverage);
        Row(y, x, span);
    }

    private float[] _runScratch = Array.Empty<float>();
}
