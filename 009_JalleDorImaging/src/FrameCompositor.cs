using System;

namespace JalleDor.Imaging;

/// <summary>
/// Composites animation frames whose pixels come as unpremultiplied RGBA rectangles, the way GIF
/// and WebP define it: each frame is blended onto the canvas over its bounds, and its disposal is
/// applied before the next frame is drawn.
/// </summary>
internal sealed class FrameCompositor : AnimationCompositor
{
    private readonly AnimationFrame[] _frames;
    private readonly Func<int, byte[]> _decodeFrame;

    /// <summary>The canvas under the last frame, saved when that frame's disposal is Previous.</summary>
    private byte[]? _saved;

    /// <summary>
    /// <paramref name="decodeFrame"/> returns frame i's pixels, Bounds.Width by Bounds.Height,
    /// unpremultiplied RGBA. Frames are decoded when composited, not up front.
    /// </summary>
    public FrameCompositor(PixelSize size, AnimationFrame[] frames, Func<int, byte[]> decodeFrame)
        : base(size)
    {
        _frames = frames;
        _decodeFrame = decodeFrame;
    }

    public override void Reset()
    {
        // The canvas starts fully transparent.
        Array.Clear(Canvas);
        _saved = null;
    }

    public override void Compose(int index)
    {
        byte[] canvas = Canvas;
        int width = CanvasSize.Width;
        if (index > 0)
        {
            AnimationFrame last = _frames[index - 1];
            PixelRect area = Clip(last.Bounds);
            for (int y = area.Y; y < area.Bottom; y++)
            {
                Span<byte> row = canvas.AsSpan((y * width + area.X) * 4, area.Width * 4);
                if (last.Disposal == FrameDisposal.Background)
                {
                    // Browsers clear to transparent rather than to the background color.
                    row.Clear();
                }
                else if (last.Disposal == FrameDisposal.Previous && _saved is not null)
                {
                    _saved.AsSpan((y - area.Y) * area.Width * 4, area.Width * 4).CopyTo(row);
                }
            }
        }

        AnimationFrame frame = _frames[index];
        PixelRect bounds = frame.Bounds;
        PixelRect clip = Clip(bounds);
        _saved = null;
        if (frame.Disposal == FrameDisposal.Previous)
        {
            _saved = new byte[clip.Width * clip.Height * 4];
            for (int y = clip.Y; y < clip.Bottom; y++)
            {
                canvas.AsSpan((y * width + clip.X) * 4, clip.Width * 4)
                      .CopyTo(_saved.AsSpan((y - clip.Y) * clip.Width * 4));
            }
        }

        byte[] pixels = _decodeFrame(index);
        for (int y = clip.Y; y < clip.Bottom; y++)
        {
            int src = ((y - bounds.Y) * bounds.Width + (clip.X - bounds.X)) * 4;
            int dst = (y * width + clip.X) * 4;
            if (frame.Blending == FrameBlending.Source)
            {
                Array.Copy(pixels, src, canvas, dst, clip.Width * 4);
                continue;
            }
            for (int x = 0; x < clip.Width; x++, src += 4, dst += 4)
            {
                BlendOver(pixels, src, canvas, dst);
            }
        }
    }

    /// <summary>
    /// Unpremultiplied source-over (the WebP formula): alpha sa + da(1 - sa), and each color the
    /// alpha-weighted mean of the two.
    /// </summary>
    private static void BlendOver(byte[] s, int si, byte[] d, int di)
    {
        int sa = s[si + 3];
        if (sa == 255 || d[di + 3] == 0)
        {
            s.AsSpan(si, 4).CopyTo(d.AsSpan(di));
            return;
        }
        if (sa == 0)
        {
            return;
        }
        // Weights scaled by 255: the source's is sa * 255, the destination's da * (255 - sa).
        int ws = sa * 255;
        int wd = d[di + 3] * (255 - sa);
        int sum = ws + wd;
        for (int k = 0; k < 3; k++)
        {
            d[di + k] = (byte)((s[si + k] * ws + d[di + k] * wd + sum / 2) / sum);
        }
        d[di + 3] = (byte)((sum + 127) / 255);
    }

    /// <summary><paramref name="r"/> limited to the canvas; empty when it lies outside.</summary>
    private PixelRect Clip(PixelRect r)
    {
        int x0 = Math.Clamp(r.X, 0, CanvasSize.Width);
        int y0 = Math.Clamp(r.Y, 0, CanvasSize.Height);
        int x1 = Math.Clamp(r.Right, x0, CanvasSize.Width);
        int y1 = Math.Clamp(r.Bottom, y0, CanvasSize.Height);
        return new PixelRect(x0, y0, x1 - x0, y1 - y0);
    }
}
