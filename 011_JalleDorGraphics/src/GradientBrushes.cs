/*
 * Constructs the three gradient brush types. Every constructor passes the stops, spread mode and
 * transform to the shared base constructor, then stores only its own geometry: the two end points
 * of a linear gradient, the centre, radius and focal circle of a radial one, or the centre, start
 * angle and sweep range of a conic one. The span form and the list form of each brush set the same
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Foundation;

namespace JalleDor.Graphics;

// The constructors of the gradient brushes declared in Brush.cs; each has a span and a list form,
// and a null transform means identity.

public sealed partial class LinearGradientBrush {
    /// <summary>Creates a value.</summary>
    public LinearGradientBrush(Point start, Point end, ReadOnlySpan<GradientStop> stops,
            SpreadMode spread = SpreadMode.Pad, Matrix3x2? transform = null)
        : base(stops, spread, transform ?? Matrix3x2.Identity) {
        // Start and End are stored as given; a start equal to the end is not rejected here.
        Start = start;
        End = end;
    }

    /// <summary>Creates a value.</summary>
    public LinearGradientBrush(Point start, Point end, IReadOnlyList<GradientStop> stops,
            SpreadMode spread = SpreadMode.Pad, Matrix3x2? transform = null)
        : base(stops, spread, transform ?? Matrix3x2.Identity) {
        Start = start;
        End = end;
    }
}

public sealed partial class RadialGradientBrush {
    /// <summary>Creates a value with a focal circle.</summary>
    public RadialGradientBrush(Point center, float radius, Point focalPoint, float focalRadius,
            ReadOnlySpan<GradientStop> stops, SpreadMode spread = SpreadMode.Pad, Matrix3x2? transform = null)
        : base(stops, spread, transform ?? Matrix3x2.Identity) {
        Center = center;
        Radius = radius;
        FocalPoint = focalPoint;
        FocalRadius = focalRadius;
    }

    /// <summary>Creates a value with a focal circle.</summary>
    public RadialGradientBrush(Point center, float radius, Point focalPoint, float focalRadius,
            IReadOnlyList<GradientStop> stops, SpreadMode spread = SpreadMode.Pad, Matrix3x2? transform = null)
        : base(stops, spread, transform ?? Matrix3x2.Identity) {
        Center = center;
        Radius = radius;
        FocalPoint = focalPoint;
        FocalRadius = focalRadius;
    }
}

public sealed partial class ConicGradientBrush {
    /// <summary>Creates a value.</summary>
    public ConicGradientBrush(Point center, float startAngle, ReadOnlySpan<GradientStop> stops,
            SpreadMode spread, float sweepStart, float sweepEnd, Matrix3x2? transform = null)
        : base(stops, spread, transform ?? Matrix3x2.Identity) {
        Center = center;
        StartAngle = startAngle;
        // The sweep bounds and the start angle are stored as given, with no ordering or range
        // check.
        SweepStart = sweepStart;
        SweepEnd = sweepEnd;
    }

    /// <summary>Creates a value.</summary>
    public ConicGradientBrush(Point center, float startAngle, IReadOnlyList<GradientStop> stops,
            SpreadMode spread, float sweepStart, float sweepEnd, Matrix3x2? transform = null)
        : base(stops, spread, transform ?? Matrix3x2.Identity) {
        Center = center;
        StartAngle = startAngle;
        SweepStart = sweepStart;
        SweepEnd = sweepEnd;
    }
}
