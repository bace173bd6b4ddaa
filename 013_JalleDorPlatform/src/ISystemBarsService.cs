namespace JalleDor.Platform;

/// <summary>
/// Values describe icon tint, not bar background. Default = 0, so an unset field means the platform
/// default.
/// </summary>
public enum SystemBarStyle {
	/// <summary>Platform default. Windows uses explicit JalleDor defaults rather than inheriting unknown OS state.</summary>
	Default = 0,
	/// <summary>Near-white bar icons (light content).</summary>
	LightContent = 1,
	/// <summary>Near-black bar icons (dark content).</summary>
	DarkContent = 2,
}

/// <summary>
/// The setters change icon style, and the getters report the style currently applied.
/// </summary>
public interface ISystemBarsService {
	/// <summary>Current style applied to the status bar.</summary>
	SystemBarStyle StatusBarStyle { get; }

	/// <summary>Current style applied to the navigation / bottom bar.</summary>
	SystemBarStyle NavigationBarStyle { get; }

	/// <summary>Changes the status-bar icon style.</summary>
	void SetStatusBarStyle(SystemBarStyle style);

	/// <summary>Changes the navigation-bar icon style.</summary>
	void SetNavigationBarStyle(SystemBarStyle style);
}
