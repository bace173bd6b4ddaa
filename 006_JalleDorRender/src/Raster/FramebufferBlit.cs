/*
 * Moves a rectangle of 4-byte pixels by (Dx, Dy) inside one bitmap. Both rectangles are clipped to
 * the bitmap, rows are copied in an order that keeps overlapping rows intact, and the count of
 * moved pixels is returned.
 */
using System;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Performs a guarded pixel shift inside one CPU bitmap. The destination is clipped before
/// the source is read, so the move never writes outside the target.
/// </summary>
internal static class FramebufferBlit
{
    public static long Shift(Bitmap target, in FramebufferShift shift)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (shift.IsEmpty)
        {
            return 0;
        }

        var bounds = new PixelRect(0, 0, target.Width, target.Height);
        var source = shift.Source.Intersect(bounds);
        if (source.IsEmpty)
        {
            return 0;
        }

        int dx = shift.Dx;
        int dy = shift.Dy;
        var destination = new PixelRect(source.X + dx, source.Y + dy, source.Width, source.Height)
            .Intersect(bounds);
        if (destination.IsEmpty)
        {
            return 0;
        }

        // Maps the clipped destination back so both rectangles match in size. On a bitmap 100
        // pixels wide, a source spanning x 90..109 with dx 5 clips to 90..99, its destination to
        // 95..99, and the source then to 90..94.
        source = new PixelRect(
            destination.X - dx,
            destination.Y - dy,
            destination.Width,
            destination.Height)
            .Intersect(source);
        if (source.IsEmpty)
        {
            return 0;
        }

        int rowBytes = source.Width * 4;
        // When moving up, rows go top-down, otherwise bottom-up, so each source row is read before
        // any copy overwrites it.
        if (dy < 0)
        {
            for (int y = source.Y; y < source.Bottom; y++)
            {
                var sourceRow = target.GetRow(y).Slice(source.X * 4, rowBytes);
                var targetRow = target.GetRow(y + dy);
                sourceRow.CopyTo(targetRow.Slice((source.X + dx) * 4, rowBytes));
            }
        }
        else
        {
            for (int y = source.Bottom - 1; y >= source.Y; y--)
            {
                var sourceRow = target.GetRow(y).Slice(source.X * 4, rowBytes);
                var targetRow = target.GetRow(y + dy);
                sourceRow.CopyTo(targetRow.Slice((source.X + dx) * 4, rowBytes));
            }
        }

        target.Invalidate();
        // The count is in pixels, widened to long before multiplying.
        return (long)source.Width * source.Height;
    }
}
