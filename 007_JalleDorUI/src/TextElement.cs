namespace JalleDor.UI;

/// <summary>
/// Element that holds text. Setting its content marks the element for layout
/// and paint and notifies the root through its TextChanged notification.
/// </summary>
public sealed class TextElement : Element
{
    private string _content;

    public TextElement() : base("text")
    {
    }

    /// <summary>Current display text.</summary>
    public string Content => _content;

    /// <summary>
    /// Empty only when there is no content and the base element also reports empty.
    /// </summary>
    public override bool IsEmpty => string.IsNullOrEmpty(_content) && base.IsEmpty;

    internal void SetContent(string content)
    {
        // Setting the same text (ordinal) returns early, so no dirtying or TextChanged
        // notification follows.
        if (string.Equals(_content, content, System.StringComparison.Ordinal))
            return;
        _content = content;
        MarkDirty(ElementDirtyFlags.Layout | ElementDirtyFlags.Paint);
        Root?.NotifyTextChanged(this);
    }
}
