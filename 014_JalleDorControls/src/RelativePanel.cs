/*
 * Lays out child nodes by their relations to the panel's edges and to each other, placing each
 * child in an absolutely positioned wrapper inside a relatively positioned container. Relations
 * come from data-relative-* attributes on a child or from the static Set* helpers, and both are
 * kept in one weak per-node table. Build turns these relations into links between Item records by
 * matching node references or ids. After every layout pass of the root, Arrange measures each
 * wrapper, solves each item's x and y recursively, and writes left/top only where something moved
 * or resized. It then sets min-width/min-height from the furthest edges, so Build must fill _items
 * before Arrange can place anything.
 */
using System.Collections.Generic;
using System;

using JalleDor.Layout;

using JalleDor.UI;


using System.Globalization;
using System.Runtime.CompilerServices;
using System.Linq;

namespace JalleDor.Controls;

public sealed class RelativePanel : Control
{
    /// <summary>
    /// Holds the container element when the caller supplies no Ref of its own; every lookup uses
    /// Ref ?? _panel.
    /// </summary>
    readonly Ref<Element> _panel = new();
    /// <summary>
    /// One Item per child, in Children order; Build refills it, and Arrange, Extent and
    /// UpdateDesiredSize read it.
    /// </summary>
    readonly List<Item> _items = [];
    /// <summary>
    /// Whether this panel wrote the min-width or min-height override, so a zero extent clears only
    /// an override the panel set itself.
    /// </summary>
    bool _widthOwned;
    bool _heightOwned;

    public NodeList Children { get; set; }

    /// <summary>
    /// Runs again on each rebuild, so _items is cleared and every relation link is resolved anew
    /// against the current children.
    /// </summary>
    protected override Node Build()
    {
        var panel = new Div { Ref = _panel, Style = "position:relative;min-width:0;min-height:0;" };
        panel.Attributes["part"] = "panel";
        _items.Clear();
        if (Children is { Count: > 0 } children)
        {
            // Ids use ordinal comparison; if two children share an id, the later one wins, because
            // the dictionary entry is overwritten.
            var byId = new Dictionary<string, Item>(StringComparer.Ordinal);
            var byNode = new Dictionary<Node, Item>();
            // Every wrapper and Item must exist before any relation is resolved, because a child
            // may refer to a sibling that comes later in the list.
            for (int i = 0; i < children.Count; i++)
            {
                var child = children[i];
                var item = new Item();
                _items.Add(item);
                // Each wrapper starts at 0,0 and sizes to its content, so its measured rectangle
                // gives the item's width and height.
                var wrapper = new Div
                {
                    Ref = item.Ref,
                    Style = "position:absolute;left:0;top:0;width:max-content;height:auto;",
                    Children = [child],
                };
                wrapper.Attributes["part"] = "item";
                panel.Children.Add(wrapper);
                byNode[child] = item;
                string id = NodeId(child); if (!string.IsNullOrEmpty(id)) byId[id] = item;
            }
            // _items[i] matches children[i] because both lists are filled in the same order by the
            // loop above.
            for (int i = 0; i < children.Count; i++) Resolve(_items[i], ReadRelations(children[i]), byId, byNode);
        }
        Apply(panel, "aw-relative-panel");
        // A Ref supplied by the caller takes the place of _panel, and Arrange reads whichever one
        // is set here.
        panel.Ref = Ref ?? _panel;
        return panel;
    }

    /// <summary>
    /// Arrange needs measured sizes, so it is tied to the root's LayoutCompleted event and not run
    /// during Build.
    /// </summary>
    protected override void OnMount() { if (Root is { } root) root.LayoutCompleted += Arrange; }

    protected override void OnUnmount()
    {
        if (Root is { } root) root.LayoutCompleted -= Arrange;
        // After an unmount, an override written earlier is no longer treated as owned, so a zero
        // extent after remounting leaves it in place.
        _widthOwned = _heightOwned = false;
    }

