/*
 * Records display lists through a DrawingContext, renders them with the software backend and reads
 * the pixels back as BGRA bytes to check exact colours at chosen points. Many tests compare two
 * renders that should agree: scalar against SIMD kernels, helper-thread bands against one thread,
 * cached round clips against path clips, and shapes cut by the target edge against the same shapes
 * drawn whole. Other tests run the GPU backend on StubGpuDevice and read its draw, submission and
 * degradation reports. Colours are float RGBA, so opaque red reads back as 0, 0, 255, 255.
 */
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Render.Gpu;
using JalleDor.Render.Raster;
using JalleDor.Render.StubGpu;
using JalleDor.Scene;
using JalleDor.Text.Testing;

namespace JalleDor.Render.Tests;

public class RenderTests
{
    private static readonly Color Red = new(1, 0, 0, 1);

    private static DisplayList Record(Action<DrawingContext> draw)
    {
        // Finish takes the list before the context is disposed at the end of the using scope.
        using var dc = new DrawingContext();
        draw(dc);
        return dc.Finish();
    }

    private static byte[] Render(DisplayList list, int width = 100, int height = 100, RenderOptions? options = null, double scale = 1.0)
    {
        // A single raster thread makes this the one-thread reference that the banded render is
        // compared against.
        using var target = new SoftwareRenderBackend { RasterThreads = 1 }.CreateOffscreenTarget(new PixelSize(width, height), scale);
        target.Render(list, options ?? new RenderOptions(Color.Transparent));
        // The buffer holds width × height × 4 bytes, read back in Bgra8888 order for any target
        // format.
        var pixels = new byte[width * height * 4];
        target.ReadPixels(new PixelRect(0, 0, width, height), pixels, PixelFormat.Bgra8888);
        return pixels;
    }

    /// <summary>
    /// Returns the four BGRA bytes of one pixel, and width must match the buffer's row width. For
    /// example, pixel (10, 10) in a buffer 100 wide starts at byte (10 × 100 + 10) × 4 = 4040.
    /// </summary>
    private static byte[] Pixel(byte[] pixels, int x, int y, int width = 100) => pixels.AsSpan((y * width + x) * 4, 4).ToArray();

