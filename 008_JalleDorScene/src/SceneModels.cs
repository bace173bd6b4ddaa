/*
 * Defines the data carried by a composited scene frame: layer promotion reason flags, build
 * diagnostic kinds, per-stage UI timings, compositor animation and scroll commands, the frame
 * itself and an abstract render target. SceneFrame rejects a null root and any scale that is not
 * positive and finite. It snapshots the animation and scroll lists into its own arrays, so later
 * changes to the caller's lists do not show through.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JalleDor.Graphics;

namespace JalleDor.Scene;

/// <summary>
/// Values are single bits and combine; for example, Opacity with Filter is 48.
/// </summary>
[Flags]
public enum LayerReasons
{
    None = 0,
    Root = 1 << 0,
    CompositorAnimation = 1 << 1,
    Scroll = 1 << 2,
    WillChange = 1 << 3,
    Opacity = 1 << 4,
    Filter = 1 << 5,
    Backdrop = 1 << 6,
    Mask = 1 << 7,
    ClipWithRadius = 1 << 8,
    Fixed = 1 << 9,
    Sticky = 1 << 10,
    Explicit = 1 << 11,
    /// <summary>Promoted so it paints in order over composited content beneath it.</summary>
    PaintOrder = 1 << 12,

    // The names the UI side uses for the reasons above.
    DirectIntent = Explicit,
    /// <summary>
    /// These aliases share values, so RoundedClip and NonRectClip both equal ClipWithRadius (256)
    /// and cannot be told apart, and formatting a value may show any of the names.
    /// </summary>
    RoundedClip = ClipWithRadius,
    NonRectClip = ClipWithRadius,
    FixedPosition = Fixed,
    StickyPosition = Sticky,
    BackdropFilter = Backdrop,
}

/// <summary>
/// The explicit numbers keep each kind's value fixed regardless of declaration order.
/// </summary>
public enum LayerBuildDiagnosticKind
{
    BudgetExceeded = 0,
    LayerMerged = 1,
    BudgetUnsatisfied = 2
}

/// Независимые таймеры выпущенного UI-кадра. Совокупный dirty, run-every-frame
/// или animation frame может содержать одну или несколько стадий одновременно.
public readonly struct FrameTimings
{
    public FrameTimings(
        double inputMs = 0,
        double animateMs = 0,
        double buildMs = 0,
        double styleMs = 0,
        double layoutMs = 0,
        double paintMs = 0,
        double commitMs = 0)
    {
        InputMs = inputMs;
        AnimateMs = animateMs;
        BuildMs = buildMs;
        StyleMs = styleMs;
        LayoutMs = layoutMs;
        PaintMs = paintMs;
        CommitMs = commitMs;
    }

    public double InputMs { get; }
    public double AnimateMs { get; }
    public double BuildMs { get; }
    public double StyleMs { get; }
    public double LayoutMs { get; }
    public double PaintMs { get; }
    public double CommitMs { get; }
    /// <summary>
    /// Computed on every read from the seven stages; stages of 1, 2 and 3 ms with the rest at zero
    /// give 6.
    /// </summary>
    public double TotalMs => InputMs + AnimateMs + BuildMs + StyleMs + LayoutMs
        + PaintMs + CommitMs;
}

/// Shared generation-aware compositor animation command (`AR-107`).
public sealed class CompositorAnimation
{
    public CompositorAnimation(
        LayerId layer,
        string property,
        uint generation = 0,
        bool cancel = false)
    {
        Layer = layer;
        // Property is required; a null throws, while generation and cancel default to 0 and false.
        Property = property ?? throw new ArgumentNullException(nameof(property));
        Generation = generation;
        Cancel = cancel;
    }

    public LayerId Layer { get; }
    public string Property { get; }
    public uint Generation { get; }
    public bool Cancel { get; }
}

/// Shared generation-aware scroll command (`AR-107`).
public sealed class ScrollCommand
{
    public ScrollCommand(
        LayerId layer,
        Point target,
        uint generation = 0,
        bool smooth = false,
        bool snap = false)
    {
        Layer = layer;
        Target = target;
        Generation = generation;
        Smooth = smooth;
        Snap = snap;
    }

    public LayerId Layer { get; }
    public Point Target { get; }
    public uint Generation { get; }
    public bool Smooth { get; }
    public bool Snap { get; }
}

public sealed class SceneFrame
{
    private readonly ReadOnlyCollection<CompositorAnimation> _animations;
    private readonly ReadOnlyCollection<ScrollCommand> _scrollCommands;

    public SceneFrame(
        long frameId,
        PixelSize viewportSize,
        double scale,
        LayerNode root,
        DamageRegion? damage = null,
        IReadOnlyList<CompositorAnimation>? animations = null,
        IReadOnlyList<ScrollCommand>? scrollCommands = null,
        FrameTimings uiTimings = default)
    {
        ArgumentNullException.ThrowIfNull(root);
        // The comparison fails for zero, negatives and NaN, but positive infinity passes it and
        // needs its own test.
        if (!(scale > 0) || double.IsNaN(scale) || double.IsInfinity(scale))
        {
            throw new ArgumentOutOfRangeException(nameof(scale),
                "Scale must be a positive finite number.");
        }

        FrameId = frameId;
        ViewportSize = viewportSize;
        Scale = scale;
        Root = root;
        // A null damage argument becomes an empty region, so Damage is never null.
        Damage = damage ?? new DamageRegion();
        UiTimings = uiTimings;
        _animations = Copy(animations);
        _scrollCommands = Copy(scrollCommands);
    }

    public long FrameId { get; }
    public PixelSize ViewportSize { get; }
    public double Scale { get; }
    public LayerNode Root { get; }
    public DamageRegion Damage { get; }
    public IReadOnlyList<CompositorAnimation> Animations => _animations;
    public IReadOnlyList<ScrollCommand> ScrollCommands => _scrollCommands;
    public FrameTimings UiTimings { get; }

    /// Swappable serial fallback (`AR-91.4`, `DP-14`).
    public DisplayList Flatten() => SceneFlattener.Flatten(Root);

    /// <summary>
    /// Copies element references into a new array without cloning the elements. Null and empty
    /// inputs both give a collection over the shared empty array.
    /// </summary>
    private static ReadOnlyCollection<T> Copy<T>(
        IReadOnlyList<T>? items) where T : class
    {
        if (items is null || items.Count == 0)
        {
            return new ReadOnlyCollection<T>(Array.Empty<T>());
        }
        var array = new T[items.Count];
        for (var i = 0; i < array.Length; i++) { array[i] = items[i]; }

        return new ReadOnlyCollection<T>(array);
    }
}

public abstract class SceneRenderTarget
{
    /// <summary>
    /// The options are passed by read-only reference.
    /// </summary>
    public abstract void RenderScene(
        SceneFrame frame, in RenderOptions options);
}
