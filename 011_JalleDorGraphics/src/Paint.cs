using System.Runtime.CompilerServices;

namespace JalleDor.Graphics;

// ─────────────────────────────────────────────────────────────────────────────
//  Shared paint value used for both fill and stroke, plus the stroke/layer
//  descriptors and the cross-platform vector path type. A paint holds either
//  a solid Color or a Brush.
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>
/// The paint used for fills and strokes: a solid <see cref="Color"/> or an
/// arbitrary <see cref="Brush"/>, together with a blend mode and an
/// anti-aliasing flag. <c>default(Paint)</c> means clear/none.
/// </summary>
/// <remarks>
/// The <c>brush</c> field is only written for brush paints; the solid case
/// leaves it null.
/// </remarks>
[Union]
public readonly struct Paint : IUnion
{
    /// <summary>
    /// TagEmpty is 0 so that default(Paint) reads as empty without running a constructor.
    /// </summary>
    private const byte TagEmpty = 0;
    private const byte TagColor = 1;
    private const byte TagBrush = 2;

    private readonly Brush? _brush;
    private readonly Color _color;
    private readonly BlendMode _blendMode;
    private readonly byte _tag;
    private readonly bool _antiAlias;

    /// <summary>A solid-color paint.</summary>
    public Paint(Color color)
    {
        _brush = null;
        _color = color;
        _blendMode = BlendMode.SrcOver;
        _tag = TagColor;
        _antiAlias = true;
    }

    /// <summary>A brush paint; a solid brush's color is also kept.</summary>
    public Paint(Brush brush)
    {
        _brush = brush ?? throw new ArgumentNullException(nameof(brush));
        // Caching a solid brush's color here does not make TryGetValue(out Color) succeed; that
        // still requires TagColor.
        _color = (brush is SolidColorBrush s) ? s.Color : default;
        _blendMode = BlendMode.SrcOver;
        _tag = TagBrush;
        _antiAlias = true;
    }

    /// <summary>Brush paint with explicit blend mode and edge AA.</summary>
    public Paint(Brush brush, BlendMode blendMode = BlendMode.SrcOver, bool antiAlias = true)
    {
        _brush = brush ?? throw new ArgumentNullException(nameof(brush));
        _color = (brush is SolidColorBrush s) ? s.Color : default;
        _blendMode = blendMode;
        _tag = TagBrush;
        _antiAlias = antiAlias;
    }

    /// <summary>Color paint with explicit blend mode and edge AA.</summary>
    public Paint(Color color, BlendMode blendMode = BlendMode.SrcOver, bool antiAlias = true)
    {
        _brush = null;
        _color = color;
        _blendMode = blendMode;
        _tag = TagColor;
        _antiAlias = antiAlias;
    }

    /// <summary><c>true</c> when this paint carries a color or brush.</summary>
    public bool HasValue => _tag != TagEmpty;

    /// <summary>The boxed color, the brush, or null for an empty paint.</summary>
    public object? Value => _tag switch
    {
        TagColor => _color,
        TagBrush => _brush,
        _ => default
    };

    /// <summary>Color accessor; succeeds only for color paints.</summary>
    public bool TryGetValue(out Color color)
    {
        if (_tag == TagColor) { color = _color; return true; }
        color = default;
        return false;
    }

    /// <summary>Brush accessor; succeeds only for brush paints.</summary>
    public bool TryGetValue(out Brush? brush)
    {
        if (_tag == TagBrush) { brush = _brush; return true; }
        brush = null;
        return false;
    }

    /// <summary>
    /// Gets the solid color of a color paint or of a paint holding a
    /// <see cref="SolidColorBrush"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool TryGetSolidColor(out Color color)
    {
        if (_tag == TagColor) { color = _color; return true; }
        // Reads the color from the brush itself rather than from _color; an empty paint has no
        // brush and falls through to false.
        if (_brush is SolidColorBrush s) { color = s.Color; return true; }
        color = default;
        return false;
    }

    /// <summary>The brush; a color paint yields a new solid brush, an empty paint throws.</summary>
    public Brush? Brush =>
        _brush ?? (_tag == TagColor ? new SolidColorBrush(_color) : throw new InvalidOperationException("Paint is uninitialized."));

    public BlendMode BlendMode => _blendMode;
    public bool AntiAlias => _antiAlias;

    public static implicit operator Paint(Color color) => new(color);
    /// <summary>
    /// A null brush converts to an empty paint instead of throwing like the constructors do.
    /// </summary>
    public static implicit operator Paint(Brush? brush) => brush is null ? default : new(brush);
}

