/*
 * Drives whole applications and components on the headless platform, the software renderer and
 * TestTextEngine. Application subclasses start through AwAppBuilder.Run and record what they
 * observe in static fields, which the test asserts on once Run returns after shutdown. Component
 * tests mount into a Harness and send input through its window. They then call Frames or Pump so
 * that state changes are rebuilt, laid out and delivered before checking. Further tests cover the
 * query client, Resource, hot reload, keyed children, gestures and text selection.
 */
using System.Reflection;
using System.Reflection.Metadata;
using JalleDor.Graphics;
using JalleDor.Headless;
using JalleDor.Platform;
using JalleDor.Render;
using JalleDor.Text.Testing;
using JalleDor.Threading;
using JalleDor.UI.HotReload;

namespace JalleDor.UI.Tests;

public class AppTests
{
    sealed class RedApp : Application
    {
        /// <summary>
        /// Holds the first captured frame and also guards the handler, so later frames neither
        /// capture again nor post a second shutdown.
        /// </summary>
        public static Bitmap? Shot;

        public override void OnFrameworkInitializationCompleted()
        {
            var lifetime = (DesktopApplicationLifetime)Lifetime!;
            var window = new Window(new WindowOptions { Size = new Size(200, 100) }) { Content = new Div { Id = "box" } };
            window.Styles.Add(JalleDor.Css.StyleSheet.Parse("#box { width: 40px; height: 40px; background-color: red; }"));
            // The frame handler is attached only once the window has opened and has a host, and it
            // then runs after every completed frame.
            window.Opened += w => w.Host!.FrameCompleted += h =>
            {
                if (Shot is not null) return;
                Shot = h.CaptureSnapshot();
                // Queues the shutdown on the host's dispatcher instead of running it inside the
                // frame callback; 7 becomes the exit code that Run returns.
                h.Dispatcher!.Post(() => lifetime.Shutdown(7));
            };
            lifetime.MainWindow = window;
        }
    }

    [Fact]
    public void AppStartsThroughTheBuilderAndRendersItsWindow()
    {
        // Run returns only after shutdown, so the snapshot has already been taken when the asserts
        // run.
        var code = AwAppBuilder.Run<RedApp>(new HeadlessPlatform(), new SoftwareRenderBackend(), new TestTextEngine());
        Assert.Equal(7, code);
        Assert.Null(Application.Current);
        // (10, 10) lies inside the 40 by 40 red box, and (100, 50) lies outside it in the 200 by
        // 100 window.
        Assert.True(Harness.IsRed(RedApp.Shot!.GetPixel(10, 10)));
        Assert.False(Harness.IsRed(RedApp.Shot.GetPixel(100, 50)));
    }

    sealed class Counter : Component
    {
        /// <summary>
        /// The refs are filled when the tree is built, which lets the test reach the mounted button
        /// and label.
        /// </summary>
        public readonly Ref<Element> Button = new(), Label = new();
        private readonly State<int> _count = new(0);

        /// <summary>
        /// Build reads _count.Value, so incrementing the state rebuilds the span with the new
        /// number.
        /// </summary>
        protected override Node Build() => new Div
        {
            Children =
            {
                new Button("add") { Ref = Button, OnClick = _ => _count.Value++ },
                new Span(_count.Value.ToString()) { Ref = Label },
            }
        };
    }

    [Fact]
    public void ClickingACounterRebuildsItsText()
    {
        var counter = new Counter();
        using var h = new Harness(counter);
        Assert.Equal("0", counter.Label.Current!.TextContent);
        // Once Click returns, the rebuild has been processed and the label reads 1.
        h.Click(counter.Button.Current!);
        Assert.Equal("1", counter.Label.Current!.TextContent);
    }

    sealed class DialogApp : Application
    {
        public static string? Result;
        /// <summary>
        /// Factories must end at 1, because the second OpenOrActivate with the same key reuses the
        /// window instead of calling its factory.
        /// </summary>
        public static int Factories;
        public static bool SameWindow, ClosedByKey, OwnThread;

