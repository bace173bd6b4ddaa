/*
 * Builds a host on the headless platform with the software renderer and the test text engine. It
 * also gives tests helpers to run frames, wait on tasks, click elements and classify pixels. The
 * constructor runs two frames so that layout and refs are in place before a test reads them. Every
 * helper after that drives the same Platform, so frames advance only when a test asks for them.
 */
using JalleDor.Graphics;
using JalleDor.Headless;
using JalleDor.Platform;
using JalleDor.Render;
using JalleDor.Text.Testing;

namespace JalleDor.UI.Tests;

/// <summary>A host on the headless platform with the software renderer, as AwApp.CreateHost makes it.</summary>
sealed class Harness : IDisposable
{
    public readonly HeadlessPlatform Platform = new();
    public readonly UIHost Host;
    /// <summary>
    /// The cast holds because the host is always created on the headless platform.
    /// </summary>
    public HeadlessWindow Window => (HeadlessWindow)Host.Window;

    public Harness(Node root, string? css = null, int width = 200, int height = 100)
    {
        // A null css passes an empty sheet list; otherwise one parsed sheet is passed.
        Host = AwApp.CreateHost(Platform, new WindowOptions { Size = new Size(width, height) },
            new SoftwareRenderBackend(), new TestTextEngine(), root,
            css is null ? [] : [JalleDor.Css.StyleSheet.Parse(css)]);
        Frames(2);
    }

    public void Frames(int n = 1)
    {
        for (var i = 0; i < n; i++) Platform.RunFrame();
    }

    /// <summary>Runs frames until the task completes (the work it waits for runs on this thread).</summary>
    public T Pump<T>(Task<T> task)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        // After 20 seconds of wall time it stops pumping, and GetResult then waits on the task or
        // rethrows its failure.
        while (!task.IsCompleted && DateTime.UtcNow < until) { Platform.RunFrame(); Thread.Sleep(2); }
        return task.GetAwaiter().GetResult();
    }

    public void Click(Element e)
    {
        var r = e.GetBoundingClientRect();
        // Presses at the centre of the bounding box; for example, a rect at (10,10) of 40x30 is
        // clicked at (30,25).
        var p = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        Window.SendPointer(new RawPointerEvent(RawPointerEventType.Down, PointerType.Mouse, 1, p, PointerButtons.Left, PointerButtons.Left, KeyModifiers.None, TimeSpan.Zero));
        Window.SendPointer(new RawPointerEvent(RawPointerEventType.Up, PointerType.Mouse, 1, p, PointerButtons.Left, PointerButtons.None, KeyModifiers.None, TimeSpan.FromMilliseconds(50)));
        Frames();
    }

    /// <summary>
    /// The thresholds tolerate antialiasing and blending: only a near-opaque, near-pure red counts.
    /// </summary>
    public static bool IsRed(Color c) => c.R > 0.9f && c.G < 0.1f && c.B < 0.1f && c.A > 0.9f;

    public void Dispose() => Host.Dispose();
}
