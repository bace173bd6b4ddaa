/*
 * Blends a row of float premultiplied source colours into an 8-bit premultiplied row, weighting
 * each pixel by its coverage. BlendRow first offers SrcOver to the Kernels fast path and falls
 * back to a scalar loop that handles SrcOver inline. That loop sends every other mode through
 * Blend, which returns Porter–Duff results directly and otherwise unpremultiplies, applies a
 * per-channel or whole-colour formula, and recomposites. BlendSolidRow reuses BlendRow by filling
 * caller-supplied scratch with one colour.
 */
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Blends premultiplied 8-bit rows under coverage, for Porter–Duff, separable and non-separable blend modes.
/// </summary>
internal static class Blender
{
    private const float ToFloat = 1f / 255f;

    /// <summary>
    /// Compares numeric enum values, so every mode declared at or before Luminosity counts as
    /// supported and the check depends on that declaration order.
    /// </summary>
    public static bool IsSupported(BlendMode mode) => (int)mode <= (int)BlendMode.Luminosity;

    public static void BlendRow(
        Span<byte> dst,
        bool bgra,
        ReadOnlySpan<Vector4> src,
        ReadOnlySpan<float> coverage,
        BlendMode mode)
    {
        if (mode == BlendMode.SrcOver && Kernels.TrySrcOver(dst, bgra, src, coverage))
        {
            return;
        }

        // Source X, Y, Z are red, green, blue; in BGRA rows red sits at byte 2 and blue at byte 0,
        // while green and alpha stay at 1 and 3.
        int ri = bgra ? 2 : 0;
        int bi = bgra ? 0 : 2;
        // Coverage length sets the pixel count, so dst needs four bytes and src one entry per
        // coverage value.
        for (int i = 0; i < coverage.Length; i++)
        {
            float cov = coverage[i];
            if (cov <= 0)
            {
                continue;
            }

            int p = i * 4;
            Vector4 s = src[i];
            if (mode == BlendMode.SrcOver)
            {
                if (cov >= 1 && s.W >= 1)
                {
                    dst[p + ri] = ToByte(s.X);
                    dst[p + 1] = ToByte(s.Y);
                    dst[p + bi] = ToByte(s.Z);
                    dst[p + 3] = 255;
                    continue;
                }

                // Coverage scales the whole premultiplied source before source-over. Example:
                // (0.5, 0, 0, 0.5) at coverage 0.5 becomes (0.25, 0, 0, 0.25), inv is 0.75, and a
                // destination red of 200 gives 0.25 + 200/255 × 0.75 ≈ 0.838 before conversion.
                s *= cov;
                float inv = 1 - s.W;
                dst[p + ri] = ToByte(s.X + dst[p + ri] * ToFloat * inv);
                dst[p + 1] = ToByte(s.Y + dst[p + 1] * ToFloat * inv);
                dst[p + bi] = ToByte(s.Z + dst[p + bi] * ToFloat * inv);
                dst[p + 3] = ToByte(s.W + dst[p + 3] * ToFloat * inv);
                continue;
            }

            var d = new Vector4(dst[p + ri], dst[p + 1], dst[p + bi], dst[p + 3]) * ToFloat;
            Vector4 blended = Blend(s, d, mode);
            if (cov < 1)
            {
                // Partial coverage mixes the old and blended pixel instead of scaling the source,
                // so coverage 0.25 keeps three quarters of the old value.
                blended = Vector4.Lerp(d, blended, cov);
            }

            dst[p + ri] = ToByte(blended.X);
            dst[p + 1] = ToByte(blended.Y);
            dst[p + bi] = ToByte(blended.Z);
            dst[p + 3] = ToByte(blended.W);
        }
    }

    private static Vector4 Blend(Vector4 s, Vector4 d, BlendMode mode)
    {
        switch (mode)
        {
            case BlendMode.Source: return s;
            case BlendMode.Clear: return Vector4.Zero;
            case BlendMode.DestinationIn: return d * s.W;
            case BlendMode.DestinationOut: return d * (1 - s.W);
            case BlendMode.Plus: return Vector4.Min(Vector4.One, s + d);
            case BlendMode.SrcOver: return s + d * (1 - s.W);
        }

        float sa = s.W, da = d.W;
        float a = sa + da - sa * da;
        // Again relies on enum order: modes declared from Hue onward are treated as non-separable.
        if (mode >= BlendMode.Hue)
        {
            var cs = new Vector3(sa > 0 ? s.X / sa : 0, sa > 0 ? s.Y / sa : 0, sa > 0 ? s.Z / sa : 0);
            var cb = new Vector3(da > 0 ? d.X / da : 0, da > 0 ? d.Y / da : 0, da > 0 ? d.Z / da : 0);
            Vector3 b = NonSeparable(cs, cb, mode);
            // Weights the source by the empty part of the destination, the destination by the
            // empty part of the source, and the blended colour by their overlap.
            return new Vector4(
                s.X * (1 - da) + d.X * (1 - sa) + sa * da * b.X,
                s.Y * (1 - da) + d.Y * (1 - sa) + sa * da * b.Y,
                s.Z * (1 - da) + d.Z * (1 - sa) + sa * da * b.Z,
                a);
        }

        return new Vector4(
            Channel(s.X, d.X, sa, da, mode),
            Channel(s.Y, d.Y, sa, da, mode),
            Channel(s.Z, d.Z, sa, da, mode),
            a);
    }

