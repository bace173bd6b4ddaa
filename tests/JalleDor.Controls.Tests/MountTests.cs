/*
 * Mounts each public control inside a Div in a headless harness, applies the Fluent theme, steps
 * three frames, and checks that a snapshot can be taken and that the tree holds more than two
 * elements. The s_controls table maps a name to a factory, and Names turns its keys into theory
 * rows, so adding a control takes one entry and xUnit runs it as its own case. Each factory
 * supplies only the content, items or settings a control needs to render something, such as a
 * group name, a mask or an open state.
 */
using JalleDor.Themes.Fluent;
using JalleDor.UI;

namespace JalleDor.Controls.Tests;

/// <summary>Every public control mounts and renders frames in a Fluent-themed headless app.</summary>
public class MountTests
{
    /// <summary>
    /// Factories rather than instances, so every theory case builds a fresh node tree and nothing
    /// carries over between cases. The indexer initializer form means a repeated key silently
    /// replaces the earlier entry instead of throwing.
    /// </summary>
    static readonly Dictionary<string, Func<Node>> s_controls = new()
    {
        ["Button"] = () => new Button { Children = ["b"] },
        ["ToggleButton"] = () => new ToggleButton { Children = ["t"] },
        ["RepeatButton"] = () => new RepeatButton { Children = ["r"] },
        ["HyperlinkButton"] = () => new HyperlinkButton { NavigateUri = "https://example.org", Children = ["h"] },
        ["DropDownButton"] = () => new DropDownButton { Children = ["d"] },
        ["SplitButton"] = () => new SplitButton { Children = ["s"] },
        ["ToggleSplitButton"] = () => new ToggleSplitButton { Children = ["s"] },
        ["CheckBox"] = () => new CheckBox { Children = ["c"] },
        ["RadioButton"] = () => new RadioButton { GroupName = "g", Children = ["r"] },
        ["ToggleSwitch"] = () => new ToggleSwitch(),
        ["TextBlock"] = () => new TextBlock { Text = "t" },
        ["SelectableTextBlock"] = () => new SelectableTextBlock { Text = "t" },
        ["Label"] = () => new Label { Children = ["l"] },
        ["TextBox"] = () => new TextBox { AcceptsReturn = true },
        ["MaskedTextBox"] = () => new MaskedTextBox { Mask = "00-00" },
        ["AutoCompleteBox"] = () => new AutoCompleteBox { ItemsSource = new[] { "a" } },
        ["NumericUpDown"] = () => new NumericUpDown(),
        ["Slider"] = () => new Slider(),
        ["ProgressBar"] = () => new ProgressBar(),
        ["ProgressRing"] = () => new ProgressRing(),
        ["ColorView"] = () => new ColorView(),
        ["ColorPicker"] = () => new ColorPicker(),
        ["Calendar"] = () => new Calendar(),
        ["CalendarDatePicker"] = () => new CalendarDatePicker(),
        ["DatePicker"] = () => new DatePicker(),
        ["TimePicker"] = () => new TimePicker(),
        ["ItemsControl"] = () => new ItemsControl { ItemsSource = new[] { "a", "b" } },
        ["ListBox"] = () => new ListBox { ItemsSource = new[] { "a", "b" } },
        ["ComboBox"] = () => new ComboBox { ItemsSource = new[] { "a", "b" } },
        ["ItemsRepeater"] = () => new ItemsRepeater { ItemsSource = new[] { "a", "b" } },
        ["TreeView"] = () => new TreeView { Items = [new TreeViewItem(1, "a", [new TreeViewItem(2, "b")])] },
        ["TabControl"] = () => new TabControl { Items = [new TabItem("a", new Span("x"))] },
        ["TabStrip"] = () => new TabStrip(),
        ["Carousel"] = () => new Carousel { Children = [new Span("1"), new Span("2")] },
        ["Menu"] = () => new Menu { Children = [new MenuItem { Header = "File", Children = [new MenuItem { Header = "Open" }] }] },
        ["MenuFlyout"] = () => new MenuFlyout { Children = [new MenuFlyoutItem { Children = ["i"] }] },
        ["ContextMenu"] = () => new ContextMenu { Children = [new Div()], Items = [new MenuItem { Header = "Copy" }] },
        ["SplitView"] = () => new SplitView { Pane = [new Span("p")], Children = [new Span("c")] },
        ["Expander"] = () => new Expander { Header = "h", Children = ["c"] },
        ["Popup"] = () =>
        {
            // The anchor div gets a Ref and a 10px height so the open Popup has a sized element to
            // attach to.
            var anchor = new Ref<Element>();
            // IsOpen is true so the popup's content is rendered from the first frame and is
            // covered by the test, not only its closed state.
            return new Div { Children = [new Div { Ref = anchor, Style = "height: 10px" }, new Popup { Anchor = anchor, IsOpen = true, Content = "p" }] };
        },
        ["Flyout"] = () => new Flyout { Trigger = "f", Children = ["c"] },
        ["ToolTip"] = () => new ToolTip { Content = "tip", Children = [new Div()] },
        ["DialogHost"] = () => new DialogHost { DefaultIsOpen = true, Children = ["d"] },
        ["InfoBar"] = () => new InfoBar { IsOpen = true, Title = "t", Message = "m" },
        ["TransitioningContentControl"] = () => new TransitioningContentControl { Content = "c" },
        ["Form"] = () => new Form { Children = [new TextBox { Name = "n" }] },
        ["StackPanel"] = () => new StackPanel { Children = ["a", "b"] },
        ["WrapPanel"] = () => new WrapPanel { Children = ["a", "b"] },
        ["Grid"] = () => new Grid { Children = ["a"] },
        ["UniformGrid"] = () => new UniformGrid { Children = ["a", "b"] },
        ["ScrollViewer"] = () => new ScrollViewer { Children = ["a"] },
        ["Canvas"] = () => new Canvas { Children = [new Div()] },
        ["DockPanel"] = () => new DockPanel { Children = ["a"] },
        ["RelativePanel"] = () => new RelativePanel { Children = [new Div()] },
        ["GridSplitter"] = () => new GridSplitter { Children = ["a", "b"] },
        ["Viewbox"] = () => new Viewbox { Children = ["v"] },
        ["Border"] = () => new Border { Children = ["b"] },
        ["Decorator"] = () => new Decorator { Children = ["d"] },
        ["ContentControl"] = () => new ContentControl { Content = "c" },
        ["HeaderedContentControl"] = () => new HeaderedContentControl { Header = "h", Content = "c" },
        ["Separator"] = () => new Separator(),
    };

    /// <summary>
    /// Each key becomes a one-element argument array, the row shape MemberData needs for the single
    /// string parameter.
    /// </summary>
    public static IEnumerable<object[]> Names => s_controls.Keys.Select(k => new object[] { k });

    [Theory]
    [MemberData(nameof(Names))]
    public void MountsAndRendersThemed(string name)
    {
        // The control is built from its factory for this case only and wrapped in a Div.
        using var h = new Harness(new Div { Children = [s_controls[name]()] });
        // The theme is applied after the tree is built and before any frame is stepped, so every
        // rendered frame is themed.
        h.Host.UseFluentTheme();
        h.Frames(3);
        // A non-null snapshot shows that rendering went through with the themed styles.
        Assert.NotNull(h.Host.CaptureSnapshot());
        // Requiring more than two elements catches a control that mounts but renders next to
        // nothing of its own.
        Assert.True(h.All().Count() > 2);
    }
}
