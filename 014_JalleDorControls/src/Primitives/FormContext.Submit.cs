using JalleDor.UI;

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
        var dispatcher = Reactive.CurrentThreadDispatcher;
        IsSubmitted = true;
        foreach (var field in _fields.Values)
        {
            field.IsSubmitted = true;
        }
        Bump();
        Submitted?.Invoke(this);
        var valid = await ValidateAsync(cancellationToken).ConfigureAwait(false);
        // Async validators finish off the UI thread; the callbacks and the focus move run back on it.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return Finish(valid);
        }
        var finished = new TaskCompletionSource<bool>();
        dispatcher.Post(() =>
        {
            try { finished.SetResult(Finish(valid)); }
            catch (Exception e) { finished.SetException(e); }
        });
        return await finished.Task.ConfigureAwait(false);
    }

    private bool Finish(bool valid)
    {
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
