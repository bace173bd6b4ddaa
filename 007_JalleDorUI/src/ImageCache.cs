/*
 * Caches decoded images by source, shares each entry among users counted by reference, and drives
 * animated-image playback. Acquire creates an entry on first use and starts a load. StartLoad
 * either decodes in place or runs Source.Load on the thread pool and posts Complete back through
 * the root's dispatcher. Complete stores content or error in the entry's Result and discards stale
 * results by generation. Replaced or released content waits in _releaseAfterPaint and is released
 * on the second AfterPaint after it was queued. NotePainted and OnFrameTimer advance animation
 * frames on the root's clock, but only for entries painted recently.
 */
using System.Runtime.CompilerServices;
using JalleDor.Graphics;
using JalleDor.Imaging;
using JalleDor.Svg;
using JalleDor.Threading;

namespace JalleDor.UI;

/// <summary>由 <see cref="UIRoot"/> 拥有的图片缓存与播放调度器。</summary>
public sealed class ImageCache
{
    /// <summary>
    /// A frame lasting 10 ms or less is played as ClampedFrameDuration; for example, a 0 ms frame
    /// shows for 100 ms.
    /// </summary>
    public static readonly TimeSpan MinFrameDuration = TimeSpan.FromMilliseconds(10);
    public static readonly TimeSpan ClampedFrameDuration = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Used when a load yields neither content nor an exception, so that Complete always leaves one
    /// of the two in Result.
    /// </summary>
    private static readonly Exception s_unknownLoadError = new InvalidOperationException("图片加载失败。");

    private readonly UIRoot _root;
    /// <summary>
    /// Sources that are equal by concrete type and Key share one entry here; Release removes the
    /// entry when its last user leaves.
    /// </summary>
    private readonly Dictionary<CacheKey, ImageEntry> _entries = new();
    /// <summary>
    /// True while a FlushNotifications call is posted and not yet run, so a burst of synchronous
    /// completions posts only one flush.
    /// </summary>
    private bool _flushPosted;
    /// <summary>
    /// Two-stage release: content goes in here, AfterPaint moves it to _releaseNow, and the
    /// following AfterPaint releases it.
    /// </summary>
    private readonly List<ImageContent> _releaseAfterPaint = new();
    private readonly List<ImageContent> _releaseNow = new();
    /// <summary>
    /// Double buffer with _notificationsSpare; FlushNotifications swaps the two before it walks the
    /// list.
    /// </summary>
    private List<(ImageSource Source, Exception? Error, UIDiagnostic? Diagnostic)> _notifications = new();
    private List<(ImageSource Source, Exception? Error, UIDiagnostic? Diagnostic)> _notificationsSpare = new();
    /// <summary>
    /// Incremented by every AfterPaint; NotePainted stamps it on the playback so OnFrameTimer can
    /// tell whether the entry was drawn in the last paint.
    /// </summary>
    private long _paintSerial = 1;

    internal ImageCache(UIRoot root) => _root = root;

    /// <summary>编码后大小的上限；默认 64 MiB。超出时拒绝，避免恶意图片耗尽内存。</summary>
    public long MaxEncodedBytes { get; set; } = 64L * 1024 * 1024;
    /// <summary>为 true 且有调度器时，偏好异步的来源在线程池解码；加载结果与通知仍在 UI 线程上处理。</summary>
    public bool AsyncDecoding { get; set; } = true;
    /// <summary>把 <c>res:</c> 路径解析为字节流；为空时没有默认资源提供器。</summary>
    public Func<string, Stream?>? ResourceResolver { get; set; }
    /// <summary>相对 <c>file:</c>/裸路径的基目录；为空时取 <see cref="AppContext"/>.<see cref="AppContext.BaseDirectory"/>。</summary>
    public string? BaseDirectory { get; set; }
    /// <summary>SVG 子资源选项；为空时使用 <c>ImagingSvgImageResolver.DefaultOptions</c>。</summary>
    public SvgParseOptions? SvgOptions { get; set; }
    /// <summary>当前已存在的缓存项数量。</summary>
    public int Count => _entries.Count;
    /// <summary>已入队、尚未完成的异步加载数量。</summary>
    public int PendingLoads { get; private set; }

    /// <summary>每次加载完成时引发；成功时异常参数为 null。在 UI 线程上传递。</summary>
    public event Action<ImageSource, Exception>? Loaded;

    /// <summary>
    /// A new context is built for each load from the current settings, so changing the properties
    /// later does not alter a background load already queued.
    /// </summary>
    private ImageLoadContext CreateContext() => new(ResourceResolver, BaseDirectory, MaxEncodedBytes,
        SvgOptions ?? DefaultSvgOptions());

