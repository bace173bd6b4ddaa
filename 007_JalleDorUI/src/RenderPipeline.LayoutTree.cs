/*
 * Turns the element tree into a tree of layout nodes, runs layout on it, and then builds the scene
 * frame, one pass per frame. LayoutPass calls SyncLayoutTree only when dirty flags or a forced
 * rebuild require it. It then computes and pixel-rounds layout when the root node is dirty or the
 * viewport changed, and finishes with geometry, scroll, marker and inline-bound updates.
 * SyncLayoutTree walks elements with an explicit stack and handles each box by kind: containers
 * remap style and rebuild children or inline flow, replaced elements resync their measure, and
 * paragraphs rebuild text through BuildParagraph. Paragraph updates have fast paths that try to
 * avoid dirtying the layout node. Style mapping goes through a small set-associative cache, and
 * plain static paragraphs can share one TextLayout once the same text and style have been seen
 * twice.
 */
using System.Runtime.CompilerServices;
using JalleDor.Css;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;
using JalleDor.Layout;
using JalleDor.Platform;
using JalleDor.Scene;
using JalleDor.Text;

namespace JalleDor.UI;

/// <summary>
/// 渲染管线：把文档支配的元素树逐帧转换为可绘制的图元树。
/// </summary>
public sealed partial class RenderPipeline : FramePipeline, ITextMaskPainter
{
    internal int LastGeometryWalkCount { get; private set; }

    internal bool ForceFullGeometryWalk { get; set; }

    /// <summary>
    /// Builds the layer tree at the current scale and wraps it in a SceneFrame. Every frame after
    /// the first carries damage taken from diffing it against the previous frame.
    /// </summary>
    private void FinalizeSceneFrame()
    {
        // Without a layer tree, all three cached results are dropped, so the next real frame is
        // treated as a first frame and gets no diff.
        if (_layerTree is null)
        {
            _sceneFrame = null;
            _lastSceneDiff = null;
            _lastLayerTreeResult = null;
            return;
        }
        LayerTreeResult result = _layerTreeBuilder.Build(_layerTree, _scale);
        _lastLayerTreeResult = result;
        PixelSize pixels = PixelSize.FromSize(_viewport, _scale);
        SceneFrame? previous = _sceneFrame;
        // The first frame is built without damage. When a previous frame exists, this one is used
        // only as the diff target and is then replaced by a copy that carries the damage.
        SceneFrame frame = new SceneFrame(_frameVersion, pixels, _scale, result.Root);
        if (previous is not null)
        {
            SceneDiffResult diff = SceneDiff.Compare(previous, frame);
            _lastSceneDiff = diff;
            frame = new SceneFrame(_frameVersion, pixels, _scale, result.Root, damage: diff.Damage);
        }
        else
        {
            _lastSceneDiff = null;
        }
        _sceneFrame = frame;
    }

    /// <summary>
    /// Only stores the options. They take effect on the next LayoutPass that actually computes
    /// layout, through MeasureContentSize, and Manual mode skips measuring entirely.
    /// </summary>
    internal void ConfigureContentSizing(SizeToContent mode, double? minWidth, double? minHeight, double? maxWidth, double? maxHeight)
    {
        _contentSizeMode = mode;
        _contentMinWidth = minWidth;
        _contentMinHeight = minHeight;
        _contentMaxWidth = maxWidth;
        _contentMaxHeight = maxHeight;
    }

    /// <summary>
    /// Returns false until MeasureContentSize has stored a target. After that it reports the most
    /// recently measured size.
    /// </summary>
    internal bool TryGetContentSizeTarget(out Size size)
    {
        size = _contentSizeTarget;
        return _hasContentSizeTarget;
    }

    /// <summary>
    /// Counted lazily: a layout run resets the cache to -1, and the first read after that walks the
    /// tree. Before any layout has completed, it reads 0.
    /// </summary>
    internal int LastLayoutNodeCount
    {
        get
        {
            if (_lastLayoutNodeCount < 0 && _lastLayoutRoot is { } root)
            {
                _lastLayoutNodeCount = CountLayoutNodes(root);
            }
            return _lastLayoutNodeCount >= 0 ? _lastLayoutNodeCount : 0;
        }
    }

