/*
 * Each test mounts a small element tree and style sheet in a Harness, then checks layout rects,
 * hit tests or pixels of a captured frame. Red is the marker colour throughout. RedPixels counts
 * red pixels in a rect clamped to the bitmap, and RedAtCentre probes the single pixel at a box's
 * centre. Most assertions therefore ask whether red appears where a feature should paint and
 * nowhere else. Tests whose content loads off the UI thread run frames in a bounded loop until the
 * expected red shows, and only then assert.
 */
using JalleDor.Platform;
using JalleDor.Graphics;
using JalleDor.Svg;

namespace JalleDor.UI.Tests;

/// <summary>Styling, layout and painting as a frame captures them (the box font draws each glyph as a filled box).</summary>
public class RenderingTests
{
    /// <summary>
    /// The rect is clamped to the bitmap and its bounds truncated to ints, so only pixels inside
    /// the shot are counted; for example, Left -5 and Right 12.7 scan x from 0 to 11.
    /// </summary>
    static int RedPixels(Bitmap shot, Rect r)
    {
        int n = 0;
        for (int y = (int)MathF.Max(0, r.Top); y < (int)MathF.Min(shot.Height, r.Bottom); y++)
            for (int x = (int)MathF.Max(0, r.Left); x < (int)MathF.Min(shot.Width, r.Right); x++)
                if (Harness.IsRed(shot.GetPixel(x, y))) n++;
        return n;
    }

    [Fact]
    public void ButtonTextTakesTheColourOfItsStyleSheet()
    {
        var button = new Ref<Element>();
        using var h = new Harness(new Div { Children = { new Button("WW") { Ref = button } } },
            "button { color: red; font-size: 16px; background: white; border: none; }");
        var shot = h.Host.CaptureSnapshot()!;
        var r = button.Current!.GetBoundingClientRect();
        Assert.True(r.Width > 0 && r.Height > 0);
        // More than 50 red pixels means the text's glyph boxes took the style sheet's colour, not
        // just a stray edge.
        Assert.True(RedPixels(shot, r) > 50);
        // Nothing red outside the button.
        Assert.Equal(0, RedPixels(shot, new Rect(r.Right + 1, 0, shot.Width, shot.Height)));
    }

    [Fact]
    public void ASubtreeCaptureKeepsTranslucentPixelsPremultipliedOnce()
    {
        var box = new Ref<Element>();
        // The background is red at half alpha. Red read back near 1 with alpha near 0.5 means the
        // colour was premultiplied once and undone once; a second premultiply would leave red near
        // 0.5.
        using var h = new Harness(new Div { Ref = box, Style = "width: 20px; height: 20px; background: rgba(255, 0, 0, 0.5)" });
        var shot = h.Host.CaptureSubtreeSnapshot(box.Current!)!;
        var c = shot.GetPixel(10, 10);
        Assert.InRange(c.A, 0.49f, 0.51f);
        Assert.InRange(c.R, 0.98f, 1f);
        Assert.Equal(0f, c.G + c.B);
    }

    /// <summary>
    /// A zero width reads as false, so an element that has not been laid out yet, such as an image
    /// still loading, never passes on a stray pixel.
    /// </summary>
    static bool RedAtCentre(Bitmap shot, Ref<Element> e)
    {
        var r = e.Current!.GetBoundingClientRect();
        return r.Width > 0 && Harness.IsRed(shot.GetPixel((int)(r.X + r.Width / 2), (int)(r.Y + r.Height / 2)));
    }

