using System;

namespace JalleDor.UI;

/// <summary>
/// Declares a component class's source path (e.g. "Styles/Card.cs") for inspection.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class ComponentSourceAttribute : Attribute
{
    /// <summary>
    /// The path is stored as given, without any checks. Inherited = false means a subclass reports
    /// no path unless it declares its own.
    /// </summary>
    public ComponentSourceAttribute(string path)
    {
        Path = path;
    }

    /// <summary>The declared source path.</summary>
    public string Path { get; }
}