    /// <summary>
    /// Returns the rebuild count from SyncLayoutTree. layoutRan is true only when the full compute
    /// finished without throwing, and geometryChanged is true whenever the geometry scan ran.
    /// </summary>
    private int LayoutPass(UIRoot root, out bool layoutRan, out bool geometryChanged)
    {
        Element rootEl = root.RootElement;
        RenderBox rootBox = RenderBox.Get(rootEl);
        // The root is always treated as a container, so SyncLayoutTree takes the container branch
        // for it.
        rootBox.Kind = BoxKind.Container;
        // The forced-rebuild request is consumed once here. The shared-paragraph cache is cleared
        // too, so a forced rebuild cannot pick up cached layouts.
        bool forced = _forceParagraphRebuild;
        _forceParagraphRebuild = false;
        if (forced)
        {
            ClearSharedParagraphs();
        }
        int rebuilt = 0;

        // 子树未被标记为需重建且还挂着布局树时，逐帧遍历是纯开销。
        if (rootBox.Layout is null || forced || ((rootEl.DirtyFlags | rootEl.DescendantDirtyFlags) & (ElementDirtyFlags.Layout | ElementDirtyFlags.Paint)) != 0)
        {
            // A root without a layout node has never been synced, so this path also builds the
            // whole tree on the first frame.
            rebuilt = SyncLayoutTree(rootEl, forced);
        }

        layoutRan = false;
        geometryChanged = false;
        LayoutNode layoutRoot = rootBox.Layout;
        bool redundantRoundRan = false;
        // A full compute runs for dirty layout or a new viewport. Otherwise the pass can at most
        // re-round pixels.
        if (layoutRoot.IsDirty || _viewportChanged)
        {
            try
            {
                // _reflowed is cleared first so that the check after Compute sees only paragraphs
                // reflowed in this compute.
                _reflowed.Clear();
                if (_contentSizeMode != SizeToContent.Manual)
                {
                    // Content measuring runs its own engine passes before the real compute, which
                    // still lays out against _viewport.
                    MeasureContentSize(layoutRoot);
                }
                _layoutEngine.Compute(layoutRoot, _viewport);
                LayoutEngine.RoundToPixels(layoutRoot, _scale);
                if (_reflowed.Count > 0)
                {
                    OnParagraphsReflowed();
                }
                _lastLayoutRoot = layoutRoot;
                // Marks the cached node count stale for LastLayoutNodeCount.
                _lastLayoutNodeCount = -1;
                layoutRan = true;
            }
            catch (InsufficientExecutionStackException ex)
            {
                // A tree too deep for the stack is reported as a diagnostic instead of crashing
                // the frame. Geometry is flagged stale, and layoutRan stays false.
                root.ReportDiagnostic(new UIDiagnostic("AW0001",
                    DiagnosticSeverity.Error, "布局失败：" + ex.Message, null));
                _geometryStale = true;
            }
        }
        else if (layoutRoot.SubtreeNeedsRound)
        {
            // Only rounding is pending here. The geometry scan runs only if this rounding left the
            // root marked as changed in geometry.
            LayoutEngine.RoundToPixels(layoutRoot, _scale);
            redundantRoundRan = layoutRoot.GeometryDirty;
        }

        // A viewport change alone also triggers the geometry scan, even when the compute above
        // threw.
        bool hasGeometryScan = layoutRan || redundantRoundRan || _viewportChanged;
        if (hasGeometryScan)
        {
            UpdateGeometry(rootEl);
            geometryChanged = true;
        }
        // Reset after use, so the next frame recomputes only if the viewport changes again.
        _viewportChanged = false;
        // These steps run on every pass, whether or not layout ran.
        ApplyScrollGeometry(geometryChanged);
        FixupMarkers();
        FlushInlineBounds();
        return rebuilt;
    }

    /// <summary>
    /// 量测按最大内容或指定约束估算文档根尺寸，并解析最终要求窗口提供的尺寸。
    /// </summary>
    private void MeasureContentSize(LayoutNode node)
    {
        // Each axis under content sizing is measured at max-content, and the other axis is fixed
        // to the viewport.
        bool contentWidth = SizeToContentResolver.UsesContentWidth(_contentSizeMode);
        bool contentHeight = SizeToContentResolver.UsesContentHeight(_contentSizeMode);
        AvailableSpace inlineSpace = contentWidth ? AvailableSpace.MaxContent
            : AvailableSpace.Definite(_viewport.Width);
        AvailableSpace blockSpace = contentHeight ? AvailableSpace.MaxContent
            : AvailableSpace.Definite(_viewport.Height);
        _layoutEngine.Compute(node, inlineSpace, blockSpace);
        Size outer = OuterSize(node);
        Size target = ResolveContentTarget(outer);
        // Height-only or both-axis sizing can change the width, and text wraps differently at a
        // new width. So when the resolved width differs from the measured width, height is
        // measured again at that width. For example, with the viewport 800 wide and Resolve
        // returning 600, the second compute wraps at 600 and the height target is resolved again.
        if (contentHeight)
        {
            float expected = contentWidth ? outer.Width : _viewport.Width;
            if (MathF.Abs(target.Width - expected) > 0.001f)
            {
                _layoutEngine.Compute(node, AvailableSpace.Definite(target.Width), AvailableSpace.MaxContent);
                outer = OuterSize(node);
                target = ResolveContentTarget(outer);
            }
        }
        // This is the value later read by TryGetContentSizeTarget.
        _contentSizeTarget = target;
        _hasContentSizeTarget = true;
    }

    private Size ResolveContentTarget(Size measured) =>
        SizeToContentResolver.Resolve(_contentSizeMode, measured, _viewport,
            _contentMinWidth, _contentMinHeight, _contentMaxWidth, _contentMaxHeight);

    /// <summary>
    /// Margin-box size clamped at zero. Width 100 with a horizontal margin of -120 gives 0, not
    /// -20.
    /// </summary>
    private static Size OuterSize(LayoutNode node) =>
        new(MathF.Max(0, node.Width + node.Margin.Horizontal),
            MathF.Max(0, node.Height + node.Margin.Vertical));

    /// <summary>
    /// The seen-gate array is cleared as well, so an old tag cannot count as a first sighting and
    /// register a layout straight away.
    /// </summary>
    private void ClearSharedParagraphs()
    {
        _sharedParagraphs.Clear();
        Array.Clear(_sharedParagraphSeen, 0, _sharedParagraphSeen.Length);
    }