    /// <summary>
    /// Built once, the first time a text engine is present, and then reused for later loads.
    /// </summary>
    private SvgParseOptions? _svgOptionsWithText;

    /// <summary>SVG images draw their <c>&lt;text&gt;</c> with the root's text engine.</summary>
    private SvgParseOptions DefaultSvgOptions() => _root.TextEngine is { } engine
        ? _svgOptionsWithText ??= new SvgParseOptions { ImageResolver = ImagingSvgImageResolver.Instance, TextRenderer = new TextEngineSvgTextRenderer(engine) }
        : ImagingSvgImageResolver.DefaultOptions;

    /// <summary>
    /// Adds the user to the entry for this source, creating the entry and starting its load only on
    /// the first request. A synchronous load has already set Result by the time this returns; an
    /// async one leaves it Loading.
    /// </summary>
    internal ImageEntry Acquire(ImageSource source, IImageUser user)
    {
        var key = new CacheKey(source);
        if (!_entries.TryGetValue(key, out var entry))
        {
            entry = new ImageEntry(this, source);
            _entries.Add(key, entry);
            entry.Users.Add(user);
            StartLoad(entry);
        }
        else entry.Users.Add(user);
        return entry;
    }

    /// <summary>
    /// Does nothing if the user was not registered or other users remain. Setting Released makes a
    /// pending async completion discard its result, and the content itself is released only after
    /// paint.
    /// </summary>
    internal void Release(ImageEntry entry, IImageUser user)
    {
        if (!entry.Users.Remove(user) || entry.Users.Count > 0) return;
        _entries.Remove(new CacheKey(entry.Source));
        entry.Released = true;
        entry.ResetPlayback();
        if (entry.Content is { } content)
        {
            // 画完已入队命令后再释放：不能释放这一帧的绘图命令仍在引用的可释放资源。
            entry.Result = default;
            _releaseAfterPaint.Add(content);
        }
    }

    /// <summary>内容改变时手动通知缓存。存在缓存项时返回 <c>true</c>；没有缓存项时返回 <c>false</c>。
    /// 已有矢量内容的 SVG 文档来源不会重新加载。</summary>
    public bool NotifyChanged(ImageSource source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (!_entries.TryGetValue(new CacheKey(source), out var entry)) return false;
        // An unowned static bitmap, with no animation and no vector, is refreshed in place: its
        // pixels are invalidated and users are told with false, meaning no reload.
        if (entry.Content is { OwnsBitmap: false, Bitmap: { } live,
            Animation: null, Vector: null } content)
        {
            // 画布/脚本可以修改 Bitmap 像素后调用，不重新分配位图。
            live.Invalidate();
            foreach (var user in entry.Users) user.OnContentChanged(false);
            return true;
        }
        // Returns true without reloading and without notifying users.
        if (entry.Content?.Vector is not null && entry.Source.IsDocumentSource) return true;
        // A new generation makes Complete drop the result of any async load still running for the
        // old content.
        entry.Generation++;
        entry.ResetPlayback();
        StartLoad(entry);
        // The synchronous path of Complete never calls users, so this call is what tells them
        // about a synchronous reload.
        foreach (var user in entry.Users) user.OnContentChanged(true);
        return true;
    }

    private void StartLoad(ImageEntry entry)
    {
        var context = CreateContext();
        var dispatcher = _root.Dispatcher;
        var generation = entry.Generation;
        // The thread pool is used only when async decoding is on, a dispatcher exists to bring the
        // result back, and the source prefers it.
        if (AsyncDecoding && dispatcher is not null && entry.Source.PreferAsync)
        {
            // A failed entry goes back to Loading, while an entry with content keeps showing it
            // until the new result arrives.
            if (entry.Content is null) entry.Result = default;
            ++PendingLoads;
            var source = entry.Source;
            // The worker captures only source, context and generation; the continuation posts
            // Complete to the UI thread.
            _ = Task.Run(() => source.Load(context)).ContinueWith(t =>
            {
                var content = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                // A faulted task holds an AggregateException; its inner exception is reported when
                // present.
                var error = t.Exception?.InnerException ?? (Exception?)t.Exception;
                // A canceled task leaves both content and error null, so it is reported as an
                // error.
                if (content is null && error is null) error = new InvalidOperationException("图片加载被取消。");
                dispatcher.Post(() => Complete(entry, content, error, false, generation));
            }, TaskScheduler.Default);
            return;
        }
        ImageContent? synchronousContent = null;
        Exception? synchronousError = null;
        try { synchronousContent = entry.Source.Load(context); }
        catch (Exception ex) when (IsLoadFailure(ex)) { synchronousError = ex; }
        Complete(entry, synchronousContent, synchronousError, synchronous: true, generation: generation);
    }

