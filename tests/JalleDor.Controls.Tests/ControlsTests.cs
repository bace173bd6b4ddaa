/*
 * Each test mounts one control in a Harness, drives it through simulated pointer clicks, keys and
 * typed text, then checks the resulting elements by class, part attribute, ARIA state, layout
 * bounds or snapshot pixels. The harness is disposed at the end of each test through using.
 * Several tests call Frames before asserting, so the effect of a change is only checked after at
 * least one frame has run.
 */
using System.Windows.Input;
using JalleDor.Controls.Primitives;
using JalleDor.Platform;
using JalleDor.Themes.Fluent;
using JalleDor.UI;
using Button = JalleDor.Controls.Button;

namespace JalleDor.Controls.Tests;

/// <summary>One test per job group of the controls: each mounts the control in a headless app and drives it with input.</summary>
public class ControlsTests
{
    /// <summary>
    /// Command stub: Allowed is what CanExecute reports and Runs counts calls to Execute. Block
    /// turns Allowed off and raises CanExecuteChanged, so the button has a reason to query
    /// CanExecute again.
    /// </summary>
    sealed class Command : ICommand
    {
        public bool Allowed = true;
        public int Runs;
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => Allowed;
        public void Execute(object? parameter) => Runs++;
        public void Block() { Allowed = false; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
    }

    /// <summary>
    /// The first click runs the command once. After Block and one frame, the button must be
    /// disabled, and a second click must leave Runs at 1.
    /// </summary>
    [Fact]
    public void ButtonRunsItsCommandUntilCanExecuteTurnsFalse()
    {
        var command = new Command();
        using var h = new Harness(new Button { Command = command, Children = ["Go"] });
        var button = h.ByClass("aw-button");
        h.Pointer(button);
        Assert.Equal(1, command.Runs);
        command.Block();
        h.Frames();
        Assert.True(h.ByClass("aw-button").IsDisabled);
        h.Pointer(h.ByClass("aw-button"));
        Assert.Equal(1, command.Runs);
    }

    /// <summary>
    /// Starting unchecked, three clicks must read back aria-checked as true, then mixed, then
    /// false. So the cycle order is unchecked, checked, mixed, and back to unchecked.
    /// </summary>
    [Fact]
    public void ThreeStateCheckBoxCyclesFalseTrueMixed()
    {
        using var h = new Harness(new CheckBox { IsThreeState = true, Children = ["Agree"] });
        var seen = new List<string?>();
        for (var i = 0; i < 3; i++)
        {
            h.Pointer(h.ByClass("aw-checkbox"));
            seen.Add(h.ByClass("aw-checkbox").GetAttribute("aria-checked"));
        }
        Assert.Equal(new[] { "true", "mixed", "false" }, seen);
    }

    /// <summary>
    /// Each 0 in the mask is a digit slot, ten in all. Home puts the caret at the first slot, so
    /// the ten typed digits fill them in order while the literals ( ) space and - stay put.
    /// </summary>
    [Fact]
    public void MaskedTextBoxFormatsTypedDigits()
    {
        using var h = new Harness(new MaskedTextBox { Mask = "(000) 000-0000" });
        h.Pointer(h.ByPart("input"));
        h.Key(PhysicalKey.Home);
        h.Type("5551234567");
        Assert.Equal("(555) 123-4567", ((InputElement)h.ByPart("input")).Value);
    }

    /// <summary>
    /// Typing the short form #f80 must doubles each digit: f to ff, 8 to 88, 0 to 00. The picked
    /// colour must be (255,136,0), and the label must show it as upper-case six-digit hex.
    /// </summary>
    [Fact]
    public void ColorPickerLabelsATypedShortHexInFull()
    {
        Color? picked = null;
        using var h = new Harness(new ColorPicker { ColorChanged = c => picked = c }, height: 500);
        h.Pointer(h.ByPart("trigger"));
        var hex = (InputElement)h.Find(e => e is InputElement && e.Parent!.HasClass("aw-color-hex-input"));
        h.Pointer(hex);
        hex.SelectAll();
        h.Type("#f80");
        Assert.Equal(Color.FromRgb(0xff, 0x88, 0x00), picked);
        Assert.Equal("#FF8800", h.ByPart("label").TextContent);
    }

    /// <summary>
    /// Walks the accessibility ancestors of the node named Hue up to the root. No ancestor may have
    /// the role img.
    /// </summary>
    [Fact]
    public void ColorViewKeepsItsSlidersOutOfAnImageForAssistiveTechnology()
    {
        using var h = new Harness(new ColorView(), height: 500);
        var hue = h.Host.Root.Accessibility.FindFirstByName("Hue");
        for (var n = hue.Parent; n is not null; n = n.Parent) Assert.NotEqual("img", n.Role);
    }

    /// <summary>
    /// Invariant culture makes the typed ISO date parse the same way whatever the machine's culture
    /// is. Enter commits the typed text.
    /// </summary>
    [Fact]
    public void CalendarDatePickerParsesTypedDate()
    {
        DateTime? picked = null;
        using var h = new Harness(new CalendarDatePicker { Culture = System.Globalization.CultureInfo.InvariantCulture, SelectedDateChanged = d => picked = d });
        h.Pointer(h.ByPart("input"));
        h.Type("2024-03-15");
        h.Key(PhysicalKey.Enter);
        Assert.Equal(new DateTime(2024, 3, 15), picked);
    }

