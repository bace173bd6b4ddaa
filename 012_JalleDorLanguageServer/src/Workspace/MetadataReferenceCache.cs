using System.Collections.Concurrent;
using Microsoft.CodeAnalysis;

namespace JalleDor.LanguageServer.Workspace;

/// <summary>
/// Shares one <see cref="MetadataReference"/> per assembly file across projects and compiles. An
/// entry is reloaded when the file's last write time changes (a rebuilt project output).
/// </summary>
public static class MetadataReferenceCache
{
    private static readonly ConcurrentDictionary<string, (DateTime Stamp, MetadataReference Reference)> s_cache =
        new(StringComparer.OrdinalIgnoreCase);
    private static IReadOnlyList<MetadataReference>? s_trusted;

    /// <summary>The reference for an assembly path, or null when the file is missing or unreadable.</summary>
    public static MetadataReference? TryGet(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try
        {
            var full = Path.GetFullPath(path);
            var stamp = File.GetLastWriteTimeUtc(full);
            if (s_cache.TryGetValue(full, out var entry) && entry.Stamp == stamp) return entry.Reference;
            // Read into memory so a later rebuild can overwrite the file.
            var reference = MetadataReference.CreateFromImage(File.ReadAllBytes(full), filePath: full);
            s_cache[full] = (stamp, reference);
            return reference;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>The running runtime's own assemblies (TRUSTED_PLATFORM_ASSEMBLIES), for compiles with no project references.</summary>
    public static IReadOnlyList<MetadataReference> GetDefaultTrustedReferences()
    {
        if (s_trusted is not null) return s_trusted;
        var list = new List<MetadataReference>();
        var tpa = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? string.Empty;
        foreach (var path in tpa.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            if (TryGet(path) is { } reference) list.Add(reference);
        }
        return s_trusted = list;
    }
}
