using JalleDor.Graphics;
using JalleDor.Render.Rhi;

namespace JalleDor.Render.Gpu.Atlas;

/// <summary>
/// Coverage-mask atlas made of square pages (1024 px by default), with a few cached large pages for masks
/// bigger than a page and frame-transient overflow pages. Each page's shadow is uploaded once per frame.
/// </summary>
internal sealed class MaskAtlas : IDisposable
{
    public const int DefaultPageSize = 1024;
    public const int DefaultMaxPages = 4;
    /// <summary>Per-frame byte budget for overflow pages beyond MaxPages and transient pages; allocations
    /// past it fail.</summary>
    public const long DefaultFrameOverflowBudget = 256L << 20;
    private const int MaxCachedLargePages = 4;
    private const long MaxCachedLargeTotalBytes = 16 << 20;
    private const int CachedLargeEvictFrames = 8;

    private readonly GpuDevice _device;
    private readonly List<AtlasPage> _pages = [];
    private readonly List<AtlasPage> _cachedLarge = [];
    private readonly List<AtlasPage> _transient = [];
    private long _cachedLargeBytes;
    private long _frame;

    public MaskAtlas(GpuDevice device, int pageSize = DefaultPageSize, int maxPages = DefaultMaxPages,
        long frameOverflowBudget = DefaultFrameOverflowBudget)
    {
        if (pageSize < 16)
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        if (maxPages < 1)
            throw new ArgumentOutOfRangeException(nameof(maxPages));
        _device = device;
        PageSize = pageSize;
        MaxPages = maxPages;
        // A budget of zero or less makes every overflow and transient allocation fail.
        FrameOverflowBudget = frameOverflowBudget;
    }

    public int PageSize { get; }
    public int MaxPages { get; }
    public long FrameOverflowBudget { get; }
    public long FrameOverflowBytes { get; private set; }
    public IReadOnlyList<AtlasPage> Pages => _pages;
    public int CachedLargePageCount => _cachedLarge.Count;
    public int TransientPageCount => _transient.Count;
    public long Frame => _frame;
    public long Evictions { get; private set; }

    public void BeginFrame(long frame)
    {
        _frame = frame;
        // The overflow budget is per frame and starts again here.
        FrameOverflowBytes = 0;
        // Retire long-idle cached large pages.
        for (int i = _cachedLarge.Count - 1; i >= 0; i--)
        {
            var p = _cachedLarge[i];
            // More than 8 idle frames: a page last used in frame 10 goes in BeginFrame(19).
            if (frame - p.LastUsed > CachedLargeEvictFrames)
            {
                _cachedLargeBytes -= (long)p.Width * p.Height;
                p.Invalidate();
                p.Dispose();
                _cachedLarge.RemoveAt(i);
                Evictions++;
            }
        }

        // Trim steady-state pages down to MaxPages, least recently used first; pages used in this frame stay.
        while (_pages.Count > MaxPages)
        {
            int victim = -1;
            for (int i = 0; i < _pages.Count; i++)
                if (_pages[i].LastUsed < frame && (victim < 0 || _pages[i].LastUsed < _pages[victim].LastUsed))
                    victim = i;
            if (victim < 0)
                break;
            _pages[victim].Invalidate();
            _pages[victim].Dispose();
            _pages.RemoveAt(victim);
            Evictions++;
        }
    }

    /// <summary>
    /// Finds room for a wxh mask rect: existing steady-state pages newest first, a fresh page, an evictable
    /// page, then a frame-transient overflow page within the overflow budget. Rects larger than a page go to
    /// a transient page of their own. Returns false once the overflow budget is exhausted.
    /// </summary>
    public bool TryAllocate(int width, int height, out AtlasSlot slot)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (width > PageSize || height > PageSize)
            return TryAllocateTransient(width, height, out slot);

        // Newest first, since recently added pages are the likeliest to still have room.
        for (int i = _pages.Count - 1; i >= 0; i--)
            if (TryPack(_pages[i], width, height, out slot))
                return true;

        AtlasPage page;
        if (_pages.Count < MaxPages)
        {
            page = AddPage();
        }
        else
        {
            // Evicting invalidates the whole page and reuses it for this rect.
            var victim = OldestEvictable();
            if (victim != null)
            {
                page = victim;
                page.Invalidate();
                Evictions++;
            }
            else
            {
                long percost = (long)PageSize * PageSize;
                if (FrameOverflowBytes + percost > FrameOverflowBudget)
                {
                    slot = default;
                    return false;
                }
                FrameOverflowBytes += percost;
                page = AddPage();
            }
        }