    /// <summary>
    /// Iterative depth-first count using a reused stack, so deep trees do not recurse.
    /// </summary>
    private int CountLayoutNodes(LayoutNode root)
    {
        int count = 0;
        Stack<LayoutNode> stack = _layoutCountStack;
        stack.Clear();
        stack.Push(root);
        while (stack.Count > 0)
        {
            LayoutNode node = stack.Pop();
            count++;
            for (int i = node.ChildCount - 1; i >= 0; i--)
            {
                stack.Push(node.GetChild(i));
            }
        }
        return count;
    }

    /// <summary>
    /// Depth-first sync with an explicit stack. Each element gets a LayoutNode on first visit, and
    /// the result counts paragraph rebuilds plus generated-content and marker syncs.
    /// </summary>
    private int SyncLayoutTree(Element rootEl, bool force)
    {
        int rebuilt = 0;
        Stack<Element> stack = _layoutStack;
        stack.Clear();
        stack.Push(rootEl);
        while (stack.Count > 0)
        {
            Element element = stack.Pop();
            RenderBox box = RenderBox.Get(element);
            // Own and descendant flags together decide the paragraph and marker cases. The
            // container rebuild decision uses only the element's own Layout flag.
            ElementDirtyFlags flags = element.DirtyFlags | element.DescendantDirtyFlags;
            bool created = false;
            if (box.Layout is null)
            {
                box.Layout = new LayoutNode { Owner = box };
                created = true;
            }
            LayoutNode node = box.Layout;

            switch (box.Kind)
            {
                case BoxKind.Container:
                    {
                        MapLayoutStyle(box, node);
                        // Child lists are rebuilt only when this element itself is layout-dirty,
                        // the node is new, or a rebuild is forced. Dirty descendants alone are
                        // handled when they are popped.
                        bool rebuild = created || force || (element.DirtyFlags & ElementDirtyFlags.Layout) != 0;
                        if (!rebuild && _tableLayout && TableWhitespaceChanged(element))
                        {
                            rebuild = true;
                        }
                        bool childrenDirty = rebuild;
                        if (_inlineFormatting && EstablishesInlineContext(box.Style))
                        {
                            // In an inline formatting context, the children are rebuilt through
                            // the inline flow, which also runs when no flow exists yet or the
                            // inline content changed.
                            childrenDirty = rebuild || box.Flow is null || InlineContentDirty(element);
                            if (childrenDirty)
                            {
                                rebuilt += SyncInlineFlow(element, box, node, force);
                            }
                        }
                        else
                        {
                            if (rebuild)
                            {
                                SyncChildren(element, node);
                            }
                            // Generated before and after content is synced only when the child
                            // list was rebuilt.
                            if (_generated.Count > 0 && rebuild)
                            {
                                var (g0, g1) = GetGenerated(element);
                                rebuilt += SyncGenerated(g0, force) + SyncGenerated(g1, force);
                            }
                        }
                        if (_markers.Count > 0)
                        {
                            // When children were not rebuilt but layout changed, an outside marker
                            // only needs its position fixed up later, in FixupMarkers.
                            if (childrenDirty)
                            {
                                rebuilt += SyncMarker(element, force);
                            }
                            else if ((flags & ElementDirtyFlags.Layout) != 0)
                            {
                                GeneratedContentElement? m = GetMarker(element);
                                if (m is not null && m.Outside)
                                {
                                    QueueMarkerFixup(element);
                                }
                            }
                        }
                        IReadOnlyList<Element> ordered = BoxChildrenOf(element);
                        // Children are pushed in reverse so they pop in document order. Anonymous
                        // blocks are never pushed.
                        for (int i = ordered.Count - 1; i >= 0; i--)
                        {
                            Element child = ordered[i];
                            if (child is AnonymousBlockElement)
                            {
                                continue;
                            }
                            if (!force)
                            {
                                // Unless forced, a child that already has a layout node and no
                                // layout or paint dirtiness anywhere in its subtree is skipped
                                // with its whole subtree.
                                if (child.Render?.Layout is not null
                                    && ((child.DirtyFlags | child.DescendantDirtyFlags)
                                        & (ElementDirtyFlags.Layout | ElementDirtyFlags.Paint)) == 0)
                                {
                                    continue;
                                }
                            }
                            stack.Push(child);
                        }
                        break;
                    }

                // A replaced element is skipped only if it already has content, is not new, is not
                // forced, is not layout-dirty, and does not ask to sync on paint-only changes.
                case BoxKind.Replaced:
                    // 只需在绘制脏时同步的替换元素由其自身声明；布局脏时总是同步。
                    if (!created
                        && !force
                        && box.Replaced is not null
                        && (element.DirtyFlags & ElementDirtyFlags.Layout) == 0
                        && (element as ReplacedElement)?.NeedsSyncOnPaintOnly != true)
                    {
                        break;
                    }
                    SyncReplaced(box, node, created | force);
                    break;

                case BoxKind.Paragraph:
                case BoxKind.AnonymousText:
                    {
                        // Anonymous text always uses the shared AnonymousText style, and the
                        // reference check avoids reassigning it every frame.
                        if (box.Kind == BoxKind.Paragraph)
                        {
                            MapLayoutStyle(box, node);
                        }
                        else if (!ReferenceEquals(node.Style, LayoutMapper.AnonymousText))
                        {
                            node.Style = LayoutMapper.AnonymousText;
                        }
                        // Here descendant flags count too, because inline children contribute to
                        // this paragraph's text.
                        bool rebuild = created || force || (flags & ElementDirtyFlags.Layout) != 0;
                        if (box.Paragraph is null || rebuild || (flags & ElementDirtyFlags.Paint) != 0)
                        {
                            // Counts every paragraph rebuild, including paint-only ones.
                            rebuilt++;
                            // 仅文本更新快路径：文本被原位改写且段落没有罕见状态。
                            if (!created && !force && box.Kind == BoxKind.Paragraph
                                && box.Paragraph is { HasRareState: false, FixedInlineSize: false, IsEmpty: false } ptk
                                && ReferenceEquals(ptk.LastBuiltStyle, box.Style)
                                && element is TextElement telk && telk.Children.Count == 0
                                && telk.Content is { Length: > 0 } tctk
                                && _markers.Count == 0 && _generated.Count == 0
                                && ptk.Layout.TryUpdateTextOnlyFastAscii(tctk))
                            {
                                // A paint-only change needs no relayout once the text is updated.
                                if (!rebuild)
                                {
                                    break;
                                }
                                if (_tableLayout
                                    && element.Parent is { } ptlk
                                    && ptlk.Render?.Style?.EmptyCells is { } eck
                                    && eck == CssEmptyCells.Hide)
                                {
                                    break;
                                }
                                // The preferred case keeps the leaf clean, then relayout of only
                                // the parent if the node sits under its parent's layout node.
                                // Marking the node dirty is the fallback.
                                if (_layoutEngine.TryKeepCleanLeaf(node))
                                {
                                    break;
                                }
                                if (ReferenceEquals(node.Parent, element.Parent?.Render?.Layout)
                                    && _layoutEngine.TryRelayoutCleanParent(node))
                                {
                                    break;
                                }
                                node.MarkDirty();
                                break;
                            }
                            // A forced rebuild discards the cached TextLayout, so the builder
                            // starts fresh.
                            TextLayout? cached = force ? null : box.Paragraph?.Layout;
                            TextLayout pl = BuildParagraph(box, cached, out bool empty, out float mfs);
                            // Inputs have a fixed inline size unless their style sets field sizing
                            // to content.
                            bool fixedInline = element is InputElement
                                && (box.Style is not { } isz || isz.FieldSizing != CssFieldSizing.Content);
                            bool firstBuild = box.Paragraph is null;
                            bool wasEmpty = box.Paragraph is null || box.Paragraph.IsEmpty;
                            bool sizeChanged = box.Paragraph is { } sz && sz.FixedInlineSize != fixedInline;
                            // Whether range data existed before rebuilding is captured here,
                            // because UpdateRanges below may replace it.
                            bool hadRanges = box.Paragraph is { } rp
                                && (rp.Ranges is not null || rp.Decorations is not null || rp.Effects is not null);
                            if (box.Paragraph is null)
                            {
                                box.Paragraph = new TextParagraph(pl, empty) { MaxFontSize = mfs, FixedInlineSize = fixedInline, LastBuiltStyle = box.Style };
                                node.Measure = box.Paragraph;
                            }
                            else
                            {
                                box.Paragraph.Layout = pl;
                                // Going from empty to non-empty text, or back, is treated as a
                                // layout change even if the flags said paint only.
                                if (wasEmpty != empty)
                                {
                                    rebuild = true;
                                }
                                box.Paragraph.IsEmpty = empty;
                                box.Paragraph.MaxFontSize = mfs;
                                box.Paragraph.FixedInlineSize = fixedInline;
                                box.Paragraph.LastBuiltStyle = box.Style;
                            }
                            // Inline ranges are kept only under inline formatting and never for
                            // inputs. Otherwise all range data is cleared and percent edges are
                            // reset to NaN.
                            if (_inlineFormatting && element is not InputElement)
                            {
                                UpdateRanges(box, rebuild);
                            }
                            else
                            {
                                box.Paragraph.Ranges = null;
                                box.Paragraph.Decorations = null;
                                box.Paragraph.Effects = null;
                                box.Paragraph.SetPercentEdges(float.NaN);
                            }
                            // A first build only attaches the paragraph as the node's measure.
                            // Later rebuilds or size-mode flips decide here whether the node must
                            // be dirtied.
                            if (!firstBuild && (rebuild || sizeChanged))
                            {
                                TextParagraph par = box.Paragraph!;
                                IReadOnlyList<Element> kids = element.Children;
                                bool singleText = kids.Count == 0 || (kids.Count == 1 && kids[0].IsTextNode);
                                // Keeping the node clean is allowed only for a single-text
                                // paragraph with no ranges, decorations, effects, atomics,
                                // first-line data, percent edges or marker. Its emptiness and size
                                // mode must also be unchanged, and it must not sit in a table
                                // parent that hides empty cells.
                                bool keepClean = !created && !force && !sizeChanged && wasEmpty == empty && singleText
                                    && element is not AnonymousBlockElement
                                    && !hadRanges
                                    && par.Atomics is null && par.FirstLine is null && !par.HasPercentEdges
                                    && par.Ranges is null && par.Decorations is null && par.Effects is null
                                    && (_markers.Count == 0 || GetMarker(element) is null)
                                    && (!_tableLayout || element.Parent?.Render?.Style?.EmptyCells is not { } etk || etk != CssEmptyCells.Hide);
                                // The node is marked dirty unless it qualifies above and either
                                // stays a clean leaf or gets a clean-parent relayout under its own
                                // parent's node.
                                if (!keepClean
                                    || (!_layoutEngine.TryKeepCleanLeaf(node)
                                        && (!ReferenceEquals(node.Parent, element.Parent?.Render?.Layout)
                                            || !_layoutEngine.TryRelayoutCleanParent(node))))
                                {
                                    node.MarkDirty();
                                }
                            }
                        }
                        // Paragraph markers are resynced on creation, when forced, or when any
                        // layout or paint change reaches this subtree.
                        if (_markers.Count > 0 && box.Kind == BoxKind.Paragraph
                            && (created || force || (flags & (ElementDirtyFlags.Layout | ElementDirtyFlags.Paint)) != 0))
                        {
                            rebuilt += SyncMarker(element, force);
                        }
                        break;
                    }
            }

            // Only the Layout flag is cleared here.
            element.ClearDirty(ElementDirtyFlags.Layout, true);
        }
        // Releases the segment scratch used during this walk before returning the count.
        ReleaseSegmentScratch();
        return rebuilt;
    }

