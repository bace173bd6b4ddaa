using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>Shared helpers for inspection-domain protocol handlers.</summary>
internal static class InspectionProtocol
{
    /// <summary>Agent-issued ids are positive and must stay JS-number safe.</summary>
    public const long MaxSafeId = (1L << 53) - 1;

    /// <summary>
    /// Register an inspection-domain method. Handlers throw from the <see cref="DevToolsTarget"/>-accessor
    /// helpers and from argument parsing; this translates format errors into <c>-32005</c> and
    /// unsupported operations into <c>-32004</c> so every inspection method has the same wire behavior.
    /// <paramref name="hasCost"/>, <paramref name="cacheable"/>, <paramref name="mutating"/> and
    /// <paramref name="session"/> describe the method at its registration site; the table keeps none of them.
    /// </summary>
    public static void Add(DevToolsMethodTable methods, string name, DevToolsMethodHandler handler, bool requiresEnable = false,
        bool hasCost = false, bool cacheable = false, bool mutating = false, bool session = false)
    {
        // Every inspection handler goes through Guard here. Registering with methods.Add directly
        // would skip the -32005/-32004 mapping.
        methods.Add(name, ctx => Guard(handler, ctx), requiresEnable);
    }

    /// <summary>
    /// Only FormatException and NotSupportedException are mapped. DevToolsProtocolException from
    /// the Require* helpers or NodeNotFound, and every other exception, pass through unchanged.
    /// </summary>
    private static JsonValue Guard(DevToolsMethodHandler handler, DevToolsCallContext ctx)
    {
        try { return handler(ctx); }
        catch (FormatException e) { throw new DevToolsProtocolException(-32005, e.Message, null); }
        catch (NotSupportedException e) { throw new DevToolsProtocolException(-32004, e.Message, null); }
    }

    /// <summary>
    /// Re-assert that <paramref name="domain"/> is still enabled. Domains that observe on the
    /// render thread enable their observation inside a <c>RunAsync</c> block ("observe, then
    /// emit"); since another call can interleave at an await point, the post-await half must
    /// re-run this guard and emit nothing if the domain was disabled meanwhile.
    /// </summary>
    public static void RequireStillEnabled(DevToolsCallContext ctx, DevToolsDomain domain)
    {
        if (!ctx.Session.IsDomainEnabled(domain))
            throw DomainNotEnabled(domain);
    }

    /// <summary>The "domain is not enabled" error (<c>-32003</c>, <c>{ domain }</c>).</summary>
    public static DevToolsProtocolException DomainNotEnabled(DevToolsDomain domain)
    {
        return new DevToolsProtocolException(
            -32003,
            "Domain '" + domain.Name + "' is not enabled.",
            new JsonObject { ["domain"] = domain.Name });
    }

    // ---- target capability accessors (handlers call these first) ------------------------

    /// <summary>The routed target, or <c>-32002</c> when the registry has none.</summary>
    public static DevToolsTarget RequireTarget(DevToolsCallContext ctx)
    {
        return ctx.Target ?? throw new DevToolsProtocolException(-32002, "No target is registered.", null);
    }

    /// <summary>The routed target's tree, or <c>-32002</c>/<c>-32004</c>.</summary>
    public static InspectableTree RequireTree(DevToolsCallContext ctx)
    {
        // The target is checked before the capability, so a missing target reports -32002 rather
        // than -32004.
        DevToolsTarget target = RequireTarget(ctx);
        return target.Tree ?? throw NotSupported(target, "an inspectable tree");
    }

    /// <summary>The routed target's style inspector, or <c>-32002</c>/<c>-32004</c>.</summary>
    public static StyleInspector RequireStyles(DevToolsCallContext ctx)
    {
        DevToolsTarget target = RequireTarget(ctx);
        return target.Styles ?? throw NotSupported(target, "a style inspector");
    }

    /// <summary>The routed target's overlay, or <c>-32002</c>/<c>-32004</c>.</summary>
    public static OverlayHost RequireOverlay(DevToolsCallContext ctx)
    {
        DevToolsTarget target = RequireTarget(ctx);
        return target.Overlay ?? throw NotSupported(target, "an overlay");
    }

    /// <summary>The routed target's render inspector, or <c>-32002</c>/<c>-32004</c>.</summary>
    public static RenderInspector RequireRender(DevToolsCallContext ctx)
    {
        DevToolsTarget target = RequireTarget(ctx);
        return target.Render ?? throw NotSupported(target, "a render inspector");
    }

