using System;
using JalleDor.Graphics;

namespace JalleDor.Render.Raster;

/// <summary>
/// Writes coverage into a float mask laid out in rows of <c>rect.Width</c> starting at the rect's
/// origin. Pixels outside the rect are dropped. With a clip, its masks multiply the coverage
/// first, so the mask holds the intersection of the shape and the clip.
/// </summary>
internal sealed class MaskSink : CoverageSink
{
    private readonly float[] _mask;
    private readonly PixelRect _rect;
    private readonly ClipState? _clip;

    public MaskSink(float[] mask, PixelRect rect, ClipState? clip = null)
    {
        _mask = mask;
        _rect = rect;
        _clip = clip;
    }

    public override void Row(int y, int x, Span<float> coverage)
    {
        if (y < _rect.Y || y >= _rect.Bottom) { return; }
        int start = Math.Max(x, _rect.X);
        int end = Math.Min(x + coverage.Length, _rect.Right);
        if (end <= start) { return; }
        Span<float> dst = _mask.AsSpan((y - _rect.Y) * _rect.Width + (start - _rect.X), end - start);
        coverage.Slice(start - x, end - start).CopyTo(dst);
        if (_clip is not null && _clip.HasMaskAt(y)) { _clip.Apply(y, start, dst); }
    }
}

/// <summary>
/// Writes coverage as bytes into a shared 8-bit page: pixel (x, y) of the area lands at
/// <c>offset + (y - area.Y) * stride + (x - area.X)</c>. Reset rebinds one instance to a new slot.
/// </summary>
internal sealed class ByteMaskSink : CoverageSink
{
    private byte[] _buffer = Array.Empty<byte>();
    private int _offset, _stride;
    private PixelRect _area;

    public ByteMaskSink Reset(byte[] buffer, int offset, int stride, PixelRect area)
    {
        _buffer = buffer;
        _offset = offset;
        _stride = stride;
        _area = area;
        return this;
    }

    public override void Row(int y, int x, Span<float> coverage)
    {
        if (y < _area.Y || y >= _area.Bottom) { return; }
        int start = Math.Max(x, _area.X);
        int end = Math.Min(x + coverage.Length, _area.Right);
        int row = _offset + (y - _area.Y) * _stride - _area.X;
        for (int i = start; i < end; i++) { _buffer[row + i] = ScalarKernels.ToByte(coverage[i - x]); }
    }

    public override void Run(int y, int x, int length, float coverage)
    {
        if (y < _area.Y || y >= _area.Bottom) { return; }
        int start = Math.Max(x, _area.X);
        int end = Math.Min(x + length, _area.Right);
        if (end <= start) { return; }
        _buffer.AsSpan(_offset + (y - _area.Y) * _stride + (start - _area.X), end - start).Fill(ScalarKernels.ToByte(coverage));
    }
}
