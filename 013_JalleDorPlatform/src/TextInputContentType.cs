namespace JalleDor.Platform;

/// <summary>
/// Content semantics applied when platform text input attaches (NSTextContentType, Android autofill hints, InputScope,
/// GTK InputPurpose).
/// </summary>
public enum TextInputContentType : byte {
	/// <summary>
	/// Text = 0 is the default and applies no special content semantics.
	/// </summary>
	Text = 0,
	Password,
	Number,
	Email,
	Url,
	Search,
	Phone,
	OneTimeCode,
	Username,
	NewPassword,
}
