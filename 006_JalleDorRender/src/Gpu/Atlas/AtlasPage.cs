using JalleDor.Render.Rhi;
using System.Buffers;

namespace JalleDor.Render.Gpu.Atlas;

/// <summary>
/// A texture atlas page. The page owns the texture and the dirty region, the skyline packer owns
/// placement; kept apart so the packer can be reset without disturbing consumers.
/// </summary>
internal sealed class AtlasPage : IDisposable
{
    // Shadow (CPU mirror of an R8 mask page) at most this many bytes pools
    // through ArrayPool, so the churn of transient atlases stops producing
    // garbage on every resize. Bigger buffers — the 4K default's 16 MB — stay
    // unpooled.
    private const int MaxPooledShadowBytes = 2 * 1024 * 1024;
    /// <summary>
    /// A pool of arrays up to MaxPooledShadowBytes with at most 4 kept per size bucket. A rented
    /// array can be longer than requested, so code indexes the shadow by Width and Height and never
    /// by Shadow.Length.
    /// </summary>
    private static readonly ArrayPool<byte> s_shadowPool = ArrayPool<byte>.Create(
        MaxPooledShadowBytes, maxArraysPerBucket: 4);

    private readonly GpuDevice _device;
    private GpuTexture? _texture;
    private PixelRect _dirty;
    private bool _shadowPooled;

    // Fragmentation tracking: the bytes of glyph/mask data touched on this
    // page, reset on every new frame
    private long _touchedBytes;

    public AtlasPage(GpuDevice device, int width, int height, int index, bool transient)
    {
        _device = device;
        Width = width;
        Height = height;
        Index = index;
        IsTransient = transient;
        // The shadow is one byte per pixel. A 1024 x 1024 page is 1,048,576 bytes and comes from
        // the pool; a 2048 x 2048 page is 4 MB and is allocated directly.
        int size = width * height;
        if (size <= MaxPooledShadowBytes)
        {
            Shadow = s_shadowPool.Rent(size);   // may be larger; only the first size bytes matter
            _shadowPooled = true;
        }
        else
        {
            Shadow = new byte[size];
        }
        Packer = new SkylinePacker(width, height);
    }

    public int Width { get; }
    public int Height { get; }
    public int Index { get; }
    public bool IsTransient { get; }

    /// <summary>The CPU mirror of this page (mask pages are one byte per pixel). Mutable because a
    /// pooled buffer is RETURNED on dispose (a use-after-dispose then fails fast on the empty
    /// array).</summary>
    public byte[] Shadow { get; private set; }
    public SkylinePacker Packer { get; }
    public int Generation { get; private set; }

    /// <summary>
    /// Starts at -1 so the first Touch, even at frame 0, counts as a new frame and resets the
    /// tally.
    /// </summary>
    public long LastUsed { get; private set; } = -1;
    public long LiveBytes => _touchedBytes;

    /// <summary>
    /// The first touch in a new frame zeroes the byte count, so LiveBytes reports only the bytes
    /// touched in the latest frame.
    /// </summary>
    public void Touch(long frame, long bytes)
    {
        if (LastUsed != frame)
        {
            LastUsed = frame;
            _touchedBytes = 0;
        }
        _touchedBytes += bytes;
    }

    /// <summary>The accumulated region to re-upload, tight bounding BOX of every dirty rect.</summary>
    public PixelRect Dirty => _dirty;

    /// <summary>The GPU texture, created lazily on first use.</summary>
    public GpuTexture Texture => _texture ??= _device?.CreateTexture(new GpuTextureDesc(
                Width, Height, GpuTextureFormat.R8Unorm, GpuTextureUsage.Sampled, "JalleDor mask atlas"))
        ?? throw new InvalidOperationException("The atlas has no device.");

    /// <summary>Cap on retained dirty rects.</summary>
    private const int MaxDirtyRects = 64;

    // Coalescing allowance: a union may cover up to this many bytes beyond the areas of the two rects.
    private const long CoalesceWasteThresholdBytes = 2048;
    private readonly List<PixelRect> _dirtyRects = new(16);

