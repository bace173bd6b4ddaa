/*
 * Raw pointer event kinds stored in a byte, including Cancel and Wheel.
 */
namespace JalleDor.Platform;

public enum RawPointerEventType : byte {
	Down = 0,
	Up = 1,
	Move = 2,
	Enter = 3,
	Leave = 4,
	Cancel = 5,
	Wheel = 6,
}
