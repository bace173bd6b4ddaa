using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Identity of one mip buffer: source bitmap, its version, the level-0 region and the level.
/// </summary>
internal readonly struct ImageKey : IEquatable<ImageKey>
{
    public Bitmap Bitmap { get; }
    public long Version { get; }

    /// <summary>Pixel rectangle of level 0 this buffer represents.</summary>
    public PixelRect Region { get; }

    public int Level { get; }

    public ImageKey(Bitmap bitmap, long version, PixelRect region, int level)
    {
        Bitmap = bitmap;
        Version = version;
        Region = region;
        Level = level;
    }

    /// <summary>
    /// Bitmaps compare by reference, so two equal-looking bitmaps never share a buffer; a new
    /// Version makes an old entry miss.
    /// </summary>
    public bool Equals(ImageKey o)
        => ReferenceEquals(Bitmap, o.Bitmap) && Version == o.Version
        && Region == o.Region && Level == o.Level;

    public override bool Equals(object? obj) => obj is ImageKey k && Equals(k);

    /// <summary>
    /// Identity hash, matching the reference comparison in Equals.
    /// </summary>
    public override int GetHashCode()
        => HashCodeCompat.Combine(
            HashCodeCompat.Combine(KeyHash.Seed, System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Bitmap)),
            Version.GetHashCode(), Region.GetHashCode(), Level);
}