    [Fact]
    public void FillRect_on_an_offscreen_target_reads_back_as_bgra()
    {
        var pixels = Render(Record(dc => dc.FillRect(new Rect(0, 0, 50, 50), Red)));
        // Red (1, 0, 0, 1) reads back as blue 0, green 0, red 255 and alpha 255, while the
        // transparent clear outside the 50 px square leaves all four bytes at zero.
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 10, 10));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(pixels, 80, 80));
    }

    /// <summary>A surface over a bitmap, as a platform backend exposes its window memory.</summary>
    private sealed class BitmapSurface(Bitmap bitmap) : NativeSurface, IFramebufferSurface, ILockedFramebuffer
    {
        public override PixelSize Size => bitmap.Size;
        public override double Scale => 1.0;
        /// <summary>
        /// Lock returns the surface itself, so the renderer writes straight into the bitmap's
        /// memory; Dispose does nothing because the test owns the bitmap.
        /// </summary>
        public ILockedFramebuffer Lock() => this;
        public nint Address => bitmap.Address;
        public int RowBytes => bitmap.RowBytes;
        public PixelFormat Format => bitmap.Format;
        public void Dispose() { }
    }

    [Fact]
    public void A_framebuffer_surface_target_draws_into_the_surface_memory()
    {
        using var memory = new Bitmap(new PixelSize(100, 100), PixelFormat.Bgra8888);
        using var target = new SoftwareRenderBackend().CreateRenderTarget(new BitmapSurface(memory));
        target.Render(Record(dc => dc.FillRect(new Rect(0, 0, 50, 50), Red)), new RenderOptions(Color.Transparent));
        // At 4 bytes per pixel, byte 40 of row 10 is pixel 10, inside the square, and byte 320 of
        // row 80 is pixel 80, outside it.
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, memory.GetRow(10).Slice(40, 4).ToArray());
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, memory.GetRow(80).Slice(320, 4).ToArray());
    }

    /// <summary>A list touching every kernel: antialiased paths and strokes, gradients, translucent
    /// fills, round clips, a blurred shadow, an image and a layer with opacity.</summary>
    private static DisplayList RichList()
    {
        var image = new Bitmap(new PixelSize(8, 8), PixelFormat.Bgra8888);
        image.Clear(new Color(0, 0.5f, 1, 1));
        // Setting one byte of row 3 makes the image non-uniform, so image sampling shows up in the
        // compared pixels; byte 13 falls in pixel 3.
        image.GetRow(3)[13] = 255;
        var stops = new[] { new GradientStop(0, Red), new GradientStop(1, new Color(0, 0, 1, 0.5f)) };
        return Record(dc =>
        {
            dc.FillRect(new Rect(0, 0, 300, 200), new Color(1, 1, 1, 1));
            // The fractional edges at 10.3 and 5.7 give partial coverage, so the antialiasing
            // kernels take part.
            dc.FillRect(new Rect(10.3f, 5.7f, 280, 40), new Paint(new LinearGradientBrush(new Point(0, 0), new Point(300, 0), stops)));
            dc.FillCircle(new Point(60, 100), 40.5f, new Color(0, 0.6f, 0.2f, 0.7f));
            dc.StrokeRoundRect(new RoundRect(new Rect(120.5f, 60.25f, 150, 80), 14), new Color(0.2f, 0.2f, 0.8f, 0.9f), new Stroke(3.5f));
            dc.DrawBoxShadow(new RoundRect(new Rect(150, 120, 60, 40), 8), new BoxShadow(4, 4, 12, 2, new Color(0, 0, 0, 0.6f)));
            dc.Save();
            dc.ClipRoundRect(new RoundRect(new Rect(20, 140, 120, 50), 16));
            dc.FillRect(new Rect(0, 130, 200, 70), new Paint(new RadialGradientBrush(new Point(80, 165), 60, stops)));
            dc.Restore();
            dc.PushLayer(new LayerOptions(0.5f));
            dc.DrawImage(image, new Rect(230.4f, 150.2f, 50, 30));
            dc.FillRect(new Rect(200, 100, 90, 90), new Color(1, 0.5f, 0, 0.8f));
            dc.PopLayer();
        });
    }

    [Fact]
    public void Scalar_and_simd_kernels_give_the_same_pixels()
    {
        var list = RichList();
        try
        {
            // ForcedTier is static, so the finally block resets it to null to keep other tests off
            // the forced tier even when an assertion fails.
            Kernels.ForcedTier = SimdTier.Scalar;
            var scalar = Render(list, 300, 200);
            // Every vector tier must reproduce the scalar bytes exactly, not just within a
            // tolerance.
            foreach (var tier in new[] { SimdTier.Vector, SimdTier.Vector128, SimdTier.Vector256 })
            {
                Kernels.ForcedTier = tier;
                Assert.Equal(scalar, Render(list, 300, 200));
            }
        }
        finally
        {
            Kernels.ForcedTier = null;
        }
    }

    [Fact]
    public void Bands_drawn_on_helper_threads_match_one_thread()
    {
        var list = RichList();
        // Four raster threads at scale 2 on a 600 × 400 target. LastFrameBands above one shows the
        // work was split, and the bytes must equal a one-thread render at the same scale.
        using var target = (BitmapRenderTarget)new SoftwareRenderBackend { RasterThreads = 4 }.CreateOffscreenTarget(new PixelSize(600, 400), 2);
        target.Render(list, new RenderOptions(Color.Transparent));
        var banded = new byte[600 * 400 * 4];
        target.ReadPixels(new PixelRect(0, 0, 600, 400), banded, PixelFormat.Bgra8888);
        Assert.True(target.LastFrameBands > 1);
        Assert.Equal(Render(list, 600, 400, scale: 2), banded);
    }

    [Fact]
    public void A_scene_frame_composites_through_the_scene_target()
    {
        using var target = (BitmapRenderTarget)new SoftwareRenderBackend().CreateOffscreenTarget(new PixelSize(100, 100), 1.0);
        // The child layer is translated by (30, 20), so its 40 px red square covers x 30 to 70 and
        // y 20 to 60; (35, 25) is inside it and (10, 10) is not.
        target.GetFeature<SceneRenderTarget>()!.RenderScene(SceneWithRedSquare(), new RenderOptions(Color.Transparent));
        var pixels = new byte[100 * 100 * 4];
        target.ReadPixels(new PixelRect(0, 0, 100, 100), pixels, PixelFormat.Bgra8888);
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 35, 25));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(pixels, 10, 10));
        Assert.True(target.LastCompositorStats.LayersComposited > 0);
    }

    [Fact]
    public void The_gpu_path_runs_on_the_stand_in_device()
    {
        var device = new StubGpuDevice();
        using var backend = new GpuRenderBackend(device);
        var degraded = new List<string>();
        // Degraded collects the backend's messages about drawing something in a reduced form, and
        // this frame must produce none.
        backend.Degraded += degraded.Add;
        using var target = backend.CreateOffscreenTarget(new PixelSize(64, 64), 1.0);
        target.Render(Record(dc =>
        {
            dc.FillRoundRect(new RoundRect(new Rect(4, 4, 40, 30), 6), Red);
            dc.ClipPath(VectorPath.FromRoundRect(new RoundRect(new Rect(2, 2, 60, 60), 20)));
            // The rounded path clip and the rotated perspective layer send the frame through
            // clipping and layer work, not only plain fills.
            dc.PushPerspectiveLayer(Matrix4x4.CreateRotationZ(0.3f), new LayerOptions(1f, BlendMode.SrcOver, new Rect(0, 0, 64, 64)));
            dc.FillPath(VectorPath.FromRoundRect(new RoundRect(new Rect(10, 40, 30, 20), 9)), new Color(0, 1, 0, 1));
            dc.PopLayer();
        }), new RenderOptions(new Color(0, 0, 1, 1)));
        var pixels = new byte[64 * 64 * 4];
        target.ReadPixels(new PixelRect(0, 0, 64, 64), pixels, PixelFormat.Bgra8888);
        // The stand-in applies the pass's clear but draws nothing.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(pixels, 60, 60, 64));
        // The draw and submission counts and the frame stats show that the frame was encoded and
        // sent even though the read-back holds only the clear.
        Assert.True(device.DrawCalls > 0 && device.Submissions > 0);
        Assert.True(((GpuRenderTarget)target).LastFrameStats is not null);
        // A scene frame goes through the retained-layer path of the same backend.
        int draws = device.DrawCalls;
        target.GetFeature<SceneRenderTarget>()!.RenderScene(SceneWithRedSquare(), new RenderOptions(Color.Transparent));
        // The scene frame must add draw calls and keep at least one retained layer on the same
        // backend.
        Assert.True(device.DrawCalls > draws && backend.Statistics.RetainedLayers > 0);
        Assert.Empty(degraded);
    }

    private static SceneFrame SceneWithRedSquare()
    {
        var content = Record(dc => dc.FillRect(new Rect(0, 0, 40, 40), Red));
        // The child has its own content and a translation; the root has no content and only holds
        // the child.
        var child = new ContentLayer(new LayerId(2), new Rect(0, 0, 40, 40), content,
            CompositorProps.Identity.WithTransform(Matrix3x2.CreateTranslation(30, 20)), null, default, null);
        var root = new ContentLayer(new LayerId(1), new Rect(0, 0, 100, 100), null, CompositorProps.Identity, null, default, new[] { child });
        return new SceneFrame(1, new PixelSize(100, 100), 1.0, root);
    }

    [Fact]
    public void A_cached_round_clip_matches_the_same_shape_clipped_as_a_path()
    {
        // The fractional origin and 18 px radius put the corner arcs across partial pixels, and
        // each channel of the two renders may differ by at most 1. Pixel (12, 10) lies outside the
        // rounded corner, and (45, 30) lies deep inside.
        var shape = new RoundRect(new Rect(10.5f, 8.25f, 70, 50), 18);
        var cached = Render(Record(dc => { dc.ClipRoundRect(shape); dc.FillRect(new Rect(0, 0, 100, 100), Red); }));
        var path = Render(Record(dc => { dc.ClipPath(VectorPath.FromRoundRect(shape)); dc.FillRect(new Rect(0, 0, 100, 100), Red); }));
        for (int i = 0; i < cached.Length; i++)
            Assert.InRange(cached[i] - path[i], -1, 1);
        Assert.Equal(0, Pixel(cached, 12, 10)[3]);
        Assert.Equal(255, Pixel(cached, 45, 30)[3]);
    }

    [Fact]
    public void An_identity_perspective_layer_draws_like_its_content()
    {
        void Content(DrawingContext dc) => dc.FillRoundRect(new RoundRect(new Rect(20, 20, 50, 40), 10), Red);
        var plain = Render(Record(Content));
        var projected = Render(Record(dc =>
        {
            dc.PushPerspectiveLayer(Matrix4x4.Identity, new LayerOptions(1f, BlendMode.SrcOver, new Rect(0, 0, 100, 100)));
            Content(dc);
            dc.PopLayer();
        }));
        // Each byte of the identity projection may differ from the plain draw by at most 2.
        for (int i = 0; i < plain.Length; i++)
            Assert.InRange(plain[i] - projected[i], -2, 2);
    }

    [Fact]
    public void A_blurred_box_shadow_fades_out_from_the_box()
    {
        // The box covers x 30 to 70 with blur 16 and no spread. Pixel 29 is just left of its left
        // edge and pixel 70 just right of its right edge, so the two mirror each other.
        var pixels = Render(Record(dc => dc.DrawBoxShadow(new RoundRect(new Rect(30, 30, 40, 40), 0), new BoxShadow(0, 0, 16, 0, new Color(0, 0, 0, 1)))));
        int Alpha(int x) => Pixel(pixels, x, 50)[3];
        // Outside the box the shadow falls off with distance; inside it the outset shadow is removed.
        Assert.True(Alpha(29) > Alpha(24) && Alpha(24) > Alpha(18) && Alpha(18) > 0);
        Assert.Equal(0, Alpha(50));
        Assert.Equal(Alpha(29), Alpha(70));
    }

    [Fact]
    public void A_glyph_run_fills_its_glyph_boxes()
    {
        // Glyph offsets 0 and 25 from origin (10, 40) put the boxes at x 10 to 30 and x 35 to 55,
        // both from y 24 to 44. So (20, 30) and (45, 42) are filled, while (32, 30) in the gap and
        // (45, 22) above the boxes are empty.
        var run = new GlyphRun(new BoxFontFace(), 20, new[] { BoxFontFace.BoxGlyph, BoxFontFace.BoxGlyph },
            new[] { new Point(0, 0), new Point(25, 0) });
        var pixels = Render(Record(dc => dc.DrawGlyphRun(run, new Point(10, 40), new Paint(Red))));
        // Each box is one em (20 px) square, from 16 px above the baseline to 4 px below it.
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 20, 30));
        Assert.Equal(0, Pixel(pixels, 32, 30)[3]);
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 45, 42));
        Assert.Equal(0, Pixel(pixels, 45, 22)[3]);
    }

    [Fact]
    public void Damage_rects_redraw_only_their_areas()
    {
        using var target = new SoftwareRenderBackend().CreateOffscreenTarget(new PixelSize(100, 100), 1.0);
        target.Render(Record(dc => dc.FillRect(new Rect(0, 0, 100, 100), Red)), new RenderOptions(Color.Transparent));
        var green = Record(dc => dc.FillRect(new Rect(0, 0, 100, 100), new Color(0, 1, 0, 1)));
        // Only the two 10 px damage rects are redrawn in green; elsewhere the red from the first
        // frame stays, as (30, 30) shows.
        target.Render(green, new RenderOptions(Color.Transparent, damageRects: new[] { new PixelRect(0, 0, 10, 10), new PixelRect(50, 50, 10, 10) }));
        var pixels = new byte[100 * 100 * 4];
        target.ReadPixels(new PixelRect(0, 0, 100, 100), pixels, PixelFormat.Bgra8888);
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(pixels, 5, 5));
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(pixels, 55, 55));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 30, 30));
    }

    [Fact]
    public void A_path_cut_by_the_target_edge_keeps_its_edge_pixels()
    {
        // The diamond reaches x 133 and crosses x 100 inside rows 23 and 76: the last visible column
        // must match the same diamond drawn uncut.
        var diamond = new PathBuilder().MoveTo(80, 10).LineTo(133, 47).LineTo(80, 90).LineTo(60, 50).Close().ToPath();
        // The diamond is rendered on a 100 px target and again 200 wide, where it fits, and column
        // 99 must match in every row.
        var cut = Render(Record(dc => dc.FillPath(diamond, Red)));
        var whole = Render(Record(dc => dc.FillPath(diamond, Red)), 200);
        for (int y = 0; y < 100; y++)
            Assert.Equal(Pixel(whole, 99, y, 200), Pixel(cut, 99, y));
    }

    [Fact]
    public void A_sharp_miter_join_reaches_its_full_length()
    {
        // The legs meet at about 53 degrees: the miter runs 8 / sin(26.6) = 17.9 px above the apex at y 20.
        var caret = new PathBuilder().MoveTo(10, 100).LineTo(50, 20).LineTo(90, 100).ToPath();
        // The 110 px height matches the buffer. With the apex at y 20 the miter reaches about 20 -
        // 17.9 = 2.1, so (50, 5) must be fully red.
        var pixels = Render(Record(dc => dc.StrokePath(caret, Red, new Stroke(16, join: StrokeJoin.Miter))), 100, 110);
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 50, 5));
    }

    [Fact]
    public void Opaque_rect_fills_count_as_rasterized_pixels()
    {
        using var target = (BitmapRenderTarget)new SoftwareRenderBackend { RasterThreads = 1 }.CreateOffscreenTarget(new PixelSize(100, 100), 1.0);
        target.Render(Record(dc => dc.FillRect(new Rect(0, 0, 50, 50), Red)), new RenderOptions(Color.Transparent));
        // A 50 × 50 opaque fill counts 50 × 50 = 2500 rasterized pixels, and its raster work
        // equals that count.
        Assert.Equal(2500, target.LastFrameStats.RasterizedPixels);
        Assert.Equal(2500, target.LastFrameStats.RasterWork);
    }

    [Fact]
    public void A_one_axis_blur_cut_by_the_target_edge_keeps_its_edge_pixels()
    {
        // A sigma of 20 blurs at a fifth of the size, which also softens the box's top and bottom
        // edges by two rows; a box just above the target must show those rows like one inside it.
        foreach (FilterOperation op in new FilterOperation[] { FilterOperation.Blur(20, 0), new DropShadowFilterOperation(0, 0, 20, 0, new Color(0, 0, 0, 1)) })
        {
            byte[] Draw(float top) => Render(Record(dc =>
            {
                // Each filter runs as a layer filter over the box: a blur of 20 on one axis and 0
                // on the other, then a drop shadow with the same radius.
                dc.PushLayer(new LayerOptions(1f, BlendMode.SrcOver, null, [op]));
                dc.FillRect(new Rect(30, top, 40, 20), Red);
                dc.PopLayer();
            }));
            // The cut box is drawn 40 px higher than the whole one, so row 0 of the cut render
            // lines up with row 40 of the whole render, and row 1 with row 41, just below each
            // box's bottom edge.
            var cut = Draw(-20);
            var whole = Draw(20);
            Assert.True(Pixel(whole, 50, 40)[3] > 0);
            Assert.Equal(Pixel(whole, 50, 40), Pixel(cut, 50, 0));
            Assert.Equal(Pixel(whole, 50, 41), Pixel(cut, 50, 1));
        }
    }

    [Fact]
    public void A_filter_layer_wider_than_the_device_texture_limit_is_drawn_without_its_filter()
    {
        // A maximum texture size of 64 is below the 80 px filtered box, so the backend must draw
        // the layer without its blur and report that through Degraded.
        using var backend = new GpuRenderBackend(new StubGpuDevice(maxTextureSize: 64));
        var degraded = new List<string>();
        backend.Degraded += degraded.Add;
        using var target = backend.CreateOffscreenTarget(new PixelSize(100, 100), 1.0);
        target.Render(Record(dc =>
        {
            dc.PushLayer(new LayerOptions(1f, BlendMode.SrcOver, null, [FilterOperation.Blur(2)]));
            dc.FillRect(new Rect(10, 10, 80, 80), Red);
            dc.PopLayer();
        }), new RenderOptions(Color.Transparent));
        Assert.Contains(degraded, m => m.Contains("without its filter"));
    }
}
