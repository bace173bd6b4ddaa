using JalleDor.Graphics;
using JalleDor.Render.Rhi;
using JalleDor.Scene;

namespace JalleDor.Render.Gpu.Frame;

/// <summary>
/// Skia's GPU layer cache in miniature. Offscreen layers whose content hash and rect are unchanged blit the
/// cached texture; anything that moves re-renders. An entry survives <see cref="MaxAgeFrames"/> frames
/// unused, and the cache is trimmed back to its byte budget at the end of each frame.
/// </summary>
internal sealed class GpuLayerCache : IDisposable
{
    /// <summary>
    /// 128L &lt;&lt; 20 is 128 MiB. Entries used in the current frame may still push the total past
    /// it; see EndFrame.
    /// </summary>
    public const long DefaultBudgetBytes = 128L << 20;
    public const long MaxAgeFrames = 120;
    private const long RetiredDelayFrames = 4;

    private readonly Dictionary<LayerId, Entry> _entries = new();
    private readonly List<(GpuTexture Texture, long RetiredFrame)> _retired = [];
    private readonly List<LayerId> _expired = [];
    private long _totalBytes;

    public GpuLayerCache(long budgetBytes = DefaultBudgetBytes)
    {
        // A zero or negative budget falls back to the default rather than evicting everything each
        // frame.
        BudgetBytes = budgetBytes > 0 ? budgetBytes : DefaultBudgetBytes;
    }

    public long BudgetBytes { get; }
    public int Count => _entries.Count;
    public long Bytes => _totalBytes;

    public bool TryGet(LayerId id, DisplayList content, Rect contentRect, double scale, long frame,
        out Entry entry)
    {
        // A hit needs the same DisplayList instance, the same hash, the same rect and the exact
        // same scale. Any difference misses, and the caller re-renders and calls Store.
        if (_entries.TryGetValue(id, out var existing)
            && ReferenceEquals(existing.Content, content)
            && existing.ContentHash == content.ContentHash
            && existing.ContentRect == contentRect
            && existing.Scale == scale)
        {
            // Stamping the frame keeps the entry from age expiry and from this frame's budget
            // trim.
            existing.LastUsedFrame = frame;
            entry = existing;
            return true;
        }

        entry = null!;
        return false;
    }

    /// <summary>Stores a finished texture for a layer; any previous entry's texture is retired rather than disposed at once.</summary>
    public Entry Store(LayerId id, GpuTexture texture, DisplayList content, Rect contentRect,
        double scale, long frame)
    {
        if (_entries.TryGetValue(id, out var old))
        {
            _totalBytes -= old.ByteSize;
            // Disposing now could hand the backing back to the pool while the open command list still
            // samples it. Retire it instead; EndFrame disposes retired textures a few frames on.
            _retired.Add((old.Texture, frame));
            _entries.Remove(id);
        }

        // For example, a 1024x512 texture at 4 bytes per pixel counts as 2,097,152 bytes against
        // the budget.
        long size = (long)texture.Width * texture.Height * GpuTexture.BytesPerPixel(texture.Format);
        var entry = new Entry
        {
            Texture = texture, Content = content, ContentHash = content.ContentHash,
            ContentRect = contentRect, Scale = scale, LastUsedFrame = frame, ByteSize = size
        };

        _entries[id] = entry;
        _totalBytes += size;
        return entry;
    }

    public void EndFrame(long frame)
    {
        // Walking backwards lets RemoveAt run without skipping the next element.
        for (int i = _retired.Count - 1; i >= 0; i--)
        {
            // With a delay of 4, a texture retired in frame 10 is disposed by EndFrame(14) or
            // later.
            if (frame - _retired[i].RetiredFrame >= RetiredDelayFrames)
            {
                _retired[i].Texture.Dispose();
                _retired.RemoveAt(i);
            }
        }

        // Keys are gathered first because removing from a Dictionary while enumerating it throws.
        _expired.Clear();
        foreach (var kv in _entries)
            if (frame - kv.Value.LastUsedFrame > MaxAgeFrames)
                _expired.Add(kv.Key);

        for (int i = 0; i < _expired.Count; i++) Evict(_expired[i], frame);
        _expired.Clear();

        // This evicts the least recently used entries until the total fits. Entries used this
        // frame are never trimmed, so the loop can stop with the cache still over budget.
        while (_totalBytes > BudgetBytes && _entries.Count > 0)
        {
            LayerId oldestId = default;
            long oldestFrame = long.MaxValue;
            bool found = false;
            foreach (var kv in _entries)
            {
                if (kv.Value.LastUsedFrame < frame && (!found || kv.Value.LastUsedFrame < oldestFrame))
                {
                    oldestId = kv.Key;
                    oldestFrame = kv.Value.LastUsedFrame;
                    found = true;
                }
            }

            if (!found)
                break;
            Evict(oldestId, frame);
        }
    }

    private void Evict(LayerId id, long frame)
    {
        if (!_entries.TryGetValue(id, out var entry))
            return;
        _totalBytes -= entry.ByteSize;
        _entries.Remove(id);
        // Never hand a just-used backing straight back to the pool: the open command list may still
        // sample it. Entries unused for at least the retirement delay are safely idle.
        if (frame - entry.LastUsedFrame >= RetiredDelayFrames)
            entry.Texture.Dispose();
        else
            _retired.Add((entry.Texture, frame));
    }

    /// <summary>
    /// Unlike eviction, this disposes live and retired textures immediately, ignoring the
    /// retirement delay.
    /// </summary>
    public void Clear()
    {
        foreach (var e in _entries.Values)
            e.Texture.Dispose();
        _entries.Clear();
        foreach (var r in _retired)
            r.Texture.Dispose();
        _retired.Clear();
        _totalBytes = 0;
    }

    public void Dispose() => Clear();

    public sealed class Entry
    {
        public GpuTexture Texture = null!;
        // Owning the content closes the address-reuse hole of identity + hash alone: while an entry
        // exists its DisplayList cannot be collected, so a new list can never take over its address.
        public DisplayList Content = DisplayList.Empty;
        public ulong ContentHash;
        public Rect ContentRect;
        public double Scale;
        public long LastUsedFrame;
        public long ByteSize;
    }
}
