namespace JalleDor.Platform;

/// <summary>
/// Commands that only act on a custom (Decorations.None) window. Resolve it from a platform
/// window with PlatformWindowExtensions.Chrome — it is null on System-chrome windows, so the
/// typical consumer is your own decoration view.
/// </summary>
public interface IWindowChrome {
	/// <summary>
	/// Starts an interactive move from the current pointer button press — the native DragMove.
	/// Call it while handling PointerDown from your own drag handle; the platform then
	/// owns the drag, so no MouseMove tracking or ReleaseMouseCapture by hand.
	/// </summary>
	void BeginDragMove();

	/// <summary>
	/// Like every member here, it acts only on Decorations.None windows.
	/// </summary>
	void Minimize();

	/// <summary>Toggles between WindowState.Maximized and WindowState.Normal.</summary>
	void ToggleMaximize();

	/// <summary>
	/// Reports the state that ToggleMaximize flips; read it to choose between the maximize and
	/// restore commands.
	/// </summary>
	bool IsMaximized { get; }
}
