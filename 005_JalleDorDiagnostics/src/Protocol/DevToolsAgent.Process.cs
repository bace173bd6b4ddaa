using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>The request pipeline: parse, gate, look up, route and answer one message.</summary>
public sealed partial class DevToolsAgent
{
    /// <summary>
    /// Handles one JSON-RPC message from <paramref name="session"/>. Malformed messages, unknown
    /// methods, a missing handshake or authorization, disabled domains and unknown targets are
    /// answered with an error (never for notifications, which carry no id).
    /// </summary>
    private async Task ProcessAsync(DevToolsSession session, ReadOnlyMemory<byte> message)
    {
        JsonValue request;
        try
        {
            request = JsonValue.Parse(message.Span, new JsonReaderOptions { MaxDepth = Math.Max(1, Options.MaxMessageDepth) });
        }
        catch (JsonException ex)
        {
            SendError(session, JsonNull.Instance, DevToolsErrorCodes.ParseError, "Parse error: " + ex.Message);
            return;
        }

        if (request is not JsonObject o)
        {
            SendError(session, JsonNull.Instance, DevToolsErrorCodes.InvalidRequest, "Invalid request: expected an object.");
            return;
        }

        JsonValue? id = o["id"];
        bool isNotification = !o.ContainsKey("id");
        if (!isNotification && id is not (JsonNumber or JsonString))
        {
            SendError(session, JsonNull.Instance, DevToolsErrorCodes.InvalidRequest, "Invalid request: id must be a number or a string.");
            return;
        }

        if (o["method"] is not JsonString { Value: var method })
        {
            if (!isNotification) SendError(session, id, DevToolsErrorCodes.InvalidRequest, "Invalid request: missing method.");
            return;
        }

        JsonValue? rawParams = o["params"];
        JsonObject parameters;
        if (rawParams is null || rawParams.IsNull) parameters = new JsonObject();
        else if (rawParams is JsonObject p) parameters = p;
        else
        {
            if (!isNotification) SendError(session, id, DevToolsErrorCodes.InvalidParams, "Invalid params: expected an object.");
            return;
        }

        // The gate: only App.hello passes before a successful handshake.
        if (method != "App.hello")
        {
            if (!session.IsAuthorized)
            {
                if (!isNotification) SendError(session, id, DevToolsErrorCodes.Unauthorized, "Unauthorized: call App.hello with the pairing token first.");
                return;
            }
            if (!session.HasHandshake)
            {
                if (!isNotification) SendError(session, id, DevToolsErrorCodes.InvalidRequest, "App.hello must be the first call.");
                return;
            }
        }

        MethodEntry? entry;
        lock (_gate) _methods.TryGetValue(method, out entry);
        if (entry is null || entry.SinceMinor > session.ProtocolVersion.Minor)
        {
            if (!isNotification) SendError(session, id, DevToolsErrorCodes.MethodNotFound, $"Method '{method}' not found.");
            return;
        }

        if (entry.RequiresEnable && !session.IsDomainEnabled(entry.Domain))
        {
            if (!isNotification) SendError(session, id, DevToolsErrorCodes.DomainNotEnabled, $"Domain '{entry.Domain.Name}' is not enabled.");
            return;
        }

        DevToolsTarget? target;
        if (o["target"] is JsonString { Value: var targetId })
        {
            if (!TryGetTarget(targetId, out target))
            {
                if (!isNotification) SendError(session, id, DevToolsErrorCodes.TargetNotFound, $"Target '{targetId}' not found.");
                return;
            }
        }
        else
        {
            target = DefaultTarget;
        }

        var ctx = new DevToolsCallContext(this, session, method, parameters, target, isNotification);
        if (entry.Async is not null)
        {
            JsonValue? result = null;
            ExceptionDispatchInfo? error = null;
            try { result = await entry.Async(ctx); }
            catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
            Complete(session, id, isNotification, ctx, _ =>
            {
                error?.Throw();
                return result;
            });
            return;
        }

        if (entry.RunOnTargetThread && target is not null)
            target.RunOnUIThread(() => Complete(session, id, isNotification, ctx, entry.Sync));
        else
            Complete(session, id, isNotification, ctx, entry.Sync);
    }
}