    private static bool IsLoadFailure(Exception ex) => ex is IOException or InvalidDataException or
        NotSupportedException or UnauthorizedAccessException or FormatException or ArgumentException or
        OutOfMemoryException or InvalidOperationException;

    private void Complete(ImageEntry entry, ImageContent? content, Exception? error,
        bool synchronous = false, int generation = 0)
    {
        if (!synchronous) --PendingLoads;
        // The result is stale if the entry was released or reloaded after this load began. It was
        // never shown, so it is released at once.
        if (entry.Released || generation != entry.Generation)
        {
            content?.Release();
            return;
        }
        // The old content may still be referenced by this frame's draw commands, so its release is
        // deferred. If the same instance comes back, it is kept.
        if (entry.Content is { } previous && !ReferenceEquals(previous, content))
        {
            _releaseAfterPaint.Add(previous);
        }
        entry.ResetPlayback();
        entry.Result = content is not null ? new ImageLoadResult(content) : new ImageLoadResult(error ?? s_unknownLoadError);
        var diagnostic = error is null ? null : new UIDiagnostic("AW1010",
            DiagnosticSeverity.Error, $"图片加载失败（{entry.Source}）：{error.Message}", null);
        // Async completions already run on the UI thread, so they notify users, report the
        // diagnostic and raise Loaded straight away.
        if (!synchronous)
        {
            foreach (var user in entry.Users) user.OnContentChanged(true);
            if (diagnostic is not null) _root.ReportDiagnostic(diagnostic);
            Loaded?.Invoke(entry.Source, error!);
            return;
        }
        // Synchronous completions are queued instead, and go out through a posted flush or the
        // next AfterPaint. Without a dispatcher, they wait for AfterPaint.
        if (diagnostic is null && Loaded is null) return;
        _notifications.Add((entry.Source, error, diagnostic));
        if (!_flushPosted && _root.Dispatcher is { } dispatcher)
        {
            _flushPosted = true;
            dispatcher.Post(FlushNotifications);
        }
    }

    /// <summary>
    /// Each Loaded handler failure is reported on its own, so the remaining notifications still go
    /// out. The finally clears the drained list so it can serve as the spare next time.
    /// </summary>
    private void FlushNotifications()
    {
        // Reset first so that a completion raised inside a callback can post a new flush.
        _flushPosted = false;
        if (_notifications.Count == 0) return;
        // 交换两个列表：回调中新增的通知进入另一个列表，留待下一次处理，
        // 因而不会修改正在遍历的列表。
        var notifications = _notifications;
        _notifications = _notificationsSpare;
        _notificationsSpare = notifications;
        try
        {
            foreach (var (source, error, diagnostic) in notifications)
            {
                try
                {
                    if (diagnostic is not null) _root.ReportDiagnostic(diagnostic);
                    Loaded?.Invoke(source, error!);
                }
                catch (Exception ex) { _root.ReportError(ex, null, ErrorPhase.EventHandler); }
            }
        }
        finally
        {
            notifications.Clear();
        }
    }

    /// <summary>
    /// Order matters. Suppose content is released during paint N: AfterPaint N moves it into
    /// _releaseNow, and AfterPaint N+1 releases it.
    /// </summary>
    internal void AfterPaint()
    {
        foreach (var content in _releaseNow) content.Release();
        _releaseNow.Clear();
        _releaseNow.AddRange(_releaseAfterPaint);
        _releaseAfterPaint.Clear();
        ++_paintSerial;
        FlushNotifications();
    }

    /// <summary>
    /// Records the paint serial. If the animation is not finished and no timer is pending, it
    /// schedules a timer for the rest of the current frame. With no clock, nothing plays.
    /// </summary>
    internal void NotePainted(ImageEntry entry)
    {
        if (entry.Content?.Animation is not { } animation || entry.Released) return;
        var play = entry.Playback ??= new ImagePlayback();
        play.PaintedSerial = _paintSerial;
        if (play.Finished || play.Timer is not null) return;
        if (_root.Clock is not { } clock) return;
        var now = clock.Now;
        // Restarts the frame when it has no start or is overdue, for example after long
        // invisibility, rather than jumping ahead. Example: a 100 ms frame started 30 ms ago waits
        // 70 ms.
        if (play.FrameStart is not { } start || now - start > FrameDuration(animation, play.FrameIndex))
            play.FrameStart = start = now;
        var wait = FrameDuration(animation, play.FrameIndex) - (now - start);
        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
        play.Timer = clock.Schedule(wait, () => OnFrameTimer(entry));
    }

