/*
 * Turns flattened polylines into filled outline contours for a stroke. It can split them into dash
 * pieces first, then offsets each polyline by half the stroke width into a PolyList. Stroke is the
 * entry point: it calls Dash, then StrokeOpen or StrokeClosed for each polyline. Those build the
 * outline from Join at each vertex and Cap at open ends, and Arc flattens every round part. One
 * arc-point budget is passed by ref through all these calls to cap the extra arc points per Stroke
 * call, and Dash enforces its own piece limit. Dashing keeps advancing the pattern through
 * stretches an optional cull rectangle hides, so the dash phase stays continuous.
 */
using JalleDor.Graphics;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Deterministic stroke → filled-outline generation (no external stroke library — RULE-GFX-005,
/// RULE-GEN-007). Polylines must already be straight-flattened with the tolerance stated by the caller
/// (RULE-GFX-012); this file then only produces straight segments, circular arcs and filled rectangles,
/// so the total flattening error of a stroked outline stays within the tolerance distance.
/// </summary>
internal static class Stroker
{
    /// <summary>
    /// Upper bound on dash polylines held in Dash's result, counted across all input lines of one
    /// call; reaching it makes Dash return null.
    /// </summary>
    public const int MaxDashPieces = 262_144;
    /// <summary>
    /// Starting arc budget for one Stroke call. Arc charges only points beyond each arc's minimum
    /// against it, so once it runs out, round joins and caps lose their interior points and round
    /// dots drop to three segments.
    /// </summary>
    public const int MaxArcPoints = 1_048_576;

    /// <summary>Strokes the (already flattened) lines, dashing first when a pattern is given. Returns false
    /// when the operation has to be dropped (dash-piece budget) — RULE-GFX-010/-012.</summary>
    public static bool Stroke(IReadOnlyList<Polyline> lines, Stroke stroke, float tolerance, PolyList output,
        CullRect? cull = null, List<Vector2>? pointsScratch = null)
    {
        bool ok = true;
        IReadOnlyList<Polyline> src = lines;
        if (stroke.Dashes is { } pattern && Dash(lines, pattern, stroke.DashOffset, cull) is { } dashed)
            src = dashed;
        else if (stroke.Dashes is not null)
            ok = false; // dash budget exhausted → drop the whole stroke

        float hw = stroke.Width * 0.5f;
        int arcBudget = MaxArcPoints;
        // The scratch list is cleared for each line, so a caller-supplied list only saves
        // allocations and may hold anything beforehand.
        var p = pointsScratch ?? [];
        for (int li = 0; li < src.Count; li++)
        {
            var line = src[li];
            p.Clear();
            foreach (var pt in line.Points)
            {
                // Consecutive points closer than 1e-6 (squared 1e-12) are dropped, so every kept
                // segment has a usable direction for Normalize.
                if (p.Count == 0 || Vector2.DistanceSquared(p[^1], pt) > 1e-12f)
                    p.Add(pt);
            }
            bool closed = line.Closed;
            // A closed line whose last point repeats the first would otherwise yield a zero-length
            // closing segment.
            if (closed && p.Count > 1 && Vector2.DistanceSquared(p[0], p[^1]) <= 1e-12f)
                p.RemoveAt(p.Count - 1);
            if (p.Count == 0)
                continue;
            if (p.Count == 1)
            {
                // A lone point of an open line becomes a dot shaped by the cap style; on a closed
                // line it draws nothing.
                if (!closed) Dot(p[0], hw, stroke.Cap, tolerance, output, ref arcBudget);
                continue;
            }
            if (closed && p.Count == 2)
                closed = false; // zero-length closure: stroke as a line segment
            if (closed)
                StrokeClosed(p, hw, stroke, tolerance, output, ref arcBudget);
            else
                StrokeOpen(p, hw, stroke, tolerance, output, ref arcBudget);
        }
        return ok;
    }

    /// <summary>
    /// Rotates a direction by +90°: (1,0) becomes (0,1). Callers scale it by the half width to get
    /// the offset on the +normal side.
    /// </summary>
    private static Vector2 Normal(Vector2 d) => new(-d.Y, d.X);

    /// <summary>
    /// Builds one contour. It runs forward along the +normal side of each segment and around the
    /// end cap, then back along the reversed segments, whose +normal is the opposite side, and
    /// around the start cap. The start cap's last point equals the first point emitted, so the
    /// contour ends where it began. Requires at least two points.
    /// </summary>
    private static void StrokeOpen(List<Vector2> p, float hw, Stroke s, float tol, PolyList o, ref int budget)
    {
        int n = p.Count;
        // Rent may return a larger array; only the first n - 1 entries are written and read.
        var dirs = ArrayPool<Vector2>.Shared.Rent(n - 1);
        try
        {
            for (int i = 0; i < n - 1; i++)
                dirs[i] = Vector2.Normalize(p[i + 1] - p[i]);
            o.BeginContour();
            o.Add(p[0] + Normal(dirs[0]) * hw);
            for (int i = 1; i < n - 1; i++)
                Join(o, p[i], dirs[i - 1], dirs[i], hw, s, tol, ref budget);
            Cap(o, p[n - 1], dirs[n - 2], hw, s.Cap, tol, ref budget);
            for (int i = n - 2; i >= 1; i--)
                Join(o, p[i], -dirs[i], -dirs[i - 1], hw, s, tol, ref budget);
            Cap(o, p[0], -dirs[0], hw, s.Cap, tol, ref budget);
        }
        finally
        {
            ArrayPool<Vector2>.Shared.Return(dirs);
        }
    }

    /// <summary>
    /// Emits two contours: the +normal offset walked forward, then the other side walked backward
    /// through negated directions. Vertex i joins segment i-1 (wrapping to n-1 at i = 0) to segment
    /// i, and segment n-1 runs back to p[0].
    /// </summary>
    private static void StrokeClosed(List<Vector2> p, float hw, Stroke s, float tol, PolyList o, ref int budget)
    {
        int n = p.Count;
        var dirs = ArrayPool<Vector2>.Shared.Rent(n);
        try
        {
            for (int i = 0; i < n; i++)
                dirs[i] = Vector2.Normalize(p[(i + 1) % n] - p[i]);
            o.BeginContour();
            for (int i = 0; i < n; i++)
                Join(o, p[i], dirs[(i + n - 1) % n], dirs[i], hw, s, tol, ref budget);
            o.BeginContour();
            for (int i = n - 1; i >= 0; i--)
                Join(o, p[i], -dirs[i], -dirs[(i + n - 1) % n], hw, s, tol, ref budget);
        }
        finally
        {
            ArrayPool<Vector2>.Shared.Return(dirs);
        }
    }

    /// <summary>
    /// Emits the offset points around vertex p, from p + nIn to p + nOut, with whatever the join
    /// style adds in between. The sign of the cross product of the unit directions tells which side
    /// is the outside of the turn.
    /// </summary>
    private static void Join(PolyList o, Vector2 p, Vector2 dIn, Vector2 dOut, float hw, Stroke s, float tol,
        ref int budget)
    {
        var nIn = Normal(dIn) * hw;
        var nOut = Normal(dOut) * hw;
        float cross = dIn.X * dOut.Y - dIn.Y * dOut.X;
        float cos = Vector2.Dot(dIn, dOut);
        // Nearly collinear and pointing the same way: nIn and nOut coincide, so one point
        // suffices. A near-reversal (cos <= 0) is not caught here.
        if (MathF.Abs(cross) < 1e-6f && cos > 0f)
        {
            o.Add(p + nIn);
            return;
        }
        // With cross > 0 the turn bends toward +normal, so that side is inside and every join
        // style gets the same three points.
        if (cross > 0f)
        {
            // inner side: pass through the vertex itself
            o.Add(p + nIn);
            o.Add(p);
            o.Add(p + nOut);
            return;
        }
        // cross < 0: the outer corner lies on the +nIn side
        o.Add(p + nIn);
        switch (s.Join)
        {
            case StrokeJoin.Miter:
            {
                // cos is taken between the segment directions; 1 + cos gives the sine of half the corner's inner angle.
                float sinHalf = MathF.Sqrt(MathF.Max(0f, (1f + cos) * 0.5f));
                // When the segments nearly double back, sinHalf is near zero and the miter would
                // be unbounded, so the join stays a bevel.
                if (sinHalf > 1e-6f)
                {
                    // Ratio of miter-tip distance to half width. Example: dIn=(1,0), dOut=(0,-1)
                    // gives cos=0, sinHalf≈0.707 and miter≈1.414. With nIn=(0,hw) and nOut=(hw,0),
                    // the tip lands at p+(hw,hw), the square corner. Above MiterLimit the join
                    // falls back to a bevel.
                    float miter = 1f / sinHalf;
                    if (miter <= s.MiterLimit)
                    {
                        var bis = nIn + nOut;
                        if (bis.LengthSquared() > 1e-12f)
                            o.Add(p + Vector2.Normalize(bis) * hw * miter);
                    }
                }
                break;
            }
            case StrokeJoin.Round:
            {
                // The arc starts at the angle of nIn and turns toward nOut. For the 90° example
                // above, a0=π/2 and sweep=-π/2, running clockwise through the outer corner.
                float a0 = MathF.Atan2(nIn.Y, nIn.X);
                float sweep;
                // For a reversal the wrapped difference would come out as +π, because the loop
                // below maps -π to +π. The half turn is therefore set to -π directly, keeping it
                // on the outer side.
                if (MathF.Abs(cross) < 1e-6f)
                    sweep = -MathF.PI;
                else
                {
                    sweep = MathF.Atan2(nOut.Y, nOut.X) - a0;
                    while (sweep > MathF.PI) sweep -= 2 * MathF.PI;
                    while (sweep <= -MathF.PI) sweep += 2 * MathF.PI;
                }
                // Arc adds only interior points here; the endpoints p + nIn and p + nOut come from
                // the surrounding Add calls.
                Arc(o, p, hw, a0, sweep, tol, false, ref budget);
                break;
            }
            default: // Bevel
                break;
        }
        o.Add(p + nOut);
    }

    /// <summary>
    /// Emits p + nn, the cap shape, then p - nn, so the outline crosses from one side of the stroke
    /// to the other at p. Round sweeps -π from nn through p + d*hw; for d=(1,0) it starts at angle
    /// π/2 and passes angle 0, the point ahead of p. Square pushes both corners hw forward along d,
    /// and Butt adds nothing in between.
    /// </summary>
    private static void Cap(PolyList o, Vector2 p, Vector2 d, float hw, StrokeCap cap, float tol, ref int budget)
    {
        var nn = Normal(d) * hw;
        o.Add(p + nn);
        switch (cap)
        {
            case StrokeCap.Round:
                Arc(o, p, hw, MathF.Atan2(nn.Y, nn.X), -MathF.PI, tol, false, ref budget);
                break;
            case StrokeCap.Square:
                o.Add(p + nn + d * hw);
                o.Add(p - nn + d * hw);
                break;
        }
        o.Add(p - nn);
    }

    /// <summary>
    /// An isolated point has no direction, so the square is axis-aligned with side 2*hw and the
    /// round dot is a full circle; each starts its own contour.
    /// </summary>
    private static void Dot(Vector2 p, float hw, StrokeCap cap, float tol, PolyList o, ref int budget)
    {
        switch (cap)
        {
            case StrokeCap.Round:
                o.BeginContour();
                // includeEnds emits both angle 0 and 2π, so the first point is repeated at the
                // end.
                Arc(o, p, hw, 0f, 2f * MathF.PI, tol, true, ref budget);
                break;
            case StrokeCap.Square:
                o.BeginContour();
                o.Add(p + new Vector2(-hw, -hw));
                o.Add(p + new Vector2(hw, -hw));
                o.Add(p + new Vector2(hw, hw));
                o.Add(p + new Vector2(-hw, hw));
                break;
            // Butt: nothing — zero extent.
        }
    }

    private static void Arc(PolyList o, Vector2 c, float r, float start, float sweep, float tol, bool includeEnds,
        ref int budget)
    {
        // Largest angular step whose chord strays at most tol from the circle, found by setting
        // the sagitta r(1 - cos(step/2)) equal to tol. Example: r=10, tol=0.25 gives
        // acos(0.975)≈0.224, so maxStep≈0.448 rad. The clamp keeps acos defined when tol exceeds
        // 2r, and r is floored so the division never hits zero.
        float maxStep = 2f * MathF.Acos(Math.Max(-1f, Math.Min(1f, 1f - tol / Math.Max(r, 1e-6f))));
        // A 90° sweep in the example needs ceil(1.571/0.448)=4 segments. The 1e-3 floor stops a
        // tiny step from inflating the count before the 512 cap applies.
        int n = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(sweep) / Math.Max(maxStep, 1e-3f)));
        n = Math.Min(n, 512);
        int wantedMin = includeEnds ? 3 : 1;
        // Only segments beyond wantedMin cost budget. When too few remain, n shrinks to wantedMin
        // plus what is left, and the budget never goes below zero.
        if (n > wantedMin && n - wantedMin > budget)
            n = Math.Max(wantedMin, budget + wantedMin);
        budget = Math.Max(0, budget - (n - wantedMin));
        bool skipFirst = !includeEnds;
        // Without ends the loop runs i = 1 … n-1, giving n-1 interior points (3 in the example,
        // none when n is 1); with ends it emits n+1 points.
        int last = includeEnds ? n : n - 1;
        for (int i = skipFirst ? 1 : 0; i <= last; i++)
        {
            float a = start + sweep * i / n;
            o.Add(c + new Vector2(MathF.Cos(a), MathF.Sin(a)) * r);
        }
    }

    // --- dashing ---------------------------------------------------------------

    /// <summary>Walks each polyline by arc length and emits the "on" pieces. Returns null when the piece
    /// budget (<see cref="MaxDashPieces"/>) is exceeded — RULE-GFX-010.</summary>
    internal static List<Polyline>? Dash(IReadOnlyList<Polyline> lines, IReadOnlyList<float> pattern, float offset,
        CullRect? cull = null)
    {
        float total = 0f;
        foreach (var d in pattern) total += d;
        var result = new List<Polyline>();
        int np = pattern.Count;
        for (int li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            var pts = new List<Vector2>(line.Points);
            // For a closed line the first point is appended so the walk also covers the closing
            // segment.
            if (line.Closed && pts.Count > 1) pts.Add(pts[0]);
            if (pts.Count == 0) continue;

            // Finds where the offset falls in the pattern: rest is wrapped into [0, total), then
            // whole entries are skipped; even indices are dashes, odd ones gaps. Example: pattern
            // [4, 2] with offset 5 skips the 4-long dash to idx 1 with rest 1, so the walk starts
            // in a gap with remaining 1.
            float rest = offset % total;
            if (rest < 0f) rest += total;
            int idx = 0;
            while (rest >= pattern[idx])
            {
                rest -= pattern[idx];
                idx = (idx + 1) % np;
            }
            float remaining = pattern[idx] - rest;
            bool on = idx % 2 == 0;

            // Remembered so a dash that runs across the closing point can be merged with the
            // line's first piece afterwards.
            int firstPieceIdx = result.Count;
            bool firstOn = on;
            bool anyPiece = false;
            Polyline? cur = null;
            if (on)
            {
                if (cull is { } onCull && !Inside(pts[0], onCull))
                {
                    // start point outside the viewport → no piece starts here
                }
                else
                {
                    if (result.Count >= MaxDashPieces) return null;
                    cur = new Polyline();
                    cur.Points.Add(pts[0]);
                    result.Add(cur);
                    anyPiece = true;
                }
            }

            // Each segment is measured in arc length from a. Only the visible range [w0, w1] emits
            // points, while the hidden stretches before w0 and after w1 still advance the pattern.
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                double segLen = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Y - a.Y) * (double)(b.Y - a.Y));
                double w0 = 0, w1 = segLen;
                if (cull is { } cc && !ClipSegment(a, b, cc, out w0, out w1))
                {
                    cur = null; // invisible → new piece starts beyond the clip
                    Advance(pattern, total, ref idx, ref remaining, ref on, segLen);
                    continue;
                }
                // Entering the rectangle mid-segment ends any open piece, and the pattern first
                // moves on by the hidden length.
                if (w0 > 0)
                {
                    cur = null;
                    Advance(pattern, total, ref idx, ref remaining, ref on, w0);
                }
                if (on && cur is null)
                {
                    if (result.Count >= MaxDashPieces) return null;
                    cur = new Polyline();
                    // The new piece begins where the visible part starts, or at a for a
                    // zero-length segment.
                    cur.Points.Add(segLen > 0 ? Lerp(a, b, w0 / segLen) : a);
                    result.Add(cur);
                }

                double s = w0;
                // Each pattern boundary inside the visible range adds a point: on→off ends the
                // current piece and off→on starts a new one. Example: pattern [4,2] in a gap with
                // remaining 1 and visible length 3 starts a dash at s=1 that reaches the segment
                // end, leaving remaining 2.
                while (w1 - s > remaining)
                {
                    // The piece limit is checked at every boundary, including ones that only end a
                    // dash.
                    if (result.Count >= MaxDashPieces) return null;
                    s += remaining;
                    var mid = Lerp(a, b, s / segLen);
                    if (on)
                        cur!.Points.Add(mid);
                    else
                    {
                        cur = new Polyline();
                        cur.Points.Add(mid);
                        result.Add(cur);
                    }
                    on = !on;
                    idx = (idx + 1) % np;
                    remaining = pattern[idx];
                }
                // The leftover visible length is charged to the current entry; the loop exits only
                // when at most remaining was left, so this stays at or above zero.
                remaining -= (float)(w1 - s);
                // Leaving the rectangle before b ends the piece at the exit point.
                if (w1 < segLen)
                {
                    if (on) cur!.Points.Add(Lerp(a, b, w1 / segLen));
                    cur = null;
                    Advance(pattern, total, ref idx, ref remaining, ref on, segLen - w1);
                }
                else if (on)
                    cur!.Points.Add(b);
            }

            // --- dash phase: a wrap-around "on" run across the closure → merge with the first piece.
            if (line.Closed && on && firstOn && anyPiece && cur is not null
                && result.Count - firstPieceIdx >= 2 && result[firstPieceIdx] is { } first && !ReferenceEquals(cur, first))
            {
                // The last piece already ends at the closing point, which equals the first piece's
                // start, so that point is skipped when appending; the merged piece then replaces
                // the first one.
                cur.Points.AddRange(first.Points.GetRange(1, first.Points.Count - 1));
                result.RemoveAt(firstPieceIdx);
            }
        }
        return result;
    }

    /// <summary>
    /// Moves the pattern phase forward by distance without emitting points. After leaving the
    /// current entry, whole pattern cycles are removed with a modulo and the guard bounds the
    /// remaining steps. What is left is subtracted from the new entry's length, floored at zero.
    /// </summary>
    private static void Advance(IReadOnlyList<float> pattern, float total, ref int idx, ref float remaining,
        ref bool on, double distance)
    {
        // Written as !(distance > 0) so a NaN distance also returns here.
        if (!(distance > 0)) return;
        if (distance < remaining)
        {
            remaining = (float)(remaining - distance);
            return;
        }
        distance -= remaining;
        Step(pattern, ref idx, ref remaining, ref on);
        if (distance >= total) distance %= total;
        if (double.IsNaN(distance)) distance = 0;
        for (int guard = 0; distance >= remaining && guard < 2 * pattern.Count + 2; guard++)
        {
            distance -= remaining;
            Step(pattern, ref idx, ref remaining, ref on);
        }
        remaining = (float)Math.Max(0, remaining - distance);
    }

    /// <summary>
    /// Moves to the next entry cyclically and flips on/off.
    /// </summary>
    private static void Step(IReadOnlyList<float> pattern, ref int idx, ref float remaining, ref bool on)
    {
        on = !on;
        idx = (idx + 1) % pattern.Count;
        remaining = pattern[idx];
    }

    /// <summary>
    /// Interpolates in double and rounds each coordinate to float once.
    /// </summary>
    private static Vector2 Lerp(Vector2 a, Vector2 b, double t) => new(
        (float)(a.X + (b.X - a.X) * t),
        (float)(a.Y + (b.Y - a.Y) * t));

    private static bool Inside(Vector2 p, in CullRect c) => c.Contains(p);

    /// <summary>Liang-Barsky clip of the segment against the (inclusive) rectangle; outputs are the
    /// visible sub-range in arc-length units (0…|AB|).</summary>
    private static bool ClipSegment(Vector2 a, Vector2 b, in CullRect c, out double s0, out double s1)
    {
        double len = Math.Sqrt((double)(b.X - a.X) * (b.X - a.X) + (double)(b.Y - a.Y) * (double)(b.Y - a.Y));
        float t0 = 0f, t1 = 1f;
        var d = b - a;
        // Each call tests one edge: p is the segment's motion across that edge (negative means
        // moving inward) and q is how far a lies inside it. The first failure rejects the segment.
        if (!Clip(-d.X, a.X - c.Left, ref t0, ref t1)
            || !Clip(d.X, c.Right - a.X, ref t0, ref t1)
            || !Clip(-d.Y, a.Y - c.Top, ref t0, ref t1)
            || !Clip(d.Y, c.Bottom - a.Y, ref t0, ref t1))
        {
            s0 = s1 = 0;
            return false;
        }
        // t0 and t1 are fractions of AB, so multiplying by the length turns them into arc length.
        // Example: a=(-5,0), b=(5,0), Left=0, Right=10 gives t0=0.5 and t1=1, so s0=5 and s1=10.
        s0 = t0 * len;
        s1 = t1 * len;
        return true;
    }

    /// <summary>
    /// Narrows [t0, t1] by one edge. r = q/p is where the line crosses that edge; an entering
    /// crossing (p &lt; 0) raises t0, a leaving one (p &gt; 0) lowers t1, and an empty range
    /// returns false.
    /// </summary>
    private static bool Clip(float p, float q, ref float t0, ref float t1)
    {
        if (p == 0f) return q >= 0f; // parallel → inside the slab iff q >= 0
        float r = q / p;
        if (p < 0f)
        {
            if (r > t1) return false;
            if (r > t0) t0 = r;
        }
        else
        {
            if (r < t0) return false;
            if (r < t1) t1 = r;
        }
        return true;
    }
}
