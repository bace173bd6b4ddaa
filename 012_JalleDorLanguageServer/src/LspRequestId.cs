using System.Text.Json;

namespace JalleDor.LanguageServer;

/// <summary>How a message carries its id.</summary>
public enum LspRequestIdKind
{
    /// <summary>No id property: a notification.</summary>
    NotificationOrAbsent,
    Number,
    String,
    /// <summary>An explicit <c>"id": null</c>.</summary>
    Null,
}

/// <summary>Marks an explicit JSON null id in <see cref="LspRequestId.Value"/>.</summary>
public sealed class LspNullId
{
    public static readonly LspNullId Instance = new();
    private LspNullId() { }
}

/// <summary>
/// A JSON-RPC request id. Value is a long, a string, <see cref="LspNullId"/> or null (absent).
/// </summary>
public readonly record struct LspRequestId(LspRequestIdKind Kind, object? Value)
{
    public static LspRequestId FromJsonElement(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("id", out var id))
            return new(LspRequestIdKind.NotificationOrAbsent, null);

        return id.ValueKind switch
        {
            JsonValueKind.Number when id.TryGetInt64(out var l) => new(LspRequestIdKind.Number, l),
            JsonValueKind.Number => new(LspRequestIdKind.Number, (long)id.GetDouble()),
            JsonValueKind.String => new(LspRequestIdKind.String, id.GetString()),
            _ => new(LspRequestIdKind.Null, LspNullId.Instance),
        };
    }
}

/// <summary>LSP DiagnosticSeverity wire numbers.</summary>
internal static class LspDiagnosticSeverity
{
    public const int Error = 1;
    public const int Warning = 2;
}

/// <summary>
/// A handler for custom (jalledor/*) methods. The server awaits HandleAsync while the message's
/// JsonDocument is still alive; the handler writes its own reply through the transport.
/// </summary>
public abstract class CustomLspHandler
{
    public abstract bool CanHandle(string method);

    public abstract Task HandleAsync(
        string method,
        bool hasId,
        JsonElement idElement,
        JsonElement @params,
        JsonRpcTransport transport,
        CancellationToken cancellationToken);
}
