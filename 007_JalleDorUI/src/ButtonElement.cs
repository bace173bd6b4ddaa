namespace JalleDor.UI;

/// <summary>
/// Element with native button semantics: focusable and disableable.
/// The disabled IDL property reflects the disabled attribute, itself mapped
/// to the :disabled pseudo-state.
/// </summary>
public sealed class ButtonElement : Element
{
    public ButtonElement() : base("button")
    {
    }

    public override bool IsFocusableByDefault => true;

    public override bool CanBeDisabled => true;

    protected override string GetReflectedAttribute(string name)
    {
        // Boolean reflection: the empty string means the attribute is present and null means it is
        // absent.
        return name == "disabled" ? (IsDisabled ? "" : null) : base.GetReflectedAttribute(name);
    }

    internal void SetDisabled(bool disabled)
    {
        // Returns early when unchanged, so observers see a disabled PropertyChanged only on a real
        // toggle.
        if (IsDisabled == disabled)
            return;
        SetState(PseudoStates.Disabled, disabled);
        PropertyChanged("disabled", ElementDirtyFlags.Semantics);
    }
}
