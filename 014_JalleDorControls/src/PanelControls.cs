/*
 * Layout controls that each render a single div whose inline style is put together from string
 * pieces, with a class name added by Apply. StackPanel, WrapPanel, Grid and UniformGrid lay out
 * with flexbox or CSS grid and take their gaps from PanelStyles.Gap. ScrollViewer sets overflow
 * per axis around the content from BuildContent. In each control, PropsEqual and AdoptProps call
 * the base class first and then cover the same properties.
 */
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

internal static class PanelStyles
{
    /// <summary>
    /// Non-finite or non-positive spacing becomes 0, and at most three decimals are kept with
    /// invariant formatting: 2.5 gives gap:2.5px, 1.23456 gives gap:1.235px and -4 gives gap:0px.
    /// </summary>
    internal static string Gap(double value) =>
        "gap:" + (double.IsFinite(value) && value > 0 ? value : 0).ToString("0.###", CultureInfo.InvariantCulture) + "px";
}

public sealed class StackPanel : Control
{
    /// <summary>
    /// Vertical unless set; Build only tests for Horizontal, so any other value gives a column.
    /// </summary>
    public Orientation Orientation { get; set; } = Orientation.Vertical;
    public double Spacing { get; set; }
    public NodeList? Children { get; set; }

    /// <summary>
    /// A null Children renders an empty div rather than failing.
    /// </summary>
    protected override Node Build() => Apply(new Div
    {
        Children = Children ?? [],
        Style = (Orientation == Orientation.Horizontal ? "display:flex;flex-direction:row;" : "display:flex;flex-direction:column;")
            + PanelStyles.Gap(Spacing),
    }, "aw-stack-panel");

    protected override bool PropsEqual(Component? other) =>
        other is StackPanel s &&
        base.PropsEqual(other) &&
        EqualityComparer<Orientation>.Default.Equals(Orientation, s.Orientation) &&
        EqualityComparer<double>.Default.Equals(Spacing, s.Spacing) &&
        EqualityComparer<NodeList?>.Default.Equals(Children, s.Children);

    /// <summary>
    /// Copies exactly the properties PropsEqual compares, after the base class's own.
    /// </summary>
    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var s = (StackPanel)other;
        Orientation = s.Orientation;
        Spacing = s.Spacing;
        Children = s.Children;
    }
}

public sealed class WrapPanel : Control
{
    /// <summary>
    /// Has no initializer, so it starts at the enum's default value; any value other than
    /// Horizontal wraps in columns.
    /// </summary>
    public Orientation Orientation { get; set; }
    public double Spacing { get; set; }
    public NodeList? Children { get; set; }

    protected override Node Build() => Apply(new Div
    {
        Children = Children ?? [],
        Style = (Orientation == Orientation.Horizontal ? "display:flex;flex-direction:row;flex-wrap:wrap;" : "display:flex;flex-direction:column;flex-wrap:wrap;")
            + PanelStyles.Gap(Spacing),
    }, "aw-wrap-panel");

    protected override bool PropsEqual(Component? other) =>
        other is WrapPanel w &&
        base.PropsEqual(other) &&
        EqualityComparer<Orientation>.Default.Equals(Orientation, w.Orientation) &&
        EqualityComparer<double>.Default.Equals(Spacing, w.Spacing) &&
        EqualityComparer<NodeList?>.Default.Equals(Children, w.Children);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var w = (WrapPanel)other;
        Orientation = w.Orientation;
        Spacing = w.Spacing;
        Children = w.Children;
    }
}

public sealed class ScrollViewer : ContentControl
{
    public bool HorizontalScroll { get; set; }
    /// <summary>
    /// By default content scrolls vertically while horizontal overflow is clipped.
    /// </summary>
    public bool VerticalScroll { get; set; } = true;
    public ScrollController? ScrollController { get; set; }

    /// <summary>
    /// Each flag maps to auto or hidden on its own axis, and hidden clips overflow instead of
    /// adding a scrollbar.
    /// </summary>
    protected override Node BuildTemplate() => Apply(new Div
    {
        Children = BuildContent(),
        ScrollController = ScrollController,
        Style = (HorizontalScroll ? "overflow-x:auto;" : "overflow-x:hidden;")
            + (VerticalScroll ? "overflow-y:auto;" : "overflow-y:hidden;"),
    }, "aw-scroll-viewer");

