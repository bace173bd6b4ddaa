using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls.Tests;

/// <summary>The rules the jobs rest on, driven through the controls as the examples state them.</summary>
public class ControlExamplesTests
{
    [Fact]
    public void NumericUpDownArrowUpClampsToMaximum()
    {
        double? value = null;
        using var h = new Harness(new NumericUpDown { Maximum = 10, DefaultValue = 9, Increment = 2, ValueChanged = v => value = v });
        h.Pointer(h.ByPart("input"));
        h.Key(PhysicalKey.ArrowUp);
        Assert.Equal(10, value);
    }

    [Fact]
    public void TwelveHourTimePickerTurnsOnePmIntoThirteenHundred()
    {
        TimeSpan? time = null;
        using var h = new Harness(new TimePicker { ClockIdentifier = "12HourClock", SelectedTimeChanged = t => time = t }, height: 800);
        h.Pointer(h.Find(e => e.GetAttribute("data-column") == "hour" && e.GetAttribute("data-value") == "1"));
        h.Pointer(h.Find(e => e.GetAttribute("data-column") == "period" && e.GetAttribute("data-value") == "pm"));
        Assert.Equal(new TimeSpan(13, 0, 0), time);
    }

    [Fact]
    public void AutoCompleteBoxOffersTheItemsMatchingTheTypedPrefix()
    {
        using var h = new Harness(new AutoCompleteBox { ItemsSource = new[] { "apple", "apricot", "banana" } });
        h.Pointer(h.ByPart("input"));
        h.Type("ap");
        Assert.Equal(new[] { "apple", "apricot" }, h.All().Where(e => e.HasClass("aw-autocomplete-box-item")).Select(e => e.TextContent));
    }

    [Fact]
    public void HyperlinkButtonNavigatesOnlyToHttpAddresses()
    {
        var visited = new List<Uri>();
        using var h = new Harness(new Div
        {
            Children =
            {
                new HyperlinkButton { NavigateUri = "https://example.org/a", OnNavigate = visited.Add, Children = ["web"] },
                new HyperlinkButton { NavigateUri = "file:///etc/passwd", OnNavigate = visited.Add, Children = ["file"] },
            },
        });
        foreach (var link in h.All().Where(e => e.HasClass("aw-hyperlink-button")).ToList()) h.Pointer(link);
        Assert.Equal(new[] { new Uri("https://example.org/a") }, visited);
    }

    [Fact]
    public void RadioButtonsOfAGroupMoveSelectionWithArrowKeys()
    {
        string? picked = null;
        using var h = new Harness(new Div
        {
            Children =
            {
                new RadioButton { GroupName = "g", Value = "a", DefaultIsChecked = true, Children = ["A"] },
                new RadioButton { GroupName = "g", Value = "b", IsCheckedChanged = on => { if (on) picked = "b"; }, Children = ["B"] },
            },
        });
        h.Pointer(h.ByClass("aw-radio-button"));
        h.Key(PhysicalKey.ArrowDown);
        Assert.Equal("b", picked);
        Assert.Equal(new[] { "false", "true" }, h.All().Where(e => e.HasClass("aw-radio-button")).Select(e => e.GetAttribute("aria-checked")));
    }

    [Fact]
    public void TreeViewReportsAFailedLazyLoad()
    {
        Exception? failure = null;
        using var h = new Harness(new TreeView
        {
            Items = [new TreeViewItem("root", "Root", HasChildren: true)],
            LoadChildren = _ => Task.FromException<IReadOnlyList<TreeViewItem>>(new IOException("offline")),
            ChildLoadFailed = (_, e) => failure = e,
        });
        h.Pointer(h.ByPart("label"));
        h.Key(PhysicalKey.ArrowRight);
        Assert.IsType<IOException>(failure);
    }
}