/// <summary>Cross-platform stroke descriptor: width, cap, join, miter limit and dash pattern.</summary>
public sealed class Stroke
{
    public Stroke(float width, StrokeCap cap = StrokeCap.Butt, StrokeJoin join = StrokeJoin.Miter, float miterLimit = 4f,
                           IReadOnlyList<float>? dashes = null, float dashOffset = 0f)
    {
        Width = width;
        Cap = cap;
        Join = join;
        // Clamped to at least 1 so a Miter join never shrinks Outset below half the width; 0.5
        // becomes 1.
        MiterLimit = MathF.Max(1f, miterLimit);
        if (dashes is { Count: > 0 })
        {
            var list = new List<float>(dashes);
            // An odd-length pattern is repeated once to make it even, so [5, 2, 3] becomes [5, 2,
            // 3, 5, 2, 3] and the on/off roles alternate across repeats.
            if (list.Count % 2 == 1) list.AddRange(dashes);
            float sum = 0f; bool allPositive = true;
            foreach (float d in list)
            {
                if (d < 0f) allPositive = false;
                sum += d;
            }
            // Any negative entry or an all-zero pattern leaves Dashes null, so the stroke draws
            // solid; a null or empty input does the same.
            if (allPositive && sum > 0f) Dashes = list.ToArray();
        }
        DashOffset = dashOffset;
    }

    public float Width { get; }
    public StrokeCap Cap { get; }
    public StrokeJoin Join { get; }
    public float MiterLimit { get; }
    public IReadOnlyList<float>? Dashes { get; }
    public float DashOffset { get; }

    /// <summary>
    /// Worst-case distance the stroke's outer boundary can extend past the
    /// path bounds. Always at least <see cref="Width"/> / 2; Miter joins scale
    /// that by up to <see cref="MiterLimit"/>; Square line caps scale it by
    /// sqrt(2).
    /// </summary>
    public float Outset
    {
        get
        {
            float half = Width * 0.5f;
            float scale = 1f;
            // The larger factor wins rather than the product: width 10 with miter limit 4 and a
            // Square cap gives 5 * 4 = 20, and a Square cap alone gives about 7.07.
            if (Join == StrokeJoin.Miter) scale = MathF.Max(scale, MiterLimit);
            if (Cap == StrokeCap.Square) scale = MathF.Max(scale, 1.4142136f);
            return half * scale;
        }
    }
}

/// <summary>
/// A drop or inset box shadow.
/// </summary>
public readonly struct BoxShadow
{
    public BoxShadow(float offsetX, float offsetY, float blur, float spread, Color color, bool inset = false)
    {
        OffsetX = offsetX;
        OffsetY = offsetY;
        // Negative blur clamps to 0; Spread is kept as given, including negatives.
        Blur = MathF.Max(0f, blur);
        Spread = spread;
        Color = color;
        Inset = inset;
    }

    public float OffsetX { get; }
    public float OffsetY { get; }
    public float Blur { get; }
    public float Spread { get; }
    public Color Color { get; }
    public bool Inset { get; }
}

/// <summary>
/// Options for a composited layer: opacity, blend mode, optional bounds and
/// an optional filter.
/// </summary>
public readonly struct LayerOptions
{
    public LayerOptions(float opacity, BlendMode blendMode = BlendMode.SrcOver, Rect? bounds = null)
    {
        Opacity = opacity; BlendMode = blendMode; Bounds = bounds;
        Filter = null;
    }

    /// <summary>
    /// As above, plus a <see cref="Graphics.Filter"/> applied to the layer's
    /// content before the opacity/blend composite (the CSS `filter` property).
    /// Empty filters are stored as null.
    /// </summary>
    public LayerOptions(float opacity, BlendMode blendMode, Rect? bounds, Filter? filter)
    {
        Opacity = opacity; BlendMode = blendMode; Bounds = bounds;
        // Storing empty as null means consumers only need a null check to skip filtering.
        Filter = filter is null || filter.IsEmpty ? null : filter;
    }

    public float Opacity { get; }
    public BlendMode BlendMode { get; }
    public Rect? Bounds { get; }
    public Filter? Filter { get; }
}