    void Arrange(UIRoot _)
    {
        // Nothing is placed until the container is rendered with finite bounds and has at least
        // one item.
        var panel = (Ref ?? _panel).Current;
        if (panel is null || !panel.IsRendered || _items.Count == 0) return;
        var bounds = panel.BoundingRect; if (!bounds.IsFinite) return;
        bool changed = false;
        foreach (var item in _items)
        {
            // Every item's placed flags are cleared here before the continue below can skip it, so
            // each Solve pass starts fresh for all items.
            item.PlacedX = item.PlacedY = false;
            var element = item.Ref.Current;
            // An item keeps its stored size when its wrapper is missing or unrendered, or when the
            // size has not changed.
            if (element is null || !element.IsRendered || (element.BoundingRect.Width == item.Width && element.BoundingRect.Height == item.Height)) continue;
            // A size change on any item makes every position get written again, since a sibling's
            // width or height feeds into the positions of others.
            item.Width = element.BoundingRect.Width; item.Height = element.BoundingRect.Height; changed = true;
        }
        // X and Y are solved against the real panel size; Solve returns at once for items already
        // placed by recursion through a sibling.
        foreach (var item in _items) { item.X = Solve(item, true, bounds.Width, false); item.Y = Solve(item, false, bounds.Height, false); }
        foreach (var item in _items)
        {
            var element = item.Ref.Current; if (element is null) continue;
            // HasApplied makes the first pass always write; after that, a position is written
            // again only when it or some size changed.
            if (!changed && item.HasApplied && item.AppliedX == item.X && item.AppliedY == item.Y) continue;
            // The "R" format with the invariant culture yields a round-trippable number with a dot
            // decimal, e.g. 12.5 becomes "12.5px".
            element.SetStyleOverride("left", FormattableString.Invariant($"{item.X.ToString("R", CultureInfo.InvariantCulture)}px"));
            element.SetStyleOverride("top", FormattableString.Invariant($"{item.Y.ToString("R", CultureInfo.InvariantCulture)}px"));
            (item.AppliedX, item.AppliedY, item.HasApplied) = (item.X, item.Y, true);
        }
        UpdateDesiredSize(panel);
    }

    void UpdateDesiredSize(Element panel)
    {
        if (_items.Count == 0) return;
        // The virtual pass has its own placed flags, so clearing them here keeps this pass from
        // reusing positions cached by an earlier one.
        foreach (var item in _items) item.VirtualPlacedX = item.VirtualPlacedY = false;
        ApplyMinSize(panel, "min-width", true, Extent(true));
        ApplyMinSize(panel, "min-height", false, Extent(false));
    }

    /// <summary>
    /// Solves positions against a zero-sized virtual panel and returns the largest far edge, which
    /// is the size the content needs on that axis.
    /// </summary>
    float Extent(bool horizontal)
    {
        float extent = 0;
        foreach (var item in _items)
        {
            var element = item.Ref.Current; if (element is null || !element.IsRendered) continue;
            // With size 0, a panel-right item gets -w and its edge lands at 0, and a centred item
            // of width 80 gets -40, giving an edge of 40. Items placed after a sibling extend the
            // edge beyond that, e.g. a 50-wide item right of a 100-wide one ends at 150.
            extent = Math.Max(extent, Solve(item, horizontal, 0, true) + (horizontal ? item.Width : item.Height));
        }
        return Math.Max(0, extent);
    }

    /// <summary>
    /// Writes the panel's minimum size on one axis. A zero extent removes an override this panel
    /// wrote before and leaves any other alone.
    /// </summary>
    void ApplyMinSize(Element panel, string property, bool horizontal, float extent)
    {
        // The ref local picks the width or height flag, so the branches below update the right
        // field for either axis.
        ref bool owned = ref horizontal ? ref _widthOwned : ref _heightOwned;
        if (extent > 0)
        {
            // For example, an extent of 150 writes "150px" and marks the override as owned.
            panel.SetStyleOverride(property, extent.ToString("R", CultureInfo.InvariantCulture) + "px");
            owned = true;
        }
        else if (owned)
        {
            panel.SetStyleOverride(property, null);
            owned = false;
        }
    }

