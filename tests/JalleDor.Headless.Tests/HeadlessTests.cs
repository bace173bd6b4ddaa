/*
 * Drives the headless platform. Windows created by HeadlessPlatform report to a Recorder, frames
 * run only when requested on a simulated clock, and keyboard, wheel, trackpad, drag-and-drop and
 * window-state input are injected through methods on HeadlessWindow. The clipboard, menu bar,
 * notifications, accessibility and GPU interop services are used through the window and inspected
 * through the platform's Headless* properties. The file also checks the static helpers for
 * size-to-content, wheel deltas and key names. Open creates the platform and window and attaches a
 * fresh Recorder before any input is sent.
 */
using JalleDor.Graphics;
using JalleDor.Graphics.Interop;
using JalleDor.Platform;

namespace JalleDor.Headless.Tests;

/// <summary>Records what the headless window raises.</summary>
sealed class Recorder : IWindowEvents, IWindowDragDropEvents, IWindowStateEvents
{
    /// <summary>
    /// Each list keeps arrival order; Log gathers text, resize, drop, state and close entries as
    /// strings so that one sequence can be compared.
    /// </summary>
    public readonly List<TimeSpan> Frames = new();
    public readonly List<RawPointerEvent> Pointers = new();
    public readonly List<RawKeyEvent> Keys = new();
    public readonly List<string> Log = new();
    public void OnFrame(TimeSpan timestamp) => Frames.Add(timestamp);
    public void OnResized(Size clientSize, double scale) => Log.Add($"resized {clientSize.Width}x{clientSize.Height}@{scale}");
    public void OnPointer(in RawPointerEvent e) => Pointers.Add(e);
    public void OnKey(in RawKeyEvent e) => Keys.Add(e);
    public void OnTextInput(string text) => Log.Add("text " + text);
    public void OnFocusChanged(bool focused) { }
    /// <summary>
    /// Returning true lets Close proceed to OnClosed.
    /// </summary>
    public bool OnCloseRequested() => true;
    public void OnClosed() => Log.Add("closed");
    /// <summary>
    /// The drag handlers always answer Copy, which SendDrop reports back to the test.
    /// </summary>
    public DragDropEffects OnDragEnter(RawDragEvent e) => DragDropEffects.Copy;
    public DragDropEffects OnDragOver(RawDragEvent e) => DragDropEffects.Copy;
    public void OnDragLeave() { }
    public DragDropEffects OnDrop(RawDragEvent e) { Log.Add("drop " + e.Data.Text); return DragDropEffects.Copy; }
    public void OnWindowStateChanged(WindowState state) => Log.Add("state " + state);
    public void OnPositionChanged(Point position) { }
}

public class HeadlessTests
{
    /// <summary>
    /// Events is set right after creation, so every later event reaches the recorder.
    /// </summary>
    static (HeadlessPlatform, HeadlessWindow, Recorder) Open(WindowOptions? options = null)
    {
        var platform = new HeadlessPlatform();
        var window = (HeadlessWindow)platform.CreateWindow(options);
        var events = new Recorder();
        window.Events = events;
        return (platform, window, events);
    }

    [Fact]
    public void WindowRunsFramesOnTheSimulatedClock()
    {
        var (platform, window, events) = Open();
        Assert.Equal(new Point(560, 240), window.Position); // the default placement centres on the 1920x1080 screen
        int ran = 0;
        // Across the two RunFrame calls, the posted action runs once and OnFrame runs once,
        // stamped one FrameInterval into the simulated clock.
        platform.Dispatcher.Post(() => ran++);
        window.RequestFrame();
        platform.RunFrame();
        platform.RunFrame(); // nothing requested a frame: OnFrame is not raised again
        Assert.Equal(1, ran);
        Assert.Equal(new[] { platform.FrameInterval }, events.Frames);

        // The using statement releases the lock before Framebuffer is read directly; both report
        // the default 800x600.
        using (var fb = ((IFramebufferSurface)window.Surface).Lock())
            Assert.Equal(new PixelSize(800, 600), fb.Size);
        Assert.Equal(new PixelSize(800, 600), window.Framebuffer.Size);

        // Run returns only after Exit, so Exit is posted first and Run processes it.
        platform.Dispatcher.Post(platform.Exit);
        platform.Run();
        // Closing removes the window from platform.Windows and raises OnClosed, which the recorder
        // logs as "closed".
        window.Close();
        Assert.Empty(platform.Windows);
        Assert.Contains("closed", events.Log);
    }

