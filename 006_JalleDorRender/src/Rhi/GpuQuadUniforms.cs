/*
 * Pairs two Vector4 uniform values with named binding slot numbers. InstanceSlot and
 * CoverageTextureSlot share 0, and ClipShapeSlot and ClipTextureSlot share 2.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace JalleDor.Render.Rhi;

[StructLayout(LayoutKind.Sequential)]
public struct GpuQuadUniforms
{
    public const int Slot = 1;
    public const int InstanceSlot = 0;
    public const int CoverageTextureSlot = 0;
    public const int GradientTextureSlot = 1;
    public const int ClipShapeSlot = 2;
    public const int ClipTextureSlot = 2;
    public const int DstTextureSlot = 3;
    public const int VertexCount = 4;

    public Vector4 Target;

    public Vector4 Dst;
}
