using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Render.Raster;
using JalleDor.Render.Rhi;

namespace JalleDor.Render.Gpu.Frame;

internal sealed partial class FrameRecorder
{
    /// <summary>
    /// The general clip: the path is rasterized into a coverage mask over its device bounds cut to
    /// the current clip, through the current clip's coverage when it has one, and the new clip
    /// keeps the current analytic shape. The mask is uploaded to the atlas on first use.
    /// </summary>
    private void ClipPath(VectorPath path, bool aa)
    {
        var clip = _state.Clip;
        if (clip.IsEmpty)
            return;
        _poly.Clear();
        Flattener.FlattenToPolygons(path, _state.Ctm, 0.05f, _poly, CullRect.FromPixels(_window, 1f));
        if (!_poly.TryGetBounds(out var minX, out var minY, out var maxX, out var maxY))
        {
            _state = _state.With(ClipInfo.Empty);
            return;
        }

        var area = PixelRect.RoundOut(Rect.FromLTRB(minX, minY, maxX, maxY)).Intersect(clip.Bounds);
        if (area.IsEmpty)
        {
            _state = _state.With(ClipInfo.Empty);
            return;
        }

        var mask = RentClipMaskBuffer(area.Width * area.Height, out var pooled);
        var outer = clip.Mask is not null ? new ClipState(clip.Bounds, clip.Mask, clip.MaskRect) : null;
        _rasterizer.Fill(_poly, path.FillRule, aa, area, _window, new MaskSink(mask, area, outer));
        var result = RentClip(area, mask, area, maskOwned: pooled);
        result.ShapeIndex = clip.ShapeIndex;
        result.ShapeRoundRect = clip.ShapeRoundRect;
        result.ShapeCtm = clip.ShapeCtm;
        result.ShapeAntiAlias = clip.ShapeAntiAlias;
        _state = _state.With(result);
    }

    /// <summary>
    /// Composites a perspective layer: the clipped projected polygon recorded at push is split
    /// into perspective quad instances that sample the plane target. Devices without perspective
    /// quads drop the layer with a report.
    /// </summary>
    private void PopPerspectiveLayer(LayerFrame frame)
    {
        _target = frame.Parent!;
        _dstOp = null;
        _window = frame.SavedWindow;
        var child = frame.Layer!;
        var visible = frame.PerspectiveScreenBounds.Intersect(_state.Clip.Bounds);
        if (visible.IsEmpty || frame.PerspectiveVertCount < 3 || frame.PerspectiveClippedVerts is null)
            return;
        if (!_supportsPerspectiveQuad)
        {
            Degrade("Perspective layer dropped: the GPU device has no perspective quad pipeline.");
            return;
        }

        var blend = ResolveBlend(frame.BlendMode);
        _target.Ops.Add(_graph.RentRenderLayerOp(child));
        // Texels are clamped half a texel inside the plane; Clip is the device rect; Params.x is
        // the opacity, y the antialiasing flag and z the blend mode plus one (0 for SrcOver).
        var texClamp = new Vector4(0.5f, 0.5f, child.Rect.Width - 0.5f, child.Rect.Height - 0.5f);
        var clipRect = new Vector4(visible.X, visible.Y, visible.Right, visible.Bottom);
        var drawParams = new Vector4(frame.Opacity, frame.PerspectiveAntiAlias ? 1 : 0,
            blend == BlendMode.SrcOver ? 0 : (int)blend + 1, 0);
        Span<GpuPerspectiveQuadInstance> instances = stackalloc GpuPerspectiveQuadInstance[3];
        var count = PerspectiveQuadRasterizer.DecomposeToQuadInstances(
            frame.PerspectiveClippedVerts.AsSpan(0, frame.PerspectiveVertCount), texClamp, clipRect, drawParams, instances);
        if (count == 0)
            return;
        var first = _graph.AddPerspective(instances[0]);
        for (var i = 1; i < count; i++)
            _graph.AddPerspective(instances[i]);
        _instancePixels += (long)visible.Width * visible.Height;
        _target.Ops.Add(_graph.RentDrawOp(first, count, new CoverageSource(child), default, null,
            GpuBlendState.PremultipliedOver, null, GpuPipelineKind.PerspectiveQuad, visible));
    }
}
