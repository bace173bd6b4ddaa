/*
 * Immutable payloads for the GPU viewport callbacks. One is built when the viewport becomes ready
 * after layout and carries the element, surface, interop and pixel size. The other is built on
 * each render tick with the surface, pixel size, scale and timestamp.
 */
using JalleDor.Graphics.Interop;
using JalleDor.Platform;
using System;

namespace JalleDor.UI;

/// <summary>GPU 视口就绪时的事件数据。</summary>
public sealed class GpuViewportReadyEventArgs
{
    /// <summary>构造事件数据。</summary>
    public GpuViewportReadyEventArgs(GpuViewportElement element, GpuSurface surface, GpuInteropFeature interop, PixelSize pixelSize)
    {
        // Element and surface are required. Interop may be null, as it is when the root offers no
        // GPU interop.
        Element = element ?? throw new ArgumentNullException(nameof(element));
        Surface = surface ?? throw new ArgumentNullException(nameof(surface));
        Interop = interop;
        PixelSize = pixelSize;
    }

    /// <summary>就绪的视口元素。</summary>
    public GpuViewportElement Element { get; }

    /// <summary>GPU 表面。</summary>
    public GpuSurface Surface { get; }

    /// <summary>GPU 互操作方式。</summary>
    public GpuInteropFeature Interop { get; }

    /// <summary>像素尺寸。</summary>
    public PixelSize PixelSize { get; }
}

/// <summary>GPU 视口每帧的事件数据。</summary>
public sealed class GpuViewportFrameEventArgs
{
    /// <summary>构造事件数据。</summary>
    public GpuViewportFrameEventArgs(GpuSurface surface, PixelSize pixelSize, double scale, TimeSpan timestamp)
    {
        // Only the surface is checked; size, scale and timestamp are stored as given.
        Surface = surface ?? throw new ArgumentNullException(nameof(surface));
        PixelSize = pixelSize;
        Scale = scale;
        Timestamp = timestamp;
    }

    /// <summary>GPU 表面。</summary>
    public GpuSurface Surface { get; }

    /// <summary>本帧像素尺寸。</summary>
    public PixelSize PixelSize { get; }

    /// <summary>本帧缩放比。</summary>
    public double Scale { get; }

    /// <summary>时间戳。</summary>
    public TimeSpan Timestamp { get; }
}