/// <summary>Cross-platform vector path builder, mirroring SKPathBuilder.</summary>
public sealed class PathBuilder
{
    /// <summary>
    /// 4/3 * (sqrt(2) - 1), the handle length of a cubic that approximates a quarter circle of
    /// radius 1.
    /// </summary>
    internal const float Kappa = 0.5522847498307936f;

    // Append-only verb/point storage. Arrays double on overflow and Clear()
    // just resets the counts, so a reused builder keeps its capacity.
    private PathVerb[] _verbs = new PathVerb[16];
    private Point[] _points = new Point[32];
    private int _verbCount;
    private int _pointCount;
    private Point _current;
    private Point _subpathStart;
    private bool _hasSubpath;

    /// <summary>
    /// Winding rule used when the built path is filled. Defaults to
    /// <see cref="FillRule.NonZero"/> so setting it is optional.
    /// </summary>
    public FillRule FillRule { get; set; }

    /// <summary>Resets the builder so it can be reused.</summary>
    public PathBuilder Clear()
    {
        // Buffers are kept, not cleared. A path from ToPathShared still references them, so
        // reusing the builder can rewrite that path's data.
        _verbCount = 0;
        _pointCount = 0;
        _current = default;
        _subpathStart = default;
        _hasSubpath = false;
        return this;
    }

    private void AddVerb(PathVerb verb)
    {
        if (_verbCount == _verbs.Length)
            Array.Resize(ref _verbs, _verbs.Length << 1);
        _verbs[_verbCount++] = verb;
    }

    private void AddPoint(Point p)
    {
        if (_pointCount == _points.Length)
            Array.Resize(ref _points, _points.Length << 1);
        _points[_pointCount++] = p;
    }

    public PathBuilder MoveTo(float x, float y) => MoveTo(new Point(x, y));
    public PathBuilder LineTo(float x, float y) => LineTo(new Point(x, y));

    /// <summary>Starts a new sub-path at <paramref name="p"/> (ends the previous one).</summary>
    public PathBuilder MoveTo(Point p)
    {
        // Collapse consecutive moves.
        if (_verbCount > 0 && _verbs[_verbCount - 1] == PathVerb.Move)
        {
            // The previous Move owns exactly the last point, so replacing it keeps verbs and
            // points aligned: MoveTo(a).MoveTo(b) yields one Move at b.
            _points[_pointCount - 1] = p;
        }
        else
        {
            AddVerb(PathVerb.Move);
            AddPoint(p);
        }
        _current = _subpathStart = p;
        _hasSubpath = true;
        return this;
    }

    // Emitting geometry with no active sub-path would leave segments without
    // a leading Move verb, so start one at the current point first. Only the
    // no-prior-MoveTo case pays this; emitters that begin with MoveTo
    // (AddArc, AddRoundRect) skip it.
    private void EnsureSubpath()
    {
        // On a fresh builder _current is the origin, so LineTo(p) first yields a Move to (0, 0).
        // After Close it is the closed sub-path's start.
        if (!_hasSubpath) MoveTo(_current);
    }

    /// <summary>Adds a line segment to <paramref name="p"/>.</summary>
    public PathBuilder LineTo(Point p)
    {
        EnsureSubpath();
        AddVerb(PathVerb.Line);
        AddPoint(p);
        _current = p;
        return this;
    }

    /// <summary>Adds a quadratic Bézier with control point <paramref name="c"/> ending at <paramref name="p"/>.</summary>
    public PathBuilder QuadTo(Point c, Point p)
    {
        EnsureSubpath();
        AddVerb(PathVerb.Quad);
        AddPoint(c);
        AddPoint(p);
        _current = p;
        return this;
    }

    /// <summary>Adds a cubic Bézier with the given control points ending at <paramref name="p"/>.</summary>
    public PathBuilder CubicTo(Point c1, Point c2, Point p)
    {
        EnsureSubpath();
        AddVerb(PathVerb.Cubic);
        AddPoint(c1);
        AddPoint(c2);
        AddPoint(p);
        _current = p;
        return this;
    }

