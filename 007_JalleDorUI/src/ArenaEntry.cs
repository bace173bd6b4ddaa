using JalleDor.Foundation;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Scene;

namespace JalleDor.UI;

/// <summary>
/// A handle through which a <see cref="GestureRecognizer"/> votes in the
/// arena of the pointer it is handling.
/// </summary>
public readonly struct ArenaEntry
{
    /// <summary>
    /// A null arena makes every vote a no-op, including on a default ArenaEntry.
    /// </summary>
    private readonly GestureArena? _arena;

    internal ArenaEntry(GestureArena? arena, GestureRecognizer recognizer)
    {
        _arena = arena;
        Recognizer = recognizer;
    }

    /// <summary>
    /// Votes act on this recognizer only, so an entry cannot vote for another member.
    /// </summary>
    internal GestureRecognizer Recognizer { get; }

    /// <summary>Declare victory; the recognizer may then act on events.</summary>
    public void Accept() => _arena?.Accept(Recognizer);

    /// <summary>Withdraw; the recognizer receives `OnRejected`.</summary>
    public void Reject() => _arena?.Reject(Recognizer);

    /// <summary>
    /// Withhold the verdict; while held, the arena awards no bout by default.
    /// When the hold times out the recognizer wins, unless it requires the
    /// failure of a live sibling, in which case it is rejected.
    /// </summary>
    public void Hold() => _arena?.Hold(Recognizer);

    /// <summary>
    /// End a hold; after the pointer is up, the arena may then resolve.
    /// </summary>
    public void Release() => _arena?.Release(Recognizer);
}