        public override void OnFrameworkInitializationCompleted()
        {
            var lifetime = (DesktopApplicationLifetime)Lifetime!;
            var main = new Window();
            main.Opened += _ =>
            {
                var manager = Application.Current!.WindowManager;
                var a = manager.OpenOrActivate("tool", () => { Factories++; return new Window(); });
                SameWindow = ReferenceEquals(a, manager.OpenOrActivate("tool", () => { Factories++; return new Window(); }));
                // CloseByKey must report success and leave nothing findable under the key.
                ClosedByKey = manager.CloseByKey("tool") && manager.Find("tool") is null;

                var dialog = new Window();
                var vetoed = false;
                // Only the first close request is cancelled, so the first Close is vetoed and the
                // second goes through.
                dialog.ClosingRequested += e => { if (!vetoed) { vetoed = true; e.Cancel = true; } };
                var task = manager.ShowDialogAsync<string>(dialog);
                dialog.Close("first");   // vetoed: the dialog stays and the result is dropped
                // The dialog task completes with "ok", the value of the close that was not vetoed.
                dialog.Close("ok");
                var dispatcher = main.Host!.Dispatcher!;
                // The UI thread's id is kept so the independent window can be shown to run on a
                // different managed thread.
                var uiThread = Environment.CurrentManagedThreadId;
                var independent = manager.OpenOnNewThreadAsync(() => new Div());
                // Once both the dialog result and the independent window are ready, the
                // continuation force-closes that window and posts shutdown back to the main
                // window's dispatcher.
                Task.WhenAll(task, independent).ContinueWith(async _ =>
                {
                    Result = task.Result;
                    OwnThread = independent.Result.RunsOnIndependentThread && independent.Result.ManagedThreadId != uiThread;
                    await independent.Result.CloseAsync(force: true);
                    dispatcher.Post(() => lifetime.Shutdown());
                });
            };
            lifetime.MainWindow = main;
        }
    }

    [Fact]
    public void WindowsOpenByKeyAndADialogReturnsTheValuePassedToClose()
    {
        // The configure callback gives the lifetime the platform and renderer factories used for
        // the window opened by OpenOnNewThreadAsync.
        AwAppBuilder.Run<DialogApp>(new HeadlessPlatform(), new SoftwareRenderBackend(), new TestTextEngine(), configure: lifetime =>
        {
            lifetime.IndependentPlatformFactory = () => new HeadlessPlatform();
            lifetime.IndependentRendererFactory = _ => new SoftwareRenderBackend();
        });
        Assert.Equal("ok", DialogApp.Result);
        Assert.Equal(1, DialogApp.Factories);
        Assert.True(DialogApp.SameWindow);
        Assert.True(DialogApp.ClosedByKey);
        Assert.True(DialogApp.OwnThread);
    }

    [Fact]
    public void TypingEditsTheFocusedInputAndTabMovesFocus()
    {
        Ref<Element> first = new(), second = new();
        using var h = new Harness(new Div { Children = { new Input { Ref = first }, new Input { Ref = second } } });
        // Focus reports whether the element took focus, and typed text then goes to that element.
        Assert.True(first.Current!.Focus());
        h.Window.TypeText("abc");
        // Typing three characters and then a Backspace leaves "ab"; Frames lets the input handle
        // the keys before Value is read.
        h.Window.TypeKey(PhysicalKey.Backspace);
        h.Frames();
        Assert.Equal("ab", ((InputElement)first.Current).Value);
        // Tab moves focus from the first input to the next one.
        h.Window.TypeKey(PhysicalKey.Tab);
        h.Frames();
        Assert.True(second.Current!.IsFocused);
    }

    sealed class Page(string name) : Component
    {
        protected override Node Build() => new Span(name);
    }

