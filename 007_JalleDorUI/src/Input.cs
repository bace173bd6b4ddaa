using System;
using JalleDor.Css;

namespace JalleDor.UI;

/// <summary>A normal HTML text input element (plain single-line text).</summary>
public class Input : ElementNode
{
    /// <summary>The plain text value last supplied by the caller.</summary>
    public string? Value { get; set; }

    /// <summary>Plain placeholder text shown by the concrete control while the value is empty.</summary>
    public string? Placeholder { get; set; }

    /// <summary>The semantic HTML input type (text, email, number, date, url, ...) as authored.</summary>
    public string? InputType { get; set; }

    /// <summary>The virtual-keyboard mode hint, an open-ended HTML enumeration (none, text, email, numeric, decimal, ...).</summary>
    public string? InputMode { get; set; }

    /// <summary>The virtual-keyboard action hint for the return key (done, go, next, search, send, ...).</summary>
    public string? EnterKeyHint { get; set; }

    /// <summary>The autocorrection hint (on, off).</summary>
    public string? AutoCorrect { get; set; }

    /// <summary>The automatic-capitalization hint (none, sentences, words, characters, on, off).</summary>
    public string? AutoCapitalize { get; set; }

    /// <summary>Whether suggestions are allowed.</summary>
    public bool ShowSuggestions { get; set; } = true;

    /// <summary>Whether entered text is sensitive while its value stays caller supplied.</summary>
    public bool IsSensitive { get; set; }

    /// <summary>Indicates whether the input is disabled.</summary>
    public bool Disabled { get; set; }

    /// <summary>Indicates whether the input is read only.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>Optional caret blink interval. Null uses the platform default.</summary>
    public TimeSpan? CaretBlinkInterval { get; set; }

    /// <summary>The handler invoked when the text changes.</summary>
    public Action<InputEvent>? OnInput
    {
        get
        {
            return Get<InputEvent>(EventKind.Input);
        }

        set
        {
            // Handlers live in the base event slots keyed by EventKind. The oninput, onchange and
            // onsubmit attributes fill these same slots through MergeHandler.
            Set(EventKind.Input, value);
        }
    }

    /// <summary>The handler invoked when the committed value changes.</summary>
    public Action<InputEvent>? OnChange
    {
        get
        {
            return Get<InputEvent>(EventKind.Change);
        }

        set
        {
            Set(EventKind.Change, value);
        }
    }

    /// <summary>The handler invoked on submission.</summary>
    public Action<SubmitEvent>? OnSubmit
    {
        get
        {
            return Get<SubmitEvent>(EventKind.Submit);
        }

        set
        {
            Set(EventKind.Submit, value);
        }
    }

    /// <summary>Merges HTML input attributes and common attrs.</summary>
    protected override bool MergeAttribute(string name, object? value)
    {
        // Names are lowered invariantly, so matching ignores case. Each text attribute only fills
        // a property that is still null, so a value set through the property wins over the
        // attribute.
        switch (name.ToLowerInvariant())
        {
            case "value":
                if (Value is null)
                {
                    Value = AttributeText(name, value);
                }

                // True is returned even when the property was already set, so the attribute is
                // consumed and never reaches the base merge.
                return true;
            case "placeholder":
                if (Placeholder is null)
                {
                    Placeholder = AttributeText(name, value);
                }

                return true;
            case "type":
                if (InputType is null)
                {
                    InputType = AttributeText(name, value);
                }

                return true;
            case "inputmode":
                if (InputMode is null)
                {
                    InputMode = AttributeText(name, value);
                }

                return true;
            case "enterkeyhint":
                if (EnterKeyHint is null)
                {
                    EnterKeyHint = AttributeText(name, value);
                }

                return true;
            case "autocorrect":
                if (AutoCorrect is null)
                {
                    AutoCorrect = AttributeText(name, value);
                }

                return true;
            case "autocapitalize":
                if (AutoCapitalize is null)
                {
                    AutoCapitalize = AttributeText(name, value);
                }

                return true;
            case "disabled":
                // Flags can only be raised by attributes. A true property stays true whatever the
                // attribute says.
                if (!Disabled)
                {
                    Disabled = AttributeFlag(value);
                }

                return true;
            case "readonly":
                if (!ReadOnly)
                {
                    ReadOnly = AttributeFlag(value);
                }

                return true;
            case "oninput":
                return MergeHandler<InputEvent>(EventKind.Input, name, value);
            case "onchange":
                return MergeHandler<InputEvent>(EventKind.Change, name, value);
            case "onsubmit":
                return MergeHandler<SubmitEvent>(EventKind.Submit, name, value);
            default:
                return base.MergeAttribute(name, value);
        }
    }

    /// <summary>Creates the native element. Subclasses override it for other HTML input-like elements.</summary>
    protected internal override Element CreateElement()
    {
        // TextArea overrides this but still returns an InputElement, which the cast in Diff relies
        // on.
        return new InputElement();
    }

    /// <summary>Updates value and properties when they explicitly changed.</summary>
    protected internal override void Diff(ElementNode? oldNode, Element element)
    {
        base.Diff(oldNode, element);
        Input? old = (Input?)oldNode;
        InputElement input = (InputElement)element;
        // Unlike the other properties, Value is compared with the element's live text, not with
        // the old node. A non-null Value therefore overwrites any edit that made the text differ,
        // on every render. A null Value leaves the element's text alone.
        if (Value is not null && !string.Equals(input.Value, Value, StringComparison.Ordinal))
        {
            input.SetValue(Value);
        }

        // The remaining properties compare with the previous node. On the first render everything
        // is sent, including null values.
        if (old is null || !string.Equals(old.Placeholder, Placeholder, StringComparison.Ordinal))
        {
            input.SetPlaceholder(Placeholder);
        }

        if (old is null || !string.Equals(old.InputType, InputType, StringComparison.Ordinal))
        {
            input.SetInputType(InputType);
        }

        if (old is null || !string.Equals(old.InputMode, InputMode, StringComparison.Ordinal))
        {
            input.SetInputMode(InputMode);
        }

        if (old is null || !string.Equals(old.EnterKeyHint, EnterKeyHint, StringComparison.Ordinal))
        {
            input.SetEnterKeyHint(EnterKeyHint);
        }

        if (old is null || !string.Equals(old.AutoCorrect, AutoCorrect, StringComparison.Ordinal))
        {
            input.SetAutoCorrect(AutoCorrect);
        }

        if (old is null || !string.Equals(old.AutoCapitalize, AutoCapitalize, StringComparison.Ordinal))
        {
            input.SetAutoCapitalize(AutoCapitalize);
        }

        if (old is null || old.ShowSuggestions != ShowSuggestions)
        {
            input.SetShowSuggestions(ShowSuggestions);
        }

        if (old is null || old.IsSensitive != IsSensitive)
        {
            input.SetIsSensitive(IsSensitive);
        }

        if (old is null || old.Disabled != Disabled)
        {
            input.SetDisabled(Disabled);
        }

        if (old is null || old.ReadOnly != ReadOnly)
        {
            input.SetReadOnly(ReadOnly);
        }

        // Nullable comparison: switching between null (platform default) and any interval counts
        // as a change.
        if (old is null || old.CaretBlinkInterval != CaretBlinkInterval)
        {
            input.CaretBlinkInterval = CaretBlinkInterval;
        }
    }
}
