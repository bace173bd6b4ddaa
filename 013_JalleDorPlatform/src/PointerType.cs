/*
 * Pointer device kind stored in a byte; Mouse is zero, the default.
 */
namespace JalleDor.Platform;

public enum PointerType : byte {
	Mouse = 0,
	Touch = 1,
	Pen = 2,
}
