/*
 * Checks the foundation value types: rectangle intersection and union with empty operands,
 * rounding float rectangles and sizes out to whole pixels, colour construction and hex parsing,
 * corner-radius clamping, and the dispatcher's thread check. VerifyAccess is driven through a
 * minimal ThreadDispatcher that grants access only to the thread id it was built with.
 */
using JalleDor.Threading;

namespace JalleDor.Foundation.Tests;

public class FoundationTests
{
    [Fact]
    public void IntersectAndUnionTreatEmptyRectsAsNothing()
    {
        var a = new Rect(0, 0, 10, 10);
        var b = new Rect(5, 5, 10, 10);
        // (0,0,10,10) and (5,5,10,10) overlap from 5 to 10 on both axes, which gives a 5x5 rect at
        // (5,5).
        Assert.Equal(new Rect(5, 5, 5, 5), a.Intersect(b));
        Assert.True(a.Intersect(new Rect(20, 20, 5, 5)).IsEmpty);
        Assert.Equal(Rect.FromLTRB(0, 0, 15, 15), a.Union(b));
        // A zero-size rect adds nothing to a union even when it lies far away, so a comes back
        // unchanged.
        Assert.Equal(a, a.Union(new Rect(100, 100, 0, 0)));
        Assert.Equal(a, Rect.Empty.Union(a));
    }

    [Fact]
    public void PixelRoundingCoversFractionalEdges()
    {
        // Left and top round down and right and bottom round up: 0.5 to 0, 1.2 to 1, 10.1 to 11
        // and 2.9 to 3.
        Assert.Equal(PixelRect.FromLTRB(0, 1, 11, 3), PixelRect.RoundOut(Rect.FromLTRB(0.5f, 1.2f, 10.1f, 2.9f)));
        Assert.True(PixelRect.RoundOut(Rect.Empty).IsEmpty);
        Assert.True(default(PixelRect).IsEmpty);
        // 100.5 × 1.5 = 150.75 rounds up to 151, and 1.2 × 1.5 = 1.8 rounds up to 2.
        Assert.Equal(new PixelSize(151, 2), PixelSize.FromSize(new Size(100.5f, 1.2f), 1.5));
    }

    [Fact]
    public void ColorsAreStraightFloatsFromBytes()
    {
        var c = Color.FromRgba(255, 0, 51, 128);
        Assert.Equal(new Color(1f, 0f, 0.2f, 128 / 255f), c);
        Assert.NotEqual(c, c.WithAlpha(1));
        Assert.True(Color.TryParse("#f80", out var orange));
        Assert.Equal(Color.FromRgb(255, 136, 0), orange);
        Assert.False(Color.TryParse("#12345", out _));
    }

    [Fact]
    public void OversizedCornerRadiiShrinkToFitTheirSides()
    {
        // A radius of 9999 shrinks to half of the 30-unit height, which is 15, so both ends become
        // semicircles.
        var pill = new RoundRect(new Rect(10, 10, 100, 30), 9999);
        Assert.Equal(15f, pill.TopLeft.Width, 3);
        Assert.Equal(15f, pill.BottomRight.Height, 3);
        Assert.Equal(new Size(4, 4), new RoundRect(new Rect(0, 0, 40, 40), 4).TopRight);
    }

    [Fact]
    public void VerifyAccessThrowsOffTheDispatcherThread()
    {
        IDispatcher dispatcher = new ThreadDispatcher(Environment.CurrentManagedThreadId);
        dispatcher.VerifyAccess();
        Exception? error = null;
        // Record.Exception captures the throw on the second thread, so the assertion runs on the
        // test thread after Join.
        var thread = new Thread(() => error = Record.Exception(dispatcher.VerifyAccess));
        thread.Start();
        thread.Join();
        Assert.IsType<InvalidOperationException>(error);
    }

    private sealed class ThreadDispatcher(int threadId) : IDispatcher
    {
        public bool CheckAccess() => Environment.CurrentManagedThreadId == threadId;
        /// <summary>
        /// Post runs the action inline, and the test relies only on CheckAccess.
        /// </summary>
        public void Post(Action action) => action();
    }
}
