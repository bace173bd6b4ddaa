/*
 * Holds one client's connection state and two domain sets, both guarded by a lock on the enabled
 * set: the domains this session has enabled, and a live subset of them. SetLive only admits
 * domains that are already enabled, disabling removes a domain from both sets, and TakeAllEnabled
 * empties both together, so the live set never holds a domain the enabled set lacks.
 */
using JalleDor.Diagnostics.Transport;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// One connected client: its transport, handshake state, and per-domain
/// enablement.
/// </summary>
public sealed class DevToolsSession
{
	internal Action<ReadOnlyMemory<byte>> OnReceivedHandler;
	internal Action OnConnectionChanged;
	private readonly HashSet<DevToolsDomain> _enabled = new();
	private readonly HashSet<DevToolsDomain> _live = new();

	internal DevToolsSession(DevToolsAgent agent, DevToolsTransport transport)
	{
		Agent = agent;
		Transport = transport;
		ProtocolVersion = agent.ProtocolVersion;
	}

	public DevToolsAgent Agent { get; }
	public DevToolsTransport Transport { get; }
	public bool HasHandshake { get; internal set; }
	public bool IsAuthorized { get; internal set; }
	public string ClientName { get; internal set; }
	public ProtocolVersion ProtocolVersion { get; internal set; }

	/// <summary>Whether this session has a domain enabled.</summary>
	public bool IsDomainEnabled(DevToolsDomain domain)
	{
		lock (_enabled)
			return _enabled.Contains(domain);
	}

	/// <summary>
	/// Matches on Name by scanning every enabled domain under the lock; with nothing enabled it
	/// returns false.
	/// </summary>
	public bool IsDomainEnabled(string name)
	{
		lock (_enabled)
			foreach (var domain in _enabled)
				if (domain.Name == name)
					return true;
		return false;
	}

	// --- Per-session per-domain enablement (called by the agent) ----------------

	internal bool SetEnabled(DevToolsDomain domain, bool enabled)
	{
		// The result tells whether the set changed, so enabling an already enabled domain, or
		// disabling one that was not enabled, returns false.
		lock (_enabled)
		{
			if (enabled)
				return _enabled.Add(domain);
			_live.Remove(domain); // a disabled domain is no longer live
			return _enabled.Remove(domain);
		}
	}

	internal bool IsDomainLive(DevToolsDomain domain)
	{
		lock (_enabled)
			return _live.Contains(domain);
	}

	internal void SetLive(DevToolsDomain domain)
	{
		lock (_enabled)
			if (_enabled.Contains(domain))
				_live.Add(domain);
	}
		
	/// <summary>
	/// Copying and clearing happen under one lock, so the returned snapshot and the emptied sets
	/// agree; with nothing enabled the result is an empty array.
	/// </summary>
	internal DevToolsDomain[] TakeAllEnabled()
	{
		lock (_enabled)
		{
			DevToolsDomain[] result = new DevToolsDomain[_enabled.Count];
			_enabled.CopyTo(result);
			_enabled.Clear();
			_live.Clear();
			return result;
		}
	}
}
