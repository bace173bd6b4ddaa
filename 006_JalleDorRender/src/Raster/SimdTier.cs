namespace JalleDor.Render.Raster;

/// <summary>
/// SIMD tier the software rasterizer runs at. Ordered by width.
/// </summary>
internal enum SimdTier
{
    /// <summary>
    /// Each tier's value is its position, from Scalar at 0 to Vector256 at 3.
    /// </summary>
    Scalar,
    Vector,
    Vector128,
    Vector256,
}
