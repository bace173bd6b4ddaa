/*
 * Base for the controls. It holds the common Id, Class, Style, Ref, aria-label and extra-attribute
 * props, and Apply stamps them onto a rendered element. The form helpers read an optional
 * FormContext and register a field through three effects with different dependency lists. Derived
 * controls chain PropsEqual and AdoptProps through this base.
 */
using JalleDor.Controls.Primitives;
using JalleDor.UI;

namespace JalleDor.Controls;

public abstract class Control : Component
{
    public string? Id { get; set; }
    public ClassValue Class { get; set; }
    public StyleValue Style { get; set; }
    public Ref<Element>? Ref { get; set; }
    public string? AriaLabel { get; set; }
    [CaptureUnmatchedAttributes]
    public AttributeDictionary? Attributes { get; set; }

    protected T Apply<T>(T element, string className) where T : ElementNode
    {
        // The element's class is replaced by className before PartProps.Apply receives the user's
        // Class, Style and Attributes.
        element.Class = className;
        element.Id = Id;
        element.Ref = Ref;
        element.AriaLabel = AriaLabel;
        return PartProps.Apply(element, Class, Style, Attributes);
    }

    protected FormContext? UseFormContext()
    {
        if (!TryUse<FormContext>(out var form)) return null;
        // The Revision value is discarded, so it is read only for whatever effect reading it has.
        _ = form.Revision;
        return form;
    }

    protected void UseFormControl(
        FormControlBehavior behavior,
        FormContext? context,
        string? name,
        bool required,
        string? requiredMessage,
        IReadOnlyList<FormValidator>? validators,
        IReadOnlyList<AsyncFormValidator>? asyncValidators,
        Func<object?>? getValue,
        object? currentValue,
        Action<object?>? setValue,
        bool disabled,
        bool readOnly,
        params object?[]? additionalDependencies)
    {
        // A fresh registration is built on each call. A null name becomes "", and IsDisabled and
        // IsReadOnly return the values captured on this call.
        var registration = new FormFieldRegistration
        {
            Name = name ?? "",
            GetValue = getValue,
            SetValue = setValue,
            Validators = validators,
            AsyncValidators = asyncValidators,
            Required = required,
            RequiredMessage = requiredMessage,
            IsDisabled = () => disabled,
            IsReadOnly = () => readOnly,
            FocusTarget = () => FormControlBehavior.FirstFocusable(GetRootElements()),
        };
        var dependencies = new List<object?> { context, name, required, requiredMessage, validators, asyncValidators, disabled, readOnly };
        if (additionalDependencies is not null) dependencies.AddRange(additionalDependencies);
        // Attach re-runs only when the context or name changes. The registration update also
        // re-runs on the other listed values and on any additional dependencies. The getValue and
        // setValue delegates alone never trigger an update.
        UseEffect(() => behavior.Attach(context, registration), [context, name]);
        UseEffect(() => { behavior.UpdateRegistration(registration); return null; }, [.. dependencies]);
        UseEffect(() => { behavior.NotifyValueChanged(currentValue); return null; }, [currentValue]);
    }

    /// <summary>
    /// Returns false for a non-Control; otherwise it compares the six common props with default
    /// equality.
    /// </summary>
    protected override bool PropsEqual(Component other) => other is Control typed
        ? EqualityComparer<string?>.Default.Equals(Id, typed.Id)
        && EqualityComparer<ClassValue?>.Default.Equals(Class, typed.Class)
        && EqualityComparer<StyleValue?>.Default.Equals(Style, typed.Style)
        && EqualityComparer<Ref<Element>?>.Default.Equals(Ref, typed.Ref)
        && EqualityComparer<string?>.Default.Equals(AriaLabel, typed.AriaLabel)
        && EqualityComparer<AttributeDictionary?>.Default.Equals(Attributes, typed.Attributes)
        : false;

    protected override void AdoptProps(Component other)
    {
        var existing = (Control)other;
        Id = existing.Id;
        Class = existing.Class;
        Style = existing.Style;
        Ref = existing.Ref;
        AriaLabel = existing.AriaLabel;
        Attributes = existing.Attributes;
    }
}
