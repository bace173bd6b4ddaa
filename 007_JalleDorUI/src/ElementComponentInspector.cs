using System;
using System.Collections.Generic;
using System.Reflection;
using JalleDor.Diagnostics.Inspection;

namespace JalleDor.UI;

/// <summary>
/// Builds the component tree for inspection from the live element tree: components are
/// recovered from <see cref="Element.Owner"/> marks together with their component ancestors.
/// </summary>
internal sealed class ElementComponentInspector : ComponentInspector
{
    private readonly UIRoot _root;
    private readonly ElementInspectableTree _tree;

    public ElementComponentInspector(UIRoot root, ElementInspectableTree tree)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _tree = tree ?? throw new ArgumentNullException(nameof(tree));
    }

    public override IReadOnlyList<ComponentNodeInfo> GetTree(int depth = -1)
    {
        // Recover the owned components from element Owner marks, plus their component ancestors.
        var order = new List<Component>();
        // Earliest root-adjoining element per mounted component = the component's tree root.
        var rootNodeIds = new Dictionary<Component, long>();

        Collect(order, rootNodeIds);

        if (order.Count == 0)
        {
            return Array.Empty<ComponentNodeInfo>();
        }

        // Discovery positions, used below to order siblings.
        var index = new Dictionary<Component, int>(order.Count);

        for (int i = 0; i < order.Count; i++)
        {
            index[order[i]] = i;
        }

        // Parent by component nesting; components without a collected parent are roots.
        var children = new Dictionary<Component, List<Component>>();
        var roots = new List<Component>();

        foreach (var comp in order)
        {
            var parent = comp.ParentComponent;

            // AddWithAncestors lists every ancestor, so each non-null parent is indexed. Roots are
            // the components with no parent.
            if (parent != null && index.ContainsKey(parent))
            {
                if (!children.TryGetValue(parent, out var list))
                {
                    children[parent] = list = new List<Component>();
                }

                list.Add(comp);
            }
            else
            {
                roots.Add(comp);
            }
        }

        // Restore discovery order per sibling list.
        static void SortByDiscovery(List<Component> list, Dictionary<Component, int> index)
        {
            if (list.Count < 2)
            {
                return;
            }

            list.Sort((a, b) => index[a].CompareTo(index[b]));
        }

        SortByDiscovery(roots, index);
        foreach (var list in children.Values)
        {
            SortByDiscovery(list, index);
        }

        // A negative depth means no limit. A depth of 0 returns the roots with their ChildCount
        // set but no Children.
        int effectiveDepth = depth < 0 ? int.MaxValue : depth;
        var appRoots = new List<ComponentNodeInfo>(roots.Count);

        foreach (var root in roots)
        {
            appRoots.Add(BuildNode(root, 0, effectiveDepth, children, rootNodeIds));
        }

        return appRoots;
    }

    public override System.Collections.Generic.IReadOnlyList<ComponentValueInfo> GetState(long componentId)
    {
        var component = _tree.FindComponent(componentId);
        if (component == null) return null;
        // The State<T> cells the component's own fields hold (those of its bases below Component included).
        var state = new List<ComponentValueInfo>();
        for (var type = component.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(State<>) && field.GetValue(component) is { } cell)
                    state.Add(Value(field.Name, field.FieldType.GetGenericArguments()[0], field.FieldType.GetMethod(nameof(State<int>.Peek))!.Invoke(cell, null)));
        return state;
    }

    public override System.Collections.Generic.IReadOnlyList<ComponentValueInfo> GetProps(long componentId)
    {
        var component = _tree.FindComponent(componentId);
        if (component == null) return null;
        // Public settable properties not declared on Node or Component, as the preview worker lists them.
        var props = new List<ComponentValueInfo>();
        foreach (var prop in component.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!prop.CanRead || !prop.CanWrite || prop.GetIndexParameters().Length > 0
                || prop.DeclaringType == typeof(Node) || prop.DeclaringType == typeof(Component)) continue;
            object? value = null;
            // A getter that throws still lists the property, with a null value.
            try { value = prop.GetValue(component); } catch { }
            props.Add(Value(prop.Name, prop.PropertyType, value));
        }
        return props;
    }

    // A value's short preview: its text, cut at 80 characters.
    private static ComponentValueInfo Value(string name, Type type, object? value)
    {
        var text = value?.ToString() ?? "null";
        return new ComponentValueInfo(name, type.Name, text.Length > 80 ? text[..80] + "…" : text);
    }

    public override SourceLocation? GetSourceLocation(long componentId)
    {
        var component = _tree.FindComponent(componentId);

        // Returns null when the id is unknown or when no source location is mapped.
        return component != null && ComponentSourceMap.TryGetSourceLocation(component, out var location)
            ? location.ToSourceLocation()
            : null;
    }

    /// <summary>
    /// Walks the element tree once, collecting mounted owners in ancestor-first order and the
    /// earliest element carrying each one (rootNodeIds).
    /// </summary>
    private void Collect(List<Component> order, Dictionary<Component, long> rootNodeIds)
    {
        var seen = new HashSet<Component>();
        // Explicit stack (pushed in reverse) preserves left-to-right pre-order.
        var stack = new Stack<Element>();
        // RootElement must be non-null, because each popped element is dereferenced.
        stack.Push(_root.RootElement);

        while (stack.Count > 0)
        {
            var element = stack.Pop();

            if (element.Owner is { } owner)
            {
                AddWithAncestors(owner);

                // A component's root element is the one whose parent doesn't carry the same
                // owner.
                if (!rootNodeIds.ContainsKey(owner)
                    && (element.Parent == null || !ReferenceEquals(element.Parent.Owner, owner)))
                {
                    rootNodeIds[owner] = element.UniqueId;
                }
            }

            var children = element.Children;

            // Children are pushed in reverse, so children[0] is popped and visited first.
            for (int i = children.Count - 1; i >= 0; i--)
            {
                stack.Push(children[i]);
            }
        }

        void AddWithAncestors(Component component)
        {
            if (seen.Add(component))
            {
                order.Add(component);
            }

            // The walk repeats over ancestors that were already seen. The seen set still lists
            // each component once.
            for (var parent = component.ParentComponent; parent != null; parent = parent.ParentComponent)
            {
                if (seen.Add(parent))
                {
                    order.Add(parent); // an app root may have no rendered owner of its own
                }
            }
        }
    }

    private ComponentNodeInfo BuildNode(
        Component component,
        int level,
        int maxLevel,
        Dictionary<Component, List<Component>> children,
        Dictionary<Component, long> rootNodeIds)
    {
        var node = new ComponentNodeInfo(_tree.GetOrAddComponentId(component), component.GetType().Name)
        {
            RootNodeId = rootNodeIds.TryGetValue(component, out var rootElementId) ? rootElementId : 0L,
            Source = ComponentSourceMap.TryGetSourceLocation(component, out var location) ? location.ToSourceLocation() : null,
        };

        if (children.TryGetValue(component, out var childComponents))
        {
            // ChildCount is set even when depth cuts off Children, so the tool can show that more
            // lies below.
            node.ChildCount = childComponents.Count;

            // For example, with maxLevel 1 the roots at level 0 get level-1 children, and those
            // children carry only a ChildCount.
            if (level < maxLevel)
            {
                var nodes = new List<ComponentNodeInfo>(childComponents.Count);

                foreach (var child in childComponents)
                {
                    nodes.Add(BuildNode(child, level + 1, maxLevel, children, rootNodeIds));
                }

                node.Children = nodes;
            }
        }

        return node;
    }
}
