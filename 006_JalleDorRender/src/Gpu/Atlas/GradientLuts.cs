/*
 * Bakes each distinct gradient stop list into one 256-texel RGBA8 row of a GPU texture page, and
 * returns that page and row so a gradient can be sampled from a texture instead of computed from
 * its stops. TryGet looks the stop list up in a dictionary. On a miss, AllocateRow picks a row:
 * the next free row of the newest page, else the least recently used row, else a row on a new
 * page. Fill then writes the row into the page's CPU shadow and marks it dirty. Rows form a doubly
 * linked recency list, and Upload copies each page's dirty rows to its texture.
 */
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Render.Raster;
using JalleDor.Render.Rhi;

namespace JalleDor.Render.Gpu.Atlas;

/// <summary>
/// Gradient stop sets baked into 256x256 RGBA8 luts, one stop set per row, up to 64 pages. Rows are
/// LRU-cached by stop set; a row referenced in the current frame is never recycled.
/// </summary>
internal sealed class GradientLuts : IDisposable
{
    public const int LutSize = 256;
    public const int RowsPerPage = 256;
    /// <summary>
    /// With 256 rows per page, a miss fails only once all 64 pages exist and the least recently
    /// used row was touched this frame.
    /// </summary>
    public const int MaxPages = 64;

    private readonly GpuDevice _device;
    private readonly List<LutPage> _pages = [];
    /// <summary>
    /// Keyed by each row's stored key, so a recycled row is removed under the same key it was added
    /// with.
    /// </summary>
    private readonly Dictionary<StopsKey, LutRow> _rows = new();
    /// <summary>
    /// Head is the most recently touched row and tail the least; TryGet links every cached row into
    /// this list.
    /// </summary>
    private LutRow? _head;
    private LutRow? _tail;
    /// <summary>
    /// Set by BeginFrame. Rows stamped with this value cannot be recycled, so BeginFrame must run
    /// before the frame's first TryGet.
    /// </summary>
    private long _frame;

    public GradientLuts(GpuDevice device) => _device = device;

    public int PageCount => _pages.Count;
    public int CachedCount => _rows.Count;

    public void BeginFrame(long frame) => _frame = frame;

    /// <summary>Resolves a gradient brush to its lut page and row, building and caching the row on a miss.</summary>
    public bool TryGet(GradientBrush brush, out LutPage page, out int row)
    {
        var key = new StopsKey(brush.Stops);
        if (!_rows.TryGetValue(key, out var lutRow))
        {
            // Only a miss pays for Freeze, and the frozen key, not the lookup key, is the one
            // stored on the row and in the dictionary.
            lutRow = AllocateRow(key.Freeze());
            if (lutRow == null)
            {
                page = null!;
                row = 0;
                return false;
            }
            _rows[lutRow.Key] = lutRow;
            // The row's bytes go into the page shadow here and reach the GPU only on the next
            // Upload.
            Fill(lutRow, brush.Stops);
        }

        lutRow.LastUsed = _frame;
        MoveToFront(lutRow);
        page = lutRow.Page;
        row = lutRow.Index;
        return true;
    }

    private LutRow? AllocateRow(StopsKey key)
    {
        // Pages are filled in order and a new page is made only when the last one is full, so only
        // the last page can have free rows.
        if (_pages.Count > 0 && _pages[^1].Free > 0)
            return _pages[^1].Take(key);

        // The tail is the least recently touched row. If even it was touched this frame, every row
        // was, as long as frame numbers only grow.
        var lru = _tail;
        // Only a row no earlier draw this frame referenced may be retired, so a paint never straddles it.
        if (lru != null && lru.LastUsed < _frame)
        {
            _rows.Remove(lru.Key);
            Unlink(lru);
            // The retired slot is reused in place, with the same page and index but a new key, and
            // the page's owner table now points at the new row.
            var fresh = new LutRow(lru.Page, lru.Index, key);
            lru.Page.Owner[lru.Index] = fresh;
            return fresh;
        }

        // Reached only when every row is in use this frame, so a new page is made only then.
        if (_pages.Count >= MaxPages)
            return null;
        var page = new LutPage(_device);
        _pages.Add(page);
        return page.Take(key);
    }

    private void MoveToFront(LutRow r)
    {
        if (ReferenceEquals(_head, r))
            return;
        Unlink(r);
        r.Next = _head;
        if (_head != null)
            _head.Prev = r;
        _head = r;
        // Sets the tail only when the list was empty, so a one-row list has the same row as head
        // and tail.
        _tail ??= r;
    }

    private void Unlink(LutRow r)
    {
        // A row that is not yet linked has no neighbours and is neither head nor tail, so Unlink
        // leaves the list unchanged.
        if (r.Prev != null) r.Prev.Next = r.Next; else if (ReferenceEquals(_head, r)) _head = r.Next;
        if (r.Next != null) r.Next.Prev = r.Prev; else if (ReferenceEquals(_tail, r)) _tail = r.Prev;
        r.Prev = r.Next = null;
    }

