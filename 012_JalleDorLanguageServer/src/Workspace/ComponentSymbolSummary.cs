namespace JalleDor.LanguageServer.Workspace;

/// <summary>
/// Summary of an JalleDor element discovered across the workspace.
/// </summary>
/// <param name="Name">Element tag name.</param>
/// <param name="FullName">Fully-qualified type name.</param>
/// <param name="Namespace">Element namespace.</param>
/// <param name="TypeParameterCount">Generic arity (0 for non-generic).</param>
/// <param name="TypeParameterNames">Generic type-parameter names.</param>
/// <param name="IsElement">True if this is an JalleDor element.</param>
/// <param name="Documentation">Optional documentation string.</param>
/// <param name="SourceFilePath">Path to the source file declaring this element, or null.</param>
/// <param name="Props">Properties accepted by this element.</param>
public sealed record ComponentSymbolSummary(
    string Name,
    string FullName,
    string Namespace,
    int TypeParameterCount,
    IReadOnlyList<string> TypeParameterNames,
    bool IsElement,
    string? Documentation,
    string? SourceFilePath,
    IReadOnlyList<ComponentPropSummary> Props);
