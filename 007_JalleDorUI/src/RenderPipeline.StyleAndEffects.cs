using JalleDor.Diagnostics;
using JalleDor.Foundation;
using JalleDor.Layout;
using JalleDor.Graphics;
using JalleDor.Css;
using JalleDor.Css.Cascade;
using JalleDor.Css.Values;
using JalleDor.Css.Media;
using System.Numerics;
using System.IO;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using JalleDor.Scene;
using Rect = JalleDor.Foundation.Rect;
using Size = JalleDor.Foundation.Size;

namespace JalleDor.UI;

public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    private void Attach(UIRoot root)
    {
        if (ReferenceEquals(_root, root)) return;
        // The old root's input controllers are cleared only if they are still this pipeline's.
        // Someone else's replacement is left in place.
        if (_root is not null)
        {
            _root.RemoveObserver(_observer);
            if (ReferenceEquals(_root.Input.HitTester, _hitTester))
                _root.Input.HitTester = null;
            if (ReferenceEquals(_root.Input.Scrolling, _scrollManager))
                _root.Input.Scrolling = null;
        }
        // Generated content from the previous tree must be pruned before it is reused.
        if (_generated.Count > 0 || _markers.Count > 0 || _inlinePseudo.Count > 0) _pruneGenerated = true;
        _countersDirty = true;
        _root = root;
        root.AddObserver(_observer);
        _layerTree = null;
        _sceneFrame = null;
        _lastSceneDiff = null;
        _lastLayerTreeResult = null;
        _layerTreeBuilder.Reset();
        // The input controllers bind to the freshly adopted tree.
        root.Input.HitTester = _hitTester;
        Scroll.Attach(root);
        root.Input.Scrolling = Scroll;
        AddPendingComponentSheets(root);
        _fullRestyle = true;
        _forceRepaint = true;   // the whole tree must repaint, even where content didn't change
        _viewportChanged = true;
        // Bumping the epoch invalidates anything cached against the previous tree.
        _cacheEpoch++;
        _damageAll = true;
        LayeringChanged();
    }

    private void ClearAllFlags(Element rootElement)
    {
        if ((rootElement.DirtyFlags | rootElement.DescendantDirtyFlags) == ElementDirtyFlags.None) return;
        var stack = _clearStack; stack.Clear(); stack.Push(rootElement);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            // Read before ClearDirty, since a propagating clear also resets the descendant bits
            // this decision depends on.
            bool sub = e.DescendantDirtyFlags != ElementDirtyFlags.None;
            e.ClearDirty(ElementDirtyFlags.All, true);
            if (!sub) continue;
            var ch = e.Children;
            for (int i = ch.Count - 1; i >= 0; i--)
            {
                var x = ch[i];
                if ((x.DirtyFlags | x.DescendantDirtyFlags) != ElementDirtyFlags.None) stack.Push(x);
            }
            if (e.Render is { Flow: { } flow })
            {
                // Anonymous flow boxes are not in Children, so they are reached through the flow.
                foreach (var anonymous in flow.Anonymous)
                    if (anonymous.DirtyFlags != ElementDirtyFlags.None) stack.Push(anonymous);
            }
        }
    }

    internal CssInlineStyle GetInlineStyle(string text,
        Element? element)
    {
        // The cache is keyed by text alone. Diagnostics are reported only on the first parse,
        // attributed to whichever element triggered it.
        if (_inlineStyles.TryGetValue(text, out var cached))
            return cached;
        _inlineDiagnostics.Clear();
        var parsed = CssInlineStyle.Parse(text, _inlineDiagnostics);
        // Over budget the whole cache is dropped rather than evicted. Later lookups simply
        // reparse.
        if (_inlineStyles.Count >= MaxInlineStyleCacheEntries)
            _inlineStyles.Clear();   // cache over budget: start over
        _inlineStyles[text] = parsed;
        if (_inlineDiagnostics.Count > 0 && _root is not null)
        {
            foreach (var d in _inlineDiagnostics)
                _root.ReportDiagnostic(new UIDiagnostic(
                    d.Code,
                    d.Severity == CssDiagnosticSeverity.Error
                        ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning,
                    "内联样式（" + element + "）：" + d.Message,
                    element?.Owner));
        }
        return parsed;
    }

    private int StylePass(UIRoot root)
    {
        int restyled = StylePassCore(root);
        EvaluateCounters();
        return restyled;
    }

    private int StylePassCore(UIRoot root)
    {
        if (_invalidationDirty) { _invalidation.Rebuild(_engine); _invalidationDirty = false; }
        var rootEl = root.RootElement;
        // Viewport-relative unit change
        if (_viewportRestyle)
        {
            _viewportRestyle = false;
            // A pending full restyle reaches every element anyway, so marking dependents would be
            // wasted work.
            if (!_fullRestyle)
                MarkDependent(rootEl, ComputedStyleFlags.DependsOnViewport);
        }
        if (_fontMetricsRestyle)
        {
            _fontMetricsRestyle = false;
            if (!_fullRestyle)
                MarkDependent(rootEl, ComputedStyleFlags.DependsOnFontMetrics);
        }
        bool inputChanged = _engine.InputGeneration != _resolvedInputGeneration;
        _resolvedInputGeneration = _engine.InputGeneration;
        // A style input changed between frames: counter styles may have changed, and the
        // new declarations are only picked up by a full restyle.
        if (inputChanged) CounterStylesMayHaveChanged();
        // The generation is recorded before use, so a change that arrives mid-pass is seen next
        // frame rather than lost.
        bool fullRestyle = _fullRestyle | inputChanged;
        _fullRestyle = false;
        // With nothing forced and no style bit on the root or below it, the walk is skipped and 0
        // restyles are reported. StylePass still evaluates counters afterwards.
        if (!fullRestyle && ((rootEl.DirtyFlags | rootEl.DescendantDirtyFlags) & ElementDirtyFlags.Style) == 0) return 0;
        int restyled = 0;
        // Each work item carries the parent's computed style used for inheritance.
        var stack = _styleStack; stack.Clear();
        stack.Push(new StyleWork { Element = rootEl, Parent = null, Mode = fullRestyle ? StyleWork.EvaluateAll : StyleWork.Cached });
        using var cascadeBatch = _engine.BeginRecalcBatch();   // flush once, not per element
        while (stack.Count > 0)
        {
            var work = stack.Pop();
            var e = work.Element;
            var box = RenderBox.Get(e);
            if (e.IsTextNode)
            {
                UpdateTextNodeStyle(e, box, work.Parent);
                e.ClearDirty(ElementDirtyFlags.Style);
                continue;
            }
            byte childMode = work.Mode == StyleWork.EvaluateAll || box.RestyleSubtree
                ? StyleWork.EvaluateAll : StyleWork.Cached;
            bool restyledDescendants = false;
            // Resolve when the mode demands it, when a subtree restyle is pending, when there is
            // no style yet, or when the element itself is style-dirty. Otherwise the cached style
            // stands.
            if (work.Mode != StyleWork.Cached || box.RestyleSubtree || box.Style is null || (e.DirtyFlags & ElementDirtyFlags.Style) != 0)
            {
                restyled++;
                var old = box.Style;
                ComputedStyle next;
                try { next = ResolveStyle(e, box, work.Parent); }
                catch (InsufficientExecutionStackException ie)
                {
                    // Pathological style tree: stop resolving this one (reusing the old
                    // style), but don't tear the whole UI session down.
                    root.ReportDiagnostic(new UIDiagnostic("AW0001", DiagnosticSeverity.Error,
                        "样式计算失败：" + ie.Message, e.Owner));
                    // Fallback order: the previous style, then the parent's, then the initial
                    // style. This way the box always ends with a non-null style.
                    next = old ?? work.Parent ?? ComputedStyle.Initial;
                }
                box.StyledClasses = e.Classes;
                if (!ReferenceEquals(old, next))
                {
                    restyledDescendants = true;
                    box.Style = next;
                    ComputedStyleChanged?.Invoke(e);
                    var diff = ComputedStyle.Diff(old, next);
                    ApplyStyleDifference(e, box, diff, old, next);
                    // Z-order participation may change without content change (no dirty flags).
                    if (AffectsLayering(old, next)) LayeringChanged();
                    // The mode ordering Cached < Normal < EvaluateAll lets Math.Max only ever
                    // escalate the children's work.
                    if (old is null || InheritedChanged(old, next)) childMode = Math.Max(childMode, StyleWork.Normal);
                    else if (BlockifiesChildren(old.Display) != BlockifiesChildren(next.Display))
                        childMode = Math.Max(childMode, StyleWork.Normal);
                    // Toggling display: contents changes which box children inherit and lay out
                    // against. The children are fully re-evaluated.
                    if (old is not null && (old.Display == CssDisplay.Contents) != (next.Display == CssDisplay.Contents))
                        childMode = StyleWork.EvaluateAll;
                    if (old is not null && (DecorationChanged(old, next)
                        || (_inlineFormatting && (DecorationColorChanged(old, next) || DecorationBarrierChanged(old, next)))))
                        MarkDecoratedText(e);
                }
                UpdatePseudoElements(e, box);
                UpdateCounterMembership(e, box, old);
            }
            box.RestyleSubtree = false;
            byte childAction = childMode;
            if (box.RestyleChildren)
                childAction = Math.Max(childAction,
                    box.RestyleChildSubtrees ? StyleWork.EvaluateAll : StyleWork.Normal);
            box.RestyleChildren = box.RestyleChildSubtrees = false;
            bool dirtyDescendants = childAction != StyleWork.Cached || restyledDescendants
                || (e.DescendantDirtyFlags & ElementDirtyFlags.Style) != 0;
            // Clear the element's own style bit only after childAction is known. Children decide
            // from their own flags.
            e.ClearDirty(ElementDirtyFlags.Style);
            if (!dirtyDescendants) continue;
            var children = e.Children;
            var parentStyle = box.Style;
            // Children are pushed in reverse so they pop in document order.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                var child = children[i];
                // Text nodes have no style of their own. They are revisited only when the parent's
                // style object changed.
                if (child.IsTextNode && restyledDescendants)
                {
                    stack.Push(new StyleWork
                    {
                        Element = child,
                        Parent = parentStyle,
                        Mode = childAction,
                    });
                    continue;
                }
                if (childAction == StyleWork.Cached && restyledDescendants)
                {
                    var childStyle = child.Render?.Style;
                    // A child using `inherit` copies parent values that InheritedChanged does not
                    // cover. It must re-resolve even when the parent's change looked local.
                    if (childStyle is not null
                        && (childStyle.Flags & ComputedStyleFlags.InheritsNonInherited) != 0)
                    {
                        stack.Push(new StyleWork
                        {
                            Element = child,
                            Parent = parentStyle,
                            Mode = StyleWork.Normal,
                        });
                        continue;
                    }
                }
                // Skip only a child that is fully clean and already styled. Text nodes count as
                // styled without a Style.
                if (childAction == StyleWork.Cached
                    && (child.DirtyFlags & ElementDirtyFlags.Style) == 0
                    && (child.DescendantDirtyFlags & ElementDirtyFlags.Style) == 0
                    && child.Render is { } clean
                    && (clean.Style is not null || child.IsTextNode)
                    && !clean.RestyleSubtree && !clean.RestyleChildren)
                {
                    continue;
                }
                stack.Push(new StyleWork
                {
                    Element = child,
                    Parent = parentStyle,
                    Mode = childAction,
                });
            }
        }
        return restyled;
    }

    private static bool BlockifiesChildren(CssDisplay d) => d is CssDisplay.Flex or CssDisplay.Grid or CssDisplay.InlineFlex or CssDisplay.InlineGrid
        or CssDisplay.WebkitBox or CssDisplay.WebkitInlineBox;

    /// <summary>
    /// Inherited changes relevant to descendants: font, text, interaction and custom
    /// property groups, and the root font size and line height used by units.
    /// </summary>
    private static bool InheritedChanged(ComputedStyle a, ComputedStyle b)
        => !ReferenceEquals(a.FontGroup, b.FontGroup)
        || !ReferenceEquals(a.TextGroup, b.TextGroup)
        || !ReferenceEquals(a.InteractionGroup, b.InteractionGroup)
        || !ReferenceEquals(a.CustomProperties, b.CustomProperties)
        || a.RootFontSize != b.RootFontSize || a.RootLineHeight != b.RootLineHeight;

    private void ApplyStyleDifference(Element e, RenderBox box,
        StyleDifference diff, ComputedStyle? old, ComputedStyle next)
    {
        if (_tableLayout && old is not null) OnTablePartStyleChanged(e, box, old, next);
        if ((diff & (StyleDifference.Layout | StyleDifference.Structure)) != 0)
        {
            // A layout change always implies repaint. Table parts may also need their structure
            // rebuilt when display changed.
            box.LayoutStyleDirty = true;
            e.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
            OnDisplayChangedForTables(e, old, next);
        }
        else if ((diff & (StyleDifference.Paint | StyleDifference.Composite)) != 0
            && !OnCompositeOnlyChange(e, box, old, next))
        {
            e.MarkDirty(ElementDirtyFlags.Paint);
        }
    }

    /// <summary>
    /// Gives a text node its parent's style and marks it for relayout or repaint,
    /// depending on what changed between the old and the new style.
    /// </summary>
    private static void UpdateTextNodeStyle(Element e, RenderBox box,
        ComputedStyle? parent)
    {
        var old = box.Style;
        // The text node's style is the parent's instance itself, so an unchanged parent means
        // nothing to do.
        if (ReferenceEquals(old, parent)) return;
        box.Style = parent;

        if (old is null || parent is null)
        {
            e.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
            return;
        }
        var a = old;
        var b = parent;
        // Reference inequality alone is not enough. An equal font group in a new instance must not
        // force relayout.
        bool layout = !ReferenceEquals(a.FontGroup, b.FontGroup) && !a.FontGroup.Equals(b.FontGroup);
        bool paint = false;
        if (!ReferenceEquals(a.TextGroup, b.TextGroup))
        {
            var ga = a.TextGroup;
            var gb = b.TextGroup;
            if (ga.TextAlign != gb.TextAlign
                || ga.WhiteSpace != gb.WhiteSpace
                || ga.WordBreak != gb.WordBreak
                || ga.OverflowWrap != gb.OverflowWrap
                || TextLayoutChanged(ga, gb))
                layout = true;
            else if (!ga.Color.Equals(gb.Color) || ga.Visibility != gb.Visibility
                || TextPaintChanged(ga, gb))
                paint = true;
        }
        if (!ReferenceEquals(a.EffectsGroup, b.EffectsGroup)
            && DecorationChanged(a, b)) paint = true;
        if (a.WebkitLineClamp != b.WebkitLineClamp || a.Display != b.Display
            || a.WebkitBoxOrient != b.WebkitBoxOrient) layout = true;
        // A `text-overflow` or `overflow-x` change must relayout (which re-truncates),
        // not just repaint.
        if (a.TextOverflow != b.TextOverflow || a.OverflowX != b.OverflowX) layout = true;

        if (layout) e.MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
        else if (paint) e.MarkDirty(ElementDirtyFlags.Paint);
    }

    /// <summary>Marks every rendered element matching <paramref name="flags"/> as needing restyle
    /// (viewport-unit or metric-unit change). The subtree under <paramref name="rootEl"/>
    /// (typically the root element) is walked.</summary>
    private static void MarkDependent(Element rootEl, ComputedStyleFlags flags)
    {
        // Walks the whole subtree, clean parts included, since the dependency lives only in each
        // element's flags. Text nodes are skipped because they take their parent's style.
        var stack = new Stack<Element>();
        stack.Push(rootEl);
        while (stack.Count > 0)
        {
            var e = stack.Pop();
            var s = e.Render?.Style;
            if (s is not null && !e.IsTextNode && (s.Flags & flags) != 0) e.MarkDirty(ElementDirtyFlags.Style);
            var ch = e.Children;
            for (int i = ch.Count - 1; i >= 0; i--) stack.Push(ch[i]);
        }
    }

    internal bool PseudoStatesAffectStyle(UIRoot root, Element element, PseudoStates changed)
    {
        // For a root this pipeline is not attached to, it answers true so the caller restyles.
        if (!ReferenceEquals(_root, root)) return true;
        var inv = EnsureInvalidation();
        return inv.StateChangeAffectsSelf(element, changed)
            || inv.StateChangeAffectsDeep(element, changed);
    }

    private StyleInvalidation EnsureInvalidation()
    {
        if (_invalidationDirty) { _invalidation.Rebuild(_engine); _invalidationDirty = false; }
        return _invalidation;
    }

    // ---- 3D / stacking context helpers ----

    /// <summary>
    /// Whether any transform property (transform, translate, rotate, scale) is set.
    /// </summary>
    private static bool HasTransformStyle(ComputedStyle s)
        => !s.Transform.IsNone || !s.Translate.IsNone || !s.Rotate.IsNone || !s.Scale.IsNone;

    internal static bool CreatesEffectContext(ComputedStyle s)
        => HasTransformStyle(s) || s.Perspective >= 0 || s.TransformStyle == CssTransformStyle.Preserve3d
        || !s.Filter.IsNone || !s.BackdropFilter.IsNone || s.ClipPath.Kind != CssClipPathKind.None
        || s.MixBlendMode != CssBlendMode.Normal || s.Isolation == CssIsolation.Isolate
        || !s.MaskImage.IsNone || (s.Contain & (CssContain.Layout | CssContain.Paint)) != 0
        || WillChangeCreatesContext(s.WillChange);

    /// <summary>CSS `will-change` creates a stacking context when it names a property that would
    /// (`transform`, `opacity`, an effect property, ...).</summary>
    private static bool WillChangeCreatesContext(CssList<string> list)
    {
        for (int i = 0; i < list.Count; i++)
        {
            // Exact, case-sensitive names. Unknown entries are ignored.
            switch (list[i])
            {
                case "transform": case "translate": case "clip-path": case "isolation":
                case "rotate": case "filter": case "scale": case "perspective": case "opacity":
                case "backdrop-filter": case "mix-blend-mode": case "mask": case "mask-image":
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The effects that change render-tree geometry: transforms, perspective,
    /// preserve-3d, clip-path and filters.
    /// </summary>
    private static bool HasGeometryEffects(ComputedStyle s)
        => HasTransformStyle(s) || s.Perspective >= 0 || s.TransformStyle == CssTransformStyle.Preserve3d
        || s.ClipPath.Kind != CssClipPathKind.None
        || !s.Filter.IsNone || !s.BackdropFilter.IsNone;

    /// <summary>
    /// Flattening rule: preserve-3d resolves to flat whenever any of these properties
    /// requires a flattening context: opacity &lt; 1, clipped overflow, isolation isolate,
    /// any filter, clip-path, mix-blend-mode ≠ normal, a mask image, or paint containment.
    /// </summary>
    internal static bool FlattensPreserve3D(ComputedStyle s)
        => ClipsOverflow(s) || s.Opacity < 1f || !s.Filter.IsNone || !s.BackdropFilter.IsNone
        || s.ClipPath.Kind != CssClipPathKind.None || s.MixBlendMode != CssBlendMode.Normal
        || s.Isolation == CssIsolation.Isolate || !s.MaskImage.IsNone
        || (s.Contain & CssContain.Paint) != 0;

    internal static bool UsedPreserve3D(RenderBox b)
        => b.HasBox && b.Kind == BoxKind.Container && b.Style is { } s
        && s.Display != CssDisplay.None
        && s.TransformStyle == CssTransformStyle.Preserve3d && !FlattensPreserve3D(s);

    private static bool IsParentPreserve3D(RenderBox b) =>
        b.Element.Parent?.Render is { } p && UsedPreserve3D(p);

    /// <summary>
    /// A box is a 3D context root when it preserves 3D space for its children while its
    /// parent box does not.
    /// </summary>
    internal static bool Is3DContextRoot(RenderBox b) => UsedPreserve3D(b) && !IsParentPreserve3D(b);

    private static bool TryGetParentPerspectiveStyle(RenderBox b,
        out ComputedStyle? parentStyle, out JalleDor.Foundation.Rect parentBorder)
    {
        var parent = b.Element.Parent?.Render;
        // An inline or display: none parent contributes no perspective.
        if (parent?.HasBox == true && parent.Style is { } ps
            && ps.Perspective >= 0f && parent.Kind != BoxKind.Inline
            && ps.Display != CssDisplay.None)
        {
            parentStyle = ps; parentBorder = parent.Border; return true;
        }
        parentStyle = null; parentBorder = default; return false;
    }

    /// <summary>Map the CSS mix-blend-mode keyword onto the renderer's BlendMode enum.
    /// Normal blending uses the renderer's default source-over.</summary>
    internal static BlendMode ToBlendMode(CssBlendMode m) => m switch
    {
        CssBlendMode.Multiply => Graphics.BlendMode.Multiply,
        CssBlendMode.Screen => Graphics.BlendMode.Screen,
        CssBlendMode.Overlay => Graphics.BlendMode.Overlay,
        CssBlendMode.Darken => Graphics.BlendMode.Darken,
        CssBlendMode.Lighten => Graphics.BlendMode.Lighten,
        CssBlendMode.ColorDodge => Graphics.BlendMode.ColorDodge,
        CssBlendMode.ColorBurn => Graphics.BlendMode.ColorBurn,
        CssBlendMode.HardLight => Graphics.BlendMode.HardLight,
        CssBlendMode.SoftLight => Graphics.BlendMode.SoftLight,
        CssBlendMode.Difference => Graphics.BlendMode.Difference,
        CssBlendMode.Exclusion => Graphics.BlendMode.Exclusion,
        CssBlendMode.Hue => Graphics.BlendMode.Hue,
        CssBlendMode.Saturation => Graphics.BlendMode.Saturation,
        CssBlendMode.Color => Graphics.BlendMode.Color,
        CssBlendMode.Luminosity => Graphics.BlendMode.Luminosity,
        CssBlendMode.PlusLighter => Graphics.BlendMode.Plus,
        _ => Graphics.BlendMode.SourceOver,
    };

    // ---- render effects (CSS transform, filters, clip-path) ----
    internal void EnsureEffects(RenderBox b)
    {
        var s = b.Kind == BoxKind.AnonymousText ? null : b.Style;
        // A parent's `perspective` also produces a transform for this box, even without
        // a `transform` of its own.
        if (!TryGetParentPerspectiveStyle(b, out var parentStyle, out var parentBorder)
            && (s is null || !b.HasBox || b.Kind == BoxKind.Inline || s.Display == CssDisplay.None
                || (!HasTransformStyle(s) && s.Filter.IsNone && s.BackdropFilter.IsNone
                    && (s.ClipPath.Kind is not CssClipPathKind.Shape)
                    && !UsedPreserve3D(b) && s.Perspective < 0)))
        {
            b.ClearEffects();
            return;
        }
        // Effects are reused only when the style instance, the border box and the scale all match.
        // The parent-perspective inputs must match too, or be absent on both sides. A new style
        // object with equal values still recomputes.
        bool reuse = ReferenceEquals(b.EffectsStyle, s) && b.EffectsBorder.Equals(b.Border) && b.EffectsScale == _scale;
        if (reuse && ((parentStyle is null && !b.HasParentPerspective)
            || (parentStyle is not null && b.HasParentPerspective
                && ReferenceEquals(b.EffectsParentStyle, parentStyle)
                && b.EffectsParentBorder.Equals(parentBorder))))
            return; // cached effects still valid
        // Every output is reset before recomputing, so no transform, filter or clip from an
        // earlier style survives into this one.
        b.EffectsStyle = s; b.EffectsBorder = b.Border; b.EffectsScale = _scale;
        b.HasParentPerspective = parentStyle is not null;
        b.EffectsParentStyle = parentStyle; b.EffectsParentBorder = parentBorder;
        b.HasTransform = false; b.Transform = b.InverseTransform = Matrix3x2.Identity;
        b.HasLocalTransform3D = false; b.LocalTransform3D = Matrix4x4.Identity;
        b.HasPerspectiveTransform = false;
        b.Transform3D = b.InverseHomography = Matrix4x4.Identity;
        b.EffectsInvisible = false;
        b.Filter = null; b.BackdropFilter = null; b.ClipPath = null;
        b.HasEffects = false;
        // The box now has a parent perspective but nothing usable of its own. It keeps the neutral
        // values just written; clearing them would lose the cache keys.
        if (s is null || !b.HasBox || b.Kind == BoxKind.Inline || s.Display == CssDisplay.None) return; // fresh, neutral effects
        if (HasTransformStyle(s))
        {
            Matrix4x4 t = BoxTransform(b, s);
            // hasLocal3D is forced true below whenever a parent perspective applies, even if the
            // box's own transform is identity.
            bool hasLocal3D = !t.IsIdentity;
            // The parent's perspective is applied on top of this box's transform.
            if (TryGetParentPerspectiveStyle(b, out var parStyle, out var parBorder)
                && CssTransforms.GetChildPerspective(parStyle, parBorder) is { } pPersp)
            {
                hasLocal3D = true;
                // With row vectors, t * pPersp applies this box's transform first and then the
                // parent's perspective. Swapping the operands projects before transforming.
                t *= pPersp;
            }
            b.HasLocalTransform3D = hasLocal3D;
            b.LocalTransform3D = t;
            if (!IsFinite(t))
            {
                // Non-finite matrix: paint nothing.
                b.EffectsInvisible = true;
            }
            else if (!IsAffine2D(t))
            {
                // A genuine perspective transform (e.g. rotateY): drawn through its homography,
                // hidden when behind the camera, not invertible, or a hidden backface.
                Matrix4x4 inv;
                double det;
                if (IsCompletelyBehindCamera(t, b.Border) || !TryInvertHomography(t, out inv, out det)
                    || s.BackfaceVisibility == CssBackfaceVisibility.Hidden && IsBackface(t, b.Border, det))
                    b.EffectsInvisible = true;
                else
                {
                    b.HasPerspectiveTransform = true;
                    b.Transform3D = t;
                    b.InverseHomography = inv;
                }
            }
            else
            {
                // An affine transform (e.g. rotate(45deg)) renders as a 2D matrix; Z terms are dropped.
                Matrix3x2 m = CssTransforms.To2D(ref t);
                // The backface test needs the full matrix, not the 2D reduction. A rotateY that
                // lands exactly affine (for example 180deg) still has a negative determinant
                // there.
                double det = HomographyDeterminant(t);
                if (!IsFinite(m)
                    || s.BackfaceVisibility == CssBackfaceVisibility.Hidden && IsBackface(t, b.Border, det))
                    b.EffectsInvisible = true;
                else if (!m.IsIdentity)
                {
                    b.HasTransform = true; b.Transform = m;
                    // A singular 2D matrix, for example scale(0), leaves nothing to map hit points
                    // back through. The box is made invisible instead.
                    if (Matrix3x2.Invert(m, out var inv) && IsFinite(inv))
                        b.InverseTransform = inv;
                    else
                        b.EffectsInvisible = true;
                }
            }
        }
        if (!s.Filter.IsNone)
        {
            // A filter list containing a url() yields no filter here, though the box still has
            // filter style.
            b.Filter = s.Filter.HasUrl ? null : ToFilter(s, s.Filter);
        }
        if (!s.BackdropFilter.IsNone)
            b.BackdropFilter = s.BackdropFilter.HasUrl ? null : ToFilter(s, s.BackdropFilter);
        if (s.ClipPath.Kind is CssClipPathKind.Shape)
            b.ClipPath = BuildClipPath(b, s, s.ClipPath);
        // preserve-3d and a perspective of its own count as effects even with no transform, since
        // children project through this box. A negative Perspective means none throughout these
        // checks.
        b.HasEffects = b.HasTransform || b.HasPerspectiveTransform || b.EffectsInvisible || b.Filter != null || b.BackdropFilter != null
                    || b.ClipPath != null || UsedPreserve3D(b) || s.Perspective >= 0;
        // This flag is only ever set here, never cleared.
        if (b.HasEffects) _effectsSeen = true;
    }

    /// <summary>The layout-space reference box for `transform` offsets: the used content box
    /// for fill/stroke-box, the border box otherwise.</summary>
    private static Matrix4x4 BoxTransform(RenderBox b, ComputedStyle s)
    {
        var box = s.TransformBox is CssTransformBox.FillBox or CssTransformBox.StrokeBox
            ? new JalleDor.Foundation.Rect(b.ContentX, b.ContentY, b.ContentWidth, b.ContentHeight)
            : b.Border;
        return CssTransforms.GetTransform(s, box);
    }

    /// <summary>True for exact 2D matrices (M14/M24 ≈ 0, M44 ≈ 1).</summary>
    internal static bool IsAffine2D(in Matrix4x4 m)
        => MathF.Abs(m.M14) <= 1e-7f && MathF.Abs(m.M24) <= 1e-7f && MathF.Abs(m.M44 - 1f) <= 1e-7f;

    private static bool IsFinite(in Matrix4x4 m)
        => IsFinite(m.M11) && IsFinite(m.M12) && IsFinite(m.M13) && IsFinite(m.M14)
        && IsFinite(m.M21) && IsFinite(m.M22) && IsFinite(m.M23) && IsFinite(m.M24)
        && IsFinite(m.M31) && IsFinite(m.M32) && IsFinite(m.M33) && IsFinite(m.M34)
        && IsFinite(m.M41) && IsFinite(m.M42) && IsFinite(m.M43) && IsFinite(m.M44);

    private static bool IsFinite(in Matrix3x2 m)
        => IsFinite(m.M11) && IsFinite(m.M12) && IsFinite(m.M21) && IsFinite(m.M22) && IsFinite(m.M31) && IsFinite(m.M32);

    private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// Exact determinant of the 2→2 homography induced by a projective <c>Matrix4x4</c>
    /// (rows x/y with Z dropped, W kept): rows 0,1,3 × columns 0,1,3. Non-finite inputs
    /// propagate as NaN so backface/degenerate gates still treat them as invisible.
    /// </summary>
    internal static double HomographyDeterminant(in Matrix4x4 m)
    {
        double a = m.M11, b = m.M12, c = m.M14;
        double d = m.M21, e = m.M22, f = m.M24;
        double g = m.M41, h = m.M42, i = m.M44;
        // Cofactor expansion along the first row of {M11 M12 M14; M21 M22 M24; M41 M42 M44}. For
        // scale(2) it is 2·2·1 = 4; for rotateY(180deg) M11 = -1, so it is negative and the box
        // counts as a backface.
        return a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
    }

    /// <summary>
    /// Inverts the 2→2 projective homography induced by a projective <c>Matrix4x4</c>
    /// (rows x/y, W) — adjugate of the <see cref="HomographyDeterminant"/>
    /// 3×3 submatrix {a b c; d e f; g h i}. False when degenerate/non-finite.
    /// </summary>
    internal static bool TryInvertHomography(in Matrix4x4 m,
        out Matrix4x4 inv, out double det)
    {
        double a = m.M11, b = m.M12, c = m.M14;
        double d = m.M21, e = m.M22, f = m.M24;
        double g = m.M41, h = m.M42, i = m.M44;
        double A = e * i - f * h, B = -(d * i - f * g), C = d * h - e * g;
        double D = -(b * i - c * h), E = a * i - c * g, F = -(a * h - b * g);
        double G = b * f - c * e, H = -(a * f - c * d), I = a * e - b * d;
        det = a * A + b * B + c * C;
        // Below 1e-12 the homography flattens the box to a line or point. The caller then hides
        // the box instead of drawing a degenerate image.
        if (!double.IsFinite(det) || Math.Abs(det) <= 1e-12)
        {
            inv = Matrix4x4.Identity;
            return false;
        }
        double s = 1.0 / det;
        // The 3×3 inverse is scattered back into rows and columns 0, 1 and 3, with an identity Z
        // row and column. For translate(tx, ty): det = 1, C = -tx and F = -ty, so M41 = -tx and
        // M42 = -ty.
        inv = new Matrix4x4(
            (float)(A * s), (float)(D * s), 0f, (float)(G * s),
            (float)(B * s), (float)(E * s), 0f, (float)(H * s),
            0f, 0f, 1f, 0f,
            (float)(C * s), (float)(F * s), 0f, (float)(I * s));
        return IsFinite(inv);
    }

    /// <summary>
    /// A box (or, if degenerate, a point at its origin) whose transformed depth (w) is
    /// at most 1e-4 at every corner is culled entirely (w is linear in x/y over the box,
    /// so its extremes land on corners).
    /// </summary>
    private static bool IsCompletelyBehindCamera(in Matrix4x4 m, JalleDor.Foundation.Rect rect)
    {
        // The corner test also applies when only one side is zero, so a line still checks both
        // ends. Only a zero-size box falls back to its single origin point.
        if (rect.Width > 0f || rect.Height > 0f)
            return rect.Left * m.M14 + rect.Top * m.M24 + m.M44 <= 1e-4f
                && rect.Right * m.M14 + rect.Top * m.M24 + m.M44 <= 1e-4f
                && rect.Right * m.M14 + rect.Bottom * m.M24 + m.M44 <= 1e-4f
                && rect.Left * m.M14 + rect.Bottom * m.M24 + m.M44 <= 1e-4f;
        return rect.X * m.M14 + rect.Y * m.M24 + m.M44 <= 1e-4f;
    }

    /// <summary>
    /// Backface test for backface-visibility: hidden when the box is completely behind
    /// the camera, when <paramref name="detH"/> is non-finite, or when the face's 2D
    /// determinant (negated for a negative 3D determinant) is non-positive.
    /// <paramref name="detH"/> is <see cref="HomographyDeterminant"/>.
    /// </summary>
    internal static bool IsBackface(in Matrix4x4 m, JalleDor.Foundation.Rect rect, double detH)
    {
        if (IsCompletelyBehindCamera(m, rect)) return true;
        if (!double.IsFinite(detH)) return true;
        double det3D = m.GetDeterminant();
        // A negative 3D determinant flips the sign. scaleX(-1) gives detH = -1 and det3D = -1, so
        // detSrc = +1 and a plain mirror still counts as front-facing. The 1e-12 guard keeps a
        // flat (det3D ≈ 0) matrix from flipping.
        double detSrc = Math.Abs(det3D) > 1e-12 && det3D < 0 ? -detH : detH;
        return detSrc <= 1e-12;
    }

    /// <summary>
    /// Maps a point back through a 3D transform: unprojects it with the inverse
    /// homography, re-projects the local point and accepts it only when its depth is in
    /// front of the camera; <paramref name="zHit"/> is that depth. Returns false on a
    /// degenerate / non-finite matrix or a depth miss.
    /// </summary>
    internal static bool TryUnproject3D(in Matrix4x4 transform3D, in Matrix4x4 inverse3D,
        JalleDor.Foundation.Point p, out JalleDor.Foundation.Point local, out float zHit)
    {
        // System.Numerics uses row vectors, so the point (x, y, 1) times the inverse homography's
        // rows 0, 1 and 3 gives homogeneous local coordinates. This only works because
        // TryInvertHomography leaves row and column 2 as identity.
        float lx = p.X * inverse3D.M11 + p.Y * inverse3D.M21 + inverse3D.M41;
        float ly = p.X * inverse3D.M12 + p.Y * inverse3D.M22 + inverse3D.M42;
        float lw = p.X * inverse3D.M14 + p.Y * inverse3D.M24 + inverse3D.M44;
        // A w near zero means the screen point maps to infinity in the box plane. It never hits.
        if (MathF.Abs(lw) <= 1e-7f) { local = default; zHit = float.NegativeInfinity; return false; }
        float lx2 = lx / lw, ly2 = ly / lw;
        // Re-projecting the local point gives its depth w. The 1e-4 cutoff matches
        // IsCompletelyBehindCamera, so a hit is never accepted on a part that painting culled.
        float outW = lx2 * transform3D.M14 + ly2 * transform3D.M24 + transform3D.M44;
        if (outW <= 1e-4f || !IsFinite(lx2) || !IsFinite(ly2) || !IsFinite(outW))
        { local = default; zHit = float.NegativeInfinity; return false; }
        float outZ = lx2 * transform3D.M13 + ly2 * transform3D.M23 + transform3D.M43;
        // Larger zHit means nearer after projection, so callers can pick the frontmost 3D hit.
        // Every miss reports negative infinity so it always loses that comparison.
        zHit = outZ / outW;
        if (!IsFinite(zHit)) { local = default; zHit = float.NegativeInfinity; return false; }
        local = new JalleDor.Foundation.Point(lx2, ly2);
        return true;
    }
}
