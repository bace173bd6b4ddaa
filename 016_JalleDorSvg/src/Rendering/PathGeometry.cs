using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using JalleDor.Graphics;

namespace JalleDor.Svg.Rendering;

/// <summary>Path-geometry measurements that don't belong on <see cref="VectorPath"/> itself.</summary>
internal static class PathGeometry
{
    /// <summary>
    /// The tight bounding box of the curve: the box over the control points over-covers
    /// heavily-curved paths, so curves add only their end points and their interior per-axis
    /// extrema. Close adds nothing; the running point is just the previous end point.
    /// </summary>
    public static Rect TightBounds(VectorPath path)
    {
        // An empty path returns here, before the min/max sentinels below could form an inverted
        // box.
        if (path.IsEmpty) return Rect.Empty;

        var pts = path.Points;
        // These are sentinels that the first added point overwrites. They survive only when no
        // point is added.
        float l = float.MaxValue, t = float.MaxValue, r = float.MinValue, b = float.MinValue;
        void Add(float x, float y)
        {
            if (x < l) l = x;
            if (x > r) r = x;
            if (y < t) t = y;
            if (y > b) b = y;
        }

        int i = 0;
        Point cur = new Point();
        // Each axis of a cubic has at most two interior roots, so four slots cover both axes.
        Span<float> roots = stackalloc float[4];
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case PathVerb.MoveTo:
                case PathVerb.LineTo:
                    // A MoveTo point counts too, so a lone move still extends the box.
                    cur = pts[i++];
                    Add(cur.X, cur.Y);
                    break;
                case PathVerb.QuadTo:
                {
                    var c = pts[i]; var e = pts[i + 1]; i += 2;
                    Add(e.X, e.Y);
                    // Per-axis interior extrema of B(t) = cur(1-t)² + 2c·t(1-t) + e·t².
                    QuadExtrema(cur.X, c.X, e.X, out float tx);
                    QuadExtrema(cur.Y, c.Y, e.Y, out float ty);
                    // A t outside (0, 1), including the -1 sentinel, means the axis is monotone.
                    // Both end points are already in the box.
                    if (tx > 0f && tx < 1f) { var p = EvalQuad(cur, c, e, tx); Add(p.X, p.Y); }
                    if (ty > 0f && ty < 1f) { var p = EvalQuad(cur, c, e, ty); Add(p.X, p.Y); }
                    cur = e;
                    break;
                }
                case PathVerb.CubicTo:
                {
                    var c1 = pts[i]; var c2 = pts[i + 1]; var e = pts[i + 2]; i += 3;
                    Add(e.X, e.Y);
                    // Per-axis interior extrema of B(t) = cur(1-t)³ + 3c1·t(1-t)² + 3c2·t²(1-t) + e·t³.
                    int n = CubicExtrema(cur.X, c1.X, c2.X, e.X, roots, 0);
                    n = CubicExtrema(cur.Y, c1.Y, c2.Y, e.Y, roots, n);
                    for (int j = 0; j < n; j++)
                    {
                        var p = EvalCubic(cur, c1, c2, e, roots[j]);
                        Add(p.X, p.Y);
                    }
                    cur = e;
                    break;
                }
            }
        }

        // This catches a path with only Close verbs, or with all coordinates NaN, because then the
        // sentinels are never touched.
        if (!(l <= r)) return Rect.Empty;
        return Rect.FromLTRB(l, t, r, b);
    }

    /// <summary>t of the extremum of a quadratic Bézier axis (non-monotone iff 0 &lt; t &lt; 1).</summary>
    private static void QuadExtrema(float p0, float p1, float p2, out float t)
    {
        // B'(t) = 2(1-t)(p1-p0) + 2t(p2-p1) = 0 → t = (p0 - p1) / (p0 - 2p1 + p2).
        float denom = p0 - 2f * p1 + p2;
        // A zero denom makes B' constant, so the axis is monotone. The -1 fails the caller's (0,
        // 1) test. Example: p0=0, p1=2, p2=0 gives t = -2 / -4 = 0.5.
        t = denom != 0f ? (p0 - p1) / denom : -1f;
    }

    /// <summary>Interior extrema of a cubic Bézier axis (roots of B'(t) = 0); returns the new count.</summary>
    private static int CubicExtrema(float p0, float p1, float p2, float p3, Span<float> roots, int n)
    {
        // B'(t)/3 = a t² + b t + c with:
        double a = -p0 + 3f * p1 - 3f * p2 + p3;
        // From B'(t)/3 = (p1-p0)(1-t)² + 2(p2-p1)t(1-t) + (p3-p2)t², collected by powers of t.
        double b = 2f * (p0 - 2f * p1 + p2);
        double c = p1 - p0;
        // When the t² term vanishes, B' is linear. The threshold is absolute, so it does not scale
        // with coordinate size.
        if (Math.Abs(a) < 1e-12)
        {
            // If b is near zero as well, B' is constant and the axis has no interior extremum.
            if (Math.Abs(b) > 1e-12) n = AddRoot(-c / b, roots, n);
            return n;
        }
        double disc = b * b - 4.0 * a * c;
        // A negative discriminant means B' has no real root, so the axis is monotone.
        if (disc < 0) return n;
        double s = Math.Sqrt(disc);
        // Both roots are offered unfiltered and AddRoot drops those outside (0, 1). A zero
        // discriminant adds the same t twice, which leaves the box unchanged.
        n = AddRoot((-b + s) / (2.0 * a), roots, n);
        n = AddRoot((-b - s) / (2.0 * a), roots, n);
        return n;
    }

    private static int AddRoot(double t, Span<float> roots, int n)
    {
        // The interval is open because the end points are added separately. The length check keeps
        // a shared span from overflowing.
        if (t > 0 && t < 1 && n < roots.Length) roots[n++] = (float)t;
        return n;
    }

    private static Point EvalQuad(Point p0, Point c, Point p1, float t)
    {
        float u = 1f - t;
        return new Point(
            u * u * p0.X + 2f * u * t * c.X + t * t * p1.X,
            u * u * p0.Y + 2f * u * t * c.Y + t * t * p1.Y);
    }

    private static Point EvalCubic(Point p0, Point c1, Point c2, Point p1, float t)
    {
        float u = 1f - t;
        float a = u * u * u, b = 3f * u * u * t, c = 3f * u * t * t, d = t * t * t;
        return new Point(
            a * p0.X + b * c1.X + c * c2.X + d * p1.X,
            a * p0.Y + b * c1.Y + c * c2.Y + d * p1.Y);
    }

    /// <summary>
    /// Rough flattened segment count of the path at device scale <paramref name="scale"/>,
    /// estimated per curve from its second differences (quads against 0.4, cubics against
    /// 0.05), at most 1000 per curve. Move, line and close verbs count 1.
    /// </summary>
    public static long FlattenCost(VectorPath path, double scale)
    {
        static double Len(double x, double y) => Math.Sqrt(x * x + y * y);
        // NaN or huge ratios cap at 1000 before the cast to long. A perfectly flat curve still
        // costs 1 segment.
        static long Segments(double r) =>
            r >= 1000 || double.IsNaN(r) ? 1000 : Math.Max(1L, (long)Math.Ceiling(r));

        var pts = path.Points;
        long cost = 0;
        // A curve before any MoveTo is measured from the origin.
        Point cur = default;
        int i = 0;
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case PathVerb.MoveTo:
                case PathVerb.LineTo:
                    cur = pts[i++];
                    cost++;
                    break;
                case PathVerb.QuadTo:
                {
                    var c = pts[i]; var e = pts[i + 1]; i += 2;
                    // The second difference is taken in double. Example: length 10 at scale 1
                    // gives ceil(sqrt(10 / 0.4)) = 5 segments.
                    double acc = Len(cur.X - 2 * (double)c.X + e.X, cur.Y - 2 * (double)c.Y + e.Y);
                    cost += Segments(Math.Sqrt(acc * scale / 0.4));
                    cur = e;
                    break;
                }
                case PathVerb.CubicTo:
                {
                    var c1 = pts[i]; var c2 = pts[i + 1]; var e = pts[i + 2]; i += 3;
                    double acc = Math.Max(
                        Len(cur.X - 2 * (double)c1.X + c2.X, cur.Y - 2 * (double)c1.Y + c2.Y),
                        Len(c1.X - 2 * (double)c2.X + e.X, c1.Y - 2 * (double)c2.Y + e.Y));
                    // The larger of the two second differences is used. Example: 10 at scale 1
                    // gives ceil(sqrt(0.75 * 10 / 0.05)) = ceil(12.25) = 13.
                    cost += Segments(Math.Sqrt(0.75 * acc * scale / 0.05));
                    cur = e;
                    break;
                }
                // Close, like a line, counts as 1.
                default:
                    cost++;
                    break;
            }
        }
        return cost;
    }

    /// <summary>
    /// Appends every verb of <paramref name="path"/> to <paramref name="builder"/> with its
    /// points mapped through <paramref name="m"/>; the builder's fill rule is left as is.
    /// </summary>
    public static void AppendTransformed(PathBuilder builder, VectorPath path, in Matrix3x2 m)
    {
        var pts = path.Points;
        int i = 0;
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case PathVerb.Move: builder.MoveTo(pts[i++].Transform(m)); break;
                case PathVerb.Line: builder.LineTo(pts[i++].Transform(m)); break;
                case PathVerb.Quad: builder.QuadTo(pts[i].Transform(m), pts[i + 1].Transform(m)); i += 2; break;
                case PathVerb.Cubic:
                    builder.CubicTo(pts[i].Transform(m), pts[i + 1].Transform(m), pts[i + 2].Transform(m));
                    i += 3;
                    break;
                case PathVerb.Close: builder.Close(); break;
            }
        }
    }

    /// <summary>
    /// Replaces every curve verb of <paramref name="path"/> with a single line to its end
    /// point (close stays close).
    /// </summary>
    public static VectorPath ToChords(VectorPath path)
    {
        // The fill rule is copied so the chord path fills with the same winding as the source.
        var b = new PathBuilder { FillRule = path.FillRule };
        var pts = path.Points;
        int i = 0;
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case PathVerb.Move: b.MoveTo(pts[i++]); break;
                case PathVerb.Line: b.LineTo(pts[i++]); break;
                // The end point is the verb's last point. The index still advances past the
                // skipped control points to stay aligned with the verbs.
                case PathVerb.Quad: b.LineTo(pts[i + 1]); i += 2; break;
                case PathVerb.Cubic: b.LineTo(pts[i + 2]); i += 3; break;
                case PathVerb.Close: b.Close(); break;
            }
        }
        return b.ToPath();
    }

    /// <summary>
    /// Upper bound on the path's arc length: the length of its control polygon plus the
    /// closing segments. A self-intersecting path can have a tiny bounding box while its
    /// arc length is huge. Size guards only — not an exact length.
    /// </summary>
    public static double LengthUpperBound(VectorPath path)
    {
        var pts = path.Points;
        double length = 0;
        // A path that doesn't start with MoveTo is measured from the origin.
        Point cur = default, start = default;
        int i = 0;
        foreach (var verb in path.Verbs)
        {
            // This is the points consumed per verb; it keeps i in step with the verb stream.
            int n = verb switch { PathVerb.MoveTo or PathVerb.LineTo => 1, PathVerb.QuadTo => 2, PathVerb.CubicTo => 3, _ => 0 };
            // A MoveTo adds no length and resets the point Close returns to.
            if (verb is PathVerb.MoveTo) cur = start = pts[i++];
            else if (verb is PathVerb.Close) { length += Dist(cur, start); cur = start; }
            else for (int k = 0; k < n; k++) { length += Dist(cur, pts[i]); cur = pts[i++]; }
        }
        return length;
    }

    /// <summary>
    /// Differences are taken in double.
    /// </summary>
    private static double Dist(Point a, Point b) { double dx = (double)a.X - b.X, dy = (double)a.Y - b.Y; return Math.Sqrt(dx * dx + dy * dy); }

    /// <summary>
    /// Computes the marker anchors of <paramref name="path"/>: a start marker, a mid marker at
    /// every joint between segments (two at a subpath break) and an end marker, each with the
    /// angle the marker orients to.
    /// </summary>
    public static List<MarkerVertex> ExtractMarkerVertices(VectorPath path)
    {
        var result = new List<MarkerVertex>();
        // An empty path yields an empty list, not a lone start and end pair.
        if (path.IsEmpty) return result;

        var verbs = path.Verbs;
        var pts = path.Points;

        // Pre-pass: build the segment list, one entry per geometric segment, plus start.
        var segments = new List<(Point From, Point To, Vector2 Incoming, Vector2 Outgoing, bool StartsNewSubpath)>();

        Point current = default, start = default;
        int i = 0;
        bool segmentStarts = true;   // next emitted segment starts a new subpath
        foreach (var verb in verbs)
        {
            switch (verb)
            {
                case PathVerb.MoveTo:
                {
                    var to = pts[i++];
                    current = start = to;
                    // A MoveTo emits no segment. Consecutive moves just replace the start, and
                    // only the last one carries a marker.
                    segmentStarts = true;
                    break;
                }
                case PathVerb.LineTo:
                {
                    var to = pts[i++];
                    var dir = Unit(to.X - current.X, to.Y - current.Y);
                    // A zero-length line keeps Zero directions but is still a segment, so it gets
                    // a joint marker.
                    segments.Add((current, to, dir, dir, segmentStarts));
                    current = to;
                    segmentStarts = false;
                    break;
                }
                case PathVerb.QuadTo:
                {
                    var c = pts[i]; var to = pts[i + 1]; i += 2;
                    var inc = Unit(c.X - current.X, c.Y - current.Y);
                    // A quad's start tangent points at its control point. When that control
                    // coincides with the start, the chord is used instead.
                    if (inc == Vector2.Zero) inc = Unit(to.X - current.X, to.Y - current.Y);  // degenerate control: chord
                    var outg = Unit(to.X - c.X, to.Y - c.Y);
                    if (outg == Vector2.Zero) outg = Unit(to.X - current.X, to.Y - current.Y);  // degenerate end: chord
                    segments.Add((current, to, inc, outg, segmentStarts));
                    current = to;
                    segmentStarts = false;
                    break;
                }
                case PathVerb.CubicTo:
                {
                    var c1 = pts[i]; var c2 = pts[i + 1]; var to = pts[i + 2]; i += 3;
                    var inc = Unit(c1.X - current.X, c1.Y - current.Y);
                    if (inc == Vector2.Zero) inc = Unit(c2.X - current.X, c2.Y - current.Y);   // first degenerate
                    if (inc == Vector2.Zero) inc = Unit(to.X - current.X, to.Y - current.Y);   // second degenerate
                    var outg = Unit(to.X - c2.X, to.Y - c2.Y);
                    if (outg == Vector2.Zero) outg = Unit(to.X - c1.X, to.Y - c1.Y);           // first degenerate
                    if (outg == Vector2.Zero) outg = Unit(to.X - current.X, to.Y - current.Y); // both degenerate
                    segments.Add((current, to, inc, outg, segmentStarts));
                    current = to;
                    segmentStarts = false;
                    break;
                }
                case PathVerb.Close:
                {
                    var closeDir = Unit(start.X - current.X, start.Y - current.Y);
                    // A Close that ends at its start adds no segment, so no extra mid marker
                    // appears there.
                    if (closeDir != Vector2.Zero) segments.Add((current, start, closeDir, closeDir, segmentStarts));
                    current = start;
                    // A segment drawn after Close without a MoveTo continues the same subpath.
                    segmentStarts = false;
                    break;
                }
            }
        }

        // A path of only MoveTos gets no markers at all.
        if (segments.Count == 0) return result;

        // Start marker orients to the incoming direction of the first segment, or of the
        // first later segment that has one when the leading segments are zero-length.
        var startAngleSource = segments[0].Incoming;
        if (startAngleSource == Vector2.Zero)
        {
            for (int s = 1; s < segments.Count; s++) if (segments[s].Incoming != Vector2.Zero) { startAngleSource = segments[s].Incoming; break; }
        }
        result.Add(new MarkerVertex(segments[0].From, AngleOf(startAngleSource), MarkerVertexKind.Start));

        // n segments have n - 1 joints, each yielding one or two mid markers. Example: three
        // segments with a break before the third give 1 start, 3 mid and 1 end, five markers in
        // all.
        for (int s = 0; s < segments.Count - 1; s++)
        {
            var incomingSeg = segments[s];
            var outgoingSeg = segments[s + 1];
            // Across a subpath break, each side keeps its own direction instead of a bisector.
            if (outgoingSeg.StartsNewSubpath)
            {
                result.Add(new MarkerVertex(incomingSeg.To, AngleOf(incomingSeg.Outgoing), MarkerVertexKind.Mid));
                result.Add(new MarkerVertex(outgoingSeg.From, AngleOf(outgoingSeg.Incoming), MarkerVertexKind.Mid));
            }
            else
            {
                // Example: incoming (1,0) and outgoing (0,1) sum to (1,1), whose angle is π/4.
                var bisector = Bisector(incomingSeg.Outgoing, outgoingSeg.Incoming);
                result.Add(new MarkerVertex(incomingSeg.To, AngleOf(bisector), MarkerVertexKind.Mid));
            }
        }

        // End marker orients to the outgoing direction of the last segment, falling back
        // walking backwards over trailing zero-length segments.
        var last = segments[^1];
        var endAngleSource = last.Outgoing;
        if (endAngleSource == Vector2.Zero)
        {
            for (int s = segments.Count - 2; s >= 0; s--) if (segments[s].Outgoing != Vector2.Zero) { endAngleSource = segments[s].Outgoing; break; }
        }
        result.Add(new MarkerVertex(last.To, AngleOf(endAngleSource), MarkerVertexKind.End));
        return result;
    }

    /// <summary>Normalized (dx, dy), or Zero when the squared length is not above 1e-12.</summary>
    private static Vector2 Unit(float dx, float dy)
    {
        float len2 = dx * dx + dy * dy;
        // The negated test also maps NaN lengths to Zero. A squared length of 1e-12 corresponds to
        // a length of 1e-6.
        if (!(len2 > 1e-12f)) return Vector2.Zero;
        float inv = 1f / MathF.Sqrt(len2);
        return new Vector2(dx * inv, dy * inv);
    }

    /// <summary>Normalized sum of two unit vectors; near-opposite vectors fall back to incoming's perpendicular.</summary>
    private static Vector2 Bisector(Vector2 incoming, Vector2 outgoing)
    {
        // A zero direction on one side lets the other side alone set the angle.
        if (incoming == Vector2.Zero) return outgoing;
        if (outgoing == Vector2.Zero) return incoming;
        var sum = incoming + outgoing;
        if (sum.LengthSquared() > 1e-8f) return Vector2.Normalize(sum);
        return new Vector2(-incoming.Y, incoming.X);  // no bisector between near-opposite incoming/outgoing — pick a
                                                       // stable orientation instead of relying on float garbage
    }

    /// <summary>
    /// A zero vector maps to angle 0, meaning +x. Otherwise the result lies in (-π, π].
    /// </summary>
    private static float AngleOf(Vector2 v) => v == Vector2.Zero ? 0f : MathF.Atan2(v.Y, v.X);

    /// <summary>Which marker an anchor is for.</summary>
    public enum MarkerVertexKind : byte
    {
        /// <summary>marker-start, at the path's very first point.</summary>
        Start,
        /// <summary>marker-mid, at a segment-to-segment joint.</summary>
        Mid,
        /// <summary>marker-end, at the path's very last point.</summary>
        End,
    }

    /// <summary>A marker anchor: where it sits and the angle (radians, atan2 of the direction) user space rotates to for the marker.</summary>
    public readonly struct MarkerVertex
    {
        public MarkerVertex(Point position, float angle, MarkerVertexKind kind)
        {
            Position = position;
            Angle = angle;
            Kind = kind;
        }

        public Point Position { get; }
        public float Angle { get; }
        public MarkerVertexKind Kind { get; }
    }
}