    /// <summary>Closes the current sub-path by connecting back to its start.</summary>
    public PathBuilder Close()
    {
        // Close with no open sub-path, or right after another Close, adds no verb but still
        // returns _current to the sub-path start.
        if (_hasSubpath && _verbCount > 0 && _verbs[_verbCount - 1] != PathVerb.Close)
            AddVerb(PathVerb.Close);
        _current = _subpathStart;
        // Clearing the flag makes the next segment open a new sub-path at this point through
        // EnsureSubpath.
        _hasSubpath = false;
        return this;
    }

    /// <summary>Appends a closed rectangle sub-path.</summary>
    public PathBuilder AddRect(Rect r) =>
        MoveTo(r.Left, r.Top).LineTo(r.Right, r.Top).LineTo(r.Right, r.Bottom).LineTo(r.Left, r.Bottom).Close();

    /// <summary>Appends a closed rounded-rectangle sub-path.</summary>
    public PathBuilder AddRoundRect(in RoundRect rr)
    {
        // A rounded rect with no radii takes the plain four-line path with no cubics.
        if (rr.IsRect) return AddRect(rr.Rect);
        Rect b = rr.Rect; Size tl = rr.TopLeft, tr = rr.TopRight, br = rr.BottomRight, bl = rr.BottomLeft;
        float k = Kappa;
        // Starting past the top-left radius means the last corner curve ends exactly at this
        // point, so Close adds no visible edge.
        MoveTo(b.Left + tl.Width, b.Top);
        LineTo(b.Right - tr.Width, b.Top);
        // Each corner's handles sit (1 - Kappa) of the radius in from the corner: radius 10 puts
        // them about 4.48 from it. A corner with an empty size skips the curve, and the lines meet
        // at a sharp corner.
        if (!tr.IsEmpty) CubicTo(new Point(b.Right - tr.Width * (1f - k), b.Top), new Point(b.Right, b.Top + tr.Height * (1f - k)), new Point(b.Right, b.Top + tr.Height));
        LineTo(b.Right, b.Bottom - br.Height);
        if (!br.IsEmpty) CubicTo(new Point(b.Right, b.Bottom - br.Height * (1f - k)), new Point(b.Right - br.Width * (1f - k), b.Bottom), new Point(b.Right - br.Width, b.Bottom));
        LineTo(b.Left + bl.Width, b.Bottom);
        if (!bl.IsEmpty) CubicTo(new Point(b.Left + bl.Width * (1f - k), b.Bottom), new Point(b.Left, b.Bottom - bl.Height * (1f - k)), new Point(b.Left, b.Bottom - bl.Height));
        LineTo(b.Left, b.Top + tl.Height);
        if (!tl.IsEmpty) CubicTo(new Point(b.Left, b.Top + tl.Height * (1f - k)), new Point(b.Left + tl.Width * (1f - k), b.Top), new Point(b.Left + tl.Width, b.Top));
        return Close();
    }

    /// <summary>Appends a closed ellipse sub-path bounded by <paramref name="r"/>.</summary>
    public PathBuilder AddEllipse(Rect r)
    {
        // Starts at the rightmost point and runs toward +Y first. For a 100 x 50 rect, a = 50, b =
        // 25, ox ≈ 27.6 and oy ≈ 13.8.
        float cx = r.Center.X, cy = r.Center.Y, a = r.Width / 2f, b = r.Height / 2f, ox = a * Kappa, oy = b * Kappa;
        MoveTo(cx + a, cy);
        CubicTo(new Point(cx + a, cy + oy), new Point(cx + ox, cy + b), new Point(cx, cy + b));
        CubicTo(new Point(cx - ox, cy + b), new Point(cx - a, cy + oy), new Point(cx - a, cy));
        CubicTo(new Point(cx - a, cy - oy), new Point(cx - ox, cy - b), new Point(cx, cy - b));
        CubicTo(new Point(cx + ox, cy - b), new Point(cx + a, cy - oy), new Point(cx + a, cy));
        return Close();
    }

    /// <summary>Appends a closed circle of <paramref name="radius"/> centered at <paramref name="center"/>.</summary>
    public PathBuilder AddCircle(Point center, float radius) =>
        AddEllipse(new Rect(center.X - radius, center.Y - radius, radius * 2f, radius * 2f));

