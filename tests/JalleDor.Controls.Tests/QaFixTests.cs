/*
 * Regression checks for how controls are styled: each test mounts a small tree, usually applies
 * the Fluent theme and sometimes its Dark variant, steps frames so styles and layout are computed,
 * then compares computed styles or bounding rectangles between a control and its parts. Colour
 * checks compare a part against its host's computed colour rather than a fixed value, so they hold
 * whatever the palette is. The MenuFlyout and overlay SplitView tests run without the theme and
 * check the default styles.
 */
using JalleDor.Themes.Fluent;
using JalleDor.UI;

namespace JalleDor.Controls.Tests;

/// <summary>Faults found by mounting the controls in the preview worker and looking at the frames.</summary>
public class QaFixTests
{
    [Fact]
    public void InfoBarCloseGlyphTakesTheBarsTextColorInDark()
    {
        using var h = new Harness(new InfoBar { IsOpen = true, Title = "t", Message = "m" });
        h.Host.UseFluentTheme();
        // The Dark variant is set after the theme and before any frame, so the first computed
        // styles already use it.
        FluentTheme.SetVariant(h.Host.Root, FluentThemeVariant.Dark);
        h.Frames(2);
        // Comparing with the bar's own computed colour keeps the test independent of the Dark
        // palette.
        Assert.Equal(h.ByClass("aw-infobar").ComputedStyle!.Color, h.ByPart("close").ComputedStyle!.Color);
    }

    [Fact]
    public void TheInlineUserAgentRulesLoseToTheThemesFormLayout()
    {
        // A CheckBox and a Button inside the Form bring their own inline rules; the theme's flex
        // display on the form must still win over them.
        using var h = new Harness(new Div { Children = [new Form { Children = [new CheckBox { Children = ["x"] }, new Button { Children = ["y"] }] }] });
        h.Host.UseFluentTheme();
        h.Frames(2);
        Assert.Equal(JalleDor.Css.Values.CssDisplay.Flex, h.ByClass("aw-form").ComputedStyle!.Display);
    }

    [Fact]
    public void CalendarDatePickerPopupHasAFluentSurface()
    {
        // DefaultIsDropDownOpen makes the popup exist without pressing anything.
        using var h = new Harness(new CalendarDatePicker { DefaultIsDropDownOpen = true });
        h.Host.UseFluentTheme();
        h.Frames(3);
        Assert.NotEqual(JalleDor.Css.Values.CssColor.Transparent, h.ByClass("aw-popup").ComputedStyle!.BackgroundColor);
    }

    [Fact]
    public void PickerDayAndOptionButtonsTakeTheTextColorInDark()
    {
        // The harness is given an explicit size so all three pickers are laid out together.
        using var h = new Harness(new Div { Children = [new Calendar(), new DatePicker(), new TimePicker()] }, 600, 900);
        h.Host.UseFluentTheme();
        FluentTheme.SetVariant(h.Host.Root, FluentThemeVariant.Dark);
        h.Frames(2);
        // The calendar's text colour is the reference for every part checked below.
        var text = h.ByClass("aw-calendar").ComputedStyle!.Color;
        Assert.Equal(text, h.ByPart("day").ComputedStyle!.Color);
        Assert.Equal(text, h.ByPart("next-month").ComputedStyle!.Color);
        // Every option part of the date and time pickers must match the calendar's text colour.
        Assert.All(h.All().Where(e => e.GetAttribute("part") == "option"), e => Assert.Equal(text, e.ComputedStyle!.Color));
    }

