/*
 * Bundles a markup document's text with its markup compilation, source mapper and optional
 * generated C# syntax tree and Roslyn compilation, all set once in the constructor and read-only
 * afterwards. GetSemanticModel binds the tree to the Roslyn compilation on each call, and only
 * when both are present.
 */
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.CodeGen;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace JalleDor.LanguageServer.Workspace;

/// <summary>
/// A markup document whose generated C# has been cached for position-mapping.
/// </summary>
public sealed class ProjectedDocument
{
    /// <summary>
    /// Each argument is stored exactly as passed, with no validation or copying; classInfo may be
    /// omitted.
    /// </summary>
    public ProjectedDocument(
        string uri,
        string filePath,
        string text,
        MarkupCompilation compilation,
        SourceMapper mapper,
        SyntaxTree? syntaxTree,
        CSharpCompilation? roslynCompilation,
        ProjectContext project,
        IReadOnlyList<string> effectiveImports,
        ComponentClassInfo? classInfo = null)
    {
        Uri = uri;
        FilePath = filePath;
        Text = text;
        Compilation = compilation;
        Mapper = mapper;
        SyntaxTree = syntaxTree;
        RoslynCompilation = roslynCompilation;
        Project = project;
        EffectiveImports = effectiveImports;
        ClassInfo = classInfo;
    }

    public string Uri { get; }
    public string FilePath { get; }
    public string Text { get; }
    public MarkupCompilation Compilation { get; }
    public SourceMapper Mapper { get; }
    public SyntaxTree? SyntaxTree { get; }
    public CSharpCompilation? RoslynCompilation { get; }
    public ProjectContext Project { get; }
    public IReadOnlyList<string> EffectiveImports { get; }
    /// <summary>
    /// Null when the constructor was called without classInfo.
    /// </summary>
    public ComponentClassInfo? ClassInfo { get; }

    /// <summary>
    /// Roslyn semantic model bound to the projected code's syntax tree.
    /// Null if projection failed.
    /// </summary>
    public SemanticModel? GetSemanticModel()
    {
        // Either piece being absent yields null, so callers must null-check the result.
        if (RoslynCompilation == null || SyntaxTree == null) return null;
        // Roslyn requires SyntaxTree to belong to RoslynCompilation, or this call throws.
        return RoslynCompilation.GetSemanticModel(SyntaxTree);
    }
}
