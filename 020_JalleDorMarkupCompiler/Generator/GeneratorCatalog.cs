/*
 * Resolves a tag written in markup to a ComponentInfo while the app builds. Resolve tries
 * candidate namespaces in a fixed order. In each one it first looks in the index of markup
 * components, then for a compiled type, turning dots in the tag into nested-type separators when
 * needed. A compiled type counts only if its base chain reaches Component or ElementNode. Describe
 * then lists that type's public settable properties, and KindOf sorts each one into a PropKind: by
 * symbol for compiled types, and by text for @code declarations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalleDor.Markup.Compiler;
using JalleDor.Markup.Compiler.Analysis;
using JalleDor.Markup.Compiler.CodeGen;
using Microsoft.CodeAnalysis;

namespace JalleDor.Markup.Generator;

/// <summary>
/// Resolves component tags while the app builds: against the other .jalledor components of the
/// app (props read from their @code blocks) and against the compilation's types (components and
/// element nodes of JalleDor.UI and the app's own C#), looked up in the file's namespace, its
/// parents and its imports.
/// </summary>
internal sealed class GeneratorCatalog : ComponentCatalog
{
    private readonly Compilation _compilation;
    private readonly Dictionary<string, ComponentInfo> _markupComponents;
    /// <summary>
    /// Each of these symbols is null when the compilation lacks that type. DerivesFrom then gives
    /// false, so only markup components can resolve.
    /// </summary>
    private readonly INamedTypeSymbol? _component;
    private readonly INamedTypeSymbol? _elementNode;
    private readonly INamedTypeSymbol? _node;
    private readonly INamedTypeSymbol? _nodeList;

    public GeneratorCatalog(Compilation compilation, Dictionary<string, ComponentInfo> markupComponents)
    {
        _compilation = compilation;
        _markupComponents = markupComponents;
        _component = compilation.GetTypeByMetadataName("JalleDor.UI.Component");
        _elementNode = compilation.GetTypeByMetadataName("JalleDor.UI.ElementNode");
        _node = compilation.GetTypeByMetadataName("JalleDor.UI.Node");
        _nodeList = compilation.GetTypeByMetadataName("JalleDor.UI.NodeList");
    }

    /// <summary>A .jalledor component's entry: its full name and the props its @code block declares.</summary>
    public static ComponentInfo MarkupComponent(string fullName, IEnumerable<ComponentPropDeclaration> props)
        => new(fullName, props.Select(p => new PropInfo(p.Name, KindOf(p.TypeName), p.TypeName)));

    /// <summary>
    /// The first namespace with a hit wins, so a component in the file's own namespace shadows an
    /// imported one. A compiled type of the right name that is neither a Component nor an
    /// ElementNode does not stop the search. Null means no namespace matched.
    /// </summary>
    public override ComponentInfo? Resolve(string key, ImportScope scope)
    {
        foreach (string ns in Namespaces(scope))
        {
            string name = ns.Length == 0 ? key : ns + "." + key;
            if (_markupComponents.TryGetValue(name, out ComponentInfo? markup))
                return markup;
            // The loop below rewrites only dots inside the tag. For key Dialog.Trigger in App.UI,
            // the dot at index 13 of App.UI.Dialog.Trigger passes 13 > 21 - 14, giving
            // App.UI.Dialog+Trigger. If that is not found either, the next dot, at index 6, fails
            // the test and ends the loop.
            INamedTypeSymbol? type = _compilation.GetTypeByMetadataName(name);
            // A nested type (Dialog.Trigger) goes by Dialog+Trigger in metadata.
            for (int dot = name.LastIndexOf('.'); type == null && dot > name.Length - key.Length; dot = name.LastIndexOf('.'))
                type = _compilation.GetTypeByMetadataName(name = name.Substring(0, dot) + "+" + name.Substring(dot + 1));
            if (type != null && (DerivesFrom(type, _component) || DerivesFrom(type, _elementNode)))
                return Describe(type);
        }
        return null;
    }

    /// <summary>
    /// For App.Pages.Admin this yields App.Pages.Admin, App.Pages and App, then the imports in
    /// order, then the empty string, for which Resolve uses the bare key.
    /// </summary>
    private static IEnumerable<string> Namespaces(ImportScope scope)
    {
        string? ns = scope.CurrentNamespace;
        while (!string.IsNullOrEmpty(ns))
        {
            yield return ns!;
            int dot = ns!.LastIndexOf('.');
            ns = dot < 0 ? null : ns.Substring(0, dot);
        }
        foreach (string import in scope.Imports) yield return import;
        yield return "";
    }

    /// <summary>
    /// Checks the type itself and its base classes, not interfaces. Original definitions are
    /// compared, so Foo&lt;int&gt; matches Foo&lt;T&gt;.
    /// </summary>
    private static bool DerivesFrom(INamedTypeSymbol type, INamedTypeSymbol? baseType)
    {
        if (baseType == null) return false;
        for (INamedTypeSymbol? t = type; t != null; t = t.BaseType)
            if (SymbolEqualityComparer.Default.Equals(t.OriginalDefinition, baseType)) return true;
        return false;
    }

    /// <summary>
    /// The seen set keeps the first property found for each name, so a derived redeclaration hides
    /// the base one. When several properties carry the capture attribute, which is recognised by
    /// its simple name alone, the one found last, nearest System.Object, is kept.
    /// </summary>
    private ComponentInfo Describe(INamedTypeSymbol type)
    {
        var props = new List<PropInfo>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? capture = null;
        for (INamedTypeSymbol? t = type; t != null && t.SpecialType != SpecialType.System_Object; t = t.BaseType)
            foreach (IPropertySymbol p in t.GetMembers().OfType<IPropertySymbol>())
            {
                if (p.IsStatic || p.DeclaredAccessibility != Accessibility.Public || p.SetMethod == null
                    || p.SetMethod.DeclaredAccessibility != Accessibility.Public || !seen.Add(p.Name)) continue;
                string typeName = p.Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                props.Add(new PropInfo(p.Name, KindOf(p.Type), typeName));
                if (p.GetAttributes().Any(a => a.AttributeClass?.Name == "CaptureUnmatchedAttributesAttribute")) capture = p.Name;
            }
        // FullyQualifiedFormat always starts with global::, which is cut off, so App.Pages.Grid is
        // stored. The third argument marks element nodes.
        string fullName = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat).Substring("global::".Length);
        return new ComponentInfo(fullName, props, DerivesFrom(type, _elementNode), capture);
    }

    // Node-typed props take child content, node-returning delegates are templates, other delegates events.
    private PropKind KindOf(ITypeSymbol type)
    {
        // The first matching check wins, so a type that both converts from string and derives from
        // Node is a String prop. The op_Implicit search looks only among the type's own members,
        // not its bases.
        if (type.SpecialType == SpecialType.System_String) return PropKind.String;
        // A type that converts from a string (ClassValue, StyleValue) takes a literal as that string.
        if (type.GetMembers("op_Implicit").OfType<IMethodSymbol>().Any(m => m.Parameters.Length == 1 && m.Parameters[0].Type.SpecialType == SpecialType.System_String))
            return PropKind.String;
        if (type is INamedTypeSymbol named && (IsNode(named))) return PropKind.Slot;
        if (type is INamedTypeSymbol { TypeKind: TypeKind.Delegate, DelegateInvokeMethod: { } invoke })
            return invoke.ReturnType is INamedTypeSymbol r && IsNode(r) ? PropKind.Template : PropKind.EventCallback;
        return PropKind.Parameter;
    }

    private bool IsNode(INamedTypeSymbol type) => DerivesFrom(type, _node) || DerivesFrom(type, _nodeList);

    // The same rules on a type as written in an @code block.
    private static PropKind KindOf(string typeName)
    {
        // Works from the text alone: "NodeList?" becomes Slot, "Func<Item, Node>" becomes
        // Template, any other Func or Action becomes EventCallback, and ClassValue, whose string
        // conversion cannot be seen here, falls through to Parameter.
        string t = typeName.Trim().TrimEnd('?');
        if (t == "string" || t == "String" || t == "System.String") return PropKind.String;
        if (t == "Node" || t == "NodeList" || t.EndsWith(".Node", StringComparison.Ordinal) || t.EndsWith(".NodeList", StringComparison.Ordinal)) return PropKind.Slot;
        if (t.StartsWith("Func<", StringComparison.Ordinal) && (t.EndsWith(", Node>", StringComparison.Ordinal) || t.EndsWith(",Node>", StringComparison.Ordinal))) return PropKind.Template;
        if (t == "Action" || t.StartsWith("Action<", StringComparison.Ordinal) || t.StartsWith("Func<", StringComparison.Ordinal)) return PropKind.EventCallback;
        return PropKind.Parameter;
    }
}