        if (!TryPack(page, width, height, out slot))
            throw new InvalidOperationException("A fresh atlas page could not hold the allocation.");
        return true;
    }

    /// <summary>A page not used in this frame; pages last used in the previous frame weigh their live bytes,
    /// the lightest goes first, then the longest idle.</summary>
    private AtlasPage? OldestEvictable()
    {
        AtlasPage? best = null;
        long bestDirty = 0;
        foreach (var p in _pages)
        {
            if (p.LastUsed >= _frame)
                continue;
            // Only pages last used in the previous frame weigh their live bytes; older ones count
            // as 0 and go first. A page used in frame-3 beats one used in frame-1 holding 5,000
            // live bytes.
            long dirty = p.LastUsed == _frame - 1 ? p.LiveBytes : 0;
            if (best == null || dirty < bestDirty || (dirty == bestDirty && p.LastUsed < best.LastUsed))
            {
                best = p;
                bestDirty = dirty;
            }
        }
        return best;
    }

    private AtlasPage AddPage()
    {
        // The index is the position in _pages. Transient pages use -1 and cached large pages use
        // -2.
        var page = new AtlasPage(_device, PageSize, PageSize, _pages.Count, transient: false);
        _pages.Add(page);
        return page;
    }

    private bool TryPack(AtlasPage page, int width, int height, out AtlasSlot slot)
    {
        if (!page.Packer.TryPack(width, height, out int x, out int y))
        {
            slot = default;
            return false;
        }
        slot = new AtlasSlot(page, x, y, width, height);
        slot.Touch(_frame);
        return true;
    }

    private bool TryAllocateTransient(int width, int height, out AtlasSlot slot)
    {
        // For example, 1500x1100 is rounded to 1536x1152, costing 1,769,472.
        int tw = Align(width);
        int th = Align(height);
        long cost = (long)tw * th;
        if (FrameOverflowBytes + cost > FrameOverflowBudget ||
            (_device is not null && Math.Max(tw, th) > _device.Capabilities.MaxTextureSize))
        {
            slot = default;
            return false;
        }

        FrameOverflowBytes += cost;
        var page = new AtlasPage(_device, tw, th, -1, transient: true);
        page.Touch(_frame, cost);
        _transient.Add(page);
        // The rect sits at the origin of its own empty page, so the pack result is not needed.
        page.Packer.TryPack(width, height, out _, out _);
        slot = new AtlasSlot(page, 0, 0, width, height);
        return true;
    }

    /// <summary>Allocates a mask rect: rects that fit a page go through <see cref="TryAllocate"/>; larger ones
    /// get one of up to 4 cached large pages (16 MB summed) kept across frames, evicted after 8 idle frames or,
    /// least recently used first, to make room; when no room can be made a frame-transient page is used.</summary>
    public bool TryAllocateCachedLarge(int width, int height, out AtlasSlot slot)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (width <= PageSize && height <= PageSize)
            return TryAllocate(width, height, out slot);

        int tw = Align(width);
        int th = Align(height);
        long costn = (long)tw * th;
        if (_device is not null && Math.Max(tw, th) > _device.Capabilities.MaxTextureSize)
        {
            slot = default;
            return false;
        }

        // Anything over 16 MiB is never cached: 4100x4100 rounds to 4160x4160, which is 17,305,600
        // bytes and goes transient.
        if (costn > MaxCachedLargeTotalBytes)
            return TryAllocateTransient(width, height, out slot);

        // Evicts the least recently used page not touched this frame until both limits hold. If
        // every page was used this frame, the rect goes transient and spends overflow budget.
        while (_cachedLarge.Count >= MaxCachedLargePages || _cachedLargeBytes + costn > MaxCachedLargeTotalBytes)
        {
            int lru = -1;
            for (int i = 0; i < _cachedLarge.Count; i++)
                if (_cachedLarge[i].LastUsed < _frame && (lru < 0 || _cachedLarge[i].LastUsed < _cachedLarge[lru].LastUsed))
                    lru = i;
            if (lru < 0)
                return TryAllocateTransient(width, height, out slot);

            var victim = _cachedLarge[lru];
            _cachedLargeBytes -= (long)victim.Width * victim.Height;
            victim.Invalidate();
            victim.Dispose();
            _cachedLarge.RemoveAt(lru);
            Evictions++;
        }

        var page = new AtlasPage(_device, tw, th, -2, transient: false);
        page.Touch(_frame, costn);
        _cachedLarge.Add(page);
        _cachedLargeBytes += costn;
        page.Packer.TryPack(width, height, out _, out _);
        slot = new AtlasSlot(page, 0, 0, width, height);
        return true;
    }

    /// <summary>
    /// Rounds up to a multiple of 64: 100 becomes 128.
    /// </summary>
    private static int Align(int v) => (v + 63) & ~63;

    public void Upload(GpuCommandList commands, ref long uploadedBytes)
    {
        foreach (var page in _pages)
            page.Upload(commands, ref uploadedBytes);
        foreach (var page in _cachedLarge)
            page.Upload(commands, ref uploadedBytes);
        foreach (var page in _transient)
            page.Upload(commands, ref uploadedBytes);
    }

    /// <summary>Retires (and disposes) this frame's overflow pages.</summary>
    public void EndFrame()
    {
        // Transient pages last one frame, so their slots must not be drawn from after this.
        foreach (var page in _transient)
        {
            page.Invalidate();
            page.Dispose();
        }
        _transient.Clear();
    }

    public void Clear()
    {
        foreach (var page in _pages)
        {
            page.Invalidate();
            page.Dispose();
        }
        _pages.Clear();
        foreach (var page in _cachedLarge)
        {
            page.Invalidate();
            page.Dispose();
        }
        _cachedLarge.Clear();
        _cachedLargeBytes = 0;
        // Reuses EndFrame to drop the transient pages.
        EndFrame();
    }

    public void Dispose() => Clear();
}
