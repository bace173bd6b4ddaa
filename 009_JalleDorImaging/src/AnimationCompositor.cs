using System;
using JalleDor.Graphics;

namespace JalleDor.Imaging;

/// <summary>
/// Composites the frames of an <see cref="AnimatedImage"/> onto its canvas.
/// </summary>
internal abstract class AnimationCompositor
{
    private readonly byte[] _canvas;

    /// <summary>Returns the canvas to its state before the first frame.</summary>
    public abstract void Reset();

    /// <summary>
    /// Composites frame <paramref name="index"/> onto the canvas. After this call
    /// <see cref="Canvas"/> shows what is on screen while frame <paramref name="index"/> is displayed.
    /// </summary>
    public abstract void Compose(int index);

    /// <summary>
    /// With allocateCanvas false the base canvas is an empty array, so the subclass must override
    /// Canvas.
    /// </summary>
    protected AnimationCompositor(PixelSize size, bool allocateCanvas = true)
    {
        CanvasSize = size;
        // checked, so width * height * 4 beyond int range throws OverflowException instead of
        // wrapping.
        _canvas = allocateCanvas ? new byte[checked(size.Width * size.Height * 4)] : Array.Empty<byte>();
    }

    public PixelSize CanvasSize { get; }

    /// <summary>
    /// The composited canvas, unpremultiplied RGBA. This is what is on screen while the last frame
    /// composited is displayed.
    /// </summary>
    public virtual byte[] Canvas => _canvas;

    /// <summary>Writes the canvas into <paramref name="destination"/>, premultiplying on the way.</summary>
    public virtual void CopyTo(Bitmap destination)
    {
        // Read once, because an override may build a new array on every access.
        byte[] canvas = Canvas;
        int width = CanvasSize.Width;
        bool bgra = destination.Format == PixelFormat.Bgra8888;

        for (int y = 0; y < CanvasSize.Height; y++)
        {
            Span<byte> row = destination.GetRow(y);
            int src = y * width * 4;
            // Bounded by the destination row, so the destination width must equal the canvas
            // width.
            for (int x = 0; x < row.Length; x += 4, src += 4)
            {
                int r = canvas[src + 0];
                int g = canvas[src + 1];
                int b = canvas[src + 2];
                int a = canvas[src + 3];
                // Opaque pixels skip the multiply. For example, r = 200 and a = 128 gives (25600 +
                // 127) / 255 = 100.
                if (a != 255)
                {
                    // Round to nearest rather than truncate.
                    r = (r * a + 127) / 255;
                    g = (g * a + 127) / 255;
                    b = (b * a + 127) / 255;
                }

                // Swapped after premultiplying, because alpha scales each channel the same way.
                if (bgra)
                {
                    (r, b) = (b, r);
                }

                row[x + 0] = (byte)r;
                row[x + 1] = (byte)g;
                row[x + 2] = (byte)b;
                row[x + 3] = (byte)a;
            }
        }
    }
}
