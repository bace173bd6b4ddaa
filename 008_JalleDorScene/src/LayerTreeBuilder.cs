/*
 * Builds a layer tree for each frame from a layer description. A node is reused from the previous
 * build when the node and its whole subtree are unchanged. The builder then enforces a layer-count
 * and texture-byte budget by merging child layers into their content-layer parent. Build indexes
 * the previous tree by Id, builds bottom-up, gives each node an age (the number of consecutive
 * builds it was reused), and measures the tree. While over budget, it repeatedly merges the
 * children under the parent whose oldest child ranks highest. The final tree and ages stay in
 * instance state for the next Build, and Reset discards them; SceneDiffResult separately holds
 * copied diff Id lists.
 */
using System;
using System.Collections.Generic;

using JalleDor.Foundation;
using JalleDor.Graphics;

namespace JalleDor.Scene;

/// <summary>把图层描述转换为带稳定标识的层树，并在有历史帧时复用未修改的子树。</summary>
public sealed class LayerTreeBuilder
{
    private readonly LayerBudget _budget;
    /// <summary>
    /// Per-Id ages from the last Build: how many consecutive builds the node was reused unchanged,
    /// or 0 if it was created new or absorbed merged children. AssignAges reads it before Build
    /// overwrites it.
    /// </summary>
    private readonly Dictionary<LayerId, int> _ages = new();
    /// <summary>
    /// Root returned by the last Build, after any merges; its node instances are the reuse
    /// candidates for the next build.
    /// </summary>
    private LayerNode? _previous;

    /// <summary>创建层树构建器。</summary>
    /// <param name="budget">启发式预算；为 null 时层数与纹理字节数均不设上限。</param>
    public LayerTreeBuilder(LayerBudget? budget = null) => _budget = budget ?? new LayerBudget(int.MaxValue, long.MaxValue);

    /// <summary>启发式预算。</summary>
    public LayerBudget Budget => _budget;

    /// <summary>
    /// 构建或复用本帧层树，并在需要时执行布局无关的预算规则。
    /// </summary>
    /// <param name="description">本帧声明式层树。</param>
    /// <param name="scale">用于估算纹理字节数的有效缩放。</param>
    public LayerTreeResult Build(LayerDescription description, double scale = 1.0)
    {
        if (description == null) throw new ArgumentNullException(nameof(description));
        // NaN fails the scale > 0.0 test and infinity is rejected explicitly, so texture estimates
        // always multiply by a finite positive factor.
        if (!(scale > 0.0) || double.IsNaN(scale) || double.IsInfinity(scale))
            throw new ArgumentOutOfRangeException(nameof(scale), "Scale must be a positive finite number.");

        // Maps each Id in the previous tree to its node; if Ids repeat, the node visited later in
        // pre-order wins. It is empty on the first build or after Reset, so nothing is reused.
        var previousById = new Dictionary<LayerId, LayerNode>();
        if (_previous != null) Index(_previous, previousById);

        var context = new BuildContext(previousById);
        LayerNode root = BuildNode(description, context, depth: 0);

        // Ages are computed into a fresh dictionary before merging, because AssignAges still needs
        // the previous build's values in _ages and merge selection ranks children by these ages.
        var ages = new Dictionary<LayerId, int>();
        AssignAges(root, context.Reused, ages);

        int laterCount = 0;
        long laterBytes = 0;
        // Every node counts as one layer and adds its own texture estimate, including parents
        // whose area overlaps their children.
        Measure(root, scale, ref laterCount, ref laterBytes);

        var diagnostics = new List<LayerBuildDiagnostic>();
        bool overBudget = laterCount > _budget.MaxLayers || laterBytes > _budget.MaxTextureBytes;
        if (overBudget)
        {
            diagnostics.Add(new LayerBuildDiagnostic(
                LayerBuildDiagnosticKind.BudgetExceeded, root.Id,
                $"层树超出预算：{laterCount}/{_budget.MaxLayers} 层，纹理估算 {laterBytes}/{_budget.MaxTextureBytes} 字节。"));
            // Each merge turns a parent with at least one child into a childless layer, so the
            // count drops by at least one per pass; count + 1 passes caps the loop.
            int allowedIterations = laterCount + 1;
            while ((laterCount > _budget.MaxLayers || laterBytes > _budget.MaxTextureBytes) && allowedIterations-- > 0)
            {
                MergeCandidate? candidate = FindMergeCandidate(root, ages);
                if (!candidate.HasValue)
                {
                    diagnostics.Add(new LayerBuildDiagnostic(
                        LayerBuildDiagnosticKind.BudgetUnsatisfied, root.Id,
                        $"已没有可合并的层，预算仍未满足：{laterCount}/{_budget.MaxLayers} 层，纹理估算 {laterBytes}/{_budget.MaxTextureBytes} 字节。"));
                    break;
                }

                MergeCandidate value = candidate.Value;
                // The Ids are captured before merging because the merged layer has no children
                // left to list.
                var mergedIds = new List<LayerId>(value.Parent.Children.Count);
                for (int i = 0; i < value.Parent.Children.Count; i++) mergedIds.Add(value.Parent.Children[i].Id);
                ContentLayer merged = MergeChildren(value.Parent);
                // Replace rebuilds only the path from the root to the parent; all other subtrees
                // keep their instances.
                root = Replace(root, value.Parent.Id, merged);
                diagnostics.Add(new LayerBuildDiagnostic(
                    LayerBuildDiagnosticKind.LayerMerged, value.OldestChild.Id,
                    $"按「最久未变化优先」把层 {value.OldestChild.Id}（未变化 {value.Age} 帧）" +
                    $"及其 {mergedIds.Count - 1} 个兄弟合并回父层 {value.Parent.Id}；" +
                    $"合并的层：[{string.Join(", ", mergedIds)}]。"));
                // value.Parent is still the pre-merge node, so these are its former children;
                // their whole subtrees leave the age table, and the merged parent restarts at age
                // 0.
                for (int i = 0; i < mergedIds.Count; i++) RemoveSubtreeAges(value.Parent.Children[i], ages);
                ages[value.Parent.Id] = 0;
                // The totals are recomputed from scratch on the new root rather than adjusted.
                laterCount = 0;
                laterBytes = 0;
                Measure(root, scale, ref laterCount, ref laterBytes);
            }
        }

        // The surviving ages and the final root become the history that the next Build reuses and
        // ages against.
        _ages.Clear();
        foreach (KeyValuePair<LayerId, int> pair in ages) _ages[pair.Key] = pair.Value;
        _previous = root;
        return new LayerTreeResult(root, diagnostics, laterCount, laterBytes);
    }

