/*
 * Sequential layout of four Vector4 fields, so SizeInBytes is 16 floats, 64 bytes.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace JalleDor.Render.Rhi;

[StructLayout(LayoutKind.Sequential)]
public struct GpuClipShape
{
    public Vector4 Rect;
    public Vector4 RadiiX;
    public Vector4 RadiiY;
    public Vector4 Flags;

    public const int SizeInBytes = sizeof(float) * 16;
}
