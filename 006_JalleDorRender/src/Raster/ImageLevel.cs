namespace JalleDor.Render.Raster;

/// <summary>
/// Immutable pixels of one built mip level, shared across frames through the cache.
/// </summary>
internal sealed class ImageLevel
{
    /// <summary>
    /// Pixels are 4 bytes each, in rows of Width * 4 bytes, as BuildLevel lays them out.
    /// </summary>
    public ImageLevel(byte[] pixels, int width, int height)
    {
        Pixels = pixels;
        Width = width;
        Height = height;
    }

    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
}
