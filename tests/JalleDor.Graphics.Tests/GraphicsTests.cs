/*
 * Tests the graphics recording pipeline: DrawingContext records commands into a DisplayList, and
 * the list's Bounds reflect the current transform and any layer filter outsets. DisplayListReader
 * walks the recorded ops and decodes their payloads, and DisplayListSlicing cuts lists by command
 * count or by byte intervals. The file also checks paint objects (filters, gradient brushes,
 * strokes, paths and matrix helpers), premultiplied Bitmap storage and channel order, and how
 * GpuSurface invokes its frame release callback. Each recording test calls Finish to get the list
 * under test.
 */
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;

namespace JalleDor.Graphics.Tests;

public class GraphicsTests
{
    /// <summary>
    /// Opaque red, used as the paint in every recording test.
    /// </summary>
    private static readonly Color Red = new(1, 0, 0, 1);

    // Job 1: recording.
    [Fact]
    public void FillRect_RecordsOneCommandWithItsBounds()
    {
        var dc = new DrawingContext();
        dc.FillRect(new Rect(0, 0, 100, 50), Red);
        DisplayList list = dc.Finish();

        Assert.Equal(1, list.CommandCount);
        Assert.Equal(new Rect(0, 0, 100, 50), list.Bounds);
    }

    [Fact]
    public void Translate_MovesRecordedBounds()
    {
        var dc = new DrawingContext();
        // Translate affects commands recorded after it, so the fill drawn at the origin appears at
        // (10,5) in the bounds.
        dc.Translate(10, 5);
        dc.FillRect(new Rect(0, 0, 10, 10), Red);

        Assert.Equal(new Rect(10, 5, 10, 10), dc.Finish().Bounds);
    }

    [Fact]
    public void FilteredLayer_GrowsBoundsByScaledOutset()
    {
        var dc = new DrawingContext();
        // The scale is set before the layer is pushed, so it doubles both the filled rect (0..20)
        // and the blur outset.
        dc.Transform(Matrix3x2.CreateScale(2));
        dc.PushLayer(new LayerOptions(1f, BlendMode.SrcOver, null, [FilterOperation.Blur(1)]));
        dc.FillRect(new Rect(0, 0, 10, 10), Red);
        dc.PopLayer();

        // A blur of 1 reaches 3 layer units, 6 device pixels at scale 2.
        Assert.Equal(Rect.FromLTRB(-6, -6, 26, 26), dc.Finish().Bounds);
    }

    // Job 2: walking and cutting.
    [Fact]
    public void Reader_WalksCommandsAndReadsPayloads()
    {
        var dc = new DrawingContext();
        // Save and Restore are recorded as commands of their own, so the reader sees three ops.
        dc.Save();
        dc.FillRect(new Rect(1, 2, 3, 4), Red);
        dc.Restore();
        DisplayListReader reader = dc.Finish().GetReader();

        var ops = new List<DrawOp>();
        Rect filled = default;
        while (reader.MoveNext())
        {
            ops.Add(reader.Op);
            // Read<T> decodes the payload of the current op, so it is called only after Op has
            // identified the command type.
            if (reader.Op == DrawOp.FillRect)
                filled = reader.Read<FillRectCmd>().Rect;
        }

        Assert.Equal([DrawOp.Save, DrawOp.FillRect, DrawOp.Restore], ops);
        Assert.Equal(new Rect(1, 2, 3, 4), filled);
    }

    [Fact]
    public void TruncateBalanced_WithoutBalancedPrefixGivesEmpty()
    {
        var dc = new DrawingContext();
        dc.Save();
        dc.FillRect(new Rect(0, 0, 10, 10), Red);
        dc.Restore();
        dc.FillRect(new Rect(0, 0, 10, 10), Red);
        DisplayList list = dc.Finish();

        // A limit of 2 cuts between Save and its Restore, so no non-empty balanced prefix fits and
        // the result is empty; a limit of 3 ends just after Restore and keeps all three commands.
        Assert.True(DisplayListSlicing.TruncateBalanced(list, 2).IsEmpty);
        Assert.Equal(3, DisplayListSlicing.TruncateBalanced(list, 3).CommandCount);
    }

    [Fact]
    public void Slice_JoinsIntervalsAndCountsTheirCommands()
    {
        var dc = new DrawingContext();
        dc.FillRect(new Rect(0, 0, 10, 10), Red);
        // Reading CommandByteLength after each step marks byte boundaries: 0..first holds the
        // first fill, and first..second holds the Translate.
        int first = dc.CommandByteLength;
        dc.Translate(5, 5);
        int second = dc.CommandByteLength;
        dc.FillRect(new Rect(0, 0, 20, 20), Red);
        DisplayList list = dc.Finish();

        // The two intervals leave out the Translate and keep two fills. The second fill's payload
        // still holds its local rect (0,0,20,20).
        DisplayList sliced = DisplayListSlicing.Slice(list,
            [new CommandInterval(0, first), new CommandInterval(second, list.CommandBytes.Length)], null);

        Assert.Equal(2, sliced.CommandCount);
        DisplayListReader reader = sliced.GetReader();
        Assert.True(reader.MoveNext());
        Assert.True(reader.MoveNext());
        Assert.Equal(new Rect(0, 0, 20, 20), reader.Read<FillRectCmd>().Rect);
        Assert.False(reader.MoveNext());
    }

    // Job 3: paints, brushes, strokes, paths, filters.
    [Fact]
    public void ChainedBlurOutsetsAdd()
    {
        // Each blur of radius r reaches 3r, so the chain gives 3 × 4 + 3 × 6 = 30 on every side.
        Filter filter = [FilterOperation.Blur(4), FilterOperation.Blur(6)];
        filter.GetOutset(out float left, out float top, out float right, out float bottom);

        Assert.Equal([30f, 30f, 30f, 30f], new[] { left, top, right, bottom });
    }

