/*
 * Exposes a UIRoot's element tree to an inspection protocol as numbered nodes. It answers queries
 * for node descriptions, children, box models, layout details, selector matches and hit tests, and
 * applies edits to ids, classes, attributes and inline style. The constructor indexes the root's
 * subtree by UniqueId and registers an Observer, whose callbacks keep the index in step with
 * insertions, removals and text changes and forward each change through the base class's Notify
 * methods. A TextElement with non-empty Content also gets a synthetic text child whose id is
 * ContentIdBase plus the element's id. Lookups reject elements whose Root is no longer this root,
 * so stale ids resolve to nothing.
 */
using JalleDor.Css;
using JalleDor.Css.Selectors;
using JalleDor.Css.Values;
using JalleDor.Diagnostics;
using JalleDor.Diagnostics.Inspection;
using JalleDor.Layout;

namespace JalleDor.UI;

internal sealed class ElementInspectableTree : InspectableTree
{
    /// <summary>
    /// Names reported as attributes even when not declared: "style" takes the effective inline
    /// style, and the rest are read through GetAttribute. A name already among the declared
    /// attributes is skipped, so it appears once.
    /// </summary>
    private static readonly string[] s_reflected =
    {
        "style", "role", "aria-label", "tabindex", "src", "alt",
        "type", "value", "placeholder", "disabled", "readonly"
    };

    // Synthetic ids for TextElement content nodes. A TextElement is both a node and a one-child generator,
    // so its text needs DOM identity too. Offsetting outside the element id range is a backstop; the
    // authoritative test is _contentNodes, which also excludes orphaned generators.
    internal const long ContentIdBase = 0x0010_0000_0000_0000;

    /// <summary>
    /// Each PseudoStates flag paired with its pseudo-class name. The order here fixes the order
    /// StateNames lists them, and ParseStates reads the same table, so the two round-trip; for
    /// example, Hover|Focus gives ["hover", "focus"] and parses back to Hover|Focus.
    /// </summary>
    private static readonly (PseudoStates State, string Name)[] s_stateNames =
    {
        (PseudoStates.Hover, "hover"), (PseudoStates.Active, "active"),
        (PseudoStates.Focus, "focus"), (PseudoStates.FocusVisible, "focus-visible"),
        (PseudoStates.FocusWithin, "focus-within"), (PseudoStates.Disabled, "disabled"),
        (PseudoStates.Checked, "checked"), (PseudoStates.PlaceholderShown, "placeholder-shown"),
    };

    /// <summary>
    /// Every reflected name except "style", which has its own edit path; SetAttribute refuses
    /// these. The comparer ignores case, so "ROLE" is refused too.
    /// </summary>
    private static readonly HashSet<string> s_readOnlyReflected = new(StringComparer.OrdinalIgnoreCase)
    {
        "role", "aria-label", "tabindex", "src", "alt",
        "type", "value", "placeholder", "disabled", "readonly"
    };

    private readonly UIRoot _root;
    private readonly RenderPipeline _pipeline;
    /// <summary>
    /// UniqueId to element for each element indexed from the root's subtree; Index adds entries and
    /// Unindex removes them.
    /// </summary>
    private readonly Dictionary<long, Element> _nodes = new();
    /// <summary>
    /// Synthetic ids of content text nodes that currently exist.
    /// </summary>
    private readonly HashSet<long> _contentNodes = new();
    /// <summary>
    /// Numeric ids for owning components, allocated on first request.
    /// </summary>
    private readonly ObjectRegistry _components = new();
    /// <summary>
    /// Scratch stack shared by Index and Unindex; each clears it first, so the two must not run
    /// nested.
    /// </summary>
    private readonly Stack<Element> _walk = new();
    private readonly Observer _observer;
    private bool _disposed;

    /// <summary>
    /// Invalidation tracking and used-track recording are switched on first; GetLayoutInfo later
    /// reads them as InvalidatedBy and UsedTracksX/Y. The existing tree is indexed before the
    /// observer is registered, so every later callback updates an index that already holds the
    /// whole tree.
    /// </summary>
    public ElementInspectableTree(UIRoot root, RenderPipeline pipeline)
    {
        _root = root;
        _pipeline = pipeline;
        _root.TrackInvalidation = true;
        _pipeline.EnableUsedTracks(root);
        Index(root.RootElement);
        _observer = new Observer(this);
        root.AddObserver(_observer);
    }