    /// <summary>丢弃上一帧历史，使下一次构建创建全新的层树。</summary>
    public void Reset()
    {
        _previous = null;
        _ages.Clear();
    }

    /// <summary>
    /// Builds the children first, so a parent is reused only when every child came back as the very
    /// same previous instance. A change deep in the tree therefore creates new nodes along each
    /// ancestor up to the root, while untouched sibling subtrees are kept. Reused Ids are recorded
    /// for aging.
    /// </summary>
    private static LayerNode BuildNode(LayerDescription description, BuildContext context, int depth)
    {
        // 场景树必须保持有界嵌套深度，以便其它组件安全地递归遍历。
        if (depth > 512) throw new InvalidOperationException("Layer tree is nested deeper than 512 levels.");

        var children = new LayerNode[description.Children.Count];
        for (int i = 0; i < children.Length; i++) children[i] = BuildNode(description.Children[i], context, depth + 1);

        if (context.Previous.TryGetValue(description.Id, out LayerNode? previous)
            && SameValues(previous, description) && SameChildren(previous, children))
        {
            context.Reused.Add(description.Id);
            return previous;
        }
        return CreateNode(description, children);
    }

    /// <summary>
    /// Compares by instance identity and position, so reordered or rebuilt children count as
    /// different.
    /// </summary>
    private static bool SameChildren(LayerNode previous, LayerNode[] children)
    {
        if (previous.Children.Count != children.Length) return false;
        for (int i = 0; i < children.Length; i++) if (!ReferenceEquals(previous.Children[i], children[i])) return false;
        return true;
    }

