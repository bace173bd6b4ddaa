/*
 * Paint kinds 0–5 fit below bit 4, so they never overlap the bits used by SpreadShift.
 */
namespace JalleDor.Render.Rhi;

public static class QuadPaint
{
    public const uint Solid = 0;
    public const uint Linear = 1;
    public const uint Radial = 2;
    public const uint Conic = 3;
    public const uint TwoPointConical = 4;
    public const uint Image = 5;
    public const int SpreadShift = 4;
    /// <summary>
    /// Aliased (bit 8) and Unpremultiplied (bit 9) are separate flag bits.
    /// </summary>
    public const uint Aliased = 0x100;
    public const uint Unpremultiplied = 0x200;
}
