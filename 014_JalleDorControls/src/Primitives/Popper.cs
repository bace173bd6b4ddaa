/*
 * Holds the inputs and results of one floating-element positioning pass: a bag of per-middleware
 * results, immutable data objects for each result, per-side inset values, the reference and
 * floating rect pair, the viewport and clipping environment, and overflow-detection options. The
 * data objects have only get-only properties filled by internal constructors, and
 * PopperMiddlewareData has internal setters. Outside code can therefore read these results but
 * cannot build or replace them. SetCustom is the one public way to attach extra named results.
 * ElementRects keeps only the floating element's size, so every later step sees the floating rect
 * at the origin.
 */
using System;
using System.Collections.Generic;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

public sealed class PopperMiddlewareData
{
    /// <summary>
    /// Created on the first SetCustom call. Keys are ordinal and case-sensitive, so "arrow" and
    /// "Arrow" are separate entries.
    /// </summary>
    private Dictionary<string, object>? _custom;

    public OffsetData? Offset { get; internal set; }
    public ShiftData? Shift { get; internal set; }
    public FlipData? Flip { get; internal set; }
    public SizeData? Size { get; internal set; }
    public ArrowData? Arrow { get; internal set; }
    public HideData? Hide { get; internal set; }
    public AutoPlacementData? AutoPlacement { get; internal set; }
    public TransformOriginData? TransformOrigin { get; internal set; }

    public bool TryGetCustom(string name, out object? value)
    {
        // Assigned before the short-circuit because an out parameter must be set on every path. If
        // nothing was ever stored, the result is false with value null and no dictionary is
        // allocated.
        value = null;
        return _custom is not null && _custom.TryGetValue(name, out value);
    }

    public void SetCustom(string name, object value)
    {
        // Null names are rejected. Setting a name that is already present overwrites the earlier
        // value through the indexer.
        if (name is null) throw new ArgumentNullException(nameof(name));
        (_custom ??= new Dictionary<string, object>(StringComparer.Ordinal))[name] = value;
    }
}

public sealed class OffsetData
{
    internal OffsetData(float x, float y, Placement placement) { X = x; Y = y; Placement = placement; }
    public float X { get; }
    public float Y { get; }
    public Placement Placement { get; }
}

public sealed class ShiftData
{
    internal ShiftData(float x, float y, bool enabledX, bool enabledY)
    { X = x; Y = y; EnabledX = enabledX; EnabledY = enabledY; }
    public float X { get; }
    public float Y { get; }
    public bool EnabledX { get; }
    public bool EnabledY { get; }
}

public readonly struct PlacementOverflow
{
    /// <summary>
    /// Null for a default(PlacementOverflow); Overflows turns that case into an empty list.
    /// </summary>
    private readonly float[] _overflows;

    internal PlacementOverflow(Placement placement, float[] overflows)
    {
        Placement = placement;
        _overflows = overflows;
    }

    public Placement Placement { get; }
    public IReadOnlyList<float> Overflows => _overflows ?? Array.Empty<float>();
}

public sealed class FlipData
{
    internal FlipData(int index, IReadOnlyList<PlacementOverflow> overflows) { Index = index; Overflows = overflows; }
    public int Index { get; }
    public IReadOnlyList<PlacementOverflow> Overflows { get; }
}

public sealed class AutoPlacementData
{
    internal AutoPlacementData(int index, IReadOnlyList<PlacementOverflow> overflows) { Index = index; Overflows = overflows; }
    public int Index { get; }
    public IReadOnlyList<PlacementOverflow> Overflows { get; }
}

public sealed class SizeData
{
    internal SizeData(float availableWidth, float availableHeight) { AvailableWidth = availableWidth; AvailableHeight = availableHeight; }
    public float AvailableWidth { get; }
    public float AvailableHeight { get; }
}

public sealed class ArrowData
{
    internal ArrowData(float? x, float? y, float centerOffset, float? alignmentOffset)
    { X = x; Y = y; CenterOffset = centerOffset; AlignmentOffset = alignmentOffset; }
    public float? X { get; }
    public float? Y { get; }
    public float CenterOffset { get; }
    public float? AlignmentOffset { get; }
}

