/*
 * Turns bitmap regions into sampled GPU textures and caches them by bitmap, version, region and
 * level in an LRU cache whose callback disposes an entry's texture. On a miss, Get creates the
 * texture and queues the pixels. Level 0 keeps a reference to the bitmap region, while other
 * levels build a downsampled RGBA buffer on the CPU at once. Upload later copies every queued
 * entry into its texture and empties the queue. BeginFrame resets the per-frame byte count that
 * Get checks.
 */
using JalleDor.Graphics;
using JalleDor.Render.Raster;
using JalleDor.Render.Rhi;

namespace JalleDor.Render.Gpu.Atlas;

/// <summary>
/// Whole images uploaded once as BGRA textures (or pre-downsampled RGBA for smoothed crops), LRU-cached on the
/// bitmap's version stamp. The bytes uploaded per frame are capped; images past the cap are skipped.
/// </summary>
internal sealed class ImageTextures : IDisposable
{
    public const long BudgetBytes = 256L << 20;
    /// <summary>
    /// An 8192x4096 image is 8192 * 4096 * 4 = 134,217,728 bytes, exactly this cap, so FitsSize
    /// accepts it when the device allows 8192 texels.
    /// </summary>
    public const long MaxTextureBytes = 128L << 20;
    public const long MaxUploadBytesPerFrame = 256L << 20;

    private readonly GpuDevice _device;
    private readonly ImageLruCache<Entry> _cache;
    private long _uploadedThisFrame;
    /// <summary>
    /// Entries made by Get whose pixels have not yet been copied; Upload drains this list.
    /// </summary>
    private readonly List<Entry> _pending = [];

    public ImageTextures(GpuDevice device)
    {
        _device = device;
        _cache = new ImageLruCache<Entry>(BudgetBytes, e => e.Texture.Dispose());
    }

    public int Count => _cache.Count;
    public long Bytes => _cache.Bytes;
    public long Builds => _cache.Builds;
    public int MaxTextureSize => _device.Capabilities.MaxTextureSize;

    public void BeginFrame(long frame)
    {
        _cache.BeginFrame(frame);
        _uploadedThisFrame = 0;
    }

    public bool FitsSize(int width, int height)
    {
        int max = MaxTextureSize;
        return width <= max && height <= max && (long)width * height * 4 <= MaxTextureBytes;
    }

    public Entry? Get(Bitmap image, in ImagePlan plan, PixelRect region, ref long work, out string? failure)
    {
        failure = null;
        // The version is part of the key, so a bitmap whose stamp changes misses and gets a new
        // entry.
        var key = new ImageKey(image, image.Version, region, plan.Level);
        if (_cache.TryGet(key, out var entry))
            return entry;

        int levelWidth, levelHeight;
        if (plan.Level == 0)
        {
            levelWidth = region.Width;
            levelHeight = region.Height;
        }
        else
        {
            ImagePlan.LevelSize(plan.Crop, plan.Level, out levelWidth, out levelHeight);
        }
        // Counted at the level's size: a 1000x500 region at level 0 costs 2,000,000 bytes.
        long bytes = (long)levelWidth * levelHeight * 4;
        // The charge is made when the texture is created, before any upload, and cache hits add
        // nothing to it.
        if (_uploadedThisFrame + bytes > MaxUploadBytesPerFrame)
        {
            failure = $"More than {MaxUploadBytesPerFrame >> 20} MB of image data uploaded in one frame; " +
                      "the rest of the images were skipped.";
            return null;
        }
        _uploadedThisFrame += bytes;

        entry = new Entry();
        GpuTextureFormat format;
        if (plan.Level == 0)
        {
            // Uploaded lazily by Upload() so the pixels stay under the bitmap pin held through the flush.
            format = image.Format == PixelFormat.Bgra8888
                ? GpuTextureFormat.Bgra8Unorm
                : GpuTextureFormat.Rgba8Unorm;
            entry.PendingBitmap = image;
            entry.PendingRegion = region;
        }
        else
        {
            // Work counts the full crop area read on the CPU, not the smaller level.
            work += (long)plan.Crop.Width * plan.Crop.Height;
            entry.PendingPixels = ImagePlan.BuildLevel(image, plan.Crop, plan.Level,
                out _, out _);
            format = GpuTextureFormat.Rgba8Unorm;
        }

        entry.Texture = _device.CreateTexture(new GpuTextureDesc(
            levelWidth, levelHeight, format, GpuTextureUsage.Sampled, "JalleDor image"));
        // The entry is cached before its upload, so a later Get in the same frame returns it while
        // its pixels are still pending.
        _cache.Add(key, entry, bytes);
        _pending.Add(entry);
        return entry;
    }

    public unsafe void Upload(GpuCommandList commands, ref long uploadedBytes)
    {
        foreach (var entry in _pending)
        {
            var t = entry.Texture;
            var rect = new PixelRect(0, 0, t.Width, t.Height);
            var pinned = entry.PendingPixels;
            if (pinned != null)
            {
                // Built levels are tightly packed, so the row pitch is width * 4.
                commands.UploadTexture(t, rect, pinned, t.Width * 4);
                uploadedBytes += pinned.Length;
            }
            else if (entry.PendingBitmap is { IsDisposed: false } bitmap)
            {
                var r = entry.PendingRegion;
                // Points at the region's first pixel: for x 2, y 1 and 400 row bytes, that is byte
                // 408.
                var start = (byte*)(bitmap.Address + (nint)((long)r.Y * bitmap.RowBytes) + (nint)(r.X * 4L));
                // The span ends at the last pixel of the last row, not at a full stride: a 10x3
                // region with 400 row bytes covers 400 * 2 + 40 = 840 bytes. The checked cast
                // throws above int.MaxValue.
                long contiguous = (long)bitmap.RowBytes * (r.Height - 1) + r.Width * 4L;
                commands.UploadTexture(t, rect, new ReadOnlySpan<byte>(start, checked((int)contiguous)),
                    bitmap.RowBytes);
                // Counts only texel bytes, not the stride padding inside the span.
                uploadedBytes += (long)r.Width * r.Height * 4;
                // Keeps the bitmap reachable until the copy call returns, since only its raw
                // address is used.
                GC.KeepAlive(bitmap);
            }

            // References are dropped whether or not the bitmap was still alive, so the queued
            // pixels can be freed.
            entry.PendingPixels = null;
            entry.PendingBitmap = null;
        }

        _pending.Clear();
    }

    public void Clear()
    {
        // Pending entries are dropped first, because clearing the cache disposes their textures
        // through the callback.
        _pending.Clear();
        _cache.Clear();
    }

    public void Dispose() => Clear();

    public sealed class Entry
    {
        public GpuTexture Texture = null!;
        public byte[]? PendingPixels;
        public Bitmap? PendingBitmap;
        public PixelRect PendingRegion;
    }
}
