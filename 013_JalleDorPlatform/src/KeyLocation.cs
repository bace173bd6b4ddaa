namespace JalleDor.Platform;

/// <summary>Physical location of a key on a keyboard with duplicated keys.</summary>
public enum KeyLocation : byte {
	/// <summary>
	/// Standard = 0 is the default, for keys that appear only once.
	/// </summary>
	Standard = 0,
	Left = 1,
	Right = 2,
	Numpad = 3,
}
