using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Render.Gpu;
using JalleDor.Render.Raster;
using JalleDor.Render.StubGpu;
using JalleDor.Scene;

namespace JalleDor.Render.Tests;

public class RenderTests
{
    private static readonly Color Red = new(1, 0, 0, 1);

    private static DisplayList Record(Action<DrawingContext> draw)
    {
        using var dc = new DrawingContext();
        draw(dc);
        return dc.Finish();
    }

    private static byte[] Render(DisplayList list, int width = 100, int height = 100, RenderOptions? options = null)
    {
        using var target = new SoftwareRenderBackend().CreateOffscreenTarget(new PixelSize(width, height), 1.0);
        target.Render(list, options ?? new RenderOptions(Color.Transparent));
        var pixels = new byte[width * height * 4];
        target.ReadPixels(new PixelRect(0, 0, width, height), pixels, PixelFormat.Bgra8888);
        return pixels;
    }

    private static byte[] Pixel(byte[] pixels, int x, int y, int width = 100) => pixels.AsSpan((y * width + x) * 4, 4).ToArray();

    [Fact]
    public void FillRect_on_an_offscreen_target_reads_back_as_bgra()
    {
        var pixels = Render(Record(dc => dc.FillRect(new Rect(0, 0, 50, 50), Red)));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 10, 10));
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(pixels, 80, 80));
    }

    /// <summary>A list touching every kernel: antialiased paths and strokes, gradients, translucent
    /// fills, round clips, a blurred shadow, an image and a layer with opacity.</summary>
    private static DisplayList RichList()
    {
        var image = new Bitmap(new PixelSize(8, 8), PixelFormat.Bgra8888);
        image.Clear(new Color(0, 0.5f, 1, 1));
        image.GetRow(3)[13] = 255;
        var stops = new[] { new GradientStop(0, Red), new GradientStop(1, new Color(0, 0, 1, 0.5f)) };
        return Record(dc =>
        {
            dc.FillRect(new Rect(0, 0, 300, 200), new Color(1, 1, 1, 1));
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
            Kernels.ForcedTier = SimdTier.Scalar;
            var scalar = Render(list, 300, 200);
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
    public void A_scene_frame_composites_through_the_scene_target()
    {
        var content = Record(dc => dc.FillRect(new Rect(0, 0, 40, 40), Red));
        var child = new ContentLayer(new LayerId(2), new Rect(0, 0, 40, 40), content,
            CompositorProps.Identity.WithTransform(Matrix3x2.CreateTranslation(30, 20)), null, default, null);
        var root = new ContentLayer(new LayerId(1), new Rect(0, 0, 100, 100), null, CompositorProps.Identity, null, default, new[] { child });
        using var target = (BitmapRenderTarget)new SoftwareRenderBackend().CreateOffscreenTarget(new PixelSize(100, 100), 1.0);
        target.GetFeature<SceneRenderTarget>()!.RenderScene(new SceneFrame(1, new PixelSize(100, 100), 1.0, root), new RenderOptions(Color.Transparent));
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
        using var target = backend.CreateOffscreenTarget(new PixelSize(64, 64), 1.0);
        target.Render(Record(dc =>
        {
            dc.FillRoundRect(new RoundRect(new Rect(4, 4, 40, 30), 6), Red);
            dc.FillPath(VectorPath.FromRoundRect(new RoundRect(new Rect(10, 40, 30, 20), 9)), new Color(0, 1, 0, 1));
        }), new RenderOptions(new Color(0, 0, 1, 1)));
        var pixels = new byte[64 * 64 * 4];
        target.ReadPixels(new PixelRect(0, 0, 64, 64), pixels, PixelFormat.Bgra8888);
        // The stand-in applies the pass's clear but draws nothing.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(pixels, 60, 60, 64));
        Assert.True(device.DrawCalls > 0 && device.Submissions > 0);
        Assert.True(((GpuRenderTarget)target).LastFrameStats is not null);
    }

    [Fact]
    public void A_cached_round_clip_matches_the_same_shape_clipped_as_a_path()
    {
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
        for (int i = 0; i < plain.Length; i++)
            Assert.InRange(plain[i] - projected[i], -2, 2);
    }

    [Fact]
    public void A_blurred_box_shadow_fades_out_from_the_box()
    {
        var pixels = Render(Record(dc => dc.DrawBoxShadow(new RoundRect(new Rect(30, 30, 40, 40), 0), new BoxShadow(0, 0, 16, 0, new Color(0, 0, 0, 1)))));
        int Alpha(int x) => Pixel(pixels, x, 50)[3];
        // Outside the box the shadow falls off with distance; inside it the outset shadow is removed.
        Assert.True(Alpha(29) > Alpha(24) && Alpha(24) > Alpha(18) && Alpha(18) > 0);
        Assert.Equal(0, Alpha(50));
        Assert.Equal(Alpha(29), Alpha(70));
    }

    [Fact]
    public void Damage_rects_redraw_only_their_areas()
    {
        using var target = new SoftwareRenderBackend().CreateOffscreenTarget(new PixelSize(100, 100), 1.0);
        target.Render(Record(dc => dc.FillRect(new Rect(0, 0, 100, 100), Red)), new RenderOptions(Color.Transparent));
        var green = Record(dc => dc.FillRect(new Rect(0, 0, 100, 100), new Color(0, 1, 0, 1)));
        target.Render(green, new RenderOptions(Color.Transparent, damageRects: new[] { new PixelRect(0, 0, 10, 10), new PixelRect(50, 50, 10, 10) }));
        var pixels = new byte[100 * 100 * 4];
        target.ReadPixels(new PixelRect(0, 0, 100, 100), pixels, PixelFormat.Bgra8888);
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(pixels, 5, 5));
        Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(pixels, 55, 55));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(pixels, 30, 30));
    }
}
