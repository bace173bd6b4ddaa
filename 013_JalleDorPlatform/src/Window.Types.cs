namespace JalleDor.Platform;

[Flags]
public enum WindowCapabilities {
	None = 0,
	MultipleWindows = 1 << 0,
	ClientPositioning = 1 << 1,
	ClientResizing = 1 << 2,
	WindowStates = 1 << 3,
	Topmost = 1 << 4,
	CustomChrome = 1 << 5,
	InteractiveResize = 1 << 6,
	WindowOwnership = 1 << 7,
	SystemModal = 1 << 8,
	TransparentBackground = 1 << 9,
	HideWithoutDestroy = 1 << 10,
	UserAttention = 1 << 11,
	NoActivate = 1 << 12,
	/// <summary>
	/// StandardDesktop omits TransparentBackground and NoActivate, so those bits must be reported
	/// separately.
	/// </summary>
	StandardDesktop =
		MultipleWindows | ClientPositioning | ClientResizing | WindowStates
		| Topmost | CustomChrome | InteractiveResize | WindowOwnership
		| SystemModal | HideWithoutDestroy | UserAttention,
}

#if DUPLICATE_DECLARATION // Left out: WindowDecorations is built from WindowResize.cs (WindowOptions' doc names its members).
/// <summary>
/// System = 0, so windows get platform chrome unless None is chosen, and only None windows expose
/// IWindowChrome.
/// </summary>
public enum WindowDecorations {
	System = 0,
	None,
}
#endif

public enum WindowAttentionKind {
	None = 0,
	Informational,
	Critical,
}

/// <summary>
/// Normal = 0 is the default state.
/// </summary>
public enum WindowState {
	Normal = 0,
	Minimized,
	Maximized,
	FullScreen,
}

#if DUPLICATE_DECLARATION // Left out: WindowResizeEdge is built from WindowResize.cs (None is the default).
/// <summary>
/// Edge bits; corners combine edge pairs (NorthWest = North | West).
/// </summary>
public enum WindowResizeEdge {
	/// <summary>
	/// These members are bits although the enum has no Flags attribute, and corners are OR'd pairs,
	/// e.g. NorthEast = 1 | 8 = 9.
	/// </summary>
	North = 1 << 0,
	South = 1 << 1,
	West = 1 << 2,
	East = 1 << 3,
	NorthWest = North | West,
	NorthEast = North | East,
	SouthWest = South | West,
	SouthEast = South | East,
}
#endif

// Left out: WindowStartupLocation is built from Window.cs, whose first member CenterOwner is the
// WindowOptions default its doc promises (new windows are centred, not put at the origin).
#if DUPLICATE_DECLARATION
public enum WindowStartupLocation {
	/// <summary>Honor WindowDescription.Position if set, else platform default.</summary>
	Manual = 0,
	/// <summary>Center on the primary monitor work area.</summary>
	CenterScreen,
	/// <summary>Center on the owner window.</summary>
	CenterOwner,
}
#endif
