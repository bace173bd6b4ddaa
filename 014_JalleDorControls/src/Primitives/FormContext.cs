/*
 * Keeps a name-keyed table of field states, their registration order and a reactive revision
 * counter that changes to the form bump so readers see new state. Controls register fields with
 * getter, setter, validators and probes. Values reach the form through SetValue, which can write
 * back to the control and, once the form or field has been submitted, starts a tracked validation.
 * Every validation path ends in ValidateFieldAsync, which gives each run a per-field version and
 * cancels the previous run so only the latest result is stored. The synchronous Validate, Submit
 * and ValidateField wrap the async calls and require them to finish inline.
 */
using JalleDor.UI;
using JalleDor.Platform;

namespace JalleDor.Controls.Primitives;

/// <summary>Owns field state, generations, and errors for one JalleDor.UI form. Validation is synchronous by default;
/// explicit async validators are handled by the async API.</summary>
public sealed partial class FormContext
{
    /// <summary>
    /// Ordinal comparison: names that differ only in case are separate fields.
    /// </summary>
    private readonly Dictionary<string, FormFieldState> _fields = new(StringComparer.Ordinal);
    /// <summary>
    /// Registration order, used by GetErrors and FocusFirstError so they do not depend on
    /// dictionary enumeration order; both Unregister paths remove the name from here as well.
    /// </summary>
    private readonly List<string> _order = new();
    /// <summary>
    /// Incremented only through Bump; Revision exposes the current count.
    /// </summary>
    private readonly State<long> _revision = new(0);

    public Action<FormContext>? Submitted { get; set; }
    public Action<FormContext>? SubmitSucceeded { get; set; }
    public Action<FormContext>? SubmitFailed { get; set; }
    /// <summary>True after a submission attempt (valid or not); later value changes validate immediately.</summary>
    public bool IsSubmitted { get; private set; }
    public long Revision => _revision.Value;
    public IReadOnlyDictionary<string, FormFieldState> Fields => _fields;

