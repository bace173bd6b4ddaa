/*
 * Drives single controls end to end through a headless Harness: each test mounts a control, sends
 * pointer clicks, keys, typed text or manual clock steps, and then checks the callbacks the
 * control raised or the attributes and text of the elements it rendered. The Harness runs frames
 * after every input, so a result is read only after the control has rendered again. Tests that use
 * timers swap in a ManualUIClock first and then step time by hand. Elements are found by part,
 * class or data attributes, so the tests rely on the markup contract each control renders.
 */
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls.Tests;

/// <summary>Control behaviours driven end to end through the controls: input in, result out.</summary>
public class ControlExamplesTests
{
    [Fact]
    public void NumericUpDownArrowUpClampsToMaximum()
    {
        // Stays null until ValueChanged fires, so the assertion also proves the callback ran.
        double? value = null;
        // The default of 9 plus the increment of 2 gives 11, which is above Maximum, so the
        // control is expected to report 10 rather than 11.
        using var h = new Harness(new NumericUpDown { Maximum = 10, DefaultValue = 9, Increment = 2, ValueChanged = v => value = v });
        // Clicking the input gives it focus, so the following key goes to this control.
        h.Pointer(h.ByPart("input"));
        h.Key(PhysicalKey.ArrowUp);
        Assert.Equal(10, value);
    }

    [Fact]
    public void TwelveHourTimePickerTurnsOnePmIntoThirteenHundred()
    {
        TimeSpan? time = null;
        // The taller window leaves room for the hour and period columns, so their options have
        // boxes that can be clicked.
        using var h = new Harness(new TimePicker { ClockIdentifier = "12HourClock", SelectedTimeChanged = t => time = t }, height: 800);
        // Options are found by the data-column and data-value attributes, not by their text.
        h.Pointer(h.Find(e => e.GetAttribute("data-column") == "hour" && e.GetAttribute("data-value") == "1"));
        // Hour 1 with the pm period is expected to become 13 hours in 24-hour time.
        h.Pointer(h.Find(e => e.GetAttribute("data-column") == "period" && e.GetAttribute("data-value") == "pm"));
        Assert.Equal(new TimeSpan(13, 0, 0), time);
    }

    [Fact]
    public void AutoCompleteBoxOffersTheItemsMatchingTheTypedPrefix()
    {
        using var h = new Harness(new AutoCompleteBox { ItemsSource = new[] { "apple", "apricot", "banana" } });
        h.Pointer(h.ByPart("input"));
        // Only the items that start with "ap" are expected, in source order, so "banana" must not
        // be rendered as an item.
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
        // ToList takes every button before the first click, so clicks that change the tree cannot
        // disturb the lazy walk of All.
        foreach (var link in h.All().Where(e => e.HasClass("aw-hyperlink-button")).ToList()) h.Pointer(link);
        // Both buttons are clicked, but only the https address should reach OnNavigate, so the
        // file address is expected to be dropped.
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
        // ByClass returns the first radio button, which receives focus from the click.
        h.Pointer(h.ByClass("aw-radio-button"));
        h.Key(PhysicalKey.ArrowDown);
        Assert.Equal("b", picked);
        // aria-checked must move as well, so the first button reads "false" after the key.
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
        // ArrowRight on a collapsed item that has children asks LoadChildren for them, and the
        // fault should reach ChildLoadFailed.
        h.Key(PhysicalKey.ArrowRight);
        Assert.IsType<IOException>(failure);
    }

    [Fact]
    public void ContextMenuOpensOnRightClickAndShiftF10()
    {
        using var h = new Harness(new ContextMenu { Children = [new UI.Button("target")], Items = [new MenuItem { Header = "Copy" }] });
        // The menu counts as open when any element carries the menu role, either as an attribute
        // or as the Role property.
        bool Open() => h.All().Any(e => e.GetAttribute("role") == "menu" || e.Role == Role.Menu);
        // A right-button click on the wrapped button should open the menu.
        h.Pointer(h.Find(e => e.Tag == "button"), PointerButtons.Right);
        Assert.True(Open());
        h.Key(PhysicalKey.Escape);
        // Thirty frames run before the check, so the menu has to be fully gone, not just closing.
        h.Frames(30);
        Assert.False(Open());
        // Focus is set directly, because the keyboard path has to open the menu for the focused
        // target.
        h.Find(e => e.Tag == "button").Focus();
        // Shift+F10 is the keyboard route to the same menu.
        h.Key(PhysicalKey.F10, KeyModifiers.Shift);
        Assert.True(Open());
    }

