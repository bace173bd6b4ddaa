using JalleDor.Render.Rhi;

namespace JalleDor.Render.Gpu.Frame;

/// <summary>
/// Reusable render targets for offscreen layers and backdrop snapshots. Sizes are bucketed to 256 px so a
/// smoothly resizing window does not allocate a fresh texture every frame.
/// </summary>
internal sealed class TexturePool : IDisposable
{
    private readonly GpuDevice _device;
    /// <summary>
    /// This is a 16 MiB cap on textures that are not rented.
    /// </summary>
    internal const long MaxIdleBytes = 16L << 20;
    private readonly List<Entry> _entries = [];

    public TexturePool(GpuDevice device) => _device = device;

    public int Count => _entries.Count;

    public GpuTexture Rent(int width, int height, GpuTextureFormat format, long frame)
    {
        Entry? best = null;
        long needed = (long)width * height;
        foreach (var entry in _entries)
        {
            var t = entry.Texture;
            // Skips rented entries, a different format, or a texture smaller than the request on
            // either side.
            if (entry.InUse || t.Format != format || t.Width < width || t.Height < height)
                continue;
            long area = (long)t.Width * t.Height;
            // Rejects a candidate over four times the needed area, unless it is at most 256x256
            // (65,536 px). A 100x100 request may take a 256x256 texture, but not a 1024x1024 one.
            if (area > needed * 4 && area > 256 * 256)
                continue;
            // The smallest acceptable area wins, which keeps big textures free for big requests.
            if (best == null || area < (long)best.Texture.Width * best.Texture.Height)
                best = entry;
        }

        if (best == null)
        {
            int cap = _device.Capabilities.MaxTextureSize;
            // A demand above the device limit grows only to that limit.
            int allocW = Math.Min(cap, Math.Max(width, Align(width)));
            int allocH = Math.Min(cap, Math.Max(height, Align(height)));
            best = new Entry
            {
                Texture = _device.CreateTexture(new GpuTextureDesc(
                    allocW, allocH, format,
                    GpuTextureUsage.Sampled | GpuTextureUsage.RenderTarget, "JalleDor offscreen"))
            };
            _entries.Add(best);
        }

        best.InUse = true;
        best.LastUsed = frame;
        return best.Texture;
    }

    /// <summary>
    /// Rounds up to a multiple of 256: 300 becomes 512, 256 stays 256.
    /// </summary>
    private static int Align(int v) => (v + 255) & ~255;

    /// <summary>
    /// A texture that did not come from this pool is ignored.
    /// </summary>
    public void Return(GpuTexture texture)
    {
        foreach (var entry in _entries)
        {
            if (ReferenceEquals(entry.Texture, texture))
            {
                entry.InUse = false;
                return;
            }
        }
    }

    /// <summary>
    /// Marks every entry free. Textures rented this frame must no longer be in use by the caller.
    /// </summary>
    public void ReturnAll()
    {
        foreach (var entry in _entries)
            entry.InUse = false;
    }

    public void Trim(long frame, long maxAge)
    {
        long idle = 0;
        // Walks backwards so RemoveAt is safe, and sums the bytes of idle survivors for the cap
        // below.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            var e = _entries[i];
            // A released texture records only the last frame it was rented; left alone forever it pins
            // memory a one-off rented like that. Age idle entries out and re-count the rest.
            if (!e.InUse && frame - e.LastUsed > maxAge)
            {
                e.Texture.Dispose();
                _entries.RemoveAt(i);
            }
            else if (!e.InUse)
            {
                idle += TextureBytes(e.Texture);
            }
        }

        // Idle image/layer textures pinned on the GPU for their full TTL can reach hundreds of MB after
        // a burst of new content. Cap idle memory by evicting the least-recently-used idle textures.
        while (idle > MaxIdleBytes)
        {
            int victim = -1;
            for (int i = 0; i < _entries.Count; i++)
            {
                var e = _entries[i];
                // Textures rented within the last 4 frames are spared. If only those remain, the
                // loop stops above MaxIdleBytes.
                if (e.InUse || frame - e.LastUsed < 4)
                    continue;
                if (victim < 0 || e.LastUsed < _entries[victim].LastUsed)
                    victim = i;
            }
            if (victim < 0)
                break;
            idle -= TextureBytes(_entries[victim].Texture);
            _entries[victim].Texture.Dispose();
            _entries.RemoveAt(victim);
        }
    }

    private static long TextureBytes(GpuTexture t) =>
        (long)t.Width * t.Height * GpuTexture.BytesPerPixel(t.Format);

    public void Dispose()
    {
        foreach (var e in _entries)
            e.Texture.Dispose();
        _entries.Clear();
    }

    private sealed class Entry
    {
        public GpuTexture Texture = null!;
        public long LastUsed;
        public bool InUse;
    }
}
