using JalleDor.Diagnostics.Json;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// A protocol domain: a bundle of commands, event senders, and probe
/// subscriptions. The agent owns registration; domains own their behavior.
/// </summary>
public abstract class DevToolsDomain
{
	private readonly DiagnosticCategory[] _categories;
	/// <summary>
	/// Written only under _gate but read lock-free by IsEnabled through Volatile.Read.
	/// </summary>
	private int _enabledSessions;
	private readonly List<IDisposable> _probeTokens = new();
	private readonly object _gate = new();

	protected DevToolsDomain(string name, params DiagnosticCategory[] probeCategories)
	{
		// Full method names are built as "Domain.method", so a dot here would make the split
		// ambiguous.
		if (string.IsNullOrEmpty(name) || name.IndexOf('.') >= 0)
			throw new ArgumentException("Invalid domain name.", nameof(name));
		Name = name;
		// An explicit null array is treated as no probe categories.
		_categories = probeCategories ?? Array.Empty<DiagnosticCategory>();
	}

	public string Name { get; }

	/// <summary>The hosting agent.</summary>
	public DevToolsAgent Agent { get; internal set; }

	/// <summary>
	/// True while at least one session has the domain enabled. This is the
	/// gate for event emission.
	/// </summary>
	public bool IsEnabled => Volatile.Read(ref _enabledSessions) > 0;

	/// <summary>Transitions, called after the domain's lock is released.</summary>
	protected virtual void OnEnabled() { }      // first session on
	protected virtual void OnDisabled() { }     // last session off

	/// <summary>Delivered once when a session enables the domain.</summary>
	protected virtual void OnSessionEnabled(DevToolsSession session) { }

	/// <summary>
	/// Delivered once per dispatch frame, so frame-based domains can flush
	/// accumulated state into events.
	/// </summary>
	protected virtual void OnFrame() { }

	/// <summary>
	/// Lets the agent reach the protected registration hook without making it public.
	/// </summary>
	internal void RegisterMethodsCore(DevToolsMethodTable methods) => RegisterMethods(methods);
	protected abstract void RegisterMethods(DevToolsMethodTable methods);

	internal virtual void SessionEnabling(DevToolsSession session) { }
	internal virtual void SessionDisabledFor(DevToolsSession session) { }
	internal void SessionEnabledCore(DevToolsSession session) => OnSessionEnabled(session);
	internal void FrameCore() => OnFrame();

	// --- emission ---------------------------------------------------------------

	protected void Emit(string eventName, JsonValue parameters, string target = null)
	{
		// Broadcast events are dropped while no session has the domain on, and also while no agent
		// is attached.
		if (!IsEnabled)
			return;
		Agent?.SendEvent(this, null, eventName, parameters, target, null);
	}

	/// <summary>
	/// An event for one specific session. The caller decides whether the
	/// session still wants it.
	/// </summary>
	protected void EmitTo(DevToolsSession session, string eventName, JsonValue parameters, string target = null)
		=> Agent?.SendEvent(this, session, eventName, parameters, target, null);

	/// <summary>
	/// Queued under coalescingKey instead of sent at once. Like Emit, it is dropped while the
	/// domain is disabled.
	/// </summary>
	protected void EmitCoalesced(string eventName, string coalescingKey, JsonValue parameters, string target = null)
	{
		if (!IsEnabled)
			return;
		Agent?.QueueCoalesced(this, eventName, coalescingKey, parameters, target);
	}

	// --- enable/disable counting (called by the agent) --------------------------

	internal void SessionEnabled()
	{
		lock (_gate)
		{
			// Only the 0 to 1 transition subscribes probes; later sessions only raise the count.
			if (_enabledSessions++ != 0)
				return;
			foreach (DiagnosticCategory category in _categories)
				_probeTokens.Add(DiagnosticHub.Enable(category));
		}
		// Runs outside _gate so an override can call back into the domain without deadlocking.
		OnEnabled();
	}

	internal void SessionDisabled(DevToolsSession session)
	{
		// Runs before the count drops, so the override still sees IsEnabled as true.
		SessionDisabledFor(session);
		lock (_gate)
		{
			// An extra disable at zero is ignored, so the count never goes negative. Only the 1 to
			// 0 step releases the probe tokens.
			if (_enabledSessions == 0 || --_enabledSessions != 0)
				return;
			foreach (IDisposable token in _probeTokens)
				token.Dispose();
			_probeTokens.Clear();
		}
		// Runs outside _gate, mirroring OnEnabled.
		OnDisabled();
	}
}

/// <summary>The method map handed to <see cref="DevToolsDomain.RegisterMethods"/>.</summary>
public sealed class DevToolsMethodTable
{
	private readonly DevToolsDomain _domain;
	private readonly Dictionary<string, MethodEntry> _target;

	internal DevToolsMethodTable(DevToolsDomain domain, Dictionary<string, MethodEntry> target)
	{
		_domain = domain;
		_target = target;
	}

	/// <param name="requiresEnable"><c>true</c> if the method should only be invoked when the domain is enabled.</param>
	/// <param name="runOnTargetThread"><c>true</c> = the whole call runs on the
	/// target's thread; <c>false</c> (default) = the handler marshals itself.</param>
	public void Add(string name, DevToolsMethodHandler handler,
		bool requiresEnable = false, int sinceMinor = 0, bool runOnTargetThread = false)
	{
		if (handler is null)
			throw new ArgumentNullException(nameof(handler));
		AddEntry(name, new MethodEntry(_domain, handler, null, requiresEnable, sinceMinor, runOnTargetThread));
	}

	public void AddAsync(string name, DevToolsAsyncMethodHandler handler,
		bool requiresEnable = false, int sinceMinor = 0)
	{
		if (handler is null)
			throw new ArgumentNullException(nameof(handler));
		// Async handlers are always registered with runOnTargetThread false.
		AddEntry(name, new MethodEntry(_domain, null, handler, requiresEnable, sinceMinor, false));
	}

	private void AddEntry(string name, MethodEntry entry)
	{
		if (string.IsNullOrEmpty(name) || name.IndexOf('.') >= 0)
			throw new ArgumentException("Invalid method name.", nameof(name));
		// These names are reserved because the agent supplies enable and disable for every domain.
		if (name == "enable" || name == "disable")
			throw new ArgumentException("enable/disable are provided by the agent.", nameof(name));
		string fullName = _domain.Name + "." + name;
		// A second registration of the same full name throws instead of replacing the first.
		if (_target.ContainsKey(fullName))
			throw new InvalidOperationException($"Method '{fullName}' is already registered.");
		_target.Add(fullName, entry);
	}
}

/// <summary>
/// When built through the method table, exactly one of Sync and Async is non-null.
/// </summary>
internal sealed class MethodEntry
{
	public MethodEntry(DevToolsDomain domain, DevToolsMethodHandler sync, DevToolsAsyncMethodHandler @async,
		bool requiresEnable, int sinceMinor, bool runOnTargetThread)
	{
		Domain = domain;
		Sync = sync;
		Async = @async;
		RequiresEnable = requiresEnable;
		SinceMinor = sinceMinor;
		RunOnTargetThread = runOnTargetThread;
	}

	public DevToolsDomain Domain { get; }
	public DevToolsMethodHandler Sync { get; }
	public DevToolsAsyncMethodHandler Async { get; }
	public bool RequiresEnable { get; }
	public int SinceMinor { get; }
	public bool RunOnTargetThread { get; }
}