    [Fact]
    public void ImagesSvgAndPaintSurfacesPaintTheirContent()
    {
        // 4x4 pixels of four bytes each; the loop sets R and A to 255 and leaves G and B at 0,
        // giving opaque red.
        var pixels = new byte[4 * 4 * 4];
        for (int i = 0; i < pixels.Length; i += 4) { pixels[i] = 255; pixels[i + 3] = 255; }
        var red = Bitmap.FromRgbaUnpremultiplied(pixels, new PixelSize(4, 4));
        var svg = SvgDocument.Parse("<svg xmlns='http://www.w3.org/2000/svg' width='20' height='20'><rect width='20' height='20' fill='red'/></svg>");
        // gap is a Div, so it takes its 10x20 size from the .row > div rule and paints nothing; it
        // serves as the negative control between the image and the SVG.
        Ref<Element> image = new(), vector = new(), surface = new(), gap = new();
        using var h = new Harness(new Div
        {
            Class = "row",
            Children =
            {
                new Image { Source = ImageSource.FromBytes(JalleDor.Imaging.PngCodec.Encode(red)), Width = 20, Height = 20, Ref = image },
                new Div { Ref = gap },
                new Svg(svg) { Width = 20, Height = 20, Ref = vector },
                new PaintSurface((dc, r) => dc.FillRect(new Rect(0, 0, r.Width, r.Height), new Color(1, 0, 0, 1))) { Width = 30, Height = 20, Ref = surface },
            }
        }, ".row { display: flex; gap: 10px; } .row > div { width: 10px; height: 20px; }");
        // The PNG decodes off the UI thread; frames run until it is in.
        for (int i = 0; i < 400 && !RedAtCentre(h.Host.CaptureSnapshot()!, image); i++) { h.Frames(); Thread.Sleep(5); }
        var shot = h.Host.CaptureSnapshot()!;
        Assert.True(RedAtCentre(shot, image));
        Assert.True(RedAtCentre(shot, vector));
        Assert.True(RedAtCentre(shot, surface));
        // The gap's centre must stay unpainted, so neither neighbour may spill into the 10px flex
        // gap beside it.
        Assert.False(RedAtCentre(shot, gap));
    }

    [Fact]
    public void SvgImagesDrawTheirTextWithTheTextEngine()
    {
        var image = new Ref<Element>();
        // The text is the only red in the SVG, so any red pixels can only come from glyphs the
        // text engine drew.
        var svg = "<svg xmlns='http://www.w3.org/2000/svg' width='60' height='20'><text x='0' y='16' font-size='16' fill='red'>WWW</text></svg>";
        using var h = new Harness(new Div { Children = { new Image { Source = ImageSource.FromBytes(System.Text.Encoding.UTF8.GetBytes(svg)), Ref = image } } });
        // Polls up to 400 frames, 5 ms apart, until any red shows in the SVG's 60x20 area at the
        // origin.
        for (int i = 0; i < 400 && RedPixels(h.Host.CaptureSnapshot()!, new Rect(0, 0, 60, 20)) == 0; i++) { h.Frames(); Thread.Sleep(5); }
        // Three box glyphs of 16 x 15.
        Assert.True(RedPixels(h.Host.CaptureSnapshot()!, image.Current!.GetBoundingClientRect()) > 600);
    }

    [Fact]
    public void EachChildOfAFlexContainerIsAnItemOfItsOwn()
    {
        Ref<Element> a = new(), b = new();
        // The span's top must meet the button's bottom within half a pixel.
        using var h = new Harness(new Div { Style = "display: flex; flex-direction: column", Children = { new Button("a") { Ref = a }, new Span("b") { Ref = b } } });
        var ra = a.Current!.GetBoundingClientRect();
        // Stacked, not set side by side on one line.
        Assert.Equal(ra.Bottom, b.Current!.GetBoundingClientRect().Top, 0.5f);
    }

    [Fact]
    public void AnInlineReplacedBoxSitsOnTheBaselineOfItsLine()
    {
        // The paint callback draws nothing; only the surface's rect is checked.
        var surface = new Ref<Element>();
        // The expected rect takes x and y from the 10px padding and its 40x30 size from Width and
        // Height.
        using var h = new Harness(new Div { Children = { new PaintSurface((dc, r) => { }) { Width = 40, Height = 30, Ref = surface } } },
            "div { padding: 10px; font-size: 16px; }");
        // Taller than the strut: its bottom is the baseline and its top the line's top.
        Assert.Equal(new Rect(10, 10, 40, 30), surface.Current!.GetBoundingClientRect());
    }

