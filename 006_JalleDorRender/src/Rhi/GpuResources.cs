/*
 * Describes and holds GPU resources: a validated texture description, a disposable base that
 * releases native state once, and texture, buffer, buffer-range and swapchain types that backends
 * subclass.
 */
namespace JalleDor.Render.Rhi;

public readonly struct GpuTextureDesc
{
    public GpuTextureDesc(int width, int height, GpuTextureFormat format, GpuTextureUsage usage, string? label = null)
    {
        // Both dimensions must be at least 1; format, usage and label are stored unchecked.
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        Width = width;
        Height = height;
        Format = format;
        Usage = usage;
        Label = label;
    }

    public int Width { get; }
    public int Height { get; }
    public GpuTextureFormat Format { get; }
    public GpuTextureUsage Usage { get; }
    public string? Label { get; }
}

public abstract class GpuResource : IDisposable
{
    public bool IsDisposed { get; private set; }

    public void Dispose()
    {
        if (IsDisposed)
        {
            return;
        }

        // The flag is set before Release runs, so repeated Dispose calls release once, and a
        // Release that throws is not retried.
        IsDisposed = true;
        Release();
    }

    protected abstract void Release();
}

public abstract class GpuTexture(int width, int height, GpuTextureFormat format, GpuTextureUsage usage) : GpuResource
{
    public int Width { get; } = width;
    public int Height { get; } = height;
    public PixelSize Size => new(Width, Height);
    public GpuTextureFormat Format { get; } = format;
    public GpuTextureUsage Usage { get; } = usage;

    /// <summary>
    /// R8Unorm is 1 byte and Rgba16Float 8; every other format is counted as 4.
    /// </summary>
    public static int BytesPerPixel(GpuTextureFormat format) => format switch
    {
        GpuTextureFormat.R8Unorm => 1,
        GpuTextureFormat.Rgba16Float => 8,
        _ => 4
    };
}

public abstract class GpuBuffer(int length) : GpuResource
{
    public int Length { get; } = length;
}

/// <summary>
/// Offset and length are stored as given; nothing here relates them to the buffer's Length.
/// </summary>
public readonly struct GpuBufferRange(GpuBuffer buffer, int offset, int length)
{
    public GpuBuffer Buffer { get; } = buffer;
    public int Offset { get; } = offset;
    public int Length { get; } = length;
}

public abstract class GpuSwapchain : GpuResource
{
    public abstract PixelSize Size { get; }
    public abstract GpuTextureFormat Format { get; }
    public abstract void Resize(PixelSize size);
    public abstract GpuTexture AcquireNextTexture();
}