    [Fact]
    public void RangeCalendarSelectsFromTwoClickedDays()
    {
        CalendarRange? range = null;
        using var h = new Harness(new Calendar
        {
            SelectionMode = CalendarSelectionMode.Range, DefaultDisplayDate = new DateTime(2024, 3, 1), RangeChanged = r => range = r,
        }, height: 500);
        // Days are found by their data-date attribute in year-month-day form.
        Element Day(string date) => h.Find(e => e.GetAttribute("data-date") == date);
        // The later day is clicked first, so the range is expected to come back ordered, with the
        // earlier day as Start.
        h.Pointer(Day("2024-03-20"));
        h.Pointer(Day("2024-03-12"));
        Assert.Equal(new DateTime(2024, 3, 12), range?.Start);
        Assert.Equal(new DateTime(2024, 3, 20), range?.End);
        // A day between the two clicked days must also be marked selected.
        Assert.Equal("true", Day("2024-03-15").GetAttribute("data-selected"));
    }

    [Fact]
    public void LabelClickFocusesItsTarget()
    {
        // The Label's Target matches the TextBox's Id, which links the two.
        using var h = new Harness(new Div { Children = [new Label { Target = "name", Children = ["Name"] }, new TextBox { Id = "name" }] });
        h.Pointer(h.ByClass("aw-label"));
        // Focus is read from the root's FocusManager, because the label click should move focus
        // away from the label itself.
        Assert.Equal("name", h.Host.Root.FocusManager.FocusedElement?.Id);
    }

    [Fact]
    public void RepeatButtonRepeatsWhileHeld()
    {
        var clicks = 0;
        using var h = new Harness(new RepeatButton { Delay = 300, Interval = 100, OnClick = _ => clicks++, Children = ["+"] });
        // Installed after mounting, so all timing from here on follows clock.Advance only.
        var clock = h.UseManualClock();
        var r = h.ByClass("aw-repeat-button").GetBoundingClientRect();
        var p = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        // The press is sent by hand without a matching release, because Harness.Pointer would
        // release straight away.
        h.Window.SendPointer(new RawPointerEvent(RawPointerEventType.Down, PointerType.Mouse, 1, p, PointerButtons.Left, PointerButtons.Left, KeyModifiers.None, TimeSpan.Zero));
        h.Frames();
        // With Delay 300 and Interval 100, holding for 1000 ms is expected to produce eight clicks
        // in total.
        clock.Advance(TimeSpan.FromMilliseconds(1000));
        h.Frames();
        // The release carries a one-second timestamp, matching the time the clock was advanced.
        h.Window.SendPointer(new RawPointerEvent(RawPointerEventType.Up, PointerType.Mouse, 1, p, PointerButtons.Left, PointerButtons.None, KeyModifiers.None, TimeSpan.FromSeconds(1)));
        h.Frames();
        Assert.Equal(8, clicks);
    }

    [Fact]
    public async Task AsyncValidatorFailsSubmissionWithItsMessage()
    {
        var context = new JalleDor.Controls.Primitives.FormContext();
        using var h = new Harness(new Form
        {
            Context = context,
            Children = [new TextBox { Name = "user", AsyncValidators = [async (value, token) => { await Task.Yield(); return "taken"; }] }],
        });
        var submit = context.SubmitAsync();
        // Polls up to 50 times, running frames and sleeping 2 ms each time, so the yielded
        // validator can complete before the checks.
        for (var i = 0; i < 50 && !submit.IsCompleted; i++) { h.Frames(); Thread.Sleep(2); }
        Assert.True(submit.IsCompleted);
        // A validator that returns a message makes the submission result false.
        Assert.False(await submit);
        Assert.Equal("taken", context.GetError("user"));
        // Focus is expected to move to the failed field, found by its name attribute.
        Assert.Equal("user", h.Host.Root.FocusManager.FocusedElement?.GetAttribute("name"));
        // The synchronous Submit is expected to throw InvalidOperationException on this context.
        Assert.Throws<InvalidOperationException>(() => context.Submit());
    }

    [Fact]
    public void AutoCompleteBoxAsksItsAsyncProviderAfterTheDebounce()
    {
        var queries = new List<string>();
        using var h = new Harness(new AutoCompleteBox
        {
            ItemsSourceProviderDebounce = TimeSpan.FromMilliseconds(200),
            ItemsSourceProvider = (text, _) => { queries.Add(text); return Task.FromResult<IEnumerable<object?>?>(new object?[] { text + "1", text + "2" }); },
        });
        var clock = h.UseManualClock();
        h.Pointer(h.ByPart("input"));
        h.Type("a");
        // 100 ms after "a", which is still inside the 200 ms debounce.
        clock.Advance(TimeSpan.FromMilliseconds(100));
        h.Type("b");
        // Only 150 ms have passed since "b", so typing "b" must have restarted the debounce and no
        // query has run yet.
        clock.Advance(TimeSpan.FromMilliseconds(150));
        Assert.Empty(queries);
        // 250 ms after "b", past the 200 ms debounce, so exactly one query for the full text "ab"
        // is expected.
        clock.Advance(TimeSpan.FromMilliseconds(100));
        h.Frames();
        // The earlier text "a" is never queried on its own.
        Assert.Equal(new[] { "ab" }, queries);
        Assert.Equal(new[] { "ab1", "ab2" }, h.All().Where(e => e.HasClass("aw-autocomplete-box-item")).Select(e => e.TextContent));
    }