    /// <summary>
    /// A new content or measure instance, compared by reference, promotes the sync to forced.
    /// Either that or a metrics change from UpdateMeasure remaps the style and dirties the node.
    /// </summary>
    private void SyncReplaced(RenderBox box, LayoutNode node, bool force)
    {
        ReplacedElement element = (ReplacedElement)box.Element;
        ReplacedContent content = element.GetContent(this);
        if (!ReferenceEquals(box.Replaced, content))
        {
            box.Replaced = content;
            force = true;
        }
        LayoutMeasure measure = element.GetLayoutMeasure(this);
        if (!ReferenceEquals(node.Measure, measure))
        {
            node.Measure = measure;
            force = true;
        }
        bool metricsChanged = element.UpdateMeasure(this, content, box.Style);
        if (metricsChanged || force)
        {
            // Setting LayoutStyleDirty makes MapLayoutStyle remap even when the style instance is
            // unchanged.
            box.LayoutStyleDirty = true;
        }
        // 纵横比等度量未变、样式分组已变（例如正常流行盒变为绝对定位盒）时，
        // 节点仍须重新映射，否则布局按过期属性运算。
        MapLayoutStyle(box, node);
        if (metricsChanged || force)
        {
            node.MarkDirty();
        }
    }

    /// <summary>
    /// 判定共享布局式是否仍对应样式对象与渲染参数。
    /// </summary>
    private bool Matches(in SharedLayoutStyle entry, ComputedStyle style) =>
        ReferenceEquals(entry.Source, style) && entry.Scale == _scale
        && entry.Tables == _tableLayout && entry.InlineFormatting == _inlineFormatting;