public sealed class HideData
{
    internal HideData(bool? referenceHidden, SideValues? referenceHiddenOffsets, bool? escaped, SideValues? escapedOffsets)
    {
        ReferenceHidden = referenceHidden;
        ReferenceHiddenOffsets = referenceHiddenOffsets;
        Escaped = escaped;
        EscapedOffsets = escapedOffsets;
    }

    public bool? ReferenceHidden { get; }
    public SideValues? ReferenceHiddenOffsets { get; }
    public bool? Escaped { get; }
    public SideValues? EscapedOffsets { get; }
}

public sealed class TransformOriginData
{
    internal TransformOriginData(string x, string y) { X = x; Y = y; }
    public string X { get; }
    public string Y { get; }
    /// <summary>
    /// Joins the two parts with one space, e.g. X "left" and Y "top" give "left top".
    /// </summary>
    public override string ToString() => $"{X} {Y}";
}

public readonly struct SideValues : IEquatable<SideValues>
{
    public SideValues(float all) : this(all, all, all, all) { }

    public SideValues(float top, float right, float bottom, float left)
    {
        Top = top;
        Right = right;
        Bottom = bottom;
        Left = left;
    }

    public float Top { get; }
    public float Right { get; }
    public float Bottom { get; }
    public float Left { get; }

    /// <summary>
    /// Any Side value other than Top, Right and Bottom falls through to Left, including values
    /// outside the enum.
    /// </summary>
    public float this[Side side] => side switch
    {
        Side.Top => Top,
        Side.Right => Right,
        Side.Bottom => Bottom,
        _ => Left,
    };

    /// <summary>
    /// A single float stands for all four sides, e.g. Padding = 8f yields {top: 8, right: 8,
    /// bottom: 8, left: 8}.
    /// </summary>
    public static implicit operator SideValues(float all) => new SideValues(all);

    /// <summary>
    /// Exact float comparison with no tolerance, side by side.
    /// </summary>
    public bool Equals(SideValues o) =>
        Top == o.Top && Right == o.Right && Bottom == o.Bottom && Left == o.Left;
    public override bool Equals(object? obj) => obj is SideValues o && Equals(o);
    public override int GetHashCode() =>
        HashCodeCompat.Combine(Top.GetHashCode(), Right.GetHashCode(), Bottom.GetHashCode(), Left.GetHashCode());
    public static bool operator ==(SideValues a, SideValues b) => a.Equals(b);
    public static bool operator !=(SideValues a, SideValues b) => !a.Equals(b);

    /// <summary>
    /// The invariant culture keeps "." as the decimal separator. The doubled braces print literal
    /// braces.
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"{{top: {Top}, right: {Right}, bottom: {Bottom}, left: {Left}}}");
}

public readonly struct ElementRects : IEquatable<ElementRects>
{
    /// <summary>
    /// Any position of the floating element is dropped. Only its size is kept, with the rect placed
    /// at (0, 0).
    /// </summary>
    public ElementRects(Rect reference, Size floating)
    {
        Reference = reference;
        Floating = new Rect(0, 0, floating.Width, floating.Height);
    }

    public Rect Reference { get; }
    public Rect Floating { get; }
    public bool Equals(ElementRects o) => Reference == o.Reference && Floating == o.Floating;
    public override bool Equals(object? obj) => obj is ElementRects e && Equals(e);
    public override int GetHashCode() => HashCodeCompat.Combine(Reference.GetHashCode(), Floating.GetHashCode());
}

public sealed class PopperEnvironment
{
    public PopperEnvironment(Rect viewport) { Viewport = viewport; }

    public Rect Viewport { get; }
    public Rect? FloatingClippingRect { get; init; }
    public Rect? ReferenceClippingRect { get; init; }
    public bool Rtl { get; init; }
}

public class DetectOverflowOptions
{
    /// <summary>
    /// Shared instance with every property at its default. Because the properties are init-only, it
    /// cannot be altered after it is created.
    /// </summary>
    internal static readonly DetectOverflowOptions Default = new();

    public SideValues Padding { get; init; }
    public Rect? Boundary { get; init; }
    public Rect? RootBoundary { get; init; }
    public PopperElementContext ElementContext { get; init; }
    public bool AltBoundary { get; init; }
}