    [Fact]
    public void NavigatorPushReturnsTheValuePassedToPop()
    {
        var host = new NavigationHost
        {
            Routes = new RouteTable().Map("home", _ => new Page("home")).Map("detail", _ => new Page("detail")),
            InitialRoute = "home",
        };
        using var h = new Harness(host);
        var nav = host.Navigator;
        // Push returns a task that completes with the value later given to Pop.
        var result = nav.Push("detail");
        h.Frames();
        Assert.Equal("detail", nav.CurrentEntry!.Route);
        nav.Pop("picked");
        h.Frames();
        // Pump keeps the harness running until the push task completes, then returns its result.
        Assert.Equal("picked", h.Pump(result));
        Assert.Equal("home", nav.CurrentEntry!.Route);
    }

    /// <summary>
    /// Runs posted work at once on the calling thread and always grants access, so query and
    /// resource callbacks need no UI loop.
    /// </summary>
    sealed class InlineDispatcher : IDispatcher
    {
        public bool CheckAccess() => true;
        public void Post(Action action) => action();
    }

    [Fact]
    public async Task QueryRetriesAFailedFetchAndAMutationInvalidatesIt()
    {
        // A zero retry delay lets the single retry run straight after the first failure.
        using var client = new QueryClient(new ManualUIClock(), new InlineDispatcher()) { DefaultRetryDelay = (_, _) => TimeSpan.Zero };
        var calls = 0;
        using var query = client.UseQuery<int>("answer", async _ =>
        {
            await Task.Yield();
            // The first call throws; with RetryCount 1 the query tries once more, and the second
            // call returns 2.
            if (++calls == 1) throw new InvalidOperationException("flaky");
            return calls;
        }, new QueryOptions<int> { RetryCount = 1 });
        // The fetch completes asynchronously, so this polls for up to about a second (200 × 5 ms).
        for (var i = 0; i < 200 && !query.IsSuccess; i++) await Task.Delay(5);
        Assert.Equal(2, query.Data);

        // Doubling 21 gives 42, and on success the mutation invalidates "answer", so the query
        // fetches again and calls reaches 3.
        using var mutation = client.UseMutation<int, int>((x, _) => Task.FromResult(x * 2),
            new MutationOptions<int, int, object> { InvalidateQueryKeys = ["answer"] });
        mutation.Mutate(21);
        // Waits for both the mutation result and the refetch caused by the invalidation.
        for (var i = 0; i < 200 && (!mutation.IsSuccess || calls < 3); i++) await Task.Delay(5);
        Assert.Equal(42, mutation.Data);
        Assert.Equal(3, calls);
    }

    [Fact]
    public async Task AnInfiniteQueryAppendsPagesAndRefetchesThemAll()
    {
        using var client = new QueryClient(new ManualUIClock(), new InlineDispatcher());
        var fetched = new List<int>();
        // The first cursor is 0, and page p holds p*10 and p*10+1. The next-cursor function
        // returns the page count while fewer than three pages are loaded, giving 1, then 2, then
        // null.
        using var query = client.UseInfiniteQuery<int[], int?>("list", 0,
            (page, _) => { fetched.Add(page!.Value); return Task.FromResult(new[] { page.Value * 10, page.Value * 10 + 1 }); },
            (last, pages) => pages.Count < 3 ? pages.Count : null);
        // Waits for the first page, which is fetched on its own, before asking for more.
        for (var i = 0; i < 200 && query.Pages.Count == 0; i++) await Task.Delay(5);
        await query.FetchNextPageAsync();
        await query.FetchNextPageAsync();
        await query.FetchNextPageAsync();   // no cursor after the third page: nothing is fetched
        Assert.Equal([0, 1, 10, 11, 20, 21], query.Pages.SelectMany(p => p));
        Assert.False(query.HasNextPage);
        fetched.Clear();
        // Refetching reloads every page from the first cursor again, so fetched reads 0, 1, 2 in
        // order.
        await query.RefetchAsync();
        Assert.Equal([0, 1, 2], fetched);
    }