    /// <summary>
    /// 返回与计算样式对应的共享布局式。
    /// </summary>
    private LayoutStyle MapShared(ComputedStyle style)
    {
        // Animated sample styles are mapped directly and never stored in the cache.
        if (style.IsAnimatedSample)
        {
            return LayoutMapper.Map(style, _scale, _tableLayout, _inlineFormatting);
        }
        // 按标识哈希定槽的两路组相联缓存：命中主槽直接返回，否则命中或新建的项换入主槽，
        // 原主槽项退入次槽。
        int setStart = 2 * (RuntimeHelpers.GetHashCode(style) & 127);
        SharedLayoutStyle[] se = _sharedLayoutStyles;
        ref SharedLayoutStyle primary = ref se[setStart];
        if (Matches(primary, style))
        {
            return primary.Mapped;
        }
        ref SharedLayoutStyle overflow = ref se[setStart + 1];
        SharedLayoutStyle hit = overflow;
        if (!Matches(hit, style))
        {
            hit = new SharedLayoutStyle
            {
                Source = style,
                Scale = _scale,
                Tables = _tableLayout,
                InlineFormatting = _inlineFormatting,
                Mapped = LayoutMapper.Map(style, _scale, _tableLayout, _inlineFormatting),
            };
        }
        // Whether from the overflow slot or newly mapped, the hit is moved to the primary slot,
        // and the old primary moves to overflow.
        overflow = primary;
        primary = hit;
        return hit.Mapped;
    }