    /// <summary>返回指定帧实际使用的持续时间：不超过 <see cref="MinFrameDuration"/> 的持续时间按 <see cref="ClampedFrameDuration"/> 计。</summary>
    public static TimeSpan FrameDuration(AnimatedImage animation, int index)
    {
        if (animation is null) throw new ArgumentNullException(nameof(animation));
        // index must be valid for Frames.
        var duration = animation.Frames[index].Duration;
        return duration <= MinFrameDuration ? ClampedFrameDuration : duration;
    }

    private void OnFrameTimer(ImageEntry entry)
    {
        var play = entry.Playback;
        if (play is null) return;
        // With Timer cleared, a later NotePainted can schedule again after this callback stops.
        play.Timer = null;
        if (entry.Released || entry.Content?.Animation is not { } animation ||
            entry.Content.Bitmap is not { } canvas) return;
        // 本条目在上一轮绘制后没有被绘制时不推进，也不再调度：
        // 看不见的动画停在当前帧，再次绘制时由 NotePainted 重新调度。
        if (play.PaintedSerial < _paintSerial - 1) return;
        var now = _root.Clock!.Now;
        var start = play.FrameStart ?? now;
        var index = play.FrameIndex;
        // 若发生了十分严重的滞后，每次唤醒最多推进一轮完整动画，并从现在重新开始。
        for (var steps = animation.FrameCount; steps > 0; steps--)
        {
            var duration = FrameDuration(animation, index);
            if (now - start < duration) break;
            start += duration;
            if (index + 1 < animation.FrameCount) index++;
            else
            {
                play.LoopsDone++;
                // A LoopCount of 0 loops forever. Otherwise playback finishes on the last frame,
                // because index is not reset to 0.
                if (animation.LoopCount != 0 && play.LoopsDone >= animation.LoopCount)
                {
                    play.Finished = true;
                    break;
                }
                index = 0;
            }
        }
        // Still behind after a full cycle of steps, so the current frame restarts now.
        if (now - start >= FrameDuration(animation, index)) start = now;
        play.FrameStart = start;
        if (index == play.FrameIndex)
        {
            // 帧不变是最终结果或非常长的帧；只需按剩余时间再唤醒，不要每 10 ms 轮询一次。
            if (!play.Finished)
            {
                var wait = FrameDuration(animation, index) - (now - start);
                if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
                play.Timer = _root.Clock!.Schedule(wait, () => OnFrameTimer(entry));
            }
            return;
        }

        // The new frame is drawn into the content's own bitmap. The bitmap is invalidated even on
        // failure, and users are told with false, meaning no reload.
        play.FrameIndex = index;
        try { animation.RenderFrame(index, canvas); }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            // 计时器回调不能让异常落到主循环；停止播放，保留最后一个已完成的帧。
            play.Finished = true;
            _root.ReportDiagnostic(new UIDiagnostic("AW1010",
                DiagnosticSeverity.Error, $"动画图片的第 {index} 帧解码失败（{entry.Source}）：{ex.Message}", null));
        }
        finally { canvas.Invalidate(); }
        foreach (var user in entry.Users) user.OnContentChanged(false);
    }

    /// <summary>
    /// Equality defers to ImageSource.Equals, which compares concrete type and Key. The hash
    /// combines the type and the Key hash, so equal keys always hash alike.
    /// </summary>
    private readonly struct CacheKey : IEquatable<CacheKey>
    {
        public readonly ImageSource Source;
        public CacheKey(ImageSource source) => Source = source;
        public bool Equals(CacheKey other) => Source.Equals(other.Source);
        public override bool Equals(object? obj) => obj is CacheKey other && Equals(other);
        public override int GetHashCode() => HashCodeCompat.Combine(Source.GetType().GetHashCode(), Source.Key.GetHashCode());
    }
}

/// <summary>
/// Holds an ImageContent or an Exception. The default, with a null Value, is what ImageEntry.State
/// reports as Loading.
/// </summary>
[Union]
internal struct ImageLoadResult : IUnion
{
    public object? Value { get; }
    public ImageLoadResult(ImageContent value) => Value = value;
    public ImageLoadResult(Exception value) => Value = value;
}