    /// <summary>
    /// Appends an elliptic arc as cubic Bezier segments of at most a quarter
    /// turn each. Angles are in radians, measured from the +X axis toward +Y.
    /// </summary>
    public PathBuilder AddArc(Point center, float rx, float ry, float startAngle, float sweepAngle, bool connect = false)
    {
        Point p0 = new(center.X + rx * MathF.Cos(startAngle), center.Y + ry * MathF.Sin(startAngle));
        // With connect set and an open sub-path, a line joins the current point to the arc start.
        // Otherwise the arc begins its own sub-path. The arc is never closed.
        if (connect && _hasSubpath) LineTo(p0);
        else MoveTo(p0);
        // Subtracting 0.0001 keeps an exact multiple of a quarter turn from gaining a segment
        // through float error: a sweep of pi gives 2 and 3pi/2 gives 3. A zero sweep still emits
        // one degenerate cubic.
        int n = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(sweepAngle) / (MathF.PI / 2f) - 0.0001f));
        float step = sweepAngle / n;
        float a = startAngle;
        for (int i = 0; i < n; i++)
        {
            float next = a + step;
            // The handle length for a sweep of theta is 4/3 * tan(theta / 4); for a quarter turn
            // that equals Kappa. A negative sweep gives a negative t and runs the arc backwards.
            float t = (4f / 3f) * MathF.Tan((next - a) / 4f);
            float ca = MathF.Cos(a), sa = MathF.Sin(a), cb = MathF.Cos(next), sb = MathF.Sin(next);
            CubicTo(
                new Point(center.X + rx * (ca - t * sa), center.Y + ry * (sa + t * ca)),
                new Point(center.X + rx * (cb + t * sb), center.Y + ry * (sb - t * cb)),
                new Point(center.X + rx * cb, center.Y + ry * sb));
            a = next;
        }
        return this;
    }

    /// <summary>Appends all segments of an existing <see cref="VectorPath"/>.</summary>
    public PathBuilder AddPath(VectorPath path)
    {
        // Walks points alongside verbs: Move and Line take 1, Quad 2, Cubic 3 and Close none.
        // Replaying through the public methods collapses repeated Moves, and the source path's
        // FillRule is not copied.
        var pts = path.Points;
        var verbs = path.Verbs;
        int pi = 0;
        foreach (PathVerb v in verbs)
        {
            switch (v)
            {
                case PathVerb.Move: MoveTo(pts[pi++]); break;
                case PathVerb.Line: LineTo(pts[pi++]); break;
                case PathVerb.Quad: QuadTo(pts[pi], pts[pi + 1]); pi += 2; break;
                case PathVerb.Cubic: CubicTo(pts[pi], pts[pi + 1], pts[pi + 2]); pi += 3; break;
                case PathVerb.Close: Close(); break;
            }
        }
        return this;
    }

    /// <summary>
    /// Builds the accumulated verbs/points into an immutable
    /// <see cref="VectorPath"/>, applying <see cref="FillRule"/>. The builder
    /// may be reused afterwards (e.g. after <see cref="Clear"/>).
    /// </summary>
    public VectorPath ToPath()
    {
        // Copies only the used prefix of the buffers, dropping a trailing
        // lone Move.
        int vc = _verbCount, pc = _pointCount;
        // A trailing Move owns exactly the last point, so both counts drop by one. A builder
        // holding only a MoveTo yields an empty path.
        if (vc > 0 && _verbs[vc - 1] == PathVerb.Move) { vc--; pc--; }
        var verbs = new PathVerb[vc];
        var points = new Point[pc];
        // Copies only the used prefix, so later builder changes never reach the returned path.
        Array.Copy(_verbs, verbs, vc);
        Array.Copy(_points, points, pc);
        return new VectorPath(verbs, vc, points, pc, FillRule);
    }

    /// <summary>
    /// Builds without copying: hands the builder's buffers straight to
    /// <see cref="VectorPath"/>, so the builder must not be changed while the
    /// path is in use.
    /// </summary>
    public VectorPath ToPathShared()
    {
        int vc = _verbCount, pc = _pointCount;
        if (vc > 0 && _verbs[vc - 1] == PathVerb.Move) { vc--; pc--; }
        // The arrays may be longer than the counts; VectorPath reads only the first vc verbs and
        // pc points.
        return new VectorPath(_verbs, vc, _points, pc, FillRule);
    }
}

