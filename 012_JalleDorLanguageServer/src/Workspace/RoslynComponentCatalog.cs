using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.Analysis;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace JalleDor.LanguageServer.Workspace;

/// <summary>
/// Resolves markup component tags against a Roslyn compilation: a tag names a non-abstract type
/// deriving from JalleDor.UI.Node in the file's namespace, its imports, the project's extra markup
/// namespaces, the built-in ones or the emitter's default usings (searched in that order).
/// </summary>
public sealed class RoslynComponentCatalog : ComponentCatalog
{
    private readonly CSharpCompilation _compilation;
    private readonly IReadOnlyList<string> _extraNamespaces;
    private readonly IReadOnlyList<string> _builtInNamespaces;
    private readonly INamedTypeSymbol? _nodeType;
    private readonly INamedTypeSymbol? _elementNodeType;
    private readonly Dictionary<string, ComponentInfo?> _cache = new(StringComparer.Ordinal);
    // The usings the markup emitter appends to every file's import scope.
    private static readonly HashSet<string> EmitterDefaultUsings = new(StringComparer.Ordinal) { "System", "System.Collections.Generic", "System.Linq", "JalleDor.UI" };

    public RoslynComponentCatalog(CSharpCompilation compilation, IReadOnlyList<string> extraNamespaces, IReadOnlyList<string> builtInNamespaces)
    {
        _compilation = compilation;
        _extraNamespaces = extraNamespaces;
        _builtInNamespaces = builtInNamespaces;
        _nodeType = compilation.GetTypeByMetadataName("JalleDor.UI.Node");
        _elementNodeType = compilation.GetTypeByMetadataName("JalleDor.UI.ElementNode");
    }

    public override ComponentInfo? Resolve(string key, ImportScope scope)
    {
        if (_nodeType is null) return null;
        var cacheKey = key + "|" + scope.CurrentNamespace + "|" + string.Join(",", scope.Imports);
        lock (_cache)
        {
            if (_cache.TryGetValue(cacheKey, out var cached)) return cached;
        }

        // "Name`N" is a generic tag; the metadata name carries the same suffix.
        var tick = key.IndexOf('`');
        var name = tick >= 0 ? key[..tick] : key;
        ComponentInfo? info = null;
        foreach (var ns in CandidateNamespaces(scope))
        {
            var full = ns.Length == 0 ? key : ns + "." + key;
            var type = _compilation.GetTypeByMetadataName(full);
            // A nested type (Dialog.Trigger) goes by Dialog+Trigger in metadata.
            for (var dot = full.LastIndexOf('.'); type is null && dot > full.Length - key.Length; dot = full.LastIndexOf('.'))
                type = _compilation.GetTypeByMetadataName(full = full[..dot] + "+" + full[(dot + 1)..]);
            if (type is null || type.IsAbstract || !DerivesFrom(type, _nodeType)) continue;
            var props = DescribeProps(type, _nodeType)
                .Select(p => new PropInfo(p.Name, p.Kind, FindProperty(type, p.Name)?.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)));
            var capture = AllProperties(type, _nodeType).FirstOrDefault(p => p.GetAttributes()
                .Any(a => a.AttributeClass?.Name == "CaptureUnmatchedAttributesAttribute"))?.Name;
            var ownerNs = type.ContainingNamespace is { IsGlobalNamespace: false } n ? n.ToDisplayString() + "." : string.Empty;
            info = new ComponentInfo(
                ownerNs + name,
                props,
                _elementNodeType is not null && DerivesFrom(type, _elementNodeType),
                capture);
            break;
        }

