using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using JalleDor.Graphics.Commands;
using JalleDor.Graphics.Text;

namespace JalleDor.Graphics
{
    /// <summary>
    /// Records drawing into a <see cref="DisplayList"/>. Use once per frame, or call
    /// <see cref="Reset"/> to reuse the context for the next frame.
    /// </summary>
    /// <remarks>
    /// CONCURRENCY: not thread-safe. Build on one thread; the finished <see cref="DisplayList"/>
    /// can be handed to other threads.
    /// </remarks>
    public sealed class DrawingContext : IDisposable
    {
        private byte[] _buffer;
        private int _length;
        private int _commandCount;
        private readonly List<object> _resources = new List<object>();
        private readonly Dictionary<object, int> _resourceIndex =
            new Dictionary<object, int>(ReferenceComparer.Instance);
        private readonly Stack<State> _stack = new Stack<State>();
        private State _state = new State(Matrix3x2.Identity, null, false);
        private Rect _bounds = Rect.Empty;
        private bool _hasBackdrop;
        private int _backdropCount;
        private bool _finished;

        public DrawingContext(int initialCapacity = 256)
        {
            // Rent may return a larger array, and the extra space is used before any growth.
            _buffer = ArrayPool<byte>.Shared.Rent(Math.Max(64, initialCapacity));
        }

        /// <summary>Current device-space transform.</summary>
        public Matrix3x2 CurrentTransform => _state.Ctm;

        /// <summary>Current save/layer nesting depth.</summary>
        public int Depth => _stack.Count;

        /// <summary>Bytes of encoded stream so far.</summary>
        public int CommandByteLength => _length;

        /// <summary>Backdrop commands recorded so far (0 = snapshot iteration can be skipped).</summary>
        public int BackdropCommandCount => _backdropCount;

        // --- graphics state ---------------------------------------------------------

        public void Save()
        {
            _stack.Push(_state);
            // The saved state keeps Ctm and Clip but is never a layer. Restore therefore works
            // inside a layer, and PopLayer throws while a Save inside the layer is still open.
            _state = new State(_state.Ctm, _state.Clip, false);
            WriteEmpty(DrawOp.Save);
        }

        public void Restore()
        {
            if (_stack.Count == 0) throw new InvalidOperationException("Restore without matching Save.");
            // Layers must be closed with PopLayer so that their bounds bookkeeping runs.
            if (_state.IsLayer) throw new InvalidOperationException("Restore called while a layer is open; use PopLayer.");
            // Bounds are not rolled back; anything drawn before the Restore stays included.
            _state = _stack.Pop();
            WriteEmpty(DrawOp.Restore);
        }

        public void Translate(float dx, float dy)
        {
            // An early return skips both the CTM update and the command, which keeps the tracked
            // CTM matched to what replay will compute.
            if (dx == 0f && dy == 0f) return;
            if (!IsFinite(dx) || !IsFinite(dy)) return;
            SetCtm(_state.Ctm.PreTranslate(dx, dy));
            Write(DrawOp.Translate, DrawFlags.None, new TranslateCmd { Dx = dx, Dy = dy });
        }

        public void Transform(in Matrix3x2 matrix)
        {
            if (matrix.IsIdentity) return;
            if (!IsFinite(matrix)) return;
            // With System.Numerics row vectors, v·(matrix × Ctm) applies matrix first, so the new
            // transform acts in the current local space.
            SetCtm(matrix * _state.Ctm);
            Write(DrawOp.Transform, DrawFlags.None, new TransformCmd { Matrix = matrix });
        }

        public void ClipRect(Rect rect, bool antiAlias = true)
        {
            if (!rect.IsFinite) return;
            // Only the device bounding box of the clip shape is tracked, so for round-rect and
            // path clips the tracked clip is larger than the real one and bounds stay
            // conservative.
            IntersectClip(rect.TransformBounds(_state.Ctm));
            Write(DrawOp.ClipRect, antiAlias ? DrawFlags.AntiAlias : DrawFlags.None,
                new ClipRectCmd { Rect = rect });
        }

        public void ClipRoundRect(in RoundRect shape, bool antiAlias = true)
        {
            if (!shape.Rect.IsFinite) return;
            IntersectClip(shape.Rect.TransformBounds(_state.Ctm));
            Write(DrawOp.ClipRoundRect, antiAlias ? DrawFlags.AntiAlias : DrawFlags.None,
                new ClipRoundRectCmd { Shape = shape });
        }

        public void ClipPath(VectorPath path, bool antiAlias = true)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            IntersectClip(path.Bounds.TransformBounds(_state.Ctm));
            Write(DrawOp.ClipPath, antiAlias ? DrawFlags.AntiAlias : DrawFlags.None,
                new ClipPathCmd { PathRef = AddResource(path) });
        }

        // --- drawing ----------------------------------------------------------------

        public void FillRect(Rect rect, Paint paint)
        {
            if (rect.IsEmpty || !rect.IsFinite || IsInvisible(paint)) return;
            Include(rect);
            Write(DrawOp.FillRect, Flags(paint), new FillRectCmd { Rect = rect, Paint = Encode(paint) });
        }

