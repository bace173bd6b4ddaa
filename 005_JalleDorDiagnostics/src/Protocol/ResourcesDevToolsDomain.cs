/*
 * Serves the Resources domain's protocol calls by reading from the resources inspector, obtained
 * through InspectionProtocol.RequireResources, and converting the results to JSON. Image and font
 * listings become arrays of objects, and atlas pages are sent as PNG blobs attached to the call
 * context. Memory totals are copied together with their per-key breakdown. All four methods are
 * registered with hasCost set to true.
 */
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// DevTools Resources domain: decoded images (origin + decoded size +
/// dependent nodes), loaded font files, the glyph/color/mask atlases and
/// memory accounting.
/// </summary>
public sealed class ResourcesDevToolsDomain : DevToolsDomain
{
    internal ResourcesDevToolsDomain()
        : base("Resources", DiagnosticCategory.Resources)
    {
    }

    protected override void RegisterMethods(DevToolsMethodTable methods)
    {
        InspectionProtocol.Add(methods, "getImages", GetImages, hasCost: true);
        InspectionProtocol.Add(methods, "getFonts", GetFonts, hasCost: true);
        InspectionProtocol.Add(methods, "getAtlas", GetAtlas, hasCost: true);
        InspectionProtocol.Add(methods, "getMemory", GetMemory, hasCost: true);
    }

    private static JsonValue GetImages(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireResources(ctx);
        var images = new JsonArray();
        // Width and height go through InspectionProtocol.Number, and the nodes that use each image
        // are listed by id through NodeIdsJson.
        foreach (var image in inspector.GetImages())
        {
            images.Add(new JsonObject
            {
                ["id"] = image.Id,
                ["source"] = image.Source,
                ["size"] = new JsonObject
                {
                    ["width"] = InspectionProtocol.Number(image.Size.Width),
                    ["height"] = InspectionProtocol.Number(image.Size.Height),
                },
                ["decodedBytes"] = image.DecodedBytes,
                ["usedBy"] = NodeIdsJson(image.UsedBy),
            });
        }
        return new JsonObject { ["images"] = images };
    }

    private static JsonValue GetFonts(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireResources(ctx);
        var fonts = new JsonArray();
        foreach (var font in inspector.GetFonts())
        {
            fonts.Add(new JsonObject
            {
                ["family"] = font.Family,
                ["face"] = font.Face,
                ["source"] = font.Source,
                ["loadedTables"] = InspectionProtocol.StringArray(font.LoadedTables),
            });
        }
        return new JsonObject { ["fonts"] = fonts };
    }

    private static JsonValue GetAtlas(DevToolsCallContext ctx)
    {
        var inspector = InspectionProtocol.RequireResources(ctx);

        string kind = ctx.GetString("kind");
        // Kind matching is exact, so only the three lower-case names pass.
        if (kind != "glyph" && kind != "color" && kind != "mask")
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'kind' must be \"glyph\", \"color\" or \"mask\".",
                new JsonObject { ["parameter"] = "kind" });

        long page = ctx.GetInt64("page");
        // Bounding page by int.MaxValue keeps the cast to int below exact. A larger value such as
        // 3000000000 is rejected instead of wrapping negative.
        if (page < 0 || page > int.MaxValue)
            throw DevToolsProtocolException.InvalidParams(
                "Parameter 'page' must be a non-negative integer.", new JsonObject { ["parameter"] = "page" });

        var atlas = inspector.GetAtlas(kind, (int)page);
        // A NaN or infinite usage is sent as 0.0 because JSON has no literal for those values.
        // Finite values pass through unchanged.
        return new JsonObject
        {
            ["blobId"] = ctx.AttachBlob(atlas.Png, "image/png"),
            ["usage"] = double.IsNaN(atlas.Usage) || double.IsInfinity(atlas.Usage) ? 0.0 : atlas.Usage,
        };
    }

    private static JsonValue GetMemory(DevToolsCallContext ctx)
    {
        var memory = InspectionProtocol.RequireResources(ctx).GetMemory();
        var breakdown = new JsonObject();
        // Each breakdown key becomes a JSON property name holding its value as returned.
        foreach (var kv in memory.Breakdown)
            breakdown[kv.Key] = kv.Value;
        return new JsonObject
        {
            ["managedBytes"] = memory.ManagedBytes,
            ["textureBytes"] = InspectionProtocol.NullableLong(memory.TextureBytes),
            ["displayListBytes"] = memory.DisplayListBytes,
            ["breakdown"] = breakdown,
        };
    }

    /// <summary>
    /// A null id list gives an empty array, so usedBy is always present in each image entry.
    /// </summary>
    private static JsonArray NodeIdsJson(System.Collections.Generic.IReadOnlyList<long> ids)
    {
        var array = new JsonArray();
        if (ids != null)
            foreach (var id in ids) array.Add(id);
        return array;
    }
}
