using System;
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster
{
    /// <summary>Maps destination pixel centres through the inverse brush transform to gradient positions and samples the
    /// stop LUT. Linear, radial, conic and two-point conical gradients are supported; an opaque pad-spread linear row can be
    /// packed straight into 8-bit pixels with SIMD.</summary>
    internal sealed class GradientShader : Shader
    {
        // 256 entries = 255 segments, one 8-bit quantisation step each.
        private const int LutSize = 256;

        private Matrix3x2 _inverse;
        private Vector4[] _lut = Array.Empty<Vector4>();
        private GradientBrush _brush;
        private SpreadMode _spread;

        // --- precomputed constants (set on Reset) ---
        private Vector2 _start, _axis;        // Linear
        private float _invAxisLenSq;
        private Vector2 _center;              // Radial/Conic
        private float _invRadius, _startAngle;
        private float _sweepBias, _sweepScale = 1f;

        private GradientShape _rowShape;

        // Conical uses the generic shader and sampler because the quadratic selection below is not a single affine ramp.
        private bool _conical;
        private double _fx, _fy;              // focal point
        private double _norm;                 // normalisation: max(|radius|, focal radius, centre distance)
        private double _cdx, _cdy;            // normalised centre delta
        private double _r0, _dr;              // normalised start radius / radius delta
        private double _a;

        // Linear: t = ((pos - start) · axis) * invAxisLenSq ; advance along x is the constant t(1,0).
        // Radial: distance = |pos - center| * invRadius.
        // Conic : t = ((atan2(dy,dx) - startAngle) mod 2π); then sweepBias/sweepScale.

        // Opaque pad-spread linear fast row
        private bool _allStopsOpaque;
        private StopsKey _rowStops;
        [ThreadStatic] private static float[] _tScratch;   // per-thread gradient position scratch, grown on demand

        public GradientShader() { }
        public GradientShader(GradientBrush brush, Matrix3x2 inverse, GradientLutCache? luts = null)
            => Reset(brush, in inverse, luts);

        public void Reset(GradientBrush brush, in Matrix3x2 inverse, GradientLutCache? luts = null)
        {
            _brush = brush;
            _inverse = inverse;
            _spread = brush.Spread;
            // A pooled shader may have been conical for its previous brush, so the flag is cleared
            // before the switch.
            _conical = false;
            // A shared cache supplies both the LUT and the stops key. Otherwise a fresh 256-entry
            // LUT and key are built on each Reset.
            if (luts != null)
                _lut = luts.Get(brush, out _rowStops);
            else
            {
                _lut = new Vector4[LutSize];
                GradientLut.Build(brush.Stops, _lut);
                _rowStops = new StopsKey(brush.Stops).Freeze();
            }
            _allStopsOpaque = brush.AllStopsOpaque;

            switch (brush)
            {
                case LinearGradientBrush lin:
                    _start = (Vector2)lin.Start;
                    _axis = (Vector2)lin.End - _start;
                    {
                        float lenSq = _axis.LengthSquared();
                        // A zero-length axis gives a factor of 0, so every t is 0 instead of
                        // dividing by zero.
                        _invAxisLenSq = lenSq > 1e-12f ? 1f / lenSq : 0f;
                    }
                    // The shape goes into the row-cache key, so it must capture every parameter
                    // that changes the shaded output.
                    _rowShape = GradientShape.Linear(_start.X, _start.Y, _axis.X, _axis.Y, _spread);
                    break;
                case RadialGradientBrush rad when rad.HasFocus:
                    _conical = true;
                    ConicalParameters(rad, out _fx, out _fy, out _norm, out _cdx, out _cdy, out _r0, out _dr, out _a);
                    _rowShape = GradientShape.Conical(_fx, _fy, _norm, _cdx, _cdy, _r0, _dr, _a, _spread);
                    break;
                case RadialGradientBrush rad:
                    _center = (Vector2)rad.Center;
                    // A zero or tiny radius gives 0, and Shade then fills the row with t = 1.
                    _invRadius = rad.Radius > 1e-6f ? 1f / rad.Radius : 0f;
                    _rowShape = GradientShape.Radial(_center.X, _center.Y, _invRadius, _spread);
                    break;
                case ConicGradientBrush con:
                    _center = (Vector2)con.Center;
                    _startAngle = con.StartAngle;
                    con.SweepParameters(out _sweepBias, out _sweepScale);
                    _rowShape = GradientShape.Conic(_center.X, _center.Y, _startAngle, _sweepBias, _sweepScale, _spread);
                    break;
            }
        }

        /// <summary>Releases per-fill references so a pooled shader does not keep the brush alive.</summary>
        public void Clear()
        {
            _brush = null!;          // else a pooled shader retains the caller's brush past the fill
            _lut = Array.Empty<Vector4>();
            _rowStops = default;
        }

        /// <summary>True when this shader is the opaque pad-spread linear mapping that
        /// <see cref="TryShadeAndPackLinearOpaque"/> can pack directly.</summary>
        internal bool CanShadeLinearOpaque => _allStopsOpaque && _brush is LinearGradientBrush
                                               && _spread == SpreadMode.Pad
                                               && System.Runtime.Intrinsics.Vector128.IsHardwareAccelerated && BitConverter.IsLittleEndian
                                               && Kernels.ForcedTier is null && _lut.Length >= 257;

        // --- row-cache key: frozen stops, shape descriptor, inverse transform and the row window. ---
        internal GradientRowKey CreateRowKey(int y, int x, int count, bool bgra)
            => new(in _rowStops, in _rowShape, in _inverse, y, x, count, bgra);

        /// <summary>Two-point conical coefficients, normalised by the largest of radius, focal radius and centre distance
        /// (r0 = fr/norm, dr = (r - fr)/norm).</summary>
        internal static void ConicalParameters(RadialGradientBrush rad, out double fx, out double fy,
                                               out double norm, out double cdx, out double cdy, out double r0, out double dr, out double a)
        {
            fx = rad.FocalPoint.X; fy = rad.FocalPoint.Y;
            double ddx = rad.Center.X - fx, ddy = rad.Center.Y - fy;
            double r = rad.Radius, fr = rad.FocalRadius;
            norm = Math.Max(Math.Max(Math.Abs(r), fr), Math.Sqrt(ddx * ddx + ddy * ddy));
            if (!(norm > 0) || double.IsInfinity(norm)) norm = 1;      // degenerate (zero or infinite) extent: fall back to norm = 1
            cdx = ddx / norm; cdy = ddy / norm; r0 = fr / norm; dr = (r - fr) / norm;
            a = cdx * cdx + cdy * cdy - dr * dr;      // quadratic coefficient; near zero selects the linear case
        }

        internal const double ConicalLinearEpsilon = 1e-5;   // |a| below this: the quadratic degenerates to a linear equation

        /// <summary>Solves the two-point conical equation for t. Returns the larger root whose radius r0 + t·dr is
        /// non-negative, else the smaller one; NaN when no such root exists.</summary>
        internal static double TwoPointConical(double px, double py, double cdx, double cdy,
                                               double r0, double dr, double a)
        {
            // These are b and c of a·t² − 2b·t + c = 0, whose roots are (b ± √(b² − a·c)) / a, as
            // computed below.
            double b = px * cdx + py * cdy + r0 * dr;
            double c = px * px + py * py - r0 * r0;
            if (Math.Abs(a) < ConicalLinearEpsilon)                // linear case → a single root t = c/(2b)
            {
                // With a ≈ 0 and b = 0 there is no t that solves the equation.
                if (b == 0.0) return double.NaN;
                double t = c / (2.0 * b);
                return r0 + t * dr >= 0.0 ? t : double.NaN;
            }
            double disc = b * b - a * c;
            if (disc < 0.0) return double.NaN;                     // no real root
            double s = Math.Sqrt(disc);
            double t1 = (b + s) / a, t2 = (b - s) / a;
            // Preferring the larger root means that where both candidate circles cover a point,
            // the one further along the gradient wins.
            double tHi = Math.Max(t1, t2), tLo = Math.Min(t1, t2);  // larger root first
            if (r0 + tHi * dr >= 0.0) return tHi;                    // r0 + t·dr ≥ 0 (non-negative radius)
            return r0 + tLo * dr >= 0.0 ? tLo : double.NaN;
        }

        public override void Shade(int x, int y, Span<Vector4> destination)
        {
            int n = destination.Length;
            // Scratch is per thread so that shaders on different threads never share it. Its
            // contents are overwritten on every call, and the minimum of 64 avoids regrowing it
            // for short rows.
            var scratch = _tScratch;
            if (scratch == null || scratch.Length < n)
                _tScratch = scratch = new float[Math.Max(n, 64)];
            var tSpan = new Span<float>(scratch, 0, n);

            // This is the centre of column 0 of row y in gradient space. Pixel x + i lies at pos +
            // (x + i)·axisStep, where axisStep is the first matrix column. With an identity
            // inverse and y = 3, pos is (0.5, 3.5).
            Vector2 pos = Vector2.Transform(new Vector2(0.5f, y + 0.5f), _inverse);
            Vector2 axisStep = new(_inverse.M11, _inverse.M12);
            bool pad = _spread == SpreadMode.Pad;

            switch (_brush)
            {
                case LinearGradientBrush:
                    {
                        // For pixel x + i, t = basis + (x + i)·dBasis. For example, Start (0,0)
                        // and End (100,0) give basis 0.005 and dBasis 0.01, so pixel 50 gets t =
                        // 0.505.
                        float basis = ((pos.X - _start.X) * _axis.X + (pos.Y - _start.Y) * _axis.Y) * _invAxisLenSq;
                        float dBasis = (axisStep.X * _axis.X + axisStep.Y * _axis.Y) * _invAxisLenSq;
                        Kernels.Ramp(tSpan, basis, dBasis, pad, x);
                    }
                    break;
                case RadialGradientBrush when _conical:                // two-point conical: root selection per pixel
                    {
                        double k = 1.0 / _norm;
                        for (int i = 0; i < n; i++)
                        {
                            // Work is done in double, relative to the focal point and divided by
                            // norm, so the coordinates match the normalised coefficients.
                            double px = (pos.X + (x + i) * (double)axisStep.X - _fx) * k;
                            double py = (pos.Y + (x + i) * (double)axisStep.Y - _fy) * k;
                            tSpan[i] = (float)TwoPointConical(px, py, _cdx, _cdy, _r0, _dr, _a);
                        }
                    }
                    pad = false;                              // spread is applied below
                    break;
                case RadialGradientBrush:
                    // With no usable radius, every pixel takes the end of the gradient.
                    if (_invRadius > 0f)
                    {
                        Kernels.RadialDistance(tSpan, pos.X - _center.X, pos.Y - _center.Y,
                                               axisStep.X, axisStep.Y, _invRadius, pad, x);
                    }
                    else
                        tSpan.Fill(1f);
                    break;
                case ConicGradientBrush:
                    for (int i = 0; i < n; i++)
                    {
                        float dx = pos.X + (x + i) * axisStep.X - _center.X, dy = pos.Y + (x + i) * axisStep.Y - _center.Y;
                        float angle = MathF.Atan2(dy, dx) - _startAngle;
                        // C# % keeps the sign of the dividend, so negative angles are shifted into
                        // [0, 2π). For example, −π/2 becomes 3π/2, which gives 0.75 before bias
                        // and scale.
                        angle %= 2f * MathF.PI; if (angle < 0f) angle += 2f * MathF.PI;
                        tSpan[i] = (angle / (2f * MathF.PI) - _sweepBias) * _sweepScale;
                    }
                    pad = false;
                    break;
            }

            if (!pad)                                       // pad-spread linear/radial rows are already clamped by their kernels
                for (int i = 0; i < n; i++) tSpan[i] = ApplySpread(tSpan[i]);

            Sample(tSpan, destination);
        }

        /// <summary>Shades a pad-spread linear row of opaque stops and packs it straight into 8-bit RGBA (or BGRA) pixels.
        /// Returns false, writing nothing, when this shader does not qualify.</summary>
        internal unsafe bool TryShadeAndPackLinearOpaque(int x, int y, Span<byte> dst, bool bgra)
        {
            // These checks mirror CanShadeLinearOpaque. Every early return happens before anything
            // is written to dst.
            if (!_allStopsOpaque || _brush is not LinearGradientBrush || _spread != SpreadMode.Pad) return false;
            if (!(System.Runtime.Intrinsics.Vector128.IsHardwareAccelerated && BitConverter.IsLittleEndian) || Kernels.ForcedTier is not null) return false;
            Vector2 pos = Vector2.Transform(new Vector2(0.5f, y + 0.5f), _inverse);
            Vector2 axisStep = new(_inverse.M11, _inverse.M12);
            float basis = ((pos.X - _start.X) * _axis.X + (pos.Y - _start.Y) * _axis.Y) * _invAxisLenSq;
            float dBasis = (axisStep.X * _axis.X + axisStep.Y * _axis.Y) * _invAxisLenSq;
            // non-finite ramps are left to the generic path
            if (!(float.IsFinite(basis) && float.IsFinite(dBasis))) return false;
            // Bytes past the last whole 4-byte pixel are left untouched.
            int n = dst.Length / 4;
            // When s = 1, q is 255 and the lerp reads lut[q + 1] = lut[256]. The 256-entry LUT
            // that Reset builds without a cache therefore never takes this path.
            if (_lut.Length < 257) return false;
            fixed (Vector4* lut = _lut)
            fixed (byte* o = &dst.GetPinnableReference())
            {
                int i = 0;
                var vBasis = System.Runtime.Intrinsics.Vector128.Create(basis);
                var vDB = System.Runtime.Intrinsics.Vector128.Create(dBasis);
                // Lane j holds x + j, so each lane evaluates basis + (x + i + j)·dBasis. The lanes
                // advance by 4 per iteration.
                var offs = System.Runtime.Intrinsics.Vector128.Create(0f, 1f, 2f, 3f) + System.Runtime.Intrinsics.Vector128.Create((float)x);
                var fourStep = System.Runtime.Intrinsics.Vector128.Create(4f);
                var zero = System.Runtime.Intrinsics.Vector128<float>.Zero;
                var one = System.Runtime.Intrinsics.Vector128<float>.One;
                var c255 = System.Runtime.Intrinsics.Vector128.Create(255f);   // LUT scale
                var cC255 = System.Runtime.Intrinsics.Vector128.Create(255f);
                var cHalf = System.Runtime.Intrinsics.Vector128.Create(0.5f);
                var rgba2bgra = System.Runtime.Intrinsics.Vector128.Create((byte)2, 1, 0, 3, 6, 5, 4, 7, 10, 9, 8, 11, 14, 13, 12, 15);
                while (i <= n - 4)
                {
                    // Clamping to [0,1] is the pad spread.
                    var s4 = System.Runtime.Intrinsics.Vector128.Min<float>(System.Runtime.Intrinsics.Vector128.Max<float>(vBasis + offs * vDB, zero), one);
                    var qf = s4 * c255;
                    var qi = System.Runtime.Intrinsics.Vector128.ConvertToInt32(qf);
                    var fr = qf - System.Runtime.Intrinsics.Vector128.ConvertToSingle(qi);
                    int q0 = System.Runtime.Intrinsics.Vector128.GetElement<int>(qi, 0), q1 = System.Runtime.Intrinsics.Vector128.GetElement<int>(qi, 1), q2 = System.Runtime.Intrinsics.Vector128.GetElement<int>(qi, 2), q3 = System.Runtime.Intrinsics.Vector128.GetElement<int>(qi, 3);
                    // four independent LUT lerps; q == 255 reads the guard entry at 256 with a zero fraction
                    var v0 = System.Runtime.Intrinsics.Vector128.AsVector128(lut[q0]); var d0 = System.Runtime.Intrinsics.Vector128.AsVector128(lut[q1]); var x0 = System.Runtime.Intrinsics.Vector128.AsVector128(lut[q2]); var h0 = System.Runtime.Intrinsics.Vector128.AsVector128(lut[q3]);
                    // Each lane's fraction is broadcast so that all four channels of that pixel
                    // interpolate equally.
                    var o0 = v0 + (System.Runtime.Intrinsics.Vector128.AsVector128(lut[q0 + 1]) - v0) * System.Runtime.Intrinsics.Vector128.Create(System.Runtime.Intrinsics.Vector128.GetElement<float>(fr, 0));
                    var o1 = d0 + (System.Runtime.Intrinsics.Vector128.AsVector128(lut[q1 + 1]) - d0) * System.Runtime.Intrinsics.Vector128.Create(System.Runtime.Intrinsics.Vector128.GetElement<float>(fr, 1));
                    var o2 = x0 + (System.Runtime.Intrinsics.Vector128.AsVector128(lut[q2 + 1]) - x0) * System.Runtime.Intrinsics.Vector128.Create(System.Runtime.Intrinsics.Vector128.GetElement<float>(fr, 2));
                    var o3 = h0 + (System.Runtime.Intrinsics.Vector128.AsVector128(lut[q3 + 1]) - h0) * System.Runtime.Intrinsics.Vector128.Create(System.Runtime.Intrinsics.Vector128.GetElement<float>(fr, 3));
                    // QuantizeToByte has clamped every channel to [0,255], so the two narrowing
                    // steps pack four pixels into 16 bytes without wrapping.
                    var packed = System.Runtime.Intrinsics.Vector128.Narrow(
                        System.Runtime.Intrinsics.Vector128.Narrow(QuantizeToByte(o0, cC255, cHalf, zero), QuantizeToByte(o1, cC255, cHalf, zero)),
                        System.Runtime.Intrinsics.Vector128.Narrow(QuantizeToByte(o2, cC255, cHalf, zero), QuantizeToByte(o3, cC255, cHalf, zero)));
                    // The shuffle swaps bytes 0 and 2 of each pixel.
                    if (bgra) packed = System.Runtime.Intrinsics.Vector128.Shuffle(packed, rgba2bgra);
                    System.Runtime.Intrinsics.Vector128.Store(packed, o + i * 4);
                    i += 4;
                    offs += fourStep;
                }
                for (; i < n; i++)
                {
                    // scalar tail: same clamp and lerp per pixel
                    float s = ScalarKernels.Clamp01(basis + (x + i) * dBasis);
                    // For example, s = 0.5 gives qf = 127.5, so the result is halfway between
                    // entries 127 and 128.
                    float qf = s * 255f; int q = (int)qf; var vv = lut[q] + (lut[q + 1] - lut[q]) * (qf - q);
                    o[i * 4] = ScalarKernels.ToByte(bgra ? vv.Z : vv.X);
                    o[i * 4 + 1] = ScalarKernels.ToByte(vv.Y);
                    o[i * 4 + 2] = ScalarKernels.ToByte(bgra ? vv.X : vv.Z);
                    // Alpha is fixed at 255, since this path runs only when every stop is opaque.
                    o[i * 4 + 3] = 255;
                }
            }
            return true;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal static System.Runtime.Intrinsics.Vector128<uint> QuantizeToByte(System.Runtime.Intrinsics.Vector128<float> v, System.Runtime.Intrinsics.Vector128<float> c255,
                                                             System.Runtime.Intrinsics.Vector128<float> cHalf, System.Runtime.Intrinsics.Vector128<float> zero)
        {
            // The value is scaled to the byte range with a half added, then clamped. For example,
            // 1.0 gives 255.5, which clamps to 255.
            v = v * c255 + cHalf; v = System.Runtime.Intrinsics.Vector128.Min<float>(System.Runtime.Intrinsics.Vector128.Max<float>(v, zero), c255);
            return System.Runtime.Intrinsics.Vector128.AsUInt32<int>(System.Runtime.Intrinsics.Vector128.ConvertToInt32(v));
        }

        /// <summary>
        /// Looks each position up in the stop LUT, interpolating between neighbouring entries. A NaN
        /// position (a conical pixel no circle covers) shades transparent.
        /// </summary>
        private void Sample(ReadOnlySpan<float> t, Span<Vector4> destination)
        {
            Vector4[] lut = _lut;
            int last = Math.Min(lut.Length, LutSize) - 1;
            if (last < 0) { destination.Clear(); return; }
            for (int i = 0; i < t.Length; i++)
            {
                float v = t[i];
                if (float.IsNaN(v)) { destination[i] = default; continue; }
                float qf = ScalarKernels.Clamp01(v) * last;
                int q = (int)qf;
                destination[i] = q >= last ? lut[last] : lut[q] + (lut[q + 1] - lut[q]) * (qf - q);
            }
        }

        private float ApplySpread(float t)
        {
            switch (_spread)
            {
                case SpreadMode.Repeat:
                    // The result lies in [0,1). For example, −0.25 becomes 0.75.
                    return t - MathF.Floor(t);
                case SpreadMode.Reflect:
                    // The period is 2, with the second half mirrored. For example, 1.25 becomes
                    // 0.75, and −0.25 becomes 1.75 and then 0.25.
                    float m = t % 2f;
                    if (m < 0f) m += 2f;
                    return m > 1f ? 2f - m : m;
                default:
                    return t < 0f ? 0f : (t > 1f ? 1f : t);
            }
        }
    }
}