    [Fact]
    public void AGpuViewportGetsItsSurfaceAndFramesFromTheGpuBackend()
    {
        // The host is built directly rather than through Harness, so a GPU backend over a stub
        // device replaces the software renderer.
        var platform = new JalleDor.Headless.HeadlessPlatform();
        JalleDor.UI.GpuViewportReadyEventArgs? ready = null;
        int ticks = 0;
        using var host = AwApp.CreateHost(platform, new JalleDor.Platform.WindowOptions { Size = new Size(200, 100) },
            new JalleDor.Render.Gpu.GpuRenderBackend(new JalleDor.Render.StubGpu.StubGpuDevice()), new JalleDor.Text.Testing.TestTextEngine(),
            new GpuViewport { Width = 40, Height = 30, ContinuousRendering = true, OnInteropReady = e => ready = e, OnRenderTick = _ => ticks++ });
        // After four frames the interop event must have reported the viewport's 40x30 pixel size,
        // and continuous rendering must have ticked more than once.
        for (int i = 0; i < 4; i++) platform.RunFrame();
        Assert.Equal(new PixelSize(40, 30), ready!.PixelSize);
        Assert.True(ticks > 1);
    }

    [Fact]
    public void ANativeViewHostPlacesItsViewOverItsBox()
    {
        var host = new Ref<Element>();
        using var h = new Harness(new Div { Children = { new NativeViewHost(new JalleDor.Platform.NativeViewHandle(42)) { Width = 40, Height = 30, Ref = host } } },
            "div { padding: 10px; }");
        // The window's manager must hold exactly one active slot, whose last layout matches the
        // element's client rect and is visible.
        var slot = Assert.Single(h.Window.NativeViewHostManager.ActiveSlots);
        Assert.Equal(host.Current!.GetBoundingClientRect(), slot.LastLayout!.Value.Bounds);
        Assert.True(slot.LastLayout.Value.IsVisible);
    }

    [Fact]
    public void ABrokenImageShowsItsAltText()
    {
        var image = new Ref<Element>();
        // The path does not exist, so the load fails and the image falls back to its alt text in
        // the div's red 16px font.
        using var h = new Harness(new Div { Children = { new Image { Source = ImageSource.FromFile("/nonexistent/missing.png"), Alt = "WWW", Ref = image } } },
            "div { color: red; font-size: 16px; }");
        // The file load fails off the UI thread; frames run until its result is in.
        for (int i = 0; i < 400 && image.Current!.GetBoundingClientRect().Width == 0; i++) { h.Frames(); Thread.Sleep(5); }
        var shot = h.Host.CaptureSnapshot()!;
        // More than 300 red pixels inside the image's own rect means the alt glyphs paint within
        // the box, which the loop waited on to gain width.
        Assert.True(RedPixels(shot, image.Current!.GetBoundingClientRect()) > 300);
    }

    [Fact]
    public void ListItemsDrawTheirMarkerOutsideTheBox()
    {
        var item = new Ref<Element>();
        // The 40px left margin leaves a strip left of the border box, and that strip is where the
        // red marker is looked for.
        using var h = new Harness(new Div { Class = "li", Ref = item, Children = { new Span("x") } },
            ".li { display: list-item; margin-left: 40px; color: red; font-size: 16px; }");
        var shot = h.Host.CaptureSnapshot()!;
        var r = item.Current!.GetBoundingClientRect();
        // The border box starts at x 40, so everything red to its left can only be the marker.
        Assert.Equal(40, r.X, 0.5f);
        // The disc sits left of the border box.
        Assert.True(RedPixels(shot, new Rect(0, r.Y, r.X, r.Height)) > 0);
    }

