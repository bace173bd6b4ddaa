namespace JalleDor.Controls.Primitives;

public sealed partial class FormContext
{
    /// <summary>Validates every field (disabled fields are skipped); true when the form has no errors.
    /// Fields without async validators finish inline, so the task is already complete for them.</summary>
    public async Task<bool> ValidateAsync(CancellationToken cancellationToken = default)
    {
        // A snapshot of the names, so fields registered while a check is pending are not visited.
        var runs = new List<Task<string?>>(_order.Count);
        foreach (var name in _order.ToArray())
        {
            runs.Add(ValidateFieldAsync(name, cancellationToken));
        }
        await Task.WhenAll(runs).ConfigureAwait(false);
        return !HasErrors;
    }

    /// <summary>Marks the form and its fields submitted, raises Submitted, validates, then raises
    /// SubmitSucceeded, or SubmitFailed and focuses the first field in error. True when valid.</summary>
    public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default)
    {
        IsSubmitted = true;
        foreach (var field in _fields.Values)
        {
            field.IsSubmitted = true;
        }
        Bump();
        Submitted?.Invoke(this);
        // The callbacks and focus run back in the caller's context (the UI thread), so no ConfigureAwait.
        var valid = await ValidateAsync(cancellationToken);
        if (valid)
        {
            SubmitSucceeded?.Invoke(this);
        }
        else
        {
            SubmitFailed?.Invoke(this);
            FocusFirstError();
        }
        return valid;
    }
}