    [Fact]
    public async Task AResourceKeepsOnlyTheLatestLoadAndReportsFailures()
    {
        Reactive.CurrentThreadDispatcher = null;   // the state cell takes the thread's dispatcher; earlier hosts on this thread set one
        using var resource = new Resource<string>(new InlineDispatcher());
        var slow = new TaskCompletionSource<string>();
        // The first load is left pending while a second, faster load finishes.
        var first = resource.Load(_ => slow.Task);
        await resource.Load(_ => Task.FromResult("fast"));
        // Completing the older load afterwards must not overwrite the newer value.
        slow.SetResult("slow");
        await first;
        Assert.Equal("fast", resource.Value);
        // A faulted load sets IsFailure and keeps the exception in Error.
        await resource.Load(_ => Task.FromException<string>(new InvalidOperationException("down")));
        Assert.True(resource.IsFailure);
        Assert.Equal("down", resource.Error!.Message);
    }

    [Fact]
    public void CustomDrawingReachesTheCapturedFrame()
    {
        // The draw callback fills the content box red, and Measure fixes the surface at 30 by 30.
        var surface = new DrawingSurface(ctx => ctx.DrawingContext.FillRect(ctx.ContentBox, Color.FromRgba(255, 0, 0, 255)))
        {
            Measure = _ => new Size(30, 30),
        };
        using var h = new Harness(new Div { Children = { surface } });
        var shot = h.Host.CaptureSnapshot()!;
        // (15, 15) lies inside the 30-unit square, while (60, 15) lies past its right edge.
        Assert.True(Harness.IsRed(shot.GetPixel(15, 15)));
        Assert.False(Harness.IsRed(shot.GetPixel(60, 15)));
    }

    sealed class Patched : Component
    {
        public readonly Ref<Element> Label = new();
        protected override Node Build() => new Span("before") { Ref = Label };
    }

    [Fact]
    public void AMetadataUpdateRebuildsComponentsWithTheirOverride()
    {
        // The assembly holding AwApp must declare JalleDorMetadataUpdateHandler as its metadata
        // update handler, the hook that .NET hot reload calls.
        Assert.Contains(typeof(AwApp).Assembly.GetCustomAttributes<MetadataUpdateHandlerAttribute>(),
            a => a.HandlerType == typeof(JalleDorMetadataUpdateHandler));
        AppContext.SetSwitch(HotReloadFeature.SwitchName, true);
        var component = new Patched();
        using var h = new Harness(component);
        try
        {
            // The override builds a span reading "after" and reattaches the same Label ref, so the
            // new element can be found.
            HotReloadRegistry.RegisterBuildOverride(typeof(Patched), c => new Span("after") { Ref = ((Patched)c).Label });
            JalleDorMetadataUpdateHandler.UpdateApplication([typeof(Patched)]);
            // Runs two frames so that the rebuild requested by the update is processed before the
            // label is read.
            h.Frames(2);
            Assert.Equal("after", component.Label.Current!.TextContent);
        }
        finally
        {
            // The registry is static, so the override is removed even when an assert fails,
            // keeping it out of later tests.
            HotReloadRegistry.RemoveOverride(typeof(Patched));
        }
    }
    sealed class Keyed : Component
    {
        public readonly State<string[]> Items = new(["a", "b", "c"]);
        public readonly Ref<Element> Box = new();
        protected override Node Build()
        {
            var d = new Div { Ref = Box };
            // Each child is keyed by its item and is 10 units tall, so a child's Y is ten times
            // its index.
            foreach (var i in Items.Value) d.Children.Add(new Div { Key = i, Style = "height:10px" });
            return d;
        }
    }

