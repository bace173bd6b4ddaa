/*
 * Says whether a shape radius is a length or a side keyword.
 */
namespace JalleDor.Css.Values
{
    public enum CssShapeRadiusKind : byte { Length, ClosestSide, FarthestSide }
}