    /// <summary>
    /// Shared fields are compared by value, then type-specific fields; display lists and filters
    /// are compared by reference, so an equal but distinct instance counts as changed. A previous
    /// node of a different kind falls to the default arm and is rebuilt.
    /// </summary>
    private static bool SameValues(LayerNode previous, LayerDescription description)
    {
        if (previous.Bounds != description.Bounds || previous.Props != description.Props) return false;
        if (!NullableRoundRectEquals(previous.Clip, description.Clip) || previous.Reasons != description.Reasons) return false;
        return previous switch
        {
            ContentLayer c when description is ContentLayerDescription d => ReferenceEquals(c.Content, d.Content),
            ScrollLayer s when description is ScrollLayerDescription d =>
                s.ContentSize == d.ContentSize && SequenceEqual(s.SnapPoints, d.SnapPoints),
            EffectLayer e when description is EffectLayerDescription d =>
                ReferenceEquals(e.Filter, d.Filter) && e.BlendMode == d.BlendMode && NullableRoundRectEquals(e.Mask, d.Mask),
            BackdropLayer b when description is BackdropLayerDescription d => b.Shape.Equals(d.Shape) && ReferenceEquals(b.Filter, d.Filter),
            SurfaceLayer u when description is SurfaceLayerDescription d => u.Surface == d.Surface && ReferenceEquals(u.Fallback, d.Fallback),
            _ => false,
        };
    }

    /// <summary>
    /// An unrecognised description type throws instead of producing a node.
    /// </summary>
    private static LayerNode CreateNode(LayerDescription description, IReadOnlyList<LayerNode> children) => description switch
    {
        ContentLayerDescription node => new ContentLayer(node.Id, node.Bounds, node.Content, node.Props, node.Clip, node.Reasons, children),
        ScrollLayerDescription node => new ScrollLayer(node.Id, node.Bounds, node.ContentSize, node.Props, node.Clip, node.Reasons, children, node.SnapPoints),
        EffectLayerDescription node => new EffectLayer(node.Id, node.Bounds, node.Props, node.Clip, node.Reasons, children, node.Filter, node.BlendMode, node.Mask),
        BackdropLayerDescription node => new BackdropLayer(node.Id, node.Bounds, node.Shape, node.Filter, node.Props, node.Clip, node.Reasons, children),
        SurfaceLayerDescription node => new SurfaceLayer(node.Id, node.Bounds, node.Surface, node.Fallback, node.Props, node.Clip, node.Reasons, children),
        _ => throw new ArgumentOutOfRangeException(nameof(description)),
    };

    private static void Index(LayerNode node, Dictionary<LayerId, LayerNode> map)
    {
        map[node.Id] = node;
        for (int i = 0; i < node.Children.Count; i++) Index(node.Children[i], map);
    }

    /// <summary>
    /// A reused node gets its previous age plus one, with a missing previous age read as 0; new
    /// nodes get 0. Example: a node created and then reused in the next three builds has age 3.
    /// </summary>
    private void AssignAges(LayerNode node, HashSet<LayerId> reused, Dictionary<LayerId, int> ages)
    {
        int age = 0;
        if (reused.Contains(node.Id))
        {
            _ages.TryGetValue(node.Id, out int previous);
            age = previous + 1;
        }
        ages[node.Id] = age;
        for (int i = 0; i < node.Children.Count; i++) AssignAges(node.Children[i], reused, ages);
    }

    private static void Measure(LayerNode node, double scale, ref int layerCount, ref long textureBytes)
    {
        layerCount++;
        textureBytes = SaturatingAdd(textureBytes, EstimateTextureBytes(node.Bounds, scale));
        for (int i = 0; i < node.Children.Count; i++) Measure(node.Children[i], scale, ref layerCount, ref textureBytes);
    }

    /// <summary>
    /// Rounds each scaled side up and assumes 4 bytes per pixel: bounds 100.5×50 at scale 2 give
    /// 201×100×4 = 80,400 bytes. Empty or non-finite bounds and NaN or non-positive products give
    /// 0; very large products saturate at long.MaxValue.
    /// </summary>
    private static long EstimateTextureBytes(Rect bounds, double scale)
    {
        if (bounds.IsEmpty || !bounds.IsFinite) return 0;
        double width = Math.Ceiling(bounds.Width * scale);
        double height = Math.Ceiling(bounds.Height * scale);
        double total = width * height * 4.0;
        if (double.IsNaN(total) || total <= 0) return 0;
        return total >= long.MaxValue ? long.MaxValue : (long)total;
    }

    /// <summary>
    /// Clamps instead of overflowing; this holds only for non-negative b, which
    /// EstimateTextureBytes guarantees.
    /// </summary>
    private static long SaturatingAdd(long a, long b) => a > long.MaxValue - b ? long.MaxValue : a + b;

