using System.Collections.Generic;
using JalleDor;
using JalleDor.UI;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Returns null when the value passes, otherwise the message to show.
/// </summary>
public delegate string? FormValidator(object? value);

/// <summary>
/// Async counterpart of FormValidator: null means valid. The token lets a caller abandon a check
/// that is no longer needed.
/// </summary>
public delegate Task<string?> AsyncFormValidator(object? value, CancellationToken cancellationToken);

public static class FormValidators
{
    /// <summary>
    /// Null, blank strings and false (an unchecked box) count as empty. Other values such as 0
    /// always pass.
    /// </summary>
    public static FormValidator Required(string message = "This field is required.") =>
        value => IsEmpty(value) ? message : null;

    public static FormValidator MinLength(int length, string? message = null)
    {
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
        // Non-string values are measured by their invariant text, so 12345 has length 5. With a
        // length of 0 this check never fails.
        return value => Text(value).Length < length ? message ?? string.Format(System.Globalization.CultureInfo.InvariantCulture, "Use at least {0} characters.", length) : null;
    }

    public static FormValidator MaxLength(int length, string? message = null)
    {
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
        return value => Text(value).Length > length ? message ?? string.Format(System.Globalization.CultureInfo.InvariantCulture, "Use at most {0} characters.", length) : null;
    }

    public static FormValidator Pattern(string pattern, string? message = "The value has the wrong format.")
    {
        if (pattern == null) throw new ArgumentNullException(nameof(pattern));
        // The regex is built once per validator, so an invalid pattern throws here rather than on
        // each validation.
        var regex = new System.Text.RegularExpressions.Regex("\\A(?:" + pattern + ")\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        return value =>
        {
            var text = Text(value);
            var match = regex.Match(text);
            // Some match must cover the whole text. With pattern \d+, "12" passes, but "12a"
            // fails because no match of \d+ spans all 3 characters.
            return match.Success && match.Index == 0 && match.Length == text.Length ? null : message;
        };
    }

    /// <summary>
    /// Any value that is not a string, including null, reports the message.
    /// </summary>
    public static FormValidator Email(string? message = "Enter a valid e-mail address.") =>
        value => value is string text && s_email.IsMatch(text) ? null : message;

    public static FormValidator Custom(Func<object?, bool> isValid, string message)
    {
        if (isValid == null) throw new ArgumentNullException(nameof(isValid));
        if (message == null) throw new ArgumentNullException(nameof(message));
        return value => isValid(value) ? null : message;
    }

    /// <summary>
    /// Whitespace-only strings are empty too, so "   " fails Required, and so is false, so an
    /// unchecked CheckBox fails it.
    /// </summary>
    internal static bool IsEmpty(object? value) => value == null || value is false || value is string text && string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// A null value becomes "", so length checks see 0 and patterns see empty text.
    /// </summary>
    private static string Text(object? value) => value as string ?? System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";

    private static readonly System.Text.RegularExpressions.Regex s_email = new(
        "^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}

/// <summary>Mutable registration published by a field component to its Form.</summary>
public sealed class FormFieldRegistration
{
    /// <summary>Stable field name used by values, validation results and focus.</summary>
    public string Name { get; set; } = "";
    /// <summary>Returns the current field value.</summary>
    public Func<object?>? GetValue { get; set; }
    /// <summary>Applies a value supplied by <see cref="FormState.SetValues"/>.</summary>
    public Action<object?>? SetValue { get; set; }
    /// <summary>Initial value used by reset.</summary>
    public object? InitialValue { get; set; }
    /// <summary>Synchronous validators. The first matching result is reported.</summary>
    public IReadOnlyList<FormValidator>? Validators { get; set; }
    /// <summary>Asynchronous validators.</summary>
    public IReadOnlyList<AsyncFormValidator>? AsyncValidators { get; set; }
    /// <summary>True when validation should treat empty values as invalid.</summary>
    public bool Required { get; set; }
    /// <summary>Message used by a required validator.</summary>
    public string? RequiredMessage { get; set; }
    /// <summary>Returns true while this field's owning element is disabled.</summary>
    public Func<bool>? IsDisabled { get; set; }
    /// <summary>Returns true while this field's owning element is read-only.</summary>
    public Func<bool>? IsReadOnly { get; set; }
    /// <summary>Returns the field's focusable element, if one currently exists.</summary>
    public Func<Element?>? FocusTarget { get; set; }
    /// <summary>Opaque owner retained for diagnostics.</summary>
    public object? Owner { get; set; }
}

/// <summary>Immutable field view exposed by <see cref="FormState"/>.</summary>
public sealed class FormFieldState
{
    internal int ValidationVersion;
    internal CancellationTokenSource? ValidationCts;

    /// <summary>
    /// Value starts equal to InitialValue.
    /// </summary>
    internal FormFieldState(string name, object? initialValue)
    {
        Name = name;
        InitialValue = initialValue;
        Value = initialValue;
    }

    /// <summary>Field name.</summary>
    public string Name { get; }
    /// <summary>Current value.</summary>
    public object? Value { get; internal set; }
    /// <summary>Current validation message, or null when valid/unvalidated.</summary>
    public string? Error { get; internal set; }
    /// <summary>Alias for <see cref="Error"/> for form summaries.</summary>
    public string? ValidationMessage => Error;
    /// <summary>True when <see cref="Error"/> is non-null.</summary>
    public bool HasError => Error != null;
    /// <summary>True after an interaction changes the value from its initial value.</summary>
    public bool IsDirty { get; internal set; }
    /// <summary>True after a submit has forced this field through validation.</summary>
    public bool IsSubmitted { get; internal set; }
    /// <summary>True while an asynchronous validator is in flight.</summary>
    public bool IsValidating { get; internal set; }
    /// <summary>True when validation should treat empty values as invalid.</summary>
    public bool Required { get; internal set; }
    /// <summary>True while the owning element is read-only.</summary>
    public bool IsReadOnly => ReadOnlyProbe?.Invoke() ?? false;
    /// <summary>Awaits the async validation triggered by the last <see cref="FormState.Validate"/> call.</summary>
    public System.Threading.Tasks.Task? ValidationTask { get; internal set; }

    internal object? InitialValue { get; }
    internal Func<object?>? ValueGetter { get; set; }
    internal Action<object?>? ValueSetter { get; set; }
    internal IReadOnlyList<FormValidator>? Validators { get; set; }
    internal IReadOnlyList<AsyncFormValidator>? AsyncValidators { get; set; }
    internal string? RequiredMessage { get; set; }
    internal Func<bool>? DisabledProbe { get; set; }
    internal Func<bool>? ReadOnlyProbe { get; set; }
    internal Func<Element?>? FocusTarget { get; set; }
    internal object? Owner { get; set; }
}

/// <summary>Field error surfaced in <see cref="FormState.Errors"/>.</summary>
public sealed class FormFieldError
{
    /// <summary>
    /// Message is a snapshot taken here. Later changes to Field.Error are not reflected, and a null
    /// error becomes "".
    /// </summary>
    internal FormFieldError(FormFieldState field)
    {
        Field = field;
        Name = field.Name;
        Message = field.Error ?? "";
    }

    /// <summary>Name of the failed field.</summary>
    public string Name { get; }
    /// <summary>Validation message.</summary>
    public string Message { get; }
    /// <summary>Failed field state.</summary>
    public FormFieldState Field { get; }
}
