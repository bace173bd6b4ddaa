namespace JalleDor.Controls.Primitives;

/// <summary>
/// Per-place options of the popper contract, passed to a disposable
/// <see cref="PopperLayout.Compute(Rect, Size, PopperEnvironment, PopperOptions?)"/>
/// computation. Units are plain px.
/// </summary>
/// <remarks>
/// The collision boundary override is a (default null) field here, while the root
/// viewport, the reference clipping rect and the RTL flag ride on
/// <see cref="PopperEnvironment"/>.
/// </remarks>
public sealed class PopperOptions
{
    /// <summary>Options with every value at its default.</summary>
    public static readonly PopperOptions Default = new PopperOptions();

    /// <summary>The preferred side of the reference to place the floating element on. Default <see cref="Side.Bottom"/>.</summary>
    public Side Side { get; init; } = Side.Bottom;

    /// <summary>Distance between reference and floating element along the side axis. Default 0.</summary>
    public float SideOffset { get; init; }

    /// <summary>Floating element's placement along the cross axis. Default <see cref="PopperAlign.Center"/>.</summary>
    public PopperAlign Align { get; init; } = PopperAlign.Center;

    /// <summary>Cross-axis offset applied after alignment. Default 0.</summary>
    public float AlignOffset { get; init; }

    /// <summary>Whether collisions are avoided by shifting and flipping. Default true.</summary>
    public bool AvoidCollisions { get; init; } = true;

    /// <summary>The boundary the element is clipped to during detect-overflow; the viewport when null.</summary>
    public Rect? CollisionBoundary { get; init; }

    /// <summary>Padding subtracted from the collision boundary. Default 0.</summary>
    public SideValues CollisionPadding { get; init; }

    /// <summary>Sticky behaviour on the cross axis. Default <see cref="PopperSticky.Partial"/>.</summary>
    public PopperSticky Sticky { get; init; } = PopperSticky.Partial;

    /// <summary>Whether to hide the floating element when the reference is detached. Default false.</summary>
    public bool HideWhenDetached { get; init; }

    /// <summary>
    /// Minimum distance between arrow and the corner/end of the floating surface
    /// when crossing axis start or end. Default 0.
    /// </summary>
    public float ArrowPadding { get; init; }

    /// <summary>The mounted arrow's size; null when no arrow is mounted.</summary>
    public Size? ArrowSize { get; init; }

    /// <summary>
    /// Device pixel ratio used to snap the emitted position to whole device pixels,
    /// or 0 when unknown. Display concern only — never fed back into the engine.
    /// </summary>
    public float DevicePixelRatio { get; init; }
}
