using System.Collections.Generic;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>
/// A rectangle given as four points, for geometry that is not axis-aligned.
/// </summary>
public readonly struct Quad : System.IEquatable<Quad>
{
    public Quad(Point p1, Point p2, Point p3, Point p4)
    {
        P1 = p1;
        P2 = p2;
        P3 = p3;
        P4 = p4;
    }

    public Point P1 { get; }
    public Point P2 { get; }
    public Point P3 { get; }
    public Point P4 { get; }

    /// <summary>
    /// Corners go top-left, top-right, bottom-right, bottom-left, the order every box region built
    /// from a Rect uses.
    /// </summary>
    public static Quad FromRect(Rect r) => new(r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft);

    /// <summary>
    /// Compares corners exactly and in order, so the same shape starting at another corner is not
    /// equal.
    /// </summary>
    public bool Equals(Quad o) => P1 == o.P1 && P2 == o.P2 && P3 == o.P3 && P4 == o.P4;
    public override bool Equals(object? obj) => obj is Quad q && Equals(q);
    public override int GetHashCode() => HashCodeCompat.Combine(P1.GetHashCode(), P2.GetHashCode(),
        P3.GetHashCode(), P4.GetHashCode());
}

/// <summary>Layout details of a node.</summary>
public sealed class LayoutInfo
{
    /// <summary>
    /// Display defaults to "block". The size limits stay null and the track lists stay null unless
    /// the host sets them.
    /// </summary>
    public string Display { get; set; } = "block";
    public float? MinWidth { get; set; }
    public float? MaxWidth { get; set; }
    public float? MinHeight { get; set; }
    public float? MaxHeight { get; set; }
    public bool IsLayoutBoundary { get; set; }
    public long LastLayoutFrame { get; set; }
    public long InvalidatedByNodeId { get; set; }
    public string? InvalidatedByProperty { get; set; }
    public IReadOnlyList<float>? FlexTracksX { get; set; }
    public IReadOnlyList<float>? FlexTracksY { get; set; }
    public IReadOnlyList<float>? GridColumns { get; set; }
    public IReadOnlyList<float>? GridRows { get; set; }
}

/// <summary>
/// A node's box geometry, optionally with scroll and inline data.
/// </summary>
public sealed class BoxModelInfo
{
    /// <summary>Geometry from axis-aligned rectangles.</summary>
    public BoxModelInfo(Rect margin, Rect border, Rect padding, Rect content)
        : this(Quad.FromRect(margin), Quad.FromRect(border), Quad.FromRect(padding), Quad.FromRect(content),
            border.Width, border.Height)
    {
    }

    /// <summary>
    /// Width and Height are passed separately. The Rect overload takes them from the border box, so
    /// a 100 by 40 border gives Width 100, Height 40.
    /// </summary>
    public BoxModelInfo(Quad margin, Quad border, Quad padding, Quad content, float width, float height)
    {
        Margin = margin;
        Border = border;
        Padding = padding;
        Content = content;
        Width = width;
        Height = height;
    }

    public Quad Margin { get; }
    public Quad Border { get; }
    public Quad Padding { get; }
    public Quad Content { get; }
    public float Width { get; }
    public float Height { get; }

    /// <summary>Scroll offset, for scroll containers.</summary>
    public Point? ScrollOffset { get; set; }

    /// <summary>The scrollable content's size, for scroll containers.</summary>
    public Size? ScrollSize { get; set; }

    /// <summary>Inline box fragments.</summary>
    public IReadOnlyList<InlineFragmentInfo>? InlineFragments { get; set; }
    public float InlineStart { get; set; }
    public float InlineEnd { get; set; }
}

/// <summary>One fragment of an inline box, with flags for its first and last fragment.</summary>
public readonly struct InlineFragmentInfo
{
    /// <summary>
    /// Each fragment has its own border rectangle. IsStart and IsEnd flag the first and last pieces
    /// of the box.
    /// </summary>
    public InlineFragmentInfo(Rect border, bool isStart, bool isEnd)
    {
        Border = border;
        IsStart = isStart;
        IsEnd = isEnd;
    }

    public Rect Border { get; }
    public bool IsStart { get; }
    public bool IsEnd { get; }
}
