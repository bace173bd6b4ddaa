using JalleDor.Foundation;

namespace JalleDor.Platform;

/// <summary>
/// A backend sets every feature it honors; test the bit before relying on that feature.
/// </summary>
[Flags]
public enum NotificationCapabilities {
	None = 0,
	/// <summary>Buttons render and deliver ActionInvoked (macOS/Web/NoOp; GTK/WinUI render only).</summary>
	Actions = 1 << 0,
	/// <summary>Icon is loaded from Notification.Icon (vs first action GlyphSource).</summary>
	Icon = 1 << 1,
	Subtitle = 1 << 2,
	/// <summary>Silent honored.</summary>
	Silent = 1 << 3,
	/// <summary>Same-owner resend replaces in place (macOS/Linux/NoOp).</summary>
	UpdateById = 1 << 4,
	/// <summary>CloseAsync(id) supported.</summary>
	CloseById = 1 << 5,
	Channels = 1 << 6,
	/// <summary>RequestPermissionAsync prompts first-usage.</summary>
	PermissionRequest = 1 << 7,
}

/// <summary>
/// Unsupported = 0, so an unset permission reads as unsupported rather than denied.
/// </summary>
public enum NotificationPermission {
	Unsupported = 0,
	NotDetermined,
	Denied,
	Granted,
}

public enum NotificationUrgency {
	Low = 0,
	Normal,
	Critical,
}

/// <summary>
/// Unknown = 0 is also what an unset reason holds.
/// </summary>
public enum NotificationDismissReason {
	Unknown = 0,
	User,
	/// <summary>Expiration timer / application close with Expire.</summary>
	Expired,
	/// <summary>CloseAsync(id), Update(id) replace.</summary>
	Programmatic,
}
