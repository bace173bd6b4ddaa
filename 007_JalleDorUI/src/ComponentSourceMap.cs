using System.Collections.Concurrent;
using System.Reflection;
using JalleDor.Diagnostics.Inspection;

namespace JalleDor.UI;

/// <summary>
/// Finds the source file of a component (its class's <see cref="ComponentSourceAttribute"/>),
/// or of an element through the component that built it. Looked up once per type.
/// </summary>
internal static class ComponentSourceMap
{
    private static readonly ConcurrentDictionary<Type, string?> s_paths = new();

    public static bool TryGetSourceLocation(Component component, out ComponentSourceLocation location)
    {
        var path = component is null ? null
            : s_paths.GetOrAdd(component.GetType(), static t => t.GetCustomAttribute<ComponentSourceAttribute>()?.Path);
        location = new ComponentSourceLocation(path ?? "");
        return !string.IsNullOrEmpty(path);
    }

    public static bool TryGetSourceLocation(Element element, out ComponentSourceLocation location)
    {
        if (element?.Owner is { } owner) return TryGetSourceLocation(owner, out location);
        location = default;
        return false;
    }
}

/// <summary>A component's source file; the attribute names no line, so it points at the file's start.</summary>
internal readonly record struct ComponentSourceLocation(string Path)
{
    public SourceLocation ToSourceLocation() => new(Path, 1, 1);
}
