namespace JalleDor.LanguageServer;

/// <summary>
/// Linked editing ranges: ranges whose text should be kept in sync as the
/// user edits one of them. Servers may also return a word pattern to
/// constrain which text qualifies for linked editing.
/// </summary>
public sealed record LspLinkedEditingRanges(
    IReadOnlyList<LspRange> Ranges,
    string? WordPattern = null);
