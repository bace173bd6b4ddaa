namespace JalleDor.UI;

/// <summary>A plain-text multiline input element.</summary>
public sealed class TextArea : Input
{
    /// <summary>Creates the native textarea element.</summary>
    protected internal override Element CreateElement()
    {
        // The tag name selects the multiline element. The type stays InputElement, so every Input
        // attribute and diff applies unchanged.
        return new InputElement("textarea");
    }
}