    protected override bool PropsEqual(Component? other) =>
        other is ScrollViewer s &&
        base.PropsEqual(other) &&
        EqualityComparer<bool>.Default.Equals(HorizontalScroll, s.HorizontalScroll) &&
        EqualityComparer<bool>.Default.Equals(VerticalScroll, s.VerticalScroll) &&
        EqualityComparer<ScrollController?>.Default.Equals(ScrollController, s.ScrollController);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var s = (ScrollViewer)other;
        HorizontalScroll = s.HorizontalScroll;
        VerticalScroll = s.VerticalScroll;
        ScrollController = s.ScrollController;
    }
}

public sealed class Grid : Control
{
    public string? ColumnDefinitions { get; set; }
    public string? RowDefinitions { get; set; }
    public double ColumnSpacing { get; set; }
    public double RowSpacing { get; set; }
    public NodeList? Children { get; set; }

    /// <summary>
    /// Gap returns "gap:…", so prefixing it with column- and row- yields column-gap and row-gap.
    /// With ColumnSpacing 8, RowSpacing 0 and ColumnDefinitions "1fr 2fr", the style is
    /// display:grid;column-gap:8px;row-gap:0px;grid-template-columns:1fr 2fr.
    /// </summary>
    protected override Node Build() => Apply(new Div
    {
        Children = Children ?? [],
        Style = "display:grid;column-" + PanelStyles.Gap(ColumnSpacing)
            + ";row-" + PanelStyles.Gap(RowSpacing)
            + Tracks("columns", ColumnDefinitions)
            + Tracks("rows", RowDefinitions),
    }, "aw-grid");

    /// <summary>
    /// Definitions are copied into the CSS verbatim, so they must already be CSS track lists; null
    /// or whitespace leaves the declaration out.
    /// </summary>
    private static string Tracks(string axis, string? definitions) =>
        string.IsNullOrWhiteSpace(definitions) ? "" : ";grid-template-" + axis + ":" + definitions;

    protected override bool PropsEqual(Component? other) =>
        other is Grid g &&
        base.PropsEqual(other) &&
        EqualityComparer<string?>.Default.Equals(ColumnDefinitions, g.ColumnDefinitions) &&
        EqualityComparer<string?>.Default.Equals(RowDefinitions, g.RowDefinitions) &&
        EqualityComparer<double>.Default.Equals(ColumnSpacing, g.ColumnSpacing) &&
        EqualityComparer<double>.Default.Equals(RowSpacing, g.RowSpacing) &&
        EqualityComparer<NodeList?>.Default.Equals(Children, g.Children);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var g = (Grid)other;
        ColumnDefinitions = g.ColumnDefinitions;
        RowDefinitions = g.RowDefinitions;
        ColumnSpacing = g.ColumnSpacing;
        RowSpacing = g.RowSpacing;
        Children = g.Children;
    }
}

public sealed class UniformGrid : Control
{
    public int Columns { get; set; } = 1;
    public double Spacing { get; set; }
    public NodeList? Children { get; set; }

    /// <summary>
    /// Columns below 1 are raised to 1. minmax(0,1fr) lets columns shrink below their content so
    /// they stay equal in width, and grid-auto-rows:1fr gives every row the same height.
    /// </summary>
    protected override Node Build() => Apply(new Div
    {
        Children = Children ?? [],
        Style = "display:grid;grid-auto-rows:1fr;grid-template-columns:repeat(" +
            Math.Max(1, Columns).ToString(CultureInfo.InvariantCulture) +
            ",minmax(0,1fr));" + PanelStyles.Gap(Spacing),
    }, "aw-uniform-grid");

    protected override bool PropsEqual(Component? other) =>
        other is UniformGrid u &&
        base.PropsEqual(other) &&
        EqualityComparer<int>.Default.Equals(Columns, u.Columns) &&
        EqualityComparer<double>.Default.Equals(Spacing, u.Spacing) &&
        EqualityComparer<NodeList?>.Default.Equals(Children, u.Children);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var u = (UniformGrid)other;
        Columns = u.Columns;
        Spacing = u.Spacing;
        Children = u.Children;
    }
}