    /// <summary>
    /// 当盒子的样式维度发生变化时重建其布局分组。
    /// </summary>
    private void MapLayoutStyle(RenderBox box, LayoutNode node)
    {
        // With no computed style yet, the node keeps whatever style it already has.
        ComputedStyle? style = box.Style;
        if (style is null)
        {
            return;
        }
        bool scaleSame = box.MappedScale == _scale;
        // Nothing to do when the same style instance was already mapped at this scale and no remap
        // was requested.
        if (ReferenceEquals(box.MappedStyle, style) && !box.LayoutStyleDirty && scaleSame)
        {
            return;
        }
        // The node is remapped only when layout-relevant groups differ, or when the behavior group
        // changed and the gutter is stale. Otherwise only the bookkeeping below is updated,
        // because the existing node style still applies. Since && binds tighter than ||,
        // GutterStale runs only when the behavior group changed.
        if (box.MappedStyle is null || box.LayoutStyleDirty || !scaleSame
            || !LayoutMapper.LayoutGroupsSame(box.MappedStyle, style)
            || !ReferenceEquals(box.MappedStyle.BehaviorGroup, style.BehaviorGroup) && GutterStale(box.Element, box))
        {
            LayoutStyle ls = MapShared(style);
            if (box.Kind == BoxKind.Container)
            {
                // Gutters are applied only to containers, table parts only in table layout, and
                // the aspect ratio only to replaced elements using replaced layout.
                ls = ApplyGutter(box.Element, box, style, ls);
            }
            if (_tableLayout)
            {
                ls = MapTableParts(box, ls);
            }
            if (box.Kind == BoxKind.Replaced
                && box.Element is ReplacedElement re
                && re.UseReplacedLayout)
            {
                ls = LayoutMapper.ForReplaced(ls, re.Measure.AspectRatio);
            }
            node.Style = ls;
        }
        box.MappedStyle = style;
        box.MappedScale = _scale;
        box.LayoutStyleDirty = false;
    }

    /// <summary>
    /// Rebuilds a block container's child list as marker, generated before, element children, and
    /// generated after. It then applies table fixups and commits the list. Any inline flow on the
    /// element is dropped first.
    /// </summary>
    private void SyncChildren(Element e, LayoutNode node)
    {
        List<LayoutNode> desired = _desiredChildren;
        desired.Clear();
        if (e.Render?.Flow is not null)
        {
            DropFlow(e.Render);
        }
        var (genBefore, genAfter) = GetGenerated(e);
        if (_markers.Count > 0)
        {
            SyncMarkerChild(e, genBefore, desired);
        }
        AddGeneratedNode(genBefore, desired);
        bool inlineSpans = !_inlineFormatting;
        IReadOnlyList<Element> kids = e.Children;
        for (int i = 0; i < kids.Count; i++)
        {
            Element child = kids[i];
            RenderBox box = RenderBox.Get(child);
            // Box kind comes from the node type: text nodes are anonymous text, and text or input
            // elements are paragraphs. A span also becomes a paragraph when inline formatting is
            // off. Replaced elements are replaced boxes, and anything else is a container.
            box.Kind = child.IsTextNode ? BoxKind.AnonymousText
                : child is TextElement or InputElement ? BoxKind.Paragraph
                : inlineSpans && string.Equals(child.Tag, "span", StringComparison.Ordinal)
                ? BoxKind.Paragraph
                : child is ReplacedElement ? BoxKind.Replaced
                : BoxKind.Container;
            box.FlowRole = 0;
            if (box.Layout is null)
            {
                box.Layout = new LayoutNode { Owner = box };
            }
            desired.Add(box.Layout);
        }
        AddGeneratedNode(genAfter, desired);
        if (_tableLayout)
        {
            FixupTableChildren(e, desired);
        }
        ApplyDesiredChildren(node, desired);
    }

    /// <summary>
    /// Generated content without a computed style gets no layout node.
    /// </summary>
    private static void AddGeneratedNode(GeneratedContentElement? g, List<LayoutNode> desired)
    {
        if (g is null)
        {
            return;
        }
        RenderBox box = RenderBox.Get(g);
        if (box.Style is null)
        {
            return;
        }
        box.Layout ??= new LayoutNode { Owner = box };
        desired.Add(box.Layout);
    }

