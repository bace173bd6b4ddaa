/*
 * Immutable snapshot of one scroll axis whose constructor raises the max extent to at least the
 * min and the viewport to at least zero; the physics classes read range and overscroll from it.
 */
using System;

namespace JalleDor.UI;

public readonly struct ScrollMetrics
{
    public ScrollMetrics(double pixels, double minScrollExtent, double maxScrollExtent, double viewportDimension)
    {
        Pixels = pixels;
        MinScrollExtent = minScrollExtent;
        MaxScrollExtent = Math.Max(minScrollExtent, maxScrollExtent);
        ViewportDimension = Math.Max(0d, viewportDimension);
    }

    public double Pixels { get; }
    public double MinScrollExtent { get; }
    public double MaxScrollExtent { get; }
    public double ViewportDimension { get; }

    public bool OutOfRange => Pixels < MinScrollExtent || Pixels > MaxScrollExtent;

    /// <summary>
    /// Signed distance back into range: positive below the min, negative above the max; e.g. pixels
    /// 120 with max 100 gives -20.
    /// </summary>
    public double Overscroll => Pixels < MinScrollExtent
        ? MinScrollExtent - Pixels
        : Pixels > MaxScrollExtent ? MaxScrollExtent - Pixels : 0d;

    public ScrollMetrics WithPixels(double pixels)
        => new(pixels, MinScrollExtent, MaxScrollExtent, ViewportDimension);
}
