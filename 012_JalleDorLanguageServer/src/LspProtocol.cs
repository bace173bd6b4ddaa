/*
 * Immutable records that carry the data for hover, color, code action, document symbol and folding
 * range results, holding values only with no behaviour of their own.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace JalleDor.LanguageServer;

public sealed record LspHover(string Contents, LspRange? Range = null);
public readonly record struct LspColor(double Red, double Green, double Blue, double Alpha);
public sealed record LspColorInformation(LspRange Range, LspColor Color);
public sealed record LspColorPresentation(string Label, LspTextEdit? TextEdit = null);
public sealed record LspCodeAction(string Title, string Kind, LspWorkspaceEdit? Edit = null, bool IsPreferred = false);
/// <summary>
/// Children holds nested symbols of the same type, so a symbol forms a tree; it defaults to null.
/// </summary>
public sealed record LspDocumentSymbol(string Name, string Detail, int Kind, LspRange Range, LspRange SelectionRange, IReadOnlyList<LspDocumentSymbol>? Children = null);
public readonly record struct LspFoldingRange(int StartLine, int EndLine, string? Kind = null);
