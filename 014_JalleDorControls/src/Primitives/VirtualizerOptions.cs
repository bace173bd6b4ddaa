namespace JalleDor.Controls.Primitives;

/// <summary>
/// Behavior options for the virtualization technique: item sizing, padding,
/// gaps, lanes, overscan, direction and sticky rows.
/// </summary>
public sealed class VirtualizerOptions {
    /// <summary>Shared zero-configuration instance: dynamic sizes, overscan 1.</summary>
    public static readonly VirtualizerOptions Default = new();

    /// <summary>
    /// When set, the contract is fixed-size: every item is exactly this major
    /// size.
    /// </summary>
    public double? ItemSize { get; init; }

    /// <summary>
    /// Per-index major-size estimate for unmeasured items; null uses
    /// <see cref="EstimatedItemSize"/>.
    /// </summary>
    public Func<int, double>? EstimateSize { get; init; }

    /// <summary>Inset before the first item.</summary>
    public double PaddingStart { get; init; }

    /// <summary>Inset after the last item.</summary>
    public double PaddingEnd { get; init; }

    /// <summary>Inset at the leading edge of the scroll position.</summary>
    public double ScrollPaddingStart { get; init; }

    /// <summary>Inset at the trailing visible edge.</summary>
    public double ScrollPaddingEnd { get; init; }

    /// <summary>Spacing between adjacent items.</summary>
    public double Gap { get; init; }

    /// <summary>Offset added to computed offsets.</summary>
    public double ScrollMargin { get; init; }

    /// <summary>Number of parallel lanes; 1 is the ordinary list form.</summary>
    public int Lanes { get; init; } = 1;

    /// <summary>Number of extra items kept beyond each edge of the visible window.</summary>
    public int Overscan { get; init; } = 1;

    /// <summary>Unmeasured-item estimate; replaced after first measurement.</summary>
    public double EstimatedItemSize { get; init; } = 50;

    /// <summary>Major-axis layout direction.</summary>
    public bool Horizontal { get; init; }

    /// <summary>
    /// Indices of rows treated as sticky.
    /// </summary>
    public IReadOnlyList<int>? StickyIndices { get; init; }

    /// <summary>
    /// Whether size changes above the visible range adjust the scroll offset so
    /// the visible content stays stable.
    /// </summary>
    public bool AdjustScrollOnMeasure { get; init; } = true;

    /// <summary>
    /// Defensive cap on how many items one virtual range may include, keeping
    /// rendering bounded for extents no real scroll port could reach.
    /// </summary>
    public int MaxRenderedItems { get; init; } = 10000;
}

/// <summary>
/// A virtual item: its index, lane, start, size, and sticky state.
/// </summary>
public readonly struct VirtualItem {
    /// <summary>
    /// Only this assembly creates items. StickyStart carries meaning only while IsActiveSticky is
    /// true.
    /// </summary>
    internal VirtualItem(int index, int lane, double start, double size, bool isSticky, bool isActiveSticky, double stickyStart) {
        Index = index;
        Lane = lane;
        Start = start;
        Size = size;
        IsSticky = isSticky;
        IsActiveSticky = isActiveSticky;
        StickyStart = stickyStart;
    }

    /// <summary>Item index in flat order.</summary>
    public int Index { get; }

    /// <summary>Lane index; 0 for the list form.</summary>
    public int Lane { get; }

    /// <summary>Resolved major-axis start within the scroll range.</summary>
    public double Start { get; }

    /// <summary>Major-axis extent.</summary>
    public double Size { get; }

    /// <summary>Start plus size.</summary>
    public double End => Start + Size;

    /// <summary>Whether the wrapper treats this index as a sticky row.</summary>
    public bool IsSticky { get; }

    /// <summary>Whether this is the currently active sticky row.</summary>
    public bool IsActiveSticky { get; }

    /// <summary>Pegged viewport start while this is the active sticky row.</summary>
    public double StickyStart { get; }

    /// <summary>
    /// Invariant formatting keeps the decimal separator fixed across cultures. The interval is
    /// half-open, so an item ends where the next begins. Index 3 with Start 100 and Size 40 prints
    /// "#3 [100, 140)".
    /// </summary>
    public override string ToString() => System.FormattableString.Invariant($"#{Index} [{Start}, {End})");
}

/// <summary>
/// The visible and overscan index bounds for the current viewport and offset.
/// </summary>
public readonly struct VirtualRange {
    /// <summary>
    /// The arguments go in the order start, end, overscanStart, overscanEnd, and all four bounds
    /// are inclusive indices.
    /// </summary>
    internal VirtualRange(int start, int end, int overscanStart, int overscanEnd) {
        StartIndex = start;
        EndIndex = end;
        OverscanStartIndex = overscanStart;
        OverscanEndIndex = overscanEnd;
    }

    /// <summary>First visible index, -1 when empty.</summary>
    public int StartIndex { get; }

    /// <summary>Last visible index, -1 when empty.</summary>
    public int EndIndex { get; }

    /// <summary>First reveal index after overscan, -1 when empty.</summary>
    public int OverscanStartIndex { get; }

    /// <summary>Last reveal index after overscan, -1 when empty.</summary>
    public int OverscanEndIndex { get; }

    /// <summary>
    /// Only StartIndex is checked, so an empty range is expected to carry -1 in every bound.
    /// </summary>
    public bool IsEmpty => StartIndex < 0;

    /// <summary>
    /// Unlike VirtualItem, both brackets are closed because the bounds are inclusive. Items 5 to 9
    /// with overscan bounds 4 and 10 print "[5, 9] overscan [4, 10]".
    /// </summary>
    public override string ToString() => IsEmpty
        ? "(empty)"
        : System.FormattableString.Invariant($"[{StartIndex}, {EndIndex}] overscan [{OverscanStartIndex}, {OverscanEndIndex}]");
}