    /// <summary>The routed target's perf inspector, or <c>-32002</c>/<c>-32004</c>.</summary>
    public static PerfInspector RequirePerf(DevToolsCallContext ctx)
    {
        DevToolsTarget target = RequireTarget(ctx);
        return target.Perf ?? throw NotSupported(target, "a performance inspector");
    }

    /// <summary>The routed target's resource inspector, or <c>-32002</c>/<c>-32004</c>.</summary>
    public static ResourceInspector RequireResources(DevToolsCallContext ctx)
    {
        DevToolsTarget target = RequireTarget(ctx);
        return target.Resources ?? throw NotSupported(target, "a resource inspector");
    }

    /// <summary>The routed target's component inspector, or <c>-32002</c>/<c>-32004</c>.</summary>
    public static ComponentInspector RequireComponents(DevToolsCallContext ctx)
    {
        DevToolsTarget target = RequireTarget(ctx);
        return target.Components ?? throw NotSupported(target, "a component inspector");
    }

    private static DevToolsProtocolException NotSupported(DevToolsTarget target, string what)
    {
        return new DevToolsProtocolException(
            -32004,
            $"Target '{target.Id}' has no {what}.",
            new JsonObject { ["target"] = target.Id });
    }

    /// <summary>The "no node at this id" error (<c>-32001</c>, <c>{ nodeId }</c>). Agents treat
    /// this as "refetch the tree", so the message is fixed.</summary>
    public static DevToolsProtocolException NodeNotFound(long nodeId)
    {
        return new DevToolsProtocolException(
            -32001,
            "Node not found",
            new JsonObject { ["nodeId"] = nodeId });
    }

    /// <summary>The "no component at this id" error (<c>-32001</c>, <c>{ componentId }</c>).</summary>
    public static DevToolsProtocolException ComponentNotFound(long componentId)
    {
        return new DevToolsProtocolException(
            -32001,
            "Component not found",
            new JsonObject { ["componentId"] = componentId });
    }

    /// <summary>
    /// A coordinate as a JSON number, with non-finite values replaced by <c>0</c> so serialization
    /// can never throw (coordinates come from layout, but agent-facing output must be robust).
    /// </summary>
    public static JsonValue Number(float v)
    {
        // NaN and ±Infinity have no JSON form, so they go out as integer 0. Finite floats are
        // widened to double, so 0.1f is sent as 0.10000000149011612.
        return float.IsNaN(v) || float.IsInfinity(v) ? JsonValue.Create(0L) : JsonValue.Create((double)v);
    }

    /// <summary>A rect as <c>{ x, y, width, height }</c>.</summary>
    public static JsonObject RectJson(Rect r) => new()
    {
        ["x"] = Number(r.X), ["y"] = Number(r.Y), ["width"] = Number(r.Width), ["height"] = Number(r.Height)
    };

    /// <summary>A nullable id as a JSON number, or <c>null</c> when absent.</summary>
    public static JsonValue NullableLong(long? value) => value is long x ? JsonValue.Create(x) : JsonValue.Null;

    /// <summary>A nullable count as a JSON number, or <c>null</c> when absent.</summary>
    public static JsonValue NullableInt(int? value) => value is int x ? JsonValue.Create((long)x) : JsonValue.Null;

    /// <summary>A nullable coordinate as a JSON number, or <c>null</c> when absent.</summary>
    public static JsonValue NullableDouble(double? value) =>
        value is double x ? JsonValue.Create(double.IsNaN(x) || double.IsInfinity(x) ? 0.0 : x) : JsonValue.Null;

    /// <summary>A quadrilateral as <c>[p1x, p1y, p2x, p2y, p3x, p3y, p4x, p4y]</c>.</summary>
    public static JsonArray QuadJson(Quad q) => new()
    {
        Number(q.P1.X), Number(q.P1.Y), Number(q.P2.X), Number(q.P2.Y),
        Number(q.P3.X), Number(q.P3.Y), Number(q.P4.X), Number(q.P4.Y)
    };

    /// <summary>A source location as { file, line, column[, endLine, endColumn] }; null file becomes "".</summary>
    public static JsonObject SourceJson(SourceLocation s)
    {
        var o = new JsonObject { ["file"] = s.File ?? string.Empty, ["line"] = s.Line, ["column"] = s.Column };
        // line and column are always written; endLine and endColumn only when the location has a
        // range.
        if (s.HasRange)
        {
            o["endLine"] = s.EndLine;
            o["endColumn"] = s.EndColumn;
        }
        return o;
    }

