using System;
using System.Collections.Generic;
using JalleDor.Graphics;

namespace JalleDor.Imaging;

/// <summary>
/// A single frame's placement and delay inside an animation.
/// </summary>
public sealed class AnimationFrame
{
    internal AnimationFrame(int index, PixelRect bounds, TimeSpan duration,
                            FrameDisposal disposal, FrameBlending blending)
    {
        Index = index;
        Bounds = bounds;
        Duration = duration;
        Disposal = disposal;
        Blending = blending;
    }

    /// <summary>Frame index within the animation.</summary>
    public int Index { get; }

    /// <summary>Where this frame's pixels are placed on the canvas, in canvas pixels.</summary>
    public PixelRect Bounds { get; }

    /// <summary>How long the frame stays on screen before advancing.</summary>
    public TimeSpan Duration { get; }

    /// <summary>What to do with the canvas after this frame.</summary>
    public FrameDisposal Disposal { get; }

    /// <summary>How the frame's pixels blend onto the canvas.</summary>
    public FrameBlending Blending { get; }
}

/// <summary>
/// A decoded animation: a fixed-size canvas plus a list of frames to composite onto it in order.
/// </summary>
/// <remarks>
/// <para>
/// GIF and WebP both stack partial-size frames onto a canvas using disposal and blending methods.
/// This type stores the parsed frame list and can replay a stream from the start. After rendering a
/// frame, the next frame resumes from that point.
/// </para>
/// <para>
/// The decoder produces one of these for every file. A still decodes to one frame with a zero
/// duration, so callers check <see cref="FrameCount"/> instead of branching on a separate type.
/// </para>
/// </remarks>
public sealed class AnimatedImage
{
    private readonly AnimationCompositor _compositor;
    private readonly AnimationFrame[] _frames;

    /// <summary>Index of the last frame composited, or -1 when nothing has been rendered.</summary>
    private int _current = -1;

    /// <summary>
    /// The frames array is kept as given, not copied, so callers must not change it after
    /// construction.
    /// </summary>
    internal AnimatedImage(PixelSize size, int loopCount, AnimationFrame[] frames,
                           AnimationCompositor compositor, Color? backgroundColor = null)
    {
        Size = size;
        LoopCount = loopCount;
        _frames = frames;
        _compositor = compositor;
        BackgroundColor = backgroundColor;

        // Summed once here because frames never change. For example, three 100 ms frames give a
        // TotalDuration of 300 ms, and a still's single zero-length frame gives zero.
        long total = 0;
        foreach (AnimationFrame frame in frames)
        {
            total += frame.Duration.Ticks;
        }

        TotalDuration = TimeSpan.FromTicks(total);
    }

    /// <summary>Canvas size. Every frame is composited onto a canvas of this size.</summary>
    public PixelSize Size { get; }

    /// <summary>Canvas width in pixels.</summary>
    public int Width => Size.Width;

    /// <summary>Canvas height in pixels.</summary>
    public int Height => Size.Height;

    /// <summary>How the animation repeats.</summary>
    public int LoopCount { get; }

    /// <summary>
    /// Background color of the canvas, or <see langword="null"/> when none is given.
    /// </summary>
    public Color? BackgroundColor { get; }

    /// <summary>The frames in display order.</summary>
    public IReadOnlyList<AnimationFrame> Frames => _frames;

    /// <summary>Frame count. One for a still image.</summary>
    public int FrameCount => _frames.Length;

    /// <summary>
    /// Sum of all frame durations: the length of one pass through the animation. Zero for a still.
    /// </summary>
    public TimeSpan TotalDuration { get; }

