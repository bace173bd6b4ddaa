namespace JalleDor.UI;

/// <summary>
/// Observes structural and member changes in an element subtree.
/// </summary>
public abstract class ElementTreeObserver
{
    /// <summary>Element inserted into parent.</summary>
    public virtual void OnChildInserted(Element parent, Element child) { }

    /// <summary>Child removed from parent.</summary>
    public virtual void OnChildRemoved(Element parent, Element child) { }

    /// <summary>Child moved to a new index within parent.</summary>
    public virtual void OnChildMoved(Element parent, Element child) { }

    /// <summary>Child moved, with the element it now precedes (null: now last).</summary>
    public virtual void OnChildMoved(Element parent, Element child, Element before)
        => OnChildMoved(parent, child);

    /// <summary>
    /// Member-change hooks. Like the structural hooks, they do nothing by default, so an observer
    /// overrides only the events it needs. The old-value parameters come alongside the changed
    /// element.
    /// </summary>
    public virtual void OnIdChanged(Element element, string oldId) { }
    public virtual void OnClassesChanged(Element element) { }
    public virtual void OnAttributeChanged(Element element, string name, string oldValue) { }
    public virtual void OnInlineStyleChanged(Element element) { }
    public virtual void OnPseudoStatesChanged(Element element, PseudoStates oldStates) { }

    /// <summary>Text-node content replaced.</summary>
    public virtual void OnTextChanged(Element element) { }

    /// <summary>An IDL property changed, identified by its reflected attribute name.</summary>
    public virtual void OnPropertyChanged(Element element, string name) { }
}
