using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;

namespace JalleDor.Render.Raster;

/// <summary>
/// Per-command decisions a renderer makes before producing any output: the device-to-texel map,
/// the mip level, the level-0 crop and the clamp rectangle. Linear sampling draws from a mip chosen by
/// the rounded log2 of the device-to-image spacing; mip levels are averaged in byte space.
/// </summary>
internal readonly struct ImagePlan
{
    /// <summary>Highest mip level.</summary>
    public const int MaxLevel = 15;

    public ImagePlan(Matrix3x2 deviceToTexel, int level, PixelRect crop, PixelRect clampRect, ImageSampling sampling)
    {
        DeviceToTexel = deviceToTexel;
        Level = level;
        Crop = crop;
        ClampRect = clampRect;
        Sampling = sampling;
    }

    public Matrix3x2 DeviceToTexel { get; }
    public int Level { get; }

    /// <summary>Pixel rectangle of level 0 this plan covers.</summary>
    public PixelRect Crop { get; }

    /// <summary>Clamp rectangle in sampled-image space: the crop at level 0, otherwise the whole level buffer.</summary>
    public PixelRect ClampRect { get; }

    public ImageSampling Sampling { get; }

    /// <summary>Plans <paramref name="c"/>. False when nothing is drawable.</summary>
    public static bool TryCreate(in DrawImageCmd c, int imageWidth, int imageHeight,
        in Matrix3x2 ctm, int minLevel, out ImagePlan plan, int maxLevel = MaxLevel)
    {
        plan = default;
        // Zero or negative image size, empty or non-finite rects, and opacity outside (0, 1] all
        // mean nothing to draw.
        if (!IsValid(c) || imageWidth <= 0 || imageHeight <= 0) return false;

        var srcClip = c.Src.Intersect(new Rect(0, 0, imageWidth, imageHeight));
        if (srcClip.IsEmpty) return false;
        // Round out to whole pixels, then intersect again so the crop stays inside the image
        // whatever the rounding yields.
        var crop = PixelRect.RoundOut(srcClip).Intersect(new PixelRect(0, 0, imageWidth, imageHeight));
        if (crop.IsEmpty) return false;

        // A singular transform has no inverse, so device pixels cannot be mapped back to the
        // image.
        if (!Matrix3x2.Invert(ctm, out var d2d)) return false;

        // dst(X,Y) -> (X*sx + Src.X - Dst.X*sx, Y*sy + Src.Y - Dst.Y*sy).
        var sx = c.Src.Width / c.Dst.Width;
        var sy = c.Src.Height / c.Dst.Height;
        var dstToTex = new Matrix3x2(sx, 0, 0, sy,
            c.Src.X - c.Dst.X * sx, c.Src.Y - c.Dst.Y * sy);
        // System.Numerics multiplies row vectors, so d2d applies first: device to destination
        // space, then destination to texel.
        var deviceToTexel = d2d * dstToTex;
        // An extreme Src/Dst ratio or transform can overflow to infinity or NaN; refuse rather
        // than sample with it.
        if (!IsFinite(deviceToTexel)) return false;

        var sampling = c.Sampling == ImageSampling.Nearest ? ImageSampling.Nearest : ImageSampling.Linear;
        // Nearest starts at level 0; minLevel below can still raise it.
        var level = sampling == ImageSampling.Linear ? LevelFor(deviceToTexel) : 0;
        level = Math.Min(Math.Max(level, minLevel), maxLevel);
        // ceil(log2(longer side of crop)): level 0 when the windowed crop itself is <= 1 px.
        level = Math.Min(level, CeilLog2(Math.Max(crop.Width, crop.Height)));

        // Level 0 samples the bitmap itself, so coordinates stay in image space and the clamp is
        // the crop.
        if (level == 0)
        {
            plan = new ImagePlan(deviceToTexel, 0, crop, crop, sampling);
            return true;
        }

        var s = 1f / (1 << level);
        // Maps texel t to (t - crop origin) / 2^level; at level 2, texel crop.X + 8 lands on level
        // x = 2.
        var deviceToLevel = deviceToTexel * new Matrix3x2(s, 0, 0, s, -crop.X * s, -crop.Y * s);
        LevelSize(crop, level, out var w, out var h);
        plan = new ImagePlan(deviceToLevel, level, crop, new PixelRect(0, 0, w, h), sampling);
        return true;
    }

    public static bool IsValid(in DrawImageCmd c) =>
        c.Src.IsFinite && c.Dst.IsFinite && !c.Src.IsEmpty && !c.Dst.IsEmpty
        && c.Opacity > 0 && c.Opacity <= 1;

    /// <summary>
    /// Mip level for a device-to-image map: log2 of the larger axis spacing, rounded to the nearest
    /// integer, 0 below sqrt(2) and capped at <see cref="MaxLevel"/>.
    /// </summary>
    public static int LevelFor(in Matrix3x2 deviceToImage)
    {
        var x = Math.Sqrt((double)deviceToImage.M11 * deviceToImage.M11 + (double)deviceToImage.M12 * deviceToImage.M12);
        var y = Math.Sqrt((double)deviceToImage.M21 * deviceToImage.M21 + (double)deviceToImage.M22 * deviceToImage.M22);
        var m = Math.Max(x, y);
        // Below sqrt(2) log2 rounds to 0; the negated test also sends NaN to level 0.
        if (!(m >= 1.41421356)) return 0;
        // Rounds half up: spacing 3 gives log2 1.585, level 2; spacing 2.8 gives 1.485, level 1.
        var level = Math.Floor(Math.Log(m, 2d) + 0.5);
        return level >= MaxLevel ? MaxLevel : (int)level;
    }

    /// <summary>ceil(log2(longer side of crop)): level 0 when the windowed crop itself is <= 1 px.</summary>
    private static int CeilLog2(int v)
    {
        // v <= 1 gives 0; v = 5 gives 3, since 8 is the first power of two >= 5.
        var level = 0;
        while (level < MaxLevel && (1 << level) < v) level++;
        return level;
    }

    /// <summary>Level <paramref name="level"/> dimensions of <paramref name="crop"/>: ceil(W/2^level) x ceil(H/2^level).</summary>
    public static void LevelSize(PixelRect crop, int level, out int width, out int height)
    {
        int s = 1 << level;
        width = (crop.Width + s - 1) / s;
        height = (crop.Height + s - 1) / s;
    }

    private static bool IsFinite(in Matrix3x2 m)
        => IsFinite(m.M11) && IsFinite(m.M12) && IsFinite(m.M21) && IsFinite(m.M22)
        && IsFinite(m.M31) && IsFinite(m.M32);

    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// Builds level <paramref name="level"/> pixels for <paramref name="crop"/> by averaging each
    /// 2^level x 2^level block of source bytes, rounding half up; blocks cut by the crop's edge average
    /// only the pixels they hold. The output is RGBA: a BGRA source has its R and B channels swapped.
    /// </summary>
    public static unsafe byte[] BuildLevel(Bitmap image, PixelRect crop, int level, out int width, out int height)
    {
        LevelSize(crop, level, out width, out height);
        var pixels = new byte[checked(width * height * 4)];
        var s = 1 << level;
        var bgra = image.Format == PixelFormat.Bgra8888;
        // Sums are long because one block can hold up to 2^30 pixels at 255 each, past int range.
        var rowSums = new long[width * 4];
        var rowCounts = new int[width];
        var src = (byte*)image.Address;
        for (int y = 0; y < height; y++)
        {
            Array.Clear(rowSums, 0, rowSums.Length);
            Array.Clear(rowCounts, 0, rowCounts.Length);
            int sy = crop.Y + y * s;
            int yEnd = Math.Min(crop.Bottom, sy + s);
            for (int py = sy; py < yEnd; py++)
            {
                var row = src + py * (long)image.RowBytes;
                for (int px = crop.X; px < crop.Right; px++)
                {
                    // Source column to block column: at level 1 with crop.X = 3, px 3 and 4 both
                    // go to x = 0.
                    int x = (px - crop.X) >> level;
                    var p = row + px * 4;
                    var o = x * 4;
                    rowSums[o] += p[0];
                    rowSums[o + 1] += p[1];
                    rowSums[o + 2] += p[2];
                    rowSums[o + 3] += p[3];
                    rowCounts[x]++;
                }
            }
            var dst = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                var n = rowCounts[x];
                var o = x * 4;
                if (n == 0) { dst += 4; continue; }
                // Half-up rounding: sum 3 over n = 2 gives (3 + 1) / 2 = 2.
                var b = (byte)((rowSums[o] + (n >> 1)) / n);
                var g = (byte)((rowSums[o + 1] + (n >> 1)) / n);
                var r = (byte)((rowSums[o + 2] + (n >> 1)) / n);
                var a = (byte)((rowSums[o + 3] + (n >> 1)) / n);
                // Channel 0 is read into b, which is blue for a BGRA source; any other source has
                // channel 0 moved to r and channel 2 to b.
                if (!bgra) (r, b) = (b, r);
                pixels[dst] = r;
                pixels[dst + 1] = g;
                pixels[dst + 2] = b;
                pixels[dst + 3] = a;
                dst += 4;
            }
        }
        // Keeps image reachable until the raw-pointer reads above are done.
        GC.KeepAlive(image);
        return pixels;
    }
}
