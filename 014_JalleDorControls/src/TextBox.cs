/*
 * Renders a text field whose text is either controlled by the Text prop or stored in _text. Each
 * build syncs the text, registers the field with the surrounding form context along with a getter,
 * a setter and the disabled and read-only state, and then asks _form whether the field is invalid
 * and which message to show. The result is an input or text area inside a container with optional
 * leading and trailing adornments, returned in a fragment together with the validation message
 * node. Typing first stores the new value in _text and then calls any existing input handler.
 */
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A single- or multi-line text field (a <c>&lt;textarea&gt;</c> when <see cref="AcceptsReturn"/>)
/// with optional form validation, a password mask and inner leading/trailing adornments.
/// </summary>
public sealed class TextBox : Control
{
    /// <summary>
    /// Text values are compared ordinally, so a change in letter case alone still counts as a
    /// change.
    /// </summary>
    readonly ControllableState<string> _text = new(StringComparer.Ordinal);
    readonly FormControlBehavior _form = new();

    /// <summary>Uncontrolled initial text.</summary>
    public string DefaultText { get; set; } = "";

    /// <summary>Field name submitted with the owning form.</summary>
    public string? Name { get; set; }
    public bool Required { get; set; }
    public string? RequiredMessage { get; set; }
    public IReadOnlyList<FormValidator>? Validators { get; set; }
    public IReadOnlyList<AsyncFormValidator>? AsyncValidators { get; set; }
    public string? ValidationMessage { get; set; }
    public bool Invalid { get; set; }

    /// <summary>Disables editing.</summary>
    public bool Disabled { get; set; }
    /// <summary>
    /// Each of the pairs Disabled/IsEnabled, ReadOnly/IsReadOnly and Invalid/IsInvalid is combined
    /// with OR in Build, so either member of a pair can switch the state on.
    /// </summary>
    public bool ReadOnly { get; set; }
    public bool IsEnabled { get; set; } = true;

    /// <summary>Controlled current text. <see langword="null"/> leaves the field uncontrolled.</summary>
    public string? Text { get; set; }

    /// <summary>Raised when the user changes the text.</summary>
    public Action<string>? TextChanged { get; set; }
    public string? Watermark { get; set; }
    public bool AcceptsReturn { get; set; }
    public bool IsReadOnly { get; set; }
    public bool IsPassword { get; set; }
    public bool IsInvalid { get; set; }
    public Node? InnerLeftContent { get; set; }
    public Node? InnerRightContent { get; set; }

    /// <summary>Raised when the input submits.</summary>
    public Action<SubmitEvent>? OnSubmit { get; set; }

