// STAND-IN: a plain GPU device for machines with no GPU (such as this one). It is NOT a renderer.
// It accepts everything the RHI calls, so GpuRenderBackend's own code (FrameRecorder ->
// FrameGraph -> FrameEncoder -> RHI) runs end to end: textures are CPU byte arrays that take
// uploads, copies and a render pass's clear; buffers keep the uploaded bytes; passes count their
// draw calls without drawing anything; submissions complete at once; readbacks copy texture bytes.
using JalleDor.Graphics;
using JalleDor.Render.Rhi;

namespace JalleDor.Render.StubGpu;

/// <summary>The stand-in device. Counters say what the GPU path asked of it.</summary>
public sealed class StubGpuDevice(int maxTextureSize = 8192, bool supportsPerspectiveQuad = true) : GpuDevice
{
    public override string Name => "Stub GPU (not a renderer)";
    public override string Api => "Stub";
    public override GpuCapabilities Capabilities { get; } =
        new(maxTextureSize, supportsGpuTimestamps: false, supportsPerspectiveQuad: supportsPerspectiveQuad);

    public int TexturesCreated { get; internal set; }
    public int RenderPasses { get; internal set; }
    public int DrawCalls { get; internal set; }
    public int Submissions { get; internal set; }
    public int Presents { get; internal set; }
    public long UploadBytes { get; internal set; }

    public override GpuTexture CreateTexture(in GpuTextureDesc desc)
    {
        TexturesCreated++;
        return new StubTexture(desc.Width, desc.Height, desc.Format, desc.Usage);
    }

    public override GpuSwapchain CreateSwapchain(NativeSurface surface) => new StubSwapchain(surface.Size);
    public override GpuCommandList BeginCommands() => new StubCommandList(this);
    /// <summary>
    /// Returns at once, since no work here is ever pending; a GPU device's wait blocks until the
    /// queued work finishes.
    /// </summary>
    public override void WaitIdle() { }
    public override void Dispose() { }
}

/// <summary>A texture held in CPU memory, rows tightly packed.</summary>
public sealed class StubTexture(int width, int height, GpuTextureFormat format, GpuTextureUsage usage)
    : GpuTexture(width, height, format, usage)
{
    public int RowBytes => Width * BytesPerPixel(Format);
    public byte[] Pixels { get; private set; } = new byte[width * height * BytesPerPixel(format)];

    internal void CopyRect(PixelRect rect, Span<byte> destination, int destinationRowBytes)
    {
        int bpp = BytesPerPixel(Format);
        for (int y = 0; y < rect.Height; y++)
            Pixels.AsSpan((rect.Y + y) * RowBytes + rect.X * bpp, rect.Width * bpp)
                .CopyTo(destination.Slice(y * destinationRowBytes));
    }

    protected override void Release() => Pixels = [];
}

internal sealed class StubBuffer(byte[] data) : GpuBuffer(data.Length)
{
    public byte[] Data { get; private set; } = data;
    protected override void Release() => Data = [];
}

internal sealed class StubCommandList(StubGpuDevice device) : GpuCommandList
{
    public override GpuBufferRange Upload(ReadOnlySpan<byte> data, int alignment = 256)
    {
        device.UploadBytes += data.Length;
        return new GpuBufferRange(new StubBuffer(data.ToArray()), 0, data.Length);
    }

    public override void UploadTexture(GpuTexture texture, PixelRect region, ReadOnlySpan<byte> data, int rowBytes)
    {
        var t = (StubTexture)texture;
        int bpp = GpuTexture.BytesPerPixel(t.Format);
        device.UploadBytes += (long)region.Width * region.Height * bpp;
        for (int y = 0; y < region.Height; y++)
            data.Slice(y * rowBytes, region.Width * bpp).CopyTo(t.Pixels.AsSpan((region.Y + y) * t.RowBytes + region.X * bpp));
    }

    public override void CopyTexture(GpuTexture source, PixelRect sourceRect, GpuTexture destination, int destinationX, int destinationY)
    {
        var d = (StubTexture)destination;
        ((StubTexture)source).CopyRect(sourceRect,
            d.Pixels.AsSpan(destinationY * d.RowBytes + destinationX * GpuTexture.BytesPerPixel(d.Format)), d.RowBytes);
    }

