namespace JalleDor.LanguageServer;

/// <summary>
/// An LSP text edit. When <see cref="Range"/> is non-null, the text is
/// replaced at that range; when null, the entire buffer is replaced.
/// </summary>
public readonly record struct LspTextChange(LspRange? Range, string Text);