    /// <summary>
    /// Solves one axis of an item's position against a panel of the given size and stores it (in
    /// X/Y, or the virtual pair). Panel alignments win over sibling alignments, which win over the
    /// sibling positions (RightOf/LeftOf, Below/Above); an item with no relation sits at 0. Each
    /// item is solved once per pass; a cycle of relations reads the 0 stored before recursing.
    /// </summary>
    static float Solve(Item item, bool horizontal, float size, bool virtualPanel)
    {
        // A position already placed in this pass is returned as stored, so each item is solved
        // only once per pass even when several siblings refer to it.
        if (horizontal ? (virtualPanel ? item.VirtualPlacedX : item.PlacedX) : (virtualPanel ? item.VirtualPlacedY : item.PlacedY))
            return Pos(item, horizontal, virtualPanel);
        // Marks the item as placed at 0 before recursing, so a relation that loops back to this
        // item reads 0 and the recursion stops.
        Store(item, horizontal, virtualPanel, 0);
        float Extent(Item i) => horizontal ? i.Width : i.Height;
        float Start(Item i) => Solve(i, horizontal, size, virtualPanel);
        float extent = Extent(item);
        // For example, with size 300 and width 100, AlignRightWithPanel gives 200 and the
        // panel-centre flag gives 100. RightOf a sibling at 40 with width 60 gives 100.
        float position = horizontal
            ? item.AlignLeftWithPanel ? 0
            : item.AlignRightWithPanel ? size - extent
            : item.AlignHorizontalCenterWithPanel ? (size - extent) / 2
            : item.AlignLeftWith is { } left ? Start(left)
            : item.AlignRightWith is { } right ? Start(right) + Extent(right) - extent
            : item.AlignHorizontalCenterWith is { } center ? Start(center) + (Extent(center) - extent) / 2
            : item.RightOf is { } before ? Start(before) + Extent(before)
            : item.LeftOf is { } after ? Start(after) - extent
            : 0
            : item.AlignTopWithPanel ? 0
            : item.AlignBottomWithPanel ? size - extent
            : item.AlignVerticalCenterWithPanel ? (size - extent) / 2
            : item.AlignTopWith is { } top ? Start(top)
            : item.AlignBottomWith is { } bottom ? Start(bottom) + Extent(bottom) - extent
            : item.AlignVerticalCenterWith is { } middle ? Start(middle) + (Extent(middle) - extent) / 2
            : item.Below is { } above ? Start(above) + Extent(above)
            : item.Above is { } below ? Start(below) - extent
            : 0;
        // Overwrites the 0 stored before recursion; a sibling that read 0 through a cycle keeps
        // its value until the next pass.
        Store(item, horizontal, virtualPanel, position);
        return position;
    }

    /// <summary>
    /// Writes the value together with its placed flag, keeping the real and virtual passes apart.
    /// </summary>
    static void Store(Item item, bool horizontal, bool virtualPanel, float value)
    {
        if (virtualPanel)
        {
            if (horizontal) (item.VirtualX, item.VirtualPlacedX) = (value, true);
            else (item.VirtualY, item.VirtualPlacedY) = (value, true);
        }
        else if (horizontal) (item.X, item.PlacedX) = (value, true);
        else (item.Y, item.PlacedY) = (value, true);
    }

    static float Pos(Item item, bool horizontal, bool virtualPanel) => virtualPanel ? (horizontal ? item.VirtualX : item.VirtualY) : (horizontal ? item.X : item.Y);

    /// <summary>
    /// Turns the node- or id-based relations into direct Item links; a target not found among this
    /// panel's children becomes null and counts as no relation.
    /// </summary>
    static void Resolve(Item item, Relations relations, Dictionary<string, Item> byId, Dictionary<Node, Item> byNode)
    {
        // A relation holding a Node is looked up only by that node, and one holding only an Id is
        // looked up only by id.
        Item? Find(Relation? relation) => relation is null ? null : relation.Node is { } node ? byNode.TryGetValue(node, out var target) ? target : null : relation.Id is { } id && byId.TryGetValue(id, out var idTarget) ? idTarget : null;
        item.LeftOf = Find(relations.LeftOf); item.RightOf = Find(relations.RightOf);
        item.AlignLeftWith = Find(relations.AlignLeftWith); item.AlignRightWith = Find(relations.AlignRightWith); item.AlignHorizontalCenterWith = Find(relations.AlignHorizontalCenterWith);
        item.Above = Find(relations.Above); item.Below = Find(relations.Below);
        item.AlignTopWith = Find(relations.AlignTopWith); item.AlignBottomWith = Find(relations.AlignBottomWith); item.AlignVerticalCenterWith = Find(relations.AlignVerticalCenterWith);
        // A panel flag counts only when its relation exists and has Panel set, so a missing or
        // null entry means false.
        item.AlignLeftWithPanel = relations.AlignLeftWithPanel?.Panel == true;
        item.AlignRightWithPanel = relations.AlignRightWithPanel?.Panel == true;
        item.AlignHorizontalCenterWithPanel = relations.AlignHorizontalCenterWithPanel?.Panel == true;
        item.AlignTopWithPanel = relations.AlignTopWithPanel?.Panel == true;
        item.AlignBottomWithPanel = relations.AlignBottomWithPanel?.Panel == true;
        item.AlignVerticalCenterWithPanel = relations.AlignVerticalCenterWithPanel?.Panel == true;
    }

