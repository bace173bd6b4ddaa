/*
 * Immutable snapshot of one active pointer: its id, position and pointer type, all fixed when the
 * value is constructed.
 */
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>活动指针的快照：指针 id、位置与指针类型。</summary>
internal readonly struct ActivePointerInfo
{
    public ActivePointerInfo(long pointerId, Point position, PointerType type)
    {
        PointerId = pointerId;
        Position = position;
        Type = type;
    }

    public long PointerId { get; }

    public Point Position { get; }

    public PointerType Type { get; }
}