    [Fact]
    public void ReorderingAndRemovingKeyedChildrenRelaysThemOut()
    {
        var list = new Keyed();
        using var h = new Harness(list);
        // Keeps the element for "c", at index 2 and Y 20, to show that the same element is moved
        // rather than replaced.
        var c = list.Box.Current!.Children[2];
        // Moving "c" to the front and dropping "b" puts c at Y 0 and leaves two 10-unit children,
        // for a box 20 tall.
        list.Items.Value = ["c", "a"];
        h.Frames();
        Assert.Equal(0, c.GetBoundingClientRect().Y);
        Assert.Equal(20, list.Box.Current!.GetBoundingClientRect().Height);
    }
    [Fact]
    public void ATapWaitsOutADoubleTapAndADoubleClickOrTwoTouchesFireOnlyTheDoubleTap()
    {
        var box = new Ref<Element>();
        int taps = 0, doubles = 0;
        using var h = new Harness(new Div { Ref = box, Style = "width:50px;height:50px", OnTap = _ => taps++, OnDoubleTap = _ => doubles++ });
        var clock = new ManualUIClock();
        // A manual clock replaces the root's clock, so tap timeouts pass only when the test
        // advances it.
        box.Current!.Root!.Clock = clock;
        box.Current.AddGestureRecognizer(new TapGestureRecognizer());
        box.Current.AddGestureRecognizer(new PanGestureRecognizer());
        box.Current.AddGestureRecognizer(new DoubleTapGestureRecognizer());
        // Each Tap sends a down and then an up at the box's centre, advancing the clock 80 ms
        // after each, 160 ms in all.
        void Tap(PointerType type, long id)
        {
            foreach (var t in new[] { RawPointerEventType.Down, RawPointerEventType.Up })
            {
                h.Window.SendPointer(new RawPointerEvent(t, type, id, new Point(25, 25), PointerButtons.Left,
                    t == RawPointerEventType.Up ? PointerButtons.None : PointerButtons.Left, KeyModifiers.None, clock.Now));
                clock.Advance(TimeSpan.FromMilliseconds(80));
            }
        }
        Tap(PointerType.Mouse, 1);
        // A lone tap is held back while a second tap could still arrive.
        Assert.Equal((0, 0), (taps, doubles));
        clock.Advance(TimeSpan.FromMilliseconds(300));
        // After a further 300 ms the held tap fires as a single tap.
        Assert.Equal((1, 0), (taps, doubles));
        // Two quick mouse taps make one double tap with no single tap. Two touches with different
        // pointer ids, 10 and 11, also pair into one, so doubles reaches 2 while taps stays at 1.
        Tap(PointerType.Mouse, 1); Tap(PointerType.Mouse, 1);
        Tap(PointerType.Touch, 10); Tap(PointerType.Touch, 11);
        // Advancing 2 s shows that no single tap was left waiting behind the double taps.
        clock.Advance(TimeSpan.FromSeconds(2));
        Assert.Equal((1, 2), (taps, doubles));
    }
    [Fact]
    public void DraggingAcrossTextSelectsIt()
    {
        var text = new Ref<Element>();
        using var h = new Harness(new SelectableTextBlock("hello world") { Ref = text });
        var r = text.Current!.GetBoundingClientRect();
        // Presses one unit inside the left edge, moves 50 units right and releases, with the left
        // button held until the release.
        foreach (var (type, x) in new[] { (RawPointerEventType.Down, r.X + 1), (RawPointerEventType.Move, r.X + 50), (RawPointerEventType.Up, r.X + 50) })
            h.Window.SendPointer(new RawPointerEvent(type, PointerType.Mouse, 1, new Point(x, r.Y + 5), PointerButtons.Left,
                type == RawPointerEventType.Up ? PointerButtons.None : PointerButtons.Left, KeyModifiers.None, TimeSpan.Zero));
        // The selection is kept on the host's root, and its text starts at the point where the
        // press landed.
        Assert.StartsWith("hel", h.Host.Root.Selection.SelectedText);
    }
}
