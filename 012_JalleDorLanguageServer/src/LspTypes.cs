using System.Text.Json;
using System.Text.Json.Serialization;
namespace JalleDor.LanguageServer;
/// <summary>Position in a text document (zero-based line and character).</summary>
public readonly record struct LspPosition(int Line, int Character);
/// <summary>Range within a text document.</summary>
public readonly record struct LspRange(LspPosition Start, LspPosition End);
/// <summary>A location in a document — URI + range.</summary>
public readonly record struct LspLocation(string Uri, LspRange Range);
/// <summary>A text edit — a range and its replacement text.</summary>
public readonly record struct LspTextEdit(LspRange Range, string NewText);
/// <summary>Edits organized by document URI.</summary>
public sealed record LspWorkspaceEdit(
    IReadOnlyDictionary<string, IReadOnlyList<LspTextEdit>> Changes);
/// <summary>A diagnostic to publish back to the editor.</summary>
public sealed record LspDiagnostic(
    LspRange Range,
    int Severity,
    string? Code,
    string Source,
    string Message);
/// <summary>
/// A completion suggestion sent to the editor. Kind and InsertTextFormat carry raw protocol
/// integers rather than enums. Optional members default to null, so callers set only what applies.
/// AdditionalTextEdits change text outside the main insertion.
/// </summary>
public sealed record LspCompletionItem(
    string Label,
    int Kind,
    string Detail,
    string InsertText,
    int InsertTextFormat,
    string? Documentation = null,
    string? SortText = null,
    string? FilterText = null,
    LspTextEdit? TextEdit = null,
    IReadOnlyList<LspTextEdit>? AdditionalTextEdits = null);