    /// <summary>
    /// 将段落元素的内联收集为 TextLayout，并刷新活跃度量与装饰记录。
    /// </summary>
    private TextLayout BuildParagraph(RenderBox box, TextLayout? previous, out bool empty, out float maxFontSize)
    {
        // Anonymous text takes its paragraph style from the parent box. It falls back to its own
        // style and then to the initial style when the parent has none.
        Element el = box.Element;
        var paraIsAnon = box.Kind == BoxKind.AnonymousText;
        ComputedStyle paraStyleOpt = paraIsAnon ? el.Parent?.Render?.Style : box.Style;
        if (paraStyleOpt is null)
        {
            paraStyleOpt = box.Style ?? ComputedStyle.Initial;
        }
        ComputedStyle paraStyle = paraStyleOpt;

        // 匿名文本的装饰由其父元素传播
        _paragraphDecoration = DecorationInfo.Propagated(paraIsAnon ? el.Parent : el);

        // The paragraph text style is built with the decoration propagated from ancestors. The
        // paragraph's own decoration is merged in afterwards, and that merged value is what inline
        // children inherit.
        TextStyle paraTextStyle = _textStyles.Get(paraStyle, 1, _paragraphDecoration);
        // 段落装饰与传播值合并
        var paraDec = DecorationInfo.Of(paraStyle);
        _paragraphDecoration = DecorationInfo.Combine(paraDec, _paragraphDecoration);

        _inlineDecorations.Clear();
        _inlineShifts.Clear();

        ParagraphStyle paraStyle2 = _textStyles.GetParagraphStyle(paraStyle, paraTextStyle, el is InputElement { IsMultiline: false });
        // The cached builder is taken out of the field while in use and put back just before
        // returning.
        ParagraphBuilder builder = _paragraphBuilder;
        _paragraphBuilder = null;
        if (builder is null)
        {
            builder = TextEngine.CreateParagraphBuilder(paraStyle2);
        }
        else
        {
            builder.Reset(paraStyle2);
        }

        // 初始化段落级度量追踪
        _maxFontSize = paraStyle.FontSize;
        _segRanges.Clear();
        BeginDecorations(PercentBasisOf(box));

        _decorateInline = false;

        // paraText is set only when the text comes straight from a text node or TextElement
        // content. Only such paragraphs can take the shared-layout path.
        string? paraText = null;
        if (el is TextNodeElement textNode)
        {
            if (_markers.Count > 0)
            {
                AddGeneratedInline(InlineMarkerFor(textNode.Parent, textNode), builder, -1);
            }
            builder.AddText(textNode.Text);
            paraText = textNode.Text;
        }
        else if (el is InputElement input)
        {
            AddInputText(input, paraStyle, paraTextStyle, builder);
        }
        else if (el is GeneratedContentElement generatedParagraph)
        {
            if (_markers.Count > 0 && generatedParagraph.Kind == PseudoElementKind.Before)
            {
                AddGeneratedInline(InlineMarkerFor(generatedParagraph.Originating, generatedParagraph), builder, -1);
            }
            if (!TryAddMarkerImage(generatedParagraph, builder))
            {
                builder.AddText(generatedParagraph.Text);
            }
        }
        else
        {
            if (_markers.Count > 0)
            {
                GeneratedContentElement? marker = GetMarker(el);
                if (marker is not null && !marker.Outside)
                {
                    if (!ReferenceEquals(marker.Host, el))
                    {
                        marker.Host = el;
                        HideMarkerBox(marker);
                    }
                    AddGeneratedInline(marker, builder, -1);
                }
                else
                {
                    AddGeneratedInline(InlineMarkerFor(el.Parent, el), builder, -1);
                }
            }
            (GeneratedContentElement? genBefore, GeneratedContentElement? genAfter) = GetGenerated(el);
            // Ranges and inline decorations are recorded only under inline formatting and are
            // turned off again after the children.
            _recordRanges = _decorateInline = _inlineFormatting && el is not InputElement;
            AddGeneratedInline(genBefore, builder, 0);
            if (el is TextElement textEl && textEl.Content is { Length: > 0 } content)
            {
                builder.AddText(content);
                paraText = content;
            }
            // Cleared again before the child walk, so recorded ranges come from the inline
            // children and the generated after content.
            _segRanges.Clear();
            AddInlineChildren(el, builder);
            _recordRanges = false;
            AddGeneratedInline(genAfter, builder, 0);
            _decorateInline = false;
        }
        empty = builder.Length == 0;
        maxFontSize = _maxFontSize;

        // 共享段落路径：纯文本的静态段落按文本与段落样式共享布局。
        bool sharedStatic = previous is null
            && paraText is { Length: > 0 }
            && paraText.Length <= MaxSharedParagraphLength
            && builder.Length == paraText.Length
            && builder.PlaceholderCount == 0
            && builder.InlineBoxCount == 0;
        TextLayout engineLayout;
        if (sharedStatic)
        {
            engineLayout = BuildShared(builder, paraText!, paraStyle2);
        }
        else if (previous is not null && !previous.IsShared && el is not InputElement && box.Paragraph is { HasRareState: false })
        {
            // 可变但无罕见状态的段落原位更新。
            engineLayout = builder.BuildOrUpdateInPlace(previous);
        }
        else
        {
            engineLayout = builder.Build(previous);
        }
        _paragraphBuilder = builder;
        return engineLayout;
    }

    /// <summary>
    /// 由段落文本与样式构建或复用共享布局。
    /// </summary>
    private TextLayout BuildShared(ParagraphBuilder builder, string text, ParagraphStyle ps)
    {
        // Shared layouts are keyed by both the text and the paragraph style.
        var key = new SharedParagraphKey(text, ps);
        if (_sharedParagraphs.TryGetValue(key, out TextLayout? existing))
        {
            // 复用路径同样钉住实例
            existing.MarkShared();
            TextLayout reusedLayout = builder.Build(existing);
            reusedLayout.MarkShared();
            return reusedLayout;
        }
        TextLayout newLayout = builder.Build(null!);

        // 首见闸：用哈希低位索引的固定数组判断"第二见"，首见只返回未注册的实例，第二见才注册。
        ref int seen = ref _sharedParagraphSeen[key.Hash & _sharedParagraphSeen.Length - 1];
        // OR-ing in 1 keeps the tag nonzero, so a freshly cleared slot never counts as already
        // seen.
        int tag = key.Hash | 1;
        if (seen != tag)
        {
            seen = tag;
            return newLayout;
        }
        // 达到容量上限时整体清空。
        if (_sharedParagraphs.Count >= MaxSharedParagraphs)
        {
            _sharedParagraphs.Clear();
        }
        newLayout.MarkShared();
        _sharedParagraphs[key] = newLayout;

        return newLayout;
    }

