namespace JalleDor.UI;

/// <summary>
/// Element-like node that holds raw text. Appears in Children and supports
/// DOM-style mutation. Not processed by CSS — its parent is the styled element
/// (e.g. div), so the rule div { text-align: center } affects this node's wrap.
/// </summary>
public sealed class TextNodeElement : Element
{
    private string _text;

    /// <summary>Initializes with content; null becomes empty.</summary>
    public TextNodeElement(string text) : base("#text")
    {
        _text = text ?? "";
    }

    /// <summary>Current text content.</summary>
    public string Text => _text;

    internal void SetText(string text)
    {
        // Ordinal equality returns early on the same text, so no dirty flags or TextChanged
        // notification follow a redundant set.
        if (string.Equals(_text, text, System.StringComparison.Ordinal))
            return;

        _text = text;
        MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
        // A detached node has no root; it is only marked dirty and no observer is notified.
        Root?.NotifyTextChanged(this);
    }

    public override string ToString() => $"\"{_text}\"";
}
