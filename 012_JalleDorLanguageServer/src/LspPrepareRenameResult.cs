namespace JalleDor.LanguageServer;

/// <summary>
/// Prepare rename result. Identifies the range of the symbol under the
/// cursor and the placeholder text the client should display in its
/// rename input.
/// </summary>
public sealed record LspPrepareRenameResult(LspRange Range, string Placeholder);