        lock (_cache)
        {
            _cache[cacheKey] = info;
        }
        return info;
    }

    private IEnumerable<string> CandidateNamespaces(ImportScope scope)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // The current namespace and its parents, as C# name lookup walks them.
        for (var ns = scope.CurrentNamespace; !string.IsNullOrEmpty(ns); ns = ns.Contains('.') ? ns[..ns.LastIndexOf('.')] : null)
        {
            if (seen.Add(ns)) yield return ns;
        }
        // The file's imports, then the project's markup namespaces, then the usings the emitter adds
        // to every file: the order the build's generator searches (it imports the project's
        // namespaces ahead of the defaults), so <Button> is JalleDor.Controls.Button there and here.
        var imports = scope.Imports.Where(ns => !EmitterDefaultUsings.Contains(ns));
        foreach (var list in new[] { imports, _extraNamespaces, _builtInNamespaces, scope.Imports })
        {
            foreach (var ns in list)
            {
                if (!string.IsNullOrWhiteSpace(ns) && seen.Add(ns)) yield return ns;
            }
        }
        // A fully qualified tag, or a type in the global namespace.
        yield return string.Empty;
    }

    /// <summary>Whether <paramref name="type"/> is <paramref name="baseType"/> or derives from it.</summary>
    public static bool DerivesFrom(INamedTypeSymbol type, INamedTypeSymbol baseType)
    {
        for (INamedTypeSymbol? t = type; t is not null; t = t.BaseType)
        {
            if (SymbolEqualityComparer.Default.Equals(t.OriginalDefinition, baseType.OriginalDefinition)) return true;
        }
        return false;
    }

    /// <summary>
    /// The props markup can set: public instance properties with a public setter (init included),
    /// declared on the type or its bases below <paramref name="nodeType"/>, most derived first.
    /// Node and NodeList properties are slots, delegates returning a Node are templates, other
    /// delegates event callbacks, strings string props, the rest parameters (as the build's
    /// markup generator reads them).
    /// </summary>
    public static IReadOnlyList<ComponentPropSummary> DescribeProps(INamedTypeSymbol type, INamedTypeSymbol nodeType)
    {
        var result = new List<ComponentPropSummary>();
        foreach (var prop in AllProperties(type, nodeType))
        {
            var location = prop.Locations.FirstOrDefault(l => l.IsInSource);
            var span = location?.GetLineSpan();
            result.Add(new ComponentPropSummary(
                prop.Name,
                prop.Type.ToDisplayString(),
                KindOf(prop.Type),
                prop.IsRequired,
                ProjectContext.ExtractXmlSummary(prop.GetDocumentationCommentXml()),
                span?.Path,
                span?.StartLinePosition.Line ?? 0,
                span?.StartLinePosition.Character ?? 0));
        }
        return result;
    }

    private static IEnumerable<IPropertySymbol> AllProperties(INamedTypeSymbol type, INamedTypeSymbol nodeType)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (INamedTypeSymbol? t = type; t is not null && !SymbolEqualityComparer.Default.Equals(t.OriginalDefinition, nodeType.OriginalDefinition); t = t.BaseType)
        {
            foreach (var member in t.GetMembers())
            {
                if (member is IPropertySymbol { IsStatic: false, IsIndexer: false, DeclaredAccessibility: Accessibility.Public } prop
                    && prop.SetMethod is { DeclaredAccessibility: Accessibility.Public }
                    && seen.Add(prop.Name))
                {
                    yield return prop;
                }
            }
        }
    }

    private static IPropertySymbol? FindProperty(INamedTypeSymbol type, string name)
    {
        for (INamedTypeSymbol? t = type; t is not null; t = t.BaseType)
        {
            if (t.GetMembers(name).OfType<IPropertySymbol>().FirstOrDefault() is { } prop) return prop;
        }
        return null;
    }

    private static PropKind KindOf(ITypeSymbol type)
    {
        if (type.SpecialType == SpecialType.System_String) return PropKind.String;
        // A type that converts from a string (ClassValue, StyleValue) takes a literal as that string.
        if (type.GetMembers("op_Implicit").OfType<IMethodSymbol>().Any(m => m.Parameters.Length == 1 && m.Parameters[0].Type.SpecialType == SpecialType.System_String))
            return PropKind.String;
        if (type is INamedTypeSymbol { TypeKind: TypeKind.Delegate } d)
        {
            var returns = d.DelegateInvokeMethod?.ReturnType;
            return returns is INamedTypeSymbol r && IsNode(r) ? PropKind.Template : PropKind.EventCallback;
        }
        return type is INamedTypeSymbol named && IsNode(named) ? PropKind.Slot : PropKind.Parameter;
    }

    private static bool IsNode(INamedTypeSymbol type)
    {
        for (INamedTypeSymbol? t = type; t is not null; t = t.BaseType)
        {
            if (t.Name is "Node" or "NodeList" && t.ContainingNamespace?.ToDisplayString() == "JalleDor.UI") return true;
        }
        return false;
    }
}