    private static void Fill(LutRow row, IReadOnlyList<GradientStop> stops)
    {
        Span<Vector4> premixed = stackalloc Vector4[LutSize];
        GradientLut.Build(stops, premixed);
        var shadow = row.Page.Shadow;
        // Byte offset of the row in the shadow: row 3 starts at 3 * 256 * 4 = 3072.
        int offset = row.Index * LutSize * 4;
        for (int i = 0; i < LutSize; i++)
        {
            var q = premixed[i];
            shadow[offset++] = ScalarKernels.ToByte(q.X);
            shadow[offset++] = ScalarKernels.ToByte(q.Y);
            shadow[offset++] = ScalarKernels.ToByte(q.Z);
            shadow[offset++] = ScalarKernels.ToByte(q.W);
        }

        // Widens the page's dirty span so that the next Upload includes this row.
        row.Page.MarkDirty(row.Index);
    }

    // Shared with the rasterizer's gradient code.
    internal static Vector4 Sample(IReadOnlyList<GradientStop> stops, float t) =>
        GradientLut.Sample(stops, t);

    internal static Vector4 Premultiply(Color c) => GradientLut.Premultiply(c);

    public void Upload(GpuCommandList commands, ref long uploadedBytes)
    {
        foreach (var page in _pages)
            page.Upload(commands, ref uploadedBytes);
    }

    /// <summary>Drops every page and cached row.</summary>
    public void Clear()
    {
        // Rows live only on their pages, so the dictionary and the recency list are reset together
        // with the pages.
        foreach (var page in _pages)
            page.Dispose();
        _pages.Clear();
        _rows.Clear();
        _head = _tail = null;
    }

    public void Dispose() => Clear();

    internal sealed class LutRow
    {
        public LutRow(LutPage page, int index, StopsKey key)
        {
            Page = page;
            Index = index;
            Key = key;
        }

        public LutPage Page { get; }
        public int Index { get; }
        public StopsKey Key { get; }
        /// <summary>
        /// Frame of the row's last TryGet, compared with the current frame to decide whether the
        /// row may be recycled.
        /// </summary>
        public long LastUsed;
        public LutRow? Prev, Next;
    }

    internal sealed class LutPage : IDisposable
    {
        private readonly GpuDevice _device;
        private GpuTexture? _texture;
        private int _dirtyMin = int.MaxValue;
        private int _dirtyMax = -1;

        public LutPage(GpuDevice device) => _device = device;

        /// <summary>
        /// Created on first use at 256x256 Rgba8. With no device there is no texture, and Upload
        /// keeps the dirty span.
        /// </summary>
        public GpuTexture? Texture => _device == null ? null : _texture ??= _device.CreateTexture(
            new GpuTextureDesc(LutSize, RowsPerPage, GpuTextureFormat.Rgba8Unorm,
                GpuTextureUsage.Sampled, "JalleDor gradient LUT"));

        public readonly byte[] Shadow = new byte[LutSize * RowsPerPage * 4];
        public readonly LutRow[] Owner = new LutRow[RowsPerPage];
        public int Free = RowsPerPage;

        public LutRow Take(StopsKey key)
        {
            // Rows are handed out from the top: with 256 free the first row is index 0, and with
            // 255 free it is index 1.
            int index = RowsPerPage - Free;
            Free--;
            var r = new LutRow(this, index, key);
            Owner[index] = r;
            return r;
        }

        public void MarkDirty(int row)
        {
            _dirtyMin = Math.Min(_dirtyMin, row);
            _dirtyMax = Math.Max(_dirtyMax, row);
        }

        public void Upload(GpuCommandList commands, ref long uploadedBytes)
        {
            // An empty span is min above max, which is the reset state.
            if (_dirtyMax < _dirtyMin || Texture == null)
                return;
            // One upload covers every row between the lowest and the highest dirty row.
            var region = new PixelRect(0, _dirtyMin, LutSize, _dirtyMax - _dirtyMin + 1);
            // Dirty rows 5 and 9 give a 5-row region at y 5, so clean rows 6 to 8 are sent too: 5
            // * 1024 = 5120 bytes, starting at shadow offset 5120.
            commands.UploadTexture(Texture, region,
                new ReadOnlySpan<byte>(Shadow, _dirtyMin * LutSize * 4, region.Height * LutSize * 4),
                LutSize * 4);
            uploadedBytes += region.Height * LutSize * 4;
            _dirtyMin = int.MaxValue;
            _dirtyMax = -1;
        }

        public void Dispose()
        {
            _texture?.Dispose();
            _texture = null;
        }
    }
}