    private static Vector3 NonSeparable(Vector3 cs, Vector3 cb, BlendMode mode) => mode switch
    {
        BlendMode.Hue => SetLuminosity(SetSaturation(cs, Saturation(cb)), Luminosity(cb)),
        BlendMode.Saturation => SetLuminosity(SetSaturation(cb, Saturation(cs)), Luminosity(cb)),
        BlendMode.Color => SetLuminosity(cs, Luminosity(cb)),
        BlendMode.Luminosity => SetLuminosity(cb, Luminosity(cs)),
        _ => cs
    };

    private static float Luminosity(Vector3 c) => 0.3f * c.X + 0.59f * c.Y + 0.11f * c.Z;

    private static float Saturation(Vector3 c) => Max(c) - Min(c);

    private static Vector3 SetLuminosity(Vector3 c, float l)
    {
        float d = l - Luminosity(c);
        return ClipColor(c + new Vector3(d));
    }

    private static Vector3 ClipColor(Vector3 c)
    {
        float l = Luminosity(c);
        float min = Min(c), max = Max(c);
        if (min < 0)
        {
            // Pulls every channel toward the luminosity just far enough that the lowest lands on
            // 0, leaving luminosity unchanged because the weights sum to 1; the max branch does
            // the same so the highest lands on 1.
            c = new Vector3(l) + (c - new Vector3(l)) * (l / (l - min));
        }

        if (max > 1)
        {
            c = new Vector3(l) + (c - new Vector3(l)) * ((1 - l) / (max - l));
        }

        return c;
    }

    private static Vector3 SetSaturation(Vector3 c, float s)
    {
        float min = Min(c);
        float max = Max(c);
        // A grey colour has no hue to keep, so it becomes black.
        if (!(max > min))
        {
            return Vector3.Zero;
        }

        // Maps min to 0, max to s and the middle channel proportionally. Example: (0.2, 0.5, 0.8)
        // with s = 0.3 gives scale 0.5 and (0, 0.15, 0.3); channels tied on min or max all take
        // the end value.
        float scale = s / (max - min);
        return new Vector3(
            c.X == min ? 0 : c.X == max ? s : (c.X - min) * scale,
            c.Y == min ? 0 : c.Y == max ? s : (c.Y - min) * scale,
            c.Z == min ? 0 : c.Z == max ? s : (c.Z - min) * scale);
    }

    private static float Min(Vector3 c) => MathF.Min(c.X, MathF.Min(c.Y, c.Z));
    private static float Max(Vector3 c) => MathF.Max(c.X, MathF.Max(c.Y, c.Z));

    private static float Channel(float cs, float cb, float sa, float da, BlendMode mode)
    {
        float s = sa > 0 ? cs / sa : 0;
        float b = da > 0 ? cb / da : 0;
        // Overlay is HardLight with arguments swapped; ColorDodge and ColorBurn test the backdrop
        // first, so a black backdrop always dodges to 0 and a white one always burns to 1.
        // Example: dodge with s = 0.5, b = 0.25 gives 0.25 / 0.5 = 0.5.
        float m = mode switch
        {
            BlendMode.Multiply => s * b,
            BlendMode.Screen => s + b - s * b,
            BlendMode.Overlay => HardLight(b, s),
            BlendMode.Darken => MathF.Min(s, b),
            BlendMode.Lighten => MathF.Max(s, b),
            BlendMode.ColorDodge => b <= 0 ? 0 : s >= 1 ? 1 : MathF.Min(1, b / (1 - s)),
            BlendMode.ColorBurn => b >= 1 ? 1 : s <= 0 ? 0 : 1 - MathF.Min(1, (1 - b) / s),
            BlendMode.HardLight => HardLight(s, b),
            BlendMode.SoftLight => SoftLight(s, b),
            BlendMode.Difference => MathF.Abs(s - b),
            BlendMode.Exclusion => s + b - 2 * s * b,
            _ => s
        };
        return cs * (1 - da) + cb * (1 - sa) + sa * da * m;
    }

    private static float HardLight(float cs, float cb) =>
        cs <= 0.5f ? cb * 2 * cs : Screen(cb, 2 * cs - 1);

    private static float Screen(float a, float b) => a + b - a * b;

    private static float SoftLight(float cs, float cb)
    {
        if (cs <= 0.5f)
        {
            return cb - (1 - 2 * cs) * cb * (1 - cb);
        }

        // The branches meet at cb = 0.25: the polynomial gives ((4 − 12) × 0.25 + 4) × 0.25 = 0.5,
        // equal to √0.25.
        float d = cb <= 0.25f ? ((16 * cb - 12) * cb + 4) * cb : MathF.Sqrt(cb);
        return cb + (2 * cs - 1) * (d - cb);
    }

    public static void BlendSolidRow(
        Span<byte> dst,
        bool bgra,
        Vector4 color,
        ReadOnlySpan<float> coverage,
        BlendMode mode,
        Span<Vector4> scratch)
    {
        if (mode == BlendMode.SrcOver)
        {
            Kernels.SrcOverSolid(dst, bgra, color, coverage);
            return;
        }

        // Scratch must hold one entry per coverage value, or this range slice throws.
        Span<Vector4> sources = scratch[..coverage.Length];
        sources.Fill(color);
        BlendRow(dst, bgra, sources, coverage, mode);
    }

    private static byte ToByte(float v) => ScalarKernels.ToByte(v);
}