    /// <summary>
    /// Walks the whole tree depth-first, and only content layers with children qualify, since
    /// merging paints children into the parent's display list. Within a parent, the child with the
    /// largest age wins, with ties going to the smaller Id value. Across parents, the larger age
    /// wins, then the greater depth, then the smaller child Id. Example: a parent at depth 1 whose
    /// oldest child is age 5 beats one at depth 3 with age 4.
    /// </summary>
    private static MergeCandidate? FindMergeCandidate(LayerNode root, Dictionary<LayerId, int> ages)
    {
        MergeCandidate? best = null;
        void Walk(LayerNode node, int depth)
        {
            if (node is ContentLayer content && node.Children.Count > 0)
            {
                LayerNode? oldest = null;
                int oldestAge = -1;
                for (int i = 0; i < node.Children.Count; i++)
                {
                    LayerNode child = node.Children[i];
                    int age = ages.TryGetValue(child.Id, out int value) ? value : 0;
                    // Skips a child that is younger than the current pick, or equally old without
                    // a smaller Id; oldestAge starts at -1, so the first child is always taken.
                    if (age < oldestAge || (age == oldestAge && (oldest == null || child.Id.Value >= oldest.Id.Value))) continue;
                    oldest = child;
                    oldestAge = age;
                }
                // 选择语义：最久未变化优先（age 最大者，age 相同取 Id 升序），目的是让持续动画/滚动的层保持分层
                // 直到预算真正压不住，而不是牺牲最活跃的那层。
                if (oldest != null && (!best.HasValue || oldestAge > best.Value.Age
                    || (oldestAge == best.Value.Age && (depth > best.Value.Depth
                        || (depth == best.Value.Depth && oldest.Id.Value < best.Value.OldestChild.Id.Value)))))
                    best = new MergeCandidate(content, oldest, oldestAge, depth);
            }
            for (int i = 0; i < node.Children.Count; i++) Walk(node.Children[i], depth + 1);
        }
        Walk(root, 0);
        return best;
    }

    /// <summary>
    /// Replays the parent's own display list, then each child layer in order, so later children
    /// paint over earlier ones and all paint over the parent. The result keeps the parent's Id,
    /// bounds, properties, clip and reasons, but has no children.
    /// </summary>
    private static ContentLayer MergeChildren(ContentLayer parent)
    {
        using var content = new DrawingContext(256);
        content.DrawDisplayList(parent.Content);
        for (int i = 0; i < parent.Children.Count; i++) SceneFlattener.AppendLayer(content, parent.Children[i]);
        return new ContentLayer(parent.Id, parent.Bounds, content.Finish(), parent.Props, parent.Clip, parent.Reasons, Array.Empty<LayerNode>());
    }

    private static void RemoveSubtreeAges(LayerNode node, Dictionary<LayerId, int> ages)
    {
        ages.Remove(node.Id);
        for (int i = 0; i < node.Children.Count; i++) RemoveSubtreeAges(node.Children[i], ages);
    }

    /// <summary>
    /// Returns the same instance when the target is not in this subtree. Otherwise it copies the
    /// child array on the first change and recreates only this node, so unchanged siblings stay
    /// shared.
    /// </summary>
    private static LayerNode Replace(LayerNode current, LayerId targetId, LayerNode replacement)
    {
        if (current.Id == targetId) return replacement;
        if (current.Children.Count == 0) return current;
        LayerNode[]? children = null;
        for (int i = 0; i < current.Children.Count; i++)
        {
            LayerNode child = current.Children[i];
            LayerNode replaced = Replace(child, targetId, replacement);
            if (!ReferenceEquals(replaced, child))
            {
                children ??= CopyChildren(current);
                children[i] = replaced;
            }
        }
        return children == null ? current : WithChildren(current, children);
    }

    private static LayerNode[] CopyChildren(LayerNode node)
    {
        var result = new LayerNode[node.Children.Count];
        for (int i = 0; i < result.Length; i++) result[i] = node.Children[i];
        return result;
    }