    protected override Node Build()
    {
        FormContext context = UseFormContext();
        string text = _text.Sync(Text, DefaultText, TextChanged);
        // The form's setter turns any value into a string: a string is kept as it is, 42 becomes
        // "42", and null becomes "".
        UseFormControl(_form, context, Name, Required, RequiredMessage,
            Validators, AsyncValidators, () => _text.Value, text, value => _text.Set((value as string) ?? value?.ToString() ?? ""),
            !IsEnabled || Disabled, IsReadOnly || ReadOnly);
        // A password field always stays single-line: AcceptsReturn together with IsPassword still
        // gives an Input, not a TextArea.
        bool invalid = _form.IsInvalid(IsInvalid || Invalid), multiline = AcceptsReturn && !IsPassword;
        string? message = _form.ValidationMessage(IsInvalid || Invalid, ValidationMessage);
        Input input = multiline ? new TextArea() : new Input();
        // Id, Ref and AriaLabel go to the inner input, while Class and Style go to the container
        // below, so labels and references point at the editable element.
        input.Id = Id; input.Ref = Ref; input.AriaLabel = AriaLabel; input.Role = Role.TextBox;
        input.Value = text;
        input.Placeholder = Watermark; input.ReadOnly = IsReadOnly || ReadOnly; input.Disabled = !IsEnabled || Disabled;
        input.InputType = IsPassword ? "password" : null;
        input.OnSubmit = OnSubmit;
        input.Attributes["part"] = "input";
        // Caller attributes are merged after "part" is set, and the form contract is applied after
        // the merge.
        input.MergeAttributes(Attributes);
        _form.ApplyContract(input, Name, Required, invalid, message);
        // Any input handler already on the node is kept and called after the text state has been
        // updated.
        Action<InputEvent>? inputHandler = input.OnInput;
        input.OnInput = e =>
        {
            _text.Set(e.Value);
            inputHandler?.Invoke(e);
        };
        Div container = PartProps.Apply(new Div { Class = "aw-textbox" }, Class, Style, null);
        // Each data attribute is "true" when its condition holds and null otherwise, and
        // aria-disabled follows the combined disabled state.
        container.Attributes["aria-disabled"] = input.Disabled ? "true" : null;
        container.Attributes["data-invalid"] = invalid ? "true" : null;
        // This tests the element actually built, so a password field reports single-line even when
        // AcceptsReturn is set.
        container.Attributes["data-multiline"] = input is TextArea ? "true" : null;
        if (InnerLeftContent is { } left) container.Children.Add(Adornment("leading", left));
        container.Children.Add(input);
        if (InnerRightContent is { } right) container.Children.Add(Adornment("trailing", right));
        // The message node is a sibling of the container, not a child of it, so it sits outside
        // the bordered field.
        return new Fragment(new NodeList { container, _form.BuildMessage(invalid, message) });
    }

    /// <summary>
    /// Wraps an adornment in its own Div, marked with "part" set to "leading" or "trailing".
    /// </summary>
    static Div Adornment(string part, Node content) => new()
    {
        Children = [content],
        Attributes = { ["part"] = part },
    };

    /// <summary>
    /// This comparison and AdoptProps must cover the same properties; a new prop missing from
    /// either one is either not re-rendered or not carried over.
    /// </summary>
    protected override bool PropsEqual(Component other) => other is TextBox t && base.PropsEqual(other) &&
        Equals(Name, t.Name) && Equals(Required, t.Required) && Equals(RequiredMessage, t.RequiredMessage) &&
        Equals(Validators, t.Validators) && Equals(AsyncValidators, t.AsyncValidators) &&
        Equals(ValidationMessage, t.ValidationMessage) && Equals(Invalid, t.Invalid) &&
        Equals(Disabled, t.Disabled) && Equals(ReadOnly, t.ReadOnly) && Equals(Text, t.Text) &&
        Equals(DefaultText, t.DefaultText) && Equals(TextChanged, t.TextChanged) &&
        Equals(Watermark, t.Watermark) &&
        Equals(AcceptsReturn, t.AcceptsReturn) && Equals(IsReadOnly, t.IsReadOnly) &&
        Equals(IsEnabled, t.IsEnabled) && Equals(IsPassword, t.IsPassword) && Equals(IsInvalid, t.IsInvalid) &&
        Equals(InnerLeftContent, t.InnerLeftContent) && Equals(InnerRightContent, t.InnerRightContent) && Equals(OnSubmit, t.OnSubmit);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        TextBox t = (TextBox)other;
        Name = t.Name; Required = t.Required; RequiredMessage = t.RequiredMessage;
        Validators = t.Validators; AsyncValidators = t.AsyncValidators; ValidationMessage = t.ValidationMessage;
        Invalid = t.Invalid; Disabled = t.Disabled; ReadOnly = t.ReadOnly;
        Text = t.Text; DefaultText = t.DefaultText; TextChanged = t.TextChanged;
        Watermark = t.Watermark;
        AcceptsReturn = t.AcceptsReturn; IsReadOnly = t.IsReadOnly; IsEnabled = t.IsEnabled; IsPassword = t.IsPassword;
        IsInvalid = t.IsInvalid; InnerLeftContent = t.InnerLeftContent; InnerRightContent = t.InnerRightContent;
        OnSubmit = t.OnSubmit;
    }
}
