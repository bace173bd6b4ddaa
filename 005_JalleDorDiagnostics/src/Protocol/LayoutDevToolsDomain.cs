/*
 * Turns box-model and layout data from the routed target's inspectable tree into JSON results, and
 * forwards measured layout passes as events. Both handlers are registered through
 * InspectionProtocol.Add, so format errors become -32005 and unsupported operations become -32004.
 * Each handler follows the same path: resolve the tree with RequireTree, read nodeId, check that
 * the node exists (-32001), then ask the tree for data. A null answer from the tree becomes an
 * invalid-params error. Every float coordinate passes through InspectionProtocol.Number, so NaN or
 * infinity is serialized as 0.
 */
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// The <c>Layout</c> protocol domain: box-model and layout diagnostics for one routed target.
/// Nodes are addressed by <c>nodeId</c>. Availability is per-target: the routed target must
/// expose an <see cref="InspectableTree"/> (<c>-32002</c> when no target is routed,
/// <c>-32004</c> otherwise).
/// </summary>
public sealed class LayoutDevToolsDomain : DevToolsDomain
{
    internal LayoutDevToolsDomain() : base("Layout", Array.Empty<DiagnosticCategory>()) { }

    /// <summary>
    /// Forward a measured layout pass as a <c>Layout.layoutPass</c> event for the target.
    /// Ignored when the target's agent is not this domain's agent.
    /// </summary>
    public void NotifyLayoutPass(DevToolsTarget target, long frameId, double durationMs, bool layoutRan, int nodeCount)
    {
        // The check compares object references, so a pass reported for a target owned by any other
        // agent instance is dropped silently.
        if (!ReferenceEquals(target.Agent, Agent)) return;
        Emit("layoutPass", new JsonObject
        {
            ["frameId"] = frameId,
            ["durationMs"] = JsonValue.Create(durationMs),
            ["layoutRan"] = layoutRan,
            ["nodeCount"] = nodeCount
        }, target.Id);
    }

    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        // Both methods keep the default requiresEnable of false.
        InspectionProtocol.Add(methods, "getBoxModel", GetBoxModel);
        InspectionProtocol.Add(methods, "getLayoutInfo", GetLayoutInfo);
    }

    private static JsonValue GetBoxModel(DevToolsCallContext ctx)
    {
        var tree = InspectionProtocol.RequireTree(ctx);
        long nodeId = ctx.GetInt64("nodeId");
        // Existence is checked before asking for the box. An unknown id therefore gets the fixed
        // "Node not found" error that agents treat as "refetch the tree", while a known node
        // without a layout box gets invalid params instead.
        if (!tree.ContainsNode(nodeId)) throw InspectionProtocol.NodeNotFound(nodeId);
        var box = tree.GetBoxModel(nodeId) ?? throw DevToolsProtocolException.InvalidParams(
            "Node " + nodeId + " has no layout box.", new JsonObject { ["nodeId"] = nodeId });

        var json = new JsonObject
        {
            ["content"] = InspectionProtocol.QuadJson(box.Content),
            ["padding"] = InspectionProtocol.QuadJson(box.Padding),
            ["border"] = InspectionProtocol.QuadJson(box.Border),
            ["margin"] = InspectionProtocol.QuadJson(box.Margin),
            ["width"] = InspectionProtocol.Number(box.Width),
            ["height"] = InspectionProtocol.Number(box.Height)
        };
        // The scroll fields are left out entirely, not written as null, when the tree does not
        // report them.
        if (box.ScrollOffset is Point offset)
        {
            json["scrollOffset"] = new JsonObject { ["x"] = InspectionProtocol.Number(offset.X), ["y"] = InspectionProtocol.Number(offset.Y) };
        }
        if (box.ScrollSize is Size scroll)
        {
            json["scrollSize"] = new JsonObject
            {
                ["width"] = InspectionProtocol.Number(scroll.Width),
                ["height"] = InspectionProtocol.Number(scroll.Height)
            };
        }
        // The inline object appears whenever the fragment list is non-null, so an empty list still
        // produces inline with start, end and an empty fragments array.
        if (box.InlineFragments is IReadOnlyList<InlineFragmentInfo> fragments)
        {
            var frags = new JsonArray();
            foreach (var f in fragments)
            {
                // Each fragment border is a Rect; converting it to a Quad gives it the same
                // eight-number array shape as the content, padding, border and margin quads.
                frags.Add(new JsonObject
                {
                    ["border"] = InspectionProtocol.QuadJson(Quad.FromRect(f.Border)),
                    ["isStart"] = f.IsStart,
                    ["isEnd"] = f.IsEnd
                });
            }
            json["inline"] = new JsonObject
            {
                ["start"] = InspectionProtocol.Number(box.InlineStart),
                ["end"] = InspectionProtocol.Number(box.InlineEnd),
                ["fragments"] = frags
            };
        }
        return json;
    }

    private static JsonValue GetLayoutInfo(DevToolsCallContext ctx)
    {
        var tree = InspectionProtocol.RequireTree(ctx);

        long nodeId = ctx.GetInt64("nodeId");
        if (!tree.ContainsNode(nodeId)) throw InspectionProtocol.NodeNotFound(nodeId);
        var info = tree.GetLayoutInfo(nodeId) ?? throw DevToolsProtocolException.InvalidParams(
            "Node " + nodeId + " has no layout box.", new JsonObject { ["nodeId"] = nodeId });

        // When the tree reports no display, the result says "block". The constraints object is
        // always present, and each missing bound is JSON null.
        var json = new JsonObject
        {
            ["display"] = info.Display ?? "block",
            ["constraints"] = new JsonObject
            {
                ["minWidth"] = NullableNumber(info.MinWidth),
                ["maxWidth"] = NullableNumber(info.MaxWidth),
                ["minHeight"] = NullableNumber(info.MinHeight),
                ["maxHeight"] = NullableNumber(info.MaxHeight)
            },
            ["isLayoutBoundary"] = info.IsLayoutBoundary,
            ["lastLayoutFrame"] = info.LastLayoutFrame
        };
        // A zero node id means there is no invalidation source, so the invalidatedBy object is
        // omitted. The property is added only when it is known.
        if (info.InvalidatedByNodeId != 0L)
        {
            var invalidatedBy = new JsonObject { ["nodeId"] = info.InvalidatedByNodeId };
            if (info.InvalidatedByProperty is not null) invalidatedBy["property"] = info.InvalidatedByProperty;
            json["invalidatedBy"] = invalidatedBy;
        }
        // Flex data is emitted if either axis is reported; the missing axis becomes an empty array
        // through NumberArray rather than null. Grid data below follows the same rule.
        if (info.FlexTracksX is not null || info.FlexTracksY is not null)
        {
            json["flex"] = new JsonObject
            {
                ["tracks"] = new JsonObject { ["x"] = NumberArray(info.FlexTracksX), ["y"] = NumberArray(info.FlexTracksY) }
            };
        }
        if (info.GridColumns is not null || info.GridRows is not null)
        {
            json["grid"] = new JsonObject { ["columns"] = NumberArray(info.GridColumns), ["rows"] = NumberArray(info.GridRows) };
        }
        return json;
    }

    /// <summary>
    /// A null list gives an empty array, and each value is sanitized by Number, so [10, NaN]
    /// becomes [10, 0].
    /// </summary>
    private static JsonValue NumberArray(IReadOnlyList<float>? values)
    {
        var result = new JsonArray();
        if (values is not null)
            for (int i = 0; i < values.Count; i++) result.Add(InspectionProtocol.Number(values[i]));
        return result;
    }

    /// <summary>
    /// An absent value maps to JSON null, while a present non-finite value maps to 0. For example,
    /// null gives null, NaN gives 0 and 12.5 gives 12.5.
    /// </summary>
    private static JsonValue NullableNumber(float? value) =>
        value is float x ? InspectionProtocol.Number(x) : JsonValue.Null;
}
