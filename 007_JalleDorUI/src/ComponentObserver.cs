/*
 * Holds the scheduling and lifecycle bookkeeping for one mounted component: its root, fiber,
 * parent, effect slots, queue sequence, depth and build counters, plus eight boolean flags packed
 * into a single byte. As a reactive cell, its Schedule override turns a dependency change into a
 * rebuild request to the owning root for that component. Apart from the component reference, the
 * fields are public and mutable, and nothing in this class updates them; the code driving mounting
 * and rebuilding is expected to set them.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDor.UI;

/// <summary>
/// Scheduler bookkeeping for one mounted <see cref="Component"/>. As a <see cref="ReactiveCell"/>
/// it asks the owning <see cref="UIRoot"/> to rebuild the component when scheduled.
/// </summary>
internal sealed class ComponentObserver : ReactiveCell
{
    public ComponentObserver(Component component)
    {
        // The component reference is readonly, so the observer stays bound to the component it was
        // created for.
        Component = component;
    }

    public readonly Component Component;

    public UIRoot Root;

    /// <summary>The component's <see cref="Fiber"/>.</summary>
    public Fiber Fiber;

    public Component Parent;

    /// <summary>The effect slots declared by the component.</summary>
    public List<Component.EffectSlot> Effects;

    public long QueueSeq;

    /// <summary>Depth of this component in the component tree.</summary>
    public int Depth;

    /// <summary>
    /// Each flag is a distinct bit, which lets all eight bool properties share one byte; 128 is the
    /// highest bit a byte holds, so a ninth flag needs a wider field.
    /// </summary>
    private const byte FlagMounted = 1;
    private const byte FlagUnmounting = 2;
    private const byte FlagMountCalled = 4;
    private const byte FlagQueued = 8;
    private const byte FlagForceRebuild = 16;
    private const byte FlagExtraBuildAllowed = 32;
    private const byte FlagBuildWriteReported = 64;
    private const byte FlagInBuild = 128;

    private byte _flags;

    public bool Mounted
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & FlagMounted) != 0;
        // Setting true ORs the bit in, and setting false masks it out. For example, with _flags =
        // 9 (Mounted and Queued), setting Mounted to false yields 8 and leaves Queued set. Every
        // other flag property follows this pattern.
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (byte)(_flags | FlagMounted) : (byte)(_flags & ~FlagMounted);
    }

    public bool Unmounting
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & FlagUnmounting) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (byte)(_flags | FlagUnmounting) : (byte)(_flags & ~FlagUnmounting);
    }

    /// <summary>
    /// True after the component's mount hook has run.
    /// </summary>
    public bool MountCalled
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & FlagMountCalled) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (byte)(_flags | FlagMountCalled) : (byte)(_flags & ~FlagMountCalled);
    }

    public bool Queued
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & FlagQueued) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (byte)(_flags | FlagQueued) : (byte)(_flags & ~FlagQueued);
    }

    public bool ForceRebuild
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & FlagForceRebuild) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (byte)(_flags | FlagForceRebuild) : (byte)(_flags & ~FlagForceRebuild);
    }

    /// <summary>
    /// Fixed to true for every component observer, whether or not Root has been assigned yet.
    /// </summary>
    internal override bool IsLinked => true;

    internal override void Schedule()
    {
        // While Root is null, the request is dropped. The rebuild is keyed by the component, not
        // by this observer.
        Root?.ScheduleRebuild(Component);
    }

    public bool ExtraBuildAllowed
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & FlagExtraBuildAllowed) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (byte)(_flags | FlagExtraBuildAllowed) : (byte)(_flags & ~FlagExtraBuildAllowed);
    }

    public bool BuildWriteReported
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & FlagBuildWriteReported) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (byte)(_flags | FlagBuildWriteReported) : (byte)(_flags & ~FlagBuildWriteReported);
    }

    public bool InBuild
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & FlagInBuild) != 0;
        [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = value ? (byte)(_flags | FlagInBuild) : (byte)(_flags & ~FlagInBuild);
    }

    public int EffectCursor;

    /// <summary>
    /// Starts at -1 rather than the default 0.
    /// </summary>
    public long BuiltFrame = -1;
}