    /// <summary>
    /// 遍历段落元素内的行内子树，向段落构建器收集有序的文本与样式区段。
    /// </summary>
    private void AddInlineChildren(Element paragraph, ParagraphBuilder builder)
    {
        // Each frame holds a node, the index of its next child, whether it pushed a style, and the
        // range and group to close when it finishes. A pop either finishes the node or re-pushes
        // it with the next index and then pushes one child. The decoration and shift stacks move
        // in step with pushed styles.
        Stack<(Element Node, int Next, bool Pushed, int Range, int Group)> stack = _inlineStack;
        stack.Clear();
        stack.Push((paragraph, 0, false, -1, -1));
        Stack<DecorationInfo> decorationStack = _inlineDecorations;
        decorationStack.Clear();
        decorationStack.Push(_paragraphDecoration);
        Stack<float> shiftStack = _inlineShifts;
        shiftStack.Clear();
        shiftStack.Push(0);
        while (stack.Count > 0)
        {
            var (node, next, pushed, enclosingRange, enclosingGroup) = stack.Pop();
            IReadOnlyList<Element> kids = node.Children;
            if (next >= kids.Count)
            {
                // 子节点遍历完毕：追加后置生成内容，收窄区段末尾并弹出样式。
                if (!ReferenceEquals(node, paragraph) && _generated.Count > 0)
                {
                    AddGeneratedInline(GetGenerated(node).After, builder, stack.Count);
                }
                if (enclosingRange >= 0)
                {
                    InlineRange enc = _segRanges[enclosingRange];
                    // The range opened for this node at zero length is widened to end at the
                    // current text length, covering all text added for its subtree.
                    _segRanges[enclosingRange] = enc.WithEnd(builder.Length, false);
                }
                if (enclosingGroup >= 0)
                {
                    EndInlineGroup(enclosingGroup, builder.Length);
                }
                // Only frames that pushed a style pop the builder and the two parallel stacks, so
                // the stacks stay balanced for unstyled nodes.
                if (pushed)
                {
                    builder.Pop();
                    decorationStack.Pop();
                    shiftStack.Pop();
                }
                continue;
            }

            Element child = kids[next];
            stack.Push((node, next + 1, pushed, enclosingRange, enclosingGroup));
            RenderBox childBox = RenderBox.Get(child);
            // Children of a paragraph become inline parts with no box of their own. Their dirty
            // flags are cleared because the paragraph rebuild already covers them.
            childBox.Kind = BoxKind.Inline;
            childBox.HasBox = false;
            child.ClearDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint, true);

            if (child is TextNodeElement text)
            {
                int segStart = builder.Length;
                if (text.Text.Length > 0)
                {
                    builder.AddText(text.Text);
                }
                if (_recordRanges)
                {
                    // The range depth is the current stack count, so nested text gets larger depth
                    // values.
                    _segRanges.Add(new InlineRange(child, segStart, builder.Length, stack.Count, false, -1));
                }
            }
            else
            {
                // display:none 的子树不产生文本段
                ComputedStyle? childStyle = childBox.Style;
                // A display:none child is skipped whole, including its subtree and generated
                // content. A child without a style is still walked but pushes no style.
                if (childStyle is null || childStyle.Display != CssDisplay.None)
                {
                    bool pushStyle = childStyle is not null;
                    int index = -1;
                    if (pushStyle)
                    {
                        DecorationInfo parentDec = decorationStack.Peek();
                        // Baseline shifts accumulate down the tree. A parent shift of 2 with a
                        // child shift of 3 gives the child's text style 5.
                        float childShift = shiftStack.Peek() + TextStyleMapper.BaselineShiftOf(childStyle!, node.Render?.Style);
                        TextStyle childTextStyle = _textStyles.Get(childStyle!, 1, parentDec, childShift);
                        if (_recordRanges)
                        {
                            index = PushInlineBox(builder, child, child, childStyle!, childTextStyle, stack.Count, false);
                        }
                        else
                        {
                            builder.PushStyle(childTextStyle);
                        }
                        decorationStack.Push(DecorationInfo.Combine(DecorationInfo.Of(childStyle!), parentDec));
                        shiftStack.Push(childShift);
                        if (childStyle!.FontSize > _maxFontSize)
                        {
                            _maxFontSize = childStyle.FontSize;
                        }
                    }
                    int group = -1, emptyHighlight = -1;
                    if (_recordRanges)
                    {
                        // This range starts at zero length at the current position. It is widened
                        // when the child's frame finishes.
                        emptyHighlight = _segRanges.Count;
                        _segRanges.Add(new InlineRange(child, builder.Length, builder.Length,
                            stack.Count, false, index));
                        if (pushStyle && IsInlineEffect(childStyle!))
                        {
                            group = BeginInlineGroup(child, childStyle!, builder.Length, index);
                        }
                    }
                    // 生成的前置内容在子树文本之前
                    if (_generated.Count > 0)
                    {
                        AddGeneratedInline(GetGenerated(child).Before, builder, stack.Count);
                    }
                    // A TextElement's own content goes in after its before content and ahead of
                    // its children.
                    if (child is TextElement { Content: { Length: > 0 } } content)
                    {
                        builder.AddText(content.Content);
                    }
                    bool pushedChild = pushStyle;
                    stack.Push((child, 0, pushedChild, emptyHighlight, group));
                }
            }
        }
    }
}
