namespace JalleDor.Platform;

/// <summary>
/// Software-drawn-scrollbar guidance, not native chrome (native widgets keep their own chrome).
/// Overlay: hides while pointer is away and appears on scroll/hover (macOS autoHidesScrollers); Classic: persistent.
/// </summary>
public enum ScrollbarStyle : byte {
	/// <summary>
	/// Overlay = 0, so an unset style means auto-hiding bars.
	/// </summary>
	Overlay = 0,
	Classic = 1,
	/// <summary>Bars styled by the content's scrollbar pseudo-elements (the UI layer checks for it).</summary>
	Pseudo = 2,
	/// <summary>What the UI layer reports after touch input, whatever the window's own style.</summary>
	TouchOverlay = 3,
}
