/*
 * Hosts a control on the headless platform with the software renderer and the test text engine,
 * and provides input helpers that send raw events to the headless window. Each helper runs one
 * frame afterwards so results can be read at once. Lookups walk the element tree from the root
 * element each time they are called, so they always see the latest render.
 */
using JalleDor.Headless;
using JalleDor.Platform;
using JalleDor.Render;
using JalleDor.Text.Testing;
using JalleDor.UI;

namespace JalleDor.Controls.Tests;

/// <summary>A host on the headless platform with the software renderer and the test text engine, as AwApp.CreateHost makes it.</summary>
sealed class Harness : IDisposable
{
    public readonly HeadlessPlatform Platform = new();
    public readonly UIHost Host;
    public HeadlessWindow Window => (HeadlessWindow)Host.Window;

    public Harness(Node root, int width = 400, int height = 300)
    {
        Host = AwApp.CreateHost(Platform, new WindowOptions { Size = new Size(width, height) },
            new SoftwareRenderBackend(), new TestTextEngine(), root);
        // Two frames let the root lay out and render before any test measures boxes or finds
        // elements.
        Frames(2);
    }

    /// <summary>Swaps the root's clock for a manual one, so timers (debounce, repeat) follow <see cref="Advance"/>.</summary>
    public ManualUIClock UseManualClock()
    {
        var clock = new ManualUIClock();
        Host.Root.Clock = clock;
        return clock;
    }

    public void Frames(int n = 1)
    {
        // Each frame is one platform frame run, which handles queued input, layout and rendering.
        for (var i = 0; i < n; i++) Platform.RunFrame();
    }

    /// <summary>The first element in tree order (overlays included) that matches.</summary>
    public Element Find(Func<Element, bool> match) => All().FirstOrDefault(match)
        ?? throw new InvalidOperationException("No element matches.");

    public IEnumerable<Element> All()
    {
        // A stack-based walk visits the tree depth-first in pre-order, lazily, so Find stops at
        // the first match.
        var stack = new Stack<Element>();
        stack.Push(Host.Root.RootElement);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            yield return e;
            // Children are pushed in reverse so the first child is popped and yielded first, which
            // keeps document order.
            for (var i = e.Children.Count - 1; i >= 0; i--) stack.Push(e.Children[i]);
        }
    }

    public Element ByClass(string name) => Find(e => e.HasClass(name));
    public Element ByPart(string part) => Find(e => e.GetAttribute("part") == part);

    public void Pointer(Element e, PointerButtons button = PointerButtons.Left)
    {
        var r = e.GetBoundingClientRect();
        // Clicks at the centre of the element's bounding box.
        var p = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
        Window.SendPointer(new RawPointerEvent(RawPointerEventType.Down, PointerType.Mouse, 1, p, button, button, KeyModifiers.None, TimeSpan.Zero));
        // The release follows the press 50 ms later with no buttons held, which makes a complete
        // click.
        Window.SendPointer(new RawPointerEvent(RawPointerEventType.Up, PointerType.Mouse, 1, p, button, PointerButtons.None, KeyModifiers.None, TimeSpan.FromMilliseconds(50)));
        Frames();
    }


    public void Key(PhysicalKey key, KeyModifiers modifiers = KeyModifiers.None)
    {
        // Sends the key through the window, so it goes to the element that has focus.
        Window.TypeKey(key, modifiers);
        Frames();
    }

    public void Type(string text)
    {
        Window.TypeText(text);
        Frames();
    }

    /// <summary>
    /// Disposing the host ends each test's UI, so every test holds its Harness in a using.
    /// </summary>
    public void Dispose() => Host.Dispose();
}