    /// <summary>
    /// Accumulate a re-upload region. The rect merges into the newest retained rect whose union covers no
    /// more than <see cref="CoalesceWasteThresholdBytes"/> beyond both areas; otherwise it is kept apart.
    /// At the cap the rect with the smallest growth is grown rather than falling back to the whole-page
    /// bounding box.
    /// </summary>
    public void MarkDirty(PixelRect r)
    {
        if (r.IsEmpty) { return; }
        // The bounding box of everything marked. Upload tests it for emptiness and uses it when no
        // rect is retained.
        _dirty = _dirty.Union(r);           // O(1) bound for the emptiness check
        // The area is computed in long, so large rects do not overflow int multiplication.
        long add = (long)r.Width * r.Height;
        // The walk goes newest first and stops at the first acceptable merge. A grown rect may
        // then overlap older rects; they are not coalesced again.
        for (int i = _dirtyRects.Count - 1; i >= 0; i--)
        {
            PixelRect u = _dirtyRects[i].Union(r);
            long unionArea = (long)u.Width * u.Height;
            long selfArea = (long)_dirtyRects[i].Width * _dirtyRects[i].Height;
            // For example, 10x10 rects at (0,0) and (20,0) have a 30x10 union: 300 <= 100 + 100 +
            // 2048, so they merge. Rects at (0,0) and (100,100) have a 110x110 union of 12100, so
            // they stay separate.
            if (unionArea <= selfArea + add + CoalesceWasteThresholdBytes)
            {
                _dirtyRects[i] = u;
                return;
            }
        }
        if (_dirtyRects.Count < MaxDirtyRects)
        {
            _dirtyRects.Add(r);
            return;
        }
        // At the cap: grow the rect whose union adds the least extra area.
        int bestIndex = 0;
        // Starts at the maximum so some rect is always chosen, and the list never grows past
        // MaxDirtyRects.
        long bestExtra = long.MaxValue;
        PixelRect bestRect = default;
        for (int i = 0; i < _dirtyRects.Count; i++)
        {
            PixelRect u = _dirtyRects[i].Union(r);
            long extra = (long)u.Width * u.Height -
                ((long)_dirtyRects[i].Width * _dirtyRects[i].Height + add);
            if (extra < bestExtra)
            {
                bestExtra = extra;
                bestIndex = i;
                bestRect = u;
            }
        }
        _dirtyRects[bestIndex] = bestRect;
    }

    /// <summary>Drop every packed slot for repacking. The texture survives; dirty resets.</summary>
    public void Invalidate()
    {
        // Bumping the generation makes every AtlasSlot created before this call report IsValid ==
        // false.
        Generation++;
        Packer.Reset();
        _touchedBytes = 0;
        _dirty = default;
        _dirtyRects.Clear();
    }

    /// <summary>Upload the dirty region and clear it; adds the uploaded bytes to <paramref name="uploadedBytes"/>.</summary>
    public void Upload(GpuCommandList commands, ref long uploadedBytes)
    {
        // After Dispose the shadow is empty, so a disposed page uploads nothing.
        if (_dirty.IsEmpty || Shadow.Length == 0) { return; }
        // One upload per retained dirty rect; the byte tally counts each rect's area.
        GpuTexture texture = Texture;
        if (_dirtyRects.Count <= 1)
        {
            // With no retained rect, the bounding box is uploaded instead.
            PixelRect region = _dirtyRects.Count == 1 ? _dirtyRects[0] : _dirty;
            _dirty = default;
            _dirtyRects.Clear();
            // The span starts at the region's top-left and covers Height - 1 full rows plus the
            // last row's Width, so it never reads past the page's final pixel. For example, page
            // width 512 and region (10,20,30,4) give start 10250 and length 1566. The row pitch is
            // the page Width.
            commands.UploadTexture(texture, region,
                new ReadOnlySpan<byte>(Shadow, region.Y * Width + region.X,
                    (region.Height - 1) * Width + region.Width),
                Width);
            uploadedBytes += (long)region.Width * region.Height;
        }
        else
        {
            for (int i = 0; i < _dirtyRects.Count; i++)
            {
                PixelRect d = _dirtyRects[i];
                if (d.IsEmpty) { continue; }
                commands.UploadTexture(texture, d,
                    new ReadOnlySpan<byte>(Shadow, d.Y * Width + d.X,
                        (d.Height - 1) * Width + d.Width),
                    Width);
                uploadedBytes += (long)d.Width * d.Height;
            }
            _dirty = default;
            _dirtyRects.Clear();
        }
    }

