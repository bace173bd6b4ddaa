/*
 * Answers the Render domain's protocol calls by fetching data from the render inspector and
 * turning it into JSON. Each handler first gets the inspector through
 * InspectionProtocol.RequireRender, then checks its parameters and throws an invalid-params
 * protocol error before asking the inspector for anything. LayerJson and LayersJson convert layer
 * trees recursively, and CommandJson converts display-list commands. Pixel and binary results are
 * attached to the call context as blobs, and the JSON carries only the blob id. Replay and
 * screenshot capture share the Scale check, and the only layer id accepted is "root".
 */
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// DevTools Render domain: the compositor layer tree, the display-list in
/// all three interchange formats (summary, structured commands, binary),
/// pixel replay, full-tree/node screenshots and the HUD toggle.
/// </summary>
public sealed class RenderDevToolsDomain : DevToolsDomain
{
    /// <summary>
    /// Registers the domain as "Render" under the Paint, Compositor and Backend diagnostic
    /// categories.
    /// </summary>
    internal RenderDevToolsDomain()
        : base("Render", DiagnosticCategory.Paint,
            DiagnosticCategory.Compositor, DiagnosticCategory.Backend)
    {
    }

    /// <summary>
    /// Every Render method is registered with hasCost set to true.
    /// </summary>
    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        InspectionProtocol.Add(methods, "getLayerTree", GetLayerTree, hasCost: true);
        InspectionProtocol.Add(methods, "getDisplayList", GetDisplayList, hasCost: true);
        InspectionProtocol.Add(methods, "replay", Replay, hasCost: true);
        InspectionProtocol.Add(methods, "captureScreenshot", CaptureScreenshot, hasCost: true);
        InspectionProtocol.Add(methods, "setDebugOptions", SetDebugOptions, hasCost: true);
        InspectionProtocol.Add(methods, "getStats", GetStats, hasCost: true);
    }

    private static JsonValue GetLayerTree(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireRender(ctx);
        var root = inspector.GetLayerTree();
        // A null tree means nothing has been rendered yet. The placeholder root keeps every key a
        // real layer has, with empty bounds, null memory, repaint frame 0 and no children, and
        // adds a note saying why it is empty.
        if (root == null)
        {
            return new JsonObject
            {
                ["root"] = new JsonObject
                {
                    ["id"] = "root",
                    ["kind"] = "root",
                    ["bounds"] = InspectionProtocol.RectJson(Rect.Empty),
                    ["reasons"] = new JsonArray(),
                    ["memoryBytes"] = JsonValue.Null,
                    ["repaintedFrame"] = 0L,
                    ["children"] = new JsonArray(),
                    ["note"] = "No frame has been rendered yet.",
                },
            };
        }
        return new JsonObject { ["root"] = LayerJson(root) };
    }

    /// <summary>
    /// Converts one layer, and through LayersJson all of its descendants, depth first. The nodeId
    /// key is written only when the id is non-zero and note only when it is set, so a missing key
    /// means no node or no note.
    /// </summary>
    private static JsonObject LayerJson(RenderLayerInfo layer)
    {
        var json = new JsonObject
        {
            ["id"] = layer.Id,
            ["kind"] = layer.Kind,
            ["bounds"] = InspectionProtocol.RectJson(layer.Bounds),
            ["reasons"] = InspectionProtocol.StringArray(layer.Reasons),
            ["memoryBytes"] = InspectionProtocol.NullableLong(layer.MemoryBytes),
            ["repaintedFrame"] = layer.RepaintedFrame,
            ["children"] = LayersJson(layer.Children),
        };
        if (layer.NodeId != 0) json["nodeId"] = layer.NodeId;
        if (layer.Note != null) json["note"] = layer.Note;
        return json;
    }

    /// <summary>
    /// A null child list gives an empty array, so the children key is always present.
    /// </summary>
    private static JsonArray LayersJson(System.Collections.Generic.IReadOnlyList<RenderLayerInfo> layers)
    {
        var array = new JsonArray();
        if (layers != null)
            foreach (var l in layers) array.Add(LayerJson(l));
        return array;
    }

    private static JsonValue GetDisplayList(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireRender(ctx);

        // Matching is exact and case-sensitive, so "Summary" or "json" falls to the error arm.
        DisplayListFormat format = ctx.GetString("format") switch
        {
            "summary" => DisplayListFormat.Summary,
            "commands" => DisplayListFormat.Commands,
            "binary" => DisplayListFormat.Binary,
            _ => throw DevToolsProtocolException.InvalidParams(
                "Parameter 'format' must be \"summary\", \"commands\" or \"binary\".",
                new JsonObject { ["parameter"] = "format" }),
        };

        long? nodeId = ctx.GetOptionalInt64("nodeId");
        // Zero and negative ids are rejected here because 0 is the value passed on below to mean
        // the whole tree when nodeId is omitted.
        if (nodeId != null && nodeId < 1)
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'nodeId' must be a positive node id.", new JsonObject { ["parameter"] = "nodeId" });

        string layerId = ctx.GetOptionalString("layerId");
        // Only the single root layer can be addressed. An omitted layerId stays null and is passed
        // to the inspector as it is.
        if (layerId != null && layerId != "root")
            throw DevToolsProtocolException.InvalidParams(
                "Unknown layer; only \"root\" exists in this pipeline.",
                new JsonObject { ["layerId"] = layerId });

        // The tree existence check runs only after the range check, so an id such as 42 that
        // passes the range but is not in the tree raises node-not-found before the inspector is
        // called.
        if (nodeId != null && !InspectionProtocol.RequireTree(ctx).ContainsNode(nodeId.Value))
            throw InspectionProtocol.NodeNotFound(nodeId.Value);

        var list = inspector.GetDisplayList(nodeId ?? 0, layerId, format);
        // With no display list the reply has only empty bounds and a command count of 0, with no
        // commands or blobId key even when those formats were requested.
        if (list == null)
            return new JsonObject { ["bounds"] = InspectionProtocol.RectJson(Rect.Empty), ["commandCount"] = 0L };

        var json = new JsonObject
        {
            ["bounds"] = InspectionProtocol.RectJson(list.Bounds),
            ["commandCount"] = list.CommandCount,
        };
        // Summary returns only bounds and count. Commands adds an array with one entry per
        // command, and binary adds a blob id instead of inline data.
        if (format == DisplayListFormat.Commands)
        {
            var commands = new JsonArray();
            if (list.Commands != null)
                foreach (var c in list.Commands) commands.Add(CommandJson(c));
            json["commands"] = commands;
        }
        else if (format == DisplayListFormat.Binary)
        {
            // The binary display list is sent out of band. The JSON keeps only the id that
            // AttachBlob returns for the display-list media type.
            json["blobId"] = ctx.AttachBlob(list.Binary, "application/x-jalledor-displaylist");
        }
        return json;
    }

    /// <summary>
    /// Bounds is optional and written only when present, and nodeId is left out when it is zero.
    /// </summary>
    private static JsonObject CommandJson(RenderDisplayListCommand c)
    {
        var json = new JsonObject
        {
            ["index"] = c.Index,
            ["op"] = c.Op,
            ["summary"] = c.Summary,
        };
        if (c.Bounds is { } b) json["bounds"] = InspectionProtocol.RectJson(b);
        if (c.NodeId != 0) json["nodeId"] = c.NodeId;
        return json;
    }

    private static JsonValue Replay(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireRender(ctx);

        string layerId = ctx.GetString("layerId");
        // Unlike getDisplayList, layerId is required here and must equal "root".
        if (layerId != "root")
            throw DevToolsProtocolException.InvalidParams(
                "Unknown layer; only \"root\" exists in this pipeline.",
                new JsonObject { ["layerId"] = layerId });

        long toCommand = ctx.GetInt64("toCommand");
        // The upper bound keeps the later cast to int exact. A value such as 3000000000 is
        // rejected here rather than wrapping to a negative int.
        if (toCommand < 0 || toCommand > int.MaxValue)
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'toCommand' must be a non-negative integer.", new JsonObject { ["parameter"] = "toCommand" });

        float scale = Scale(ctx);
        byte[] png = inspector.Replay(layerId, (int)toCommand, scale);
        // A null image means the root layer has nothing to replay, which is reported as invalid
        // params.
        if (png == null)
            throw DevToolsProtocolException.InvalidParams(
                "Layer 'root' has no display list to replay.",
                new JsonObject { ["layerId"] = layerId });

        return new JsonObject { ["blobId"] = ctx.AttachBlob(png, "image/png") };
    }

    private static JsonValue CaptureScreenshot(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireRender(ctx);

        // Only PNG is accepted, which is why the blob below is always attached as image/png.
        if (ctx.GetString("format") != "png")
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'format' must be \"png\".", new JsonObject { ["parameter"] = "format" });

        long? nodeId = ctx.GetOptionalInt64("nodeId");
        if (nodeId != null && nodeId < 1)
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'nodeId' must be a positive node id.", new JsonObject { ["parameter"] = "nodeId" });
        if (nodeId != null && !InspectionProtocol.RequireTree(ctx).ContainsNode(nodeId.Value))
            throw InspectionProtocol.NodeNotFound(nodeId.Value);

        float scale = Scale(ctx);
        byte[] png = inspector.CaptureScreenshot(nodeId ?? 0, scale);
        // The message depends on whether a node was requested. When the whole frame was captured,
        // the data field carries nodeId 0.
        if (png == null)
            throw DevToolsProtocolException.InvalidParams(
                nodeId != null ? "Node " + nodeId.Value + " has no layout box." : "The frame has no pixels to capture.",
                new JsonObject { ["nodeId"] = nodeId ?? 0 });

        return new JsonObject { ["blobId"] = ctx.AttachBlob(png, "image/png") };
    }

    /// <summary>
    /// An absent or JSON-null scale defaults to 1.0. Otherwise the value must lie in the range (0,
    /// 8], so 0 and 8.5 fail while 0.25 and 8 pass. The negated comparison also rejects NaN,
    /// because every comparison with NaN is false.
    /// </summary>
    private static float Scale(DevToolsCallContext ctx)
    {
        var raw = ctx.Params["scale"];
        double scale = raw is null or JsonNull ? 1.0 : ctx.GetFiniteDouble("scale");
        if (!(scale > 0 && scale <= 8))
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'scale' must be in (0, 8].",
                new JsonObject { ["parameter"] = "scale" });
        return (float)scale;
    }

    private static JsonValue SetDebugOptions(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireRender(ctx);
        // The six known keys are handled in this fixed order. Other keys in the params are
        // ignored, and keys that are absent or null leave their option unchanged.
        foreach (var key in new[]
        {
            "paintFlashing", "layerBorders",
            "tileBorders", "overdraw",
            "batchColors", "forceSoftware",
        })
        {
            var value = ctx.Params[key];
            if (value == null || value.IsNull) continue;
            bool enabled = ctx.GetBoolean(key, false);
            // Options earlier in the list have already been passed to the inspector when a later
            // one throws, so an error reply can follow a partial change.
            if (!inspector.TrySetDebugOption(key, enabled) && enabled)
                // only "turning on" is unsupported; turning an option off is
                // already satisfied when the renderer doesn't support it
                throw new DevToolsProtocolException(
                    -32004,
                    "Debug option '" + key + "' is not supported by the current renderer.",
                    new JsonObject { ["option"] = key });
        }
        return null;
    }

    private static JsonValue GetStats(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireRender(ctx);
        var stats = inspector.GetStats();
        // The optional counters textureBytes, atlasPages and batches go through the nullable
        // helpers, while layers and drawCalls are always written as plain numbers.
        return new JsonObject
        {
            ["layers"] = stats.Layers,
            ["textureBytes"] = InspectionProtocol.NullableLong(stats.TextureBytes),
            ["atlasPages"] = InspectionProtocol.NullableInt(stats.AtlasPages),
            ["drawCalls"] = stats.DrawCalls,
            ["batches"] = InspectionProtocol.NullableInt(stats.Batches),
            ["degradations"] = InspectionProtocol.StringArray(stats.Degradations),
        };
    }
}
