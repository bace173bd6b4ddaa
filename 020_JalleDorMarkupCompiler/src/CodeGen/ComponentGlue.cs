using System;
using System.Collections.Generic;
using System.Text;

namespace JalleDor.CodeGen;

/// <summary>Which props glue members a component class still needs.</summary>
[Flags]
public enum GlueMembers
{
    None = 0,
    PropsEqual = 1,
    AdoptProps = 2,
    CanAdoptProps = 4,
}

/// <summary>One prop the glue compares and copies.</summary>
public sealed class GlueProp
{
    public GlueProp(string name, string typeName, bool isInitOnly)
    {
        Name = name;
        TypeName = typeName;
        IsInitOnly = isInitOnly;
    }

    public string Name { get; }
    public string TypeName { get; }
    /// <summary>An init-only prop can't be adopted: a change needs a new instance.</summary>
    public bool IsInitOnly { get; }
}

/// <summary>A type the component class is nested in (e.g. "partial class", "Outer").</summary>
public sealed class GlueContainingType
{
    public GlueContainingType(string keyword, string name)
    {
        Keyword = keyword;
        Name = name;
    }

    public string Keyword { get; }
    public string Name { get; }
}

/// <summary>What the props glue is generated for.</summary>
public sealed class ComponentGlueModel
{
    public ComponentGlueModel(string? ns, GlueContainingType[] containingTypes, string className, string typeParams, List<GlueProp> props, bool baseHasGlue, GlueMembers missing)
    {
        Namespace = ns;
        ContainingTypes = containingTypes;
        ClassName = className;
        TypeParams = typeParams;
        Props = props;
        BaseHasGlue = baseHasGlue;
        Missing = missing;
    }

    public string? Namespace { get; }
    public IReadOnlyList<GlueContainingType> ContainingTypes { get; }
    public string ClassName { get; }
    /// <summary>The type parameter list with its angle brackets, or "".</summary>
    public string TypeParams { get; }
    public List<GlueProp> Props { get; }
    /// <summary>Whether the base class has glue of its own to chain to.</summary>
    public bool BaseHasGlue { get; }
    public GlueMembers Missing { get; }
}

/// <summary>
/// Emits the overrides JalleDor.UI.Component uses to reconcile a re-rendered component with the
/// mounted one: PropsEqual (are all props equal), AdoptProps (copy settable props over) and
/// CanAdoptProps (init-only props unchanged).
/// </summary>
public static class ComponentGlueEmitter
{
    private const string Component = "global::JalleDor.UI.Component";

    public static void EmitMembers(ComponentGlueModel model, StringBuilder sb, string indent)
    {
        string self = model.ClassName + model.TypeParams;
        if ((model.Missing & GlueMembers.PropsEqual) != 0)
            EmitComparison(sb, indent, "PropsEqual", self, model, model.Props);
        if ((model.Missing & GlueMembers.AdoptProps) != 0)
        {
            sb.Append(indent).Append("protected override void AdoptProps(").Append(Component).Append(" other)\n");
            sb.Append(indent).Append("{\n");
            if (model.BaseHasGlue) sb.Append(indent).Append("    base.AdoptProps(other);\n");
            sb.Append(indent).Append("    var __o = (").Append(self).Append(")other;\n");
            foreach (GlueProp prop in model.Props)
                if (!prop.IsInitOnly)
                    sb.Append(indent).Append("    this.").Append(prop.Name).Append(" = __o.").Append(prop.Name).Append(";\n");
            sb.Append(indent).Append("}\n");
        }
        if ((model.Missing & GlueMembers.CanAdoptProps) != 0)
            EmitComparison(sb, indent, "CanAdoptProps", self, model, model.Props.FindAll(p => p.IsInitOnly));
    }

    private static void EmitComparison(StringBuilder sb, string indent, string method, string self, ComponentGlueModel model, List<GlueProp> props)
    {
        sb.Append(indent).Append("protected override bool ").Append(method).Append('(').Append(Component).Append(" other)\n");
        sb.Append(indent).Append("{\n");
        sb.Append(indent).Append("    if (other is not ").Append(self).Append(" __o) return false;\n");
        sb.Append(indent).Append("    return ").Append(model.BaseHasGlue ? "base." + method + "(other)" : "true");
        foreach (GlueProp prop in props)
            sb.Append("\n").Append(indent).Append("        && global::System.Collections.Generic.EqualityComparer<").Append(prop.TypeName)
              .Append(">.Default.Equals(this.").Append(prop.Name).Append(", __o.").Append(prop.Name).Append(')');
        sb.Append(";\n").Append(indent).Append("}\n");
    }
}