    /// <summary>
    /// Renders frame <paramref name="index"/> and returns the composited canvas as a new premultiplied
    /// <see cref="Bitmap"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Rendering forward by one frame of an animation the caller plays in order composites a single
    /// layer. Seeking backwards replays from the start.
    /// </para>
    /// <para>
    /// The returned bitmap is independent of this stream and must be disposed by the caller.
    /// </para>
    /// </remarks>
    public Bitmap RenderFrame(int index)
    {
        // Disposed on any failure, such as an out-of-range index or a corrupt frame, so the bitmap
        // never leaks. On success, ownership passes to the caller.
        var canvas = new Bitmap(Size, PixelFormat.Rgba8888);
        try
        {
            RenderFrame(index, canvas);
            return canvas;
        }
        catch
        {
            canvas.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Renders frame <paramref name="index"/> into an existing bitmap instead of allocating one.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Playback code should render into one reusable bitmap: allocating and disposing a
    /// canvas at display rate stresses the garbage collector for no reason.
    /// </para>
    /// <para>
    /// <paramref name="destination"/> must be the same size as the animation and its
    /// <see cref="Bitmap.Format"/> decides the channel order of the premultiplied pixels written.
    /// </para>
    /// </remarks>
    public void RenderFrame(int index, Bitmap destination)
    {
        if (destination is null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        // Checked before Seek, so a mismatched destination leaves the playback position untouched.
        if (destination.Size != Size)
        {
            throw new ArgumentException("Destination size must match the animation canvas.",
                                        nameof(destination));
        }

        Seek(index);
        // The compositor decides premultiplication and channel order from the destination's
        // format.
        _compositor.CopyTo(destination);
    }

    /// <summary>
    /// Renders frame <paramref name="index"/> and returns the canvas as unpremultiplied RGBA bytes.
    /// </summary>
    public byte[] RenderFrameRgba(int index)
    {
        Seek(index);
        // Cloned because later frames are composited onto this same buffer. A caller writing into
        // it would corrupt every following frame.
        return (byte[])_compositor.Canvas.Clone();
    }

    /// <summary>
    /// Composites the canvas forward to frame <paramref name="index"/> (replaying from the start when
    /// seeking backwards). An equal index is a no-op: the canvas is already there.
    /// </summary>
    private void Seek(int index)
    {
        // The uint cast rejects negatives in the same comparison, because -1 becomes 4294967295.
        if ((uint)index >= (uint)_frames.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        if (index == _current)
        {
            return;
        }

        try
        {
            // Disposal cannot be undone, so going backwards replays from frame 0. _current < 0
            // covers the first render and recovery after a failed compose.
            if (index < _current || _current < 0)
            {
                // Cleared before Reset, so a throwing Reset still leaves the stream marked as
                // unrendered.
                _current = -1;
                _compositor.Reset();
            }

            while (_current < index)
            {
                // Frames are composited strictly in order, because each one builds on the canvas
                // the previous one left.
                _compositor.Compose(_current + 1);
                _current++;
            }
        }
        catch (Exception ex)
        {
            // The canvas may now hold a half-composited frame. Marking it unknown forces the next
            // Seek to start over from Reset.
            _current = -1;
            // Only unanticipated failures become InvalidDataException. Every other exception
            // passes through unchanged.
            if (DecodeGuard.IsInternalFailure(ex))
            {
                throw DecodeGuard.Wrap("Image", ex);
            }

            throw;
        }
    }

    /// <summary>Wraps a decoded still as a one-frame animation.</summary>
    internal static AnimatedImage FromStill(Bitmap bitmap)
    {
        // A zero duration makes TotalDuration of a still zero, and the loop count is 1.
        var frame = new AnimationFrame(0, new PixelRect(0, 0, bitmap.Width, bitmap.Height),
                                       TimeSpan.Zero, FrameDisposal.None, FrameBlending.Source);

        // StillCompositor copies the pixels, so the caller may dispose the bitmap as soon as this
        // returns.
        return new AnimatedImage(bitmap.Size, 1, new[] { frame }, new StillCompositor(bitmap));
    }

    internal static AnimatedImage FromRgba(byte[] rgba, PixelSize size)
    {
        var frame = new AnimationFrame(0, new PixelRect(0, 0, size.Width, size.Height),
                                       TimeSpan.Zero, FrameDisposal.None, FrameBlending.Source);
        return new AnimatedImage(size, 1, new[] { frame }, new RgbaCompositor(rgba, size));
    }

    /// <summary>
    /// Composites a still from unpremultiplied RGBA bytes. The bytes already are the composite.
    /// </summary>
    private sealed class RgbaCompositor : AnimationCompositor
    {
        public RgbaCompositor(byte[] rgba, PixelSize size) : base(size)
        {
            // Copied, so the caller's array may change later. It must not be longer than width *
            // height * 4 bytes, or CopyTo throws ArgumentException.
            rgba.CopyTo(Canvas, 0);
        }

        /// <summary>
        /// Nothing to undo, because Compose never changes the canvas.
        /// </summary>
        public override void Reset()
        {
        }

        public override void Compose(int index)
        {
        }
    }

    /// <summary>
    /// Composites a still from a <see cref="Bitmap"/>. The bitmap's pixels already are the composite.
    /// </summary>
    private sealed class StillCompositor : AnimationCompositor
    {
        private readonly byte[] _premultiplied;
        /// <summary>
        /// No base canvas is allocated: Canvas is overridden to derive its bytes from
        /// _premultiplied.
        /// </summary>
        public StillCompositor(Bitmap bitmap) : base(bitmap.Size, allocateCanvas: false)
        {
            int width = bitmap.Width;

            // checked, so an oversized bitmap throws OverflowException instead of allocating a
            // wrapped, too-small buffer.
            _premultiplied = new byte[checked(width * bitmap.Height * 4)];
            // Stored in RGBA order whatever the source format, so BGRA rows have R and B swapped.
            bool bgra = bitmap.Format == PixelFormat.Bgra8888;
            for (int y = 0; y < bitmap.Height; y++)
            {
                Span<byte> scan = bitmap.GetRow(y);
                Span<byte> dst = _premultiplied.AsSpan(y * width * 4, width * 4);
                scan.CopyTo(dst);
                if (bgra)
                {
                    for (int i = 0; i < dst.Length; i += 4)
                    {
                        (dst[i], dst[i + 2]) = (dst[i + 2], dst[i]);
                    }
                }
            }
        }

        public override byte[] Canvas
        {
            get
            {
                // A new array on every read, unpremultiplied from the stored pixels. Read it once
                // per use rather than per pixel.
                var result = new byte[_premultiplied.Length];
                for (int i = 0; i < result.Length; i += 4)
                {
                    int a = _premultiplied[i + 3];
                    for (int k = 0; k < 3; k++)
                    {
                        int v = _premultiplied[i + k];
                        // a = 0 and a = 255 keep the value as stored. Otherwise it rounds to
                        // nearest: v = 64, a = 128 gives (16320 + 64) / 128 = 128. Math.Min caps
                        // the result at 255 when v exceeds a.
                        result[i + k] = (byte)(a is 0 or 255 ? v : Math.Min(255, (v * 255 + a / 2) / a));
                    }

                    result[i + 3] = (byte)a;
                }

                return result;
            }
        }

        public override void Reset()
        {
        }

        public override void Compose(int index)
        {
        }

        /// <summary>
        /// Copies the stored premultiplied bytes directly. This skips an unpremultiply and
        /// premultiply round trip that would lose precision at low alpha.
        /// </summary>
        public override void CopyTo(Bitmap destination)
        {
            PixelSize size = CanvasSize;
            int width = size.Width;
            // The destination's format, not the source's, decides whether R and B are swapped.
            bool bgra = destination.Format == PixelFormat.Bgra8888;

            for (int y = 0; y < size.Height; y++)
            {
                Span<byte> dst = destination.GetRow(y);
                _premultiplied.AsSpan(y * width * 4, width * 4).CopyTo(dst);
                if (bgra)
                {
                    for (int i = 0; i < dst.Length; i += 4)
                    {
                        (dst[i], dst[i + 2]) = (dst[i + 2], dst[i]);
                    }
                }
            }
        }
    }
}
