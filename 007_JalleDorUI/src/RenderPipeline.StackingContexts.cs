/*
 * Paints one stacking context into the recording draw context `_dc` and keeps a tree of layer
 * frames in step with the byte ranges it records. PaintStackingContext picks a path by role: root,
 * isolated, preserve-3D, inline clip-path or perspective, or effect-layered. With a draw context,
 * each path pauses the current frame's segment, records save, clip and effect commands, pushes
 * frames that name byte ranges, paints the body, pops frames in reverse order and reopens the
 * parent segment. BeginGroup opens the opacity, blend, filter or mask layer; a zero opacity raises
 * `_suppress` instead, and `_suppressLayerPush` marks regions where no new frames are pushed.
 */
using System.Numerics;
using JalleDor.Css;
using JalleDor.Css.Animation;
using JalleDor.Css.Values;
using JalleDor.Graphics;
using JalleDor.Graphics.Text;
using JalleDor.Text;
using JalleDor.Imaging;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Scene;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    // -- Stacking-context paint ----------------------------------------------------
    private void PaintStackingContext(RenderBox ctx, bool isRoot)
    {
        // Stack-depth guard: skipping one element's paint beats overflowing the
        // paint thread's stack. The root context is never culled.
        if (!StackGuard.HasSufficientStack() || !isRoot && Culled(ctx)) return;

        // Snapshot re-encode exclude: suppress exactly this element's paint
        // contribution regardless of nesting.
        if (_snapshotExclude is { } skip && skip.Contains(ctx.Element)) return;

        // Only a non-root context with the global escape flag or its own ClipEscape, and with no
        // geometry effects, counts as isolated. The isolated branch below never applies the clip
        // chain or enters effects.
        bool isolated = !isRoot && (_escapeEverywhere || ctx.ClipEscape) && !HasGeometryEffects(ctx.Style);
        // Shared by every branch that calls EnterEffects. Each of those branches calls
        // LeaveEffects(in es) whether EnterEffects returned true or false.
        EffectsScope es = default;

        if (isRoot)
        {
            // A preserve-3D root paints its 3D body directly, with no clip chain and no effects,
            // and returns without pausing or resuming any layer segment.
            if (UsedPreserve3D(ctx))
            {
                if (_dc is { } rootDc3d)
                {
                    // Raising _suppressLayerPush keeps nested contexts in the 3D body from pushing
                    // layer frames. Decrementing it in finally keeps the counter balanced if the
                    // body throws.
                    _suppressLayerPush++;
                    rootDc3d.Save();
                    try { Paint3DRenderingContextBody(ctx, true); }
                    finally
                    {
                        rootDc3d.Restore();
                        _suppressLayerPush--;
                    }
                }
                else
                {
                    Paint3DRenderingContextBody(ctx, true);
                }
                return;
            }
            if (_dc is { } dcObj)
            {
                // From here to the final resume, the parent segment records only where it is
                // explicitly resumed (the unlayered case) or reopened directly (the perspective
                // case).
                PauseLayerSegment(CurrentLayer);
                // Byte offset taken before Save. The perspective branch reopens the parent segment
                // from this point, so the Save itself falls inside that segment.
                int dcMark = dcObj.CommandByteLength;
                dcObj.Save();
                // EnterEffects reports the range [effectsStart, effectsEnd) of commands it
                // recorded. A non-empty range must be owned by a transform frame. A false result
                // skips the body.
                if (EnterEffects(ctx, ref es, out int effectsStart, out int effectsEnd))
                {
                    var style = ctx.Style;
                    var blend = ToBlendMode(style.MixBlendMode);
                    // The filter counts only when EffectsStyle is the very same object as Style, a
                    // reference check rather than an equality check. BeginGroup applies the same
                    // rule.
                    var filter = ReferenceEquals(ctx.EffectsStyle, style) ? ctx.Filter : null;
                    // Any of these conditions makes the root layered: a transform, a perspective
                    // transform, recorded effect bytes, opacity below 1, a filter, a non-SrcOver
                    // blend, or a mask image. Otherwise the root records straight into the current
                    // frame.
                    bool layered = ctx.HasTransform || ctx.HasPerspectiveTransform || effectsEnd > effectsStart || style.Opacity < 1f || filter is not null || blend != BlendMode.SrcOver || !style.MaskImage.IsNone;
                    if (ctx.HasPerspectiveTransform)
                    {
                        // The perspective plane records into the current frame's segment;
                        // nested layer pushes are suppressed while its body paints.
                        var parentFrame = CurrentLayer;
                        // Setting ActiveDc and SegmentStartByte reopens the parent segment
                        // directly from dcMark, without ResumeLayerSegment. Everything through the
                        // Restore below lands in it, so this branch returns without a final
                        // resume.
                        if (parentFrame is not null)
                        {
                            parentFrame.ActiveDc = dcObj;
                            parentFrame.SegmentStartByte = dcMark;
                        }
                        _suppressLayerPush++;
                        // PerspectiveLayerPushed tells BeginGroup that the wrap is already open,
                        // so only a filter or a mask image pushes another layer.
                        bool pushed = BeginGroup(ctx, es.PerspectiveLayerPushed);
                        try { PaintContextBody(ctx, true, false, false); }
                        finally { EndGroup(ctx, pushed); _suppressLayerPush--; }
                        LeaveEffects(in es);
                        dcObj.Restore();
                        return;
                    }
                    if (layered)
                    {
                        bool pushed = BeginGroup(ctx, es.PerspectiveLayerPushed);
                        LayerFrame? transformFrame = null;
                        LayerFrame? effectFrame = null;
                        // No frames are pushed for a zero-opacity root, where BeginGroup has
                        // raised _suppress, or while layer pushes are suppressed. The body still
                        // paints inside the group in either case.
                        if (style.Opacity > 0f && _suppressLayerPush == 0)
                        {
                            var transform = ctx.HasTransform ? ctx.Transform : Matrix3x2.Identity;
                            var opacity = ClampOpacity(style.Opacity);
                            // hasOpacity requires BeginGroup to have opened the group. When it
                            // returned false, the frames get no opacity and the single-frame case
                            // uses the Content kind.
                            var hasOpacity = pushed && (opacity < 1f || filter is not null || blend != BlendMode.SrcOver);
                            // Frames nest outer to inner: the transformed layer (transform +
                            // background + border) around the opacity / blend / filter group.
                            if (effectsEnd > effectsStart)
                            {
                                // When there are effect bytes, the outer frame owns the transform
                                // and the effect range. It takes its own content range here only
                                // when no inner opacity frame follows; otherwise it passes null
                                // and -1 and the content goes to the inner frame. SyntheticId
                                // variants 0 and 1 keep the two ids apart.
                                transformFrame = PushLayerFrame(ctx.Element.UniqueId, SyntheticId(ctx.Element.UniqueId, 3, 0),
                                    default(LayerFrameKind), ctx.Border,
                                    CompositorProps.Identity.WithTransform(transform), null, default,
                                    hasOpacity ? null : dcObj, hasOpacity ? -1 : dcObj.CommandByteLength, null, BlendMode.SrcOver,
                                    default, true, false, default, dcObj, effectsStart, effectsEnd, false);
                                // The inner frame carries opacity, filter and blend, is bounded by
                                // ContentInk and starts its content range at the current byte
                                // length.
                                if (hasOpacity)
                                {
                                    effectFrame = PushLayerFrame(ctx.Element.UniqueId, SyntheticId(ctx.Element.UniqueId, 3, 1),
                                        LayerFrameKind.Effect, ctx.ContentInk,
                                        CompositorProps.Identity.WithOpacity(opacity), null, default,
                                        dcObj, dcObj.CommandByteLength, filter, blend,
                                        default, true, false, default, null, -1, -1, false);
                                }
                            }
                            else
                            {
                                // Without effect bytes, one frame carries the transform, plus the
                                // opacity when hasOpacity is true. Its bounds are ContentInk when
                                // opacity or a mask applies, and Border otherwise.
                                transformFrame = PushLayerFrame(ctx.Element.UniqueId, SyntheticId(ctx.Element.UniqueId, 3, 0),
                                    hasOpacity ? LayerFrameKind.Effect : LayerFrameKind.Content,
                                    hasOpacity || !style.MaskImage.IsNone ? ctx.ContentInk : ctx.Border,
                                    hasOpacity
                                        ? CompositorProps.Identity.WithTransform(transform).WithOpacity(opacity)
                                        : CompositorProps.Identity.WithTransform(transform),
                                    null, default, dcObj, dcObj.CommandByteLength, filter, blend,
                                    default, true, false, default, null, -1, -1, false);
                            }
                        }
                        // The body paints inside whichever frames were pushed; when none were, it
                        // still paints inside the group.
                        try { PaintContextBody(ctx, true, false, false); }
                        finally
                        {
                            // Frames pop innermost first, mirroring the push order. EndGroup runs
                            // last, so the group stays balanced even if the body throws.
                            if (effectFrame is not null) PopLayerFrame(true);
                            if (transformFrame is not null) PopLayerFrame(true);
                            EndGroup(ctx, pushed);
                        }
                    }
                    else
                    {
                        // the unlayered common case keeps recording into the same frame
                        ResumeLayerSegment(CurrentLayer, dcObj, false, default);
                        PaintContextBody(ctx, true, false, true);
                        // Pausing after the body keeps the following Restore out of the segment
                        // until the final resume.
                        PauseLayerSegment(CurrentLayer);
                    }
                }
                // Calling LeaveEffects before Restore keeps effect handling nested inside the
                // Save/Restore pair. The parent segment reopens only after Restore.
                LeaveEffects(in es);
                dcObj.Restore();
                ResumeLayerSegment(CurrentLayer, dcObj, false, default);
                return;
            }
            // Without a draw context, only the effect enter/leave pair and the body run. A false
            // result from EnterEffects skips the body.
            if (EnterEffects(ctx, ref es))
                PaintContextBody(ctx, true, false, true);
            LeaveEffects(in es);
            return;
        }

        if (isolated)
        {
            // An isolated context gets a frame only when a draw context exists and layer pushes
            // are not suppressed; otherwise its body paints directly below.
            if (_dc is { } isolatedDc && _suppressLayerPush == 0)
            {
                PauseLayerSegment(CurrentLayer);
                // Opened without the perspective flag. At zero opacity it raises _suppress and
                // returns false. It is paired with EndGroup in the finally below.
                bool pushed = BeginGroup(ctx, false);
                LayerFrame? frame = null;
                if (ctx.Style.Opacity > 0f)
                {
                    var style = ctx.Style;
                    var blend = ToBlendMode(style.MixBlendMode);
                    var filter = ReferenceEquals(ctx.EffectsStyle, style) ? ctx.Filter : null;
                    var opacity = ClampOpacity(style.Opacity);
                    var reasons = ComputeContextReasons(ctx, false);
                    bool hasOpacity = pushed && (opacity < 1f || filter is not null || blend != BlendMode.SrcOver);
                    // The isolated frame uses the element's own LayerId and composition reasons,
                    // carries no transform and starts its content range at the current byte
                    // length.
                    frame = PushLayerFrame(ctx.Element.UniqueId, LayerId.FromElementId(ctx.Element.UniqueId),
                        hasOpacity ? LayerFrameKind.Effect : LayerFrameKind.Content,
                        hasOpacity || !style.MaskImage.IsNone ? ctx.ContentInk : ctx.Border,
                        hasOpacity ? CompositorProps.Identity.WithOpacity(opacity) : CompositorProps.Identity,
                        null, reasons, isolatedDc, isolatedDc.CommandByteLength, filter, blend,
                        default, true, false, default, null, -1, -1, false);
                }
                else
                {
                    // A fully transparent context still registers its frame with the scene tree.
                    PushLayerFrame(ctx.Element.UniqueId, LayerId.FromElementId(ctx.Element.UniqueId),
                        default(LayerFrameKind), ctx.Border, CompositorProps.Identity, null,
                        ComputeContextReasons(ctx, false), null, -1, null, BlendMode.SrcOver,
                        default, true, false, default, null, -1, -1, false);
                    // The frame is pushed with a null draw context and a -1 start, then popped at
                    // once, so it sits in the tree without owning any recorded commands.
                    PopLayerFrame(true);
                }
                // The body paints even at zero opacity, with the _suppress raised by BeginGroup
                // still in effect.
                try { PaintContextBody(ctx, false, true, false); }
                finally
                {
                    if (frame is not null) PopLayerFrame(true);
                    EndGroup(ctx, pushed);
                }
                // After the pops, CurrentLayer is the enclosing frame again, and its own
                // IsLocalUnit and UnitOrigin are reused to reopen its segment.
                ResumeLayerSegment(CurrentLayer, isolatedDc, CurrentLayer?.IsLocalUnit ?? false, CurrentLayer?.UnitOrigin ?? default);
                return;
            }
            // isRoot is false here, so the body is called as (ctx, false, true, true).
            PaintContextBody(ctx, isRoot, isolated, true);
            return;
        }

        // The hit-test clip is captured here and restored before each return below. Changes made
        // while painting this context therefore do not reach its siblings.
        var savedHitClip = _hitClip;
        var savedHitClipShape = _hitClipShape;

        if (UsedPreserve3D(ctx))
        {
            if (_dc is { } dc3d && _suppressLayerPush == 0)
            {
                var parentFrame = CurrentLayer;
                // The parent's local-unit flag and origin are captured before pausing. They are
                // carried into the clip frame and the reopened segment.
                bool isLocalUnit = parentFrame is not null && parentFrame.IsLocalUnit;
                Point unitOrigin = parentFrame is null ? default : parentFrame.UnitOrigin;
                PauseLayerSegment(parentFrame);
                int saveMark = dc3d.CommandByteLength;
                dc3d.Save();
                // Bracketing ApplyClipChain with byte offsets shows whether it recorded anything.
                // An empty range means no clip frame is needed.
                int clipStart = dc3d.CommandByteLength;
                ApplyClipChain(ctx);
                int clipEnd = dc3d.CommandByteLength;
                LayerFrame? clipFrame = null;
                if (clipEnd > clipStart)
                {
                    // The clip frame records the clip commands as its range and takes no content
                    // range of its own. SyntheticId variant 5 keeps its id apart from the
                    // element's own frame.
                    clipFrame = PushLayerFrame(ctx.Element.UniqueId, SyntheticId(ctx.Element.UniqueId, 5, 0),
                        default(LayerFrameKind), ctx.Border, CompositorProps.Identity, null, default,
                        null, -1, null, BlendMode.SrcOver,
                        default, true, isLocalUnit, unitOrigin, dc3d, clipStart, clipEnd, true);
                }
                // With a clip frame, the segment reopens after the clip commands; without one, it
                // reopens at saveMark so the Save belongs to the parent. For example, if Save ends
                // at 108 and the clip at 140, the segment starts at 140 with a clip frame and at
                // saveMark without one.
                var target = clipFrame ?? parentFrame;
                if (target is not null)
                {
                    target.ActiveDc = dc3d;
                    target.IsLocalUnit = isLocalUnit;
                    target.UnitOrigin = unitOrigin;
                    target.SegmentStartByte = clipFrame is not null ? clipEnd : saveMark;
                }
                // Because frame pushes are suppressed, nested contexts in the 3D body record
                // inline into this reopened segment.
                _suppressLayerPush++;
                try { Paint3DRenderingContextBody(ctx, false); }
                finally { _suppressLayerPush--; }
                // A clip frame is popped before Restore, and the parent segment reopens after it.
                // Without a clip frame, the parent segment is already active, so Restore records
                // into it and no resume is needed.
                if (clipFrame is not null)
                {
                    PopLayerFrame(false);
                    dc3d.Restore();
                    ResumeLayerSegment(parentFrame, dc3d, isLocalUnit, unitOrigin);
                }
                else
                {
                    dc3d.Restore();
                }
            }
            else
            {
                // Without a draw context, or while pushes are suppressed, only Save, the clip
                // chain and Restore bracket the 3D body. The null-conditional calls skip the Save
                // and Restore when _dc is null.
                _dc?.Save();
                ApplyClipChain(ctx);
                Paint3DRenderingContextBody(ctx, false);
                _dc?.Restore();
            }
            _hitClip = savedHitClip;
            _hitClipShape = savedHitClipShape;
            return;
        }

        // Uses the same clip-frame setup as the preserve-3D branch, extended with effect,
        // transform and opacity frames.
        if (_dc is { } dc && _suppressLayerPush == 0)
        {
            var parentFrame = CurrentLayer;
            bool isLocalUnit = parentFrame is not null && parentFrame.IsLocalUnit;
            Point unitOrigin = parentFrame is null ? default : parentFrame.UnitOrigin;
            PauseLayerSegment(parentFrame);
            int saveMark = dc.CommandByteLength;
            dc.Save();
            int clipStart = dc.CommandByteLength;
            ApplyClipChain(ctx);
            int clipEnd = dc.CommandByteLength;
            LayerFrame? clipFrame = null;
            if (clipEnd > clipStart)
            {
                clipFrame = PushLayerFrame(ctx.Element.UniqueId, SyntheticId(ctx.Element.UniqueId, 5, 0),
                    default(LayerFrameKind), ctx.Border, CompositorProps.Identity, null, default,
                    null, -1, null, BlendMode.SrcOver,
                    default, true, isLocalUnit, unitOrigin, dc, clipStart, clipEnd, true);
            }
            // Records whether a frame was reopened inline. That decides whether the parent segment
            // still needs resuming after Restore.
            bool recordingInline = false;
            if (EnterEffects(ctx, ref es, out int effectsStart, out int effectsEnd))
            {
                // Clip-path and perspective contexts push no frames of their own. Like the 3D
                // branch, they reopen the clip frame, or the parent frame, as their target.
                if (ctx.ClipPath is not null || ctx.HasPerspectiveTransform)
                {
                    // Clip-path and perspective contexts record inline into the enclosing frame.
                    recordingInline = true;
                    var target = clipFrame ?? parentFrame;
                    if (target is not null)
                    {
                        target.ActiveDc = dc;
                        target.IsLocalUnit = isLocalUnit;
                        target.UnitOrigin = unitOrigin;
                        target.SegmentStartByte = clipFrame is not null ? clipEnd : saveMark;
                    }
                    _suppressLayerPush++;
                    bool pushed = BeginGroup(ctx, es.PerspectiveLayerPushed);
                    try
                    {
                        // PaintUnit is used only when CanBeUnit() allows it and opacity is
                        // positive. A zero-opacity context goes through PaintContextBody under the
                        // _suppress raised by BeginGroup.
                        if (CanBeUnit() && ctx.Style.Opacity > 0f)
                            PaintUnit(ctx, true);
                        else
                            PaintContextBody(ctx, false, false, false);
                    }
                    finally
                    {
                        EndGroup(ctx, pushed);
                        _suppressLayerPush--;
                    }
                }
                else
                {
                    bool pushed = BeginGroup(ctx, es.PerspectiveLayerPushed);
                    LayerFrame? transformFrame = null;
                    LayerFrame? effectFrame = null;
                    if (ctx.Style.Opacity > 0f)
                    {
                        var style = ctx.Style;
                        var transform = ctx.HasTransform ? ctx.Transform : Matrix3x2.Identity;
                        var blend = ToBlendMode(style.MixBlendMode);
                        var filter = ReferenceEquals(ctx.EffectsStyle, style) ? ctx.Filter : null;
                        var opacity = ClampOpacity(style.Opacity);
                        var reasons = ComputeContextReasons(ctx, false);
                        bool hasOpacity = pushed && (opacity < 1f || filter is not null || blend != BlendMode.SrcOver);
                        if (effectsEnd > effectsStart)
                        {
                            // Non-root contexts give the outer transform frame the element's own
                            // LayerId and reasons, and the inner opacity frame SyntheticId variant
                            // 0. The root branch uses synthetic ids for both frames instead.
                            transformFrame = PushLayerFrame(ctx.Element.UniqueId, LayerId.FromElementId(ctx.Element.UniqueId),
                                default(LayerFrameKind), ctx.Border,
                                CompositorProps.Identity.WithTransform(transform), null, reasons,
                                hasOpacity ? null : dc, hasOpacity ? -1 : dc.CommandByteLength, null, BlendMode.SrcOver,
                                default, true, isLocalUnit, unitOrigin, dc, effectsStart, effectsEnd, false);
                            if (hasOpacity)
                            {
                                effectFrame = PushLayerFrame(ctx.Element.UniqueId, SyntheticId(ctx.Element.UniqueId, 3, 0),
                                    LayerFrameKind.Effect, ctx.ContentInk,
                                    CompositorProps.Identity.WithOpacity(opacity), null, default,
                                    dc, dc.CommandByteLength, filter, blend,
                                    default, true, isLocalUnit, unitOrigin, null, -1, -1, false);
                            }
                        }
                        else
                        {
                            // Without effect bytes, only effectFrame is set, so the finally
                            // performs a single pop.
                            effectFrame = PushLayerFrame(ctx.Element.UniqueId, LayerId.FromElementId(ctx.Element.UniqueId),
                                hasOpacity ? LayerFrameKind.Effect : LayerFrameKind.Content,
                                hasOpacity || !style.MaskImage.IsNone ? ctx.ContentInk : ctx.Border,
                                hasOpacity
                                    ? CompositorProps.Identity.WithTransform(transform).WithOpacity(opacity)
                                    : CompositorProps.Identity.WithTransform(transform),
                                null, reasons, dc, dc.CommandByteLength, filter, blend,
                                default, true, isLocalUnit, unitOrigin, null, -1, -1, false);
                        }
                    }
                    else
                    {
                        // A fully transparent context still registers its frame with the scene tree.
                        PushLayerFrame(ctx.Element.UniqueId, LayerId.FromElementId(ctx.Element.UniqueId),
                            default(LayerFrameKind), ctx.Border, CompositorProps.Identity, null,
                            ComputeContextReasons(ctx, false), null, -1, null, BlendMode.SrcOver,
                            default, true, false, default, null, -1, -1, false);
                        // Unlike the clip and effect frames, this registration frame passes false
                        // and default for the local-unit settings.
                        PopLayerFrame(true);
                    }
                    try
                    {
                        if (CanBeUnit() && ctx.Style.Opacity > 0f)
                            PaintUnit(ctx, true);
                        else
                            PaintContextBody(ctx, false, false, false);
                    }
                    finally
                    {
                        // Frames pop innermost first, then EndGroup runs, even if the body throws.
                        if (effectFrame is not null) PopLayerFrame(true);
                        if (transformFrame is not null) PopLayerFrame(true);
                        EndGroup(ctx, pushed);
                    }
                }
            }
            // This closes the EnterEffects call above, whatever it returned.
            LeaveEffects(in es);
            if (clipFrame is not null)
            {
                PopLayerFrame(false);
                dc.Restore();
                ResumeLayerSegment(parentFrame, dc, isLocalUnit, unitOrigin);
            }
            else
            {
                dc.Restore();
                // For inline recording without a clip frame, the parent segment was reopened at
                // saveMark and stays active through Restore, so no resume is needed.
                if (!recordingInline)
                    ResumeLayerSegment(parentFrame, dc, isLocalUnit, unitOrigin);
            }
        }
        else
        {
            _dc?.Save();
            ApplyClipChain(ctx);
            if (EnterEffects(ctx, ref es))
            {
                // When no layer tree is being built, a qualifying leaf is painted by
                // TryPaintSimpleLeafWithFoldedOpacity with no group layer. If the leaf does not
                // qualify, or a layer tree is being built, the regular group path runs.
                if (_buildLayerTree || !TryPaintSimpleLeafWithFoldedOpacity(ctx))
                {
                    bool pushed = BeginGroup(ctx, es.PerspectiveLayerPushed);
                    try
                    {
                        if (CanBeUnit() && ctx.Style.Opacity > 0f)
                            PaintUnit(ctx, true);
                        else
                            PaintContextBody(ctx, false, false, false);
                    }
                    finally { EndGroup(ctx, pushed); }
                }
            }
            LeaveEffects(in es);
            _dc?.Restore();
        }
        _hitClip = savedHitClip;
        _hitClipShape = savedHitClipShape;
    }

    /// <summary>
    /// Paints a childless, border-less leaf with partial opacity by folding the opacity
    /// into its background colour instead of opening a layer, and records its hit-test
    /// entry. Returns <c>false</c> when the box does not qualify.
    /// </summary>
    private bool TryPaintSimpleLeafWithFoldedOpacity(RenderBox ctx)
    {
        if (ctx.HasPerspectiveTransform) return false;
        var style = ctx.Style;
        float opacity = style.Opacity;
        // The negated comparisons also reject a NaN opacity. The fold applies only when 0 <
        // opacity < 1; zero is handled by suppression and 1 needs no fold.
        if (!(opacity > 0f) || !(opacity < 1f)) return false;
        if (ToBlendMode(style.MixBlendMode) != BlendMode.SrcOver) return false;
        if (ReferenceEquals(ctx.EffectsStyle, style) && ctx.Filter is not null) return false;
        if (style.Isolation == CssIsolation.Isolate || !style.MaskImage.IsNone) return false;
        if (style.Display == CssDisplay.None || style.Visibility != CssVisibility.Visible) return false;
        if (_tableLayout && (IsTablePartDisplay(style.Display) || ctx.Layout?.TableCellClipped == true || ctx.Layout?.CollapsedBorders is not null)) return false;
        if (ctx.Kind != BoxKind.Container) return false;
        // Without children, generated content, borders, shadows, images or outline, the box paints
        // a single fill. Multiplying its alpha by the opacity then matches compositing that fill
        // in a layer at the same opacity.
        if (BoxChildrenOf(ctx.Element).Count != 0) return false;

        var (before, after) = GetGenerated(ctx.Element);
        if (before is not null || after is not null) return false;
        // Only the background is painted here: shadows, background images and any
        // outline that would paint take the regular path.
        if (!style.BoxShadow.IsNone || !style.BackgroundImage.IsNone) return false;
        var outlineStyle = style.OutlineStyle;
        if (outlineStyle is not (CssLineStyle.None or CssLineStyle.Hidden)) return false;
        // A box that has scroll axes and existing scroll state takes the regular path.
        if (ScrollAxes(ctx.Element) != default && ctx.Element._scroll is not null)
            return false;
        var borders = BoxPainter.GetBorderWidths(style, _scale);
        if (!borders.IsZero) return false;
        var backgroundClip = style.BackgroundClip.GetRepeated(0);
        // Only the first background-clip value is checked. With zero borders, border-box and
        // padding-box clip to the same outer shape, so filling that shape suits both; other values
        // take the regular path.
        if (backgroundClip is not (CssBackgroundClip.BorderBox or CssBackgroundClip.PaddingBox)) return false;
        var outer = BoxPainter.OuterShape(style, ctx.Border);
        // Drawing requires no active suppression, a draw context and a non-empty border box. The
        // hit entry below is added regardless.
        if (_suppress == 0 && _dc is { } folded
            && (ctx.Border.Width > 0f || ctx.Border.Height > 0f))
        {
            var background = style.ResolveColor(style.BackgroundColor);
            if (!background.IsTransparent)
            {
                // For example, a background alpha of 0.8 at opacity 0.5 gives a fill alpha of 0.4.
                float alpha = background.A * ClampOpacity(opacity);
                if (alpha > 0f)
                {
                    var paint = new Color(background.R, background.G, background.B, alpha);
                    // A box at the origin fills the outer shape as is and leaves
                    // _absoluteContentSerial unchanged.
                    if (ctx.Border.X == 0f && ctx.Border.Y == 0f)
                    {
                        folded.FillRoundRect(in outer, paint);
                    }
                    else if (_transformDepth > 0
                             || (MathF.Floor(ctx.Border.X) == ctx.Border.X
                                 && MathF.Floor(ctx.Border.Y) == ctx.Border.Y))
                    {
                        // Under a transform, or at whole-number coordinates, the absolute shape is
                        // filled directly and the serial is bumped.
                        folded.FillRoundRect(in outer, paint);
                        _absoluteContentSerial++;
                    }
                    else
                    {
                        // At a fractional position with no transform, the context translates to
                        // the box origin and fills a shape built at (0,0). For example, X = 10.5
                        // translates by 10.5 before the fill.
                        folded.Save();
                        folded.Translate(ctx.Border.X, ctx.Border.Y);
                        var local = new Rect(0f, 0f, ctx.Border.Width, ctx.Border.Height);
                        var localOuter = BoxPainter.OuterShape(style, local);
                        folded.FillRoundRect(in localOuter, paint);
                        folded.Restore();
                        _absoluteContentSerial++;
                    }
                }
            }
        }
        // The hit entry is added even when nothing was drawn, for example when suppressed,
        // transparent or empty. It uses the current hit clip and hit space, and pointer-events
        // none is flagged rather than skipped.
        _hits.Add(new(ctx.Element, in outer, _hitClip, in _hitClipShape,
            style.PointerEvents == CssPointerEvents.None, _hitSpace, 0));
        // Only the first hit belonging to the shift-candidate element is recorded, and
        // _paintSideEffectSerial is bumped once when that happens.
        if (_shiftCandidateHitIndex < 0
            && _shiftCandidate is { } shiftCandidate
            && ReferenceEquals(ctx.Element, shiftCandidate.Element))
        {
            _shiftCandidateHitIndex = _hits.Count - 1;
            _paintSideEffectSerial++;
        }
        return true;
    }

    /// <summary>
    /// The opacity × blend-mode × filter group's layer, pushed when any applies (or when
    /// the context isolates or carries a mask image). A zero opacity suppresses painting
    /// instead. Must be paired with <see cref="EndGroup"/>.
    /// <paramref name="insidePerspectiveLayer"/>: the wrap is already open, so only a
    /// filter or a mask image pushes a layer, at full opacity. Returns whether anything
    /// was pushed.
    /// </summary>
    private bool BeginGroup(RenderBox ctx, bool insidePerspectiveLayer = false)
    {
        var style = ctx.Style;
        float opacity = style.Opacity;
        // Zero or negative opacity opens no layer and raises _suppress so the subtree's drawing is
        // skipped. The caller must still call EndGroup.
        if (opacity <= 0f)
        {
            _suppress++;
            return false;
        }
        var blend = ToBlendMode(style.MixBlendMode);
        var filter = ReferenceEquals(ctx.EffectsStyle, style) ? ctx.Filter : null;
        // mask-image layers the subtree.
        bool maskLayer = !style.MaskImage.IsNone;
        // Inside an open perspective wrap, opacity and blend are not applied again. A filter or
        // mask image pushes a full-opacity SrcOver layer bounded by ContentInk.
        if (insidePerspectiveLayer)
        {
            if (filter is not null || maskLayer)
            {
                if (_suppress == 0 && _dc is { } dc0)
                {
                    dc0.PushLayer(new LayerOptions(1f, BlendMode.SrcOver, ctx.ContentInk,
                        filter));
                }
                // The serial is bumped and true returned even when _suppress or a missing draw
                // context kept PushLayer from running.
                _absoluteContentSerial++;
                return true;
            }
            return false;
        }
        // isolation: isolate alone is enough to open a layer, even at full opacity with SrcOver.
        if (opacity < 1f || filter is not null || blend != BlendMode.SrcOver
            || style.Isolation == CssIsolation.Isolate || maskLayer)
        {
            // For example, opacity 0.5 on a child element gives ContentInk bounds, while isolate
            // at opacity 1 with no filter or mask gives null bounds.
            Rect? bounds = filter is null && !maskLayer
                           && (ctx.Element.Parent is null
                               || !(opacity < 1f) && blend == BlendMode.SrcOver)
                ? null // root or plain isolation layer: the surrounding save/clip supplies the bound
                : ctx.ContentInk;
            if (_suppress == 0 && _dc is { } dc)
                dc.PushLayer(new LayerOptions(MathF.Min(1f, opacity), blend, bounds, filter));
            // Only bounded layers bump _absoluteContentSerial.
            if (bounds is not null) _absoluteContentSerial++;
            // True means the group qualified, even if _suppress or a missing draw context meant no
            // layer was recorded.
            return true;
        }
        return false;
    }
}
