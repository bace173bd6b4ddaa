using JalleDor.Foundation;

namespace JalleDor.Platform;

/// <summary>Platform semantics for well-known menu items (maps to NSMenuItem roles on macOS).</summary>
public enum NativeMenuItemRole {
	/// <summary>
	/// None = 0 marks an ordinary item with no platform role.
	/// </summary>
	None = 0,
	About,
	Preferences,
	Services,
	Hide,
	HideOthers,
	ShowAll,
	Quit,
}
