using System;
using System.Numerics;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>Converts cached bitmap pixels into destination vectors, one bitmap row per shaded row. The bitmap's
/// column 0 / row 0 sit at the destination offset given on <see cref="Reset"/>; BGRA bitmaps are swizzled to RGBA.</summary>
internal sealed class BitmapRowShader : Shader
{
    private Bitmap _bitmap;
    private int _offsetX;              // destination x of bitmap column 0
    private int _offsetY;              // destination y of bitmap row 0

    public BitmapRowShader()
    {
    }

    public BitmapRowShader(Bitmap bitmap, int offsetX, int offsetY) => Reset(bitmap, offsetX, offsetY);

    public void Reset(Bitmap bitmap, int offsetX, int offsetY)
    {
        _bitmap = bitmap;
        _offsetX = offsetX;
        _offsetY = offsetY;
    }

    public void Clear() => _bitmap = null!;

    public override unsafe void Shade(int x, int y, Span<Vector4> destination)
    {
        // Destination row y reads bitmap row y - offsetY. For example, y = 12 with offsetY = 10
        // reads row 2. Reset must have supplied a bitmap first, since Clear nulls it.
        var row = _bitmap.GetRow(y - _offsetY);
        // Byte offset at 4 bytes per pixel. For example, x = 10 with offsetX = 4 starts at byte
        // 24, which is pixel 6.
        int srcPx = (x - _offsetX) * 4;                           // first window pixel on the bitmap grid
        bool bgra = _bitmap.Format == PixelFormat.Bgra8888;
        int count = destination.Length;
        const float inv255 = 1f / 255f;

        fixed (byte* rowPtr = &row.GetPinnableReference())
        fixed (Vector4* dst = &destination.GetPinnableReference())
        {
            byte* src = rowPtr + srcPx;
            for (int i = 0; i < count; i++, src += 4)
            {
                // Each channel scales so that 255 maps to 1.0. Alpha is copied as stored, with no
                // premultiplication here.
                float c0 = src[0] * inv255, c1 = src[1] * inv255, c2 = src[2] * inv255, a = src[3] * inv255;
                dst[i] = bgra ? new Vector4(c2, c1, c0, a) : new Vector4(c0, c1, c2, a);
            }
        }
    }
}
