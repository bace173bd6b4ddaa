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
        FluentTheme.SetVariant(h.Host.Root, FluentThemeVariant.Dark);
        h.Frames(2);
        Assert.Equal(h.ByClass("aw-infobar").ComputedStyle!.Color, h.ByPart("close").ComputedStyle!.Color);
    }

    [Fact]
    public void CalendarDatePickerPopupHasAFluentSurface()
    {
        using var h = new Harness(new CalendarDatePicker { DefaultIsDropDownOpen = true });
        h.Host.UseFluentTheme();
        h.Frames(3);
        Assert.NotEqual(JalleDor.Css.Values.CssColor.Transparent, h.ByClass("aw-popup").ComputedStyle!.BackgroundColor);
    }

    [Fact]
    public void PickerDayAndOptionButtonsTakeTheTextColorInDark()
    {
        using var h = new Harness(new Div { Children = [new Calendar(), new DatePicker(), new TimePicker()] }, 600, 900);
        h.Host.UseFluentTheme();
        FluentTheme.SetVariant(h.Host.Root, FluentThemeVariant.Dark);
        h.Frames(2);
        var text = h.ByClass("aw-calendar").ComputedStyle!.Color;
        Assert.Equal(text, h.ByPart("day").ComputedStyle!.Color);
        Assert.Equal(text, h.ByPart("next-month").ComputedStyle!.Color);
        Assert.All(h.All().Where(e => e.GetAttribute("part") == "option"), e => Assert.Equal(text, e.ComputedStyle!.Color));
    }

    [Fact]
    public void FluentTreeViewIndentsChildrenAndHighlightsOnlyTheSelectedRow()
    {
        using var h = new Harness(new TreeView
        {
            Items = [new TreeViewItem("a", "Parent", [new TreeViewItem("b", "Child")])],
            DefaultExpandedKeys = new object[] { "a" }, DefaultSelectedKey = "a",
        });
        h.Host.UseFluentTheme();
        h.Frames(2);
        var labels = h.All().Where(e => e.GetAttribute("part") == "label").ToList();
        Assert.True(labels[1].GetBoundingClientRect().X > labels[0].GetBoundingClientRect().X);
        Assert.Equal(JalleDor.Css.Values.CssColor.Transparent, h.Find(e => e.GetAttribute("aria-level") == "1").ComputedStyle!.BackgroundColor);
    }

    [Fact]
    public void StretchedFluentToggleSwitchKeepsItsIndicatorAtTheStart()
    {
        using var h = new Harness(new Div { Style = "display: flex; flex-direction: column", Children = [new ToggleSwitch { Children = ["Wi-Fi"] }] });
        h.Host.UseFluentTheme();
        h.Frames(2);
        Assert.True(h.ByPart("indicator").GetBoundingClientRect().X - h.ByClass("aw-toggle-switch").GetBoundingClientRect().X < 10);
    }
}