    [Fact]
    public void AListStyleImageReplacesTheBullet()
    {
        var item = new Ref<Element>();
        using var h = new Harness(new Div { Class = "li", Ref = item, Children = { new Span("x") } },
            ".li { display: list-item; margin-left: 40px; color: blue; font-size: 16px; list-style-image: " +
            "url(\"data:image/svg+xml,%3Csvg xmlns='http://www.w3.org/2000/svg' width='10' height='10'%3E%3Crect width='10' height='10' fill='red'/%3E%3C/svg%3E\"); }");
        // Waits until red shows in the 40px margin strip of the first 20 rows; only the list-style
        // image can paint red there, because the text is blue. Pixel (35,7) is 5px left of x 40,
        // inside a 10px image ending at that edge.
        for (int i = 0; i < 400 && RedPixels(h.Host.CaptureSnapshot()!, new Rect(0, 0, 40, 20)) == 0; i++) { h.Frames(); Thread.Sleep(5); }
        // The 10x10 image ends at the border box's left edge.
        Assert.True(Harness.IsRed(h.Host.CaptureSnapshot()!.GetPixel(35, 7)));
    }

    [Fact]
    public void StackingContextsPaintInZIndexOrder()
    {
        // In document order top comes before low. Top is red at z-index 2 over x 0 to 40, and low
        // is blue at z-index 1 over x 20 to 60, so they overlap between x 20 and 40. Flow stays in
        // flow at x 60 to 90 with z-index -1 inside the ctx context.
        using var h = new Harness(new Div { Class = "ctx", Children = { new Div { Class = "top" }, new Div { Class = "low" }, new Div { Class = "flow" } } },
            ".ctx { position: relative; z-index: 0; width: 100px; height: 60px; background: white; } .top, .low { position: absolute; top: 0; width: 40px; height: 40px; } " +
            ".top { left: 0; z-index: 2; background: red; } .low { left: 20px; z-index: 1; background: blue; } " +
            ".flow { position: relative; z-index: -1; margin-left: 60px; width: 30px; height: 30px; background: red; }");
        var shot = h.Host.CaptureSnapshot()!;
        // Where the two overlap the higher z-index wins, whatever the document order.
        Assert.True(Harness.IsRed(shot.GetPixel(30, 20)));
        // x 50 is covered only by low, so it must be blue.
        Assert.True(shot.GetPixel(50, 20).B > 0.9f);
        // A negative z-index paints above its context's own background.
        Assert.True(Harness.IsRed(shot.GetPixel(70, 15)));
    }

    [Fact]
    public void LinearGradientsRunFromTheirFirstToTheirLastStop()
    {
        using var h = new Harness(new Div(), "div { width: 100px; height: 100px; background: linear-gradient(red, blue); }",
            width: 100, height: 100);
        var shot = h.Host.CaptureSnapshot()!;
        // The gradient's default direction runs top to bottom, so row 1 is red, row 98 is blue and
        // row 50 is a mix.
        Color top = shot.GetPixel(50, 1), middle = shot.GetPixel(50, 50), bottom = shot.GetPixel(50, 98);
        Assert.True(top.R > 0.9f && top.B < 0.1f);
        Assert.True(bottom.B > 0.9f && bottom.R < 0.1f);
        Assert.InRange(middle.R, 0.3f, 0.7f);
    }

    [Fact]
    public void APausedAnimationShowsItsKeyframesAtItsDelay()
    {
        // Paused 5s into a 10s animation: half way from red to blue.
        using var h = new Harness(new Div(), "@keyframes k { from { background-color: red; } to { background-color: blue; } } " +
            "div { width: 50px; height: 50px; animation: k 10s linear -5s paused; }");
        // Because the animation is paused, frames do not advance it, so the sample does not depend
        // on how many frames the harness has run.
        var c = h.Host.CaptureSnapshot()!.GetPixel(10, 10);
        Assert.InRange(c.R, 0.3f, 0.8f);
        Assert.InRange(c.B, 0.3f, 0.8f);
    }

    /// <summary>
    /// Build reads On.Value, so setting it rebuilds the div with the extra on class, and Box then
    /// refers to the rebuilt element.
    /// </summary>
    sealed class Toggle : Component
    {
        public readonly State<bool> On = new(false);
        public readonly Ref<Element> Box = new();
        protected override Node Build() => new Div { Class = On.Value ? "b on" : "b", Ref = Box };
    }

