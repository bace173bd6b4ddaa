using JalleDor.Foundation;

namespace JalleDor.Platform;

/// <summary>
/// Window state and position changes are reported separately from resizing.
/// </summary>
public interface IWindowStateEvents {
	/// <summary>Fires on maximize/restore.</summary>
	void OnWindowStateChanged(WindowState state);
	/// <summary>Top-left of the client (content) area in screen logical DIPs.</summary>
	void OnPositionChanged(Point position);
}
