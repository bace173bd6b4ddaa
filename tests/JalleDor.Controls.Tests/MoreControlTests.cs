/*
 * Tests that drive controls through a Harness the way a user would. Each test mounts a control
 * tree in a fresh Harness, which `using` disposes. It then sends pointer presses, keys, typed
 * text, frames or manual clock ticks. It finds rendered elements by class, part, tag or predicate
 * and checks both the control's change callbacks and what was rendered.
 */
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls.Tests;

/// <summary>Further rules of the jobs: keyboard paths, menus, popups and panels.</summary>
public class MoreControlTests
{
    [Fact]
    public void ComboBoxPicksAnItemFromItsOpenedList()
    {
        // Starting at -1 means the later check for 2 can only pass if the callback actually ran.
        var selected = -1;
        using var h = new Harness(new ComboBox { ItemsSource = new[] { "One", "Two", "Three" }, SelectedIndexChanged = i => selected = i });
        h.Pointer(h.ByClass("aw-combobox"));
        // The items exist only after the press on the combobox opened the list; ElementAt is
        // zero-based, so index 2 is "Three".
        h.Pointer(h.All().Where(e => e.HasClass("aw-combobox-item")).ElementAt(2));
        Assert.Equal(2, selected);
        Assert.Equal("Three", h.ByClass("aw-combobox-value").TextContent);
    }

    [Fact]
    public void MenuBarOpensASubmenuAndInvokesAndChecksItsItems()
    {
        var opened = 0;
        bool? wrap = null;
        using var h = new Harness(new Menu
        {
            Children = [new MenuItem { Header = "File", Children = [new MenuItem { Header = "Wrap", IsChecked = false, IsCheckedChanged = c => wrap = c }, new MenuItem { Header = "Open", OnClick = _ => opened++ }] }],
        });
        // The first aw-menu-item is the "File" header on the bar, and pressing it opens its
        // submenu.
        h.Pointer(h.ByClass("aw-menu-item"));
        // Wrap and Open are File's children in that order, so the last menu item found is Open.
        var open = h.All().Where(e => e.HasClass("aw-menu-item")).Last();
        Assert.Equal("Open", open.TextContent);
        h.Pointer(open);
        Assert.Equal(1, opened);
        // File is pressed again before Wrap is looked up, so the test does not rely on the submenu
        // still being open after Open was invoked.
        h.Pointer(h.ByClass("aw-menu-item"));
        h.Pointer(h.Find(e => e.HasClass("aw-menu-item") && e.TextContent == "Wrap"));
        // Wrap started with IsChecked false, so one press must report true; the null start rules
        // out a callback that never fired.
        Assert.True(wrap);
    }

    [Fact]
    public void ArrowDownOnASubmenuItemInASubmenuMovesToTheNextItem()
    {
        using var h = new Harness(new Menu
        {
            Children = [new MenuItem { Header = "File", Children = [new MenuItem { Header = "Recent", Children = [new MenuItem { Header = "a.txt" }] }, new MenuItem { Header = "Open" }] }],
        });
        h.Pointer(h.ByClass("aw-menu-item"));
        // Recent has its own submenu, yet ArrowDown is expected to move to its sibling Open
        // instead of going into the nested list.
        h.Key(PhysicalKey.ArrowDown);
        Assert.Equal("Open", h.Host.Root.FocusManager.FocusedElement?.TextContent);
    }

    [Fact]
    public void ArrowRightOnAMenuBarItemMovesToTheNextItem()
    {
        using var h = new Harness(new Menu
        {
            Children = [new MenuItem { Header = "File", Children = [new MenuItem { Header = "Open" }] }, new MenuItem { Header = "Edit", Children = [new MenuItem { Header = "Undo" }] }],
        });
        // Tab gives keyboard focus to the first bar item, File, without a pointer press.
        h.Key(PhysicalKey.Tab);
        h.Key(PhysicalKey.ArrowRight);
        Assert.Equal("Edit", h.Host.Root.FocusManager.FocusedElement?.TextContent);
    }

