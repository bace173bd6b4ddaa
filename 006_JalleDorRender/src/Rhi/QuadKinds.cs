/*
 * Four sequential 32-bit codes, 16 bytes, describing an instance's shape, paint and blend.
 */
using System.Runtime.InteropServices;

namespace JalleDor.Render.Rhi;

[StructLayout(LayoutKind.Sequential)]
public struct QuadKinds
{
    public uint Shape;
    public uint Paint;
    public uint Reserved;
    public uint Blend;
}
