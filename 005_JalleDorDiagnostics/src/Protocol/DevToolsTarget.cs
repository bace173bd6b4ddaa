/*
 * Describes one inspectable surface by id, title, size and scale, and holds seven inspector slots
 * that are linked to the target through their Owner back-reference. Each slot setter swaps owners
 * under a shared lock and refuses an inspector whose Owner is already set. Only the Tree, Styles
 * and Overlay setters then notify the agent, outside the lock, and only Tree marks the change as
 * structural. RunOnUIThread picks the per-target dispatcher or the agent's, runs work inline or
 * posts it, and swallows faults. ToJson gives the identity and geometry in their JSON form.
 */
using JalleDor.Diagnostics.Inspection;
using JalleDor.Diagnostics.Json;
using JalleDor.Threading;

namespace JalleDor.Diagnostics.Protocol;

/// <summary>
/// One debuggable surface: a window or a panel. Carries the identity pair
/// (id + display title), geometry, and the inspector seams the consuming app
/// filled in. Seams may arrive after registration.
/// </summary>
public sealed class DevToolsTarget
{
	private InspectableTree _tree;
	private StyleInspector _styles;
	private OverlayHost _overlay;
	private RenderInspector _render;
	private PerfInspector _perf;
	private ResourceInspector _resources;
	private ComponentInspector _components;
	private readonly object _gate = new();

	/// <summary>
	/// Only id is required; a null title becomes an empty string and scale defaults to 1.
	/// </summary>
	public DevToolsTarget(string id, string title, Size size, float scale = 1f)
	{
		Id = id ?? throw new ArgumentNullException(nameof(id));
		Title = title ?? string.Empty;
		Size = size;
		Scale = scale;
	}

	public string Id { get; }
	public string Title { get; set; }
	public Size Size { get; set; }
	public float Scale { get; set; }

	/// <summary>Host-private payload — e.g. the window instance.</summary>
	public object Tag { get; set; }

	/// <summary>The hosting agent; set at registration.</summary>
	public DevToolsAgent Agent { get; internal set; }

	/// <summary>Thread for reads and state changes. Null = use the agent's
	/// <see cref="DevToolsAgentOptions.Dispatcher"/>.</summary>
	public IDispatcher Dispatcher { get; set; }

	public InspectableTree Tree
	{
		get => _tree;
		set
		{
			lock (_gate)
			{
				// Assigning the current value returns early with no notification, and a tree that
				// already has an Owner throws before anything changes, so the previous tree stays
				// attached.
				if (ReferenceEquals(_tree, value))
					return;
				if (value?.Owner is not null)
					throw new InvalidOperationException("The tree is already attached to a target.");
				if (_tree is not null)
					_tree.Owner = null;
				if (value is not null)
					value.Owner = this;
				_tree = value;
			}
			// Called after the lock is released, so agent work never runs while the gate is held;
			// structureChanged is true only for the tree swap.
			Agent?.OnTargetSeamsChanged(this, structureChanged: true);
		}
	}

	public StyleInspector Styles
	{
		get => _styles;
		set
		{
			lock (_gate)
			{
				if (ReferenceEquals(_styles, value))
					return;
				if (value?.Owner is not null)
					throw new InvalidOperationException("The style inspector is already attached to a target.");
				if (_styles is not null)
					_styles.Owner = null;
				if (value is not null)
					value.Owner = this;
				_styles = value;
			}
			Agent?.OnTargetSeamsChanged(this, structureChanged: false);
		}
	}

	public OverlayHost Overlay
	{
		get => _overlay;
		set
		{
			lock (_gate)
			{
				if (ReferenceEquals(_overlay, value))
					return;
				if (value?.Owner is not null)
					throw new InvalidOperationException("The overlay host is already attached to a target.");
				if (_overlay is not null)
					_overlay.Owner = null;
				if (value is not null)
					value.Owner = this;
				_overlay = value;
			}
			Agent?.OnTargetSeamsChanged(this, structureChanged: false);
		}
	}

	public RenderInspector Render
	{
		get => _render;
		set
		{
			// Render, Perf, Resources and Components use the same ownership swap but send the
			// agent no notification.
			lock (_gate)
			{
				if (ReferenceEquals(_render, value))
					return;
				if (value?.Owner is not null)
					throw new InvalidOperationException("The render inspector is already attached to a target.");
				if (_render is not null)
					_render.Owner = null;
				if (value is not null)
					value.Owner = this;
				_render = value;
			}
		}
	}

	public PerfInspector Perf
	{
		get => _perf;
		set
		{
			lock (_gate)
			{
				if (ReferenceEquals(_perf, value))
					return;
				if (value?.Owner is not null)
					throw new InvalidOperationException("The performance inspector is already attached to a target.");
				if (_perf is not null)
					_perf.Owner = null;
				if (value is not null)
					value.Owner = this;
				_perf = value;
			}
		}
	}

	public ResourceInspector Resources
	{
		get => _resources;
		set
		{
			lock (_gate)
			{
				if (ReferenceEquals(_resources, value))
					return;
				if (value?.Owner is not null)
					throw new InvalidOperationException("The resource inspector is already attached to a target.");
				if (_resources is not null)
					_resources.Owner = null;
				if (value is not null)
					value.Owner = this;
				_resources = value;
			}
		}
	}

	public ComponentInspector Components
	{
		get => _components;
		set
		{
			lock (_gate)
			{
				if (ReferenceEquals(_components, value))
					return;
				if (value?.Owner is not null)
					throw new InvalidOperationException("The component inspector is already attached to a target.");
				if (_components is not null)
					_components.Owner = null;
				if (value is not null)
					value.Owner = this;
				_components = value;
			}
		}
	}

	/// <summary>Effective dispatcher: per-target, else the agent's; null before
	/// the agent is wired.</summary>
	internal IDispatcher EffectiveDispatcher => Dispatcher ?? Agent?.Options.Dispatcher;

	/// <summary>Runs on the target's thread — inline when already there.
	/// Faults are swallowed.</summary>
	internal void RunOnUIThread(Action action)
	{
		// Falls back to the agent's dispatcher. With neither set, or when already on the
		// dispatcher's thread, the action runs synchronously on the caller; otherwise it is posted
		// and the caller does not wait for it.
		IDispatcher dispatcher = EffectiveDispatcher;
		if (dispatcher is null || dispatcher.CheckAccess())
			SafeRun(action);
		else
			dispatcher.Post(() => SafeRun(action));
	}

	private static void SafeRun(Action action)
	{
		// Every exception is discarded, so a failing action is invisible to the caller whether it
		// ran inline or was posted.
		try
		{
			action();
		}
		catch (Exception)
		{
			// Never throw out of the target's thread.
		}
	}

	public JsonObject ToJson()
	{
		// Size and scale are widened to double for the JSON numbers; Tag, the dispatcher and the
		// inspector slots are left out.
		return new JsonObject
		{
			["id"] = Id,
			["title"] = Title,
			["size"] = new JsonObject { ["width"] = (double)Size.Width, ["height"] = (double)Size.Height },
			["scale"] = (double)Scale,
		};
	}
}
