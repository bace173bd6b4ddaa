/*
 * Turns every .jalledor additional file into a generated C# class through an incremental pipeline.
 * Initialize reads build properties into Settings, collects the _Imports.jalledor and stylesheet
 * texts by full path, and indexes every component file so components can resolve one another. Each
 * component file is then joined with the settings, that support text, the index and the
 * compilation. Compile builds the emit options, runs the markup compiler, reports its diagnostics
 * and adds the generated source. InferNamespace, Imports and RelativePath derive namespaces and
 * import lists from paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.Analysis;
using JalleDor.Markup.Compiler.CodeGen;
using JalleDor.Markup.Compiler.Syntax;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Diagnostics;
using Microsoft.CodeAnalysis.Text;
using LinePosition = Microsoft.CodeAnalysis.Text.LinePosition;
using SourceText = Microsoft.CodeAnalysis.Text.SourceText;
using TextSpan = Microsoft.CodeAnalysis.Text.TextSpan;
using SyntaxNode = JalleDor.Markup.Compiler.Syntax.SyntaxNode;
using DiagnosticSeverity = Microsoft.CodeAnalysis.DiagnosticSeverity;

namespace JalleDor.Markup.Generator;

/// <summary>
/// Compiles each .jalledor AdditionalFile of the app into its component class, the way the
/// language server projects it: namespace RootNamespace plus the folder path (or @namespace),
/// imports from the _Imports.jalledor files up the folder tree and JalleDorMarkupNamespaces,
/// styles from the sibling Foo.jalledor.css (scoped) and Foo.jalledor.global.css. Debug builds
/// get the hot-reload hooks so component patches apply.
/// </summary>
[Generator(LanguageNames.CSharp)]
public sealed class JalleDorMarkupGenerator : IIncrementalGenerator
{
    private const string ImportsFile = "_Imports.jalledor";
    // The control library's namespaces, imported when the app references them (as the language server does).
    private const string DefaultBuiltInNamespaces = "JalleDor.Controls;JalleDor.Controls.Primitives";

    public void Initialize(IncrementalGeneratorInitializationContext context)
    {
        // Missing properties become empty strings. Debug is true only for a Configuration equal to
        // Debug in any letter case. A blank JalleDorMarkupBuiltInNamespaces falls back to the
        // default list.
        IncrementalValueProvider<Settings> settings = context.AnalyzerConfigOptionsProvider.Select((provider, _) =>
        {
            AnalyzerConfigOptions o = provider.GlobalOptions;
            o.TryGetValue("build_property.RootNamespace", out string? rootNamespace);
            o.TryGetValue("build_property.ProjectDir", out string? projectDir);
            o.TryGetValue("build_property.Configuration", out string? configuration);
            o.TryGetValue("build_property.JalleDorMarkupNamespaces", out string? markupNamespaces);
            o.TryGetValue("build_property.JalleDorMarkupBuiltInNamespaces", out string? builtInNamespaces);
            return new Settings(rootNamespace ?? "", projectDir ?? "", string.Equals(configuration, "Debug", StringComparison.OrdinalIgnoreCase),
                markupNamespaces ?? "", string.IsNullOrWhiteSpace(builtInNamespaces) ? DefaultBuiltInNamespaces : builtInNamespaces!);
        });

        // Every _Imports.jalledor / .jalledor.css / .jalledor.global.css text, by full path; imports and stylesheets are looked up in it.
        IncrementalValueProvider<ImmutableArray<(string Path, string Text)>> support = context.AdditionalTextsProvider
            .Where(f => f.Path.EndsWith(".jalledor.css", StringComparison.OrdinalIgnoreCase) || f.Path.EndsWith(".jalledor.global.css", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(f.Path).Equals(ImportsFile, StringComparison.OrdinalIgnoreCase))
            .Select((f, ct) => (Path.GetFullPath(f.Path), f.GetText(ct)?.ToString() ?? ""))
            .Collect();

        // Stylesheets already fail the .jalledor suffix test because they end in .css, so only
        // _Imports.jalledor needs excluding. Paths go through GetFullPath, as in support, so the
        // path-plus-suffix lookups in Compile compare like with like.
        IncrementalValuesProvider<(string Path, string Text)> components = context.AdditionalTextsProvider
            .Where(f => f.Path.EndsWith(".jalledor", StringComparison.OrdinalIgnoreCase) && !Path.GetFileName(f.Path).Equals(ImportsFile, StringComparison.OrdinalIgnoreCase))
            .Select((f, ct) => (Path.GetFullPath(f.Path), f.GetText(ct)?.ToString() ?? ""));

        // The app's markup components by full name, so components can use each other.
        IncrementalValueProvider<Dictionary<string, ComponentInfo>> index = components.Collect().Combine(settings)
            .Select((item, _) => Index(item.Left, item.Right));

        // The Combine calls nest to the left, giving ((((file, settings), support), index),
        // compilation), which the deconstruction below unpacks. Every file's compile therefore
        // receives the whole index and the compilation.
        context.RegisterSourceOutput(components.Combine(settings).Combine(support).Combine(index).Combine(context.CompilationProvider), (spc, item) =>
        {
            var ((((path, text), s), support), markup) = item.Left;
            Compile(spc, path, text, s, support, item.Right, markup);
        });
    }

    private static Dictionary<string, ComponentInfo> Index(ImmutableArray<(string Path, string Text)> components, Settings s)
    {
        var index = new Dictionary<string, ComponentInfo>(StringComparer.Ordinal);
        foreach (var (path, text) in components)
        {
            MarkupAnalysis analysis = MarkupCompiler.Analyze(text, path);
            string ns = InferNamespace(path, s);
            int arity = 0;
            var code = new List<string>();
            foreach (SyntaxNode item in analysis.NormalizedRoot.Items)
            {
                if (item is DirectiveSyntax { DirectiveKind: DirectiveKind.Namespace } n) ns = n.Value.Trim();
                if (item is DirectiveSyntax { DirectiveKind: DirectiveKind.TypeParam }) arity++;
                if (item is CodeBlockSyntax block) code.Add(block.Code);
            }
            string fullName = (ns.Length == 0 ? "" : ns + ".") + Path.GetFileNameWithoutExtension(path);
            index[arity == 0 ? fullName : fullName + "`" + arity] = GeneratorCatalog.MarkupComponent(fullName, CodeMembers.Scan(code).Props);
        }
        return index;
    }

    private static void Compile(SourceProductionContext spc, string path, string text, Settings s, ImmutableArray<(string Path, string Text)> support, Compilation compilation, Dictionary<string, ComponentInfo> markup)
    {
        // Matches this file's full path plus the suffix, ignoring case: for Foo.jalledor, ".css"
        // finds Foo.jalledor.css and ".global.css" finds Foo.jalledor.global.css. Returns null
        // when no such file was collected.
        string? Sibling(string suffix)
        {
            foreach (var (p, t) in support)
                if (string.Equals(p, path + suffix, StringComparison.OrdinalIgnoreCase)) return t;
            return null;
        }

        // ComponentSourcePath is the project-relative path, such as Pages/Foo.jalledor. It falls
        // back to the full path when ProjectDir is unset (RelativePath gives null) or when the
        // file lies outside the project (RelativePath gives "..").
        var options = new CSharpEmitOptions
        {
            Namespace = InferNamespace(path, s),
            ClassName = Path.GetFileNameWithoutExtension(path),
            LineDirectivePath = path,
            EmitSourceMappings = false,
            Imports = Imports(path, s, support, compilation),
            ScopedStyleSheet = Sibling(".css"),
            GlobalStyleSheet = Sibling(".global.css"),
            ComponentSourcePath = RelativePath(path, s.ProjectDir) is { } relative && relative != ".." ? relative : path,
            EmitHotReloadHooks = s.Debug,
            Catalog = new GeneratorCatalog(compilation, markup),
        };

        // The generated source is added even when error diagnostics were reported.
        MarkupCompilation result = MarkupCompiler.Compile(text, path, options);
        foreach (MarkupDiagnostic d in result.Diagnostics)
            spc.ReportDiagnostic(ToDiagnostic(d, result.Analysis.Tree.Source, path));
        // Any backtick in the class name becomes an underscore, so a class Grid`2 in App.Pages
        // gives the hint App.Pages.Grid_2.jalledor.g.cs.
        string hint = (options.Namespace + "." + result.ClassName).Replace('`', '_') + ".jalledor.g.cs";
        spc.AddSource(hint, SourceText.From(result.GeneratedCode, Encoding.UTF8));
    }

    /// <summary>
    /// A descriptor is built for each diagnostic, with the markup code as both id and title and the
    /// message passed through the "{0}" format. A negative span length is clamped to zero. Line and
    /// column move from the markup's 1-based positions to Roslyn's 0-based ones.
    /// </summary>
    private static Diagnostic ToDiagnostic(MarkupDiagnostic d, JalleDor.Markup.Compiler.SourceText source, string path)
    {
        var descriptor = new DiagnosticDescriptor(d.Code, d.Code, "{0}", "JalleDor.Markup",
            d.IsError ? DiagnosticSeverity.Error : DiagnosticSeverity.Warning, isEnabledByDefault: true);
        LinePosition start = ToRoslyn(source.GetLinePosition(d.Span.Start));
        LinePosition end = ToRoslyn(source.GetLinePosition(d.Span.End));
        Location location = Location.Create(path, new TextSpan(d.Span.Start, Math.Max(0, d.Span.Length)), new LinePositionSpan(start, end));
        return Diagnostic.Create(descriptor, location, d.Message);
    }

    /// <summary>
    /// Position (1, 1) becomes (0, 0), and values of zero or less clamp to 0 instead of going
    /// negative.
    /// </summary>
    private static LinePosition ToRoslyn(JalleDor.Markup.Compiler.LinePosition p) => new(Math.Max(0, p.Line - 1), Math.Max(0, p.Column - 1));

    /// <summary>RootNamespace plus the file's folder below the project, each segment a valid identifier.</summary>
    private static string InferNamespace(string path, Settings s)
    {
        // Example: RootNamespace App, ProjectDir /src/App and a file in /src/App/Pages/my-list
        // give App.Pages.my_list, and a segment named 3d becomes _3d. A file directly in the
        // project folder, a file outside it, or a missing ProjectDir gets RootNamespace alone. An
        // empty RootNamespace lets the first folder segment lead.
        string ns = s.RootNamespace;
        string? relative = RelativePath(Path.GetDirectoryName(path) ?? "", s.ProjectDir);
        if (string.IsNullOrEmpty(relative) || relative!.StartsWith("..", StringComparison.Ordinal)) return ns;
        foreach (string segment in relative.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var sb = new StringBuilder();
            foreach (char c in segment) sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
            if (sb.Length > 0 && char.IsDigit(sb[0])) sb.Insert(0, '_');
            ns = ns.Length == 0 ? sb.ToString() : ns + "." + sb;
        }
        return ns;
    }

    /// <summary>The @using lines of every _Imports.jalledor from the file's folder up to the project, then JalleDorMarkupNamespaces.</summary>
    private static List<string> Imports(string path, Settings s, ImmutableArray<(string Path, string Text)> support, Compilation compilation)
    {
        // Reads the nearest folder first and walks upward, keeping each namespace once, at its
        // first position, by ordinal comparison. The walk stops at the project folder. With no
        // ProjectDir only the file's own folder is read, and a file outside the project is walked
        // up to the root. JalleDorMarkupNamespaces come next, then those built-in namespaces that
        // exist in the compilation.
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string projectDir = s.ProjectDir.TrimEnd('/', '\\');
        string? dir = Path.GetDirectoryName(path);
        while (!string.IsNullOrEmpty(dir))
        {
            foreach (var (p, t) in support)
                if (string.Equals(p, Path.Combine(dir, ImportsFile), StringComparison.OrdinalIgnoreCase))
                    foreach (string line in t.Split('\n'))
                    {
                        string trimmed = line.Trim();
                        if (!trimmed.StartsWith("@using ", StringComparison.Ordinal)) continue;
                        // Substring(7) drops "@using ", and the trailing semicolon and spaces are
                        // then removed, so "@using App.Models;" yields App.Models.
                        string ns = trimmed.Substring(7).Trim().TrimEnd(';').Trim();
                        if (ns.Length > 0 && seen.Add(ns)) result.Add(ns);
                    }
            if (projectDir.Length == 0 || string.Equals(dir!.TrimEnd('/', '\\'), projectDir, StringComparison.OrdinalIgnoreCase)) break;
            dir = Path.GetDirectoryName(dir);
        }
        foreach (string ns in s.MarkupNamespaces.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            if (seen.Add(ns.Trim())) result.Add(ns.Trim());
        foreach (string ns in s.BuiltInNamespaces.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            if (NamespaceExists(compilation, ns.Trim()) && seen.Add(ns.Trim())) result.Add(ns.Trim());
        return result;
    }

    /// <summary>
    /// Walks down from the compilation's merged global namespace, which includes referenced
    /// assemblies, one segment at a time. JalleDor.Controls therefore needs a JalleDor namespace
    /// holding a Controls namespace, and any missing segment gives false.
    /// </summary>
    private static bool NamespaceExists(Compilation compilation, string ns)
    {
        INamespaceSymbol? current = compilation.GlobalNamespace;
        foreach (string part in ns.Split('.'))
        {
            current = current?.GetNamespaceMembers().FirstOrDefault(n => n.Name == part);
            if (current == null) return false;
        }
        return true;
    }

    /// <summary>
    /// Both sides get a trailing separator before the prefix test so that a sibling folder is not
    /// taken for the project: with ProjectDir /src/App, /src/AppTests/x gives "..", while
    /// /src/App/Pages gives "Pages". The project folder itself gives an empty string, and
    /// backslashes come back as '/'.
    /// </summary>
    private static string? RelativePath(string path, string projectDir)
    {
        if (string.IsNullOrEmpty(projectDir)) return null;
        string root = projectDir.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        string full = path.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return "..";
        return full.Substring(root.Length).TrimEnd(Path.DirectorySeparatorChar).Replace('\\', '/');
    }

    /// <summary>
    /// The incremental pipeline compares Select results with Equals, so value equality here lets
    /// unchanged build properties count as unchanged. GetHashCode leaves out BuiltInNamespaces,
    /// which still keeps it consistent with Equals.
    /// </summary>
    private sealed class Settings : IEquatable<Settings>
    {
        public Settings(string rootNamespace, string projectDir, bool debug, string markupNamespaces, string builtInNamespaces)
        {
            BuiltInNamespaces = builtInNamespaces;
            RootNamespace = rootNamespace;
            ProjectDir = projectDir;
            Debug = debug;
            MarkupNamespaces = markupNamespaces;
        }

        public string RootNamespace { get; }
        public string ProjectDir { get; }
        public bool Debug { get; }
        public string MarkupNamespaces { get; }
        public string BuiltInNamespaces { get; }

        public bool Equals(Settings? other) => other != null && RootNamespace == other.RootNamespace && ProjectDir == other.ProjectDir && Debug == other.Debug && MarkupNamespaces == other.MarkupNamespaces && BuiltInNamespaces == other.BuiltInNamespaces;
        public override bool Equals(object? obj) => Equals(obj as Settings);
        public override int GetHashCode() => (RootNamespace + "|" + ProjectDir + "|" + MarkupNamespaces).GetHashCode() ^ (Debug ? 1 : 0);
    }
}