    /// <summary>
    /// 200px of height divided into 20px rows gives 10 visible rows. The 10 to 20 range allows for
    /// extra realised rows, while still proving that far fewer than 10,000 exist. Clicking the
    /// first row selects index 0, and ArrowDown moves the selection to 1.
    /// </summary>
    [Fact]
    public void VirtualizedListBoxRealisesVisibleRowsAndSelectsWithArrows()
    {
        var items = Enumerable.Range(0, 10_000).Select(i => "Item " + i).ToList();
        var selected = -1;
        using var h = new Harness(new ListBox
        {
            ItemsSource = items, IsVirtualized = true, ItemHeight = 20, Style = "height: 200px",
            SelectedIndexChanged = i => selected = i,
        });
        var rows = h.All().Count(e => e.HasClass("aw-listbox-item"));
        Assert.InRange(rows, 10, 20);
        h.Pointer(h.ByClass("aw-listbox-item"));
        h.Key(PhysicalKey.ArrowDown);
        Assert.Equal(1, selected);
    }

    /// <summary>
    /// The last tab part is Two. Panels that are not shown may exist with no text, so the shown
    /// panel is found by its non-empty content.
    /// </summary>
    [Fact]
    public void TabControlShowsThePanelOfTheClickedTab()
    {
        using var h = new Harness(new TabControl
        {
            Items = [new TabItem("One", new Span("first")), new TabItem("Two", new Span("second"))],
        });
        h.Pointer(h.All().Where(e => e.GetAttribute("part") == "tab").Last());
        var panel = h.Find(e => e.GetAttribute("part") == "tab-panel" && e.TextContent.Length > 0);
        Assert.Equal("second", panel.TextContent);
    }

    /// <summary>
    /// Escape is followed by 30 frames before the dialog content is checked to be gone.
    /// </summary>
    [Fact]
    public void DialogHostOpensFromItsTriggerAndClosesOnEscape()
    {
        using var h = new Harness(new DialogHost { Trigger = "Open", Title = "Hello", Children = ["Body"] });
        h.Pointer(h.ByClass("aw-button"));
        Assert.Contains(h.All(), e => e.HasClass("aw-dialog-content"));
        h.Key(PhysicalKey.Escape);
        h.Frames(30);
        Assert.DoesNotContain(h.All(), e => e.HasClass("aw-dialog-content"));
    }

    /// <summary>
    /// Submit fails because the required name field is empty. One frame later, OnInvalid has run
    /// once, focus is on the first input (the name field), and a validation message is present.
    /// </summary>
    [Fact]
    public void FormSubmitWithAnEmptyRequiredFieldRaisesInvalidAndFocusesIt()
    {
        var context = new FormContext();
        var invalid = 0;
        using var h = new Harness(new Form
        {
            Context = context, OnInvalid = _ => invalid++,
            Children = [new TextBox { Name = "name", Required = true }, new TextBox { Name = "mail" }],
        });
        Assert.False(context.Submit());
        h.Frames();
        Assert.Equal(1, invalid);
        Assert.Same(h.All().First(e => e.GetAttribute("part") == "input"), h.Host.Root.FocusManager.FocusedElement);
        Assert.Contains(h.All(), e => e.HasClass("aw-validation-message"));
    }

    /// <summary>
    /// b sits right of and below a, which is 50x20, so its offset inside the panel is (50, 20),
    /// within 1px. The panel's min-width of 60px is a's 50px plus b's 10px.
    /// </summary>
    [Fact]
    public void RelativePanelPlacesAChildRightOfAndBelowItsSiblings()
    {
        var a = new Div { Style = "width: 50px; height: 20px" };
        var b = RelativePanel.SetBelow(RelativePanel.SetRightOf(new Div { Style = "width: 10px; height: 10px" }, a), a);
        using var h = new Harness(new RelativePanel { Children = [a, b] });
        h.Frames(2);
        var items = h.All().Where(e => e.GetAttribute("part") == "item").ToList();
        var panel = h.Find(e => e.GetAttribute("part") == "panel").GetBoundingClientRect();
        var placed = items[1].GetBoundingClientRect();
        Assert.Equal(50, placed.X - panel.X, 1);
        Assert.Equal(20, placed.Y - panel.Y, 1);
        Assert.Equal("60px", h.Find(e => e.GetAttribute("part") == "panel").GetStyleOverride("min-width"));
    }

    /// <summary>
    /// Colour is sampled 3px inside the button's left edge, at half its height. Each theme, variant
    /// or density change is followed by a frame before sampling again. Compact density must make
    /// the button shorter than before.
    /// </summary>
    [Fact]
    public void FluentThemeStylesButtonsAndSwitchesVariantAndDensity()
    {
        using var h = new Harness(new Button { IsAccent = true, Children = ["Themed"] });
        Rect Box() => h.ByClass("aw-button").GetBoundingClientRect();
        Color Fill() => h.Host.CaptureSnapshot().GetPixel((int)Box().X + 3, (int)(Box().Y + Box().Height / 2));
        Assert.True(Fill().B < 0.99f && Fill().R > 0.9f, Fill().ToString());
        h.Host.UseFluentTheme();
        h.Frames();
        Assert.True(Fill().R < 0.2f && Fill().B > 0.6f, Fill().ToString());
        FluentTheme.SetVariant(h.Host.Root, FluentThemeVariant.Dark);
        h.Frames();
        Assert.True(Fill().R > 0.2f && Fill().B > 0.9f, Fill().ToString());
        var height = Box().Height;
        FluentTheme.SetCompact(h.Host.Root, true);
        h.Frames();
        Assert.True(Box().Height < height);
    }
}
