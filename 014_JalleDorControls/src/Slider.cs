/*
 * Renders a numeric slider as a button element with the slider role. A SliderBehavior handles the
 * value and the rail, and a FormControlBehavior handles form participation. Build attaches the
 * slider behavior first, which yields the track, range and thumb parts. It then registers the
 * current value with the enclosing form context and writes the form contract onto the host. The
 * result is a fragment holding the button and the validation message node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A continuous numeric range control built from a button host with track,
/// range and thumb parts.
/// </summary>
public sealed class Slider : Control
{
  /// <summary>
  /// Held per component instance, so whatever state the behaviors keep persists across Build calls.
  /// </summary>
  private readonly SliderBehavior _slider = new();
  private readonly FormControlBehavior _form = new();

  public double Minimum { get; set; }

  public double Maximum { get; set; } = 100;

  public double SmallChange { get; set; } = 1;

  public double? Value { get; set; }

  public double? DefaultValue { get; set; }

  public Action<double>? ValueChanged { get; set; }

  public string? ValueText { get; set; }

  public Func<double, string>? FormatValueText { get; set; }

  public bool IsEnabled { get; set; } = true;

  public string? Name { get; set; }

  public bool Required { get; set; }

  public string? RequiredMessage { get; set; }

  public IReadOnlyList<FormValidator>? Validators { get; set; }

  public IReadOnlyList<AsyncFormValidator>? AsyncValidators { get; set; }

  public bool Invalid { get; set; }

  public string? ValidationMessage { get; set; }

  public bool Disabled { get; set; }

  public bool ReadOnly { get; set; }

  protected override Node Build()
  {
    var form = UseFormContext();
    var element = this.Apply(new UI.Button
      { Role = Role.Slider, Disabled = !IsEnabled || Disabled }, "aw-slider");
    var (track, range, thumb) = _slider.Attach(element, Minimum, Maximum, SmallChange,
      Value, DefaultValue, ValueChanged, ValueText, FormatValueText, ReadOnly);
    // The form reads and writes through the behavior's current value. Written input is converted
    // with the invariant culture, so "1.5" means 1.5 under any UI culture, and null becomes 0.
    UseFormControl(_form, form, Name, Required, RequiredMessage, Validators, AsyncValidators,
      () => _slider.CurrentValue, _slider.CurrentValue,
      input => _slider.SetCurrentValue(Convert.ToDouble(input, CultureInfo.InvariantCulture)),
      !IsEnabled || Disabled, ReadOnly);
    track.Attributes["part"] = "track";
    range.Attributes["part"] = "range";
    thumb.Attributes["part"] = "thumb";
    // These are required pass-through layout rules for the rail parts.
    track.Style = "position: relative";
    // Required positioning comes first and the existing style text after it, so declarations
    // already set on the range win for the same property.
    range.Style = $"position: absolute; top: 0; bottom: 0; left: 0; pointer-events: none; {range.Style.Text}";
    thumb.Style = $"position: absolute; top: 50%; {thumb.Style.Text}";
    // The host button carries the form contract: name, required and invalid
    // semantics.
    var invalid = _form.IsInvalid(Invalid);
    var message = _form.ValidationMessage(Invalid, ValidationMessage);
    _form.ApplyContract(element, Name, Required, invalid, message);
    // An empty string when invalid and null otherwise.
    element.Attributes["data-invalid"] = invalid ? "" : null;
    // Commit rail availability whenever the disabled state changes.
    UseEffect(() => _slider.CommitAvailability(), element.Disabled);
    return new Fragment([element, _form.BuildMessage(invalid, message)]);
  }

  protected override bool PropsEqual(Component other) =>
    other is Slider b && base.PropsEqual(other) &&
    Equals(Minimum, b.Minimum) && Equals(Maximum, b.Maximum) &&
    Equals(SmallChange, b.SmallChange) &&
    Equals(Value, b.Value) && Equals(DefaultValue, b.DefaultValue) &&
    Equals(ValueChanged, b.ValueChanged) && Equals(ValueText, b.ValueText) &&
    Equals(FormatValueText, b.FormatValueText) && Equals(IsEnabled, b.IsEnabled) &&
    Equals(Name, b.Name) && Equals(Required, b.Required) &&
    Equals(RequiredMessage, b.RequiredMessage) && Equals(Validators, b.Validators) &&
    Equals(AsyncValidators, b.AsyncValidators) && Equals(Invalid, b.Invalid) &&
    Equals(ValidationMessage, b.ValidationMessage) && Equals(Disabled, b.Disabled) &&
    Equals(ReadOnly, b.ReadOnly);

  /// <summary>
  /// Copies every prop onto the kept instance; _slider and _form are not replaced, so their state
  /// carries over.
  /// </summary>
  protected override void AdoptProps(Component other)
  {
    base.AdoptProps(other);
    var b = (Slider)other;
    Minimum = b.Minimum; Maximum = b.Maximum; SmallChange = b.SmallChange;
    Value = b.Value; DefaultValue = b.DefaultValue; ValueChanged = b.ValueChanged;
    ValueText = b.ValueText; FormatValueText = b.FormatValueText; IsEnabled = b.IsEnabled;
    Name = b.Name; Required = b.Required; RequiredMessage = b.RequiredMessage;
    Validators = b.Validators; AsyncValidators = b.AsyncValidators; Invalid = b.Invalid;
    ValidationMessage = b.ValidationMessage; Disabled = b.Disabled;
    ReadOnly = b.ReadOnly;
  }
}
