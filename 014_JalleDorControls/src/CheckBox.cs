/*
 * Renders a two- or three-state checkbox as a toggle button that also takes part in form handling.
 * Each build syncs the controlled or uncontrolled checked value through ControllableState and
 * registers the control with the surrounding form context, so the form can read and write the
 * value and run validation. It then builds an indicator with an optional mark, wraps it in the
 * shared binary button, applies the form contract attributes, and appends the validation message
 * node. PropsEqual and AdoptProps compare and copy every prop so the renderer can skip or reuse an
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;
using U = JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>A binary toggle (true/false) or three-state box (null = indeterminate).</summary>
public sealed class CheckBox : Control
{
    private readonly ControllableState<bool?> _checked = new();
    private readonly FormControlBehavior _form = new();
    private bool? _checkedProp = false;     // default false
    /// <summary>
    /// Records whether IsChecked was ever assigned, because a null IsChecked is itself the
    /// indeterminate value and cannot also mean unset.
    /// </summary>
    private bool _hasCheckedProp;
    public bool? IsChecked { get => _checkedProp; set { _checkedProp = value; _hasCheckedProp = true; } }
    public bool? DefaultIsChecked { get; set; } = false; // default
    public Action<bool?>? IsCheckedChanged { get; set; }
    public bool IsThreeState { get; set; }

    /// <summary>Interaction-model flag: control disabled while not enabled.</summary>
    public new bool IsEnabled { get; set; } = true;

    public string? Name { get; set; }
    public bool Required { get; set; }
    public string? RequiredMessage { get; set; }
    public IReadOnlyList<FormValidator>? Validators { get; set; }
    public IReadOnlyList<AsyncFormValidator>? AsyncValidators { get; set; }
    public bool Invalid { get; set; }
    public string? ValidationMessage { get; set; }
    public bool Disabled { get; set; }
    public bool ReadOnly { get; set; }
    public NodeList? Children { get; set; }

    protected override Node Build()
    {
        FormContext formContext = UseFormContext();
        bool? value = _checked.Sync(_hasCheckedProp, _checkedProp, DefaultIsChecked, IsCheckedChanged);
        // The getter reads the live state rather than this build's value, so the form sees later
        // clicks; values written by the form pass through FormBoolean, and the control counts as
        // disabled when IsEnabled is false or Disabled is set.
        UseFormControl(
            _form, formContext, Name, Required, RequiredMessage,
            Validators, AsyncValidators,
            () => (object?)_checked.Value,
            value,
            input => _checked.Set(FormBoolean(input)),
            !IsEnabled || Disabled, ReadOnly);
        var indicator = new U.Div();
        indicator.Attributes["part"] = "indicator";
        indicator.Attributes["aria-hidden"] = "true";
        // Both true and null (indeterminate) show the mark; only false leaves the indicator empty,
        // and aria-checked and data-state tell the two apart.
        if (value != false)
        {
            var mark = new U.Div();
            mark.Attributes["part"] = "mark";
            indicator.Children.Add(mark);
        }

        // A read-only box stays enabled here and is blocked at click time instead.
        var button = ControlParts.BinaryButton(Role.CheckBox, value, IsEnabled && !Disabled, indicator, Children);
        Apply(button, "aw-checkbox");
        bool invalid = _form.IsInvalid(Invalid);
        string? invalidMessage = _form.ValidationMessage(Invalid, ValidationMessage);
        _form.ApplyContract(button, Name, Required, invalid, invalidMessage);
        // An empty value sets data-invalid as a presence flag.
        button.Attributes["data-invalid"] = invalid ? "" : null;
        button.Attributes["aria-readonly"] = ReadOnly ? "true" : null;

        // Cycles false to true, then true to null when three-state or back to false otherwise; any
        // null goes to false, even when IsThreeState is off.
        ControlParts.OnActivate(button, () => { if (!ReadOnly) _checked.Set(_checked.Value switch { false => true, true when IsThreeState => null, _ => false }); });
        // Returns the button and the message node side by side, without a wrapping element.
        return new Fragment(new NodeList { button, _form.BuildMessage(invalid, invalidMessage) });
    }

    protected override bool PropsEqual(Component other)
        => other is CheckBox o && base.PropsEqual(other)
           && _hasCheckedProp == o._hasCheckedProp && Equals(_checkedProp, o._checkedProp)
           && Equals(DefaultIsChecked, o.DefaultIsChecked) && Equals(IsCheckedChanged, o.IsCheckedChanged)
           && IsThreeState == o.IsThreeState && IsEnabled == o.IsEnabled
           && Name == o.Name && Required == o.Required && RequiredMessage == o.RequiredMessage
           && Equals(Validators, o.Validators) && Equals(AsyncValidators, o.AsyncValidators)
           && Invalid == o.Invalid && ValidationMessage == o.ValidationMessage
           && Disabled == o.Disabled && ReadOnly == o.ReadOnly && ReferenceEquals(Children, o.Children);

    protected override void AdoptProps(Component other)
    {
        base.AdoptProps(other);
        var o = (CheckBox)other;
        _hasCheckedProp = o._hasCheckedProp; _checkedProp = o._checkedProp;
        DefaultIsChecked = o.DefaultIsChecked; IsCheckedChanged = o.IsCheckedChanged;
        IsThreeState = o.IsThreeState;
        IsEnabled = o.IsEnabled;
        Name = o.Name; Required = o.Required; RequiredMessage = o.RequiredMessage;
        Validators = o.Validators; AsyncValidators = o.AsyncValidators;
        Invalid = o.Invalid; ValidationMessage = o.ValidationMessage;
        Disabled = o.Disabled; ReadOnly = o.ReadOnly;
        Children = o.Children;
    }

    /// <summary>
    /// Null stays null and a bool passes through; anything else goes to Convert.ToBoolean, so the
    /// string "True" becomes true and a value that cannot convert throws.
    /// </summary>
    private static bool? FormBoolean(object? value)
        => value is null ? null : value is bool boolean ? boolean
            : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
}
