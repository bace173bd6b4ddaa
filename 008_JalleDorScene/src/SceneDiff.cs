/*
 * Compares two scene frames layer by layer and produces lists of added, removed, changed and
 * child-invalidated layer ids, plus device-pixel damage rectangles. Collect walks each frame's
 * tree depth-first. It composes every node's transform with its parent's matrix, which starts as
 * the frame scale, and applies scroll offsets and inherited clips. It stores each id's node
 * reference and rounded-out device bounds in a dictionary. Compare then matches ids across the two
 * dictionaries, checking node identity first, then own content, then properties. Any damage from
 * those checks is appended after the whole-viewport rectangles added when the viewport size or
 * scale changes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace JalleDor.Scene;

/// Проверяет две пространственные копии скомпилированного дерева слоёв и вычисляет
/// ограниченный device-space damage по паре кадров сцены.
public static class SceneDiff
{
    /// Compares the spatial copies of the same compiled tree and reports retained
    /// nodes with an invalidated same-order child sequence.
    public static SceneDiffResult Compare(SceneFrame previous, SceneFrame current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);

        // The previous map starts with room for 16 entries, and the current map is sized from the
        // previous frame's node count; Collect never allocates fewer than 4 slots.
        var previousNodes = Collect(previous.Root, previous.Scale,
            expectedCapacity: 4 * 4);
        var currentNodes = Collect(current.Root, current.Scale,
            expectedCapacity: previousNodes.Count);
        var added = new List<LayerId>();
        var removed = new List<LayerId>();
        var changed = new List<LayerId>();
        var childInvalidated = new List<LayerId>();
        var damage = new List<PixelRect>();

        // A viewport or scale change damages the full old and new viewports, skipping empty sizes.
        // Per-node damage is still collected after this, so the region can contain overlapping
        // rectangles.
        if (previous.ViewportSize != current.ViewportSize
            || previous.Scale != current.Scale)
        {
            if (!current.ViewportSize.IsEmpty)
            {
                damage.Add(new PixelRect(0, 0, current.ViewportSize.Width,
                    current.ViewportSize.Height));
            }

            if (!previous.ViewportSize.IsEmpty)
            {
                damage.Add(new PixelRect(0, 0, previous.ViewportSize.Width,
                    previous.ViewportSize.Height));
            }
        }

        foreach (var currentNode in currentNodes)
        {
            var node = currentNode.Value.Node;
            // An id missing from the previous frame is reported as added, and only its new bounds
            // are damaged.
            if (!previousNodes.TryGetValue(currentNode.Key, out var previousInfo))
            {
                added.Add(currentNode.Key);
                AddDamage(damage, currentNode.Value.DeviceBounds);
                continue;
            }

            var previousNode = previousInfo.Node;
            // The same node instance means nothing of its own changed, but an ancestor's
            // transform, scroll or clip, or the frame scale, can still move it. In that case both
            // the old and new rectangles are damaged.
            if (ReferenceEquals(node, previousNode))
            {
                if (currentNode.Value.DeviceBounds != previousInfo.DeviceBounds)
                {
                    AddDamage(damage, currentNode.Value.DeviceBounds);
                    AddDamage(damage, previousInfo.DeviceBounds);
                }
                continue;
            }

            // Content is checked before properties, so a node whose content and properties both
            // differ is listed only as child-invalidated and never also as changed.
            if (!SameOwnContent(node, previousNode))
            {
                childInvalidated.Add(currentNode.Key);
                AddDamage(damage, currentNode.Value.DeviceBounds);
                AddDamage(damage, previousInfo.DeviceBounds);
            }
            else if (!SameProperties(node, previousNode))
            {
                changed.Add(currentNode.Key);
                AddDamage(damage, currentNode.Value.DeviceBounds);
                AddDamage(damage, previousInfo.DeviceBounds);
            }
            else if (currentNode.Value.DeviceBounds != previousInfo.DeviceBounds)
            {
                AddDamage(damage, currentNode.Value.DeviceBounds);
                AddDamage(damage, previousInfo.DeviceBounds);
            }
        }

        // A second pass is needed because only ids present in the previous frame but absent from
        // the current one count as removed.
        foreach (var previousNode in previousNodes)
        {
            if (!currentNodes.ContainsKey(previousNode.Key))
            {
                removed.Add(previousNode.Key);
                AddDamage(damage, previousNode.Value.DeviceBounds);
            }
        }

        return new SceneDiffResult(added, removed, changed, childInvalidated,
            new DamageRegion(damage));
    }

    private static Dictionary<LayerId, NodeInfo> Collect(
        LayerNode root, double scale, int expectedCapacity)
    {
        var result = new Dictionary<LayerId, NodeInfo>(
            Math.Max(4, expectedCapacity));
        // The root matrix is the frame scale, so every stored bounds value is in device pixels; at
        // scale 2, a node 10 units wide becomes 20 pixels wide.
        var parentMatrix = Matrix3x2.CreateScale((float)scale);
        Collect(root, parentMatrix, parentClip: null, result);

        return result;
    }

    private static void Collect(
        LayerNode node,
        Matrix3x2 parentMatrix,
        Rect? parentClip,
        Dictionary<LayerId, NodeInfo> nodes)
    {
        // With System.Numerics row-vector matrices, this applies the node's own transform first
        // and the parent's matrix second.
        var transform = node.Props.Transform * parentMatrix;
        var scroll = node.Props.ScrollOffset;
        var clip = parentClip;
        // A clip uses the node's transform without its scroll offset, so the clip does not scroll
        // with the content. Only the clip's rectangle is used, not its corner radii. The result is
        // narrowed by the inherited clip and passed on to descendants.
        if (node.Clip is { } roundClip)
        {
            var clipBounds = roundClip.Rect.TransformBounds(ref transform);
            clip = clip is { } parent
                ? parent.Intersect(clipBounds)
                : clipBounds;
        }

        var contentBounds = node.Bounds.Offset(-scroll.X, -scroll.Y);
        var bounds = contentBounds.TransformBounds(ref transform);
        if (clip is { } visibleClip)
        {
            bounds = bounds.Intersect(visibleClip);
        }

        // Indexer assignment means that if two nodes share an id, the one visited later replaces
        // the earlier entry.
        nodes[node.Id] = new NodeInfo(node, PixelRect.RoundOut(bounds));
        // Children see this node's scroll as a translation applied before its transform; with
        // scroll Y of 50, a child at y 100 lands at y 50 before the node's transform.
        var contentMatrix = Matrix3x2.CreateTranslation(-scroll.X, -scroll.Y)
            * transform;
        for (var i = 0; i < node.Children.Count; i++)
        {
            Collect(node.Children[i], contentMatrix, clip, nodes);
        }
    }

    private static void AddDamage(List<PixelRect> damage, PixelRect rect)
    {
        // Empty rectangles, such as nodes clipped away entirely, are never added to the damage
        // list.
        if (!rect.IsEmpty) { damage.Add(rect); }
    }

    /// <summary>
    /// Bounds and the ordered child ids must match first. Then type-specific fields are compared,
    /// with reference equality for content, filters and fallbacks, so an equal but rebuilt display
    /// list counts as different. Differing concrete types, or types not listed, always count as
    /// different.
    /// </summary>
    private static bool SameOwnContent(LayerNode a, LayerNode b)
    {
        if (a.Bounds != b.Bounds || !ChildrenIdsEqual(a, b))
        {
            return false;
        }

        return (a, b) switch
        {
            (ContentLayer ca, ContentLayer cb) =>
                ReferenceEquals(ca.Content, cb.Content),
            (ScrollLayer sa, ScrollLayer sb) =>
                sa.ContentSize == sb.ContentSize &&
                SequenceEqual(sa.SnapPoints, sb.SnapPoints),
            (EffectLayer ea, EffectLayer eb) =>
                ReferenceEquals(ea.Filter, eb.Filter) &&
                ea.BlendMode == eb.BlendMode &&
                NullableRoundRectEquals(ea.Mask, eb.Mask),
            (BackdropLayer ba, BackdropLayer bb) =>
                ba.Shape.Equals(bb.Shape) &&
                ReferenceEquals(ba.Filter, bb.Filter),
            (SurfaceLayer sa, SurfaceLayer sb) =>
                sa.Surface == sb.Surface &&
                ReferenceEquals(sa.Fallback, sb.Fallback),
            _ => false
        };
    }

    /// <summary>
    /// Props and Reasons are compared with their == operators, and a clip on only one side counts
    /// as a difference.
    /// </summary>
    private static bool SameProperties(LayerNode a, LayerNode b)
        => a.Props == b.Props
            && NullableRoundRectEquals(a.Clip, b.Clip)
            && a.Reasons == b.Reasons;

    /// <summary>
    /// Order matters: the same child ids in a different order count as unequal.
    /// </summary>
    private static bool ChildrenIdsEqual(LayerNode a, LayerNode b)
    {
        if (a.Children.Count != b.Children.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Children.Count; i++)
        {
            if (a.Children[i].Id != b.Children[i].Id)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Two nulls are equal, and one null against a value is unequal.
    /// </summary>
    private static bool NullableRoundRectEquals(RoundRect? a, RoundRect? b)
        => a.HasValue && b.HasValue
            ? a.GetValueOrDefault().Equals(b.GetValueOrDefault())
            : a.HasValue == b.HasValue;

    private static bool SequenceEqual(
        IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i]) { return false; }
        }

        return true;
    }

    /// <summary>
    /// Holds the node reference used for identity and content checks, together with its rounded-out
    /// device rectangle.
    /// </summary>
    private readonly struct NodeInfo
    {
        public NodeInfo(LayerNode node, PixelRect deviceBounds)
        {
            Node = node;
            DeviceBounds = deviceBounds;
        }

        public LayerNode Node { get; }
        public PixelRect DeviceBounds { get; }
    }
}
