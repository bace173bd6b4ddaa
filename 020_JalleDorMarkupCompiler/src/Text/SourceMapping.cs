namespace JalleDor.Markup.Compiler;

/// <summary>What a source mapping connects: the piece of markup a generated span came from.</summary>
public enum SourceMappingKind
{
    AttributeName,
    AttributeParameter,
    AttributeValue,
    AttributeValueExpression,
    BindingDefinition,
    ChildContent,
    CodeBlock,
    Component,
    ControlFlowKeyword,
    ElementName,
    EndElementName,
    Expression,
    IfCondition,
    LoopHead,
    MarkupExtension,
    Node,
    ResourceDefinition,
    SwitchHead,
    Tag,
    Text,
    TypeArgument,
}

/// <summary>Maps a span of the .jalledor source to the span of generated C# it became.</summary>
public sealed class SourceMapping
{
    public SourceMapping(TextSpan jalledorSpan, TextSpan generatedSpan, SourceMappingKind kind, string? sourceName, int line, int column)
    {
        JalledorSpan = jalledorSpan;
        GeneratedSpan = generatedSpan;
        Kind = kind;
        SourceName = sourceName;
        Line = line;
        Column = column;
    }

    public TextSpan JalledorSpan { get; }
    public TextSpan GeneratedSpan { get; }
    public SourceMappingKind Kind { get; }
    /// <summary>The markup name the span stands for (attribute or element name), if any.</summary>
    public string? SourceName { get; }
    /// <summary>1-based line and column of the generated span's start.</summary>
    public int Line { get; }
    public int Column { get; }
}