    [Fact]
    public void InputReachesTheWindowEvents()
    {
        var (_, window, events) = Open();
        // Shift+KeyA types "A" with logical key "A"; under the German layout, KeyY types "z" and
        // AltGraph+Digit7 types "{".
        window.TypeKey(PhysicalKey.KeyA, KeyModifiers.Shift);
        window.KeyboardLayout = HeadlessKeyboardLayout.German;
        window.TypeKey(PhysicalKey.KeyY);
        window.TypeKey(PhysicalKey.Digit7, KeyModifiers.AltGraph);
        Assert.Equal(new[] { "text A", "text z", "text {" }, events.Log);
        // Each TypeKey raises Down then Up, so the first two key events belong to the Shift+A
        // press.
        Assert.Equal(new[] { RawKeyEventType.Down, RawKeyEventType.Up }, events.Keys.Take(2).Select(k => k.Type));
        Assert.Equal("A", events.Keys[0].LogicalKey);

        // The wheel notch arrives in Line mode with a delta of -100. The trackpad scroll of 5
        // arrives as precise, with delta -5 and phase Changed.
        window.WheelNotches(new Point(10, 10), down: 1);
        window.TrackpadScroll(new Point(10, 10), down: 5, right: 0, ScrollPhase.Changed);
        Assert.Equal(WheelDeltaMode.Line, events.Pointers[0].WheelDeltaMode);
        Assert.Equal(-100f, events.Pointers[0].WheelDeltaY, 2);
        Assert.True(events.Pointers[1].PreciseWheel);
        Assert.Equal((-5f, ScrollPhase.Changed), (events.Pointers[1].WheelDeltaY, events.Pointers[1].ScrollPhase));

        Assert.Equal(DragDropEffects.Copy, window.SendDrop(new DataTransfer { Text = "x" }, new Point(1, 1)));
        // SendStateChanged logs "state FullScreen"; ToggleMaximize then leaves the window Normal,
        // and neither it nor BeginDragResize adds a log entry.
        window.SendStateChanged(WindowState.FullScreen);
        window.ToggleMaximize();
        Assert.Equal(WindowState.Normal, window.WindowState);
        Assert.True(window.BeginDragResize(WindowResizeEdge.SouthEast));
        // Skip(3) passes over the three text entries from the key presses.
        Assert.Equal(new[] { "drop x", "state FullScreen" }, events.Log.Skip(3));
    }

    [Fact]
    public async Task ServicesAreSeededAndInspected()
    {
        var (platform, window, _) = Open();
        // Text set through the window's clipboard is read back from the platform's
        // HeadlessClipboard.
        await window.Clipboard.SetTextAsync("hello");
        Assert.Equal("hello", platform.HeadlessClipboard.Text);

        bool opened = false;
        var file = new NativeMenuItem("&File") { Submenu = new NativeMenu() };
        file.Submenu.Items.Add(new NativeMenuItem("Open", () => opened = true));
        window.MenuBar.Menu = new NativeMenu { Items = { file } };
        // The path joins item headers with a slash, and "File/Open" finds the item whose header is
        // "&File".
        Assert.True(window.MenuBar.InvokeItem("File/Open"));
        Assert.True(opened);

        // ShowAsync returns an id, and dismissing by that id marks the first history entry
        // inactive.
        var id = await window.Notifications.ShowAsync(new NotificationRequest { Title = "Hi" });
        Assert.True(platform.HeadlessNotifications.SimulateDismiss(id!));
        Assert.False(platform.HeadlessNotifications.History[0].IsActive);

        var bridge = Assert.IsType<HeadlessAccessibilityBridge>(window.Accessibility);
        // After Update, Find looks nodes up by their Id in the new snapshot.
        bridge.Update(new AccessibilitySnapshot { Nodes = [new AccessibilityNodeSnapshot { Id = "b", Role = "button" }] });
        Assert.Equal("button", bridge.Find("b")!.Role);

        var gpu = Assert.IsType<HeadlessGpuInteropFeature>(window.GetFeature<GpuInteropFeature>());
        // Importing one descriptor must leave exactly one entry in ActiveTextures.
        gpu.ImportTexture(new ExternalGpuTextureDesc { HandleKind = ExternalGpuHandleKind.OpaqueFd, Handle = 3, Width = 4, Height = 4 });
        Assert.Single(gpu.ActiveTextures);
    }

    [Fact]
    public void PlatformHelpersFollowTheirRules()
    {
        // Only the width follows the content: the content width of 1200 is capped at maxWidth
        // 1000, and the height stays at the window's 600 instead of the content's 300.
        Assert.Equal(new Size(1000, 600), SizeToContentResolver.Resolve(
            SizeToContent.Width, new Size(1200, 300), new Size(800, 600), maxWidth: 1000));
        // NotchesToPixels(1, 3) gives 100, the size of the single-notch wheel delta seen earlier.
        Assert.Equal(100f, WheelDeltas.NotchesToPixels(1, 3), 2);
        // Digit keys run Digit0..Digit9 in the enum: each gives its own digit and shifted symbol.
        Assert.Equal("1", KeyValues.FromPhysicalKey(PhysicalKey.Digit1));
        Assert.Equal(")", KeyValues.FromPhysicalKey(PhysicalKey.Digit0, KeyModifiers.Shift));
        // Digits have no key name, so NamedKey returns null for them, while PrintScreen gets its
        // name.
        Assert.Null(KeyValues.NamedKey(PhysicalKey.Digit5));
        Assert.Equal("PrintScreen", KeyValues.NamedKey(PhysicalKey.PrintScreen));
    }

    [Fact]
    public void WindowStartsWithTheTitleFromItsOptions()
    {
        var (_, window, _) = Open(new WindowOptions { Title = "Main" });
        Assert.Equal("Main", window.Title);
    }
}