    [Fact]
    public void ATransitionStartsFromTheOldValue()
    {
        var toggle = new Toggle();
        using var h = new Harness(toggle, ".b { width: 50px; height: 50px; background-color: red; transition: background-color 10s linear; } .b.on { background-color: blue; }");
        toggle.On.Value = true;
        // Two frames are enough to apply the rebuild and the style change, and they are far
        // shorter than the 10s transition.
        h.Frames(2);
        Assert.True(toggle.Box.Current!.HasClass("on"));
        // Ten seconds from red to blue: just after the change the box is still nearly red.
        var c = h.Host.CaptureSnapshot()!.GetPixel(10, 10);
        Assert.True(c.R > 0.8f && c.B < 0.3f);
    }

    [Fact]
    public void InAPreserve3dContextTheNearerPlaneIsOnTop()
    {
        Ref<Element> near = new(), far = new();
        // Under a 300px perspective, near is translated 50px toward the viewer and far 50px away;
        // both cover the 60px square at the origin that contains (30,30).
        using var h = new Harness(new Div { Class = "ctx", Children = { new Div { Class = "near", Ref = near }, new Div { Class = "far", Ref = far } } },
            ".ctx { transform-style: preserve-3d; perspective: 300px; width: 100px; height: 100px; position: relative; } " +
            ".near, .far { position: absolute; left: 0; top: 0; width: 60px; height: 60px; } " +
            ".near { background: red; transform: translateZ(50px); } .far { background: blue; transform: translateZ(-50px); }");
        // The far plane comes later in the document, yet the near one covers it.
        Assert.True(Harness.IsRed(h.Host.CaptureSnapshot()!.GetPixel(30, 30)));
        // Hit testing must agree with paint depth and return near, not far, which comes later in
        // the document.
        Assert.Same(near.Current, h.Host.Pipeline.HitTest(new Point(30, 30)));
    }

    [Fact]
    public void HitTestingFollowsATransformedBox()
    {
        var diamond = new Ref<Element>();
        // The box spans x 100 to 160 and y 0 to 60, centred at (130,30). Rotated 45 degrees about
        // that centre, its corners lie about 42.4px from the centre on the axes. Point (102,2) is
        // 28px off on both axes, a sum of 56, which is beyond 42.4, so it falls outside the
        // diamond.
        using var h = new Harness(new Div { Children = { new Span("x"), new Div { Class = "d", Ref = diamond } } },
            ".d { position: absolute; left: 100px; top: 0; width: 60px; height: 60px; background: red; transform: rotate(45deg); }");
        Assert.Same(diamond.Current, h.Host.Pipeline.HitTest(new Point(130, 30)));
        // A corner of the unrotated box lies outside the diamond.
        Assert.NotSame(diamond.Current, h.Host.Pipeline.HitTest(new Point(102, 2)));
    }

