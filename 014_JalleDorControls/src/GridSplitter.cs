using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A two-pane split whose handle can be dragged or adjusted from the keyboard.
/// </summary>
public sealed class GridSplitter : Control
{
    /// <summary>Gets or sets the two split panes.</summary>
    public NodeList? Children { get; set; }

    /// <summary>Gets or sets the split direction.</summary>
    public Orientation Orientation { get; set; }

    /// <summary>Gets or sets a controlled split position. Zero is the first pane and one is the second pane.</summary>
    public double? SplitPosition { get; set; }

    /// <summary>Gets or sets the uncontrolled initial split position. Zero is the first pane and one is the second pane.</summary>
    public double DefaultSplitPosition { get; set; } = 0.5;

    /// <summary>Gets or sets the callback that receives requested split-position changes.</summary>
    public Action<double>? SplitPositionChanged { get; set; }

    /// <summary>Gets or sets the minimum CSS size for each pane.</summary>
    public double MinSize { get; set; } = 64;

    /// <summary>Gets or sets the CSS size of the splitter handle.</summary>
    public double SplitterSize { get; set; } = 6;

    /// <summary>Gets or sets whether the splitter is disabled.</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>Gets or sets the accessible handle name.</summary>
    public string? SplitterAriaLabel { get; set; }

    /// <summary>Builds the split control.</summary>
    /// <returns>The root node.</returns>
    /// <exception cref="InvalidOperationException">The control does not receive exactly two panes.</exception>
    protected override Node Build()
    {
        // Read once so the count check and both index reads see the same list.
        NodeList? children = Children;
        // Only a list of exactly two nodes builds. Null, empty or three panes all throw here,
        // during build.
        return children is { Count: 2 }
            ? new ResizableSplit
            {
                BaseClass = "aw-grid-splitter",
                Orientation = Orientation,
                Position = SplitPosition,
                DefaultPosition = DefaultSplitPosition,
                PositionChanged = SplitPositionChanged,
                MinSize = MinSize,
                SplitterSize = SplitterSize,
                IsEnabled = IsEnabled,
                SplitterAriaLabel = SplitterAriaLabel,
                First = children[0],
                Second = children[1],
                Id = Id, Class = Class, Style = Style, Ref = Ref, AriaLabel = AriaLabel, Attributes = Attributes
            }
            : throw new InvalidOperationException("GridSplitter requires exactly two panes.");
    }

    /// <summary>Compares render-relevant properties.</summary>
    /// <param name="other">The candidate control.</param>
    /// <returns>Whether the controls are equivalent.</returns>
    protected override bool PropsEqual(Component other) =>
        other is GridSplitter o
        && base.PropsEqual(other)
        && EqualityComparer<NodeList?>.Default.Equals(Children, o.Children)
        && EqualityComparer<Orientation>.Default.Equals(Orientation, o.Orientation)
        && EqualityComparer<double?>.Default.Equals(SplitPosition, o.SplitPosition)
        && EqualityComparer<double>.Default.Equals(DefaultSplitPosition, o.DefaultSplitPosition)
        && EqualityComparer<Action<double>?>.Default.Equals(SplitPositionChanged, o.SplitPositionChanged)
        && EqualityComparer<double>.Default.Equals(MinSize, o.MinSize)
        && EqualityComparer<double>.Default.Equals(SplitterSize, o.SplitterSize)
        && EqualityComparer<bool>.Default.Equals(IsEnabled, o.IsEnabled)
        && EqualityComparer<string?>.Default.Equals(SplitterAriaLabel, o.SplitterAriaLabel);

    /// <summary>Copies properties that are safe to replace after reconciliation.</summary>
    /// <param name="other">The updated control.</param>
    protected override void AdoptProps(Component other)
    {
        // The base properties are adopted first, so Id, Class and the other shared fields are
        // updated together with the split settings.
        base.AdoptProps(other);
        // The cast throws InvalidCastException if other is not a GridSplitter.
        GridSplitter source = (GridSplitter)other;
        Children = source.Children;
        Orientation = source.Orientation;
        // Copying null leaves the split uncontrolled; a number makes it controlled.
        SplitPosition = source.SplitPosition;
        DefaultSplitPosition = source.DefaultSplitPosition;
        // Copied so the next drag or key step reports to the newest callback, not the one from the
        // first render.
        SplitPositionChanged = source.SplitPositionChanged;
        MinSize = source.MinSize;
        SplitterSize = source.SplitterSize;
        IsEnabled = source.IsEnabled;
        SplitterAriaLabel = source.SplitterAriaLabel;
    }
}
