/*
 * Exposes the shared tab header builder as a standalone tablist control that has no panels. Build
 * settles the selection from the controlled and default props, then hands the items to
 * TabHeaderList.Build, passing _selection.Set as the select action so that clicks and arrow keys
 * change the stored selection.
 */
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>One tab in a <see cref="TabStrip"/>.</summary>
public sealed record TabStripItem(string Header, bool IsEnabled = true, object? Key = null)
{
    public string? Id { get; init; }
    /// <summary>
    /// Becomes the tab's aria-controls value.
    /// </summary>
    public string? ControlsId { get; init; }
}

/// <summary>A WAI-ARIA tablist of headers.</summary>
public sealed class TabStrip : Control
{
    /// <summary>
    /// AdoptProps does not copy this field, so the uncontrolled selection stays with the existing
    /// instance when new props arrive.
    /// </summary>
    readonly ControllableState<int> _selection = new();
    public IReadOnlyList<TabStripItem>? Items { get; set; }
    /// <summary>Bindable selection; <see langword="null"/> keeps it uncontrolled, clamped to enabled headers.</summary>
    public int? SelectedIndex { get; set; }
    public int DefaultSelectedIndex { get; set; }
    public Action<int>? SelectedIndexChanged { get; set; }
    public Orientation Orientation { get; set; }

    protected override Node Build()
    {
        IReadOnlyList<TabStripItem> items = Items ?? [];
        // The requested index may be out of range or point at a disabled tab; the builder falls
        // back to the first enabled tab, but the discarded out value means that fallback is not
        // written back into the selection state.
        int requested = _selection.Sync(SelectedIndex, DefaultSelectedIndex, SelectedIndexChanged);
        Div list = TabHeaderList.Build(items.Count, requested, Orientation, AriaLabel,
            i => items[i].IsEnabled, i => new(items[i].Header, items[i].Key, items[i].Id, items[i].ControlsId),
            _selection.Set, out int _);
        // Uses the same "vertical" or "horizontal" string as aria-orientation.
        list.Attributes["data-orientation"] = TabHeaderList.Axis(Orientation);
        return Apply(list, "aw-tab-strip");
    }

    /// <summary>
    /// List-typed props are compared with Equals, so a new list object that holds the same items
    /// counts as a change unless the list type defines value equality.
    /// </summary>
    protected override bool PropsEqual(Component other) =>
        other is TabStrip s && base.PropsEqual(other) && Equals(Items, s.Items) && Equals(SelectedIndex, s.SelectedIndex) &&
        Equals(DefaultSelectedIndex, s.DefaultSelectedIndex) && Equals(SelectedIndexChanged, s.SelectedIndexChanged) &&
        Equals(Orientation, s.Orientation);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        TabStrip s = (TabStrip)other;
        Items = s.Items; SelectedIndex = s.SelectedIndex; DefaultSelectedIndex = s.DefaultSelectedIndex;
        SelectedIndexChanged = s.SelectedIndexChanged; Orientation = s.Orientation;
    }
}