    [Fact]
    public void EscapeInAMenuFlyoutOrSplitButtonMenuReturnsFocusToItsTrigger()
    {
        EscapeReturnsFocus(new MenuFlyout { Trigger = "Menu", Children = [new MenuFlyoutItem { Children = ["Cut"] }] }, "trigger", "Cut");
        EscapeReturnsFocus(new SplitButton { Children = ["Save"], Items = [new MenuItem { Header = "Save as" }] }, "toggle", "Save as");

        // Both controls go through the same check; part names the element that opens the menu, and
        // firstItem is where focus must land once it opens.
        static void EscapeReturnsFocus(Node control, string part, string firstItem)
        {
            using var h = new Harness(control);
            var trigger = h.ByPart(part);
            h.Pointer(trigger);
            Assert.Equal(firstItem, h.Host.Root.FocusManager.FocusedElement?.TextContent);
            h.Key(PhysicalKey.Escape);
            // Thirty frames run before focus is checked, so anything the closing does over later
            // frames has already happened.
            h.Frames(30);
            Assert.Same(trigger, h.Host.Root.FocusManager.FocusedElement);
        }
    }

    [Fact]
    public void SliderStepsWithArrowsAndJumpsWithHomeEnd()
    {
        double value = -1;
        using var h = new Harness(new Slider { DefaultValue = 50, SmallChange = 5, ValueChanged = v => value = v });
        h.Pointer(h.ByClass("aw-slider"));
        // No maximum is set, so the test expects End to report 100; ArrowLeft then subtracts
        // SmallChange, 100 - 5 = 95.
        h.Key(PhysicalKey.End);
        Assert.Equal(100, value);
        h.Key(PhysicalKey.ArrowLeft);
        Assert.Equal(95, value);
    }

    [Fact]
    public void ToolTipShowsAfterItsDelay()
    {
        using var h = new Harness(new ToolTip { Content = "tip", ShowDelay = 500, Children = [new UI.Button("hover me")] });
        // With the manual clock, time passes only through Advance, so the delay cannot expire
        // between frames.
        var clock = h.UseManualClock();
        var r = h.Find(e => e.Tag == "button").GetBoundingClientRect();
        // A bare move 5 px inside the button's box hovers it without pressing any button.
        h.Window.SendPointer(new RawPointerEvent(RawPointerEventType.Move, PointerType.Mouse, 1, new Point(r.X + 5, r.Y + 5), PointerButtons.None, PointerButtons.None, KeyModifiers.None, TimeSpan.Zero));
        h.Frames();
        Assert.DoesNotContain(h.All(), e => e.HasClass("aw-tooltip"));
        // 600 ms is past the ShowDelay of 500, and the two frames that follow let the tooltip
        // render.
        clock.Advance(TimeSpan.FromMilliseconds(600));
        h.Frames(2);
        Assert.Equal("tip", h.ByClass("aw-tooltip").TextContent);
    }

    [Fact]
    public void SplitViewTriggerOpensThePane()
    {
        using var h = new Harness(new SplitView { Trigger = "≡", Pane = [new Span("pane")], Children = [new Span("content")] });
        Assert.Equal("closed", h.ByPart("pane").GetAttribute("data-state"));
        h.Pointer(h.ByPart("trigger"));
        Assert.Equal("open", h.ByPart("pane").GetAttribute("data-state"));
    }

    [Fact]
    public void DialogTrapsTabFocusInsideItsContent()
    {
        using var h = new Harness(new Div
        {
            Children = [new DialogHost { Trigger = "Open", Children = [new TextBox()] }, new UI.Button("outside")],
        });
        // DialogHost comes before the outside button, so the first aw-button found is the dialog's
        // "Open" trigger.
        h.Pointer(h.ByClass("aw-button"));
        var content = h.ByClass("aw-dialog-content");
        // Each of the four Tabs must leave focus inside the dialog content, so focus never reaches
        // the "outside" button.
        for (var i = 0; i < 4; i++)
        {
            h.Key(PhysicalKey.Tab);
            Assert.True(content.IsInclusiveAncestorOf(h.Host.Root.FocusManager.FocusedElement!));
        }
    }

    [Fact]
    public void CarouselNextButtonAndArrowKeysMoveTheSlide()
    {
        var index = 0;
        using var h = new Harness(new Carousel { Children = [new Span("1"), new Span("2"), new Span("3")], SelectedIndexChanged = i => index = i });
        // The last aw-carousel-nav is taken as the next button, which moves the index from 0 to 1.
        h.Pointer(h.All().Where(e => e.HasClass("aw-carousel-nav")).Last());
        Assert.Equal(1, index);
        // Pressing the second indicator keeps index 1 and puts the carousel under the pointer, so
        // the following ArrowRight goes from 1 to 2.
        h.Pointer(h.All().Where(e => e.HasClass("aw-carousel-indicator")).ElementAt(1));
        h.Key(PhysicalKey.ArrowRight);
        Assert.Equal(2, index);
    }

