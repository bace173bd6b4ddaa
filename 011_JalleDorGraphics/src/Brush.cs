using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Foundation;

namespace JalleDor.Graphics;

/// <summary>
/// A brush.
/// </summary>
public closed class Brush;

/// <summary>Fills with a solid color.</summary>
public sealed class SolidColorBrush : Brush {
    /// <summary>Creates a value.</summary>
    public SolidColorBrush(Color color) => Color = color;
    /// <summary>Gets the color.</summary>
    public Color Color { get; }
}

/// <summary>A gradient color stop.</summary>
public readonly struct GradientStop {
    /// <summary>Creates a value.</summary>
    public GradientStop(float offset, Color color) {
        Offset = offset;
        Color = color;
    }

    /// <summary>
    /// Gets the offset.
    /// </summary>
    public float Offset { get; }
    /// <summary>Gets the color.</summary>
    public Color Color { get; }
}

/// <summary>
/// A gradient brush.
/// </summary>
public closed class GradientBrush : Brush {
    /// <summary>
    /// A private copy whose offsets never decrease. It is never modified after construction.
    /// </summary>
    private readonly GradientStop[] _stops;

    /// <summary>Creates a value.</summary>
    protected GradientBrush(ReadOnlySpan<GradientStop> stops, SpreadMode spread, Matrix3x2 transform) {
        if (stops.Length == 0) {
            throw new ArgumentException("Gradient requires at least one stop.", nameof(stops));
        }

        // Copied, so later changes to the caller's span or list do not reach the brush.
        var copy = new GradientStop[stops.Length];
        // float.MinValue lets the first finite offset pass through unchanged. Offsets are not
        // clamped to 0..1.
        float previous = float.MinValue;
        bool allOpaque = true;

        for (int i = 0; i < copy.Length; i++) {
            var stop = stops[i];
            float offset = stop.Offset;
            if (float.IsNaN(offset)) {
                // A NaN offset becomes 0 for the first stop. Later stops take the previous offset.
                offset = i == 0 ? 0f : previous;
            }
            // Forces offsets to be non-decreasing. For example, 0, 0.6, 0.3 becomes 0, 0.6, 0.6.
            offset = Math.Max(offset, previous);

            var color = stop.Color;
            // AllStopsOpaque is true only when no stop has alpha below 1.
            if (color.A < 1f) {
                allOpaque = false;
            }

            copy[i] = new GradientStop(offset, color);
            previous = offset;
        }

        _stops = copy;
        AllStopsOpaque = allOpaque;
        Spread = spread;
        Transform = transform;
    }

    /// <summary>Creates a value.</summary>
    protected GradientBrush(IReadOnlyList<GradientStop> stops, SpreadMode spread, Matrix3x2 transform) {
        // Same sanitizing as the span overload. Both must stay in step so the two inputs give
        // equal brushes.
        if (stops.Count == 0) {
            throw new ArgumentException("Gradient requires at least one stop.", nameof(stops));
        }

        var copy = new GradientStop[stops.Count];
        float previous = float.MinValue;
        bool allOpaque = true;

        for (int i = 0; i < copy.Length; i++) {
            var stop = stops[i];
            float offset = stop.Offset;
            if (float.IsNaN(offset)) {
                offset = i == 0 ? 0f : previous;
            }
            offset = Math.Max(offset, previous);

            var color = stop.Color;
            if (color.A < 1f) {
                allOpaque = false;
            }

            copy[i] = new GradientStop(offset, color);
            previous = offset;
        }

        _stops = copy;
        AllStopsOpaque = allOpaque;
        Spread = spread;
        Transform = transform;
    }

    /// <summary>The gradient color stops.</summary>
    public IReadOnlyList<GradientStop> Stops => _stops;
    /// <summary>The non-allocating view of the stops.</summary>
    public ReadOnlySpan<GradientStop> StopsSpan => _stops;
    /// <summary>Indicates whether all the stops are opaque.</summary>
    public bool AllStopsOpaque { get; }
    /// <summary>Gets the spread mode.</summary>
    public SpreadMode Spread { get; }
    /// <summary>Gets the transformation.</summary>
    public Matrix3x2 Transform { get; }
}

/// <summary>A linear gradient.</summary>
public sealed partial class LinearGradientBrush : GradientBrush {
    /// <summary>Gets the start point.</summary>
    public Point Start { get; }
    /// <summary>Gets the end point.</summary>
    public Point End { get; }
}

/// <summary>
/// A radial gradient.
/// </summary>
public sealed partial class RadialGradientBrush : GradientBrush {
    /// <summary>Creates a value.</summary>
    public RadialGradientBrush(Point center, float radius, ReadOnlySpan<GradientStop> stops,
            SpreadMode spread = SpreadMode.Pad, Matrix3x2? transform = null)
        : this(center, radius, center, 0f, stops, spread, transform) { }

    /// <summary>Creates a value.</summary>
    public RadialGradientBrush(Point center, float radius, IReadOnlyList<GradientStop> stops,
            SpreadMode spread = SpreadMode.Pad, Matrix3x2? transform = null)
        : this(center, radius, center, 0f, stops, spread, transform) { }

    /// <summary>Gets the center.</summary>
    public Point Center { get; }
    /// <summary>Gets the radius.</summary>
    public float Radius { get; }
    /// <summary>Gets the focal point.</summary>
    public Point FocalPoint { get; }
    /// <summary>Gets the focal radius.</summary>
    public float FocalRadius { get; }

    /// <summary>Indicates that start and end circles differ.</summary>
    public bool HasFocus => !FocalPoint.X.Equals(Center.X) || !FocalPoint.Y.Equals(Center.Y) || FocalRadius != 0f;
}

/// <summary>A conic gradient.</summary>
public sealed partial class ConicGradientBrush : GradientBrush {
    /// <summary>Creates a value.</summary>
    public ConicGradientBrush(Point center, float startAngle, ReadOnlySpan<GradientStop> stops,
            Matrix3x2? transform = null)
        : this(center, startAngle, stops, SpreadMode.Pad, 0f, 1f, transform) { }

    /// <summary>Creates a value.</summary>
    public ConicGradientBrush(Point center, float startAngle, IReadOnlyList<GradientStop> stops,
            Matrix3x2? transform = null)
        : this(center, startAngle, stops, SpreadMode.Pad, 0f, 1f, transform) { }

    /// <summary>Gets the center.</summary>
    public Point Center { get; }

    /// <summary>
    /// The angle in degrees.
    /// </summary>
    public float StartAngle { get; }
    /// <summary>The sweep start offset.</summary>
    public float SweepStart { get; }

    /// <summary>
    /// The sweep end offset.
    /// </summary>
    // Equal offsets make the sweep zero, which gives zero gain rather than a division by zero.
    public float SweepEnd { get; }

    /// <summary>
    /// Computes the parameters.
    /// </summary>
    public void SweepParameters(out float bias, out float scale) {
        // A NaN or infinite start gives bias 0. A span that is tiny, negative, NaN or infinite
        // gives scale 0. For example, start 0.25 and end 0.75 give bias 0.25 and scale 2.
        float span = SweepEnd - SweepStart;
        bias = float.IsNaN(SweepStart) || float.IsInfinity(SweepStart) ? 0f : SweepStart;
        scale = span > 1e-6f && !float.IsInfinity(span) ? 1f / span : 0f;
    }
}
