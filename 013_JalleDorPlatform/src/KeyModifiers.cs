/*
 * Modifier keys as single bits in a byte, so Shift|Control = 3.
 */
namespace JalleDor.Platform;

[Flags]
public enum KeyModifiers : byte {
	None = 0,
	Shift = 1 << 0,
	Control = 1 << 1,
	Alt = 1 << 2,
	Meta = 1 << 3,
	AltGraph = 1 << 4,
}
