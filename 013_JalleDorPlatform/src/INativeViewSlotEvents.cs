/*
 * Callbacks for native focus, blur, and focus-exit requests carrying a direction flag.
 */
namespace JalleDor.Platform;

public interface INativeViewSlotEvents {
	void OnNativeFocused();
	void OnNativeBlurred();
	void OnNativeFocusExitRequested(bool forward);
}
