using System;

namespace JalleDor.UI;

/// <summary>The per-frame processing pipeline.</summary>
public abstract class FramePipeline
{
    /// <summary>Runs the whole pipeline for the current frame.</summary>
    public abstract void Run(UIRoot root);

    /// <summary>Called when a per-component stylesheet is applied. Does nothing by default.</summary>
    public virtual void OnComponentStyleSheet(UIRoot root, ComponentStyleSheet sheet)
    {
    }

    /// <summary>Called when a component's stylesheet was replaced in place by an updated one. Does nothing by default.</summary>
    public virtual void OnComponentStyleSheetUpdated(UIRoot root, ComponentStyleSheet previous, ComponentStyleSheet replacement)
    {
    }
}

/// <summary>A single stylesheet recorded for a single-file component. ComponentType identifies the component; Text is the CSS as authored; IsGlobal marks a global sheet.</summary>
public sealed class ComponentStyleSheet
{
    /// <summary>
    /// Internal, so only this assembly creates stylesheet records.
    /// </summary>
    internal ComponentStyleSheet(Type componentType, string text, bool isGlobal)
    {
        ComponentType = componentType;
        Text = text;
        IsGlobal = isGlobal;
    }

    public Type ComponentType { get; }

    public string Text { get; }

    /// <summary>True when the sheet is a global one rather than a per-component one.</summary>
    public bool IsGlobal { get; }

    /// <summary>Name identifying where the sheet came from.</summary>
    public string SourceName => (ComponentType.FullName ?? ComponentType.Name) + (IsGlobal ? " (global)" : "");

    /// <summary>
    /// SourceName uses the type's full name, falling back to its short name when FullName is null,
    /// as for generic type parameters; global sheets get " (global)" appended.
    /// </summary>
    public override string ToString() => SourceName;
}