    [Fact]
    public void FluentTreeViewIndentsChildrenAndHighlightsOnlyTheSelectedRow()
    {
        // Expanding key a shows the child row, and selecting key a makes the parent the selected
        // row.
        using var h = new Harness(new TreeView
        {
            Items = [new TreeViewItem("a", "Parent", [new TreeViewItem("b", "Child")])],
            DefaultExpandedKeys = new object[] { "a" }, DefaultSelectedKey = "a",
        });
        h.Host.UseFluentTheme();
        h.Frames(2);
        var labels = h.All().Where(e => e.GetAttribute("part") == "label").ToList();
        // labels[0] is the parent and labels[1] the child in document order; the child's label
        // must start further right.
        Assert.True(labels[1].GetBoundingClientRect().X > labels[0].GetBoundingClientRect().X);
        // The element carrying aria-level 1 must stay transparent even though key a is selected,
        // so the selection highlight is not painted on it.
        Assert.Equal(JalleDor.Css.Values.CssColor.Transparent, h.Find(e => e.GetAttribute("aria-level") == "1").ComputedStyle!.BackgroundColor);
    }

    [Fact]
    public void StretchedFluentToggleSwitchKeepsItsIndicatorAtTheStart()
    {
        // A column flex container stretches the switch across the width; its indicator must still
        // sit within 10px of the switch's left edge.
        using var h = new Harness(new Div { Style = "display: flex; flex-direction: column", Children = [new ToggleSwitch { Children = ["Wi-Fi"] }] });
        h.Host.UseFluentTheme();
        h.Frames(2);
        Assert.True(h.ByPart("indicator").GetBoundingClientRect().X - h.ByClass("aw-toggle-switch").GetBoundingClientRect().X < 10);
    }

    [Fact]
    public void FluentComboBoxAndAutoCompleteBoxIndicatorsDrawACaret()
    {
        using var h = new Harness(new Div { Children = [new ComboBox { ItemsSource = new[] { "a" } }, new AutoCompleteBox { ItemsSource = new[] { "a" } }] });
        h.Host.UseFluentTheme();
        h.Frames(2);
        // Each indicator part in both controls must have a height above zero once laid out.
        Assert.All(h.All().Where(e => e.GetAttribute("part") == "indicator"), e => Assert.True(e.GetBoundingClientRect().Height > 0));
    }

    [Fact]
    public void FluentGridSplitterColorsOnlyItsBarNotThePanes()
    {
        using var h = new Harness(new GridSplitter { Children = [new Div(), new Div()] });
        h.Host.UseFluentTheme();
        h.Frames(2);
        // The splitter root must be transparent so the panes show through, while the splitter part
        // itself must be coloured.
        Assert.Equal(JalleDor.Css.Values.CssColor.Transparent, h.ByClass("aw-grid-splitter").ComputedStyle!.BackgroundColor);
        Assert.NotEqual(JalleDor.Css.Values.CssColor.Transparent, h.ByPart("splitter").ComputedStyle!.BackgroundColor);
    }

    [Fact]
    public void MenuFlyoutItemsStartTheirContentAtTheLeft()
    {
        // DefaultIsOpen renders the item without a press on the trigger.
        using var h = new Harness(new MenuFlyout { Trigger = "Menu", DefaultIsOpen = true, Children = [new MenuFlyoutItem { Children = [new Span("Cut")] }] });
        h.Frames(2);
        var item = h.ByClass("aw-menu-flyout-item");
        // The item's first child must start within 12px of the item's own left edge.
        Assert.True(item.Children[0].GetBoundingClientRect().X - item.GetBoundingClientRect().X < 12);
    }

    [Fact]
    public void OverlaySplitViewPaneCoversTheContentBehindIt()
    {
        // The pane is open by default in overlay mode, so it must have a non-transparent
        // background to cover the content under it.
        using var h = new Harness(new SplitView { DisplayMode = SplitViewDisplayMode.Overlay, DefaultIsPaneOpen = true, Pane = ["pane"], Children = ["content"] });
        h.Frames(2);
        Assert.NotEqual(JalleDor.Css.Values.CssColor.Transparent, h.ByPart("pane").ComputedStyle!.BackgroundColor);
    }

    [Fact]
    public void FluentColorHexInputHasOneBoxNotTwo()
    {
        using var h = new Harness(new ColorView());
        h.Host.UseFluentTheme();
        h.Frames(2);
        // A zero top border width on the hex input means only one border is drawn around the hex
        // field.
        Assert.Equal(0, h.ByClass("aw-color-hex-input").ComputedStyle!.BorderTopWidth);
    }
}
