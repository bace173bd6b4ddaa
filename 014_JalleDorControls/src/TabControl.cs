/*
 * Renders a tab list and one panel div per item, with the selected index either controlled through
 * SelectedIndex or kept internally. TabHeaderList builds the header strip from the synced index
 * and returns the index the panels must follow. Each tab and panel share index-based ids, so
 * aria-labelledby and the header's panel id line up. Only the selected panel holds its content;
 * the others remain as empty, hidden divs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using static System.FormattableString;

namespace JalleDor.Controls;

/// <summary>A tab strip with one retained, non-scrolling panel per item.</summary>
public sealed class TabControl : Control
{
  /// <summary>
  /// This per-instance prefix keeps tab and panel ids distinct when several tab controls share a
  /// tree.
  /// </summary>
  private readonly string _id = PrimitiveIds.Next("tab-control");
  private readonly ControllableState<int> _selection = new();
  public IReadOnlyList<TabItem>? Items { get; set; }
  public int? SelectedIndex { get; set; }
  public int DefaultSelectedIndex { get; set; }
  public Action<int>? SelectedIndexChanged { get; set; }
  public Orientation Orientation { get; set; }
  public string? TabListLabel { get; set; }

  /// <summary>Builds one tab list with proximity panels and focused-only mounting.</summary>
  protected override Node Build()
  {
    // A null Items list renders an empty strip and no panels.
    var items = Items ?? Array.Empty<TabItem>();
    var selected = _selection.Sync(SelectedIndex, DefaultSelectedIndex, SelectedIndexChanged);
    // The out argument overwrites selected with the strip's resolved index, so the panels below
    // use that index rather than the raw synced one.
    var strip = TabHeaderList.Build(
      items.Count, selected, Orientation, TabListLabel ?? AriaLabel,
      i => items[i].IsEnabled,
      i => new TabHeaderList.Header(items[i].Header, items[i].Key, PartId("tab", i), PartId("panel", i)),
      _selection.Set, out selected);
    var root = new Div { Children = [strip] }.Set("data-orientation", TabHeaderList.Axis(Orientation));
    for (var i = 0; i < items.Count; i++)
    {
      var item = items[i];
      var active = i == selected;
      // The key prefers the item's Key so a panel keeps its identity when items are reordered, and
      // falls back to the index. Inactive panels are hidden and empty, so their content is not
      // mounted; the active panel gets TabIndex 0 so it becomes a tab stop.
      var panel = new Div
      {
        Key = item.Key ?? Node.BoxKey(i), Role = Role.TabPanel, Id = PartId("panel", i),
        TabIndex = active ? 0 : null,
        Style = active ? null : "display:none",
        Children = active ? [item.Content] : [],
      }.Set("part", "tab-panel").Set("aria-labelledby", PartId("tab", i));
      root.Children.Add(panel);
    }
    return Apply(root, "aw-tab-control");
  }

  /// <summary>
  /// For example, part "panel" with index 2 yields the prefix plus "-panel-2"; invariant formatting
  /// keeps the digits independent of culture.
  /// </summary>
  private string PartId(string part, int index)
    => _id + "-" + part + "-" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>Includes tabs and selection state in render equality.</summary>
  protected override bool PropsEqual(Component other) => other is TabControl o && base.PropsEqual(other) &&
    EqualityComparer<IReadOnlyList<TabItem>?>.Default.Equals(Items, o.Items) &&
    EqualityComparer<int?>.Default.Equals(SelectedIndex, o.SelectedIndex) &&
    EqualityComparer<int>.Default.Equals(DefaultSelectedIndex, o.DefaultSelectedIndex) &&
    EqualityComparer<Action<int>?>.Default.Equals(SelectedIndexChanged, o.SelectedIndexChanged) &&
    EqualityComparer<Orientation>.Default.Equals(Orientation, o.Orientation) &&
    EqualityComparer<string?>.Default.Equals(TabListLabel, o.TabListLabel);

  /// <summary>Copies refreshed tab properties while preserving hook state.</summary>
  protected override void AdoptProps(Component other)
  {
    // Hook state in _selection and the _id prefix stay with this instance, while every public
    // property is copied so later builds see the new values.
    base.AdoptProps(other);
    var o = (TabControl)other;
    Items = o.Items; SelectedIndex = o.SelectedIndex; DefaultSelectedIndex = o.DefaultSelectedIndex;
    SelectedIndexChanged = o.SelectedIndexChanged; Orientation = o.Orientation; TabListLabel = o.TabListLabel;
  }
}
