using System;
using System.Collections.Generic;
using System.Numerics;
using JalleDor.Graphics;
using JalleDor.Graphics.Commands;

namespace JalleDor.Render.Raster;

internal sealed partial class RasterContext
{
    /// <summary>
    /// Copies the damage rects, cut to the target, into _damageAreas and skips empty ones.
    /// Returns false, so the caller falls back to one area, when there are more rects than
    /// MaxDamageAreas. Each area is cleared and redrawn whole, so overlapping rects draw the
    /// same pixels twice and need no merging.
    /// </summary>
    private bool PrepareDamageAreas(IReadOnlyList<PixelRect>? rects, PixelRect fullTarget, out int count)
    {
        count = 0;
        if (rects is null || rects.Count > MaxDamageAreas) { return false; }
        for (int i = 0; i < rects.Count; i++)
        {
            PixelRect area = rects[i].Intersect(fullTarget);
            if (!area.IsEmpty) { _damageAreas[count++] = area; }
        }
        return true;
    }

    /// <summary>
    /// Opens a perspective layer: the content is drawn into a plane bitmap at a scale that fits
    /// MaxPerspectiveLayerDim and 16,777,216 pixels, and PopPerspectiveLayer projects the plane
    /// through the 4x4 transform into the parent. Always pushes a state and a frame, so PopLayer
    /// finds its pair; invisible or invalid layers draw their content under an empty clip.
    /// </summary>
    private void PushPerspectiveLayer(in PushPerspectiveLayerCmd c, bool aa)
    {
        _stack.Push(_state);
        LayerFrame frame = _freeFrames.Count > 0 ? _freeFrames.Pop() : new LayerFrame();
        frame.Parent = _surface;
        frame.Opacity = c.Opacity;
        frame.BlendMode = c.BlendMode;
        frame.IsPerspective = true;
        frame.PerspectiveTransform = c.Transform;
        frame.PerspectiveOuterCtm = _state.Ctm;
        frame.PerspectiveBackfaceHidden = c.BackfaceHidden != 0;
        frame.PerspectiveAntiAlias = aa;
        // Saved on every path, so PopLayer can always restore the window.
        frame.SavedWindow = _window;
        _layers.Push(frame);
        if (_state.Clip.IsEmpty || (c.Opacity <= 0f && c.BlendMode == BlendMode.SrcOver))
        {
            _state = new State(Matrix3x2.Identity, ClipState.Empty, isLayer: true);
            return;
        }
        if (!PerspectiveQuadRasterizer.IsFinite(c.Transform))
        {
            _degraded?.Invoke("Perspective layer with non-finite transform ignored.");
            _state = new State(Matrix3x2.Identity, ClipState.Empty, isLayer: true);
            return;
        }
        if (_layerDepth >= MaxLayerDepth)
        {
            // The content is drawn in place under the outer transform, without perspective.
            _degraded?.Invoke($"Layers nested deeper than {MaxLayerDepth} are drawn without an offscreen group (perspective, opacity and blend mode ignored).");
            return;
        }
        Matrix3x2 ctm = _state.Ctm;
        // Without bounds the layer covers the window mapped back through the transform.
        Rect localBounds = c.HasBounds != 0 ? c.Bounds
            : Matrix3x2.Invert(ctm, out Matrix3x2 inverse) ? new Rect(_window.X, _window.Y, _window.Width, _window.Height).TransformBounds(inverse)
            : new Rect(0, 0, _window.Width, _window.Height);
        if (!localBounds.IsFinite || localBounds.IsEmpty)
        {
            _state = new State(Matrix3x2.Identity, ClipState.Empty, isLayer: true);
            return;
        }
        // At least 1, at most what fits MaxPerspectiveLayerDim on both sides and the pixel cap.
        float planeScale = MathF.Min(MathF.Max(ctm.MaxScale(), 1f), MathF.Min(
            MaxPerspectiveLayerDim / MathF.Max(localBounds.Width, 0.001f), MaxPerspectiveLayerDim / MathF.Max(localBounds.Height, 0.001f)));
        double area = (double)localBounds.Width * localBounds.Height * planeScale * planeScale;
        if (area > 16777216.0) { planeScale *= (float)Math.Sqrt(16777216.0 / area); }
        PixelRect plane = planeScale > 0f && float.IsFinite(planeScale)
            ? PixelRect.RoundOut(new Rect(localBounds.Left * planeScale, localBounds.Top * planeScale, localBounds.Width * planeScale, localBounds.Height * planeScale))
            : default;
        plane = new PixelRect(plane.X, plane.Y, Math.Min(plane.Width, MaxPerspectiveLayerDim), Math.Min(plane.Height, MaxPerspectiveLayerDim));
        Span<PerspectiveQuadRasterizer.ClipVertex> vertices = stackalloc PerspectiveQuadRasterizer.ClipVertex[5];
        if (plane.IsEmpty
            || PerspectiveQuadRasterizer.ProjectAndClip(localBounds, plane.X, plane.Y, planeScale, in c.Transform, in ctm,
                frame.PerspectiveBackfaceHidden, vertices, out PixelRect screenBounds, out _) < 3
            || screenBounds.Intersect(_state.Clip.Bounds).IsEmpty)
        {
            _state = new State(Matrix3x2.Identity, ClipState.Empty, isLayer: true);
            return;
        }
        _layerDepth++;
        frame.Offscreen = true;
        frame.PerspectiveLocalRect = localBounds;
        frame.PerspectiveScale = planeScale;
        // Exact size: the projection samples up to the bitmap's last column and row.
        Bitmap bitmap = RentLayerBitmap(plane.Size, _surface!.Bitmap.Format, exactSize: true);
        frame.OwnedSurface.Reset(bitmap, plane.X, plane.Y, plane.Width, plane.Height);
        frame.Layer = frame.OwnedSurface;
        _surface = frame.Layer;
        // Content is drawn in plane space; filters and nested layers size against the plane.
        _window = plane;
        _state = new State(Matrix3x2.CreateScale(planeScale), RentClip(plane), isLayer: true);
    }

    private sealed partial class BandWorker
    {
        /// <summary>
        /// The worker's context shares the owner's thread-safe shadow and round-clip caches; its
        /// glyph cache is its own. Its messages are kept for the owner to forward.
        /// </summary>
        public BandWorker(RasterContext owner)
        {
            _owner = owner;
            Messages = new List<string>();
            Context = new RasterContext(Messages.Add, null, owner._shadows.Cache, owner._roundClips);
        }
    }

    internal readonly partial struct RoundClipKey
    {
        public bool Equals(RoundClipKey other) =>
            _shape.Equals(other._shape) && _ctm.Equals(other._ctm) && _strokeWidth.Equals(other._strokeWidth)
            && _w == other._w && _h == other._h && _aa == other._aa;

        public override int GetHashCode() => HashCode.Combine(_shape, _ctm, _strokeWidth, _w, _h, _aa);
    }
}
