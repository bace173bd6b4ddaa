using System;
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.CodeGen;

/// <summary>
/// Value equality over Name, TypeName and IsInitOnly.
/// </summary>
public sealed class ComponentPropDeclaration : IEquatable<ComponentPropDeclaration>
{
    public ComponentPropDeclaration(string name, string typeName, bool isInitOnly = false)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        TypeName = typeName ?? throw new ArgumentNullException(nameof(typeName));
        IsInitOnly = isInitOnly;
    }

    /// <summary>The .NET identifier (without the <c>@</c> verbatim prefix).</summary>
    public string Name { get; }

    /// <summary>The member's declared type text, whitespace-normalized (<c>string</c>, <c>string?</c>).</summary>
    public string TypeName { get; }

    /// <summary>
    /// Whether the property is declared <c>init</c>-only rather than settable.
    /// </summary>
    public bool IsInitOnly { get; }

    public bool Equals(ComponentPropDeclaration? other)
        => other is not null && Name == other.Name && TypeName == other.TypeName && IsInitOnly == other.IsInitOnly;
    public override bool Equals(object? obj) => Equals(obj as ComponentPropDeclaration);
    /// <summary>Prime-multiplier combine (<c>HashCode.Combine</c> is unavailable on netstandard2.0).</summary>
    public override int GetHashCode() => ((Name.GetHashCode() * 31 + TypeName.GetHashCode()) * 31 + (IsInitOnly ? 1 : 0));

    /// <summary>
    /// For example, "string? Title { init; }", or "string? Title" when the prop is settable.
    /// </summary>
    public override string ToString() => TypeName + " " + Name + (IsInitOnly ? " { init; }" : "");
}

/// <summary>
/// Class-level facts the component script scan lifts out of the inlined class body. Equality
/// considers these facts only.
/// </summary>
public sealed class ComponentClassInfo : IEquatable<ComponentClassInfo>
{
    /// <summary>
    /// Null member lists become empty arrays, so Equals can compare counts without null checks.
    /// </summary>
    public ComponentClassInfo(IReadOnlyList<ComponentPropDeclaration> props, bool baseHasGlue, bool declaresPropsEqual = false, bool declaresAdoptProps = false, bool declaresCanAdoptProps = false, IReadOnlyList<string>? stateBindTargets = null, IReadOnlyList<string>? reactiveMembers = null)
    {
        // Props is required, and an empty list means a class with no props.
        Props = props ?? throw new ArgumentNullException(nameof(props));
        BaseHasGlue = baseHasGlue;
        DeclaresPropsEqual = declaresPropsEqual;
        DeclaresAdoptProps = declaresAdoptProps;
        DeclaresCanAdoptProps = declaresCanAdoptProps;
        StateBindTargets = stateBindTargets ?? Array.Empty<string>();
        ReactiveMembers = reactiveMembers ?? Array.Empty<string>();
    }

    /// <summary>Every reactive (<c>State&lt;T&gt;</c>/<c>Computed&lt;T&gt;</c>) member of the class.</summary>
    public IReadOnlyList<string> ReactiveMembers { get; }

    /// <summary>The class's declared public props.</summary>
    public IReadOnlyList<ComponentPropDeclaration> Props { get; }

    /// <summary>
    /// Whether a base class already carries the props glue.
    /// </summary>
    public bool BaseHasGlue { get; }

    /// <summary>
    /// Whether the class body declares a <c>PropsEqual</c> override.
    /// </summary>
    public bool DeclaresPropsEqual { get; }

    /// <summary>
    /// Whether the class body declares an <c>AdoptProps</c> override.
    /// </summary>
    public bool DeclaresAdoptProps { get; }

    /// <summary>
    /// Whether the class body declares a <c>CanAdoptProps</c> override.
    /// </summary>
    public bool DeclaresCanAdoptProps { get; }

    /// <summary>
    /// Method names the <c>state:</c> machinery can resolve on the class.
    /// </summary>
    public IReadOnlyList<string> StateBindTargets { get; }

    public bool Equals(ComponentClassInfo? other)
    {
        if (other is null) return false;
        if (BaseHasGlue != other.BaseHasGlue || DeclaresPropsEqual != other.DeclaresPropsEqual || DeclaresAdoptProps != other.DeclaresAdoptProps || DeclaresCanAdoptProps != other.DeclaresCanAdoptProps) return false;
        // Lists are compared position by position, so the same members in a different order are
        // not equal.
        if (Props.Count != other.Props.Count || StateBindTargets.Count != other.StateBindTargets.Count || ReactiveMembers.Count != other.ReactiveMembers.Count) return false;
        for (int i = 0; i < Props.Count; i++) if (!Props[i].Equals(other.Props[i])) return false;
        for (int i = 0; i < StateBindTargets.Count; i++) if (StateBindTargets[i] != other.StateBindTargets[i]) return false;
        for (int i = 0; i < ReactiveMembers.Count; i++) if (ReactiveMembers[i] != other.ReactiveMembers[i]) return false;
        return true;
    }
    public override bool Equals(object? obj) => Equals(obj as ComponentClassInfo);
    // Equals covers Props + StateBindTargets + ReactiveMembers (members treated as
    // order-sensitive, like props).
    public override int GetHashCode() => (Props.Count * 31 + StateBindTargets.Count) * 31 + ReactiveMembers.Count;
}
