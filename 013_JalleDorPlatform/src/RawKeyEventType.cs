/*
 * Key event kind stored in a byte; Down is zero and Up is one.
 */
namespace JalleDor.Platform;

public enum RawKeyEventType : byte {
	Down = 0,
	Up = 1,
}