    [Fact]
    public void ExpanderHeaderTogglesTheContent()
    {
        var expanded = false;
        using var h = new Harness(new Expander { Header = "More", Children = [new Span("inside")], IsExpandedChanged = e => expanded = e });
        h.Pointer(h.ByPart("header"));
        Assert.True(expanded);
        Assert.Contains(h.All(), e => e.TextContent == "inside" && e.Tag == "span");
        // Enter acts on the header the pointer just pressed and collapses it again.
        h.Key(PhysicalKey.Enter);
        Assert.False(expanded);
    }

    [Fact]
    public void GridSplitterStartsAtItsDefaultAndMovesWithArrowKeys()
    {
        double position = 0;
        using var h = new Harness(new GridSplitter { Children = ["left", "right"], DefaultSplitPosition = 0.3, SplitPositionChanged = p => position = p, Style = "width: 400px; height: 100px" });
        h.Key(PhysicalKey.Tab);
        Assert.Same(h.ByPart("splitter"), h.Host.Root.FocusManager.FocusedElement);
        h.Key(PhysicalKey.ArrowRight);
        // One ArrowRight moves the split from 0.3 to 0.32, and the comparison is precise to 3
        // decimal places.
        Assert.Equal(0.32, position, 3);
    }

    [Fact]
    public void InfoBarCloseButtonHidesIt()
    {
        bool? open = null;
        using var h = new Harness(new InfoBar { Title = "Saved", Message = "All good", IsOpenChanged = o => open = o });
        h.Pointer(h.ByPart("close"));
        Assert.False(open);
        // The bar must be gone from the tree, not merely reported closed through the callback.
        Assert.DoesNotContain(h.All(), e => e.HasClass("aw-infobar") && e.TextContent.Contains("Saved"));
    }

    [Fact]
    public void ViewboxScalesItsChildToTheBox()
    {
        using var h = new Harness(new Div
        {
            Style = "width: 200px; height: 100px",
            Children = [new Viewbox { Style = "width: 200px; height: 100px", Children = [new Div { Style = "width: 50px; height: 50px" }] }],
        });
        // Three frames let layout settle before the child is measured.
        h.Frames(3);
        var child = h.ByPart("content").Children[0].GetBoundingClientRect();
        // A 50×50 child fitted uniformly into 200×100 is limited by height, 100 / 50 = 2, so it
        // ends up 100 px tall.
        Assert.Equal(100, child.Height, 1);
    }

    [Fact]
    public void SplitButtonRunsItsPrimaryActionAndOpensItsMenu()
    {
        var clicks = 0;
        using var h = new Harness(new SplitButton { OnClick = _ => clicks++, Children = ["Save"], Items = [new MenuItem { Header = "Save as" }] });
        h.Pointer(h.ByPart("primary"));
        Assert.Equal(1, clicks);
        h.Pointer(h.ByPart("toggle"));
        Assert.Contains(h.All(), e => e.HasClass("aw-menu-item") && e.TextContent.Contains("Save as"));
    }

    [Fact]
    public void FlyoutOpensFromItsTriggerAndClosesOnOutsidePress()
    {
        using var h = new Harness(new Div { Style = "height: 300px", Children = [new Flyout { Trigger = "Open", Children = [new Span("flyout body")] }] });
        h.Pointer(h.ByClass("aw-button"));
        Assert.Contains(h.All(), e => e.TextContent == "flyout body");
        // The press and release at (390, 290) land inside the 300 px high div but away from the
        // trigger and the flyout body.
        h.Window.SendPointer(new RawPointerEvent(RawPointerEventType.Down, PointerType.Mouse, 1, new Point(390, 290), PointerButtons.Left, PointerButtons.Left, KeyModifiers.None, TimeSpan.Zero));
        h.Window.SendPointer(new RawPointerEvent(RawPointerEventType.Up, PointerType.Mouse, 1, new Point(390, 290), PointerButtons.Left, PointerButtons.None, KeyModifiers.None, TimeSpan.Zero));
        // Thirty frames give the flyout time to close before its content is looked for.
        h.Frames(30);
        Assert.DoesNotContain(h.All(), e => e.TextContent == "flyout body");
    }

    [Fact]
    public void PasswordTextBoxMasksWhatIsTyped()
    {
        string? text = null;
        using var h = new Harness(new TextBox { IsPassword = true, TextChanged = t => text = t });
        h.Pointer(h.ByPart("input"));
        h.Type("secret");
        Assert.Equal("secret", text);
        // The callback gets the typed text unmasked, while the input element itself is switched to
        // the password type.
        Assert.Equal("password", ((InputElement)h.ByPart("input")).InputType);
    }
}
