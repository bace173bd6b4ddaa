using System;
using System.Collections.Generic;
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// The <c>Components</c> domain: read-only inspection of the live UI
/// tree (<c>Components.getTree</c>, <c>Components.getState</c>, …).
/// </summary>
public sealed class ComponentsDevToolsDomain : DevToolsDomain
{
    internal ComponentsDevToolsDomain()
        : base("Components", new[] { DiagnosticCategory.Components })
    {
    }

    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        InspectionProtocol.Add(methods, "getTree", GetTree, true);
        InspectionProtocol.Add(methods, "getState", GetState, true);
        InspectionProtocol.Add(methods, "getProps", GetProps, true);
        InspectionProtocol.Add(methods, "getSourceLocation", GetSourceLocation, true);
    }

    private static JsonValue GetTree(DevToolsCallContext ctx)
    {
        ComponentInspector inspector = InspectionProtocol.RequireComponents(ctx);
        long? requestedDepth = ctx.GetOptionalInt64("depth");
        int depth;
        if (!requestedDepth.HasValue)
        {
            // An omitted depth means unlimited, which is still capped at MaxTreeDepthPerResponse
            // below.
            depth = -1;
        }
        else if (requestedDepth.Value < -1)
        {
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'depth' must be -1 or a non-negative integer.",
                new JsonObject { ["parameter"] = "depth" });
        }
        else
        {
            // Clamped rather than cast, so 5000000000 becomes int.MaxValue instead of wrapping
            // negative. It is then reduced to the cap.
            depth = requestedDepth.Value > int.MaxValue ? int.MaxValue : (int)requestedDepth.Value;
        }

        // The serialized response is bounded by the agent's per-response
        // depth and node limits.
        int maxFrameDepth = ctx.Agent.Options.MaxTreeDepthPerResponse;
        // With a cap of 10, depth 3 gives 3, while -1 or 50 both give 10.
        int effectiveDepth = depth < 0 ? maxFrameDepth : Math.Min(depth, maxFrameDepth);
        // The budget is passed by ref and shared across all roots, so later roots get only what
        // earlier ones left.
        int budget = ctx.Agent.Options.MaxTreeNodesPerResponse;

        IReadOnlyList<ComponentNodeInfo>? roots = inspector.GetTree(depth);
        var retained = new JsonArray();
        // A null root list or null root entry yields no roots rather than an error.
        if (roots is not null)
        {
            foreach (ComponentNodeInfo root in roots)
            {
                if (root is not null)
                {
                    retained.Add(SerializeComponentTree(root, effectiveDepth, ref budget));
                }
            }
        }
        return new JsonObject { ["roots"] = retained };
    }

    private static JsonValue GetState(DevToolsCallContext ctx)
    {
        ComponentInspector inspector = InspectionProtocol.RequireComponents(ctx);
        long componentId = RequireComponentId(ctx);
        IReadOnlyList<ComponentValueInfo>? state = inspector.GetState(componentId);
        if (state is null)
        {
            // An unknown or disposed component is a stable error, not an
            // empty state: a handle retained past its component's
            // lifetime must not keep resolving to live-looking data.
            throw InspectionProtocol.ComponentNotFound(componentId);
        }
        return new JsonObject { ["state"] = ValuesJson(state) };
    }

    private static JsonValue GetProps(DevToolsCallContext ctx)
    {
        ComponentInspector inspector = InspectionProtocol.RequireComponents(ctx);
        long componentId = RequireComponentId(ctx);
        IReadOnlyList<ComponentValueInfo>? props = inspector.GetProps(componentId);
        if (props is null)
        {
            throw InspectionProtocol.ComponentNotFound(componentId);
        }
        return new JsonObject { ["props"] = ValuesJson(props) };
    }

    private static JsonValue GetSourceLocation(DevToolsCallContext ctx)
    {
        ComponentInspector inspector = InspectionProtocol.RequireComponents(ctx);
        long componentId = RequireComponentId(ctx);
        if (!inspector.ContainsComponent(componentId))
        {
            // The same stable error an unknown component gets from
            // getState and getProps, whether or not it has a source
            // location to report.
            throw InspectionProtocol.ComponentNotFound(componentId);
        }
        // A known component without a source location reports "source": null rather than an error.
        SourceLocation? source = inspector.GetSourceLocation(componentId);
        return new JsonObject
        {
            ["source"] = source.HasValue ? InspectionProtocol.SourceJson(source.Value) : JsonValue.Null,
        };
    }

    private static long RequireComponentId(DevToolsCallContext ctx)
    {
        // 9007199254740991 is 2^53 - 1. Zero and negative ids are rejected along with anything
        // above it.
        long id = ctx.GetInt64("componentId");
        // Ids travel as JSON numbers (IEEE doubles); only values up to
        // the safe-integer bound round-trip exactly.
        if (id <= 0 || id > 9007199254740991L)
        {
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'componentId' must be a positive safe integer.",
                new JsonObject { ["parameter"] = "componentId" });
        }
        return id;
    }

    // Serializes a root and its descendants iteratively, up to maxDepth
    // levels below the root. Each node is serialized once and its
    // children array filled in place. Every serialized node consumes one
    // unit of the budget; only children serialized while budget remains
    // are descended into.
    private static JsonObject SerializeComponentTree(
        ComponentNodeInfo root, int maxDepth, ref int budget)
    {
        JsonObject rootJson = NodeToJson(root);
        // The root always consumes a unit, even when the budget is already zero. Max keeps the
        // budget from going negative.
        budget = Math.Max(0, budget - 1);

        var pending = new Stack<(
            ComponentNodeInfo Node, JsonObject Json, int WalkDepth)>();
        pending.Push((root, rootJson, 0));
        while (pending.Count > 0)
        {
            (ComponentNodeInfo node, JsonObject json, int walkDepth) = pending.Pop();
            // walkDepth counts levels below the root. With maxDepth 0 only the root is emitted,
            // and it gets no "children" key.
            if (walkDepth >= maxDepth || node.Children is null)
            {
                continue;
            }
            var children = new JsonArray();
            var deeper = new List<(ComponentNodeInfo, JsonObject, int)>();
            foreach (ComponentNodeInfo child in node.Children)
            {
                if (child is null)
                {
                    continue;
                }
                JsonObject childJson = NodeToJson(child);
                children.Add(childJson);
                // Every non-null child is listed in its parent's array; the budget limits only
                // which children get expanded. Example: with budget 2 and a root with five
                // children, the root takes one unit and the first child takes the other. Only that
                // child is descended into, and the other four appear with just their childCount.
                if (budget > 0)
                {
                    budget--;
                    deeper.Add((child, childJson, walkDepth + 1));
                }
            }
            json["children"] = children;
            // Reverse push keeps siblings in walk order on the stack.
            for (int i = deeper.Count - 1; i >= 0; i--)
            {
                pending.Push(deeper[i]);
            }
        }
        return rootJson;
    }

    private static JsonObject NodeToJson(ComponentNodeInfo n)
    {
        InspectionProtocol.ValidateId(n.Id);
        // A present Children list wins over ChildCount, so the two never disagree in the output. A
        // negative ChildCount is reported as 0.
        int childCount = n.Children is not null ? n.Children.Count : Math.Max(0, n.ChildCount);
        var node = new JsonObject
        {
            ["id"] = n.Id,
            ["type"] = n.Type,
            ["childCount"] = childCount,
        };
        if (n.Key is not null)
        {
            node["key"] = n.Key;
        }
        // RootNodeId 0 is treated as absent and the key is omitted.
        if (n.RootNodeId != 0)
        {
            node["rootNodeId"] = n.RootNodeId;
        }
        if (n.Source is SourceLocation source)
        {
            node["source"] = InspectionProtocol.SourceJson(source);
        }
        return node;
    }

    private static JsonArray ValuesJson(IReadOnlyList<ComponentValueInfo> values)
    {
        var array = new JsonArray();
        foreach (ComponentValueInfo v in values)
        {
            if (v is null)
            {
                continue;
            }
            var entry = new JsonObject
            {
                ["name"] = v.Name,
                ["type"] = v.Type,
                ["preview"] = v.Preview,
                ["editable"] = v.Editable,
                ["expandable"] = v.Expandable,
            };
            if (v.Handle is not null)
            {
                entry["handle"] = v.Handle;
            }
            array.Add(entry);
        }
        return array;
    }
}
