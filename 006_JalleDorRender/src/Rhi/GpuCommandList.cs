/*
 * Abstract interface for recording GPU work: buffer and texture uploads, texture copies, render
 * passes, readbacks and presentation, ending in Submit, whose GpuSubmission lets the caller poll
 * or wait for completion. A render pass takes pipeline, scissor, bindings and uniforms before
 * DrawInstanced and is closed with End.
 */
using JalleDor.Graphics.Interop;

namespace JalleDor.Render.Rhi;

public abstract class GpuCommandList : IDisposable
{
    public abstract GpuBufferRange Upload(ReadOnlySpan<byte> data, int alignment = 256);
    public abstract void UploadTexture(
        GpuTexture texture,
        PixelRect region,
        ReadOnlySpan<byte> data,
        int rowBytes);
    public abstract void CopyTexture(
        GpuTexture source,
        PixelRect sourceRect,
        GpuTexture destination,
        int destinationX,
        int destinationY);
    public abstract GpuRenderPass BeginRenderPass(in GpuRenderPassDesc desc);
    public abstract GpuReadback ReadTexture(GpuTexture texture, PixelRect rect);
    public abstract void Present(GpuSwapchain swapchain);
    public abstract GpuSubmission Submit();
    public abstract void Dispose();

    /// <summary>
    /// Backends without external synchronisation report the acquire as succeeded and make release a
    /// no-op.
    /// </summary>
    public virtual bool AcquireExternalSync(GpuTexture texture, in ExternalGpuFrameSync sync) => true;

    public virtual void ReleaseExternalSync(GpuTexture texture, in ExternalGpuFrameSync sync)
    {
    }
}

public readonly struct GpuRenderPassDesc(GpuTexture target, GpuLoadAction load, Color clearColor = default)
{
    /// <summary>
    /// A null target is rejected when the description is built rather than when a pass begins.
    /// </summary>
    public GpuTexture Target { get; } = target ?? throw new ArgumentNullException(nameof(target));
    public GpuLoadAction Load { get; } = load;
    public Color ClearColor { get; } = clearColor;
}

public abstract class GpuRenderPass
{
    public abstract GpuTexture Target { get; }
    public abstract void SetPipeline(GpuPipelineKind kind, GpuBlendState blend);
    public abstract void SetScissor(PixelRect rect);
    public abstract void SetTexture(int slot, GpuTexture texture, GpuSamplerFilter filter = GpuSamplerFilter.Nearest);
    public abstract void SetBuffer(int slot, in GpuBufferRange range);
    public abstract void SetUniforms(int slot, ReadOnlySpan<byte> data);
    public abstract void DrawInstanced(int vertexCount, int instanceCount, int firstInstance);
    public abstract void End();
}

public abstract class GpuSubmission
{
    public abstract bool IsCompleted { get; }
    public abstract void Wait();
    public abstract TimeSpan? GpuTime { get; }
}

public abstract class GpuReadback(PixelSize size, GpuTextureFormat format) : IDisposable
{
    public PixelSize Size { get; } = size;
    public GpuTextureFormat Format { get; } = format;
    /// <summary>
    /// Rows are tightly packed: 100 pixels of Rgba16Float make 800 bytes, while CopyTo takes its
    /// own destination stride so callers can copy into wider rows.
    /// </summary>
    public int RowBytes => Size.Width * GpuTexture.BytesPerPixel(Format);

    public abstract void CopyTo(Span<byte> destination, int destinationRowBytes);
    public abstract void Dispose();
}