    /// <summary>
    /// Recreates a node of the same concrete kind with every field copied and the given child list;
    /// unknown kinds throw.
    /// </summary>
    private static LayerNode WithChildren(LayerNode node, IReadOnlyList<LayerNode> children) => node switch
    {
        ContentLayer value => new ContentLayer(value.Id, value.Bounds, value.Content, value.Props, value.Clip, value.Reasons, children),
        ScrollLayer value => new ScrollLayer(value.Id, value.Bounds, value.ContentSize, value.Props, value.Clip, value.Reasons, children, value.SnapPoints),
        EffectLayer value => new EffectLayer(value.Id, value.Bounds, value.Props, value.Clip, value.Reasons, children, value.Filter, value.BlendMode, value.Mask),
        BackdropLayer value => new BackdropLayer(value.Id, value.Bounds, value.Shape, value.Filter, value.Props, value.Clip, value.Reasons, children),
        SurfaceLayer value => new SurfaceLayer(value.Id, value.Bounds, value.Surface, value.Fallback, value.Props, value.Clip, value.Reasons, children),
        _ => throw new ArgumentOutOfRangeException(nameof(node)),
    };

    /// <summary>
    /// Two nulls are equal, a null and a value differ, and two values compare with Equals.
    /// </summary>
    private static bool NullableRoundRectEquals(RoundRect? a, RoundRect? b) => a.HasValue == b.HasValue && (!a.HasValue || a.Value.Equals(b.Value));
    /// <summary>
    /// Order-sensitive element-wise comparison; lists of different lengths are never equal.
    /// </summary>
    private static bool SequenceEqual(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// Per-build state passed through the recursion: the previous tree's Id index and the Ids
    /// reused so far in this build.
    /// </summary>
    private sealed class BuildContext
    {
        public BuildContext(Dictionary<LayerId, LayerNode> previous) => Previous = previous;
        public Dictionary<LayerId, LayerNode> Previous { get; }
        public HashSet<LayerId> Reused { get; } = new();
    }

    /// <summary>
    /// A parent chosen for merging, together with the child that ranked it, that child's age and
    /// the parent's depth, which drive both the tie-breaks and the diagnostic text.
    /// </summary>
    private readonly struct MergeCandidate
    {
        public MergeCandidate(ContentLayer parent, LayerNode oldestChild, int age, int depth)
        {
            Parent = parent;
            OldestChild = oldestChild;
            Age = age;
            Depth = depth;
        }

        public ContentLayer Parent { get; }

        public LayerNode OldestChild { get; }

        public int Age { get; }

        public int Depth { get; }
    }
}

/// <summary>访问一棵已构建层树后形成的不可变 diff。</summary>
public sealed class SceneDiffResult
{
    private readonly LayerId[] _added;
    private readonly LayerId[] _removed;
    private readonly LayerId[] _propertyChanged;
    private readonly LayerId[] _contentChanged;

    /// <summary>保存一棵树经过 Id 匹配后的声明式 diff。</summary>
    public SceneDiffResult(IReadOnlyList<LayerId> added, IReadOnlyList<LayerId> removed,
        IReadOnlyList<LayerId> propertyChanged, IReadOnlyList<LayerId> contentChanged, DamageRegion damage)
    {
        // Copies into private arrays so later edits to the caller's lists do not show through;
        // null or empty input becomes the shared empty array.
        _added = Copy(added);
        _removed = Copy(removed);
        _propertyChanged = Copy(propertyChanged);
        _contentChanged = Copy(contentChanged);
        // A null damage argument is replaced with a newly constructed DamageRegion, so Damage is
        // never null.
        Damage = damage ?? new DamageRegion();
    }

    /// <summary>本帧新增的层。</summary>
    public IReadOnlyList<LayerId> Added => _added;

    /// <summary>上一帧存在但本帧没有的层。</summary>
    public IReadOnlyList<LayerId> Removed => _removed;

    /// <summary>匹配 Id 的属性、内容或剪裁变化。</summary>
    public IReadOnlyList<LayerId> PropertyChanged => _propertyChanged;

    /// <summary>属性级差异无法证明显示列表引用不变的内容。</summary>
    public IReadOnlyList<LayerId> ContentChanged => _contentChanged;

    /// <summary>旧/新树损伤的并集结果。</summary>
    public DamageRegion Damage { get; }

    /// <summary>本次 diff 是否没有任何变更。</summary>
    public bool IsEmpty => _added.Length == 0 && _removed.Length == 0 && _propertyChanged.Length == 0
        && _contentChanged.Length == 0 && Damage.IsEmpty;

    private static LayerId[] Copy(IReadOnlyList<LayerId>? items)
    {
        if (items == null || items.Count == 0) return Array.Empty<LayerId>();
        var result = new LayerId[items.Count];
        for (int i = 0; i < result.Length; i++) result[i] = items[i];
        return result;
    }
}
