/*
 * Byte-backed enums for keyboard input mode, return-key label and auto-capitalization.
 */
using JalleDor.Foundation;

namespace JalleDor.Platform;

/// <summary>
/// A zero-initialized value is Default.
/// </summary>
public enum TextInputMode : byte {
	Default = 0,
	None,
	Text,
	Decimal,
	Numeric,
	Tel,
	Search,
	Email,
	Url,
}

public enum TextInputReturnKeyType : byte {
	Default = 0,
	Done,
	Go,
	Next,
	Previous,
	Return,
	Search,
	Send,
}

public enum TextInputAutoCapitalization : byte {
	None = 0,
	Sentences,
	Words,
	Characters,
}