        public void FillRect(Rect rect, Color color)
        {
            if (rect.IsEmpty || !rect.IsFinite || color.IsTransparent) return;
            Include(rect);
            Write(DrawOp.FillRect, DrawFlags.Solid, new FillRectCmd
            {
                Rect = rect,
                Paint = new PaintData(color, -1, BlendMode.SrcOver)
            });
        }

        public void FillRoundRect(in RoundRect shape, Paint paint)
        {
            if (shape.Rect.IsEmpty || !shape.Rect.IsFinite || IsInvisible(paint)) return;
            // A round rect with no rounding is recorded as FillRect.
            if (shape.IsRect) { FillRect(shape.Rect, paint); return; }
            Include(shape.Rect);
            Write(DrawOp.FillRoundRect, Flags(paint),
                new FillRoundRectCmd { Shape = shape, Paint = Encode(paint) });
        }

        public void FillRoundRect(in RoundRect shape, Color color)
        {
            if (shape.Rect.IsEmpty || !shape.Rect.IsFinite || color.IsTransparent) return;
            if (shape.IsRect) { FillRect(shape.Rect, color); return; }
            Include(shape.Rect);
            Write(DrawOp.FillRoundRect, DrawFlags.Solid, new FillRoundRectCmd
            {
                Shape = shape,
                Paint = new PaintData(color, -1, BlendMode.SrcOver)
            });
        }

        public void StrokeRect(Rect rect, Paint paint, Stroke stroke)
        {
            // An empty rect is not rejected when stroking, because a zero-width or zero-height
            // rect still strokes as a line.
            if (!rect.IsFinite || !IsDrawable(stroke) || IsInvisible(paint)) return;
            Include(rect.Inflate(stroke.Outset));
            Write(DrawOp.StrokeRect, Flags(paint), new StrokeRectCmd
            {
                Rect = rect, Paint = Encode(paint), StrokeRef = AddResource(stroke)
            });
        }

        public void StrokeRect(Rect rect, Color color, Stroke stroke)
        {
            if (!rect.IsFinite || !IsDrawable(stroke) || color.IsTransparent) return;
            Include(rect.Inflate(stroke.Outset));
            Write(DrawOp.StrokeRect, DrawFlags.Solid, new StrokeRectCmd
            {
                Rect = rect,
                Paint = new PaintData(color, -1, BlendMode.SrcOver),
                StrokeRef = AddResource(stroke)
            });
        }

        public void StrokeRoundRect(in RoundRect shape, Paint paint, Stroke stroke)
        {
            if (!shape.Rect.IsFinite || !IsDrawable(stroke) || IsInvisible(paint)) return;
            Include(shape.Rect.Inflate(stroke.Outset));
            Write(DrawOp.StrokeRoundRect, Flags(paint), new StrokeRoundRectCmd
            {
                Shape = shape, Paint = Encode(paint), StrokeRef = AddResource(stroke)
            });
        }

        public void StrokeRoundRect(in RoundRect shape, Color color, Stroke stroke)
        {
            if (!shape.Rect.IsFinite || !IsDrawable(stroke) || color.IsTransparent) return;
            Include(shape.Rect.Inflate(stroke.Outset));
            Write(DrawOp.StrokeRoundRect, DrawFlags.Solid, new StrokeRoundRectCmd
            {
                Shape = shape,
                Paint = new PaintData(color, -1, BlendMode.SrcOver),
                StrokeRef = AddResource(stroke)
            });
        }