    /// <summary>Class/state names as a JSON array; null entries become "".</summary>
    public static JsonArray StringArray(IReadOnlyList<string>? items)
    {
        var a = new JsonArray();
        // A null list yields an empty array, not JSON null.
        if (items is not null)
            foreach (var s in items) a.Add(s ?? string.Empty);
        return a;
    }

    /// <summary>
    /// Serialize a node reference (<see cref="InspectableNodeInfo"/>) for the wire. Pure
    /// formatting: performs no engine-object access, so it is safe anywhere.
    /// </summary>
    /// <remarks>
    /// Optional fields are omitted when the tree does not report them; <c>classes</c>,
    /// <c>attributes</c> and <c>pseudoStates</c> are also omitted when empty.
    /// </remarks>
    public static JsonObject NodeJson(InspectableNodeInfo n, int maxTextLength)
    {
        // This throws InvalidOperationException, which Guard does not translate, so a bad provider
        // id never becomes -32005 or -32004.
        ValidateId(n.Id);
        var o = new JsonObject { ["id"] = n.Id };
        if (n.ParentId != 0L) o["parentId"] = n.ParentId;
        o["kind"] = n.Kind == InspectableNodeKind.Text ? "text" : "element";
        if (n.Tag is not null) o["tag"] = n.Tag;
        if (n.ElementId is not null) o["elementId"] = n.ElementId;
        if (n.Classes is { Count: > 0 }) o["classes"] = StringArray(n.Classes);
        if (n.Attributes is { Count: > 0 } attrs)
        {
            var jsonAttrs = new JsonObject();
            foreach (var a in attrs)
            {
                // A null key cannot be a JSON property name, so that entry is dropped. Null values
                // become "".
                if (a.Key is null) continue;
                jsonAttrs[a.Key] = a.Value ?? string.Empty;
            }
            o["attributes"] = jsonAttrs;
        }
        if (n.Text is not null)
        {
            // textTruncated is written only when true, so its absence means the full text was
            // sent.
            o["text"] = Truncate(n.Text, maxTextLength, out bool truncated);
            if (truncated) o["textTruncated"] = true;
        }
        if (n.ComponentId != 0L) o["componentId"] = n.ComponentId;
        if (n.ComponentName is not null) o["componentName"] = n.ComponentName;
        if (n.PseudoStates is { Count: > 0 }) o["pseudoStates"] = StringArray(n.PseudoStates);
        // Negative child counts from the provider are sent as 0.
        o["childCount"] = Math.Max(0, n.ChildCount);
        if (n.Source is { } s) o["source"] = SourceJson(s);
        return o;
    }

    /// <summary>
    /// Clip text for agent-facing output. <paramref name="max"/> counts UTF-16 char units; the
    /// clip never splits a UTF-16 surrogate pair (a high surrogate ends a valid unit pair even if
    /// its low half is missing, so we may drop the dangling high half).
    /// </summary>
    public static string Truncate(string text, int max, out bool truncated)
    {
        // A negative limit is clamped to 0, so any non-empty text then comes back as "" with
        // truncated set.
        max = Math.Max(0, max);
        // Text exactly max units long is returned unchanged and is not flagged as truncated.
        truncated = text.Length > max;
        if (!truncated) return text;
        int keep = max;
        // If the last kept char is a high surrogate, its low half would be cut off, so that char
        // is dropped too. For "ab😀c" (length 5) with max 3, text[2] is the high half, so keep
        // becomes 2 and the result is "ab".
        if (keep > 0 && char.IsHighSurrogate(text[keep - 1])) keep--;
        return text.Substring(0, keep);
    }

    /// <summary>
    /// Agent ids are positive and JS-number safe; tree providers must issue ids in
    /// <c>[1, MaxSafeId]</c>. An invalid id from the provider is a hard fault, not an agent error.
    /// </summary>
    public static void ValidateId(long id)
    {
        // 2^53-1 is the largest integer a JS double holds exactly, so larger ids could collide
        // once an agent parses the JSON. 0 is excluded because NodeJson treats 0 as "absent" for
        // parentId and componentId.
        if (id <= 0 || id > MaxSafeId)
            throw new InvalidOperationException($"Inspectable node ids must be in [1, 2^53-1]; got {id}.");
    }
}
