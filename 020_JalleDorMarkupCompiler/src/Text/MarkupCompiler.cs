using System.Collections.Generic;
using JalleDor.Markup.Compiler.CodeGen;
using JalleDor.Markup.Compiler.Parsing;
using JalleDor.Markup.Compiler.Syntax;
using JalleDor.Markup.Compiler.Transforms;

namespace JalleDor.Markup.Compiler;

/// <summary>A parsed .jalledor file: its source, root and the parser's diagnostics.</summary>
public sealed class MarkupSyntaxTree
{
    public MarkupSyntaxTree(SourceText source, DocumentSyntax root, IReadOnlyList<MarkupDiagnostic> diagnostics)
    {
        Source = source;
        Root = root;
        Diagnostics = diagnostics;
    }

    public SourceText Source { get; }
    public DocumentSyntax Root { get; }
    public IReadOnlyList<MarkupDiagnostic> Diagnostics { get; }
}

/// <summary>An analysed file: the tree and its whitespace-normalised root, which code generation reads.</summary>
public sealed class MarkupAnalysis
{
    public MarkupAnalysis(MarkupSyntaxTree tree, DocumentSyntax normalizedRoot)
    {
        Tree = tree;
        NormalizedRoot = normalizedRoot;
    }

    public MarkupSyntaxTree Tree { get; }
    public DocumentSyntax NormalizedRoot { get; }
    public IReadOnlyList<MarkupDiagnostic> Diagnostics => Tree.Diagnostics;
}

/// <summary>A compiled file: the generated C# class, its styles and source mappings, and all diagnostics.</summary>
public sealed class MarkupCompilation
{
    internal MarkupCompilation(MarkupAnalysis analysis, IReadOnlyList<MarkupDiagnostic> diagnostics, CSharpEmitter.EmitResult result)
    {
        Analysis = analysis;
        Diagnostics = diagnostics;
        GeneratedCode = result.Code;
        Namespace = result.Namespace;
        ClassName = result.ClassName;
        StyleScope = result.StyleScope;
        ScopedStyleSheet = result.ScopedCss;
        GlobalStyleSheet = result.GlobalCss;
        SourceMappings = result.SourceMappings;
    }

    public MarkupAnalysis Analysis { get; }
    public IReadOnlyList<MarkupDiagnostic> Diagnostics { get; }
    public string GeneratedCode { get; }
    public string? Namespace { get; }
    public string ClassName { get; }
    public string? StyleScope { get; }
    public string? ScopedStyleSheet { get; }
    public string? GlobalStyleSheet { get; }
    public IReadOnlyList<SourceMapping> SourceMappings { get; }
}

/// <summary>The way in: analyse a .jalledor file, or compile it to a C# partial class.</summary>
public static class MarkupCompiler
{
    /// <summary>Parses <paramref name="text"/> (never throws: faults become diagnostics), validates it and normalises whitespace.</summary>
    public static MarkupAnalysis Analyze(string text, string? path = null)
    {
        var source = new SourceText(text, path);
        var diagnostics = new DiagnosticBag(source);
        DocumentSyntax root = new MarkupParser(source, diagnostics).ParseDocument();
        MarkupValidator.Validate(root, diagnostics, path);
        var tree = new MarkupSyntaxTree(source, root, diagnostics.Items);
        return new MarkupAnalysis(tree, WhitespaceNormalizer.Normalize(root));
    }

    /// <summary>Analyses and emits; the diagnostics are the parser's followed by the emitter's.</summary>
    public static MarkupCompilation Compile(string text, string? path = null, CSharpEmitOptions? options = null)
    {
        MarkupAnalysis analysis = Analyze(text, path);
        CSharpEmitter.EmitResult result = CSharpEmitter.EmitFull(analysis, options ?? new CSharpEmitOptions());
        var diagnostics = new List<MarkupDiagnostic>(analysis.Diagnostics);
        diagnostics.AddRange(result.Diagnostics);
        return new MarkupCompilation(analysis, diagnostics, result);
    }
}