    /// <summary>
    /// Any non-null Error counts, including an empty string.
    /// </summary>
    public bool HasErrors
    {
        get
        {
            foreach (var @field in _fields.Values)
            {
                if (@field.Error != null)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Counts fields with an error, one per field, not individual messages.
    /// </summary>
    public int ErrorCount
    {
        get
        {
            int count = 0;
            foreach (var @field in _fields.Values)
            {
                if (@field.Error != null)
                {
                    count++;
                }
            }
            return count;
        }
    }

    /// <summary>
    /// True while any field has a validation run in progress; the flag is cleared by the finally
    /// block of that field's latest run or by Reset.
    /// </summary>
    public bool IsValidating
    {
        get
        {
            foreach (var @field in _fields.Values)
            {
                if (@field.IsValidating)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A non-empty list counts even if every entry is null, although ValidateCore skips null
    /// entries; the synchronous entry points still refuse such a form.
    /// </summary>
    public bool HasAsyncValidators
    {
        get
        {
            foreach (var @field in _fields.Values)
            {
                var v = @field.AsyncValidators;
                if (v != null && v.Count > 0)
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Walks _order so errors come back in registration order, each wrapped in a new
    /// FormFieldError.
    /// </summary>
    public IReadOnlyList<FormFieldError> GetErrors()
    {
        var result = new List<FormFieldError>();
        for (int i = 0; i < _order.Count; i++)
        {
            if (_fields.TryGetValue(_order[i], out var field) && field.Error != null)
            {
                result.Add(new FormFieldError(field));
            }
        }
        return result;
    }

    /// <summary>
    /// Repeated registration under one name keeps the existing state (value, error, dirty and
    /// submitted flags) but replaces every callback and setting. Register does not call Bump.
    /// </summary>
    public FormFieldState Register(FormFieldRegistration registration)
    {
        if (registration == null)
        {
            throw new ArgumentNullException(nameof(registration));
        }
        if (string.IsNullOrEmpty(registration.Name))
        {
            throw new ArgumentException("A form field requires a non-empty name.", nameof(registration));
        }

        if (!_fields.TryGetValue(registration.Name, out var field))
        {
            // A getter takes priority, so a new field starts from the control's live value instead
            // of InitialValue.
            var initial = registration.GetValue == null ? registration.InitialValue : registration.GetValue();
            // A field added after a submit inherits IsSubmitted, so its later changes validate
            // immediately.
            field = new FormFieldState(registration.Name, initial) { IsSubmitted = IsSubmitted };
            _fields.Add(registration.Name, field);
            _order.Add(registration.Name);
        }

        field.ValueGetter = registration.GetValue;
        field.ValueSetter = registration.SetValue;
        field.Validators = registration.Validators;
        field.AsyncValidators = registration.AsyncValidators;
        field.Required = registration.Required;
        field.RequiredMessage = registration.RequiredMessage;
        field.DisabledProbe = registration.IsDisabled;
        field.ReadOnlyProbe = registration.IsReadOnly;
        field.FocusTarget = registration.FocusTarget;
        // The owner is what the internal Unregister overload compares against.
        field.Owner = registration.Owner;
        return field;
    }

    /// <summary>
    /// defaultValue applies only when the name is new; an existing field is returned unchanged.
    /// </summary>
    public FormFieldState GetOrAdd(string name, object? defaultValue = null)
    {
        if (_fields.TryGetValue(name, out var field))
        {
            return field;
        }
        return Register(new FormFieldRegistration { Name = name, InitialValue = defaultValue });
    }

    /// <summary>
    /// Removes the field whoever owns it. A validation run still in flight for it keeps its result
    /// to itself, because ValidateFieldAsync checks that the stored instance is unchanged.
    /// </summary>
    public bool Unregister(string name)
    {
        if (!_fields.Remove(name))
        {
            return false;
        }
        _order.Remove(name);
        Bump();
        return true;
    }

    /// <summary>
    /// Removes the field only when the caller registered it (reference comparison). A name that
    /// another owner re-registered is left alone.
    /// </summary>
    internal bool Unregister(string name, object? owner)
    {
        if (!_fields.TryGetValue(name, out var field) || !ReferenceEquals(field.Owner, owner))
        {
            return false;
        }
        return Unregister(name);
    }

    /// <summary>
    /// An unknown name and a stored null value both yield null.
    /// </summary>
    public object? GetValue(string name) => !_fields.TryGetValue(name, out var field) ? null : field.Value;

    public string? GetError(string name) => !_fields.TryGetValue(name, out var field) ? null : field.Error;

    /// <summary>
    /// writeBack pushes the value into the control's setter.
    /// </summary>
    public void SetValue(string name, object? value) => SetValue(name, value, writeBack: true);

    /// <summary>
    /// Called by the control that already holds the value, so nothing is written back to it.
    /// </summary>
    internal void NotifyValueChanged(string name, object? value) => SetValue(name, value, writeBack: false);

    private void SetValue(string name, object? value, bool writeBack)
    {
        if (name == null || !_fields.TryGetValue(name, out var field))
        {
            return;
        }
        // Uses static object.Equals, so nulls compare safely and boxed values compare by value: 5
        // against 5 counts as unchanged.
        bool changed = !Equals(field.Value, value);
        // The setter runs even when the value is unchanged, which re-syncs the control with the
        // form's value.
        if (writeBack)
        {
            field.ValueSetter?.Invoke(value);
        }
        if (!changed)
        {
            return;
        }
        field.Value = value;
        field.IsDirty = true;
        // Validation on change starts only after a submit, of the whole form or of this field.
        if (IsSubmitted || field.IsSubmitted)
        {
            // The task is not awaited. TrackValidation records it so WhenValidating can wait for
            // it.
            TrackValidation(field, ValidateFieldAsync(name, CancellationToken.None));
        }
        Bump();
    }

    /// <summary>Synchronous validation: only valid when the field has no async validators. A disabled field is skipped (returns null).</summary>
    public string? ValidateField(string name)
    {
        if (!_fields.TryGetValue(name, out var field))
        {
            return null;
        }
        // Any non-empty async list is rejected, even one holding only nulls.
        if (field.AsyncValidators is { Count: > 0 })
        {
            throw new InvalidOperationException("The field has asynchronous validators; use ValidateFieldAsync.");
        }
        // A field without async validators completes the task inline.
        var task = ValidateFieldAsync(name, CancellationToken.None);
        // Catches a result that was handed to the dispatcher instead of completing inline.
        if (!task.IsCompleted)
        {
            throw new InvalidOperationException("Validation did not complete synchronously.");
        }
        // GetResult rethrows a validator's exception directly instead of wrapping it in an
        // AggregateException.
        return task.GetAwaiter().GetResult();
    }

    public async Task<string?> ValidateFieldAsync(string name, CancellationToken cancellationToken = default)
    {
        if (!_fields.TryGetValue(name, out var field))
        {
            return null;
        }

        var dispatcher = Reactive.CurrentThreadDispatcher;
        // Each run captures a new version. A later run, or Reset, raises it again, so an earlier
        // run still returns its result but cannot store it. For example, run 3 is still pending
        // when run 4 starts; run 3 then finishes with version 3, which is not 4, so Error and
        // IsValidating are left to run 4.
        var version = ++field.ValidationVersion;
        // Cancelling signals the previous run's validators to stop.
        field.ValidationCts?.Cancel();
        field.ValidationCts?.Dispose();
        // Linking lets both the caller's token and a newer run cancel this one. The source is
        // disposed when the method exits.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        field.ValidationCts = linked;
        field.IsValidating = true;
        Bump();
        try
        {
            // OnDispatcher routes a result that finished on another thread back through the
            // dispatcher before the field state below is written.
            string? error = await OnDispatcher(ValidateCore(field, linked.Token), dispatcher).ConfigureAwait(false);
            // The field must also still be registered as the same instance, so the result is not
            // stored on a removed or replaced field.
            if (version == field.ValidationVersion && _fields.TryGetValue(name, out var current) && ReferenceEquals(current, field))
            {
                field.Error = error;
            }
            // The error is returned to the caller even when it was too stale to store.
            return error;
        }
        finally
        {
            // Also runs on cancellation or fault. Only the latest run resets IsValidating and the
            // token source; an older run leaves them to the newer one.
            if (version == field.ValidationVersion)
            {
                if (ReferenceEquals(field.ValidationCts, linked))
                {
                    field.ValidationCts = null;
                }
                field.IsValidating = false;
                Bump();
            }
        }
    }

    /// <summary>Synchronous validation across all fields; disabled fields skipped. True when the form has no errors. Only when no field has async validators.</summary>
    public bool Validate()
    {
        // Checks the whole form, not just the fields that would fail.
        if (HasAsyncValidators)
        {
            throw new InvalidOperationException("The form has asynchronous validators; use ValidateAsync.");
        }
        var task = ValidateAsync(CancellationToken.None);
        if (!task.IsCompleted)
        {
            throw new InvalidOperationException("Validation did not complete synchronously.");
        }
        return task.GetAwaiter().GetResult();
    }

    /// <summary>Submits synchronously: true when validation passed. Only when no field has async validators.</summary>
    public bool Submit()
    {
        if (HasAsyncValidators)
        {
            throw new InvalidOperationException("The form has asynchronous validators; use SubmitAsync.");
        }
        var task = SubmitAsync(CancellationToken.None);
        if (!task.IsCompleted)
        {
            throw new InvalidOperationException("Submission did not complete synchronously.");
        }
        return task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Covers only runs recorded by TrackValidation, that is, validations started by value changes
    /// after submit. Completed tasks are skipped, and with none pending an already completed task
    /// is returned.
    /// </summary>
    public Task WhenValidating()
    {
        List<Task>? tasks = null;
        foreach (var field in _fields.Values)
        {
            var task = field.ValidationTask;
            if (task != null && !task.IsCompleted)
            {
                (tasks ??= new List<Task>()).Add(task);
            }
        }
        return tasks == null ? Task.CompletedTask : Task.WhenAll(tasks);
    }

    /// <summary>Clears all errors without changing values.</summary>
    public void ClearErrors()
    {
        // IsSubmitted stays set, so the next value change revalidates.
        foreach (var field in _fields.Values)
        {
            field.Error = null;
        }
        Bump();
    }

    /// <summary>Resets every field to its initial value, clears errors, and returns to the pristine (not submitted) state.</summary>
    public void Reset()
    {
        foreach (var field in _fields.Values)
        {
            // The setter runs before Value is assigned so the control reverts too.
            field.ValueSetter?.Invoke(field.InitialValue);
            field.Value = field.InitialValue;
            field.Error = null;
            field.IsDirty = false;
            field.IsSubmitted = false;
            // A pending validation run is superseded so it cannot write its error afterwards.
            field.ValidationVersion++;
            // Cancellation asks in-flight validators to stop.
            field.ValidationCts?.Cancel();
            field.ValidationCts = null;
            field.IsValidating = false;
        }
        // With the form-level flag cleared, changes no longer validate immediately.
        IsSubmitted = false;
        Bump();
    }

    /// <summary>Focuses the first field in registration order that has an error and a registered focus target; false when none could be focused.</summary>
    public bool FocusFirstError()
    {
        for (int i = 0; i < _order.Count; i++)
        {
            if (_fields.TryGetValue(_order[i], out var field) && field.Error != null && FocusField(field))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Focuses the named field's registered target; false when there is none or it cannot take focus.</summary>
    public bool FocusField(string name) => _fields.TryGetValue(name, out var field) && FocusField(field);

    /// <summary>
    /// A missing target, or a Focus call that returns false, yields false, so FocusFirstError moves
    /// on to the next field with an error.
    /// </summary>
    private static bool FocusField(FormFieldState field)
    {
        var target = field.FocusTarget?.Invoke();
        return target != null && target.Focus(new FocusOptions { Origin = FocusOrigin.Programmatic });
    }

    /// <summary>
    /// Order of checks: refresh the value from the getter, return null for a disabled field, run
    /// the required check, run the sync validators (first error wins), then run the async
    /// validators only if no error was found. Null validators are skipped.
    /// </summary>
    private static async Task<string?> ValidateCore(FormFieldState field, CancellationToken cancellationToken)
    {
        object? value = field.ValueGetter == null ? field.Value : field.ValueGetter();
        // Stores the refreshed value without marking the field dirty or calling Bump.
        field.Value = value;

        var disabled = field.DisabledProbe;
        if (disabled != null && disabled())
        {
            return null;
        }

        string? error = null;
        if (field.Required && FormValidators.IsEmpty(value))
        {
            error = field.RequiredMessage ?? "This field is required.";
        }

        var validators = field.Validators;
        if (error == null && validators != null)
        {
            for (int i = 0; i < validators.Count; i++)
            {
                var validator = validators[i];
                if (validator == null)
                {
                    continue;
                }
                error = validator(value);
                if (error != null)
                {
                    break;
                }
            }
        }

        var asyncValidators = field.AsyncValidators;
        if (error == null && asyncValidators != null)
        {
            for (int i = 0; i < asyncValidators.Count; i++)
            {
                // Cancellation is checked before each async validator and throws
                // OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();
                var validator = asyncValidators[i];
                if (validator == null)
                {
                    continue;
                }
                var pending = validator(value, cancellationToken);
                // A validator that returns a null task counts as a pass.
                error = pending == null ? null : await pending.ConfigureAwait(false);
                if (error != null)
                {
                    break;
                }
            }
        }
        return error;
    }

    /// <summary>
    /// The task's outcome, passed on through the dispatcher when the task finishes on another
    /// thread, so the field state written after an async validator changes only on the UI thread.
    /// </summary>
    private static Task<T> OnDispatcher<T>(Task<T> task, JalleDor.Threading.IDispatcher? dispatcher)
    {
        // With no dispatcher, or a task already finished on the dispatcher's thread, the task is
        // returned unchanged, which keeps synchronous completion for the synchronous API.
        if (dispatcher is null || (task.IsCompleted && dispatcher.CheckAccess())) return task;
        var back = new TaskCompletionSource<T>();
        // The continuation runs synchronously where the task finished. If that thread is not the
        // dispatcher's, the outcome is posted to the dispatcher.
        task.ContinueWith(t =>
        {
            if (dispatcher.CheckAccess()) back.SetFromTask(t);
            else dispatcher.Post(() => back.SetFromTask(t));
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return back.Task;
    }

    /// <summary>
    /// Records the latest task. The continuation clears it only if no newer task has replaced it,
    /// and reading Exception marks a fault as observed.
    /// </summary>
    private static void TrackValidation(FormFieldState field, Task<string?> task)
    {
        field.ValidationTask = task;
        task.ContinueWith(t =>
        {
            if (ReferenceEquals(field.ValidationTask, t))
            {
                field.ValidationTask = null;
            }
            _ = t.Exception;
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Register does not call this method.
    /// </summary>
    private void Bump() => _revision.Value = _revision.Peek() + 1;
}
