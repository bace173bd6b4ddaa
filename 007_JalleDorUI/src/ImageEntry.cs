/*
 * Per-source cache state: the users of the entry, compared by reference, the load result, a
 * released flag, a reload generation, and the playback state that animated content creates on
 * demand.
 */
using System.Runtime.CompilerServices;

namespace JalleDor.UI;

/// <summary>
/// Created when NotePainted first draws an animated entry; ResetPlayback throws it away.
/// </summary>
internal sealed class ImagePlayback
{
    public int FrameIndex;
    public int LoopsDone;
    public bool Finished;
    public TimeSpan? FrameStart;
    public IDisposable? Timer;
    /// <summary>最后一次绘制本条目时的绘制序号；本条目未被绘制时据此停止推进动画。</summary>
    public long PaintedSerial;
    /// <summary>
    /// Disposing the timer cancels the pending frame callback.
    /// </summary>
    public void Stop()
    {
        Timer?.Dispose();
        Timer = null;
    }
}

internal sealed class ImageEntry
{
    public readonly ImageCache Cache;
    public readonly ImageSource Source;
    /// <summary>
    /// Compared by reference, so two users that override equality still count separately.
    /// </summary>
    public readonly HashSet<IImageUser> Users = new(ImageUserReferenceComparer.Instance);
    public ImageLoadResult Result;
    public bool Released;
    public int Generation;
    public ImagePlayback? Playback;

    public ImageEntry(ImageCache cache, ImageSource source)
    {
        Cache = cache;
        Source = source;
    }

    /// <summary>
    /// A default Result reads as Loading.
    /// </summary>
    public ImageLoadState State => Result.Value switch
    {
        ImageContent => ImageLoadState.Ready,
        Exception => ImageLoadState.Failed,
        _ => ImageLoadState.Loading,
    };
    public ImageContent? Content => Result.Value as ImageContent;
    /// <summary>
    /// Reads 0 when no playback exists.
    /// </summary>
    public int FrameIndex => Playback?.FrameIndex ?? 0;

    public void ResetPlayback()
    {
        Playback?.Stop();
        Playback = null;
    }
}

internal sealed class ImageUserReferenceComparer : IEqualityComparer<IImageUser>
{
    public static readonly ImageUserReferenceComparer Instance = new();
    public bool Equals(IImageUser? x, IImageUser? y) => ReferenceEquals(x, y);
    public int GetHashCode(IImageUser obj) => RuntimeHelpers.GetHashCode(obj);
}
