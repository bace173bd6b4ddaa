/*
 * Two tests drive the UI layer without a real window. One feeds a synthetic mouse drag into a pan
 * recognizer through a Harness and checks the phases the routed pan event reports. The other
 * cancels a pending next-page fetch of an infinite query and checks that no page is added. Send
 * sets Left as the changed button on every event, so a caller picks only the type, pointer id,
 * position and timestamp.
 */
using JalleDor.Graphics;
using JalleDor.Platform;
using JalleDor.Threading;

namespace JalleDor.UI.Tests;

public class GestureAndQueryTests
{
    /// <summary>
    /// Up reports no buttons still pressed, while Down and Move report Left held, which is what a
    /// drag looks like to the recognizer.
    /// </summary>
    static void Send(Harness h, RawPointerEventType type, long id, Point p, TimeSpan at) =>
        h.Window.SendPointer(new RawPointerEvent(type, PointerType.Mouse, id, p, PointerButtons.Left,
            type == RawPointerEventType.Up ? PointerButtons.None : PointerButtons.Left, KeyModifiers.None, at));

    [Fact]
    public void ARoutedPanEventCarriesItsPhase()
    {
        var box = new Ref<Element>();
        var phases = new List<GesturePhase>();
        using var h = new Harness(new Div { Ref = box, Style = "width:100px;height:50px", OnPan = e => phases.Add(e.Phase) });
        // The Ref is filled by the time the recognizer is attached, because the Harness
        // constructor has already run two frames.
        box.Current!.AddGestureRecognizer(new PanGestureRecognizer());
        Send(h, RawPointerEventType.Down, 1, new Point(10, 25), TimeSpan.Zero);
        Send(h, RawPointerEventType.Move, 1, new Point(40, 25), TimeSpan.FromMilliseconds(16));
        Send(h, RawPointerEventType.Move, 1, new Point(70, 25), TimeSpan.FromMilliseconds(32));
        Send(h, RawPointerEventType.Up, 1, new Point(70, 25), TimeSpan.FromMilliseconds(48));
        Assert.Equal(GesturePhase.Started, phases[0]);
        Assert.Contains(GesturePhase.Changed, phases);
        Assert.Equal(GesturePhase.Ended, phases[^1]);
    }

    /// <summary>
    /// Post runs the action at once on the calling thread, so query results land without a frame
    /// loop.
    /// </summary>
    sealed class InlineDispatcher : IDispatcher
    {
        public bool CheckAccess() => true;
        public void Post(Action action) => action();
    }

    [Fact]
    public async Task ACancelledNextPageFetchAddsNoPage()
    {
        using var client = new QueryClient(new ManualUIClock(), new InlineDispatcher());
        var second = new TaskCompletionSource<int[]>();
        // The next-page function returns pages.Count, so after page 0 the next parameter is 1,
        // which takes the pending second task.
        using var query = client.UseInfiniteQuery<int[], int?>("pages", 0,
            (page, ct) => page == 0 ? Task.FromResult(new[] { 0 }) : second.Task.WaitAsync(ct),
            (last, pages) => pages.Count);
        // Polls up to 200 times 5 ms, about one second, until the first page has arrived.
        for (var i = 0; i < 200 && query.Pages.Count == 0; i++) await Task.Delay(5);
        using var cts = new CancellationTokenSource();
        var fetch = query.FetchNextPageAsync(cts.Token);
        // Cancellation comes before the second page's result, so WaitAsync ends cancelled, and the
        // result set afterwards must not reach Pages.
        cts.Cancel();
        second.SetResult([1]);
        // The awaited fetch must complete without rethrowing, or the assertions below never run.
        await fetch;
        Assert.Single(query.Pages);
        Assert.False(query.IsFetching);
    }
}
