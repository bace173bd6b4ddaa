using JalleDor.Foundation;

namespace JalleDor.Platform;

public interface IWindowLifecycleEvents {
	/// <summary>
	/// Pairs with OnSurfaceRestored; on desktop these and activation are the only lifecycle
	/// signals.
	/// </summary>
	void OnSurfaceLost();
	void OnSurfaceRestored();
	/// <summary>Mobile app lifecycle; redundant on desktop hosts (only surface/activation fire there).</summary>
	void OnLifecycle(AppLifecycle state);
	void OnActivated(bool activated);
	/// <summary>Safe-area insets in DIPs. On desktop this is always Thickness.Zero.</summary>
	void OnSafeAreaChanged(Thickness insets);
}
