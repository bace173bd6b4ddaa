using System.Collections.Generic;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>A source location, optionally with the end of its range.</summary>
public readonly struct SourceLocation : System.IEquatable<SourceLocation>
{
    public SourceLocation(string file, int line, int column)
        : this(file, line, column, 0, 0)
    {
    }

    /// <summary>
    /// A position and, when <paramref name="endLine"/> is greater than zero, the
    /// end of its range.
    /// </summary>
    public SourceLocation(string file, int line, int column, int endLine, int endColumn)
    {
        // File is required here, but default(SourceLocation) still has a null File, which Equals
        // and GetHashCode tolerate.
        File = file ?? throw new System.ArgumentNullException(nameof(file));
        Line = line;
        Column = column;
        EndLine = endLine;
        EndColumn = endColumn;
    }

    public string File { get; }
    public string FilePath => File;
    public int Line { get; }
    public int Column { get; }
    public int EndLine { get; }
    public int EndColumn { get; }
    /// <summary>
    /// An EndLine of 0 or less means a single position with no range.
    /// </summary>
    public bool HasRange => EndLine > 0;

    /// <summary>
    /// Equality includes the range end, although ToString prints only the start.
    /// </summary>
    public bool Equals(SourceLocation other) =>
        File == other.File && Line == other.Line && Column == other.Column
        && EndLine == other.EndLine && EndColumn == other.EndColumn;
    public override bool Equals(object? obj) => obj is SourceLocation s && Equals(s);
    public override int GetHashCode() => HashCodeCompat.Combine(File?.GetHashCode() ?? 0, Line, Column,
        HashCodeCompat.Combine(EndLine, EndColumn));
    public override string ToString() => $"{File}:{Line}:{Column}";
}

/// <summary>Describes one node in an <see cref="InspectableTree"/>.</summary>
public sealed class InspectableNodeInfo
{
    /// <summary>
    /// Only id and kind are set here. ParentId, ComponentId and ChildCount stay 0 and the rest stay
    /// null unless assigned.
    /// </summary>
    public InspectableNodeInfo(long id, InspectableNodeKind kind)
    {
        Id = id;
        Kind = kind;
    }

    /// <summary>Stable id for this node within the session.</summary>
    public long Id { get; }

    /// <summary>The kind of node.</summary>
    public InspectableNodeKind Kind { get; }

    /// <summary>Parent element id.</summary>
    public long ParentId { get; set; }

    /// <summary>Tag name for elements.</summary>
    public string? Tag { get; set; }

    /// <summary>The value of the element's id attribute, if present.</summary>
    public string? ElementId { get; set; }

    /// <summary>Class names for elements.</summary>
    public IReadOnlyList<string>? Classes { get; set; }

    /// <summary>The element's attributes.</summary>
    public IReadOnlyList<KeyValuePair<string, string>>? Attributes { get; set; }

    /// <summary>Text content for text nodes.</summary>
    public string? Text { get; set; }

    /// <summary>Component instance id when this element is rooted by a component.</summary>
    public long ComponentId { get; set; }

    /// <summary>Type name of the owning component.</summary>
    public string? ComponentName { get; set; }

    /// <summary>
    /// Active pseudo-states relevant to this node, such as hover, active,
    /// focused, selected, disabled, or checked.
    /// </summary>
    public IReadOnlyList<string>? PseudoStates { get; set; }

    /// <summary>Number of child nodes.</summary>
    public int ChildCount { get; set; }

    /// <summary>Source location of the callsite that created this node, when known.</summary>
    public SourceLocation? Source { get; set; }
}
