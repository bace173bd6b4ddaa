/*
 * Finds the .csproj that owns a given file and loads what the language server needs from it:
 * namespaces, the built assembly, references, Compile items, .jalledor files and Tailwind
 * stylesheets. A file path is reduced to its directory. That directory is mapped to the nearest
 * project by walking up through parent folders. The mapping and the loaded project are each cached
 * in a concurrent dictionary keyed case-insensitively. Loading first runs dotnet msbuild with
 * -getProperty/-getItem switches and parses its JSON output, pinning one target framework for
 * multi-targeted projects; if that fails, a context is built from a plain directory scan. Both
 * loading paths add .jalledor files found on disk, with _Imports.jalledor files kept in their own
 * list.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Xml.Linq;
using JalleDor.Tailwind;

namespace JalleDor.LanguageServer.Workspace;

/// <summary>
/// Discovers <c>.csproj</c> projects in a workspace and loads the data needed for
/// cross-file jalledor analysis (root namespace, project assembly — if built —,
/// references, Compile items, jalledor files, Tailwind imports).
/// </summary>
/// <remarks>
/// Loading is best-effort: it tries a real MSBuild evaluation
/// (<c>dotnet msbuild -getProperty/-getItem</c>) and falls back to parsing the
/// project XML when MSBuild is unavailable or fails.
/// </remarks>
public sealed class WorkspaceManager
{
    /// <summary>
    /// Loaded projects keyed by full project path; filled through GetOrAdd on first lookup and
    /// replaced by ReloadProject.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProjectContext> _projects = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cache from a directory to its project file path; an entry is rechecked against the file
    /// system each time it is used, and ReloadProject drops every entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _dirToProject = new(StringComparer.OrdinalIgnoreCase);

    public string? WorkspaceRoot { get; private set; }

    public void SetWorkspaceRoot(string? rootPath)
    {
        // A blank or nonexistent path leaves any earlier root in place rather than clearing it.
        // The root bounds the upward search in FindEnclosingProject.
        if (!string.IsNullOrWhiteSpace(rootPath) && Directory.Exists(rootPath))
            WorkspaceRoot = Path.GetFullPath(rootPath);
    }

    /// <summary>Default Tailwind introspection, created lazily on first access.</summary>
    public TailwindIntrospection DefaultTailwindIntrospection => _defaultTailwindIntrospection.Value;
    /// <summary>
    /// Built on top of _defaultTailwind, so both lazies share one TailwindCompiler. It is set in
    /// the constructor because a field initializer cannot refer to another instance field.
    /// </summary>
    private readonly Lazy<TailwindIntrospection> _defaultTailwindIntrospection;

    private readonly Lazy<TailwindCompiler> _defaultTailwind = new(() => TailwindCompiler.CreateDefault());

    public WorkspaceManager()
    {
        _defaultTailwindIntrospection = new Lazy<TailwindIntrospection>(() => _defaultTailwind.Value.Introspection);
    }

    /// <summary>
    /// Finds the innermost project that compiles <paramref name="filePath"/>, loading it on first access.
    /// The enclosing project is looked up again when the cached project file no longer exists.
    /// </summary>
    public ProjectContext? GetOrLoadProjectForFile(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return null;

        string full;
        // GetFullPath throws on malformed paths; any exception is treated as having no project.
        try { full = Path.GetFullPath(filePath); } catch { return null; }

        // A directory is used as given, while any other path, including a file that does not exist
        // yet, uses its parent folder.
        var dir = Directory.Exists(full) ? full : Path.GetDirectoryName(full);
        if (string.IsNullOrEmpty(dir)) return null;

        // A cached mapping is used only while its project file still exists. A failed search is
        // not cached, so the next call searches again.
        if (!_dirToProject.TryGetValue(dir, out var projectPath) || projectPath is null || !File.Exists(projectPath))
        {
            projectPath = FindEnclosingProject(dir);
            if (projectPath is not null)
                _dirToProject[dir] = projectPath;
            else
                return null;
        }

        // Projects are loaded on first request and then served from the cache until ReloadProject
        // replaces them. A load may spawn dotnet processes that wait up to 30 seconds each.
        return _projects.GetOrAdd(projectPath, LoadProject);
    }

    public ProjectContext? ReloadProject(string? projectPath)
    {
        // A missing project file returns null and leaves both caches untouched.
        if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath)) return null;
        var full = Path.GetFullPath(projectPath);
        // Clears every directory mapping, not just this project's, so each file resolves its
        // project afresh on the next lookup.
        _dirToProject.Clear();
        var context = LoadProject(full);
        _projects[full] = context;
        return context;
    }

    public IReadOnlyCollection<ProjectContext> LoadedProjects => (IReadOnlyCollection<ProjectContext>)_projects.Values;

    private string? FindEnclosingProject(string startDir)
    {
        var dir = startDir;
        var depth = 0;
        // Looks at most 16 directories up, starting with the file's own folder.
        while (!string.IsNullOrEmpty(dir) && depth++ < 16)
        {
            if (Directory.Exists(dir))
            {
                // Only the current folder is listed; projects in subfolders never match.
                var projects = Directory.GetFiles(dir, "*.csproj", SearchOption.TopDirectoryOnly);
                if (projects.Length > 0)
                {
                    // When several projects share a folder, the first in case-insensitive ordinal
                    // order wins. For example, App.csproj is chosen over App.Tests.csproj because
                    // 'C' sorts before 'T'.
                    Array.Sort(projects, StringComparer.OrdinalIgnoreCase);
                    return Path.GetFullPath(projects[0]);
                }
            }
            // The workspace root itself is still searched before the loop stops, so a project at
            // the root is found but nothing above it.
            if (!string.IsNullOrEmpty(WorkspaceRoot) && string.Equals(dir, WorkspaceRoot, StringComparison.OrdinalIgnoreCase))
                break;
            // At a file system root, GetDirectoryName yields null, which ends the loop.
            dir = Path.GetDirectoryName(dir)!;
        }
        return null;
    }

    private static ProjectContext LoadProject(string projectPath)
    {
        // Never returns null: when MSBuild evaluation fails, the fallback always builds a context.
        if (TryEvaluateWithMsBuild(projectPath, out var context) && context is not null)
            return context;

        return EvaluateFallback(projectPath);
    }

    private static bool TryEvaluateWithMsBuild(string projectPath, out ProjectContext? context)
    {
        // If the project XML lists TargetFrameworks, the first attempt is pinned to the chosen
        // one. Otherwise it runs with no framework given.
        var singleTargetFramework = DetectMultiTargetFramework(projectPath);
        if (TryEvaluateWithMsBuildSingle(projectPath, singleTargetFramework, out context))
            return true;

        // Only when the XML showed no TargetFrameworks does MSBuild get asked for them, which also
        // covers values set in imported files. The evaluation is then retried with the pick. A
        // failed pinned attempt gets no retry.
        if (singleTargetFramework is null)
        {
            var tfs = QueryMsBuildProperty(projectPath, "TargetFrameworks");
            var chosen = SelectBestDesktopTfm(tfs);
            if (!string.IsNullOrWhiteSpace(chosen))
                return TryEvaluateWithMsBuildSingle(projectPath, chosen, out context);
        }

        context = null;
        return false;
    }

    private static string? DetectMultiTargetFramework(string projectPath)
    {
        try
        {
            // Reads the literal project XML only, so values that come from imports or properties
            // are not seen. Any load or parse error yields null.
            var doc = XDocument.Load(projectPath);
            var raw = doc.Descendants()
                .Where(e => string.Equals(e.Name.LocalName, "TargetFrameworks", StringComparison.OrdinalIgnoreCase))
                .Select(e => e.Value)
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
            return SelectBestDesktopTfm(raw);
        }
        catch
        {
            return null;
        }
    }

    private static bool RunProcessCaptureStdout(ProcessStartInfo psi, int timeoutMs, out string stdout)
    {
        stdout = string.Empty;
        try
        {
            using var process = Process.Start(psi);
            if (process is null) return false;

            // Both pipes are drained asynchronously before waiting, so a process that fills its
            // stderr buffer cannot block on it.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            // On timeout, the whole process tree is killed and the call reports failure.
            if (!process.WaitForExit(timeoutMs))
            {
                try { process.Kill(entireProcessTree: true); } catch { }
                return false;
            }

            // After exit, waits up to two more seconds for the readers to finish. Output is kept
            // only if the stdout reader completed.
            Task.WaitAll(new Task[] { stdoutTask, stderrTask }, 2000);
            // A nonzero exit counts as failure even when some output was produced.
            if (process.ExitCode != 0) return false;
            stdout = stdoutTask.IsCompletedSuccessfully ? stdoutTask.Result : string.Empty;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? QueryMsBuildProperty(string projectPath, string propertyName)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(projectPath) ?? ".",
        };
        psi.ArgumentList.Add("msbuild");
        psi.ArgumentList.Add(projectPath);
        psi.ArgumentList.Add("-nologo");
        psi.ArgumentList.Add($"-getProperty:{propertyName}");

        if (!RunProcessCaptureStdout(psi, timeoutMs: 15000, out var stdout))
            return null;
        // With a single -getProperty switch the output is taken as the bare value, whereas
        // TryEvaluateWithMsBuildSingle asks for several and parses JSON.
        return stdout.Trim();
    }

    private static string? SelectBestDesktopTfm(string? targetFrameworksRaw)
    {
        if (string.IsNullOrWhiteSpace(targetFrameworksRaw))
            return null;

        var raw = targetFrameworksRaw.Trim();
        // Splits on ';' or ',' and drops unexpanded "$(" entries, which cannot be passed on as a
        // framework.
        var tfms = raw
            .Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => t.Length > 0 && !t.StartsWith("$(", StringComparison.Ordinal))
            .ToArray();

        if (tfms.Length == 0)
        {
            return null;
        }

        // Listed frameworks are checked newest first, regardless of the order they were written
        // in. For example, "net8.0;net9.0-browser;net10.0" picks net10.0.
        string[] preferredOrder = ["net11.0", "net10.0", "net9.0", "net8.0"];
        foreach (var preferred in preferredOrder)
        {
            var hit = tfms.FirstOrDefault(t => string.Equals(t, preferred, StringComparison.OrdinalIgnoreCase));
            if (hit is not null)
                return hit;
        }

        // Otherwise picks the first entry with no browser, android or ios in it. For example,
        // "net9.0-android;net9.0-windows" picks net9.0-windows.
        var nonBrowserHybrid = tfms.FirstOrDefault(t =>
            !t.Contains("browser", StringComparison.OrdinalIgnoreCase)
            && !t.Contains("android", StringComparison.OrdinalIgnoreCase)
            && !t.Contains("ios", StringComparison.OrdinalIgnoreCase));

        // If every entry names one of those platforms, the first entry is used.
        return nonBrowserHybrid ?? tfms[0];
    }

    private static bool TryEvaluateWithMsBuildSingle(string projectPath, string? targetFramework, out ProjectContext? context)
    {
        context = null;
        try
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(projectPath) ?? ".",
            };
            psi.ArgumentList.Add("msbuild");
            psi.ArgumentList.Add(projectPath);
            psi.ArgumentList.Add("-nologo");
            // Pinning TargetFramework makes a multi-targeted project evaluate as a single inner
            // build, so the TFM-specific properties and items come back.
            if (!string.IsNullOrWhiteSpace(targetFramework))
                psi.ArgumentList.Add($"-p:TargetFramework={targetFramework}");
            psi.ArgumentList.Add("-getProperty:RootNamespace");
            psi.ArgumentList.Add("-getProperty:TargetFramework");
            psi.ArgumentList.Add("-getProperty:AssemblyName");
            psi.ArgumentList.Add("-getProperty:TargetPath");
            psi.ArgumentList.Add("-getProperty:JalleDorMarkupNamespaces");
            psi.ArgumentList.Add("-getProperty:JalleDorMarkupBuiltInNamespaces");
            psi.ArgumentList.Add("-getItem:Compile");
            psi.ArgumentList.Add("-getItem:AdditionalFiles");
            psi.ArgumentList.Add("-getItem:JalleDorTailwindStylesheet");
            psi.ArgumentList.Add("-getItem:JalleDorGlobalStylesheet");
            psi.ArgumentList.Add("-getItem:ReferencePath");
            // Running ResolveReferences makes ReferencePath items available in the reported
            // output.
            psi.ArgumentList.Add("-target:ResolveReferences");

            if (!RunProcessCaptureStdout(psi, timeoutMs: 30000, out var stdout) || string.IsNullOrWhiteSpace(stdout))
                return false;

            // Skips any text printed before the JSON object; output with no '{' counts as failure.
            var jsonStart = stdout.IndexOf('{');
            if (jsonStart < 0) return false;

            var json = stdout[jsonStart..];
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            var rootNamespace = GetProp(root, "RootNamespace");
            var tfm = GetProp(root, "TargetFramework");
            var assemblyName = GetProp(root, "AssemblyName");
            var targetPath = GetProp(root, "TargetPath");
            var markupNs = GetProp(root, "JalleDorMarkupNamespaces");
            var builtInMarkupNs = GetProp(root, "JalleDorMarkupBuiltInNamespaces");

            var projectDir = Path.GetDirectoryName(projectPath) ?? ".";
            // When TargetPath is empty or not built, bin/Debug and then bin/Release are probed.
            // For example, App.csproj with no AssemblyName and TFM net10.0 tries
            // bin/Debug/net10.0/App.dll. If neither exists, the reported path is kept as is.
            if (string.IsNullOrWhiteSpace(targetPath) || !File.Exists(targetPath))
            {
                var dllName = (string.IsNullOrWhiteSpace(assemblyName) ? Path.GetFileNameWithoutExtension(projectPath) : assemblyName) + ".dll";
                // Falls back to net11.0 only when neither MSBuild nor the caller supplied a
                // framework.
                var tf = !string.IsNullOrWhiteSpace(tfm) ? tfm : (targetFramework ?? "net11.0");
                foreach (var config in new[] { "Debug", "Release" })
                {
                    var candidate = Path.Combine(projectDir, "bin", config, tf, dllName);
                    if (File.Exists(candidate))
                    {
                        targetPath = candidate;
                        break;
                    }
                }
            }

            var projectMarkup = SplitList(markupNs);
            // "none" turns off the implicit namespaces, a blank value means the two defaults, and
            // any other list replaces them. GetProp never returns null, so Trim is safe here.
            var implicitMarkup = string.Equals(builtInMarkupNs.Trim(), "none", StringComparison.OrdinalIgnoreCase)
                ? Array.Empty<string>()
                : string.IsNullOrWhiteSpace(builtInMarkupNs)
                    ? new[] { "JalleDor.Controls", "JalleDor.Controls.Primitives" }
                    : SplitList(builtInMarkupNs);

            var compileItems = GetItemPaths(root, "Compile", projectDir);
            var additionalFiles = GetItemPaths(root, "AdditionalFiles", projectDir);
            var tailwindCss = GetItemPaths(root, "JalleDorTailwindStylesheet", projectDir);
            var globalCss = GetItemPaths(root, "JalleDorGlobalStylesheet", projectDir);
            var references = GetItemPaths(root, "ReferencePath", projectDir);

            var jalledorFiles = new List<string>();
            var importsFiles = new List<string>();
            foreach (var file in additionalFiles)
            {
                // Only .jalledor AdditionalFiles count, and _Imports.jalledor files are kept apart from
                // the rest.
                if (!file.EndsWith(".jalledor", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(Path.GetFileName(file), "_Imports.jalledor", StringComparison.OrdinalIgnoreCase))
                    importsFiles.Add(file);
                else
                    jalledorFiles.Add(file);
            }

            // Supplement with a filesystem scan (catches jalledor files the item graph omits).
            ScanJalledorFiles(projectDir, jalledorFiles, importsFiles);

            context = new ProjectContext(
                projectPath,
                rootNamespace,
                assemblyName,
                tfm,
                targetPath,
                projectMarkup,
                implicitMarkup,
                references,
                compileItems,
                jalledorFiles,
                importsFiles,
                tailwindCss,
                globalCss);
            return true;
        }
        catch
        {
            // Any exception, from the process or from JSON parsing, reports failure so LoadProject
            // can fall back.
            return false;
        }
    }

    private static ProjectContext EvaluateFallback(string projectPath)
    {
        var projectDir = Path.GetDirectoryName(projectPath) ?? ".";
        // The project file name stands in for both assembly name and root namespace. There are no
        // references and no target path, and the framework is fixed at net11.0.
        var asmName = Path.GetFileNameWithoutExtension(projectPath);

        var compileItems = new List<string>();
        var jalledorFiles = new List<string>();
        var importsFiles = new List<string>();
        var tailwindCss = new List<string>();

        if (Directory.Exists(projectDir))
        {
            // Every .cs file under the project folder counts as compiled, except those in ignored
            // build folders.
            foreach (var cs in Directory.EnumerateFiles(projectDir, "*.cs", SearchOption.AllDirectories))
            {
                if (IsIgnoredBuildPath(cs, projectDir)) continue;
                compileItems.Add(Path.GetFullPath(cs));
            }

            ScanJalledorFiles(projectDir, jalledorFiles, importsFiles);

            foreach (var css in Directory.EnumerateFiles(projectDir, "*.css", SearchOption.AllDirectories))
            {
                if (IsIgnoredBuildPath(css, projectDir)) continue;
                // .jalledor.css files are skipped. Any other stylesheet mentioning tailwindcss is
                // taken as a Tailwind entry.
                if (css.EndsWith(".jalledor.css", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Files that cannot be read are skipped silently.
                    var text = File.ReadAllText(css);
                    if (text.Contains("tailwindcss", StringComparison.OrdinalIgnoreCase))
                        tailwindCss.Add(Path.GetFullPath(css));
                }
                catch { }
            }
        }

        return new ProjectContext(
            projectPath,
            rootNamespace: asmName,
            assemblyName: asmName,
            targetFramework: "net11.0",
            targetPath: null,
            extraMarkupNamespaces: [],
            builtInMarkupNamespaces: ["JalleDor.Controls", "JalleDor.Controls.Primitives"],
            referencePaths: [],
            compileFiles: compileItems,
            jalledorFiles: jalledorFiles,
            importsFiles: importsFiles,
            tailwindStylesheets: tailwindCss,
            globalStylesheets: []);
    }

    private static void ScanJalledorFiles(string projectDir, List<string> jalledorFiles, List<string> importsFiles)
    {
        if (!Directory.Exists(projectDir)) return;
        // Appends to the given lists in place, skipping paths already present in any letter case.
        // Entries from MSBuild therefore keep their order and stay ahead of scanned ones.
        var knownJalledor = new HashSet<string>(jalledorFiles, StringComparer.OrdinalIgnoreCase);
        var knownImports = new HashSet<string>(importsFiles, StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(projectDir, "*.jalledor", SearchOption.AllDirectories))
        {
            if (IsIgnoredBuildPath(file, projectDir)) continue;
            var full = Path.GetFullPath(file);
            if (string.Equals(Path.GetFileName(full), "_Imports.jalledor", StringComparison.OrdinalIgnoreCase))
            {
                if (knownImports.Add(full))
                    importsFiles.Add(full);
            }
            else if (knownJalledor.Add(full))
            {
                jalledorFiles.Add(full);
            }
        }
    }

    private static bool IsIgnoredBuildPath(string path, string projectDir)
    {
        // Checks path segments relative to the project folder. For example, src/obj/Gen.cs is
        // ignored. A path outside the folder begins with ".." segments and is not ignored on that
        // account.
        var rel = Path.GetRelativePath(projectDir, path);
        foreach (var segment in rel.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]))
        {
            if (segment.Equals("bin", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("obj", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals("node_modules", StringComparison.OrdinalIgnoreCase) ||
                segment.Equals(".git", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string GetProp(JsonElement root, string name)
    {
        // Returns an empty string, never null, when the Properties object or a string value is
        // missing.
        if (root.TryGetProperty("Properties", out var props))
        {
            if (props.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                return value.GetString() ?? string.Empty;
        }
        return string.Empty;
    }

    private static List<string> GetItemPaths(JsonElement root, string itemName, string projectDir)
    {
        var results = new List<string>();
        // A missing Items object or item name gives an empty list.
        if (!root.TryGetProperty("Items", out var items) || !items.TryGetProperty(itemName, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return results;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in arr.EnumerateArray())
        {
            string? path = null;
            // Prefers FullPath metadata and falls back to Identity. Relative paths are resolved
            // against the project folder.
            if (item.TryGetProperty("FullPath", out var fullPath) && fullPath.ValueKind == JsonValueKind.String)
                path = fullPath.GetString();
            else if (item.TryGetProperty("Identity", out var identity) && identity.ValueKind == JsonValueKind.String)
                path = identity.GetString();

            if (string.IsNullOrWhiteSpace(path)) continue;

            var normalized = Path.IsPathRooted(path)
                ? Path.GetFullPath(path)
                : Path.GetFullPath(Path.Combine(projectDir, path));

            // Duplicates are dropped case-insensitively, and the first occurrence keeps its place.
            if (seen.Add(normalized))
                results.Add(normalized);
        }
        return results;
    }

    private static string[] SplitList(string raw)
    {
        // Uses the same separators as SelectBestDesktopTfm; a blank value gives an empty array.
        if (string.IsNullOrWhiteSpace(raw))
            return [];
        return raw.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
