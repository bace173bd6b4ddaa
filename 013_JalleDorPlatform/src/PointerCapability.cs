/*
 * Pointer precision values Coarse and Fine, declared as bits without the Flags attribute.
 */
namespace JalleDor.Platform;

public enum PointerCapability : byte {
	None = 0,
	Coarse = 1 << 0,
	Fine = 1 << 1,
}
