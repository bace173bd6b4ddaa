using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// A prepared fill source. Shaders write premultiplied colour for a run of
/// contiguous device pixels, so the blend is one code path for every brush kind.
/// </summary>
internal abstract partial class Shader
{
    /// <summary>
    /// Writes premultiplied colour for device pixels starting at (x, y), advancing
    /// along +X. The run form exists so a gradient can evaluate its ramp and
    /// interpolate a whole span instead of paying a full per-pixel setup.
    /// </summary>
    public abstract void Shade(int x, int y, Span<Vector4> destination);

    /// <summary>True when every pixel is one colour and the blend can use a constant source.</summary>
    public virtual bool IsConstant => false;

    public static Vector4 Premultiply(Color c)
    {
        return GradientLut.Premultiply(c);
    }

    /// <summary>
    /// Fills a caller-owned slot instead of allocating, so a solid result is solidSlot itself and
    /// the next Prepare overwrites it. A null brush uses solid; Brush is closed, so the two brush
    /// kinds are all there is.
    /// </summary>
    public static Shader Prepare(
        Brush? brush,
        Color solid,
        in Matrix3x2 deviceTransform,
        SolidShader solidSlot,
        GradientShader gradientSlot,
        GradientLutCache? luts = null)
    {
        return brush switch
        {
            null => SetSolid(solidSlot, Premultiply(solid)),
            SolidColorBrush s => SetSolid(solidSlot, Premultiply(s.Color)),
            GradientBrush g => PrepareGradient(g, deviceTransform, solidSlot, gradientSlot, luts),
        };
    }

    /// <summary>
    /// Sets up the gradient slot with the inverse of brush space to device space. A gradient with
    /// no stops, or whose transform cannot be inverted, paints nothing.
    /// </summary>
    private static Shader PrepareGradient(GradientBrush brush, in Matrix3x2 deviceTransform, SolidShader solidSlot,
        GradientShader gradientSlot, GradientLutCache? luts)
    {
        if (brush.Stops.Count == 0 || !Matrix3x2.Invert(brush.Transform * deviceTransform, out Matrix3x2 inverse))
        {
            return SetSolid(solidSlot, default);
        }
        gradientSlot.Reset(brush, in inverse, luts);
        return gradientSlot;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static SolidShader SetSolid(SolidShader slot, Vector4 premultiplied)
    {
        // This mutates the shared slot, so any earlier return of this slot now shades the new
        // colour.
        slot.Set(premultiplied);
        return slot;
    }
}

/// <summary>
/// One constant colour, as a per-fill object so a brush and a plain colour share one blend.
/// </summary>
internal sealed class SolidShader : Shader
{
    public SolidShader(Vector4 premultiplied)
    {
        Color = premultiplied;
    }

    public Vector4 Color { get; private set; }
    public override bool IsConstant => true;

    /// <summary>
    /// Every pixel gets one colour, so x and y are not used.
    /// </summary>
    public override void Shade(int x, int y, Span<Vector4> destination)
    {
        destination.Fill(Color);
    }

    public void Set(Vector4 premultiplied) => Color = premultiplied;
}
