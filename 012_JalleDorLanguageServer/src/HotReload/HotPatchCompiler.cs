using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using JalleDor.LanguageServer.Workspace;
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.CodeGen;
using JalleDor.Tailwind;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Emit;
using Microsoft.CodeAnalysis.Text;
namespace JalleDor.LanguageServer.HotReload;
public static class HotPatchCompiler
{
    private static long s_patchCounter;
    public static HotPatchCompileResult CompileJalledorPatch(
        string jalledorText,
        string filePath,
        ProjectContext? project,
        IReadOnlyList<MetadataReference>? extraReferences = null,
        string? explicitNamespace = null,
        string? explicitClassName = null)
    {
        var patchId = $"{Environment.TickCount64:x}_{Interlocked.Increment(ref s_patchCounter)}";
        try
        {
            var ns = explicitNamespace
                ?? project?.InferNamespace(filePath)
                ?? "JalleDor.Generated";
            var cls = explicitClassName
                ?? ProjectContext.SanitizeIdentifier(Path.GetFileNameWithoutExtension(filePath));
            if (string.IsNullOrEmpty(cls))
                cls = "Component";
            var imports = project?.GetImportsForFile(filePath) ?? Array.Empty<string>();
            var scopedCss = File.Exists(filePath + ".css")
                ? File.ReadAllText(filePath + ".css")
                : null;
            var globalCss = File.Exists(filePath + ".global.css")
                ? File.ReadAllText(filePath + ".global.css")
                : null;
            var opts = new CSharpEmitOptions
            {
                Namespace = ns,
                ClassName = cls,
                LineDirectiveMode = LineDirectiveMode.JalledorMap,
                EmitSourceMappings = false,
                LineDirectivePath = filePath,
                Imports = imports,
                ScopedStyleSheet = scopedCss,
                GlobalStyleSheet = globalCss,
                // Hot-patch result is used for dev/F5 only. Avoid global-state pushes into
                // project controls during a transient compile-check patch.
                EmitPropsGlue = false,
                EmitNullableRestore = true,
                EmitHotReloadHooks = false,
            };
            var approx = project?.ProjectJalledorDocument(
                RoslynIntelliSensePathToUri(filePath),
                filePath,
                jalledorText);
            if (approx is not null && approx.RoslynCompilation is not null && project is not null)
            {
                opts.Catalog = new RoslynComponentCatalog(
                    approx.RoslynCompilation,
                    project.ExtraMarkupNamespaces,
                    project.BuiltInMarkupNamespaces);
                opts.ClassInfo = approx.ClassInfo;
            }
            var compilation = MarkupCompiler.Compile(jalledorText, filePath, opts);
            var compileErrors = compilation.Diagnostics.Where(d => d.IsError).ToList();
            if (compileErrors.Count > 0)
            {
                return Failure(
                    patchId,
                    string.Join("; ", compileErrors.Select(e => $"{e.Code}: {e.Message}")));
            }
            var fullType = string.IsNullOrEmpty(compilation.Namespace)
                ? compilation.ClassName
                : compilation.Namespace + "." + compilation.ClassName;
            var refs = new List<MetadataReference>();
            var refSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (extraReferences is not null)
                refs.AddRange(extraReferences);
            if (project is not null)
            {
                foreach (var path in project.ReferencePaths)
                {
                    if (refSeen.Add(path))
                    {
                        var r = MetadataReferenceCache.TryGet(path);
                        if (r is not null)
                            refs.Add(r);
                    }
                }
                // Given references (a preview's mounted assembly) stand in for the project's build.
                if (extraReferences is null
                    && !string.IsNullOrEmpty(project.TargetPath)
                    && File.Exists(project.TargetPath)
                    && refSeen.Add(project.TargetPath))
                {
                    var r = MetadataReferenceCache.TryGet(project.TargetPath);
                    if (r is not null)
                        refs.Add(r);
                }
            }
            if (refs.Count == 0)
                refs.AddRange(MetadataReferenceCache.GetDefaultTrustedReferences());
            var parseOptions = CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Latest);
            var lookupCompilation = CSharpCompilation.Create(
                "JalleDor.HotPatchProbe." + patchId,
                Array.Empty<SyntaxTree>(),
                refs,
                new CSharpCompilationOptions(
                    OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: OptimizationLevel.Debug,
                    allowUnsafe: true,
                    metadataImportOptions: MetadataImportOptions.All));
            var targetType = lookupCompilation.GetTypeByMetadataName(fullType);
            if (targetType is null)
            {
                return Failure(
                    patchId,
                    $"Target component type '{fullType}' not found in compiled assemblies. Build once before F5 hot reload.");
            }
            if (targetType.IsGenericType)
            {
                return Failure(
                    patchId,
                    $"Generic component '{fullType}' hot-swap requires standard EnC or rebuild.");
            }
            var extraUsings = CollectProjectGlobalUsings(approx?.RoslynCompilation);
            var suffix = TransformToPatchClass(
                compilation.GeneratedCode,
                targetType,
                patchId,
                compilation.StyleScope,
                extraUsings);
            var tree = CSharpSyntaxTree.ParseText(
                suffix,
                parseOptions,
                path: filePath + ".hotpatch." + patchId + ".cs",
                encoding: Encoding.UTF8);
            var patchCompilation = CSharpCompilation.Create(
                "JalleDor.HotPatch." + patchId,
                new[] { tree },
                refs,
                new CSharpCompilationOptions(
                    OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: OptimizationLevel.Debug,
                    allowUnsafe: true));
            using var dllStream = new MemoryStream();
            using var symbolsStream = new MemoryStream();
            var emitResult = patchCompilation.Emit(
                dllStream,
                symbolsStream,
                options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb));
            if (!emitResult.Success)
            {
                var msg = string.Join("\n", emitResult.Diagnostics
                    .Where(d => d.Severity == DiagnosticSeverity.Error)
                    .Select(d => d.Id + ": " + d.GetMessage()));
                return Failure(patchId, msg, suffix);
            }
            string? tailwindCss = null;
            string? tailwindScope = null;
            if (project is not null && project.TailwindStylesheets.Count > 0)
            {
                try
                {
                    var compiler = project.GetTailwindCompiler();
                    var candidates = CandidateScanner.Extract(jalledorText);
                    if (candidates.Count > 0)
                    {
                        tailwindCss = compiler.Build(candidates);
                        tailwindScope = "tailwind-hotreload:" + project.AssemblyName + ":" + fullType;
                    }
                }
                catch
                {
                }
            }
            return new HotPatchCompileResult(
                true,
                fullType,
                patchId,
                dllStream.ToArray(),
                symbolsStream.ToArray(),
                compilation.ScopedStyleSheet,
                compilation.GlobalStyleSheet,
                OverrideStyles: true,
                TailwindCss: tailwindCss,
                TailwindKey: tailwindScope,
                Error: null,
                GeneratedPatchSource: suffix);
        }
        catch (Exception ex)
        {
            return Failure(patchId, ex.Message);
        }
    }
    public static HotPatchCompileResult CompileStandalonePreview(
        string jalledorText,
        string filePath,
        ProjectContext? project,
        bool disableProjectCode = false,
        IReadOnlyList<MetadataReference>? extraReferences = null)
    {
        var patchId = $"standalone_{Environment.TickCount64:x}_{Interlocked.Increment(ref s_patchCounter)}";
        try
        {
            var effectiveText = disableProjectCode ? StripCodeBlocks(jalledorText) : jalledorText;
            var ns = project?.InferNamespace(filePath) ?? "JalleDor.StandalonePreview";
            var cls = ProjectContext.SanitizeIdentifier(Path.GetFileNameWithoutExtension(filePath));
            if (string.IsNullOrEmpty(cls))
                cls = "PreviewComponent";
            var imports = project?.GetImportsForFile(filePath) ?? Array.Empty<string>();
            var scopedCss = File.Exists(filePath + ".css")
                ? File.ReadAllText(filePath + ".css")
                : null;
            var globalCss = File.Exists(filePath + ".global.css")
                ? File.ReadAllText(filePath + ".global.css")
                : null;
            var opts = new CSharpEmitOptions
            {
                Namespace = ns,
                ClassName = cls,
                LineDirectiveMode = LineDirectiveMode.JalledorMap,
                EmitSourceMappings = false,
                LineDirectivePath = filePath,
                Imports = imports,
                ScopedStyleSheet = scopedCss,
                GlobalStyleSheet = globalCss,
                // Preview assembly is transient; never mutate the editor process globals.
                EmitPropsGlue = false,
                EmitNullableRestore = true,
                EmitHotReloadHooks = false,
            };
            var approx = project?.ProjectJalledorDocument(
                RoslynIntelliSensePathToUri(filePath),
                filePath,
                effectiveText);
            if (approx is not null && approx.RoslynCompilation is not null && project is not null)
            {
                opts.Catalog = new RoslynComponentCatalog(
                    approx.RoslynCompilation,
                    project.ExtraMarkupNamespaces,
                    project.BuiltInMarkupNamespaces);
                opts.ClassInfo = approx.ClassInfo;
            }
            var compilation = MarkupCompiler.Compile(effectiveText, filePath, opts);
            var compileErrors = compilation.Diagnostics.Where(d => d.IsError).ToList();
            if (compileErrors.Count > 0)
            {
                return Failure(
                    patchId,
                    string.Join("; ", compileErrors.Select(e => $"{e.Code}: {e.Message}")));
            }
            var fullType = string.IsNullOrEmpty(compilation.Namespace)
                ? compilation.ClassName
                : compilation.Namespace + "." + compilation.ClassName;
            var refs = new List<MetadataReference>();
            var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (extraReferences is not null)
                refs.AddRange(extraReferences);
            void AddRefIfNew(string dllPath)
            {
                if (string.IsNullOrEmpty(dllPath) || !File.Exists(dllPath))
                    return;
                var name = Path.GetFileNameWithoutExtension(dllPath);
                if (!seenNames.Add(name))
                    return;
                var r = MetadataReferenceCache.TryGet(dllPath);
                if (r is not null)
                    refs.Add(r);
            }
            if (project is not null)
            {
                foreach (var path in project.ReferencePaths)
                    AddRefIfNew(path);
                if (!disableProjectCode
                    && !string.IsNullOrEmpty(project.TargetPath)
                    && File.Exists(project.TargetPath))
                {
                    AddRefIfNew(project.TargetPath);
                }
            }
            var hasFramework = seenNames.Contains("System.Runtime")
                || seenNames.Contains("System.Private.CoreLib")
                || seenNames.Contains("netstandard");
            if (!seenNames.Contains("JalleDor.UI"))
            {
                var baseDir = AppContext.BaseDirectory;
                if (Directory.Exists(baseDir))
                {
                    foreach (var dll in Directory.GetFiles(baseDir, "JalleDor*.dll"))
                        AddRefIfNew(dll);
                }
                var workerPath = Preview.PreviewOrchestrator.ResolvePreviewWorkerPath();
                var workerDir = workerPath is not null ? Path.GetDirectoryName(workerPath) : null;
                if (!string.IsNullOrEmpty(workerDir) && Directory.Exists(workerDir))
                {
                    foreach (var dll in Directory.GetFiles(workerDir, "JalleDor*.dll"))
                        AddRefIfNew(dll);
                }
            }
            if (!hasFramework)
            {
                foreach (var fallback in MetadataReferenceCache.GetDefaultTrustedReferences())
                {
                    if (fallback is PortableExecutableReference pe &&
                        !string.IsNullOrEmpty(pe.FilePath))
                    {
                        if (seenNames.Add(Path.GetFileNameWithoutExtension(pe.FilePath)))
                            refs.Add(fallback);
                    }
                    else
                    {
                        refs.Add(fallback);
                    }
                }
            }
            var parseOptions = CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Latest);
            var globalUsings = CSharpSyntaxTree.ParseText(
                """
                global using System;
                global using System.Collections.Generic;
                global using System.IO;
                global using System.Linq;
                global using System.Threading;
                global using System.Threading.Tasks;
                global using JalleDor.UI;
                global using JalleDor.Controls;

                """,
                parseOptions,
                path: "GlobalUsings.g.cs",
                encoding: Encoding.UTF8);
            var suffix = compilation.GeneratedCode;
            var tree = CSharpSyntaxTree.ParseText(
                suffix,
                parseOptions,
                path: filePath + ".standalone.g.cs",
                encoding: Encoding.UTF8);
            var csharpCompilation = CSharpCompilation.Create(
                "JalleDor.StandalonePreview." + patchId,
                new[] { globalUsings, tree },
                refs,
                new CSharpCompilationOptions(
                    OutputKind.DynamicallyLinkedLibrary,
                    optimizationLevel: OptimizationLevel.Debug,
                    allowUnsafe: true));
            using var dllStream = new MemoryStream();
            using var symbolsStream = new MemoryStream();
            var emitResult = csharpCompilation.Emit(
                dllStream,
                symbolsStream,
                options: new EmitOptions(debugInformationFormat: DebugInformationFormat.PortablePdb));
            if (!emitResult.Success)
            {
                var msg = string.Join("\n", emitResult.Diagnostics
                    .Where(d => d.Severity == DiagnosticSeverity.Error)
                    .Select(d => d.Id + ": " + d.GetMessage()));
                return Failure(patchId, msg, compilation.GeneratedCode);
            }
            string? tailwindStandaloneCss = null;
            string? tailwindStandaloneScope = null;
            if (project is not null && project.TailwindStylesheets.Count > 0)
            {
                try
                {
                    var compiler = project.GetTailwindCompiler();
                    var candidates = CandidateScanner.Extract(effectiveText);
                    if (candidates.Count > 0)
                    {
                        tailwindStandaloneCss = compiler.Build(candidates);
                        tailwindStandaloneScope =
                            "tailwind-hotreload:" + project.AssemblyName + ":" + fullType;
                    }
                }
                catch
                {
                }
            }
            return new HotPatchCompileResult(
                true,
                fullType,
                patchId,
                dllStream.ToArray(),
                symbolsStream.ToArray(),
                compilation.ScopedStyleSheet,
                compilation.GlobalStyleSheet,
                OverrideStyles: true,
                TailwindCss: tailwindStandaloneCss,
                TailwindKey: tailwindStandaloneScope,
                Error: null,
                GeneratedPatchSource: compilation.GeneratedCode);
        }
        catch (Exception ex)
        {
            return Failure(patchId, ex.Message);
        }
    }
    private static string StripCodeBlocks(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '@' && i + 5 <= text.Length)
            {
                var kw = text.AsSpan(i, 5);
                if (kw.SequenceEqual("@code".AsSpan()))
                {
                    int j = i + 5;
                    while (j < text.Length && char.IsWhiteSpace(text[j]))
                        j++;
                    if (j < text.Length && text[j] == '{')
                    {
                        int depth = 1;
                        j++;
                        while (j < text.Length && depth > 0)
                        {
                            if (text[j] == '{')
                                depth++;
                            else if (text[j] == '}')
                                depth--;
                            j++;
                        }
                        i = j;
                        continue;
                    }
                }
            }
            sb.Append(text[i]);
            i++;
        }
        return sb.ToString();
    }
    /// <summary>
    /// The generated component class has instance members; the patch class turns them into
    /// static routines that take the component as an explicit parameter, so the runtime can
    /// replace Build directly, while nonpublic members are reached through UnsafeAccessor stubs.
    /// </summary>
    private static string TransformToPatchClass(
        string generatedCode,
        INamedTypeSymbol targetType,
        string patchId,
        string styleScope,
        IReadOnlyList<string>? extraGlobalUsings = null)
    {
        var tree = CSharpSyntaxTree.ParseText(
            generatedCode,
            CSharpParseOptions.Default.WithLanguageVersion(LanguageVersion.Latest));
        var root = tree.GetCompilationUnitRoot();
        var classDecl = root.DescendantNodes()
            .OfType<ClassDeclarationSyntax>()
            .FirstOrDefault()
            ?? throw new InvalidOperationException("No component class declaration found in generated C#.");
        var targetTypeGlobal = targetType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        var existingFields = new Dictionary<string, IFieldSymbol>(StringComparer.Ordinal);
        var existingConsts = new Dictionary<string, IFieldSymbol>(StringComparer.Ordinal);
        var existingProps = new Dictionary<string, IPropertySymbol>(StringComparer.Ordinal);
        var existingMethods = new Dictionary<string, List<IMethodSymbol>>(StringComparer.Ordinal);
        for (var type = targetType; type is not null; type = type.BaseType)
        {
            foreach (var member in type.GetMembers())
            {
                switch (member)
                {
                    case IFieldSymbol fs when !fs.IsImplicitlyDeclared:
                        if (fs.Name is "__StyleScope" or "StyleSheetSource" or "GlobalStyleSheetSource")
                            break;
                        if (fs.IsConst)
                        {
                            if (!existingConsts.ContainsKey(fs.Name))
                                existingConsts[fs.Name] = fs;
                        }
                        else
                        {
                            if (!existingFields.ContainsKey(fs.Name))
                                existingFields[fs.Name] = fs;
                        }
                        break;
                    case IPropertySymbol ps when !ps.IsIndexer:
                        if (!existingProps.ContainsKey(ps.Name))
                            existingProps[ps.Name] = ps;
                        break;
                    case IMethodSymbol ms when ms.MethodKind == MethodKind.Ordinary:
                        if (!existingMethods.TryGetValue(ms.Name, out var ml))
                        {
                            ml = new List<IMethodSymbol>();
                            existingMethods[ms.Name] = ml;
                        }
                        ml.Add(ms);
                        break;
                }
            }
        }
        MethodDeclarationSyntax? buildMethod = null;
        var helperMethods = new List<MethodDeclarationSyntax>();
        var patchHelperMethods = new Dictionary<string, MethodDeclarationSyntax>(StringComparer.Ordinal);
        var patchHelperProps = new Dictionary<string, PropertyDeclarationSyntax>(StringComparer.Ordinal);
        var newSlotFields = new Dictionary<string, (string Type, string Init)>(StringComparer.Ordinal);
        var patchStaticFieldNames = new HashSet<string>(StringComparer.Ordinal);
        var staticFields = new List<FieldDeclarationSyntax>();
        var localDecls = new List<(string name, string typeText)>();
        var usedPrivateFields = new Dictionary<string, IFieldSymbol>(StringComparer.Ordinal);
        var usedPrivatePropGetters = new Dictionary<string, IPropertySymbol>(StringComparer.Ordinal);
        var usedPrivatePropSetters = new Dictionary<string, IPropertySymbol>(StringComparer.Ordinal);
        var usedPrivateMethods = new Dictionary<string, IMethodSymbol>(StringComparer.Ordinal);
        foreach (var member in classDecl.Members)
        {
            switch (member)
            {
                case MethodDeclarationSyntax method:
                    if (method.Identifier.ValueText == "Build" &&
                        method.ParameterList.Parameters.Count == 0)
                    {
                        buildMethod = method;
                    }
                    else if (method.Identifier.ValueText is "PropsEqual" or "AdoptProps" or "CanAdoptProps")
                        continue;
                    else
                    {
                        helperMethods.Add(method);
                        patchHelperMethods[method.Identifier.ValueText] = method;
                    }
                    break;
                case PropertyDeclarationSyntax p
                    when p.Identifier.ValueText is "ScopedStyleSheet" or "GlobalStyleSheet"
                        or "StyleSheetSource" or "GlobalStyleSheetSource":
                    break;
                case PropertyDeclarationSyntax p
                    when p.ExpressionBody == null
                        && (p.AccessorList == null
                            || !p.AccessorList.Accessors.Any(a => a.Body != null || a.ExpressionBody != null)):
                    break;
                case PropertyDeclarationSyntax p:
                    patchHelperProps[p.Identifier.ValueText] = p;
                    break;
                case FieldDeclarationSyntax field:
                    var isStatic = field.Modifiers.Any(mod => mod.IsKind(SyntaxKind.StaticKeyword) || mod.IsKind(SyntaxKind.ConstKeyword));
                    foreach (var v in field.Declaration.Variables)
                    {
                        var name = v.Identifier.ValueText;
                        if (name == "__StyleScope" || name == "StyleSheetSource" || name == "GlobalStyleSheetSource")
                            continue;
                        if (isStatic)
                        {
                            staticFields.Add(field);
                            foreach (var vv in field.Declaration.Variables)
                                patchStaticFieldNames.Add(vv.Identifier.ValueText);
                            break;
                        }
                        if (name.StartsWith("__hs", StringComparison.Ordinal) ||
                            name.StartsWith("__hr", StringComparison.Ordinal))
                        {
                            localDecls.Add((name, field.Declaration.Type.ToString()));
                        }
                        else if (!existingFields.ContainsKey(name))
                        {
                            var typeText = field.Declaration.Type.ToString();
                            var init = v.Initializer != null ? v.Initializer.Value.ToString() : "default(" + typeText + ")!";
                            newSlotFields[name] = (typeText, init);
                        }
                    }
                    break;
            }
        }
        if (buildMethod is null)
            throw new InvalidOperationException("Generated component does not contain Build().");
        var rewriter = new InstanceMemberRewriter(
            targetType,
            existingFields,
            existingConsts,
            patchStaticFieldNames,
            existingProps,
            existingMethods,
            newSlotFields,
            patchHelperMethods,
            patchHelperProps,
            usedPrivateFields,
            usedPrivatePropGetters,
            usedPrivatePropSetters,
            usedPrivateMethods);
        var visitedBody = (BlockSyntax)rewriter.Visit(buildMethod.Body!)!;
        var rewrittenHelpers = new List<string>(helperMethods.Count + patchHelperProps.Count);
        foreach (var helper in helperMethods)
            rewrittenHelpers.Add(RewriteHelperMethod(helper, targetTypeGlobal, rewriter));
        foreach (var prop in patchHelperProps.Values)
            rewrittenHelpers.Add(RewriteHelperProperty(prop, targetTypeGlobal, rewriter));
        var usings = new List<string>();
        var seenUsings = new HashSet<string>(StringComparer.Ordinal);
        void AddUsing(string? uLine)
        {
            var norm = uLine?.Trim() ?? "";
            if (norm.StartsWith("global using ", StringComparison.Ordinal))
                norm = norm.Substring("global ".Length);
            if (!string.IsNullOrEmpty(norm) && seenUsings.Add(norm))
                usings.Add(norm);
        }
        AddUsing("using System;");
        AddUsing("using System.Collections.Generic;");
        AddUsing("using System.IO;");
        AddUsing("using System.Linq;");
        AddUsing("using System.Runtime.CompilerServices;");
        AddUsing("using System.Threading;");
        AddUsing("using System.Threading.Tasks;");
        if (extraGlobalUsings is not null)
        {
            foreach (var ug in extraGlobalUsings)
                AddUsing(ug);
        }
        foreach (var u in root.DescendantNodes().OfType<UsingDirectiveSyntax>())
            AddUsing(u.WithoutTrivia().ToFullString());
        var containingNs = targetType.ContainingNamespace;
        while (containingNs != null && !containingNs.IsGlobalNamespace)
        {
            var nsName = containingNs.ToDisplayString();
            if (!string.IsNullOrEmpty(nsName))
                AddUsing("using " + nsName + ";");
            containingNs = containingNs.ContainingNamespace;
        }
        var sb = new StringBuilder(4096);
        sb.AppendLine("// <auto-generated hot-reload patch/>");
        sb.AppendLine("#pragma warning disable");
        sb.AppendLine("#nullable disable");
        foreach (var u in usings)
            sb.AppendLine(u);
        sb.AppendLine();
        sb.Append("public static class JalleDorHotPatch_").Append(patchId).AppendLine();
        sb.AppendLine("{");
        if (!string.IsNullOrEmpty(styleScope))
            sb.Append("    private const string __StyleScope = \"").Append(styleScope.Replace("\"", "\\\"")).AppendLine("\";");
        foreach (var staticField in staticFields)
            sb.Append("    ").AppendLine(staticField.WithoutTrivia().ToFullString().Trim());
        foreach (var kvp in usedPrivateFields)
        {
            var ft = kvp.Value.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var ct = kvp.Value.ContainingType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var kind = kvp.Value.IsStatic ? "StaticField" : "Field";
            sb.Append($"    [UnsafeAccessor(UnsafeAccessorKind.{kind}, Name = \"{kvp.Value.Name}\")]").AppendLine();
            sb.AppendLine($"    private static extern ref {ft} __hrField_{kvp.Value.Name}({ct} target);");
        }
        foreach (var kvp in usedPrivatePropGetters)
        {
            var pt = kvp.Value.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var ct = kvp.Value.ContainingType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var kind = kvp.Value.IsStatic ? "StaticMethod" : "Method";
            sb.AppendLine($"    [UnsafeAccessor(UnsafeAccessorKind.{kind}, Name = \"get_{kvp.Value.Name}\")]");
            sb.AppendLine($"    private static extern {pt} __hrGet_{kvp.Value.Name}({ct} target);");
        }
        foreach (var kvp in usedPrivatePropSetters)
        {
            var pt = kvp.Value.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var ct = kvp.Value.ContainingType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var kind = kvp.Value.IsStatic ? "StaticMethod" : "Method";
            sb.AppendLine($"    [UnsafeAccessor(UnsafeAccessorKind.{kind}, Name = \"set_{kvp.Value.Name}\")]");
            sb.AppendLine($"    private static extern void __hrSet_{kvp.Value.Name}({ct} target, {pt} value);");
        }
        foreach (var kvp in usedPrivateMethods)
        {
            var ms = kvp.Value;
            var rt = ms.ReturnsVoid ? "void" : ms.ReturnType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var ct = ms.ContainingType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            var kind = ms.IsStatic ? "StaticMethod" : "Method";
            var accessorParams = new List<string> { ct + " target" };
            for (var pIdx = 0; pIdx < ms.Parameters.Length; pIdx++)
            {
                var p = ms.Parameters[pIdx];
                accessorParams.Add(p.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + " p" + pIdx);
            }
            sb.AppendLine($"    [UnsafeAccessor(UnsafeAccessorKind.{kind}, Name = \"{ms.Name}\")]");
            sb.AppendLine($"    private static extern {rt} __hrCall_{ms.Name}({string.Join(", ", accessorParams)});");
        }
        sb.AppendLine();
        sb.AppendLine("    public static global::JalleDor.UI.Node Build(global::JalleDor.UI.Component __rawSelf)");
        sb.AppendLine("    {");
        sb.AppendLine($"        var __self = ({targetTypeGlobal})__rawSelf;");
        foreach (var ld in localDecls)
            sb.AppendLine($"        {ld.typeText} {ld.name} = default;");
        foreach (var stmt in visitedBody.Statements)
            sb.AppendLine(stmt.ToFullString());
        sb.AppendLine("    }");
        foreach (var helper in rewrittenHelpers)
        {
            sb.AppendLine();
            sb.AppendLine(helper);
        }
        sb.AppendLine("}");
        return sb.ToString();
    }
    private static string RewriteHelperMethod(MethodDeclarationSyntax method, string targetTypeGlobal, InstanceMemberRewriter rewriter)
    {
        var isStatic = method.Modifiers.Any(m => m.IsKind(SyntaxKind.StaticKeyword));
        var asyncMod = method.Modifiers.Any(m => m.IsKind(SyntaxKind.AsyncKeyword)) ? "async " : string.Empty;
        var returnType = method.ReturnType.ToString();
        var name = method.Identifier.ValueText;
        var typeParams = method.TypeParameterList?.ToString() ?? string.Empty;
        var paramDecls = new List<string>();
        if (!isStatic)
            paramDecls.Add(targetTypeGlobal + " __self");
        foreach (var p in method.ParameterList.Parameters)
            paramDecls.Add(p.ToString());
        string body;
        if (method.Body != null)
            body = ((BlockSyntax)rewriter.Visit(method.Body)!).ToFullString();
        else if (method.ExpressionBody != null)
            body = ((ArrowExpressionClauseSyntax)rewriter.Visit(method.ExpressionBody)!)
                .ToFullString() + ";";
        else
            body = "{ }";
        return $"    private static {asyncMod}{returnType} __hrPatch_{name}{typeParams}({string.Join(", ", paramDecls)})\n    {body}";
    }
    private static string RewriteHelperProperty(PropertyDeclarationSyntax prop, string targetTypeGlobal, InstanceMemberRewriter rewriter)
    {
        var returnType = prop.Type.ToString();
        var name = prop.Identifier.ValueText;
        if (prop.ExpressionBody != null)
        {
            var expr = (ArrowExpressionClauseSyntax)rewriter.Visit(prop.ExpressionBody)!;
            return $"    private static {returnType} __hrPatchProp_{name}({targetTypeGlobal} __self) {expr.ToFullString()};";
        }
        var getter = prop.AccessorList?.Accessors.FirstOrDefault(a => a.IsKind(SyntaxKind.GetAccessorDeclaration));
        if (getter?.Body != null)
        {
            var body = (BlockSyntax)rewriter.Visit(getter.Body)!;
            return $"    private static {returnType} __hrPatchProp_{name}({targetTypeGlobal} __self)\n    {body.ToFullString()}";
        }
        if (getter?.ExpressionBody != null)
        {
            var expr = (ArrowExpressionClauseSyntax)rewriter.Visit(getter.ExpressionBody)!;
            return $"    private static {returnType} __hrPatchProp_{name}({targetTypeGlobal} __self) {expr.ToFullString()};";
        }
        return $"    private static {returnType} __hrPatchProp_{name}({targetTypeGlobal} __self) => default!;";
    }
    /// <summary>
    /// Rewrites instance member references to route through an explicit target object:
    ///   this        → __self
    ///   Field       → __self.Field (public) or __hrField_Field(__self) (nonpublic)
    ///   Prop        → __self.Prop (public) or __hrGet_Prop(__self) (nonpublic getter)
    ///   Prop = v    → __hrSet_Prop(__self, v) (nonpublic setter)
    ///   Method(x)   → __hrCall_Method(__self, x) (nonpublic)
    ///   Helper(x)   → __hrPatch_Helper(__self, x)
    /// </summary>
    private sealed class InstanceMemberRewriter : CSharpSyntaxRewriter
    {
        private readonly INamedTypeSymbol _targetType;
        private readonly Dictionary<string, IFieldSymbol> _existingFields;
        private readonly Dictionary<string, IFieldSymbol> _existingConsts;
        private readonly HashSet<string> _patchStaticFieldNames;
        private readonly Dictionary<string, IPropertySymbol> _existingProps;
        private readonly Dictionary<string, List<IMethodSymbol>> _existingMethods;
        private readonly Dictionary<string, (string Type, string Init)> _newSlotFields;
        private readonly Dictionary<string, MethodDeclarationSyntax> _patchHelperMethods;
        private readonly Dictionary<string, PropertyDeclarationSyntax> _patchHelperProps;
        private readonly Dictionary<string, IFieldSymbol> _usedPrivateFields;
        private readonly Dictionary<string, IPropertySymbol> _usedPrivatePropGetters;
        private readonly Dictionary<string, IPropertySymbol> _usedPrivatePropSetters;
        private readonly Dictionary<string, IMethodSymbol> _usedPrivateMethods;
        public InstanceMemberRewriter(
            INamedTypeSymbol targetType,
            Dictionary<string, IFieldSymbol> existingFields,
            Dictionary<string, IFieldSymbol> existingConsts,
            HashSet<string> patchStaticFieldNames,
            Dictionary<string, IPropertySymbol> existingProps,
            Dictionary<string, List<IMethodSymbol>> existingMethods,
            Dictionary<string, (string Type, string Init)> newSlotFields,
            Dictionary<string, MethodDeclarationSyntax> patchHelperMethods,
            Dictionary<string, PropertyDeclarationSyntax> patchHelperProps,
            Dictionary<string, IFieldSymbol> usedPrivateFields,
            Dictionary<string, IPropertySymbol> usedPrivatePropGetters,
            Dictionary<string, IPropertySymbol> usedPrivatePropSetters,
            Dictionary<string, IMethodSymbol> usedPrivateMethods)
            : base(visitIntoStructuredTrivia: false)
        {
            _targetType = targetType;
            _existingFields = existingFields;
            _existingConsts = existingConsts;
            _patchStaticFieldNames = patchStaticFieldNames;
            _existingProps = existingProps;
            _existingMethods = existingMethods;
            _newSlotFields = newSlotFields;
            _patchHelperMethods = patchHelperMethods;
            _patchHelperProps = patchHelperProps;
            _usedPrivateFields = usedPrivateFields;
            _usedPrivatePropGetters = usedPrivatePropGetters;
            _usedPrivatePropSetters = usedPrivatePropSetters;
            _usedPrivateMethods = usedPrivateMethods;
        }
        public override SyntaxNode? VisitThisExpression(ThisExpressionSyntax node)
        {
            return SyntaxFactory.IdentifierName("__self").WithTriviaFrom(node);
        }
        public override SyntaxNode? VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            if (node.Expression is IdentifierNameSyntax idHelper
                && _patchHelperMethods.TryGetValue(idHelper.Identifier.ValueText, out var helper))
            {
                var isHelperStatic = helper.Modifiers.Any(m => m.IsKind(SyntaxKind.StaticKeyword));
                var innerArgs = (ArgumentListSyntax)Visit(node.ArgumentList)!;
                var allArgs = isHelperStatic
                    ? innerArgs.Arguments
                    : innerArgs.Arguments.Insert(0, SyntaxFactory.Argument(
                        SyntaxFactory.IdentifierName("__self")));
                return node
                    .WithExpression(SyntaxFactory.IdentifierName("__hrPatch_" + idHelper.Identifier.ValueText)
                        .WithTriviaFrom(idHelper))
                    .WithArgumentList(innerArgs.WithArguments(allArgs));
            }
            if (node.Expression is MemberAccessExpressionSyntax ma
                && ma.Expression is ThisExpressionSyntax
                && _patchHelperMethods.TryGetValue(ma.Name.Identifier.ValueText, out var helper2))
            {
                var isHelper2Static = helper2.Modifiers.Any(m => m.IsKind(SyntaxKind.StaticKeyword));
                var innerArgs = (ArgumentListSyntax)Visit(node.ArgumentList)!;
                var allArgs = isHelper2Static
                    ? innerArgs.Arguments
                    : innerArgs.Arguments.Insert(0, SyntaxFactory.Argument(
                        SyntaxFactory.IdentifierName("__self")));
                return node
                    .WithExpression(SyntaxFactory.IdentifierName("__hrPatch_" + ma.Name.Identifier.ValueText)
                        .WithTriviaFrom(ma))
                    .WithArgumentList(innerArgs.WithArguments(allArgs));
            }
            if (node.Expression is IdentifierNameSyntax idm
                && _existingMethods.TryGetValue(idm.Identifier.ValueText, out var ml))
            {
                var argCount = node.ArgumentList.Arguments.Count;
                var pm = ml.FirstOrDefault(m =>
                    !m.IsStatic && m.DeclaredAccessibility != Accessibility.Public
                    && m.Parameters.Length == argCount && !m.IsGenericMethod);
                if (pm is not null)
                {
                    _usedPrivateMethods[pm.Name] = pm;
                    var innerArgs = (ArgumentListSyntax)Visit(node.ArgumentList)!;
                    var allArgs = innerArgs.Arguments.Insert(0,
                        SyntaxFactory.Argument(SyntaxFactory.IdentifierName("__self")));
                    return node
                        .WithExpression(SyntaxFactory.IdentifierName("__hrCall_" + pm.Name)
                            .WithTriviaFrom(idm))
                        .WithArgumentList(innerArgs.WithArguments(allArgs));
                }
            }
            return base.VisitInvocationExpression(node);
        }
        public override SyntaxNode? VisitAssignmentExpression(AssignmentExpressionSyntax node)
        {
            if (node.IsKind(SyntaxKind.SimpleAssignmentExpression)
                && node.Left is IdentifierNameSyntax leftId
                && _existingProps.TryGetValue(leftId.Identifier.ValueText, out var prop)
                && prop.SetMethod is not null
                && prop.SetMethod.DeclaredAccessibility != Accessibility.Public)
            {
                _usedPrivatePropSetters[prop.Name] = prop;
                var rhs = (ExpressionSyntax)Visit(node.Right)!;
                return SyntaxFactory.ParseExpression($"__hrSet_{prop.Name}(__self, {rhs})")
                    .WithTriviaFrom(node);
            }
            return base.VisitAssignmentExpression(node);
        }
        public override SyntaxNode? VisitIdentifierName(IdentifierNameSyntax node)
        {
            var id = node.Identifier.ValueText;
            if (node.Parent is MemberAccessExpressionSyntax ma && ma.Name == node)
                return node;
            if (node.Parent is MemberBindingExpressionSyntax mb && mb.Name == node)
                return node;
            if (node.Parent is AssignmentExpressionSyntax ann
                && ann.Left == node
                && ann.Parent is InitializerExpressionSyntax)
            {
                return node;
            }
            if (node.Parent is NameColonSyntax)
                return node;
            if (node.Parent is VariableDeclarationSyntax vd && vd.Type == node)
                return node;
            if (node.Parent is ObjectCreationExpressionSyntax oc && oc.Type == node)
                return node;
            if (node.Parent is ParameterSyntax ps && ps.Type == node)
                return node;
            if (id == "__StyleScope" || id == "StyleSheetSource" || id == "GlobalStyleSheetSource")
                return node;
            if (_patchStaticFieldNames.Contains(id))
                return node;
            if (_newSlotFields.TryGetValue(id, out var slot))
            {
                if (node.Parent is ArgumentSyntax arg && arg.RefKindKeyword.IsKind(SyntaxKind.RefKeyword))
                    return node;
                return SyntaxFactory.ParseExpression(
                    $"(global::JalleDor.UI.HotReload.HotReloadRegistry.GetOrAddBox<{slot.Type}>(__self, \"{id}\", static () => {slot.Init}).Value)")
                    .WithTriviaFrom(node);
            }
            if (_patchHelperProps.ContainsKey(id))
                return SyntaxFactory.ParseExpression("__hrPatchProp_" + id + "(__self)")
                    .WithTriviaFrom(node);
            if (_patchHelperMethods.TryGetValue(id, out var helper))
            {
                var lambda = BuildMethodGroupLambda(helper);
                return lambda.WithTriviaFrom(node);
            }
            if (_existingConsts.TryGetValue(id, out var cf))
            {
                if (cf.DeclaredAccessibility == Accessibility.Public)
                {
                    var ctCt = cf.ContainingType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                    return SyntaxFactory.ParseExpression($"{ctCt}.{id}").WithTriviaFrom(node);
                }
                if (cf.HasConstantValue)
                {
                    var constLit = cf.ConstantValue is null
                        ? "default(" + cf.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + ")"
                        : SymbolDisplay.FormatPrimitive(cf.ConstantValue, quoteStrings: true, useHexadecimalNumbers: false);
                    return SyntaxFactory.ParseExpression(constLit).WithTriviaFrom(node);
                }
            }
            if (_existingFields.TryGetValue(id, out var pf))
            {
                if (pf.DeclaredAccessibility == Accessibility.Public && !pf.IsStatic)
                    return SyntaxFactory.ParseExpression("__self." + id).WithTriviaFrom(node);
                _usedPrivateFields[id] = pf;
                return SyntaxFactory.ParseExpression("__hrField_" + id + "(__self)")
                    .WithTriviaFrom(node);
            }
            if (_existingProps.TryGetValue(id, out var propSym))
            {
                if (propSym.DeclaredAccessibility == Accessibility.Public && !propSym.IsStatic)
                    return SyntaxFactory.ParseExpression("__self." + id).WithTriviaFrom(node);
                if (propSym.GetMethod is not null)
                {
                    _usedPrivatePropGetters[id] = propSym;
                    return SyntaxFactory.ParseExpression("__hrGet_" + id + "(__self)")
                        .WithTriviaFrom(node);
                }
            }
            if (_existingMethods.TryGetValue(id, out var mlist))
            {
                if (mlist.Any(m => !m.IsStatic && m.DeclaredAccessibility == Accessibility.Public))
                    return SyntaxFactory.ParseExpression("__self." + id).WithTriviaFrom(node);
            }
            if (_existingMethods.TryGetValue(id, out var ml))
            {
                var pm = ml.FirstOrDefault(m =>
                    !m.IsStatic && m.DeclaredAccessibility != Accessibility.Public && !m.IsGenericMethod);
                if (pm is not null)
                {
                    _usedPrivateMethods[pm.Name] = pm;
                    return BuildPrivateMethodSymbolLambda(pm).WithTriviaFrom(node);
                }
            }
            return base.VisitIdentifierName(node);
        }
        /// <summary>
        /// Stands in for a method group of a generated helper with a lambda cast to an explicit
        /// Action or Func delegate type that forwards to the rewritten helper.
        /// </summary>
        private static ExpressionSyntax BuildMethodGroupLambda(MethodDeclarationSyntax helper)
        {
            var name = helper.Identifier.ValueText;
            var isStatic = helper.Modifiers.Any(m => m.IsKind(SyntaxKind.StaticKeyword));
            var parms = helper.ParameterList.Parameters;
            var isVoid = helper.ReturnType is PredefinedTypeSyntax pt
                && pt.Keyword.IsKind(SyntaxKind.VoidKeyword);
            var decl = new List<string>(parms.Count);
            var call = new List<string>(parms.Count + 1);
            var typeNames = new List<string>(parms.Count + 1);
            if (!isStatic)
                call.Add("__self");
            for (var i = 0; i < parms.Count; i++)
            {
                var t = parms[i].Type?.ToString() ?? "object";
                decl.Add($"{t} __p{i}");
                call.Add($"__p{i}");
                typeNames.Add(t);
            }
            string delegateType;
            if (isVoid)
            {
                delegateType = typeNames.Count == 0
                    ? "global::System.Action"
                    : $"global::System.Action<{string.Join(", ", typeNames)}>";
            }
            else
            {
                typeNames.Add(helper.ReturnType.ToString());
                delegateType = $"global::System.Func<{string.Join(", ", typeNames)}>";
            }
            return SyntaxFactory.ParseExpression(
                $"(({delegateType})(({string.Join(", ", decl)}) => __hrPatch_{name}({string.Join(", ", call)})))");
        }
        private static ExpressionSyntax BuildPrivateMethodSymbolLambda(IMethodSymbol pm)
        {
            var decl = new List<string>(pm.Parameters.Length);
            var call = new List<string>(pm.Parameters.Length + 1) { "__self" };
            var typeNames = new List<string>(pm.Parameters.Length + 1);
            for (var i = 0; i < pm.Parameters.Length; i++)
            {
                var p = pm.Parameters[i];
                var t = p.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                decl.Add($"{t} __p{i}");
                call.Add($"__p{i}");
                typeNames.Add(t);
            }
            string delegateType;
            if (pm.ReturnsVoid)
            {
                delegateType = typeNames.Count == 0
                    ? "global::System.Action"
                    : $"global::System.Action<{string.Join(", ", typeNames)}>";
            }
            else
            {
                typeNames.Add(pm.ReturnType.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat));
                delegateType = $"global::System.Func<{string.Join(", ", typeNames)}>";
            }
            return SyntaxFactory.ParseExpression(
                $"(({delegateType})(({string.Join(", ", decl)}) => __hrCall_{pm.Name}({string.Join(", ", call)})))");
        }
        public override SyntaxNode? VisitArgument(ArgumentSyntax node)
        {
            if (node.RefKindKeyword.IsKind(SyntaxKind.RefKeyword)
                && node.Expression is IdentifierNameSyntax idArg
                && _newSlotFields.ContainsKey(idArg.Identifier.ValueText))
            {
                return node;
            }
            return base.VisitArgument(node);
        }
    }
    private static string RoslynIntelliSensePathToUri(string path)
    {
        try
        {
            return new Uri(Path.GetFullPath(path)).AbsoluteUri;
        }
        catch
        {
            return "file:///" + path.Replace('\\', '/').TrimStart('/');
        }
    }
    private static IReadOnlyList<string> CollectProjectGlobalUsings(CSharpCompilation? compilation)
    {
        if (compilation is null)
            return Array.Empty<string>();
        var result = new List<string>();
        foreach (var st in compilation.SyntaxTrees)
        {
            if (st.GetRoot() is not CompilationUnitSyntax cu)
                continue;
            foreach (var u in cu.Usings)
            {
                if (u.GlobalKeyword.IsKind(SyntaxKind.GlobalKeyword))
                    result.Add(u.WithoutTrivia().ToFullString().Trim());
            }
        }
        return result;
    }
    private static HotPatchCompileResult Failure(string patchId, string error, string? generatedSource = null) =>
        new(false, null, patchId, null, null, null, null, false, null, null, error, generatedSource);
}