    /// <summary>
    /// A second call returns at once because of _disposed.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _root.RemoveObserver(_observer);
        _nodes.Clear();
        _contentNodes.Clear();
    }

    // The root and its subtree are the whole tree, so any id outside it is stale.
    public Element Find(long id) => _nodes.TryGetValue(id, out var e) && ReferenceEquals(e.Root, _root) ? e : null;

    /// <summary>
    /// For example, an element with UniqueId 42 gets the content id 0x0010_0000_0000_0000 + 42.
    /// </summary>
    private static long ContentId(Element e) => ContentIdBase + e.UniqueId;

    /// <summary>
    /// True only for a TextElement with non-null, non-empty Content; a null Content makes the
    /// lifted comparison false.
    /// </summary>
    private static bool HasContentNode(Element e) => e is TextElement te && te.Content?.Length > 0;

    /// <summary>
    /// Reverses ContentId: the id must lie above the base and be listed in _contentNodes, and the
    /// owner must still be under this root and still have text. For example, base + 42 resolves to
    /// element 42.
    /// </summary>
    private TextElement FindContentOwner(long id)
        => id > ContentIdBase && _contentNodes.Contains(id) && Find(id - ContentIdBase) is TextElement te
            && HasContentNode(te) ? te : null;

    /// <summary>
    /// Children are pushed in order, so each level is visited in reverse, which does not matter for
    /// the dictionary. Existing entries are overwritten, so indexing a subtree twice is harmless.
    /// </summary>
    private void Index(Element top)
    {
        // Iterative so deep trees cannot exhaust the stack.
        var walk = _walk;
        walk.Clear();
        walk.Push(top);
        while (walk.Count > 0)
        {
            var e = walk.Pop();
            _nodes[e.UniqueId] = e;
            if (e is TextElement te && te.Content?.Length > 0) _contentNodes.Add(ContentId(te));
            var children = e.Children;
            for (var i = 0; i < children.Count; i++) walk.Push(children[i]);
        }
    }

    private void Unindex(Element top)
    {
        var walk = _walk;
        walk.Clear();
        walk.Push(top);
        while (walk.Count > 0)
        {
            var e = walk.Pop();
            _nodes.Remove(e.UniqueId);
            // An element enters _contentNodes exactly when it has non-empty text, so removing whichever it
            // matched keeps the two in step; a requirement-gated lookup instead strands the id when the
            // text is cleared first.
            _contentNodes.Remove(ContentId(e));
            var children = e.Children;
            for (var i = 0; i < children.Count; i++) walk.Push(children[i]);
        }
    }

    public override long RootId => _root.RootElement.UniqueId;

    /// <summary>
    /// True for a live element or a live content node.
    /// </summary>
    public override bool ContainsNode(long nodeId) => Find(nodeId) != null || FindContentOwner(nodeId) != null;

    /// <summary>
    /// Element ids are tried first, then content ids; a content node's parent is its owning
    /// TextElement. An unknown or stale id gives null.
    /// </summary>
    public override InspectableNodeInfo DescribeNode(long nodeId)
    {
        if (Find(nodeId) is { } e) return Describe(e);
        if (FindContentOwner(nodeId) is { } te)
            return new InspectableNodeInfo(nodeId, InspectableNodeKind.Text)
            {
                ParentId = te.UniqueId,
                Text = te.Content,
            };
        return null;
    }

    /// <summary>
    /// A TextNodeElement is reported as a Text node carrying its Text. Any other element is an
    /// Element node whose ChildCount includes the synthetic content child. The root reports
    /// ParentId 0.
    /// </summary>
    private InspectableNodeInfo Describe(Element e)
    {
        if (e is TextNodeElement t)
            return new InspectableNodeInfo(e.UniqueId, InspectableNodeKind.Text)
            {
                ParentId = e.Parent?.UniqueId ?? 0, Text = t.Text,
                ComponentId = ComponentId(e.Owner), ComponentName = e.Owner?.GetType().Name,
                Source = SourceOf(e)
            };
        return new InspectableNodeInfo(e.UniqueId, InspectableNodeKind.Element)
        {
            ParentId = e.Parent?.UniqueId ?? 0, Tag = e.Tag, ElementId = e.Id, Classes = e.Classes,
            Attributes = AttributesOf(e),
            ComponentId = ComponentId(e.Owner), ComponentName = e.Owner?.GetType().Name,
            PseudoStates = StateNames(e.States),
            ChildCount = e.ChildCount + (HasContentNode(e) ? 1 : 0),
            Source = SourceOf(e)
        };
    }

    /// <summary>
    /// 0 stands for "no owning component".
    /// </summary>
    private long ComponentId(Component c)
        => c == null ? 0 : _components.GetOrAddId(c);

    /// <summary>
    /// These share the registry used in descriptions, so a ComponentId received from the inspector
    /// resolves back to the same component.
    /// </summary>
    internal long GetOrAddComponentId(Component component) => _components.GetOrAddId(component);
    internal Component FindComponent(long componentId) => _components.TryGetObject(componentId, out Component c) ? c : null;

    private static SourceLocation? SourceOf(Element e)
        => ComponentSourceMap.TryGetSourceLocation(e, out var loc) ? loc.ToSourceLocation() : (SourceLocation?)null;

    /// <summary>
    /// Output order: declared attributes other than id and class, then reflected values that are
    /// not declared and not null, then the scope name as an empty-valued attribute. For example,
    /// declared {id=a, title=x} with a role of "button" gives title=x, role=button.
    /// </summary>
    private List<KeyValuePair<string, string>> AttributesOf(Element e)
    {
        var attrs = new List<KeyValuePair<string, string>>();
        var declared = e.Attributes;
        foreach (var kv in declared)
        {
            // id and class are exposed as ElementId/Classes; everything else presents like a DOM attribute.
            if (string.Equals(kv.Key, "id", StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(kv.Key, "class", StringComparison.OrdinalIgnoreCase)) continue;
            attrs.Add(kv);
        }
        foreach (var name in s_reflected)
        {
            if (Contains(declared, name)) continue;
            // The style value goes through EffectiveInlineStyle, so an inspector override shows up
            // as the element's style.
            var v = name == "style" ? EffectiveInlineStyle(e) : (string)e.GetAttribute(name);
            if (v != null) attrs.Add(new KeyValuePair<string, string>(name, v));
        }
        var scope = e.Scope;
        if (!string.IsNullOrEmpty(scope) && !Contains(declared, scope))
            attrs.Add(new KeyValuePair<string, string>(scope, ""));
        return attrs;
    }

    /// <summary>
    /// Linear search with a case-insensitive key comparison.
    /// </summary>
    private static bool Contains(IReadOnlyList<KeyValuePair<string, string>> list, string name)
    {
        for (var i = 0; i < list.Count; i++)
            if (string.Equals(list[i].Key, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // An inline override set from the inspector takes precedence over the element's own inline style.
    internal static string EffectiveInlineStyle(Element e)
        => e.Render?.InlineOverride ?? e.InlineStyle;

    internal static IReadOnlyList<string> StateNames(PseudoStates states)
    {
        // No states returns an empty array without allocating a list.
        if (states == PseudoStates.None) return Array.Empty<string>();
        var list = new List<string>();
        foreach (var (bit, name) in s_stateNames)
            if ((states & bit) != 0) list.Add(name);
        return list;
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Unknown names are ignored and duplicates do nothing
    /// extra, so ["focus", "bogus", "focus"] gives Focus.
    /// </summary>
    internal static PseudoStates ParseStates(IReadOnlyList<string> names)
    {
        var result = PseudoStates.None;
        foreach (var name in names)
            foreach (var (bit, canonical) in s_stateNames)
                if (string.Equals(name, canonical, StringComparison.Ordinal)) result |= bit;
        return result;
    }

    /// <summary>
    /// Ids are appended to the caller's list, which is not cleared. The result is true for an
    /// element or a content node and false for an unknown id.
    /// </summary>
    public override bool GetChildren(long nodeId, List<long> children)
    {
        var e = Find(nodeId);
        if (e != null)
        {
            if (HasContentNode(e)) children.Add(ContentId(e)); // the text node always comes first
            var nodeChildren = e.Children;
            for (var i = 0; i < nodeChildren.Count; i++) children.Add(nodeChildren[i].UniqueId);
            return true;
        }
        // A text node holds no children; a vanished node exists no longer at all.
        return FindContentOwner(nodeId) != null;
    }

    public override BoxModelInfo GetBoxModel(long nodeId)
    {
        var e = Find(nodeId);
        // Text nodes have no box model.
        if (e == null || e.IsTextNode) return null;
        // Falls back to committed inline-layout geometry when the node has no box of its own.
        return BoxModelOf(e) ?? _pipeline.GetInlineBoxModel(e);
    }

    /// <summary>
    /// rb.Border is the outer rectangle the others are built from. The margin rect grows it by the
    /// margins, and each Deflate shrinks it inward. For example, (0,0,100,50) with margin 10,
    /// border 2 and padding 5 gives margins (-10,-10,120,70), borders (2,2,96,46) and padding
    /// (7,7,86,36). The result is null without a box or layout node, and for inline boxes.
    /// </summary>
    internal static BoxModelInfo BoxModelOf(Element e)
    {
        var rb = e.Render;
        if (rb == null || !rb.HasBox || rb.Layout is not { } l || rb.Kind == BoxKind.Inline) return null;
        var content = rb.Border;
        var margin = l.Margin;
        var b = l.Border;
        var p = l.Padding;
        var margins = new Rect(content.X - margin.Left, content.Y - margin.Top,
            content.Width + margin.Left + margin.Right, content.Height + margin.Top + margin.Bottom);
        var borders = Deflate(content, b.Left, b.Top, b.Right, b.Bottom);
        var padding = Deflate(borders, p.Left, p.Top, p.Right, p.Bottom);
        return new BoxModelInfo(margins, content, borders, padding);
    }

    /// <summary>
    /// Width and height are clamped at zero, so borders wider than the rect give an empty rect, not
    /// a negative one.
    /// </summary>
    private static Rect Deflate(Rect r, float l, float t, float right, float bottom)
        => new(r.X + l, r.Y + t, Math.Max(0, r.Width - l - right), Math.Max(0, r.Height - t - bottom));

    public override void QuerySelectorAll(long scopeNodeId, string selector, List<long> results)
    {
        // Parsing comes before the scope lookup, so a bad selector throws FormatException even
        // when the scope id is stale.
        var list = ParseSelector(selector);
        var scope = Find(scopeNodeId);
        if (scope == null) return;
        // Descendants only - never the scope node itself, matching querySelectorAll.
        var walk = new Stack<Element>();
        var children = scope.Children;
        // Children are pushed last-first so they pop first-first, which walks the subtree in
        // document pre-order and appends matches in that order.
        for (var i = children.Count - 1; i >= 0; i--) walk.Push(children[i]);
        while (walk.Count > 0)
        {
            var e = walk.Pop();
            if (e.IsTextNode) continue; // text nodes are not matchable elements
            bool match;
            try
            {
                match = SelectorMatcher.Matches(list, RenderBox.Get(e).GetView(_pipeline),
                    PseudoElementKind.None);
            }
            catch (InsufficientExecutionStackException)
            {
                // A very deep ancestor chain can exhaust the stack during matching; treat it as no match.
                match = false;
            }
            if (match) results.Add(e.UniqueId);
            var c = e.Children;
            for (var i = c.Count - 1; i >= 0; i--) walk.Push(c[i]);
        }
    }

    /// <summary>
    /// The parse fails when there is no selector or any Error diagnostic is reported; the first
    /// diagnostic's message is used when one exists. Warnings are tolerated.
    /// </summary>
    internal static SelectorList ParseSelector(string selector)
    {
        var diags = new List<CssDiagnostic>();
        var list = SelectorParser.Parse(selector, diags);
        if (list == null || list.Selectors.Count == 0)
            throw new FormatException(diags.Count > 0 ? diags[0].Message : "Invalid selector: " + selector);
        foreach (var d in diags)
            if (d.Severity == CssDiagnosticSeverity.Error)
                throw new FormatException(d.Message);
        return list;
    }

    public override long GetNodeAt(Point point, bool ignorePointerEvents)
    {
        var e = _pipeline.HitTest(point, ignorePointerEvents);
        // 0 means no hit, or a hit in another root. A hit always reports the element id, never a
        // content id.
        return e != null && ReferenceEquals(e.Root, _root) ? e.UniqueId : 0;
    }

    public override bool ScrollIntoView(long nodeId)
    {
        // A content id maps to its owning element. With no scroll container nothing scrolls, yet
        // the call still reports success.
        var e = Find(nodeId) ?? FindContentOwner(nodeId);
        if (e == null) return false;
        e.GetScrollContainer()?.ScrollIntoView(e, ScrollAlignment.Nearest);
        return true;
    }

    public override bool Focus(long nodeId)
    {
        var e = Find(nodeId) ?? FindContentOwner(nodeId);
        if (e == null) return false;
        // Focusing this way must not scroll the page under the inspector.
        e.Focus(new FocusOptions { Origin = FocusOrigin.Programmatic, PreventScroll = true });
        return true;
    }

    public override LayoutInfo GetLayoutInfo(long nodeId)
    {
        var e = Find(nodeId);
        if (e == null || e.IsTextNode) return null;
        var rb = e.Render;
        // The display text is read from the computed style.
        if (rb == null || !rb.HasBox || rb.Style is not { } style
            || rb.Layout is not { } node || rb.Kind == BoxKind.Inline) return null;
        // Falls back to "block" when the computed style gives no display text.
        var display = style.GetPropertyValueText(CssPropertyId.Display) ?? "block";
        // Grid or flex is decided from the layout node's style. Track arrays are empty when none
        // were recorded and null when the node is not of that kind.
        var grid = node.Style.Display is Display.Grid or Display.InlineGrid;
        var flex = node.Style.Display is Display.Flex or Display.InlineFlex;
        return new LayoutInfo
        {
            Display = display,
            MinWidth = FixedPixels(style.MinWidth), MaxWidth = FixedPixels(style.MaxWidth),
            MinHeight = FixedPixels(style.MinHeight), MaxHeight = FixedPixels(style.MaxHeight),
            IsLayoutBoundary = IsLayoutBoundary(node),
            LastLayoutFrame = _pipeline.FrameVersion,
            InvalidatedByNodeId = e.InvalidatedBy?.UniqueId ?? 0,
            InvalidatedByProperty = e.InvalidatedByProperty,
            GridColumns = grid ? node.UsedTracksX ?? Array.Empty<float>() : null,
            GridRows = grid ? node.UsedTracksY ?? Array.Empty<float>() : null,
            FlexTracksX = flex ? node.UsedTracksX ?? Array.Empty<float>() : null,
            FlexTracksY = flex ? node.UsedTracksY ?? Array.Empty<float>() : null,
        };
    }

    /// <summary>
    /// A node counts as a boundary when it is the root, is positioned absolute or fixed, or clips
    /// on either axis.
    /// </summary>
    private static bool IsLayoutBoundary(LayoutNode node)
    {
        if (node.Parent == null) return true; // the root node
        var ls = node.Style;
        if (ls.Position is Position.Absolute or Position.Fixed) return true;
        if (ls.OverflowX != Overflow.Visible || ls.OverflowY != Overflow.Visible) return true;
        return false;
    }

    // Only fixed lengths are reported; percentage and auto min/max resolve against the containing block.
    private static float? FixedPixels(SizeValue value)
        => value.Kind == SizeKind.LengthPercentage && value.Value.IsFixed ? value.Value.Length : (float?)null;

    /// <summary>
    /// Order of checks: an unknown id returns false; a content or text node throws; the name is
    /// validated; id, class and style are routed to their own setters; reflected names throw; any
    /// other name goes into a copy of the attribute map. An empty or null id value clears the id.
    /// </summary>
    public override bool SetAttribute(long nodeId, string name, string value)
    {
        var e = Find(nodeId);
        if (e == null)
        {
            if (FindContentOwner(nodeId) != null) throw new NotSupportedException("Text nodes have no attributes.");
            return false;
        }
        if (e.IsTextNode) throw new NotSupportedException("Text nodes have no attributes.");
        ValidateAttributeName(name);
        switch (name.ToLowerInvariant())
        {
            case "id": e.SetId(string.IsNullOrEmpty(value) ? null : value); return true;
            case "class": e.SetClasses(new ClassValue(value)); return true;
            case "style": SetInlineOverride(e, value ?? ""); return true;
        }
        // Reflected properties without their own mutation path are read-only for now.
        if (s_readOnlyReflected.Contains(name))
            throw new NotSupportedException("'" + name + "' reflects a built-in element property and cannot be edited from DevTools yet.");
        // The element receives a new map instead of having its current one changed in place.
        var set = new AttributeMap(e.Attributes as AttributeMap);
        set[name] = value;
        e.SetAttributes(set);
        return true;
    }

    // Only a changed value notifies.
    internal void SetInlineOverride(Element e, string text)
    {
        // The override lives on the render box, where EffectiveInlineStyle reads it. The dirty
        // flag makes the style be recomputed with the new text.
        var rb = RenderBox.Get(e);
        if (string.Equals(rb.InlineOverride, text, StringComparison.Ordinal)) return;
        rb.InlineOverride = text;
        e.MarkDirty(ElementDirtyFlags.Style, "style");
        // Reported as a change of the style attribute.
        NotifyAttributeChanged(e.UniqueId, "style");
    }

    /// <summary>
    /// For example, "data-x" passes, while "a b" and "x=y" throw FormatException.
    /// </summary>
    private static void ValidateAttributeName(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new FormatException("Attribute name must not be empty.");
        foreach (var c in name)
            if (char.IsWhiteSpace(c) || char.IsControl(c) || c is '"' or '\'' or '/' or '<' or '=' or '>')
                throw new FormatException("Invalid attribute name: " + name);
    }

    /// <summary>
    /// The five ASCII whitespace characters of HTML.
    /// </summary>
    private static readonly char[] s_whitespace = { ' ', '\t', '\n', '\r', '\f' };

    /// <summary>
    /// Every name is checked before anything is applied, so one bad name leaves the classes
    /// unchanged. An empty list sets an empty class value.
    /// </summary>
    public override bool SetClasses(long nodeId, IReadOnlyList<string> classes)
    {
        var e = Find(nodeId);
        if (e == null || e.IsTextNode) return false;
        foreach (var c in classes)
            if (string.IsNullOrEmpty(c) || c.IndexOfAny(s_whitespace) >= 0)
                throw new FormatException("Invalid class name: '" + c + "'.");
        // Joined with single spaces so ClassValue parses the list the same way as the class attribute.
        e.SetClasses(new ClassValue(string.Join(" ", classes)));
        return true;
    }

    /// <summary>
    /// Turns element tree callbacks into inspector notifications. Being nested, it can reach the
    /// private index and _contentNodes.
    /// </summary>
    private sealed class Observer : ElementTreeObserver
    {
        private readonly ElementInspectableTree _t;
        public Observer(ElementInspectableTree t) { _t = t; }

        public override void OnChildInserted(Element parent, Element child)
        {
            // The subtree is indexed before notifying, so listeners can query the new nodes at
            // once. The next sibling's id, or 0 when the child is last, places it.
            _t.Index(child);
            _t.NotifyChildInserted(parent.UniqueId, child.UniqueId,
                child.NextSibling is { } next ? next.UniqueId : 0);
        }

        public override void OnChildRemoved(Element parent, Element child)
        {
            // Notify before unindexing, while the removed node is still known.
            _t.NotifyChildRemoved(parent.UniqueId, child.UniqueId);
            _t.Unindex(child);
        }

        /// <summary>
        /// A null before becomes 0, meaning the end of the list. The index needs no change, because
        /// the node stays under the same root.
        /// </summary>
        public override void OnChildMoved(Element parent, Element child, Element before)
            => _t.NotifyChildMoved(parent.UniqueId, child.UniqueId, before?.UniqueId ?? 0);

        public override void OnIdChanged(Element element, string oldId) => _t.NotifyAttributeChanged(element.UniqueId, "id");

        public override void OnClassesChanged(Element element) => _t.NotifyAttributeChanged(element.UniqueId, "class");

        public override void OnAttributeChanged(Element element, string name, string oldValue)
            => _t.NotifyAttributeChanged(element.UniqueId, name);

        public override void OnInlineStyleChanged(Element element) => _t.NotifyAttributeChanged(element.UniqueId, "style");

        /// <summary>
        /// Property changes are reported as changes of an attribute with the property's name.
        /// </summary>
        public override void OnPropertyChanged(Element element, string name) => _t.NotifyAttributeChanged(element.UniqueId, name);

        public override void OnPseudoStatesChanged(Element element, PseudoStates oldStates)
            => _t.NotifyPseudoStatesChanged(element.UniqueId);

        /// <summary>
        /// Example: Content going from "" to "Hi" means had is false and has is true, so an
        /// insertion is reported; going from "Hi" to "" reports a removal; "Hi" to "Yo" reports a
        /// text change.
        /// </summary>
        public override void OnTextChanged(Element element)
        {
            if (element.IsTextNode)
            {
                _t.NotifyTextChanged(element.UniqueId);
                return;
            }
            if (element is not TextElement te) return;
            // Reconcile the content node's presence: changing the text is a characterData replacement,
            // adding it is an insertion, and clearing it is a removal. The node gets its own id rather
            // than reusing its owner's.
            var id = ContentId(te);
            var had = _t._contentNodes.Contains(id);
            var has = HasContentNode(te);
            if (had && has)
            {
                _t.NotifyTextChanged(id);
                return;
            }
            if (has)
            {
                _t._contentNodes.Add(id);
                // The content node always comes first, so it is inserted before the current first
                // child, or at the end (0) when there are no children.
                _t.NotifyChildInserted(te.UniqueId, id, te.FirstChild is { } first ? first.UniqueId : 0);
            }
            else if (had)
            {
                _t._contentNodes.Remove(id);
                _t.NotifyChildRemoved(te.UniqueId, id);
            }
        }
    }
}