    public override GpuRenderPass BeginRenderPass(in GpuRenderPassDesc desc)
    {
        device.RenderPasses++;
        var target = (StubTexture)desc.Target;
        // Only 4-byte formats are cleared here; any other format keeps its previous bytes, where a
        // GPU clear would overwrite them.
        if (desc.Load == GpuLoadAction.Clear && GpuTexture.BytesPerPixel(target.Format) == 4)
        {
            // The clear is the one thing a pass does here: premultiplied, in the texture's byte order.
            var c = desc.ClearColor;
            byte r = ToByte(c.R * c.A), g = ToByte(c.G * c.A), b = ToByte(c.B * c.A), a = ToByte(c.A);
            uint packed = target.Format == GpuTextureFormat.Bgra8Unorm
                ? (uint)(b | g << 8 | r << 16 | a << 24)
                : (uint)(r | g << 8 | b << 16 | a << 24);
            System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(target.Pixels.AsSpan()).Fill(packed);
        }
        return new StubRenderPass(device, target);
    }

    public override GpuReadback ReadTexture(GpuTexture texture, PixelRect rect)
    {
        var t = (StubTexture)texture;
        int rowBytes = rect.Width * GpuTexture.BytesPerPixel(t.Format);
        var bytes = new byte[rowBytes * rect.Height];
        t.CopyRect(rect, bytes, rowBytes);
        return new StubReadback(rect.Size, t.Format, bytes);
    }

    /// <summary>
    /// Only counts the call; no image reaches the surface.
    /// </summary>
    public override void Present(GpuSwapchain swapchain) => device.Presents++;

    public override GpuSubmission Submit()
    {
        device.Submissions++;
        return new StubSubmission();
    }

    public override void Dispose() { }

    private static byte ToByte(float v) => (byte)(Math.Clamp(v, 0f, 1f) * 255f + 0.5f);
}

/// <summary>Takes bindings and counts draws; draws nothing.</summary>
internal sealed class StubRenderPass(StubGpuDevice device, GpuTexture target) : GpuRenderPass
{
    public override GpuTexture Target => target;
    public override void SetPipeline(GpuPipelineKind kind, GpuBlendState blend) { }
    public override void SetScissor(PixelRect rect) { }
    public override void SetTexture(int slot, GpuTexture texture, GpuSamplerFilter filter = GpuSamplerFilter.Nearest) { }
    public override void SetBuffer(int slot, in GpuBufferRange range) { }
    public override void SetUniforms(int slot, ReadOnlySpan<byte> data) { }
    public override void DrawInstanced(int vertexCount, int instanceCount, int firstInstance) => device.DrawCalls++;
    public override void End() { }
}

internal sealed class StubSubmission : GpuSubmission
{
    public override bool IsCompleted => true;
    public override void Wait() { }
    /// <summary>
    /// No timing is measured, in line with the capabilities reporting no GPU timestamps.
    /// </summary>
    public override TimeSpan? GpuTime => null;
}

internal sealed class StubReadback(PixelSize size, GpuTextureFormat format, byte[] bytes) : GpuReadback(size, format)
{
    public override void CopyTo(Span<byte> destination, int destinationRowBytes)
    {
        for (int y = 0; y < Size.Height; y++)
            bytes.AsSpan(y * RowBytes, RowBytes).CopyTo(destination.Slice(y * destinationRowBytes));
    }

    public override void Dispose() { }
}

internal sealed class StubSwapchain(PixelSize size) : GpuSwapchain
{
    private StubTexture _texture = Create(size);
    public override PixelSize Size => new(_texture.Width, _texture.Height);
    public override GpuTextureFormat Format => GpuTextureFormat.Bgra8Unorm;

    public override void Resize(PixelSize size)
    {
        _texture.Dispose();
        _texture = Create(size);
    }

    /// <summary>
    /// Hands out the same texture every frame, with no rotation through several back buffers.
    /// </summary>
    public override GpuTexture AcquireNextTexture() => _texture;

    protected override void Release() => _texture.Dispose();

    private static StubTexture Create(PixelSize size) =>
        new(Math.Max(1, size.Width), Math.Max(1, size.Height), GpuTextureFormat.Bgra8Unorm,
            GpuTextureUsage.RenderTarget | GpuTextureUsage.Sampled);
}
