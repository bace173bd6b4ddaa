using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// What a method handler receives about the call it answers: the session, the
/// resolved target, the params — and the hook for attaching a binary part.
/// </summary>
public sealed class DevToolsCallContext
{
	/// <summary>
	/// Stays null until the first AttachBlob, so a call that attaches no binary part allocates no
	/// list.
	/// </summary>
	private List<DevToolsBlob> _blobs;

	internal DevToolsCallContext(DevToolsAgent agent, DevToolsSession session,
		string method, JsonObject parameters, DevToolsTarget target, bool isNotification)
	{
		Agent = agent;
		Session = session;
		Method = method;
		Params = parameters;
		Target = target;
		IsNotification = isNotification;
	}

	public DevToolsAgent Agent { get; }
	public DevToolsSession Session { get; }

	/// <summary>Method name of the call.</summary>
	public string Method { get; }
	public JsonObject Params { get; }

	/// <summary>The resolved target (default or per-request).</summary>
	public DevToolsTarget Target { get; }
	public bool IsNotification { get; }

	/// <summary>
	/// Null when no blob was attached, so readers must handle null as well as an empty list.
	/// </summary>
	internal List<DevToolsBlob> Blobs => _blobs;

	internal Action AfterResponse { get; set; }

	internal string DisconnectReason { get; set; }

	/// <summary>
	/// Attaches a binary part to the response this call produces; the returned
	/// id is the reference the JSON result carries. Only valid over a transport
	/// that supports binary transfer.
	/// </summary>
	public string AttachBlob(ReadOnlyMemory<byte> data, string mimeType = "application/octet-stream")
	{
		// Checked before an id is taken, so a rejected attach uses up no blob id.
		if (!Session.Transport.SupportsBlobs)
			throw new DevToolsProtocolException(-32004, "The transport does not support binary data.");
		DevToolsBlob blob = new DevToolsBlob(Agent.NextBlobId(), data, mimeType);
		(_blobs ??= new()).Add(blob);
		return blob.Id;
	}

	// --- parameter access -------------------------------------------------------

	// Absent and an explicit `null` both mean "no value", so the getters treat
	// null the same as a missing key.

	private JsonValue Get(string name)
	{
		JsonValue value = Params[name];
		// A missing key and an explicit JSON null both come back as null, so every getter treats
		// them the same.
		return value is null || value.IsNull ? null : value;
	}

	/// <summary>
	/// Wrong-type failures report -32602 and carry the parameter name under "parameter", so clients
	/// can find the field without parsing the message.
	/// </summary>
	private static DevToolsProtocolException Bad(string name, string expected) =>
		DevToolsProtocolException.InvalidParams($"Parameter '{name}' must be {expected}.",
			new JsonObject { ["parameter"] = name });

	/// <summary>Required string parameter.</summary>
	public string GetString(string name) =>
		Get(name) is JsonString s ? s.Value : throw (Get(name) is null ? Missing(name) : Bad(name, "a string"));

	/// <summary>Optional string parameter; null when absent.</summary>
	public string GetOptionalString(string name)
	{
		JsonValue value = Get(name);
		if (value is null)
			return null;
		return value is JsonString s ? s.Value : throw Bad(name, "a string");
	}

	/// <summary>Required integer parameter (fractional JSON numbers reject).</summary>
	public long GetInt64(string name) =>
		Get(name) is JsonNumber n && n.TryGetInt64(out long v)
			? v
			: throw (Get(name) is null ? Missing(name) : Bad(name, "an integer"));

	/// <summary>Optional integer parameter; null when absent.</summary>
	public long? GetOptionalInt64(string name)
	{
		JsonValue value = Get(name);
		if (value is null)
			return null;
		// TryGetInt64 fails for fractional or out-of-range numbers, so 1.5 is rejected with "an
		// integer" rather than truncated.
		return value is JsonNumber n && n.TryGetInt64(out long v) ? v : throw Bad(name, "an integer");
	}

	/// <summary>Required numeric parameter.</summary>
	public double GetDouble(string name) =>
		Get(name) is JsonNumber n ? n.GetDouble() : throw (Get(name) is null ? Missing(name) : Bad(name, "a number"));

	/// <summary>Optional boolean parameter with a default.</summary>
	public bool GetBoolean(string name, bool defaultValue)
	{
		JsonValue value = Get(name);
		if (value is null)
			return defaultValue;
		return value is JsonBoolean b ? b.GetBoolean() : throw Bad(name, "a boolean");
	}

	/// <summary>Required array of strings.</summary>
	public IReadOnlyList<string> GetStringArray(string name)
	{
		// Get runs a second time only on the failure path, to choose between the missing and the
		// wrong-type error.
		if (Get(name) is not JsonArray array)
			throw Get(name) is null ? Missing(name) : Bad(name, "an array of strings");
		string[] result = new string[array.Count];
		for (int i = 0; i < result.Length; i++)
			result[i] = array[i] is JsonString s ? s.Value : throw Bad(name, "an array of strings");
		return result;
	}

	/// <summary>Optional free-form object.</summary>
	public JsonObject GetOptionalObject(string name)
	{
		JsonValue value = Get(name);
		if (value is null)
			return null;
		return value is JsonObject o ? o : throw Bad(name, "an object");
	}

	/// <summary>Required finite number (NaN/Infinity reject).</summary>
	public double GetFiniteDouble(string name)
	{
		double v = GetDouble(name);
		// GetDouble has already rejected a missing or non-numeric value; this step also rejects
		// NaN and both infinities.
		if (double.IsNaN(v) || double.IsInfinity(v))
			throw Bad(name, "a finite number");
		return v;
	}

	/// <summary>
	/// Shares code -32602 and the "parameter" data shape with Bad, so clients handle both failures
	/// the same way.
	/// </summary>
	private static DevToolsProtocolException Missing(string name) =>
		DevToolsProtocolException.InvalidParams($"Missing required parameter '{name}'.", new JsonObject { ["parameter"] = name });
}