    [Fact]
    public void AutoCompleteBoxPageUpWrapsInAShortList()
    {
        using var h = new Harness(new AutoCompleteBox { ItemsSource = new[] { "a1", "a2", "a3", "a4" } });
        h.Pointer(h.ByPart("input"));
        h.Type("a");
        // ArrowDown moves into the list of four matches.
        h.Key(PhysicalKey.ArrowDown);
        // In a list shorter than a page, PageUp is expected to wrap to the last item.
        h.Key(PhysicalKey.PageUp);
        h.Key(PhysicalKey.Enter);
        // Enter accepts the highlighted item into the input, giving "a4".
        Assert.Equal("a4", ((InputElement)h.ByPart("input")).Value);
    }

    [Fact]
    public void AutoCompleteBoxAsksAgainForATextRetypedWhileItsCallWasCancelled()
    {
        var queries = new List<string>();
        using var h = new Harness(new AutoCompleteBox
        {
            ItemsSourceProviderDebounce = TimeSpan.FromMilliseconds(200),
            ItemsSourceProvider = (text, _) =>
            {
                queries.Add(text);
                // The first call returns a task that never completes, so that query stays pending
                // until newer input replaces it.
                return queries.Count == 1 ? new TaskCompletionSource<IEnumerable<object?>?>().Task
                    : Task.FromResult<IEnumerable<object?>?>(new object?[] { text + "1" });
            },
        });
        var clock = h.UseManualClock();
        h.Pointer(h.ByPart("input"));
        h.Type("a");
        clock.Advance(TimeSpan.FromMilliseconds(250));
        h.Frames();
        // Typing "b" and then Backspace brings the text back to "a" while the first call is still
        // pending.
        h.Type("b");
        h.Key(PhysicalKey.Backspace);
        clock.Advance(TimeSpan.FromMilliseconds(250));
        h.Frames();
        // The same text is queried a second time rather than skipped as already asked.
        Assert.Equal(new[] { "a", "a" }, queries);
        // Only the second call's result is shown.
        Assert.Equal(new[] { "a1" }, h.All().Where(e => e.HasClass("aw-autocomplete-box-item")).Select(e => e.TextContent));
    }

    [Fact]
    public void CalendarWithOnlyARangeEndMounts()
    {
        // Sets only RangeEnd, with no start, in a 600 by 900 window, and mounting must still
        // render day cells.
        using var h = new Harness(new Calendar { RangeEnd = new DateTime(2024, 5, 10) }, 600, 900);
        Assert.Contains(h.All(), e => e.GetAttribute("part") == "day");
    }

    [Fact]
    public void NumericUpDownWithoutAValueStartsEmpty()
    {
        using var h = new Harness(new NumericUpDown { Watermark = "Amount" });
        // With no Value, the input must be empty rather than showing zero.
        Assert.Equal("", ((InputElement)h.ByPart("input")).Value);
        // aria-valuenow must also be left off, not set to a number.
        Assert.Null(h.ByPart("input").GetAttribute("aria-valuenow"));
    }

    [Fact]
    public void PopupFlipsAboveAnAnchorNearTheBottom()
    {
        var anchor = new Ref<Element>();
        using var h = new Harness(new Div
        {
            Style = "padding-top: 250px",
            Children = [new Div { Ref = anchor, Style = "height: 20px; width: 50px" }, new Popup { Anchor = anchor, IsOpen = true, Content = new Div { Style = "height: 100px; width: 80px" } }],
        });
        // Extra frames let the popup lay out and be placed against its anchor.
        h.Frames(3);
        var content = h.ByClass("aw-popup").GetBoundingClientRect();
        // The popup's bottom must be at or above the anchor's top, within half a pixel, which
        // shows it was flipped above.
        Assert.True(content.Y + content.Height <= anchor.Current!.GetBoundingClientRect().Y + 0.5, content.ToString());
    }

    [Fact]
    public void DatePickerWithoutADateShowsToday()
    {
        using var h = new Harness(new DatePicker(), height: 900);
        // Returns the data-value of the option marked aria-selected in the given column.
        string? Selected(string column) => h.Find(e => e.GetAttribute("part") == "option" && e.GetAttribute("data-column") == column
            && e.GetAttribute("aria-selected") == "true").GetAttribute("data-value");
        Assert.Equal(DateTime.Today.Year.ToString(), Selected("year"));
        Assert.Equal(DateTime.Today.Day.ToString(), Selected("day"));
    }
}