    static string? NodeId(Node node) => node is ElementNode element ? element.Id : (node as Control)?.Id;

    static readonly ConditionalWeakTable<Node, Relations> s_relations = new();
    /// <summary>
    /// Relations are cached per node, so a node's attributes are read only on the first call. A
    /// node already touched by a Set* helper keeps those relations, and its attributes are never
    /// read.
    /// </summary>
    static Relations ReadRelations(Node child)
    {
        if (s_relations.TryGetValue(child, out var cached)) return cached;
        var relations = new Relations
        {
            LeftOf = AttributeRelation(child, "data-relative-left-of"), RightOf = AttributeRelation(child, "data-relative-right-of"),
            Above = AttributeRelation(child, "data-relative-above"), Below = AttributeRelation(child, "data-relative-below"),
            AlignLeftWith = AttributeRelation(child, "data-relative-align-left-with"), AlignRightWith = AttributeRelation(child, "data-relative-align-right-with"),
            AlignTopWith = AttributeRelation(child, "data-relative-align-top-with"), AlignBottomWith = AttributeRelation(child, "data-relative-align-bottom-with"),
            AlignHorizontalCenterWith = AttributeRelation(child, "data-relative-align-horizontal-center-with"), AlignVerticalCenterWith = AttributeRelation(child, "data-relative-align-vertical-center-with"),
            AlignLeftWithPanel = PanelFlag(child, "data-relative-align-left-with-panel"), AlignRightWithPanel = PanelFlag(child, "data-relative-align-right-with-panel"),
            AlignHorizontalCenterWithPanel = PanelFlag(child, "data-relative-align-horizontal-center"),
            AlignTopWithPanel = PanelFlag(child, "data-relative-align-top-with-panel"), AlignBottomWithPanel = PanelFlag(child, "data-relative-align-bottom-with-panel"),
            AlignVerticalCenterWithPanel = PanelFlag(child, "data-relative-align-vertical-center"),
        };
        // Add is safe here because TryGetValue above found no entry for this node.
        s_relations.Add(child, relations);
        return relations;
    }
    /// <summary>
    /// Any attribute value that converts to a non-empty string becomes an id relation; an empty
    /// value means no relation.
    /// </summary>
    static Relation? AttributeRelation(Node child, string name) => Convert.ToString(PanelChild.Attribute(child, name), CultureInfo.InvariantCulture) is { Length: > 0 } id ? new Relation(id) : null;
    /// <summary>
    /// Only the text "true", in any letter case, turns a panel flag on; any other value leaves it
    /// off.
    /// </summary>
    static Relation? PanelFlag(Node child, string name) => string.Equals(Convert.ToString(PanelChild.Attribute(child, name), CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase) ? Relation.ToPanel() : null;

    public static T SetLeftOf<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.LeftOf = v);
    public static T SetRightOf<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.RightOf = v);
    public static T SetAbove<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.Above = v);
    public static T SetBelow<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.Below = v);
    public static T SetAlignLeftWith<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.AlignLeftWith = v);
    public static T SetAlignRightWith<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.AlignRightWith = v);
    public static T SetAlignTopWith<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.AlignTopWith = v);
    public static T SetAlignBottomWith<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.AlignBottomWith = v);
    public static T SetAlignHorizontalCenterWith<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.AlignHorizontalCenterWith = v);
    public static T SetAlignVerticalCenterWith<T>(T child, Node reference) where T : Node => Set(child, reference, (r, v) => r.AlignVerticalCenterWith = v);
    public static T SetAlignLeftWithPanel<T>(T child, bool value = true) where T : Node => SetPanel(child, value, (r, v) => r.AlignLeftWithPanel = v);
    public static T SetAlignRightWithPanel<T>(T child, bool value = true) where T : Node => SetPanel(child, value, (r, v) => r.AlignRightWithPanel = v);
    public static T SetAlignHorizontalCenterWithPanel<T>(T child, bool value = true) where T : Node => SetPanel(child, value, (r, v) => r.AlignHorizontalCenterWithPanel = v);
    public static T SetAlignTopWithPanel<T>(T child, bool value = true) where T : Node => SetPanel(child, value, (r, v) => r.AlignTopWithPanel = v);
    public static T SetAlignBottomWithPanel<T>(T child, bool value = true) where T : Node => SetPanel(child, value, (r, v) => r.AlignBottomWithPanel = v);
    public static T SetAlignVerticalCenterWithPanel<T>(T child, bool value = true) where T : Node => SetPanel(child, value, (r, v) => r.AlignVerticalCenterWithPanel = v);
    /// <summary>
    /// Fills in a sibling relation in the node's relations table and returns the child, so calls
    /// can be chained while building a child list.
    /// </summary>
    static T Set<T>(T child, Node reference, Action<Relations, Relation> set) where T : Node
    { if (child is null) throw new ArgumentNullException(nameof(child)); if (reference is null) throw new ArgumentNullException(nameof(reference)); set(RelationsOf(child), new Relation(reference)); return child; }
    /// <summary>
    /// Passing false stores null, which removes the panel relation.
    /// </summary>
    static T SetPanel<T>(T child, bool value, Action<Relations, Relation?> set) where T : Node
    { if (child is null) throw new ArgumentNullException(nameof(child)); set(RelationsOf(child), value ? Relation.ToPanel() : null); return child; }

    /// <summary>
    /// GetValue creates an empty Relations the first time a node is used, so the Set* helpers work
    /// on nodes that have no attributes.
    /// </summary>
    static Relations RelationsOf(Node child) => s_relations.GetValue(child ?? throw new ArgumentNullException(nameof(child)), _ => new Relations());

    /// <summary>
    /// Children are compared with NodeList's default equality comparer, together with the base
    /// props.
    /// </summary>
    protected override bool PropsEqual(Component other) => other is RelativePanel panel && base.PropsEqual(other)
                                                                                      && EqualityComparer<NodeList>.Default.Equals(Children, panel.Children);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var p = (RelativePanel)other;
        Children = p.Children;
    }

    /// <summary>
    /// Points at a sibling node, a sibling id, or the panel itself; each constructor sets exactly
    /// one of these.
    /// </summary>
    sealed class Relation
    {
        public Node? Node; public string? Id; public bool Panel;
        public Relation() { }
        public Relation(string id) => Id = id;
        public Relation(Node node) => Node = node;
        public static Relation ToPanel() => new() { Panel = true };
    }
    sealed class Relations
    {
        public Relation? LeftOf, RightOf, AlignLeftWith, AlignRightWith, AlignHorizontalCenterWith, Above, Below,
            AlignTopWith, AlignBottomWith, AlignVerticalCenterWith, AlignLeftWithPanel, AlignRightWithPanel,
            AlignHorizontalCenterWithPanel, AlignTopWithPanel, AlignBottomWithPanel, AlignVerticalCenterWithPanel;
    }
    /// <summary>
    /// Per-child layout state: resolved sibling links and panel flags from Resolve, the measured
    /// size, the real and virtual positions with their placed flags, and the last applied position.
    /// </summary>
    sealed class Item
    {
        public Relations? Relations; public Item? LeftOf, RightOf, AlignLeftWith, AlignRightWith, AlignHorizontalCenterWith, Above, Below, AlignTopWith, AlignBottomWith, AlignVerticalCenterWith;
        public bool AlignLeftWithPanel, AlignRightWithPanel, AlignHorizontalCenterWithPanel, AlignTopWithPanel, AlignBottomWithPanel, AlignVerticalCenterWithPanel;
        public float Width, Height, X, Y, AppliedX, AppliedY, VirtualX, VirtualY;
        public bool PlacedX, PlacedY, HasApplied, VirtualPlacedX, VirtualPlacedY;
        /// <summary>
        /// Bound to the child's wrapper Div in Build, so Arrange can measure the wrapper and move
        /// it.
        /// </summary>
        public readonly Ref<Element> Ref = new();
    }
}
