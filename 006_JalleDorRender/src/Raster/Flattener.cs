using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Converts path curves into polylines with a bounded chord error.
/// Two front-ends share one flattening core: one writes transformed device points and
/// contours into a <see cref="PolyList"/>, the other emits <see cref="Polyline"/> objects
/// rented from a <see cref="PolylinePool"/>.
/// </summary>
internal static class Flattener
{
    /// <summary>Default chord tolerance in device pixels.</summary>
    public const float DefaultTolerance = 0.05f;

    /// <summary>
    /// Caps the segments of any single curve, whatever the tolerance, before the per-path budget
    /// applies.
    /// </summary>
    private const int MaxSegmentsPerCurve = 1000;

    /// <summary>Maximum number of intermediate curve points per path; beyond it curves are emitted as straight segments.</summary>
    public const int MaxSubdivisionPoints = 1 << 20;

    /// <summary>
    /// Flattens a path into a polyline list, transforming every point. Contours are emitted
    /// unclosed; renderers apply the closing edge. When <paramref name="cull"/> is given,
    /// curves it excludes are emitted as a single line to their end point.
    /// </summary>
    public static void FlattenToPolygons(VectorPath path, in Matrix3x2 transform, float tolerance, PolyList output, CullRect? cull = null)
    {
        // Points are consumed in verb order: Move and Line take one, Quad two, Cubic three; pi is
        // the next unread point.
        var points = path.Points;      // source-space; transformed one at a time
        int pi = 0;
        int budget = MaxSubdivisionPoints;
        var sink = new PolySink(output);

        // A curve starts at the previous end point, so a Quad or Cubic before any Move starts at
        // device (0, 0).
        Vector2 last = default;        // previous device point (segment from pen), for the cull hull
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case PathVerb.Move:
                    output.BeginContour();
                    last = T(points[pi++], in transform);
                    output.Add(last);
                    break;
                case PathVerb.Line:
                    last = T(points[pi++], in transform);
                    output.Add(last);
                    break;
                case PathVerb.Quad:
                    {
                        var c = T(points[pi], in transform);
                        var p1 = T(points[pi + 1], in transform);
                        pi += 2;
                        // An excluded curve still updates last below, so the next segment starts
                        // at the curve's true end point.
                        if (cull is { } r && r.Excludes(last, c, c, p1))
                        {
                            output.Add(p1);
                        }
                        else
                        {
                            Quad(last, c, p1, tolerance, ref budget, sink);
                        }
                        last = p1;
                        break;
                    }
                case PathVerb.Cubic:
                    {
                        var c1 = T(points[pi], in transform);
                        var c2 = T(points[pi + 1], in transform);
                        var p1 = T(points[pi + 2], in transform);
                        pi += 3;
                        if (cull is { } r && r.Excludes(last, c1, c2, p1))
                        {
                            output.Add(p1);
                        }
                        else
                        {
                            Cubic(last, c1, c2, p1, tolerance, ref budget, sink);
                        }
                        last = p1;
                        break;
                    }
                // Close adds nothing here; the renderer supplies the closing edge.
                default: // Close, or an unknown verb
                    break;
            }
        }
    }

    /// <summary>
    /// Flattens a path into polylines in path space. A contour is marked closed by a
    /// <see cref="PathVerb.Close"/> verb.
    /// </summary>
    public static List<Polyline> FlattenToPolylines(VectorPath path, float tolerance, CullRect? cull = null)
    {
        // A fresh pool per call, so later calls do not reuse the returned polylines.
        var pool = new PolylinePool();
        FlattenToPolylines(path, tolerance, cull, pool);

        var result = new List<Polyline>(pool.Count);
        for (int i = 0; i < pool.Count; i++)
        {
            result.Add(pool[i]);
        }
        return result;
    }

    /// <summary>
    /// Flattens a path into polylines rented from <paramref name="output"/>, which is cleared
    /// first so its point buffers are reused across calls.
    /// </summary>
    public static void FlattenToPolylines(VectorPath path, float tolerance, CullRect? cull, PolylinePool output)
    {
        output.Clear();
        Polyline? current = null;
        Vector2 start = default;
        Vector2 last = default;
        int budget = MaxSubdivisionPoints;

        var points = path.Points;
        int pi = 0;
        foreach (var verb in path.Verbs)
        {
            switch (verb)
            {
                case PathVerb.Move:
                    // A Move drops the open polyline and starts one holding only the start point,
                    // so two Moves in a row leave a one-point polyline.
                    last = start = (Vector2)points[pi++];
                    current = null;
                    EnsureStarted();
                    break;
                case PathVerb.Line:
                    last = (Vector2)points[pi++];
                    EnsureStarted().Points.Add(last);
                    break;
                case PathVerb.Quad:
                    {
                        var c = (Vector2)points[pi];
                        var p1 = (Vector2)points[pi + 1];
                        pi += 2;
                        // An open polyline beginning at the contour start exists before curve
                        // points are appended.
                        var pts = EnsureStarted().Points;
                        if (cull is { } rect && rect.Excludes(last, c, c, p1))
                        {
                            pts.Add(p1);
                        }
                        else
                        {
                            Quad(last, c, p1, tolerance, ref budget, new ListSink(pts));
                        }
                        last = p1;
                        break;
                    }
                case PathVerb.Cubic:
                    {
                        var c1 = (Vector2)points[pi];
                        var c2 = (Vector2)points[pi + 1];
                        var p1 = (Vector2)points[pi + 2];
                        pi += 3;
                        var pts = EnsureStarted().Points;
                        if (cull is { } rect && rect.Excludes(last, c1, c2, p1))
                        {
                            pts.Add(p1);
                        }
                        else
                        {
                            Cubic(last, c1, c2, p1, tolerance, ref budget, new ListSink(pts));
                        }
                        last = p1;
                        break;
                    }
                case PathVerb.Close:
                    if (current is not null)
                    {
                        current.Closed = true;
                    }
                    current = null;
                    // After Close the pen returns to the contour start; a Line without a Move then
                    // opens a new polyline beginning there.
                    last = start;
                    break;
            }
        }

        Polyline EnsureStarted()
        {
            if (current is null)
            {
                current = output.Rent();
                current.Points.Add(start);
            }
            return current;
        }
    }

    private static Vector2 T(Point p, in Matrix3x2 m) => Vector2.Transform(new Vector2(p.X, p.Y), m);

    /// <summary>
    /// Clamps n to MaxSegmentsPerCurve, then lets the curve use only as many interior points (n -
    /// 1) as the budget has left. Example: budget 3 and n 10 give n 4 and budget 0; from then on
    /// every curve gets n 1, a straight segment to its end.
    /// </summary>
    private static int Limit(int n, ref int budget)
    {
        n = Math.Min(n, MaxSegmentsPerCurve);
        if (n - 1 > budget)
        {
            n = budget + 1;
        }
        budget -= n - 1;
        return n;
    }

    private static void Quad<TSink>(Vector2 p0, Vector2 c, Vector2 p1, float tol, ref int budget, TSink add)
        where TSink : struct, IPointSink
    {
        // The segment count grows with the square root of the second difference over the
        // tolerance. Example: |p0 - 2c + p1| = 12.8 and tol 0.05 give sqrt(12.8 / 0.4) = 5.66, so
        // 6 segments. A straight quad gives 1 segment, only p1.
        float curvature = (p0 - 2 * c + p1).Length();
        int n = Limit(Math.Max(1, (int)MathF.Ceiling(MathF.Sqrt(curvature / (8 * tol)))), ref budget);
        // Emits n - 1 evenly spaced interior points; the end point is written exactly after the
        // loop rather than evaluated at t = 1.
        for (int i = 1; i < n; i++)
        {
            float t = (float)i / n;
            float mt = 1 - t;
            add.Add(mt * mt * p0 + 2 * mt * t * c + t * t * p1);
        }
        add.Add(p1);
    }

    private static void Cubic<TSink>(Vector2 p0, Vector2 c1, Vector2 c2, Vector2 p1, float tol, ref int budget, TSink add)
        where TSink : struct, IPointSink
    {
        // Uses the larger of the two second differences. Example: max 3 and tol 0.05 give
        // sqrt(0.75 * 3 / 0.05) = sqrt(45) = 6.7, so 7 segments.
        float curvature = Math.Max((p0 - 2 * c1 + c2).Length(), (c1 - 2 * c2 + p1).Length());
        int n = Limit(Math.Max(1, (int)MathF.Ceiling(MathF.Sqrt(0.75f * curvature / tol))), ref budget);
        for (int i = 1; i < n; i++)
        {
            float t = (float)i / n;
            float mt = 1 - t;
            add.Add(mt * mt * mt * p0 + 3 * mt * mt * t * c1 + 3 * mt * t * t * c2 + t * t * t * p1);
        }
        add.Add(p1);
    }

    // Flattening core abstraction. Both sinks are value types, so the generic core is
    // specialized per sink without allocating a delegate per point.
    private interface IPointSink
    {
        void Add(Vector2 p);
    }

    private readonly struct PolySink(PolyList list) : IPointSink
    {
        private readonly PolyList _list = list;

        public void Add(Vector2 p) => _list.Add(p);
    }

    private readonly struct ListSink(List<Vector2> list) : IPointSink
    {
        private readonly List<Vector2> _list = list;

        public void Add(Vector2 p) => _list.Add(p);
    }
}
