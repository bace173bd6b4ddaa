/*
 * Holds one layer's transform, opacity, scroll offset and generation as an immutable value. Each
 * With method builds a copy that changes one field. Equality and hashing cover all four fields.
 */
using System;
using System.Numerics;

namespace JalleDor.Scene;

/// <summary>
/// Layer-level compositor properties. Value-typed so the composite thread
/// and the UI thread can pass these around without allocation (§4.4.2).
/// </summary>
/// <remarks>
/// <see cref="Generation"/> lets a reader tell newer props from stale ones.
/// </remarks>
public readonly struct CompositorProps : IEquatable<CompositorProps>
{
    /// <summary>
    /// Values are stored as given. Opacity is not clamped and generation is not checked, so any
    /// range rules are left to callers.
    /// </summary>
    public CompositorProps(
        Matrix3x2 transform,
        float opacity,
        Point scrollOffset,
        uint generation)
    {
        Transform = transform;
        Opacity = opacity;
        ScrollOffset = scrollOffset;
        Generation = generation;
    }

    public Matrix3x2 Transform { get; }
    public float Opacity { get; }
    public Point ScrollOffset { get; }
    public uint Generation { get; }

    /// <summary>Identity props: no transform, full opacity, no scroll.</summary>
    public static CompositorProps Identity => new CompositorProps(
        Matrix3x2.Identity,
        1f,
        Point.Zero,
        generation: 0);

    /// <summary>
    /// Each With method copies the other three fields unchanged, including Generation. Changing a
    /// property therefore does not by itself mark the result as newer; a caller that wants readers
    /// to see new props bumps it with WithGeneration.
    /// </summary>
    public CompositorProps WithTransform(Matrix3x2 transform)
        => new CompositorProps(transform, Opacity, ScrollOffset, Generation);

    public CompositorProps WithOpacity(float opacity)
        => new CompositorProps(Transform, opacity, ScrollOffset, Generation);

    public CompositorProps WithScrollOffset(Point scrollOffset)
        => new CompositorProps(Transform, Opacity, scrollOffset, Generation);

    public CompositorProps WithGeneration(uint generation)
        => new CompositorProps(Transform, Opacity, ScrollOffset, generation);

    public static bool operator ==(CompositorProps a, CompositorProps b) => a.Equals(b);
    public static bool operator !=(CompositorProps a, CompositorProps b) => !a.Equals(b);

    /// <summary>
    /// Equality covers all four fields, so two props that are identical except for Generation
    /// compare unequal. GetHashCode combines the same four fields to stay consistent with this.
    /// </summary>
    public bool Equals(CompositorProps other)
        => Transform == other.Transform
           && Opacity == other.Opacity
           && ScrollOffset == other.ScrollOffset
           && Generation == other.Generation;

    public override bool Equals(object? obj)
        => obj is CompositorProps other && Equals(other);

    public override int GetHashCode()
        => HashCodeCompat.Combine(
               Transform.GetHashCode(),
               Opacity.GetHashCode(),
               ScrollOffset.GetHashCode(),
               Generation.GetHashCode());

    /// <summary>
    /// Transform is left out of the text, so two values that print the same may still differ.
    /// </summary>
    public override string ToString()
        => System.FormattableString.Invariant($"opacity={Opacity}, scroll=({ScrollOffset.X}, {ScrollOffset.Y}), gen={Generation}");
}
