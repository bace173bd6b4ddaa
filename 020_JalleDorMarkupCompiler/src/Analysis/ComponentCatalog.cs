using System;
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Analysis;

/// <summary>The value type an intrinsic attribute takes.</summary>
public enum AttributeValueType
{
    String,
    Boolean,
    Integer,
    Number,
    Enum,
}

/// <summary>An attribute an intrinsic element accepts, with its value type and, for enums, its values.</summary>
public sealed class IntrinsicAttributeInfo
{
    public IntrinsicAttributeInfo(string name, AttributeValueType type, string[] enumValues)
    {
        Name = name;
        Type = type;
        EnumValues = enumValues;
    }

    public string Name { get; }
    public AttributeValueType Type { get; }
    public IReadOnlyList<string> EnumValues { get; }
}

/// <summary>What kind of member a component prop is.</summary>
public enum PropKind
{
    Parameter,
    EventCallback,
    Slot,
    Template,
    String,
}

/// <summary>A settable prop of a component.</summary>
public sealed class PropInfo
{
    public PropInfo(string name, PropKind kind, string? typeName)
    {
        Name = name;
        Kind = kind;
        TypeName = typeName;
    }

    public string Name { get; }
    public PropKind Kind { get; }
    /// <summary>The C# type, or null when unknown.</summary>
    public string? TypeName { get; }
}

/// <summary>A component type a tag resolves to.</summary>
public sealed class ComponentInfo
{
    private readonly Dictionary<string, PropInfo> _props = new(StringComparer.Ordinal);

    public ComponentInfo(string fullName, IEnumerable<PropInfo> props, bool isElement = false, string? captureUnmatchedProp = null)
    {
        FullName = fullName;
        IsElement = isElement;
        CaptureUnmatchedProp = captureUnmatchedProp;
        foreach (PropInfo prop in props) _props[prop.Name] = prop;
    }

    /// <summary>The type's full name without <c>global::</c>.</summary>
    public string FullName { get; }
    /// <summary>Whether the type is a runtime element node (takes intrinsic attributes).</summary>
    public bool IsElement { get; }
    /// <summary>The prop that collects unmatched attributes ([CaptureUnmatchedAttributes]), if any.</summary>
    public string? CaptureUnmatchedProp { get; }
    public IEnumerable<PropInfo> Props => _props.Values;

    public PropInfo? FindProp(string name) => _props.TryGetValue(name, out PropInfo? prop) ? prop : null;
}

/// <summary>Resolves component tags to component types; the editor backs it with Roslyn.</summary>
public abstract class ComponentCatalog
{
    /// <summary>The component a tag names (generic tags as <c>Name`N</c>) in the given import scope, or null.</summary>
    public abstract ComponentInfo? Resolve(string key, ImportScope scope);
}
