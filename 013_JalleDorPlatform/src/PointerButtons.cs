/*
 * Pointer buttons as single bits in a byte, so Left|Middle = 5.
 */
namespace JalleDor.Platform;

[Flags]
public enum PointerButtons : byte {
	None = 0,
	Left = 1 << 0,
	Right = 1 << 1,
	Middle = 1 << 2,
	X1 = 1 << 3,
	X2 = 1 << 4,
}
