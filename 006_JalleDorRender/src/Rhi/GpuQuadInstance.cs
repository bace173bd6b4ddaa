/*
 * Ten Vector4 fields hold 40 floats, and the trailing QuadKinds adds four 4-byte uints, giving the
 * 44 four-byte values in SizeInBytes.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace JalleDor.Render.Rhi;

[StructLayout(LayoutKind.Sequential)]
public struct GpuQuadInstance
{
    public Vector4 Bounds;

    public Vector4 Shape;

    public Vector4 RadiiX;
    public Vector4 RadiiY;

    public Vector4 Color;
    public Vector4 Paint0;
    public Vector4 Paint1;

    public Vector4 Texture;

    public Vector4 Clip;
    public Vector4 Extra;

    public QuadKinds Kinds;

    public const int SizeInBytes = sizeof(float) * 44;
}
