using JalleDor.Foundation;

namespace JalleDor.Platform;

public interface ITextInputClient {
	TextInputOptions Options { get; }
	/// <summary>
	/// Length bounds every range: GetTextBounds treats a start at or past it as the end caret.
	/// </summary>
	int Length { get; }

	/// <summary>
	/// Selection or caret range. Platform callbacks may place a caret anywhere inside a valid
	/// composition, including between the IME replacement, prediction, and correction ranges.
	/// </summary>
	TextInputRange Selection { get; set; }
	/// <summary>
	/// Null when no composition is active; otherwise it marks the text an IME is still editing.
	/// </summary>
	TextInputRange? Composition { get; }

	string GetText(TextInputRange range);
	Rect GetCaretRect();

	/// <summary>
	/// Returns screen-space bounds for range. If start and length are both zero, this is the zero-length caret
	/// boundary at start. If start is at or past Length, this is the end caret boundary.
	/// Returns Rect.Empty for other zero-length ranges or when bounds are temporarily unavailable, such as
	/// before attach or after detach.
	/// </summary>
	Rect GetTextBounds(TextInputRange range);
	/// <summary>
	/// The selection is passed with the composition text, so the caret can sit inside it.
	/// </summary>
	void SetComposition(string text, TextInputRange selection);
	void Commit(string text);
	void ReplaceRange(TextInputRange range, string text);
}