    [Fact]
    public void GradientBrush_KeepsOffsetsNonDecreasing()
    {
        // The third stop's offset of 0.3 follows 0.6, and the test expects the last stop to end up
        // at 0.6, with an identity transform by default.
        var brush = new LinearGradientBrush(new Point(0, 0), new Point(10, 0),
            [new GradientStop(0, Red), new GradientStop(0.6f, Red), new GradientStop(0.3f, Red)]);

        Assert.Equal(0.6f, brush.Stops[2].Offset);
        Assert.Equal(Matrix3x2.Identity, brush.Transform);
    }

    [Fact]
    public void BrushPaint_IsRecordedAsResource()
    {
        var brush = new RadialGradientBrush(new Point(5, 5), 5, [new GradientStop(0, Red)]);
        var dc = new DrawingContext();
        dc.FillRect(new Rect(0, 0, 10, 10), brush);
        DisplayListReader reader = dc.Finish().GetReader();

        Assert.True(reader.MoveNext());
        // The command stores the paint as a handle, and GetBrush must resolve it to the very same
        // brush instance.
        Assert.Same(brush, reader.GetBrush(reader.Read<FillRectCmd>().Paint));
    }

    [Fact]
    public void Stroke_RepeatsOddDashPatternAndDropsNegative()
    {
        // A three-length pattern is doubled to six, so every length is used once as a dash and
        // once as a gap; any negative length makes Dashes null.
        Assert.Equal([5f, 2f, 3f, 5f, 2f, 3f], new Stroke(1, dashes: [5, 2, 3]).Dashes);
        Assert.Null(new Stroke(1, dashes: [5, -2]).Dashes);
    }

    [Fact]
    public void PathBuilder_BuildsPathWithBounds()
    {
        VectorPath path = new PathBuilder().MoveTo(0, 0).LineTo(10, 0).LineTo(10, 20).Close().ToPath();

        Assert.Equal(new Rect(0, 0, 10, 20), path.Bounds);
    }

    [Fact]
    public void MatrixExtensions_MatchMatrixProducts()
    {
        // The rotation keeps the matrix from being scale-translate, and the uniform scale of 3 is
        // still its largest axis scale.
        Matrix3x2 m = Matrix3x2.CreateRotation(0.5f) * Matrix3x2.CreateScale(3) * Matrix3x2.CreateTranslation(7, 9);

        // PreTranslate must equal a translation applied before m, that is Translation(2,4) * m in
        // System.Numerics row-vector order; only the translation terms are compared, to 4
        // decimals.
        Matrix3x2 expected = Matrix3x2.CreateTranslation(2, 4) * m;
        Matrix3x2 actual = m.PreTranslate(2, 4);
        Assert.Equal(expected.M31, actual.M31, 4);
        Assert.Equal(expected.M32, actual.M32, 4);
        Assert.Equal(3f, m.MaxScale(), 4);
        Assert.False(m.IsScaleTranslate());
    }

    // Job 4: bitmaps.
    [Fact]
    public void Bitmap_StoresPremultiplied()
    {
        using var bitmap = new Bitmap(new PixelSize(2, 2));
        // Half-alpha red stores 255 × 0.5, rounded to 128, in the red byte, and unpremultiplying
        // recovers 255.
        bitmap.Clear(new Color(1, 0, 0, 0.5f));

        Assert.Equal(new byte[] { 128, 0, 0, 128 }, bitmap.GetRow(0)[..4].ToArray());
        Assert.Equal(new byte[] { 255, 0, 0, 128 }, bitmap.ToRgbaUnpremultiplied()[..4]);
    }

    [Fact]
    public void Bitmap_FromRgbaUnpremultiplied_Bgra_SwapsChannels()
    {
        using var bitmap = Bitmap.FromRgbaUnpremultiplied(new byte[] { 255, 0, 0, 255 },
            new PixelSize(1, 1), PixelFormat.Bgra8888);

        // With Bgra8888, blue comes first, so input red (255,0,0,255) is stored as 0,0,255,255,
        // while GetPixel still returns red.
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, bitmap.GetRow(0).ToArray());
        Assert.Equal(new Color(1, 0, 0, 1), bitmap.GetPixel(0, 0));
    }

    /// <summary>
    /// A minimal 2x2 texture that reports itself valid and premultiplied; its Dispose does nothing,
    /// so only the release callback is counted.
    /// </summary>
    private sealed class Texture : JalleDor.Graphics.Interop.ImportedGpuTexture
    {
        public override PixelSize Size => new(2, 2);
        public override JalleDor.Graphics.Interop.ExternalGpuPixelFormat Format => default;
        public override bool TopLeftOrigin => true;
        public override bool IsPremultiplied => true;
        public override bool IsValid => true;
        public override void Dispose() { }
    }

    // GPU surfaces.
    [Fact]
    public void GpuSurface_ReleasesAConsumedFrameOnceWhenAFallbackFollows()
    {
        var surface = new JalleDor.Graphics.Interop.GpuSurface();
        using var bitmap = new Bitmap(new PixelSize(2, 2));
        int released = 0;
        // The presented frame is acquired, marked consumed, replaced by a software fallback, and
        // the surface is then cleared; across all of that, the callback must run exactly once.
        surface.Present(new Texture(), default, () => released++);
        surface.AcquireLatestFrame()!.NotifyConsumed();
        surface.PresentSoftwareFallback(bitmap);
        surface.Clear();

        Assert.Equal(1, released);
    }
}
