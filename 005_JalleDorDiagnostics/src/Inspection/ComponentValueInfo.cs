using System;

namespace JalleDor.Diagnostics.Inspection;

/// <summary>
/// Describes one named value in a component's state or props. Nested values are
/// not inlined: set <see cref="Expandable"/> and a <see cref="Handle"/> instead.
/// </summary>
public sealed class ComponentValueInfo
{
    public ComponentValueInfo(string name, string type, string preview)
    {
        Name = name ?? throw new ArgumentNullException(nameof(name));
        Type = type ?? throw new ArgumentNullException(nameof(type));
        // A null preview is stored as empty, so Preview is never null. Name and type must be
        // non-null.
        Preview = preview ?? string.Empty;
    }

    /// <summary>The value's key, e.g. a field or property name.</summary>
    public string Name { get; }

    /// <summary>The value's type name, e.g. "int" or "MyApp.CartState".</summary>
    public string Type { get; }

    /// <summary>A rendering of the value, e.g. "42" or "{Name = A, Count = 3}".</summary>
    public string Preview { get; }

    /// <summary>True if the user may edit the value.</summary>
    public bool Editable { get; set; }

    /// <summary>True if the value has nested children.</summary>
    public bool Expandable { get; set; }

    /// <summary>The handle for a nested value's children; meaningful only when <see cref="Expandable"/> is true.</summary>
    public string? Handle { get; set; }
}
