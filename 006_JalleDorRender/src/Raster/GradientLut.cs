using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>Builds premultiplied gradient colour lookup tables from the stops.</summary>
/// <remarks>
/// A 256-entry lut interpolates each channel linearly between stops on the premultiplied scale
/// (the interpolation-space source-over contract
/// <see href="/Specification/Rendering-Visual_Correctness.md#normative-interpolation-space-source-over">normative</see>).
/// <see cref="GradientLutCache"/> keys the tables on an immutable <see cref="StopsKey"/>, so they are
/// shared across every gradient brush that has the same stops.
/// </remarks>
internal static class GradientLut
{
    public const int Size = 256;
    /// <summary>
    /// Clamping turns ±infinity into finite offsets, so spans never compute ∞ − ∞ = NaN.
    /// </summary>
    private const float MaxOffset = 1e6f;

    /// <summary>Builds the premultiplied lut of a stop sequence. <paramref name="lut"/> must have length <see cref="Size"/>.</summary>
    public static void Build(IReadOnlyList<GradientStop> stops, Span<Vector4> lut)
    {
        // No stops render transparent black.
        if (stops.Count == 0) { lut.Clear(); return; }
        Prepare(stops, out var offsets, out var colors);
        // seg indexes the upper stop of the current segment. t only increases across the table, so
        // seg only moves forward.
        int seg = 1;
        for (int i = 0; i < lut.Length; i++)
            lut[i] = Eval(offsets, colors, i / (float)(lut.Length - 1), ref seg);
    }

    /// <summary>Samples the premultiplied curve of the stop sequence {stops} at the continuous parameter {t}.</summary>
    public static Vector4 Sample(IReadOnlyList<GradientStop> stops, float t)
    {
        if (stops.Count == 0) return default;
        Prepare(stops, out var offsets, out var colors);
        int seg = 1;
        return Eval(offsets, colors, t, ref seg);
    }

    private static void Prepare(
        IReadOnlyList<GradientStop> stops, out float[] offsets, out Vector4[] colors)
    {
        int n = stops.Count;
        offsets = new float[n];
        colors = new Vector4[n];
        float prev = 0f;
        for (int i = 0; i < n; i++)
        {
            float o = stops[i].Offset;
            // A NaN offset repeats the previous offset (0 for the first stop), which leaves a
            // zero-width segment.
            if (float.IsNaN(o)) o = prev;
            o = o < -MaxOffset ? -MaxOffset : o > MaxOffset ? MaxOffset : o;
            offsets[i] = o;
            prev = o;
            colors[i] = Premultiply(stops[i].Color);
        }
    }

    // {t} anywhere into the stop range; `seg` persists across a table so a whole ramp costs one
    // pass over the stops. The clamps stay out of the hot `seg` scan.
    private static Vector4 Eval(float[] offsets, Vector4[] colors, float t, ref int seg)
    {
        int count = offsets.Length;
        if (count == 1 || t <= offsets[0]) return colors[0];
        if (t >= offsets[count - 1]) return colors[count - 1];
        while (seg < count - 1 && offsets[seg] < t) seg++;
        float lower = offsets[seg - 1];
        float span = offsets[seg] - lower;
        // A span of 1e-6 or less gives a hard step to the upper colour. Stops 0.5 and 0.5 switch
        // colour exactly at t = 0.5.
        float u = span > 1e-6f ? (t - lower) / span : 1f;
        return Vector4.Lerp(colors[seg - 1], colors[seg], u);
    }

    // A NaN alpha excises the whole colour; NaN RGB keeps the alpha.
    public static Vector4 Premultiply(Color c)
    {
        float a = Finite(c.A);
        // For example, (R 1, G 0.5, B 0, A 0.5) becomes (0.5, 0.25, 0, 0.5). A NaN alpha becomes
        // 0, which zeroes every channel.
        return new(Finite(c.R) * a, Finite(c.G) * a, Finite(c.B) * a, a);
    }
    private static float Finite(float v) => float.IsNaN(v) ? 0f : v;
}