    [Fact]
    public void ScrollingMovesTheChildrenOfTheScroller()
    {
        var scroller = new Ref<Element>();
        var child = new Ref<Element>();
        using var h = new Harness(new Div
        {
            Class = "s", Ref = scroller,
            Children = { new Div { Class = "c", Ref = child } }
        }, ".s { height: 50px; overflow: auto; padding: 5px; } .c { height: 200px; }");
        var before = child.Current!.GetBoundingClientRect();
        // The scroller's 5px top padding puts the child at y 5 before any scroll.
        Assert.Equal(5, before.Y, 0.5f);
        scroller.Current!.ScrollController.JumpTo(0, 30);
        h.Frames(2);
        // Scrolling by 30 moves the child to 5 minus 30, that is -25.
        Assert.Equal(-25, child.Current.GetBoundingClientRect().Y, 0.5f);
    }
    [Fact]
    public void TheWheelScrollsAScrollerNothingHasTouched()
    {
        var scroller = new Ref<Element>();
        using var h = new Harness(new Div { Ref = scroller, Style = "height:50px;overflow:auto", Children = { new Div { Style = "height:200px" } } });
        // A 200px child in a 50px scroller gives a 150px range, and five notches must end exactly
        // at that 150px maximum; the loop allows up to 30 frames, 10 ms apart, for the scroll to
        // settle.
        h.Window.WheelNotches(new Point(20, 20), 5);
        for (var i = 0; i < 30 && scroller.Current!.ScrollController.OffsetY < 150; i++) { h.Frames(); Thread.Sleep(10); }
        Assert.Equal(150, scroller.Current!.ScrollController.OffsetY, 0.5);
    }
    [Fact]
    public void AVerticalTouchDragScrollsTheScroller()
    {
        var scroller = new Ref<Element>();
        using var h = new Harness(new Div { Ref = scroller, Style = "height:50px;overflow:auto", Children = { new Div { Style = "height:200px" } } });
        // Touch pointer 5 goes down at y 45 and moves up 10px every 16 ms to y 5, a 40px upward
        // drag. No Up is sent, so the offset must exceed 20 while the drag is still in progress.
        for (var i = 0; i <= 4; i++)
            h.Window.SendPointer(new RawPointerEvent(i == 0 ? RawPointerEventType.Down : RawPointerEventType.Move, PointerType.Touch, 5,
                new Point(20, 45 - i * 10), PointerButtons.Left, PointerButtons.Left, KeyModifiers.None, TimeSpan.FromMilliseconds(i * 16)));
        Assert.True(scroller.Current!.ScrollController.OffsetY > 20);
    }
    [Fact]
    public void AStickyBoxStaysAtTheTopOfItsScroller()
    {
        Ref<Element> scroller = new(), header = new();
        using var h = new Harness(new Div
        {
            Ref = scroller, Style = "height:50px;overflow:auto",
            Children = { new Div { Style = "height:30px" }, new Div { Ref = header, Style = "position:sticky;top:0;height:10px" }, new Div { Style = "height:200px" } }
        });
        // The header starts 30px down, and scrolling by 100 would put it at -70; sticky top:0 must
        // instead hold it at the scroller's top, which is y 0.
        scroller.Current!.ScrollController.JumpTo(0, 100);
        h.Frames(2);
        Assert.Equal(0, header.Current!.GetBoundingClientRect().Y, 0.5f);
    }
    /// <summary>
    /// Each row is keyed by its value, so a rebuild can match the existing rows when a new one is
    /// put in front of them.
    /// </summary>
    sealed class Prepending : Component
    {
        public readonly State<int[]> Items = new([1, 2, 3, 4, 5, 6]);
        public readonly Ref<Element> Scroller = new();
        protected override Node Build()
        {
            var d = new Div { Ref = Scroller, Style = "height:50px;overflow:auto" };
            foreach (var i in Items.Value) d.Children.Add(new Div { Key = i, Style = "height:20px" });
            return d;
        }
    }

    [Fact]
    public void AScrollerAtItsTopShowsWhatIsAddedAboveIt()
    {
        var list = new Prepending();
        using var h = new Harness(list);
        // The new array puts 0 before the current items, adding one 20px row above all the others.
        list.Items.Value = [0, .. list.Items.Peek()];
        h.Frames(2);
        // The scroller was at offset 0 before the change and must stay at 0, so the new first row
        // is the one shown.
        Assert.Equal(0, list.Scroller.Current!.ScrollController.OffsetY);
    }

    [Fact]
    public void APositionedChildOfATransformedBoxInsideAClipIsPainted()
    {
        // The outer div clips at 400px. The flex row is translated left by its own 400px width,
        // which moves the red first item out of view and brings the green second item to x 0
        // through 400.
        using var h = new Harness(new Div { Style = "width:400px;overflow:clip", Children = { new Div { Style = "display:flex;width:100%;transform:translateX(-100%)", Children = {
            new Div { Style = "flex:0 0 100%;height:30px;background:red;position:relative" },
            new Div { Style = "flex:0 0 100%;height:30px;background:#00ff00;position:relative" } } } } }, width: 400, height: 300);
        h.Frames(3);
        var c = h.Host.CaptureSnapshot()!.GetPixel(200, 15);
        // Pixel (200,15) must be green: the relatively positioned second item is painted inside
        // the clip despite its transformed parent.
        Assert.True(c.G > 0.9f && c.R < 0.1f);
    }
}
