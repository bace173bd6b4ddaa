/*
 * Eight sequential Vector4 fields form one perspective quad instance: 32 floats, 128 bytes,
 * matching SizeInBytes.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace JalleDor.Render.Rhi;

[StructLayout(LayoutKind.Sequential)]
public struct GpuPerspectiveQuadInstance
{
    public Vector4 V0;
    public Vector4 V1;
    public Vector4 V2;
    public Vector4 V3;
    public Vector4 VCoord;
    public Vector4 TexClamp;
    public Vector4 Clip;
    public Vector4 Params;

    public const int SizeInBytes = sizeof(float) * 32;
}
