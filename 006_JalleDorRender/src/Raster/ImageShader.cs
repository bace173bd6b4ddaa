/*
 * Fills a span of premultiplied colour vectors for one row of device pixels by mapping each pixel
 * centre through a plan's device-to-texel matrix and sampling either a prebuilt mip level or the
 * source bitmap directly. Reset copies the plan's map, its clamp rectangle as inclusive bounds,
 * the sampling mode and the opacity, and picks the pixel source: the level when one is given,
 * otherwise the bitmap. Clear drops both sources, so Shade writes zero vectors until the next
 * Reset.
 */
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Shader for an image fill over one mip level, point-sampled when
/// <see cref="ImageSampling.Nearest"/>. <see cref="Reset"/> reuses an instance in place.
/// </summary>
internal sealed class ImageShader : Shader
{
    private Bitmap? _bitmap;
    private ImageLevel? _level;
    private Matrix3x2 _map;
    private int _x0, _y0, _x1, _y1;
    private bool _nearest;
    private float _opacity;

    public ImageShader() { }

    public ImageShader(in ImagePlan plan, Bitmap bitmap, ImageLevel? level, float opacity)
    {
        Reset(plan, bitmap, level, opacity);
    }

    public void Reset(in ImagePlan plan, Bitmap bitmap, ImageLevel? level, float opacity)
    {
        // With a level supplied the bitmap is not held, so Shade reads the level's RGBA bytes and
        // never swaps channels.
        _bitmap = level is null ? bitmap : null;
        _level = level;
        _map = plan.DeviceToTexel;
        var pr = plan.ClampRect;
        _x0 = pr.X;
        _y0 = pr.Y;
        // Bounds are inclusive: a clamp rect with X=2 and width 10 gives _x0=2 and _x1=11.
        _x1 = pr.Right - 1;
        _y1 = pr.Bottom - 1;
        _nearest = plan.Sampling == ImageSampling.Nearest;
        _opacity = opacity;
    }

    public void Clear()
    {
        _bitmap = null;
        _level = null;
    }

    /// <summary>
    /// Maps each pixel centre through the device-to-texel map and samples the level (RGBA) or the
    /// bitmap (RGBA or BGRA) at it, nearest or bilinear with edge clamping, scaled by opacity.
    /// The stored pixels are premultiplied, so the result is too.
    /// </summary>
    public override unsafe void Shade(int x, int y, Span<Vector4> destination)
    {
        byte[]? levelPixels = _level?.Pixels;
        Bitmap? bitmap = _bitmap;
        if (levelPixels is null && bitmap is null) { destination.Clear(); return; }
        int rowBytes = levelPixels is not null ? _level!.Width * 4 : bitmap!.RowBytes;
        // Level buffers are already RGBA, so only a BGRA bitmap has its first and third channels
        // exchanged.
        bool swap = levelPixels is null && bitmap!.Format == PixelFormat.Bgra8888;
        // Texel bytes are 0..255, so one multiply both normalises to 0..1 and applies opacity.
        float scale = _opacity / 255f;
        Matrix3x2 m = _map;
        fixed (byte* levelPtr = levelPixels)
        {
            byte* basePtr = levelPixels is not null ? levelPtr : (byte*)bitmap!.Address;
            float py = y + 0.5f;
            for (int i = 0; i < destination.Length; i++)
            {
                float px = x + i + 0.5f;
                float u = px * m.M11 + py * m.M21 + m.M31;
                float v = px * m.M12 + py * m.M22 + m.M32;
                Vector4 c;
                if (_nearest)
                {
                    c = Texel(basePtr, rowBytes, ClampIndex(MathF.Floor(u), _x0, _x1), ClampIndex(MathF.Floor(v), _y0, _y1));
                }
                else
                {
                    // Half-texel shift puts integer coordinates on texel centres: u=3.7 gives
                    // su=3.2, blending texels 3 and 4 with weight 0.2 toward 4.
                    float su = u - 0.5f, sv = v - 0.5f;
                    float fx0 = MathF.Floor(su), fy0 = MathF.Floor(sv);
                    float tx = su - fx0, ty = sv - fy0;
                    // A NaN or infinite coordinate leaves the fraction outside 0..1; resetting it
                    // to 0 makes the lerp use only the clamped first texel.
                    if (!(tx >= 0f && tx <= 1f)) { tx = 0f; }
                    if (!(ty >= 0f && ty <= 1f)) { ty = 0f; }
                    int x0 = ClampIndex(fx0, _x0, _x1), x1 = ClampIndex(fx0 + 1f, _x0, _x1);
                    int y0 = ClampIndex(fy0, _y0, _y1), y1 = ClampIndex(fy0 + 1f, _y0, _y1);
                    Vector4 top = Vector4.Lerp(Texel(basePtr, rowBytes, x0, y0), Texel(basePtr, rowBytes, x1, y0), tx);
                    Vector4 bottom = Vector4.Lerp(Texel(basePtr, rowBytes, x0, y1), Texel(basePtr, rowBytes, x1, y1), tx);
                    c = Vector4.Lerp(top, bottom, ty);
                }
                c *= scale;
                destination[i] = swap ? new Vector4(c.Z, c.Y, c.X, c.W) : c;
            }
        }
        // Keeps the bitmap reachable until all reads through its raw address have finished.
        if (bitmap is not null) { GC.KeepAlive(bitmap); }
    }

    // NaN clamps to lo.
    private static int ClampIndex(float v, int lo, int hi)
    {
        // Comparisons with NaN are false, so NaN falls to lo; values at or past hi, including
        // +infinity, give hi.
        return v > lo ? (v >= hi ? hi : (int)v) : lo;
    }

    private static unsafe Vector4 Texel(byte* basePtr, int rowBytes, int x, int y)
    {
        var p = basePtr + (long)y * rowBytes + x * 4;
        return new Vector4(p[0], p[1], p[2], p[3]);
    }

}
