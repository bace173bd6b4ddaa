using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// Thrown by method handlers to fail the call with a specific error code.
/// </summary>
public sealed class DevToolsProtocolException : Exception
{
	public DevToolsProtocolException(int code, string message, JsonValue data = null)
		: base(message)
	{
		Code = code;
		ErrorData = data;
	}

	public int Code { get; }
	public JsonValue ErrorData { get; }

	/// <summary>
	/// -32602 is the JSON-RPC error code for invalid method parameters.
	/// </summary>
	public static DevToolsProtocolException InvalidParams(string message, JsonValue data = null)
		=> new DevToolsProtocolException(-32602, message, data);
}
