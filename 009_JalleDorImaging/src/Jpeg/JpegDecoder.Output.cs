/*
 * Produces the final image from the decoded component planes. It works one output row at a time:
 * each component's row is fetched into its own pinned buffer through UpsampleRow, then the switch
 * on the color space converts those rows into the bitmap row. The conversion lookup tables stay
 * fixed for the whole loop, so the pointers in ColorTables remain valid. On any failure the partly
 * filled bitmap is disposed before the exception goes on; on success the upright result of
 * ApplyOrientation is returned.
 */
using JalleDor.Graphics;

namespace JalleDor.Imaging.Jpeg;

internal sealed partial class JpegDecoder
{
    /// <summary>
    /// Upsamples and color-converts the decoded planes into an opaque
    /// bitmap, then turns it upright by the Exif orientation.
    /// </summary>
    private unsafe Bitmap Output()
    {
        JpegColorSpace colorSpace = Info.ColorSpace;
        // Rejected before the bitmap is allocated, so an unsupported file costs no pixel memory.
        if (colorSpace == JpegColorSpace.Unknown)
        {
            throw new InvalidDataException("JPEG color space is not supported.");
        }

        var bitmap = new Bitmap(new PixelSize(_width, _height), PixelFormat.Rgba8888);
        try
        {
            int count = _components.Length;
            // One row buffer per component for upsampled rows. Replication writes Width·hScale
            // bytes and the fancy filters 2·Width, so that size (plus slack) covers both.
            byte** rows = stackalloc byte*[4];
            for (int i = 0; i < count; i++)
            {
                Component c = _components[i];
                rows[i] = (byte*)Pin(new byte[c.Width * (_hMax / c.H) + 16]);
            }

            // Filled anew for every y; the converters read entry 0, entries 0 to 2, or entries 0
            // to 3, depending on the color space.
            byte** lines = stackalloc byte*[4];
            fixed (int* crR = CrToR, cbB = CbToB, crG = CrToG, cbG = CbToG)
            fixed (byte* limit = RangeLimit)
            {
                var tables = new ColorTables { CrR = crR, CbB = cbB, CrG = crG, CbG = cbG, Limit = limit + RangeOffset };
                for (int y = 0; y < _height; y++)
                {
                    for (int i = 0; i < count; i++)
                    {
                        lines[i] = UpsampleRow(_components[i], _components[i].PixelsPtr, rows[i], y);
                    }
                    fixed (byte* d = bitmap.GetRow(y))
                    {
                        switch (colorSpace)
                        {
                            case JpegColorSpace.Grayscale:
                                ConvertGray(lines[0], d, _width);
                                break;
                            case JpegColorSpace.YCbCr:
                                ConvertYCbCr(lines[0], lines[1], lines[2], d, _width, tables);
                                break;
                            case JpegColorSpace.Rgb:
                                ConvertRgb(lines[0], lines[1], lines[2], d, _width);
                                break;
                            case JpegColorSpace.Cmyk:
                                ConvertCmyk(lines[0], lines[1], lines[2], lines[3], d, _width);
                                break;
                            // Reached for every color space not listed above; Unknown has already
                            // been thrown out, so this branch is the YCCK conversion.
                            default:
                                ConvertYcck(lines[0], lines[1], lines[2], lines[3], d, _width, tables);
                                break;
                        }
                    }
                }
            }
        }
        catch
        {
            // The bitmap is not yet returned to anyone, so this is the only place it can be
            // released on failure.
            bitmap.Dispose();
            throw;
        }
        // Reached only after every row has been written without an exception.
        bitmap.Invalidate();
        return ApplyOrientation(bitmap);
    }
}
