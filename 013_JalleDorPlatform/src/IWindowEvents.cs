using JalleDor.Foundation;

namespace JalleDor.Platform;

/// <summary>
/// Core per-window callbacks the platform host delivers to the toolkit.
/// </summary>
public interface IWindowEvents {
	/// <summary>Once per vsync while the window animates; drives the shared FrameClock.</summary>
	void OnFrame(TimeSpan timestamp);
	/// <summary>Called on logical client-area resize; scale is the logical-to-physical content scale.</summary>
	void OnResized(Size clientSize, double scale);
	/// <summary>Delivered in window DIPs.</summary>
	void OnPointer(in RawPointerEvent e);
	/// <summary>
	/// OnTextInput for the same physical key follows this call, so key handling here runs before
	/// any text arrives.
	/// </summary>
	void OnKey(in RawKeyEvent e);
	/// <summary>UTF-8 decoded; called after OnKey for the same physical key.</summary>
	void OnTextInput(string text);
	void OnFocusChanged(bool focused);
	/// <summary>Platform close affordance requested. Return false to veto.</summary>
	bool OnCloseRequested();
	void OnClosed();
}
