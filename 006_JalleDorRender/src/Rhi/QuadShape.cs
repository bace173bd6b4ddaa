/*
 * Eight distinct shape codes, 0 through 7, stored as uint values.
 */
namespace JalleDor.Render.Rhi;

public static class QuadShape
{
    public const uint Rect = 0;
    public const uint RoundRect = 1;
    public const uint Ring = 2;
    public const uint Mask = 3;
    public const uint Layer = 4;
    public const uint OuterShadow = 5;
    public const uint InsetShadow = 6;
    public const uint Filter = 7;
}
