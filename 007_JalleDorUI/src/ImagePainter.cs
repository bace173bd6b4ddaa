/*
 * Maps the image-rendering keyword to a sampling mode and draws bitmaps with it: CrispEdges and
 * Pixelated pick nearest-neighbour, all other values linear.
 */
using System.Threading;
using JalleDor.Css.Values;
using JalleDor.Graphics;

namespace JalleDor.UI;

/// <summary>Interpolation for an image's -awa-image-rendering keyword.</summary>
internal static class ImagePainter
{
    /// <summary>
    /// Incremented with Interlocked, so concurrent painters don't lose counts.
    /// </summary>
    internal static long DrawRequests;
    public static ImageSampling SamplingFor(CssImageRendering rendering)
        => rendering is CssImageRendering.CrispEdges or CssImageRendering.Pixelated
            ? ImageSampling.Nearest
            : ImageSampling.Linear;

    public static void DrawBitmap(DrawingContext dc, Bitmap bitmap, Rect source, Rect destination, CssImageRendering rendering)
    {
        Interlocked.Increment(ref DrawRequests);
        dc.DrawImage(bitmap, source, destination, SamplingFor(rendering));
    }
}