/// <summary>
/// An immutable, backend-independent vector path value (verbs + points +
/// fill rule + bounds), usable as a clip mask or a filled/stroked shape.
/// Built with <see cref="PathBuilder"/> or the rect/rounded-rect/ellipse
/// helpers below.
/// </summary>
public sealed class VectorPath
{
    private readonly PathVerb[] _verbs;
    private readonly Point[] _points;
    private readonly int _verbCount;
    private readonly int _pointCount;

    internal VectorPath(PathVerb[] verbs, Point[] points, FillRule fillRule)
        : this(verbs, verbs.Length, points, points.Length, fillRule) { }

    internal VectorPath(PathVerb[] verbs, int verbCount, Point[] points, int pointCount, FillRule fillRule)
    {
        _verbs = verbs;
        _points = points;
        _verbCount = verbCount;
        _pointCount = pointCount;
        FillRule = fillRule;
        // Bounds are computed once here and include curve control points, so for curves they can
        // exceed the drawn outline.
        Bounds = ComputeBounds(points, pointCount);
    }

    /// <summary>Winding/parity rule used when this path is filled, clipped, or hit-tested.</summary>
    public FillRule FillRule { get; }

    /// <summary>Tight axis-aligned bounds of every path point (empty if the path has none).</summary>
    public Rect Bounds { get; }

    /// <summary>Segment kinds, in order.</summary>
    public ReadOnlySpan<PathVerb> Verbs => new(_verbs, 0, _verbCount);

    /// <summary>Points, in order, for the segments in <see cref="Verbs"/>.</summary>
    public ReadOnlySpan<Point> Points => new(_points, 0, _pointCount);

    /// <summary><c>true</c> when the path has no segments.</summary>
    public bool IsEmpty => _verbCount == 0;

    /// <summary>Returns this path with a different fill rule (shares the backing arrays).</summary>
    public VectorPath WithFillRule(FillRule rule) => rule == FillRule
        ? this
        : new VectorPath(_verbs, _verbCount, _points, _pointCount, rule);

    private static Rect ComputeBounds(Point[] pts, int count)
    {
        if (count == 0) return Rect.Empty;
        // Seeded with opposite extremes; count > 0 guarantees the first point overwrites all four.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = 0; i < count; i++)
        {
            Point p = pts[i];
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        return Rect.FromLTRB(minX, minY, maxX, maxY);
    }

    /// <summary>Creates a closed rectangle path with a <see cref="FillRule.NonZero"/> fill rule.</summary>
    public static VectorPath FromRect(Rect r) => new PathBuilder().AddRect(r).ToPath();

    /// <summary>Creates a closed rounded-rectangle path with a <see cref="FillRule.NonZero"/> fill rule.</summary>
    public static VectorPath FromRoundRect(in RoundRect rr) => new PathBuilder().AddRoundRect(in rr).ToPath();

    /// <summary>Creates a closed ellipse path bounded by <paramref name="r"/> with a <see cref="FillRule.NonZero"/> fill rule.</summary>
    public static VectorPath FromEllipse(Rect r) => new PathBuilder().AddEllipse(r).ToPath();

    /// <summary>
    /// Enumerates the path's segments as typed (verb, points) tuples instead
    /// of the two parallel spans; allocates one point array per segment.
    /// </summary>
    public System.Collections.Generic.IEnumerable<(PathVerb verb, Point[] points)> Segments()
    {
        int pi = 0;
        for (int vi = 0; vi < _verbCount; vi++)
        {
            PathVerb v = _verbs[vi];
            int n = v switch
            {
                PathVerb.Move or PathVerb.Line => 1,
                PathVerb.Quad => 2,
                PathVerb.Cubic => 3,
                _ => 0,
            };
            // Close yields an empty array. Each segment gets a fresh array, so callers may keep
            // it.
            var buf = new Point[n];
            Array.Copy(_points, pi, buf, 0, n);
            pi += n;
            yield return (v, buf);
        }
    }
}