    /// <summary>Release the GPU texture and the shadow buffer (a pooled one back to the ArrayPool).</summary>
    public void Dispose()
    {
        _texture?.Dispose();
        _texture = null;
        _dirty = default;
        _dirtyRects.Clear();
        byte[] shadow = Shadow;
        // The length check makes a second Dispose skip Return, so a pooled buffer is never
        // returned twice.
        if (shadow.Length != 0)
        {
            Shadow = Array.Empty<byte>();   // before Return: dispose is terminal, and any stale use must fail fast
            if (_shadowPooled)
            {
                _shadowPooled = false;
                // Contents are not zeroed on return, so a later renter may see old coverage.
                // AtlasSlot.Clear zeroes a slot's rows for that case.
                s_shadowPool.Return(shadow, clearArray: false);
            }
        }
        // With no segments left, TryPack finds no candidate and fails until Reset.
        Packer.Clear();   // drop the skyline list's allocation
    }
}

/// <summary>A packed slot inside an <see cref="AtlasPage"/>, validated against its generation.</summary>
internal readonly struct AtlasSlot
{
    public AtlasSlot(AtlasPage page, int x, int y, int width, int height)
    {
        Page = page; X = x; Y = y; Width = width; Height = height;
        // Captures the page generation now; after the page's Invalidate the slot reports invalid.
        Generation = page.Generation;
    }

    public AtlasPage Page { get; }
    public int X { get; }
    public int Y { get; }
    public int Width { get; }
    public int Height { get; }
    public int Generation { get; }
    /// <summary>
    /// Page is null for a default slot, which is never valid.
    /// </summary>
    public bool IsValid => Page is not null && Page.Generation == Generation;
    /// <summary>
    /// Row-major index of the top-left pixel in the shadow. For example, (5,3) on a 256-wide page
    /// gives 773.
    /// </summary>
    public int Offset => Y * Page.Width + X;

    public void Touch(long frame) => Page.Touch(frame, (long)Width * Height);

    /// <summary>Call after writes through <see cref="AtlasPageExtensions"/>' indexer.</summary>
    public void Commit() => Page.MarkDirty(new PixelRect(X, Y, Width, Height));

    /// <summary>
    /// Zero the slot's shadow rows, so content written into a slot on a reused page starts from empty coverage.
    /// </summary>
    public void Clear()
    {
        byte[] shadow = Page.Shadow;
        for (int row = 0; row < Height; row++)
        {
            // Each row is cleared separately because a slot's rows are not contiguous in the
            // page-wide shadow.
            Array.Clear(shadow, Offset + row * Page.Width, Width);
        }
    }
}

/// <summary>Pixel indexer for atlas shadow pages; callers commit the written slot afterwards.</summary>
internal static class AtlasPageExtensions
{
    extension(AtlasPage page)
    {
        public ref byte this[int x, int y]
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            get
            {
                // The unsigned cast turns negative coordinates into large values, so one
                // comparison per axis rejects both ends.
                if ((uint)x >= (uint)page.Width || (uint)y >= (uint)page.Height)
                {
                    throw new ArgumentOutOfRangeException(((uint)x >= (uint)page.Width) ? nameof(x) : nameof(y));
                }
                return ref page.Shadow[y * page.Width + x];
            }
        }
    }
}