        public void DrawLine(Point p0, Point p1, Paint paint, Stroke stroke)
        {
            if (!IsFinite(p0.X) || !IsFinite(p0.Y) || !IsFinite(p1.X) || !IsFinite(p1.Y)) return;
            if (!IsDrawable(stroke) || IsInvisible(paint)) return;
            if (p0 == p1 && stroke.Cap == StrokeCap.Butt) return; // zero length + butt = nothing
            var bounds = Rect.FromLTRB(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y),
                                       Math.Max(p0.X, p1.X), Math.Max(p0.Y, p1.Y));
            Include(bounds.Inflate(stroke.Outset));
            Write(DrawOp.DrawLine, Flags(paint), new DrawLineCmd
            {
                P0 = p0, P1 = p1, Paint = Encode(paint), StrokeRef = AddResource(stroke)
            });
        }

        public void DrawLine(Point p0, Point p1, Color color, Stroke stroke)
        {
            if (!IsFinite(p0.X) || !IsFinite(p0.Y) || !IsFinite(p1.X) || !IsFinite(p1.Y)) return;
            if (!IsDrawable(stroke) || color.IsTransparent) return;
            if (p0 == p1 && stroke.Cap == StrokeCap.Butt) return;
            var bounds = Rect.FromLTRB(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y),
                                       Math.Max(p0.X, p1.X), Math.Max(p0.Y, p1.Y));
            Include(bounds.Inflate(stroke.Outset));
            Write(DrawOp.DrawLine, DrawFlags.Solid, new DrawLineCmd
            {
                P0 = p0, P1 = p1,
                Paint = new PaintData(color, -1, BlendMode.SrcOver),
                StrokeRef = AddResource(stroke)
            });
        }

        public void FillPath(VectorPath path, Paint paint)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (path.IsEmpty || IsInvisible(paint)) return;
            Include(path.Bounds);
            Write(DrawOp.FillPath, Flags(paint),
                new FillPathCmd { PathRef = AddResource(path), Paint = Encode(paint) });
        }

        public void FillPath(VectorPath path, Color color)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (path.IsEmpty || color.IsTransparent) return;
            Include(path.Bounds);
            Write(DrawOp.FillPath, DrawFlags.Solid, new FillPathCmd
            {
                PathRef = AddResource(path),
                Paint = new PaintData(color, -1, BlendMode.SrcOver)
            });
        }

        public void StrokePath(VectorPath path, Paint paint, Stroke stroke)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (path.IsEmpty || !IsDrawable(stroke) || IsInvisible(paint)) return;
            Include(path.Bounds.Inflate(stroke.Outset));
            Write(DrawOp.StrokePath, Flags(paint), new StrokePathCmd
            {
                PathRef = AddResource(path), Paint = Encode(paint), StrokeRef = AddResource(stroke)
            });
        }

        public void StrokePath(VectorPath path, Color color, Stroke stroke)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (path.IsEmpty || !IsDrawable(stroke) || color.IsTransparent) return;
            Include(path.Bounds.Inflate(stroke.Outset));
            Write(DrawOp.StrokePath, DrawFlags.Solid, new StrokePathCmd
            {
                PathRef = AddResource(path),
                Paint = new PaintData(color, -1, BlendMode.SrcOver),
                StrokeRef = AddResource(stroke)
            });
        }

        public void FillEllipse(Rect rect, Paint paint)
        {
            if (rect.IsEmpty) return;
            FillPath(VectorPath.FromEllipse(rect), paint);
        }

        public void FillEllipse(Rect rect, Color color)
        {
            if (rect.IsEmpty) return;
            FillPath(VectorPath.FromEllipse(rect), color);
        }

        public void FillCircle(Point center, float radius, Paint paint)
        {
            // Example: centre (10,10) with radius 5 gives the rect (5,5,10,10).
            FillEllipse(new Rect(center.X - radius, center.Y - radius, radius * 2f, radius * 2f), paint);
        }

        public void FillCircle(Point center, float radius, Color color)
        {
            FillEllipse(new Rect(center.X - radius, center.Y - radius, radius * 2f, radius * 2f), color);
        }

        /// <summary>
        /// Draw a shaped glyph run with its baseline origin at <paramref name="origin"/>.
        /// An empty run or an invisible paint records nothing.
        /// </summary>
        public void DrawGlyphRun(GlyphRun run, Point origin, Paint paint)
        {
            if (run == null) throw new ArgumentNullException(nameof(run));
            // A paint without a value is treated as invisible elsewhere, but here it throws.
            if (!paint.HasValue) throw new ArgumentNullException(nameof(paint));
            if (run.IsEmpty || !IsFinite(origin.X) || !IsFinite(origin.Y) || IsInvisible(paint)) return;
            var bounds = run.Bounds;
            if (!bounds.IsFinite) return;
            // Glyph run bounds are relative to the baseline origin, so they are shifted by it
            // before being included.
            Include(bounds.Offset(origin.X, origin.Y));
            Write(DrawOp.DrawGlyphRun, Flags(paint), new DrawGlyphRunCmd
            {
                GlyphRunRef = AddResource(run),
                Origin = origin,
                Paint = Encode(paint)
            });
        }

        public void DrawImage(Bitmap image, Rect source, Rect destination,
                              ImageSampling sampling = ImageSampling.Linear, float opacity = 1f)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            if (image.IsDisposed || image.Width <= 0 || image.Height <= 0) return;
            // NaN, negative, zero and infinite opacity draw nothing; values above 1 are clamped.
            if (!(opacity > 0f) || float.IsNaN(opacity)) return;
            if (opacity > 1f) opacity = 1f;
            // Only the default sampling mode is kept as is; every other mode collapses to Linear.
            if (sampling != default(ImageSampling)) sampling = ImageSampling.Linear;
            if (!source.IsFinite || !destination.IsFinite || source.IsEmpty || destination.IsEmpty) return;
            // Clip the source to the bitmap and move the destination edges by the same fractions.
            var clipped = source.Intersect(new Rect(0f, 0f, image.Width, image.Height));
            if (clipped.IsEmpty) return;
            if (clipped != source)
            {
                // Example: a 100×100 image with source (-50,0,200,100) and destination
                // (0,0,400,200) gives fracX = fracY = 2 and a clipped source of (0,0,100,100).
                // That makes l = 0 + 50×2 = 100, t = 0, r = 0 + 150×2 = 300 and b = 200, so the
                // destination becomes LTRB (100,0,300,200). The maths runs in double so that
                // subtracting nearby large floats keeps its precision.
                double fracX = (double)destination.Width / source.Width;
                double fracY = (double)destination.Height / source.Height;
                double l = destination.X + (clipped.Left - (double)source.Left) * fracX;
                double t = destination.Y + (clipped.Top - (double)source.Top) * fracY;
                double r = destination.X + (clipped.Right - (double)source.Left) * fracX;
                double b = destination.Y + (clipped.Bottom - (double)source.Top) * fracY;
                destination = Rect.FromLTRB((float)l, (float)t, (float)r, (float)b);
                source = clipped;
                if (!destination.IsFinite || destination.IsEmpty) return;
            }
            Include(destination);
            Write(DrawOp.DrawImage, DrawFlags.AntiAlias,
                new DrawImageCmd(AddResource(image), source, destination, sampling, opacity));
        }

        public void DrawImage(Bitmap image, Rect destination,
                              ImageSampling sampling = ImageSampling.Linear, float opacity = 1f)
        {
            if (image == null) throw new ArgumentNullException(nameof(image));
            DrawImage(image, new Rect(0f, 0f, image.Width, image.Height), destination, sampling, opacity);
        }

        /// <summary>
        /// Draw a platform GPU surface (see <see cref="JalleDor.Graphics.Interop.GpuSurface"/>)
        /// scaled into <paramref name="destination"/>. Non-positive or NaN opacity records
        /// nothing; opacity above 1 is clamped.
        /// </summary>
        public void DrawGpuSurface(JalleDor.Graphics.Interop.GpuSurface surface, Rect destination,
                                   ImageSampling sampling = ImageSampling.Linear, float opacity = 1f)
        {
            if (surface == null) throw new ArgumentNullException(nameof(surface));
            if (destination.IsEmpty || !destination.IsFinite) return;
            if (!(opacity > 0f)) return; // drops 0, negatives and NaN
            if (opacity > 1f) opacity = 1f;
            Include(destination);
            Write(DrawOp.DrawGpuSurface, DrawFlags.AntiAlias,
                new DrawGpuSurfaceCmd(AddResource(surface), destination, sampling, opacity));
        }

        /// <summary>
        /// Record a box shadow as one command. An outer shadow widens the bounds by its spread,
        /// blur and offset; an inset shadow stays within the shape.
        /// </summary>
        public void DrawBoxShadow(in RoundRect shape, in BoxShadow shadow)
        {
            if (!shape.Rect.IsFinite || shadow.Color.IsTransparent) return;
            // An outer shadow grows by max(0,spread) + 1.5×max(0,blur) + 2 on each side before the
            // offset is applied. Spread 4 and blur 10 give 4 + 15 + 2 = 21.
            if (shadow.Inset) Include(shape.Rect);
            else Include(shape.Rect.Inflate(Math.Max(0f, shadow.Spread) + Math.Max(0f, shadow.Blur) * 1.5f + 2f)
                              .Offset(shadow.OffsetX, shadow.OffsetY));
            Write(DrawOp.DrawBoxShadow, DrawFlags.Solid, new BoxShadowCmd
            {
                Shape = shape, OffsetX = shadow.OffsetX, OffsetY = shadow.OffsetY,
                Blur = shadow.Blur, Spread = shadow.Spread, Color = shadow.Color,
                Inset = shadow.Inset ? (byte)1 : (byte)0
            });
        }

        // --- layers & filters --------------------------------------------------------

        /// <summary>
        /// Open an offscreen layer. Everything recorded until the matching PopLayer draws into
        /// the layer, which is then composited onto its parent using <paramref name="options"/>.
        /// The recorded opacity is clamped to [0,1].
        /// </summary>
        public void PushLayer(in LayerOptions options)
        {
            _stack.Push(_state);
            Filter filter = options.Filter;
            Rect? raw = options.Bounds;
            Rect? logical = raw.HasValue && raw.Value.IsFinite ? (Rect?)raw.Value : null;
            Rect? deviceBudget;
            if (filter != null)
            {
                // A filtered layer clips to its own device bounds and remembers the parent's
                // bounds and clip, so PopLayer can add the filter outset on top of them.
                deviceBudget = logical?.TransformBounds(_state.Ctm);
                // Inside a filtered layer, content is clipped only by the layer's own device
                // bounds, or not at all when Bounds is absent or non-finite. The parent clip is
                // applied once, at PopLayer, after the filter outset.
                _state = new State(_state.Ctm, deviceBudget, true, filter, _bounds, _state.Clip);
                // _bounds restarts empty, so it collects only this layer's content until PopLayer
                // merges it into OuterBounds.
                _bounds = Rect.Empty;
            }
            else
            {
                // A filterless layer composites without outset, so it can only contribute
                // inside (logical bounds ∩ parent clip).
                Rect? parentClip = _state.Clip;
                if (logical.HasValue)
                {
                    Rect deviceRect = logical.Value.TransformBounds(_state.Ctm);
                    parentClip = parentClip.HasValue
                        ? parentClip.Value.Intersect(deviceRect) : deviceRect;
                }
                // _bounds is not reset here. Content of a filterless layer is included straight
                // into the parent's bounds under the narrowed clip, so PopLayer has nothing to
                // merge for it.
                _state = new State(_state.Ctm, clip: parentClip, isLayer: true);
            }
            Write(DrawOp.PushLayer, DrawFlags.None, new PushLayerCmd
            {
                Bounds = logical ?? Rect.Empty,
                HasBounds = (byte)(logical.HasValue ? 1 : 0),
                Opacity = Clamp01(options.Opacity),
                BlendMode = options.BlendMode,
                HasFilter = (byte)(filter != null ? 1 : 0),
                FilterRef = filter == null ? -1 : AddResource(filter)
            });
        }

        /// <summary>
        /// Open a perspective layer. The layer is recorded axis-aligned in plain 2D layer-local
        /// coordinates; on pop it is composited as one quad through <paramref name="transform"/>.
        /// </summary>
        public void PushPerspectiveLayer(in Matrix4x4 transform, in LayerOptions options,
                                         bool backfaceHidden = false)
        {
            _stack.Push(_state);
            Rect? raw = options.Bounds;
            Rect? logical = raw.HasValue && raw.Value.IsFinite ? (Rect?)raw.Value : null;
            // Start from identity, clipped to the layer-local bounds; the parent's bounds and clip
            // are kept so PopLayer can add the projected footprint of the layer content.
            _state = new State(Matrix3x2.Identity, logical, true, null,
                _bounds, _state.Clip, perspective: transform);
            // Content is measured in layer-local coordinates (identity CTM, clip = logical
            // bounds), not device space. PopLayer projects it through the perspective matrix.
            _bounds = Rect.Empty;
            Write(DrawOp.PushPerspectiveLayer, DrawFlags.Solid, new PushPerspectiveLayerCmd
            {
                Transform = transform,
                Bounds = logical ?? Rect.Empty,
                HasBounds = (byte)(logical.HasValue ? 1 : 0),
                Opacity = Clamp01(options.Opacity),
                BlendMode = options.BlendMode,
                BackfaceHidden = (byte)(backfaceHidden ? 1 : 0)
            });
        }

        public void PopLayer()
        {
            if (!_state.IsLayer) throw new InvalidOperationException("PopLayer without matching PushLayer.");
            State layerState = _state;
            _state = _stack.Pop();
            // The stack has already been popped, so _state.Ctm here is the parent's transform, and
            // the projected quad is mapped into the parent's device space.
            if (layerState.Perspective is Matrix4x4 pm)
            {
                // Layer-local bounds mapped through the transform, limited by the outer clip.
                Rect inner = _bounds;
                Rect outer = layerState.OuterBounds;
                // Content that is only a line (zero width or zero height) still counts. Only fully
                // empty content leaves the parent bounds unchanged.
                if (inner.Width > 0f || inner.Height > 0f)
                {
                    Rect proj = ProjectBounds4x4(inner, pm, _state.Ctm);
                    if (layerState.OuterClip is Rect oc) proj = proj.Intersect(oc);
                    if (proj.IsFinite && !proj.IsEmpty) outer = outer.Union(proj);
                }
                _bounds = outer;
            }
            else
            {
                var filter = layerState.Filter;
                if (filter != null)
                {
                    Rect inner = _bounds;
                    Rect outer = layerState.OuterBounds;
                    if (inner.Width > 0f || inner.Height > 0f)
                    {
                        // Expand each side by the filter's outset, scaled by the layer's transform,
                        // then limit it to the clip that was active when the layer opened.
                        filter.GetOutset(out float outLeft, out float outTop,
                                         out float outRight, out float outBottom);
                        Matrix3x2 ctm = layerState.Ctm;
                        // The outset is given in layer units. With an outset of 10 on each side
                        // and a max scale of 2, the device bounds grow by 20 per side. This is the
                        // CTM at pop time, so it includes transforms applied inside the layer
                        // without a Save.
                        float scale = ctm.MaxScale();
                        Rect expanded = Rect.FromLTRB(inner.Left - outLeft * scale, inner.Top - outTop * scale,
                                                       inner.Right + outRight * scale, inner.Bottom + outBottom * scale);
                        if (layerState.OuterClip is Rect outerClip)
                            expanded = expanded.Intersect(outerClip);
                        if (expanded.IsFinite) outer = outer.Union(expanded);
                    }
                    _bounds = outer;
                }
            }
            WriteEmpty(DrawOp.PopLayer);
        }

        // --- perspective projection -------------------------------------------------

        /// <summary>
        /// Bounds of the mapped 4-corner quad of layer-local bounds
        /// <paramref name="r"/> under (<paramref name="m4"/> × <paramref name="ctm"/>).
        /// </summary>
        private static Rect ProjectBounds4x4(Rect r, in Matrix4x4 m4, in Matrix3x2 ctm)
        {
            float minX = float.PositiveInfinity, minY = float.PositiveInfinity;
            float maxX = float.NegativeInfinity, maxY = float.NegativeInfinity;
            bool any = false;
            ProjectCorner(r.Left, r.Top, m4, ctm, ref minX, ref minY, ref maxX, ref maxY, ref any);
            ProjectCorner(r.Right, r.Top, m4, ctm, ref minX, ref minY, ref maxX, ref maxY, ref any);
            ProjectCorner(r.Right, r.Bottom, m4, ctm, ref minX, ref minY, ref maxX, ref maxY, ref any);
            ProjectCorner(r.Left, r.Bottom, m4, ctm, ref minX, ref minY, ref maxX, ref maxY, ref any);
            // The infinities used as seeds never reach a result, because Empty is returned unless
            // at least one corner was finite.
            return any ? Rect.FromLTRB(minX, minY, maxX, maxY) : Rect.Empty;
        }

        /// <summary>One corner: (x,y,0,1)·m4 → (x',y',0,w); perspective divide; then ×ctm (affine).</summary>
        private static void ProjectCorner(float x, float y, in Matrix4x4 m,
            in Matrix3x2 ctm, ref float minX, ref float minY, ref float maxX, ref float maxY,
            ref bool any)
        {
            float cx = x * m.M11 + y * m.M21 + m.M41;
            float cy = x * m.M12 + y * m.M22 + m.M42;
            float w = x * m.M14 + y * m.M24 + m.M44;
            // Behind-camera corners clamp (never flip) so the bounds can't invert.
            if (w <= 1e-4f) w = 1e-4f;
            // For example, w = -0.5 is raised to 1e-4, which multiplies cx and cy by 10000 instead
            // of flipping their sign.
            float nx = cx / w;
            float ny = cy / w;
            float dx = nx * ctm.M11 + ny * ctm.M21 + ctm.M31;
            float dy = nx * ctm.M12 + ny * ctm.M22 + ctm.M32;
            // Corners that overflow are left out. When all four are left out, `any` stays false
            // and the projection is empty.
            if (!float.IsFinite(dx) || !float.IsFinite(dy)) return;
            any = true;
            if (dx < minX) minX = dx;
            if (dy < minY) minY = dy;
            if (dx > maxX) maxX = dx;
            if (dy > maxY) maxY = dy;
        }

        /// <summary>
        /// Replay a child display list inside this one, under the current transform and clip.
        /// The child's bounds join this list's bounds and its backdrop flag carries over.
        /// </summary>
        public void DrawDisplayList(DisplayList child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child.IsEmpty) return;
            Include(child.Bounds);
            // Only the flag carries over. BackdropCommandCount counts this context's own
            // DrawBackdrop calls only.
            _hasBackdrop |= child.HasBackdrop;
            Write(DrawOp.DrawDisplayList, DrawFlags.None,
                new DrawDisplayListCmd { DisplayListRef = AddResource(child) });
        }

        /// <summary>
        /// Name the element owning the commands recorded after this.
        /// Annotations persist until the next one.
        /// </summary>
        public void Annotate(long elementId, int category = 0)
        {
            // This is recorded even when nothing is drawn, and it does not touch the bounds.
            Write(DrawOp.Annotation, DrawFlags.None,
                new AnnotationCmd { ElementId = elementId, Category = category });
        }

        /// <summary>
        /// Record a backdrop filter (frosted glass) over the <paramref name="shape"/> footprint.
        /// No-op when the filter is empty.
        /// </summary>
        public void DrawBackdrop(in RoundRect shape, Filter filter, float opacity = 1f)
        {
            if (filter == null) throw new ArgumentNullException(nameof(filter));
            if (filter.IsEmpty || shape.Rect.IsEmpty || !shape.Rect.IsFinite) return;
            // Non-positive and NaN opacity record nothing; above 1 clamps to 1.
            if (!(opacity > 0f)) return;
            if (opacity > 1f) opacity = 1f;
            Include(shape.Rect);
            // Either of these makes the finished list report HasBackdrop.
            _hasBackdrop = true;
            _backdropCount++;
            Write(DrawOp.DrawBackdrop, DrawFlags.Solid, new DrawBackdropCmd
            {
                Shape = shape, FilterRef = AddResource(filter), Opacity = opacity
            });
        }

        /// <summary>Close the recording and produce an immutable snapshot. Closes unbalanced
        /// saves/layers first. The context is done after this call.</summary>
        public DisplayList Finish()
        {
            if (_finished) throw new InvalidOperationException("DrawingContext has already been finished.");
            // Unbalanced saves and layers must be closed before _finished is set. Closing them
            // writes Restore/PopLayer commands, and Write throws once the context is finished.
            while (_stack.Count > 0)
            {
                if (_state.IsLayer) PopLayer();
                else Restore();
            }
            _finished = true;
            // Save, Restore and Annotate also count as commands, so a list holding only those is
            // not returned as Empty.
            if (_commandCount == 0)
            {
                ReturnBuffer();
                return DisplayList.Empty;
            }
            // The list gets its own exact-length copy, because the pooled buffer goes back to the
            // pool and may be reused by another renter.
            var bytes = new byte[_length];
            Buffer.BlockCopy(_buffer, 0, bytes, 0, _length);
            // The resources are copied into a new array because Reset clears _resources, and the
            // snapshot must not change with it.
            object[] resources = _resources.Count == 0
                ? Array.Empty<object>()
                : _resources.Count == 1 ? new object[] { _resources[0] } : _resources.ToArray();
            var list = new DisplayList(bytes, resources, _bounds, _commandCount, _hasBackdrop);
            ReturnBuffer();
            return list;
        }

        public void Dispose()
        {
            ReturnBuffer();
        }

        /// <summary>
        /// Rebind this builder to a fresh recording (state, buffer, bounds) while reusing the
        /// capacity of its collections. The emitted DisplayList still gets its own byte[] from
        /// Finish(). Call this only after the previous Finish() result has been taken.
        /// </summary>
        public void Reset(int initialCapacity = 256)
        {
            _stack.Clear();
            _state = new State(Matrix3x2.Identity, null, false);
            _bounds = Rect.Empty;
            _hasBackdrop = false;
            _backdropCount = 0;
            _length = 0;
            _commandCount = 0;
            _resources.Clear();
            if (_resourceIndex.Count > 0) _resourceIndex.Clear();
            _finished = false;
            // A non-positive capacity leaves no buffer; the first write then rents one through
            // EnsureCapacity.
            if (initialCapacity <= 0)
            {
                ReturnBuffer();
            }
            else if (_buffer.Length == 0)
            {
                _buffer = ArrayPool<byte>.Shared.Rent(Math.Max(64, initialCapacity));
            }
            else if (_buffer.Length < initialCapacity)
            {
                // A buffer that is already at least initialCapacity is kept. Only a smaller one is
                // swapped for a larger one.
                ArrayPool<byte>.Shared.Return(_buffer);
                _buffer = ArrayPool<byte>.Shared.Rent(initialCapacity);
            }
        }

        private void ReturnBuffer()
        {
            // The Array.Empty placeholder was never rented, so it is never returned. This makes
            // repeated Dispose or ReturnBuffer calls harmless.
            if (_buffer.Length == 0) return;
            ArrayPool<byte>.Shared.Return(_buffer);
            _buffer = Array.Empty<byte>();
        }

        // --- internals --------------------------------------------------------------

        private void SetCtm(Matrix3x2 ctm)
            => _state = new State(ctm, _state.Clip, _state.IsLayer, _state.Filter,
                _state.OuterBounds, _state.OuterClip, _state.Perspective);

        // A clip can only SHRINK the current clip rect, never grow it.
        private void IntersectClip(Rect deviceRect)
            => _state = new State(_state.Ctm,
                _state.Clip?.Intersect(deviceRect) ?? deviceRect, _state.IsLayer, _state.Filter,
                _state.OuterBounds, _state.OuterClip, _state.Perspective);

        private void Include(Rect local)
        {
            // Device bounds are the axis-aligned box of the transformed local rect, limited by the
            // clip box. Under rotation they are larger than the shape.
            Rect device = local.TransformBounds(_state.Ctm);
            if (_state.Clip is Rect clip) device = device.Intersect(clip);
            _bounds = _bounds.Union(device);
        }

        /// <summary>
        /// Returns the resource-table index for <paramref name="resource"/>, reusing it when the
        /// same object is recorded more than once. Reference identity only; up to a small count
        /// a linear scan is used, past it an index map is built lazily (Reset clears it).
        /// </summary>
        private int AddResource(object resource)
        {
            int existing = _resources.Count;
            // Up to 4 existing entries are searched linearly. When the 5th is added the index map
            // is built from all of them. An empty _resourceIndex means "not built yet"; once built
            // it always holds at least 5 entries until Reset.
            if (existing <= ResourceIndexLinearWindow)
            {
                for (int i = 0; i < existing; i++) if (ReferenceEquals(_resources[i], resource)) return i;
                _resources.Add(resource);
                return existing;
            }
            if (_resourceIndex.Count == 0)
            {
                for (int i = 0; i < existing; i++) _resourceIndex.Add(_resources[i], i);
            }
            if (_resourceIndex.TryGetValue(resource, out int idx)) return idx;
            idx = existing;
            _resources.Add(resource);
            _resourceIndex.Add(resource, idx);
            return idx;
        }

        /// <summary>
        /// A resource table of at most this many entries plus one is searched linearly, with no
        /// index map.
        /// </summary>
        private const int ResourceIndexLinearWindow = 4;

        private PaintData Encode(in Paint paint)
        {
            if (!paint.TryGetSolidColor(out Color color))
                return new PaintData(default, AddResource(paint.Brush), paint.BlendMode);
            return new PaintData(color, -1, paint.BlendMode);
        }

        /// <summary>Record flags consumed by the replay side.</summary>
        private static DrawFlags Flags(in Paint paint)
        {
            if (!paint.AntiAlias) return DrawFlags.None;
            return DrawFlags.AntiAlias;
        }

        /// <summary>
        /// True for a paint without value or a transparent SrcOver solid. Any other blend mode or
        /// real brush still records, so Clear and DstOut keep their meaning.
        /// </summary>
        private static bool IsInvisible(in Paint paint)
            => !paint.HasValue ||
               (paint.TryGetSolidColor(out Color c) && c.IsTransparent && paint.BlendMode == BlendMode.SrcOver);

        /// <summary>
        /// A null stroke, or one with a zero, negative, NaN or infinite width, records nothing.
        /// </summary>
        private static bool IsDrawable(Stroke? stroke)
            => stroke != null && stroke.Width > 0f && IsFinite(stroke.Width);

        private static bool IsFinite(float v)
            => !float.IsNaN(v) && !float.IsInfinity(v);

        private static bool IsFinite(in Matrix3x2 m)
            => IsFinite(m.M11) && IsFinite(m.M12) && IsFinite(m.M21) &&
               IsFinite(m.M22) && IsFinite(m.M31) && IsFinite(m.M32);

        /// <summary>Clamp a caller-supplied layer opacity to the [0,1] range.</summary>
        private static float Clamp01(float v)
            => v < 0f ? 0f : v > 1f ? 1f : v;

        private void WriteEmpty(DrawOp op)
        {
            EnsureCapacity(4);
            // This is the same header shape Write produces, with no flags and a size of one 4-byte
            // unit, meaning the header has no payload.
            _buffer[_length] = (byte)op;
            _buffer[_length + 1] = 0;
            _buffer[_length + 2] = 1;
            _buffer[_length + 3] = 0;
            _length += 4;
            _commandCount++;
        }

        private void Write<T>(DrawOp op, DrawFlags flags, T payload) where T : unmanaged
        {
            if (_finished) throw new InvalidOperationException("DrawingContext has already been finished.");
            int payloadSize = Unsafe.SizeOf<T>();
            // The payload is rounded up to a multiple of 4 and follows a 4-byte header. For
            // example, an 18-byte payload gives (18+3)&~3 = 20, so total = 24 and Size4 = 6.
            int total = 4 + ((payloadSize + 3) & ~3);
            EnsureCapacity(total);
            Span<byte> span = _buffer.AsSpan(_length, total);
            // Rented arrays can hold bytes from earlier users. The padding after the payload is
            // zeroed so the stream's content depends only on what was written.
            if ((payloadSize & 3) != 0) span.Slice(4 + payloadSize).Clear();
            ref byte start = ref MemoryMarshal.GetReference(span);
            // Size4 is a ushort count of 4-byte units, so one command's header-plus-payload is
            // limited to 65535 units.
            Unsafe.WriteUnaligned(ref start, new CommandHeader { Op = op, Flags = flags, Size4 = (ushort)(total / 4) });
            // The payload starts at offset 4, which is only 4-byte aligned, so an unaligned write
            // is used for payloads of any alignment.
            Unsafe.WriteUnaligned(ref Unsafe.Add(ref start, 4), payload);
            _length += total;
            _commandCount++;
        }

        private void EnsureCapacity(int extra)
        {
            if (_length + extra <= _buffer.Length) return;
            // The buffer at least doubles, or grows to the exact need when that is larger. From
            // the empty placeholder this rents just _length + extra.
            byte[] grown = ArrayPool<byte>.Shared.Rent(Math.Max(_buffer.Length * 2, _length + extra));
            Buffer.BlockCopy(_buffer, 0, grown, 0, _length);
            if (_buffer.Length != 0) ArrayPool<byte>.Shared.Return(_buffer);
            _buffer = grown;
        }

        /// <summary>
        /// State is immutable. Every change builds a new value, so copies already pushed on _stack
        /// never see later changes.
        /// </summary>
        private readonly struct State
        {
            public State(Matrix3x2 ctm, Rect? clip, bool isLayer,
                         Filter filter = null, Rect outerBounds = default, Rect? outerClip = default,
                         Matrix4x4? perspective = default)
            {
                Ctm = ctm;
                Clip = clip;
                IsLayer = isLayer;
                Filter = filter;
                OuterBounds = outerBounds;
                OuterClip = outerClip;
                Perspective = perspective;
            }

            /// <summary>Device matrix at this moment.</summary>
            public Matrix3x2 Ctm { get; }

            /// <summary>Device-space clip (intersection of all active clips), null = unclipped.</summary>
            public Rect? Clip { get; }

            /// <summary>True when this state was opened by a layer push.</summary>
            public bool IsLayer { get; }

            /// <summary>Filter of the layer being recorded; PopLayer expands the layer's
            /// contribution by its outset.</summary>
            public Filter? Filter { get; }

            /// <summary>Bounds accumulated before the layer opened; PopLayer unions the layer's
            /// contribution into them.</summary>
            public Rect OuterBounds { get; }

            /// <summary>Perspective matrix of a perspective layer. Null for other states.</summary>
            public Matrix4x4? Perspective { get; }

            /// <summary>Device-space clip active when the layer opened.</summary>
            public Rect? OuterClip { get; }
        }

        /// <summary>Reference-identity comparer for the resource index.</summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public bool Equals(object x, object y) => ReferenceEquals(x, y);
            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores overridden GetHashCode and Equals, so two
            /// equal-valued paths or brushes get separate table entries.
            /// </summary>
            public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
        }
    }
}
