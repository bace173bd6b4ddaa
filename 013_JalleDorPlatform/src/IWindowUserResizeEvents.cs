namespace JalleDor.Platform;

/// <summary>
/// Marks the start of interactive resizing; the final size still arrives through OnResized.
/// </summary>
public interface IWindowUserResizeEvents {
	/// <summary>WM_ENTERSIZEMOVE / live-resize begin; OnResized stays the settle signal.</summary>
	void OnUserResize();
}
