using JalleDor.Markup.Compiler.Analysis;

namespace JalleDor.LanguageServer.Workspace;

/// <summary>
/// Summary of a single prop on an element.
/// </summary>
/// <param name="Name">Prop name.</param>
/// <param name="TypeDisplay">User-facing type rendering.</param>
/// <param name="Kind">Kind of the prop.</param>
/// <param name="IsRequired">True if the prop must appear on the instantiation.</param>
/// <param name="Documentation">Optional documentation string.</param>
/// <param name="DeclaringFilePath">Source file path where declared, or null.</param>
/// <param name="DeclaringLine">Declaration line.</param>
/// <param name="DeclaringColumn">Declaration column.</param>
public sealed record ComponentPropSummary(
    string Name,
    string TypeDisplay,
    PropKind Kind,
    bool IsRequired,
    string? Documentation,
    string? DeclaringFilePath,
    int DeclaringLine,
    int DeclaringColumn);
