/*
 * Turns a glyph's Type2 charstring bytes into a list of path verbs and points, then replays or
 * measures that outline. CffInterpreter.Decode clears a CffOutline, resets the operation budget
 * and calls Run. Run loads the glyph's charstring and font dict and hands the bytes to Execute.
 * Execute pushes operands onto a float stack and dispatches operators, which draw into the outline
 * through MoveTo, LineTo and CurveTo, recurse into subroutines, or, for seac, re-enter Run for two
 * component glyphs. The current point, stem count, width flag and open-contour flag are instance
 * fields that all of these calls share. CffOutline.Emit then maps the stored points into a
 * PathBuilder, and TryGetBounds computes an exact box.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Text.OpenType;

/// <summary>
/// The outline of a glyph decoded from a Type2 charstring (CFF or CFF2) by
/// <see cref="CffInterpreter"/>: moves, lines and cubic Béziers, with flex
/// operators resolved to plain cubics.
/// </summary>
internal sealed class CffOutline
{
    /// <summary>
    /// Each verb consumes a fixed number of entries from Points in order: Move and Line take one,
    /// Cubic takes three (two controls, then the end point), Close takes none; Emit and
    /// TryGetBounds rely on this to walk both lists in step.
    /// </summary>
    internal enum Verb : byte { Move, Line, Cubic, Close }

    /// <summary>
    /// Parallel to Points: the point index is never stored, so a verb's points are found only by
    /// summing the point counts of the verbs before it.
    /// </summary>
    public readonly List<Verb> Verbs = new();
    public readonly List<Vector2> Points = new();

    public void Clear()
    {
        Verbs.Clear();
        Points.Clear();
    }

    /// <summary>
    /// Transforms the stored points in place in font space, before any y flip; unlike Emit, it
    /// changes the outline itself.
    /// </summary>
    public void ApplyMatrix(in Matrix3x2 m)
    {
        for (int i = 0; i < Points.Count; i++)
            Points[i] = Vector2.Transform(Points[i], m);
    }

    public bool IsEmpty => Verbs.Count == 0;

    /// <summary>
    /// Replays the outline into a sink, mapping CFF's y-up space to UI
    /// coordinates with <paramref name="m"/>.
    /// </summary>
    public void Emit(PathBuilder sink, in Matrix3x2 m)
    {
        // Cursor into Points, advanced by one for Move and Line and by three for Cubic.
        int p = 0;
        foreach (Verb verb in Verbs)
        {
            switch (verb)
            {
                case Verb.Move:
                    sink.MoveTo(Map(Points[p++], in m));
                    break;
                case Verb.Line:
                    sink.LineTo(Map(Points[p++], in m));
                    break;
                case Verb.Cubic:
                    // The three points are control 1, control 2 and the end point, as CurveTo in
                    // the interpreter appends them.
                    sink.CubicTo(Map(Points[p], in m), Map(Points[p + 1], in m), Map(Points[p + 2], in m));
                    p += 3;
                    break;
                // Only Close reaches here, since the enum has no other member; it uses no point.
                default:
                    sink.Close();
                    break;
            }
        }
    }

    /// <summary>
    /// Negates y before applying m, so font units with y pointing up become UI coordinates with y
    /// pointing down; a point (100, 700) becomes (100, -700) before the matrix adds its own scale
    /// and offset.
    /// </summary>
    private static Point Map(Vector2 p, in Matrix3x2 m)
    {
        Vector2 t = Vector2.Transform(new Vector2(p.X, -p.Y), m);
        return new Point(t.X, t.Y);
    }

    /// <summary>
    /// The exact bounding box of the curve, including interior extrema of the
    /// cubic terms.
    /// </summary>
    public bool TryGetBounds(out float xMin, out float yMin, out float xMax, out float yMax)
    {
        // Starts inverted so that the first Add sets all four values.
        xMin = yMin = float.PositiveInfinity;
        xMax = yMax = float.NegativeInfinity;
        // An outline with no points reports false, and the out values stay at their infinite
        // starting values.
        if (Points.Count == 0)
            return false;

        int p = 0;
        // Stays at the origin until the first Move; the interpreter opens every contour with a
        // Move before any Cubic, so prev holds the real curve start when a cubic arrives.
        Vector2 prev = Vector2.Zero;
        foreach (Verb verb in Verbs)
        {
            switch (verb)
            {
                case Verb.Move:
                case Verb.Line:
                    prev = Points[p++];
                    Add(prev, ref xMin, ref yMin, ref xMax, ref yMax);
                    break;
                case Verb.Cubic:
                    // Only the end point is added directly; the controls count only through the
                    // extrema of the curve, which keeps the box tight instead of enclosing the
                    // control hull.
                    Vector2 c1 = Points[p], c2 = Points[p + 1], end = Points[p + 2];
                    p += 3;
                    Add(end, ref xMin, ref yMin, ref xMax, ref yMax);
                    CubicExtrema(prev.X, c1.X, c2.X, end.X, ref xMin, ref xMax);
                    CubicExtrema(prev.Y, c1.Y, c2.Y, end.Y, ref yMin, ref yMax);
                    prev = end;
                    break;
            }
        }
        // Once any point has been added, min is at most max; this is false only when no Move, Line
        // or Cubic point was visited.
        return xMin <= xMax;
    }

    private static void Add(Vector2 v, ref float xMin, ref float yMin, ref float xMax, ref float yMax)
    {
        xMin = MathF.Min(xMin, v.X);
        yMin = MathF.Min(yMin, v.Y);
        xMax = MathF.Max(xMax, v.X);
        yMax = MathF.Max(yMax, v.Y);
    }

    /// <summary>
    /// Widens min and max with interior extrema of one coordinate of a cubic Bézier, using the
    /// roots of its derivative in t. For example p0=0, p1=10, p2=10, p3=0 gives a=0, b=-20, c=10,
    /// so t=0.5 and the curve reaches 7.5, which raises max from 0 to 7.5.
    /// </summary>
    private static void CubicExtrema(float p0, float p1, float p2, float p3, ref float min, ref float max)
    {
        // The endpoint range: a Bézier stays inside the range of its control values, so if both
        // controls sit inside it, the endpoints already bound the curve.
        float lo = MathF.Min(p0, p3);
        float hi = MathF.Max(p0, p3);
        // Control points already inside the endpoint range can't add extrema.
        if (p1 >= lo && p1 <= hi && p2 >= lo && p2 <= hi)
            return;

        // Roots of the derivative on (0,1).
        double a = -p0 + 3 * p1 - 3 * p2 + p3;
        double b = 2 * (p0 - 2 * p1 + p2);
        double c = p1 - p0;

        // The derivative is at most quadratic, so it has at most two roots.
        Span<double> ts = stackalloc double[2];
        int n = 0;
        // With a near zero the derivative is linear, b*t + c; if b is also near zero there is no
        // interior turning point.
        if (Math.Abs(a) < 1e-12)
        {
            if (Math.Abs(b) > 1e-12)
                ts[n++] = -c / b;
        }
        else
        {
            // A negative discriminant means the derivative has no real root, so the coordinate is
            // monotonic and no extremum is added.
            double d = b * b - 4 * a * c;
            if (d >= 0)
            {
                double s = Math.Sqrt(d);
                ts[n++] = (-b + s) / (2 * a);
                ts[n++] = (-b - s) / (2 * a);
            }
        }

        for (int i = 0; i < n; i++)
        {
            double t = ts[i];
            // Roots at or beyond the ends are skipped, because the endpoints were already added by
            // the caller.
            if (t <= 0 || t >= 1)
                continue;
            double u = 1 - t;
            // Evaluates the cubic Bernstein form at t in double precision before narrowing to
            // float.
            float v = (float)(u * u * u * p0 + 3 * u * u * t * p1 + 3 * u * t * t * p2 + t * t * t * p3);
            min = MathF.Min(min, v);
            max = MathF.Max(max, v);
        }
    }
}

/// <summary>
/// Decodes a glyph's Type2 charstring (CFF or CFF2) into a <see cref="CffOutline"/>.
///
/// <para>Subroutine handling is strict but bounded: the call depth, the total
/// operation count and the point count are all capped, so hostile or cyclic
/// fonts fail with InvalidFontException instead of spinning or exhausting the
/// stack.</para>
/// </summary>
internal sealed class CffInterpreter
{
    /// <summary>
    /// Limits: subroutine nesting depth, operand plus operator steps per Decode (seac components
    /// and subroutines included), and stored outline points.
    /// </summary>
    public const int MaxSubrDepth = 10;
    public const int MaxOperations = 131072;
    public const int MaxPoints = 65536;
    /// <summary>
    /// Size of the transient array used by the put and get operators.
    /// </summary>
    private const int TransientSize = 32;

    private readonly CffTable _cff;
    /// <summary>
    /// Operand stack; capacity is _maxStack, and Push throws rather than grow past it.
    /// </summary>
    private readonly float[] _stack;
    private readonly int _maxStack;
    private readonly float[] _transient = new float[TransientSize];

    /// <summary>
    /// Set by Decode before any drawing; every path helper writes into this outline.
    /// </summary>
    private CffOutline _out = null!;
    /// <summary>
    /// Font dict of the glyph being run; supplies local subroutines and the initial vsindex.
    /// </summary>
    private CffTable.FontDict _fd;
    /// <summary>
    /// _sp is the stack height; _nStems counts hints to size hintmask bytes; _budget is the steps
    /// left; _vsIndex picks the region set used by blend.
    /// </summary>
    private int _sp, _nStems, _budget, _vsIndex;
    private float _x, _y;
    /// <summary>
    /// _widthDone is set once the optional width operand has been handled; _open means a contour
    /// has a Move but no Close yet; _done means endchar ran.
    /// </summary>
    private bool _widthDone, _open, _done;
    private bool _allowSeac;
    /// <summary>
    /// Seed for the random operator; it is never reset, so values continue across glyphs decoded by
    /// one instance.
    /// </summary>
    private uint _random = 0x9E3779B9u;

    public CffInterpreter(CffTable cff)
    {
        _cff = cff;
        // CFF2 charstrings get a much deeper operand stack than CFF ones.
        _maxStack = cff.IsCff2 ? 513 : 48;
        _stack = new float[_maxStack];
    }

    /// <summary>
    /// Decodes glyph into outline, replacing its contents. State lives in fields of this instance,
    /// so one instance decodes one glyph at a time; malformed data surfaces as
    /// InvalidFontException, possibly after part of the outline was written.
    /// </summary>
    public void Decode(int glyph, CffOutline outline)
    {
        outline.Clear();
        _out = outline;
        // The budget is reset only here, so both seac components and all their subroutines draw
        // from the same count.
        _budget = MaxOperations;
        Run(glyph, 0, 0, allowSeac: true);
    }

    /// <summary>
    /// Executes one glyph's charstring starting at the point (dx, dy); seac calls it again with the
    /// accent offset, and allowSeac false stops a component from nesting another seac.
    /// </summary>
    private void Run(int glyph, float dx, float dy, bool allowSeac)
    {
        // The unsigned cast also rejects negative glyph ids with the same single comparison.
        if ((uint)glyph >= (uint)_cff.GlyphCount)
            throw new InvalidFontException($"CFF glyph {glyph} is out of range.");

        var span = _cff.Span;
        _cff.CharStrings.Get(span, glyph, out int start, out int len);

        // Chosen per glyph, so a seac component can switch font dicts; Seac restores the caller's
        // afterwards.
        _fd = _cff.GetFontDict(glyph);
        _vsIndex = _fd.VsIndex;
        _sp = 0;
        _nStems = 0;
        // CFF2 charstrings carry no width operand, so width detection starts already finished.
        _widthDone = _cff.IsCff2;
        _open = false;
        _done = false;
        // A fresh start point for each run, which is how the accent is offset relative to the base
        // glyph.
        _x = dx;
        _y = dy;
        _allowSeac = allowSeac;

        // Depth 0 marks the charstring itself, where a return operator is rejected.
        Execute(span, start, start + len, 0);

        // Implicit endchar at the end of the data.
        if (!_done || _cff.IsCff2)
            ClosePath();
    }

    // ---- path building ------------------------------------------------------

    private void ClosePath()
    {
        // Closing twice is harmless: the flag makes the second call a no-op, so MoveTo and endchar
        // can both call it.
        if (_open)
        {
            _out.Verbs.Add(CffOutline.Verb.Close);
            _open = false;
        }
    }

    /// <summary>
    /// Called once per operand and once per operator, so long operand runs and subroutine loops
    /// both exhaust the budget.
    /// </summary>
    private void Spend()
    {
        if (--_budget < 0)
            throw new InvalidFontException("CFF charstring exceeds the operation budget.");
    }

    private void Push(float v)
    {
        if (_sp >= _maxStack)
            throw new InvalidFontException("CFF charstring argument stack overflow.");
        _stack[_sp++] = v;
    }

    private void Need(int n)
    {
        if (_sp < n)
            throw new InvalidFontException("CFF charstring argument stack underflow.");
    }

    /// <summary>
    /// Checked before each append, so the outline never grows beyond MaxPoints.
    /// </summary>
    private void CheckPoints(int add)
    {
        if (_out.Points.Count + add > MaxPoints)
            throw new InvalidFontException("CFF glyph has too many points.");
    }

    /// <summary>
    /// A move ends the current contour first; coordinates are relative to the current point and
    /// accumulate into _x and _y.
    /// </summary>
    private void MoveTo(float dx, float dy)
    {
        ClosePath();
        CheckPoints(1);
        _x += dx; _y += dy;
        _out.Verbs.Add(CffOutline.Verb.Move);
        _out.Points.Add(new Vector2(_x, _y));
        _open = true;
    }

    /// <summary>
    /// A line or curve that comes before any moveto starts a contour at the current point instead
    /// of failing.
    /// </summary>
    private void EnsureOpen()
    {
        if (!_open)
        {
            CheckPoints(1);
            _out.Verbs.Add(CffOutline.Verb.Move);
            _out.Points.Add(new Vector2(_x, _y));
            _open = true;
        }
    }

    private void LineTo(float dx, float dy)
    {
        EnsureOpen();
        CheckPoints(1);
        _x += dx; _y += dy;
        _out.Verbs.Add(CffOutline.Verb.Line);
        _out.Points.Add(new Vector2(_x, _y));
    }

    /// <summary>
    /// Arguments are chained deltas: each control point is relative to the previous one, so with
    /// _x=0 and deltas 10, 20, 30 on x the controls land at 10 and 30 and the end at 60.
    /// </summary>
    private void CurveTo(float dx1, float dy1, float dx2, float dy2, float dx3, float dy3)
    {
        EnsureOpen();
        CheckPoints(3);
        float c1x = _x + dx1, c1y = _y + dy1;
        float c2x = c1x + dx2, c2y = c1y + dy2;
        _x = c2x + dx3; _y = c2y + dy3;
        _out.Verbs.Add(CffOutline.Verb.Cubic);
        _out.Points.Add(new Vector2(c1x, c1y));
        _out.Points.Add(new Vector2(c2x, c2y));
        _out.Points.Add(new Vector2(_x, _y));
    }

    // ---- operators ----------------------------------------------------------

    /// <summary>
    /// Type2 charstrings may prepend one width value to the first stem,
    /// hintmask, moveto or endchar; detect the parity once at the first such operator.
    /// </summary>
    private int TakeWidth(bool hasExtra)
    {
        // Only the first stem, hintmask, moveto or endchar decides; later ones never consume a
        // width value.
        if (_widthDone)
            return 0;
        _widthDone = true;
        return hasExtra ? 1 : 0;
    }

    /// <summary>
    /// Stem operators take pairs of operands, so an odd count means the first value is the width;
    /// the stack is cleared without recording the hints beyond their count.
    /// </summary>
    private void Stems()
    {
        // For example five operands give one width and two stems.
        int extra = TakeWidth((_sp & 1) != 0);
        _nStems += (_sp - extra) / 2;
        _sp = 0;
    }

    /// <summary>
    /// Runs the bytes from p up to end. Recursion happens for subroutine calls, and seac re-enters
    /// through Run; return ends only the current subroutine, while endchar sets _done and ends
    /// every level.
    /// </summary>
    private void Execute(ReadOnlySpan<byte> s, int p, int end, int depth)
    {
        bool cff2 = _cff.IsCff2;

        while (p < end)
        {
            Spend();
            int b0 = s[p];

            // ---- operands -------------------------------------------------

            if (b0 >= 32 || b0 == 28)
            {
                // Operand encodings: 28 is a signed 16-bit integer, 32 to 246 a single byte, 247
                // to 254 two bytes, and 255 a 16.16 fixed-point number.
                if (b0 == 28)
                {
                    if (p + 2 >= end)
                        throw new InvalidFontException("CFF charstring operand is truncated.");
                    // Each length check requires all following bytes to lie before end, so an
                    // operand can't read past the charstring or subroutine.
                    Push((short)((s[p + 1] << 8) | s[p + 2]));
                    p += 3;
                }
                else if (b0 <= 246)
                {
                    // One-byte form covers -107 to 107; for example byte 139 pushes 0.
                    Push(b0 - 139);
                    p += 1;
                }
                else if (b0 <= 250)
                {
                    if (p + 1 >= end) throw new InvalidFontException("CFF charstring operand is truncated.");
                    // Covers 108 to 1131; for example bytes 247, 0 push 108.
                    Push((b0 - 247) * 256 + s[p + 1] + 108);
                    p += 2;
                }
                else if (b0 <= 254)
                {
                    if (p + 1 >= end) throw new InvalidFontException("CFF charstring operand is truncated.");
                    Push(-(b0 - 251) * 256 - s[p + 1] - 108);
                    p += 2;
                }
                else
                {
                    if (p + 4 >= end) throw new InvalidFontException("CFF charstring operand is truncated.");
                    // Four bytes read big-endian into a signed int and divided by 65536, so
                    // 0x00018000 pushes 1.5.
                    int fixedValue = (s[p + 1] << 24) | (s[p + 2] << 16) | (s[p + 3] << 8) | s[p + 4];
                    Push(fixedValue / 65536f);
                    p += 5;
                }
                continue;
            }

            // ---- operators ------------------------------------------------

            p++;
            switch (b0)
            {
                // Stems.
                case 1:
                case 3:
                case 18:
                case 23:
                    Stems();
                    break;

                // hintmask and cntrmask: any operands still on the stack are implicit vertical
                // stems and are counted before the mask bytes are skipped.
                case 19:
                case 20:
                {
                    int extra = TakeWidth((_sp & 1) != 0);
                    _nStems += (_sp - extra) / 2;
                    _sp = 0;
                    // One mask bit per stem, rounded up to whole bytes; 10 stems need 2 bytes.
                    int mask = (_nStems + 7) >> 3;
                    if (p + mask > end)
                        throw new InvalidFontException("CFF hintmask is truncated.");
                    p += mask;
                    break;
                }

                // rmoveto takes two deltas, so more than two operands means a width comes first.
                case 21:
                {
                    int extra = TakeWidth(_sp > 2);
                    Need(extra + 2);
                    MoveTo(_stack[extra], _stack[extra + 1]);
                    _sp = 0;
                    break;
                }

                case 22:
                {
                    int extra = TakeWidth(_sp > 1);
                    Need(extra + 1);
                    MoveTo(_stack[extra], 0);
                    _sp = 0;
                    break;
                }

                case 4:
                {
                    int extra = TakeWidth(_sp > 1);
                    Need(extra + 1);
                    MoveTo(0, _stack[extra]);
                    _sp = 0;
                    break;
                }

                case 5:
                    // A trailing odd operand has no partner and is ignored.
                    for (int i = 0; i + 1 < _sp; i += 2)
                        LineTo(_stack[i], _stack[i + 1]);
                    _sp = 0;
                    break;

                case 6:
                case 7:
                {
                    // Lines alternate axis; operator 6 starts horizontal and 7 vertical, with one
                    // operand per line.
                    bool horizontal = b0 == 6;
                    for (int i = 0; i < _sp; i++)
                    {
                        if (horizontal) LineTo(_stack[i], 0);
                        else LineTo(0, _stack[i]);
                        horizontal = !horizontal;
                    }
                    _sp = 0;
                    break;
                }

                case 8:
                    // Groups of six deltas; any leftover operands that don't fill a group are
                    // dropped.
                    for (int i = 0; i + 5 < _sp; i += 6)
                        CurveTo(_stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3],
                                _stack[i + 4], _stack[i + 5]);
                    _sp = 0;
                    break;

                case 24:
                    // rcurveline.
                    if (_sp < 8)
                        throw new InvalidFontException("CFF rcurveline has too few arguments.");
                    int curves = 0;
                    // Draws curves while at least eight operands remain, leaving the final two for
                    // the line: with 14 operands, two curves use 12 and the line uses the last
                    // two.
                    for (; curves + 6 + 2 <= _sp; curves += 6)
                        CurveTo(_stack[curves], _stack[curves + 1], _stack[curves + 2], _stack[curves + 3],
                                _stack[curves + 4], _stack[curves + 5]);
                    LineTo(_stack[curves], _stack[curves + 1]);
                    _sp = 0;
                    break;

                case 25:
                    // rlinecurve.
                    if (_sp < 8)
                        throw new InvalidFontException("CFF rlinecurve has too few arguments.");
                    // Draws lines while more than six operands remain, leaving the final six for
                    // the curve: with 10 operands, two lines take 4 and the curve takes 6.
                    int lines = 0;
                    for (; lines + 2 + 6 <= _sp; lines += 2)
                        LineTo(_stack[lines], _stack[lines + 1]);
                    CurveTo(_stack[lines], _stack[lines + 1], _stack[lines + 2], _stack[lines + 3],
                            _stack[lines + 4], _stack[lines + 5]);
                    _sp = 0;
                    break;

                case 26:
                {
                    // vvcurveto.
                    int i = 0;
                    float first = 0;
                    // An odd count means a leading dx for the first curve only.
                    if ((_sp & 1) != 0)
                        first = _stack[i++];
                    for (; i + 3 < _sp; i += 4)
                    {
                        // Each curve starts and ends vertically except for the optional first dx.
                        CurveTo(first, _stack[i], _stack[i + 1], _stack[i + 2], 0, _stack[i + 3]);
                        first = 0;
                    }
                    _sp = 0;
                    break;
                }

                case 27:
                {
                    // hhcurveto.
                    int i = 0;
                    float first = 0;
                    if ((_sp & 1) != 0)
                        first = _stack[i++];
                    for (; i + 3 < _sp; i += 4)
                    {
                        // The optional leading value is the first curve's dy; every curve ends
                        // horizontally.
                        CurveTo(_stack[i], first, _stack[i + 1], _stack[i + 2], _stack[i + 3], 0);
                        first = 0;
                    }
                    _sp = 0;
                    break;
                }

                case 30:
                case 31:
                {
                    // vhcurveto / hvcurveto.
                    bool startVertical = b0 == 31;
                    // Curves alternate between horizontal and vertical tangents; operator 31
                    // begins with a horizontal start tangent and 30 with a vertical one.
                    int i = 0;
                    while (_sp - i >= 4)
                    {
                        // Exactly five remaining operands means the last curve, whose fifth value
                        // gives the otherwise zero delta of its end point.
                        bool last = _sp - i == 5;
                        float extra = last ? _stack[i + 4] : 0;
                        if (startVertical)
                            CurveTo(_stack[i], 0, _stack[i + 1], _stack[i + 2], extra, _stack[i + 3]);
                        else
                            CurveTo(0, _stack[i], _stack[i + 1], _stack[i + 2], _stack[i + 3], extra);
                        i += last ? 5 : 4;
                        startVertical = !startVertical;
                    }
                    _sp = 0;
                    break;
                }

                case 10:
                case 29:
                {
                    // callsubr / callgsubr.
                    Need(1);
                    CffTable.Index subrs;
                    if (b0 == 10)
                    {
                        if (!_fd.HasLocalSubrs)
                            throw new InvalidFontException("CFF callsubr without local subroutines.");
                        subrs = _fd.LocalSubrs;
                    }
                    else
                        subrs = _cff.GlobalSubrs;
                    // Stored subroutine numbers are biased, so the operand is shifted by an amount
                    // that depends on the count of the index before lookup.
                    int biased = (int)_stack[--_sp] + Bias(subrs.Count);
                    if (depth + 1 > MaxSubrDepth)
                        throw new InvalidFontException("CFF subroutines are nested too deeply.");
                    // Reads from the same font span as the caller.
                    subrs.Get(s, biased, out int sStart, out int sLen);
                    // Subroutines share the caller's stack, stem count and current point.
                    Execute(s, sStart, sStart + sLen, depth + 1);
                    // An endchar inside the subroutine ends the whole charstring, so the caller
                    // stops too.
                    if (_done)
                        return;
                    break;
                }

                case 11:
                    if (cff2)
                        throw new InvalidFontException("CFF2 charstrings have no return operator.");
                    if (depth == 0)
                        throw new InvalidFontException("CFF return outside a subroutine.");
                    // Ends this Execute level only, resuming the caller right after its call
                    // operator.
                    return;

                case 14:
                    if (cff2)
                        throw new InvalidFontException("CFF2 charstrings have no endchar operator.");
                    // Plain endchar has no operands and seac has four, so a count of 1 or 5 means
                    // a width comes first.
                    int ec = TakeWidth(_sp == 1 || _sp == 5);
                    // Four or more remaining operands select the seac form: offsets of the accent,
                    // then standard codes of the base and accent glyphs.
                    if (_sp - ec >= 4)
                    {
                        // seac.
                        float adx = _stack[ec], ady = _stack[ec + 1];
                        int bchar = (int)_stack[ec + 2];
                        int achar = (int)_stack[ec + 3];
                        ClosePath();
                        Seac(adx, ady, bchar, achar);
                    }
                    else
                        ClosePath();
                    // The stack is cleared and _done set after seac too, since the component runs
                    // overwrite the shared state.
                    _sp = 0;
                    _done = true;
                    return;

                case 15:
                    if (!cff2)
                        throw new InvalidFontException("vsindex is only valid in CFF2.");
                    Need(1);
                    // Changes which region count blend uses for the rest of this charstring.
                    _vsIndex = (int)_stack[--_sp];
                    _sp = 0;
                    break;

                case 16:
                {
                    if (!cff2)
                        throw new InvalidFontException("blend is only valid in CFF2.");
                    Need(1);
                    // n is the number of blended values; below it lie n defaults followed by n
                    // times the region count of deltas.
                    int n = (int)_stack[--_sp];
                    int regions = _cff.GetRegionCount(_vsIndex);
                    long consumed = (long)n * (regions + 1);
                    if (n < 0 || consumed > _sp)
                        throw new InvalidFontException("CFF2 blend operand count is invalid.");
                    // Drops the deltas and keeps the n default values, so the outline is drawn at
                    // the default instance; for n=2 with 3 regions, 8 values shrink to 2.
                    _sp -= (int)consumed - n;
                    break;
                }

                // ---- escaped operators --------------------------------------

                case 12:
                {
                    // The escaped operator code is the byte after 12.
                    if (p >= end)
                        throw new InvalidFontException("CFF escape operator is truncated.");
                    int op = s[p++];
                    Escape(op);
                    break;
                }

                default:
                    throw new InvalidFontException($"Invalid CFF charstring operator {b0}.");
            }
        }
    }

    /// <summary>
    /// Bias grows with the number of subroutines so that stored operands fit compact encodings.
    /// </summary>
    private static int Bias(int count) => count < 1240 ? 107 : count < 33900 ? 1131 : 32768;

    /// <summary>
    /// seac: compose a base glyph with an accent, both looked up by their
    /// standard-encoding code.
    /// </summary>
    private void Seac(float adx, float ady, int bchar, int achar)
    {
        // A component glyph that itself uses seac is rejected, which keeps composition one level
        // deep.
        if (!_allowSeac)
            throw new InvalidFontException("CFF seac components cannot use seac.");

        int baseGlyph = _cff.GlyphForStandardCode(bchar);
        int accentGlyph = _cff.GlyphForStandardCode(achar);
        if (baseGlyph < 0 || accentGlyph < 0)
            throw new InvalidFontException("CFF seac refers to a missing glyph.");

        // Run replaces _fd with the font dict of each component, so the caller's dict is saved and
        // restored here.
        var fd = _fd;
        // The base draws at the origin and the accent at the given offset; both append to the same
        // outline.
        Run(baseGlyph, 0, 0, allowSeac: false);
        Run(accentGlyph, adx, ady, allowSeac: false);
        _fd = fd;
    }

    private void Escape(int op)
    {
        bool cff2 = _cff.IsCff2;
        switch (op)
        {
            // flex: two curves from twelve deltas read from the bottom of the stack; the
            // thirteenth operand is the depth.
            case 35: // flex
                Need(13);
                // Two cubics; the flex depth is ignored for rendering.
                float[] v = _stack;
                CurveTo(v[0], v[1], v[2], v[3], v[4], v[5]);
                CurveTo(v[6], v[7], v[8], v[9], v[10], v[11]);
                _sp = 0;
                return;

            // hflex: seven operands; the second curve takes the negated dy of the first so the
            // curve ends on the starting y.
            case 34: // hflex
                Need(7);
                float[] h = _stack;
                CurveTo(h[0], 0, h[1], h[2], h[3], 0);
                CurveTo(h[4], 0, h[5], -h[2], h[6], 0);
                _sp = 0;
                return;

            // hflex1: nine operands; the final dy is the negated sum of the earlier dy values so
            // the curve returns to the start height.
            case 36: // hflex1
                Need(9);
                float[] h1 = _stack;
                CurveTo(h1[0], h1[1], h1[2], h1[3], h1[4], 0);
                CurveTo(h1[5], 0, h1[6], h1[7], h1[8], -(h1[1] + h1[3] + h1[7]));
                _sp = 0;
                return;

            case 37: // flex1
            {
                Need(11);
                float[] f = _stack;
                // Totals of the first five delta pairs decide which axis the last operand moves.
                float sumX = f[0] + f[2] + f[4] + f[6] + f[8];
                float sumY = f[1] + f[3] + f[5] + f[7] + f[9];
                CurveTo(f[0], f[1], f[2], f[3], f[4], f[5]);
                // If the run is wider than tall, the last value is a dx and dy cancels the
                // vertical total; otherwise it is a dy and dx cancels the horizontal total.
                if (MathF.Abs(sumX) > MathF.Abs(sumY))
                    CurveTo(f[6], f[7], f[8], f[9], f[10], -sumY);
                else
                    CurveTo(f[6], f[7], f[8], f[9], -sumX, f[10]);
                _sp = 0;
                return;
            }
        }

        // ---- Type 2 string operators only (not in CFF2) ---------------------

        if (cff2)
            throw new InvalidFontException($"Invalid CFF2 escape operator {op}.");

        switch (op)
        {
            // Logical and arithmetic operators replace the two top values with one; logical
            // results are 1 or 0.
            case 3:  // and
                Need(2);
                _sp--;
                _stack[_sp - 1] = _stack[_sp - 1] != 0 && _stack[_sp] != 0 ? 1 : 0;
                return;
            case 4:  // or
                Need(2);
                _sp--;
                _stack[_sp - 1] = _stack[_sp - 1] != 0 || _stack[_sp] != 0 ? 1 : 0;
                return;
            case 5:  // not
                Need(1);
                _stack[_sp - 1] = _stack[_sp - 1] == 0 ? 1 : 0;
                return;
            case 9:  // abs
                Need(1);
                _stack[_sp - 1] = MathF.Abs(_stack[_sp - 1]);
                return;
            case 10: // add
                Need(2);
                _sp--;
                // Finite turns an overflow to infinity or a NaN into 0, so later drawing gets a
                // finite number.
                _stack[_sp - 1] = Finite(_stack[_sp - 1] + _stack[_sp]);
                return;
            case 11: // sub
                Need(2);
                _sp--;
                _stack[_sp - 1] = Finite(_stack[_sp - 1] - _stack[_sp]);
                return;
            case 12: // div
                Need(2);
                _sp--;
                // Division by zero pushes 0 instead of infinity.
                _stack[_sp - 1] = _stack[_sp] != 0 ? Finite(_stack[_sp - 1] / _stack[_sp]) : 0;
                return;
            case 14: // neg
                Need(1);
                _stack[_sp - 1] = -_stack[_sp - 1];
                return;
            case 15: // eq
                Need(2);
                _sp--;
                _stack[_sp - 1] = _stack[_sp - 1] == _stack[_sp] ? 1 : 0;
                return;
            case 18: // drop
                Need(1);
                _sp--;
                return;
            case 20: // put
            {
                Need(2);
                int index = (int)_stack[_sp - 1];
                float v = _stack[_sp - 2];
                _sp -= 2;
                // The unsigned cast rejects negative indexes as well as ones past the end.
                if ((uint)index >= _transient.Length)
                    throw new InvalidFontException("CFF put index is out of range.");
                _transient[index] = v;
                return;
            }
            case 21: // get
            {
                Need(1);
                int index = (int)_stack[_sp - 1];
                if ((uint)index >= _transient.Length)
                    throw new InvalidFontException("CFF get index is out of range.");
                _stack[_sp - 1] = _transient[index];
                return;
            }
            case 22: // ifelse
            {
                Need(4);
                float a = _stack[_sp - 4], b = _stack[_sp - 3];
                float c = _stack[_sp - 2], d = _stack[_sp - 1];
                _sp -= 3;
                // Of the four values, the first two are the candidates and the last two are
                // compared: the first value is kept when the third is at most the fourth.
                _stack[_sp - 1] = c <= d ? a : b;
                return;
            }
            case 23: // random
                // Deterministic, so repeated rendering is reproducible.
                _random = _random * 1664525u + 1013904223u;
                // Linear congruential step with unsigned wraparound; the top 24 bits plus one over
                // 2^24 give a value in (0, 1].
                Push(((_random >> 8) + 1) / 16777216f);
                return;
            case 24: // mul
                Need(2);
                _sp--;
                _stack[_sp - 1] = Finite(_stack[_sp - 1] * _stack[_sp]);
                return;
            case 26: // sqrt
                Need(1);
                // Zero or negative input pushes 0.
                _stack[_sp - 1] = _stack[_sp - 1] > 0 ? MathF.Sqrt(_stack[_sp - 1]) : 0;
                return;
            case 27: // dup
                Need(1);
                Push(_stack[_sp - 1]);
                return;
            case 28: // exch
                Need(2);
                (_stack[_sp - 1], _stack[_sp - 2]) = (_stack[_sp - 2], _stack[_sp - 1]);
                return;
            case 29: // index
            {
                Need(1);
                int index = (int)_stack[_sp - 1];
                // A negative index is treated as 0, which copies the value just below the index
                // operand.
                if (index < 0) index = 0;
                if (index >= _sp - 1)
                    throw new InvalidFontException("CFF index operand is out of range.");
                // Index 0 reads the element just below the operand; the check above keeps the read
                // within the stack.
                _stack[_sp - 1] = _stack[_sp - 2 - index];
                return;
            }
            case 30: // roll
            {
                Need(2);
                int count = (int)_stack[_sp - 2], shift = (int)_stack[_sp - 1];
                _sp -= 2;
                // After removing its two operands, roll acts on the top count values, which must
                // all exist.
                if (count < 0 || count > _sp)
                    throw new InvalidFontException("CFF roll operand is out of range.");
                if (count > 1)
                {
                    // A negative shift becomes the equivalent right rotation; with count 3, -1
                    // becomes 2.
                    shift %= count;
                    if (shift < 0)
                        shift += count;
                    // Rotate right by `shift`.
                    Array.Reverse(_stack, _sp - count, count);
                    // Three reversals rotate the block: with count 3 and shift 1, a b c becomes c
                    // b a, then c a b.
                    Array.Reverse(_stack, _sp - count, shift);
                    Array.Reverse(_stack, _sp - count + shift, count - shift);
                }
                return;
            }
            default:
                throw new InvalidFontException($"Invalid CFF escape operator {op}.");
        }
    }

    /// <summary>
    /// Maps NaN and infinities to 0 so arithmetic results stay usable as coordinates.
    /// </summary>
    private static float Finite(float v) =>
        float.IsNaN(v) || float.IsInfinity(v) ? 0 : v;
}
