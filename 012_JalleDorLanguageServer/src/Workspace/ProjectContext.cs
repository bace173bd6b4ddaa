/*
 * Keeps an in-memory model of one markup project for the language server: C# sources, `.jalledor`
 * markup files, one `_Imports.jalledor` per directory and open CSS buffers. All of these are
 * seeded from disk and then updated by editor buffer events. A Roslyn compilation is built lazily
 * from the parsed C# trees plus one generated skeleton class per markup file. Later edits patch
 * that compilation tree by tree, while an imports change discards it entirely. The compilation
 * drives component discovery, source-file lookup and the projection of one markup document into
 * generated C# inside a project-wide compilation. A Tailwind compiler is likewise built lazily
 * from the configured stylesheets and dropped on CSS edits, and every cached field is guarded by
 * `_sync`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JalleDor.Css;
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.CodeGen;
using JalleDor.Markup.Compiler.Syntax;
using JalleDor.Tailwind;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace JalleDor.LanguageServer.Workspace;

/// <summary>
/// Every public member serializes on `_sync`. Members ending in `Locked` expect the caller to
/// already hold it.
/// </summary>
public sealed class ProjectContext
{
    private static readonly string[] DefaultBuiltInNamespaces =
    {
        "JalleDor.Controls",
        "JalleDor.Controls.Primitives",
    };

    /// <summary>
    /// One shared instance parses every C# file and skeleton, so all trees in the base compilation
    /// use the preview language version.
    /// </summary>
    private static readonly CSharpParseOptions ParseOptions =
        CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Preview);

    /// <summary>
    /// Monitor locks are reentrant, so methods such as `GetImportsForFile` and
    /// `TryResolveComponentSourceFile` can take this lock again while a caller already holds it.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Maps a full path to the current C# text. Case-insensitive keys make paths that differ only
    /// in letter case share one buffer.
    /// </summary>
    private readonly Dictionary<string, string> _csTexts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a full path to the current markup text. Entries here are the only markup files that get
    /// a skeleton in the base compilation.
    /// </summary>
    private readonly Dictionary<string, string> _jalledorTexts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by directory rather than file, so `GetImportsForFile` can walk up a file's parent
    /// directories and look each one up directly.
    /// </summary>
    private readonly Dictionary<string, string> _importsByDir = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only CSS text pushed through `UpdateBuffer`. `ReadCssBufferOrFileLocked` falls back to
    /// disk for anything missing here.
    /// </summary>
    private readonly Dictionary<string, string> _cssBuffers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parsed tree per C# path. It is kept even when `_baseCompilation` is reset, so the old tree
    /// can be found for `ReplaceSyntaxTree` and reused on rebuild without reparsing.
    /// </summary>
    private readonly Dictionary<string, SyntaxTree> _csTrees = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per markup path: the skeleton's parsed tree, the type key it declares, and the skeleton
    /// text. The text is compared to skip reparsing when an edit leaves the skeleton unchanged.
    /// </summary>
    private readonly Dictionary<string, (SyntaxTree tree, string fullTypeKey, string text)> _jalledorSkeletons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a skeleton type key such as "App.Pages.List&lt;TItem&gt;" to its markup path. The
    /// comparison is ordinal because C# type names are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, string> _componentSourceFiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Null means the compilation must be rebuilt from the buffers on the next read, through
    /// `EnsureBaseCompilationLocked`.
    /// </summary>
    private CSharpCompilation? _baseCompilation;
    /// <summary>
    /// Cached result of `DiscoverComponentsLocked`. It is reset to null whenever a C# tree or
    /// skeleton changes.
    /// </summary>
    private IReadOnlyList<ComponentSymbolSummary>? _discoverableComponents;
    /// <summary>
    /// Created on demand together with `_tailwindIntrospection`, and always cleared together with
    /// it.
    /// </summary>
    private TailwindCompiler? _tailwindCompiler;
    private TailwindIntrospection? _tailwindIntrospection;

    /// <summary>
    /// Normalizes the project path and fills blank names with defaults, then seeds the buffers from
    /// the listed files. Files that do not exist are skipped, and unreadable files become empty
    /// text through `SafeReadAllText`. If a path appears twice, the later entry overwrites the
    /// earlier one.
    /// </summary>
    public ProjectContext(
        string projectPath,
        string rootNamespace,
        string assemblyName,
        string targetFramework,
        string? targetPath,
        IReadOnlyList<string> extraMarkupNamespaces,
        IReadOnlyList<string> builtInMarkupNamespaces,
        IReadOnlyList<string> referencePaths,
        IReadOnlyList<string> compileFiles,
        IReadOnlyList<string> jalledorFiles,
        IReadOnlyList<string> importsFiles,
        IReadOnlyList<string> tailwindStylesheets,
        IReadOnlyList<string> globalStylesheets)
    {
        ProjectPath = Path.GetFullPath(projectPath);
        // A project path at a filesystem root yields no directory; the empty string then makes
        // `InferNamespace` fall back to `RootNamespace`.
        ProjectDir = Path.GetDirectoryName(ProjectPath) ?? string.Empty;
        // For example, "/src/App/App.csproj" with a blank root namespace gives "App". A blank
        // assembly name then also becomes "App".
        RootNamespace = string.IsNullOrWhiteSpace(rootNamespace)
            ? Path.GetFileNameWithoutExtension(ProjectPath)
            : rootNamespace;
        AssemblyName = string.IsNullOrWhiteSpace(assemblyName)
            ? RootNamespace
            : assemblyName;
        TargetFramework = targetFramework;
        TargetPath = targetPath;
        ExtraMarkupNamespaces = extraMarkupNamespaces;
        BuiltInMarkupNamespaces = builtInMarkupNamespaces;
        ReferencePaths = referencePaths;
        TailwindStylesheets = tailwindStylesheets;
        GlobalStylesheets = globalStylesheets;

        // Seed the in-memory buffers from the files on disk.
        foreach (var file in compileFiles)
        {
            if (File.Exists(file))
                _csTexts[Path.GetFullPath(file)] = SafeReadAllText(file);
        }
        foreach (var file in jalledorFiles)
        {
            if (File.Exists(file))
                _jalledorTexts[Path.GetFullPath(file)] = SafeReadAllText(file);
        }
        foreach (var file in importsFiles)
        {
            if (!File.Exists(file))
                continue;
            // Two imports files in the same directory share one key, so the later one in the list
            // replaces the first.
            var dir = Path.GetDirectoryName(Path.GetFullPath(file)) ?? string.Empty;
            _importsByDir[dir] = SafeReadAllText(file);
        }
    }

    public string ProjectPath { get; }

    public string ProjectDir { get; }

    public string RootNamespace { get; }

    public string AssemblyName { get; }

    public string TargetFramework { get; }

    public string? TargetPath { get; }

    public IReadOnlyList<string> ExtraMarkupNamespaces { get; }

    public IReadOnlyList<string> BuiltInMarkupNamespaces { get; }

    public IReadOnlyList<string> ReferencePaths { get; }

    public IReadOnlyList<string> TailwindStylesheets { get; }

    public IReadOnlyList<string> GlobalStylesheets { get; }

    /// <summary>
    /// Forces the base compilation to exist because `_componentSourceFiles` is only filled while
    /// building or patching it. A copy is returned so callers can iterate after the lock is
    /// released.
    /// </summary>
    public IReadOnlyDictionary<string, string> ComponentSourceFiles
    {
        get
        {
            lock (_sync)
            {
                EnsureBaseCompilationLocked();
                return new Dictionary<string, string>(_componentSourceFiles, StringComparer.Ordinal);
            }
        }
    }

    /// <summary>
    /// The first call creates the compiler and caches both it and its introspection. Later calls
    /// return the cache until CSS edits or `InvalidateStyles` clear it.
    /// </summary>
    public TailwindIntrospection GetTailwindIntrospection()
    {
        lock (_sync)
        {
            if (_tailwindIntrospection != null)
                return _tailwindIntrospection;
            _tailwindCompiler = CreateTailwindCompilerLocked();
            _tailwindIntrospection = _tailwindCompiler.Introspection;
            return _tailwindIntrospection;
        }
    }

    /// <summary>
    /// Fills whichever of the two fields is missing, so this getter and `GetTailwindIntrospection`
    /// share one compiler instance.
    /// </summary>
    public global::JalleDor.Tailwind.TailwindCompiler GetTailwindCompiler()
    {
        lock (_sync)
        {
            _tailwindCompiler ??= CreateTailwindCompilerLocked();
            _tailwindIntrospection ??= _tailwindCompiler.Introspection;
            return _tailwindCompiler;
        }
    }

    /// <summary>
    /// The next call to either Tailwind getter rebuilds the compiler from the configured
    /// stylesheets and the current CSS buffers.
    /// </summary>
    public void InvalidateStyles()
    {
        lock (_sync)
        {
            _tailwindCompiler = null;
            _tailwindIntrospection = null;
        }
    }

    /// <summary>
    /// Dispatches on the file extension; paths with other extensions are ignored. For markup and
    /// C#, text identical to the stored buffer returns early, so no cache is invalidated by a no-op
    /// save.
    /// </summary>
    public void UpdateBuffer(string filePath, string text)
    {
        var fullPath = Path.GetFullPath(filePath);
        lock (_sync)
        {
            if (fullPath.EndsWith(".jalledor", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(Path.GetFileName(fullPath), "_Imports.jalledor", StringComparison.OrdinalIgnoreCase))
                {
                    // The directory holding this imports file is the key that `GetImportsForFile`
                    // looks up.
                    var dir = Path.GetDirectoryName(fullPath) ?? string.Empty;
                    if (_importsByDir.TryGetValue(dir, out var existingImports) && string.Equals(existingImports, text, StringComparison.Ordinal))
                        return;

                    // Imports are written into every skeleton's using list, so all skeletons and
                    // the compilation are thrown away. `_csTrees` survives, so C# files are not
                    // reparsed on the rebuild.
                    _importsByDir[dir] = text;
                    _jalledorSkeletons.Clear();
                    _baseCompilation = null;
                    _discoverableComponents = null;
                    return;
                }

                if (_jalledorTexts.TryGetValue(fullPath, out var existing) && string.Equals(existing, text, StringComparison.Ordinal))
                    return;

                _jalledorTexts[fullPath] = text;
                // This patches the compilation only if one exists. Otherwise
                // `EnsureBaseCompilationLocked` builds the skeleton later from `_jalledorTexts`.
                UpdateJalledorSkeletonIncrementalLocked(fullPath, text);
                return;
            }

            if (fullPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            {
                if (_csTexts.TryGetValue(fullPath, out var existingCs) && string.Equals(existingCs, text, StringComparison.Ordinal))
                    return;
                _csTexts[fullPath] = text;

                // Re-parse just this file and patch the compilation. If the base
                // compilation hasn't been built yet (or we've been invalidated),
                // the next read will materialize it from scratch.
                var newTree = CSharpSyntaxTree.ParseText(text, ParseOptions, fullPath);
                if (_baseCompilation != null)
                {
                    _baseCompilation = _csTrees.TryGetValue(fullPath, out var oldTree)
                        ? _baseCompilation.ReplaceSyntaxTree(oldTree, newTree)
                        : _baseCompilation.AddSyntaxTrees(newTree);
                }
                // The tree is stored even when no compilation exists yet, so the next
                // `EnsureBaseCompilationLocked` reuses it instead of parsing again.
                _csTrees[fullPath] = newTree;
                // A C# edit can add, remove or change component types, so the discovery cache is
                // dropped.
                _discoverableComponents = null;
                return;
            }

            if (fullPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
            {
                // CSS buffers are read only when the Tailwind compiler is created, so the compiler
                // is dropped to pick up this text.
                _cssBuffers[fullPath] = text;
                _tailwindCompiler = null;
                _tailwindIntrospection = null;
            }
        }
    }

    /// <summary>
    /// Mirrors `UpdateBuffer` for a closed or deleted file. Paths with other extensions are
    /// ignored.
    /// </summary>
    public void RemoveBuffer(string filePath)
    {
        var fullPath = Path.GetFullPath(filePath);
        lock (_sync)
        {
            if (fullPath.EndsWith(".jalledor", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(Path.GetFileName(fullPath), "_Imports.jalledor", StringComparison.OrdinalIgnoreCase))
                {
                    var dir = Path.GetDirectoryName(fullPath) ?? string.Empty;
                    // The caches are invalidated only if an imports entry was actually recorded
                    // for this directory.
                    if (_importsByDir.Remove(dir))
                    {
                        _jalledorSkeletons.Clear();
                        _baseCompilation = null;
                        _discoverableComponents = null;
                    }
                    return;
                }

                _jalledorTexts.Remove(fullPath);
                // A skeleton exists only if the compilation was built or patched after this file
                // was added. Otherwise only the text needs removing.
                if (_jalledorSkeletons.Remove(fullPath, out var skeleton))
                {
                    // Drops the type-key mapping so `TryResolveComponentSourceFile` stops pointing
                    // at the removed file.
                    _componentSourceFiles.Remove(skeleton.fullTypeKey);
                    if (_baseCompilation != null)
                        _baseCompilation = _baseCompilation.RemoveSyntaxTrees(skeleton.tree);
                    _discoverableComponents = null;
                }
                return;
            }

            if (fullPath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
            {
                _csTexts.Remove(fullPath);
                // When no tree was ever parsed for this file, nothing references it and the caches
                // stay valid.
                if (_csTrees.Remove(fullPath, out var oldTree))
                {
                    if (_baseCompilation != null)
                        _baseCompilation = _baseCompilation.RemoveSyntaxTrees(oldTree);
                    _discoverableComponents = null;
                }
                return;
            }

            if (fullPath.EndsWith(".css", StringComparison.OrdinalIgnoreCase))
            {
                _cssBuffers.Remove(fullPath);
                _tailwindCompiler = null;
                _tailwindIntrospection = null;
            }
        }
    }

    /// <summary>
    /// Rebuilds the per-file skeleton that represents an in-memory <c>.jalledor</c> buffer
    /// and patches it into the base compilation.
    /// </summary>
    private void UpdateJalledorSkeletonIncrementalLocked(string fullPath, string text)
    {
        // With no compilation to patch, any stale skeleton is discarded rather than rebuilt.
        // `EnsureBaseCompilationLocked` will create a skeleton for every entry in `_jalledorTexts`
        // anyway.
        if (_baseCompilation == null)
        {
            _jalledorSkeletons.Remove(fullPath);
            _discoverableComponents = null;
            return;
        }

        var analysis = MarkupCompiler.Analyze(text, fullPath);
        // `GetImportsForFile` takes `_sync` again; this works because the lock is reentrant.
        var imports = GetImportsForFile(fullPath);
        var defaultNamespace = InferNamespace(fullPath);

        var skeleton = BuildSkeleton(analysis, defaultNamespace, fullPath, imports, out var fullTypeKey);

        // On a failed lookup `existing` holds default values, so its `tree` is null and the check
        // below treats the file as new.
        if (_jalledorSkeletons.TryGetValue(fullPath, out var existing)
            && string.Equals(existing.text, skeleton, StringComparison.Ordinal)
            && string.Equals(existing.fullTypeKey, fullTypeKey, StringComparison.Ordinal))
        {
            return;
        }

        var newTree = CSharpSyntaxTree.ParseText(
            skeleton,
            ParseOptions,
            path: fullPath + ".skeleton.g.cs");

        if (existing.tree != null)
        {
            // An `@namespace` or `@typeparam` edit can change the declared type, so the old key's
            // mapping is removed before the new one is written.
            if (!string.Equals(existing.fullTypeKey, fullTypeKey, StringComparison.Ordinal))
                _componentSourceFiles.Remove(existing.fullTypeKey);
            _baseCompilation = _baseCompilation.ReplaceSyntaxTree(existing.tree, newTree);
        }
        else
        {
            _baseCompilation = _baseCompilation.AddSyntaxTrees(newTree);
        }
        _jalledorSkeletons[fullPath] = (newTree, fullTypeKey, skeleton);
        _componentSourceFiles[fullTypeKey] = fullPath;
        _discoverableComponents = null;
    }

    /// <summary>
    /// Resolves the fully-qualified type name a component markup file's generated class
    /// will declare. Pass <paramref name="sourceOverride"/> when the caller is probing a
    /// not-yet-saved editor buffer; otherwise the buffer store is consulted.
    /// </summary>
    public string ResolveComponentFullTypeName(string filePath, string? sourceOverride = null)
    {
        var fullPath = Path.GetFullPath(filePath);
        var className = Path.GetFileNameWithoutExtension(fullPath);
        var defaultNamespace = InferNamespace(fullPath);

        var source = sourceOverride;
        if (source == null)
        {
            lock (_sync)
                _jalledorTexts.TryGetValue(fullPath, out source);
            if (source == null && File.Exists(fullPath))
                source = SafeReadAllText(fullPath);
        }

        if (!string.IsNullOrEmpty(source))
        {
            try
            {
                var analysis = MarkupCompiler.Analyze(source, fullPath);
                // Only the first top-level `@namespace` directive with a non-blank value is used.
                foreach (var item in analysis.Tree.Root.Items)
                {
                    if (item is DirectiveSyntax dir
                        && string.Equals(dir.Name, "namespace", StringComparison.Ordinal)
                        && !string.IsNullOrWhiteSpace(dir.Value))
                    {
                        defaultNamespace = dir.Value.Trim();
                        break;
                    }
                }
            }
            catch
            {
                // Best-effort namespace resolution; fall back to the path-derived namespace.
            }
        }

        // An empty namespace, possible only when the root namespace is empty, yields the bare
        // class name.
        return string.IsNullOrEmpty(defaultNamespace)
            ? className
            : defaultNamespace + "." + className;
    }

    /// <summary>
    /// Returns the buffered text for <paramref name="path"/> when an editor buffer is
    /// open and the file on disk otherwise. Used for sibling stylesheets whose buffers
    /// are stored alongside the markup buffers (<c>Foo.jalledor.css</c>).
    /// </summary>
    private string? ReadCssBufferOrFileLocked(string path)
    {
        // An open buffer wins even when its text is empty, so a cleared editor buffer hides the
        // file on disk.
        if (_cssBuffers.TryGetValue(path, out var buffered))
            return buffered;
        if (!File.Exists(path))
            return null;
        return SafeReadAllText(path);
    }

    public IReadOnlyList<string> GetImportsForFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return Array.Empty<string>();

        lock (_sync)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var current = Path.GetDirectoryName(Path.GetFullPath(filePath));

            while (!string.IsNullOrEmpty(current))
            {
                if (_importsByDir.TryGetValue(current, out var content))
                    ParseImports(content, result, seen);

                // The project directory's own imports have already been read at this point, so the
                // break comes after processing it.
                if (string.Equals(current, ProjectDir, StringComparison.OrdinalIgnoreCase))
                    break;
                current = Path.GetDirectoryName(current);
            }

            return result;
        }
    }

    /// <summary>
    /// Appends each folder between `ProjectDir` and the file's directory to `RootNamespace`. With
    /// root "App", the file "Pages/my-admin/Edit.jalledor" gives "App.Pages.myadmin". Files
    /// directly in the project directory or outside it (a relative path starting with "..") get
    /// `RootNamespace` alone. A folder whose sanitized name is empty is skipped, and any exception
    /// also yields `RootNamespace`.
    /// </summary>
    public string InferNamespace(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(ProjectDir))
            return RootNamespace;

        try
        {
            var relative = Path.GetRelativePath(ProjectDir, Path.GetDirectoryName(Path.GetFullPath(filePath)) ?? ProjectDir);
            if (string.IsNullOrEmpty(relative) || relative == "." || relative.StartsWith("..", StringComparison.Ordinal))
                return RootNamespace;

            var parts = relative.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            var sb = new System.Text.StringBuilder(RootNamespace);
            foreach (var part in parts)
            {
                var sanitized = SanitizeIdentifier(part);
                if (sanitized.Length == 0)
                    continue;
                sb.Append('.');
                sb.Append(sanitized);
            }
            return sb.ToString();
        }
        catch
        {
            return RootNamespace;
        }
    }

    /// <summary>
    /// Builds the base compilation if needed and caches the discovery result until a C# or markup
    /// change resets it.
    /// </summary>
    public IReadOnlyList<ComponentSymbolSummary> GetDiscoverableComponents()
    {
        lock (_sync)
        {
            if (_discoverableComponents != null)
                return _discoverableComponents;

            var comp = EnsureBaseCompilationLocked();
            _discoverableComponents = DiscoverComponentsLocked(comp);
            return _discoverableComponents;
        }
    }

    /// <summary>
    /// Analyzes an <c>.jalledor</c> document end-to-end and returns the generated C#,
    /// the per-line source map, and a project-wide Roslyn compilation that includes
    /// the projected tree.
    /// </summary>
    public ProjectedDocument? ProjectJalledorDocument(string uri, string? filePath, string text)
    {
        var fullPath = string.IsNullOrWhiteSpace(filePath) ? null : Path.GetFullPath(filePath);
        // The buffer update takes and releases the lock on its own before the block below, so the
        // file's skeleton reflects this text. Without a file path, nothing is stored and no
        // skeleton exists for the document.
        if (fullPath != null)
            UpdateBuffer(fullPath, text);

        lock (_sync)
        {
            var baseComp = EnsureBaseCompilationLocked();
            var imports = GetImportsForFile(fullPath);
            var defaultNamespace = InferNamespace(fullPath);

            // The catalog sees the base compilation, where this file is still represented by its
            // skeleton rather than its projection.
            var catalog = new RoslynComponentCatalog(baseComp, ExtraMarkupNamespaces, BuiltInMarkupNamespaces);

            // Relative with forward slashes, the same form BuildSkeleton writes into the
            // ComponentSource attribute, e.g. "Pages/Home.jalledor".
            var componentSourcePath = fullPath != null && !string.IsNullOrEmpty(ProjectDir)
                ? Path.GetRelativePath(ProjectDir, fullPath).Replace('\\', '/')
                : fullPath;

            // Wire the file's sibling stylesheets (Foo.jalledor.css / Foo.jalledor.global.css)
            // into the compile pipeline. The buffer text wins over the on-disk version
            // since the editor's most-recent contents are what the user is editing right
            // now.
            var scopedCss = fullPath != null ? ReadCssBufferOrFileLocked(fullPath + ".css") : null;
            // Either sheet is null when there is no path, no buffer and no file on disk.
            var globalCss = fullPath != null ? ReadCssBufferOrFileLocked(fullPath + ".global.css") : null;

            var analysis = MarkupCompiler.Analyze(text, fullPath);
            // Returns null when the file's type or the framework base cannot be resolved, and the
            // emitter then receives no class info.
            var classInfo = BuildClassInfoLocked(baseComp, analysis, defaultNamespace, fullPath);
            // Hidden line directives together with emitted source mappings give `SourceMapper`
            // what it needs to translate positions between the markup and the generated C#.
            var options = new CSharpEmitOptions
            {
                Namespace = defaultNamespace,
                ClassName = fullPath != null ? Path.GetFileNameWithoutExtension(fullPath) : null,
                LineDirectiveMode = LineDirectiveMode.Hidden,
                EmitSourceMappings = true,
                LineDirectivePath = fullPath,
                ComponentSourcePath = componentSourcePath,
                Catalog = catalog,
                ClassInfo = classInfo,
                Imports = imports,
                ScopedStyleSheet = scopedCss,
                GlobalStyleSheet = globalCss,
                EmitPropsGlue = true,
                EmitNullableRestore = true,
            };

            var compilation = MarkupCompiler.Compile(text, fullPath, options);
            var mapper = new SourceMapper(compilation.Analysis.Tree.Source, compilation.GeneratedCode, compilation.SourceMappings);

            // Synthesize a tree for the projected text. Use a sentinel path so
            // ReplaceSyntaxTree can find an existing tree under the same file key.
            var projectedPath = (fullPath ?? uri) + ".g.cs";
            var parseOptions = CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Preview);
            var projectedTree = CSharpSyntaxTree.ParseText(compilation.GeneratedCode, parseOptions, projectedPath);

            // Swap in the projected file by replacing the matching skeleton-file key (or filePath key).
            CSharpCompilation? projectWide = baseComp;
            // Compilations are immutable, so `baseComp` and `_baseCompilation` stay unchanged. The
            // skeleton tree, or a projection from an earlier call, is swapped out so this file is
            // represented by one tree in `projectWide`.
            if (fullPath != null)
            {
                var skeletonPath = fullPath + ".skeleton.g.cs";
                var oldTree = baseComp.SyntaxTrees.FirstOrDefault(t =>
                    string.Equals(t.FilePath, skeletonPath, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t.FilePath, projectedPath, StringComparison.OrdinalIgnoreCase));
                projectWide = oldTree != null
                    ? baseComp.ReplaceSyntaxTree(oldTree, projectedTree)
                    : baseComp.AddSyntaxTrees(projectedTree);
            }
            else
            {
                // With no path there is no skeleton to match, so the projection is simply added.
                projectWide = baseComp.AddSyntaxTrees(projectedTree);
            }

            return new ProjectedDocument(
                uri,
                fullPath,
                text,
                compilation,
                mapper,
                projectedTree,
                projectWide,
                this,
                imports,
                classInfo);
        }
    }

    /// <summary>
    /// Tries three sources in order. First, a `ComponentSource` attribute whose path, rooted or
    /// relative to `ProjectDir`, exists on disk. Second, the skeleton type-key map. Third, the
    /// type's first source location outside generated ".g.cs" files. Returns null if all three
    /// fail.
    /// </summary>
    public string? TryResolveComponentSourceFile(INamedTypeSymbol symbol)
    {
        foreach (var attr in symbol.GetAttributes())
        {
            if (attr.AttributeClass?.Name != "ComponentSourceAttribute") continue;
            if (attr.ConstructorArguments.Length == 0) continue;
            if (attr.ConstructorArguments[0].Value is string mappedPath && !string.IsNullOrWhiteSpace(mappedPath))
            {
                var resolvedPath = Path.IsPathRooted(mappedPath) ? mappedPath : Path.GetFullPath(Path.Combine(ProjectDir, mappedPath));
                if (File.Exists(resolvedPath))
                    return resolvedPath;
            }
        }

        // This display form prints the original definition with its namespace and type-parameter
        // names. That is the same shape `BuildSkeleton` writes into `fullTypeKey`, e.g.
        // "App.Pages.List<TItem>".
        var key = symbol.OriginalDefinition.ToDisplayString(SymbolDisplayFormat.CSharpErrorMessageFormat);
        lock (_sync)
        {
            // The type-key map is only filled while the compilation is built, so this forces the
            // build. The lock is reentrant, so calls from `DiscoverComponentsLocked` still work.
            EnsureBaseCompilationLocked();
            if (_componentSourceFiles.TryGetValue(key, out var original))
                return original;
        }

        foreach (var loc in symbol.Locations)
        {
            if (!loc.IsInSource) continue;
            var path = loc.SourceTree?.FilePath;
            if (string.IsNullOrEmpty(path)) continue;
            if (path.EndsWith(".skeleton.g.cs", StringComparison.OrdinalIgnoreCase))
                continue;
            if (path.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase))
                continue;
            return path;
        }

        return null;
    }

    /// <summary>
    /// Constructs the base compilation if it hasn't been built yet (or has been
    /// invalidated by a buffer event). Subsequent updates patch the cached tree
    /// list in place rather than rebuilding from scratch.
    /// </summary>
    private CSharpCompilation EnsureBaseCompilationLocked()
    {
        if (_baseCompilation != null)
            return _baseCompilation;

        // The map is refilled below from every skeleton, so entries for removed files disappear on
        // each rebuild.
        _componentSourceFiles.Clear();

        var trees = new List<SyntaxTree>(_csTexts.Count + _jalledorTexts.Count);
        foreach (var entry in _csTexts)
        {
            // Trees from earlier edits are reused; only texts without a cached tree are parsed
            // here.
            if (!_csTrees.TryGetValue(entry.Key, out var tree))
            {
                tree = CSharpSyntaxTree.ParseText(entry.Value, ParseOptions, path: entry.Key);
                _csTrees[entry.Key] = tree;
            }
            trees.Add(tree);
        }

        foreach (var entry in _jalledorTexts)
        {
            var path = entry.Key;
            var text = entry.Value;
            // Skeletons patched in by `UpdateJalledorSkeletonIncrementalLocked` are reused;
            // missing ones are generated from the stored text.
            if (!_jalledorSkeletons.TryGetValue(path, out var skeleton))
            {
                var analysis = MarkupCompiler.Analyze(text, path);
                var imports = GetImportsForFile(path);
                var defaultNamespace = InferNamespace(path);
                var source = BuildSkeleton(analysis, defaultNamespace, path, imports, out var fullTypeKey);
                skeleton = (CSharpSyntaxTree.ParseText(source, ParseOptions, path: path + ".skeleton.g.cs"), fullTypeKey, source);
                _jalledorSkeletons[path] = skeleton;
            }
            _componentSourceFiles[skeleton.fullTypeKey] = path;
            trees.Add(skeleton.tree);
        }

        // Reference paths the cache cannot load are skipped. If none load, the default trusted
        // references are used so core types still bind.
        var references = new List<MetadataReference>(ReferencePaths.Count);
        foreach (var path in ReferencePaths)
        {
            var reference = MetadataReferenceCache.TryGet(path);
            if (reference != null)
                references.Add(reference);
        }
        if (references.Count == 0)
            references.AddRange(MetadataReferenceCache.GetDefaultTrustedReferences());

        // The options are a library with unsafe code allowed and the nullable context enabled for
        // every tree.
        var compilationOptions = new CSharpCompilationOptions(
            OutputKind.DynamicallyLinkedLibrary,
            allowUnsafe: true,
            nullableContextOptions: NullableContextOptions.Enable);

        _baseCompilation = CSharpCompilation.Create(AssemblyName, trees, references, compilationOptions);
        return _baseCompilation;
    }

    /// <summary>
    /// Synthesizes the per-file <c>.jalledor.skeleton.g.cs</c> the LSP feeds through
    /// Roslyn so directive-driven members (namespace, inherits, implements, generics)
    /// flow through normal symbol binding. The code-block bodies are appended verbatim
    /// so <c>@code</c> members are visible to semantic consumers.
    /// </summary>
    private string BuildSkeleton(
        MarkupAnalysis analysis,
        string defaultNamespace,
        string filePath,
        IReadOnlyList<string> imports,
        out string fullTypeKey)
    {
        var root = analysis.Tree.Root;
        var effectiveNamespace = defaultNamespace;
        var inherits = "global::JalleDor.UI.Component";
        var implements = new List<string>();
        var typeParameters = new List<(string Name, string? Constraint)>();
        var usings = new List<string>();
        var codeBlocks = new List<string>();

        // Only top-level items are read. A later `@namespace` or `@inherits` overrides an earlier
        // one, `@using` and `@implements` accumulate, and blank values and unknown directives are
        // ignored.
        foreach (var item in root.Items)
        {
            if (item is DirectiveSyntax dir)
            {
                var value = dir.Value.Trim();
                switch (dir.Name)
                {
                    case "namespace":
                        if (value.Length > 0)
                            effectiveNamespace = value;
                        break;
                    case "using":
                        if (value.Length > 0)
                            usings.Add(value);
                        break;
                    case "inherits":
                        if (value.Length > 0)
                            inherits = value;
                        break;
                    case "implements":
                        if (value.Length > 0)
                            implements.Add(value);
                        break;
                    case "typeparam":
                        if (value.Length > 0)
                        {
                            // The match needs spaces on both sides. "TItem where TItem : class"
                            // becomes the name "TItem" and the constraint "where TItem : class",
                            // because slicing from `whereIndex + 1` drops the leading space.
                            var whereIndex = value.IndexOf(" where ", StringComparison.Ordinal);
                            if (whereIndex >= 0)
                                typeParameters.Add((value[..whereIndex].Trim(), value[(whereIndex + 1)..].Trim()));
                            else
                                typeParameters.Add((value, null));
                        }
                        break;
                }
            }
            else if (item is CodeBlockSyntax code)
            {
                codeBlocks.Add(code.Code);
            }
        }

        // For example, "2col-grid.jalledor" becomes "_2colgrid". A name with no letters, digits or
        // underscores becomes "Component".
        var sanitized = SanitizeIdentifier(Path.GetFileNameWithoutExtension(filePath));
        if (string.IsNullOrEmpty(sanitized))
            sanitized = "Component";

        // For example, "App.Pages.List<TItem, TKey>" for two type parameters. This is the form
        // that `TryResolveComponentSourceFile` looks up.
        var fullTypeKeyBuilder = typeParameters.Count > 0
            ? $"{effectiveNamespace}.{sanitized}<{string.Join(", ", typeParameters.Select(t => t.Name))}>"
            : effectiveNamespace + "." + sanitized;

        fullTypeKey = fullTypeKeyBuilder;

        var builder = new System.Text.StringBuilder(512);
        // The usings come after the file-scoped namespace, so they are scoped to that namespace.
        // They are written in order: fixed ones, then `@using` directives, the imports chain,
        // extra namespaces and built-in namespaces.
        builder.AppendLine("#nullable enable");
        builder.Append("namespace ").Append(effectiveNamespace).AppendLine(";");
        builder.AppendLine("using System;");
        builder.AppendLine("using System.Collections.Generic;");
        builder.AppendLine("using System.Linq;");
        builder.AppendLine("using JalleDor.UI;");
        foreach (var usingNs in usings)
            builder.Append("using ").Append(usingNs).AppendLine(";");
        foreach (var usingNs in imports)
            builder.Append("using ").Append(usingNs).AppendLine(";");
        foreach (var ns in ExtraMarkupNamespaces)
            if (!string.IsNullOrWhiteSpace(ns))
                builder.Append("using ").Append(ns).AppendLine(";");
        foreach (var ns in BuiltInMarkupNamespaces)
            if (!string.IsNullOrWhiteSpace(ns))
                builder.Append("using ").Append(ns).AppendLine(";");

        // The path is written relative to the project with forward slashes, and quotes are escaped
        // so it forms a valid string literal inside the attribute.
        var componentSourcePath = !string.IsNullOrEmpty(ProjectDir)
            ? Path.GetRelativePath(ProjectDir, filePath).Replace('\\', '/')
            : filePath.Replace('\\', '/');
        builder.Append("[global::JalleDor.UI.ComponentSource(\"").Append(componentSourcePath.Replace("\"", "\\\"")).AppendLine("\")]");

        builder.Append("public partial class ").Append(sanitized);
        if (typeParameters.Count > 0)
            builder.Append('<').Append(string.Join(", ", typeParameters.Select(t => t.Name))).Append('>');
        builder.Append(" : ").Append(inherits);
        foreach (var impl in implements)
            builder.Append(", ").Append(impl);
        foreach (var tp in typeParameters)
        {
            // Constraints follow the base list: "TItem where TItem : class" yields "public partial
            // class List<TItem> : global::JalleDor.UI.Component where TItem : class".
            if (!string.IsNullOrEmpty(tp.Constraint))
                builder.Append(' ').Append(tp.Constraint);
        }
        builder.AppendLine();
        builder.AppendLine("{");
        // Empty method whose body serves as the position for speculative binding of bind targets.
        builder.AppendLine("private void __JalleDorMarkupBindProbe() { }");
        // Code blocks are pasted verbatim into the class body, so a syntax error in `@code` shows
        // up as an error in the skeleton tree.
        foreach (var block in codeBlocks)
            builder.AppendLine(block);
        builder.AppendLine("}");

        return builder.ToString();
    }

    /// <summary>
    /// Resolves the class declared in <paramref name="analysis"/> and collects the bind
    /// targets rooted in a <c>State&lt;T&gt;</c> as well as the names of its
    /// <c>State&lt;T&gt;</c> / <c>Computed&lt;T&gt;</c> members.
    /// </summary>
    private ComponentClassInfo? BuildClassInfoLocked(
        CSharpCompilation baseComp,
        MarkupAnalysis analysis,
        string defaultNamespace,
        string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return null;

        // Re-derive the same namespace/class-name pair the emitter uses for this file.
        var namespaceName = defaultNamespace;
        var typeParameterCount = 0;
        foreach (var item in analysis.Tree.Root.Items)
        {
            if (item is DirectiveSyntax dir)
            {
                var value = dir.Value.Trim();
                if (dir.Name == "namespace" && value.Length > 0)
                    namespaceName = value;
                else if (dir.Name == "typeparam" && value.Length > 0)
                    typeParameterCount++;
            }
        }

        var className = SanitizeIdentifier(Path.GetFileNameWithoutExtension(filePath));
        if (string.IsNullOrEmpty(className))
            className = "Component";

        // The metadata name uses backtick arity, so one typeparam in List.jalledor under App.Pages
        // gives "App.Pages.List`1". GetTypeByMetadataName does not accept the "<TItem>" form kept
        // in the skeleton map.
        var fullTypeKey = typeParameterCount > 0
            ? namespaceName + "." + className + "`" + typeParameterCount
            : namespaceName + "." + className;

        // The type comes from the file's skeleton or user C#, so a file whose skeleton is not in
        // the compilation gets null here.
        var componentSymbol = baseComp.GetTypeByMetadataName(fullTypeKey);
        var componentBase = baseComp.GetTypeByMetadataName("JalleDor.UI.Component");
        if (componentSymbol == null || componentBase == null)
            return null;

        var stateType = baseComp.GetTypeByMetadataName("JalleDor.UI.State`1");
        var computedType = baseComp.GetTypeByMetadataName("JalleDor.UI.Computed`1");
        var methods = new List<string>();

        // A target is kept only when the skeleton tree and its probe method are present. If
        // `State<T>` is missing from the compilation, no targets are kept.
        var bindTargets = CSharpEmitter.CollectBindTargets(analysis.NormalizedRoot);
        if (bindTargets.Count > 0 && stateType != null)
        {
            // Resolve each bind target's type via a speculative semantic model against
            // the file's skeleton tree. Targets whose type's original definition is
            // `JalleDor.UI.State<T>` are recorded; all others are ignored.
            var skeletonPath = filePath + ".skeleton.g.cs";
            var skeletonTree = baseComp.SyntaxTrees.FirstOrDefault(t =>
                string.Equals(t.FilePath, skeletonPath, StringComparison.OrdinalIgnoreCase));
            if (skeletonTree != null)
            {
                var semanticModel = baseComp.GetSemanticModel(skeletonTree);
                var method = skeletonTree.GetRoot().DescendantNodes().OfType<MethodDeclarationSyntax>()
                    .FirstOrDefault(m => m.Identifier.ValueText == "__JalleDorMarkupBindProbe");
                var body = method?.Body;
                if (body != null)
                {
                    // Binding just inside the probe method's body puts the class's members,
                    // including `@code` members, in scope for each target expression.
                    var position = body.OpenBraceToken.Span.End;
                    foreach (var target in bindTargets)
                    {
                        // The arguments are offset 0, default options, and `consumeFullText` true,
                        // so trailing text in a target is parsed rather than silently dropped.
                        var probe = SyntaxFactory.ParseExpression(target, 0, null, true);
                        var info = semanticModel.GetSpeculativeTypeInfo(position, probe, SpeculativeBindingOption.BindAsExpression);
                        if (info.Type is INamedTypeSymbol named
                            && SymbolEqualityComparer.Default.Equals(named.OriginalDefinition, stateType))
                        {
                            methods.Add(target);
                        }
                    }
                }
            }
        }

        // Probe the user's component symbol for fields/properties whose declared type is a
        // `State<T>` or a `Computed<T>`. Walk the inheritance chain (excluding the framework
        // base) so derived `@code { }` members are picked up too.
        var collectionProbeNames = new List<string>();
        if (stateType != null || computedType != null)
        {
            var sawProbeName = new HashSet<string>(StringComparer.Ordinal);
            // The walk stops at `Component` itself. If the type never reaches it, the walk
            // continues up to `object`.
            for (var current = componentSymbol; current != null && !SymbolEqualityComparer.Default.Equals(current.OriginalDefinition, componentBase); current = current.BaseType)
            {
                foreach (var member in current.GetMembers())
                {
                    if (member.IsStatic || member.IsImplicitlyDeclared)
                        continue;
                    ITypeSymbol? memberType = member switch
                    {
                        IFieldSymbol field => field.Type,
                        IPropertySymbol prop when !prop.IsIndexer => prop.Type,
                        _ => null,
                    };
                    if (memberType is not INamedTypeSymbol namedMemberType)
                        continue;
                    var originalDefinition = namedMemberType.OriginalDefinition;
                    if (!SymbolEqualityComparer.Default.Equals(originalDefinition, stateType)
                        && !SymbolEqualityComparer.Default.Equals(originalDefinition, computedType))
                    {
                        continue;
                    }
                    // The set keeps one entry per name, so a member hidden by a derived member of
                    // the same name is listed once.
                    if (sawProbeName.Add(member.Name))
                        collectionProbeNames.Add(member.Name);
                }
            }
            collectionProbeNames.Sort(StringComparer.Ordinal);
        }

        // Props and the four flags are always empty or false here; only the bind targets and the
        // probe names are filled.
        return new ComponentClassInfo(
            Array.Empty<ComponentPropDeclaration>(),
            false,
            false,
            false,
            false,
            methods,
            collectionProbeNames);
    }

    /// <summary>
    /// Lists top-level types in the source assembly and in referenced non-framework assemblies. A
    /// type qualifies if it is neither abstract nor static, derives from `JalleDor.UI.Node`, and is
    /// public unless it is declared in this compilation. Results are sorted by simple name,
    /// ordinally.
    /// </summary>
    private IReadOnlyList<ComponentSymbolSummary> DiscoverComponentsLocked(CSharpCompilation comp)
    {
        var nodeType = comp.GetTypeByMetadataName("JalleDor.UI.Node");
        var elementNodeType = comp.GetTypeByMetadataName("JalleDor.UI.ElementNode");
        // Without JalleDor.UI.Node among the types, nothing can be a component, so the list is empty.
        if (nodeType == null)
            return Array.Empty<ComponentSymbolSummary>();

        var results = new List<ComponentSymbolSummary>(128);
        var visited = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);

        void WalkNamespace(INamespaceSymbol ns)
        {
            foreach (var nested in ns.GetTypeMembers())
            {
                // Visited types are skipped, so a type reached twice is reported once.
                if (!visited.Add(nested))
                    continue;
                if (nested.IsAbstract || nested.IsStatic)
                    continue;

                if (nested.DeclaredAccessibility != Accessibility.Public
                    && !SymbolEqualityComparer.Default.Equals(nested.ContainingAssembly, comp.Assembly))
                    continue;

                if (!RoslynComponentCatalog.DerivesFrom(nested, nodeType))
                    continue;

                // The lookup reenters `_sync` and may build the base compilation; the caller
                // already holds the lock.
                var sourcePath = TryResolveComponentSourceFile(nested);
                var props = RoslynComponentCatalog.DescribeProps(nested, nodeType);
                var nsName = nested.ContainingNamespace?.IsGlobalNamespace == false
                    ? nested.ContainingNamespace.ToDisplayString()
                    : string.Empty;
                results.Add(new ComponentSymbolSummary(
                    nested.Name,
                    string.IsNullOrEmpty(nsName) ? nested.Name : nsName + "." + nested.Name,
                    nsName,
                    nested.Arity,
                    nested.TypeParameters.Select(p => p.Name).ToArray(),
                    elementNodeType != null && RoslynComponentCatalog.DerivesFrom(nested, elementNodeType),
                    ExtractXmlSummary(nested.GetDocumentationCommentXml()),
                    sourcePath,
                    props));
            }

            foreach (var childNs in ns.GetNamespaceMembers())
            {
                var nsName = childNs.Name;
                // These names are checked at every depth, so a child namespace such as
                // "App.Internal" is also skipped.
                if (nsName == "System" || nsName == "Microsoft" || nsName == "Internal" || nsName == "Windows")
                    continue;
                WalkNamespace(childNs);
            }
        }

        WalkNamespace(comp.Assembly.GlobalNamespace);

        foreach (var asmRef in comp.SourceModule.ReferencedAssemblySymbols)
        {
            var name = asmRef.Name;
            // Framework assemblies are matched by name prefix or exact name and are not walked.
            if (name.StartsWith("System.", StringComparison.Ordinal)
                || name.StartsWith("Microsoft.", StringComparison.Ordinal)
                || name == "mscorlib" || name == "netstandard")
                continue;
            WalkNamespace(asmRef.GlobalNamespace);
        }

        results.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
        return results;
    }

    /// <summary>
    /// Tries the stylesheets in configured order. A missing file, or one whose read or compile
    /// throws, moves on to the next. If none succeeds, the default compiler is returned.
    /// </summary>
    private TailwindCompiler CreateTailwindCompilerLocked()
    {
        // Use the first configured stylesheet input that exists and compiles.
        foreach (var path in TailwindStylesheets)
        {
            if (!File.Exists(path))
                continue;
            try
            {
                // An open buffer for the stylesheet replaces its disk contents. The existence
                // check above still needs the file on disk.
                var source = ReadCssBufferOrFileLocked(Path.GetFullPath(path)) ?? string.Empty;
                var directory = Path.GetDirectoryName(path) ?? ProjectDir;
                var options = new global::JalleDor.Tailwind.TailwindOptions
                {
                    BaseDirectory = directory,
                    Resolver = new FileSystemStylesheetResolver(directory),
                };
                return TailwindCompiler.Create(source, options);
            }
            catch
            {
                // Fall through to the default compiler if the configured file is unusable.
            }
        }

        return TailwindCompiler.CreateDefault();
    }

    /// <summary>
    /// Resolves stylesheet references against the importing sheet's directory, or against the
    /// fallback directory when none is given.
    /// </summary>
    private sealed class FileSystemStylesheetResolver : StylesheetResolver
    {
        private readonly string _fallbackDir;

        public FileSystemStylesheetResolver(string fallbackDir)
        {
            _fallbackDir = fallbackDir;
        }

        public override ResolvedStylesheet? Resolve(string id, string? baseDirectory)
        {
            var dir = string.IsNullOrEmpty(baseDirectory) ? _fallbackDir : baseDirectory;
            // Rooted ids are used as given; relative ids are combined with the chosen directory.
            var candidate = Path.IsPathRooted(id) ? id : Path.GetFullPath(Path.Combine(dir, id));
            if (!File.Exists(candidate))
                return null;
            // The returned directory becomes the base for references inside the resolved sheet, so
            // nested relative references resolve from its location.
            return new ResolvedStylesheet(SafeReadAllText(candidate), Path.GetDirectoryName(candidate));
        }
    }

    internal static void ParseImports(string content, List<string> result, HashSet<string> seen)
    {
        using var reader = new StringReader(content);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var trimmed = line.Trim();
            if (!trimmed.StartsWith("@using ", StringComparison.Ordinal))
                continue;
            // Seven characters is the length of "@using ".
            var ns = trimmed.Substring(7).Trim().TrimEnd(';').Trim();
            if (ns.Length == 0 || ns.StartsWith("static ", StringComparison.Ordinal) || ns.Contains('='))
                continue;
            if (seen.Add(ns))
                result.Add(ns);
        }
    }

    /// <summary>
    /// Wraps the XML in a root element because documentation XML can contain several top-level
    /// elements. Returns the first summary's text with whitespace collapsed to single spaces, or
    /// null when the input is blank, has no summary, has an empty summary, or does not parse.
    /// </summary>
    internal static string? ExtractXmlSummary(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
            return null;
        try
        {
            var doc = System.Xml.Linq.XDocument.Parse("<root>" + xml + "</root>");
            var summary = doc.Descendants("summary").FirstOrDefault();
            if (summary == null)
                return null;
            var text = string.Join(" ", summary.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            return text.Length == 0 ? null : text;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps only letters, digits and underscores; for example, "my-page.v2" becomes "mypagev2". A
    /// leading digit gets an underscore prefix. An empty result is possible and is handled by
    /// callers.
    /// </summary>
    internal static string SanitizeIdentifier(string name)
    {
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var ch in name)
            if (char.IsLetterOrDigit(ch) || ch == '_')
                sb.Append(ch);
        if (sb.Length > 0 && char.IsDigit(sb[0]))
            sb.Insert(0, '_');
        return sb.ToString();
    }

    /// <summary>
    /// Any read failure yields empty text instead of an exception, so an unreadable file looks
    /// empty to every caller.
    /// </summary>
    private static string SafeReadAllText(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch
        {
            return string.Empty;
        }
    }
}
