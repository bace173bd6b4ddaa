/*
 * Replays a display list into a bitmap with a software rasterizer. Render resets the frame
 * counters, picks the damaged areas, optionally shifts existing pixels, and passes each area to
 * RenderAreaBanded. That method either draws the area on the calling thread or splits it into
 * horizontal bands, which helper contexts and the caller claim from a shared counter. For each
 * area, Replay walks the commands, keeping the current transform and pooled clip in a State, saved
 * states on a stack, and open layers as frames whose offscreen bitmaps are composited back when
 * popped. Draws reach the pixels either through fast paths that write packed rows directly or
 * through PrepareSink, which reconfigures the one shared FillSink. Per-frame command and work
 * budgets, several caches and a report-once message sink bound the cost; BeginFrame must run
 * before any replay, and EndFrame afterwards drops the frame's references.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Buffers;
using System.Threading;
using System.Threading.Tasks;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;
using JalleDor.Graphics.Interop;
using JalleDor.Graphics.Text;
using JalleDor.Text.OpenType;
using Brush = JalleDor.Graphics.Brush;
using PixelFormat = JalleDor.Graphics.PixelFormat;

namespace JalleDor.Render.Raster
{
    internal sealed partial class RasterContext
    {
        /// <summary>
        /// Helper band workers, each with its own RasterContext. The array grows to the most
        /// helpers any area has needed and is not shrunk here; _bandJobs[i] holds the job started
        /// on _workers[i].
        /// </summary>
        private BandWorker[] _workers = Array.Empty<BandWorker>();
        /// <summary>
        /// Band rectangles written by SplitBands. The buffer only grows, so only the first
        /// _bandCount entries belong to the area being drawn.
        /// </summary>
        private PixelRect[] _bands = Array.Empty<PixelRect>();
        private BandJob[] _bandJobs = Array.Empty<BandJob>();
        /// <summary>
        /// Totals gathered from helper contexts after each banded area. Render zeroes them, and the
        /// LastFrame properties add them to this context's own counts.
        /// </summary>
        private long _bandCommands, _bandRasterPixels, _bandWork;
        /// <summary>
        /// Interior band boundaries are rounded to a multiple of this many rows by AlignRow.
        /// </summary>
        private const int BandRowAlign = 16;
        /// <summary>
        /// At 1 or below, BandCount returns 1 and every area is drawn on the calling thread.
        /// </summary>
        internal int MaxThreads { get; set; } = 1;
        /// <summary>
        /// The largest band count used by any area of the last frame. Render resets it to 0, and
        /// any area that is drawn raises it to at least 1.
        /// </summary>
        internal int LastFrameBands { get; private set; }
        /// <summary>
        /// Lower limits on band size used by BandCount: at least 64 rows and 65,536 pixels per
        /// band, and at most three bands per thread. Example: 1920x1080 with MaxThreads 4 gives
        /// min(12, min(1080 / 64 = 16, 2,073,600 / 65,536 = 31)) = 12 bands.
        /// </summary>
        internal const int MinBandRows = 64;
        internal const long MinBandPixels = 64 * 1024;
        internal const int BandsPerThread = 3;

        /// <summary>
        /// The shared band queue of the current area. Every thread in DrainBands bumps _nextBand
        /// with Interlocked.Increment, so each band index is claimed by exactly one thread.
        /// </summary>
        private int _bandCount, _nextBand;
        /// <summary>
        /// Parameters of the banded area being drawn, read by helper threads. They are set before
        /// any helper starts, and _bandList and _bandTarget are cleared only after every started
        /// job has been joined or cancelled.
        /// </summary>
        private DisplayList? _bandList;
        private Bitmap? _bandTarget;
        private double _bandScale;
        private Color _bandClear;

        /// <summary>
        /// Draws one area, either directly or split into bands. With more than one band, the caller
        /// and up to MaxThreads - 1 helpers each pull bands from the shared queue and replay the
        /// whole list clipped to that band; the bands share no rows, so the threads write disjoint
        /// rows of the target. The remaining work budget is split evenly between the threads, and
        /// what the helpers spend is charged back to this context when they finish.
        /// </summary>
        private void RenderAreaBanded(DisplayList list, Bitmap target, double scale, PixelRect area, Color clearColor)
        {
            // SplitBands can return fewer bands than requested, because aligned boundaries may
            // coincide and empty bands are dropped; its result is the count actually used.
            int bandCount = BandCount(list, area);
            if (bandCount > 1) { bandCount = SplitBands(area, bandCount); }
            if (bandCount <= 1)
            {
                // Recorded as 1 even when the area is drawn unsplit, so a frame that drew anything
                // reports at least one band.
                LastFrameBands = Math.Max(LastFrameBands, 1);
                RenderArea(list, target, scale, area, clearColor);
                return;
            }
            LastFrameBands = Math.Max(LastFrameBands, bandCount);
            // The number of threads besides the caller. Example: MaxThreads 4 and 12 bands give 3
            // helpers; MaxThreads 8 and 2 bands give 1.
            int helpers = Math.Min(MaxThreads, bandCount) - 1;
            if (_workers.Length < helpers)
            {
                // Only the newly added slots get fresh workers; existing workers and their
                // contexts are kept. The job array is then sized to match the worker array.
                int grown = _workers.Length;
                Array.Resize(ref _workers, helpers);
                for (int i = grown; i < _workers.Length; i++) { _workers[i] = new BandWorker(this); }
                _bandJobs = new BandJob[_workers.Length];
            }
            _bandList = list;
            _bandTarget = target;
            _bandScale = scale;
            _bandClear = clearColor;
            _bandCount = bandCount;
            _nextBand = 0;
            // The same value as helpers: the number of jobs to start, each a lane beside the
            // caller.
            int lanes = Math.Min(MaxThreads, bandCount) - 1;
            // The remaining budget is divided among the helpers plus the caller, and clamped at 0
            // when the frame is already past its budget. Example: a budget of 1,000, FrameWork of
            // 100 and 3 lanes give 900 / 4 = 225 per thread.
            long workPerThread = Math.Max(0, _workBudget - FrameWork) / (lanes + 1);
            long outerBudget = _workBudget;
            // While bands are drawn, the caller's budget is its current work plus its share, so
            // its own Replay stops after spending that share. The outer budget is restored after
            // the join.
            _workBudget = FrameWork + workPerThread;
            long childWork = 0;
            // Counts the jobs actually started, so the cleanup loop touches only those. If Start
            // throws partway, the loop stops there and the caller's own drain is skipped.
            int started = 0;
            Exception? error = null;
            try
            {
                // Helpers are started first and the caller then drains bands itself, taking
                // whatever bands the helpers have not yet claimed.
                for (; started < lanes; started++) { _bandJobs[started] = _workers[started].Start(workPerThread); }
                DrainBands(this);
            }
            catch (Exception exception) { error = exception; }
            for (int i = 0; i < started; i++)
            {
                BandJob job = _bandJobs[i];
                _bandJobs[i] = null!;
                // Moves a job that never began running from Queued to Cancelled. If that wins, the
                // task returns at its own compare-exchange without touching the helper context, so
                // there is nothing to wait for. If it loses, the job is running and is waited on.
                if (Interlocked.CompareExchange(ref job.State, BandJob.Cancelled, BandJob.Queued) != BandJob.Queued)
                {
                    try { job.Task.Wait(); }
                    catch (AggregateException exception) { error ??= exception.InnerExceptions.Count > 0 ? exception.InnerExceptions[0] : exception; }
                }
                // The helper context's statistics are read only after its task has finished or
                // been cancelled.
                BandWorker worker = _workers[i];
                RasterContext context = worker.Context;
                _bandCommands += context._frameCommands;
                _bandRasterPixels += context._fillSink.RasterPixels;
                _bandWork += context.FrameWork;
                // Helper work is summed separately so it can be charged against this context's
                // outer budget.
                childWork += context.FrameWork;
                // Ends the helper's frame, dropping its references to the target and to its pooled
                // clips.
                worker.End();
                // Messages held by the worker go through this context's report-once sink, so a
                // message reported by several bands reaches the callback once per frame.
                Action<string>? degraded = _degraded;
                if (degraded != null) { foreach (string message in worker.Messages) { degraded(message); } }
            }
            // References to the list and the target are dropped so the context does not keep them
            // alive between frames.
            _bandList = null;
            _bandTarget = null;
            // Example: an outer budget of 1,000 and helper work of 450 leave 550, while FrameWork
            // still counts only the caller's own work, so later budget checks include what the
            // helpers spent.
            _workBudget = outerBudget - childWork;
            // ExceptionDispatchInfo rethrows the captured exception with its original stack trace.
            if (error != null) { ExceptionDispatchInfo.Capture(error).Throw(); }
        }
        /// <summary>
        /// Claims band indices until none remain and renders each one into the given context: this
        /// context on the calling thread, or a helper's context on a worker thread.
        /// Interlocked.Increment returns the new value, so subtracting 1 gives the claimed index;
        /// with 3 bands, the threads together see 0, 1 and 2, and any later value of 3 or more ends
        /// every loop.
        /// </summary>
        private void DrainBands(RasterContext context)
        {
            int band;
            while ((band = Interlocked.Increment(ref _nextBand) - 1) < _bandCount)
            {
                context.RenderArea(_bandList!, _bandTarget!, _bandScale, _bands[band], _bandClear);
            }
        }
        /// <summary>
        /// Chooses how many bands to split an area into, where 1 means no split. Besides the thread
        /// and size limits, banding is refused when an override is set, when the frame has no
        /// budget left, and when the list holds a backdrop, which reads surface pixels around its
        /// shape that may lie in another band.
        /// </summary>
        private int BandCount(DisplayList list, PixelRect area)
        {
            if (MaxThreads <= 1) { return 1; }
            // Bands are capped by MaxThreads * 3, by rows / 64 and by pixels / 65,536; the long
            // casts keep width * height from overflowing. Example: 1920x100 gives 100 / 64 = 1, so
            // it is not split.
            long bands = Math.Min(MaxThreads * (long)BandsPerThread, Math.Min(area.Height / MinBandRows, (long)area.Width * area.Height / MinBandPixels));
            if (bands <= 1) { return 1; }
            // WorkBudgetOverride and LevelBytesPerFrameOverride are thread-static, so helper
            // threads on the thread pool would not see values set on the calling thread; any
            // override keeps the area on this thread.
            if ((WorkBudgetOverride ?? LevelBytesPerFrameOverride ?? ShadowRasterizer.WorkPixelsOverride) != null) { return 1; }
            // With the command budget exhausted or the work already over budget, Replay would skip
            // everything, so splitting would only start idle helpers.
            if (_commandBudget <= 0 || FrameWork > _workBudget || list.HasBackdrop) { return 1; }
            return (int)bands;
        }
        /// <summary>
        /// Splits the area into at most n bands of about equal height. Each interior boundary is
        /// the proportional row, snapped by AlignRow to a multiple of 16 in absolute rows, and the
        /// last band always ends at area.Bottom. Example: Y 0, height 100 and n 3 snap 33 to 32 and
        /// 66 to 64, giving rows 0-32, 32-64 and 64-100. A boundary that snaps to or before the
        /// previous one produces no band, and y advances only when a band is written, so fewer than
        /// n bands can result.
        /// </summary>
        private int SplitBands(PixelRect area, int n)
        {
            if (_bands.Length < n) { _bands = new PixelRect[n]; }
            int count = 0;
            for (int y = area.Y, i = 1; i <= n && y < area.Bottom; i++)
            {
                int next = i == n ? area.Bottom : AlignRow(area.Y + (int)((long)area.Height * i / n));
                // Snapping upward can pass the bottom of the area; the band is cut there.
                if (next > area.Bottom) { next = area.Bottom; }
                if (next > y) { _bands[count++] = PixelRect.FromLTRB(area.X, y, area.Right, next); y = next; }
            }
            return count;
        }
        /// <summary>
        /// Rounds to the nearest multiple of BandRowAlign, with halves going up: 7 becomes 0, 8
        /// becomes 16 and 40 becomes 48.
        /// </summary>
        private static int AlignRow(int y) { return (y + BandRowAlign / 2) / BandRowAlign * BandRowAlign; }
        /// <summary>
        /// Releases the pooled bitmaps and caches held by every helper context.
        /// </summary>
        private void ReleaseBandWorkers()
        {
            foreach (BandWorker worker in _workers) { worker.Context.ReleasePooledResources(); }
        }

        private sealed partial class BandWorker
        {
            /// <summary>
            /// One static delegate serves every job, with the job passed as task state, so starting
            /// a job creates no closure.
            /// </summary>
            private static readonly Action<object?> s_run = state => { BandJob job = (BandJob)state!; job.Worker.Run(job); };
            /// <summary>
            /// Cleared by each Start; the owner forwards its entries after the job has finished or
            /// been cancelled.
            /// </summary>
            public readonly List<string> Messages;
            /// <summary>
            /// The helper's own RasterContext, with its own rasterizer, fill sink, clip pool and
            /// drawing state, so bands drawn on different threads do not share per-draw scratch.
            /// </summary>
            public readonly RasterContext Context;
            private readonly RasterContext _owner;

            /// <summary>
            /// Prepares the helper context on the calling thread before the task is queued. It
            /// copies the owner's gradient switches, clears old messages and begins a frame on the
            /// owner's band target and scale with the given budget. The task is queued on the
            /// default scheduler with DenyChildAttach and no cancellation token; cancellation goes
            /// through the job's State instead.
            /// </summary>
            public BandJob Start(long workBudget)
            {
                RasterContext context = Context;
                context.GradientRowCacheEnabled = _owner.GradientRowCacheEnabled;
                context.GradientFastPathEnabled = _owner.GradientFastPathEnabled;
                Messages.Clear();
                context.BeginFrame(_owner._bandTarget!, _owner._bandScale, workBudget);
                BandJob job = new BandJob(this);
                job.Task = Task.Factory.StartNew(s_run, job, CancellationToken.None, TaskCreationOptions.DenyChildAttach, TaskScheduler.Default);
                return job;
            }
            private void Run(BandJob job)
            {
                // Only a job that is still Queued may run. If the owner has already marked it
                // Cancelled during cleanup, the task returns without touching the context the
                // owner is ending.
                if (Interlocked.CompareExchange(ref job.State, BandJob.Running, BandJob.Queued) != BandJob.Queued) { return; }
                _owner.DrainBands(Context);
            }
            /// <summary>
            /// Ends the helper's frame; the owner calls this only after the job has finished or
            /// been cancelled.
            /// </summary>
            public void End() { Context.EndFrame(); }
        }
        /// <summary>
        /// Tracks one queued helper task. State starts at Queued and is moved once, by
        /// compare-exchange, either to Running by the task or to Cancelled by the owner; exactly
        /// one of the two wins.
        /// </summary>
        private sealed class BandJob
        {
            public const int Queued = 0, Running = 1, Cancelled = 2;
            public readonly BandWorker Worker;
            public int State;
            public Task Task = null!;
            public BandJob(BandWorker worker) { Worker = worker; }
        }
        /// <summary>
        /// Command and rasterized-pixel totals of the last frame, including those of helper
        /// contexts.
        /// </summary>
        public long LastFrameCommands => _frameCommands + _bandCommands;
        public long LastFrameRasterizedPixels => _frameRasterPixels + _bandRasterPixels;
        public int LastFrameBlitCalls { get; private set; }
        public long LastFrameBlitPixels { get; private set; }
        /// <summary>
        /// The cost measure compared against _workBudget: rasterizer work, plus pixels passed
        /// through the fill sink, plus filter work. DrawImage and TryGetLevel add their sampling
        /// and downscaling costs to the rasterizer's work.
        /// </summary>
        internal long FrameWork => _rasterizer.Work + _fillSink.Pixels + _filterWork;
        public long LastFrameWork => FrameWork + _bandWork;
        private readonly Rasterizer _rasterizer = new();
        private readonly PolyList _poly = new();
        private readonly PolylinePool _polylines = new();
        private readonly List<Vector2> _strokePoints = new();
        private readonly PathBuilder _pathScratch = new();
        private readonly FillSink _fillSink = new();
        private readonly SolidShader _solidShader = new(default);
        private readonly GradientShader _gradientShader = new();
        private readonly ImageShader _imageShader = new();
        private readonly BitmapRowShader _bitmapRowShader = new();
        /// <summary>
        /// Saved states for Save and for each pushed layer.
        /// </summary>
        private readonly Stack<State> _stack = new();
        /// <summary>
        /// Open layer frames, with the innermost on top.
        /// </summary>
        private readonly Stack<LayerFrame> _layers = new();
        /// <summary>
        /// Popped frames, reset and kept for reuse.
        /// </summary>
        private readonly Stack<LayerFrame> _freeFrames = new();
        /// <summary>
        /// Messages already sent this frame by ReportOnce; cleared in BeginFrame.
        /// </summary>
        private readonly HashSet<string> _reportedThisFrame = new();
        private readonly GradientLutCache _luts = new(256);
        private readonly GradientRowCache _gradientRows = new();
        /// <summary>
        /// The target size and scale the cached gradient rows belong to. The initial width of -1
        /// never matches a bitmap, so the first BeginFrame clears the cache.
        /// </summary>
        private int _rowCacheWidth = -1, _rowCacheHeight = -1;
        private double _rowCacheScale = double.NaN;
        /// <summary>
        /// Damage rectangles prepared for Render, at most MaxDamageAreas of them; Render uses the
        /// count that PrepareDamageAreas returns.
        /// </summary>
        private readonly PixelRect[] _damageAreas = new PixelRect[8];
        private const int MaxDamageAreas = 8;

        internal bool GradientRowCacheEnabled { get; set; } = true;
        internal bool GradientFastPathEnabled { get; set; } = true;
        /// <summary>
        /// ClipStates reused across frames. _clipPoolUsed counts those handed out in the current
        /// frame, which stay referenced by States until EndFrame or the next BeginFrame resets the
        /// count, so a rented clip must not be kept past the frame.
        /// </summary>
        private readonly List<ClipState> _clipPool = new();
        private int _clipPoolUsed;

        /// <summary>
        /// Wraps the target bitmap at offset 0. _surface is the current draw destination: either
        /// this root or an offscreen layer's surface.
        /// </summary>
        private readonly Surface _rootSurface = new();
        private Surface? _surface;
        private State _state;
        /// <summary>
        /// The device rectangle that geometry is culled and rasterized against. BeginFrame sets it
        /// to the whole target, and it is saved and restored around perspective layers.
        /// </summary>
        private PixelRect _window;
        /// <summary>
        /// The number of open offscreen layers, checked against MaxLayerDepth.
        /// </summary>
        private int _layerDepth;
        /// <summary>
        /// Commands left this frame. It goes negative on the command that exceeds the limit, and is
        /// forced to 0 when the work budget runs out.
        /// </summary>
        private long _commandBudget;
        private long _workBudget;
        private long _filterWork;
        /// <summary>
        /// Keeps the budget message to one per frame, even though several Replay levels stop on it.
        /// </summary>
        private bool _budgetReported;
        private long _frameCommands, _frameRasterPixels;
        /// <summary>
        /// Scratch rows that grow to the widest row seen, with a minimum of 256 entries.
        /// </summary>
        private Vector4[] _gradientRow = Array.Empty<Vector4>();
        private float[] _rowA = Array.Empty<float>();
        private float[] _rowB = Array.Empty<float>();
        /// <summary>
        /// Limits: 256 nested display lists, 4,194,304 commands per frame, 32 offscreen layers,
        /// 1,073,741,824 units of work per frame, and 16,777,216 pixels for a filter layer or
        /// backdrop source.
        /// </summary>
        public const int MaxNestingDepth = 256;
        public const long MaxCommandsPerFrame = 4 * 1024 * 1024;
        public const int MaxLayerDepth = 32;
        public const long MaxWorkPerFrame = 1024L * 1024 * 1024;
        /// <summary>
        /// Thread-static replacement for MaxWorkPerFrame, read by Render; while it is set, areas
        /// are not split into bands.
        /// </summary>
        [ThreadStatic] internal static long? WorkBudgetOverride;
        public const long MaxFilterLayerPixels = 16L * 1024 * 1024;
        // Bound on a pooled offscreen layer, so one unusually large layer cannot
        // keep its pixel store alive for the rest of the application.
        private const long MaxPooledLayerBytes = 16L * 1024 * 1024;
        /// <summary>
        /// At most eight bitmaps are pooled; ReturnLayerBitmap disposes the oldest one to make
        /// room.
        /// </summary>
        private const int MaxPooledLayers = 8;
        private readonly List<Bitmap> _layerPool = new();

        /// <summary>Hands out a layer bitmap, reusing a pooled one held by this context when possible. The
        /// rows the requested size covers are cleared before a pooled bitmap is returned.</summary>
        private Bitmap RentLayerBitmap(PixelSize size, PixelFormat format, bool exactSize)
        {
            // Best-fit search. An exact size match ends the search at once; otherwise the smallest
            // bitmap of the right format that is at least as large in both dimensions, and within
            // the capacity band, wins.
            int best = -1;
            long bestArea = long.MaxValue;
            long size_ = (long)size.Width * size.Height;
            // Scanning from the end meets the most recently returned bitmaps first.
            for (int i = _layerPool.Count - 1; i >= 0; i--)
            {
                Bitmap candidate = _layerPool[i];
                if (candidate.Format != format) { continue; }
                if (candidate.Size == size) { best = i; break; }
                // An exact-size request (filter layers) only accepts a bitmap of exactly that size.
                if (exactSize || candidate.Width < size.Width || candidate.Height < size.Height) { continue; }
                // Example: for a 100x100 request (10,000 pixels), a 200x200 bitmap (40,000) is
                // accepted because it is at most four times larger. A 201x200 bitmap (40,200) is
                // rejected because it is also more than 4,096 pixels larger.
                long area = (long)candidate.Width * candidate.Height;
                // Keep the pool to a couple of capacity bands, so layers of similar sizes share a bitmap
                // while a set of layers of very different sizes does not end up all holding the largest one.
                if (area < bestArea && (area <= size_ * 4 || area - size_ <= 4096)) { best = i; bestArea = area; }
            }
            if (best >= 0)
            {
                Bitmap rented = _layerPool[best];
                _layerPool.RemoveAt(best);
                // Only the requested width and rows are cleared. A larger pooled bitmap is used
                // only in its top-left region of the requested size, because the layer surface is
                // reset with that size. Four bytes per pixel are assumed.
                int rowBytes = size.Width * 4;
                for (int y = 0; y < size.Height; y++)
                {
                    // A reused store must not show pixels of an earlier layer.
                    Span<byte> row = rented.GetRow(y);
                    row.Slice(0, rowBytes).Clear();
                }
                return rented;
            }
            // No pooled bitmap fits, so a new one of exactly the requested size is made.
            return new Bitmap(size, format);
        }

        private void ReturnLayerBitmap(Bitmap bitmap)
        {
            // Bitmaps whose pixel store exceeds 16 MiB are disposed instead of pooled. Example:
            // 2048 rows of 8,192 bytes is exactly 16,777,216 bytes and is kept; one more row and
            // the bitmap is disposed.
            if ((long)bitmap.RowBytes * bitmap.Height > MaxPooledLayerBytes) { bitmap.Dispose(); return; }
            // A full pool drops its oldest entry, at index 0, before the returned bitmap is
            // appended.
            if (_layerPool.Count >= MaxPooledLayers) { _layerPool[0].Dispose(); _layerPool.RemoveAt(0); }
            _layerPool.Add(bitmap);
        }

        /// <summary>
        /// Frees the pooled layers and clears the round-clip, shadow, glyph and gradient-row
        /// caches, then does the same for every helper context. A glyph cache passed to the
        /// constructor is cleared for every holder of it.
        /// </summary>
        internal void ReleasePooledResources()
        {
            foreach (Bitmap bitmap in _layerPool) { bitmap.Dispose(); }
            _layerPool.Clear();
            _roundClips.Clear();
            _shadows.Cache.Clear();
            _glyphCache.Clear();
            _gradientRows.Clear();
            ReleaseBandWorkers();
        }

        /// <summary>
        /// Clears the frame's references before it goes back to the free list, so a reused frame
        /// starts from defaults.
        /// </summary>
        private void ReleaseFrame(LayerFrame frame)
        {
            frame.Reset();
            _freeFrames.Push(frame);
        }

        // Axis-aligned round-rect coverage masks, keyed by shape, device offset and size, so that
        // repeated clips and fills of the same shape skip rasterization.
        private readonly RoundClipCache _roundClips = new();
        internal const float MaxShadowSigma = 4096f;
        private const int MaxPerspectiveLayerDim = 4096;

        private readonly GlyphCache _glyphCache;
        private readonly GlyphRasterizer _glyphRasterizer;
        internal const float MaxCachedGlyphSize = 128f;
        internal const int MaxGlyphMaskPixels = 64 * 1024;
        internal GlyphCache GlyphCache => _glyphCache;

        /// <summary>
        /// The byte budget of the image level cache, 64 MiB.
        /// </summary>
        internal const long ImageCacheBudget = 64L * 1024 * 1024;
        private readonly ImageLruCache<ImageLevel> _images = new(ImageCacheBudget);
        /// <summary>
        /// At most 256 MiB of new image levels may be built per frame; the thread-static
        /// LevelBytesPerFrameOverride replaces this limit when set.
        /// </summary>
        internal const long MaxLevelBytesPerFrame = 256L * 1024 * 1024;
        [ThreadStatic] internal static long? LevelBytesPerFrameOverride;
        /// <summary>
        /// _frameNumber counts the frames begun by this context and is passed to the image cache;
        /// _levelBytesThisFrame counts the bytes of levels built since then.
        /// </summary>
        private long _frameNumber, _levelBytesThisFrame;
        internal ImageLruCache<ImageLevel> ImageLevels => _images;

        /// <summary>
        /// _degradedSink is the raw callback. _degraded is ReportOnce when a callback exists and
        /// null otherwise, so every _degraded?.Invoke is either skipped or deduplicated.
        /// </summary>
        private readonly Action<string>? _degradedSink;
        private readonly Action<string>? _degraded;
        private readonly ShadowRasterizer _shadows;
        private FilterExecutor? _filters;
        /// <summary>
        /// Created on first use, so a context that never draws filters never builds an executor.
        /// </summary>
        private FilterExecutor Filters => _filters ??= new FilterExecutor();
        private readonly FilteredBackdropShader _backdropShader = new();

        // Maps 8-bit glyph coverage to float coverage.
        private static readonly float[] s_coverageLut = BuildCoverageLut();
        /// <summary>
        /// A table indexed by a coverage byte, giving i / 255 with entry 255 set to exactly 1;
        /// RowA8 and the solid A8 kernel look coverage up here.
        /// </summary>
        private static float[] BuildCoverageLut()
        {
            var lut = new float[256];
            for (int i = 0; i < 255; i++) { lut[i] = i / 255f; }
            lut[255] = 1f;
            return lut;
        }

        /// <summary>
        /// Public constructor: a new round-clip cache is created, and no shadow cache is passed.
        /// </summary>
        public RasterContext(Action<string>? degraded = null, GlyphCache? glyphCache = null)
            : this(degraded, glyphCache, null, null)
        {
        }

        /// <summary>
        /// Accepts caches to share. _glyphRasterizer and _shadows are built over this context's
        /// Rasterizer instance. When no glyph cache is given, a new one is created.
        /// </summary>
        private RasterContext(Action<string>? degraded, GlyphCache? glyphCache,
            ShadowRasterizer.MaskCache? shadowCache, RoundClipCache? roundClipCache)
        {
            _degradedSink = degraded;
            _degraded = degraded is null ? null : ReportOnce;
            _glyphCache = glyphCache ?? new GlyphCache(8192, 8L * 1024 * 1024);
            _glyphRasterizer = new GlyphRasterizer(_rasterizer);
            _shadows = new ShadowRasterizer(_rasterizer, shadowCache);
            _roundClips = roundClipCache ?? new RoundClipCache();
        }

        /// <summary>
        /// Sends a message to the callback only the first time it is seen in the frame. After 1,024
        /// distinct messages, it stops tracking them and drops later new messages too.
        /// </summary>
        private void ReportOnce(string message)
        {
            if (_reportedThisFrame.Count >= 1024) { return; }
            if (_reportedThisFrame.Add(message)) { _degradedSink!(message); }
        }

        internal GradientLutCache GradientLuts => _luts;
        internal GradientRowCache GradientRows => _gradientRows;

        internal readonly partial struct RoundClipKey : IEquatable<RoundClipKey>
        {
            /// <summary>
            /// Key fields: the shape placed at the origin, its local device transform, the mask
            /// size, antialiasing and stroke width. A stroke ring and a fill with the same outer
            /// shape differ in stroke width, so they get separate entries.
            /// </summary>
            private readonly RoundRect _shape;
            private readonly Matrix3x2 _ctm;
            private readonly float _strokeWidth;
            private readonly int _w, _h;
            private readonly bool _aa;

            public RoundClipKey(in RoundRect shape, in Matrix3x2 ctm, int w, int h, bool aa, float strokeWidth = 0f)
            {
                _shape = shape; _ctm = ctm; _strokeWidth = strokeWidth; _w = w; _h = h; _aa = aa;
            }

            /// <summary>
            /// Object equality defers to the typed Equals.
            /// </summary>
            public override bool Equals(object? obj) { return obj is RoundClipKey other && Equals(other); }
        }

        private sealed class RoundClipEntry
        {
            /// <summary>
            /// The stored hash lets lookups skip the full key comparison for most non-matching
            /// entries. LastUsed holds the cache clock value of the last hit or insert.
            /// </summary>
            public int Hash;
            public RoundClipKey Key;
            public RoundRectMask Mask = null!;
            public long LastUsed;
        }

        // Least-recently-used cache of round-rect masks, bounded by entry count and by the total
        // number of floats the masks hold; guarded by a lock.
        internal sealed class RoundClipCache
        {
            /// <summary>
            /// _clock increases on every hit and insert, which orders entries by recency; _floats
            /// is the total of Floats over all stored masks.
            /// </summary>
            private long _clock;
            private int _floats;
            private readonly List<RoundClipEntry> _entries = new List<RoundClipEntry>();

            /// <summary>
            /// A linear search under the lock; a hit makes the entry the most recent. The lock
            /// matters because one instance can be passed to more than one context through the
            /// constructor.
            /// </summary>
            public RoundRectMask? TryGet(in RoundClipKey key)
            {
                int hash = key.GetHashCode();
                lock (_entries)
                {
                    for (int i = 0; i < _entries.Count; ++i)
                    {
                        RoundClipEntry entry = _entries[i];
                        if (entry.Hash == hash && entry.Key.Equals(key))
                        {
                            entry.LastUsed = ++_clock;
                            return entry.Mask;
                        }
                    }
                    return null;
                }
            }

            /// <summary>
            /// Stores a mask unless the mask alone exceeds the float limit. A key that is already
            /// present only gets its recency refreshed and keeps its existing mask. Otherwise,
            /// least-recently used entries are evicted until, after the insert, there are at most
            /// 64 entries and no more than 262,144 floats.
            /// </summary>
            public void Add(in RoundClipKey key, RoundRectMask mask)
            {
                int cost = mask.Floats;
                if (cost > MaxRoundClipCacheFloats) { return; }
                int hash = key.GetHashCode();
                lock (_entries)
                {
                    for (int i = 0; i < _entries.Count; ++i)
                    {
                        if (_entries[i].Hash == hash && _entries[i].Key.Equals(key))
                        {
                            _entries[i].LastUsed = ++_clock;
                            return;
                        }
                    }
                    // Each pass scans for the smallest LastUsed, which is short with at most 64
                    // entries. Example: 64 stored entries force one eviction before a 65th is
                    // added.
                    while (_entries.Count > 0 && (_floats + cost > MaxRoundClipCacheFloats || _entries.Count >= MaxRoundClipCacheEntries))
                    {
                        int oldest = 0;
                        for (int i = 1; i < _entries.Count; ++i)
                        {
                            if (_entries[i].LastUsed < _entries[oldest].LastUsed) { oldest = i; }
                        }
                        _floats -= _entries[oldest].Mask.Floats;
                        _entries.RemoveAt(oldest);
                    }
                    _entries.Add(new RoundClipEntry { Hash = hash, Key = key, Mask = mask, LastUsed = ++_clock });
                    _floats += cost;
                }
            }

            public void Clear()
            {
                lock (_entries)
                {
                    _entries.Clear();
                    _floats = 0;
                }
            }
        }

        private const int MaxRoundClipCacheEntries = 64;
        private const int MaxRoundClipCacheFloats = 256 * 1024;

        /// <summary>
        /// Hands out the next pooled ClipState, or allocates and pools a new one when all are in
        /// use, and resets it to a rectangle with an optional float mask over maskRect.
        /// </summary>
        private ClipState RentClip(PixelRect bounds, float[]? mask = null, PixelRect maskRect = default)
        {
            ClipState state;
            if (_clipPoolUsed < _clipPool.Count) { state = _clipPool[_clipPoolUsed]; ++_clipPoolUsed; }
            else { state = new ClipState(default); _clipPool.Add(state); ++_clipPoolUsed; }
            state.Reset(bounds, mask, maskRect);
            return state;
        }

        /// <summary>
        /// The same pooling for a round-rect mask clip. The parent, when given, is a masked clip
        /// that the new one combines with, and the offsets place the origin-anchored mask at its
        /// device position.
        /// </summary>
        private ClipState RentClip(PixelRect bounds, RoundRectMask roundMask, ClipState? parent,
            int roundOffsetX = 0, int roundOffsetY = 0)
        {
            ClipState state;
            if (_clipPoolUsed < _clipPool.Count) { state = _clipPool[_clipPoolUsed]; ++_clipPoolUsed; }
            else { state = new ClipState(default); _clipPool.Add(state); ++_clipPoolUsed; }
            state.Reset(bounds, roundMask, parent, roundOffsetX, roundOffsetY);
            return state;
        }

        /// <summary>
        /// Narrows a clip to the given bounds. When the bounds already contain the clip's bounds,
        /// the same instance is returned and nothing is rented; otherwise WithBoundsPooled fills a
        /// pooled ClipState.
        /// </summary>
        private ClipState ClipWithBounds(ClipState clip, PixelRect bounds)
        {
            var intersected = clip.Bounds.Intersect(bounds);
            if (intersected.Equals(clip.Bounds)) { return clip; }
            ClipState target;
            if (_clipPoolUsed < _clipPool.Count) { target = _clipPool[_clipPoolUsed]; ++_clipPoolUsed; }
            else { target = new ClipState(default); _clipPool.Add(target); ++_clipPoolUsed; }
            return clip.WithBoundsPooled(bounds, target);
        }

        /// <summary>
        /// Drops the frame's references to the target bitmap, shader inputs and clip masks so they
        /// are not held between frames, and returns every rented clip to the pool.
        /// </summary>
        internal void EndFrame()
        {
            _surface = null;
            _rootSurface.Clear();
            _gradientShader.Clear();
            _imageShader.Clear();
            _bitmapRowShader.Clear();
            for (int i = 0; i < _clipPoolUsed; ++i) { _clipPool[i].ClearReferences(); }
            _clipPoolUsed = 0;
            // The pool shrinks back to the nesting depth instead of growing with the deepest frame seen so far.
            if (_clipPool.Count > MaxNestingDepth) { _clipPool.RemoveRange(MaxNestingDepth, _clipPool.Count - MaxNestingDepth); }
        }

        /// <summary>
        /// Renders one frame. Damage rectangles, when any are given, take precedence over the
        /// single damage rectangle; an empty intersection, or damage rectangles that yield no area,
        /// return before BeginFrame. After drawing, the frame statistics are collected, EndFrame
        /// releases references and the target is invalidated.
        /// </summary>
        public void Render(DisplayList list, Bitmap target, double scale, in RenderOptions options)
        {
            var fullTarget = new PixelRect(0, 0, target.Width, target.Height);
            _frameCommands = 0;
            _frameRasterPixels = 0;
            LastFrameBlitCalls = 0;
            LastFrameBlitPixels = 0;

            bool damageRectsPresent = options.DamageRects is { Count: > 0 };
            // The single area is the damage rectangle, or the whole target when none is set, cut
            // to the target.
            PixelRect area = (options.Damage ?? fullTarget).Intersect(fullTarget);
            int damageAreas = 0;
            // When damage rectangles exist but PrepareDamageAreas reports them unusable while
            // still counting some areas, the single area below is drawn instead.
            bool damageRectsValid = damageRectsPresent && PrepareDamageAreas(options.DamageRects, fullTarget, out damageAreas);
            if (!damageRectsPresent && area.IsEmpty) { return; }
            if (damageRectsPresent && damageAreas == 0) { return; }
            // The frame's work budget is the thread-static override when it is set, and
            // MaxWorkPerFrame otherwise.
            BeginFrame(target, scale, WorkBudgetOverride ?? MaxWorkPerFrame);
            _bandCommands = 0;
            _bandRasterPixels = 0;
            _bandWork = 0;
            LastFrameBands = 0;
            // A shift applies only together with a damage rectangle: existing pixels are moved so
            // that only the damaged part needs redrawing. A shift that moved any pixels counts as
            // one blit.
            if (options.Damage != null && options.Shift is { } shift)
            {
                long shifted = FramebufferBlit.Shift(target, shift);
                if (shifted > 0)
                {
                    LastFrameBlitCalls = 1;
                    LastFrameBlitPixels = shifted;
                }
            }
            if (damageRectsValid)
            {
                for (int i = 0; i < damageAreas; i++) { RenderAreaBanded(list, target, scale, _damageAreas[i], options.ClearColor); }
            }
            else if (!area.IsEmpty)
            {
                RenderAreaBanded(list, target, scale, area, options.ClearColor);
            }
            // Only this context's count; LastFrameRasterizedPixels adds the helpers' counts.
            _frameRasterPixels = _fillSink.RasterPixels;
            EndFrame();
            // Direct rendering wrote the pixels behind the surface's back; advance its
            // version so an attached texture/presenter knows to upload this frame.
            target.Invalidate();
        }

        /// <summary>
        /// Prepares this context for a frame on the given target. It zeroes the counters and the
        /// clip pool, points the root surface at the whole target, resets the budgets and the
        /// per-frame message set, and starts a new image frame. Render calls it on this context,
        /// and BandWorker.Start calls it on helper contexts.
        /// </summary>
        private void BeginFrame(Bitmap target, double scale, long workBudget)
        {
            _frameCommands = 0;
            _frameRasterPixels = 0;
            _clipPoolUsed = 0;
            _rootSurface.Reset(target, 0, 0, target.Width, target.Height);
            _surface = _rootSurface;
            // double.Equals treats NaN as equal to NaN, unlike ==, so a NaN scale does not clear
            // the cache on every frame.
            if (target.Width != _rowCacheWidth || target.Height != _rowCacheHeight || !scale.Equals(_rowCacheScale))
            {
                // Cached gradient rows belong to the previous size and scale. An unchanged size and
                // scale keeps them across frames.
                _rowCacheWidth = target.Width;
                _rowCacheHeight = target.Height;
                _rowCacheScale = scale;
                _gradientRows.Clear();
            }
            _window = new PixelRect(0, 0, target.Width, target.Height);
            _layerDepth = 0;
            _commandBudget = MaxCommandsPerFrame;
            _workBudget = workBudget;
            _rasterizer.Work = 0;
            _fillSink.Pixels = 0;
            _fillSink.RasterPixels = 0;
            _filterWork = 0;
            _budgetReported = false;
            _reportedThisFrame.Clear();
            BeginImageFrame();
        }

        /// <summary>Splits <paramref name="rect"/> minus <paramref name="cut"/> into up to four
        /// rectangles written to <paramref name="dst"/>; returns how many were written.</summary>
        private static int SubtractRect(PixelRect rect, PixelRect cut, Span<PixelRect> dst)
        {
            // The top and bottom pieces span the rectangle's full width; the left and right pieces
            // cover only the cut's rows. Example: rect 0,0-10,10 minus cut 2,3-6,7 gives 0,0-10,3,
            // then 0,7-10,10, then 0,3-2,7 and 6,3-10,7. The cut is taken to lie inside the
            // rectangle, and dst must hold four entries.
            int n = 0;
            if (cut.Y > rect.Y) { dst[n++] = PixelRect.FromLTRB(rect.X, rect.Y, rect.Right, cut.Y); }
            if (rect.Bottom > cut.Bottom) { dst[n++] = PixelRect.FromLTRB(rect.X, cut.Bottom, rect.Right, rect.Bottom); }
            if (cut.X > rect.X) { dst[n++] = PixelRect.FromLTRB(rect.X, cut.Y, cut.X, cut.Bottom); }
            if (rect.Right > cut.Right) { dst[n++] = PixelRect.FromLTRB(cut.Right, cut.Y, rect.Right, cut.Bottom); }
            return n;
        }

        /// <summary>
        /// Replays the whole list into one area with fresh state: the transform is the device scale
        /// and the clip is the area itself, so nothing outside the area is written. Layers the list
        /// leaves open are popped at the end so their content is composited.
        /// </summary>
        private void RenderArea(DisplayList list, Bitmap target, double scale, PixelRect area, Color clearColor)
        {
            _stack.Clear();
            _layers.Clear();
            _layerDepth = 0;
            _state = new State(Matrix3x2.CreateScale((float)scale), RentClip(area), isLayer: false);

            // A list that opens with an opaque fill covering the whole area needs no clear:
            // that fill overwrites every pixel. Anything else gets the clear.
            if (_commandBudget <= 0 || FrameWork > _workBudget || !FirstFillCoversArea(list, area, _state.Ctm))
            {
                // The area is also cleared when the budget is already spent, because Replay would
                // then skip the covering fill.
                ClearArea(target, area, clearColor);
            }

            Replay(list, depth: 0);

            // Layers left open by the list are popped here.
            while (_layers.Count > 0) { PopLayer(); }
        }

        /// <summary>
        /// True when the first command is a brushless FillRect that uses either SrcOver with an
        /// opaque color or Source, and whose device rectangle lands within 0.001 of whole pixels
        /// and covers the area. A non-antialiased rectangle is rounded first, as FillRect does.
        /// Example: a scale of 1.5 maps 0-100 to 0-150, which covers an area 150 pixels wide.
        /// </summary>
        private static bool FirstFillCoversArea(DisplayList list, PixelRect area, in Matrix3x2 ctm)
        {
            DisplayListReader reader = list.GetReader();
            if (!reader.MoveNext() || reader.Op != DrawOp.FillRect) { return false; }
            FillRectCmd fill = reader.Read<FillRectCmd>();
            if (fill.Paint.BrushRef >= 0 || fill.Paint.BlendMode is not (BlendMode.SrcOver or BlendMode.Source)) { return false; }
            Vector4 c = Shader.Premultiply(fill.Paint.Color);
            if (fill.Paint.BlendMode == BlendMode.SrcOver && c.W < 1f) { return false; }
            bool aa = (reader.Flags & DrawFlags.AntiAlias) != 0;
            Rect d = fill.Rect.TransformBounds(in ctm);
            if (!aa) { d = Rect.FromLTRB(MathF.Round(d.Left), MathF.Round(d.Top), MathF.Round(d.Right), MathF.Round(d.Bottom)); }
            return IsInt(d.Left) && IsInt(d.Top) && IsInt(d.Right) && IsInt(d.Bottom)
                && d.Left <= area.X && d.Top <= area.Y && d.Right >= area.Right && d.Bottom >= area.Bottom;
        }

        private static void ClearArea(Bitmap target, PixelRect area, Color color)
        {
            // The clear color is premultiplied and converted to bytes; for Bgra32 targets, red and
            // blue are swapped so the bytes match the memory order.
            Vector4 p = Shader.Premultiply(color);
            byte r = ToByte(p.X), g = ToByte(p.Y), b = ToByte(p.Z), a = ToByte(p.W);
            if (target.Format == PixelFormat.Bgra32)
            {
                byte t = b;
                b = r;
                r = t;
            }

            // Rows are addressed in target coordinates, since every area lies on the root surface
            // at offset 0.
            for (int y = area.Y; y < area.Bottom; ++y)
            {
                Span<byte> row = target.GetRow(y);
                Kernels.FillPixels(row.Slice(area.X * 4, area.Width * 4), r, g, b, a);
            }
        }

        /// <summary>
        /// Walks one display list. Each command, including every command of a nested list, uses one
        /// unit of the shared command budget and is checked against the work budget before it runs;
        /// running out of either reports once and stops this level.
        /// </summary>
        private void Replay(DisplayList list, int depth)
        {
            DisplayListReader reader = list.GetReader();
            // The isolation summary is computed at most once per list, and only when a plain layer
            // needs it. layerIndex counts the PushLayer commands of this list so each can be
            // looked up in that summary.
            LayerIsolation.Summary? isolation = null;
            int layerIndex = 0;
            while (reader.MoveNext())
            {
                ++_frameCommands;
                // The command that crosses the limit is counted in _frameCommands but not run.
                if (--_commandBudget < 0)
                {
                    if (!_budgetReported) { _degraded?.Invoke($"More than {MaxCommandsPerFrame} draw commands in one frame (including nested display lists); the rest were skipped."); }
                    _budgetReported = true;
                    return;
                }
                if (FrameWork > _workBudget)
                {
                    if (!_budgetReported) { _degraded?.Invoke($"Frame exceeded the work limit of {_workBudget} pixel operations; the rest of the frame was skipped."); }
                    _budgetReported = true;
                    // Zeroing the command budget makes every enclosing Replay, and later areas of
                    // the same frame, stop at their next command.
                    _commandBudget = 0;
                    return;
                }
                bool aa = (reader.Flags & DrawFlags.AntiAlias) != 0;
                switch (reader.Op)
                {
                    // Save keeps the current transform and clip; Restore brings the saved state
                    // back.
                    case DrawOp.Save:
                        _stack.Push(_state);
                        _state = new State(_state.Ctm, _state.Clip, isLayer: false);
                        break;
                    case DrawOp.Restore:
                        // A Restore with nothing saved is ignored.
                        if (_stack.Count > 0) { _state = _stack.Pop(); }
                        break;
                    case DrawOp.Translate:
                        {
                            var t = reader.Read<TranslateCmd>();
                            Matrix3x2 ctm = _state.Ctm;
                            // PreTranslate applies the offset in the current local coordinates.
                            _state = _state.With(ctm.PreTranslate(t.Dx, t.Dy));
                            break;
                        }
                    case DrawOp.TransformMatrix:
                        {
                            var t = reader.Read<TransformCmd>();
                            // With System.Numerics row vectors, t.Matrix * Ctm applies the
                            // command's matrix first and the current transform after it.
                            _state = _state.With(t.Matrix * _state.Ctm);
                            break;
                        }
                    case DrawOp.ClipRect:
                        ClipRect(reader.Read<ClipRectCmd>().Rect, aa);
                        break;
                    case DrawOp.ClipRoundRect:
                        {
                            var c = reader.Read<ClipRoundRectCmd>();
                            // A round rect with no rounding is clipped as a rectangle.
                            if (c.Shape.IsRect) { ClipRect(c.Shape.Rect, aa); }
                            else { ClipRoundRect(c.Shape, aa); }
                            break;
                        }
                    case DrawOp.ClipPath:
                        ClipPath(reader.GetResource<VectorPath>(reader.Read<ClipPathCmd>().PathRef), aa);
                        break;
                    case DrawOp.FillRect:
                        {
                            var c = reader.Read<FillRectCmd>();
                            FillRect(c.Rect, c.Paint, reader.GetBrush(c.Paint), aa);
                            break;
                        }
                    case DrawOp.FillRoundRect:
                        {
                            var c = reader.Read<FillRoundRectCmd>();
                            // Fill and stroke commands are skipped early when their bounds, grown
                            // by the stroke outset where there is one, miss the clip.
                            if (_state.Clip.IsEmpty || !IntersectsClip(c.Shape.Rect)) { break; }
                            FillRoundRect(c.Shape, c.Paint, reader.GetBrush(c.Paint), aa);
                            break;
                        }
                    case DrawOp.StrokeRect:
                        {
                            var c = reader.Read<StrokeRectCmd>();
                            var stroke = reader.GetResource<Stroke>(c.StrokeRef);
                            if (_state.Clip.IsEmpty || !IntersectsClip(c.Rect.Inflate(stroke.Outset))) { break; }
                            StrokePath(RectPath(c.Rect), c.Paint, reader.GetBrush(c.Paint), stroke, aa);
                            break;
                        }
                    case DrawOp.StrokeRoundRect:
                        {
                            var c = reader.Read<StrokeRoundRectCmd>();
                            var stroke = reader.GetResource<Stroke>(c.StrokeRef);
                            if (_state.Clip.IsEmpty) { break; }
                            if (!IntersectsClip(c.Shape.Rect.Inflate(stroke.Outset))) { break; }
                            StrokeRoundRect(c.Shape, c.Paint, reader.GetBrush(c.Paint), stroke, aa);
                            break;
                        }
                    case DrawOp.DrawLine:
                        {
                            var c = reader.Read<DrawLineCmd>();
                            var stroke = reader.GetResource<Stroke>(c.StrokeRef);
                            // Line bounds come from the two end points, grown by the stroke
                            // outset.
                            Rect bounds = Rect.FromLTRB(MathF.Min(c.P0.X, c.P1.X), MathF.Min(c.P0.Y, c.P1.Y),
                                MathF.Max(c.P0.X, c.P1.X), MathF.Max(c.P0.Y, c.P1.Y)).Inflate(stroke.Outset);
                            if (_state.Clip.IsEmpty || !IntersectsClip(bounds)) { break; }
                            // The line is stroked as a two-point path built in the scratch
                            // builder.
                            _pathScratch.Clear();
                            _pathScratch.FillRule = FillRule.NonZero;
                            StrokePath(_pathScratch.MoveTo(c.P0).LineTo(c.P1).ToPathShared(), c.Paint, reader.GetBrush(c.Paint), stroke, aa);
                            break;
                        }
                    case DrawOp.FillPath:
                        {
                            var c = reader.Read<FillPathCmd>();
                            FillPath(reader.GetResource<VectorPath>(c.PathRef), c.Paint, reader.GetBrush(c.Paint), aa);
                            break;
                        }
                    case DrawOp.StrokePath:
                        {
                            var c = reader.Read<StrokePathCmd>();
                            StrokePath(reader.GetResource<VectorPath>(c.PathRef), c.Paint, reader.GetBrush(c.Paint), reader.GetResource<Stroke>(c.StrokeRef), aa);
                            break;
                        }
                    case DrawOp.DrawGlyphRun:
                        {
                            var c = reader.Read<DrawGlyphRunCmd>();
                            DrawGlyphRun(reader.GetGlyphRun(c), c.Origin, c.Paint, reader.GetBrush(c.Paint), aa);
                            break;
                        }
                    case DrawOp.BoxShadow:
                        {
                            var c = reader.Read<BoxShadowCmd>();
                            BoxShadow(c);
                            break;
                        }
                    case DrawOp.DrawImage:
                        {
                            var c = reader.Read<DrawImageCmd>();
                            DrawImage(c, reader.GetImage(c), aa);
                            break;
                        }
                    case DrawOp.DrawGpuSurface:
                        {
                            var c = reader.Read<DrawGpuSurfaceCmd>();
                            DrawGpuSurface(c, reader.GetGpuSurface(c), aa);
                            break;
                        }
                    case DrawOp.PushLayer:
                        {
                            var c = reader.Read<PushLayerCmd>();
                            // The index is taken before the isolation decision, so each PushLayer
                            // keeps its position whether or not the analysis is used.
                            int thisLayer = layerIndex++;
                            Filter? filter = c.HasFilter != 0 ? reader.GetResource<Filter>(c.FilterRef) : null;

                            // When the layer would isolate anyway, the scan is not needed; only a plain
                            // layer pays for the inspection.
                            bool isolate = filter != null || c.Opacity < 1f || c.BlendMode != BlendMode.SrcOver
                                ? true
                                : (isolation ??= LayerIsolation.Analyze(list)).Needs(thisLayer);
                            PushLayer(c, isolate, filter);
                            break;
                        }
                    case DrawOp.PushPerspectiveLayer:
                        {
                            var c = reader.Read<PushPerspectiveLayerCmd>();
                            PushPerspectiveLayer(c, aa);
                            break;
                        }
                    case DrawOp.PopLayer:
                        PopLayer();
                        break;
                    case DrawOp.DrawBackdrop:
                        {
                            var c = reader.Read<DrawBackdropCmd>();
                            DrawBackdrop(c, reader.GetResource<Filter>(c.FilterRef), aa);
                            break;
                        }
                    case DrawOp.DrawDisplayList:
                        {
                            var c = reader.Read<DrawDisplayListCmd>();
                            // A child list shares this context's budgets and drawing state.
                            var child = reader.GetResource<DisplayList>(c.DisplayListRef);
                            // An empty child or one outside the clip draws nothing. A child that holds a
                            // backdrop filter reads the surface and is always replayed.
                            if (child.IsEmpty || (!child.HasBackdrop && !IntersectsChildBounds(child.Bounds))) { break; }
                            // Nesting beyond 256 levels is reported and the child is skipped.
                            if (depth >= MaxNestingDepth)
                            {
                                _degraded?.Invoke($"DisplayList nesting deeper than {MaxNestingDepth} ignored.");
                                break;
                            }
                            // The child's effects are undone afterwards: layers it left open are
                            // popped and composited, extra saved states are discarded, and the
                            // state from before the child returns. Example: a child that pushes
                            // two layers and does one Save without matching pops leaves _layers
                            // and _stack as they were once this block ends.
                            State savedState = _state;
                            int savedStack = _stack.Count;
                            int savedLayers = _layers.Count;
                            Replay(child, depth + 1);
                            while (_layers.Count > savedLayers) { PopLayer(); }
                            while (_stack.Count > savedStack) { _stack.Pop(); }
                            _state = savedState;
                            break;
                        }
                    case DrawOp.Nop:
                        break;
                    default:
                        // Unknown ops are reported, once per distinct message, and skipped.
                        _degraded?.Invoke($"Unsupported draw op {reader.Op} ignored.");
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the scratch builder as a nonzero rectangle path; each call replaces what the
        /// scratch held before.
        /// </summary>
        private VectorPath RectPath(Rect rect)
        {
            _pathScratch.Clear();
            _pathScratch.FillRule = FillRule.NonZero;
            return _pathScratch.AddRect(rect).ToPathShared();
        }

        /// <summary>
        /// The same for a round rect.
        /// </summary>
        private VectorPath RoundRectPath(in RoundRect shape)
        {
            _pathScratch.Clear();
            _pathScratch.FillRule = FillRule.NonZero;
            return _pathScratch.AddRoundRect(shape).ToPathShared();
        }

        /// <summary>
        /// Strokes a round rect. Under a uniform positive scale without rotation, an undashed
        /// stroke narrower than both sides is filled as the even-odd ring between the shape grown
        /// and shrunk by half the width. Other cases use the general stroker.
        /// </summary>
        private void StrokeRoundRect(in RoundRect shape, in PaintData paint, object? brush, Stroke stroke, bool aa)
        {
            // Grow keeps a zero radius at zero, so square corners stay square; Shrink turns a
            // radius no larger than half the width into a square corner.
            static Size Grow(Size s, float h) => s.Width > 0 ? new Size(s.Width + h, s.Height + h) : default;
            static Size Shrink(Size s, float k) => s.Width > k ? new Size(s.Width - k, s.Height - k) : default;

            Matrix3x2 ctm = _state.Ctm;
            Rect rect = shape.Rect;
            // A 90-degree corner has a miter ratio of sqrt(2), about 1.414, so a miter limit of
            // 1.5 or more keeps square corners mitered rather than beveled.
            if (ctm.M12 == 0f && ctm.M21 == 0f && ctm.M11 > 0f && ctm.M11 == ctm.M22
                && stroke.Dashes == null && stroke.Width > 0f && stroke.Width < rect.Width && stroke.Width < rect.Height
                // Circular corners only.
                && shape.TopLeft.Width == shape.TopLeft.Height && shape.TopRight.Width == shape.TopRight.Height
                && shape.BottomRight.Width == shape.BottomRight.Height && shape.BottomLeft.Width == shape.BottomLeft.Height
                // A square corner is only exact as a ring under a miter join that does not bevel.
                && ((shape.TopLeft.Width != 0f && shape.TopRight.Width != 0f && shape.BottomRight.Width != 0f
                        && shape.BottomLeft.Width != 0f)
                    || (stroke.Join == StrokeJoin.Miter && stroke.MiterLimit >= 1.5f)))
            {
                float halfWidth = stroke.Width * 0.5f;
                // Example: rect 0-100 with radius 10 and width 4 gives an outer shape of -2 to 102
                // with radius 12 and an inner one of 2 to 98 with radius 8.
                var outer = new RoundRect(rect.Inflate(halfWidth), Grow(shape.TopLeft, halfWidth), Grow(shape.TopRight, halfWidth), Grow(shape.BottomRight, halfWidth), Grow(shape.BottomLeft, halfWidth));
                var inner = new RoundRect(rect.Inflate(-halfWidth), Shrink(shape.TopLeft, halfWidth), Shrink(shape.TopRight, halfWidth), Shrink(shape.BottomRight, halfWidth), Shrink(shape.BottomLeft, halfWidth));
                // The cached-mask path keys the ring by its stroke width. It returns false for
                // shapes it cannot cache, and those fall through to the path fill below.
                if (TryEmitCachedRoundRect(outer, inner, inner.Rect.Width > 0 && inner.Rect.Height > 0,
                    stroke.Width, paint, brush, aa)) { return; }
                _pathScratch.Clear();
                _pathScratch.FillRule = FillRule.EvenOdd;
                _pathScratch.AddRoundRect(outer);
                // When the inner rectangle collapses, only the outer shape is filled.
                if (inner.Rect.Width > 0 && inner.Rect.Height > 0) { _pathScratch.AddRoundRect(inner); }
                FillPath(_pathScratch.ToPathShared(), paint, brush, aa);
                return;
            }
            StrokePath(RoundRectPath(shape), paint, brush, stroke, aa);
        }

        /// <summary>
        /// Clips to a rectangle. Under scale and translate, a non-antialiased rectangle, or one
        /// within 0.001 of whole pixels, only narrows the clip bounds, with edges rounded to the
        /// nearest integer; everything else builds a coverage mask through ClipPath. Example:
        /// non-antialiased device edges at 10.4 and 20.6 become 10 and 21.
        /// </summary>
        private void ClipRect(Rect rect, bool aa)
        {
            Matrix3x2 ctm = _state.Ctm;
            if (ctm.IsScaleTranslate())
            {
                var dev = rect.TransformBounds(in ctm);
                if (!aa || IsPixelAligned(dev))
                {
                    var clipped = PixelRect.FromLTRB(Round(dev.Left), Round(dev.Top), Round(dev.Right), Round(dev.Bottom));
                    _state = _state.With(ClipWithBounds(_state.Clip, clipped));
                    return;
                }
            }
            ClipPath(RectPath(rect), aa);
        }

        /// <summary>
        /// Rasterizes the polygons already in _poly over one strip of the mask and compresses the
        /// coverage; normBounds serves as the window.
        /// </summary>
        private RoundStrip RasterizeCompressedStrip(FillRule fillRule, bool aa, PixelRect stripRect, PixelRect normBounds)
        {
            var cov = new float[stripRect.Width * stripRect.Height];
            _rasterizer.Fill(_poly, fillRule, aa, stripRect, normBounds, new MaskSink(cov, stripRect));
            return RoundStrip.Compress(cov, stripRect.Width, stripRect.Height);
        }

        /// <summary>
        /// Clips to a round rect using an origin-anchored mask cached across clips and frames. The
        /// mask stores only the top and bottom corner bands plus, when it is not solid, one row for
        /// the straight-sided middle, so its size depends on the corners rather than on the height.
        /// Shapes the cache cannot represent take the exact path clip.
        /// </summary>
        private void ClipRoundRect(in RoundRect shape, bool aa)
        {
            var clip = _state.Clip;
            if (clip.IsEmpty) { return; }

            // Only axis-aligned, positively scaled, non-empty shapes take the cached-mask path;
            // everything else goes through the exact path clip.
            Matrix3x2 ctm = _state.Ctm;
            if (ctm.M12 != 0f || ctm.M21 != 0f || !(ctm.M11 > 0f) || !(ctm.M22 > 0f)
                || !(shape.Rect.Width > 0f) || !(shape.Rect.Height > 0f))
            {
                ClipPath(RoundRectPath(shape), aa);
                return;
            }
            Rect dev = shape.Rect.TransformBounds(in ctm);
            if (!dev.IsFinite)
            {
                ClipPath(RoundRectPath(shape), aa);
                return;
            }
            // The taller corner of each edge sets that band's height, in device rows.
            float cy = MathF.Max(shape.TopLeft.Height, shape.TopRight.Height) * ctm.M22;
            float cyBot = MathF.Max(shape.BottomLeft.Height, shape.BottomRight.Height) * ctm.M22;
            if (!(cy >= 0f) || float.IsInfinity(cy) || !(cyBot >= 0f) || float.IsInfinity(cyBot))
            {
                // NaN or an overflowed radius: the exact path owns the policy.
                ClipPath(RoundRectPath(shape), aa);
                return;
            }
            PixelRect fullRect = PixelRect.RoundOut(dev);
            PixelRect windowCropped = fullRect.Intersect(_window);
            if (windowCropped.IsEmpty) { _state = _state.With(ClipState.Empty); return; }
            PixelRect rect = windowCropped.Intersect(clip.Bounds);
            if (rect.IsEmpty) { _state = _state.With(ClipState.Empty); return; }

            // The inner band: rows below the top corners and above the bottom corners, with one row
            // of margin on each side, measured on the shape's full device rectangle.
            int topEnd = Math.Min(fullRect.Bottom, Math.Max(fullRect.Y, (int)MathF.Ceiling(dev.Top + cy) + 1));
            int botStart = Math.Max(topEnd, Math.Min(fullRect.Bottom, (int)MathF.Floor(dev.Bottom - cyBot) - 1));

            if (rect.Y >= topEnd && rect.Bottom <= botStart && dev.Left <= rect.X && dev.Right >= rect.Right)
            {
                // The rect is strictly inside the round shape: the clip is a no-op, so skip
                // building (and caching) a degenerate fully-valid mask band.
                _state = _state.With(ClipWithBounds(clip, rect));
                return;
            }

            if (fullRect.Width > 16384 || fullRect.Height > 16384
                || MathF.Abs(ctm.M31) >= 1e7f || MathF.Abs(ctm.M32) >= 1e7f)
            {
                // Very large shapes or offsets stay on the exact path.
                ClipPath(RoundRectPath(shape), aa);
                return;
            }

            // Cache mask: the shape at the origin, at the device→local integer offset that keeps
            // the per-pixel coverage exactly what the exact path computes.
            int ox = fullRect.X, oy = fullRect.Y;
            var originRect = new RoundRect(new Rect(0, 0, shape.Rect.Width, shape.Rect.Height),
                shape.TopLeft, shape.TopRight, shape.BottomRight, shape.BottomLeft);
            // The translation is the device position of the shape's origin minus the integer
            // offset, which keeps the fractional part. Example: M31 0, shape X 10.25 and M11 2 put
            // the origin at 20.5; RoundOut gives ox 20, so the local translation is 0.5, and one
            // mask serves every placement with the same fraction.
            var localCtm = new Matrix3x2(ctm.M11, ctm.M12, ctm.M21, ctm.M22,
                ctm.M31 + shape.Rect.X * ctm.M11 - ox, ctm.M32 + shape.Rect.Y * ctm.M22 - oy);

            PixelRect norm = new PixelRect(0, 0, fullRect.Width, fullRect.Height);
            int topEndLocal = topEnd - oy;
            int botStartLocal = botStart - oy;
            var key = new RoundClipKey(originRect, localCtm, fullRect.Width, fullRect.Height, aa);
            RoundRectMask? mask = _roundClips.TryGet(key);
            if (mask == null)
            {
                // Only the two corner bands are stored. Example: a width of 200 with 20-row bands
                // at top and bottom needs 8,000 floats.
                int maskHeight = topEndLocal + (norm.Bottom - botStartLocal);
                if ((long)norm.Width * maskHeight > MaxRoundClipCacheFloats)
                {
                    // Masks past the cache bound are not built; the exact path clips instead.
                    ClipPath(RoundRectPath(shape), aa);
                    return;
                }
                var path = RoundRectPath(originRect);
                _poly.Clear();
                // Flattened at a tolerance of 0.05 pixels and culled to the mask with one pixel of
                // margin.
                Flattener.FlattenToPolygons(path, in localCtm, 0.05f, _poly, CullRect.FromPixels(norm, 1f));
                // A shape that flattens to nothing clips everything away.
                if (!_poly.TryGetBounds(out float minX, out float minY, out float maxX, out float maxY))
                {
                    _state = _state.With(ClipState.Empty);
                    return;
                }

                RoundStrip? topStrip = topEndLocal > 0 ? RasterizeCompressedStrip(path.FillRule, aa, new PixelRect(0, 0, norm.Width, topEndLocal), norm) : null;
                RoundStrip? botStrip = botStartLocal < norm.Bottom ? RasterizeCompressedStrip(path.FillRule, aa, new PixelRect(0, botStartLocal, norm.Width, norm.Bottom - botStartLocal), norm) : null;
                RoundStrip? midStrip = null;
                // The rows between the bands are all alike, so one row is rasterized. A fully
                // covered row is stored as no strip at all, which TryEmitCachedRoundRect draws as
                // coverage 1.
                if (topEndLocal < botStartLocal)
                {
                    var midRow = new PixelRect(0, topEndLocal, norm.Width, 1);
                    var cov = new float[norm.Width];
                    _rasterizer.Fill(_poly, path.FillRule, aa, midRow, norm, new MaskSink(cov, midRow));
                    bool solid = true;
                    for (int i = 0; i < cov.Length; ++i) { if (cov[i] != 1f) { solid = false; break; } }
                    if (!solid) { midStrip = RoundStrip.Compress(cov, norm.Width, 1); }
                }
                mask = new RoundRectMask(norm, topEndLocal, botStartLocal, topStrip, midStrip, botStrip);
                _roundClips.Add(key, mask);
            }

            // The clip covers rect. The current clip is passed as parent only when it has a mask,
            // and the offsets place the mask at the shape's device origin.
            _state = _state.With(RentClip(rect, mask, clip.HasMask ? clip : null, ox, oy));
        }

        /// <summary>
        /// Clips to an arbitrary path by rasterizing it into a float mask over the path's pixel
        /// bounds cut to the current clip. The mask is allocated on each call rather than pooled;
        /// the current clip is handed to the sink, and the new ClipState holds only this mask over
        /// its area, with no parent.
        /// </summary>
        private void ClipPath(VectorPath path, bool aa)
        {
            var clip = _state.Clip;
            if (clip.IsEmpty) { return; }
            _poly.Clear();
            Matrix3x2 ctm = _state.Ctm;
            Flattener.FlattenToPolygons(path, in ctm, 0.05f, _poly, CullRect.FromPixels(_window, 1f));
            if (!_poly.TryGetBounds(out var minX, out var minY, out var maxX, out var maxY))
            {
                _state = _state.With(ClipState.Empty);
                return;
            }
            var area = PixelRect.RoundOut(Rect.FromLTRB(minX, minY, maxX, maxY)).Intersect(clip.Bounds);
            if (area.IsEmpty) { _state = _state.With(ClipState.Empty); return; }
            var mask = new float[area.Width * area.Height];
            var sink = new MaskSink(mask, area, clip);
            _rasterizer.Fill(_poly, path.FillRule, aa, area, _window, sink);
            _state = _state.With(RentClip(area, mask, area));
        }

        /// <summary>
        /// True when all four edges lie within 0.001 of whole numbers.
        /// </summary>
        private static bool IsPixelAligned(Rect r)
        {
            return IsInt(r.Left) && IsInt(r.Top) && IsInt(r.Right) && IsInt(r.Bottom);
        }

        /// <summary>
        /// True when all four edges lie exactly on whole numbers.
        /// </summary>
        private static bool IsExactPixelAligned(Rect r)
        {
            return IsExactInt(r.Left) && IsExactInt(r.Top) && IsExactInt(r.Right) && IsExactInt(r.Bottom);
        }

        private static bool IsExactInt(float v) { return IsInt(v) && v == MathF.Round(v); }
        /// <summary>
        /// Example: 3.0004 passes and 3.002 does not.
        /// </summary>
        private static bool IsInt(float v) { return MathF.Abs(v - MathF.Round(v)) < 1e-3f; }
        /// <summary>
        /// MathF.Round rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private static int Round(float v) { return (int)MathF.Round(v); }

        /// <summary>
        /// A round rect without rounding is filled as a plain rectangle; otherwise the cached mask
        /// is tried before the exact path fill.
        /// </summary>
        private void FillRoundRect(in RoundRect shape, in PaintData paint, object? brush, bool aa)
        {
            if (shape.IsRect) { FillRect(shape.Rect, paint, brush, aa); return; }
            var outer = shape;
            if (TryEmitCachedRoundRect(outer, default, false, 0f, paint, brush, aa)) { return; }
            FillPath(RoundRectPath(shape), paint, brush, aa);
        }

        /// <summary>
        /// Fills a round rect, or the ring between outer and inner, from a cached origin-anchored
        /// mask. It returns true when the shape was handled, including when none of it is visible,
        /// and false when the caller must draw the shape exactly. The first time a key is seen, the
        /// mask is built with the shared builder, flattener and rasterizer.
        /// </summary>
        private bool TryEmitCachedRoundRect(in RoundRect outer, in RoundRect inner, bool hasInner,
            float strokeWidth, in PaintData paint, object? brush, bool aa)
        {
            Matrix3x2 ctm = _state.Ctm;
            if (ctm.M12 != 0f || ctm.M21 != 0f || !(ctm.M11 > 0f) || !(ctm.M22 > 0f)
                || !(outer.Rect.Width > 0f) || !(outer.Rect.Height > 0f))
            {
                // Only axis-aligned, positively scaled, non-empty shapes have cacheable masks.
                return false;
            }
            Rect dev = outer.Rect.TransformBounds(in ctm);
            if (!dev.IsFinite) { return false; }
            PixelRect fullRect = PixelRect.RoundOut(dev);
            // Only shapes lying wholly inside the window are cached.
            if (fullRect.X < _window.X || fullRect.Y < _window.Y || fullRect.Right > _window.Right || fullRect.Bottom > _window.Bottom)
            {
                // Shapes reaching past the window are unlikely to repeat; the exact path draws them.
                return false;
            }
            // The origin-anchored mask is rasterized at full device size, so larger extents stay
            // on the exact path.
            if (fullRect.Width > 8192 || fullRect.Height > 8192 || Math.Abs(ctm.M31) >= 1e7f || Math.Abs(ctm.M32) >= 1e7f)
            {
                return false;
            }
            PixelRect clipBounds = fullRect.Intersect(_state.Clip.Bounds);
            // None of the shape lies in the clip, so there is nothing to draw and the shape counts
            // as handled.
            if (clipBounds.IsEmpty) { return true; }
            float outerCy = MathF.Max(outer.TopLeft.Height, outer.TopRight.Height);
            float outerCyBot = MathF.Max(outer.BottomLeft.Height, outer.BottomRight.Height);
            if (hasInner)
            {
                // The corner bands must also cover the inner shape's corners.
                float innerCy = inner.Rect.Top - outer.Rect.Top + MathF.Max(inner.TopLeft.Height, inner.TopRight.Height);
                // Inner corner heights are measured from the outer top and bottom so that they
                // share the outer bands. Example: outer top 0, inner top 2 and inner corner height
                // 8 give 10, which is below an outer corner height of 12, so the bands stay 12
                // tall.
                float innerCyBot = outer.Rect.Bottom - inner.Rect.Bottom + MathF.Max(inner.BottomLeft.Height, inner.BottomRight.Height);
                outerCy = MathF.Max(outerCy, innerCy);
                outerCyBot = MathF.Max(outerCyBot, innerCyBot);
            }
            float cy = outerCy * ctm.M22, cyBot = outerCyBot * ctm.M22;
            if (!(cy >= 0f) || float.IsInfinity(cy) || !(cyBot >= 0f) || float.IsInfinity(cyBot)) { return false; }
            int topEnd = Math.Min(fullRect.Bottom, Math.Max(fullRect.Y, (int)MathF.Ceiling(dev.Top + cy) + 1));
            int botStart = Math.Max(topEnd, Math.Min(fullRect.Bottom, (int)MathF.Floor(dev.Bottom - cyBot) - 1));
            int ox = fullRect.X, oy = fullRect.Y;
            int topEndLocal = topEnd - oy;
            int botStartLocal = botStart - oy;
            int maskHeight = topEndLocal + (fullRect.Height - botStartLocal);
            // Masks larger than the cache limit are not built; the exact path draws such shapes.
            if ((long)fullRect.Width * maskHeight > MaxRoundClipCacheFloats) { return false; }
            var originRect = new RoundRect(new Rect(0, 0, outer.Rect.Width, outer.Rect.Height),
                outer.TopLeft, outer.TopRight, outer.BottomRight, outer.BottomLeft);
            // The same origin translation as in ClipRoundRect, with the rotation terms written as
            // 0, which the checks above have already ensured.
            var localCtm = new Matrix3x2(ctm.M11, 0, 0, ctm.M22, ctm.M31 + outer.Rect.X * ctm.M11 - ox, ctm.M32 + outer.Rect.Y * ctm.M22 - oy);
            var key = new RoundClipKey(in originRect, in localCtm, fullRect.Width, fullRect.Height, aa, strokeWidth);
            RoundRectMask? mask = _roundClips.TryGet(key);
            if (mask == null)
            {
                PixelRect norm = new PixelRect(0, 0, fullRect.Width, fullRect.Height);
                _pathScratch.Clear();
                if (hasInner)
                {
                    _pathScratch.FillRule = FillRule.EvenOdd;
                    _pathScratch.AddRoundRect(originRect);
                    // The inner shape is placed relative to the outer origin so that the even-odd
                    // path forms the ring.
                    var innerOrigin = new RoundRect(new Rect(inner.Rect.X - outer.Rect.X, inner.Rect.Y - outer.Rect.Y, inner.Rect.Width, inner.Rect.Height),
                        inner.TopLeft, inner.TopRight, inner.BottomRight, inner.BottomLeft);
                    _pathScratch.AddRoundRect(innerOrigin);
                }
                else
                {
                    _pathScratch.FillRule = FillRule.NonZero;
                    _pathScratch.AddRoundRect(originRect);
                }
                var path = _pathScratch.ToPathShared();
                _poly.Clear();
                Flattener.FlattenToPolygons(path, in localCtm, 0.05f, _poly, CullRect.FromPixels(norm, 1f));
                // A shape that flattens to nothing draws nothing.
                if (!_poly.TryGetBounds(out _, out _, out _, out _)) { return true; }
                RoundStrip? topStrip = topEndLocal > 0 ? RasterizeCompressedStrip(path.FillRule, aa, new PixelRect(0, 0, norm.Width, topEndLocal), norm) : null;
                RoundStrip? botStrip = botStartLocal < norm.Bottom ? RasterizeCompressedStrip(path.FillRule, aa, new PixelRect(0, botStartLocal, norm.Width, norm.Bottom - botStartLocal), norm) : null;
                RoundStrip? midStrip = null;
                if (topEndLocal < botStartLocal)
                {
                    var midRow = new PixelRect(0, topEndLocal, norm.Width, 1);
                    var cov = new float[norm.Width];
                    _rasterizer.Fill(_poly, path.FillRule, aa, midRow, norm, new MaskSink(cov, midRow));
                    bool solid = true;
                    for (int i = 0; i < cov.Length; ++i) { if (cov[i] != 1f) { solid = false; break; } }
                    if (!solid) { midStrip = RoundStrip.Compress(cov, norm.Width, 1); }
                }
                mask = new RoundRectMask(norm, topEndLocal, botStartLocal, topStrip, midStrip, botStrip);
                _roundClips.Add(key, mask);
            }
            // A paint that cannot show, such as a transparent solid SrcOver paint, draws nothing.
            FillSink? sinkValue = PrepareSink(paint, brush);
            if (sinkValue is null) { return true; }
            var sink = sinkValue;
            // dx is the clip's starting column inside the mask.
            int dx = clipBounds.X - ox;
            int width = clipBounds.Width;

            // The band limits come from the cached mask, so the rows follow what it stores.
            topEnd = oy + mask.TopEnd;
            botStart = oy + mask.BotStart;
            int split = Math.Min(clipBounds.Bottom, topEnd);
            var top = mask.TopStrip;
            // Top-band rows are indexed from the shape's top, and bottom-band rows from botStart.
            for (int y = clipBounds.Y; y < split; ++y) { top?.EmitRow(y - oy, y, ox, dx, width, sink); }
            int midStart = Math.Max(clipBounds.Y, topEnd);
            int midEnd = Math.Min(clipBounds.Bottom, botStart);
            if (midStart < midEnd)
            {
                var mid = mask.MidStrip;
                // No middle strip means full coverage, which goes through the sink's Run and its
                // solid and gradient fast paths.
                if (mid == null)
                { for (int y = midStart; y < midEnd; ++y) { sink.Run(y, clipBounds.X, width, 1f); } }
                else
                { for (int y = midStart; y < midEnd; ++y) { mid.EmitRow(0, y, ox, dx, width, sink); } }
            }
            var bottom = mask.BotStrip;
            if (bottom != null)
            { for (int y = Math.Max(clipBounds.Y, botStart); y < clipBounds.Bottom; ++y) { bottom.EmitRow(y - botStart, y, ox, dx, width, sink); } }
            return true;
        }

        /// <summary>
        /// Fills a rectangle. Under scale and translate, brushless fills on pixel edges write
        /// packed bytes directly, gradients on exact pixel edges try FillOpaqueGradient, and
        /// everything else goes through RectCoverage with analytic coverage; other transforms fill
        /// the rectangle as a path.
        /// </summary>
        private void FillRect(Rect rect, in PaintData paint, object? brush, bool aa)
        {
            Matrix3x2 ctm = _state.Ctm;
            if (!ctm.IsScaleTranslate())
            {
                FillPath(RectPath(rect), paint, brush, aa);
                return;
            }
            if (!RectArea(rect, aa, out var dev, out var area)) { return; }

            // Solid source with Source or SrcOver on an unmasked clip: write straight into the packed
            // destination row, bypassing the per-pixel shader and blender round trip.
            if (!_state.Clip.HasMask
                && brush == null
                && paint.BlendMode is BlendMode.SrcOver or BlendMode.Source)
            {
                // The direct paths need an unmasked clip and a brushless Source or SrcOver paint,
                // with edges within 0.001 of whole pixels.
                if (IsInt(dev.Left) && IsInt(dev.Top) && IsInt(dev.Right) && IsInt(dev.Bottom))
                {
                    var p = Shader.Premultiply(paint.Color);
                    // Source replaces the pixels; an opaque SrcOver color does the same.
                    if (paint.BlendMode == BlendMode.Source || p.W >= 1f)
                    {
                        // Opaque path. Example: device edges at 9.9996 and 20.0004 round to 10 and
                        // 20, and pixels 10 to 19 of each row get the color bytes.
                        area = PixelRect.FromLTRB(Round(dev.Left), Round(dev.Top), Round(dev.Right), Round(dev.Bottom)).Intersect(_state.Clip.Bounds);
                        if (area.IsEmpty) { return; }
                        byte cr = ToByte(p.X), cg = ToByte(p.Y), cb = ToByte(p.Z);
                        // Source stores the color's own premultiplied alpha; an opaque SrcOver
                        // paint stores 255, even when the premultiplied alpha is a little above 1.
                        byte ca = paint.BlendMode == BlendMode.Source ? ToByte(p.W) : (byte)255;
                        if (_surface!.Bitmap.Format == PixelFormat.Bgra32)
                        {
                            byte t = cb;
                            cb = cr;
                            cr = t;
                        }
                        int rowBytes = area.Width * 4;
                        // The byte offset is relative to the current surface, which may be an
                        // offscreen layer starting at OffsetX.
                        int surfaceXBytes = (area.X - _surface.OffsetX) * 4;
                        for (int y = area.Y; y < area.Bottom; ++y)
                        {
                            var s = _surface.Bitmap.GetRow(y - _surface.OffsetY);
                            Kernels.FillPixels(s.Slice(surfaceXBytes, rowBytes), cr, cg, cb, ca);
                        }
                        // Direct writes are counted in both sink counters, so FrameWork and the
                        // frame statistics include them.
                        long filled = (long)area.Width * area.Height;
                        _fillSink.Pixels += filled;
                        _fillSink.RasterPixels += filled;
                        _surface.MarkContent(area.X - _surface.OffsetX, area.Y - _surface.OffsetY, area.Width, area.Height);
                        return;
                    }
                    // A translucent SrcOver color on whole pixels blends one constant color per row.
                    if (paint.BlendMode == BlendMode.SrcOver && p.W > 0f && IsExactPixelAligned(dev))
                    {
                        // Translucent SrcOver needs edges exactly on whole pixels; each row blends
                        // one constant color at full coverage.
                        area = PixelRect.FromLTRB(Round(dev.Left), Round(dev.Top), Round(dev.Right), Round(dev.Bottom)).Intersect(_state.Clip.Bounds);
                        if (area.IsEmpty) { return; }
                        bool bgra = _surface!.Bitmap.Format == PixelFormat.Bgra32;
                        int rowBytes = area.Width * 4;
                        int surfaceXBytes = (area.X - _surface.OffsetX) * 4;
                        for (int y = area.Y; y < area.Bottom; y++)
                        { Kernels.SrcOverSolidConst(_surface.Bitmap.GetRow(y - _surface.OffsetY).Slice(surfaceXBytes, rowBytes), bgra, p, 1f); }
                        long n = (long)area.Width * area.Height;
                        _fillSink.Pixels += n;
                        _fillSink.RasterPixels += n;
                        _surface.MarkContent(area.X - _surface.OffsetX, area.Y - _surface.OffsetY, area.Width, area.Height);
                        return;
                    }
                }
            }

            // The gradient fast path needs an unmasked clip, Source or SrcOver, and edges exactly
            // on whole pixels.
            Shader? precreated = null;
            if (GradientFastPathEnabled && !_state.Clip.HasMask && brush is GradientBrush gradientBrush
                && paint.BlendMode is BlendMode.SrcOver or BlendMode.Source && IsExactPixelAligned(dev))
            {
                // Per-pixel coverage is 1 and spans are whole, so an opaque gradient can be packed
                // directly into the destination rows.
                var shader = Shader.Prepare(gradientBrush, paint.Color, in ctm, _solidShader, _gradientShader, _luts);
                // When any row is not opaque, the rectangle goes through the general sink instead,
                // reusing the shader already prepared.
                if (shader is GradientShader g && FillOpaqueGradient(area, g)) { return; }
                // Not the fast shape, but the shader is already prepared; hand it over so Prepare
                // does not build the same LUT a second time.
                precreated = shader;
            }

            var sink = PrepareSink(paint, brush, precreated);
            if (sink is null) { return; }
            RectCoverage(dev, area, sink);
        }

        // Per-pixel coverage is 1 over the whole rectangle, so an opaque gradient row is packed straight
        // into the destination. Returns false when a row is not opaque.
        private bool FillOpaqueGradient(PixelRect area, GradientShader shader)
        {
            // Packs opaque gradient rows straight into the surface. When the row cache is enabled,
            // rows of 256 or more pixels go through it: a hit copies the stored bytes, and a miss
            // shades, packs and stores the row. Each row first tries the linear opaque kernel and
            // then falls back to shading and packing, which fails on any non-opaque pixel.
            int width = area.Width;
            int surfaceXBytes = (area.X - _surface!.OffsetX) * 4;
            int rowBytes = width * 4;
            // The scratch grows to at least 256 entries, the value of MaxNestingDepth.
            if (_gradientRow.Length < width) { _gradientRow = new Vector4[Math.Max(width, MaxNestingDepth)]; }
            var colors = new Span<Vector4>(_gradientRow, 0, width);
            bool bgra = _surface.Bitmap.Format == PixelFormat.Bgra32;
            // Rows narrower than 256 pixels are not cached.
            bool useCache = GradientRowCacheEnabled && width >= MaxNestingDepth;
            // Packed pixels are added to the counters once at the end, and only when every row was
            // packed.
            long packed = 0;
            for (int y = area.Y; y < area.Bottom; ++y)
            {
                var full = _surface.Bitmap.GetRow(y - _surface.OffsetY);
                var dst = full.Slice(surfaceXBytes, rowBytes);
                if (useCache)
                {
                    var key = shader.CreateRowKey(y, area.X, width, bgra);
                    if (_gradientRows.TryGet(in key, out var cached))
                    {
                        cached.AsSpan(0, rowBytes).CopyTo(dst);
                        packed += width;
                        continue;
                    }
                    if (!shader.TryShadeAndPackLinearOpaque(area.X, y, dst, bgra))
                    {
                        shader.Shade(area.X, y, colors);
                        if (!Kernels.TryPackOpaque(dst, bgra, colors)) { return false; }
                    }
                    packed += width;
                    _gradientRows.Store(in key, dst);
                    continue;
                }
                if (!shader.TryShadeAndPackLinearOpaque(area.X, y, dst, bgra))
                {
                    shader.Shade(area.X, y, colors);
                    if (!Kernels.TryPackOpaque(dst, bgra, colors)) { return false; }
                }
                packed += width;
            }
            _fillSink.Pixels += packed;
            _fillSink.RasterPixels += packed;
            _surface.MarkContent(area.X - _surface.OffsetX, area.Y - _surface.OffsetY, area.Width, area.Height);
            return true;
        }

        // The device-space footprint of the (axis-aligned) fill plus the clip bounds.
        private bool RectArea(Rect rect, bool aa, out Rect dev, out PixelRect area)
        {
            // Computes the device rectangle of a fill and the pixels it touches inside the clip.
            // Non-antialiased edges are rounded to whole pixels first; false means nothing is
            // visible.
            area = default;
            var dctm = _state.Ctm;
            dev = rect.TransformBounds(in dctm);
            var clip = _state.Clip;
            if (clip.IsEmpty) { return false; }
            if (!aa) { dev = Rect.FromLTRB(MathF.Round(dev.Left), MathF.Round(dev.Top), MathF.Round(dev.Right), MathF.Round(dev.Bottom)); }
            area = PixelRect.RoundOut(dev).Intersect(clip.Bounds);
            return !area.IsEmpty;
        }

        /// <summary>
        /// Separable analytic coverage: each column's horizontal overlap is computed once, then
        /// scaled on each row by that row's vertical overlap. Example: left 10.25 and right 12.5
        /// give 0.75, 1 and 0.5 for columns 10 to 12, and a row half covered vertically sends
        /// 0.375, 0.5 and 0.25. Rows with no vertical overlap are skipped.
        /// </summary>
        private void RectCoverage(Rect dev, PixelRect area, FillSink sink)
        {
            // Two separate scratch buffers, so scaling does not overwrite the column coverage.
            var colX = RowScratch(ref _rowA, area.Width);
            var cov = RowScratch(ref _rowB, area.Width);
            for (int x = 0; x < cov.Length; ++x)
            {
                var cx = area.X + x;
                cov[x] = Overlap(cx, cx + 1, dev.Left, dev.Right);
            }
            for (int y = area.Y; y < area.Bottom; ++y)
            {
                var vert = Overlap(y, y + 1, dev.Top, dev.Bottom);
                if (vert <= 0) { continue; }
                Kernels.Scale(cov, vert, colX);
                sink.Row(y, area.X, colX);
            }
        }

        /// <summary>
        /// Returns a span of the requested width over a buffer grown to at least 256 entries.
        /// Callers passing the same buffer share storage, so a span stays valid only until the next
        /// such call.
        /// </summary>
        private static Span<float> RowScratch(ref float[] buffer, int width)
        {
            if (buffer.Length < width) { buffer = new float[Math.Max(width, MaxNestingDepth)]; }
            return buffer.AsSpan(0, width);
        }

        /// <summary>
        /// The length of the overlap of two intervals, or 0 when they do not meet. Example: pixel
        /// 10 to 11 against 10.25 to 12.5 gives 0.75.
        /// </summary>
        private static float Overlap(float a0, float a1, float b0, float b1)
        {
            return MathF.Max(0f, MathF.Min(a1, b1) - MathF.Max(a0, b0));
        }

        /// <summary>
        /// Non-finite bounds count as intersecting, so such geometry is left to the drawing code
        /// rather than dropped. Whether the clip is empty is checked by the callers.
        /// </summary>
        private bool IntersectsClip(Rect localBounds)
        {
            if (!localBounds.IsFinite) { return true; }
            Matrix3x2 ctm = _state.Ctm;
            var dev = localBounds.TransformBounds(in ctm);
            if (!dev.IsFinite) { return true; }
            var area = PixelRect.RoundOut(dev).Intersect(_state.Clip.Bounds);
            return !area.IsEmpty;
        }

        /// <summary>
        /// Tests a child list's bounds against the clip: an empty clip rejects the child, while
        /// non-finite bounds accept it.
        /// </summary>
        private bool IntersectsChildBounds(Rect localBounds)
        {
            var clip = _state.Clip;
            if (clip.IsEmpty) { return false; }
            if (!localBounds.IsFinite) { return true; }
            Matrix3x2 ctm = _state.Ctm;
            var dev = localBounds.TransformBounds(in ctm);
            if (!dev.IsFinite) { return true; }

            // One pixel of margin keeps antialiased edges of the child.
            var area = PixelRect.RoundOut(dev.Inflate(1f));
            area = area.Intersect(clip.Bounds);
            return !area.IsEmpty;
        }

        /// <summary>
        /// Fills a path with a paint; a paint that PrepareSink finds unable to show draws nothing.
        /// </summary>
        private void FillPath(VectorPath path, in PaintData paint, object? brush, bool aa)
        {
            if (_state.Clip.IsEmpty || path.IsEmpty || !IntersectsClip(path.Bounds)) { return; }
            var sink = PrepareSink(paint, brush);
            if (sink is null) { return; }
            FillPath(path, aa, sink);
        }

        /// <summary>
        /// Fills a path through a sink the caller has prepared; DrawImage uses it with its image
        /// shader. The path is flattened in device space and culled against the window with one
        /// pixel of margin.
        /// </summary>
        private void FillPath(VectorPath path, bool aa, FillSink sink)
        {
            if (_state.Clip.IsEmpty || path.IsEmpty || !IntersectsClip(path.Bounds)) { return; }
            _poly.Clear();
            Matrix3x2 ctm = _state.Ctm;
            Flattener.FlattenToPolygons(path, in ctm, 0.05f, _poly, CullRect.FromPixels(_window, 1f));
            _rasterizer.Fill(_poly, path.FillRule, aa, _state.Clip.Bounds, _window, sink);
        }

        /// <summary>
        /// Strokes a path in local coordinates and then transforms the outline to device space, so
        /// the pen follows the transform's scale.
        /// </summary>
        private void StrokePath(VectorPath path, in PaintData paint, object? brush, Stroke stroke, bool aa)
        {
            if (_state.Clip.IsEmpty || path.IsEmpty || !IntersectsClip(path.Bounds.Inflate(stroke.Outset))) { return; }
            Matrix3x2 ctm = _state.Ctm;
            float maxScale = ctm.MaxScale();
            if (maxScale <= 0) { return; }
            // A tolerance of 0.05 device pixels, expressed in local units. Example: a maximum
            // scale of 2 gives 0.025.
            float tolerance = 0.05f / maxScale;
            CullRect? localCull = LocalCull(_window, in ctm, stroke);
            // Solid strokes are culled while flattening. Dashed paths are flattened whole and the
            // cull goes to the stroker instead, so dash positions are measured along the full
            // path.
            Flattener.FlattenToPolylines(path, tolerance, stroke.Dashes != null ? null : localCull, _polylines);
            _poly.Clear();
            // The stroker returns false when the dash pattern would make more than 262,144 visible
            // dashes, and strokes the line solid instead.
            if (!Stroker.Stroke(_polylines, stroke, tolerance, _poly, stroke.Dashes != null ? localCull : null, _strokePoints))
            { _degraded?.Invoke("Dash pattern produces more than 262144 visible dashes; stroked as a solid line."); }
            _poly.Transform(in ctm);
            var sink = PrepareSink(paint, brush);
            if (sink is null) { return; }
            _rasterizer.Fill(_poly, FillRule.NonZero, aa, _state.Clip.Bounds, _window, sink);
        }

        // The cull rectangle, in local coordinates, for geometry drawn through this transform into the
        // device rectangle, padded by how far a stroke with its joins can reach.
        internal static CullRect? LocalCull(PixelRect device, in Matrix3x2 ctm, Stroke stroke)
        {
            // How far a stroke can reach from its path: half the width times the larger of the
            // miter limit and 1.5. Example: width 4 and miter limit 4 give 8.
            float reach = stroke.Width * 0.5f * MathF.Max(stroke.MiterLimit, 1.5f);
            return CullRect.FromDevice(device, in ctm, reach);
        }

        /// <summary>
        /// Configures the shared FillSink for a paint and returns it, or returns null when a solid
        /// SrcOver paint has zero alpha and would change nothing. A SolidColorBrush uses its own
        /// color instead of the paint's; other brushes are prepared with the current transform. The
        /// same sink instance is returned every time, so it must be used before the next call.
        /// </summary>
        private FillSink? PrepareSink(in PaintData paint, object? brush, Shader? precreated = null)
        {
            var mode = paint.BlendMode;
            if (!Blender.IsSupported(mode))
            {
                _degraded?.Invoke($"Blend mode {mode} is not supported by the software renderer; using SrcOver.");
                mode = BlendMode.SrcOver;
            }
            Shader shader;
            if (precreated != null)
            {
                shader = precreated;
            }
            else if (brush is null || brush is SolidColorBrush)
            {
                _solidShader.Set(Shader.Premultiply(brush is SolidColorBrush s ? s.Color : paint.Color));
                shader = _solidShader;
            }
            else
            {
                Matrix3x2 ctm = _state.Ctm;
                shader = Shader.Prepare(brush as Brush, paint.Color, in ctm, _solidShader, _gradientShader, _luts);
            }
            if (shader is SolidShader solid && solid.Color.W <= 0f && mode == BlendMode.SrcOver) { return null; }
            _fillSink.Reset(_surface!, _surface!.Bitmap, _surface.OffsetX, _surface.OffsetY, _state.Clip, shader, mode, _gradientRows, GradientRowCacheEnabled, GradientFastPathEnabled);
            return _fillSink;
        }

        /// <summary>
        /// Draws a box shadow. It skips an empty clip, reports and skips non-finite parameters,
        /// skips a color whose alpha is not above 0 (NaN included), and composites the patch the
        /// shadow rasterizer computes.
        /// </summary>
        private void BoxShadow(in BoxShadowCmd c)
        {
            var clip = _state.Clip;
            if (clip.IsEmpty) { return; }
            if (!ShadowRasterizer.HasFiniteParameters(c))
            {
                _degraded?.Invoke("Box shadow with non-finite parameters ignored.");
                return;
            }
            if (!(c.Color.A > 0)) { return; }
            Matrix3x2 ctm = _state.Ctm;
            if (!_shadows.ComputePatch(c, in ctm, clip.Bounds, _window, out var patch, _degraded)) { return; }
            CompositeShadow(c, patch, Shader.Premultiply(c.Color));
        }

        /// <summary>
        /// Blends a shadow mask through the fill sink with SrcOver. A nine-slice patch reuses one
        /// stretched column and row of the mask; other patches send their mask rows directly.
        /// </summary>
        private void CompositeShadow(in BoxShadowCmd c, in ShadowRasterizer.ShadowPatch patch, Vector4 color)
        {
            _solidShader.Set(color);
            // The sink is reset without the gradient row cache arguments, since the shader here is
            // solid.
            _fillSink.Reset(_surface!, _surface!.Bitmap, _surface.OffsetX, _surface.OffsetY, _state.Clip, _solidShader, BlendMode.SrcOver);
            var mask = patch.Mask;
            var mr = patch.MaskRect;
            var o = patch.OutRect;
            if (patch.IsNineSlice)
            {
                // Each row is emitted as a left span, a stretched middle run and a right span.
                int ax = patch.StretchX0, w = patch.ShrinkX, by = patch.StretchY0, h = patch.ShrinkY;
                // The stretched run goes from mid0 to mid1, clamped to the output, and srcRight
                // maps output column mid1 to mask column mid1 - w. Example: output 0-100,
                // StretchX0 20, ShrinkX 60 and mask X 0 give left, middle and right runs of 20, 60
                // and 20 columns, reading mask columns 0-19, 20 and 20-39.
                int mid0 = w > 0 ? Math.Max(o.X, Math.Min(o.Right, ax)) : o.Right;
                int mid1 = w > 0 ? Math.Max(mid0, Math.Min(o.Right, ax + w)) : o.Right;
                int left = mid0 - o.X, mid = mid1 - mid0, right = o.Right - mid1;
                int srcLeft = o.X - mr.X;
                int srcMidX = ax - mr.X;
                int srcRight = mid1 - w - mr.X;
                for (int y = o.Y; y < o.Bottom; ++y)
                {
                    // Rows above StretchY0 map directly, rows inside the stretch read row
                    // StretchY0, and rows below are shifted up by ShrinkY; without a vertical
                    // stretch, every row maps directly.
                    int srcY = (h <= 0 ? y : y < by ? y : y < by + h ? by : y - h) - mr.Y;
                    int row = srcY * mr.Width;
                    if (left > 0)
                    { _fillSink.Row(y, o.X, mask.AsSpan(row + srcLeft, left)); }
                    if (mid > 0)
                    {
                        // The stretched middle carries one value per row.
                        float v = mask[row + srcMidX];
                        // A middle value of zero adds nothing.
                        if (v > 0) { _fillSink.Run(y, mid0, mid, v); }
                    }
                    if (right > 0)
                    { _fillSink.Row(y, mid1, mask.AsSpan(row + srcRight, right)); }
                }
                return;
            }
            // An outset shadow under scale/translate hides its whole-pixel interior behind the shape,
            // so only the rows and columns around that interior are composited.
            var ctm = _state.Ctm;
            if (c.Inset == 0 && ctm.M12 == 0f && ctm.M21 == 0f && ctm.M11 > 0f && ctm.M22 > 0f)
            {
                var dev = c.Shape.Rect.TransformBounds(in ctm);
                float ovCy = MathF.Max(c.Shape.TopLeft.Height, c.Shape.TopRight.Height) * ctm.M22;
                float ovCyBot = MathF.Max(c.Shape.BottomLeft.Height, c.Shape.BottomRight.Height) * ctm.M22;
                // The interior lies one pixel inside each whole-pixel edge and beyond the corner
                // heights, in device pixels.
                float iL = MathF.Ceiling(dev.Left) + 1, iR = MathF.Floor(dev.Right) - 1;
                float iT = MathF.Ceiling(dev.Top + ovCy) + 1, iB = MathF.Floor(dev.Bottom - ovCyBot) - 1;
                if (iR > iL && iB > iT)
                {
                    // The interior edges are clamped to the output; only the rows above and below
                    // the interior and the columns beside it are composited.
                    int xL = iL <= o.X ? o.X : iL >= o.Right ? o.Right : (int)iL;
                    int xR = iR >= o.Right ? o.Right : iR <= o.X ? o.X : (int)iR;
                    int yT = iT <= o.Y ? o.Y : iT >= o.Bottom ? o.Bottom : (int)iT;
                    int yB = iB >= o.Bottom ? o.Bottom : iB <= o.Y ? o.Y : (int)iB;
                    if (xR > xL && yB > yT)
                    {
                        int left = xL - o.X, right = o.Right - xR;
                        for (int y = o.Y; y < yT; ++y)
                        { _fillSink.Row(y, o.X, mask.AsSpan((y - mr.Y) * mr.Width + (o.X - mr.X), o.Width)); }
                        for (int y = yT; y < yB; ++y)
                        {
                            int row = (y - mr.Y) * mr.Width;
                            if (left > 0) { _fillSink.Row(y, o.X, mask.AsSpan(row + (o.X - mr.X), left)); }
                            if (right > 0) { _fillSink.Row(y, xR, mask.AsSpan(row + (xR - mr.X), right)); }
                        }
                        for (int y = yB; y < o.Bottom; ++y)
                        { _fillSink.Row(y, o.X, mask.AsSpan((y - mr.Y) * mr.Width + (o.X - mr.X), o.Width)); }
                        return;
                    }
                }
            }
            // Other shadows send every output row of the mask.
            for (int y = o.Y; y < o.Bottom; ++y)
            { _fillSink.Row(y, o.X, mask.AsSpan((y - mr.Y) * mr.Width + (o.X - mr.X), o.Width)); }
        }

        /// <summary>
        /// Opens a layer. The state and a frame are always pushed, so PopLayer can pair with them.
        /// A filter layer is tried first; when it declines, the layer continues as a plain one
        /// without the filter. A non-isolated layer only narrows the clip, while an isolated one
        /// draws into a pooled offscreen bitmap covering the clip bounds.
        /// </summary>
        private void PushLayer(in PushLayerCmd c, bool isolate, Filter? filter)
        {
            _stack.Push(_state);
            LayerFrame frame = _freeFrames.Count > 0 ? _freeFrames.Pop() : new LayerFrame();
            frame.Parent = _surface;
            frame.Opacity = c.Opacity;
            frame.BlendMode = c.BlendMode;
            _layers.Push(frame);
            if (filter != null && PushFilterLayer(c, frame, filter)) { return; }
            ClipState clip = _state.Clip;
            if (c.HasBounds != 0)
            {
                Matrix3x2 ctm = _state.Ctm;
                // Layer bounds are rounded out in device space.
                clip = ClipWithBounds(clip, PixelRect.RoundOut(c.Bounds.TransformBounds(in ctm)));
            }
            _state = new State(_state.Ctm, clip, isLayer: true);
            // Without isolation, drawing stays on the current surface and PopLayer only restores
            // the state.
            if (!isolate) { return; }
            // Nothing inside can show, so the layer's contents are clipped away without an
            // offscreen bitmap.
            if (clip.IsEmpty || (c.Opacity <= 0f && c.BlendMode == BlendMode.SrcOver))
            {
                _state = _state.With(ClipState.Empty);
                return;
            }
            // Beyond 32 offscreen layers, the content draws directly. The frame is not marked
            // offscreen, so the depth count stays balanced.
            if (_layerDepth >= MaxLayerDepth)
            {
                _degraded?.Invoke($"Layers nested deeper than {MaxLayerDepth} are drawn without an offscreen group (opacity and blend mode ignored).");
                return;
            }
            _layerDepth++;
            frame.Offscreen = true;
            PixelRect bounds = clip.Bounds;
            // The bitmap is sized to the layer's clip bounds, uses the current surface's pixel
            // format, and is mapped to device coordinates through the surface offsets.
            Bitmap bitmap = RentLayerBitmap(bounds.Size, _surface!.Bitmap.Format, exactSize: false);
            frame.OwnedSurface.Reset(bitmap, bounds.X, bounds.Y, bounds.Width, bounds.Height);
            frame.Layer = frame.OwnedSurface;
            _surface = frame.Layer;
        }

        /// <summary>
        /// Opens a layer whose content is filtered when it is popped. Returns true when it handled
        /// the layer, either with an offscreen bitmap or by clipping it away, and false when the
        /// caller should make an unfiltered layer instead.
        /// </summary>
        private bool PushFilterLayer(in PushLayerCmd c, LayerFrame frame, Filter filter)
        {
            Matrix3x2 ctm = _state.Ctm;
            ClipState clip = _state.Clip;
            // How far, in device pixels, the filter reads or spreads on each side.
            FilterPlan.DeviceOutset(filter, in ctm, out int left, out int top, out int right, out int bottom);
            // Content beyond the window matters only as far as the filter reaches, capped at 256 pixels.
            PixelRect limit = PixelRect.FromLTRB(_window.X - Math.Min(left, 256), _window.Y - Math.Min(top, 256),
                _window.Right + Math.Min(right, 256), _window.Bottom + Math.Min(bottom, 256));
            // Without bounds, the layer is the extended window; with bounds, it is the bounds cut
            // to that extension. Example: a window starting at 0 with a left outset of 300 gives a
            // limit starting at -256.
            PixelRect layer = c.HasBounds == 0 ? limit : PixelRect.RoundOut(c.Bounds.TransformBounds(in ctm)).Intersect(limit);
            // Content within the filter's reach of the layer can affect its output; if that region
            // misses the clip, nothing of the layer can show.
            PixelRect reach = PixelRect.FromLTRB(layer.X - left, layer.Y - top, layer.Right + right, layer.Bottom + bottom);
            if (layer.IsEmpty || clip.IsEmpty || reach.Intersect(clip.Bounds).IsEmpty
                || (c.Opacity <= 0f && c.BlendMode == BlendMode.SrcOver))
            {
                // An empty clip and no offscreen frame: the contents are skipped and PopLayer only
                // restores the state.
                _state = new State(ctm, ClipState.Empty, isLayer: true);
                return true;
            }
            if ((long)layer.Width * layer.Height > MaxFilterLayerPixels)
            {
                _degraded?.Invoke($"Filter layer larger than {MaxFilterLayerPixels} device pixels drawn without its filter.");
                return false;
            }
            if (_layerDepth >= MaxLayerDepth)
            {
                _degraded?.Invoke($"Layers nested deeper than {MaxLayerDepth} are drawn without an offscreen group (opacity, blend mode and filter ignored).");
                return false;
            }
            _layerDepth++;
            frame.Offscreen = true;
            frame.Filter = filter;
            frame.Ctm = ctm;
            frame.FilterLimit = limit;
            // Filter layers accept only a pooled bitmap of exactly the layer size.
            Bitmap bitmap = RentLayerBitmap(layer.Size, _surface!.Bitmap.Format, exactSize: true);
            frame.OwnedSurface.Reset(bitmap, layer.X, layer.Y, layer.Width, layer.Height);
            frame.Layer = frame.OwnedSurface;
            _surface = frame.Layer;
            // Inside the layer, the clip is the whole layer rectangle rather than the outer clip,
            // so content the filter can move into view is drawn; the outer clip is applied when
            // the result is composited.
            _state = new State(ctm, RentClip(layer), isLayer: true);
            return true;
        }

        /// <summary>
        /// Closes the innermost layer, restoring the saved state while keeping the inner state for
        /// its clip. Frames without an offscreen surface only restore; perspective and filter
        /// frames have their own composite; a plain offscreen layer is blended into its parent
        /// surface with its opacity and blend mode. Each path releases the frame, and each path
        /// with an offscreen bitmap hands it back to the pool.
        /// </summary>
        private void PopLayer()
        {
            // A PopLayer with no matching PushLayer is ignored.
            if (_layers.Count == 0) { return; }
            LayerFrame frame = _layers.Pop();
            State inner = _state;
            // With no saved state, the current state is kept.
            _state = _stack.Count > 0 ? _stack.Pop() : _state;
            if (frame.Offscreen) { _layerDepth--; }
            if (frame.Layer == null)
            {
                if (frame.IsPerspective) { _window = frame.SavedWindow; }
                ReleaseFrame(frame);
                return;
            }
            if (frame.IsPerspective)
            {
                PopPerspectiveLayer(frame);
                ReleaseFrame(frame);
                return;
            }
            if (frame.Filter != null)
            {
                PopFilterLayer(frame);
                ReleaseFrame(frame);
                return;
            }
            _surface = frame.Parent;
            Surface layer = frame.Layer;
            BlendMode mode = frame.BlendMode;
            if (!Blender.IsSupported(mode))
            {
                _degraded?.Invoke($"Blend mode {mode} is not supported by the software renderer; using SrcOver.");
                mode = BlendMode.SrcOver;
            }
            // The layer's full rectangle and its drawn content, both converted to device
            // coordinates.
            var full = new PixelRect(layer.OffsetX, layer.OffsetY, layer.Width, layer.Height);
            PixelRect content = layer.ContentBounds.IsEmpty
                ? default
                : new PixelRect(layer.OffsetX + layer.ContentBounds.X, layer.OffsetY + layer.ContentBounds.Y, layer.ContentBounds.Width, layer.ContentBounds.Height);
            // Modes where a transparent source pixel leaves the destination unchanged need only
            // the drawn region. Source and DstIn must cover the whole layer, because its untouched
            // transparent pixels change the destination.
            PixelRect area = TransparentSourceIsIdentity(mode) ? content : full;
            if (area.IsEmpty)
            {
                // Nothing to composite; the bitmap goes straight back to the pool.
                ReturnLayerBitmap(layer.Bitmap);
                ReleaseFrame(frame);
                return;
            }
            // SrcOver between bitmaps of the same format blends rows directly with the layer
            // opacity, limited to the clip of the layer's inner state.
            if (mode == BlendMode.SrcOver && layer.Bitmap.Format == _surface!.Bitmap.Format)
            {
                PixelRect visible = area.Intersect(inner.Clip.Bounds);
                // The visible pixels are charged even when the opacity is 0 and nothing is
                // blended.
                _fillSink.Pixels += (long)visible.Width * visible.Height;
                if (frame.Opacity > 0f && !visible.IsEmpty)
                {
                    int srcXBytes = (visible.X - layer.OffsetX) * 4;
                    int dstXBytes = (visible.X - _surface.OffsetX) * 4;
                    int rowBytes = visible.Width * 4;
                    for (int y = visible.Y; y < visible.Bottom; ++y)
                    {
                        Span<byte> src = layer.Bitmap.GetRow(y - layer.OffsetY).Slice(srcXBytes, rowBytes);
                        Kernels.SrcOverBitmapRow(_surface.Bitmap.GetRow(y - _surface.OffsetY).Slice(dstXBytes, rowBytes), src, frame.Opacity);
                    }
                    _surface.MarkContent(visible.X - _surface.OffsetX, visible.Y - _surface.OffsetY, visible.Width, visible.Height);
                }
                ReturnLayerBitmap(layer.Bitmap);
                ReleaseFrame(frame);
                return;
            }
            // Other cases shade from the layer bitmap and blend through the sink, using the
            // opacity as constant coverage; the rented clip takes only the inner clip's bounds.
            _bitmapRowShader.Reset(layer.Bitmap, layer.OffsetX, layer.OffsetY);
            _fillSink.Reset(_surface!, _surface!.Bitmap, _surface.OffsetX, _surface.OffsetY, RentClip(inner.Clip.Bounds), _bitmapRowShader, mode);
            Span<float> coverage = RowScratch(ref _rowA, area.Width);
            coverage.Fill(frame.Opacity);
            for (int y = area.Y; y < area.Bottom; ++y) { _fillSink.Row(y, area.X, coverage); }
            _bitmapRowShader.Clear();
            ReturnLayerBitmap(layer.Bitmap);
            ReleaseFrame(frame);
        }

        // Whether a fully transparent source pixel leaves the destination unchanged under this mode.
        private static bool TransparentSourceIsIdentity(BlendMode mode)
        {
            // Source replaces the destination with the transparent pixel, and DstIn scales it by a
            // source alpha of 0. Both therefore clear it.
            return mode != BlendMode.Source && mode != BlendMode.DstIn;
        }

        /// <summary>
        /// Composites a perspective layer into the parent surface through the quad rasterizer,
        /// after the saved window is restored. The layer bitmap returns to the pool even if the
        /// rasterizer throws.
        /// </summary>
        private void PopPerspectiveLayer(LayerFrame frame)
        {
            _surface = frame.Parent;
            _window = frame.SavedWindow;
            Surface layer = frame.Layer!;
            try
            {
                BlendMode mode = frame.BlendMode;
                if (!Blender.IsSupported(mode))
                {
                    _degraded?.Invoke($"Blend mode {mode} is not supported by the software renderer; using SrcOver.");
                    mode = BlendMode.SrcOver;
                }
                // An empty layer under a mode where transparent pixels change nothing needs no
                // composite.
                if (layer.ContentBounds.IsEmpty && TransparentSourceIsIdentity(mode)) { return; }
                PerspectiveQuadRasterizer.Rasterize(layer.Bitmap, layer.OffsetX, layer.OffsetY, frame.PerspectiveLocalRect, frame.PerspectiveScale,
                    in frame.PerspectiveTransform, in frame.PerspectiveOuterCtm, frame.PerspectiveBackfaceHidden, frame.PerspectiveAntiAlias,
                    frame.Opacity, mode, _surface!.Bitmap, _surface.OffsetX, _surface.OffsetY, _state.Clip, out PixelRect written, out long pixels);
                if (!written.IsEmpty)
                {
                    _surface.MarkContent(written.X - _surface.OffsetX, written.Y - _surface.OffsetY, written.Width, written.Height);
                }
                _fillSink.Pixels += pixels;
                _fillSink.RasterPixels += pixels;
            }
            finally
            {
                ReturnLayerBitmap(layer.Bitmap);
            }
        }

        /// <summary>
        /// Runs the layer's filter and composites the result. The offscreen bitmap returns to the
        /// pool as soon as the filter has run, since the result is a separate bitmap, which is
        /// disposed after compositing.
        /// </summary>
        private void PopFilterLayer(LayerFrame frame)
        {
            _surface = frame.Parent;
            Surface layer = frame.Layer!;
            var bounds = new PixelRect(layer.OffsetX, layer.OffsetY, layer.Width, layer.Height);
            // The budget left for the filter; the filter's own work is counted through
            // _filterWork.
            long remaining = _workBudget - (_rasterizer.Work + _fillSink.Pixels);
            Bitmap? filtered;
            PixelRect filteredRect;
            try
            {
                filtered = Filters.Run(frame.Filter!, in frame.Ctm, layer.Bitmap, bounds, bounds, frame.FilterLimit, _degraded,
                    ref _filterWork, remaining, out filteredRect, _state.Clip.Bounds);
            }
            finally
            {
                ReturnLayerBitmap(layer.Bitmap);
            }
            // A null result means the filter produced nothing to draw.
            if (filtered is null) { return; }
            try
            {
                BlendMode mode = frame.BlendMode;
                if (!Blender.IsSupported(mode))
                {
                    _degraded?.Invoke($"Blend mode {mode} is not supported by the software renderer; using SrcOver.");
                    mode = BlendMode.SrcOver;
                }
                ClipState clip = _state.Clip;
                PixelRect area = filteredRect.Intersect(clip.Bounds);
                if (area.IsEmpty) { return; }
                _bitmapRowShader.Reset(filtered, filteredRect.X, filteredRect.Y);
                _fillSink.Reset(_surface!, _surface!.Bitmap, _surface.OffsetX, _surface.OffsetY, clip, _bitmapRowShader, mode);
                Span<float> coverage = RowScratch(ref _rowA, area.Width);
                coverage.Fill(frame.Opacity);
                for (int y = area.Y; y < area.Bottom; ++y) { _fillSink.Row(y, area.X, coverage); }
            }
            finally
            {
                _bitmapRowShader.Clear();
                filtered.Dispose();
            }
        }

        /// <summary>
        /// Draws a filtered copy of the pixels under a shape. The source region is the shape grown
        /// by the filter's outset and cut to the window. The filter output is written with Source,
        /// weighted by the shape's coverage and the command's opacity, and the pooled coverage and
        /// filter buffers are returned even on failure.
        /// </summary>
        private void DrawBackdrop(in DrawBackdropCmd c, Filter filter, bool aa)
        {
            ClipState clip = _state.Clip;
            if (clip.IsEmpty || filter.IsEmpty) { return; }
            Matrix3x2 ctm = _state.Ctm;
            Rect dev = c.Shape.Rect.TransformBounds(in ctm);
            PixelRect area = PixelRect.RoundOut(dev).Intersect(clip.Bounds);
            if (area.IsEmpty) { return; }
            FilterPlan.DeviceOutset(filter, in ctm, out int left, out int top, out int right, out int bottom);
            PixelRect limit = _window;
            PixelRect shapeRect = PixelRect.RoundOut(dev);
            PixelRect source = PixelRect.FromLTRB(shapeRect.X - left, shapeRect.Y - top, shapeRect.Right + right, shapeRect.Bottom + bottom).Intersect(limit);
            var surfaceRect = new PixelRect(_surface!.OffsetX, _surface.OffsetY, _surface.Bitmap.Width, _surface.Bitmap.Height);
            // Sources above 16,777,216 pixels are reported and skipped.
            if ((long)source.Width * source.Height > MaxFilterLayerPixels)
            {
                _degraded?.Invoke($"Backdrop filter larger than {MaxFilterLayerPixels} device pixels ignored.");
                return;
            }
            long remaining = _workBudget - (_rasterizer.Work + _fillSink.Pixels);
            byte[]? rgba = Filters.RunToRgbaBuffer(filter, in ctm, _surface.Bitmap, surfaceRect, source, limit, _degraded,
                ref _filterWork, remaining, out PixelRect rgbaRect, area);
            if (rgba == null) { return; }
            int count = area.Width * area.Height;
            // ArrayPool may hand out a longer array, so only the first count entries are cleared
            // and used.
            float[] coverage = ArrayPool<float>.Shared.Rent(count);
            Array.Clear(coverage, 0, count);
            try
            {
                var sink = new MaskSink(coverage, area);
                // A rectangle under scale and translate gets the same separable coverage as
                // RectCoverage; other shapes are rasterized.
                if (c.Shape.IsRect && ctm.IsScaleTranslate())
                {
                    Rect r = dev;
                    if (!aa) { r = Rect.FromLTRB(MathF.Round(r.Left), MathF.Round(r.Top), MathF.Round(r.Right), MathF.Round(r.Bottom)); }
                    Span<float> row = RowScratch(ref _rowA, area.Width);
                    for (int y = area.Y; y < area.Bottom; ++y)
                    {
                        float vert = Overlap(y, y + 1, r.Top, r.Bottom);
                        for (int x = 0; x < area.Width; ++x) { row[x] = vert * Overlap(area.X + x, area.X + x + 1, r.Left, r.Right); }
                        sink.Row(y, area.X, row);
                    }
                }
                else
                {
                    VectorPath path = c.Shape.IsRect ? RectPath(c.Shape.Rect) : RoundRectPath(c.Shape);
                    _poly.Clear();
                    Flattener.FlattenToPolygons(path, in ctm, 0.05f, _poly, CullRect.FromPixels(_window, 1f));
                    _rasterizer.Fill(_poly, FillRule.NonZero, aa, area, _window, sink);
                }
                if (c.Opacity < 1f)
                {
                    // Opacity is applied by scaling the coverage.
                    for (int i = 0; i < count; ++i) { coverage[i] *= c.Opacity; }
                }
                _backdropShader.Reset(rgba, rgbaRect);
                _fillSink.Reset(_surface, _surface.Bitmap, _surface.OffsetX, _surface.OffsetY, clip, _backdropShader, BlendMode.Source);
                for (int y = area.Y; y < area.Bottom; ++y)
                {
                    _fillSink.Row(y, area.X, coverage.AsSpan((y - area.Y) * area.Width, area.Width));
                }
            }
            finally
            {
                _backdropShader.Clear();
                ArrayPool<float>.Shared.Return(coverage);
                _filters?.ReturnBuffer(rgba);
            }
        }

        /// <summary>
        /// Draws a glyph run. When the run cannot be planned, its glyphs are drawn as outlines.
        /// Otherwise each placed glyph uses its color layers, its bitmap image or its cached
        /// coverage mask, in that order, and masks too large to cache fall back to outlines.
        /// </summary>
        private void DrawGlyphRun(GlyphRun run, Point origin, in PaintData paint, object? brush, bool aa)
        {
            ClipState clip = _state.Clip;
            if (clip.IsEmpty || run.IsEmpty) { return; }
            if (run.Face.Metrics.UnitsPerEm <= 0) { return; }
            ColorGlyphTables colorTables = ColorGlyphTables.Get(run.Face);
            Matrix3x2 ctm = _state.Ctm;
            if (!GlyphRasterizer.TryPlan(run, in ctm, aa, out GlyphRunPlan plan, out bool visible))
            {
                if (!colorTables.HasOpenTypeColorTables)
                {
                    DrawGlyphsAsPath(run, origin, 0, run.Count, paint, brush, aa);
                    return;
                }
                DrawColorGlyphsAsPath(run, origin, paint, brush, aa, colorTables);
                return;
            }
            if (!visible) { return; }
            float deviceSize = run.Size * plan.Scale;
            FillSink? sink = null;
            PixelRect bounds = clip.Bounds;
            ReadOnlySpan<ushort> glyphs = run.Glyphs;
            bool hasColor = colorTables.HasOpenTypeColorTables;
            for (int i = 0; i < run.Count; i++)
            {
                // Glyphs that cannot be placed are skipped.
                if (!GlyphRasterizer.TryPlace(in plan, origin, i, out GlyphKey key, out int x, out int y)) { continue; }
                if (hasColor)
                {
                    if (colorTables.TryGetColrLayers(glyphs[i], out ColorGlyphLayer[] layers, 0))
                    {
                        // Culled color glyphs are skipped before any of their layers is
                        // rasterized.
                        if (GlyphRasterizer.IsCulled(in plan, x, y, bounds)) { continue; }
                        foreach (ColorGlyphLayer layer in layers)
                        {
                            ColorGlyphTables.ResolveLayerPaint(in layer, in paint, brush, out PaintData layerPaint, out object? layerBrush);
                            // Each layer keeps the base glyph's size, subpixel offset, style and
                            // variation, but uses the layer's glyph id.
                            var layerKey = new GlyphKey(key.Face, key.Variation, layer.GlyphId, key.SizeBucket, key.SubpixelX, key.Style, key.BoldBucket);
                            if (!_glyphCache.TryGet(in layerKey, out GlyphMask layerMask))
                            {
                                layerMask = _glyphRasterizer.Rasterize(in layerKey);
                                _glyphCache.Add(layerMask);
                            }
                            if (layerMask.TooLarge)
                            {
                                DrawSingleGlyphAsPath(run, origin, i, layer.GlyphId, layerPaint, layerBrush, aa);
                            }
                            else if (!layerMask.IsEmpty)
                            {
                                FillSink? layerSink = PrepareSink(layerPaint, layerBrush);
                                if (layerSink != null) { CompositeGlyphMask(layerMask, x + layerMask.Left, y + layerMask.Top, bounds, layerSink); }
                            }
                        }
                        // The layers reconfigured the shared sink.
                        sink = null;
                        continue;
                    }
                    if (colorTables.TryGetBitmapGlyph(run.Face, glyphs[i], run.Size, deviceSize, out Bitmap? image, out Rect placement) && image != null)
                    {
                        // A solid paint's alpha becomes the image opacity; other paints draw the
                        // image at full opacity.
                        float opacity = paint.IsSolid ? paint.Color.A : 1f;
                        if (!(opacity > 0f)) { continue; }
                        Point position = run.Positions[i];
                        var dst = new Rect(origin.X + position.X + placement.X, origin.Y + position.Y + placement.Y, placement.Width, placement.Height);
                        var src = new Rect(0f, 0f, image.Width, image.Height);
                        var command = new DrawImageCmd(-1, src, dst, ImageSampling.Linear, opacity);
                        DrawImage(command, image, aa);
                        sink = null;
                        continue;
                    }
                }
                // A cached mask is used even for a culled glyph; only a cache miss checks culling
                // before rasterizing.
                if (!_glyphCache.TryGet(in key, out GlyphMask mask))
                {
                    if (GlyphRasterizer.IsCulled(in plan, x, y, bounds)) { continue; }
                    mask = _glyphRasterizer.Rasterize(in key);
                    _glyphCache.Add(mask);
                }
                if (mask.TooLarge)
                {
                    DrawGlyphsAsPath(run, origin, i, 1, paint, brush, aa);
                    // The outline path reconfigures the shared sink, so the sink is prepared again
                    // for the next mask.
                    sink = null;
                }
                else if (!mask.IsEmpty)
                {
                    // The sink is prepared once and reused across consecutive monochrome glyphs. A
                    // null sink means the paint cannot show, and the method returns, skipping the
                    // rest of the run.
                    sink ??= PrepareSink(paint, brush);
                    if (sink == null) { return; }
                    CompositeGlyphMask(mask, x + mask.Left, y + mask.Top, bounds, sink);
                }
            }
        }

        /// <summary>
        /// Sends the rows of a glyph mask that fall inside the clip's rows. Columns are trimmed by
        /// RowA8, which also drops zero-coverage ends.
        /// </summary>
        private void CompositeGlyphMask(GlyphMask mask, int left, int top, PixelRect bounds, FillSink sink)
        {
            int y0 = Math.Max(top, bounds.Y);
            int y1 = Math.Min(top + mask.Height, bounds.Bottom);
            if (y0 >= y1 || left >= bounds.Right || left + mask.Width <= bounds.X) { return; }
            byte[] coverage = mask.Coverage;
            int width = mask.Width;
            for (int y = y0; y < y1; y++)
            {
                sink.RowA8(y, left, new ReadOnlySpan<byte>(coverage, (y - top) * width, width), s_coverageLut);
            }
        }

        /// <summary>
        /// Fills the outlines of count glyphs, starting at start, as one path built in a new
        /// builder.
        /// </summary>
        private void DrawGlyphsAsPath(GlyphRun run, Point origin, int start, int count, in PaintData paint, object? brush, bool aa)
        {
            var builder = new PathBuilder();
            Matrix3x2 ctm = _state.Ctm;
            GlyphRasterizer.AppendOutlines(run, origin, start, count, in ctm, _window, builder);
            VectorPath path = builder.ToPath();
            if (!path.IsEmpty) { FillPath(path, paint, brush, aa); }
        }

        private void DrawSingleGlyphAsPath(GlyphRun run, Point origin, int index, ushort glyphId, in PaintData paint, object? brush, bool aa)
        {
            var builder = new PathBuilder();
            Matrix3x2 ctm = _state.Ctm;
            GlyphRasterizer.AppendSingleOutline(run, origin, index, glyphId, in ctm, _window, builder);
            VectorPath path = builder.ToPath();
            if (!path.IsEmpty) { FillPath(path, paint, brush, aa); }
        }

        /// <summary>
        /// Draws a run that could not be planned, one glyph at a time: color layers and bitmap
        /// glyphs as in DrawGlyphRun, and other glyphs as outlines.
        /// </summary>
        private void DrawColorGlyphsAsPath(GlyphRun run, Point origin, in PaintData paint, object? brush, bool aa, ColorGlyphTables colorTables)
        {
            Matrix3x2 ctm = _state.Ctm;
            // The device size scales with the square root of the transform's determinant. Example:
            // scales of 2 and 3 give sqrt(6), about 2.45, so a run of size 10 asks for bitmap
            // glyphs at a device size of about 24.5.
            float deviceSize = run.Size * MathF.Sqrt(MathF.Abs(ctm.M11 * ctm.M22 - ctm.M12 * ctm.M21));
            ReadOnlySpan<ushort> glyphs = run.Glyphs;
            for (int i = 0; i < run.Count; i++)
            {
                if (colorTables.TryGetColrLayers(glyphs[i], out ColorGlyphLayer[] layers, 0))
                {
                    foreach (ColorGlyphLayer layer in layers)
                    {
                        ColorGlyphTables.ResolveLayerPaint(in layer, in paint, brush, out PaintData layerPaint, out object? layerBrush);
                        DrawSingleGlyphAsPath(run, origin, i, layer.GlyphId, layerPaint, layerBrush, aa);
                    }
                }
                else if (colorTables.TryGetBitmapGlyph(run.Face, glyphs[i], run.Size, deviceSize, out Bitmap? image, out Rect placement) && image != null)
                {
                    float opacity = paint.IsSolid ? paint.Color.A : 1f;
                    if (opacity > 0f)
                    {
                        Point position = run.Positions[i];
                        var dst = new Rect(origin.X + position.X + placement.X, origin.Y + position.Y + placement.Y, placement.Width, placement.Height);
                        var src = new Rect(0f, 0f, image.Width, image.Height);
                        var command = new DrawImageCmd(-1, src, dst, ImageSampling.Linear, opacity);
                        DrawImage(command, image, aa);
                    }
                }
                else
                {
                    DrawSingleGlyphAsPath(run, origin, i, glyphs[i], paint, brush, aa);
                }
            }
        }

        /// <summary>
        /// Immutable drawing state; With returns a copy that differs in one field and shares the
        /// same clip instance.
        /// </summary>
        private readonly struct State
        {
            public State(Matrix3x2 ctm, ClipState clip, bool isLayer) { Ctm = ctm; Clip = clip; IsLayer = isLayer; }
            public Matrix3x2 Ctm { get; }
            public ClipState Clip { get; }
            public bool IsLayer { get; }
            public State With(Matrix3x2 ctm) { return new State(ctm, Clip, IsLayer); }
            public State With(ClipState clip) { return new State(Ctm, clip, IsLayer); }
        }

        /// <summary>
        /// A bitmap mapped into device space: device x maps to bitmap column x - OffsetX, and
        /// likewise for y. Width and Height give the region in use, which can be smaller than the
        /// bitmap.
        /// </summary>
        private sealed class Surface
        {
            public Bitmap Bitmap { get; private set; } = null!;
            public int OffsetX { get; private set; }
            public int OffsetY { get; private set; }
            public int Width { get; private set; }
            public int Height { get; private set; }
            /// <summary>The surface coordinates this surface was written to. Layers and filters read it
            /// to skip pixels no draw reached.</summary>
            public PixelRect ContentBounds { get; private set; }

            public void Reset(Bitmap bitmap, int offsetX, int offsetY, int width, int height)
            { Bitmap = bitmap; OffsetX = offsetX; OffsetY = offsetY; Width = width; Height = height; ContentBounds = default; }

            /// <summary>
            /// Drops only the bitmap reference; the offsets and content bounds stay until the next
            /// Reset.
            /// </summary>
            public void Clear() { Bitmap = null!; }

            /// <summary>
            /// Grows the content bounds, in surface coordinates, by a written region; empty regions
            /// are ignored.
            /// </summary>
            public void MarkContent(int x, int y, int width, int height)
            {
                if (width <= 0 || height <= 0) { return; }
                ContentBounds = ContentBounds.Union(new PixelRect(x, y, width, height));
            }
        }

        /// <summary>
        /// The state of one open layer. Parent is the surface to composite into, and Layer is null
        /// when no offscreen bitmap was used. The filter and perspective fields are used only by
        /// their own push and pop paths.
        /// </summary>
        private sealed class LayerFrame
        {
            public Surface? Parent, Layer;
            public float Opacity;
            public BlendMode BlendMode;
            public bool Offscreen;
            public Filter? Filter;
            public Matrix3x2 Ctm;
            public PixelRect FilterLimit;
            public bool IsPerspective;
            public Matrix4x4 PerspectiveTransform;
            public Matrix3x2 PerspectiveOuterCtm;
            public Rect PerspectiveLocalRect;
            public float PerspectiveScale;
            public bool PerspectiveBackfaceHidden;
            public bool PerspectiveAntiAlias;
            public PixelRect SavedWindow;
            public readonly Surface OwnedSurface = new();

            /// <summary>
            /// Restores defaults for reuse; the owned surface object is kept and only its bitmap
            /// reference is dropped.
            /// </summary>
            public void Reset()
            {
                Parent = null; Layer = null; OwnedSurface.Clear(); Opacity = 0; BlendMode = BlendMode.SrcOver;
                Offscreen = false; Filter = null; Ctm = default; FilterLimit = default;
                IsPerspective = false; PerspectiveTransform = default; PerspectiveOuterCtm = default;
                PerspectiveLocalRect = default; PerspectiveScale = 0; PerspectiveBackfaceHidden = false;
                PerspectiveAntiAlias = false; SavedWindow = default;
            }
        }

        /// <summary>
        /// Reads filtered backdrop pixels from a byte buffer holding four bytes per pixel over
        /// _rect. The bytes are scaled by 1/255 with no premultiplication here, and pixels outside
        /// the rect are transparent.
        /// </summary>
        private sealed class FilteredBackdropShader : Shader
        {
            private byte[]? _rgba;
            private PixelRect _rect;

            public void Reset(byte[] rgba, PixelRect rect) { _rgba = rgba; _rect = rect; }

            public void Clear() { _rgba = null; }

            public override void Shade(int x, int y, Span<Vector4> destination)
            {
                byte[]? rgba = _rgba;
                if (rgba == null || y < _rect.Y || y >= _rect.Bottom)
                {
                    destination.Clear();
                    return;
                }
                // Example: for a rect at 10,20 that is 50 wide, pixel 12,21 reads from byte (1 *
                // 50 + 2) * 4 = 208.
                int rowStart = (y - _rect.Y) * _rect.Width * 4;
                for (int i = 0; i < destination.Length; i++)
                {
                    int column = x + i - _rect.X;
                    // The unsigned comparison rejects columns both left of the rect and past its
                    // right edge.
                    if ((uint)column >= (uint)_rect.Width)
                    {
                        destination[i] = default;
                    }
                    else
                    {
                        int p = rowStart + column * 4;
                        destination[i] = new Vector4(rgba[p] * (1f / 255f), rgba[p + 1] * (1f / 255f), rgba[p + 2] * (1f / 255f), rgba[p + 3] * (1f / 255f));
                    }
                }
            }
        }

        /// <summary>
        /// The coverage sink through which draws reach the surface. Each Reset sets the surface,
        /// clip, shader and blend mode for one draw; row calls crop to the clip bounds, apply any
        /// clip mask and then blend. Pixels and RasterPixels accumulate the work and written pixels
        /// that FrameWork and the frame statistics read.
        /// </summary>
        private sealed class FillSink : CoverageSink
        {
            private Bitmap _target = null!;
            private Surface _surface = null!;
            private int _ox;
            private int _oy;
            private ClipState _clip = null!;
            private Shader _shader = null!;
            private BlendMode _mode;
            private Vector4 _solid;
            public long Pixels;
            public long RasterPixels;
            private bool _isSolid;
            private GradientRowCache? _rows;
            private bool _rowsEnabled;
            private bool _fastPathEnabled;
            private Vector4[] _colors = Array.Empty<Vector4>();
            private float[] _cov = Array.Empty<float>();

            public void Reset(Surface surface, Bitmap target, int ox, int oy, ClipState clip, Shader shader, BlendMode mode,
                GradientRowCache? rows = null, bool rowsEnabled = true, bool fastPathEnabled = true)
            {
                _target = target;
                _surface = surface;
                _ox = ox;
                _oy = oy;
                _clip = clip;
                _shader = shader;
                _mode = mode;
                _isSolid = shader is SolidShader;
                _solid = shader is SolidShader solid ? solid.Color : default;
                _rows = rows;
                _rowsEnabled = rowsEnabled;
                _fastPathEnabled = fastPathEnabled;
            }

            /// <summary>
            /// Crops a coverage row to the clip bounds. Without a clip mask on this row, the
            /// caller's span is blended as it is; with one, the span is copied first, because the
            /// mask is applied in place.
            /// </summary>
            public override void Row(int y, int x, Span<float> coverage)
            {
                PixelRect bounds = _clip.Bounds;
                if (y < bounds.Y || y >= bounds.Bottom) { return; }
                int start = Math.Max(x, bounds.X);
                int end = Math.Min(x + coverage.Length, bounds.Right);
                if (end <= start) { return; }
                int count = end - start;
                if (!_clip.HasMaskAt(y))
                {
                    Blend(y, start, coverage.Slice(start - x, count));
                    return;
                }
                // The clip mask is applied in place, so the caller's coverage is copied first.
                if (_cov.Length < count) { _cov = new float[Math.Max(count, 256)]; }
                Span<float> cov = new Span<float>(_cov, 0, count);
                coverage.Slice(start - x, count).CopyTo(cov);
                Blend(y, start, cov);
            }

            /// <summary>
            /// Handles constant-coverage runs. A solid SrcOver paint on an unmasked row writes
            /// directly. A linear opaque gradient at full coverage under Source or SrcOver packs
            /// straight into the row, through the row cache for runs of 256 or more. Anything else
            /// goes to the base Run.
            /// </summary>
            public override void Run(int y, int x, int length, float coverage)
            {
                if (coverage > 0f && _isSolid && _mode == BlendMode.SrcOver && !_clip.HasMaskAt(y))
                {
                    PixelRect bounds = _clip.Bounds;
                    if (y < bounds.Y || y >= bounds.Bottom) { return; }
                    int start = Math.Max(x, bounds.X);
                    int end = Math.Min(x + length, bounds.Right);
                    if (end <= start) { return; }
                    int count = end - start;
                    Pixels += count;
                    RasterPixels += count;
                    Span<byte> dst = _target.GetRow(y - _oy).Slice((start - _ox) * 4, count * 4);
                    bool bgra = _target.Format == PixelFormat.Bgra32;
                    // Full coverage of an opaque color is a plain store, with red and blue swapped
                    // for Bgra32.
                    if (coverage >= 1f && _solid.W >= 1f)
                    {
                        float first = bgra ? _solid.Z : _solid.X;
                        float second = _solid.Y;
                        float third = bgra ? _solid.X : _solid.Z;
                        Kernels.FillPixels(dst, ScalarKernels.ToByte(first), ScalarKernels.ToByte(second), ScalarKernels.ToByte(third), 255);
                    }
                    else
                    {
                        Kernels.SrcOverSolidConst(dst, bgra, _solid, coverage);
                    }
                    _surface.MarkContent(start - _ox, y - _oy, count, 1);
                    return;
                }
                if (coverage >= 1f && _fastPathEnabled && _shader is GradientShader gradient && gradient.CanShadeLinearOpaque
                    && _mode is BlendMode.SrcOver or BlendMode.Source && !_clip.HasMaskAt(y))
                {
                    PixelRect bounds = _clip.Bounds;
                    if (y < bounds.Y || y >= bounds.Bottom) { return; }
                    int start = Math.Max(x, bounds.X);
                    int end = Math.Min(x + length, bounds.Right);
                    if (end <= start) { return; }
                    int count = end - start;
                    Span<byte> dst = _target.GetRow(y - _oy).Slice((start - _ox) * 4, count * 4);
                    bool bgra = _target.Format == PixelFormat.Bgra32;
                    // If the cached branch cannot pack the row, the run falls through to the base
                    // Run.
                    if (_rows != null && _rowsEnabled && count >= 256)
                    {
                        GradientRowKey key = gradient.CreateRowKey(y, start, count, bgra);
                        if (_rows.TryGet(in key, out byte[] packed))
                        {
                            Pixels += count;
                            RasterPixels += count;
                            packed.AsSpan(0, count * 4).CopyTo(dst);
                            _surface.MarkContent(start - _ox, y - _oy, count, 1);
                            return;
                        }
                        if (gradient.TryShadeAndPackLinearOpaque(start, y, dst, bgra))
                        {
                            Pixels += count;
                            RasterPixels += count;
                            _rows.Store(in key, dst);
                            _surface.MarkContent(start - _ox, y - _oy, count, 1);
                            return;
                        }
                    }
                    else if (gradient.TryShadeAndPackLinearOpaque(start, y, dst, bgra))
                    {
                        Pixels += count;
                        RasterPixels += count;
                        _surface.MarkContent(start - _ox, y - _oy, count, 1);
                        return;
                    }
                }
                base.Run(y, x, length, coverage);
            }

            /// <summary>
            /// Blends a row of glyph coverage bytes. Zero-coverage pixels at both ends are trimmed
            /// first. Solid SrcOver on an unmasked row blends the bytes directly; other cases turn
            /// them into floats through the lookup table and then blend.
            /// </summary>
            public void RowA8(int y, int x, ReadOnlySpan<byte> coverage, float[] lut)
            {
                PixelRect bounds = _clip.Bounds;
                if (y < bounds.Y || y >= bounds.Bottom) { return; }
                int start = Math.Max(x, bounds.X);
                int end = Math.Min(x + coverage.Length, bounds.Right);
                while (start < end && coverage[start - x] == 0) { start++; }
                while (end > start && coverage[end - 1 - x] == 0) { end--; }
                if (end <= start) { return; }
                int count = end - start;
                if (_isSolid && _mode == BlendMode.SrcOver && !_clip.HasMaskAt(y))
                {
                    Pixels += count;
                    RasterPixels += count;
                    _surface.MarkContent(start - _ox, y - _oy, count, 1);
                    Kernels.SrcOverSolidA8(_target.GetRow(y - _oy).Slice((start - _ox) * 4, count * 4), _target.Format == PixelFormat.Bgra32,
                        _solid, coverage.Slice(start - x, count), lut);
                    return;
                }
                if (_cov.Length < count) { _cov = new float[Math.Max(count, 256)]; }
                Span<float> cov = new Span<float>(_cov, 0, count);
                ReadOnlySpan<byte> source = coverage.Slice(start - x, count);
                for (int i = 0; i < count; i++) { cov[i] = lut[source[i]]; }
                Blend(y, start, cov);
            }

            /// <summary>
            /// Applies the clip mask, trims zero-coverage ends, marks content and blends. Pixels
            /// counts the whole row and RasterPixels only the trimmed span. Gradient rows of 256
            /// pixels or more under Source or SrcOver use the row cache, and a shaded row is stored
            /// only when every color in it is opaque.
            /// </summary>
            private void Blend(int y, int start, Span<float> cov)
            {
                int length = cov.Length;
                Pixels += length;
                if (_clip.HasMaskAt(y)) { _clip.Apply(y, start, cov); }
                int first = 0;
                int last = length - 1;
                while (first <= last && cov[first] <= 0f) { first++; }
                while (last >= first && cov[last] <= 0f) { last--; }
                if (first > last) { return; }
                int count = last - first + 1;
                RasterPixels += count;
                _surface.MarkContent(start + first - _ox, y - _oy, count, 1);
                Span<byte> dst = _target.GetRow(y - _oy).Slice((start + first - _ox) * 4, count * 4);
                bool bgra = _target.Format == PixelFormat.Bgra32;
                if (_isSolid)
                {
                    if (_mode != BlendMode.SrcOver && _colors.Length < count) { _colors = new Vector4[Math.Max(count, 256)]; }
                    Blender.BlendSolidRow(dst, bgra, _solid, cov.Slice(first, count), _mode, _colors);
                    return;
                }
                if (_colors.Length < count) { _colors = new Vector4[Math.Max(count, 256)]; }
                Span<Vector4> colors = new Span<Vector4>(_colors, 0, count);
                if (_rows != null && _rowsEnabled && count >= 256 && _shader is GradientShader gradient
                    && _mode is BlendMode.SrcOver or BlendMode.Source)
                {
                    Span<float> rowCov = cov.Slice(first, count);
                    GradientRowKey key = gradient.CreateRowKey(y, start + first, count, bgra);
                    if (_rows.TryGet(in key, out byte[] packed))
                    {
                        BlendCachedGradient(gradient, packed, y, start + first, count, rowCov, dst, bgra);
                        return;
                    }
                    gradient.Shade(start + first, y, colors);
                    Blender.BlendRow(dst, bgra, colors, rowCov, _mode);
                    if (AllOpaque(colors) && _rows.CanStore(in key, count)) { _rows.StoreOwned(in key, PackRow(colors, bgra)); }
                    return;
                }
                _shader.Shade(start + first, y, colors);
                Blender.BlendRow(dst, bgra, colors, cov.Slice(first, count), _mode);
            }

            // Fully covered runs copy the cached packed row; partially covered runs are shaded and blended.
            private void BlendCachedGradient(GradientShader shader, ReadOnlySpan<byte> packed, int y, int x, int count,
                Span<float> cov, Span<byte> dst, bool bgra)
            {
                // Splits the row into runs. Fully covered runs copy the cached bytes, which hold
                // opaque colors; partially covered runs are shaded and blended. Example: coverage
                // 1, 1, 0.5, 1 copies pixels 0-1, blends pixel 2 and copies pixel 3.
                int i = 0;
                while (i < count)
                {
                    if (cov[i] >= 1f)
                    {
                        int end = i + 1;
                        while (end < count && cov[end] >= 1f) { end++; }
                        packed.Slice(i * 4, (end - i) * 4).CopyTo(dst.Slice(i * 4, (end - i) * 4));
                        i = end;
                    }
                    else
                    {
                        int end = i + 1;
                        while (end < count && cov[end] < 1f) { end++; }
                        int run = end - i;
                        Span<Vector4> colors = new Span<Vector4>(_colors, 0, run);
                        shader.Shade(x + i, y, colors);
                        Blender.BlendRow(dst.Slice(i * 4, run * 4), bgra, colors, cov.Slice(i, run), _mode);
                        i = end;
                    }
                }
            }

            private static bool AllOpaque(ReadOnlySpan<Vector4> colors)
            {
                for (int i = 0; i < colors.Length; i++)
                {
                    if (!(colors[i].W >= 1f)) { return false; }
                }
                return true;
            }

            /// <summary>
            /// Packs opaque colors into bytes in the target's channel order, with alpha 255, for
            /// storing in the row cache; only rows that passed AllOpaque reach this method.
            /// </summary>
            private static byte[] PackRow(ReadOnlySpan<Vector4> colors, bool bgra)
            {
                byte[] packed = new byte[colors.Length * 4];
                for (int i = 0; i < colors.Length; i++)
                {
                    Vector4 c = colors[i];
                    int p = i * 4;
                    packed[p] = ScalarKernels.ToByte(bgra ? c.Z : c.X);
                    packed[p + 1] = ScalarKernels.ToByte(c.Y);
                    packed[p + 2] = ScalarKernels.ToByte(bgra ? c.X : c.Z);
                    packed[p + 3] = 255;
                }
                return packed;
            }
        }

        /// <summary>
        /// Tells the image cache that a new frame has started and resets this frame's count of
        /// level bytes.
        /// </summary>
        private void BeginImageFrame()
        {
            _images.BeginFrame(++_frameNumber);
            _levelBytesThisFrame = 0;
        }

        /// <summary>
        /// Draws an image. The plan decides the crop and mip level. Axis-aligned destinations get
        /// analytic rectangle coverage, and others are filled as a transformed rectangle path; both
        /// are shaded by the image shader with SrcOver.
        /// </summary>
        private void DrawImage(in DrawImageCmd c, Bitmap image, bool aa)
        {
            var clip = _state.Clip;
            if (clip.IsEmpty) { return; }    // wins over Disposed, and over the level budget below
            if (image.IsDisposed)
            {
                _degraded?.Invoke("DrawImage with a disposed bitmap ignored.");
                return;
            }
            Matrix3x2 ctm = _state.Ctm;
            if (!ImagePlan.TryCreate(c, image.Width, image.Height, in ctm, 0, out var plan, 15)) { return; }

            // Axis-aligned destinations use span coverage; any other transform rasterizes the
            // transformed destination rectangle.
            bool axisAligned = ctm.IsScaleTranslate();
            Rect dev = default;
            PixelRect area = default;
            if (axisAligned && !RectArea(c.Dst, aa, out dev, out area)) { return; }
            PixelRect pathBounds = default;
            if (!axisAligned)
            {
                pathBounds = PixelRect.RoundOut(c.Dst.TransformBounds(in ctm)).Intersect(clip.Bounds);
                if (pathBounds.IsEmpty) { return; }
            }

            // Filtered sampling is charged per visible pixel.
            if (c.Sampling != ImageSampling.Nearest)
            {
                PixelRect visible = axisAligned ? area : pathBounds;
                // Example: filtered sampling over 100x100 visible pixels adds 30,000 work units.
                long work = (long)visible.Width * visible.Height * 3;
                _rasterizer.Work += work;
                if (FrameWork > _workBudget)
                {
                    _degraded?.Invoke($"Frame exceeded the work limit of {_workBudget} pixel operations while sampling an image; the image was skipped.");
                    return;
                }
            }
            ImageLevel? level = null;
            // A level above 0 needs a downscaled copy; if that level is refused, the image is
            // skipped.
            if (plan.Level > 0 && !TryGetLevel(image, ref plan, out level, c)) { return; }
            _imageShader.Reset(plan, image, level, c.Opacity);
            _fillSink.Reset(_surface!, _surface!.Bitmap, _surface.OffsetX, _surface.OffsetY, _state.Clip, _imageShader, BlendMode.SrcOver);
            if (axisAligned) { RectCoverage(dev, area, _fillSink); }
            else { FillPath(RectPath(c.Dst), aa, _fillSink); }
            _imageShader.Clear();
        }

        /// <summary>
        /// Draws the latest frame of a GPU surface from its software copy, as an image command
        /// covering the whole copy. NotifyConsumed is called after the draw.
        /// </summary>
        private void DrawGpuSurface(in DrawGpuSurfaceCmd c, GpuSurface surface, bool aa)
        {
            GpuSurfaceFrame? frame = surface.AcquireLatestFrame();
            if (frame is null) { return; }
            Bitmap? pixels = frame.SoftwareFallback;
            if (pixels is null || pixels.IsDisposed || pixels.Width <= 0 || pixels.Height <= 0) { return; }
            var command = new DrawImageCmd(-1, new Rect(0, 0, pixels.Width, pixels.Height), c.Dst,
                c.Sampling, c.Opacity);
            DrawImage(command, pixels, aa);
            frame.NotifyConsumed();
        }

        /// <summary>
        /// Finds or builds a downscaled level of an image. The key includes the bitmap's version,
        /// so a changed bitmap misses the cache. Building stops at the per-frame byte limit, which
        /// falls back to drawing from the crop, or at the work budget, which skips the image; a
        /// built level is added to the cache with its byte size.
        /// </summary>
        private bool TryGetLevel(Bitmap image, ref ImagePlan plan, out ImageLevel? level, in DrawImageCmd c)
        {
            var key = new ImageKey(image, image.Version, plan.Crop, plan.Level);
            if (_images.TryGet(key, out level!)) { return true; }
            level = null;

            // Guard the exact byte count before allocating: a late level of a large crop drawn at a
            // tiny size would otherwise allocate the whole level and then refuse to keep it.
            int lw, lh;
            ImagePlan.LevelSize(plan.Crop, plan.Level, out lw, out lh);
            // Example: a 1000x500 level needs 2,000,000 bytes.
            long levelBytes = (long)lw * lh * 4;
            long levelBudget = LevelBytesPerFrameOverride ?? MaxLevelBytesPerFrame;
            if (_levelBytesThisFrame + levelBytes > levelBudget)
            {
                // Too many levels built this frame; the image draws from its crop directly until the next frame.
                _degraded?.Invoke($"More than {levelBudget >> 20} MB of image mip levels built in one frame; the rest of the images were drawn without prefiltering.");
                Matrix3x2 ctm = _state.Ctm;
                // The plan is recreated, and because the level stays null, the caller draws from
                // the crop.
                return ImagePlan.TryCreate(c, image.Width, image.Height, in ctm, 0, out plan, 0);
            }

            // Charge the whole-crop read: building the level streams the entire crop.
            long crop = (long)plan.Crop.Width * plan.Crop.Height;
            if (FrameWork + crop > _workBudget)
            {
                _degraded?.Invoke($"Frame exceeded the work limit of {_workBudget} pixel operations while downscaling an image; the image was skipped.");
                return false;
            }
            _rasterizer.Work += crop;
            _levelBytesThisFrame += levelBytes;

            var data = ImagePlan.BuildLevel(image, plan.Crop, plan.Level, out int width, out int height);
            var result = new ImageLevel(data, width, height);
            _images.Add(key, result, data.Length);
            level = result;
            return true;
        }

        /// <summary>
        /// Clamps to 0-1 and rounds to the nearest byte. Example: 0.5 gives 128 and 1.2 gives 255.
        /// </summary>
        private static byte ToByte(float v) { return (byte)(Math.Max(0f, Math.Min(1f, v)) * 255f + 0.5f); }
    }
}
