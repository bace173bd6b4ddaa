namespace JalleDor.Platform;

/// <summary>
/// PlatformDefault = 0, so an unset behavior keeps the platform's own click handling.
/// </summary>
public enum TrayIconClickBehavior {
	/// <summary>Delegate to the platform's native tray convention (no override).</summary>
	PlatformDefault = 0,
	/// <summary>Left-click invokes the activation action; right-click shows the context menu.</summary>
	ClickOpensActionRightClickOpensMenu,
	/// <summary>Both clicks show the context menu.</summary>
	ClickOpensMenu,
}
