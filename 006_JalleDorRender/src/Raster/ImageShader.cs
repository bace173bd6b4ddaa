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
        // Holds one source: the level when given, otherwise the bitmap, so a built level leaves
        // the bitmap unreferenced.
        _bitmap = level is null ? bitmap : null;
        _level = level;
        _map = plan.DeviceToTexel;
        var pr = plan.ClampRect;
        _x0 = pr.X;
        _y0 = pr.Y;
        // Inclusive last index: a clamp rect of width w gives x1 = w - 1.
        _x1 = pr.Right - 1;
        _y1 = pr.Bottom - 1;
        _nearest = plan.Sampling == ImageSampling.Nearest;
        _opacity = opacity;
    }

    /// <summary>
    /// Dropping the references lets a reused instance hold no pixels between uses.
    /// </summary>
    public void Clear()
    {
        _bitmap = null;
        _level = null;
    }

    // NaN clamps to lo.
    private static int ClampIndex(float v, int lo, int hi)
    {
        // Truncates: 3.7 gives 3; -0.5 with lo = 0 gives 0.
        return v > lo ? (v >= hi ? hi : (int)v) : lo;
    }

    private static unsafe Vector4 Texel(byte* basePtr, int rowBytes, int x, int y)
    {
        var p = basePtr + (long)y * rowBytes + x * 4;
        return new Vector4(p[0], p[1], p[2], p[3]);
    }

}
